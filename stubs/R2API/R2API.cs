// Stand-in for the host: the R2API library (its plug-in identifiers, PrefabAPI.InstantiateClone and
// LanguageAPI.Add) and the game's language lookup that the added tokens feed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static partial class R2API
    {
        public const string PluginGUID = "com.bepis.r2api";
        public const string PluginName = "R2API";
        public const string PluginVersion = "5.0.0";

        /// <summary>R2API is present in this host: its identifier counts as a loaded plug-in.</summary>
        internal static void EnsureRegistered()
        {
            BepInEx.Bootstrap.Chainloader.RegisterLoaded(PluginGUID, PluginName, PluginVersion);
        }
    }

    public static partial class PrefabAPI
    {
        /// <summary>Copies a prefab (or live object) into a new prefab: kept inactive-as-prefab, never
        /// ticked; Instantiate makes live copies of it.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new ArgumentNullException(nameof(g));
            // Cloned under an inactive holder so nothing in the copy wakes up, then marked as a prefab.
            var holder = new GameObject("PrefabAPI holder");
            holder.SetActive(false);
            var clone = UnityEngine.Object.Instantiate(g, holder.transform, false);
            clone.name = nameToSet;
            PlayerLoop.MarkPrefab(clone);
            clone.transform.SetParent(null, false);
            UnityEngine.Object.DestroyImmediate(holder);
            return clone;
        }
    }

    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.SetString(key, value);
    }
}

namespace RoR2
{
    /// <summary>The game's language tokens: token → text for the current language (English here).</summary>
    public partial class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        public static string currentLanguageName = "en";

        public static void SetString(string token, string text, string language = null)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            language = language ?? currentLanguageName;
            if (!tables.TryGetValue(language, out var table)) tables[language] = table = new Dictionary<string, string>();
            table[token] = text;
        }

        /// <summary>The token's text, or the token itself when it has none.</summary>
        public static string GetString(string token)
        {
            if (token == null) return null;
            return tables.TryGetValue(currentLanguageName, out var table) && table.TryGetValue(token, out var text) ? text : token;
        }
    }
}
