// Stand-in for the host: the kinematic character controller's motor (KinematicCharacterController.
// KinematicCharacterMotor): a capsule moved by sweeps against the world through the physics stand-in,
// with ground probing, snapping and forced ungrounding.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace KinematicCharacterController
{
    public enum StepHandlingMethod { None, Standard }

    /// <summary>What the last ground probe found.</summary>
    public partial struct CharacterGroundingReport
    {
        public bool FoundAnyGround;
        public bool IsStableOnGround;
        public bool SnappingPrevented;
        public Vector3 GroundNormal;
    }

    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f;
        public float CapsuleHeight = 1.82f;
        public float CapsuleYOffset;
        public float MaxStableSlopeAngle = 55f;
        public StepHandlingMethod StepHandling = StepHandlingMethod.Standard;
        public float MaxStepHeight = 0.5f;
        public float GroundDetectionExtraDistance;
        /// <summary>Layers the capsule collides with (the world by default).</summary>
        public int CollidableLayers = -1;

        public CharacterGroundingReport GroundingStatus;

        private bool mustUnground;
        private float mustUngroundTimer;
        private readonly RaycastHit[] sweepBuffer = new RaycastHit[32];
        private readonly Collider[] overlapBuffer = new Collider[32];

        /// <summary>
        /// In this stub the transient position is simply the transform's position; the real motor
        /// keeps a separate transient pose that it updates during its update phases and writes to
        /// the transform afterwards.
        /// </summary>
        public Vector3 TransientPosition => transform.position;
        public Quaternion TransientRotation => transform.rotation;
        public Vector3 CharacterUp => transform.rotation * Vector3.up;
        public float CurrentCapsuleRadius => Capsule ? Capsule.radius : CapsuleRadius;
        public float CurrentCapsuleHeight => Capsule ? Capsule.height : CapsuleHeight;
        private Vector3 CapsuleCenter => Capsule ? Capsule.center : new Vector3(0f, CapsuleYOffset, 0f);
        private int Mask => CollidableLayers == -1 ? (int)LayerIndex.world.mask : CollidableLayers;

        private void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
        }

        /// <summary>Lets go of the ground: no snapping on the next step, and for <paramref name="time"/> seconds.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            mustUnground = true;
            mustUngroundTimer = time;
        }

        public bool MustUnground() => mustUnground || mustUngroundTimer > 0f;

        /// <summary>
        /// This stub ignores bypassInterpolation and only moves the transform; in the real motor,
        /// passing true also makes the new position the start of interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        /// <summary>The direction along the surface that keeps the heading of <paramref name="direction"/>.</summary>
        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal)
        {
            Vector3 right = Vector3.Cross(direction, CharacterUp);
            return Vector3.Cross(surfaceNormal, right).normalized;
        }

        private void Segment(Vector3 position, Quaternion rotation, float inflate, out Vector3 bottom, out Vector3 top, out float radius)
        {
            radius = CurrentCapsuleRadius + inflate;
            Vector3 up = rotation * Vector3.up;
            Vector3 center = position + rotation * CapsuleCenter;
            float half = Mathf.Max(0f, CurrentCapsuleHeight * 0.5f - CurrentCapsuleRadius);
            bottom = center - up * half;
            top = center + up * half;
        }

        private bool IsOwn(Collider collider) => collider && collider.transform.IsChildOf(transform);

        /// <summary>Colliders overlapping the capsule placed at <paramref name="position"/>.</summary>
        public int CharacterCollisionsOverlap(Vector3 position, Quaternion rotation, Collider[] overlappedColliders,
            float inflate = 0f, bool acceptOnlyStableGroundLayer = false)
        {
            // Here, and in the sweep below, acceptOnlyStableGroundLayer is ignored and colliders
            // are dropped only when they belong to this object; the real motor can restrict hits
            // to its stable-ground layers and also asks its character controller whether each
            // collider counts.
            Segment(position, rotation, inflate, out Vector3 bottom, out Vector3 top, out float radius);
            int found = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, overlapBuffer, Mask, QueryTriggerInteraction.Ignore);
            int count = 0;
            for (int i = 0; i < found && count < overlappedColliders.Length; i++)
                if (!IsOwn(overlapBuffer[i])) overlappedColliders[count++] = overlapBuffer[i];
            return count;
        }

        /// <summary>Sweeps the capsule from <paramref name="position"/>; hits sorted by distance.</summary>
        public int CharacterCollisionsSweep(Vector3 position, Quaternion rotation, Vector3 direction, float distance,
            out RaycastHit closestHit, RaycastHit[] hits, float inflate = 0f, bool acceptOnlyStableGroundLayer = false)
        {
            closestHit = default;
            Segment(position, rotation, inflate, out Vector3 bottom, out Vector3 top, out float radius);
            int found = Physics.CapsuleCastNonAlloc(bottom, top, radius, direction, sweepBuffer, distance, Mask, QueryTriggerInteraction.Ignore);
            int count = 0;
            for (int i = 0; i < found && count < hits.Length; i++)
            {
                var hit = sweepBuffer[i];
                if (IsOwn(hit.collider) || hit.distance <= 0f) continue;
                hits[count++] = hit;
            }
            if (count > 0) closestHit = hits[0];
            return count;
        }

        private bool IsStable(Vector3 normal) => Vector3.Angle(CharacterUp, normal) <= MaxStableSlopeAngle;

        /// <summary>One step: moves the capsule by <paramref name="velocity"/> (sliding along what it hits),
        /// then probes for ground (snapping down onto it while grounded). Velocity loses what walls and
        /// floors stop.</summary>
        public void Simulate(ref Vector3 velocity, float deltaTime)
        {
            // The real motor has no single step like this: its work is split into UpdatePhase1 and
            // UpdatePhase2, run by the kinematic character system, with velocity and rotation
            // supplied through the controller's callbacks.
            bool ungrounding = MustUnground();
            Vector3 up = CharacterUp;
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;

            // Stay on the ground plane while grounded and not let go.
            if (GroundingStatus.IsStableOnGround && !ungrounding)
            {
                float speed = Vector3.ProjectOnPlane(velocity, up).magnitude;
                Vector3 flat = Vector3.ProjectOnPlane(velocity, up);
                velocity = flat.sqrMagnitude > 0f ? GetDirectionTangentToSurface(flat.normalized, GroundingStatus.GroundNormal) * speed : Vector3.zero;
            }

            // Move with up to three slides.
            Vector3 remaining = velocity * deltaTime;
            const float skin = 0.01f;
            for (int iteration = 0; iteration < 3 && remaining.sqrMagnitude > 1e-10f; iteration++)
            {
                float length = remaining.magnitude;
                Vector3 direction = remaining / length;
                if (CharacterCollisionsSweep(position, rotation, direction, length + skin, out RaycastHit hit, sweepHits) == 0)
                {
                    position += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - skin);
                position += direction * travel;
                remaining -= direction * travel;
                Vector3 normal = hit.normal;
                // A stable floor met while falling is handled by the ground probe below; walls and
                // ceilings take away the velocity into them.
                if (IsStable(normal) && Vector3.Dot(velocity, up) <= 0f)
                {
                    remaining = Vector3.ProjectOnPlane(remaining, normal);
                    velocity = Vector3.ProjectOnPlane(velocity, normal);
                }
                else
                {
                    if (!IsStable(normal)) normal = Vector3.ProjectOnPlane(normal, up).sqrMagnitude > 1e-6f && Vector3.Dot(normal, up) > -0.7f ? Vector3.ProjectOnPlane(normal, up).normalized : normal;
                    remaining = Vector3.ProjectOnPlane(remaining, normal);
                    if (Vector3.Dot(velocity, normal) < 0f) velocity = Vector3.ProjectOnPlane(velocity, normal);
                }
            }

            // Ground probe: a short sweep down; while grounded it reaches the snapping distance.
            var report = new CharacterGroundingReport { GroundNormal = up, SnappingPrevented = ungrounding };
            bool movingUp = Vector3.Dot(velocity, up) > 0.01f;
            if (!ungrounding)
            {
                const float backstep = 0.1f;
                float probe = GroundingStatus.IsStableOnGround
                    ? (StepHandling == StepHandlingMethod.None ? CurrentCapsuleRadius : Mathf.Max(CurrentCapsuleRadius, MaxStepHeight)) + GroundDetectionExtraDistance
                    : 0.02f;
                if (CharacterCollisionsSweep(position + up * backstep, rotation, -up, backstep + probe, out RaycastHit ground, sweepHits) > 0)
                {
                    report.FoundAnyGround = true;
                    report.GroundNormal = ground.normal;
                    bool stable = IsStable(ground.normal);
                    if (stable && (!movingUp || GroundingStatus.IsStableOnGround))
                    {
                        report.IsStableOnGround = true;
                        // Snap down to 0.01 above the ground.
                        position -= up * (ground.distance - backstep - skin);
                        float into = Vector3.Dot(velocity, up);
                        if (into < 0f) velocity -= up * into;
                    }
                }
            }
            GroundingStatus = report;
            transform.position = position;

            mustUnground = false;
            if (mustUngroundTimer > 0f) mustUngroundTimer -= deltaTime;
        }

        private readonly RaycastHit[] sweepHits = new RaycastHit[32];
    }
}
