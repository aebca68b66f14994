/*
 * Rides the board as a body state. On entry the authority fixes a heading from move input and a
 * speed of at least 2.64 times move speed, and the model's JakBoardRig switches to riding with a
 * looping sound. Each tick the heading turns toward the input. On the ground, motion follows the
 * surface tangent and JakBoardTakeoff may unground the board at a crest; in the air, motion keeps
 * airSpeed and the current vertical velocity. The state's JakJump.Hold shapes the ollie.
 * Direction, speed and airSpeed are serialized so peers ride the same line, and OnExit stops the
 * loop and dismounts the rig.
 */
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor.States;

/// <summary>The utility's board ride: the board carries the character along the steered direction,
/// follows the ground, can ollie, and ends on a skill press after a second or after four seconds.</summary>
public sealed class JetBoard : BaseCharacterMain, ISkillState {
    private Vector3 direction;
    private float speed;
    /// <summary>Horizontal speed carried into the air when leaving the ground.</summary>
    private float airSpeed;
    private JakJump.Hold jump;
    private bool ollied;
    private JakBoardRig rig;
    private JakAudio.Voice boardSound;
    private readonly JakBoardTakeoff takeoff = new JakBoardTakeoff();
    /// <summary>
    /// Negative infinity makes the grace check fail until the board has touched ground at least
    /// once.
    /// </summary>
    private float lastGrounded = float.NegativeInfinity;
    internal float TargetSpeed { get; private set; }
    public GenericSkill activatorSkillSlot { get; set; }

    public override void OnEnter() {
        base.OnEnter();
        if (isAuthority) {
            // The raw move vector is used here; FixedUpdate flattens it on the first tick.
            direction = inputBank.moveVector.sqrMagnitude > 0.01f
                ? inputBank.moveVector.normalized : characterDirection.forward;
            // Never slower than the current horizontal momentum.
            speed = Mathf.Max(characterBody.moveSpeed * 2.64f,
                new Vector3(characterMotor.velocity.x, 0f, characterMotor.velocity.z).magnitude);
            // airSpeed and TargetSpeed start at the entry speed. For example, move speed 7 gives a
            // floor of 18.48, and a 25 m/s horizontal run keeps 25.
            airSpeed = speed;
            TargetSpeed = speed;
        }
        // The rig found here is used later for the quick-jump window, the air pose and the
        // dismount phase.
        rig = GetModelTransform().GetComponent<JakBoardRig>();
        rig.SetPhase(JakBoardPhase.Riding);
        // The model is aligned to the floor only during the ride; OnExit clears the setting.
        if (modelLocator) modelLocator.normalizeToFloor = true;
        PlayAnimation("FullBody, Override", "BoardOn", "Board.playbackRate", 0.3f, 0f);
        this.PlayAnimation("Board", "Open");
        JakAudio.Play("board-start", gameObject, "Play_commando_shift");
        // The looping voice is kept so OnExit can stop it.
        boardSound = JakAudio.Play("board-loop", gameObject, null, true);
    }

    public override void FixedUpdate() {
        base.FixedUpdate();
        if (!isAuthority) return;
        bool grounded = characterMotor.isGrounded && !characterMotor.Motor.MustUnground();
        // Each ground contact records the time used by the ollie grace and allows one new ollie.
        if (grounded) { lastGrounded = fixedAge; ollied = false; }
        // The direction turns toward the move input at a finite rate.
        if (inputBank.moveVector.sqrMagnitude > 0.01f)
            direction = Vector3.RotateTowards(direction, inputBank.moveVector.normalized, 3.5f * GetDeltaTime(), 0f);
        // Zeroing the height and renormalizing keeps the heading a horizontal unit vector.
        direction.y = 0f;
        direction.Normalize();
        characterDirection.forward = direction;
        characterDirection.moveVector = direction;
        // TargetSpeed rises with move-speed buffs during the ride but never drops below the entry
        // speed.
        TargetSpeed = Mathf.Max(speed, characterBody.moveSpeed * 2.64f);
        Vector3 carry;
        if (grounded) {
            carry = characterMotor.Motor.GetDirectionTangentToSurface(direction, characterMotor.Motor.GroundingStatus.GroundNormal) * TargetSpeed;
            // airSpeed tracks the horizontal part of the last grounded carry, so that speed
            // continues once the board leaves the ground.
            airSpeed = Vector3.ProjectOnPlane(carry, Vector3.up).magnitude;
            // Gravity is taken the same way the motor's own settings define it, so the takeoff
            // check predicts the fall the motor will apply.
            float gravity = !characterMotor.useGravity ? 0f : characterMotor.useCustomGravity
                ? characterMotor.CustomGravity : Physics.gravity.y * characterMotor.gravityScale;
            // Ungrounding here lets the board leave a crest instead of being held to the surface.
            if (takeoff.LeavesGround(characterMotor.Motor, carry, gravity, GetDeltaTime()))
                characterMotor.Motor.ForceUnground(0f);
        } else {
            carry = direction * airSpeed;
            carry.y = characterMotor.velocity.y;
        }
        // The hold runs before the ollie check, so a new ollie's start value is not overwritten in
        // the same tick.
        jump.Step(characterBody.transform.position.y, inputBank.jump.down, grounded, ref carry.y);
        int spentJumps = JakJump.SpentCount(characterMotor.jumpCount, grounded);
        // An ollie needs a fresh press, no ollie since the last ground contact, ground or the
        // GroundGraceWindow grace, and a jump not yet spent.
        if (inputBank.jump.justPressed && !ollied && (grounded || fixedAge - lastGrounded < JakJump.GroundGraceWindow)
            && spentJumps < characterBody.maxJumpCount) {
            bool quick = rig.QuickJumpWindow;
            // Inside the rig's quick-jump window, the start call gets 2 instead of 0 and a
            // different sound plays.
            carry.y = jump.Start(JakJump.Kind.Board, characterBody.transform.position.y, carry.y,
                quick ? 2f : 0f);
            // Recording the jump on the motor makes later jump checks count it as spent.
            characterMotor.jumpCount = spentJumps + 1;
            characterMotor.Motor.ForceUnground(0f);
            ollied = true;
            JakAudio.Play(quick ? "board-q-jump" : JakJump.Get(JakJump.Kind.Board).Sound, gameObject);
        }
        characterMotor.velocity = carry;
        characterMotor.moveDirection = characterMotor.walkSpeed > 0f ? carry / characterMotor.walkSpeed : Vector3.zero;
        // A skill press ends the ride only after the first second; at four seconds the ride ends
        // regardless.
        if ((fixedAge >= 1f && SkillStateMethods.IsKeyJustPressedAuthority(this, skillLocator, inputBank))
            || fixedAge >= 4f) outer.SetNextStateToMain();
    }

    public override void OnExit() {
        JakAudio.Stop(boardSound);
        if (rig) rig.SetPhase(JakBoardPhase.Dismounting);
        if (modelLocator) modelLocator.normalizeToFloor = false;
        // The dismount clip plays only for a living body.
        if (healthComponent && healthComponent.alive)
            PlayAnimation("FullBody, Override", "BoardOff", "Board.playbackRate", 0.3f, 0f);
        this.PlayAnimation("Board", "Close");
        base.OnExit();
    }

    public override void OnSerialize(NetworkWriter writer) {
        base.OnSerialize(writer);
        SkillStateMethods.Serialize(this, skillLocator, writer);
        writer.Write(direction);
        writer.Write(speed);
        writer.Write(airSpeed);
    }

    public override void OnDeserialize(NetworkReader reader) {
        base.OnDeserialize(reader);
        SkillStateMethods.Deserialize(this, skillLocator, reader);
        direction = reader.ReadVector3();
        speed = reader.ReadSingle();
        airSpeed = reader.ReadSingle();
        // TargetSpeed is not sent, so it is rebuilt from the received speed.
        TargetSpeed = speed;
    }

    protected override void UpdateAnimationParameters() {
        base.UpdateAnimationParameters();
        // The grounded animator flag follows the rig's air pose rather than the motor's ground
        // contact.
        if (hasModelAnimator && characterAnimParamAvailability.isGrounded) modelAnimator.SetBool(AnimationParameters.isGrounded, !rig.AirPose);
    }

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
}
