/*
 * Predicts whether a kinematic character motor leaves the ground on its next step, given velocity,
 * gravity and step time. It first snaps the start position down onto stable ground within the
 * probe distance, then advances one step under gravity. It reports false if the new position
 * overlaps a collider or if stable ground still lies within a small tolerance beneath it, and true
 * otherwise. The hit and overlap buffers are reused across calls.
 */
using KinematicCharacterController;
using UnityEngine;

namespace JakSurvivor
{
    public sealed class JakBoardTakeoff
    {
        readonly RaycastHit[] hits = new RaycastHit[16];
        readonly Collider[] overlaps = new Collider[16];

        public bool LeavesGround(KinematicCharacterMotor motor, Vector3 velocity, float gravity,
            float seconds)
        {
            // Sweeps start 0.1 above the position so ground already touching the capsule is still
            // found.
            float backstep = .1f;
            float probeDistance = .005f;
            if (!motor.GroundingStatus.SnappingPrevented)
            {
                // Without snapping prevented, the probe reaches the larger of capsule radius and
                // step height (or the radius alone when step handling is off), plus the extra
                // detection distance.
                probeDistance = (motor.StepHandling == StepHandlingMethod.None
                    ? motor.CurrentCapsuleRadius
                    : Mathf.Max(motor.CurrentCapsuleRadius, motor.MaxStepHeight))
                    + motor.GroundDetectionExtraDistance;
            }

            Vector3 position = motor.TransientPosition;
            if (!motor.GroundingStatus.SnappingPrevented
                && Sweep(motor, position, backstep, probeDistance, out RaycastHit hit) > 0
                && Stable(motor, hit))
            {
                // Moves down to the hit minus the backstep and a 0.01 gap; a hit 0.35 along the
                // sweep moves the position down 0.24.
                position -= motor.CharacterUp * (hit.distance - backstep - .01f);
            }

            // Gravity is added before the position advances.
            velocity.y += gravity * seconds;
            Vector3 candidate = position + velocity * seconds;
            if (motor.CharacterCollisionsOverlap(candidate, motor.TransientRotation, overlaps,
                    0, true) > 0)
            {
                return false;
            }

            // Stable ground no more than 0.015 below the capsule after the step counts as still
            // grounded.
            const float preventSnapping = .015f;
            int count = Sweep(motor, candidate, backstep, probeDistance, out _);
            for (int i = 0; i < count; i++)
            {
                if (Stable(motor, hits[i]) && hits[i].distance - backstep <= preventSnapping)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The sweep runs downward for backstep plus distance from a point raised by backstep, so
        /// it reaches the full probe distance below the position; all hits go into the shared
        /// buffer and the closest is returned separately.
        /// </summary>
        private int Sweep(KinematicCharacterMotor motor, Vector3 position,
            float backstep, float distance, out RaycastHit closest)
        {
            return motor.CharacterCollisionsSweep(position + motor.CharacterUp * backstep,
                motor.TransientRotation, -motor.CharacterUp, backstep + distance,
                out closest, hits, 0, true);
        }

        private static bool Stable(KinematicCharacterMotor motor, RaycastHit hit) =>
            Vector3.Angle(motor.CharacterUp, hit.normal) <= motor.MaxStableSlopeAngle;
    }
}
