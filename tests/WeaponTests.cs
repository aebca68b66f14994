/*
 * Tests Jak's jumping, blaster, arc, scatter, wave and spin weapons at two levels. WeaponJobTests
 * drives a full character through Host and PlayerLoop, presses buttons, then checks states,
 * heights, damage events and the sound or effect names in the captured console log.
 * WeaponRuleTests calls the pure rule helpers (JakJump, JakWeaponRules, JakArcTargeting,
 * ScatterShot, JakSpinCatalog, JakSpin) directly with hand-picked numbers, so their expected
 * values also explain the figures the job tests rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JakSurvivor;
using JakSurvivor.States;
using RoR2;
using UnityEngine;
using Xunit;
using B = RoR2.InputBankTest.Button;
using N = System.Numerics.Vector3;
using R = JakSurvivor.JakWeaponRules;
using J = JakSurvivor.JakJump;
using Console = System.Console;

public class WeaponJobTests
{
  static WeaponJobTests() => Host.Load(); // skill defs exist only after the load
  /// <summary>
  /// Captures console output and every server damage report raised while the action runs. The
  /// finally block restores the console and unsubscribes even when an assertion inside the action
  /// throws, so later tests never see stale output or hits.
  /// </summary>
  static string Run(Action action, out List<DamageReport> hits)
  {
    var old = Console.Out; var log = new StringWriter(); var list = hits = new List<DamageReport>(); Action<DamageReport> add = list.Add;
    Console.SetOut(log); GlobalEventManager.onServerDamageDealt += add;
    try { action(); } finally { Console.SetOut(old); GlobalEventManager.onServerDamageDealt -= add; }
    return log.ToString();
  }
  /// <summary>
  /// Returns the highest foot height over the next ticks, counting the starting height so a body
  /// that only falls still reports where it began.
  /// </summary>
  static float Top(CharacterBody jak, int ticks) =>
    Enumerable.Range(0, ticks).Select(_ => { PlayerLoop.Tick(); return jak.footPosition.y; }).Prepend(jak.footPosition.y).Max();
  static void Has(string log, params string[] parts) => Assert.All(parts, part => Assert.Contains(part, log));
  /// <summary>
  /// Assert.Single also fails if the victim took zero hits or more than one.
  /// </summary>
  static float Dmg(List<DamageReport> hits, CharacterBody victim) => Assert.Single(hits, h => h.victimBody == victim).damageInfo.damage;

  [Fact]
  public void J4_HeldJumpGoesHigherAndDoubleJumpPlaysItsSound()
  {
    var jak = Host.Jak();
    // Measures the peak above the floor the jump started from, so each call stays independent of
    // where the last one landed.
    float Jump(float held) { float floor = jak.footPosition.y; Host.Hold(jak, B.Jump, held); return Top(jak, 90) - floor; }
    Assert.InRange(Jump(0.02f), 0.4f, 1.2f);
    Assert.InRange(Jump(0.5f), 2.5f, 3.0f);
    // The tap and 0.3 s run leave Jak airborne with one jump used, so the hold below is the double
    // jump.
    jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.3f);
    float before = jak.footPosition.y, top = 0f; int count = 0;
    string log = Run(() => { jak.inputBank.Hold(B.Jump); PlayerLoop.Tick(); count = jak.characterMotor.jumpCount;
      PlayerLoop.Run(0.2f); jak.inputBank.Release(B.Jump); top = Top(jak, 40); }, out _);
    Assert.Equal(2, count);
    Has(log, "limiter jump-double ");
    Assert.InRange(top - before, 1.5f, 2.0f);
  }

  [Fact]
  public void J4_LedgeGraceTurnsATapSoonAfterLeavingTheGroundIntoTheGroundJump()
  {
    foreach (var (wait, count, sound) in new[] { (0.1f, 1, "limiter jump "), (0.3f, 2, "limiter jump-double ") })
    {
      var jak = Host.Jak();
      // Lifting the body 8 units leaves it in the air and falling, as if it had just walked off a
      // ledge.
      jak.characterMotor.Motor.SetPosition(jak.transform.position + Vector3.up * 8f);
      PlayerLoop.Run(wait);
      string log = Run(() => { jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.05f); }, out _);
      Assert.Equal(count, jak.characterMotor.jumpCount);
      Assert.Contains(sound, log);
    }
  }

  [Fact]
  public void J5_BlasterShootsTheEnemyInLineWithEffectsAndSound()
  {
    var jak = Host.Jak(); var enemy = Host.Enemy(jak, 12f); Host.Aim(jak, enemy);
    string log = Run(() => { jak.inputBank.Hold(B.Skill1); PlayerLoop.Tick(); PlayerLoop.Tick();
      // Two ticks are needed before the weapon state machine reports Blaster; the half second
      // after release lets the shot land and its effects play.
      Assert.IsType<Blaster>(Host.State(jak, "Weapon")); jak.inputBank.Release(B.Skill1); PlayerLoop.Run(0.5f); }, out var hits);
    Assert.Equal(2.4f * jak.damage, Dmg(hits, enemy), 3);
    Has(log, "Jak3BlasterTracer", "Jak3BlasterHit", "limiter blaster ");
  }

  [Fact]
  public void J6_ArcLocksOnInTheConeAndChainsAtThreeQuarters()
  {
    var jak = Host.Jak(JakContent.ArcWielder); var combat = jak.GetComponent<JakWeaponCombat>();
    var first = Host.Enemy(jak, 12f); var second = Host.Enemy(jak, 14f, 2.5f); var behind = Host.Enemy(jak, -10f);
    Host.Aim(jak, first);
    string log = Run(() => { jak.inputBank.Hold(B.Skill1); PlayerLoop.Run(1.5f);
      Assert.IsType<ArcWielder>(Host.State(jak, "Weapon")); Assert.Same(first.mainHurtBox, combat.ArcFocus);
      jak.inputBank.Release(B.Skill1); PlayerLoop.Run(0.3f); }, out var hits);
    Assert.DoesNotContain(hits, h => h.victimBody == behind);
    int chained = hits.FindIndex(h => h.victimBody == second);
    // Hits arrive in order, so the hit just before the chained one must be on the focused target.
    // The 0.75 ratio matches ArcDamage(1)/ArcDamage(0) = 1.2/1.6 from the rule tests.
    Assert.Same(first, hits[chained - 1].victimBody);
    Assert.Equal(0.75f, hits[chained].damageInfo.damage / hits[chained - 1].damageInfo.damage, 3);
    Assert.Equal(1.6f * jak.damage, hits[0].damageInfo.damage, 3);
    Has(log, "limiter arc-loop ");
    Assert.Equal(JakWeaponCombat.Kind.None, combat.ActionKind);
  }

  [Fact]
  public void J7_ScatterHitsEachEnemyInTheFanOnceAndHarderUpClose()
  {
    var jak = Host.Jak();
    var near = Host.Enemy(jak, 4f); var far = Host.Enemy(jak, 9f, 2.5f); var behind = Host.Enemy(jak, -5f);
    Host.Aim(jak, near);
    string log = Run(() => { jak.inputBank.Tap(B.Skill2); PlayerLoop.Run(1f); }, out var hits);
    // The near enemy at 4 is inside the close range and the far one at 9 is not; DamageCoefficient
    // gives 10 against 200/30, and 10 / 6.667 = 1.5.
    Assert.Equal(1.5f, Dmg(hits, near) / Dmg(hits, far), 3);
    Assert.DoesNotContain(hits, h => h.victimBody == behind);
    Has(log, "Jak3ScatterMuzzle", "JakScatterHit");
  }

  [Fact]
  public void J8_WaveChargesReleasesGrowsAndSparesTheEnemyBehindAWall()
  {
    var jak = Host.Jak(secondary: JakContent.WaveConcussor); var combat = jak.GetComponent<JakWeaponCombat>();
    var near = Host.Enemy(jak, 5f); var hidden = Host.Enemy(jak, -6f);
    // The wall sits between Jak and the hidden enemy at z = -6, so the expanding wave should reach
    // it only through the wall.
    StandIn.CreateWall(jak.footPosition + new Vector3(0f, 1.5f, -3f), new Vector3(6f, 3f, 0.5f));
    Host.Aim(jak, near);
    jak.inputBank.Hold(B.Skill2); PlayerLoop.Run(1f);
    Assert.IsType<WaveConcussor>(Host.State(jak, "Weapon"));
    Assert.Equal(1f, combat.WaveCharge);
    string log = Run(() => { jak.inputBank.Release(B.Skill2); PlayerLoop.Tick(); PlayerLoop.Tick(); }, out _);
    Assert.IsType<WaveRecovery>(Host.State(jak, "Weapon"));
    // The radius must grow between ticks; after another 1.5 s every wave has expired and WaveCount
    // drops to 0.
    float r0 = combat.GetWave(0).Radius; PlayerLoop.Run(0.1f);
    Assert.True(combat.GetWave(0).Radius > r0);
    PlayerLoop.Run(1.5f);
    Assert.Equal(0, combat.WaveCount);
    Assert.True(Host.Lost(near) > 20f);
    Assert.Equal(0f, Host.Lost(hidden));
    Has(log, "limiter wave-shot ");
  }

  [Fact]
  public void J9_SpinHitsFiresTheVolleyAlongItsHeadingAndRecoversToMain()
  {
    var jak = Host.Jak(secondary: JakContent.Spin); var enemy = Host.Enemy(jak, 1.5f);
    // The body machine, not the weapon machine, holds the spin states.
    var body = EntityStateMachine.FindByCustomName(jak.gameObject, "Body");
    jak.inputBank.Tap(B.Skill2); PlayerLoop.Tick(); PlayerLoop.Tick();
    Assert.IsType<SpinAttack>(body.state);
    Assert.True(Host.Lost(enemy) > 0f);
    jak.inputBank.Hold(B.Skill1);
    var seen = new List<string>(); int volley = 0;
    // Records each distinct body state in order, and counts volley shots fired on this exact tick
    // during a spin whose ray is more than 20 degrees off the aim, meaning they followed the spin
    // heading.
    for (int i = 0; i < 90; i++)
    {
      PlayerLoop.Tick();
      if (seen.LastOrDefault() != body.state.GetType().Name) seen.Add(body.state.GetType().Name);
      if (!(Host.State(jak, "Weapon") is Blaster shot) || shot.ShotTime != Time.fixedTime || !shot.Spinning) continue;
      volley += Vector3.Angle(jak.inputBank.aimDirection, shot.ShotRay.direction) > 20f ? 1 : 0; // turned with the spin
    }
    jak.inputBank.Release(B.Skill1);
    Assert.True(volley >= 1);
    Assert.Equal(new[] { "SpinAttack", "SpinRecovery", "JakMain" }, seen);
    jak = Host.Jak(secondary: JakContent.Spin);
    // Spinning after a jump must pick the air variant and give an upward hop.
    jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.3f);
    float before = jak.footPosition.y;
    jak.inputBank.Tap(B.Skill2); PlayerLoop.Tick();
    Assert.Equal(JakSpinVariant.AirYellow, Assert.IsType<SpinAttack>(Host.State(jak, "Body")).Variant);
    Assert.True(Top(jak, 30) - before > 0.5f); // the air hop
    PlayerLoop.Run(2f);
    Assert.IsType<JakMain>(Host.State(jak, "Body"));
    // PlayerLoop collects exceptions thrown during ticks; any would mean a state broke mid-run.
    Assert.Empty(PlayerLoop.Exceptions);
  }
}

public class WeaponRuleTests
{
  static void Eq(float want, float got) => Assert.Equal(want, got, 3);
  static void Ok(params bool[] checks) => Assert.Equal(Enumerable.Repeat(true, checks.Length), checks);
  sealed class World : IArcWorld
  {
    public HashSet<int> Hidden = new HashSet<int>(); public List<int> Asked = new List<int>();
    public bool Visible(N from, int i) { Asked.Add(i); return !Hidden.Contains(i); }
  }
  /// <summary>
  /// Selects from the origin with aim along +z. The focus uses the same number for Health and Box,
  /// so only a candidate built by C with that id matches it.
  /// </summary>
  static int Pick(bool air, int focus, World world, params ArcCandidate[] c) =>
    JakArcTargeting.Select(N.Zero, new N(0, 0, 2), c, c.Length, world ?? new World(), new ArcFocus { Health = focus, Box = focus }, air);
  /// <summary>
  /// Uses the same id for both candidate ids, which the focus fallback needs.
  /// </summary>
  static ArcCandidate C(int id, float x, float z, float r = 0f) => new ArcCandidate(id, id, new N(x, 0, z), r);

  [Fact]
  public void JumpTurnsHoldTimeIntoHeight()
  {
    Eq(6.25f, J.InitialVelocity(0.6f)); Eq(0.6f, J.Rise(6f));
    // Holding for zero time gives the plain initial velocity; with 0.05 elapsed it equals
    // InitialVelocity(2), and past the hold span it returns VelocityCorrection.
    Eq(J.InitialVelocity(1f), J.HoldVelocity(1f, 3f, 0f, 0f));
    Eq(J.InitialVelocity(2f), J.HoldVelocity(1f, 3f, 0.05f, 0f));
    Eq(J.VelocityCorrection, J.HoldVelocity(1f, 3f, 0.05f, 5f));
    var hold = new J.Hold(); // a double jump adds the rise of the carried speed, the other kinds the bonus
    Eq(J.InitialVelocity(1f + J.Rise(6f) - 0.6f), hold.Start(J.Kind.Double, 0f, 6f));
    Eq(J.InitialVelocity(1.01f + J.Bonus(6f) - 0.6f), hold.Start(J.Kind.Ground, 0f, 6f));
  }

  [Fact]
  public void JumpHoldStepsUntilReleaseOrTheWindowEnds()
  {
    Host.Load();
    var hold = new J.Hold();
    // Step writes through ref only when it changes the speed, so a returned 99 means the hold left
    // it alone.
    float Step(bool down, bool ground) { float v = 99f; hold.Step(0f, down, ground, ref v); return v; }
    hold.Start(J.Kind.Double, 0f, 0f);
    Eq(99f, Step(true, false)); // a double jump keeps its start speed on the press tick
    Eq(hold.Start(J.Kind.Ground, 0f, 0f), Step(true, true)); // grounded on the press tick goes on
    Step(false, false); Eq(99f, Step(true, false)); // released
    hold.Start(J.Kind.Ground, 0f, 0f); PlayerLoop.Run(0.15f); Eq(99f, Step(true, false)); // past the window
  }

  [Fact]
  public void WeaponRulesRatesChargeWaveAndArcFalloff()
  {
    // NaN rates fall back to 1 and negative ones clamp to 0.01. Charge is time times rate, capped
    // at 1, and release needs that product to reach 0.1, so 0.05 s at rate 2 qualifies.
    Eq(1f, R.SampleRate(float.NaN)); Eq(.01f, R.SampleRate(-5f));
    Eq(.5f, R.Charge(.25f, 2f)); Eq(1f, R.Charge(5f, 1f));
    Ok(R.CanRelease(.1f, 1f), !R.CanRelease(.09f, 1f), R.CanRelease(.05f, 2f));
    Eq(10.5f, R.ExpandingRadius(.5f, .35f)); Eq(10.5f, R.ExpandingRadius(.5f, 1f)); Eq(3f, R.ExpandingRadius(1f, -1f)); Eq(.7f, R.WaveLifetime(2f));
    // Wave damage falls from 10 at radius 2 to 7.5 at 10.5 and 5 at 30.
    Eq(10f, R.WaveDamage(1f, 2f)); Eq(7.5f, R.WaveDamage(1f, 10.5f)); Eq(5f, R.WaveDamage(1f, 30f)); Eq(2f, R.WaveDamage(0f, 0f));
    Eq(1.6f, R.ArcDamage(0)); Eq(1.2f, R.ArcDamage(1)); Eq(.9f, R.ArcDamage(2));
    // 1 counts as newer than uint.MaxValue, so ids are compared as a wrapping sequence, while
    // equal or smaller ids are not newer.
    Ok(R.Newer(1u, uint.MaxValue), !R.Newer(0u, 5u), !R.Newer(5u, 5u), !R.Newer(4u, 5u));
    var gate = new R.PulseGate();
    // At rate 2 a pulse 0.19 after the last is refused and one at 0.21 is allowed.
    Ok(gate.TryPulse(0, 2f), !gate.TryPulse(.19, 2f), gate.TryPulse(.21, 2f));
  }

  [Fact]
  public void WeaponActionSequenceRefusesStaleIdsAndRevivals()
  {
    var s = new R.ActionSequence();
    // An id can begin once, and only the active id can end. A snapshot is accepted only when its
    // active id is 0 or equals its latest id, and never again for an id that has already ended or
    // is older than Latest.
    Ok(s.Begin(3), !s.Begin(3), !s.Begin(2), !s.End(2), !s.End(0), s.End(3), !s.End(3),
      !s.ApplySnapshot(5, 4), s.ApplySnapshot(5, 5), s.Active == 5, s.ApplySnapshot(5, 0), s.Active == 0,
      !s.ApplySnapshot(5, 5), !s.ApplySnapshot(4, 0), s.Latest == 5);
  }

  [Fact]
  public void ArcSelectKeepsToTheConeReachAndVisibility()
  {
    var world = new World { Hidden = { 0 } };
    // A zero aim direction selects nothing. A 0.5 radius pulls a target 31 degrees off back into
    // the cone, and a 1 radius pulls one at 88.5 back into reach.
    Ok(JakArcTargeting.Select(N.Zero, N.Zero, new[] { C(1, 0, 5) }, 1, new World(), default) == -1,
      Pick(false, 0, null, C(1, 6, 10)) == -1, Pick(false, 0, null, C(1, 6, 10, 0.5f)) == 0, // 31 degrees off; radius reaches the cone
      Pick(false, 0, null, C(1, 0, 88.5f)) == -1, Pick(false, 0, null, C(1, 0, 88.5f, 1f)) == 0,
      Pick(false, 0, null, C(1, 0, 40), C(2, 3.4f, 9.4f)) == 0, Pick(false, 0, null, C(2, 0, 10), C(1, 0, 10)) == 1, // aligned beats nearer; ties
      Pick(false, 0, world, C(1, 0, 40), C(2, 3.4f, 9.4f)) == 1,
      Pick(true, 0, null, C(1, 10, 10)) == 0, Pick(false, 0, null, C(1, 10, 10)) == -1, Pick(true, 0, null, C(1, 0, 31)) == -1);
    // Visibility is asked in rank order and stops at the first visible target, so only indices 0
    // and 1 were queried.
    Assert.Equal(new[] { 0, 1 }, world.Asked);
  }

  [Fact]
  public void ArcSelectFallsBackToTheFocusUnlessItIsBehind() =>
    Ok(Pick(false, 7, null, C(7, 10, -1)) == 0, Pick(false, 7, null, C(7, 1, -10)) == -1,
      Pick(false, 7, null, new ArcCandidate(7, 8, new N(10, 0, -1))) == -1, Pick(false, 7, new World { Hidden = { 0 } }, C(7, 10, -1)) == -1,
      Pick(true, 7, null, C(7, 20, -1)) == 0, Pick(true, 7, null, C(7, 26, -1)) == -1);

  [Fact]
  public void ScatterFanBoundsRejectsAndFalloff()
  {
    Assert.Throws<ArgumentException>(() => new ScatterShot(Vector3.zero, Vector3.zero));
    Assert.Throws<ArgumentException>(() => new ScatterShot(Vector3.zero, new Vector3(float.NaN, 0f, 1f)));
    var shot = new ScatterShot(Vector3.zero, new Vector3(0f, 0f, 3f));
    bool In(float x, float y, float z) => shot.Contains(new Vector3(x, y, z));
    // With aim along +z, the fan includes x = 10 and y = 2.5 at depth 10 but not x = 11 or y =
    // 3.2; reach ends between 20.15 and 20.3, and points behind are out.
    Ok(In(10, 0, 10), !In(11, 0, 10), In(0, 2.5f, 10), !In(0, 3.2f, 10));
    Ok(In(0, 0, 20.15f), !In(0, 0, 20.3f), !In(0, 0, -1));
    Eq(10f, shot.DamageCoefficient(5.99f)); Eq(200f / 30f, shot.DamageCoefficient(6f)); Eq(200f / 30f, shot.DamageCoefficient(float.NaN));
  }

  /// <summary>
  /// Builds four valid tracks, one per variant 0 to 3, each with 13 yaw entries rising from 0 to
  /// 120 in steps of 10.
  /// </summary>
  static JakSpinTrack[] Tracks() => Enumerable.Range(0, 4).Select(v => new JakSpinTrack
  { variant = (JakSpinVariant)v, activeSeconds = .1f, poseSeconds = .2f, muzzleYaw = Enumerable.Range(0, 13).Select(i => i * 10f).ToArray() }).ToArray();

  [Fact]
  public void SpinCatalogParseRejectsBadTracks()
  {
    // Each change alone must make Parse reject the set: a null track, a variant repeating track 0,
    // an unknown variant, zero or NaN active time, a pose shorter than the active time, a
    // wrong-length or null yaw table, 140 at index 5, or an infinite last yaw.
    var bad = new List<Action<JakSpinTrack[]>> {
      t => t[1] = null, t => t[1].variant = 0, t => t[1].variant = (JakSpinVariant)9, t => t[1].activeSeconds = 0f,
      t => t[1].poseSeconds = .05f, t => t[1].activeSeconds = float.NaN, t => t[1].muzzleYaw = new float[12],
      t => t[1].muzzleYaw = null, t => t[1].muzzleYaw[5] = 140f, t => t[1].muzzleYaw[12] = float.PositiveInfinity };
    foreach (var change in bad) { var t = Tracks(); change(t); Assert.Throws<InvalidDataException>(() => JakSpinCatalog.Parse(t)); }
    Assert.Throws<InvalidDataException>(() => JakSpinCatalog.Parse(null));
    Assert.Throws<InvalidDataException>(() => JakSpinCatalog.Parse(Tracks().Take(3).ToArray()));
    var catalog = JakSpinCatalog.Parse(Tracks());
    Assert.Throws<ArgumentOutOfRangeException>(() => catalog.Timeline(0, 0f));
    Assert.Throws<ArgumentOutOfRangeException>(() => catalog.Timeline(0, float.NaN));
  }

  [Fact]
  public void SpinTimelinePhasesGunJumpsAndYaw()
  {
    var catalog = JakSpinCatalog.Parse(Tracks());
    var t = catalog.Timeline(JakSpinVariant.GroundBlue, 2f); // marks halve: active .05, pose .1, end .25
    Assert.Equal(new[] { JakSpinPhase.Active, JakSpinPhase.Unwind, JakSpinPhase.Recovery, JakSpinPhase.Done },
      new[] { .04f, .06f, .2f, .26f }.Select(t.PhaseAt));
    Ok(t.OwnsGun(0f), t.OwnsGun(.09f), !t.OwnsGun(.11f), !t.OwnsGun(-.01f));
    Ok(t.CrossesActive(.04f, .07f), !t.CrossesActive(.06f, .08f), !t.CrossesActive(.03f, .03f));
    Assert.Equal(JakSpinJump.CancelSpin, t.JumpAt(.05f)); Assert.Equal(JakSpinJump.Normal, t.JumpAt(.2f));
    Assert.Equal(JakSpinJump.Ignored, catalog.Timeline(JakSpinVariant.AirBlue, 1f).JumpAt(.05f));
    // The expected yaws fit a linear read of the 13-entry table across the 0.1 s pose span:
    // 0.0541667 / 0.1 × 12 = 6.5 entries gives 65, and times past the end clamp to 120.
    Eq(60f, t.MuzzleYaw(.05f)); Assert.Equal(65f, t.MuzzleYaw(.0541667f), 1); Eq(120f, t.MuzzleYaw(5f));
    Ok(!default(JakSpinTimeline).OwnsGun(0f));
  }

  [Fact]
  public void SpinHopVolleyAimAndPush()
  {
    // A falling body gets FallingHop, while an upward speed of 10 gives about 11.65.
    Eq(JakSpin.FallingHop, JakSpin.HopVelocity(-3f, 30f)); Assert.Equal(11.65f, JakSpin.HopVelocity(10f, 30f), 2);
    Ok(JakSpin.HopAvailable(-1f, -2f), !JakSpin.HopAvailable(-1f, -.5f));
    var (x, y, z) = JakSpin.ShotDirection(90f, 1f);
    Eq(Mathf.Sqrt(.5f), x); Eq(Mathf.Sqrt(.5f), y); Eq(0f, z);
    // Push normalises (3, 4) to (0.6, 0.8), and returns zero when its flag is set or the input is
    // zero.
    Assert.Equal((.6f, .8f), JakSpin.Push(3f, 4f, false));
    Assert.Equal((0f, 0f), JakSpin.Push(3f, 4f, true)); Assert.Equal((0f, 0f), JakSpin.Push(0f, 0f, false));
  }
}
