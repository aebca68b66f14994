/*
 * Plays the dark transformation. The authority adds a ten-second DarkBuff, and every peer plays
 * the sound, effect and clip. The state returns to main after 0.65 s divided by attack speed, so
 * 0.325 s at attack speed 2.
 */
using EntityStates;
using RoR2;

namespace JakSurvivor.States;

/// <summary>Plays the dark transformation and grants its timed buff.</summary>
public sealed class EnterDarkJak : BaseSkillState {
    private float duration;

    public override void OnEnter() {
        base.OnEnter();
        duration = 0.65f / attackSpeedStat;
        if (isAuthority) characterBody.AddTimedBuffAuthority(JakContent.DarkBuff.buffIndex, 10f);
        JakAudio.Play("dark-enter", gameObject, "Play_voidman_transform");
        EffectManager.SpawnEffect(JakEffects.Get("transform"), new EffectData {
            origin = characterBody.corePosition, scale = 2f,
        }, false);
        PlayAnimation("Transformation, Override", "DarkEnter",
            "Transform.playbackRate", duration, 0f);
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
