/*
 * Loads item display JSON, validates it, and creates an empty named rule set at once, filling it
 * when RoR2Application.onLoad fires. Fill resolves each entry key by name against the item,
 * equipment and key item catalogs, skipping unknown keys with a warning. It then drives the rule
 * set's runtime generation to completion before returning.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using UnityEngine;
using RoR2;
using RoR2.ContentManagement;

namespace JakSurvivor
{
    // Item display data becomes one runtime ruleset once all catalogs and items exist.
    internal static class JakItemDisplays
    {
        public const string DataAsset = "JakItemDisplays";
        public const string DataPath = "Assets/JakSurvivor/ItemDisplays/JakItemDisplays.json";
        public static JakItemDisplayData Data { get; private set; }
        public static ItemDisplayRuleSet RuleSet { get; private set; }

        public static void Load()
        {
            Data = Parse(JakAssets.Get<TextAsset>(DataAsset).text);
            RuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            RuleSet.name = "idrsJak";
            // ItemCatalog and EquipmentCatalog exist after RoR2 catalog load, while display model
            // selection can queue resource loads, so both happen together during RoR2Application.onLoad.
            RoR2Application.onLoad += () => Fill(RuleSet, Data);
        }

        public static JakItemDisplayData Parse(string json)
        {
            var data = JsonUtility.FromJson<JakItemDisplayData>(json);
            // coreHeight must lie strictly between 0 and 1, and the negated comparisons also
            // reject NaN. Every entry needs a key and a rules array, and ParentedPrefab rules need
            // a childName; any failure throws InvalidDataException.
            if (data == null || data.entries == null || !(data.coreHeight > 0f) || !(data.coreHeight < 1f) ||
                data.entries.Any(e => string.IsNullOrEmpty(e.key) || e.rules == null ||
                    e.rules.Any(r => string.IsNullOrEmpty(r.childName) && r.ruleType == ItemDisplayRuleType.ParentedPrefab)))
                throw new InvalidDataException("Invalid Jak item display data.");
            return data;
        }

        public static void Fill(ItemDisplayRuleSet set, JakItemDisplayData data)
        {
            var groups = new System.Collections.Generic.List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            foreach (var entry in data.entries)
            {
                // Null when no catalog knows the name, so that entry is skipped.
                var key = KeyAsset(entry.key);
                if (!key)
                {
                    Plugin.Log.LogWarning($"No catalog definition for Jak item display {entry.key}.");
                    continue;
                }
                groups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup
                {
                    keyAsset = key,
                    displayRuleGroup = new DisplayRuleGroup { rules = entry.rules.Select(r => r.ToRule()).ToArray() }
                });
            }
            // Replaces any previous groups entirely.
            set.keyAssetRuleGroups = groups.ToArray();
            // Rebuilds name-based lookups after every item/equipment key is available.
            IEnumerator values = set.GenerateRuntimeValuesAsync();
            // MoveNext is called until it returns false, so every generation step finishes before
            // Fill returns instead of across frames.
            while (values.MoveNext()) { }
        }

        // Parsing is testable without Unity resources; this resolves references after content load.
        public static UnityEngine.Object KeyAsset(string name)
        {
            // Items are checked first, then equipment, then key items, so a name found in several
            // catalogs resolves to the first match.
            var item = ItemCatalog.FindItemIndex(name);
            if (item != ItemIndex.None)
                return ItemCatalog.GetItemDef(item);
            var equipment = EquipmentCatalog.FindEquipmentIndex(name);
            if (equipment != EquipmentIndex.None)
                return EquipmentCatalog.GetEquipmentDef(equipment);
            var key = KeyItemCatalog.FindKeyItemIndex(name);
            return key == KeyItemIndex.None ? null : KeyItemCatalog.GetKeyItemDef(key);
        }
    }
}
