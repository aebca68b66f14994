// J4-J9: movement and weapons, run as the host runs them, then the rules they rest on.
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
using Console = System.Console;

public class WeaponJobTests
{
    // What the plug-in and the stand-ins print while the action runs (sounds, effects).
    static string Log(Action action)
    {
        var old = Console.Out; var writer = new StringWriter(); Console.SetOut(writer);
        try { action(); } finally { Console.SetOut(old); }
        return writer.ToString();
    }
    // Damage dealt during the action, in order.
    static List<DamageReport> Hits(Action action)
    {
        var hits = new List<DamageReport>(); Action<DamageReport> add = hits.Add;
        GlobalEventManager.onServerDamageDealt += add;
        try { action(); } finally { GlobalEventManager.onServerDamageDealt -= add; }
        return hits;
    }
    static float Top(CharacterBody jak, int ticks)
    {
        float top = jak.footPosition.y;
        for (int i = 0; i < ticks; i++) { PlayerLoop.Tick(); top = Mathf.Max(top, jak.footPosition.y); }
        return top;
    }

    [Fact]
    public void J4_HeldJumpGoesHigherAndDoubleJumpPlaysItsSound()
    {
        var jak = Host.Jak();
        float Jump(float held)
        {
            float floor = jak.footPosition.y; jak.inputBank.Hold(B.Jump);
            PlayerLoop.Run(held); jak.inputBank.Release(B.Jump);
            float top = Top(jak, 90); return top - floor;
        }
        float tap = Jump(0.02f), held = Jump(0.5f);
        Assert.InRange(tap, 0.4f, 1.2f);
        Assert.InRange(held, 2.5f, 3.0f);
        jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.3f);
        float before = jak.footPosition.y; float top = 0f;
        int count = 0;
        string log = Log(() => { jak.inputBank.Tap(B.Jump); PlayerLoop.Tick(); count = jak.characterMotor.jumpCount; top = Top(jak, 40); });
        Assert.Equal(2, count);
        Assert.Contains("limiter jump-double ", log);
        Assert.True(top - before > 0.4f, (top - before).ToString());
        Assert.Empty(PlayerLoop.Exceptions);
    }

    [Fact]
    public void J4_LedgeGraceTurnsALateTapIntoTheGroundJumpOnlyWithinTheWindow()
    {
        var jak = Host.Jak();
        var motor = jak.characterMotor;
        motor.Motor.SetPosition(jak.transform.position + Vector3.up * 8f); // walked off a ledge
        PlayerLoop.Run(0.1f);
        Assert.Equal(1, motor.jumpCount);
        string log = Log(() => { jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.05f); });
        Assert.Equal(1, motor.jumpCount); // spent as the ground jump; the double jump is still left
        Assert.Contains("limiter jump ", log);
        jak = Host.Jak(); motor = jak.characterMotor;
        motor.Motor.SetPosition(jak.transform.position + Vector3.up * 8f);
        PlayerLoop.Run(0.3f);
        log = Log(() => { jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.05f); });
        Assert.Equal(2, motor.jumpCount);
        Assert.Contains("limiter jump-double ", log);
    }

    [Fact]
    public void J5_BlasterShootsTheEnemyInLineWithEffectsAndSound()
    {
        var jak = Host.Jak(); var enemy = Host.Enemy(jak, 12f); Host.Aim(jak, enemy);
        List<DamageReport> hits = null;
        string log = Log(() => hits = Hits(() => { jak.inputBank.Hold(B.Skill1); PlayerLoop.Tick(); PlayerLoop.Tick();
            Assert.IsType<Blaster>(Host.State(jak, "Weapon")); jak.inputBank.Release(B.Skill1); PlayerLoop.Run(0.5f); }));
        var hit = Assert.Single(hits);
        Assert.Same(enemy, hit.victimBody);
        Assert.Equal(2.4f * jak.damage, hit.damageInfo.damage, 3);
        Assert.Contains("Jak3BlasterTracer", log); Assert.Contains("Jak3BlasterHit", log); Assert.Contains("limiter blaster ", log);
        Assert.IsNotType<Blaster>(Host.State(jak, "Weapon"));
    }

    [Fact]
    public void J6_ArcLocksOnInTheConeAndChainsAtThreeQuarters()
    {
        var jak = Host.Jak(JakContent.ArcWielder);
        var first = Host.Enemy(jak, 12f); var second = Host.Enemy(jak, 14f, 2.5f); var behind = Host.Enemy(jak, -10f);
        Host.Aim(jak, first);
        var combat = jak.GetComponent<JakWeaponCombat>();
        List<DamageReport> hits = null;
        string log = Log(() => hits = Hits(() => { jak.inputBank.Hold(B.Skill1); PlayerLoop.Run(1.5f);
            Assert.IsType<ArcWielder>(Host.State(jak, "Weapon"));
            Assert.Same(first.mainHurtBox, combat.ArcFocus);
            jak.inputBank.Release(B.Skill1); PlayerLoop.Run(0.3f); }));
        Assert.True(combat.ArcPulseCount >= 3);
        Assert.DoesNotContain(hits, h => h.victimBody == behind);
        int chained = hits.FindIndex(h => h.victimBody == second);
        Assert.True(chained > 0);
        Assert.Same(first, hits[chained - 1].victimBody);
        Assert.Equal(0.75f, hits[chained].damageInfo.damage / hits[chained - 1].damageInfo.damage, 3);
        Assert.Equal(1.6f * jak.damage, hits[0].damageInfo.damage / (hits[0].damageInfo.crit ? 2f : 1f), 3);
        Assert.Contains("limiter arc-loop ", log);
        Assert.Equal(JakWeaponCombat.Kind.None, combat.ActionKind);
    }

    [Fact]
    public void J7_ScatterHitsEachEnemyInTheFanOnceAndHarderUpClose()
    {
        var jak = Host.Jak();
        var near = Host.Enemy(jak, 4f); var far = Host.Enemy(jak, 9f, 2.5f); var behind = Host.Enemy(jak, -5f);
        Host.Aim(jak, near);
        List<DamageReport> hits = null;
        string log = Log(() => hits = Hits(() => { jak.inputBank.Tap(B.Skill2); PlayerLoop.Run(1f); }));
        var n = Assert.Single(hits, h => h.victimBody == near); var f = Assert.Single(hits, h => h.victimBody == far);
        Assert.DoesNotContain(hits, h => h.victimBody == behind);
        Assert.Equal(1.5f, n.damageInfo.damage / f.damageInfo.damage, 3);
        Assert.Contains("Jak3ScatterMuzzle", log); Assert.Contains("JakScatterHit", log);
    }

    [Fact]
    public void J8_WaveChargesReleasesGrowsAndSparesTheEnemyBehindAWall()
    {
        var jak = Host.Jak(secondary: JakContent.WaveConcussor);
        var near = Host.Enemy(jak, 5f); var hidden = Host.Enemy(jak, -6f);
        var wall = StandIn.CreateWall(jak.footPosition + new Vector3(0f, 1.5f, -3f), new Vector3(6f, 3f, 0.5f));
        var combat = jak.GetComponent<JakWeaponCombat>();
        Host.Aim(jak, near);
        jak.inputBank.Hold(B.Skill2); PlayerLoop.Run(1f);
        Assert.IsType<WaveConcussor>(Host.State(jak, "Weapon"));
        Assert.Equal(1f, combat.WaveCharge);
        string log = Log(() => { jak.inputBank.Release(B.Skill2); PlayerLoop.Tick(); PlayerLoop.Tick(); });
        Assert.IsType<WaveRecovery>(Host.State(jak, "Weapon"));
        Assert.Equal(1, combat.WaveCount);
        float r0 = combat.GetWave(0).Radius; PlayerLoop.Run(0.1f);
        Assert.True(combat.GetWave(0).Radius > r0);
        PlayerLoop.Run(1.5f);
        Assert.Equal(0, combat.WaveCount);
        Assert.True(Host.Lost(near) > 20f);
        Assert.Equal(0f, Host.Lost(hidden));
        Assert.Contains("limiter wave-shot ", log);
        UnityEngine.Object.Destroy(wall);
    }

    [Fact]
    public void J9_SpinHitsFiresTheVolleyAlongItsHeadingAndRecoversToMain()
    {
        var jak = Host.Jak(secondary: JakContent.Spin); var enemy = Host.Enemy(jak, 1.5f);
        var body = EntityStateMachine.FindByCustomName(jak.gameObject, "Body");
        jak.inputBank.Tap(B.Skill2); PlayerLoop.Tick(); PlayerLoop.Tick();
        Assert.IsType<SpinAttack>(body.state);
        Assert.True(Host.Lost(enemy) > 0f);
        jak.inputBank.Hold(B.Skill1);
        var seen = new List<string>(); int volley = 0;
        for (int i = 0; i < 90; i++)
        {
            PlayerLoop.Tick();
            if (seen.LastOrDefault() != body.state.GetType().Name) seen.Add(body.state.GetType().Name);
            if (Host.State(jak, "Weapon") is Blaster shot && shot.ShotTime == Time.fixedTime && shot.Spinning)
            {
                volley++;
                var expected = JakAim.Shot(body, jak.inputBank.GetAimRay()).Ray.direction;
                Assert.True(Vector3.Angle(expected, shot.ShotRay.direction) < 1f);
            }
        }
        jak.inputBank.Release(B.Skill1);
        Assert.True(volley >= 2);
        Assert.Equal(new[] { "SpinAttack", "SpinRecovery", "JakMain" }, seen.ToArray());
        jak = Host.Jak(secondary: JakContent.Spin);
        jak.inputBank.Tap(B.Jump); PlayerLoop.Run(0.3f);
        float before = jak.footPosition.y;
        jak.inputBank.Tap(B.Skill2); PlayerLoop.Tick();
        Assert.Equal(JakSpinVariant.AirYellow, Assert.IsType<SpinAttack>(Host.State(jak, "Body")).Variant);
        float top = Top(jak, 30);
        Assert.True(top - before > 0.5f);
        PlayerLoop.Run(2f);
        Assert.IsType<JakMain>(Host.State(jak, "Body"));
        Assert.Empty(PlayerLoop.Exceptions);
    }
}
