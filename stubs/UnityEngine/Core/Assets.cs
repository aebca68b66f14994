// Stand-in for the host: the Unity engine's asset types (TextAsset, AssetBundle and its requests,
// AsyncOperation) over the plain-form bundle folder described in README/SPEC.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool m_IsDone;
        Action<AsyncOperation> m_Completed;
        public bool isDone => m_IsDone;
        public float progress => m_IsDone ? 1f : 0f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) value?.Invoke(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }
        internal void Complete()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            var c = m_Completed; m_Completed = null;
            c?.Invoke(this);
        }
    }

    public partial class TextAsset : Object
    {
        internal byte[] m_Bytes = new byte[0];
        public TextAsset() { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { m_Bytes = bytes ?? new byte[0]; m_Name = name; }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public string text
        {
            get
            {
                int start = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, start, m_Bytes.Length - start);
            }
        }
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public partial class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
        public Object[] allAssets => asset ? new[] { asset } : new Object[0];
    }

    /// <summary>
    /// A bundle opened from a folder: LoadAsset finds the file named after the asset (flat, name or
    /// name + .json/.bytes/.txt/.asset) and builds the object by the requested type (AssetLoader).
    /// </summary>
    public partial class AssetBundle : Object
    {
        internal string m_Folder;
        internal readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly List<AssetBundle> s_Open = new List<AssetBundle>();
        static readonly string[] Extensions = { ".json", ".bytes", ".txt", ".asset" };

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            if (s_Open.Any(b => b && b.m_Folder == full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { m_Folder = full, m_Name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar)) };
            s_Open.Add(bundle);
            Console.WriteLine("[assets] opened bundle folder " + full);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.Complete();
            return request;
        }

        public static AssetBundle[] GetAllLoadedAssetBundles() => s_Open.Where(b => b).ToArray();

        /// <summary>The file in the folder for an asset name, or null.</summary>
        internal string FindFile(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 && !File.Exists(Path.Combine(m_Folder, name))) name = Path.GetFileName(name ?? "");
            if (string.IsNullOrEmpty(name)) return null;
            string exact = Path.Combine(m_Folder, name);
            if (File.Exists(exact)) return exact;
            foreach (string ext in Extensions) if (File.Exists(exact + ext)) return exact + ext;
            foreach (string file in Directory.GetFiles(m_Folder))
            {
                string fn = Path.GetFileName(file);
                if (string.Equals(fn, name, StringComparison.OrdinalIgnoreCase)) return file;
                foreach (string ext in Extensions) if (string.Equals(fn, name + ext, StringComparison.OrdinalIgnoreCase)) return file;
            }
            return null;
        }

        public bool Contains(string name) => FindFile(name) != null;
        public string[] GetAllAssetNames() => Directory.GetFiles(m_Folder).Select(f => Path.GetFileName(f).ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            ThrowIfDestroyed();
            if (name == null) throw new ArgumentNullException(nameof(name));
            return AssetLoader.Load(this, name, type);
        }
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => LoadAssetAsync(name, typeof(T));
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var r = new AssetBundleRequest { asset = LoadAsset(name, type) };
            r.Complete();
            return r;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object o in m_Loaded.Values.ToArray()) if (o) PlayerLoop.DestroyNow(o);
            m_Loaded.Clear();
            s_Open.Remove(this);
            m_Destroyed = true;
        }
    }

    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return AssetLoader.FromJson(json, type);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => AssetLoader.FromJsonOverwrite(json, objectToOverwrite);
    }
}
