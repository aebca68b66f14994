/*
 * Fires lightning arcs through a JakShockBank added to the owner on first use. Probe and
 * ProbeReplace find a target by sphere-casting along six perpendicular directions under a random
 * rotation. Probe anchors the arc on a source transform; ProbeReplace uses a fixed origin plus a
 * point just off the surface and a rotation matching its normal. Between links two transforms,
 * while Clear and Retire forward to the bank. VictimJoint picks a random bone or hurtbox, and
 * Material caches lightning-shader materials by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace JakSurvivor {
	/// <summary>
	/// Launches lightning arcs toward probed surfaces, between transforms, and finds victim joints.
	/// </summary>
	internal static class JakShock {
		/// <summary>
		/// Tip particles of the Arc Wielder's shocks: the sparks where the beam ends on a surface,
		/// and the burst where it strikes a victim.
		/// </summary>
		internal static class TipParticle {
			internal const int ArcTerminal = 168, ArcImpact = 664;
		}
		/// <summary>
		/// The cast buffer is shared, so only the first 32 hits of each cast are considered.
		/// </summary>
		private static readonly RaycastHit[] hits = new RaycastHit[32];
		private static readonly System.Random random = new();
		private static readonly Dictionary<string, Material> materials = new();
		private static readonly Vector3[] directions = {
			Vector3.forward, Vector3.right, Vector3.back,
			Vector3.left, Vector3.up, Vector3.down };
		internal static void Probe(GameObject owner, JakShockSpec spec, int tipPart, Transform source,
				GameObject caster, int layer, float range = 10f) {
			if (!owner || !source || !Find(source.position, caster, owner, range, out Vector3 target, out Vector3 normal))
				return;
			Bank(owner).Launch(spec, tipPart, source, source.position, null, target, layer);
		}
		internal static void ProbeReplace(GameObject owner, JakShockSpec spec, int tipPart,
				Vector3 origin, GameObject caster, int layer, float range = 10f) {
			if (!owner || !Find(origin, caster, owner, range, out Vector3 target, out Vector3 normal))
				return;
			Bank(owner).Launch(spec, tipPart, null, origin, null, target, layer,
				target + normal * 0.1f, Quaternion.FromToRotation(Vector3.up, normal));
		}
		internal static void Between(GameObject owner, JakShockSpec spec, int tipPart,
				Transform from, Transform to, int layer) {
			if (owner && from && to)
				Bank(owner).Launch(spec, tipPart, from, from.position, to, to.position, layer);
		}
		internal static void Clear(GameObject owner) {
			JakShockBank bank = owner ? owner.GetComponent<JakShockBank>() : null;
			if (bank) bank.Clear();
		}
		internal static void Retire(GameObject owner) {
			JakShockBank bank = owner ? owner.GetComponent<JakShockBank>() : null;
			// An owner without a bank is destroyed outright.
			if (bank) bank.Retire(); else if (owner) UnityEngine.Object.Destroy(owner);
		}
		internal static Transform VictimJoint(HurtBox victim) {
			if (!victim || !victim.healthComponent) return null;
			CharacterBody body = victim.healthComponent.body;
			Transform model = body && body.modelLocator ? body.modelLocator.modelTransform
				: victim.healthComponent.transform;
			if (!model) return null;
			// Bones from every skinned renderer are pooled, with destroyed and duplicate bones
			// dropped, so a shared bone is not favoured. Without bones, a random hurtbox is used,
			// then the victim's own transform.
			Transform[] bones = model.GetComponentsInChildren<SkinnedMeshRenderer>()
				.SelectMany(r => r.bones).Where(b => b).Distinct().ToArray();
			if (bones.Length > 0) return bones[UnityEngine.Random.Range(0, bones.Length)];
			HurtBox[] boxes = victim.healthComponent.GetComponentsInChildren<HurtBox>();
			return boxes.Length > 0 ? boxes[UnityEngine.Random.Range(0, boxes.Length)].transform
				: victim.transform;
		}
		private static bool Find(Vector3 origin, GameObject caster, GameObject owner,
				float range, out Vector3 end, out Vector3 normal) {
			// Three random angles give a fresh orientation each call, while the six directions
			// stay mutually perpendicular.
			Quaternion spin = Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.forward) *
				Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.up) *
				Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.right);
			int mask = LayerIndex.world.mask | LayerIndex.CommonMasks.characterBodiesOrDefault;
			for (int index = directions.Length - 1; index >= 0; --index) {
				int count = Physics.SphereCastNonAlloc(origin, 0.1f, spin * directions[index],
					hits, range, mask, QueryTriggerInteraction.Ignore);
				int selected = -1;
				for (int candidate = 0; candidate < count; ++candidate) {
					Transform hit = hits[candidate].collider.transform;
					// Zero-distance hits, from colliders already overlapping the start, and
					// anything under the caster or owner are skipped. The nearest remaining hit is
					// kept.
					if (hits[candidate].distance <= 0f || caster && hit.IsChildOf(caster.transform) ||
						hit.IsChildOf(owner.transform)) continue;
					if (selected < 0 || hits[candidate].distance < hits[selected].distance)
						selected = candidate;
				}
				// The first direction whose nearest hit passes AcceptProbe wins, measured as
				// straight-line distance to the hit point. If every direction fails, both outputs
				// are zero and false is returned.
				if (selected >= 0 && JakShockSimulation.AcceptProbe(true,
						Vector3.Distance(origin, hits[selected].point), range)) {
					end = hits[selected].point;
					normal = hits[selected].normal;
					return true;
				}
			}
			end = normal = Vector3.zero;
			return false;
		}
		internal static Material Material(string texture, int points = 0) {
			string key = texture + ":" + points;
			// A cached material that has since been destroyed tests false and is rebuilt.
			if (!materials.TryGetValue(key, out Material material) || !material) {
				material = new(JakEffects.Assets.lightningShader) { name = "JakShock_" + texture };
				material.SetTexture("_MainTex", JakEffects.Material(texture, true).GetTexture("_MainTex"));
				materials[key] = material;
			}
			return material;
		}
		private static JakShockBank Bank(GameObject owner) =>
			owner.GetComponent<JakShockBank>() ?? owner.AddComponent<JakShockBank>();
	}
}
