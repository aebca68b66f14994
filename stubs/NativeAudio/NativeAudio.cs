// Stand-in for the host: the audio output device (NativeAudio) that Jak's own mixer plays through.
// It mixes the voices it is given at 48 kHz stereo as the game clock (Time.unscaledTime) advances,
// and with JAK_AUDIO_OUT set writes the mix to that file as a 16-bit stereo WAV.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public sealed partial class NativeAudio : IDisposable
{
    private const int OutputRate = 48000;
    private const int Block = 4800;

    /// <summary>A per-voice effect: gets each mono sample after rate and volume, before fade and pan.</summary>
    public interface IEffect { float Process(float sample); }

    private readonly List<Voice> voices = new List<Voice>();
    private readonly FileStream output;
    private readonly string outputPath;
    private readonly float[] mix = new float[Block * 2];
    private readonly byte[] pcm = new byte[Block * 4];
    private double clockStart;
    private long mixedFrames, dataBytes;
    private float peak;
    private int started;
    private bool paused, disposed;

    /// <summary>Set when mixing or writing fails; the device then stops every voice and mixes no more.</summary>
    public Exception Failure { get; private set; }
    /// <summary>A paused device advances no voice and outputs silence.</summary>
    public bool Paused { get { return paused; } set { Advance(); paused = value; } }

    /// <summary>Opens the device; throws when the JAK_AUDIO_OUT file cannot be created.</summary>
    public NativeAudio()
    {
        outputPath = Environment.GetEnvironmentVariable("JAK_AUDIO_OUT");
        if (!string.IsNullOrEmpty(outputPath)) { output = new FileStream(outputPath, FileMode.Create, FileAccess.Write); WriteHeader(); }
        clockStart = Time.unscaledTime;
        Console.WriteLine("[audio] device opened: " + OutputRate + " Hz stereo" + (output != null ? ", writing " + outputPath : ""));
    }

    /// <summary>
    /// Starts a voice over mono samples at 48 kHz. It starts at the current game time; an empty
    /// clip, or a failed or closed device, hands back a voice that is already stopped.
    /// </summary>
    public Voice Play(float[] samples, bool loop, IEffect effect)
    {
        Advance();
        Voice voice = new Voice(this, samples ?? new float[0], loop, effect, ++started);
        if (voice.Samples.Length == 0 || Failure != null || disposed) voice.stopped = true;
        else voices.Add(voice);
        return voice;
    }

    public void Dispose()
    {
        if (disposed) return;
        Advance();
        foreach (Voice voice in voices) { Announce(voice); voice.stopped = true; }
        voices.Clear();
        disposed = true;
        Console.WriteLine("[audio] device closed: " + (mixedFrames / (double)OutputRate).ToString("0.00", CultureInfo.InvariantCulture) + " s mixed, " + started + " voices, peak " + peak.ToString("0.000", CultureInfo.InvariantCulture) + (output != null ? ", written to " + outputPath : ""));
        if (output != null) { try { PatchHeader(); } catch (IOException) { } output.Dispose(); }
    }

    /// <summary>Mixes every sample between the last mix and the current game time.</summary>
    private void Advance()
    {
        if (disposed || Failure != null) return;
        long target = (long)Math.Floor((Time.unscaledTime - clockStart) * OutputRate);
        // A clock that went back (a reset world) restarts the count from here.
        if (target < mixedFrames) { clockStart = Time.unscaledTime - mixedFrames / (double)OutputRate; return; }
        try { while (mixedFrames < target) { int frames = (int)Math.Min(Block, target - mixedFrames); Mix(frames); mixedFrames += frames; } }
        catch (Exception exception) { Failure = exception; foreach (Voice voice in voices) voice.stopped = true; voices.Clear(); }
    }

    private void Mix(int frames)
    {
        Array.Clear(mix, 0, frames * 2);
        foreach (Voice voice in voices) { Announce(voice); if (!paused && !voice.stopped && !voice.paused) voice.MixInto(mix, frames); }
        voices.RemoveAll(voice => voice.stopped);
        for (int i = 0; i < frames * 2; i++)
        {
            float sample = Math.Max(-1f, Math.Min(1f, mix[i])); peak = Math.Max(peak, Math.Abs(sample));
            short value = (short)Math.Round(sample * 32767f); pcm[2 * i] = (byte)value; pcm[2 * i + 1] = (byte)(value >> 8);
        }
        if (output == null) return;
        output.Write(pcm, 0, frames * 4); dataBytes += frames * 4;
        // The sizes are kept current so the file is a valid WAV even if the device is never disposed.
        PatchHeader();
    }

    /// <summary>Prints a voice once, at its first mix, when its owner has set its level and pan.</summary>
    private static void Announce(Voice voice)
    {
        if (voice.announced) return;
        voice.announced = true;
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[audio] voice started #{0}: {1:0.000} s{2}, rate {3:0.00}, gain {4:0.00}, left {5:0.000}, right {6:0.000}{7}{8}",
            voice.Number, voice.Samples.Length / (double)OutputRate, voice.Loop ? " loop" : "", voice.rate, voice.gain, voice.left, voice.right,
            voice.effect != null ? ", effect " + voice.effect : "", voice.stopped ? " (stopped before sounding)" : voice.paused ? " (paused)" : ""));
    }

    private void WriteHeader()
    {
        BinaryWriter writer = new BinaryWriter(output);
        writer.Write(new[] { 'R', 'I', 'F', 'F' }); writer.Write(36); writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
        writer.Write(16); writer.Write((short)1); writer.Write((short)2); writer.Write(OutputRate); writer.Write(OutputRate * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write(new[] { 'd', 'a', 't', 'a' }); writer.Write(0); writer.Flush();
    }

    private void PatchHeader()
    {
        long end = output.Position;
        output.Position = 4; output.Write(BitConverter.GetBytes((int)(36 + dataBytes)), 0, 4);
        output.Position = 40; output.Write(BitConverter.GetBytes((int)dataBytes), 0, 4);
        output.Position = end; output.Flush();
    }

    /// <summary>One playing clip. Changes take effect at the current game time.</summary>
    public sealed partial class Voice
    {
        private readonly NativeAudio device;
        internal readonly float[] Samples;
        internal readonly IEffect effect;
        internal readonly int Number;
        internal float rate = 1f, gain = 1f, left, right;
        internal bool stopped, paused, announced;
        private double position;
        private float level = 1f, fadeStep;

        internal Voice(NativeAudio device, float[] samples, bool loop, IEffect effect, int number) { this.device = device; Samples = samples; Loop = loop; this.effect = effect; Number = number; }

        public bool Loop { get; }
        /// <summary>Playback speed: 2 plays an octave up in half the time.</summary>
        public float Rate { get { return rate; } set { device.Advance(); rate = value; } }
        public float Gain { get { return gain; } set { device.Advance(); gain = value; } }
        public float Left { get { return left; } set { device.Advance(); left = value; } }
        public float Right { get { return right; } set { device.Advance(); right = value; } }
        public bool Paused { get { return paused; } set { device.Advance(); paused = value; } }
        /// <summary>True once a one-shot ends, a fade finishes, or the owner stops it; a stopped voice stays stopped.</summary>
        public bool Stopped { get { return stopped; } set { device.Advance(); if (value) stopped = true; } }

        /// <summary>Fades linearly to silence over the given output samples, then stops.</summary>
        public void FadeOut(int samples)
        {
            device.Advance();
            if (samples <= 0) { stopped = true; return; }
            // The fade runs from the current level, so a second fade changes only the remaining time.
            fadeStep = level / samples;
        }

        internal void MixInto(float[] mix, int frames)
        {
            int length = Samples.Length; float step = rate > 0f ? rate : 0f;
            for (int frame = 0; frame < frames; frame++)
            {
                if (position >= length) { if (!Loop) { stopped = true; return; } position %= length; }
                // Linear interpolation between neighbouring samples; a loop wraps to its start.
                int index = (int)position; float fraction = (float)(position - index);
                float next = index + 1 < length ? Samples[index + 1] : Loop ? Samples[0] : Samples[index];
                float sample = (Samples[index] + (next - Samples[index]) * fraction) * gain;
                if (effect != null) sample = effect.Process(sample);
                if (fadeStep > 0f) { level -= fadeStep; if (level <= 0f) { stopped = true; return; } sample *= level; }
                mix[2 * frame] += sample * left; mix[2 * frame + 1] += sample * right;
                position += step;
            }
        }
    }
}
