// Stand-in for Unity's asset types (UnityEngine.CoreModule/AssetBundleModule/TextRenderingModule/AudioModule): ScriptableObject,
// Resources, AssetBundle (assets load as blank objects of the asked type, named as asked), TextAsset, Font, AudioClip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class ScriptableObject
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var n in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = null;
                for (var t = type; t != null && m == null && t != typeof(ScriptableObject); t = t.BaseType)
                    m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                try { m?.Invoke(so, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            return so;
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live.Where(type.IsInstanceOfType).ToArray(); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path) { return Load(path, typeof(Object)); }
        /// <summary>
        /// Nothing is read from disk; the first live object of that type whose name equals the last
        /// path segment is returned, for example "UI/Icons/star" finds an object named "star".
        /// </summary>
        public static Object Load(string path, Type type) { var n = Path.GetFileName(path); return Object.Live.FirstOrDefault(o => type.IsInstanceOfType(o) && o.name == n); }
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        public static Object GetBuiltinResource(Type type, string path)
        {
            var key = type.FullName + ":" + path;
            if (!s_builtin.TryGetValue(key, out var o) || !o) s_builtin[key] = o = AssetBundle.Blank(type, Path.GetFileNameWithoutExtension(path));
            return o;
        }
        /// <summary>
        /// The operation is returned without freeing anything, unlike Unity, which unloads assets
        /// that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(); }
    }

    public partial class AssetBundle
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();
        static AssetBundle Open(string name) { var b = new AssetBundle { name = name }; s_loaded.Add(b); return b; }
        /// <summary>
        /// Only the file's existence is checked and its contents are not read; the crc overload
        /// ignores its checksum.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) { return File.Exists(path) ? Open(Path.GetFileName(path)) : null; }
        public static AssetBundle LoadFromFile(string path, uint crc) { return LoadFromFile(path); }
        public static AssetBundle LoadFromMemory(byte[] binary) { return binary == null || binary.Length == 0 ? null : Open("bundle" + s_loaded.Count).Read(binary); }
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) { return LoadFromMemory(binary); }
        public static AssetBundle LoadFromStream(Stream stream) { return stream == null ? null : Open("bundle" + s_loaded.Count).ReadStream(stream); }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() { return s_loaded.Where(b => b).ToArray(); }

        internal static Object Blank(Type type, string name)
        {
            Object o;
            if (type == typeof(Object) || type == typeof(GameObject)) o = new GameObject(name);
            else if (typeof(Component).IsAssignableFrom(type)) o = new GameObject(name).AddComponent(type);
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(1, 1);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            else if (type == typeof(Material)) o = new Material(Shader.Find("Standard"));
            else if (type == typeof(Shader)) o = Shader.Find(name);
            else if (type == typeof(TextAsset)) o = new TextAsset("");
            else if (type == typeof(Font)) o = new Font(name);
            else if (type == typeof(AudioClip)) o = AudioClip.Create(name, 1, 1, 44100, false);
            else if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
            else if (type.IsAbstract) return null;
            else
            {
                try { o = (Object)Activator.CreateInstance(type, true); }
                catch { o = (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type); o.Register(); }
            }
            if (o != null) { o.name = name; (o as Component)?.gameObject.MarkAsset(); (o as GameObject)?.MarkAsset(); }
            return o;
        }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }
        public Object LoadAsset(string name) { return LoadAsset(name, typeof(GameObject)); }
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The input asset name cannot be null or empty.");
            var shortName = Path.GetFileNameWithoutExtension(name);
            var key = type.FullName + ":" + shortName.ToLowerInvariant();
            if (m_exact) return Exact(shortName, type);
            if (!m_assets.TryGetValue(key, out var o) || !o) m_assets[key] = o = Blank(type, shortName);
            return o;
        }
        public Object[] LoadAllAssets() { return m_assets.Values.Where(o => o).ToArray(); }
        public T[] LoadAllAssets<T>() where T : Object { return m_assets.Values.OfType<T>().Where(o => o).ToArray(); }
        public Object[] LoadAllAssets(Type type) { return m_assets.Values.Where(o => o && type.IsInstanceOfType(o)).ToArray(); }
        public string[] GetAllAssetNames() { return m_assets.Values.Where(o => o).Select(o => "assets/" + o.name.ToLowerInvariant()).Distinct().ToArray(); }
        /// <summary>
        /// Always true, whereas Unity reports whether the bundle holds the named asset.
        /// </summary>
        public bool Contains(string name) { return true; }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in m_assets.Values) Object.DestroyNow(o);
            s_loaded.Remove(this); Object.DestroyNow(this);
        }
    }


    public partial class GameObject { internal void MarkAsset() { m_asset = true; } }
    public partial class Object { internal bool m_asset; }

    public partial class TextAsset
    {
        readonly byte[] m_bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => System.Text.Encoding.UTF8.GetString(m_bytes);
        public byte[] bytes => (byte[])m_bytes.Clone();
        public override string ToString() { return text; }
    }

    public partial class Font
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize => 16;
        public bool dynamic => true;
        public Material material { get; set; }
        public bool HasCharacter(char c) { return !char.IsControl(c); }
    }

    public partial class AudioClip
    {
        float[] m_data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, Math.Max(0, m_data.Length - offsetSamples * channels)));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, Math.Max(0, m_data.Length - offsetSamples * channels)));
            return true;
        }
    }
}
