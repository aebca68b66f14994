/*
 * Places the actor transform each frame: on the board socket while the board rig is riding, and on
 * the shoulder socket otherwise. LateUpdate calls Apply, which reads OnBoard, picks the socket,
 * sets the rotation, then sets the position. The Animator, AimAnimator and JakFace are looked up
 * on the same GameObject the first time they are needed and then cached.
 */
using RoR2;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// An order of 205 makes this LateUpdate run after scripts with a lower order value.
    /// </summary>
    [DefaultExecutionOrder(205)]
    public sealed class JakDaxter : MonoBehaviour
    {
        public const string ActorName = "Jak3_daxter";

        /// <summary>
        /// A local-space offset, scaled by face.DarkInterp, so the offset is zero at 0 and full at
        /// 1.
        /// </summary>
        private static readonly Vector3 DarkShoulderOffset = new Vector3(-0.07f, 0.05f, 0.1f);

        public Transform actor;
        public Transform shoulder;
        public Transform board;
        public JakBoardRig rig;
        private Animator animator;
        private AimAnimator aim;
        private JakFace face;

        public bool OnBoard
        {
            get
            {
                // When not riding, the result is false without touching the Animator.
                if (!rig || rig.Phase != JakBoardPhase.Riding)
                {
                    return false;
                }
                if (!animator)
                {
                    animator = GetComponent<Animator>();
                }
                int layer = animator.GetLayerIndex("FullBody, Override");
                if (layer < 0)
                {
                    // Without the override layer, base-layer state names decide instead.
                    AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
                    return !info.IsName("jakb-board-get-on") && !info.IsName("jakb-board-get-off");
                }
                // During a transition the target state is checked, so the switch follows the
                // transition rather than waiting for it to end.
                AnimatorStateInfo state = animator.IsInTransition(layer)
                    ? animator.GetNextAnimatorStateInfo(layer)
                    : animator.GetCurrentAnimatorStateInfo(layer);
                // In BoardOn at normalizedTime 0.6 this gives false and the actor stays on the
                // shoulder; at 1.0 it gives true.
                return !state.IsName("BoardOn") || state.normalizedTime >= 1f;
            }
        }

        private void LateUpdate()
        {
            Apply();
        }

        public void Apply()
        {
            if (!animator)
            {
                animator = GetComponent<Animator>();
            }
            bool onBoard = OnBoard;
            Transform socket = onBoard ? board : shoulder;
            if (!actor || !socket)
            {
                return;
            }

            float yaw = 0f;
            if (!aim)
            {
                aim = GetComponent<AimAnimator>();
            }
            int yawLayer = animator.GetLayerIndex("AimYaw");
            if (!onBoard && aim && aim.enabled && yawLayer >= 0)
            {
                // Lerp clamps its factor, so for min -60 and max 60, a cycle of 0.999 gives 60;
                // form 0.5 halves that to 30; a layer weight of 1 keeps 30.
                yaw = Mathf.Lerp(aim.yawRangeMin, aim.yawRangeMax,
                    animator.GetFloat("aimYawCycle") / 0.999f)
                    * Mathf.Clamp01(1f - animator.GetFloat("form"))
                    * animator.GetLayerWeight(yawLayer);
            }

            // The shoulder branch reads actor.parent, so the actor needs a parent there.
            actor.rotation = onBoard
                ? board.rotation
                : actor.parent.rotation * Quaternion.AngleAxis(yaw, Vector3.up);

            if (!face)
            {
                face = GetComponent<JakFace>();
            }
            // The offset applies only off the board and only when a JakFace exists.
            actor.position = socket.position + (!onBoard && face
                    ? actor.TransformVector(DarkShoulderOffset * face.DarkInterp)
                    : Vector3.zero);
        }
    }
}
