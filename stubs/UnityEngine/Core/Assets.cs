// Stand-in for the host: the Unity engine's asset types (TextAsset, AssetBundle and its requests,
// AsyncOperation) over the plain-form bundle folder described in README.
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
        public override string ToString() => text;
    }

    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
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
                Debug.LogError("AssetBundle.LoadFromFile: no bundle folder at " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            if (s_Open.Any(b => b && b.m_Folder == full))
            {
                Debug.LogError("AssetBundle.LoadFromFile: " + path + " is already open as another bundle.");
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

        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            ThrowIfDestroyed();
            if (name == null) throw new ArgumentNullException(nameof(name));
            return AssetLoader.Load(this, name, type);
        }
    }

    public static partial class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("JsonUtility.FromJson: can't make a new " + type.Name + " from JSON, as it is an engine object.");
            return AssetLoader.FromJson(json, type);
        }
    }
}
