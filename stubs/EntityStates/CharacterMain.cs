// Stand-in for the host: the game's character main states (BaseCharacterMain, GenericCharacterMain):
// movement from the input bank, held/pressed jumps and skill activations from the buttons.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates
{
    /// <summary>Names of the animator parameters the main states drive.</summary>
    public static partial class AnimationParameters
    {
        public const string isGrounded = "isGrounded";
        public const string isMoving = "isMoving";
        public const string isSprinting = "isSprinting";
        public const string forwardSpeed = "forwardSpeed";
        public const string rightSpeed = "rightSpeed";
        public const string upSpeed = "upSpeed";
    }

    /// <summary>Which of the main states' animator parameters the model's controller declares.</summary>
    public partial struct CharacterAnimParamAvailability
    {
        public bool isGrounded, isMoving, isSprinting, forwardSpeed, rightSpeed, upSpeed;

        public static CharacterAnimParamAvailability FromAnimator(Animator animator)
        {
            var result = new CharacterAnimParamAvailability();
            if (!animator) return result;
            foreach (var parameter in animator.parameters)
            {
                switch (parameter.name)
                {
                    case AnimationParameters.isGrounded: result.isGrounded = true; break;
                    case AnimationParameters.isMoving: result.isMoving = true; break;
                    case AnimationParameters.isSprinting: result.isSprinting = true; break;
                    case AnimationParameters.forwardSpeed: result.forwardSpeed = true; break;
                    case AnimationParameters.rightSpeed: result.rightSpeed = true; break;
                    case AnimationParameters.upSpeed: result.upSpeed = true; break;
                }
            }
            return result;
        }
    }

    /// <summary>A Body-machine state that keeps the model's locomotion parameters up to date.</summary>
    public partial class BaseCharacterMain : BaseState
    {
        protected Animator modelAnimator;
        protected bool hasModelAnimator;
        protected CharacterAnimParamAvailability characterAnimParamAvailability;

        public override void OnEnter()
        {
            base.OnEnter();
            modelAnimator = GetModelAnimator();
            hasModelAnimator = modelAnimator;
            characterAnimParamAvailability = CharacterAnimParamAvailability.FromAnimator(modelAnimator);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            UpdateAnimationParameters();
        }

        protected virtual void UpdateAnimationParameters()
        {
            if (!hasModelAnimator || !modelAnimator) return;
            var motor = characterMotor;
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float walk = motor && motor.walkSpeed > 0f ? motor.walkSpeed : 1f;
            if (characterAnimParamAvailability.isGrounded) modelAnimator.SetBool(AnimationParameters.isGrounded, motor && motor.isGrounded);
            if (characterAnimParamAvailability.isMoving) modelAnimator.SetBool(AnimationParameters.isMoving, flat.sqrMagnitude > 0.01f);
            if (characterAnimParamAvailability.isSprinting) modelAnimator.SetBool(AnimationParameters.isSprinting, characterBody && characterBody.isSprinting);
            if (characterAnimParamAvailability.forwardSpeed) modelAnimator.SetFloat(AnimationParameters.forwardSpeed, Vector3.Dot(flat, forward) / walk);
            if (characterAnimParamAvailability.rightSpeed) modelAnimator.SetFloat(AnimationParameters.rightSpeed, Vector3.Dot(flat, right) / walk);
            if (characterAnimParamAvailability.upSpeed) modelAnimator.SetFloat(AnimationParameters.upSpeed, velocity.y);
        }
    }

    /// <summary>The generic character main: reads the input bank each fixed step, moves the motor, turns
    /// the jump button into jumps and the skill buttons into skill activations.</summary>
    public partial class GenericCharacterMain : BaseCharacterMain
    {
        protected Vector3 moveVector;
        protected bool jumpInputReceived;
        protected bool sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public override void OnExit()
        {
            if (characterMotor && isAuthority) characterMotor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        protected virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = Vector3.ProjectOnPlane(inputBank.moveVector, Vector3.up);
            if (moveVector.sqrMagnitude > 1f) moveVector.Normalize();
            // A press is kept until a jump uses it; holding the button does not repeat jumps.
            jumpInputReceived |= inputBank.jump.justPressed;
            sprintInputReceived = inputBank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection) characterDirection.moveVector = moveVector;
            if (characterBody)
            {
                // Sprinting needs the sprint button and some forward movement.
                bool moving = moveVector.sqrMagnitude > 0.01f;
                characterBody.isSprinting = sprintInputReceived && moving;
            }
            ProcessJump();
            jumpInputReceived = false;
        }

        /// <summary>A received jump press spends one jump if any are left: upward speed from the body's
        /// jump power, the motor let go of the ground, the jump counted.</summary>
        public virtual void ProcessJump()
        {
            if (!characterMotor || !characterBody || !jumpInputReceived) return;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            Vector3 velocity = characterMotor.velocity;
            Vector3 carry = moveVector * characterMotor.walkSpeed;
            velocity.x = carry.x; velocity.z = carry.z;
            velocity.y = characterBody.jumpPower;
            characterMotor.velocity = velocity;
            characterMotor.Motor.ForceUnground(0.1f);
            characterMotor.jumpCount++;
            if (hasModelAnimator && modelAnimator)
            {
                int layer = modelAnimator.GetLayerIndex("Body");
                if (layer >= 0) modelAnimator.CrossFadeInFixedTime("Jump", 0.05f, layer);
            }
            var sfx = gameObject.GetComponent<SfxLocator>();
            if (sfx && !string.IsNullOrEmpty(sfx.jumpSound)) Util.PlaySound(sfx.jumpSound, gameObject);
            System.Console.WriteLine("[game] " + gameObject.name + " jump " + characterMotor.jumpCount + "/" + characterBody.maxJumpCount + " at " + velocity.y.ToString("0.##") + " m/s");
        }

        /// <summary>The four skill buttons, primary first; a skill is performed only while its button is down.</summary>
        protected virtual void PerformInputs()
        {
            if (!inputBank || !skillLocator) return;
            if (inputBank.skill1.down) PerformSkill(skillLocator.primary, ref inputBank.skill1);
            if (inputBank.skill2.down) PerformSkill(skillLocator.secondary, ref inputBank.skill2);
            if (inputBank.skill3.down) PerformSkill(skillLocator.utility, ref inputBank.skill3);
            if (inputBank.skill4.down) PerformSkill(skillLocator.special, ref inputBank.skill4);
        }

        /// <summary>Fires the slot's skill; a must-key-press skill fires once per press (the press is
        /// claimed by the activation).</summary>
        protected virtual void PerformSkill(GenericSkill slot, ref InputBankTest.ButtonState buttonState)
        {
            if (!slot || !slot.skillDef) return;
            if (slot.skillDef.mustKeyPress && buttonState.hasPressBeenClaimed) return;
            if (!CanExecuteSkill(slot)) return;
            if (slot.ExecuteIfReady()) buttonState.hasPressBeenClaimed = true;
        }

        protected virtual bool CanExecuteSkill(GenericSkill slot) => true;
    }
}
