/*
 * Turns a dodge roll into a jump on the body machine, starting from the flat carry that DodgeRoll
 * passes in. On entry the authority may add a sprint bonus from JumpBoost items, counts the jump,
 * starts the roll kind on the JakJump.Hold and leaves the ground. During the leap, steering
 * follows carry, normal jump handling is off, and a skill on another machine first returns the
 * body to main. The leap ends after JakRoll.LeapDuration, or on landing after
 * JakRoll.LeapLandingMinimum. The follow-up JakMain receives the jump hold so a held jump keeps
 * shaping the arc.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>The jump out of a dodge roll: the roll's horizontal carry continues while the roll jump owns
/// the vertical. Sprinting with jump boosts adds extra forward speed.</summary>
public sealed class RollLeap : JakMain {
    internal Vector3 carry;
    private JakMain nextMain;

    public override void OnEnter() {
        base.OnEnter();
        PlayAnimation("BodyAction", "RollLeap", "Roll.playbackRate", JakRoll.LeapDuration, 0f);
        var step = JakJump.Get(JakJump.Kind.Roll);
        JakAudio.Play(step.Sound, gameObject, null, false, step.Gain);
        // The clip and sound play on every peer; only the authority changes motion.
        if (!isAuthority) return;
        bool grounded = characterMotor.isGrounded && !characterMotor.Motor.MustUnground();
        int spentJumps = JakJump.SpentCount(characterMotor.jumpCount, grounded);
        int boosts = characterBody.inventory
            ? characterBody.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost) : 0;
        // The bonus needs a jump within the base count, sprinting, at least one boost, positive
        // move speed, and a positive product of acceleration and air control.
        bool quail = spentJumps < characterBody.baseJumpCount && characterBody.isSprinting && boosts > 0
            && characterBody.moveSpeed > 0f && characterBody.acceleration * characterMotor.airControl > 0f;
        // The bonus is added along carry, so a zero carry gains nothing because a zero vector
        // normalizes to zero.
        if (quail) carry += carry.normalized * JakJump.QuailSpeed(boosts, characterBody.acceleration, characterMotor.airControl);
        characterMotor.jumpCount = spentJumps + 1;
        Vector3 momentum = carry;
        // The hold starts from the current vertical velocity, while the horizontal speed comes
        // from carry.
        momentum.y = jump.Start(JakJump.Kind.Roll, characterBody.transform.position.y, characterMotor.velocity.y, 0f);
        characterMotor.velocity = momentum;
        characterMotor.Motor.ForceUnground(0f);
        if (quail) EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/BoostJumpEffect"), new EffectData {
            origin = characterBody.footPosition, rotation = Util.QuaternionSafeLookRotation(momentum),
        }, true);
        // Raising the jump event as for a normal jump lets jump-triggered effects react.
        characterBody.TriggerJumpEventGlobally();
    }

    public override void HandleMovements() {
        base.HandleMovements();
        if (!isAuthority) return;
        characterMotor.moveDirection = characterMotor.walkSpeed > 0f ? carry / characterMotor.walkSpeed : Vector3.zero;
        if (carry.sqrMagnitude > 0f) {
            characterDirection.forward = carry.normalized;
            characterDirection.moveVector = carry.normalized;
        }
    }

    /// <summary>
    /// Left empty so the inherited jump and ledge logic cannot run during the leap.
    /// </summary>
    public override void ProcessJump() { }

    /// <summary>A skill on another state machine that can run ends the leap first.</summary>
    protected override void PerformSkill(GenericSkill slot, ref InputBankTest.ButtonState buttonState) {
        // Returning to main first makes the following JakMain the state that receives the jump
        // hold.
        if (slot.stateMachine != outer && slot.CanExecute()) ReturnToMain();
        base.PerformSkill(slot, ref buttonState);
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (isAuthority && (fixedAge >= JakRoll.LeapDuration
                            || (fixedAge >= JakRoll.LeapLandingMinimum && characterMotor.isGrounded)))
            ReturnToMain();
    }

    private void ReturnToMain() {
        // The new state is kept so OnExit can hand it the jump hold.
        nextMain = new JakMain();
        outer.SetNextState(nextMain);
    }

    public override void OnExit() {
        // If the leap ends any other way, nextMain is null and the hold is not passed on.
        nextMain?.ContinueJump(jump);
        PlayCrossfade("BodyAction", "Empty", 0.05f);
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer) {
        base.OnSerialize(writer);
        writer.Write(carry);
    }

    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader);
        carry = reader.ReadVector3();
    }
}
