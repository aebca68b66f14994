// Stand-in for the host: the Unity engine's asset deserialization, reading the plain-form bundle
// (JSON prefabs, materials, scriptable objects, animator controllers; raw text assets; blank art).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    internal static class AssetLoader
    {
        static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        sealed class Ctx
        {
            public AssetBundle bundle;
            public GameObject prefabRoot;
            public string asset;
        }

        // ---------------- bundle assets ----------------
        internal static Object Load(AssetBundle bundle, string name, Type type)
        {
            string file = bundle.FindFile(name);
            if (file == null)
            {
                // A clip name that the bundle does not hold still gives a clip from
                // AnimationClip.Named here, where Unity's bundle loading gives null for a name it
                // lacks.
                if (type == typeof(AnimationClip)) return AnimationClip.Named(name);
                return null;
            }
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = (GameObject)Load(bundle, name, typeof(GameObject));
                return go ? go.GetComponent(type) : null;
            }
            Type kind = Kind(bundle, file, type);
            if (kind == null) return null;
            string key = Path.GetFileName(file) + "|" + kind.FullName;
            if (bundle.m_Loaded.TryGetValue(key, out Object cached) && cached) return type.IsInstanceOfType(cached) ? cached : null;
            Object made = Make(bundle, file, kind, key);
            return made && type.IsInstanceOfType(made) ? made : null;
        }

        static string AssetName(string file)
        {
            string fn = Path.GetFileName(file);
            string ext = Path.GetExtension(fn).ToLowerInvariant();
            return ext == ".json" || ext == ".bytes" || ext == ".txt" || ext == ".asset" ? Path.GetFileNameWithoutExtension(fn) : fn;
        }

        /// <summary>The concrete type to build for a request of `type` from this file.</summary>
        static Type Kind(AssetBundle bundle, string file, Type type)
        {
            if (type == typeof(Texture)) return typeof(Texture2D);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            bool plain = type == typeof(TextAsset) || type == typeof(GameObject) || type == typeof(Material) || type == typeof(Shader)
                || type == typeof(Texture2D) || type == typeof(Sprite) || type.IsSealed;
            if (type != typeof(Object) && !type.IsAbstract && (plain || (ext != ".json" && ext != ".asset"))) return type;
            if (ext != ".json" && ext != ".asset") return type == typeof(Object) ? typeof(TextAsset) : null;
            string text = System.Text.Encoding.UTF8.GetString(bundle.Read(file)).Trim().TrimStart('\uFEFF');
            if (text.Length == 0) return type == typeof(Object) ? typeof(TextAsset) : type.IsAbstract ? null : type;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text, Options))
                {
                    JsonElement r = doc.RootElement;
                    if (r.ValueKind == JsonValueKind.Object)
                    {
                        if (r.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String)
                        {
                            Type named = PlayerLoop.FindType(t.GetString());
                            if (named != null && type.IsAssignableFrom(named) && !named.IsAbstract) return named;
                        }
                        if (type == typeof(Object))
                        {
                            if (r.TryGetProperty("components", out _) || r.TryGetProperty("children", out _)) return typeof(GameObject);
                            if (r.TryGetProperty("shader", out _)) return typeof(Material);
                            if (r.TryGetProperty("layers", out _)) return typeof(RuntimeAnimatorController);
                        }
                    }
                }
            }
            catch (JsonException) { }
            return type == typeof(Object) ? typeof(TextAsset) : type.IsAbstract ? null : type;
        }

        static Object Make(AssetBundle bundle, string file, Type kind, string key)
        {
            string name = AssetName(file);
            byte[] bytes = bundle.Read(file);
            if (kind == typeof(TextAsset)) return Cache(bundle, key, new TextAsset(bytes, name));
            // A shader file is not read for its contents; the shader is looked up by the asset's
            // name through Shader.Find, unlike Unity, which loads the shader stored in the bundle.
            if (kind == typeof(Shader)) return Cache(bundle, key, Shader.Find(name));
            // Every texture comes out as a blank 1×1 image named after the file; its bytes are
            // read but never decoded, unlike Unity, which loads the imported pixels.
            if (kind == typeof(Texture2D)) return Cache(bundle, key, new Texture2D(1, 1) { name = name });
            if (kind == typeof(Sprite))
            {
                var tex = (Texture2D)Load(bundle, name, typeof(Texture2D)) ?? new Texture2D(1, 1) { name = name };
                // The sprite always covers the whole texture with a centred pivot, whatever rect
                // or pivot Unity's sprite import settings would have given it.
                Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                return Cache(bundle, key, sprite);
            }
            string text = System.Text.Encoding.UTF8.GetString(bytes).Trim().TrimStart('\uFEFF');
            if (text.Length == 0 || !(text.StartsWith("{")))
            {
                // Blank art: an empty placeholder of the asked type (empty mesh, blank texture ...).
                if (text.Length > 0 && (kind == typeof(GameObject) || kind == typeof(Material) || typeof(ScriptableObject).IsAssignableFrom(kind) || kind == typeof(RuntimeAnimatorController)))
                    throw new InvalidDataException("Asset " + name + " (" + kind.Name + ") is not a JSON object: " + file);
                if (kind == typeof(GameObject)) return null;
                // A file that is empty or not JSON gives an empty instance of the asked type (a
                // Standard-shader material for a Material) rather than stored asset data.
                Object blank = kind == typeof(Material) ? new Material(Shader.Find("Standard")) : (Object)ObjectCloner.CreateInstance(kind);
                blank.m_Name = name;
                if (blank is ScriptableObject so0) so0.SendCreated();
                return Cache(bundle, key, blank);
            }
            using (JsonDocument doc = JsonDocument.Parse(text, Options))
            {
                JsonElement root = doc.RootElement;
                var ctx = new Ctx { bundle = bundle, asset = name };
                if (kind == typeof(GameObject)) return BuildPrefab(root, ctx, key, name);
                if (kind == typeof(Material)) return Cache(bundle, key, BuildMaterial(root, ctx, name));
                Object obj = (Object)ObjectCloner.CreateInstance(kind);
                obj.m_Name = name;
                Cache(bundle, key, obj);
                Fill(obj, root, ctx, skipType: true);
                if (obj is ScriptableObject so) so.SendCreated();
                return obj;
            }
        }

        static Object Cache(AssetBundle bundle, string key, Object o) { bundle.m_Loaded[key] = o; return o; }

        static Material BuildMaterial(JsonElement r, Ctx ctx, string name)
        {
            string shader = r.TryGetProperty("shader", out JsonElement s) && s.ValueKind == JsonValueKind.String ? s.GetString() : "Standard";
            var m = new Material(Shader.Find(shader)) { name = name };
            if (r.TryGetProperty("color", out JsonElement c)) m.color = (Color)ReadValue(c, typeof(Color), ctx);
            if (r.TryGetProperty("floats", out JsonElement fl) && fl.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in fl.EnumerateObject()) m.SetFloat(p.Name, (float)p.Value.GetDouble());
            if (r.TryGetProperty("colors", out JsonElement cl) && cl.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in cl.EnumerateObject()) m.SetColor(p.Name, (Color)ReadValue(p.Value, typeof(Color), ctx));
            if (r.TryGetProperty("vectors", out JsonElement vl) && vl.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in vl.EnumerateObject()) m.SetVector(p.Name, (Vector4)ReadValue(p.Value, typeof(Vector4), ctx));
            if (r.TryGetProperty("textures", out JsonElement tl) && tl.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in tl.EnumerateObject())
                    m.SetTexture(p.Name, p.Value.ValueKind == JsonValueKind.String ? (Texture)Load(ctx.bundle, p.Value.GetString(), typeof(Texture)) : null);
            return m;
        }

        // ---------------- prefabs ----------------
        static GameObject BuildPrefab(JsonElement root, Ctx ctx, string key, string name)
        {
            var pending = new List<KeyValuePair<Component, JsonElement>>();
            GameObject go = BuildNode(root, null, ctx, pending, name);
            go.m_Building = true;
            go.m_IsPrefabAsset = true;
            Cache(ctx.bundle, key, go);
            ctx.prefabRoot = go;
            foreach (var p in pending) Fill(p.Key, p.Value, ctx, skipType: false);
            go.m_Building = false;
            return go;
        }

        static GameObject BuildNode(JsonElement e, Transform parent, Ctx ctx, List<KeyValuePair<Component, JsonElement>> pending, string defaultName)
        {
            string name = e.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : defaultName;
            var go = new GameObject(name, true);
            go.m_Building = true;
            if (parent != null) go.m_Transform.SetParentInternal(parent);
            if (e.TryGetProperty("active", out JsonElement a)) go.m_ActiveSelf = a.ValueKind != JsonValueKind.False;
            if (e.TryGetProperty("layer", out JsonElement l)) go.m_Layer = l.ValueKind == JsonValueKind.Number ? l.GetInt32() : LayerByName(l.GetString());
            if (e.TryGetProperty("tag", out JsonElement tg) && tg.ValueKind == JsonValueKind.String) go.m_Tag = tg.GetString();
            Transform t = go.m_Transform;
            if (e.TryGetProperty("position", out JsonElement p)) t.m_LocalPosition = (Vector3)ReadValue(p, typeof(Vector3), ctx);
            if (e.TryGetProperty("rotation", out JsonElement r))
            {
                int count = r.ValueKind == JsonValueKind.Array ? r.GetArrayLength() : 3;
                t.m_LocalRotation = count == 4 ? (Quaternion)ReadValue(r, typeof(Quaternion), ctx) : Quaternion.Euler((Vector3)ReadValue(r, typeof(Vector3), ctx));
            }
            if (e.TryGetProperty("scale", out JsonElement s)) t.m_LocalScale = s.ValueKind == JsonValueKind.Number ? Vector3.one * (float)s.GetDouble() : (Vector3)ReadValue(s, typeof(Vector3), ctx);
            if (e.TryGetProperty("components", out JsonElement comps) && comps.ValueKind == JsonValueKind.Array)
            {
                var claimed = new HashSet<Component>();
                foreach (JsonElement ce in comps.EnumerateArray())
                {
                    string typeName = ce.ValueKind == JsonValueKind.String ? ce.GetString() : ce.TryGetProperty("type", out JsonElement tn) ? tn.GetString() : null;
                    Type type = PlayerLoop.FindType(typeName ?? "");
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                        throw new InvalidDataException("Prefab " + ctx.asset + ": unknown component type '" + typeName + "' on " + name + ".");
                    Component c = go.m_Components.FirstOrDefault(x => x.GetType() == type && !claimed.Contains(x)) ?? go.AddComponent(type);
                    if (c == null) continue;
                    claimed.Add(c);
                    if (ce.ValueKind == JsonValueKind.Object)
                    {
                        if (ce.TryGetProperty("enabled", out JsonElement en) && c is Behaviour b) b.m_Enabled = en.ValueKind != JsonValueKind.False;
                        if (ce.TryGetProperty("fields", out JsonElement fields) && fields.ValueKind == JsonValueKind.Object)
                            pending.Add(new KeyValuePair<Component, JsonElement>(c, fields.Clone()));
                    }
                }
            }
            if (e.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
                foreach (JsonElement ch in children.EnumerateArray()) BuildNode(ch, t, ctx, pending, "GameObject");
            go.m_Building = false;
            return go;
        }

        static int LayerByName(string name)
        {
            Type li = PlayerLoop.FindType("LayerMask");
            MethodInfo m = li?.GetMethod("NameToLayer", BindingFlags.Public | BindingFlags.Static);
            return m != null ? (int)m.Invoke(null, new object[] { name }) : 0;
        }

        static Object ResolvePath(string path, Type type, Ctx ctx)
        {
            if (ctx.prefabRoot == null) return null;
            Transform t = ctx.prefabRoot.m_Transform;
            string rest = path.Trim('/');
            if (rest.Length > 0)
            {
                // "/mdlJak/Armature" may name the root itself first.
                string first = rest.Split('/')[0];
                t = t.Find(rest) ?? (first == ctx.prefabRoot.m_Name ? (rest.Length == first.Length ? t : t.Find(rest.Substring(first.Length + 1))) : null);
            }
            if (t == null) throw new InvalidDataException("Prefab " + ctx.asset + ": no child at path '" + path + "'.");
            if (type == typeof(GameObject)) return t.m_GameObject;
            if (type == typeof(Transform) || type == typeof(Object) || type == typeof(Component)) return type == typeof(Object) ? (Object)t.m_GameObject : t;
            Component c = t.m_GameObject.GetComponent(type);
            if (c == null) throw new InvalidDataException("Prefab " + ctx.asset + ": no " + type.Name + " on '" + path + "'.");
            return c;
        }

        // ---------------- field values ----------------
        internal static object FromJson(string json, Type type)
        {
            using (JsonDocument doc = JsonDocument.Parse(json, Options))
                return ReadValue(doc.RootElement, type, new Ctx { asset = "json" });
        }

        static readonly Dictionary<Type, Dictionary<string, FieldInfo>> s_Fields = new Dictionary<Type, Dictionary<string, FieldInfo>>();
        static Dictionary<string, FieldInfo> FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var d)) return d;
                d = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral || f.IsStatic) continue;
                        // Fields are chosen here as public, marked SerializeField, or declared in
                        // the engine's own assembly; unlike Unity's serializer, nothing here
                        // requires the field's type to be marked Serializable.
                        bool ok = f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.DeclaringType.Assembly == typeof(Object).Assembly;
                        if (!ok) continue;
                        string key = f.Name;
                        if (key.StartsWith("<") && key.Contains(">k__BackingField")) key = key.Substring(1, key.IndexOf('>') - 1);
                        if (!d.ContainsKey(key)) d[key] = f;
                    }
                return s_Fields[type] = d;
            }
        }

        static void Fill(object target, JsonElement obj, Ctx ctx, bool skipType)
        {
            if (obj.ValueKind != JsonValueKind.Object) throw new InvalidDataException(ctx.asset + ": expected a JSON object for " + target.GetType().Name + ".");
            var fields = FieldsOf(target.GetType());
            foreach (JsonProperty p in obj.EnumerateObject())
            {
                if (skipType && p.NameEquals("type") && !fields.ContainsKey("type")) continue;
                if (!fields.TryGetValue(p.Name, out FieldInfo f))
                    f = fields.FirstOrDefault(kv => string.Equals(kv.Key, p.Name, StringComparison.OrdinalIgnoreCase)).Value;
                if (f != null) { f.SetValue(target, ReadValue(p.Value, f.FieldType, ctx)); continue; }
                // A JSON key with no matching field falls back to a writable property's setter,
                // which Unity's serializer never calls when it loads an asset.
                PropertyInfo prop = target.GetType().GetProperty(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                {
                    prop.SetValue(target, ReadValue(p.Value, prop.PropertyType, ctx));
                    continue;
                }
                if (target is Object) Console.WriteLine("[assets] warning: " + ctx.asset + ": " + target.GetType().Name + " has no field '" + p.Name + "'");
            }
        }

        static float F(JsonElement e) => e.ValueKind == JsonValueKind.Number ? (float)e.GetDouble()
            : e.ValueKind == JsonValueKind.String && e.GetString() is string s ? (s == "Infinity" ? float.PositiveInfinity : s == "-Infinity" ? float.NegativeInfinity : s == "NaN" ? float.NaN : float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)) : 0f;

        static float[] Numbers(JsonElement e, string[] keys)
        {
            var r = new float[keys.Length];
            if (e.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (JsonElement x in e.EnumerateArray()) { if (i < r.Length) r[i] = F(x); i++; }
            }
            else if (e.ValueKind == JsonValueKind.Object)
                for (int i = 0; i < keys.Length; i++) if (e.TryGetProperty(keys[i], out JsonElement x)) r[i] = F(x);
            return r;
        }

        static readonly string[] XYZW = { "x", "y", "z", "w" }, RGBA = { "r", "g", "b", "a" };

        static object ReadValue(JsonElement e, Type type, Ctx ctx)
        {
            if (e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            Type nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null) return ReadValue(e, nullable, ctx);
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0;
            if (type.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, e.GetInt64());
                if (e.ValueKind == JsonValueKind.Array)
                {
                    long bits = 0;
                    foreach (JsonElement x in e.EnumerateArray()) bits |= Convert.ToInt64(ReadValue(x, type, ctx));
                    return Enum.ToObject(type, bits);
                }
                return Enum.Parse(type, e.GetString().Replace('|', ','), true);
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (type == typeof(float)) return F(e);
                if (type == typeof(double)) return e.ValueKind == JsonValueKind.Number ? e.GetDouble() : (double)F(e);
                if (type == typeof(char)) return e.GetString()[0];
                return Convert.ChangeType(e.ValueKind == JsonValueKind.Number ? (e.TryGetInt64(out long li) ? (object)li : e.GetDouble()) : e.GetString(), type, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (type == typeof(Vector2)) { var v = Numbers(e, XYZW); return new Vector2(v[0], v[1]); }
            if (type == typeof(Vector3)) { var v = Numbers(e, XYZW); return new Vector3(v[0], v[1], v[2]); }
            if (type == typeof(Vector4)) { var v = Numbers(e, XYZW); return new Vector4(v[0], v[1], v[2], v[3]); }
            if (type == typeof(Quaternion))
            {
                if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 3) { var v = Numbers(e, XYZW); return Quaternion.Euler(v[0], v[1], v[2]); }
                var q = Numbers(e, XYZW); return new Quaternion(q[0], q[1], q[2], q[3]);
            }
            if (type == typeof(Color))
            {
                var c = Numbers(e, RGBA);
                int n = e.ValueKind == JsonValueKind.Array ? e.GetArrayLength() : (e.TryGetProperty("a", out _) ? 4 : 3);
                return new Color(c[0], c[1], c[2], n >= 4 ? c[3] : 1f);
            }
            if (type == typeof(Color32)) { var c = Numbers(e, RGBA); return new Color32((byte)c[0], (byte)c[1], (byte)c[2], (byte)c[3]); }
            if (typeof(Object).IsAssignableFrom(type)) return ReadReference(e, type, ctx);
            if (type.IsArray)
            {
                Type et = type.GetElementType();
                if (e.ValueKind != JsonValueKind.Array) throw new InvalidDataException(ctx.asset + ": expected an array for " + type.Name + ".");
                var items = e.EnumerateArray().Select(x => ReadValue(x, et, ctx)).ToList();
                Array arr = Array.CreateInstance(et, items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement x in e.EnumerateArray()) list.Add(ReadValue(x, et, ctx));
                return list;
            }
            // Dictionaries keyed by string are filled from JSON objects here, although Unity's
            // serializer does not store Dictionary fields at all.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>) && type.GetGenericArguments()[0] == typeof(string))
            {
                var dict = (IDictionary)Activator.CreateInstance(type);
                Type vt = type.GetGenericArguments()[1];
                foreach (JsonProperty p in e.EnumerateObject()) dict[p.Name] = ReadValue(p.Value, vt, ctx);
                return dict;
            }
            if (e.ValueKind == JsonValueKind.Object)
            {
                Type concrete = type;
                // A "type" key picks a subclass for a plain nested object, while Unity keeps a
                // field's declared type unless the field is marked SerializeReference.
                if (e.TryGetProperty("type", out JsonElement tn) && tn.ValueKind == JsonValueKind.String && !FieldsOf(type).ContainsKey("type"))
                {
                    Type named = PlayerLoop.FindType(tn.GetString());
                    if (named != null && type.IsAssignableFrom(named)) concrete = named;
                }
                object o = ObjectCloner.CreateInstance(concrete);
                Fill(o, e, ctx, skipType: true);
                return o;
            }
            throw new InvalidDataException(ctx.asset + ": cannot read " + e.ValueKind + " as " + type.Name + ".");
        }

        static Object ReadReference(JsonElement e, Type type, Ctx ctx)
        {
            if (e.ValueKind == JsonValueKind.String)
            {
                string s = e.GetString();
                if (string.IsNullOrEmpty(s)) return null;
                if (s.StartsWith("/") && ctx.prefabRoot != null) return ResolvePath(s, type, ctx);
                Object asset = ctx.bundle != null ? Load(ctx.bundle, s, type == typeof(Object) ? typeof(Object) : type) : null;
                if (asset == null && type == typeof(AnimationClip)) return AnimationClip.Named(s);
                if (asset == null && type == typeof(Shader)) return Shader.Find(s);
                if (asset == null && ctx.bundle != null)
                    Console.WriteLine("[assets] warning: " + ctx.asset + ": referenced " + type.Name + " '" + s + "' is not in the bundle; left null.");
                return asset;
            }
            if (e.ValueKind == JsonValueKind.Object && !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                // An inline object (e.g. a StateMachineBehaviour or a small ScriptableObject).
                Type concrete = type;
                if (e.TryGetProperty("type", out JsonElement tn) && tn.ValueKind == JsonValueKind.String)
                {
                    Type named = PlayerLoop.FindType(tn.GetString());
                    if (named != null && type.IsAssignableFrom(named)) concrete = named;
                }
                if (concrete.IsAbstract) throw new InvalidDataException(ctx.asset + ": inline " + type.Name + " needs a concrete \"type\".");
                var o = (Object)ObjectCloner.CreateInstance(concrete);
                if (e.TryGetProperty("name", out JsonElement nm) && nm.ValueKind == JsonValueKind.String) o.m_Name = nm.GetString();
                // Either the fields themselves or, like a prefab component, { "type": ..., "fields": { ... } }.
                if (e.TryGetProperty("fields", out JsonElement inner) && inner.ValueKind == JsonValueKind.Object && !FieldsOf(concrete).ContainsKey("fields"))
                    Fill(o, inner, ctx, skipType: true);
                else Fill(o, e, ctx, skipType: true);
                if (o is ScriptableObject so) so.SendCreated();
                return o;
            }
            throw new InvalidDataException(ctx.asset + ": cannot read " + e.ValueKind + " as a reference to " + type.Name + ".");
        }
    }
}
