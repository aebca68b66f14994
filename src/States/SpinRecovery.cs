/*
 * Plays out the end of a spin: the timeline is rebuilt from the synced variant and rate, an end
 * gesture may play, and the authority moves to a fresh JakMain when the timeline reaches Done.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>Timed exit from a complete spin attack; OnExit hands its queued jump on to the next state.</summary>
public sealed class SpinRecovery : JakMain
{
  internal float Rate;
  internal JakSpinVariant Variant;
  JakSpinTimeline timeline;
  JakMain continuation;

  public override void OnEnter()
  {
    base.OnEnter();
    timeline = JakContent.SpinCatalog.Timeline(Variant, Rate);
    var recipe = JakSpinRecipe.Get(Variant);
    // Skipped while a weapon action holds the animator; a Rate of 2 halves the gesture duration.
    if (recipe.EndOverlay != null && !JakAnimator.HasWeaponAction(GetModelAnimator()))
      PlayCrossfade("Gesture, Override", JakAnimator.Spin.EndState(Variant), "Spin.playbackRate", JakSpin.RecoverySeconds / Rate, .05f);
  }

  public override void FixedUpdate()
  {
    base.FixedUpdate();
    // Adding PoseEnd offsets this state's age past the pose on the shared timeline.
    if (isAuthority && timeline.PhaseAt(timeline.PoseEnd + fixedAge) == JakSpinPhase.Done)
    {
      continuation = new JakMain();
      outer.SetNextState(continuation);
    }
  }

  public override void OnExit()
  {
    // Null unless the authority reached Done, so interrupted exits pass on no jump.
    continuation?.ContinueJump(jump);
    base.OnExit();
  }

  public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

  public override void OnSerialize(NetworkWriter writer)
  {
    base.OnSerialize(writer);
    writer.Write((byte)Variant);
    writer.Write(Rate);
    writer.Write(fixedAge);
  }

  public override void OnDeserialize(NetworkReader reader)
  {
    base.OnDeserialize(reader);
    Variant = (JakSpinVariant)reader.ReadByte();
    Rate = reader.ReadSingle();
    fixedAge = reader.ReadSingle();
  }
}
