// J10-J16, J21, J22: roll, board, Dark Jak and its skills, dark presentation, death, replication.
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
using Button = RoR2.InputBankTest.Button;
using P = JakSurvivor.JakBoardPhysics;

public class FormTests
{
    static float Flat(CharacterBody b) { var v = b.characterMotor.velocity; v.y = 0f; return v.magnitude; }
    static T Model<T>(CharacterBody b) => b.modelLocator.modelTransform.GetComponent<T>();
    static void Ticks(int n) { for (int i = 0; i < n; i++) PlayerLoop.Tick(); }
    static CharacterBody Dark()
    {
        var jak = Host.Jak();
        jak.inputBank.Tap(Button.Skill4);
        PlayerLoop.Run(1f);
        return jak;
    }

    [Fact]
    public void J10_RollCarriesAlongInputAndJumpTurnsIntoLeap()
    {
        var jak = Host.Jak();
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        Ticks(3);
        Assert.IsType<DodgeRoll>(Host.State(jak, "Body"));
        Assert.True(Flat(jak) > jak.moveSpeed * 2f && jak.characterMotor.velocity.z > 0f);
        jak.inputBank.Tap(Button.Jump); // early press is remembered until the 0.25 s mark
        Ticks(14);
        var leap = Assert.IsType<RollLeap>(Host.State(jak, "Body"));
        Assert.True(jak.characterMotor.velocity.y > 0f && leap.carry.z > jak.moveSpeed);
        PlayerLoop.Run(1.5f);
        Assert.IsType<JakMain>(Host.State(jak, "Body"));
        // Without move input the roll goes along the facing; without jump it ends at 0.45 s.
        jak.inputBank.moveVector = Vector3.zero;
        jak.characterDirection.forward = Vector3.right;
        jak.inputBank.Tap(Button.Skill3);
        Ticks(3);
        Assert.True(jak.characterMotor.velocity.x > jak.moveSpeed && Math.Abs(jak.characterMotor.velocity.z) < 0.5f);
        PlayerLoop.Run(0.5f);
        Assert.IsType<JakMain>(Host.State(jak, "Body"));
    }

    [Fact]
    public void RollSpeedFallsLinearlyThenHolds()
    {
        Assert.Equal(7f * 2.8f, JakRoll.Speed(7f, 0f), 3);
        Assert.Equal(15.55f, JakRoll.Speed(7f, 0.225f), 2);
        Assert.Equal(7f * 23f / 14f, JakRoll.Speed(7f, 0.45f), 3);
        Assert.Equal(7f * 23f / 14f, JakRoll.Speed(7f, 2f), 3);
        Assert.Equal("roll-stn", JakRoll.RollSound(new Vector3(0f, 500f, 0f))); // no ground below
    }

    [Fact]
    public void J11_BoardRidesAtSprintJumpsAndCooldownStartsWhenRideEnds()
    {
        var jak = Host.Jak(utility: JakContent.JetBoard);
        var utility = jak.skillLocator.utility;
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(0.6f);
        var board = Assert.IsType<JetBoard>(Host.State(jak, "Body"));
        Assert.True(jak.isSprinting);
        Assert.Equal(JakBoardPhase.Riding, Model<JakBoardRig>(jak).Phase);
        Assert.Equal(board.TargetSpeed, Flat(jak), 1);
        Assert.True(board.TargetSpeed >= jak.moveSpeed * 2.6f);
        Assert.Equal(6f, utility.cooldownRemaining, 2);
        Tap(jak, Button.Skill3, 5); // before 1 s a skill press does not end the ride
        Assert.IsType<JetBoard>(Host.State(jak, "Body"));
        float floor = jak.footPosition.y, top = floor;
        jak.inputBank.Tap(Button.Jump);
        for (int i = 0; i < 40; i++) { PlayerLoop.Tick(); top = Mathf.Max(top, jak.footPosition.y); }
        Assert.True(top - floor > 0.3f);
        PlayerLoop.Run(0.5f);
        Tap(jak, Button.Skill3, 2);
        Assert.IsType<JakMain>(Host.State(jak, "Body"));
        Assert.NotEqual(JakBoardPhase.Riding, Model<JakBoardRig>(jak).Phase);
        PlayerLoop.Run(1f);
        Assert.InRange(utility.cooldownRemaining, 4.5f, 5.5f);
        Assert.Equal(JakBoardPhase.Off, Model<JakBoardRig>(jak).Phase);
    }

    static void Tap(CharacterBody jak, Button b, int ticks) { jak.inputBank.Tap(b); Ticks(ticks); }

    [Fact]
    public void BoardRideEndsByItselfAfterFourSeconds()
    {
        var jak = Host.Jak(utility: JakContent.JetBoard);
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(3.8f);
        Assert.IsType<JetBoard>(Host.State(jak, "Body"));
        PlayerLoop.Run(0.3f);
        Assert.IsType<JakMain>(Host.State(jak, "Body"));
    }

    [Fact]
    public void BoardPhysicsRules()
    {
        var riding = P.Step(default, 0f, JakBoardPhase.Riding, true, 0f, 0f);
        Assert.False(riding.QuickJumpWindow); // never-landed state starts at infinity
        var off = P.Step(new P.State(JakBoardPhase.Riding, cushion: 1f, shock: 2f), 0.1f, JakBoardPhase.Off, true, 0f, 0f);
        Assert.Equal(0f, off.Lift);
        Assert.Equal(0f, new P.State(JakBoardPhase.Riding, cushion: 0.2f, shock: -0.75f).Lift);
        Assert.Equal(1f, P.CushionTarget(JakBoardPhase.Riding, true, 9f));
        Assert.Equal(0.5f, P.CushionTarget(JakBoardPhase.Riding, false, 1.5f));
        Assert.Equal(0f, P.CushionTarget(JakBoardPhase.Riding, false, float.PositiveInfinity));
        Assert.Equal(0f, P.CushionTarget(JakBoardPhase.Dismounting, true, 0f));
        Assert.True(P.UsesAirPose(false, 0.1f, 1.01f));
        Assert.False(P.UsesAirPose(false, 0.09f, 5f));
        Assert.False(P.UsesAirPose(false, 1f, 1f));
        Assert.False(P.UsesAirPose(true, 1f, 5f));
        Assert.True(P.CanQuickJump(JakBoardPhase.Riding, 0.1f, 0.49f));
        Assert.False(P.CanQuickJump(JakBoardPhase.Riding, 0.1f, 0.5f));
        Assert.False(P.CanQuickJump(JakBoardPhase.Riding, 0f, 0f));
        Assert.False(P.CanQuickJump(JakBoardPhase.Dismounting, 1f, 0f));
        Assert.Equal(1f, P.BounceGain(-20f), 4);
        Assert.Equal(0.65f, P.BounceGain(-6.5f), 4);
        Assert.Equal(0.3f, P.BounceGain(0f), 4);
        // A hard landing clamps at -0.75 and bounces; a soft one clamps without a bounce.
        var hard = P.StepSpring(new P.Spring(0f, 0f), 0.1f, true, -80f, 0f, 0f);
        Assert.True(hard.Bounce && hard.Offset == -0.75f && hard.Velocity == 0f && hard.BounceGain == 1f);
        var soft = P.StepSpring(new P.Spring(-0.74f, -2f), 0.1f, true, 0f, 0f, 0f);
        Assert.False(soft.Bounce); Assert.Equal(-0.75f, soft.Offset);
        var high = P.StepSpring(new P.Spring(9.9f, 50f), 0.1f, true, 0f, 0f, 0f);
        Assert.Equal(10f, high.Offset); Assert.Equal(0f, high.Velocity);
        var air = P.StepSpring(new P.Spring(0.5f, 0f), 0.1f, false, 0f, 0f, 0f);
        Assert.Equal(0.5f * MathF.Pow(0.99f, 6f), air.Offset, 4); // offset holds in the air, only damped
        // A landing opens the quick-jump window; the dismount finishes after 0.3 s.
        var flying = P.Step(riding, 0.2f, JakBoardPhase.Riding, false, 2f, -8f);
        var landed = P.Step(P.Step(flying, 0.016f, JakBoardPhase.Riding, true, 0f, 0f), 0.05f, JakBoardPhase.Riding, true, 0f, 0f);
        Assert.Equal(0.05f, landed.SecondsSinceLanding, 4);
        var down = P.Step(landed, 0.2f, JakBoardPhase.Dismounting, true, 0f, 0f);
        Assert.False(down.GetOffFinished);
        Assert.True(P.Step(down, 0.1f, JakBoardPhase.Dismounting, true, 0f, 0f).GetOffFinished);
        Assert.Equal(0f, P.Step(down, 0.1f, JakBoardPhase.Riding, true, 0f, 0f).DismountAge);
    }

    [Fact]
    public void J12_DarkFormSwapsSkillsForTenSecondsAndRestoresThem()
    {
        var jak = Dark();
        var s = jak.skillLocator;
        Assert.True(jak.HasBuff(JakContent.DarkBuff));
        Assert.Same(JakContent.DarkClaws, s.primary.skillDef);
        Assert.Same(JakContent.DarkBomb, s.secondary.skillDef);
        Assert.Same(JakContent.DarkBlast, s.special.skillDef);
        PlayerLoop.Run(8.5f);
        Assert.True(jak.HasBuff(JakContent.DarkBuff));
        PlayerLoop.Run(0.8f);
        Assert.False(jak.HasBuff(JakContent.DarkBuff));
        Assert.Equal(new[] { "JakBlaster", "JakScatter", "JakDark" }, new[] { s.primary, s.secondary, s.special }.Select(k => k.skillDef.skillName));
        // Death drops the form even while the buff remains.
        jak = Dark();
        jak.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = jak.corePosition });
        PlayerLoop.Run(0.2f);
        Assert.True(jak.HasBuff(JakContent.DarkBuff));
        Assert.Equal("JakBlaster", jak.skillLocator.primary.skillDef.skillName);
    }

    [Fact]
    public void J13_ClawComboStepsToFinisherAndResetsAfterPause()
    {
        var jak = Dark();
        var enemy = Host.Enemy(jak, 2f);
        Host.Aim(jak, enemy);
        var steps = new List<int>(); var lost = new List<float>();
        for (int i = 0; i < 4; i++)
        {
            if (i == 3) PlayerLoop.Run(0.6f); // pause past the 0.4 s grace
            enemy.healthComponent.health = 1000f;
            jak.inputBank.Tap(Button.Skill1);
            Ticks(2);
            steps.Add(Assert.IsType<DarkClaws>(Host.State(jak, "Weapon")).Step);
            PlayerLoop.Run(0.6f);
            lost.Add(1000f - enemy.healthComponent.health);
        }
        Assert.Equal(new[] { 0, 1, 2, 0 }, steps);
        Assert.True(Balance.ClawCombo[2].Finisher && !Balance.ClawCombo[0].Finisher);
        Assert.True(lost[0] > 0f && lost[1] == lost[0]);
        Assert.Equal(2f * lost[0], lost[2], 2);
    }

    [Fact]
    public void J14_BombBlastsRadiusFourteenWithStunAndSharesSecondaryCharges()
    {
        var jak = Host.Jak();
        jak.inputBank.Tap(Button.Skill2); // a Scatter charge spent before the form
        PlayerLoop.Run(0.5f);
        jak.inputBank.Tap(Button.Skill4);
        PlayerLoop.Run(1f);
        var secondary = jak.skillLocator.secondary;
        Assert.Equal(1, secondary.stock);
        var near = Host.Enemy(jak, 12f); var far = Host.Enemy(jak, 16f, 3f);
        near.healthComponent.health = 1000f;
        jak.inputBank.Tap(Button.Skill2);
        for (int i = 0; i < 90 && near.healthComponent.health == 1000f; i++) PlayerLoop.Tick();
        Assert.True(near.healthComponent.health < 1000f);
        Ticks(2);
        Assert.IsType<StunState>(Host.State(near, "Body"));
        Assert.Equal(0f, Host.Lost(far));
        Assert.Equal(0, secondary.stock);
        Assert.Equal(0, secondary.baseStock);
    }

    [Fact]
    public void J15_DarkBlastChargesLaunchesHugsFloorAndHitsEachEnemyOnce()
    {
        var jak = Dark();
        var a = Host.Enemy(jak, 14f); var b = Host.Enemy(jak, 24f, 1f);
        a.healthComponent.health = b.healthComponent.health = 1000f;
        jak.inputBank.aimDirection = Vector3.forward;
        jak.inputBank.Hold(Button.Skill4);
        PlayerLoop.Run(0.6f);
        Assert.Equal(DarkBlast.Phase.Charge, Assert.IsType<DarkBlast>(Host.State(jak, "Body")).CurrentPhase);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<JakBlastProjectile>());
        jak.inputBank.Release(Button.Skill4);
        JakBlastProjectile shot = null;
        for (int i = 0; i < 60 && !shot; i++) { PlayerLoop.Tick(); shot = UnityEngine.Object.FindObjectsOfType<JakBlastProjectile>().FirstOrDefault(); }
        Assert.NotNull(shot);
        Ticks(20);
        Assert.True(shot.Radius > 2f);
        Assert.InRange(shot.transform.position.y - jak.footPosition.y, 0f, shot.Radius);
        PlayerLoop.Run(1f);
        float hitA = 1000f - a.healthComponent.health, hitB = 1000f - b.healthComponent.health;
        Assert.True(hitA > 0f); Assert.Equal(hitA, hitB, 2);
        Assert.Equal(2, shot.HitCount);
        PlayerLoop.Run(3f);
        Assert.False(shot); // ends by 4 s on open ground
    }

    [Fact]
    public void BlastRules()
    {
        Assert.Equal(2f, JakBlast.Radius(-1f)); Assert.Equal(5f, JakBlast.Radius(0.5f)); Assert.Equal(6f, JakBlast.Radius(9f));
        Assert.Equal(3f, JakBlast.Flatten(5f, 0.1f), 4); Assert.Equal(-3f, JakBlast.Flatten(-5f, 0.1f), 4);
        Assert.Equal(0f, JakBlast.Flatten(1f, 0.1f));
        Assert.Equal(0.1f, JakBlast.Lift(0f, 0f, 2f, 0.01f), 5); Assert.Equal(0f, JakBlast.Lift(1.5f, 0f, 2f, 0.01f));
        Assert.Equal(0f, JakBlast.SegmentFraction(1f, 1f, 1f, 0f, 0f, 0f));
        Assert.Equal(1f, JakBlast.SegmentFraction(5f, 0f, 0f, 2f, 0f, 0f));
        Assert.Equal(0f, JakBlast.SegmentFraction(-5f, 0f, 0f, 2f, 0f, 0f));
        Assert.False(JakBlast.CrossesLaunch(0.23f, 2f)); Assert.True(JakBlast.CrossesLaunch(0.234f, 2f));
        Assert.False(JakBlast.Impacts(false, 9f, 0f, 0f));
        Assert.False(JakBlast.Impacts(true, 1.4f, 0f, 60f));
        Assert.True(JakBlast.Impacts(true, -1.5f, 0f, 60f)); Assert.True(JakBlast.Impacts(true, 0f, 0f, 4f));
        float x = 0f, y = -60f, z = 0f;
        Assert.True(JakBlast.Slide(ref x, ref y, ref z, 0f, 1f, 0f)); // head-on into the floor
        Assert.Equal(60f, new Vector3(x, y, z).magnitude, 2);
        Assert.False(new JakBlast.Stall().Record(0f, true)); // seeded history keeps a new shot alive
        Assert.Equal(new[] { true, false, true }, new[] { (0.4f, true), (0.4f, false), (0.04f, false) }.Select(c =>
        { var st = new JakBlast.Stall(); bool r = false; for (int i = 0; i < 16; i++) r = st.Record(c.Item1, c.Item2); return r; }));
    }
}
