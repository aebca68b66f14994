// Stand-in for the host: the Unity engine's Object base (names, ids, destroyed-is-null comparisons,
// Instantiate cloning with reference remapping, deferred Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public enum HideFlags { }

    public partial class Object
    {
        static int s_NextId;
        internal int m_InstanceID;
        internal string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object() { m_InstanceID = ++s_NextId; }

        internal void EnsureId() { if (m_InstanceID == 0) m_InstanceID = ++s_NextId; }

        public string name
        {
            get { ThrowIfDestroyed(); return this is Component c && !(c.m_GameObject is null) ? c.m_GameObject.m_Name : m_Name; }
            set { ThrowIfDestroyed(); if (this is Component c && !(c.m_GameObject is null)) c.m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        internal virtual bool IsAlive => !m_Destroyed;

        internal void ThrowIfDestroyed()
        {
            if (m_Destroyed) throw new MissingReferenceException(GetType().Name + " was used after it was destroyed.");
        }

        public static implicit operator bool(Object o) => !(o is null) && o.IsAlive;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return !a.IsAlive;
            if (an) return !b.IsAlive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return !IsAlive;
            return false;
        }
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Name + " (" + GetType().FullName + ")";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, default, default, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, false, default, default, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation, true);

        static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (original is null) throw new ArgumentException("Instantiate: nothing to clone.");
            original.ThrowIfDestroyed();
            if (original is GameObject go) return ObjectCloner.CloneGameObject(go, parent, placed, position, rotation, worldStays, out _);
            if (original is Component c)
            {
                ObjectCloner.CloneGameObject(c.gameObject, parent, placed, position, rotation, worldStays, out var map);
                return (Object)map[c];
            }
            return ObjectCloner.CloneAsset(original);
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            PlayerLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            PlayerLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = FindObjectsOfType(typeof(T));
            var r = new T[found.Length];
            for (int i = 0; i < r.Length; i++) r[i] = (T)found[i];
            return r;
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var c in PlayerLoop.AllComponents())
                if (type.IsInstanceOfType(c) && !c.m_Destroyed && c.m_GameObject.m_Live) list.Add(c);
            return list.ToArray();
        }
    }

    /// <summary>Reference-identity comparer (Unity objects override Equals).</summary>
    internal sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    /// <summary>
    /// Copies objects the way Unity serialization does: public and [SerializeField] fields (all fields of
    /// the engine/game stand-ins), deep copies of arrays, lists and [Serializable] classes, and references
    /// to objects inside the cloned hierarchy remapped to their clones.
    /// </summary>
    internal static class ObjectCloner
    {
        static readonly object Skip = new object();
        static readonly Assembly StubAssembly = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool placed, Vector3 position, Quaternion rotation, bool worldStays, out Dictionary<object, object> map)
            => CloneGameObject(original, parent, placed, position, rotation, worldStays, false, out map);

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool placed, Vector3 position, Quaternion rotation, bool worldStays, bool asPrefab, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(RefEq.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Shell(original, null, map, pairs);
            root.m_Building = true;
            root.m_Name = original.m_Name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map, 0);
            Transform t = root.transform;
            if (parent != null) t.SetParentInternal(parent);
            if (placed) { t.position = position; t.rotation = rotation; }
            else if (parent != null && worldStays)
            {
                t.position = original.transform.position; t.rotation = original.transform.rotation;
            }
            root.m_IsPrefabAsset = asPrefab;
            root.m_Building = false;
            GameObject.RefreshSubtree(root);
            return root;
        }

        static GameObject Shell(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var ng = new GameObject(src.m_Name, true);
            if (parent != null) { ng.m_Building = true; ng.transform.SetParentInternal(parent); ng.m_Building = false; }
            ng.m_ActiveSelf = src.m_ActiveSelf;
            ng.m_Layer = src.m_Layer;
            ng.m_Tag = src.m_Tag;
            ng.hideFlags = src.hideFlags;
            map[src] = ng;
            Transform st = src.transform, nt = ng.transform;
            map[st] = nt;
            nt.m_LocalPosition = st.m_LocalPosition; nt.m_LocalRotation = st.m_LocalRotation; nt.m_LocalScale = st.m_LocalScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component nc = (Component)CreateInstance(c.GetType());
                nc.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                ng.AttachComponent(nc);
                map[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }
            foreach (Transform child in st.m_Children.ToArray())
                if (!child.gameObject.m_Destroyed) Shell(child.gameObject, nt, map, pairs);
            return ng;
        }

        internal static object CreateInstance(Type type)
        {
            object o;
            try { o = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { o = FormatterServices.GetUninitializedObject(type); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            if (o is Object uo) uo.EnsureId();
            return o;
        }

        internal static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            ConstructorInfo copyCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { type }, null);
            Object copy;
            if (copyCtor != null) { copy = (Object)copyCtor.Invoke(new object[] { original }); copy.EnsureId(); }
            else
            {
                copy = (Object)CreateInstance(type);
                CopyFields(original, copy, new Dictionary<object, object>(RefEq.Instance), 0);
            }
            copy.m_Name = original.m_Name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) so.SendCreated();
            return copy;
        }

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                     && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && !t.IsPrimitive; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (IsSerialized(f)) list.Add(f);
                }
                return FieldCache[type] = list.ToArray();
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            if (f.FieldType.IsPointer || f.FieldType.IsByRef) return false;
            if (f.DeclaringType.Assembly == StubAssembly) return true; // engine/game stand-ins: their whole state
            if (f.IsInitOnly || f.IsNotSerialized) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
            {
                object v = CloneValue(f.GetValue(src), f.FieldType, map, depth + 1);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        static object CloneValue(object value, Type declared, Dictionary<object, object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return value;
            if (depth > 10) return Skip;
            if (t.IsValueType)
            {
                FieldInfo[] fields = SerializedFields(t);
                if (fields.Length == 0) return value;
                object copy = value; // boxed copy
                foreach (FieldInfo f in fields)
                {
                    if (f.FieldType.IsPrimitive || f.FieldType.IsEnum) continue;
                    object v = CloneValue(f.GetValue(value), f.FieldType, map, depth + 1);
                    if (v != Skip) f.SetValue(copy, v);
                }
                return copy;
            }
            if (value is Array arr)
            {
                if (arr.Rank != 1) return arr.Clone();
                Type et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                if (et.IsPrimitive || et.IsEnum || et == typeof(string)) { Array.Copy(arr, na, arr.Length); return na; }
                for (int i = 0; i < arr.Length; i++)
                {
                    object v = CloneValue(arr.GetValue(i), et, map, depth + 1);
                    na.SetValue(v == Skip ? null : v, i);
                }
                return na;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(SortedDictionary<,>)))
            {
                var src = (IDictionary)value;
                IDictionary nd;
                try { nd = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(value)); }
                catch (MissingMethodException) { nd = (IDictionary)Activator.CreateInstance(t); }
                Type[] ga = t.GetGenericArguments();
                foreach (DictionaryEntry kv in src)
                {
                    object k = CloneValue(kv.Key, ga[0], map, depth + 1), v = CloneValue(kv.Value, ga[1], map, depth + 1);
                    if (k != Skip && k != null) nd[k] = v == Skip ? null : v;
                }
                return nd;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                object comparer = t.GetProperty("Comparer").GetValue(value);
                object ns = Activator.CreateInstance(t, comparer);
                MethodInfo add = t.GetMethod("Add");
                Type et = t.GetGenericArguments()[0];
                foreach (object e in (IEnumerable)value)
                {
                    object v = CloneValue(e, et, map, depth + 1);
                    if (v != Skip) add.Invoke(ns, new[] { v });
                }
                return ns;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)value)
                {
                    object v = CloneValue(e, et, map, depth + 1);
                    nl.Add(v == Skip ? null : v);
                }
                return nl;
            }
            if (value is MemberInfo) return value;
            if ((t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == StubAssembly) && t.Assembly != typeof(object).Assembly && !(value is IEnumerable) && !(value is Delegate) && !t.IsAbstract)
            {
                object copy = CreateInstance(t);
                CopyFields(value, copy, map, depth);
                return copy;
            }
            return Skip;
        }
    }
}
