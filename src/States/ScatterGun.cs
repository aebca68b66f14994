/*
 * Fires one scatter-gun blast. On entry every peer plays the gesture, sound, muzzle effect and
 * recoil, while only the authority deals damage through ScatterShot. The state lasts
 * JakAssets.ScatterRecovery divided by attack speed. Anything can interrupt it after the committed
 * part, which is 0.1 s at attack speed 1 or 0.05 s at 2.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace JakSurvivor.States;

/// <summary>A single scatter-gun blast from the right muzzle along the aim.</summary>
public sealed class ScatterGun : BaseSkillState {
    private float duration;
    private float committedDuration;

    public override void OnEnter() {
        base.OnEnter();
        duration = JakAssets.ScatterRecovery / attackSpeedStat;
        committedDuration = 0.1f / attackSpeedStat;
        Ray aim = GetAimRay();
        var muzzle = FindModelChild("MuzzleRight");
        // The shot starts at the right muzzle but points along the aim ray.
        var shot = new ScatterShot(muzzle.position, aim.direction);
        StartAimMode(aim, 2f, false);
        // The crossfade lasts an eighth of the state's duration.
        PlayCrossfade("Gesture, Override", "FireScatter", "Scatter.playbackRate", duration, duration / 8f);
        PlayAnimation("Gun", "FireScatter", "Scatter.playbackRate", duration, 0f);
        JakAudio.Play("scatter", gameObject, "Play_bandit2_m1_shotgun");
        var effect = shot.EffectData;
        // The blocked check runs from the aim origin, and its result rides to the effect in
        // genericBool.
        effect.genericBool = shot.IsBlocked(aim.origin);
        EffectManager.SpawnEffect(JakEffects.Get("scatter"), effect, false);
        AddRecoil(-2.5f, -3f, -0.5f, 0.5f);
        if (isAuthority) shot.Fire(characterBody, aim.origin, damageStat, RollCrit());
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
    }

    /// <summary>Committed for the short committed duration, then interruptible by anything.</summary>
    public override InterruptPriority GetMinimumInterruptPriority() =>
        fixedAge < committedDuration ? InterruptPriority.PrioritySkill : InterruptPriority.Any;
}
