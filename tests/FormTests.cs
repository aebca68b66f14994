/*
 * Drives Jak's movement and dark-form states through simulated frames and checks the results,
 * alongside direct tests of the board, blast, aura and victim-effect rules. Each scenario starts
 * from Host.Jak, which destroys the previous test's bodies, so no body outlives its test. Time
 * passes only through Run (seconds) and Ticks (single frames). Input is set on the body's input
 * bank by tapping, holding or releasing a button, and it is read when time next advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using JakSurvivor;
using JakSurvivor.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Xunit.Assert;
using C = JakSurvivor.JakContent;
using Button = RoR2.InputBankTest.Button;
using static RoR2.InputBankTest.Button;
using P = JakSurvivor.JakBoardPhysics;
using K = JakSurvivor.JakDarkEventKind;

public class FormTests
{
  static FormTests() => Host.Load(); // skill defs exist only after the load
  /// <summary>
  /// Short names for the two board phases that the board tests compare against.
  /// </summary>
  const JakBoardPhase R = JakBoardPhase.Riding, D = JakBoardPhase.Dismounting;
  /// <summary>
  /// Horizontal speed only: the vertical part is zeroed so that jumping or falling does not count
  /// toward roll or board speed.
  /// </summary>
  static float Flat(CharacterBody b) { var v = b.characterMotor.velocity; v.y = 0f; return v.magnitude; }
  static T Model<T>(CharacterBody b) => b.modelLocator.modelTransform.GetComponent<T>();
  static EntityState Body(CharacterBody b) => Host.State(b, "Body");
  static EntityState Weapon(CharacterBody b) => Host.State(b, "Weapon");
  static InputBankTest I(CharacterBody b) => b.inputBank;
  static NetworkReader Rd(NetworkWriter w) => new NetworkReader(w.ToArray());
  static JakBlastProjectile[] Shots() => UnityEngine.Object.FindObjectsOfType<JakBlastProjectile>();
  static void Run(float t) => PlayerLoop.Run(t);
  /// <summary>
  /// One PlayerLoop.Tick per count, so timing asserts that use it are in frames rather than
  /// seconds.
  /// </summary>
  static void Ticks(int n) { for (int i = 0; i < n; i++) PlayerLoop.Tick(); }
  /// <summary>
  /// Raises the enemy to 1000 base health and refills it, so Host.Lost reads one hit's damage
  /// without the enemy dying; calling it again resets the count.
  /// </summary>
  static CharacterBody Tough(CharacterBody e) { e.baseMaxHealth = 1000f; e.RecalculateStats(); e.healthComponent.health = e.maxHealth; return e; }
  /// <summary>
  /// Spawns a fresh Jak, taps the special and waits one second, so the caller gets a body already
  /// in dark form.
  /// </summary>
  static CharacterBody Dark()
  {
    var j = Host.Jak(); I(j).Tap(Skill4); Run(1f); return j;
  }
  [Fact]
  public void J10_RollThenLeap()
  {
    // Moving forward while rolling: after 3 ticks the roll must carry more than twice the move
    // speed along +z.
    var j = Host.Jak(); I(j).moveVector = Vector3.forward; I(j).Tap(Skill3); Ticks(3);
    IsType<DodgeRoll>(Body(j)); True(Flat(j) > j.moveSpeed * 2f && j.characterMotor.velocity.z > 0f);
    I(j).Tap(Jump);
    // t counts frames since the roll began, with 3 already run.
    int t = 3;
    // The jump is tapped early, and the loop waits up to frame 30 for the roll state to leave.
    while (t < 30 && Body(j) is DodgeRoll) { Ticks(1); t++; }
    // The buffered jump becomes a leap only when the roll ends, at frame 15 to 17, not on the tap.
    IsType<RollLeap>(Body(j)); InRange(t, 15, 17);
    // The leap rises with more than move speed, lasts past 10 frames and ends within 1.5 s more;
    // the 4 s after that let the utility come off cooldown.
    True(j.characterMotor.velocity.y > 0f && Flat(j) > j.moveSpeed); Ticks(10); IsType<RollLeap>(Body(j)); Run(1.5f); IsType<JakMain>(Body(j)); Run(4f);
    I(j).Tap(Skill3);
    // Without a jump the roll lasts longer: it is still rolling after 26 frames and back in
    // JakMain 2 frames later.
    Ticks(26); IsType<DodgeRoll>(Body(j)); Ticks(2); IsType<JakMain>(Body(j));
  }
  [Fact]
  public void RollSpeedCurve()
  {
    // At age 0 roll speed is 2.8 times move speed, 19.6 for 7; by 0.225 s it has fallen to about
    // 15.55.
    Equal(7f * 2.8f, JakRoll.Speed(7f, 0f), 3); Equal(15.55f, JakRoll.Speed(7f, 0.225f), 2);
    // At 2 s it is 23/14 of move speed, about 11.5 for 7.
    Equal(7f * 23f / 14f, JakRoll.Speed(7f, 2f), 3);
  }
  [Fact]
  public void J11_BoardRideJumpCooldown()
  {
    var j = Host.Jak(utility: C.JetBoard); var u = j.skillLocator.utility;
    I(j).moveVector = Vector3.forward; I(j).Tap(Skill3); Run(0.6f);
    // 0.6 s after the press the body is riding and counted as sprinting.
    var board = IsType<JetBoard>(Body(j)); True(j.isSprinting);
    // The rig shows Riding and flat speed has reached the board's target speed to one decimal.
    Equal(R, Model<JakBoardRig>(j).Phase); Equal(board.TargetSpeed, Flat(j), 1);
    // The cooldown is read here to show that it does not run during the ride.
    True(board.TargetSpeed >= j.moveSpeed * 2.6f); float held = u.cooldownRemaining;
    // A second press this early leaves the ride going.
    Tap(j, Skill3, 5);
    // The cooldown stays above 5.9 and exactly unchanged, so it is held for the whole ride.
    IsType<JetBoard>(Body(j)); True(held > 5.9f && u.cooldownRemaining == held);
    // floor is the foot height before the jump, and top keeps the highest foot height over the
    // next 40 frames.
    float floor = j.footPosition.y, top = floor; I(j).Tap(Jump);
    for (int i = 0; i < 40; i++) { Ticks(1); top = Mathf.Max(top, j.footPosition.y); }
    // A jump on the board lifts the feet more than 0.3; a later press ends the ride within 2
    // frames.
    True(top - floor > 0.3f); Run(0.5f); Tap(j, Skill3, 2); IsType<JakMain>(Body(j));
    // The rig leaves Riding at once; after one more second 4.5 to 5.5 s of cooldown remain, so the
    // count starts when the ride ends.
    NotEqual(R, Model<JakBoardRig>(j).Phase); Run(1f); InRange(u.cooldownRemaining, 4.5f, 5.5f);
    // By then the dismount has finished and the rig is Off.
    Equal(JakBoardPhase.Off, Model<JakBoardRig>(j).Phase);
  }
  /// <summary>
  /// Taps a button, then runs the given number of frames; with 0 frames the press is read by the
  /// next Run.
  /// </summary>
  static void Tap(CharacterBody j, Button b, int ticks) { I(j).Tap(b); Ticks(ticks); }
  [Fact]
  public void BoardRideEndsAtFourSeconds()
  {
    // With no input the ride ends on its own between 3.8 and 4.1 s after the press.
    var j = Host.Jak(utility: C.JetBoard); Tap(j, Skill3, 0); Run(3.8f); IsType<JetBoard>(Body(j));
    Run(0.3f); IsType<JakMain>(Body(j));
  }
  [Fact]
  public void BoardPhysicsRules()
  {
    // A first grounded, riding step from the default state opens no quick-jump window.
    var riding = P.Step(default, 0f, R, true, 0f, 0f);
    False(riding.QuickJumpWindow);
    // Stepping into the Off phase drops lift to 0, even from a full cushion and positive shock.
    var off = P.Step(new P.State(R, cushion: 1f, shock: 2f), 0.1f, JakBoardPhase.Off, true, 0f, 0f);
    // Lift does not go below 0: cushion 0.2 with shock -0.75 gives 0.
    Equal(0f, off.Lift); Equal(0f, new P.State(R, cushion: 0.2f, shock: -0.75f).Lift);
    // Riding grounded aims the cushion at 1 and riding airborne aims it at 0.5; dismounting aims
    // it at 0.
    Equal(1f, P.CushionTarget(R, true, 9f)); Equal(0.5f, P.CushionTarget(R, false, 1.5f));
    // The air pose needs the second value to be at least 0.1 (0.09 fails) and the third to be
    // above 1 (1 fails, 1.01 passes).
    Equal(0f, P.CushionTarget(D, true, 0f)); True(P.UsesAirPose(false, 0.1f, 1.01f));
    False(P.UsesAirPose(false, 0.09f, 5f)); False(P.UsesAirPose(false, 1f, 1f));
    // A quick jump is allowed while riding when the third value is below 0.5 (0.49 passes, 0.5
    // fails) and never while dismounting.
    True(P.CanQuickJump(R, 0.1f, 0.49f)); False(P.CanQuickJump(R, 0.1f, 0.5f)); False(P.CanQuickJump(D, 1f, 0f));
    // Bounce gain is 0.3 at zero impact speed and 0.65 at -6.5.
    Equal(0.65f, P.BounceGain(-6.5f), 4); Equal(0.3f, P.BounceGain(0f), 4);
    // A hard landing at -80 bounces: the offset is clamped to its floor of -0.75, velocity is
    // zeroed and gain is 1.
    var hard = P.StepSpring(new P.Spring(0f, 0f), 0.1f, true, -80f, 0f, 0f);
    True(hard.Bounce && hard.Offset == -0.75f && hard.Velocity == 0f && hard.BounceGain == 1f);
    // A slow drop just past the floor is clamped to -0.75 without counting as a bounce.
    var soft = P.StepSpring(new P.Spring(-0.74f, -2f), 0.1f, true, 0f, 0f, 0f); False(soft.Bounce); Equal(-0.75f, soft.Offset);
    // The upper clamp is 10, and reaching it zeroes the velocity.
    var high = P.StepSpring(new P.Spring(9.9f, 50f), 0.1f, true, 0f, 0f, 0f); Equal(10f, high.Offset); Equal(0f, high.Velocity);
    var air = P.StepSpring(new P.Spring(0.5f, 0f), 0.1f, false, 0f, 0f, 0f);
    // Airborne, the offset decays toward 0: 0.5 becomes 0.5 times 0.99 to the sixth, about 0.471,
    // over 0.1 s.
    Equal(0.5f * MathF.Pow(0.99f, 6f), air.Offset, 4);
    // 0.2 s airborne, followed by a short grounded step that makes the landing.
    var flying = P.Step(riding, 0.2f, R, false, 2f, -8f);
    var landed = P.Step(P.Step(flying, 0.016f, R, true, 0f, 0f), 0.05f, R, true, 0f, 0f);
    // The landing step resets the landing clock, so only the following 0.05 s counts.
    Equal(0.05f, landed.SecondsSinceLanding, 4); var down = P.Step(landed, 0.2f, D, true, 0f, 0f);
    // A dismount 0.2 s old is not done, and 0.1 s more finishes it, so the get-off takes between
    // 0.2 and 0.3 s.
    False(down.GetOffFinished); True(P.Step(down, 0.1f, D, true, 0f, 0f).GetOffFinished);
    // Going back to Riding resets the dismount age to 0.
    Equal(0f, P.Step(down, 0.1f, R, true, 0f, 0f).DismountAge);
  }
  [Fact]
  public void J12_DarkFormSwapsSkills()
  {
    // Dark form applies the buff and puts claws, bomb and blast in the primary, secondary and
    // special slots.
    var j = Dark(); var s = j.skillLocator; True(j.HasBuff(C.DarkBuff));
    Same(C.DarkClaws, s.primary.skillDef); Same(C.DarkBomb, s.secondary.skillDef);
    // The buff is still on 9.5 s after the press and is gone by 10.3 s.
    Same(C.DarkBlast, s.special.skillDef); Run(8.5f); True(j.HasBuff(C.DarkBuff)); Run(0.8f); False(j.HasBuff(C.DarkBuff));
    // When it ends, the three slots return to the normal skills, compared by skill name.
    Equal(new[] { "JakBlaster", "JakScatter", "JakDark" }, new[] { s.primary, s.secondary, s.special }.Select(k => k.skillDef.skillName));
    // Lethal damage during a second dark form: 0.2 s later the buff is still present, but the
    // primary is already the blaster again.
    j = Dark(); j.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = j.corePosition }); Run(0.2f);
    True(j.HasBuff(C.DarkBuff)); Equal("JakBlaster", j.skillLocator.primary.skillDef.skillName);
  }
  [Fact]
  public void J13_ClawCombo()
  {
    // An enemy 2 units ahead, aimed at directly, is within claw reach.
    var j = Dark(); var enemy = Host.Enemy(j, 2f); Host.Aim(j, enemy);
    var steps = new List<int>(); var lost = new List<float>();
    // Four swings 0.6 s apart; the fourth waits 0.6 s more first, so the combo has lapsed.
    for (int i = 0; i < 4; i++)
    {
      if (i == 3) Run(0.6f);
      // Tough refills the enemy before each swing, so each entry in lost is a single swing's
      // damage; the step is read 2 frames after the press.
      Tough(enemy); I(j).Tap(Skill1); Ticks(2); steps.Add(IsType<DarkClaws>(Weapon(j)).Step); Run(0.6f);
      lost.Add(Host.Lost(enemy));
    }
    // The gap before the fourth swing resets the step to 0, and step 2 is the finisher.
    Equal(new[] { 0, 1, 2, 0 }, steps); True(Balance.ClawCombo[2].Finisher && !Balance.ClawCombo[0].Finisher);
    // The first two swings each deal about the same damage, over 10, and the finisher deals about
    // twice that; the fourth swing's damage is not checked.
    True(lost[0] > 10f); InRange(lost[1], lost[0] - 1f, lost[0] + 1f); InRange(lost[2], 2f * lost[0] - 1f, 2f * lost[0] + 1f);
  }
  [Fact]
  public void J14_BombStunsAndSharesCharges()
  {
    var j = Host.Jak();
    I(j).Tap(Skill2);
    // One scatter charge is spent before dark form takes the secondary slot, and the bomb then
    // shows stock 1, so the spent charge carries over.
    Run(0.5f); I(j).Tap(Skill4); Run(1f); var secondary = j.skillLocator.secondary;
    // The near enemy stands 12 units ahead; the far one is 16 ahead and 3 to the side.
    Equal(1, secondary.stock); var near = Tough(Host.Enemy(j, 12f)); var far = Host.Enemy(j, 16f, 3f);
    // Waits up to 90 frames for the bomb's first damage on the near enemy.
    I(j).Tap(Skill2); for (int i = 0; i < 90 && Host.Lost(near) < 1f; i++) Ticks(1);
    // It loses over 50 health, and two frames later its body machine is stunned.
    True(Host.Lost(near) > 50f); Ticks(2); IsType<StunState>(Host.State(near, "Body"));
    // The far enemy is untouched and the last charge is gone.
    Equal(0f, Host.Lost(far)); Equal(0, secondary.stock); Equal(0, secondary.baseStock);
  }
  [Fact]
  public void J15_DarkBlastProjectile()
  {
    // Two tough enemies almost in line, 14 and 24 units ahead, for the projectile to pass through.
    var j = Dark(); var a = Tough(Host.Enemy(j, 14f)); var b = Tough(Host.Enemy(j, 24f, 1f));
    I(j).aimDirection = Vector3.forward; I(j).Hold(Skill4); Run(0.6f);
    // After a 0.6 s hold the blast is still charging and has fired nothing.
    Equal(DarkBlast.Phase.Charge, IsType<DarkBlast>(Body(j)).CurrentPhase);
    Empty(Shots()); I(j).Release(Skill4); JakBlastProjectile shot = null;
    // After release, waits up to 60 frames for the projectile to appear.
    for (int i = 0; i < 60 && !shot; i++) { Ticks(1); shot = Shots().FirstOrDefault(); }
    // 20 frames later it has grown past radius 2 and travels low: its centre is no higher above
    // Jak's feet than its radius.
    NotNull(shot); Ticks(20); True(shot.Radius > 2f);
    InRange(shot.transform.position.y - j.footPosition.y, 0f, shot.Radius); Run(1f);
    // Both enemies take about the same damage, over 10, and the shot counts two hits.
    float hitA = Host.Lost(a), hitB = Host.Lost(b); True(hitA > 10f); InRange(hitB, hitA - 1f, hitA + 1f);
    Equal(2, shot.HitCount); Run(3f);
    // Three seconds later the projectile object is destroyed.
    False(shot);
  }
  [Fact]
  public void DarkBlastSlidesAlongAWallItHitsAtAnAngle()
  {
    // A thin wall 4 units to the right, 10 high and 100 long along +z.
    var j = Dark(); StandIn.CreateWall(j.footPosition + new Vector3(4f, 5f, 50f), new Vector3(0.5f, 10f, 100f));
    // Aimed a quarter unit right for every unit forward, so the shot meets the wall at a slant.
    I(j).aimDirection = new Vector3(0.25f, 0f, 1f).normalized; I(j).Tap(Skill4); JakBlastProjectile shot = null;
    for (int i = 0; i < 90 && !shot; i++) { Ticks(1); shot = Shots().FirstOrDefault(); }
    // at is the position 20 frames after the shot appears; 3 frames later the shot must have moved
    // more than 1 unit.
    NotNull(shot); Ticks(20); var at = shot.transform.position; Ticks(3);
    True(at.x > j.footPosition.x + 3f && (shot.transform.position - at).magnitude > 1f); // past the hit it moves on along the wall
  }
  [Fact]
  public void BlastRules()
  {
    // Radius is clamped to the range 2 to 6, and 0.5 maps to 5.
    Equal(2f, JakBlast.Radius(-1f)); Equal(5f, JakBlast.Radius(0.5f)); Equal(6f, JakBlast.Radius(9f));
    // Over 0.1 s Flatten moves 5 and -5 two units toward 0, and 1 stops at 0 rather than crossing
    // it.
    Equal(3f, JakBlast.Flatten(5f, 0.1f), 4); Equal(-3f, JakBlast.Flatten(-5f, 0.1f), 4); Equal(0f, JakBlast.Flatten(1f, 0.1f));
    // Lift gives 0.1 when its first argument is 0 and nothing when it is 1.5.
    Equal(0.1f, JakBlast.Lift(0f, 0f, 2f, 0.01f), 5); Equal(0f, JakBlast.Lift(1.5f, 0f, 2f, 0.01f));
    Equal(0f, JakBlast.SegmentFraction(1f, 1f, 1f, 0f, 0f, 0f)); Equal(1f, JakBlast.SegmentFraction(5f, 0f, 0f, 2f, 0f, 0f));
    // No impact while the first flag is false; with it set, 1.4 and 60 do not impact, but -1.5 and
    // 60, or 0 and 4, do.
    False(JakBlast.Impacts(false, 9f, 0f, 0f)); False(JakBlast.Impacts(true, 1.4f, 0f, 60f));
    True(JakBlast.Impacts(true, -1.5f, 0f, 60f)); True(JakBlast.Impacts(true, 0f, 0f, 4f)); float x = 0f, y = -60f, z = 0f;
    // Sliding a straight-down speed of 60 along an upward normal keeps the speed at 60.
    True(JakBlast.Slide(ref x, ref y, ref z, 0f, 1f, 0f));
    Equal(60f, new Vector3(x, y, z).magnitude, 2);
    // Heading into a wall whose normal is -x flips x negative while z keeps its sign.
    x = 10f; y = 0f; z = 10f; True(JakBlast.Slide(ref x, ref y, ref z, -1f, 0f, 0f)); True(x < 0f && z > 0f); // turned off the wall
    // A single record does not report a stall.
    False(new JakBlast.Stall().Record(0f, true));
    // After 16 records: 0.4 with the flag set reports a stall, 0.4 without it does not, and 0.04
    // without it does.
    Equal(new[] { true, false, true }, new[] { (0.4f, true), (0.4f, false), (0.04f, false) }.Select(c =>
    { var st = new JakBlast.Stall(); bool r = false; for (int i = 0; i < 16; i++) r = st.Record(c.Item1, c.Item2); return r; }));
  }
  [Fact]
  public void J16_AuraAndVictimLightning()
  {
    // Right after the form starts, the model's dark presentation already draws the aura with
    // sparkles.
    var j = Dark(); var enemy = Host.Enemy(j, 2f); Host.Aim(j, enemy); var dark = Model<JakDarkPresentation>(j);
    True(dark.AuraDrawn && dark.Sparkles > 0); I(j).Tap(Skill1); Run(0.3f);
    // A claw hit on the close enemy makes it the single tracked victim, matched by network id.
    Equal(enemy.netId, Single(j.GetComponent<JakDarkCombat>().Victims).NetId);
    Equal(1, dark.ActiveVictimCount); True(dark.VictimSparkles > 0 && dark.BetweenRequests > 0);
    // The victim's model also gets the color effect component.
    NotNull(Model<JakColorEffect>(enemy));
  }
  [Fact]
  public void DarkAuraRules()
  {
    // A seeded random, so the frame, tick and event counts below repeat on every run.
    var aura = new JakDarkAura(new System.Random(3));
    Action<JakDarkEvent> none = _ => { };
    // A NaN, infinite or negative time step throws, and so does a null event sink.
    foreach (var bad in new[] { double.NaN, double.PositiveInfinity, -0.01 })
      Throws<ArgumentOutOfRangeException>(() => aura.Advance(bad, 1f, true, 20, none));
    Throws<ArgumentNullException>(() => aura.Advance(0.1, 1f, true, 20, null));
    // A fresh aura lets five victim bolts be spent and refuses the sixth.
    Equal(new[] { true, true, true, true, true, false }, Enumerable.Range(0, 6).Select(_ => aura.TrySpendVictimBolt()));
    // 1/120 s is not enough for a frame callback.
    int frames = 0; var events = new List<JakDarkEvent>(); aura.Advance(1.0 / 120, 1f, true, 20, events.Add, _ => frames++);
    Equal(0, frames);
    // Another 3/120 s, 1/30 s in all, gives 2 frames and 10 ticks, with 8 lightning bolts live.
    aura.Advance(3.0 / 120, 1f, true, 20, events.Add, _ => frames++);
    Equal(2, frames); Equal(10, aura.AgeTicks); Equal(8, aura.LightningCount);
    // A full second adds 300 ticks, 310 in all, but only 15 frames, and the lightning count falls
    // to 0.
    aura.Advance(1.0, 1f, true, 20, events.Add, _ => frames++);
    Equal(17, frames); Equal(310, aura.AgeTicks); Equal(0, aura.LightningCount);
    // One sparkle per frame, 17 in all, each from joints 3 to 19 of 20; probes come only from
    // joints 3 to 9.
    var sparkles = events.Where(e => e.Kind == K.Sparkle).ToList(); Equal(17, sparkles.Count);
    All(sparkles, e => InRange(e.SourceJoint, 3, 19));
    All(events.Where(e => e.Kind == K.Probe), e => InRange(e.SourceJoint, 3, 9)); events.Clear();
    // With the second argument at 0.4, or the flag false, no events are emitted.
    aura.Advance(0.5, 0.4f, true, 20, events.Add); aura.Advance(0.5, 1f, false, 20, events.Add);
    Empty(events);
    // With only 6 joints, every event has source joint -1.
    aura.Advance(0.05, 1f, true, 6, events.Add);
    All(events, e => Equal(-1, e.SourceJoint));
  }
  [Fact]
  public void DarkVictimEffectRules()
  {
    var r = new System.Random(5);
    // A negative age or a negative second argument throws.
    Throws<ArgumentOutOfRangeException>(() => new JakDarkVictimEffect(r, -1));
    Throws<ArgumentOutOfRangeException>(() => new JakDarkVictimEffect(r, 0, -1));
    // An age of 0.1 s is 30 ticks, the same 300 per second that the aura counts.
    Equal(30, new JakDarkVictimEffect(r, 0.1).AgeTicks); var aura = new JakDarkAura(r);
    var fresh = new JakDarkVictimEffect(r); var late = new JakDarkVictimEffect(r, 1.0);
    // A null aura throws.
    Throws<ArgumentNullException>(() => fresh.AdvanceFrame(null, true, true, 62, 20, _ => { }));
    // The aura advances one 1/60 s frame before victim frames are stepped.
    aura.Advance(1.0 / 60, 0f, true, 20, _ => { }); var a = new List<JakDarkEvent>(); var b = new List<JakDarkEvent>();
    fresh.AdvanceFrame(aura, true, true, 62, 20, a.Add);
    fresh.AdvanceFrame(aura, true, true, 62, 20, a.Add);
    // Two frames of the fresh effect give a sparkle, a dark tint and a between-bolt request.
    late.AdvanceFrame(aura, true, true, 62, 20, b.Add); Equal(new[] { K.Sparkle, K.DarkTint, K.Between }, a.Select(e => e.Kind));
    // The single frame of the 1 s old effect adds a shock tint and a probe.
    Equal(new[] { K.Sparkle, K.DarkTint, K.ShockTint, K.Probe }, b.Select(e => e.Kind));
    Equal(4, aura.LightningCount);
    // Across a frame with the second flag false and then one with it true, the only event is End,
    // and the effect is no longer active.
    a.Clear(); aura.Advance(1.0 / 60, 0f, true, 20, _ => { }); fresh.AdvanceFrame(aura, true, false, 62, 20, a.Add);
    aura.Advance(1.0 / 60, 0f, true, 20, _ => { }); fresh.AdvanceFrame(aura, true, true, 62, 20, a.Add);
    Equal(K.End, Single(a).Kind); False(fresh.Active);
  }
  [Fact]
  public void J21_Death()
  {
    // Jak is 0.5 s into a board ride when the lethal hit lands.
    var j = Host.Jak(utility: C.JetBoard); I(j).Tap(Skill3); Run(0.5f);
    j.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = j.corePosition }); Run(0.3f);
    // Death takes the body machine, drops the board rig straight to Off and leaves the full-body
    // override layer on Empty.
    IsType<JakDeath>(Body(j)); Equal(JakBoardPhase.Off, Model<JakBoardRig>(j).Phase); var anim = Model<Animator>(j);
    True(anim.GetCurrentAnimatorStateInfo(anim.GetLayerIndex("FullBody, Override")).IsName("Empty"));
  }
  /// <summary>
  /// Serializes a state and reads the bytes into a new instance made by the parameterless
  /// constructor, so the two can be compared field by field.
  /// </summary>
  static T RoundTrip<T>(T state) where T : EntityState, new()
  { var w = new NetworkWriter(); state.OnSerialize(w); var copy = new T(); copy.OnDeserialize(Rd(w)); return copy; }
  [Fact]
  public void J22_StatesRoundTrip()
  {
    // Held 10 frames and released 8 frames ago, the blast is in its release phase.
    var j = Dark(); I(j).aimDirection = Vector3.forward; I(j).Hold(Skill4); Ticks(10); I(j).Release(Skill4); Ticks(8);
    var blast = IsType<DarkBlast>(Body(j)); var b = RoundTrip(blast);
    Equal((DarkBlast.Phase.Release, blast.Rate, blast.Launched), (b.CurrentPhase, b.Rate, b.Launched));
    // After 1.5 s, two claw swings 0.6 s apart check that both step 0 and step 1 survive the round
    // trip.
    Equal(blast.Age, b.Age, 3); Run(1.5f); I(j).Tap(Skill1); Ticks(2);
    Equal(0, RoundTrip((DarkClaws)Weapon(j)).Step); Run(0.6f); I(j).Tap(Skill1); Ticks(2);
    // Then a bomb 4 frames in is compared by phase, rate and clip time.
    Equal(1, RoundTrip((DarkClaws)Weapon(j)).Step); Run(1f); I(j).Tap(Skill2); Ticks(4);
    var bomb = IsType<DarkBomb>(Weapon(j)); var m = RoundTrip(bomb);
    Equal((bomb.CurrentPhase, bomb.Rate), (m.CurrentPhase, m.Rate)); Equal(bomb.ClipTime, m.ClipTime, 3);
  }
  [Fact]
  public void J22_CombatSnapshots()
  {
    // Holding the wave concussor's skill for 0.4 s leaves the weapon combat component charging.
    var j = Host.Jak(secondary: C.WaveConcussor); I(j).Hold(Skill2); Run(0.4f);
    var combat = j.GetComponent<JakWeaponCombat>(); True(combat.IsCharging);
    // The initial-state snapshot is read on a separate object with the server flag off, as a
    // client would read it.
    var w = new NetworkWriter(); combat.OnSerialize(w, true); var client = new GameObject("client"); NetworkServer.active = false;
    try
    {
      var copy = client.AddComponent<JakWeaponCombat>(); copy.OnDeserialize(Rd(w), true);
      // Kind, action id, sampled attack speed and wave charge all match.
      Equal((JakWeaponCombat.Kind.Charge, combat.ActionId, combat.SampledAttackSpeed), (copy.ActionKind, copy.ActionId, copy.SampledAttackSpeed));
      Equal(combat.WaveCharge, copy.WaveCharge, 4); var bad = new NetworkWriter();
      // A hand-built delta snapshot with a bad final byte must throw.
      bad.Write(9u); bad.Write(1u); bad.Write((byte)0); bad.Write(0u); bad.Write(1f); bad.Write(0f); bad.Write((byte)33);
      Throws<InvalidOperationException>(() => copy.OnDeserialize(Rd(bad), false));
      var dark = client.AddComponent<JakDarkCombat>();
      // Dark-combat snapshot: a leading uint, a count, then each victim's network id and start
      // time.
      var snap = new NetworkWriter(); snap.Write(5u); snap.Write(1); snap.Write(new NetworkInstanceId(77)); snap.Write(2.5f);
      dark.OnDeserialize(Rd(snap), false);
      Equal((new NetworkInstanceId(77), 2.5f), (dark.Victims[0].NetId, dark.Victims[0].StartedAt));
      // A snapshot with a lower leading number, 4 after 5, is ignored, so the victim stays.
      var stale = new NetworkWriter(); stale.Write(4u); stale.Write(0); dark.OnDeserialize(Rd(stale), false);
      // A negative count throws.
      Single(dark.Victims); var neg = new NetworkWriter(); neg.Write(6u); neg.Write(-1);
      Throws<InvalidOperationException>(() => dark.OnDeserialize(Rd(neg), false));
    }
    finally { NetworkServer.active = true; UnityEngine.Object.Destroy(client); }
    // Lets go of the held secondary so the body is not left charging.
    I(j).Release(Skill2);
  }
}
