// Stand-in for Unity's rendering types (UnityEngine.CoreModule): renderers, materials, shaders, property blocks, lights,
// cameras, LOD groups, Graphics/GL, SystemInfo. Nothing is drawn; values set are held and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers, materials and property blocks keep set values in arrays and in dictionaries keyed
    /// by property name, and Shader maps integer property IDs back to those names. Bounds come from
    /// a mesh or an explicit local box turned into a world box. Camera matrices and point
    /// conversions are built from the transform and the clip settings.
    /// </summary>
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }
    public enum LineAlignment { View, Local, TransformZ = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public partial class Renderer
    {
        Material[] m_materials = new Material[0];
        bool m_instanced;
        MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity reports true while any camera sees the renderer, but here isVisible is always
        /// false.
        /// </summary>
        public bool isVisible => false;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_instanced = true; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; m_instanced = true; } }
        void Instance()
        {
            if (m_instanced) return; m_instanced = true;
            for (int i = 0; i < m_materials.Length; i++) if (m_materials[i] != null) { var m = new Material(m_materials[i]); m.name = m_materials[i].name + " (Instance)"; m_materials[i] = m; }
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(m_block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_block = new MaterialPropertyBlock(); m_block.CopyFrom(properties); }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds { get => m_localBounds ?? BoundsMesh?.bounds ?? default; set => m_localBounds = value; }
        Bounds? m_localBounds;
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = transform.localToWorldMatrix; var c = lb.center; var e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }

    public partial class MeshFilter
    {
        Mesh m_mesh; bool m_instanced;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_instanced = false; } }
        public Mesh mesh
        {
            get { if (!m_instanced && m_mesh != null) { var n = Object.Instantiate(m_mesh); n.name = m_mesh.name + " Instance"; m_mesh = n; m_instanced = true; } return m_mesh; }
            set { m_mesh = value; m_instanced = true; }
        }
    }

    public partial class SkinnedMeshRenderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public partial class LineRenderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public partial class TrailRenderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        /// <summary>
        /// Unity records a trail as the object moves, but here positionCount is always 0 and Clear
        /// does nothing.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }

    public partial class Material
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        readonly Dictionary<string, string> m_tags = new Dictionary<string, string>();
        int m_renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; }
        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : shader != null ? shader.renderQueue : 2000; set => m_renderQueue = value; }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); if (value != null) foreach (var k in value) m_keywords.Add(k); } }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
        public void SetOverrideTag(string tag, string val) { m_tags[tag] = val; }
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_props.Clear(); foreach (var kv in mat.m_props) m_props[kv.Key] = kv.Value;
            m_keywords.Clear(); m_keywords.UnionWith(mat.m_keywords); m_renderQueue = mat.m_renderQueue;
        }
        /// <summary>
        /// Unity answers HasProperty from the shader, but here both overloads always return true,
        /// even for names that were never set.
        /// </summary>
        public bool HasProperty(string name) { return true; }
        public bool HasProperty(int nameID) { return true; }
        T Get<T>(string n, T def) { return m_props.TryGetValue(n, out var v) && v is T t ? t : def; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void SetColor(string name, Color value) { m_props[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
        public Color GetColor(string name) { return m_props.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : Color.white : Color.white; }
        public Color GetColor(int nameID) { return GetColor(Shader.IDToName(nameID)); }
        public void SetFloat(string name, float value) { m_props[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToName(nameID), value); }
        public float GetFloat(string name) { return m_props.TryGetValue(name, out var v) ? v is float f ? f : v is int i ? i : 0 : 0; }
        public float GetFloat(int nameID) { return GetFloat(Shader.IDToName(nameID)); }
        public void SetInt(string name, int value) { m_props[name] = (float)value; }
        public void SetInt(int nameID, int value) { SetInt(Shader.IDToName(nameID), value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetInteger(string name, int value) { SetInt(name, value); }
        public int GetInteger(string name) { return GetInt(name); }
        public void SetFloatArray(string name, float[] values) { m_props[name] = values == null ? null : (float[])values.Clone(); }
        public void SetFloatArray(string name, List<float> values) { m_props[name] = values?.ToArray(); }
        public void SetVector(string name, Vector4 value) { m_props[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(Shader.IDToName(nameID), value); }
        public Vector4 GetVector(string name) { return m_props.TryGetValue(name, out var v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : Vector4.zero : Vector4.zero; }
        public Vector4 GetVector(int nameID) { return GetVector(Shader.IDToName(nameID)); }
        public void SetTexture(string name, Texture value) { m_props[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.IDToName(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public Texture GetTexture(int nameID) { return GetTexture(Shader.IDToName(nameID)); }
        public void SetTextureOffset(string name, Vector2 value) { m_props[name + "_ST.offset"] = value; }
        public Vector2 GetTextureOffset(string name) { return Get(name + "_ST.offset", Vector2.zero); }
        public void SetTextureScale(string name, Vector2 value) { m_props[name + "_ST.scale"] = value; }
        public Vector2 GetTextureScale(string name) { return Get(name + "_ST.scale", Vector2.one); }
    }

    public partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        internal void CopyFrom(MaterialPropertyBlock o) { m_props.Clear(); if (o != null) foreach (var kv in o.m_props) m_props[kv.Key] = kv.Value; }
        public void Clear() { m_props.Clear(); }
        public void SetColor(string name, Color value) { m_props[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.IDToName(nameID), value); }
        public Color GetColor(string name) { return m_props.TryGetValue(name, out var v) && v is Color c ? c : default; }
        public void SetFloat(string name, float value) { m_props[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(Shader.IDToName(nameID), value); }
        public float GetFloat(string name) { return m_props.TryGetValue(name, out var v) && v is float f ? f : 0; }
        public float GetFloat(int nameID) { return GetFloat(Shader.IDToName(nameID)); }
        public void SetVector(string name, Vector4 value) { m_props[name] = value; }
        public Vector4 GetVector(string name) { return m_props.TryGetValue(name, out var v) && v is Vector4 w ? w : default; }
        public void SetTexture(string name, Texture value) { m_props[name] = value; }
        public Texture GetTexture(string name) { return m_props.TryGetValue(name, out var v) ? v as Texture : null; }
    }

    public partial class Shader
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<string> s_names = new List<string>();
        public int renderQueue { get; internal set; } = 2000;
        /// <summary>
        /// Unity returns null when no shader of that name is available. Here any non-empty name
        /// yields a shader, made on first request and reused afterwards.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || !s) s_shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
        /// <summary>
        /// IDs here are handed out in order starting at 1: the first new name gets 1, the next 2.
        /// IDToName reverses this and turns an unknown ID into "#" followed by the number, so
        /// values set by such an ID land under that key.
        /// </summary>
        public static int PropertyToID(string name) { if (!s_ids.TryGetValue(name, out var id)) { id = s_names.Count + 1; s_ids[name] = id; s_names.Add(name); } return id; }
        internal static string IDToName(int id) { return id > 0 && id <= s_names.Count ? s_names[id - 1] : "#" + id; }
        /// <summary>
        /// Unity lists the shader's properties, but here the count is always 0 and GetPropertyName
        /// always throws.
        /// </summary>
        public int GetPropertyCount() { return 0; }
        public string GetPropertyName(int propertyIndex) { throw new ArgumentOutOfRangeException(nameof(propertyIndex)); }
        /// <summary>
        /// Unity sets or clears a global shader keyword, but here both calls do nothing.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public partial class Light
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public Texture cookie { get; set; }
    }

    public partial class Camera
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Unity's current is the camera that is rendering right now. Here it is always the same as
        /// main.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Unity lets aspect be overridden, but the setter here ignores the value, so aspect always
        /// follows the pixel size.
        /// </summary>
        public float aspect { get => (float)pixelWidth / pixelHeight; set { } }
        public void Render() { }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        /// <summary>
        /// Unity accepts a custom projection matrix, but the setter here ignores it, so the matrix
        /// is always rebuilt from the orthographic or perspective settings.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get => orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set { }
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = worldToCameraMatrix.MultiplyPoint3x4(p); var c = projectionMatrix * new Vector4(v.x, v.y, v.z, 1);
            var w = c.w == 0 ? 1e-6f : c.w;
            return new Vector3(c.x / w * 0.5f + 0.5f, c.y / w * 0.5f + 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            var near = inv.MultiplyPoint(new Vector3(p.x * 2 - 1, p.y * 2 - 1, -1)); var far = inv.MultiplyPoint(new Vector3(p.x * 2 - 1, p.y * 2 - 1, 1));
            var dir = (far - near).normalized; var cam = transform.position; var fwd = transform.forward;
            var along = Vector3.Dot(dir, fwd); return along <= 0 ? near : cam + dir * (p.z / along);
        }
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
    }

    public partial class LODGroup
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public LODFadeMode fadeMode { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() { return (LOD[])m_lods.Clone(); }
        public void SetLODs(LOD[] lods) { m_lods = (LOD[])lods.Clone(); }
        /// <summary>
        /// In Unity this recomputes size and the reference point from the renderers, but here it
        /// does nothing.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { }
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat = null) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null) { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public static void LoadPixelMatrix() { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Unity reports the device actually in use, but here the value is always Vulkan.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public static class ColorUtility
    {
        static string H(float f) { return ((int)Math.Round(Mathf.Clamp01(f) * 255)).ToString("X2"); }
        public static string ToHtmlStringRGB(Color c) { return H(c.r) + H(c.g) + H(c.b); }
        public static string ToHtmlStringRGBA(Color c) { return H(c.r) + H(c.g) + H(c.b) + H(c.a); }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] != '#')
            {
                // Unity accepts more color names than the few matched here. Any other name returns
                // false, leaving the color black.
                switch (s.ToLowerInvariant())
                {
                    case "red": color = Color.red; return true; case "green": color = Color.green; return true; case "blue": color = Color.blue; return true;
                    case "white": color = Color.white; return true; case "black": color = Color.black; return true; case "yellow": color = Color.yellow; return true;
                    case "cyan": color = Color.cyan; return true; case "magenta": color = Color.magenta; return true; case "grey": case "gray": color = Color.gray; return true;
                    default: return false;
                }
            }
            var h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
            if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CullMode { Off, Front, Back }
}
