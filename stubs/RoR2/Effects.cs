// Stand-in for the host: the game's effect system — effect data, the effect component on an
// effect prefab, effect defs, pooling, and EffectManager which instantiates effect prefabs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    /// <summary>What a spawned effect is told: where, which way, how big, and what it is attached to.</summary>
    public partial class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public bool genericBool;
        public GameObject rootObject;
        public short modelChildIndex = -1;

        public EffectData Clone() => (EffectData)MemberwiseClone();

        /// <summary>Attaches the effect to a named child of the object's model (e.g. a muzzle).</summary>
        public void SetChildLocatorTransformReference(GameObject newRootObject, string childName)
        {
            rootObject = newRootObject;
            var locator = ModelChildLocator(newRootObject);
            modelChildIndex = (short)(locator ? locator.FindChildIndex(childName) : -1);
        }

        /// <summary>Attaches the effect to a hurt box: its body object and its index in the group.</summary>
        public void SetHurtBoxReference(HurtBox hurtBox)
        {
            if (!hurtBox || !hurtBox.healthComponent) { rootObject = null; modelChildIndex = -1; return; }
            rootObject = hurtBox.healthComponent.gameObject;
            modelChildIndex = hurtBox.indexInGroup;
        }

        public Transform ResolveChildLocatorTransformReference()
        {
            if (!rootObject) return null;
            if (modelChildIndex == -1) return rootObject.transform;
            var locator = ModelChildLocator(rootObject);
            return locator ? locator.FindChild(modelChildIndex) : null;
        }

        private static ChildLocator ModelChildLocator(GameObject root)
        {
            if (!root) return null;
            var locator = root.GetComponent<ModelLocator>();
            var model = locator && locator.modelTransform ? locator.modelTransform : root.transform;
            return model.GetComponent<ChildLocator>();
        }
    }

    /// <summary>The component on an effect prefab that receives the spawn data.</summary>
    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        public bool positionAtReferencedTransform;
        public bool parentToReferencedTransform;
        public string soundName;
        public EffectData effectData;
        public event Action<bool> OnEffectComponentReset;

        /// <summary>Makes the component start over (pooled reuse); listeners hear whether data is present.</summary>
        public void Reset(bool hasEffectData = false)
        {
            OnEffectComponentReset?.Invoke(hasEffectData);
        }

        private void Start()
        {
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    /// <summary>Effect settings: priority and whether the effect may be pooled.</summary>
    public partial class VFXAttributes : MonoBehaviour
    {
        public bool DoNotPool;
    }

    /// <summary>A registered effect prefab.</summary>
    public partial class EffectDef
    {
        public GameObject prefab;

        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    /// <summary>The pooled-instance handle on an effect taken from the effect pool.</summary>
    public partial class EffectManagerHelper : MonoBehaviour
    {
        internal GameObject poolPrefab;
        public bool UnparentOnReturnToPool;
        public bool InPool { get; internal set; }

        public void Reset(bool hasEffectData)
        {
            var component = GetComponent<EffectComponent>();
            if (component) component.Reset(hasEffectData);
        }

        public void ResetPostActivate() { }

        /// <summary>Deactivates the instance and puts it back into its prefab's pool.</summary>
        public void ReturnToPool()
        {
            if (InPool) return;
            if (UnparentOnReturnToPool) transform.SetParent(null, true);
            UnparentOnReturnToPool = false;
            gameObject.SetActive(false);
            EffectManager.Return(this);
        }
    }

    public static partial class EffectManager
    {
        private static readonly Dictionary<GameObject, Stack<EffectManagerHelper>> pools = new Dictionary<GameObject, Stack<EffectManagerHelper>>();

        /// <summary>Whether effects are drawn from pools (the game's pooling option).</summary>
        public static bool UsePools { get; set; }
        public static int spawnCount { get; private set; }

        /// <summary>Instantiates the effect prefab at the data's origin and rotation and hands it the data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) { System.Console.WriteLine("[fx] SpawnEffect with no prefab ignored"); return; }
            if (effectData == null) effectData = new EffectData();
            var data = effectData.Clone();
            var component = effectPrefab.GetComponent<EffectComponent>();
            var attributes = effectPrefab.GetComponent<VFXAttributes>();
            Vector3 position = data.origin;
            Quaternion rotation = data.rotation;
            Transform parent = null;
            if (component && (component.positionAtReferencedTransform || component.parentToReferencedTransform))
            {
                var reference = data.ResolveChildLocatorTransformReference();
                if (reference)
                {
                    if (component.positionAtReferencedTransform) { position = reference.position; rotation = reference.rotation; }
                    if (component.parentToReferencedTransform) parent = reference;
                }
            }
            GameObject instance;
            if (UsePools && !(attributes && attributes.DoNotPool))
            {
                var helper = GetPooledEffect(effectPrefab, position, rotation);
                instance = helper.gameObject;
                var pooledComponent = instance.GetComponent<EffectComponent>();
                if (pooledComponent) pooledComponent.effectData = data;
                if (parent) { instance.transform.SetParent(parent, true); helper.UnparentOnReturnToPool = true; }
                helper.Reset(true);
                instance.SetActive(true);
                helper.ResetPostActivate();
            }
            else
            {
                // As in the game, the data reaches the component after Awake/OnEnable and before Start.
                instance = UnityEngine.Object.Instantiate(effectPrefab, position, rotation, parent);
                var instanceComponent = instance.GetComponent<EffectComponent>();
                if (instanceComponent) instanceComponent.effectData = data;
            }
            if (component && component.applyScale) instance.transform.localScale = new Vector3(data.scale, data.scale, data.scale);
            spawnCount++;
            System.Console.WriteLine($"[fx] effect {effectPrefab.name} spawned at {position}{(parent ? " on " + parent.name : "")}");
        }

        /// <summary>An inactive instance of the prefab from its pool (made if the pool is empty), placed at the pose.</summary>
        public static EffectManagerHelper GetPooledEffect(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (!pools.TryGetValue(prefab, out var pool)) pools[prefab] = pool = new Stack<EffectManagerHelper>();
            EffectManagerHelper helper = null;
            while (pool.Count > 0 && !helper) helper = pool.Pop();
            if (!helper)
            {
                var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                instance.SetActive(false);
                helper = instance.GetComponent<EffectManagerHelper>() ?? instance.AddComponent<EffectManagerHelper>();
                helper.poolPrefab = prefab;
            }
            helper.InPool = false;
            helper.transform.SetPositionAndRotation(position, rotation);
            return helper;
        }

        internal static void Return(EffectManagerHelper helper)
        {
            if (!helper.poolPrefab) { UnityEngine.Object.Destroy(helper.gameObject); return; }
            if (!pools.TryGetValue(helper.poolPrefab, out var pool)) pools[helper.poolPrefab] = pool = new Stack<EffectManagerHelper>();
            helper.InPool = true;
            pool.Push(helper);
        }
    }
}
