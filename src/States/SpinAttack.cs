using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>The spin attack: an overlap attack fired on the timeline's active window, a fixed heading while
/// the spin owns the gun, jump handling per timeline phase, and flattened horizontal push on hits.</summary>
public sealed class SpinAttack : JakMain, ISkillState {
    private JakSpinVariant variant;
    private float rate;
    private float entryHeading;
    private float previousAge;
    private JakSpinTimeline timeline;
    private OverlapAttack attack;
    private JakWeaponCombat combat;
    private JakController controller;
    private JakMain continuation;

    public GenericSkill activatorSkillSlot { get; set; }
    internal float Age => fixedAge;
    internal JakSpinVariant Variant => variant;
    internal float EntryHeading => entryHeading;
    internal JakSpinTimeline Timeline => timeline;

    public override void OnEnter() {
        base.OnEnter();
        combat = GetComponent<JakWeaponCombat>();
        controller = GetComponent<JakController>();
        // Only the authority picks the variant, rate and heading; other peers take them from
        // OnDeserialize, which runs before this.
        if (isAuthority) {
            bool airborne = !characterMotor.isGrounded || characterMotor.Motor.MustUnground();
            bool blue = skillLocator.primary.skillDef == JakContent.ArcWielder;
            variant = airborne ? blue ? JakSpinVariant.AirBlue : JakSpinVariant.AirYellow
                : blue ? JakSpinVariant.GroundBlue : JakSpinVariant.GroundYellow;
            rate = JakWeaponRules.SampleRate(attackSpeedStat);
            Vector3 forward = characterDirection.forward;
            entryHeading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }
        timeline = JakContent.SpinCatalog.Timeline(variant, rate);
        attack = new OverlapAttack {
            attacker = gameObject,
            inflictor = gameObject,
            teamIndex = GetTeam(),
            damage = 4f * damageStat,
            procCoefficient = 1f,
            pushAwayForce = 1000f,
            hitBoxGroup = FindHitBoxGroup("JakSpin"),
            isCrit = RollCrit(),
            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
            modifyOverlapAttackResults = FlattenPush,
        };
        if (isAuthority && timeline.Airborne) Hop();
        var recipe = JakSpinRecipe.Get(variant);
        JakAudio.Play(recipe.Sound, gameObject);
        // The action clip lasts the recipe's pose, so it plays at the sampled rate.
        PlayCrossfade("BodyAction", JakAnimator.Spin.ActionState(variant), "Spin.playbackRate", recipe.PoseSeconds / rate, recipe.EntryBlend);
        // The air variants' upper body plays its overlay from the overlay's own start and speed,
        // unless a weapon action holds the gesture layer.
        var animator = GetModelAnimator();
        if (recipe.UpperBody.Clip != null && animator && !JakAnimator.HasWeaponAction(animator)) {
            animator.SetFloat("SpinUpper.playbackRate", recipe.UpperBody.Speed * rate);
            animator.PlayInFixedTime(JakAnimator.Spin.UpperState, animator.GetLayerIndex("Gesture, Override"), recipe.UpperBody.ClipStart);
        }
    }

    public override void HandleMovements() {
        base.HandleMovements();
        if (isAuthority && timeline.OwnsGun(fixedAge)) {
            Vector3 heading = Quaternion.Euler(0f, entryHeading, 0f) * Vector3.forward;
            characterDirection.forward = heading;
            characterDirection.moveVector = heading;
        }
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        // Once a next state is chosen, no more ticks fire or hand over again.
        if (!isAuthority || continuation != null) return;
        // Checking the interval since the last tick makes the active window fire once even if a
        // tick skips past it.
        if (timeline.CrossesActive(previousAge, fixedAge)) attack.Fire();
        previousAge = fixedAge;
        if (fixedAge >= timeline.PoseEnd
            || (timeline.Airborne && characterMotor.isGrounded && !characterMotor.Motor.MustUnground())) {
            continuation = new SpinRecovery {
                Rate = rate,
                Variant = variant,
            };
            outer.SetNextState(continuation);
        }
    }

    /// <summary>The default timeline ignores jumps; otherwise the timeline decides whether a jump cancels
    /// the spin, is ignored, or is a plain jump.</summary>
    public override void ProcessJump() {
        if (timeline.IsDefault) return;
        switch (timeline.JumpAt(fixedAge)) {
            case JakSpinJump.CancelSpin:
                // Only a jump that actually spends a count cancels the spin.
                int spent = characterMotor.jumpCount;
                base.ProcessJump();
                if (isAuthority && characterMotor.jumpCount != spent) {
                    continuation = new JakMain();
                    outer.SetNextState(continuation);
                }
                break;
            case JakSpinJump.Ignored:
                break;
            default:
                base.ProcessJump();
                break;
        }
    }

    /// <summary>The special cannot run while the spin owns the gun.</summary>
    protected override bool CanExecuteSkill(GenericSkill slot) =>
        base.CanExecuteSkill(slot) && (slot != skillLocator.special || !timeline.OwnsGun(fixedAge));

    /// <summary>While the spin owns the gun, shots leave the muzzle along the spin's current heading.</summary>
    internal bool TryAim(Ray aim, out Ray shot) {
        if (!timeline.OwnsGun(fixedAge)) { shot = aim; return false; }
        var heading = entryHeading + timeline.MuzzleYaw(fixedAge);
        var (x, y, z) = JakSpin.ShotDirection(heading, aim.direction.y);
        shot = new Ray(combat.MuzzleOrigin(), new Vector3(x, y, z));
        return true;
    }

    private void Hop() {
        // Time stamps are negated so the check works in elapsed time.
        if (!JakSpin.HopAvailable(-characterMotor.lastGroundedTime.timeSince, -controller.SpinHop.timeSince)) return;
        jump.Cancel(); // a held press must not let the airborne hold override the forced velocity
        characterMotor.velocity.y = JakSpin.HopVelocity(characterMotor.velocity.y, -Physics.gravity.y);
        characterMotor.Motor.ForceUnground(0f);
        controller.SpinHop = Run.FixedTimeStamp.now;
    }

    private static void FlattenPush(List<OverlapAttack.OverlapInfo> hits) {
        for (int i = 0; i < hits.Count; i++) {
            var hit = hits[i];
            var effect = new EffectData {
                origin = hit.hitPosition,
                rotation = Util.QuaternionSafeLookRotation(-hit.pushDirection),
            };
            effect.SetHurtBoxReference(hit.hurtBox);
            EffectManager.SpawnEffect(JakEffects.Get("spin-hit"), effect, true);
            var (x, z) = JakSpin.Push(hit.pushDirection.x, hit.pushDirection.z, hit.hurtBox.healthComponent.body.isChampion);
            // Push is flattened to horizontal; champions get their own scaling.
            hit.pushDirection = new Vector3(x, 0f, z);
            hits[i] = hit;
        }
    }

    public override void OnExit() {
        PlayCrossfade("BodyAction", "Empty", 0.1f);
        continuation?.ContinueJump(jump);
        base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() =>
        !timeline.IsDefault && timeline.PhaseAt(fixedAge) != JakSpinPhase.Active
            ? InterruptPriority.Skill : InterruptPriority.PrioritySkill;

    public override void OnSerialize(NetworkWriter writer) {
        base.OnSerialize(writer);
        SkillStateMethods.Serialize(this, skillLocator, writer);
        writer.Write((byte) variant);
        writer.Write(rate);
        // The age is sent so remote copies follow the same timeline phase.
        writer.Write(fixedAge);
        writer.Write(entryHeading);
    }

    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader);
        SkillStateMethods.Deserialize(this, skillLocator, reader);
        variant = (JakSpinVariant) reader.ReadByte();
        rate = reader.ReadSingle();
        base.fixedAge = reader.ReadSingle();
        entryHeading = reader.ReadSingle();
    }
}
