/*
 * Drives a short dodge on the body machine. On entry the authority fixes a flat direction from
 * move input, or from facing, and resets the Weapon machine to its main state; every peer plays
 * the roll clip and sound. Each tick the authority overwrites velocity with JakRoll.Speed, along
 * the ground tangent when grounded and horizontally when airborne. A jump press is remembered
 * while a jump is still available; once the roll reaches JakRoll.LeapOpensAt it hands the flat
 * carry to RollLeap. Otherwise the roll returns to main after JakRoll.Duration.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>A short dodge roll along the move input; a jump pressed late in the roll hands over to the roll leap.</summary>
public sealed class DodgeRoll : BaseCharacterMain, ISkillState {
    private Vector3 direction;
    private bool leapRequested;

    public GenericSkill activatorSkillSlot { get; set; }

    public override void OnEnter() {
        base.OnEnter();
        if (isAuthority) {
            // Projecting onto the horizontal plane keeps the roll flat; input shorter than 0.1
            // (squared length 0.01) falls back to the current facing on the next line.
            direction = Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up);
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : characterDirection.forward;
            // The roll cancels whatever the weapon machine is doing.
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // The weapon machine is interrupted with a fresh instance of its own main state type.
            weapon.SetInterruptState(EntityStateCatalog.InstantiateState(ref weapon.mainStateType),
                InterruptPriority.Skill);
        }
        PlayCrossfade("Gesture, Override", "Empty", 0.05f);
        PlayAnimation("BodyAction", "Roll", "Roll.playbackRate", JakRoll.Duration, 0f);
        JakAudio.Play(JakRoll.RollSound(characterBody.footPosition), gameObject);
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority) return;
        characterDirection.forward = direction;
        characterDirection.moveVector = direction;
        bool grounded = characterMotor.isGrounded && !characterMotor.Motor.MustUnground();
        float speed = JakRoll.Speed(moveSpeedStat, fixedAge);
        Vector3 carry = grounded
            ? characterMotor.Motor.GetDirectionTangentToSurface(direction,
                characterMotor.Motor.GroundingStatus.GroundNormal) * speed
            : direction * speed;
        // In the air, the roll sets only horizontal speed and keeps the motor's vertical velocity,
        // so gravity still acts.
        if (!grounded) carry.y = characterMotor.velocity.y;
        characterMotor.velocity = carry;
        characterMotor.moveDirection =
            characterMotor.walkSpeed > 0f ? carry / characterMotor.walkSpeed : Vector3.zero;

        // A leap needs ground contact, or contact within JakJump.GroundGraceWindow, plus a jump
        // not yet spent according to JakJump.SpentCount.
        bool canLeap = (grounded || characterMotor.lastGroundedTime.timeSince <= JakJump.GroundGraceWindow) &&
                             JakJump.SpentCount(characterMotor.jumpCount, grounded) < characterBody.maxJumpCount;
        // A press made early is held until the leap opens, but it is dropped on any tick where no
        // leap is possible.
        leapRequested = canLeap && (leapRequested || inputBank.jump.justPressed);
        if (leapRequested && fixedAge >= JakRoll.LeapOpensAt && canLeap) {
            // The carry is flattened so the leap's own jump sets the vertical speed.
            outer.SetNextState(new RollLeap {
                carry = Vector3.ProjectOnPlane(carry, Vector3.up),
            });
            return;
        }
        if (fixedAge >= JakRoll.Duration) outer.SetNextStateToMain();
    }

    public override void OnExit() {
        PlayCrossfade("BodyAction", "Empty", 0.05f);
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer) {
        base.OnSerialize(writer);
        // SkillStateMethods sends the activator slot, so peers know which skill slot started the
        // roll.
        SkillStateMethods.Serialize(this, skillLocator, writer);
    }

    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader);
        SkillStateMethods.Deserialize(this, skillLocator, reader);
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
