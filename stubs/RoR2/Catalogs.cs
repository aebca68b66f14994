// Stand-in for the host: the game's catalogs and definitions — items, equipment, key items,
// buffs, survivors, item display rule sets, and the viewables tree node.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum KeyItemIndex { None = -1 }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
    }

    public partial class KeyItemDef : ScriptableObject
    {
        public KeyItemIndex keyItemIndex { get; internal set; } = KeyItemIndex.None;
    }

    /// <summary>A catalog of named definitions, indexed in registration order.</summary>
    internal sealed class NamedCatalog<T> where T : ScriptableObject
    {
        internal readonly List<T> defs = new List<T>();
        private readonly Dictionary<string, int> byName = new Dictionary<string, int>(StringComparer.Ordinal);

        internal int Add(T def)
        {
            if (!def) return -1;
            int existing = defs.IndexOf(def);
            if (existing >= 0) return existing;
            if (byName.ContainsKey(def.name)) throw new InvalidOperationException($"Duplicate {typeof(T).Name} name '{def.name}'.");
            defs.Add(def);
            byName[def.name] = defs.Count - 1;
            return defs.Count - 1;
        }

        internal int Find(string name) => name != null && byName.TryGetValue(name, out int index) ? index : -1;
        internal T Get(int index) => index >= 0 && index < defs.Count ? defs[index] : null;
        internal void Clear() { defs.Clear(); byName.Clear(); }
    }

    public static partial class ItemCatalog
    {
        private static readonly NamedCatalog<ItemDef> catalog = new NamedCatalog<ItemDef>();
        public static int itemCount => catalog.defs.Count;
        public static ItemIndex FindItemIndex(string name) => (ItemIndex)catalog.Find(name);
        public static ItemDef GetItemDef(ItemIndex index) => catalog.Get((int)index);
        internal static void Register(ItemDef def) { def.itemIndex = (ItemIndex)catalog.Add(def); }
        internal static void Clear() => catalog.Clear();
    }

    public static partial class EquipmentCatalog
    {
        private static readonly NamedCatalog<EquipmentDef> catalog = new NamedCatalog<EquipmentDef>();
        public static int equipmentCount => catalog.defs.Count;
        public static EquipmentIndex FindEquipmentIndex(string name) => (EquipmentIndex)catalog.Find(name);
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => catalog.Get((int)index);
        internal static void Register(EquipmentDef def) { def.equipmentIndex = (EquipmentIndex)catalog.Add(def); }
        internal static void Clear() => catalog.Clear();
    }

    public static partial class KeyItemCatalog
    {
        private static readonly NamedCatalog<KeyItemDef> catalog = new NamedCatalog<KeyItemDef>();
        public static int keyItemCount => catalog.defs.Count;
        public static KeyItemIndex FindKeyItemIndex(string name) => (KeyItemIndex)catalog.Find(name);
        public static KeyItemDef GetKeyItemDef(KeyItemIndex index) => catalog.Get((int)index);
        internal static void Register(KeyItemDef def) { def.keyItemIndex = (KeyItemIndex)catalog.Add(def); }
        internal static void Clear() => catalog.Clear();
    }

    public partial class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public bool canStack;
        public bool isDebuff;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public static partial class BuffCatalog
    {
        private static readonly NamedCatalog<BuffDef> catalog = new NamedCatalog<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex index) => catalog.Get((int)index);
        internal static void Register(BuffDef def) { def.buffIndex = (BuffIndex)catalog.Add(def); }
        internal static void Clear() => catalog.Clear();
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    /// <summary>The tree of unlockable/viewable things (the "new" markers in menus).</summary>
    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            /// <summary>
            /// Ignores every argument, so no node is named or attached to its parent. The game's
            /// node keeps its name and joins the parent's children.
            /// </summary>
            public Node(string name, bool isFolder, Node parent = null) { }
        }
    }

    /// <summary>
    /// Only None is defined here, while the game's enum names the limbs that a LimbMask rule can
    /// hide.
    /// </summary>
    [Flags]
    public enum LimbFlags { None = 0 }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Serializable]
    public partial struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public AssetReferenceGameObject followerPrefabAddress;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    [Serializable]
    public partial struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    /// <summary>How a character shows each item/equipment/key item: rule groups keyed by the definition asset.</summary>
    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public partial struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
        private readonly Dictionary<ItemIndex, DisplayRuleGroup> itemGroups = new Dictionary<ItemIndex, DisplayRuleGroup>();
        private readonly Dictionary<EquipmentIndex, DisplayRuleGroup> equipmentGroups = new Dictionary<EquipmentIndex, DisplayRuleGroup>();
        private readonly Dictionary<KeyItemIndex, DisplayRuleGroup> keyItemGroups = new Dictionary<KeyItemIndex, DisplayRuleGroup>();

        /// <summary>Builds the per-index lookups from the key assets (one step per group).</summary>
        public IEnumerator GenerateRuntimeValuesAsync()
        {
            itemGroups.Clear(); equipmentGroups.Clear(); keyItemGroups.Clear();
            foreach (var group in keyAssetRuleGroups ?? Array.Empty<KeyAssetRuleGroup>())
            {
                switch (group.keyAsset)
                {
                    case ItemDef item when item.itemIndex != ItemIndex.None: itemGroups[item.itemIndex] = group.displayRuleGroup; break;
                    case EquipmentDef equipment when equipment.equipmentIndex != EquipmentIndex.None: equipmentGroups[equipment.equipmentIndex] = group.displayRuleGroup; break;
                    case KeyItemDef key when key.keyItemIndex != KeyItemIndex.None: keyItemGroups[key.keyItemIndex] = group.displayRuleGroup; break;
                }
                yield return null;
            }
            System.Console.WriteLine($"[game] item display rule set {name}: {itemGroups.Count} items, {equipmentGroups.Count} equipment, {keyItemGroups.Count} key items");
        }
    }

    /// <summary>The base game's own content (filled by RoR2Application.Boot in the stand-in).</summary>
    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef JumpBoost;
            public static ItemDef Hoof;
        }

        public static partial class Equipment
        {
            public static EquipmentDef CommandMissile;
        }
    }
}
