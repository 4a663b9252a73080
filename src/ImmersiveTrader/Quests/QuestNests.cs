using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ObriNia;
using ObriNia.Dungeons;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// The greydwarf nests of the quest 'Cutting the Nests' are added over the vanilla ones of the
    /// world, which are never taken away: the number still standing is brought up to the number the
    /// plan calls for, from the list of the ones already put in (so that a nest cut down is grown
    /// back in the same place), and new ones are put in when the list does not have enough.
    /// No nest goes up where a player built something or close to a camp.
    /// </summary>
    internal static class QuestNests
    {
        private const string Prefab = "Spawner_GreydwarfNest";
        /// <summary>How many nests of the quest are to be standing; the plan.</summary>
        private const int Wanted = 3;
        /// <summary>New ones are put in only in the band of the plan: at least this, and at most the other.</summary>
        private const float NewFrom = 200f;
        private const float NewTo   = 600f;
        /// <summary>No nest goes up where a wall or anything else the player built is this close.</summary>
        private const float FromBuildings = 20f;
        /// <summary>...nor this close to a camp.</summary>
        private const float FromCamps = 150f;
        /// <summary>Two spawners nearer than this would be one.</summary>
        private const float SameSpot = 3f;
        private const string Down = "down";
        /// <summary>A nest of the plan is standing.</summary>
        private const string Up = "up";

        private static string FilePath
        {
            get { return StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-nests.txt"); }
        }

        /// <summary>
        /// A nest that was cut down goes onto the list as down, so that it can be grown back in
        /// the same place. Only on the server.
        /// </summary>
        internal static void Record(Vector3 at)
        {
            // The list file lives with the server only; clients never write to it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            List<string> others = new List<string>();
            List<Nest> nests = Read(others);
            // A nest within 3 m of an entry replaces that entry, so the same nest cut down twice
            // stays one entry.
            Nest n = nests.FirstOrDefault(x => QuestObjectives.Flat(x.At, at) < SameSpot);
            if (n == null) nests.Add(n = new Nest());
            n.At = at; n.State = Down;
            Write(others, nests);
        }

        internal static void Restore()
        {
            Vector3 camp;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || WorldGenerator.instance == null) return;
            if (!ItBridge.TryTraderPosition("rudy_warg", out camp))
            {
                Log("Rudy's camp is not known; no nests were put back."); return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
            if (!prefab) { Log("the nest prefab " + Prefab + " is missing; no nests were put back."); return; }

            List<string> others = new List<string>();
            List<Nest> nests = Read(others);
            // one listed as standing that is no longer there is dropped from the list
            nests.RemoveAll(n => n.State == Up && !Stands(n.At));
            // Example: 3 wanted with 1 standing gives a lack of 2; if the lack is zero or less,
            // nothing is grown.
            int lack = Wanted - nests.Count(n => n.State == Up);
            int grown = 0, made = 0;
            // first the cut down ones of the plan: the same place stays the same nest
            foreach (Nest n in nests.Where(n => n.State == Down).OrderBy(n => QuestObjectives.Flat(n.At, camp)).ToList())
            {
                if (lack <= 0) break;
                // A place that is now blocked by a build or a camp, or that already has a nest
                // standing, is skipped and stays Down.
                if (!Allowed(n.At) || Stands(n.At)) continue;
                Grow(prefab, n.At);
                n.State = Up; lack--; grown++;
            }
            // and the new ones, in the band of the plan and where nothing is yet
            System.Random rng = new System.Random();
            // At most 4000 tries; after the first 3000 the land check is called with 2 instead of
            // 1.
            for (int i = 0; lack > 0 && i < 4000; i++)
            {
                float ang = (float)rng.NextDouble() * Mathf.PI * 2f;
                float dist = NewFrom + (NewTo - NewFrom) * (float)rng.NextDouble();
                Vector2 p = new Vector2(camp.x + Mathf.Cos(ang) * dist, camp.z + Mathf.Sin(ang) * dist);
                // only on land in the black forest
                if (!QuestSites.IsLand(p, Heightmap.Biome.BlackForest, 0, i < 3000 ? 1 : 2)) continue;
                Vector3 at = new Vector3(p.x, WorldGenerator.instance.GetHeight(p.x, p.y), p.y);
                // New spots also keep 3 m away from every entry on the list, whether Up or Down.
                if (!Allowed(at) || nests.Any(n => QuestObjectives.Flat(n.At, at) < SameSpot)) continue;
                Grow(prefab, at);
                nests.Add(new Nest { At = at, State = Up });
                lack--; made++;
            }
            Write(others, nests);
            Log("nests for 'Cutting the Nests': " + grown + " grown back, " + made + " new, "
                + nests.Count(n => n.State == Up) + " standing of " + Wanted + "."
                + (lack > 0 ? " No place was found for " + lack + "." : "")
                + " At: " + string.Join(", ", nests.Where(n => n.State == Up).Select(n => Mathf.RoundToInt(n.At.x) + " " + Mathf.RoundToInt(n.At.z)).ToArray()));
        }

        /// <summary>No nest near a camp, nor in or by a building a player put up.</summary>
        private static bool Allowed(Vector3 at)
        {
            if (QuestSites.NearCamp(new Vector2(at.x, at.z), FromCamps)) return false;
            // a player piece of any kind: watch towers, workshops and walls alike
            return !Around(at).Any(z => z.GetLong(ZDOVars.s_creator, 0L) != 0 && QuestObjectives.Flat(z.GetPosition(), at) < FromBuildings);
        }

        /// <summary>Whether a nest is already standing where the plan asks for one.</summary>
        private static bool Stands(Vector3 at)
        {
            int hash = Prefab.GetStableHashCode();
            return Around(at).Any(z => z.GetPrefab() == hash && QuestObjectives.Flat(z.GetPosition(), at) < SameSpot);
        }

        /// <summary>The objects already put in around a place: its zone and the zones next to it.</summary>
        private static List<ZDO> Around(Vector3 at)
        {
            List<ZDO> zdos = new List<ZDO>();
            // Looks only at the zone and the ones next to it, so buildings more than a zone away
            // are not seen.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, true), zdos, null);
            return zdos;
        }

        private static void Grow(GameObject prefab, Vector3 at)
        {
            // With ghost init the instance only creates its ZDO; destroying the local object right
            // away leaves the network object in place, to be spawned from its ZDO.
            ZNetView.StartGhostInit();
            try
            {
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f)));
            }
            finally { ZNetView.FinishGhostInit(); }
        }

        private static List<Nest> Read(List<string> others)
        {
            // The world UID is written with the invariant culture so that the key in the file
            // matches on every locale.
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            List<Nest> nests = new List<Nest>();
            foreach (string line in StateFile.ReadLines(FilePath))
            {
                string[] f = line.Split('\t');
                // world, coordinates, state; lines of other worlds are kept as they are
                if (f.Length != 5 || f[0] != world) { others.Add(line); continue; }
                if (float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                    nests.Add(new Nest { At = new Vector3(x, y, z), State = f[4] == Up ? Up : Down });
            }
            return nests;
        }
        private static void Write(List<string> others, List<Nest> nests)
        {
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            List<string> all = new List<string>(others);
            // The "R" format round-trips the floats, so positions match the 3 m checks exactly
            // after a reload.
            all.AddRange(nests.Select(n => string.Join("\t", world, n.At.x.ToString("R", CultureInfo.InvariantCulture),
                n.At.y.ToString("R", CultureInfo.InvariantCulture), n.At.z.ToString("R", CultureInfo.InvariantCulture), n.State)));
            // When writing fails, only a log entry is left, and in-memory changes are lost for the
            // next read.
            try { StateFile.Rewrite(FilePath, all); }
            catch (Exception e) { Log("the list of nests could not be written (" + e.Message + ")."); }
        }

        private static void Log(string text) { Plugin.Instance.LoggerGarden("Quest: " + text); }

        private sealed class Nest
        {
            internal Vector3 At;
            // Down: it was cut down, and the spawner will be made again; Up: it is standing
            internal string State = Down;
        }
    }
}
