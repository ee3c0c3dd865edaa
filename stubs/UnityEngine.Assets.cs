// Stand-in for the Unity engine: assets, asset bundles and rendering state. An asset bundle file
// is a zip archive whose entries are its assets; nothing is drawn, the state is only kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public byte[] bytes { get; private set; }

        public string text
        {
            get { return System.Text.Encoding.UTF8.GetString(bytes); }
        }

        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Reads the size from a PNG's header; false for other data.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity also decodes JPG data and fills in the pixels; here anything but a PNG header
            // gives false, and the texture keeps its old size.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The texture and pivot are dropped and only the rect is kept, unlike Unity, whose
            // sprite keeps both.
            return new Sprite { rect = rect };
        }
    }

    public class Font : Object
    {
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                int id;
                if (!s_ids.TryGetValue(name, out id))
                    s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> m_values = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader { get; private set; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return Get("_MainTex_ST", Vector2.zero); }
            set { m_values["_MainTex_ST"] = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        T Get<T>(string name, T fallback)
        {
            object value;
            return m_values.TryGetValue(name, out value) ? (T)value : fallback;
        }

        public void SetTexture(string name, Texture value) { m_values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void SetColor(string name, Color value) { m_values[name] = value; }
        public Color GetColor(string name) { return Get(name, default(Color)); }
        public void SetInt(string name, int value) { m_values[name] = value; }
        public int GetInt(string name) { return Get(name, 0); }
        public void SetFloat(string name, float value) { m_values[name] = value; }
        public float GetFloat(string name) { return Get(name, 0f); }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_keywords.Contains(keyword); }

        protected override Object Clone()
        {
            Material clone = (Material)base.Clone();
            clone.m_values = new Dictionary<string, object>(m_values);
            clone.m_keywords = new HashSet<string>(m_keywords);
            return clone;
        }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> m_values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) { m_values[nameID] = value; }
        public Color GetColor(int nameID) { object v; return m_values.TryGetValue(nameID, out v) ? (Color)v : default(Color); }
        public void SetFloat(int nameID, float value) { m_values[nameID] = value; }
        public float GetFloat(int nameID) { object v; return m_values.TryGetValue(nameID, out v) ? (float)v : 0f; }
    }

    public class Renderer : Component
    {
        Material m_material;
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        /// <summary>Host side: the material that the renderer shares with others.</summary>
        public Material sharedMaterial { get; set; } = new Material(null);

        /// <summary>The renderer's own copy, made on first read.</summary>
        public Material material
        {
            get
            {
                // Instantiate names the copy with "(Clone)", where Unity names a renderer's own
                // material with "(Instance)".
                if (m_material == null)
                    sharedMaterial = m_material = Object.Instantiate(sharedMaterial);
                return m_material;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.m_values = new Dictionary<int, object>(m_block.m_values);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block.m_values = new Dictionary<int, object>(properties.m_values);
        }
    }

    public class Mesh : Object
    {
        public Vector2[] uv { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; } = new Mesh();
    }

    public static class Resources
    {
        /// <summary>The file dataPath/Resources/path.* as a TextAsset; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string folder = Path.Combine(Application.dataPath, "Resources");
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            // Only a TextAsset comes back, so any other T gives null, and the folders in path are
            // dropped in favour of the first file of that name directly in Resources; Unity loads
            // any asset type by its full path under every Resources folder.
            return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = path } as T;
        }

        /// <summary>
        /// Does nothing here, while Unity frees the asset from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal int m_doneFrame = Time.frameCount + 1;

        public bool isDone
        {
            get { return Time.frameCount >= m_doneFrame; }
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundle : Object
    {
        Dictionary<string, byte[]> m_entries;
        readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        /// <summary>Null when the file is missing or is no archive.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path), m_entries = new Dictionary<string, byte[]>() };
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        using (MemoryStream data = new MemoryStream())
                        {
                            entry.Open().CopyTo(data);
                            bundle.m_entries[entry.FullName] = data.ToArray();
                        }
                    }
                    return bundle;
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>Done a frame later.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
        }

        string Find(string name)
        {
            return m_entries.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                ?? m_entries.Keys.FirstOrDefault(key => string.Equals(Path.ChangeExtension(key, null), name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        /// <summary>A TextAsset gets the entry's bytes, a Texture2D its image, any other type is a
        /// plain object named after the entry. The same asset is handed out each time.</summary>
        public Object LoadAsset(string name, Type type)
        {
            string key = Find(name);
            if (key == null)
                return null;
            Object asset;
            if (!m_loaded.TryGetValue(key, out asset) || !type.IsInstanceOfType(asset))
            {
                if (type == typeof(TextAsset))
                    asset = new TextAsset(m_entries[key]);
                else if (type == typeof(Texture2D))
                {
                    Texture2D texture = new Texture2D(2, 2);
                    texture.LoadImage(m_entries[key]);
                    asset = texture;
                }
                else
                    asset = (Object)Activator.CreateInstance(type, true);
                asset.name = Path.ChangeExtension(key, null);
                m_loaded[key] = asset;
            }
            return asset;
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            return new AssetBundleRequest { asset = LoadAsset(name, type) };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            // Each entry gives a T made as LoadAsset makes it, whatever the entry holds, whereas
            // Unity returns only the bundle's assets of that type.
            return m_entries.Keys.Select(key => LoadAsset<T>(key)).ToArray();
        }

        /// <summary>With true, the assets loaded from the bundle are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_loaded.Values)
                    DestroyImmediate(asset);
            }
            DestroyImmediate(this);
        }
    }
}
