// Stand-in for the host: the Unity engine's Component, Behaviour, MonoBehaviour and ScriptableObject
// (message methods Awake/OnEnable/Start/OnDisable/OnDestroy run by the player loop stand-in).
using System;
using System.Collections;
using System.Collections.Generic;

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
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(methodName, value, options);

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
                Debug.LogError("Coroutine couldn't be started because the the game object '" + m_GameObject?.m_Name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(routine, this);
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => PlayerLoop.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutine(routine);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutinesOf(this);

        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => PlayerLoop.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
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
        public static ScriptableObject CreateInstance(string className)
        {
            Type t = PlayerLoop.FindType(className);
            return t == null ? null : CreateInstance(t);
        }
        /// <summary>Awake then OnEnable, as Unity does when a ScriptableObject is created or loaded.</summary>
        internal void SendCreated()
        {
            PlayerLoop.Message(this, "Awake");
            PlayerLoop.Message(this, "OnEnable");
        }
    }
}
