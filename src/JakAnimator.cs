using System;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// The names in Jak's animator controller (animJak) and the weapon actions played on it.
    /// </summary>
    internal static class JakAnimator
    {
        /// <summary>
        /// The layers that pose the body, highest priority first; Body is the base layer. Every
        /// layer but Body has an Empty state.
        /// </summary>
        internal static readonly string[] PoseLayers =
            { "Transformation, Override", "FullBody, Override", "Gesture, Override", "BodyAction", "Body" };
        /// <summary>
        /// Weapon actions play on the gesture layer over whatever the body is doing.
        /// </summary>
        private const string WeaponLayer = "Gesture, Override";
        private static readonly string[] WeaponActions = { "ArcStart", "ArcLoop", "WaveChargeStart", "WaveChargeLoop", "WaveRelease" };
        /// <summary>
        /// One per claw step, in the order of Balance.ClawCombo; the same names as
        /// JakVisuals.ClawSlashAnchor.
        /// </summary>
        internal static readonly string[] ClawSlashChildren = { "JakClawSlash0", "JakClawSlash1", "JakClawSlash2" };

        /// <summary>
        /// During a transition the destination state counts, so an action already being stopped
        /// no longer does.
        /// </summary>
        internal static bool HasWeaponAction(Animator animator)
        {
            if (!animator) return false;
            int layer = animator.GetLayerIndex(WeaponLayer);
            if (layer < 0) return false;
            AnimatorStateInfo state = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
            foreach (string action in WeaponActions)
                if (state.IsName(action)) return true;
            return false;
        }

        internal static void StopWeaponAction(Animator animator) => Play(animator, "Empty");

        internal static void ArcStart(Animator animator, float rate) => Play(animator, "ArcStart", "Arc.playbackRate", rate);
        internal static void ArcLoop(Animator animator, float rate) => Play(animator, "ArcLoop", "Arc.playbackRate", rate);

        /// <summary>
        /// A charge that already has strength (a state rebuilt mid-charge) joins the loop piece.
        /// </summary>
        internal static void WaveCharge(Animator animator, float rate, float strength) =>
            Play(animator, strength > 0f ? "WaveChargeLoop" : "WaveChargeStart", "Wave.playbackRate", rate);

        internal static void WaveRelease(Animator animator, float rate) => Play(animator, "WaveRelease", "Wave.playbackRate", rate);

        private static void Play(Animator animator, string state, string rateParameter = null, float rate = 1f)
        {
            if (!animator) return;
            int layer = animator.GetLayerIndex(WeaponLayer);
            if (layer < 0) return;
            if (rateParameter != null) animator.SetFloat(rateParameter, rate);
            animator.CrossFadeInFixedTime(state, 0.05f, layer);
        }

        internal static class States
        {
            /// <summary>
            /// The FullBody, Override states of the claw steps, in the order of Balance.ClawCombo.
            /// </summary>
            internal static readonly string[] ClawCombo = { "ClawCombo1", "ClawCombo2", "ClawCombo3" };
        }

        internal static class Spin
        {
            /// <summary>
            /// The BodyAction state playing the variant's action clip, e.g. SpinGroundYellow.
            /// </summary>
            internal static string ActionState(JakSpinVariant variant) => "Spin" + variant;

            /// <summary>
            /// The Gesture, Override state playing the variant's end overlay, e.g.
            /// SpinEndGroundYellow; only ground variants have one.
            /// </summary>
            internal static string EndState(JakSpinVariant variant) => "SpinEnd" + variant;

            /// <summary>
            /// The Gesture, Override state of the air variants' upper-body overlay.
            /// </summary>
            internal const string UpperState = "SpinUpper";
        }

        internal static class Weapon
        {
            /// <summary>
            /// The movement clips that have an Arc Wielder copy.
            /// </summary>
            internal static readonly string[] ArcLocomotion =
            {
                "jakb-gun-front-run", "jakb-gun-front-run@back", "jakb-jump@armed", "jakb-jump-forward@armed",
                "jakb-jump-fall@armed", "jakb-jump-double@armed", "jakb-jump-forward-double@armed"
            };

            /// <summary>
            /// The Arc Wielder copy's name: "@armed" gives way to "@arc", e.g. jakb-jump-fall@arc,
            /// and other clips take "@arc" on the end, e.g. jakb-gun-front-run@back@arc.
            /// </summary>
            internal static string ArcClip(string clip) =>
                (clip.EndsWith("@armed", StringComparison.Ordinal) ? clip.Substring(0, clip.Length - "@armed".Length) : clip) + "@arc";

            /// <summary>
            /// A clip of frames source frames spans frames - 1 of them, so a 5-frame trim of a
            /// 21-frame, 1 s clip is 0.25 s.
            /// </summary>
            internal static float FrameTime(float clipLength, int frames, float trimFrames) => clipLength * trimFrames / (frames - 1);
        }

        internal static class Bomb
        {
            /// <summary>
            /// The sequence clip is the charge clip followed by the land clip. Phase runs 0 to 0.5
            /// through the charge and 0.5 to 1 through the landing; each part's time is clamped to
            /// its own length.
            /// </summary>
            internal static void Sample(float time, float chargeDuration, float landDuration, out float chargeTime, out float landTime, out float phase)
            {
                chargeTime = Mathf.Clamp(time, 0f, chargeDuration);
                landTime = Mathf.Clamp(time - chargeDuration, 0f, landDuration);
                phase = time < chargeDuration ? 0.5f * chargeTime / chargeDuration : 0.5f + 0.5f * landTime / landDuration;
            }
        }
    }
}
