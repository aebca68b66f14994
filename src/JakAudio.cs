/*
 * Plays this survivor's sound clips through a NativeAudio mixer, falling back to the game's sound
 * events when a clip or the mixer is unavailable. LoadClips fills a static clip table and creates
 * the mixer on the live instance, and Play and PlayAt start voices kept in that instance's list.
 * Each Update polls the volume settings, drops voices whose owners are gone, and recomputes left
 * and right gains from the camera. A mixer failure shuts everything down, so later calls take the
 * fallback path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.Rendering;

namespace JakSurvivor;

internal sealed class JakAudio : MonoBehaviour
{
    /// <summary>
    /// LoadClips tries to read only these names, so Play with any other key always takes the
    /// fallback path.
    /// </summary>
    internal static readonly string[] Keys =
    {
        "blast-charge", "blast-swing", "blast-flight", "blast-hit", "blast-wall", "spin-kick",
        "blue-whoosh", "gun-spin-hit", "jump", "jump-double", "blaster", "scatter", "board-start", "board-loop",
        "board-jump", "board-q-jump", "board-bounce", "dark-enter", "dark-exit",
        "claws", "bomb-charge", "bomb-impact", "gun-draw", "gun-twirl", "arc-loop", "arc-spin", "blue-gun-whine", "wave-charge",
        "wave-shot", "roll-stn", "roll-drt", "roll-grs", "roll-san", "roll-wod", "roll-mtl", "roll-wtr", "roll-flip", "transform-zap", "stretched-zap"
    };

    /// <summary>
    /// Peak is computed once at load, so gameplay gain can be set per clip without rescanning the
    /// samples.
    /// </summary>
    internal readonly struct Clip
    {
        public readonly float[] Samples;
        public readonly float Peak;
        public Clip(float[] samples) { Samples = samples; Peak = JakSoundLevels.Peak(samples); }
    }
    /// <summary>
    /// Rate is 2^(pitchMod/1536): 1536 gives rate 2, -1536 gives 0.5, and 0 gives 1. Gain is
    /// volume1024/1024 floored at zero, so the default 1024 gives 1.
    /// </summary>
    internal sealed class Voice { public NativeAudio.Voice Playback; public string Key; public GameObject Owner; public Vector3 Point; public bool HasPoint, Fading, Menu; public float Gain; public void SetPlaybackParameters(float pitchMod, float volume1024) { Playback.Rate = (float)Math.Pow(2.0, pitchMod / 1536.0); Playback.Gain = Mathf.Max(0f, volume1024 / 1024f); } }
    /// <summary>
    /// Set in Awake; the static entry points reach the mixer and the voice list only through it.
    /// </summary>
    private static JakAudio instance;
    /// <summary>
    /// Static, so clips outlive any one instance until OnDestroy clears them.
    /// </summary>
    private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
    private NativeAudio mixer;
    private readonly List<Voice> voices = new List<Voice>();
    private BaseConVar masterVolume, sfxVolume, focusedOnly;
    /// <summary>
    /// volume is master times sfx volume; settingsAt is the unscaled time of the next settings
    /// poll.
    /// </summary>
    private float volume = 1f, settingsAt;
    internal static bool IsLoop(string key)
    {
        return key == "blast-charge" || key == "blast-flight" || key == "board-loop" || key == "arc-loop" || key == "arc-spin" || key == "blue-gun-whine" || key == "wave-charge";
    }

    private void Awake() { instance = this; }

    public static void LoadClips()
    {
        // Headless runs and null graphics devices load nothing, so Clips stays empty and every
        // Play falls back.
        if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        // Keys already loaded are skipped, so a repeat call retries only failed ones, and one
        // failure is logged without stopping the rest.
        foreach (string key in Keys) { if (Clips.ContainsKey(key)) continue; try { Clips.Add(key, new Clip(ReadClip(JakAssets.Bundle, key))); } catch (Exception exception) { Plugin.Log.LogWarning("Could not load Jak sound " + key + ": " + exception.Message); } }
        // If the mixer cannot be created, the clip table is emptied, which sends every later Play
        // to its fallback.
        if (Clips.Count > 0 && instance && instance.mixer == null) { try { instance.mixer = new NativeAudio(); } catch (Exception exception) { Clips.Clear(); Plugin.Log.LogWarning("Jak audio unavailable; using native fallback: " + exception.Message); } }
        Plugin.Log.LogInfo("Loaded " + Clips.Count + " original Jak 3 sound effects.");
    }

    // Clips must decode to 48kHz mono PCM.
    internal static float[] ReadClip(AssetBundle bundle, string key)
    {
        TextAsset text = bundle.LoadAsset<TextAsset>("jak3-sfx-" + key + ".bytes");
        if (!text) throw new System.IO.InvalidDataException("Missing raw PCM audio payload for " + key);
        int channels, rate; float[] samples = PcmWave.Decode(text.bytes, out channels, out rate);
        // Other formats are rejected because Duration, fade lengths and playback all count 48000
        // samples per second.
        if (channels != 1 || rate != 48000) throw new System.IO.InvalidDataException("Expected 48kHz mono PCM.");
        return samples;
    }

    /// <summary>The clip's length in seconds, or zero when it is not loaded.</summary>
    internal static float Duration(string key) { Clip clip; return Clips.TryGetValue(key, out clip) ? clip.Samples.Length / 48000f : 0f; }

    public static Voice Play(string key, GameObject owner, string fallback = null, bool loop = false, float gain = 0.8f, bool menu = false, float pitchMod = 0f, float volume1024 = 1024f)
    {
        // With no owner, instance, mixer or clip, no voice is made and null is returned; the
        // fallback event plays only when an owner exists.
        if (!owner || !instance || instance.mixer == null || !Clips.TryGetValue(key, out Clip clip)) { if (owner && !string.IsNullOrEmpty(fallback)) Util.PlaySound(fallback, owner); return null; }
        // Pruning first keeps the loop search below from matching finished voices.
        instance.voices.RemoveAll(v => v.Playback.Stopped);
        // A looping request for a key this owner is already looping only retunes the running
        // voice, so calling it every frame never stacks copies; a voice fading out is not taken up.
        if (loop) foreach (Voice existing in instance.voices) if (existing.Owner == owner && existing.Key == key && existing.Playback.Loop && !existing.Fading) { existing.SetPlaybackParameters(pitchMod, volume1024); return existing; }
        // Menu sounds keep the requested gain; gameplay gain is computed from the requested gain
        // and the clip's peak.
        float actual = menu ? gain : JakSoundLevels.GameplayGain(gain, clip.Peak);
        Voice voice = new Voice { Key = key, Owner = owner, Gain = actual, Menu = menu, Playback = instance.mixer.Play(clip.Samples, loop, menu ? null : JakArcAudio.Create(key, actual)) };
        // A voice the mixer reports as already stopped is not tracked.
        if (voice.Playback.Stopped) return null;
        voice.SetPlaybackParameters(pitchMod, volume1024);
        // Voices start paused while game time is frozen, except menu sounds.
        voice.Playback.Paused = Time.timeScale <= 0f && !menu;
        instance.voices.Add(voice);
        // Panned at once, so the first mixed samples already carry distance and direction.
        instance.Position(voice, instance.ListenerTransform());
        return voice;
    }

    /// <summary>
    /// The fixed point replaces the owner's position for panning, and the voice never loops.
    /// </summary>
    public static Voice PlayAt(string key, Vector3 point, GameObject owner, float gain = 0.8f) { Voice voice = Play(key, owner, null, false, gain); if (voice == null) return null; voice.HasPoint = true; voice.Point = point; instance.Position(voice, instance.ListenerTransform()); return voice; }
    /// <summary>Fades the voice out over the given seconds, keeping it at its owner's last position.</summary>
    public static void Fade(Voice voice, float seconds) { if (voice == null || voice.Fading || voice.Playback.Stopped) return; if (!voice.HasPoint && voice.Owner) { voice.Point = voice.Owner.transform.position; voice.HasPoint = true; } voice.Fading = true; voice.Playback.FadeOut((int)(seconds * 48000f)); }
    public static void Stop(Voice voice) { if (voice == null) return; voice.Playback.Stopped = true; if (instance) instance.voices.Remove(voice); }
    private void Update()
    {
        if (mixer == null) return;
        // After Shutdown the mixer is null, so this Update and every later Play take their
        // fallback paths.
        if (mixer.Failure != null) { Plugin.Log.LogWarning("Jak audio output stopped (" + mixer.Failure + "); using native fallback sounds."); Shutdown(); return; }
        if (Time.unscaledTime >= settingsAt)
        {
            // Settings are polled every 0.2 unscaled seconds, so they still update while game time
            // is frozen.
            settingsAt = Time.unscaledTime + 0.2f; RoR2.Console console = RoR2.Console.instance;
            // Each console variable is looked up until it is found, then cached.
            if (console) { masterVolume = masterVolume ?? console.FindConVar("volume_master"); sfxVolume = sfxVolume ?? console.FindConVar("volume_sfx"); focusedOnly = focusedOnly ?? console.FindConVar("audio_focused_only"); }
            // Both settings are percentages: master 50 and sfx 80 give 0.5 × 0.8 = 0.4.
            volume = Mathf.Clamp01(Read(masterVolume, 100f) / 100f) * Mathf.Clamp01(Read(sfxVolume, 100f) / 100f);
        }
        // Output pauses when the window loses focus unless audio_focused_only is zero; a missing
        // variable counts as 1.
        mixer.Paused = !Application.isFocused && Read(focusedOnly, 1f) != 0f;
        Transform listener = ListenerTransform();
        // Walks backwards so RemoveAt skips no entries. A voice that is not fading is stopped and
        // dropped once its owner is destroyed or inactive.
        for (int index = voices.Count - 1; index >= 0; index--) { Voice voice = voices[index]; if ((!voice.Fading && (!voice.Owner || !voice.Owner.activeInHierarchy)) || voice.Playback.Stopped) { voice.Playback.Stopped = true; voices.RemoveAt(index); continue; } voice.Playback.Paused = Time.timeScale <= 0f && !voice.Menu; Position(voice, listener); }
    }

    private void Position(Voice voice, Transform listener)
    {
        float left = 0f, right = 0f;
        // Centred at √0.5 per side, the same power as a world voice panned straight ahead.
        if (voice.Menu) left = right = volume * voice.Gain * Mathf.Sqrt(0.5f);
        else if (listener && (voice.HasPoint || voice.Owner))
        {
            Vector3 offset = (voice.HasPoint ? voice.Point : voice.Owner.transform.position) - listener.position; float distance = offset.magnitude;
            // Gain is 8/distance capped at 1, and zero from 65 units on: 4 units gives 1 and 16
            // gives 0.5.
            float attenuation = distance >= 65f ? 0f : Mathf.Min(1f, 8f / Mathf.Max(distance, 0.01f));
            // pan is the cosine between the listener's right axis and the direction to the sound,
            // from -1 (left) to 1 (right); a sound on the listener gets 0.
            float pan = Mathf.Clamp(distance > 0.01f ? Vector3.Dot(listener.right, offset / distance) : 0f, -1f, 1f); float scale = volume * voice.Gain * attenuation;
            // Equal-power panning: pan 0 gives each side scale × 0.707, and pan 1 gives left 0 and
            // right scale.
            left = scale * Mathf.Sqrt((1f - pan) * .5f); right = scale * Mathf.Sqrt((1f + pan) * .5f);
        }
        // With no listener or no position both sides stay zero, so the voice plays silently.
        voice.Playback.Left = left; voice.Playback.Right = right;
    }

    private Transform ListenerTransform()
    {
        // Uses the first active camera rig with a local viewer and an active scene camera, then
        // the main camera, or else null.
        foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList) if (rig && rig.isActiveAndEnabled && rig.localUserViewer != null && rig.sceneCam && rig.sceneCam.isActiveAndEnabled) return rig.sceneCam.transform;
        Camera camera = Camera.main; return camera ? camera.transform : null;
    }

    /// <summary>
    /// Parses with the invariant culture so a decimal point reads the same in any locale; a null or
    /// unparseable value gives the fallback.
    /// </summary>
    private static float Read(BaseConVar convar, float fallback) { return convar != null && float.TryParse(convar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback; }
    private void Shutdown() { foreach (Voice voice in voices) voice.Playback.Stopped = true; voices.Clear(); mixer?.Dispose(); mixer = null; }
    /// <summary>
    /// Clips is static, so it is cleared here as well; instance is reset only if it still points at
    /// this component.
    /// </summary>
    private void OnDestroy() { Shutdown(); Clips.Clear(); if (instance == this) instance = null; }
}
