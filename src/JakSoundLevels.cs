/*
 * Turns an authored gain into a gameplay gain, capped so the loudest sample stays at or below
 * PeakLimit.
 */
using System;

namespace JakSurvivor
{
    internal static class JakSoundLevels
    {
        internal const float DefaultGain = 0.8f;
        internal const float PeakLimit = 0.85f;
        internal const float SelectionFormGain = 1.9f;
        private const float GameplayReferenceGain = 3.8f;

        /// <summary>
        /// An authored 0.8 gives 3.8; with a peak of 0.5, the cap of 1.7 wins.
        /// </summary>
        internal static float GameplayGain(float authoredGain, float peak)
        {
            return Math.Min(authoredGain / DefaultGain * GameplayReferenceGain, PeakLimit / peak);
        }

        internal static float Peak(float[] samples)
        {
            float peak = 0f;
            foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
            return peak;
        }
    }
}
