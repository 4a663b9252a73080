using BepInEx.Logging;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Loads the game's own WaterCube prefabs by their asset id.
    ///
    /// The id is found by the prefab's path in the asset bundle catalog; when the path is not there, a known id
    /// is used instead.
    /// </summary>
    internal static class WaterSource
    {
        private static Dictionary<string, AssetID> byName;

        /// <summary>The two water cubes, loaded once each.</summary>
        internal static GameObject Get(string look)
        {
            // Any look other than "cave" loads the sunken crypt water.
            string key = look == "cave" ? "cave" : "sunkencrypt";
            GameObject cached;
            // A cached object that Unity has since destroyed compares equal to null and is loaded
            // again.
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;
            // A key that failed once is not tried again, so the error is logged only one time.
            if (failed.Contains(key)) return null;

            GameObject loaded = null;
            try { loaded = Load(key); }
            catch (Exception ex) { Report = key + ": " + ex.Message; Host.Log.LogError("IT dung water " + key + ": " + ex); }

            if (loaded == null)
            {
                failed.Add(key);
                Host.Log.LogError("IT dung: the game's WaterCube_" + key + " could not be loaded: " + Report);
                return null;
            }
            cache[key] = loaded;
            return loaded;
        }

        private static GameObject Load(string key)
        {
            string suffix = "/watercube_" + key + ".prefab";
            AssetID id = default;
            bool found = false;
            string how = "";

            // The first catalog path that ends with the file name wins, in any case.
            foreach (KeyValuePair<string, AssetID> kv in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
            {
                if (!kv.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                id = kv.Value; found = true;
                how = "path " + kv.Key;
                break;
            }
            // The fixed ids are used only when no catalog path matched.
            if (!found && KnownIds.TryGetValue(key, out string known) && AssetID.TryParse(known, out id)) { found = true; how = "known id " + known; }
            if (!found) { Report = key + ": not in the asset manifest"; return null; }

            SoftReference<GameObject> reference = new SoftReference<GameObject>(id);
            // The result is kept only for the report. Success is judged by whether Asset is set.
            LoadResult result = reference.Load();
            GameObject asset = reference.Asset;
            if (asset == null) { Report = key + ": load result " + result + ", no asset (" + how + ")"; return null; }

            Report = key + ": loaded (" + how + ", " + result + ")";
            Host.Log.LogInfo("IT dung water " + Report);
            return asset;
        }

        private static readonly Dictionary<string, string> KnownIds = new Dictionary<string, string>
        {
            { "cave", "2c28773ba13374a4f925d20ba5342343" },
            { "sunkencrypt", "0dc45e2db6b984c9c8262d480909bfaf" }
        };
        private static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> failed = new HashSet<string>();
        /// <summary>
        /// This holds the last outcome of a water load, for logs and for callers to read.
        /// </summary>
        internal static string Report = "not tried yet";

        /// <summary>Loads any game prefab that ships in a bundle, by the file name in its Unity path. Where several paths share a file name, the shortest path wins.</summary>
        internal static GameObject LoadPrefabByName(string name)
        {
            if (loadedByName.TryGetValue(name, out GameObject cached)) return cached;

            // The file-name index is built once, on the first call, from the whole catalog.
            if (byName == null)
            {
                byName = new Dictionary<string, AssetID>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> shortest = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, AssetID> kv in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
                {
                    if (!kv.Key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    string file = Path.GetFileNameWithoutExtension(kv.Key);
                    // A later path wins only when it is strictly shorter. For example,
                    // "a/x.prefab" (10) beats "a/b/x.prefab" (12), and on a tie the first path
                    // seen stays.
                    if (shortest.TryGetValue(file, out int length) && length <= kv.Key.Length) continue;
                    shortest[file] = kv.Key.Length;
                    byName[file] = kv.Value;
                }
            }

            if (byName.TryGetValue(name, out AssetID id))
            {
                SoftReference<GameObject> reference = new SoftReference<GameObject>(id);
                reference.Load();
                cached = reference.Asset;
            }
            // cached is null here when the name is not in the index or its load gave no asset.
            loadedByName[name] = cached;   // a null too, so a missing prefab is looked up once
            return cached;
        }

        /// <summary>A game prefab by the end of its Unity path; the first matching path is loaded.</summary>
        internal static GameObject LoadByPath(string suffix)
        {
            // The whole catalog is searched on every call, and nothing is cached.
            foreach (KeyValuePair<string, AssetID> kv in Runtime.GetAllAssetPathsInBundleMappedToAssetID())
            {
                if (!kv.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                SoftReference<GameObject> reference = new SoftReference<GameObject>(kv.Value);
                reference.Load();
                // Only the first match is tried. If its load gives no asset, null is returned
                // without trying further paths.
                return reference.Asset;
            }
            return null;
        }

        private static readonly Dictionary<string, GameObject> loadedByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A quad in an arch that shows the flood's surface material up to the flood's surface height, at most
    /// Height tall and Width wide. It is hidden while the water is below it or there is no material.
    /// </summary>
    public sealed class WaterFace : MonoBehaviour
    {
        internal FloodVolume Flood;
        internal float Width = 2f, Height = 3f;

        private Transform quad;
        private MeshRenderer face;

        /// <summary>Adds a water face under the parent.</summary>
        internal static void Make(Transform parent, Vector3 position, Quaternion rotation, FloodVolume flood, float width, float height)
        {
            GameObject holder = new GameObject("WaterFace");
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = position;
            holder.transform.localRotation = rotation;
            WaterFace face = holder.AddComponent<WaterFace>();
            face.Flood = flood;
            face.Width = width;
            face.Height = height;
        }

        private void Start()
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Destroy is deferred, so the collider is gone only at the end of this frame.
            Destroy(go.GetComponent<Collider>());
            go.name = "WaterFace quad";
            go.transform.SetParent(transform, false);
            quad = go.transform;
            face = go.GetComponent<MeshRenderer>();
            // The quad starts hidden, and Update decides each frame whether to show it.
            face.enabled = false;
        }

        private void Update()
        {
            if (Flood == null || face == null) return;
            // This is the water depth above the arch's base, capped at Height. For example, a
            // surface at 5 with the base at 3 and Height 3 gives 2.
            float toSurface = Mathf.Min(Height, Flood.SurfaceY - transform.position.y);
            Material mirror = Flood.SurfaceMaterial;
            // Below 0.05 the quad would be a sliver, so it is hidden instead.
            bool shown = toSurface > 0.05f && mirror != null;
            if (face.enabled != shown) face.enabled = shown;
            if (!shown) return;

            // The material is assigned only on a change, not every frame.
            if (face.sharedMaterial != mirror) face.sharedMaterial = mirror;
            // The quad's pivot is at its centre, so raising it by half its height puts its bottom
            // at the holder. With a height of 2, it sits at 1.
            quad.localPosition = new Vector3(0f, toSurface / 2f, 0f);
            quad.localScale = new Vector3(Width, toSurface, 1f);
        }
    }
}
