// Stand-in for the host: the game's character motor (RoR2.CharacterMotor) and facing
// (RoR2.CharacterDirection). Each fixed step, before behaviours tick, the motor accelerates toward its
// move direction, applies gravity in the air, moves through KinematicCharacterMotor and counts jumps.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
        public Vector3 velocity;
        /// <summary>Wanted movement as a fraction of walk speed (length 1 = walk speed).</summary>
        public Vector3 moveDirection;
        public int jumpCount;
        public float airControl = 0.25f;
        public float mass = 100f;
        public bool useGravity = true;
        public bool useCustomGravity;
        public float CustomGravity;
        public float gravityScale = 1f;
        public bool disableAirControlUntilCollision;
        public Run.FixedTimeStamp lastGroundedTime = Run.FixedTimeStamp.negativeInfinity;

        private CharacterBody body;

        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
        public float walkSpeed => body ? body.moveSpeed : 7f;
        public float acceleration => body ? body.acceleration : 80f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterMotor>();
        }

        private void OnEnable()
        {
            PlayerLoop.onFixedUpdate -= Step;
            PlayerLoop.onFixedUpdate += Step;
        }

        private void OnDisable()
        {
            PlayerLoop.onFixedUpdate -= Step;
        }

        private void OnDestroy() => OnDisable();

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            if (isGrounded && !alwaysApply && force.y < mass * 15f) force.y = 0f;
            if (force.y > 0f && Motor) Motor.ForceUnground(0.1f);
            velocity += force / mass;
            this.disableAirControlUntilCollision |= disableAirControlUntilCollision;
        }

        private void Step()
        {
            if (!this || !Motor || !isActiveAndEnabled) return;
            float dt = Time.fixedDeltaTime;
            bool wasGrounded = isGrounded;

            // Accelerate toward the wanted move (air control scales it off the ground).
            Vector3 target = moveDirection * walkSpeed;
            float accel = acceleration * (wasGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 flatTarget = new Vector3(target.x, 0f, target.z);
            flat = Vector3.MoveTowards(flat, flatTarget, accel * dt);
            velocity.x = flat.x; velocity.z = flat.z;

            if (!wasGrounded || Motor.MustUnground())
            {
                if (useGravity)
                    velocity.y += (useCustomGravity ? CustomGravity : Physics.gravity.y * gravityScale) * dt;
            }

            Motor.Simulate(ref velocity, dt);

            bool grounded = isGrounded;
            if (grounded)
            {
                lastGroundedTime = Run.FixedTimeStamp.now;
                if (!wasGrounded)
                {
                    jumpCount = 0;
                    disableAirControlUntilCollision = false;
                }
            }
            else if (wasGrounded)
            {
                // Leaving the ground (walking off a ledge or jumping) counts as the first jump spent.
                jumpCount = Mathf.Max(jumpCount, 1);
            }
        }
    }

    /// <summary>The character's facing: turns toward the move vector at a limited rate and rotates the
    /// target (the model base) to match.</summary>
    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Transform overrideAnimatorForwardTransform;
        public Animator modelAnimator;
        public float turnSpeed = 720f;
        public float yaw;

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-8f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }

        /// <summary>The forward the model's animator is driven by: the override transform's, else the facing.</summary>
        public Vector3 animatorForward
        {
            get
            {
                if (!overrideAnimatorForwardTransform) return forward;
                Vector3 f = overrideAnimatorForwardTransform.forward;
                f.y = 0f;
                return f.sqrMagnitude > 1e-8f ? f.normalized : forward;
            }
        }

        private void Start() => Apply();

        private void Update()
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                float wanted = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                yaw = Mathf.MoveTowardsAngle(yaw, wanted, turnSpeed * Time.deltaTime);
            }
            Apply();
        }

        private void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
