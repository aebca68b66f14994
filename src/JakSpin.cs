/*
 * Timing, facing and aiming data for a spin attack. JakSpinCatalog validates serialized muzzle-yaw
 * tracks, one per variant, sampled 60 times per second. Timeline combines a track with a playback
 * rate into a JakSpinTimeline that gives the phase, gun ownership, jump handling and muzzle yaw at
 * any age. JakSpinRecipe is a fixed table of four variants listing animation segments, and Facing
 * accumulates body yaw across those segments. JakSpin holds tuning constants and helpers for hop
 * speed, shot direction and push direction.
 */
using System;
using System.IO;
using UnityEngine;

namespace JakSurvivor
{
    /// <summary>
    /// Serialized per-variant track; muzzleYaw holds one sample per sixtieth of a second of pose
    /// time, both ends included.
    /// </summary>
    [Serializable]
    public sealed class JakSpinTrack
    {
        public JakSpinVariant variant;
        public float activeSeconds;
        public float poseSeconds;
        public float[] muzzleYaw = Array.Empty<float>();
    }

    public sealed class JakSpinCatalog
    {
        /// <summary>
        /// The yaw samples are cloned, so later changes to the serialized array do not affect the
        /// parsed track.
        /// </summary>
        internal sealed class Track
        {
            internal readonly float Active;
            internal readonly float Pose;
            private readonly float[] yaw;

            internal Track(JakSpinTrack source)
            { Active = source.activeSeconds; Pose = source.poseSeconds; yaw = (float[])source.muzzleYaw.Clone(); }

            /// <summary>
            /// Clamps time to [0, Pose] and interpolates linearly at 60 samples per second: time
            /// 0.105 lands at 6.3, giving yaw[6] plus 0.3 of the step to yaw[7]. At the end both
            /// indices clamp to the last sample.
            /// </summary>
            internal float Sample(float time)
            {
                float position = Math.Max(0f, Math.Min(Pose, time)) * SampleRate;
                int first = Math.Min((int)position, yaw.Length - 1);
                int second = Math.Min(first + 1, yaw.Length - 1);
                return yaw[first] + (yaw[second] - yaw[first]) * (position - first);
            }
        }

        public const int SampleRate = 60;
        private readonly Track[] tracks;
        private JakSpinCatalog(Track[] tracks) { this.tracks = tracks; }

        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Requires exactly one track per variant, so every entry of parsed is filled. Each track
        /// needs finite times, an active time above 0, a pose no shorter than the active time,
        /// round(pose*60)+1 samples (a 0.5 second pose needs 31), and neighbouring samples less
        /// than 90 degrees apart.
        /// </summary>
        public static JakSpinCatalog Parse(JakSpinTrack[] source)
        {
            if (source == null || source.Length != JakSpinRecipe.Count)
                throw new InvalidDataException("Every spin variant is required.");
            var parsed = new Track[JakSpinRecipe.Count];
            foreach (var track in source)
            {
                if (track == null || (byte)track.variant >= JakSpinRecipe.Count || parsed[(byte)track.variant] != null
                    || !Finite(track.activeSeconds) || !Finite(track.poseSeconds) || track.activeSeconds <= 0f
                    || track.poseSeconds < track.activeSeconds || track.muzzleYaw == null
                    || track.muzzleYaw.Length != (int)Math.Round(track.poseSeconds * SampleRate) + 1)
                    throw new InvalidDataException("Invalid spin variant or track dimensions.");
                for (int i = 0; i < track.muzzleYaw.Length; i++)
                {
                    if (!Finite(track.muzzleYaw[i]) || i > 0 && Math.Abs(track.muzzleYaw[i] - track.muzzleYaw[i - 1]) >= 90f)
                        throw new InvalidDataException("Spin muzzle samples must be finite with steps below 90 degrees.");
                }
                parsed[(byte)track.variant] = new Track(track);
            }
            return new JakSpinCatalog(parsed);
        }

        public JakSpinTimeline Timeline(JakSpinVariant variant, float rate)
        {
            if ((byte)variant >= JakSpinRecipe.Count || !Finite(rate) || rate <= 0f)
                throw new ArgumentOutOfRangeException();
            return new JakSpinTimeline(variant, rate, tracks[(byte)variant]);
        }
    }

    /// <summary>
    /// A default instance has no track, so IsDefault is true and every mark is 0.
    /// </summary>
    public readonly struct JakSpinTimeline
    {
        public readonly JakSpinVariant Variant;
        public readonly float Rate;
        public readonly float ActiveEnd;
        public readonly float PoseEnd;
        public readonly float End;
        public readonly bool Airborne;
        private readonly JakSpinCatalog.Track track;
        /// <summary>
        /// The track is in seconds at rate 1, so rate 2 halves every mark; recovery follows the pose.
        /// </summary>
        internal JakSpinTimeline(JakSpinVariant variant, float rate, JakSpinCatalog.Track track)
        {
            // With Active 0.4, Pose 0.5 and rate 2, this gives ActiveEnd 0.2, PoseEnd 0.25 and End
            // 0.4 after 0.15 of recovery.
            Variant = variant; Rate = rate; this.track = track;
            ActiveEnd = track.Active / rate; PoseEnd = track.Pose / rate; End = PoseEnd + JakSpin.RecoverySeconds / rate;
            Airborne = JakSpinRecipe.Get(variant).Airborne;
        }
        public bool IsDefault { get { return track == null; } }

        /// <summary>
        /// Negative ages count as Active; on a default timeline every age from 0 onward is Done.
        /// </summary>
        public JakSpinPhase PhaseAt(float age)
        {
            return age < ActiveEnd ? JakSpinPhase.Active : age < PoseEnd ? JakSpinPhase.Unwind : age < End ? JakSpinPhase.Recovery : JakSpinPhase.Done;
        }
        public bool OwnsGun(float age) { return !IsDefault && age >= 0f && age < PoseEnd; }
        /// <summary>
        /// With ActiveEnd 0.2, a step from 0.15 to 0.25 counts, but a step from 0.2 to 0.3 does
        /// not.
        /// </summary>
        public bool CrossesActive(float previousAge, float age) { return age > previousAge && age > 0f && previousAge < ActiveEnd; }
        /// <summary>
        /// Outside gun ownership jumps are normal; inside it, an airborne variant ignores the jump
        /// and a ground variant cancels the spin.
        /// </summary>
        public JakSpinJump JumpAt(float age)
        {
            if (!OwnsGun(age)) return JakSpinJump.Normal;
            return Airborne ? JakSpinJump.Ignored : JakSpinJump.CancelSpin;
        }
        /// <summary>
        /// Multiplying by Rate maps timeline age back to track seconds: at rate 2, age 0.1 samples
        /// the track at 0.2.
        /// </summary>
        public float MuzzleYaw(float age)
        {
            return track.Sample(age * Rate);
        }
    }

    public static class JakSpin
    {
        public const float RecoverySeconds = 0.3f;
        public const float VolleyInterval = 0.1f;
        public const float FallingHop = 8.245967f;
        public const float RisingHeight = 0.5f;
        public const float RisingCorrection = 0.25f;
        public const float SpinGravity = 30f;
        public const float CenterHeight = 1.6f;
        public const float LoopDegreesPerSecond = 2160f;

        /// <summary>
        /// Falling or still gives a fixed hop. Rising adds RisingHeight to the height still to be
        /// gained, v²/(2g), and returns the speed that reaches it under SpinGravity plus
        /// RisingCorrection: v 10 and gravity 20 give sqrt(180), about 13.42, plus 0.25.
        /// </summary>
        public static float HopVelocity(float verticalVelocity, float gravity)
        {
            if (verticalVelocity <= 0f)
                return FallingHop;
            return (float)Math.Sqrt(2f * SpinGravity * (RisingHeight
                + verticalVelocity * verticalVelocity / (2f * gravity))) + RisingCorrection;
        }

        /// <summary>
        /// Allows one hop per grounding: the last hop must come strictly before the last grounded
        /// time.
        /// </summary>
        public static bool HopAvailable(float lastGrounded, float lastHop) { return lastHop < lastGrounded; }

        /// <summary>
        /// Clamps vertical aim to about ±0.707 and scales the horizontal part so the result is a
        /// unit vector; heading 0 points along +Z and 90 along +X.
        /// </summary>
        public static (float X, float Y, float Z) ShotDirection(float headingDegrees, float aimY)
        {
            float pitch = Math.Max(-(float)Math.Sin(Math.PI / 4),
                Math.Min((float)Math.Sin(Math.PI / 4), aimY));
            double lateral = Math.Sqrt(1f - pitch * pitch);
            double yaw = headingDegrees * Math.PI / 180.0;
            return ((float)(Math.Sin(yaw) * lateral), pitch, (float)(Math.Cos(yaw) * lateral));
        }

        /// <summary>
        /// Unit horizontal direction of the offset, so (3, 4) gives (0.6, 0.8); champions and a
        /// zero offset get no push.
        /// </summary>
        public static (float X, float Z) Push(float offsetX, float offsetZ, bool champion)
        {
            double distance = Math.Sqrt((double)offsetX * offsetX + (double)offsetZ * offsetZ);
            return !champion && distance != 0 ? ((float)(offsetX / distance), (float)(offsetZ / distance)) : (0.0f, 0.0f);
        }
    }

    /// <summary>
    /// Get indexes variants by the variant's byte value, so the array order must match the enum
    /// values.
    /// </summary>
    public static class JakSpinRecipe
    {
        /// <summary>
        /// Align follows a clip's yaw curve, Rate spins at 2160 degrees per second (0.1833 seconds
        /// is about 396 degrees), and Settle eases to the next whole turn.
        /// </summary>
        public enum Turn : byte { Align, Rate, Settle }

        public readonly struct Segment
        {
            public readonly string Clip; public readonly float ClipStart; public readonly float Seconds;
            public readonly Turn Turn;
            public Segment(string clip, float start, float seconds, Turn turn)
            { Clip = clip; ClipStart = start; Seconds = seconds; Turn = turn; }
        }

        public readonly struct Overlay
        {
            public readonly string Clip; public readonly float ClipStart; public readonly float Speed;
            public Overlay(string clip, float start, float speed) { Clip = clip; ClipStart = start; Speed = speed; }
        }

        private const string Yellow = "jakb-gun-attack-from-stance";
        private const string Blue = "jakb-gun-attack-from-stance-blue";
        private const string Air = "jakb-attack-from-jump";
        /// <summary>
        /// Both air variants share clips and a 0.075 entry blend and have no end overlay. Their
        /// four segments total about 0.717 seconds, and the 0.4167 active time equals the first two
        /// segments.
        /// </summary>
        private static Variant AirVariant(JakSpinVariant id, JakSpinForm form, Overlay upper)
        {
            return new Variant(id, form, true, Air + "@spin-" + form.ToString().ToLowerInvariant(), null,
                "spin-kick", Air, 0f, 0.41666666f, 0.075f,
                new[] { new Segment(Air, 0f, 0.23333333f, Turn.Align), new Segment(Air + "-loop", 0f, 0.18333334f, Turn.Rate),
                new Segment(Air + "-end", 0f, 0.1f, Turn.Rate), new Segment(Air + "-end", 0.1f, 0.2f, Turn.Settle) }, upper);
        }
        /// <summary>
        /// Ground variants run one 0.4 second align segment, so their active time equals their pose
        /// time; only ground yellow starts with an 18 degree pre-turn.
        /// </summary>
        private static readonly Variant[] variants = new[]
        {
            new Variant(JakSpinVariant.GroundYellow, JakSpinForm.Yellow, false, Yellow + "@spin",
                Yellow + "-end", "spin-kick", Yellow, 18f, 0.4f, 0.05f,
                new[] { new Segment(Yellow, 0f, 0.4f, Turn.Align) }, default),
            new Variant(JakSpinVariant.GroundBlue, JakSpinForm.Blue, false, Blue + "@spin",
                Blue + "-end", "blue-whoosh", Blue, 0f, 0.4f, 0.05f,
                new[] { new Segment(Blue, 0f, 0.4f, Turn.Align) }, default),
            AirVariant(JakSpinVariant.AirYellow, JakSpinForm.Yellow, new Overlay(Yellow, 0f, 0.6f)),
            AirVariant(JakSpinVariant.AirBlue, JakSpinForm.Blue, new Overlay(Yellow, 0.2f, 0.5f))
        };
        public static int Count { get { return variants.Length; } }
        public static Variant Get(JakSpinVariant variant) { return variants[(byte)variant]; }

        /// <summary>
        /// Searches for the first variant whose action clip or end overlay equals clip: an action
        /// clip maps to its FaceSource, and an end overlay maps to itself.
        /// </summary>
        public static bool TryFaceSource(string clip, out string source)
        {
            foreach (var variant in variants)
                if (variant.ActionClip == clip || variant.EndOverlay == clip) { source = variant.ActionClip == clip ? variant.FaceSource : variant.EndOverlay; return true; }
            source = null;
            return false;
        }

        /// <summary>
        /// Starts at PreTurn and adds each segment's turn, sampling the segment at a time clamped
        /// to its length; a time past the total gives the full pose.
        /// </summary>
        public static float Facing(in Variant variant, Func<string, (float[] Yaw, float Rate)> align, float time)
        {
            float yaw = variant.PreTurn;
            for (int i = 0; i < variant.SegmentCount; i++)
            {
                var segment = variant.SegmentAt(i);
                float sample = Math.Max(0f, Math.Min(segment.Seconds, time));
                if (segment.Turn == Turn.Align)
                {
                    // Align data is the clip's yaw curve and its samples per second; the turn is
                    // measured from the curve's first sample.
                    var data = align(segment.Clip);
                    if (data.Yaw == null || data.Yaw.Length < 2 || data.Rate <= 0f)
                        throw new InvalidDataException("Missing spin align data: " + segment.Clip);
                    float position = Math.Min(data.Yaw.Length - 1, sample * data.Rate);
                    int first = (int)position;
                    int second = Math.Min(first + 1, data.Yaw.Length - 1);
                    yaw += data.Yaw[first] + (data.Yaw[second] - data.Yaw[first]) * (position - first) - data.Yaw[0];
                }
                else if (segment.Turn == Turn.Rate) yaw += sample * JakSpin.LoopDegreesPerSecond;
                else
                {
                    // Targets the next multiple of 360 at or above the running yaw, so 400 targets
                    // 720 and an exact multiple stays put; the cubic ease-out reaches the target
                    // at the segment's end.
                    float target = (float)Math.Ceiling(yaw / 360f) * 360f;
                    float t = sample / segment.Seconds;
                    yaw += (target - yaw) * (1f - (float)Math.Pow(1f - t, 3.0));
                }
                // Segments after the one containing time add nothing.
                if (time <= segment.Seconds) break;
                time -= segment.Seconds;
            }
            return yaw;
        }

        public readonly struct Variant
        {
            public readonly JakSpinVariant Id; public readonly JakSpinForm Form; public readonly bool Airborne;
            public readonly string ActionClip; public readonly string EndOverlay;
            public readonly string Sound; public readonly string FaceSource;
            public readonly float PreTurn, ActiveSeconds, EntryBlend;
            private readonly Segment[] body;
            public readonly Overlay UpperBody;
            public int SegmentCount { get { return body.Length; } }
            public Segment SegmentAt(int index) { return body[index]; }
            /// <summary>
            /// About 0.717 seconds for the air variants and 0.4 for the ground ones.
            /// </summary>
            public float PoseSeconds { get { float total = 0f; foreach (var segment in body) total += segment.Seconds; return total; } }
            internal Variant(JakSpinVariant id, JakSpinForm form, bool airborne, string action, string end,
                string sound, string face, float pre, float active, float blend, Segment[] body, Overlay upper)
            {
                Id = id; Form = form; Airborne = airborne; ActionClip = action; EndOverlay = end;
                Sound = sound; FaceSource = face; PreTurn = pre; ActiveSeconds = active;
                EntryBlend = blend; this.body = body; UpperBody = upper;
            }
        }
    }

    public sealed class JakSpinData : ScriptableObject
    {
        public JakSpinTrack[] tracks;
    }
}
