using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using RoR2.Skills;

namespace JakSurvivor.States;

/// <summary>The character's main state: generic movement plus a held variable-height jump, a ledge grace
/// for the first jump, rooting while the bomb fires, and a buffered special press during claw swings.</summary>
public class JakMain : GenericCharacterMain {
    private protected JakJump.Hold jump;
    private EntityStateMachine weapon;
    private DarkClaws bufferedBlast;
    // Ledge grace's offer: set by any grounded tick, spent by the tap itself.
    private bool ledgeGrace;

    protected virtual bool BuffersBlast => true;

    /// <summary>Takes over the jump hold of the state that hands over to this one.</summary>
    internal void ContinueJump(JakJump.Hold hold) => jump = hold;

    /// <summary>
    /// The bomb roots the character only while it is the Weapon machine's current state.
    /// </summary>
    private bool Rooted => weapon && weapon.state is DarkBomb;

    private bool Grounded => characterMotor.isGrounded && !characterMotor.Motor.MustUnground();

    public override void OnEnter() {
        base.OnEnter();
        weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
    }

    public override void HandleMovements() {
        base.HandleMovements();
        if (!Rooted) return;
        if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        if (characterDirection) characterDirection.moveVector = characterDirection.forward;
    }

    public override void ProcessJump() {
        if (!characterMotor || Rooted) return;
        int count = characterMotor.jumpCount;
        // Ledge grace: a tap shortly after walking off a ledge still counts as the ground jump.
        if (jumpInputReceived && count == 1 && ledgeGrace && !Grounded && characterMotor.lastGroundedTime.timeSince <= JakJump.GroundGraceWindow) {
            count = characterMotor.jumpCount = 0;
        }
        // Jumps past the base count go through the plain base jump, and the custom hold is
        // cancelled.
        if (count >= characterBody.baseJumpCount) {
            base.ProcessJump();
            if (characterMotor.jumpCount != count) jump.Cancel();
            return;
        }
        var kind = count == 0 ? JakJump.Kind.Ground : JakJump.Kind.Double;
        // The vertical speed is read before the base jump overwrites it.
        float momentum = characterMotor.velocity.y;
        base.ProcessJump();
        // An unchanged count means the base jump did not fire.
        if (characterMotor.jumpCount == count) return;
        ledgeGrace = false;
        var animator = GetModelAnimator();
        if (animator) animator.SetFloat("Jump.playbackRate", 1f);
        var jumpStep = JakJump.Get(kind);
        JakAudio.Play(jumpStep.Sound, gameObject, null, false, jumpStep.Gain);
        characterMotor.velocity.y = jump.Start(kind,
            characterBody.transform.position.y, momentum, 0f);
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority) return;
        if (BuffersBlast) BufferBlast();
        if (!characterMotor) return;
        bool grounded = Grounded;
        if (grounded) ledgeGrace = true;
        jump.Step(characterBody.transform.position.y, inputBank.jump.down, grounded, ref characterMotor.velocity.y);
    }

    /// <summary>Holds a special press made while a claw swing cannot yet be interrupted, and fires the
    /// skill once the swing opens to skills. The held press is dropped when the swing ends.</summary>
    private void BufferBlast() {
        var special = skillLocator ? skillLocator.special : null;
        // The press is held only while the swing still refuses Skill-priority interrupts.
        if (inputBank && inputBank.skill4.justPressed && special && special.skillDef == JakContent.DarkBlast
            && weapon && weapon.state is DarkClaws attack && !weapon.CanInterruptState(InterruptPriority.Skill))
            bufferedBlast = attack;
        if (bufferedBlast == null) return;
        // The held press is dropped once a different state holds the Weapon machine.
        if (!weapon || weapon.state != bufferedBlast) { bufferedBlast = null; return; }
        if (!weapon.CanInterruptState(InterruptPriority.Skill)) return;
        bufferedBlast = null;
        // Firing only when the key is released lets a held key go through normal skill input; the
        // press is claimed so it does not fire twice.
        if (!inputBank.skill4.down && CanExecuteSkill(special) && special.ExecuteIfReady()) inputBank.skill4.hasPressBeenClaimed = true;
    }
}
