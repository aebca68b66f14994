/*
 * Holds the bundled effect data and animates recovered models from it. JakEffectsAsset carries the
 * particle, group, model, shader, material, prefab, lightning, shock and blast data as one asset.
 * JakEffectActor binds a ModelFile to an instantiated hierarchy by looking child transforms up
 * under generated names, then poses the bones. Each Sample resets every bone to its bind pose and
 * applies the current clip's tracks. SetClip must run before the first Sample, because the actor
 * starts with no clip.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using R2API;

namespace JakSurvivor {
	internal sealed class JakEffectsAsset : ScriptableObject {
		public JakParticleDefinition[] particles; public JakParticleGroup[] groups;
		public JakEffectModel.ModelFile[] models;
		public Mesh quad; public Shader particleShader, lightningShader;
		public JakEffectMaterial[] materials; public GameObject[] prefabs;
		public JakLightningAppearance[] lightning;
		public JakShockSpec[] shockSpecs;
		public JakBlastAppearance blast;
		public TextAsset sourcePayload, provenance, audioProvenance;
	}
	[Serializable] internal sealed class JakEffectMaterial { public string texture; public Material additive, alpha; }

	internal static class JakEffectModel {
		[Serializable] internal sealed class ModelFile {
			public string name; public BoneFile[] bones; public PartFile[] parts; public ClipFile[] animations; public GameObject prefab;
		}
		[Serializable] internal sealed class BoneFile { public string name; public int parent; public float[] position, rotation, scale; }
		[Serializable] internal sealed class PartFile { public string name; }
		[Serializable] internal sealed class ClipFile { public string name; public float duration; public TrackFile[] tracks; }
		[Serializable] internal sealed class TrackFile { public int bone, kind; public float[] times, values; }
		/// <summary>
		/// The actor looks bones up by this exact string, and the index keeps same-named bones
		/// apart: model "m", index 2, bone "root" gives "Jak3Bone_m_2_root".
		/// </summary>
		internal static string BoneName(string model, BoneFile bone, int index) => "Jak3Bone_" + model + "_" + index + "_" + bone.name;
		/// <summary>
		/// Offset is an element index, so keyframe k of a vector track starts at k * 3.
		/// </summary>
		internal static Vector3 Vec(float[] values, int offset = 0) => new Vector3(values[offset], values[offset + 1], values[offset + 2]);
		/// <summary>
		/// Reads x, y, z, w in that order; keyframe k of a rotation track starts at k * 4.
		/// </summary>
		internal static Quaternion Quat(float[] values, int offset = 0) => new Quaternion(values[offset], values[offset + 1], values[offset + 2], values[offset + 3]);

		internal sealed class JakEffectActor {
			public readonly Transform Root;
			public readonly Transform[] Bones;
			public readonly SkinnedMeshRenderer[] Renderers;
			readonly ModelFile data;
			readonly Dictionary<string, ClipFile> clips;
			ClipFile clip; float time; bool loop;
			public string ClipName => clip?.name ?? "";
			public JakEffectActor(ModelFile source, Transform root) {
				// ToDictionary throws on duplicate clip names, and on duplicate transform names in
				// the hierarchy; inactive children are included.
				data = source; Root = root; clips = source.animations.ToDictionary(c => c.name);
				var children = root.GetComponentsInChildren<Transform>(true).ToDictionary(t => t.name);
				// Bones[i] matches source.bones[i], so a track's bone index addresses both arrays.
				// A missing child throws KeyNotFoundException.
				Bones = source.bones.Select((b, i) => children[BoneName(source.name, b, i)]).ToArray();
				Renderers = source.parts.Select(p => children["Jak3Mesh_" + p.name].GetComponent<SkinnedMeshRenderer>()).ToArray();
			}
			public float Duration(string name) => clips[name].duration;
			/// <summary>
			/// Restarts at time zero, whichever clip was playing before.
			/// </summary>
			public void SetClip(string name, bool repeat) { clip = clips[name]; loop = repeat; time = 0f; }
			public void Sample(float delta, float sampleAt = -1f) {
				// A non-negative sampleAt jumps to that absolute time and ignores delta; the
				// default -1 advances by delta.
				time = sampleAt >= 0f ? sampleAt : time + delta;
				// A looping clip wraps: duration 2 and time 5 sample at 1. A non-looping clip
				// clamps to its duration and holds the last pose. A zero-length clip never takes
				// the modulo.
				var sampled = clip.duration > 0f && loop ? time % clip.duration : Mathf.Min(time, clip.duration);
				// Every bone goes back to its bind pose first, so bones this clip doesn't track
				// drop values left by an earlier clip.
				for (int b = 0; b < Bones.Length; b++) {
					Bones[b].localPosition = Vec(data.bones[b].position);
					Bones[b].localRotation = Quat(data.bones[b].rotation);
					Bones[b].localScale = Vec(data.bones[b].scale);
				}
				foreach (var track in clip.tracks) {
					// A miss returns the complement of the insertion index, so times {0,1,2} at
					// 1.5 give ~key 2, key 1, nextKey 2 and amount 0.5. Before the first key, key
					// is 0 and the amount clamps to 0.
					int key = Array.BinarySearch(track.times, sampled); if (key < 0) key = Mathf.Max(0, ~key - 1);
					// Past the last key, key and nextKey are both the last index, so the amount is
					// 0 and the final value holds.
					key = Mathf.Min(key, track.times.Length - 1); var nextKey = Mathf.Min(key + 1, track.times.Length - 1);
					float amount = key == nextKey ? 0 : Mathf.Clamp01((sampled - track.times[key]) / (track.times[nextKey] - track.times[key]));
					// Kind 1 is rotation with 4 floats per key, kind 0 is position, and any other
					// kind is scale, each with 3 floats per key.
					if (track.kind == 1) Bones[track.bone].localRotation = Quaternion.Slerp(Quat(track.values, key * 4), Quat(track.values, nextKey * 4), amount);
					else {
						var value = Vector3.Lerp(Vec(track.values, key * 3), Vec(track.values, nextKey * 3), amount);
						if (track.kind == 0) Bones[track.bone].localPosition = value; else Bones[track.bone].localScale = value;
					}
				}
			}
		}
	}
}
