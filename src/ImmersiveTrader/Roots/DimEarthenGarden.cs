/*
 * Turns Beehive objects that carry a DrarinorInsectProducer into insect traps, and builds their
 * visuals. Each enabled producer joins a static set, which the console listing and the spacing
 * check both read. On the owning client, the UpdateBees prefix advances a progress float and a
 * stored level in the object's ZDO through GardenRules; other clients only hide the bee effect.
 * The hover and interact prefixes change the prompt and what happens with an empty trap.
 * GardenVisual reads gzipped meshes from embedded resources, makes materials from vanilla prefabs,
 * builds the crank and soil meshes in code, and caches all of these in static fields for every
 * instance to share.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using System.Text;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;

namespace ImmersiveTrader.Roots;

public sealed class DrarinorInsectProducer : MonoBehaviour
{
    public float Radius = 3f;
    /// <summary>
    /// Chooses between flytrap planter and mosquito trap: it picks the labels and the spacing
    /// setting, and only producers of the same kind block each other.
    /// </summary>
    public bool Flies;
    /// <summary>
    /// The registry of enabled producers. Entries are checked with the Unity null test before use,
    /// so a destroyed component is skipped rather than read.
    /// </summary>
    private static readonly HashSet<DrarinorInsectProducer> Active = [];
    /// <summary>
    /// False until this client, as owner, has run one production tick since the component was
    /// enabled or since it last lost ownership. While it is false, the next tick counts zero
    /// elapsed time, so a gap spent disabled or remote earns nothing.
    /// </summary>
    internal bool ClockReady;
    /// <summary>
    /// Whether Blocked returned null on the previous owner tick. An interval earns time only when
    /// both of its ends were allowed.
    /// </summary>
    internal bool WasAllowed;

    private void OnEnable()
    {
        Active.Add(this);
        // Resetting here makes the first tick after re-enabling discard the time since the stored
        // timestamp.
        ClockReady = false;
    }

    private void OnDisable()
    {
        Active.Remove(this);
        ClockReady = false;
    }

    /// <summary>
    /// Writes one status line for each registered trap within 20 m of the local player: stored
    /// level, progress, block reason and who owns it. Traps without a valid network view are
    /// skipped.
    /// </summary>
    internal static void Nearby(Terminal terminal)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            terminal.AddString("Enter a world first.");
            return;
        }
        int count = 0;
        foreach (DrarinorInsectProducer trap in Active)
        {
            // 400 is 20 squared; comparing squared distances avoids a square root.
            if (!trap || (trap.transform.position - player.transform.position).sqrMagnitude > 400f)
            {
                continue;
            }
            ZNetView view = trap.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                continue;
            }
            ZDO zdo = view.GetZDO();
            terminal.AddString($"{(trap.Flies ? "Potted Flytrap" : "Mosquito Trap")}: {zdo.GetInt(ZDOVars.s_level, 0)}/4; {trap.Progress()}; {trap.Blocked() ?? "Working"}; {(view.IsOwner() ? "owner" : "remote owner")}");
            count++;
        }
        if (count == 0)
        {
            terminal.AddString("No traps within 20 m.");
        }
    }

    /// <summary>
    /// Reports the percentage toward the next unit and the active seconds left as mm:ss. Example: a
    /// stored product of 900 gives 900*100/1200 = 75%, and 300 seconds left prints as 05:00. The
    /// full check uses the fixed level 4.
    /// </summary>
    internal string Progress()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            return "Waiting for world";
        }
        ZDO zdo = view.GetZDO();
        if (zdo.GetInt(ZDOVars.s_level, 0) >= 4)
        {
            return "Storage full";
        }
        // The clamp keeps the percentage between 0 and 100 and the remaining time from going
        // negative.
        float value = Mathf.Clamp(zdo.GetFloat(ZDOVars.s_product, 0f), 0f, GardenRules.SecondsPerUnit);
        int remaining = Mathf.CeilToInt(GardenRules.SecondsPerUnit - value);
        return $"Next {(Flies ? "Fly" : "Needle")}: {Mathf.FloorToInt(value * 100f / GardenRules.SecondsPerUnit)}% ({(remaining / 60):00}:{(remaining % 60):00} active time left)";
    }
    /// <summary>
    /// Returns a reason the trap cannot work, or null when it can. Rain blocks every trap.
    /// Otherwise any other enabled producer of the same kind with a valid view, closer than the
    /// configured spacing, blocks it. The test works both ways, so both traps in a close pair
    /// report blocked.
    /// </summary>
    public string Blocked()
    {
        if (EnvMan.IsWet())
        {
            return Flies ? "Flies do not fly in the rain." : "Mosquitoes do not fly in the rain.";
        }
        // The configured spacing is raised to at least 0.1 m, so a zero or negative setting still
        // gives a positive distance.
        float spacing = Mathf.Max(0.1f, Flies ? RootsModule.FlytrapSpacing.Value : RootsModule.MosquitoSpacing.Value);
        foreach (DrarinorInsectProducer trap in Active)
        {
            if (!trap || trap == this || trap.Flies != Flies)
            {
                continue;
            }
            ZNetView view = trap.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                continue;
            }
            if ((trap.transform.position - transform.position).sqrMagnitude < spacing * spacing)
            {
                return Flies ? "Flytrap planters are too close together." : "Mosquito traps are too close together.";
            }
        }
        return null;
    }
}

/// <summary>
/// Replaces UpdateBees for producers only; ordinary beehives get true and run the original method.
/// </summary>
[HarmonyPatch(typeof(Beehive), "UpdateBees")]
internal static class GardenProductionPatch
{
    private static bool Prefix(Beehive __instance)
    {
        DrarinorInsectProducer producer = __instance.GetComponent<DrarinorInsectProducer>();
        if (!producer)
        {
            return true;
        }

        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
        {
            // Returning false here skips the original method even while the view is not ready, so
            // vanilla bee logic never runs on a producer.
            return false;
        }
        if (__instance.m_beeEffect)
        {
            __instance.m_beeEffect.SetActive(false);
        }
        // A non-owner never advances production. Clearing ClockReady means that when this client
        // becomes owner, the gap since another client's stored timestamp is thrown away.
        if (!view.IsOwner())
        {
            producer.ClockReady = false;
            return false;
        }
        ZDO zdo = view.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        // A missing timestamp defaults to now, so the first tick of a new object measures zero
        // seconds. The new time is stored before the elapsed time is used.
        long previous = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        int level = zdo.GetInt(ZDOVars.s_level, 0);
        bool allowed = producer.Blocked() == null;
        // ZNet time ticks are 100 ns units, converted here to seconds.
        double elapsed = System.TimeSpan.FromTicks(now - previous).TotalSeconds;
        // Example: stored product 900, 700 s elapsed, clock ready, allowed on both ticks, level 1
        // and m_maxHoney 4 give level 2 and a new product of 400.
        float product = GardenRules.Tick(zdo.GetFloat(ZDOVars.s_product, 0f), elapsed, producer.ClockReady, producer.WasAllowed, allowed, level, __instance.m_maxHoney, out int value);
        // These are set only after Tick, so this call saw the previous tick's values.
        producer.ClockReady = true;
        producer.WasAllowed = allowed;
        if (value != level)
        {
            zdo.Set(ZDOVars.s_level, value, false);
        }
        zdo.Set(ZDOVars.s_product, product);
        // False skips the original UpdateBees for producers.
        return false;
    }
}

/// <summary>
/// Pure production arithmetic with no Unity or network state.
/// </summary>
internal static class GardenRules
{
    /// <summary>
    /// Active seconds needed for one unit: 1200 s, which is 20 minutes.
    /// </summary>
    internal const float SecondsPerUnit = 1200f;

    /// <summary>
    /// Drops the elapsed time when the clock is not ready, and requires the allowed state at both
    /// ends of the interval before calling Advance.
    /// </summary>
    internal static float Tick(float progress, double elapsed, bool clockReady, bool wasAllowed, bool allowed, int level, int capacity, out int result)
    {
        return Advance(progress, clockReady ? elapsed : 0d, allowed && wasAllowed, level, capacity, out result);
    }

    /// <summary>
    /// Adds elapsed seconds to progress, turns each whole 1200 s into a level, and returns the
    /// leftover. Example: progress 900, elapsed 700, level 1, capacity 4: total = min(1600, 3*1200)
    /// = 1600, one unit, result 2, leftover 400. With progress 1000, elapsed 5000 and level 2,
    /// total is capped at 2400, result is 4 and 0 is returned.
    /// </summary>
    internal static float Advance(float progress, double elapsed, bool allowed, int level, int capacity, out int result)
    {
        result = level;
        if (level >= capacity)
        {
            // A full store, or a capacity of zero or less, keeps the level and resets progress to
            // 0.
            return 0f;
        }
        if (float.IsNaN(progress) || float.IsInfinity(progress) || progress < 0f)
        {
            // A NaN, infinite or negative stored float is reset to 0, so a bad ZDO value cannot
            // spread into the level.
            progress = 0f;
        }
        if (!allowed || double.IsNaN(elapsed) || double.IsInfinity(elapsed) || elapsed <= 0d)
        {
            // A blocked or empty interval keeps progress, already cleaned, so earned time is not
            // lost.
            return progress;
        }
        // The cap stops time past the last free level from being banked as leftover.
        double total = System.Math.Min(progress + elapsed, (capacity - level) * (double)SecondsPerUnit);
        int units = (int)(total / SecondsPerUnit);
        result = level + units;
        return result >= capacity ? 0f : (float)(total - units * SecondsPerUnit);
    }
}

/// <summary>
/// For producers, the hover text is only the name when the player has no access at the trap's
/// position. Otherwise it adds a use-key prompt, but only when something is stored.
/// </summary>
[HarmonyPatch(typeof(Beehive), "GetHoverText")]
internal static class GardenHoverPatch
{
    private static bool Prefix(Beehive __instance, ref string __result)
    {
        if (!__instance.GetComponent<DrarinorInsectProducer>())
        {
            return true;
        }
        if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
        {
            __result = __instance.m_name;
            return false;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        int level = view && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
        __result = Localization.instance.Localize(__instance.m_name + (level > 0 ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Tr.T("Collect") : ""));
        return false;
    }
}

/// <summary>
/// With nothing stored, a first press on a producer reports the interaction as handled and skips
/// the original method. Repeat presses, a stored level above 0 or an invalid view go to the
/// original Beehive.Interact.
/// </summary>
[HarmonyPatch(typeof(Beehive), "Interact")]
internal static class GardenInteractPatch
{
    private static bool Prefix(Beehive __instance, Humanoid character, bool repeat, ref bool __result)
    {
        if (!__instance.GetComponent<DrarinorInsectProducer>() || repeat)
        {
            return true;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || view.GetZDO().GetInt(ZDOVars.s_level, 0) > 0)
        {
            return true;
        }
        __result = true;
        return false;
    }
}

/// <summary>
/// Builds and caches meshes, materials and textures for the garden pieces. The caches are never
/// cleared, and every instance shares the same assets.
/// </summary>
internal static class GardenVisual
{
    /// <summary>
    /// A loaded mesh with one material key for each submesh, in submesh order.
    /// </summary>
    private sealed class Model
    {
        public Mesh Mesh;
        public string[] Keys;
    }
    private static readonly Dictionary<string, Model> Models = [];
    private static readonly Dictionary<string, Material> Materials = [];
    private static readonly Dictionary<string, Texture2D> Textures = [];

    /// <summary>
    /// Reads a whole embedded resource under the fixed prefix into memory, and throws when the
    /// resource is missing.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DRARINOR.GardenGeometry." + name) ?? throw new System.Exception("Missing garden resource: " + name);
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
    internal static Mesh MeshOf(string name) { return Load(name).Mesh; }
    /// <summary>
    /// Returns the cached model, or parses the gzipped mesh resource once and stores the result
    /// under its name.
    /// </summary>
    private static Model Load(string name)
    {
        if (Models.TryGetValue(name, out Model made))
        {
            return made;
        }
        using GZipStream gz = new(new MemoryStream(Resource(name + ".mesh.gz")), CompressionMode.Decompress);
        using BinaryReader r = new(gz);
        // The stream layout is a nine-byte tag, vertex count, submesh count, then positions,
        // normals and UVs as separate arrays, then per submesh a material key and triangle
        // indices.
        if (Encoding.ASCII.GetString(r.ReadBytes(9)) != "DRARINOR2")
        {
            throw new System.Exception("Unsupported garden mesh format: " + name);
        }
        // n is the vertex count and groups the submesh count. Both are read before any array is
        // sized.
        int n = r.ReadInt32();
        int groups = r.ReadInt32();
        Vector3[] v = new Vector3[n];
        Vector3[] nm = new Vector3[n];
        Vector2[] uv = new Vector2[n];
        Color[] col = new Color[n];
        for (int i = 0; i < n; i++)
        {
            v[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        for (int i = 0; i < n; i++)
        {
            nm[i] = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
        for (int i = 0; i < n; i++)
        {
            uv[i] = new(r.ReadSingle(), r.ReadSingle());
            col[i] = Color.white;
        }
        // Only model P0 is made double-sided. Its vertices are appended a second time with flipped
        // normals, and source keeps the first count for offsetting indices: with 100 vertices,
        // copy i becomes vertex 100+i.
        bool doubleSide = name == "P0";
        int source = n;
        if (doubleSide)
        {
            System.Array.Resize(ref v, n * 2); System.Array.Resize(ref nm, n * 2); System.Array.Resize(ref uv, n * 2); System.Array.Resize(ref col, n * 2);
            for (int i = 0; i < n; i++)
            {
                v[n + i] = v[i];
                nm[n + i] = -nm[i];
                uv[n + i] = uv[i];
                col[n + i] = Color.white;
            }
            n *= 2;
        }
        Mesh mesh = new() { name = "DRARINOR garden " + name };
        // 16-bit indices reach at most 65535, so larger meshes switch to 32-bit indices.
        if (n > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        mesh.vertices = v;
        mesh.normals = nm;
        mesh.uv = uv;
        mesh.colors = col;
        mesh.subMeshCount = groups;
        string[] keys = new string[groups];
        for (int g = 0; g < groups; g++)
        {
            keys[g] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
            int[] tris = new int[r.ReadInt32()];
            for (int i = 0; i < tris.Length; i++)
            {
                tris[i] = r.ReadInt32();
            }
            if (doubleSide)
            {
                int srcTris = tris.Length;
                System.Array.Resize(ref tris, srcTris * 2);
                // Each whole triangle is copied onto the duplicated vertices with two corners
                // swapped, so the back face is drawn.
                for (int i = 0; i + 2 < srcTris; i += 3)
                {
                    // same geometry, opposite winding
                    tris[srcTris + i] = tris[i] + source;
                    tris[srcTris + i + 1] = tris[i + 2] + source;
                    tris[srcTris + i + 2] = tris[i + 1] + source;
                }
            }
            mesh.SetTriangles(tris, g);
        }
        // P1 keeps its second material slot but has that submesh's triangles emptied, so nothing
        // is drawn with it.
        if (name == "P1" && groups > 1)
        {
            mesh.SetTriangles(new int[0], 1);
        }
        mesh.RecalculateBounds();
        // Tangents are computed only when the mesh has vertices.
        if (n > 0)
        {
            mesh.RecalculateTangents();
        }
        Model model = new() { Mesh = mesh, Keys = keys };
        Models.Add(name, model);
        return model;
    }
    /// <summary>
    /// Finds a material by name in a game prefab, ignoring the instance suffix, and throws when the
    /// prefab or material is missing. It returns the prefab's own shared material object.
    /// </summary>
    private static Material Vanilla(string prefab, string material)
    {
        GameObject source = PrefabManager.Instance.GetPrefab(prefab);
        if (!source)
        {
            throw new System.Exception("Vanilla prefab missing: " + prefab);
        }
        foreach (Renderer r in source.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material m in r.sharedMaterials)
            {
                if (m && m.name.Replace(" (Instance)", "") == material)
                {
                    return m;
                }
            }
        }
        throw new System.Exception("Vanilla material missing: " + prefab + "/" + material);
    }
    /// <summary>
    /// Loads a PNG once; LoadImage resizes the 2x2 placeholder. Smooth textures get bilinear
    /// filtering, clamping and anisotropy 4. The others get point filtering and repeat, which keeps
    /// their pixels sharp.
    /// </summary>
    private static Texture2D Texture(string name, bool linear = false, bool smooth = false)
    {
        if (Textures.TryGetValue(name, out Texture2D tex))
        {
            return tex;
        }
        tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "DRARINOR " + name };
        if (!ImageConversion.LoadImage(tex, Resource("tex_" + name + ".png")))
        {
            throw new System.Exception("Garden texture failed to load: " + name);
        }
        tex.filterMode = smooth ? FilterMode.Bilinear : FilterMode.Point;
        tex.wrapMode = smooth ? TextureWrapMode.Clamp : TextureWrapMode.Repeat; tex.anisoLevel = smooth ? 4 : 1;
        Textures.Add(name, tex);
        return tex;
    }
    /// <summary>
    /// Copies the template and sets the main texture when one is given, resetting tiling and
    /// offset. Unless keepNormal is set, it removes the normal, metallic and emission maps and
    /// turns off their keywords. Tints are set to white.
    /// </summary>
    private static Material Retexture(Material template, string name, Texture texture, bool keepNormal)
    {
        Material m = new(template) { name = name };
        if (texture)
        {
            m.SetTexture("_MainTex", texture);
        }
        m.SetTextureScale("_MainTex", Vector2.one);
        m.SetTextureOffset("_MainTex", Vector2.zero);
        if (!keepNormal)
        {
            foreach (string extra in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            {
                if (m.HasProperty(extra))
                {
                    m.SetTexture(extra, null);
                }
            }
            foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
            {
                m.DisableKeyword(keyword);
            }
        }
        foreach (string tint in new[] { "_Color", "_BaseColor" })
        {
            if (m.HasProperty(tint))
            {
                m.SetColor(tint, Color.white);
            }
        }
        return m;
    }
    /// <summary>
    /// Resolves a material key once and caches it. Plain keys map to fixed vanilla materials.
    /// Prefixed keys name a texture: c: and b: reuse the stone shader (b: loads the texture with
    /// _color appended), and a: and v: reuse the bush shader.
    /// </summary>
    private static Material Material(string key)
    {
        if (Materials.TryGetValue(key, out Material made))
        {
            return made;
        }
        Material result;
        switch (key)
        {
            case "stone":
                // Plain keys return the vanilla material itself, so a caller that tints one must
                // copy it first, as Soil does.
                result = Vanilla("stone_wall_2x1", "stone_mat");
                break;
            case "wood":
                result = Retexture(Vanilla("wood_pole", "woodpole"), "DRARINOR garden wood", null, true);
                break;
            case "straw":
                result = Vanilla("wood_roof", "straw_roof");
                break;
            case "straw_a":
                result = Vanilla("wood_roof", "straw_roof_alpha");
                break;
            case "dark":
                result = Vanilla("darkwood_beam", "DarkWood_mat");
                break;
            case "g:glow":
                result = new(Shader.Find("Sprites/Default")) { name = "DRARINOR garden glow", color = new(1f, 0.2f, 0.05f, 0.85f) };
                break;
            case "log":
                result = Vanilla("wood_pole_log", "logwall");
                break;
            case "iron":
                result = Vanilla("IronNails", "ironnails");
                break;
            default:
                // Substring runs before the prefix test, so a key shorter than two characters
                // throws here rather than reaching the unknown-key exception.
                string arg = key.Substring(2);
                if (key.StartsWith("c:"))
                {
                    result = Retexture(Vanilla("stone_wall_2x1", "stone_mat"), "DRARINOR garden " + arg, Texture(arg), false);
                }
                else if (key.StartsWith("a:") || key.StartsWith("v:"))
                {
                    result = Retexture(Vanilla("BlueberryBush", "Bush01"), "DRARINOR garden " + arg, Texture(arg), false);
                    // Sway and ripple are set to zero so the foliage shader holds still, and the
                    // cutoff is set to 0.5 for alpha clipping.
                    foreach (string leftover in new[] { "_SwayDistance", "_RippleDistance" })
                    {
                        if (result.HasProperty(leftover))
                        {
                            result.SetFloat(leftover, 0f);
                        }
                    }
                    if (result.HasProperty("_Cutoff"))
                    {
                        result.SetFloat("_Cutoff", 0.5f);
                    }
                }
                else if (key.StartsWith("b:"))
                {
                    result = Retexture(Vanilla("stone_wall_2x1", "stone_mat"), "DRARINOR garden " + arg, Texture(arg + "_color"), false);
                }
                else throw new System.Exception("Unknown garden material key: " + key);
                break;
        }
        Materials.Add(key, result);
        return result;
    }
    /// <summary>
    /// Attaches a model, then sets its local scale, rotation and position in that order.
    /// </summary>
    internal static GameObject PlaceModel(GameObject parent, string name, float scale, Vector3 euler, Vector3 at)
    {
        GameObject go = Attach(parent, name);
        go.transform.localScale = Vector3.one * scale;
        go.transform.localEulerAngles = euler;
        go.transform.localPosition = at;
        return go;
    }
    /// <summary>
    /// Makes a child on the parent's layer. A model with no material keys stays an empty object
    /// with no renderer. Otherwise it gets the mesh and one resolved material for each submesh.
    /// </summary>
    private static GameObject Attach(GameObject parent, string name)
    {
        Model model = Load(name);
        GameObject go = new(name)
        {
            layer = parent.layer
        };
        go.transform.SetParent(parent.transform, false);
        if (model.Keys.Length == 0)
        {
            return go;
        }
        go.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
        Material[] materials = new Material[model.Keys.Length];
        for (int i = 0; i < materials.Length; i++)
        {
            materials[i] = Material(model.Keys[i]);
        }
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return go;
    }
    /// <summary>
    /// Builds a surface of revolution from paired heights y and radii r, which must have equal
    /// length. Each ring has sides+1 vertices, so the seam is duplicated and U can run from 0 to 1.
    /// Two rings give 42 vertices and 40 triangles. Each cap adds a centre vertex and a fan.
    /// </summary>
    private static Mesh Lathe(float[] y, float[] r, bool capBottom, bool capTop, float vScale = 2)
    {
        const int sides = 20;
        List<Vector3> v = [];
        List<Vector2> uv = [];
        List<int> t = [];
        for (int i = 0; i < y.Length; i++)
        {
            for (int s = 0; s <= sides; s++)
            {
                float a = s * 2 * Mathf.PI / sides;
                v.Add(new(Mathf.Cos(a) * r[i], y[i], Mathf.Sin(a) * r[i]));
                uv.Add(new(s / (float)sides, y[i] * vScale));
            }
        }
        for (int i = 0; i < y.Length - 1; i++)
        {
            for (int s = 0; s < sides; s++)
            {
                // a is the vertex at ring i and side s; b is the same side on the next ring.
                int a = i * (sides + 1) + s, b = a + sides + 1;
                t.Add(a); t.Add(b); t.Add(a + 1);
                t.Add(a + 1); t.Add(b); t.Add(b + 1);
            }
        }
        if (capTop)
        {
            int c = v.Count, last = (y.Length - 1) * (sides + 1);
            v.Add(new(0, y[y.Length - 1], 0));
            uv.Add(new(.5f, .5f));
            for (int s = 0; s < sides; s++)
            {
                t.Add(c); t.Add(last + s + 1); t.Add(last + s);
            }
        }
        if (capBottom)
        {
            int c = v.Count;
            v.Add(new(0, y[0], 0));
            uv.Add(new(.5f, .5f));
            for (int s = 0; s < sides; s++)
            {
                t.Add(c); t.Add(s); t.Add(s + 1);
            }
        }
        Mesh mesh = new() { name = "DRARINOR lathe" };
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>
    /// Crank meshes are built once and shared; all four are assigned together, so testing
    /// crankShaft covers the rest.
    /// </summary>
    private static Mesh crankShaft, crankGrip, crankBand, crankCap;
    /// <summary>
    /// Builds a crank under a scaled root. The axis is turned 90 degrees about Z, so lathe meshes
    /// built along Y lie along X. The grip mesh spans y from -0.5 to -0.295; a second copy flipped
    /// 180 degrees covers the other end. Bands sit at ±0.295 and caps at ±0.486.
    /// </summary>
    internal static void CrankModel(GameObject parent, float scale)
    {
        if (crankShaft == null)
        {
            crankShaft = Lathe([-0.3f, 0.3f], [0.032f, 0.032f], true, true);
            crankGrip = Lathe([-0.5f, -0.492f, -0.47f, -0.43f, -0.39f, -0.35f, -0.32f, -0.295f],
                              [0f, 0.03f, 0.046f, 0.055f, 0.052f, 0.056f, 0.05f, 0.036f],
                              true, false, 3);
            crankBand = Lathe([-0.016f, -0.008f, 0.008f, 0.016f], [0.046f, 0.062f, 0.062f, 0.046f], false, false);
            crankCap = Lathe([-0.014f, -0.004f, 0.010f, 0.020f], [0.050f, 0.058f, 0.044f, 0f], true, false);
        }
        Axis a;
        GameObject root = new("crank");
        root.transform.SetParent(parent.transform, false);
        root.transform.localScale = Vector3.one * scale;
        a.axis = new GameObject("axis");
        a.axis.transform.SetParent(root.transform, false);
        a.axis.transform.localRotation = Quaternion.Euler(0, 0, 90);
        a.axis.transform.localPosition = new(0, 0.06f, 0);

        Part(crankShaft, "wood", Vector3.zero, 0f, ref a);
        Part(crankGrip, "dark", Vector3.zero, 0f, ref a);
        Part(crankGrip, "dark", Vector3.zero, 180f, ref a);
        foreach (float end in new[] { -1f, 1f })
        {
            Part(crankBand, "iron", new(0, end * 0.295f, 0), 0f, ref a);
            Part(crankCap, "iron", new(0, end * 0.486f, 0), end < 0f ? 0f : 180f, ref a);
        }
        Cube("wood", Vector3.zero, new(0.17f, 0.22f, 0.17f), ref a);
        Cube("iron", new(0, 0.075f, 0), new(0.19f, 0.03f, 0.19f), ref a);
        Cube("iron", new(0, -0.075f, 0), new(0.19f, 0.03f, 0.19f), ref a);
        foreach (float side in new[] { -1f, 1f })
        {
            foreach (float y in new[] { -1f, 1f })
            {
                GameObject pin = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed immediately, so the decoration adds no physics shapes.
                Object.DestroyImmediate(pin.GetComponent<Collider>());
                pin.transform.SetParent(a.axis.transform, false);
                pin.transform.localPosition = new(0.09f * side, 0.075f * y, 0);
                pin.transform.localScale = Vector3.one * 0.028f;
                pin.GetComponent<Renderer>().sharedMaterial = Material("iron");
            }
        }
    }
    /// <summary>
    /// Holds the rotated axis object that every crank part is parented to.
    /// </summary>
    private struct Axis
    {
        public GameObject axis;
    }
    /// <summary>
    /// Places a shared mesh under the axis, turned flip degrees about X, with the cached material
    /// for the key.
    /// </summary>
    private static GameObject Part(Mesh mesh, string key, Vector3 at, float flip, ref Axis a)
    {
        GameObject go = new("part");
        go.transform.SetParent(a.axis.transform, false);
        go.transform.localPosition = at;
        go.transform.localRotation = Quaternion.Euler(flip, 0, 0);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Material(key);
        return go;
    }
    private static GameObject Cube(string key, Vector3 at, Vector3 size, ref Axis a)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(a.axis.transform, false);
        go.transform.localPosition = at;
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = Material(key);
        return go;
    }

    private static Mesh soilMesh;
    private static Material soilMaterial;

    /// <summary>
    /// Builds the soil surface once: 44 by 18 cells (45 by 19 vertices) over 1.86 by 0.82 units.
    /// The base height is 0.335, plus a noisy mound scaled by an edge factor that ramps from 0 to 1
    /// over the outer seventh of each side. At fx = 0.05 the factor is 0.35; at the centre it is 1.
    /// The borders therefore stay at 0.335.
    /// </summary>
    internal static void Soil(GameObject parent)
    {
        if (soilMesh == null)
        {
            float hx = 0.93f, hz = 0.41f;
            List<Vector3> v = [];
            List<Vector2> uv = [];
            List<int> t = [];
            int nx = 44, nz = 18, stride = nx + 1;
            for (int j = 0; j <= nz; j++)
            {
                for (int i = 0; i <= nx; i++)
                {
                    float fx = i / (float)nx, fz = j / (float)nz;
                    float x = Mathf.Lerp(-hx, hx, fx);
                    float z = Mathf.Lerp(-hz, hz, fz);
                    float edge = Mathf.Clamp01(Mathf.Min(Mathf.Min(fx, 1 - fx), Mathf.Min(fz, 1 - fz)) * 7f);
                    // The last term is 0.035 at z = 0 and falls to 0 at the long edges, which
                    // crowns the middle.
                    float rise = 0.05f * Mathf.PerlinNoise(x * 3.1f + 7f, z * 3.1f) +
                                 0.030f * Mathf.PerlinNoise(x * 10f, z * 10f + 3f) +
                                 0.035f * (1 - Mathf.Pow(z / hz, 2));
                    v.Add(new(x, 0.335f + edge * (0.035f + rise), z));
                    uv.Add(new(x * 1.4f, z * 1.4f));
                }
            }
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    int a = j * stride + i, b = a + stride;
                    t.Add(a); t.Add(b); t.Add(a + 1);
                    t.Add(a + 1); t.Add(b); t.Add(b + 1);
                }
            }
            soilMesh = new Mesh { name = "DRARINOR planter soil" };
            soilMesh.SetVertices(v);
            soilMesh.SetUVs(0, uv);
            soilMesh.SetTriangles(t, 0);
            soilMesh.RecalculateNormals();
            soilMesh.RecalculateBounds();
        }
        if (soilMaterial == null)
        {
            // A copy of the c:dirt material, so the brown tint does not change the cached material
            // that other models share.
            soilMaterial = new Material(Material("c:dirt")) { name = "DRARINOR planter soil" };
            foreach (string s in new[] { "_Color", "_BaseColor" })
            {
                if (soilMaterial.HasProperty(s))
                {
                    soilMaterial.SetColor(s, new Color(0.72f, 0.6f, 0.52f));
                }
            }
        }
        GameObject go = new GameObject("soil") { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = soilMesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = soilMaterial;
    }

    /// <summary>
    /// Attaches model P plus the index; index 1 also gets soil. For indices 1 and 3 it attaches the
    /// trim and grown variants, hides the trim and returns [trim, grown]. Other indices return two
    /// nulls.
    /// </summary>
    internal static GameObject[] Piece(GameObject parent, int i)
    {
        Attach(parent, "P" + i);
        if (i == 1)
        {
            Soil(parent);
        }
        switch (i)
        {
            case 1:
            case 3:
                GameObject trim = Attach(parent, "P" + i + "_trim");
                GameObject ground = Attach(parent, "P" + i + "_grown");
                trim.SetActive(false);
                return [trim, ground];
            default:
                return new GameObject[2];
        }
    }
    internal static void Item(GameObject parent, int i)
    {
        Attach(parent, "I" + i);
    }
    /// <summary>
    /// Attaches a named model, hidden unless active is passed as true, and returns it so the caller
    /// can toggle it.
    /// </summary>
    internal static GameObject Extra(GameObject parent, string name, bool active = false)
    {
        GameObject go = Attach(parent, name);
        go.SetActive(active);
        return go;
    }
}
