/*
 * Holds the roll and leap timing constants, picks a roll sound key from the surface under the
 * foot, and scales move speed over the roll's age.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JakSurvivor {
	/// <summary>Striking surface chooses the roll sound.</summary>
	internal static class JakRoll {
		public const float Duration = 0.45f;
		public const float InitialSpeed = 2.8f;
		public const float FinalSpeed = 23f / 14f;
		public const float LeapOpensAt = 0.25f;
		public const float LeapDuration = 0.65f;
		public const float LeapLandingMinimum = 1f / 15f;
		private static readonly Dictionary<string, string> RollSounds = new() {
			["sdStone"] = "roll-stn",
			["sdStoneHalcyonite"] = "roll-stn",
			["sdCrystal"] = "roll-stn",
			["sdWormCrystal"] = "roll-stn",
			["sdDirt"] = "roll-drt",
			["sdSkymeadowDirt"] = "roll-drt",
			["sdBeachGrass"] = "roll-grs",
			["sdSand"] = "roll-san",
			["sdSnow"] = "roll-san",
			["sdWood"] = "roll-wod",
			["sdMetal"] = "roll-mtl",
			["sdMachine"] = "roll-mtl",
			["sdSolus"] = "roll-mtl",
			["sdVirtual"] = "roll-mtl",
			["sdWater"] = "roll-wtr"
		};
		public static string RollSound(Vector3 footPosition) {
			// The ray starts 0.1 above the foot so a foot resting on the ground still hits it.
			// Trigger colliders are included, so water volumes count.
			Ray ray = new Ray(footPosition + Vector3.up * 0.1f, Vector3.down);
			const float maxDistance = 4f;
			if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, LayerIndex.world.mask | LayerIndex.water.mask,
					QueryTriggerInteraction.Collide)) {
				SurfaceDef surfaceDef = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
				if (surfaceDef && RollSounds.TryGetValue(surfaceDef.name, out string sound))
					return sound;
			}
			// Falls back to the stone sound when nothing is hit within 4 units, the collider has
			// no surface def, or the def's name is not in the table.
			return "roll-stn";
		}
		/// <summary>
		/// Mathf.Lerp clamps its factor, so the multiplier eases from 2.8 to 23/14 (about 1.64)
		/// over Duration and then holds. For example, age 0.225 gives about 2.22 times moveSpeed.
		/// </summary>
		public static float Speed(float moveSpeed, float age) => moveSpeed *
			Mathf.Lerp(InitialSpeed, FinalSpeed, age / Duration);
	}
}
