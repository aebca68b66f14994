// Stand-in for the host: the Unity engine's shaders, materials, material property blocks,
// textures, render textures and sprites. Property values are stored by id; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum ColorSpace { Linear = 1 }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>(StringComparer.Ordinal);

        /// <summary>Property names this shader declares (a material using it "has" them).</summary>
        public string[] properties = new string[0];

        /// <summary>A stable id per property name, counted from 1.</summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { idNames.Add(name); ids[name] = id = idNames.Count; }
            return id;
        }

        /// <summary>The shader of that name (one object per name, made on first request).</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name yields a shader here, with no properties declared; Unity's
            // Shader.Find returns null when no shader of that name exists.
            if (string.IsNullOrEmpty(name)) return null;
            if (!byName.TryGetValue(name, out Shader shader) || !shader) byName[name] = shader = new Shader { name = name };
            return shader;
        }

        internal bool Declares(int id) { foreach (string p in properties ?? new string[0]) if (PropertyToID(p) == id) return true; return false; }
    }

    /// <summary>Property values keyed by shader property id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed partial class PropertyStore
    {
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        internal bool Has(int id) => Floats.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id);
        internal bool Empty => Floats.Count == 0 && Vectors.Count == 0 && Textures.Count == 0;
        internal void Clear() { Floats.Clear(); Vectors.Clear(); Textures.Clear(); }
        internal void CopyFrom(PropertyStore other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in other.Textures) Textures[p.Key] = p.Value;
        }
    }

    public partial class Material : Object
    {
        internal PropertyStore store = new PropertyStore();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        private Material() { }
        /// <summary>A copy of the source's shader, values and queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            store.CopyFrom(source.store);
        }

        /// <summary>
        /// A value set on the material also makes this true here; Unity's Material.HasProperty asks
        /// only whether the material's shader has the property.
        /// </summary>
        public bool HasProperty(int nameID) => store.Has(nameID) || shader && shader.Declares(nameID);

        public void SetFloat(int nameID, float value) => store.Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => store.Vectors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => store.Vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : default;

        public void SetVector(int nameID, Vector4 value) => store.Vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => store.Textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => store.Textures.TryGetValue(nameID, out Texture t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Color color { set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); }

        /// <summary>
        /// Keywords are dropped here; Unity enables the keyword on the material so the matching
        /// shader variant is used.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly PropertyStore store = new PropertyStore();

        public bool isEmpty => store.Empty;
        public void Clear() => store.Clear();

        public bool HasProperty(int nameID) => store.Has(nameID);

        public void SetFloat(int nameID, float value) => store.Floats[nameID] = value;
        public void SetColor(int nameID, Color value) => store.Vectors[nameID] = value;
        public Color GetColor(int nameID) => store.Vectors.TryGetValue(nameID, out Vector4 v) ? (Color)v : default;
        public void SetVector(int nameID, Vector4 value) => store.Vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => store.Textures[nameID] = value;
        public Texture GetTexture(int nameID) => store.Textures.TryGetValue(nameID, out Texture t) ? t : null;
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; } = 1;
        public virtual int height { get; set; } = 1;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); format = textureFormat;
        }
        /// <summary>A blank 1×1 texture (the bundle's placeholder art).</summary>
        public Texture2D() : this(1, 1) { }
    }

    public partial class RenderTexture : Texture
    {
        private bool created;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Only a flag is set and success is always reported; Unity allocates the texture on the
        /// GPU when it is created, and that can fail.
        /// </summary>
        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() => created = false;
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored exactly as passed, and pixelsPerUnit is ignored; Unity takes the
        /// pivot relative to the rect but reports Sprite.pivot in pixels.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    public static partial class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static partial class QualitySettings
    {
        /// <summary>
        /// Always Linear here, whereas Unity reports the colour space chosen in the project
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Linear;
    }
}
