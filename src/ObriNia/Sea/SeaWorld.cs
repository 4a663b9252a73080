/*
 * Works out one island site per kind, deterministically from the world's number, and caches the
 * sites until that number changes or Reset is called. For each kind, a random generator seeded
 * from the world number and the kind's index tries up to 700 points in the kind's distance ring.
 * It keeps the first point that lies in the temperate sea, clears the spawn area and earlier
 * sites, and has deep open water around it. Kinds are placed in list order, and a kind with no
 * fitting point is still listed, with Found false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// One map place of the water layer.
    /// </summary>
    internal sealed class SeaSite
    {
        internal int Index;
        /// <summary>corsair1..3, wild1..3, stronghold_meadows, stronghold_mountains, belmont, fort_torment.</summary>
        internal string Kind;
        internal Vector3 Pos;
        internal float Yaw;
        internal float Radius;
        internal bool Found;

        /// <summary>
        /// Yaw turns about the vertical axis: at 90 degrees, Along points along +x and Across along
        /// -z.
        /// </summary>
        internal Vector3 Along => Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
        internal Vector3 Across => Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;

        public override string ToString()
        {
            // Coordinates are rounded to whole meters in the invariant culture, as in "corsair2 #1
            // at 4012, -2210".
            return Kind + " #" + Index +
                (Found ? " at " + Pos.x.ToString("0", CultureInfo.InvariantCulture) +
                    ", " + Pos.z.ToString("0", CultureInfo.InvariantCulture)
                    : " (no place found)");
        }
    }

    /// <summary>
    /// The island places of the water layer: corsair and monster islands, deterministic from
    /// the world seed, so the host, the clients and the server agree on them.
    /// </summary>
    internal static class SeaWorld
    {
        /// <summary>The kinds of island sites, one site each.</summary>
        internal static readonly string[] IslandKinds = { "corsair1", "corsair2", "corsair3",
            "wild1", "wild2", "wild3", "stronghold_meadows", "stronghold_mountains", "belmont",
            "fort_torment" };

        /// <summary>Spread rings per island kind (meters from world center).</summary>
        private static readonly float[][] IslandRings =
        {
            new[] { 2600f, 4300f }, new[] { 4300f, 6200f }, new[] { 6200f, 8600f },
            new[] { 2800f, 4600f }, new[] { 4600f, 6600f }, new[] { 6600f, 8800f },
            new[] { 3200f, 5600f }, new[] { 5600f, 8400f }, new[] { 3000f, 6200f },
            new[] { 4000f, 7800f }
        };

        /// <summary>Forgets the sites, so they are worked out again on the next use.</summary>
        internal static void Reset() { islands = null; builtFor = long.MinValue; }

        internal static List<SeaSite> Islands { get { Build(); return islands; } }

        private static long WorldNumber()
        {
            WorldGenerator wg = WorldGenerator.instance;
            // The generator's seed is preferred; otherwise the network world's uid is used, and 0
            // when neither exists.
            if (wg != null && wg.m_world != null) return wg.m_world.m_seed;
            World w = ZNet.World;
            return w != null ? w.m_uid : 0;
        }

        private static void Build()
        {
            // Bypass stays set for the whole build and is cleared in finally, even if the build
            // throws.
            SeaTerrain.Bypass = true;
            try
            {
                BuildSites();
            }
            finally
            {
                SeaTerrain.Bypass = false;
            }
        }

        private static void BuildSites()
        {
            // Before the world generator exists nothing is built, so Islands returns whatever was
            // built before, which is null at first.
            if (!SeaWater.Ready) return;
            long uid = WorldNumber();
            if (islands != null && builtFor == uid) return;
            builtFor = uid;

            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

            islands = new List<SeaSite>();
            List<Vector3> taken = new List<Vector3>();
            for (int k = 0; k < IslandKinds.Length; k++)
            {
                // Each kind gets its own generator, so its draws do not depend on how many tries
                // earlier kinds used.
                System.Random rnd = new System.Random(Mix(uid, 101 + k));
                SeaSite site = new SeaSite { Index = k, Kind = IslandKinds[k], Radius = IslandClear };
                for (int tries = 0; tries < 700 && !site.Found; tries++)
                {
                    float dist = Mathf.Lerp(IslandRings[k][0], IslandRings[k][1], (float)rnd.NextDouble());
                    float ang = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    Vector3 c = new Vector3(Mathf.Cos(ang) * dist, SeaWater.Level, Mathf.Sin(ang) * dist);
                    if (!SeaWater.InTheTemperateSea(c.x, c.z)) continue;
                    if (!Free(c, taken, SiteGap)) continue;
                    // Fort_torment (index 9) needs 270 meters of open water and belmont (index 8)
                    // needs 190, against 150 for the other kinds. Every kind needs 20 meters of
                    // depth at its center.
                    if (!SeaWater.OpenWater(c, k == 9 ? 270f :
                                               k == 8 ? 190f :
                                               IslandClear, IslandDepth)) continue;
                    site.Pos = c;
                    site.Yaw = (float)rnd.NextDouble() * 360f;
                    site.Found = true;
                }
                islands.Add(site);
                // Only found sites go into taken, so each later kind keeps SiteGap only from sites
                // that were actually placed.
                if (site.Found) taken.Add(site.Pos);
            }
            timer.Stop();
            foreach (SeaSite site in islands) SeaLog.Info("site " + site);
            SeaLog.Info("the sites of world " + uid + " were worked out in " +
                timer.ElapsedMilliseconds + " ms.");
        }

        private static bool Free(Vector3 p, List<Vector3> taken, float gap)
        {
            // A point within 1500 meters of the world center, measured flat, is rejected. For
            // example, (1000, 0, 1000) is about 1414 meters out and fails.
            if (Distance2D(p, Vector3.zero) < SpawnClear) return false;
            foreach (Vector3 t in taken)
                if (Distance2D(p, t) < gap) return false;
            return true;
        }

        internal static float Distance2D(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static int Mix(long uid, int salt)
        {
            // Folds the 64-bit world number and a salt of 101 plus the kind index into a 32-bit
            // seed. It does this with a multiply-add, two xor-shifts and truncation.
            long x = uid * 6364136223846793005L + salt * 1442695040888963407L;
            long h = x ^ (x >> 29);
            return (int)(h ^ (h >> 32));
        }

        internal static SeaSite IslandByKind(string kind)
        {
            // Matched case-insensitively. The returned site may have Found false, so callers must
            // check it before using Pos.
            List<SeaSite> all = Islands;
            if (all == null) return null;
            foreach (SeaSite s in all)
                if (string.Equals(s.Kind, kind, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        private const float IslandClear = 150f;
        private const float IslandDepth = 20f;
        private const float SpawnClear = 1500f;
        private const float SiteGap = 1400f;
        private const float BandClear = 500f;

        private static List<SeaSite> islands;
        private static long builtFor = long.MinValue;
    }
}
