using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace ObriNia.Dungeons;

/*
    The game's own water surface, borrowed straight out of its two real lakes.

    The surface is taken from the game's own water cube prefab, found in the asset register by its bundle path, or by its known asset id when the path does not match.
*/
internal static class WaterSource
{
    /* the asset ids of the water cubes, used when the register path does not match */
    private static readonly Dictionary<string, string> KnownIds = new()
    {
        { "cave", "2c28773ba13374a4f925d20ba5342343" },
        { "sunkencrypt", "0dc45e2db6b984c9c8262d480909bfaf" }
    };

    private static readonly Dictionary<string, GameObject> cache = new();
    private static readonly HashSet<string> failed = new();

    internal static string Report = "not tried yet";

    internal static GameObject Get(string look)
    {
        // Any look other than "cave" falls back to "sunkencrypt", so an unknown or null look still
        // gets a water surface.
        string key = look == "cave" ? "cave" : "sunkencrypt";
        // The Unity bool check also rejects a cached prefab that has since been destroyed, and
        // that case goes on to a fresh load.
        if (cache.TryGetValue(key, out GameObject cached) && cached)
        {
            return cached;
        }
        // A key that failed once is never tried again this session, so the register is not
        // searched and the error not logged every frame.
        if (failed.Contains(key))
        {
            return null;
        }

        GameObject made = null;
        try
        {
            made = Load(key);
        }
        catch (Exception e)
        {
            Report = $"{key}: {e.Message}";
            Host.Log.LogError($"IT dung water {key}: {e}");
        }

        // A thrown load and a load that returned null both end here and mark the key failed.
        if (!made)
        {
            failed.Add(key);
            Host.Log.LogError($"IT dung: the game's WaterCube_{key} could not be loaded: {Report}");
            return null;
        }
        cache[key] = made;
        return made;
    }

    /// <summary>
    /// Loads a prefab by its base name through a run-time search of the asset
    /// register. The result is remembered per name, a missing one too.
    /// </summary>
    internal static GameObject LoadPrefabByName(string name)
    {
        // A hit may be a cached null, which returns at once without touching the register again.
        if (loadedByName.TryGetValue(name, out GameObject hit))
        {
            return hit;
        }
        EnsureIndex();
        if (byName.TryGetValue(name, out AssetID assetId))
        {
            SoftReference<GameObject> reference = new(assetId);
            reference.Load();
            hit = reference.Asset;
        }
        // Names are compared without case, so "Foo" and "foo" share one cache entry.
        loadedByName[name] = hit; /* null cached too, so the lookup is once */
        return hit;
    }

    private static readonly Dictionary<string, GameObject> loadedByName = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every .prefab in the register, by base name. The shortest path wins a
    /// name collision.
    /// </summary>
    private static Dictionary<string, AssetID> byName;

    /// <summary>
    /// The index is built only once, on first use; entries that appear in the register afterwards
    /// are not seen by it.
    /// </summary>
    private static void EnsureIndex()
    {
        if (byName != null)
        {
            return;
        }
        byName = new Dictionary<string, AssetID>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> length = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, AssetID> path in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
        {
            if (!path.Key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string key = Path.GetFileNameWithoutExtension(path.Key);
            // Only a strictly shorter path replaces the current entry, so on a tie the first path
            // met keeps the name.
            if (!length.TryGetValue(key, out int best) || best > path.Key.Length)
            {
                length[key] = path.Key.Length;
                byName[key] = path.Value;
            }
        }
    }

    internal static bool PrefabKnown(string name)
    {
        EnsureIndex();
        // A null name returns false rather than reaching the dictionary, which would throw on a
        // null key.
        return name != null && byName.ContainsKey(name);
    }

    /// <summary>
    /// The asset whose bundle path ends with the given suffix, loaded and
    /// returned, or null when there is none.
    /// </summary>
    internal static GameObject LoadByPath(string suffix)
    {
        // The whole register is walked on every call, with no caching, and the first path matching
        // the suffix wins.
        foreach (KeyValuePair<string, AssetID> item in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
        {
            if (item.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                SoftReference<GameObject> reference = new(item.Value);
                reference.Load();
                return reference.Asset;
            }
        }
        return null;
    }

    /// <summary>
    /// One live load. Returns the asset's own GameObject as the mould stands,
    /// so the caller Instantiates from it.
    /// </summary>
    private static GameObject Load(string key)
    {
        // The leading slash keeps the suffix from matching a longer file name that merely ends in
        // the same text.
        string suffix = "/watercube_" + key + ".prefab";
        AssetID assetId = default;
        bool found = false;
        string how = "";
        /* the register as it stands right now: the bundle path the
           game would hand the loader. */
        foreach (KeyValuePair<string, AssetID> item in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
        {
            if (item.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                assetId = item.Value;
                found = true;
                how = "path " + item.Key;
                break;
            }
        }
        /* then the known asset id, for when the register entry is keyed differently. */
        if (!found && KnownIds.TryGetValue(key, out string idText)
                   && AssetID.TryParse(idText, out assetId))
        {
            found = true;
            how = "known id " + idText;
        }
        if (!found)
        {
            Report = key + ": not in the asset manifest";
            return null;
        }

        SoftReference<GameObject> reference = new(assetId);
        // The load result is kept only for the report, and success is judged by whether an asset
        // came back.
        LoadResult result = reference.Load();
        GameObject mould = reference.Asset;
        if (!mould)
        {
            Report = key + ": load result " + result + ", no asset (" + how + ")";
            return null;
        }
        Report = key + ": loaded (" + how + ", " + result + ")";
        Host.Log.LogInfo("IT dung water " + Report);
        // The caller gets the shared prefab itself and must instantiate it rather than change it.
        return mould;
    }
}

/// <summary>
/// The face the water shows where it reaches the wall: a quad against the face,
/// made whenever a volume exists, that shows nothing while the water is below it
/// and grows its height while the volume fills.
/// </summary>
/// <remarks>
/// The quad borrows the material of the volume's surface, so the face and the
/// surface look alike.
/// </remarks>
public sealed class WaterFace : MonoBehaviour
{
    internal FloodVolume Flood;

    internal float Height = 3f;

    private MeshRenderer face;
    private Transform quad;

    internal float Width = 2f;

    internal static void Make(Transform parent, Vector3 position, Quaternion rotation,
                              FloodVolume flood, float width, float height)
    {
        GameObject host = new("WaterFace");
        host.transform.SetParent(parent, false);
        host.transform.localPosition = position;
        host.transform.localRotation = rotation;
        WaterFace waterFace = host.AddComponent<WaterFace>();
        waterFace.Flood = flood;
        waterFace.Width = width;
        waterFace.Height = height;
    }

    private void Start()
    {
        // The quad is built in Start rather than in Make, so the sizes Make assigns after
        // AddComponent are in place before the first Update.
        GameObject item = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The collider is removed so the face never blocks movement or raycasts.
        Destroy(item.GetComponent<Collider>());
        item.name = "WaterFace quad";
        item.transform.SetParent(transform, false);
        quad = item.transform;
        face = item.GetComponent<MeshRenderer>();
        face.enabled = false;
    }

    private void Update()
    {
        if (!Flood || !face)
        {
            return;
        }
        // The face reaches from its own foot up to the water surface, capped at Height. With the
        // surface 1.2 m above the foot and Height 3, the quad is 1.2 m tall.
        float target = Mathf.Min(Height, Flood.SurfaceY - transform.position.y);
        Material material = Flood.SurfaceMaterial;
        // Below 5 cm, or before the volume has a surface material, the face is hidden rather than
        // shown as a sliver.
        bool visible = target > 0.05f && material;
        if (face.enabled != visible)
        {
            face.enabled = visible;
        }
        if (!visible)
        {
            return;
        }
        if (face.sharedMaterial != material)
        {
            face.sharedMaterial = material;
        }
        // A quad is centred on its pivot, so lifting it by half its height keeps its bottom edge
        // at the face's origin.
        quad.localPosition = new Vector3(0f, target / 2f, 0f);
        quad.localScale = new Vector3(Width, target, 1f);
    }
}

/// <summary>
/// One water volume: its level is kept in the piece's ZDO as a start, a target,
/// a rate and the time it was set, so every client renders the same fill.
/// </summary>
public sealed class FloodVolume : MonoBehaviour
{
    /// <summary>
    /// Every live volume registers here in Awake and leaves in OnDestroy, and Nearest searches this
    /// list.
    /// </summary>
    internal static readonly List<FloodVolume> All = new();

    private string appliedStyle = "";

    private Material baseMaterial;
    private GameObject water;

    private int bornFrame;

    private string keyFrom;
    private string keyH;
    private string keyL;
    private string keyRate;
    private string keyStyle;

    private string keyTime;
    private string keyTo;

    private string keyW;
    private Material shown;

    private MeshRenderer surface;
    private ZNetView view;

    /// <summary>
    /// Name, which is the whole matter of there being more than one.
    /// </summary>
    public string Id = "main";

    public float Width = 8f;
    public float Length = 8f;
    public float Height = 4f;

    /// <summary>
    /// Where its bottom sits, in the piece's own space.
    /// </summary>
    public Vector3 Origin = Vector3.zero;

    /// <summary>
    /// The look declared for this place, used when no one has picked one yet.
    /// </summary>
    public string DefaultStyle = "";

    internal bool Valid
    {
        get
        {
            return view != null && view.IsValid();
        }
    }

    internal bool IsOwner
    {
        get
        {
            return Valid && view.IsOwner();
        }
    }

    internal ZNetView View
    {
        get
        {
            return view;
        }
    }

    public float Target
    {
        get
        {
            if (!Valid)
            {
                return 0f;
            }
            // The keys are built from Id, so Id must be set before the first read of a key and
            // must not change afterwards.
            EnsureKeys();
            return view.GetZDO().GetFloat(keyTo);
        }
    }

    internal ZNetView Owner
    {
        get
        {
            return view;
        }
    }

    internal Material SurfaceMaterial
    {
        get
        {
            if (!surface)
            {
                return null;
            }
            return surface.sharedMaterial;
        }
    }

    /* the water's own surface height, which is what the wall face grows
       towards */
    internal float SurfaceY
    {
        get
        {
            return transform.TransformPoint(Origin).y + LevelMetres();
        }
    }

    private void Awake()
    {
        // The net view is looked up on the parents, so one piece's ZDO can carry several volumes.
        view = this.GetComponentInParent<ZNetView>();
        bornFrame = Time.frameCount;
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
        // Both materials are copies made here, so they are destroyed here; the borrowed prefab
        // material is never destroyed.
        if (shown)
        {
            Destroy(shown);
        }
        if (baseMaterial)
        {
            Destroy(baseMaterial);
        }
    }

    /// <summary>
    /// This volume's own set of keys, made once from its name, so several
    /// volumes on one piece are kept apart.
    /// </summary>
    private void EnsureKeys()
    {
        if (keyFrom != null)
        {
            return;
        }
        string prefix = "tdf_" + Id + "_";
        keyFrom = prefix + "from";
        keyTo = prefix + "to";
        keyRate = prefix + "rate";
        keyTime = prefix + "t0";
        keyW = prefix + "w";
        keyL = prefix + "l";
        keyH = prefix + "h";
        keyStyle = prefix + "style";
    }

    /// <summary>
    /// The rendered progress right now: the last agreed one, moved along the way
    /// since it was recorded at the agreed rate, which keeps a fill smooth
    /// between packets.
    /// </summary>
    public float Fraction()
    {
        if (!Valid || !ZNet.instance)
        {
            return 0f;
        }
        EnsureKeys();
        ZDO zdo = view.GetZDO();
        float to = zdo.GetFloat(keyTo);
        long startTicks = zdo.GetLong(keyTime);
        // A zero time means no request has been made yet, so the stored target is shown without
        // motion.
        if (startTicks == 0L)
        {
            return to;
        }
        float from = zdo.GetFloat(keyFrom);
        // The rate is stored as a fraction of full height per second, 0.15 when unset, so a full
        // fill takes about 6.7 seconds at that default.
        float rate = zdo.GetFloat(keyRate, 0.15f);
        double elapsed = (ZNet.instance.GetTime() - new DateTime(startTicks)).TotalSeconds;
        // A clock running behind the recorded time would give a negative step and move the level
        // away from its target, so the step is held at zero.
        if (elapsed < 0)
        {
            elapsed = 0;
        }
        // Eight seconds at rate 0.1 moves the level 0.8 of the way; MoveTowards never goes past
        // the target.
        return Mathf.MoveTowards(from, to, (float)(elapsed * rate));
    }

    /// <summary>
    /// The rendered level in metres.
    /// </summary>
    public float LevelMetres()
    {
        return Fraction() * Height;
    }

    /// <summary>
    /// Asks for a level: from wherever it really is right now, towards <paramref name="target" /> at the agreed speed.
    /// </summary>
    public void Request(float target, float metresPerSecond = 0f)
    {
        if (!Valid || !ZNet.instance)
        {
            return;
        }
        EnsureKeys();
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }
        ZDO zdo = view.GetZDO();
        // The level as it stands now becomes the new start, so changing the target mid-fill
        // carries on from the current height with no jump.
        float current = Fraction();
        zdo.Set(keyFrom, current);
        zdo.Set(keyTo, Mathf.Clamp01(target));
        // Metres per second become a fraction per second: 0.5 m/s over a 4 m volume stores 0.125.
        // Heights under 0.1 count as 0.1, so the rate never divides by zero.
        zdo.Set(keyRate,
                 (metresPerSecond > 0f ? metresPerSecond : Host.FillSpeed.Value) / Mathf.Max(0.1f, Height));
        zdo.Set(keyTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// Replicates this volume's size into its own keys, so a second volume on
    /// one piece keeps its own size.
    /// </summary>
    internal void StoreSize(float width, float length, float height)
    {
        if (!Valid)
        {
            return;
        }
        EnsureKeys();
        ZDO zdo = view.GetZDO();
        zdo.Set(keyW, width);
        zdo.Set(keyL, length);
        zdo.Set(keyH, height);
    }

    /// <summary>
    /// This volume's own current look: the replicated choice, falling back to
    /// the declared one and then to the host's global setting.
    /// </summary>
    internal string StyleName()
    {
        if (Valid)
        {
            EnsureKeys();
            string result = view.GetZDO().GetString(keyStyle);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
        }
        if (!string.IsNullOrEmpty(DefaultStyle))
        {
            return DefaultStyle;
        }
        return Host.WaterStyleName.Value;
    }

    /// <summary>
    /// Asks for a look, claiming the volume the same way a request does, so
    /// the choice is the same for everyone.
    /// </summary>
    internal void SetStyle(string name)
    {
        if (!Valid)
        {
            return;
        }
        EnsureKeys();
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }
        view.GetZDO().Set(keyStyle, name ?? "");
    }

    /// <summary>
    /// Puts a style on a copy of the surface's original material. Nothing is
    /// applied in the first few frames after the volume is made.
    /// </summary>
    private void ApplyStyle(string name)
    {
        // Styling waits three frames after Awake, and until then the surface keeps the prefab's
        // own look.
        if (!surface || Time.frameCount < bornFrame + 3)
        {
            return;
        }
        if (!baseMaterial)
        {
            // Reading surface.material gives this renderer its own instance, so the snapshot comes
            // from a private copy and never from the shared prefab material.
            baseMaterial = new Material(surface.material);
        }
        WaterStyle style = WaterStyle.Get(name);
        Material fresh = new(baseMaterial);
        style.Apply(fresh, 1f);
        // Each style starts from the clean snapshot, so one style's changes never carry into the
        // next.
        surface.material = fresh;
        if (shown)
        {
            Destroy(shown);
        }
        shown = fresh;
        appliedStyle = name;
    }

    private void EnsureWater()
    {
        if (water)
        {
            return;
        }
        GameObject mould = WaterSource.Get(Host.WaterLook.Value);
        if (!mould)
        {
            return;
        }
        // The mould is instantiated under this volume, so its position and scale follow Origin,
        // Width, Length and Height.
        water = Instantiate(mould, transform, false);
        water.name = "TestDung_Water";
        water.transform.localRotation = Quaternion.identity;
        surface = water.GetComponentInChildren<MeshRenderer>(true);
    }

    private void Update()
    {
        if (!Valid)
        {
            return;
        }
        /* each volume reads its own replicated size */
        EnsureKeys();
        ZDO zdo = view.GetZDO();
        // The replicated size wins over the local fields, which serve only as defaults until
        // StoreSize writes.
        Width = zdo.GetFloat(keyW, Width);
        Length = zdo.GetFloat(keyL, Length);
        Height = zdo.GetFloat(keyH, Height);
        EnsureWater();
        if (!water)
        {
            return;
        }
        float level = Fraction() * Height;
        bool visible = level >= 0.05f;
        // Below 5 cm the water is sunk 6 cm under the floor and flattened to 2 cm, so it does not
        // show through.
        water.transform.localPosition = Origin + (visible ? (Vector3.up * level) : new Vector3(0f, -0.06f, 0f));
        // A 0.1 m floor on width and length keeps the scale off zero.
        water.transform.localScale = new Vector3(Mathf.Max(0.1f, Width), visible ? level : 0.02f,
                                                 Mathf.Max(0.1f, Length));
        if (surface && surface.enabled != visible)
        {
            surface.enabled = visible;
        }
        string wanted = StyleName();
        if (wanted != appliedStyle)
        {
            ApplyStyle(wanted);
            // Pulsing waits until the next frame, after the new style is in place.
            return;
        }
        if (shown)
        {
            WaterStyle style = WaterStyle.Get(wanted);
            if (style.Pulse > 0f)
            {
                // The factor swings by Pulse on either side of 1, PulseSpeed times a second;
                // 6.2832 is one full turn in radians.
                style.Apply(shown, 1f + (style.Pulse * Mathf.Sin(Time.time * style.PulseSpeed * 6.2832f)));
            }
        }
    }

    /// <summary>
    /// The nearest volume within <paramref name="within" /> metres of <paramref name
    /// ="from" />, or null.
    /// </summary>
    internal static FloodVolume Nearest(Vector3 from, float within)
    {
        FloodVolume result = null;
        float best = within;
        foreach (FloodVolume all in All)
        {
            if (all != null && all.Valid)
            {
                // Distance is measured to the volume's bottom point, Origin, not to its transform.
                float dist = Vector3.Distance(all.transform.TransformPoint(all.Origin), from);
                // A volume exactly at the limit does not count, and a non-positive limit always
                // yields null.
                if (dist < best)
                {
                    best = dist;
                    result = all;
                }
            }
        }
        return result;
    }
}
