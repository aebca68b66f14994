using EntityStates;
using RoR2;
using UnityEngine;

namespace JakSurvivor.States;

/// <summary>The plain character death, with the board put away and every pose layer but the body reset.</summary>
public sealed class JakDeath : GenericCharacterDeath {
    public override void OnEnter() {
        var model = GetModelTransform();
        // The board is put away before the base death logic runs.
        if (model) model.GetComponent<JakBoardRig>().SetPhase(JakBoardPhase.Off);
        base.OnEnter();
    }

    protected override void PlayDeathAnimation(float crossfadeDuration = 0.1f) {
        var anim = GetModelAnimator();
        if (anim) {
            anim.speed = 1f;
            foreach (var layer in JakAnimator.PoseLayers) {
                // The body layer is left alone so the base death animation can play on it.
                if (layer != "Body") anim.Play("Empty", anim.GetLayerIndex(layer));
            }
        }
        base.PlayDeathAnimation(crossfadeDuration);
    }
}
