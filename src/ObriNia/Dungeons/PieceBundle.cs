/*
 * Loads an embedded asset bundle the first time a piece is requested and caches its prefabs from
 * the pieces folder, keyed by file name, for later lookups. Open copies the manifest resource into
 * memory and loads it; if that gives no bundle, it reuses an already loaded bundle containing a
 * known corridor prefab. Each cached prefab goes through PieceShaders.Replace, and
 * PieceShaders.RunMaterialFix runs once after the loop. Exceptions are logged, and the cache keeps
 * whatever was added before the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Opens the dungeon bundle embedded in Immersive Trader and keeps its 'piece_' prefabs by name,
    /// with their shaders replaced, so they can be used without RavenwoodUnderground installed.
    /// </summary>
    internal static class PieceBundle
    {
        private const string Resource = "jamesdungeon.bundle";
        private const string PieceFolder = "/pieces/";

        /// <summary>
        /// Keys are asset file names without extension, so "…/pieces/piece_a.prefab" is stored as
        /// "piece_a"; the ignore-case comparer lets Find("PIECE_A") match it.
        /// </summary>
        private static readonly Dictionary<string, GameObject> byName
            = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        private static bool tried;

        /// <summary>A piece_ prefab by name, else null.</summary>
        internal static GameObject Find(string name)
        {
            // Null, empty or unprefixed names return null without opening the bundle.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("piece_", StringComparison.OrdinalIgnoreCase))
                return null;

            Open();
            return byName.TryGetValue(name, out GameObject g) ? g : null;
        }

        private static void Open()
        {
            if (tried) return;
            // Set before loading, so a failed or partial open is never retried; later calls just
            // read the existing cache.
            tried = true;

            try
            {
                AssetBundle bundle = null;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImmersiveTrader.Dungeons.assets.jamesdungeon.bundle"))
                {
                    // Returning here skips both the loaded-bundle search and the warning.
                    if (s == null) return;

                    byte[] data = new byte[s.Length];
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full or a read returns nothing.
                    for (int i = 0; i < data.Length;)
                    {
                        int read = s.Read(data, i, data.Length - i);
                        if (read <= 0) break;
                        i += read;
                    }
                    bundle = AssetBundle.LoadFromMemory(data);
                }

                //Someone else already opened the same bundle; reuse its copy instead of opening a second one.
                if (bundle == null)
                    foreach (AssetBundle loaded in AssetBundle.GetAllLoadedAssetBundles())
                    {
                        foreach (string a in loaded.GetAllAssetNames())
                            if (a.EndsWith("/piece_cave_new_corridor01.prefab", StringComparison.OrdinalIgnoreCase))
                            {
                                bundle = loaded;
                                break;
                            }
                    }

                if (bundle == null)
                {
                    Host.Log.LogWarning("IT dung pieces: the embedded bundle could not be opened.");
                    return;
                }

                int n = 0;
                foreach (string asset in bundle.GetAllAssetNames())
                {
                    // Only .prefab assets whose path contains "/pieces/" are cached.
                    if (!asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)
                        || asset.IndexOf(PieceFolder, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    GameObject prefab = bundle.LoadAsset<GameObject>(asset);
                    if (prefab == null) continue;

                    // A later asset with the same file name replaces the earlier entry.
                    byName[Path.GetFileNameWithoutExtension(asset)] = prefab;
                    PieceShaders.Replace(prefab);
                    n++;
                }

                // Runs once, after every prefab has been handled, even when no pieces were found.
                PieceShaders.RunMaterialFix();
                Host.Log.LogInfo("IT dung pieces: " + n + " piece(s) of the embedded bundle opened "
                                 + "(no RavenwoodUnderground needed).");
            }
            catch (Exception e) { Host.Log.LogError("IT dung pieces: " + e); }
        }
    }
}
