/*
 * Reads a blueprint embedded in the assembly as a manifest resource and turns the
 * semicolon-separated lines of its "#Pieces" section into StampPiece records, leaving out crafting
 * stations and extensions via IsStation. Each result is cached by file name, so later calls return
 * the same list instance. IsStation checks the prefab's components when the game's ZNetScene is
 * available and otherwise falls back on name substrings. StripShip removes particles, trails, some
 * line renderers and sounds from a ship object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ObriNia.Sea
{
    // Reading a blueprint shipped in the DLL: its pieces, each with its position,
    // rotation and scale.
    internal static class IslandBlueprint
    {
        /// <summary>
        /// Empty and partially read results are cached as well, so a blueprint that failed once is
        /// not read again.
        /// </summary>
        private static readonly Dictionary<string, List<StampPiece>> cache =
            new Dictionary<string, List<StampPiece>>();

        internal static List<StampPiece> Load(string file)
        {
            if (cache.TryGetValue(file, out List<StampPiece> got)) return got;
            List<StampPiece> pieces = new List<StampPiece>();
            int skipped = 0;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string resource = "ImmersiveTrader.Dungeons.assets." + file;
                using (Stream s = asm.GetManifestResourceStream(resource))
                {
                    // A missing resource still caches the empty list before returning.
                    if (s == null) { SeaLog.Warn("the blueprint " + file + " is not in the DLL."); cache[file] = pieces; return pieces; }
                    using (StreamReader r = new StreamReader(s))
                    {
                        bool inPieces = false;
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            // Every '#' line starts a new section, and only one beginning with
                            // "#Pieces" turns reading on, so pieces are read only until the next
                            // header.
                            if (line.StartsWith("#")) { inPieces = line.StartsWith("#Pieces"); continue; }
                            if (!inPieces || line.Length == 0) continue;
                            // Field 0 is the prefab, 2–4 the position, 5–8 the rotation as x, y,
                            // z, w, and 10–12 the scale; fields 1 and 9 are not read.
                            string[] f = line.Split(';');
                            if (f.Length < 9) continue;
                            try
                            {
                                // A line with 9 to 12 fields gets a scale of one; a number that
                                // fails to parse drops only that line through the FormatException
                                // catch below.
                                StampPiece p = new StampPiece
                                {
                                    Prefab = f[0],
                                    Position = new Vector3(Num(f[2]), Num(f[3]), Num(f[4])),
                                    Rotation = new Quaternion(Num(f[5]), Num(f[6]), Num(f[7]), Num(f[8])),
                                    Scale = f.Length >= 13 ? new Vector3(Num(f[10]), Num(f[11]), Num(f[12]))
                                                           : Vector3.one
                                };
                                // A written scale of 0;0;0 would make the piece invisible, so it
                                // is treated as one.
                                if (p.Scale == Vector3.zero) p.Scale = Vector3.one;
                                if (IsStation(p.Prefab)) { skipped++; continue; }
                                pieces.Add(p);
                            }
                            catch (FormatException) { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other error stops reading, but pieces parsed so far are still logged, cached
                // and returned.
                SeaLog.Warn("the blueprint " + file + " could not be read: " + e.Message);
            }
            SeaLog.Info("blueprint " + file + ": " + pieces.Count + " piece(s)" +
                        (skipped > 0 ? " (" + skipped + " crafting station(s) and extension(s) left out)" : "") + ".");
            cache[file] = pieces;
            return pieces;
        }

        // Any crafting station or extension is left out; everything else is a piece
        // of the place. Without the prefab at hand, the name decides.
        internal static bool IsStation(string prefab)
        {
            ZNetScene zns = ZNetScene.instance;
            // The prefab lookup runs only while a ZNetScene exists; otherwise go stays null and
            // the name test decides.
            GameObject go = zns != null ? zns.GetPrefab(prefab) : null;
            if (go != null)
                return go.GetComponent<CraftingStation>() != null ||
                       go.GetComponent<StationExtension>() != null;
            // The name test matches substrings, so any name containing "_ext" counts as a station.
            string n = prefab.ToLowerInvariant();
            return n.Contains("workbench") || n.Contains("forge") || n.Contains("cauldron") ||
                   n.Contains("stonecutter") || n.Contains("blackforge") || n.Contains("artisan") ||
                   n.Contains("galdr") || n.Contains("tanning") || n.Contains("chopping_block") ||
                   n.Contains("_ext");
        }

        private static float Num(string s)
        {
            // The invariant culture makes "1.5" parse the same on every system locale.
            return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // A ship as a thing at rest: none of its particles, trails, loose lines or
        // sounds.
        internal static void StripShip(GameObject ship)
        {
            foreach (ParticleSystem ps in ship.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != null) UnityEngine.Object.Destroy(ps.gameObject == ship ? (UnityEngine.Object)ps : ps.gameObject);
            foreach (TrailRenderer tr in ship.GetComponentsInChildren<TrailRenderer>(true))
                if (tr != null) UnityEngine.Object.Destroy(tr);
            foreach (LineRenderer lr in ship.GetComponentsInChildren<LineRenderer>(true))
                if (lr != null && lr.gameObject != ship && lr.GetComponentInParent<MeshRenderer>() == null)
                    UnityEngine.Object.Destroy(lr.gameObject);
            foreach (AudioSource a in ship.GetComponentsInChildren<AudioSource>(true))
                if (a != null) UnityEngine.Object.Destroy(a);
        }
    }
}
