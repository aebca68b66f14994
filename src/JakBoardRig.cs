/*
 * Moves a character model's board draw offset each render frame. LateUpdate estimates the body's
 * foot velocity from position differences, measures the drop to the ground while riding in the
 * air, feeds JakBoardPhysics.Step, plays a bounce sound on hard landings and lifts the
 * "Jak3DrawOffset" child by Lift. SetPhase is the only way the phase changes; it raises
 * PhaseChanged only when the phase actually differs. The execution order of 100 places this
 * LateUpdate after scripts with lower order.
 */
using RoR2;
using System;
using UnityEngine;

namespace JakSurvivor
{
    [DefaultExecutionOrder(100)]
    public sealed class JakBoardRig : MonoBehaviour
    {
        CharacterModel model;
        Transform drawOffset;
        /// <summary>
        /// restPosition is the child's local position from Awake; every frame's offset is rebuilt
        /// from it.
        /// </summary>
        Vector3 restPosition, previousPosition;
        /// <summary>
        /// Velocity is trusted only when the body matches the one seen last frame; clearing this
        /// makes the next frame report zero velocity.
        /// </summary>
        CharacterBody observedBody;
        JakBoardPhysics.State state;
        public JakBoardPhase Phase => state.Phase;
        public float Lift => state.Lift;
        public bool AirPose => state.AirPose;
        public bool LandingBounce => state.LandingBounce;
        public bool QuickJumpWindow => state.QuickJumpWindow;
        public event Action PhaseChanged;

        private void Awake()
        {
            model = GetComponent<CharacterModel>();
            drawOffset = transform.Find("Jak3DrawOffset");
            restPosition = drawOffset.localPosition;
        }

        public void SetPhase(JakBoardPhase phase)
        {
            bool changed = Phase != phase;
            if (phase == JakBoardPhase.Off)
            {
                state = default(JakBoardPhysics.State);
                observedBody = null;
                drawOffset.localPosition = restPosition;
            }
            else if (changed && state.Phase == JakBoardPhase.Off)
            {
                // A zero-length step starts the state grounded to match the body; a model without
                // a body counts as grounded.
                state = JakBoardPhysics.Step(state, 0, phase,
                    model.body == null || model.body.characterMotor.isGrounded, 0, 0);
                observedBody = null;
            }
            else if (changed)
            {
                // Switching between non-Off phases keeps cushion and spring but drops the landing
                // bounce and restarts DismountAge at zero; the air pose survives only while
                // riding.
                state = new JakBoardPhysics.State(phase, state.Cushion, state.Shock,
                    state.ShockVelocity, state.Grounded, state.VerticalSpeed,
                    state.AirborneSeconds, state.SecondsSinceLanding,
                    phase == JakBoardPhase.Riding && state.AirPose);
            }

            if (changed) { PhaseChanged?.Invoke(); }
        }

        /// <summary>Applies one render frame.</summary>
        private void LateUpdate()
        {
            CharacterBody body = model.body;
            Vector3 foot = body != null ? body.footPosition : transform.position;
            float seconds = Time.deltaTime;
            // A changed body or a zero-length frame gives zero velocity instead of a spike from an
            // unrelated previous position.
            Vector3 velocity = body != null && body == observedBody && seconds > 0
                ? (foot - previousPosition) / seconds
                : Vector3.zero;
            previousPosition = foot;
            observedBody = body;
            bool grounded = body == null || body.characterMotor.isGrounded;
            float height = 0;
            if (body != null && Phase == JakBoardPhase.Riding && !grounded)
            {
                // Heights are measured up to 3 units; no ground within that gives infinity, which
                // drives the cushion target to 0. Off the riding-in-air case the height stays 0.
                height = Physics.Raycast(foot, Vector3.down, out RaycastHit ground, 3f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? ground.distance : float.PositiveInfinity;
            }

            state = JakBoardPhysics.Step(state, seconds, Phase, grounded, height,
                velocity.y, new Vector2(velocity.x, velocity.z).magnitude);
            if (LandingBounce)
            {
                JakAudio.Play("board-bounce", body != null ? body.gameObject : gameObject,
                    null, false, state.LandingBounceGain);
            }
            // Finishing the dismount switches to Off, which resets the state, so the offset
            // applied next has zero lift.
            if (state.GetOffFinished) { SetPhase(JakBoardPhase.Off); }
            drawOffset.position = transform.TransformPoint(restPosition)
                + Vector3.up * Lift;
        }
    }
}
