/*
 * Charges and fires the wave weapon in two states. WaveConcussor registers a charge with the
 * shared combat component under an authority-chosen id and rate, and keeps it only while the same
 * skill stays equipped. On release it hands the captured values to WaveRecovery, which commits,
 * shows the wave and returns to main. The primary weapon mode is restored on exit unless the
 * charge is being handed on.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>Secondary slot: hold to balance damage power and rate, release to dispatch, then recover.</summary>
public sealed class WaveConcussor : BaseSkillState
{
  JakWeaponCombat combat;
  JakVisuals visuals;
  SkillDef startingSkill;
  uint id;
  float sampledRate;
  bool releaseRequested, committing, accepted;
  /// <summary>
  /// Recomputed from age on each read, so WaveRecovery gets the charge at the moment of release.
  /// </summary>
  public float Strength => JakWeaponRules.Charge(fixedAge, sampledRate);

  public override void OnEnter()
  {
    base.OnEnter();
    combat = GetComponent<JakWeaponCombat>();
    visuals = JakVisuals.Find(GetModelTransform());
    startingSkill = activatorSkillSlot ? activatorSkillSlot.skillDef : null;
    // Only the authority picks id and rate; other copies take them from OnDeserialize.
    if (isAuthority)
    {
      id = combat.AllocateActionId();
      sampledRate = JakWeaponRules.SampleRate(attackSpeedStat);
    }
    // Begin runs on every copy; a refusal makes FixedUpdate return early and sends the authority
    // back to main.
    accepted = combat.Begin(JakWeaponCombat.Kind.Charge, id, sampledRate, fixedAge);
    if (!accepted)
    {
      if (isAuthority) outer.SetNextStateToMain();
      return;
    }
    if (visuals)
    {
      visuals.SetWeaponMode(JakWeaponMode.WaveConcussor);
      JakAnimator.WaveCharge(visuals.Animator, sampledRate, Strength);
    }
    StartAimMode(2f, false);
  }

  public override void FixedUpdate()
  {
    base.FixedUpdate();
    if (!accepted) return;
    // A fired or denied skill ends the charge before some other action inherits its weapon owner.
    if (!JakWeaponCombat.CanUseWeapons(characterBody) || !activatorSkillSlot || startingSkill != JakContent.WaveConcussor
      || activatorSkillSlot.skillDef != startingSkill)
    {
      combat.End(id);
      if (isAuthority) outer.SetNextStateToMain();
      return;
    }
    combat.SetChargeAge(id, fixedAge);
    StartAimMode(2f, false);
    // Other copies stop after syncing charge age; release and commit are the authority's decision.
    if (!isAuthority) return;
    // Letting go, or reaching 9.95 seconds, latches a release that then waits for CanRelease and
    // wave capacity.
    if (!IsKeyDownAuthority() || fixedAge >= 9.95f)
      releaseRequested = true;
    if (!releaseRequested || !JakWeaponRules.CanRelease(fixedAge, sampledRate) || !combat.HasWaveCapacity) return;
    // With no stock left, the charge is dropped instead of firing.
    if (activatorSkillSlot.stock < 1)
    {
      combat.End(id);
      outer.SetNextStateToMain();
      return;
    }
    // WaveRecovery commits the wave on entry, using the values captured here.
    var next = new WaveRecovery
    {
      activatorSkillSlot = activatorSkillSlot,
      ActionId = id,
      Strength = Strength,
      Origin = combat.MuzzleOrigin(),
      Crit = RollCrit(),
      SampledRate = sampledRate
    };
    // committing is set before SetState so this state's exit leaves the charge and pose to
    // WaveRecovery.
    activatorSkillSlot.DeductStock(1);
    committing = true;
    outer.SetState(next);
    characterBody.OnSkillActivated(activatorSkillSlot);
  }

  public override void ModifyNextState(EntityStates.EntityState nextState)
  {
    base.ModifyNextState(nextState);
    // Any next state re-decides committing: only a WaveRecovery with this id inherits the charge.
    committing = nextState is WaveRecovery recovery && recovery.ActionId == id;
  }

  public override void OnExit()
  {
    // An uncommitted exit releases the charge, pose and mode itself, since no WaveRecovery will.
    if (!committing)
    {
      if (combat) combat.End(id);
      // The native recovery timeline normally owns this pose; interruption needs its own release.
      if (visuals) JakAnimator.StopWeaponAction(visuals.Animator);
      var controller = GetComponent<JakController>();
      if (controller) controller.RestorePrimaryWeaponMode();
    }
    base.OnExit();
  }

  public override void OnSerialize(NetworkWriter writer)
  {
    base.OnSerialize(writer);
    // Write order must match OnDeserialize; fixedAge lets remote copies resume at the same charge.
    writer.Write(id);
    writer.Write(sampledRate);
    writer.Write(fixedAge);
    writer.Write(releaseRequested);
  }

  public override void OnDeserialize(NetworkReader reader)
  {
    base.OnDeserialize(reader);
    id = reader.ReadUInt32();
    sampledRate = reader.ReadSingle();
    fixedAge = reader.ReadSingle();
    releaseRequested = reader.ReadBoolean();
  }

  public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}

public sealed class WaveRecovery : BaseSkillState
{
  public uint ActionId;
  public float Strength, SampledRate;
  public Vector3 Origin;
  public bool Crit;
  JakVisuals visuals;

  public override void OnEnter()
  {
    base.OnEnter();
    var combat = GetComponent<JakWeaponCombat>();
    // CommitWave runs on every copy; its result says whether a wave was recorded.
    bool accepted = combat.CommitWave(ActionId, Strength, Origin, Crit);
    // Pure clients, neither authority nor server, still display the wave from the synced fields
    // when their commit is refused.
    if (accepted || (!isAuthority && !NetworkServer.active))
    {
      var origin = Origin;
      float strength = Strength;
      if (accepted)
      {
        // An accepted commit is read back from the last recorded wave, so the display matches what
        // was stored.
        var dispatch = combat.GetWave(combat.WaveCount - 1);
        origin = dispatch.Origin;
        strength = dispatch.Strength;
      }
      var presentation = GetComponent<JakWeaponPresentation>();
      if (presentation)
        presentation.SetWave(ActionId, origin, strength, JakWeaponRules.ExpandingRadius(strength, fixedAge), fixedAge);
    }
    visuals = JakVisuals.Find(GetModelTransform());
    if (visuals)
    {
      visuals.SetWeaponMode(JakWeaponMode.WaveConcussor);
      JakAnimator.WaveRelease(visuals.Animator, SampledRate);
    }
    StartAimMode(2f, false);
  }

  public override void FixedUpdate()
  {
    base.FixedUpdate();
    // Recovery lasts 0.3 seconds divided by SampleRate(SampledRate); a result of 1.5 gives 0.2
    // seconds.
    if (isAuthority && fixedAge >= .3f / JakWeaponRules.SampleRate(SampledRate)) outer.SetNextStateToMain();
  }

  public override void OnExit()
  {
    // Runs whether recovery finished or was interrupted, so the pose and primary mode are always
    // restored.
    if (visuals) JakAnimator.StopWeaponAction(visuals.Animator);
    var controller = GetComponent<JakController>();
    if (controller) controller.RestorePrimaryWeaponMode();
    base.OnExit();
  }

  public override void OnSerialize(NetworkWriter writer)
  {
    base.OnSerialize(writer);
    // Carries everything OnEnter needs, so a remote copy can commit and show the same wave.
    writer.Write(ActionId);
    writer.Write(Strength);
    writer.Write(SampledRate);
    writer.Write(Origin);
    writer.Write(Crit);
    writer.Write(fixedAge);
  }

  public override void OnDeserialize(NetworkReader reader)
  {
    base.OnDeserialize(reader);
    ActionId = reader.ReadUInt32();
    Strength = reader.ReadSingle();
    SampledRate = reader.ReadSingle();
    Origin = reader.ReadVector3();
    Crit = reader.ReadBoolean();
    fixedAge = reader.ReadSingle();
  }

  public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
