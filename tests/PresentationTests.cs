/*
 * Exercises Jak's presentation. Scene jobs spawn a body or a survivor display and watch animation
 * clips, face weights, weapon visuals, audio panning and particle drawing over ticks. Rule tests
 * call the parsers, decoders, validators and small simulations directly with hand-built data. The
 * WAVE and item-display builders make minimal inputs, so each rejected case differs from a good
 * one in one way. Copy lets a test change one field of the effects asset while the loaded asset
 * stays as it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JakSurvivor;
using RoR2;
using UnityEngine;
using Xunit;
using Button = RoR2.InputBankTest.Button;

public class PresentationJobs
{
    [Fact]
    public void SelectEntrancePlaysStepsWithSoundsAndDarkLight()
    {
        Host.Load();
        // Shows the survivor display away from the test bodies and runs 0.1 s so that its
        // components exist.
        var slot = StandIn.ShowSurvivor(JakContent.Survivor, new Vector3(-900f, 0f, 0f));
        PlayerLoop.Run(0.1f);
        var display = slot.GetComponentInChildren<JakSelectDisplay>();
        var sounds = new List<string>();
        display.BeginEntrance((s, g) => sounds.Add(s));
        var clips = new List<string>();
        float light = 0f;
        // Six seconds of frames; a clip name is added only when it differs from the previous one,
        // which records the order of clips played.
        for (int i = 0; i < 60 * 6; i++)
        {
            PlayerLoop.Tick();
            var clip = display.GetComponentInChildren<Animator>().GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip;
            if (clip && clips.LastOrDefault() != clip.name) clips.Add(clip.name);
            var l = display.GetComponentsInChildren<Light>().FirstOrDefault(x => x.name == "JakDarkLight");
            // Keeps the strongest intensity the dark light reaches while it is enabled.
            if (l && l.enabled) light = Mathf.Max(light, l.intensity);
        }
        // The display is destroyed and a frame is run before the asserts, so a failure does not
        // leave it in the scene.
        UnityEngine.Object.Destroy(slot.gameObject);
        PlayerLoop.Tick();
        Assert.Equal(new[] { "jakb-select-gun-draw", "jakb-select-gun-twirl", "jakb-select-darkjak-get-on",
            "jakb-select-darkjak-get-off", "jakb-select-stance" }, clips);
        Assert.True(sounds.Contains("gun-draw") && sounds.Contains("gun-twirl"));
        Assert.True(light > 1f);
    }

    [Fact]
    public void ItemDisplaysBuiltUnknownKeyDropped()
    {
        Host.Load();
        var groups = JakContent.Survivor.displayPrefab.GetComponentInChildren<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups;
        // One rule group per entry in the built-in data, covering items, equipment and key items.
        Assert.Equal(JakItemDisplays.Data.entries.Length, groups.Length);
        Assert.Contains(groups, g => g.keyAsset is ItemDef);
        Assert.Contains(groups, g => g.keyAsset is EquipmentDef);
        Assert.Contains(groups, g => g.keyAsset is KeyItemDef);
        var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
        // One known key and one unknown key: only the known one becomes a group, and the unknown
        // one is logged as a warning.
        JakItemDisplays.Fill(set, JakItemDisplays.Parse("{\"coreHeight\":0.5,\"entries\":[{\"key\":\"Hoof\"},{\"key\":\"NoSuchRelic\"}]}"));
        Assert.Single(set.keyAssetRuleGroups);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Warning") && l.Contains("NoSuchRelic"));
    }

    [Fact]
    public void FaceWeightsFollowPlayingClip()
    {
        var jak = Host.Jak();
        var face = jak.modelLocator.modelTransform.GetComponent<JakFace>();
        var seen = new HashSet<string>();
        // Four 0.4 s steps, with a jump tapped at the third.
        for (int i = 0; i < 4; i++)
        {
            PlayerLoop.Run(0.4f);
            if (i == 2) jak.inputBank.Tap(Button.Jump);
            // Weights are recomputed from the playing clip's track and frame by a fresh simulation
            // and compared with the renderer's blend shapes.
            var track = face.data.tracks.Single(t => t.name == face.CurrentClip);
            var w = new float[13];
            new JakFaceSimulation(1).Evaluate(track, face.CurrentFrame, 0, 0, 0, 0, w);
            var m = face.renderers[0];
            for (int s = 0; s < m.sharedMesh.blendShapeCount; s++)
                Assert.Equal(100f * w[int.Parse(m.sharedMesh.GetBlendShapeName(s).Substring(11))], m.GetBlendShapeWeight(s), 2);
            seen.Add(face.CurrentClip);
        }
        Assert.Contains("jakb-gun-stance-yellow", seen);
        Assert.Contains(seen, c => c.StartsWith("jakb-jump"));
        PlayerLoop.Run(1.5f); // landed: the body layer and the face are back on the idle clip
        Assert.Equal("jakb-gun-stance-yellow", face.CurrentClip);
    }

    [Fact]
    public void WeaponModeBarrelSpinAndDaxterSocket()
    {
        Host.Load(); // the skill defs exist only after the load
        var jak = Host.Jak(JakContent.ArcWielder, utility: JakContent.JetBoard);
        var model = jak.modelLocator.modelTransform;
        var presentation = jak.GetComponent<JakWeaponPresentation>();
        Host.Aim(jak, Host.Enemy(jak, 8f));
        // Holding fire at an enemy for 0.8 s spins the gun.
        Host.Hold(jak, Button.Skill1, 0.8f);
        Assert.Equal(JakWeaponMode.ArcWielder, model.GetComponent<JakVisuals>().WeaponMode);
        Assert.True(presentation.GunSpinSpeed > 0f);
        Assert.NotNull(model.GetComponent<JakGunBarrel>());
        // Three idle seconds stop the spin, and Daxter is not on a board.
        PlayerLoop.Run(3f);
        Assert.Equal(0f, presentation.GunSpinSpeed);
        Assert.False(model.GetComponent<JakDaxter>().OnBoard);
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        // 1.5 s into a board ride, Daxter is on it.
        PlayerLoop.Run(1.5f);
        Assert.True(model.GetComponent<JakDaxter>().OnBoard);
    }

    [Fact]
    public void JumpSoundIsPannedTowardJak()
    {
        var jak = Host.Jak();
        // The camera is 4 units to Jak's left and faces +z, so Jak is on its right and the right
        // channel must be louder.
        Camera.main.transform.position = jak.transform.position + new Vector3(-4f, 1f, -6f);
        Camera.main.transform.rotation = Quaternion.identity;
        var voice = JakAudio.Play("jump", jak.gameObject);
        Assert.True(voice.Playback.Right > voice.Playback.Left);
    }

    [Fact]
    public void BlasterHitEffectEmitsAndDrawsParticles()
    {
        var jak = Host.Jak();
        Host.Aim(jak, Host.Enemy(jak, 10f));
        jak.inputBank.Hold(Button.Skill1);
        bool emitted = false, drawn = false;
        // 30 frames of held fire; each flag stays true once any frame sets it.
        for (int i = 0; i < 30; i++)
        {
            PlayerLoop.Tick();
            emitted |= UnityEngine.Object.FindObjectsOfType<JakEffectPlayer>().Any(p => p.isActiveAndEnabled && p.HasParticles);
            drawn |= Graphics.frameDraws.Any(d => d.Mesh == "JakParticleBatch");
        }
        Assert.True(emitted && drawn);
    }
}

public class PresentationRules
{
    /// <summary>
    /// A ruleType 0 rule with a child name, valid as it stands.
    /// </summary>
    const string Rule = "{\"ruleType\":0,\"childName\":\"Chest\"}";
    /// <summary>
    /// Builds item-display JSON holding one entry with one rule.
    /// </summary>
    static string Displays(string core, string key, string rule) =>
        "{\"coreHeight\":" + core + ",\"entries\":[{\"key\":\"" + key + "\",\"rules\":[" + rule + "]}]}";

    [Fact]
    public void ItemDisplayParseRejectsBadData()
    {
        Assert.Single(JakItemDisplays.Parse(Displays("0.5", "Hoof", Rule)).entries);
        // Rejected: a core height of 0 or 1, an empty key, and a ruleType 0 rule without a child
        // name.
        foreach (var bad in new[] { Displays("0", "Hoof", Rule), Displays("1", "Hoof", Rule), Displays("0.5", "", Rule), Displays("0.5", "Hoof", "{\"ruleType\":0}") })
            Assert.Throws<InvalidDataException>(() => JakItemDisplays.Parse(bad));
        // A limb mask rule needs no child.
        Assert.Single(JakItemDisplays.Parse(Displays("0.5", "Hoof", "{\"ruleType\":1}")).entries);
        // The right upper arm is at x 1 and the lower arm at x 2, so that anchor's axis is +x.
        var bones = new Dictionary<string, Vector3> { ["Pelvis"] = Vector3.up, ["Head"] = 2f * Vector3.up, ["UpperArmL"] = Vector3.left, ["UpperArmR"] = Vector3.right,
            ["LowerArmR"] = 2f * Vector3.right, ["ThighL"] = Vector3.left, ["ThighR"] = Vector3.right };
        Assert.Equal(Vector3.right, JakItemAnatomy.Frame("UpperArmR", b => bones[b]) * Vector3.forward); // an anchor's frame faces along its axis
    }

    /// <summary>
    /// Builds a RIFF WAVE file from chunks, padding odd-length bodies with one zero byte as RIFF
    /// requires.
    /// </summary>
    static byte[] Wave(params (string id, byte[] body)[] chunks)
    {
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        w.Write("RIFFxxxxWAVE".ToCharArray());
        foreach (var (id, body) in chunks) { w.Write(id.ToCharArray()); w.Write(body.Length); w.Write(body); if (body.Length % 2 == 1) w.Write((byte)0); }
        return s.ToArray();
    }
    /// <summary>
    /// Builds a format chunk from the format code, bit depth and channel count; size cuts it short,
    /// and sizes above 26 are padded with zeros.
    /// </summary>
    static byte[] Fmt(int format, int bits, int channels = 1, int size = 16)
    {
        var b = new byte[Math.Max(size, 26)];
        b[0] = (byte)format; b[1] = (byte)(format >> 8); b[2] = (byte)channels; b[4] = 0x80; b[5] = 0xBB; b[14] = (byte)bits; b[24] = 1;
        return b.Take(size).ToArray();
    }

    [Fact]
    public void PcmWaveDecodesAndRejects()
    {
        var data = new byte[] { 0x00, 0x40, 0x00, 0x80, 0x01, 0x02, 0x03 };
        // An odd-length LIST chunk is skipped before the format chunk, and the header gives 2
        // channels at 48000.
        var samples = PcmWave.Decode(Wave(("LIST", new byte[3]), ("fmt ", Fmt(1, 16, 2)), ("data", data)), out int channels, out int rate);
        Assert.Equal((2, 48000), (channels, rate));
        Assert.Equal(new[] { 0.5f, -1f }, samples); // odd chunk skipped with its pad; partial frame dropped
        // A 40-byte extended format chunk is accepted.
        Assert.Single(PcmWave.Decode(Wave(("fmt ", Fmt(0xFFFE, 16, 1, 40)), ("data", new byte[2])), out _, out _));
        var truncated = Wave(("fmt ", Fmt(1, 16)), ("data", new byte[4]));
        // Rejected: 8 bytes alone, 8-bit samples, a 14-byte format chunk, data before format, no
        // data chunk, and a file one byte short.
        foreach (var bad in new[] { new byte[8], Wave(("fmt ", Fmt(1, 8)), ("data", new byte[2])), Wave(("fmt ", Fmt(1, 16, 1, 14)), ("data", new byte[2])),
            Wave(("data", new byte[2]), ("fmt ", Fmt(1, 16))), Wave(("fmt ", Fmt(1, 16))), truncated.Take(truncated.Length - 1).ToArray() })
            Assert.Throws<InvalidDataException>(() => PcmWave.Decode(bad, out _, out _));
    }

    [Fact]
    public void AudioPlacesVoicesKeepsLoopsSingleAndFallsBack()
    {
        Host.Jak();
        var cam = Camera.main.transform;
        cam.rotation = Quaternion.identity;
        // near is 4 units to the camera's right; far is 70 units ahead.
        var near = new GameObject("near"); near.transform.position = cam.position + new Vector3(4f, 0f, 0f);
        var far = new GameObject("far"); far.transform.position = cam.position + new Vector3(0f, 0f, 70f);
        // At 70 units the voice is silent in both channels.
        var silent = JakAudio.Play("jump", far);
        Assert.Equal(0f, silent.Playback.Left + silent.Playback.Right);
        var loop = JakAudio.Play("arc-loop", near, loop: true);
        // Playing the same looping clip again on the same object returns the existing voice, and
        // the new pitch shows up as rate 2.
        Assert.Same(loop, JakAudio.Play("arc-loop", near, loop: true, pitchMod: 1536f));
        Assert.Equal(2f, loop.Playback.Rate, 3);
        JakAudio.Stop(loop);
        // After Stop, the same request starts a new voice.
        var again = JakAudio.Play("arc-loop", near, loop: true);
        Assert.NotSame(loop, again);
        JakAudio.Fade(again, 1f);
        Assert.NotSame(again, JakAudio.Play("arc-loop", near, loop: true)); // a fading loop is not taken up again
        int played = Util.soundsPlayed;
        // A missing clip returns null and plays the named fallback once through the game's sound
        // call.
        Assert.Null(JakAudio.Play("no-such-clip", near, "Play_fallback"));
        Assert.Equal((played + 1, "Play_fallback"), (Util.soundsPlayed, Util.lastSoundPlayed));
        UnityEngine.Object.Destroy(near); UnityEngine.Object.Destroy(far);
    }

    [Fact]
    public void ArcLimiterSoftensPeaks()
    {
        // A NaN setting gives no limiter.
        Assert.Null(JakArcAudio.Create("x", float.NaN));
        var limiter = JakArcAudio.Create("x", 2f);
        // 0.2 passes unchanged; 5 and 50 come out below 0.5, rising with the input, and a negative
        // input mirrors a positive one.
        Assert.Equal(0.2f, limiter.Process(0.2f));
        float loud = limiter.Process(5f), louder = limiter.Process(50f);
        Assert.True(loud * 2f < 1f && louder > loud && louder * 2f < 1f);
        Assert.Equal(-loud, limiter.Process(-5f));
    }

    static JakEffectsAsset Copy(JakEffectsAsset a)
    {
        var c = ScriptableObject.CreateInstance<JakEffectsAsset>();
        // Reflection copies public fields by reference, so arrays stay shared, and tests change
        // fields only by assigning new arrays.
        foreach (var f in typeof(JakEffectsAsset).GetFields()) f.SetValue(c, f.GetValue(a));
        return c;
    }

    [Fact]
    public void EffectDataValidationRejectsBrokenBundles()
    {
        Host.Load();
        var good = JakEffects.Assets;
        JakEffects.ValidateAssets(Copy(good));
        // Broken copies: the particle shader swapped for the lightning shader, the first material
        // dropped, and every model's animations emptied.
        var c = Copy(good); c.particleShader = good.lightningShader;
        var d = Copy(good); d.materials = good.materials.Skip(1).ToArray();
        var e = Copy(good); e.models = good.models.Select(m => new JakEffectModel.ModelFile { name = m.name, bones = m.bones, parts = m.parts, prefab = m.prefab,
            animations = Array.Empty<JakEffectModel.ClipFile>() }).ToArray();
        foreach (var bad in new[] { c, d, e }) Assert.Throws<InvalidDataException>(() => JakEffects.ValidateAssets(bad));
        // Prefab resolution ignores order and yields 19; replacing the first prefab with a
        // duplicate of the second throws.
        Assert.Equal(19, JakEffects.ResolvePrefabs(good.prefabs.Reverse().ToArray()).Count);
        Assert.Throws<InvalidDataException>(() => JakEffects.ResolvePrefabs(good.prefabs.Skip(1).Append(good.prefabs[1]).ToArray()));
        // Renaming the first particle group makes the reload throw.
        var renamed = JakEffects.Data.groups.Select((g, i) => new JakParticleGroup { id = g.id, name = i == 0 ? g.name + "x" : g.name, duration = g.duration, linger = g.linger, items = g.items }).ToArray();
        Assert.Throws<InvalidDataException>(() => JakEffects.ReloadParticles(JakEffects.Data.particles, renamed));
    }

    [Fact]
    public void ParticleValidationAndEmitterWindow()
    {
        // Part gives a particle a num field; Group holds one item that uses part 1.
        JakParticleDefinition Part(int id, float num) => new JakParticleDefinition { id = id, fields = new[] { new JakParticleField { key = "num", value = num } } };
        JakParticleGroup Group(float period, float duration = 1f) => new JakParticleGroup { name = "g", duration = duration, items = new[] { new JakParticleItem { part = 1, period = period } } };
        JakParticleSimulation.Validate(new[] { Part(1, 64f), Part(179, 100f) }, new[] { Group(0f) }); // 179 may emit up to 100
        var one = new[] { Group(0f) };
        // Rejected: num 65 on part 1, duplicate ids, a NaN num, duration 61, period 0.001, and a
        // group naming an undefined part.
        foreach (var (parts, groups) in new[] { (new[] { Part(1, 65f) }, one), (new[] { Part(1, 1f), Part(1, 1f) }, one), (new[] { Part(1, float.NaN) }, one),
            (new[] { Part(1, 1f) }, new[] { Group(0f, 61f) }), (new[] { Part(1, 1f) }, new[] { Group(0.001f) }), (new[] { Part(2, 1f) }, one) })
            Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(parts, groups));
        // The asserted values fit spans on at 1 to 1.5 and 3 to 3.5, which add up to 1 in the
        // window from 1 to 4; the window from 0 to 1 sees none of it.
        var item = new JakParticleItem { offset = 1f, period = 2f, length = 0.5f };
        Assert.Equal(1f, JakParticleSimulation.ActiveWindow(1f, 4f, item), 4);
        Assert.Equal(0f, JakParticleSimulation.ActiveWindow(0f, 1f, item));
        // With no period, the item stays on from 1 to the window's end, 1.5 within the window from
        // 0 to 2.5.
        Assert.Equal(1.5f, JakParticleSimulation.ActiveWindow(0f, 2.5f, new JakParticleItem { offset = 1f }), 4);
        var sim = new JakParticleSimulation(new[] { Part(1, 0.5f) }, Group(0f, 1f), 3);
        sim.Advance(1f / 60f * 4f);
        Assert.Equal(2, sim.Births); // half a birth per tick carries over
        sim.Advance(2f);
        int births = sim.Births;
        sim.Advance(1f);
        Assert.Equal(births, sim.Births); // emission stops at the group's duration
        // About 60 frames of a one-second group at half a birth each gives 29 or 30.
        Assert.InRange(births, 29, 30);
    }

    [Fact]
    public void FaceRulesBlinkDarkAndLids()
    {
        // A seeded simulation and a 13-weight buffer; a 12-weight buffer throws.
        var (sim, w) = (new JakFaceSimulation(7), new float[13]);
        Assert.Throws<ArgumentException>(() => sim.Evaluate(null, 0, 0, 0, 0, 0, new float[12]));
        var lids = new List<float>();
        // With no track the simulation blinks on its own, and 60 frames cover one full blink.
        for (int i = 0; i < 60; i++) { sim.Evaluate(null, 0, 0, 0, 0, 1f / 60f, w); lids.Add(sim.Left.Lid); }
        Assert.Equal((0f, 1f, 0f), (lids[49], lids.Max(), lids[59])); // a blink closes over the wait's last 10 ticks
        // Two frames of 13 blend weights each, valued i/26, plus eye values for each eye frame.
        var track = new JakFaceTrack { frames = 2, eyeFrames = 1, blendWeights = Enumerable.Range(0, 26).Select(i => i / 26f).ToArray(), eyes = new[] { 0, 0, 32, 64, 64, 64, 0, 0, 32, 64, 64, 64 } };
        var open = new JakFaceSimulation(7);
        for (int i = 0; i < 60; i++) open.Evaluate(track, 0.5f, 0, 0, 0, 1f / 60f, w);
        Assert.Equal(0.25f, open.Left.Lid); // explicit lids pause blinking
        // Frame 0.5 averages weight 0 of frame 0 (0/26) and of frame 1 (13/26), which gives 0.25.
        Assert.Equal((0f + 13f) / 2f / 26f, w[0], 4);
        open.Evaluate(track, 0.5f, 0.5f, 0, 0.2f, 0, w);
        Assert.Equal(new[] { 0f, 0.5f, 0f, 0.5f, 0.2f, 0.5f, 0.5f, 0f }, w.Take(8));
        Assert.Equal(2f, open.Left.PupilScale);
        Assert.Equal(0.75f, JakFaceSimulation.ResolveLid(-0.5f, 0.5f));
        // DarkInterpolation is 0.5 at frame 10 of the fast get-on and at frame 35 of the get-off.
        Assert.Equal(0.5f, JakFaceSimulation.DarkInterpolation("jakb-darkjak-get-on-fast", 10f, true, 0f, 0f));
        Assert.Equal(0.5f, JakFaceSimulation.DarkInterpolation("jakb-darkjak-get-off", 35f, true, 1f, 0f));
        Assert.Equal(0.6f, JakFaceSimulation.DarkInterpolation("jakb-stance", 0f, false, 1f, 0.2f), 4);
        // A loop clip names its matching end clip as the exit.
        Assert.Equal("jakb-darkjak-bomb-end", JakFaceSimulation.ExitAnimation("jakb-darkjak-bomb-loop"));
    }

    [Fact]
    public void GunSpinAndLightningRangeRules()
    {
        var spin = new JakGunSpin();
        // Two seconds of spin input reach full speed; one second without it leaves part of the
        // speed, and a 1.1 s step stops it.
        for (int i = 0; i < 120; i++) spin.Step(true, 1f / 60f);
        Assert.Equal(1f, spin.Normalized);
        for (int i = 0; i < 60; i++) spin.Step(false, 1f / 60f);
        Assert.True(spin.Normalized > 0f && spin.Normalized < 1f);
        spin.Step(false, 1.1f);
        Assert.Equal(0f, spin.Speed);
        var r = new System.Random(2); // reversed bounds still include both ends
        // 400 draws with the bounds 5 and 2 give exactly 2, 3, 4 and 5.
        Assert.Equal(new[] { 2, 3, 4, 5 }, Enumerable.Range(0, 400).Select(_ => JakLightningBolt.IntRange(r, 5, 2)).Distinct().OrderBy(v => v));
    }
}
