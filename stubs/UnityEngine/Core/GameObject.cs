// Stand-in for the host: the Unity engine's GameObject (components, activation, layer, tag).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        /// <summary>True for a prefab asset root (loaded from a bundle or marked by PlayerLoop.MarkPrefab): never live.</summary>
        internal bool m_IsPrefabAsset;
        /// <summary>True while Instantiate/the loader builds this hierarchy: not live yet.</summary>
        internal bool m_Building;
        /// <summary>The activation state the lifecycle last acted on (Awake/OnEnable done, OnDisable not).</summary>
        internal bool m_Live;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { RefreshSubtree(this); }
        internal GameObject(string name, bool internalCtor)
        {
            m_Name = name ?? "";
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoop.RegisterGameObject(this);
            PlayerLoop.RegisterComponent(m_Transform);
        }

        internal override bool IsAlive => !m_Destroyed;
        public Transform transform { get { ThrowIfDestroyed(); return m_Transform; } }
        /// <summary>
        /// Any int is stored here, unlike Unity, which logs an error and keeps the old layer when
        /// the value is outside 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Only the strings are compared here; a tag that is not defined just gives false, whereas
        /// Unity reports an error for an undefined tag.
        /// </summary>
        public bool CompareTag(string t) => m_Tag == t;
        public bool activeSelf => m_ActiveSelf;
        /// <summary>Active itself and all parents (a prefab asset's hierarchy reports this too, as in Unity).</summary>
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    GameObject g = t.m_GameObject;
                    if (!g.m_ActiveSelf || g.m_Destroyed) return false;
                }
                return true;
            }
        }
        /// <summary>Active in the scene: not part of a prefab asset or of a hierarchy still being built.</summary>
        internal bool ShouldBeLive
        {
            get
            {
                if (m_DestroyQueued) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    GameObject g = t.m_GameObject;
                    if (!g.m_ActiveSelf || g.m_Destroyed || g.m_IsPrefabAsset || g.m_Building) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            RefreshSubtree(this);
        }

        /// <summary>Runs Awake/OnEnable or OnDisable for every object in the subtree whose live state changed.</summary>
        internal static void RefreshSubtree(GameObject go)
        {
            if (go.m_Destroyed) return;
            bool now = go.ShouldBeLive;
            if (now && !go.m_Live)
            {
                go.m_Live = true;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!go.m_Live) break;
                    if (c.m_Destroyed) continue;
                    c.AwakeIfNeeded();
                    if (go.m_Live) c.EnableIfNeeded();
                }
            }
            else if (!now && go.m_Live)
            {
                go.m_Live = false;
                foreach (Component c in go.m_Components.ToArray()) c.DisableIfNeeded();
                PlayerLoop.StopCoroutinesOf(go);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) RefreshSubtree(child.m_GameObject);
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            PlayerLoop.RegisterComponent(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component type.");
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
                foreach (Component existing in m_Components)
                    if (!existing.m_Destroyed && existing.GetType() == componentType)
                    {
                        Debug.LogWarning("AddComponent: " + m_Name + " already has a " + componentType.Name + ", and only one is allowed.");
                        return null;
                    }
            var c = (Component)ObjectCloner.CreateInstance(componentType);
            AttachComponent(c);
            if (m_Live)
            {
                c.AwakeIfNeeded();
                if (m_Live) c.EnableIfNeeded();
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            ThrowIfDestroyed();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component c = GetComponent(type);
            if (c) return c;
            foreach (Transform child in m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                if (!includeInactive && !child.m_GameObject.m_ActiveSelf) continue;
                c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectChildren(this, includeInactive, results); }
        static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.m_Components) if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (Transform child in go.m_Transform.m_Children) CollectChildren(child.m_GameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(type);
                if (c) return c;
            }
            return null;
        }
    }
}
