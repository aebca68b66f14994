// Stand-in for the host: Unity's Addressables (UnityEngine.AddressableAssets) and the resource
// manager's operation handles (UnityEngine.ResourceManagement.AsyncOperations). Keys resolve through a
// registry the game's stand-in fills with assets.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { Succeeded = 1, Failed = 2 }

    internal sealed class AddressableOperation
    {
        internal object result;
        internal AsyncOperationStatus status;
        internal Exception exception;
        internal bool done;
        internal Action<object> completed;
        internal void Finish(object r, Exception e)
        {
            result = r; exception = e; done = true;
            status = e == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            var c = completed; completed = null; c?.Invoke(this);
        }
    }

    /// <summary>A handle to a load; yield it in a coroutine to wait for it.</summary>
    public partial struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal AddressableOperation m_Op;
        internal AsyncOperationHandle(AddressableOperation op) { m_Op = op; }

        public bool IsDone => m_Op == null || m_Op.done;
        public TObject Result => m_Op != null && m_Op.result is TObject t ? t : default;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(m_Op, other.m_Op);
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && Equals(h);
        public override int GetHashCode() => m_Op?.GetHashCode() ?? 0;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);

        /// <summary>Stand-in only: makes `key` load this asset.</summary>
        public static void Register(string key, Object asset) { s_Loaded[key] = asset; }

        /// <summary>Stand-in only: the asset for `key`, or null when unknown.</summary>
        public static Object Resolve(string key)
        {
            if (key == null) return null;
            return s_Loaded.TryGetValue(key, out Object o) ? o : null;
        }

        /// <summary>
        /// The lookup runs in full before this returns, so the handle is already done and its
        /// result already set, unlike Unity's Addressables, where a load normally finishes on a
        /// later frame and the caller waits on the handle.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AddressableOperation();
            string k = key is AssetReference r ? r.RuntimeKey as string : key as string ?? key?.ToString();
            try
            {
                Object asset = Resolve(k);
                object result = asset;
                if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(TObject))) result = go.GetComponent(typeof(TObject));
                if (result is TObject)
                {
                    Console.WriteLine("[addressables] loaded " + k);
                    op.Finish(result, null);
                }
                else
                {
                    var e = new InvalidKeyException("Addressables: no " + typeof(TObject) + " is registered under the key " + k + ".");
                    Debug.LogError(e.Message);
                    op.Finish(null, e);
                }
            }
            catch (Exception e) { Debug.LogException(e); op.Finish(null, e); }
            return new AsyncOperationHandle<TObject>(op);
        }
    }

    public partial class InvalidKeyException : Exception
    {
        public InvalidKeyException(string message) : base(message) { }
    }

    [Serializable]
    public partial class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual object RuntimeKey => m_AssetGUID;
        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public partial class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    [Serializable]
    public partial class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
