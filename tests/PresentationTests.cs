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
    [Fact] // J2
    public void SelectEntrancePlaysStepsWithSoundsAndDarkLight()
    {
        Host.Load();
        var slot = StandIn.ShowSurvivor(JakContent.Survivor, new Vector3(-900f, 0f, 0f));
        PlayerLoop.Run(0.1f);
        var display = slot.GetComponentInChildren<JakSelectDisplay>();
        var sounds = new List<string>();
        display.BeginEntrance((s, g) => sounds.Add(s));
        var clips = new List<string>();
        float light = 0f;
        for (int i = 0; i < 60 * 6; i++)
        {
            PlayerLoop.Tick();
            var clip = display.GetComponentInChildren<Animator>().GetCurrentAnimatorClipInfo(0).FirstOrDefault().clip;
            if (clip && clips.LastOrDefault() != clip.name) clips.Add(clip.name);
            var l = display.GetComponentsInChildren<Light>().FirstOrDefault(x => x.name == "JakDarkLight");
            if (l && l.enabled) light = Mathf.Max(light, l.intensity);
        }
        UnityEngine.Object.Destroy(slot.gameObject);
        PlayerLoop.Tick();
        Assert.Equal(new[] { "jakb-select-gun-draw", "jakb-select-gun-twirl", "jakb-select-darkjak-get-on",
            "jakb-select-darkjak-get-off", "jakb-select-stance" }, clips);
        Assert.Contains("gun-draw", sounds);
        Assert.Contains("gun-twirl", sounds);
        Assert.True(light > 1f, "dark light " + light);
    }

    [Fact] // J3
    public void ItemDisplaysBuiltForItemEquipmentAndKeyItemUnknownDropped()
    {
        Host.Load();
        var groups = JakContent.Survivor.displayPrefab.GetComponentInChildren<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups;
        Assert.Equal(JakItemDisplays.Data.entries.Length - 1, groups.Length);
        Assert.Contains(groups, g => g.keyAsset is ItemDef);
        Assert.Contains(groups, g => g.keyAsset is EquipmentDef);
        Assert.Contains(groups, g => g.keyAsset is KeyItemDef);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Warning") && l.Contains("JakUnknownRelic"));
    }

    [Fact] // J17
    public void FaceWeightsFollowPlayingClip()
    {
        var jak = Host.Jak();
        var face = jak.modelLocator.modelTransform.GetComponent<JakFace>();
        var seen = new HashSet<string>();
        for (int i = 0; i < 4; i++)
        {
            PlayerLoop.Run(0.4f);
            if (i == 2) jak.inputBank.Tap(Button.Jump);
            var track = face.data.tracks.Single(t => t.name == face.CurrentClip);
            var expected = new float[JakFaceSimulation.TargetCount];
            new JakFaceSimulation(1).Evaluate(track, face.CurrentFrame, 0, 0, 0, 0, expected);
            var mesh = face.renderers[0];
            for (int s = 0; s < mesh.sharedMesh.blendShapeCount; s++)
                Assert.Equal(100f * expected[int.Parse(mesh.sharedMesh.GetBlendShapeName(s).Substring(11))], mesh.GetBlendShapeWeight(s), 2);
            seen.Add(face.CurrentClip);
        }
        Assert.Contains("jakb-gun-stance-yellow", seen);
        Assert.Contains(seen, c => c.StartsWith("jakb-jump"));
    }

    [Fact] // J18
    public void WeaponModeBarrelSpinAndDaxterSocket()
    {
        var jak = Host.Jak(JakContent.ArcWielder, utility: JakContent.JetBoard);
        var model = jak.modelLocator.modelTransform;
        var presentation = jak.GetComponent<JakWeaponPresentation>();
        Host.Aim(jak, Host.Enemy(jak, 8f));
        Host.Hold(jak, Button.Skill1, 0.8f);
        Assert.Equal(JakWeaponMode.ArcWielder, model.GetComponent<JakVisuals>().WeaponMode);
        Assert.True(presentation.GunSpinSpeed > 0f);
        Assert.NotNull(model.GetComponent<JakGunBarrel>());
        PlayerLoop.Run(3f);
        Assert.Equal(0f, presentation.GunSpinSpeed);
        Assert.False(model.GetComponent<JakDaxter>().OnBoard);
        jak.inputBank.moveVector = Vector3.forward;
        jak.inputBank.Tap(Button.Skill3);
        PlayerLoop.Run(1.5f);
        Assert.True(model.GetComponent<JakDaxter>().OnBoard);
        jak.inputBank.moveVector = Vector3.zero;
    }

    [Fact] // J19
    public void JumpSoundIsPannedTowardJak()
    {
        var jak = Host.Jak();
        Camera.main.transform.position = jak.transform.position + new Vector3(-4f, 1f, -6f);
        Camera.main.transform.rotation = Quaternion.identity;
        var output = new StringWriter();
        var previous = System.Console.Out;
        System.Console.SetOut(output);
        try { jak.inputBank.Tap(Button.Jump); PlayerLoop.Run(0.3f); }
        finally { System.Console.SetOut(previous); }
        var line = output.ToString().Split('\n').First(l => l.Contains("voice started") && l.Contains(" jump "));
        float Side(string name) => float.Parse(line.Split(name + " ")[1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(Side("right") > Side("left") && Side("left") > 0f, line);
    }

    [Fact] // J20
    public void BlasterHitEffectEmitsAndDrawsParticles()
    {
        var jak = Host.Jak();
        Host.Aim(jak, Host.Enemy(jak, 10f));
        int before = Graphics.drawMeshCount;
        jak.inputBank.Hold(Button.Skill1);
        bool emitted = false, drawn = false;
        for (int i = 0; i < 30; i++)
        {
            PlayerLoop.Tick();
            emitted |= UnityEngine.Object.FindObjectsOfType<JakEffectPlayer>().Any(p => p.isActiveAndEnabled && p.HasParticles);
            drawn |= Graphics.frameDraws.Any(d => d.Mesh == "JakParticleBatch");
        }
        jak.inputBank.Release(Button.Skill1);
        Assert.True(emitted);
        Assert.True(drawn);
        Assert.True(Graphics.drawMeshCount > before);
    }
}

public class PresentationRules
{
    const string Rule = "{\"ruleType\":0,\"childName\":\"Chest\"}";
    static string Displays(string core, string key, string rule) =>
        "{\"coreHeight\":" + core + ",\"entries\":[{\"key\":\"" + key + "\",\"rules\":[" + rule + "]}]}";

    [Fact]
    public void ItemDisplayParseRejectsBadData()
    {
        Assert.Single(JakItemDisplays.Parse(Displays("0.5", "Hoof", Rule)).entries);
        Assert.Throws<InvalidDataException>(() => JakItemDisplays.Parse(Displays("0", "Hoof", Rule)));
        Assert.Throws<InvalidDataException>(() => JakItemDisplays.Parse(Displays("1", "Hoof", Rule)));
        Assert.Throws<InvalidDataException>(() => JakItemDisplays.Parse(Displays("0.5", "", Rule)));
        Assert.Throws<InvalidDataException>(() => JakItemDisplays.Parse(Displays("0.5", "Hoof", "{\"ruleType\":0,\"childName\":\"\"}")));
        // A limb mask rule needs no child.
        Assert.Single(JakItemDisplays.Parse(Displays("0.5", "Hoof", "{\"ruleType\":1,\"childName\":\"\"}")).entries);
    }

    static byte[] Wave(params (string id, byte[] body)[] chunks)
    {
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
        foreach (var (id, body) in chunks) { w.Write(id.ToCharArray()); w.Write(body.Length); w.Write(body); if (body.Length % 2 == 1) w.Write((byte)0); }
        return s.ToArray();
    }
    static byte[] Fmt(int format, int channels, int bits, int size = 16)
    {
        var b = new byte[size];
        BitConverter.GetBytes((short)format).CopyTo(b, 0); BitConverter.GetBytes((short)channels).CopyTo(b, 2);
        BitConverter.GetBytes(48000).CopyTo(b, 4); if (size >= 16) BitConverter.GetBytes((short)bits).CopyTo(b, 14);
        if (size >= 26) BitConverter.GetBytes((short)1).CopyTo(b, 24);
        return b;
    }

    [Fact]
    public void PcmWaveDecodesAndRejects()
    {
        var data = new byte[] { 0x00, 0x40, 0x00, 0x80, 0x01, 0x02, 0x03 };
        var samples = PcmWave.Decode(Wave(("LIST", new byte[3]), ("fmt ", Fmt(1, 2, 16)), ("data", data)), out int channels, out int rate);
        Assert.Equal((2, 48000), (channels, rate));
        Assert.Equal(new[] { 0.5f, -1f }, samples); // odd chunk skipped with its pad; partial frame dropped
        Assert.Single(PcmWave.Decode(Wave(("fmt ", Fmt(0xFFFE, 1, 16, 40)), ("data", new byte[2])), out _, out _));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(new byte[8], out _, out _));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(Wave(("fmt ", Fmt(1, 1, 8)), ("data", new byte[2])), out _, out _));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(Wave(("fmt ", Fmt(1, 1, 16, 14)), ("data", new byte[2])), out _, out _));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(Wave(("data", new byte[2]), ("fmt ", Fmt(1, 1, 16))), out _, out _));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(Wave(("fmt ", Fmt(1, 1, 16))), out _, out _));
        var truncated = Wave(("fmt ", Fmt(1, 1, 16)), ("data", new byte[4]));
        Assert.Throws<InvalidDataException>(() => PcmWave.Decode(truncated.Take(truncated.Length - 1).ToArray(), out _, out _));
    }

    [Fact]
    public void AudioPlacesVoicesKeepsLoopsSingleAndFallsBack()
    {
        var jak = Host.Jak();
        var cam = Camera.main.transform;
        cam.rotation = Quaternion.identity;
        var near = new GameObject("near"); near.transform.position = cam.position + new Vector3(4f, 0f, 0f);
        var far = new GameObject("far"); far.transform.position = cam.position + new Vector3(0f, 0f, 70f);
        var right = JakAudio.Play("jump", near, menu: false);
        Assert.True(right.Playback.Right > right.Playback.Left);
        Assert.Equal(right.Gain, Mathf.Sqrt(right.Playback.Left * right.Playback.Left + right.Playback.Right * right.Playback.Right), 3);
        var silent = JakAudio.Play("jump", far);
        Assert.Equal(0f, silent.Playback.Left + silent.Playback.Right);
        var loop = JakAudio.Play("arc-loop", near, loop: true);
        Assert.Same(loop, JakAudio.Play("arc-loop", near, loop: true, pitchMod: 1536f));
        Assert.Equal(2f, loop.Playback.Rate, 3);
        JakAudio.Stop(loop);
        Assert.NotSame(loop, JakAudio.Play("arc-loop", near, loop: true));
        int played = Util.soundsPlayed;
        Assert.Null(JakAudio.Play("no-such-clip", near, "Play_fallback"));
        Assert.Equal(played + 1, Util.soundsPlayed);
        Assert.Equal("Play_fallback", Util.lastSoundPlayed);
        UnityEngine.Object.Destroy(near); UnityEngine.Object.Destroy(far);
        PlayerLoop.Tick();
    }

    [Fact]
    public void ArcLimiterPassesBelowKneeAndNeverReachesFullScale()
    {
        Assert.Null(JakArcAudio.Create("x", float.NaN));
        var limiter = JakArcAudio.Create("x", 2f);
        Assert.Equal(0.2f, limiter.Process(0.2f));
        float loud = limiter.Process(5f), louder = limiter.Process(50f);
        Assert.True(loud * 2f < 1f && louder > loud && louder * 2f < 1f);
        Assert.Equal(-loud, limiter.Process(-5f));
    }

    static JakEffectsAsset Copy(JakEffectsAsset a)
    {
        var c = ScriptableObject.CreateInstance<JakEffectsAsset>();
        foreach (var f in typeof(JakEffectsAsset).GetFields()) f.SetValue(c, f.GetValue(a));
        return c;
    }

    [Fact]
    public void EffectDataValidationRejectsBrokenBundles()
    {
        Host.Load();
        var good = JakEffects.Assets;
        JakEffects.ValidateAssets(Copy(good));
        var c = Copy(good); c.particleShader = good.lightningShader;
        Assert.Throws<InvalidDataException>(() => JakEffects.ValidateAssets(c));
        c = Copy(good); c.materials = good.materials.Skip(1).ToArray();
        Assert.Throws<InvalidDataException>(() => JakEffects.ValidateAssets(c));
        c = Copy(good); c.models = good.models.Select(m => new JakEffectModel.ModelFile { name = m.name, bones = m.bones, parts = m.parts, prefab = m.prefab,
            animations = Array.Empty<JakEffectModel.ClipFile>() }).ToArray();
        Assert.Throws<InvalidDataException>(() => JakEffects.ValidateAssets(c));
        Assert.Equal(19, JakEffects.ResolvePrefabs(good.prefabs.Reverse().ToArray()).Count);
        Assert.Throws<InvalidDataException>(() => JakEffects.ResolvePrefabs(good.prefabs.Skip(1).Append(good.prefabs[1]).ToArray()));
        var renamed = JakEffects.Data.groups.Select((g, i) => new JakParticleGroup { id = g.id, name = i == 0 ? g.name + "x" : g.name, duration = g.duration, linger = g.linger, items = g.items }).ToArray();
        Assert.Throws<InvalidDataException>(() => JakEffects.ReloadParticles(JakEffects.Data.particles, renamed));
    }

    [Fact]
    public void ParticleValidationAndEmitterWindow()
    {
        JakParticleDefinition Part(int id, float num) => new JakParticleDefinition { id = id, fields = new[] { new JakParticleField { key = "num", value = num } } };
        JakParticleGroup Group(float period, float duration = 1f) => new JakParticleGroup { name = "g", duration = duration, items = new[] { new JakParticleItem { part = 1, period = period } } };
        JakParticleSimulation.Validate(new[] { Part(1, 64f), Part(179, 100f) }, new[] { Group(0f) });
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(1, 65f) }, new[] { Group(0f) }));
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(1, 1f), Part(1, 1f) }, new[] { Group(0f) }));
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(1, float.NaN) }, new[] { Group(0f) }));
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(1, 1f) }, new[] { Group(0f, 61f) }));
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(1, 1f) }, new[] { Group(0.001f) }));
        Assert.Throws<ArgumentException>(() => JakParticleSimulation.Validate(new[] { Part(2, 1f) }, new[] { Group(0f) }));
        var item = new JakParticleItem { offset = 1f, period = 2f, length = 0.5f };
        Assert.Equal(1f, JakParticleSimulation.ActiveWindow(1f, 4f, item), 4);
        Assert.Equal(0f, JakParticleSimulation.ActiveWindow(0f, 1f, item));
        Assert.Equal(1.5f, JakParticleSimulation.ActiveWindow(0f, 2.5f, new JakParticleItem { offset = 1f }), 4);
        var sim = new JakParticleSimulation(new[] { Part(1, 0.5f) }, Group(0f, 1f), 3);
        sim.Advance(1f / 60f * 4f);
        Assert.Equal(2, sim.Births); // half a birth per tick carries over
        sim.Advance(2f);
        int births = sim.Births;
        sim.Advance(1f);
        Assert.Equal(births, sim.Births); // emission stops at the group's duration
        Assert.InRange(births, 29, 30);
    }

    [Fact]
    public void FaceRulesBlinkDarkAndLids()
    {
        var sim = new JakFaceSimulation(7);
        var w = new float[JakFaceSimulation.TargetCount];
        Assert.Throws<ArgumentException>(() => sim.Evaluate(null, 0, 0, 0, 0, 0, new float[12]));
        var lids = new List<float>();
        for (int i = 0; i < 60; i++) { sim.Evaluate(null, 0, 0, 0, 0, 1f / 60f, w); lids.Add(sim.Left.Lid); }
        Assert.Equal(0f, lids[49]);
        Assert.Equal(1f, lids.Max());
        Assert.Equal(0f, lids[59]);
        var track = new JakFaceTrack { frames = 2, eyeFrames = 1, blendWeights = Enumerable.Range(0, 26).Select(i => i / 26f).ToArray(), eyes = new[] { 0, 0, 32, 64, 64, 64, 0, 0, 32, 64, 64, 64 } };
        var open = new JakFaceSimulation(7);
        for (int i = 0; i < 60; i++) open.Evaluate(track, 0.5f, 0, 0, 0, 1f / 60f, w);
        Assert.Equal(0.25f, open.Left.Lid); // explicit lids pause blinking
        Assert.Equal((0f + 13f) / 2f / 26f, w[0], 4);
        open.Evaluate(track, 0.5f, 0.5f, 0, 0.2f, 0, w);
        Assert.Equal(new[] { 0f, 0.5f, 0f, 0.5f, 0.2f, 0.5f, 0.5f, 0f }, w.Take(8));
        Assert.Equal(2f, open.Left.PupilScale);
        Assert.Equal(0.75f, JakFaceSimulation.ResolveLid(-0.5f, 0.5f));
        Assert.Equal(0.5f, JakFaceSimulation.DarkInterpolation("jakb-darkjak-get-on-fast", 10f, true, 0f, 0f));
        Assert.Equal(0.5f, JakFaceSimulation.DarkInterpolation("jakb-darkjak-get-off", 35f, true, 1f, 0f));
        Assert.Equal(0.6f, JakFaceSimulation.DarkInterpolation("jakb-stance", 0f, false, 1f, 0.2f), 4);
        Assert.Equal("jakb-darkjak-bomb-end", JakFaceSimulation.ExitAnimation("jakb-darkjak-bomb-loop"));
        Assert.Equal("jakb-darkjak-get-off", JakFaceSimulation.ExitAnimation("jakb-stance"));
    }

    [Fact]
    public void GunSpinAndLightningRangeRules()
    {
        var spin = new JakGunSpin();
        for (int i = 0; i < 120; i++) spin.Step(true, 1f / 60f);
        Assert.Equal(1f, spin.Normalized);
        Assert.InRange(spin.Spin, -32768f, 32767f);
        for (int i = 0; i < 60; i++) spin.Step(false, 1f / 60f);
        Assert.True(spin.Normalized > 0f && spin.Normalized < 1f);
        spin.Step(false, 1.1f);
        Assert.Equal(0f, spin.Speed);
        Assert.Equal(3, JakLightningBolt.IntRange(new System.Random(1), 3, 3));
        var r = new System.Random(2);
        var values = Enumerable.Range(0, 400).Select(_ => JakLightningBolt.IntRange(r, 5, 2)).Distinct().OrderBy(v => v);
        Assert.Equal(new[] { 2, 3, 4, 5 }, values);
    }
}
