// Stand-in for the host: the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject
// (message methods Awake/OnEnable/Start/OnDisable/OnDestroy run by the player loop stand-in).
using System;
using System.Collections;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_EnabledCalled, m_Started;
        internal int m_Seq;

        internal override bool IsAlive => !m_Destroyed && !(m_GameObject is null) && !m_GameObject.m_Destroyed;

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_GameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return m_GameObject.m_Transform; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

        internal virtual bool IsEnabledFlag => true;

        internal void AwakeIfNeeded()
        {
            if (m_Awoken || m_Destroyed) return;
            m_Awoken = true;
            PlayerLoop.Message(this, "Awake");
        }
        internal void EnableIfNeeded()
        {
            if (!m_Awoken || m_EnabledCalled || m_Destroyed || !IsEnabledFlag || !m_GameObject.m_Live) return;
            m_EnabledCalled = true;
            PlayerLoop.Message(this, "OnEnable");
        }
        internal void DisableIfNeeded()
        {
            if (!m_EnabledCalled) return;
            m_EnabledCalled = false;
            PlayerLoop.Message(this, "OnDisable");
        }
        /// <summary>Live, enabled and awake: what gets Start/Update.</summary>
        internal bool Ticking => m_EnabledCalled && !m_Destroyed && !m_DestroyQueued && m_GameObject.m_Live;
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal override bool IsEnabledFlag => m_Enabled;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject is null) return;
                if (value) EnableIfNeeded(); else DisableIfNeeded();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !(m_GameObject is null) && m_GameObject.m_Live && m_EnabledCalled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject is null || !m_GameObject.m_Live || m_Destroyed)
            {
                Debug.LogError("StartCoroutine: " + m_GameObject?.m_Name + " is not active.");
                return null;
            }
            return PlayerLoop.StartCoroutine(routine, this);
        }
        public void StopAllCoroutines() => PlayerLoop.StopCoroutinesOf(this);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)ObjectCloner.CreateInstance(type);
            so.SendCreated();
            return so;
        }
        /// <summary>Awake then OnEnable, as Unity does when a ScriptableObject is created or loaded.</summary>
        internal void SendCreated()
        {
            PlayerLoop.Message(this, "Awake");
            PlayerLoop.Message(this, "OnEnable");
        }
    }
}
