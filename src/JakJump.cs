/*
 * Holds per-kind jump tuning and the variable-height jump logic built on it. Hold.Start turns a
 * jump kind plus incoming velocity into minimum and maximum target heights and returns the launch
 * velocity. Step, called each fixed update with the current height and button state, then
 * overwrites the vertical velocity so a longer press within HoldWindow aims the peak higher. Step
 * does nothing before Start, or after Cancel, release, timeout or landing.
 */
using UnityEngine;

namespace JakSurvivor
{
    internal static class JakJump
    {
        internal enum Kind { Ground, Double, Board, Roll }
        internal readonly struct Definition
        {
            public readonly float MinHeight;
            public readonly float MaxHeight;
            public readonly float Gain;
            public readonly string Sound;
            public readonly int StartAframe;
            public readonly int DarkStartAframe;

            public Definition(float min, float max, string sound, float gain, int start, int darkStart)
            {
                MinHeight = min;
                MaxHeight = max;
                Sound = sound;
                Gain = gain;
                StartAframe = start;
                DarkStartAframe = darkStart;
            }
        }

        /// <summary>
        /// Indexed by (int)Kind, so the entries must stay in the enum's order: Ground, Double,
        /// Board, Roll.
        /// </summary>
        private static readonly Definition[] Definitions = {
            new Definition(1.01f, 3.5f, "jump", 0.56f, 0, 0),
            new Definition(1f, 2.5f, "jump-double", 0.8f, 5, 7),
            new Definition(1.01f, 3.5f, "board-jump", 0.8f, 0, 0),
            new Definition(1.01f, 3.52f, "roll-flip", 0.8f, 0, 0)
        };

        public const float Gravity = 30f;
        public const float HoldWindow = 0.1f;
        public const float GroundGraceWindow = 0.2f;
        public const float QuickHeight = 2f;
        public const float CollideOffset = 0.7f;
        public const float MinOffset = 0.6f;
        public const float VelocityCorrection = 0.25f;

        public static Definition Get(Kind kind) => Definitions[(int)kind];

        // Ground and air presses advance through separate one-step paths.
        public static int SpentCount(int jumpCount, bool grounded) => grounded ? jumpCount : Mathf.Max(0, jumpCount - 1);

        // Upward Quail travel returns to the original downward approach speed.
        public static float QuailSpeed(int count, float acceleration, float airControl) => Mathf.Sqrt(10f * count * acceleration * airControl);

        /// <summary>
        /// Height gained coasting up from velocity under Gravity, v squared over twice 30; a
        /// negative velocity counts as zero, so Rise(6) is 0.6.
        /// </summary>
        public static float Rise(float velocity) => Mathf.Pow(Mathf.Max(0f, velocity), 2f) / 60f;
        public static float Bonus(float velocity) => Mathf.Pow(0.05f + Mathf.Max(0f, velocity), 2f) / Gravity;

        /// <summary>
        /// Inverse of Rise plus a fixed correction: a 0.41 target gives sqrt(24.6) + 0.25, about
        /// 5.21.
        /// </summary>
        public static float InitialVelocity(float minTarget) => Mathf.Sqrt(60f * minTarget) + VelocityCorrection;

        /// <summary>
        /// The target grows linearly from min to max across HoldWindow, and the height already
        /// risen is subtracted, so the speed only covers what remains; a target already passed
        /// yields just the correction.
        /// </summary>
        public static float HoldVelocity(float minTarget, float maxTarget, float elapsed, float risen) =>
            Mathf.Sqrt(60f * Mathf.Max(0f, Mathf.Lerp(minTarget, maxTarget, elapsed / HoldWindow) - risen)) + VelocityCorrection;

        /// <summary>
        /// Ground launch toward 3.5 minus 0.7: sqrt(168) + 0.25, about 13.21.
        /// </summary>
        public static float MaxGroundVelocity => InitialVelocity(Get(Kind.Ground).MaxHeight - CollideOffset);

        internal struct Hold
        {
            private Kind kind;
            private float takeoffHeight;
            private float minTarget;
            private float maxTarget;
            private double startTime;
            private bool active;

            public float Start(Kind next, float height, float velocity, float extraHeight = 0f)
            {
                var definition = Get(next);
                // Double jumps add the coast height of the incoming speed; other kinds use Bonus,
                // which adds 0.05 to the speed first.
                var bonus = ((next == Kind.Double ? Rise(velocity) : Bonus(velocity)) + extraHeight);
                kind = next;
                takeoffHeight = height;
                startTime = Time.fixedTimeAsDouble;
                active = true;
                // For a ground jump from rest the targets are 1.01 - 0.6 = 0.41 and 3.5 - 0.7 =
                // 2.8 above takeoff.
                minTarget = definition.MinHeight + bonus - MinOffset;
                maxTarget = definition.MaxHeight + bonus - CollideOffset;
                return InitialVelocity(minTarget);
            }

            public void Cancel() => active = false;

            public void Step(float height, bool down, bool grounded, ref float velocity)
            {
                if (!active)
                    return;
                var elapsed = (float)(Time.fixedTimeAsDouble - startTime);
                // The tiny epsilon keeps a step that lands on the window's end from being lost to
                // rounding; touching ground only ends the hold after the takeoff step.
                if (!down || elapsed > HoldWindow + 0.000001f || grounded && elapsed > 0f)
                {
                    active = false;
                    return;
                }
                // A double jump keeps Start's velocity during its takeoff step.
                if (kind == Kind.Double && elapsed <= 0f)
                    return;
                velocity = HoldVelocity(minTarget, maxTarget, elapsed, height - takeoffHeight);
            }
        }
    }
}
