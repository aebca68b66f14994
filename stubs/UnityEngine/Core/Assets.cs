// Stand-in for the host: the Unity engine's asset types (TextAsset, AssetBundle and its requests,
// AsyncOperation). The bundle file is the plain-form bundle folder packed as a zip archive (see the
// README); an asset is read from the archive's entry named after it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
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
    /// A bundle opened from its archive: LoadAsset finds the entry named after the asset (flat, name
    /// or name + .json/.bytes/.txt/.asset) and builds the object by the requested type (AssetLoader).
    /// </summary>
    public partial class AssetBundle : Object
    {
        internal string m_Path;
        readonly Dictionary<string, byte[]> m_Entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Object> m_Loaded = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly List<AssetBundle> s_Open = new List<AssetBundle>();
        static readonly string[] Extensions = { ".json", ".bytes", ".txt", ".asset" };

        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("AssetBundle.LoadFromFile: no bundle file at " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            if (s_Open.Any(b => b && b.m_Path == full))
            {
                Debug.LogError("AssetBundle.LoadFromFile: " + path + " is already open as another bundle.");
                return null;
            }
            var bundle = new AssetBundle { m_Path = full, m_Name = Path.GetFileName(full) };
            using (ZipArchive archive = ZipFile.OpenRead(full))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    var bytes = new MemoryStream();
                    using (Stream stream = entry.Open()) stream.CopyTo(bytes);
                    bundle.m_Entries[entry.FullName] = bytes.ToArray();
                }
            s_Open.Add(bundle);
            Console.WriteLine("[assets] opened bundle " + full + " (" + bundle.m_Entries.Count + " entries)");
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // The request is completed before it is returned, so isDone is already true and any
            // completion callback has run; in Unity the bundle loads in the background and the
            // request finishes on a later frame.
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.Complete();
            return request;
        }

        /// <summary>The archive's entry for an asset name, or null.</summary>
        internal string FindFile(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0 && !m_Entries.ContainsKey(name)) name = Path.GetFileName(name ?? "");
            if (string.IsNullOrEmpty(name)) return null;
            if (m_Entries.ContainsKey(name)) return name;
            foreach (string ext in Extensions) if (m_Entries.ContainsKey(name + ext)) return name + ext;
            foreach (string entry in m_Entries.Keys)
            {
                if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)) return entry;
                foreach (string ext in Extensions) if (string.Equals(entry, name + ext, StringComparison.OrdinalIgnoreCase)) return entry;
            }
            return null;
        }

        internal byte[] Read(string entry) => m_Entries[entry];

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
