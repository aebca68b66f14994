/*
 * Runs one swing of the claw combo on the weapon machine. The stepped skill sets Step before
 * entry, and OnEnter reads that step's Balance.ClawCombo entry to fill the melee fields before the
 * base melee state runs the hit. Step is sent to peers as a byte so each one plays the same clip
 * and muzzle. The state can only be interrupted by higher-priority actions until the step's hit
 * window ends; for example, a HitEnd of 0.5 with a 0.6 s duration holds PrioritySkill for the
 * first 0.3 s.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;

namespace JakSurvivor.States;

/// <summary>A basic melee attack whose combo step the stepped primary skill supplies.</summary>
public sealed class DarkClaws : BasicMeleeAttack, SteppedSkillDef.IStepSetter {
    public int Step { get; private set; }
    private Balance.ClawStep definition;

    public bool InHitStop => authorityInHitPause;

    protected override bool allowExitFire => false;

    public void SetStep(int step) => Step = step;

    public override void OnEnter() {
        // Step indexes Balance.ClawCombo, JakAnimator.ClawSlashChildren and the clip table, so it
        // must be set before OnEnter and be valid in all three.
        definition = Balance.ClawCombo[Step];
        baseDuration = definition.Duration;
        damageCoefficient = definition.Damage;
        hitBoxGroupName = "JakClaws";
        mecanimHitboxActiveParameter = "Claw.hitBoxActive";
        hitEffectPrefab = JakEffects.Get("claw");
        procCoefficient = 1;
        // Finisher steps push and pause harder: 600 force and 0.12 s of hit pause, against 200 and
        // 0.08 s for the other steps.
        pushAwayForce = definition.Finisher ? 600 : 200;
        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        hitPauseDuration = definition.Finisher ? 0.12f : 0.08f;
        scaleHitPauseDurationAndVelocityWithAttackSpeed = true;
        swingEffectPrefab = definition.Finisher ? JakContent.ClawFinisherSlashEffect : JakContent.ClawSlashEffect;
        swingEffectMuzzleString = JakAnimator.ClawSlashChildren[Step];
        // All melee fields are set before base.OnEnter so the base entry builds the attack from
        // them.
        base.OnEnter();
        // Turning to the aim after the base entry makes the swing face where the player aims.
        if (characterDirection) characterDirection.forward = GetAimRay().direction;
        JakAudio.Play("claws", gameObject, "Play_imp_attack");
    }

    /// <summary>Stops any running weapon action before the swing clip plays.</summary>
    protected override void PlayAnimation() {
        if (JakAnimator.HasWeaponAction(animator)) JakAnimator.StopWeaponAction(animator);
        PlayAnimation("FullBody, Override", JakAnimator.States.ClawCombo[Step],
            "Claw.playbackRate", duration, 0f);
    }

    public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer) {
        base.OnSerialize(writer);
        // The step goes out as one byte after the base data, and OnDeserialize reads it back in
        // the same order.
        writer.Write((byte) Step);
    }

    public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader) {
        base.OnDeserialize(reader);
        Step = reader.ReadByte();
    }

    /// <summary>Committed until the strike's hit window ends, then open to skills.</summary>
    public override InterruptPriority GetMinimumInterruptPriority() =>
        fixedAge < definition.HitEnd * duration ? InterruptPriority.PrioritySkill : InterruptPriority.Skill;
}
