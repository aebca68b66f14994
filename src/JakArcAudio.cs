using System;

namespace JakSurvivor;

/// <summary>
/// The per-voice effect of a gameplay sound: an arctangent soft limiter at the voice's gameplay
/// gain. The mixer hands it each sample after rate and volume, before the gain and pan that
/// JakAudio sets as left/right, so it measures the sample at the voice's gameplay gain.
/// </summary>
internal sealed class JakArcAudio : NativeAudio.IEffect
{
    private readonly string key;
    private readonly float gain;

    private JakArcAudio(string key, float gain) { this.key = key; this.gain = gain; }

    /// <summary>A gain of zero or less, or not a number, leaves nothing to limit, so no effect is made.</summary>
    internal static JakArcAudio Create(string key, float gain) { return gain > 0f ? new JakArcAudio(key, gain) : null; }

    public float Process(float sample)
    {
        // Up to the 0.85 peak limit the sample passes unchanged; above it the excess bends along
        // an arctangent that leaves the knee at slope 1 and never reaches full scale, so a voice
        // pushed past its peak rounds off instead of clipping.
        float level = Math.Abs(sample * gain), knee = JakSoundLevels.PeakLimit;
        if (level <= knee) return sample;
        float headroom = 1f - knee, limited = knee + headroom * (float)(Math.Atan((level - knee) * Math.PI / (2.0 * headroom)) * 2.0 / Math.PI);
        return Math.Sign(sample) * limited / gain;
    }

    public override string ToString() { return "arc limiter " + key + " x" + gain.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
}
