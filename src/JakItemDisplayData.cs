/*
 * Records read from JSON by JsonUtility for item displays. Each entry key names an item, equipment
 * or key item and lists display rules, and ToRule turns one record into the game's
 * ItemDisplayRule. The arrays default to empty so a missing JSON field gives no entries or rules
 * instead of null.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace JakSurvivor
{
        [Serializable]
        internal sealed class JakItemDisplayData
        {
                public float coreHeight;
                public JakItemDisplayEntry[] entries = Array.Empty<JakItemDisplayEntry>();
        }

        [Serializable]
        internal sealed class JakItemDisplayEntry
        {
                public string key;
                public JakItemDisplayRule[] rules = Array.Empty<JakItemDisplayRule>();
        }

        [Serializable]
        internal sealed class JakItemDisplayRule
        {
                public ItemDisplayRuleType ruleType;
                public string childName;
                public string followerPrefab;
                public Vector3 localPos;
                public Vector3 localAngles;
                public Vector3 localScale;
                public LimbFlags limbMask;

                public ItemDisplayRule ToRule() => new ItemDisplayRule
                {
                        ruleType = ruleType,
                        childName = childName,
                        localPos = localPos,
                        localAngles = localAngles,
                        localScale = localScale,
                        limbMask = limbMask,
                        followerPrefabAddress = string.IsNullOrEmpty(followerPrefab) ? null : new AssetReferenceGameObject(followerPrefab)
                };
        }
}
