/*
 * Computes 13 face blend weights and both eyes' pose from a face track and frame. Evaluate fills
 * the caller's array with fixed costume weights when the dark, scarf or goggles value is nonzero,
 * and otherwise interpolates between the track's two nearest frames. Eyes come from the override
 * eye track when an eye frame is given, else from the body track, and dark mode forces enlarged
 * pupils instead. A blink countdown runs in whole 60 Hz ticks, carrying the fractional remainder
 * between calls, and its Blink value closes lids that are negative. Static helpers decode packed
 * eye data and map dark-transition clip names to an interpolation value or an exit clip.
 */
using System;

namespace JakSurvivor
{
        public sealed class JakFaceSimulation
        {
                public const int TargetCount = 13;
                /// <summary>
                /// AdvanceBlink reads entry randomTime from this table during the last ten ticks of
                /// each countdown.
                /// </summary>
                private static readonly float[] BlinkTable = { 0f, 0.667f, 0.9f, 1f, 1f, 1f, 1f, 0.333f, 0.1f, 0f };

                /// <summary>
                /// Fractional 60 Hz ticks carried over to the next call.
                /// </summary>
                private double remainder;
                /// <summary>
                /// Ticks left until the current blink finishes.
                /// </summary>
                private int randomTime = 60;
                /// <summary>
                /// 23-bit generator state; the constructor keeps it nonzero.
                /// </summary>
                private uint random;

                public float Blink { get; private set; }
                public JakEyeState Left { get; private set; }
                public JakEyeState Right { get; private set; }

                public JakFaceSimulation(uint seed)
                {
                        // Zero is replaced by 1 because the shift-and-xor step would keep a zero
                        // state at zero forever.
                        random = (seed & 0x7fffff) == 0 ? 1 : seed & 0x7fffff;
                }

                public void Evaluate(
                        JakFaceTrack clip, float frame, float darkInterp, float scarfInterp, float gogglesInterp, float elapsed, float[] weights,
                        JakFaceTrack eyeClip = null, float eyeFrame = float.NaN)
                {
                        if (weights == null || weights.Length != TargetCount) throw new ArgumentException("Expected thirteen blend weights.");
                        // Targets that neither branch sets stay 0.
                        Array.Clear(weights, 0, weights.Length);
                        // The costume branch ignores the clip's weights entirely: targets 1, 3, 5
                        // and 6 take the dark value, 4 the goggles value and 7 the scarf value.
                        if (darkInterp != 0 || scarfInterp != 0 || gogglesInterp != 0)
                        {
                                weights[1] = weights[3] = weights[5] = weights[6] = darkInterp;
                                weights[4] = gogglesInterp;
                                weights[7] = scarfInterp;
                        }
                        else if (clip != null && clip.blendWeights.Length != 0)
                        {
                                // blendWeights is laid out frame by frame, with target t of frame
                                // f at f × 13 + t.
                                Samples(frame, clip.frames, out int startFrame, out int stopFrame, out float blend);
                                for (int target = 0; target < TargetCount; ++target)
                                        weights[target] = Lerp(clip.blendWeights[startFrame * TargetCount + target],
                                                clip.blendWeights[stopFrame * TargetCount + target], blend);
                        }

                        JakEyeState left;
                        JakEyeState right;
                        if (darkInterp != 0)
                        {
                                // In dark mode both eyes use pupil scale 2 with every other field
                                // at its default, including lid 0, which is not negative.
                                left = right = new JakEyeState { PupilScale = 2.0f };
                        }
                        else
                        {
                                // NaN means there is no eye override, so the body clip and frame
                                // are used.
                                bool overridePose = !float.IsNaN(eyeFrame);
                                JakFaceTrack eye = overridePose ? eyeClip : clip;
                                float time = overridePose ? eyeFrame : frame;
                                left = SampleEye(eye, time, 0);
                                right = SampleEye(eye, time, 1);
                        }

                        // When both lids are explicit, meaning non-negative, the blink timer
                        // resets; blinking shows only through negative lids.
                        AdvanceBlink(elapsed, left.Lid >= 0 && right.Lid >= 0);
                        left.Lid = ResolveLid(left.Lid, Blink);
                        right.Lid = ResolveLid(right.Lid, Blink);
                        Left = left;
                        Right = right;
                }

                private void AdvanceBlink(float elapsed, bool explicitLids)
                {
                        // Elapsed seconds become 60 Hz ticks. For example, 0.025 s adds 1.5,
                        // giving one tick with 0.5 carried; the small epsilon lets 0.9999999 count
                        // as a tick.
                        remainder += Math.Max(0, elapsed) * 60d;
                        int frames = (int)(remainder + 0.00001);
                        remainder = Math.Max(0, remainder - frames);
                        if (frames == 0) return;
                        if (explicitLids)
                        {
                                randomTime = 60;
                                Blink = 0;
                                return;
                        }
                        for (int index = 0; index < frames; ++index)
                        {
                                // Blink follows the table only on the last ten ticks. At zero the
                                // next countdown is 60 plus a random fraction of 180, so it lies
                                // between 60 and 239 ticks.
                                if (--randomTime < 10)
                                {
                                        Blink = BlinkTable[randomTime];
                                        if (randomTime == 0)
                                        {
                                                // Shifts left, feeds in the XOR of bits 4 and 22,
                                                // and keeps 23 bits.
                                                random = ((random << 1) ^ ((random >> 4 ^ random >> 22) & 1)) & 0x7fffff;
                                                randomTime = 60 + (int)(random / (double)0x800000 * 180);
                                        }
                                }
                        }
                }

                private static JakEyeState SampleEye(JakFaceTrack track, float frame, int side)
                {
                        // Without eye data, lid -1 leaves the lid fully to the blink:
                        // ResolveLid(-1, b) returns b.
                        if (track == null || track.eyeFrames == 0) return new JakEyeState { Lid = -1, IrisScale = 0.55f, PupilScale = 0.45f, LidScale = 1 };
                        Samples(frame, track.eyeFrames, out int low, out int high, out float fraction);
                        // Each eye frame holds 12 ints, with side 0 at offset 0 and side 1 at
                        // offset 6.
                        return Interpolate(DecodeEye(track.eyes, low * 12 + side * 6), DecodeEye(track.eyes, high * 12 + side * 6), fraction);
                }

                /// <summary>
                /// X, Y and Lid are fixed point over 128, and each scale is the low byte over 64,
                /// so 64 gives 0.5 for X and 1.0 for a scale.
                /// </summary>
                public static JakEyeState DecodeEye(int[] values, int offset) => new JakEyeState
                {
                        X = values[offset] / 128f,
                        Y = values[offset + 1] / 128f,
                        Lid = values[offset + 2] / 128f,
                        IrisScale = (values[offset + 3] & 0xff) / 64f,
                        PupilScale = (values[offset + 4] & 0xff) / 64f,
                        LidScale = (values[offset + 5] & 0xff) / 64f
                };

                private static JakEyeState Interpolate(JakEyeState a, JakEyeState b, float t) => new JakEyeState
                {
                        X = Lerp(a.X, b.X, t),
                        Y = Lerp(a.Y, b.Y, t),
                        Lid = Lerp(a.Lid, b.Lid, t),
                        IrisScale = Lerp(a.IrisScale, b.IrisScale, t),
                        PupilScale = Lerp(a.PupilScale, b.PupilScale, t),
                        LidScale = Lerp(a.LidScale, b.LidScale, t)
                };

                /// <summary>
                /// A negative lid gives a base of 1 + lid that the blink moves toward 1; lid -0.5
                /// at blink 0.5 gives 0.75. Non-negative lids pass through unchanged.
                /// </summary>
                public static float ResolveLid(float lid, float blink) => lid < 0 ? Lerp(1 + lid, 1, blink) : lid;

                /// <summary>
                /// Three clips set the value from the artist frame; for example, get-on-fast at
                /// artist frame 10 gives 0.5. Otherwise the value is 1 while dark and falls by 2
                /// per second, so it drops from 1 to 0 in 0.5 s.
                /// </summary>
                public static float DarkInterpolation(string name, float artistFrame, bool dark, float previous, float elapsed)
                {
                        if (name == "jakb-darkjak-get-on-fast" && dark) return Range(artistFrame, 5f, 15f);
                        if (name == "jakb-darkjak-get-off" || name == "jakb-darkjak-get-off-end") return 1 - Range(artistFrame, 10f, 60f);
                        if (name == "jakb-darkjak-bomb-end" && !dark) return 1 - Range(artistFrame, 90f, 115f);
                        return dark ? 1f : Math.Max(0, previous - 2 * Math.Max(0, elapsed));
                }

                /// <summary>
                /// get-on-fast returns itself, any bomb clip returns bomb-end, and every other name
                /// returns get-off.
                /// </summary>
                public static string ExitAnimation(string currentClip)
                {
                        switch (currentClip)
                        {
                                case "jakb-darkjak-get-on-fast": return currentClip;
                                case "jakb-darkjak-bomb-pre":
                                case "jakb-darkjak-bomb":
                                case "jakb-darkjak-bomb-loop":
                                case "jakb-darkjak-bomb-land":
                                case "jakb-darkjak-bomb-end": return "jakb-darkjak-bomb-end";
                                default: return "jakb-darkjak-get-off";
                        }
                }

                /// <summary>
                /// Linear position of value between begin and end, clamped to 0..1.
                /// </summary>
                private static float Range(float value, float begin, float end) => Math.Max(0, Math.Min(1, (value - begin) / (end - begin)));
                private static float Lerp(float a, float b, float t) => a + (b - a) * t;

                /// <summary>
                /// Clamps frame into 0..count-1 and returns neighbouring samples. For example,
                /// frame 2.4 with count 5 gives 2, 3 and 0.4, and frame 7 gives 4, 4 and 0.
                /// </summary>
                private static void Samples(float frame, int count, out int first, out int second, out float fraction)
                {
                        frame = Math.Max(0, Math.Min(frame, count - 1));
                        first = Math.Min((int)frame, count - 1);
                        second = Math.Min(first + 1, count - 1);
                        fraction = first == second ? 0 : frame - (int)frame;
                }
        }
}
