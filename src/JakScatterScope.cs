/*
 * Builds and draws one short scatter burst. The constructor fixes the endpoints once: nine raycast
 * pellets fanned from the muzzle, or a single contact point for an impact. Draw then rebuilds
 * billboard quads for a given camera from the burst's age alone, using the fade curves in
 * JakScatterBurst. One particle mesh is kept per camera, and meshes of destroyed cameras are
 * released on the next Draw. Dispose releases the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace JakSurvivor {
	internal static class JakScatterBurst {
		internal const float Duration = 0.2f;
		internal const float TrailDuration = 0.14f;
		internal const float FlashDuration = 0.08f;
		/// <summary>
		/// Fade is linear from 1 at age 0 to 0 at duration, clamped to that range. A non-positive
		/// duration gives 0. For example, age 0.05 over Duration 0.2 gives 0.75.
		/// </summary>
		internal static float Fade(float age, float duration) => duration <= 0f ? 0f :
			Math.Max(0f, Math.Min(1f, 1f - age / duration));
		/// <summary>
		/// Tail is how far the trail's back end has advanced from the origin. It grows with the
		/// square of elapsed fraction and reaches the full distance at TrailDuration. For example,
		/// age 0.07 gives (0.5)² = 0.25 of the distance.
		/// </summary>
		internal static float Tail(float distance, float age) {
			float fade = 1f - Fade(age, TrailDuration);
			return Math.Max(0f, distance) * fade * fade;
		}
	}
	internal sealed class JakScatterVisual {
		private readonly Dictionary<Camera, JakParticleMesh> meshes = new();
		private readonly List<Camera> deadCameras = new();
		private readonly Vector3 origin, contact;
		private readonly bool impact;
		private readonly float size;
		private readonly Vector3[] endpoints;
		internal Vector3 Origin => origin;
		internal Vector3 Contact => contact;
		internal IReadOnlyList<Vector3> Endpoints => endpoints;
		/// <summary>
		/// For an impact, the first position becomes the contact and start becomes the origin. The
		/// single endpoint then draws one trail from start to the hit.
		/// </summary>
		internal JakScatterVisual(Vector3 origin, Quaternion rotation, float size, bool impact,
				Vector3 start, bool blocked) {
			this.origin = origin;
			this.size = size;
			this.impact = impact;
			contact = origin;
			if (impact) {
				this.origin = start;
				endpoints = new[] { contact };
				return;
			}
			endpoints = new Vector3[9];
			// When blocked, or when the muzzle sits inside world geometry, every distance is
			// zeroed. Draw then skips all pellets and shows only the flash.
			bool blockedFromInside = blocked || Physics.CheckSphere(origin, 0.02f,
				LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
			for (int index = 0; index < endpoints.Length; ++index) {
				// Yaw steps 10.5° from -42° to 42°, and pitch cycles -7°, 0°, 7° with index % 3.
				// Index 4 therefore points straight ahead. Each pellet is cut short at the first
				// world hit within 20 × size.
				float yaw = Mathf.Lerp(-42f, 42f, index / (float)(endpoints.Length - 1));
				float pitch = (index % 3 - 1) * 7f;
				Vector3 direction = rotation * (Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward);
				float distance = 20f * size;
				if (Physics.Raycast(origin, direction, out RaycastHit hit, distance,
						LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
					distance = hit.distance;
				if (blockedFromInside) distance = 0f;
				endpoints[index] = origin + direction * distance;
			}
		}
		internal void Draw(Camera camera, int layer, float age) {
			// Destroyed cameras test false. They are collected and removed after the loop, because
			// removing from a Dictionary while enumerating it throws.
			deadCameras.Clear();
			foreach (KeyValuePair<Camera, JakParticleMesh> entry in meshes)
				if (!entry.Key) { entry.Value.Dispose(); deadCameras.Add(entry.Key); }
			foreach (Camera dead in deadCameras) meshes.Remove(dead);
			if (!meshes.TryGetValue(camera, out JakParticleMesh mesh)) meshes.Add(camera, mesh = new());
			mesh.Clear();
			Material hot = JakEffects.Material("jak3-vfx-hotdot.png", additive: true);
			Material line = JakEffects.Material(
				JakEffects.Data.particles.First(p => p.id == 264).texture, additive: true);
			Vector3 right = camera.transform.right, up = camera.transform.up;
			float fade = JakScatterBurst.Fade(age, JakScatterBurst.Duration);
			Color hotColor = new(1.6f, 0.19f, 0.025f, fade);
			foreach (Vector3 end in endpoints) {
				Vector3 delta = end - origin;
				float travel = delta.magnitude;
				if (travel < 0.001f) continue;
				Vector3 direction = delta / travel;
				Vector3 start = origin + direction * JakScatterBurst.Tail(travel, age);
				Vector3 center = (start + end) * 0.5f;
				// The ribbon's width axis is perpendicular to both the trail and the line to the
				// camera, so the ribbon faces the viewer. Looking straight along the trail makes
				// the cross product vanish, so camera right is used instead.
				Vector3 side = Vector3.Cross(direction, camera.transform.position - center).normalized;
				if (side.sqrMagnitude < 0.001f) side = right;
				// Trails are drawn only until TrailDuration, when Tail has pulled the back end
				// onto the endpoint.
				if (age < JakScatterBurst.TrailDuration) {
					mesh.Quad(line, center, side * (0.12f * size), (end - start) * 0.5f, hotColor);
					mesh.Quad(line, center, side * (0.04f * size),
						(end - start) * 0.5f, new Color(2f, 0.85f, 0.3f, fade));
				}
			}
			if (impact) {
				// The glow grows from 0.2 to 0.5 × size as fade drops; fade 0.5 gives 0.35 × size.
				// Six spikes sit 60° apart at 1.6 times that radius.
				float glowSize = (0.2f + (1f - fade) * 0.3f) * this.size;
				mesh.Quad(hot, contact, right * glowSize, up * glowSize, new Color(2f, 0.5f, 0.08f, fade));
				for (int index = 0; index < 6; ++index) {
					float angle = index * Mathf.PI / 3f;
					Vector3 direction = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
					mesh.Quad(hot, contact + direction * glowSize * 1.6f,
						Vector3.Cross(camera.transform.forward, direction) * (0.04f * this.size),
						direction * glowSize * 0.7f, hotColor);
				}
			} else {
				// The muzzle flash shrinks from 0.7 × size to 0.25 × size and goes transparent
				// over FlashDuration.
				float flash = JakScatterBurst.Fade(age, JakScatterBurst.FlashDuration);
				float flashSize = (0.25f + flash * 0.45f) * size;
				mesh.Quad(hot, origin, right * flashSize, up * flashSize,
					new Color(2f, 0.6f, 0.12f, flash));
			}
			mesh.Draw(camera, layer);
		}
		internal void Dispose() {
			foreach (JakParticleMesh mesh in meshes.Values) mesh.Dispose();
			meshes.Clear();
		}
	}
}
