// Stand-in for the host: the game's character model (renderer infos, item display rules,
// visibility), its named child lookup and the skin controller.
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = Array.Empty<RendererInfo>();
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public int invisibilityCount;
        public bool forceUpdate;
        public int updateCount { get; private set; }

        private void Awake()
        {
            if (!body)
            {
                var locator = GetComponentInParent<ModelLocator>();
                if (locator) body = locator.GetComponent<CharacterBody>();
            }
        }

        /// <summary>Writes each renderer info's material to its renderer when asked to refresh.</summary>
        private void LateUpdate()
        {
            if (body) visibility = invisibilityCount > 0 ? VisibilityLevel.Invisible : VisibilityLevel.Visible;
            if (!forceUpdate) return;
            forceUpdate = false;
            updateCount++;
            foreach (var info in baseRendererInfos)
                if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }

    /// <summary>Named transforms of a model.</summary>
    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = Array.Empty<NameTransformPair>();

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++)
                if (transformPairs[i].name == childName) return i;
            return -1;
        }

        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;
    }

    /// <summary>The skin controller: listeners hear of each applied skin (none is applied in the stand-in).</summary>
    public partial class ModelSkinController : MonoBehaviour
    {
        public event Action<int> onSkinApplied { add { } remove { } }
    }
}
