/*
 * Loads, validates and publishes the effect data, then serves prefabs and materials from it.
 * LoadData fetches the bundled asset and checks it against the Definitions table, shaders,
 * materials and animated models. Only after that does it set Assets and a Snapshot in Data. Build
 * clones the validated prefabs into the lookup behind Get and TryGet. ReloadParticles swaps in a
 * new snapshot for live tuning, and Material and GlowMaterial resolve per-texture materials.
 * LoadData has to come first, and Get only finds effects after Build.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using R2API;

namespace JakSurvivor {
	/// <summary>Hydrates the extracted source-backed particle VM.</summary>
	internal static class JakEffects {
		/// <summary>
		/// Replaced wholesale with a new Snapshot, never mutated, so a held reference keeps a
		/// consistent particle, group and simulation set.
		/// </summary>
		internal static Snapshot Data { get; private set; }
		internal readonly struct Definition {
			public readonly string Name, PrefabName, Mode, Group, Sound;
			public readonly int Direct; public readonly float Scale;
			/// <summary>
			/// ResolvePrefabs requires both the EffectComponent position and parent flags to equal
			/// this value.
			/// </summary>
			public bool FollowsMuzzle => Mode == "muzzle" || Mode == "arc-muzzle" || Mode == "wave-charge";
			public Definition(string name, string prefabName, string mode, string group = "", int direct = 0, string sound = "", float scale = 1f) {
				Name = name; PrefabName = prefabName; Mode = mode; Group = group; Direct = direct; Sound = sound; Scale = scale;
			}
		}
		/// <summary>
		/// Each entry needs exactly one bundled prefab, because ResolvePrefabs demands one prefab
		/// per definition. Name is the case-insensitive key for Get, while PrefabName must match
		/// the GameObject name exactly.
		/// </summary>
		internal static readonly Definition[] Definitions = new[] {
			new Definition("blast-charge","Jak3BlastCharge","blast-charge","group-darkjak-smack-charge"),
			new Definition("blast-core","Jak3BlastCore","blast-core","group-darkjak-hadouken"),
			new Definition("blast-trail","Jak3BlastTrail","blast-trail","group-darkjak-hadouken-trail"),
			new Definition("blast-hit","Jak3BlastHit","impact","group-darkjak-smack-hit",sound:"blast-hit"),
			new Definition("blast-wall","Jak3BlastWall","impact","group-darkjak-smack-wall-explode",sound:"blast-wall"),
			new Definition("bomb","Jak3DarkBomb","bomb","group-darkjak-bomb",sound:"bomb-impact"),
			new Definition("transform","Jak3Transform","transform","group-darkjak-transform"),
			new Definition("muzzle","Jak3BlasterMuzzle","muzzle",direct:268),
			new Definition("scatter","Jak3ScatterMuzzle","scatter"), new Definition("scatter-hit","JakScatterHit","scatter-hit"),
			new Definition("tracer","Jak3BlasterTracer","tracer"),
			new Definition("hit","Jak3BlasterHit","impact","group-gun-yellow-shot-hit-object",scale:.5f),
			new Definition("spin-hit","Jak3SpinHit","impact","group-spin-hit",sound:"gun-spin-hit"),
			new Definition("claw","Jak3ClawHit","impact","group-punch-hit"),
			new Definition("terrain","Jak3BlasterTerrainHit","impact","group-gun-yellow-shot-hit",scale:.5f),
			new Definition("arc-muzzle","Jak3ArcMuzzle","arc-muzzle","group-gun-blue-2-muzzle-flare"),
			new Definition("wave-charge","Jak3WaveCharge","wave-charge","group-red-2-charge"),
			new Definition("wave-burst","Jak3WaveBurst","wave-burst",direct:353),
			new Definition("wave-ring","Jak3WaveRing","wave-ring",direct:229)
		};
		/// <summary>
		/// Stays empty until Build, so before that Get throws and TryGet returns false.
		/// </summary>
		static Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
		const string GlowProbeKeyword = "JAK_GLOW_PROBE";
		static readonly Dictionary<string, Material> glowMaterials = new Dictionary<string, Material>();
		internal sealed class Snapshot {
			public readonly JakParticleDefinition[] particles; public readonly JakParticleSimulation.Catalog simulation; public readonly JakParticleGroup[] groups;
			public readonly JakEffectModel.ModelFile[] models;
			public Snapshot(JakParticleDefinition[] particles, JakParticleGroup[] groups, JakEffectModel.ModelFile[] models) {
				this.particles = particles; this.groups = groups; this.models = models;
				// The catalog is built from the same particle array, so new particles always need
				// a new Snapshot.
				simulation = new JakParticleSimulation.Catalog(particles);
			}
		}
		internal static JakEffectsAsset Assets { get; private set; }
		internal static GameObject Get(string name) {
			if (!TryGet(name, out GameObject prefab)) throw new ArgumentException("Unknown or unloaded Jak effect: " + name);
			return prefab;
		}
		internal static bool TryGet(string name, out GameObject prefab) => prefabs.TryGetValue(name, out prefab);
		internal static Dictionary<string, GameObject> ResolvePrefabs(GameObject[] assets) {
			// Rejects a null array, a count other than Definitions.Length, a null or destroyed
			// entry, or duplicate names. Since all PrefabNames differ, equal counts make the
			// mapping one-to-one.
			if (assets == null || assets.Length != Definitions.Length || assets.Any(p => !p) ||
				assets.Select(p => p.name).Distinct().Count() != assets.Length) throw new InvalidDataException("Jak requires one uniquely named prefab for each of its " + Definitions.Length + " effects.");
			var allByName = assets.ToDictionary(p => p.name, StringComparer.Ordinal);
			var byEffect = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
			foreach (var d in Definitions) {
				if (!allByName.TryGetValue(d.PrefabName, out var prefab)) throw new InvalidDataException("Missing Jak effect prefab: " + d.PrefabName);
				var player = prefab.GetComponent<JakEffectPlayer>(); var component = prefab.GetComponent<RoR2.EffectComponent>(); var attributes = prefab.GetComponent<RoR2.VFXAttributes>();
				// Every JakEffectPlayer field must match the definition, applyScale must be off,
				// and pooling must stay allowed.
				if (!player || player.Mode != d.Mode || player.GroupName != d.Group || player.Direct != d.Direct || player.Sound != d.Sound || !component ||
					component.applyScale || component.positionAtReferencedTransform != d.FollowsMuzzle || component.parentToReferencedTransform != d.FollowsMuzzle || !attributes || attributes.DoNotPool)
					throw new InvalidDataException("Invalid Jak effect configuration: " + d.PrefabName);
				// Add throws if two definitions share a Name, ignoring case.
				byEffect.Add(d.Name, prefab);
			}
			return byEffect;
		}
		public static void LoadData() {
			// Validation runs before Assets and Data are set, so a bad bundle leaves both as they
			// were instead of half-loaded.
			var asset = JakAssets.Get<JakEffectsAsset>("JakEffectsData");
			ValidateAssets(asset);
			Assets = asset;
			// The snapshot builds its simulation catalog from the validated particles.
			Data = new Snapshot(Assets.particles, Assets.groups, Assets.models);
		}
		internal static void ValidateAssets(JakEffectsAsset asset) {
			if (!asset || !asset.quad || !asset.sourcePayload || !asset.provenance || !asset.audioProvenance || asset.materials == null || asset.models == null)
				throw new InvalidDataException("Missing Jak effects/provenance resources.");
			if (!asset.particleShader || asset.particleShader.name != "JakSurvivor/Particle")
				throw new InvalidDataException("Particle shader missing from effects bundle.");
			if (!asset.lightningShader || asset.lightningShader.name != "JakSurvivor/Lightning")
				throw new InvalidDataException("Lightning shader missing from effects bundle.");
			JakWeaponEffectContract.ValidateBlast(asset.blast);
			JakWeaponEffectContract.Validate(asset.particles, asset.groups, asset.lightning, asset.shockSpecs,
				asset.models.Select(m => m.name).ToArray());
			// An empty sound is allowed; otherwise it must be one of JakAudio.Keys.
			foreach (var spec in asset.shockSpecs)
				if (spec.sound != "" && Array.IndexOf(JakAudio.Keys, spec.sound) < 0) throw new InvalidDataException("Lightning spec sound is not a recovered Jak sound: " + spec.name);
			// Called here only to throw on a bad prefab set; Build resolves again and uses the
			// result.
			ResolvePrefabs(asset.prefabs);
			// Collects every non-empty texture named by particles and their frames, the blast,
			// lightning and shock specs. Each must map to exactly one material entry whose two
			// variants use the particle shader and carry a main texture. SingleOrDefault throws on
			// duplicate entries.
			foreach (var texture in asset.particles.SelectMany(p => new[] { p.texture }.Concat(p.textureFrames))
					.Concat(new[] { asset.blast.texture }).Concat(asset.lightning.Select(a => a.texture)).Concat(asset.shockSpecs.Select(s => s.texture)).Where(t => !string.IsNullOrEmpty(t)).Distinct()) {
				var material = asset.materials.SingleOrDefault(m => m.texture == texture);
				if (material == null || !material.additive || !material.alpha || !material.additive.mainTexture || !material.alpha.mainTexture ||
					material.additive.shader != asset.particleShader || material.alpha.shader != asset.particleShader)
					throw new InvalidDataException("Missing required source effect texture/material " + texture);
			}
			// A static recast of source art is not an interchangeable visual fallback.
			// Require the recovered meshes to retain their authored animation data.
			foreach (var m in asset.models) if (!m.prefab || m.animations == null ||
				!m.animations.Any(a => a.duration > 0 && a.name.EndsWith("idle", StringComparison.Ordinal))) throw new InvalidDataException("Missing animated source effect mesh " + m.name);
		}
		internal static void ReloadParticles(JakParticleDefinition[] particles, JakParticleGroup[] groups) {
			// LoadData must have run first.
			if (Data == null) throw new InvalidOperationException("Extracted effects are not loaded.");
			JakParticleSimulation.Validate(particles, groups);
			// Sorted id lists and sorted "name/id" keys are compared, so entries may be reordered
			// but not added, removed or renamed.
			if (!particles.Select(p => p.id).OrderBy(i => i).SequenceEqual(Data.particles.Select(p => p.id).OrderBy(i => i)) ||
				!groups.Select(g => g.name + "/" + g.id).OrderBy(n => n).SequenceEqual(Data.groups.Select(g => g.name + "/" + g.id).OrderBy(n => n)))
				throw new InvalidDataException("Live tuning must retain the registered particle/group identities.");
			// Lightning, shock specs and model names come from the loaded asset, since only
			// particles and groups are tunable.
			JakWeaponEffectContract.Validate(particles, groups, Assets.lightning, Assets.shockSpecs, Data.models.Select(m => m.name).ToArray());
			// The allowed set comes from the current snapshot, not the bundle. Each reload can use
			// only textures the previous one used, so a texture dropped in one reload can't return
			// until LoadData runs again.
			var textures = new HashSet<string>(Data.particles.SelectMany(p => new[] { p.texture }.Concat(p.textureFrames)));
			if (particles.Any(p => !textures.Contains(p.texture) || p.textureFrames.Any(t => !textures.Contains(t))))
				throw new InvalidDataException("Live tuning uses the bundled texture set.");
			// Models carry over unchanged.
			Data = new Snapshot(particles, groups, Data.models);
		}
		public static GameObject[] Build() {
			// Replaces the whole lookup with fresh clones that keep the prefab names, so calling
			// Build again makes new copies.
			prefabs = ResolvePrefabs(Assets.prefabs).ToDictionary(pair => pair.Key, pair => PrefabAPI.InstantiateClone(pair.Value, pair.Value.name, false),
				StringComparer.OrdinalIgnoreCase);
			// Returned in Definitions order.
			return Definitions.Select(definition => prefabs[definition.Name]).ToArray();
		}
		/// <summary>
		/// Matches the name exactly and throws if no spec has it.
		/// </summary>
		internal static JakShockSpec ShockSpec(string name) => Array.Find(Assets.shockSpecs, s => s.name == name) ?? throw new ArgumentException("Unknown lightning spec: " + name);
		internal static Material Material(string texture, bool additive = true) {
			// First throws when no entry has this texture. Validation covers every texture the
			// asset references.
			var pair = Assets.materials.First(m => m.texture == texture);
			return additive ? pair.additive : pair.alpha;
		}
		internal static Material GlowMaterial(string texture) {
			// A cached glow is reused only while the Unity object is still alive; a destroyed one
			// is rebuilt.
			if (glowMaterials.TryGetValue(texture, out var glow) && glow) return glow;
			// Copies the additive variant and names it after it with "_glow".
			glow = new Material(Material(texture)) { name = Material(texture).name + "_glow" };
			// Sets the shader's _ZTest property to CompareFunction.Always, so the copy renders
			// with that depth test.
			glow.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
			glow.EnableKeyword(GlowProbeKeyword);
			return glowMaterials[texture] = glow;
		}
	}
}
