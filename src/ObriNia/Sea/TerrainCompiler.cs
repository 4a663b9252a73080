using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// One of the world's islands, as ground: its place and turn on the map and its Land in island
    /// coordinates.
    /// </summary>
    internal sealed class TerrainSite
    {
        internal int Index;
        internal string Kind;

        /// <summary>The site's place, and the way its Land's X runs, in world terms.</summary>
        internal float X;
        internal float Z;
        internal float Cos;
        internal float Sin;

        /// <summary>How far from the site's place its ground reaches.</summary>
        internal float Reach;

        /// <summary>The height the Land's heights are measured from.</summary>
        internal float WaterY;

        internal Land Land;
        /// <summary>
        /// Used wherever the site does not set its own biome.
        /// </summary>
        internal Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        internal BiomeSector Sector;
    }

    /// <summary>
    /// The world's islands as real ground: their heights and ground paint, the rocks kept off their biomes,
    /// and the zones round them made afresh once.
    /// </summary>
    internal static class SeaTerrain
    {
        /// <summary>
        /// Set while the mod itself asks the game for ground, so that the islands' own ground is left out.
        /// </summary>
        [System.ThreadStatic]
        private static bool bypass;
        /// <summary>
        /// Once this global key is set, RegenerateZones never runs again in that world; changing
        /// the key makes every world run it once more.
        /// </summary>
        private const string RegeneratedKey = "td_sea_terrain_2";

        /// <summary>The world's islands that are ground, in place.</summary>
        private static volatile TerrainSite[] table = new TerrainSite[0];

        internal static TerrainSite[] Table
        {
            get
            {
                return table;
            }
        }

        /// <summary>Whether there is island ground, and this thread is not asking past it.</summary>
        internal static bool Active
        {
            get
            {
                return table.Length != 0 && !bypass;
            }
        }

        internal static bool Bypass
        {
            get
            {
                return bypass;
            }
            set
            {
                bypass = value;
            }
        }

        private const float ShelfReach = 60f;

        /// <summary>Whether this site's ground is in place.</summary>
        internal static bool Has(int index)
        {
            foreach (TerrainSite site in table)
            {
                if (site.Index == index)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The site's Land, or null.</summary>
        internal static Land LandOf(int index)
        {
            foreach (TerrainSite site in table)
            {
                if (site.Index == index)
                {
                    return site.Land;
                }
            }

            return null;
        }

        /// <summary>A reload between worlds clears the table.</summary>
        internal static void Clear()
        {
            table = new TerrainSite[0];
            // A new world's sector objects must have the rock list put on them again.
            blocked = false;
        }

        /// <summary>
        /// Every vegetation of the game whose prefab is a rock is kept off the islands' biomes.
        /// </summary>
        internal static void BlockRocks()
        {
            ZoneSystem system = ZoneSystem.instance;
            if (blocked || system == null || system.m_vegetation == null || system.m_vegetation.Count == 0)
            {
                return;
            }

            var rocks = new List<string>();
            foreach (ZoneSystem.ZoneVegetation vegetation in system.m_vegetation)
            {
                // Any vegetation whose prefab name has "rock" in it, in any case, is counted as a
                // rock.
                if (vegetation.m_prefab != null && vegetation.m_prefab.name.IndexOf(
                        "rock",
                        System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    rocks.Add(vegetation.m_name);
                }
            }

            foreach (TerrainSite site in table)
            {
                if (site.Sector == null)
                {
                    continue;
                }

                foreach (AltBiome alt in site.Sector.AltBiomes)
                {
                    // Every alt biome gets the same list instance.
                    alt.m_blockVegetationNames = rocks;
                }
            }

            // Blocked only once per table; if Rebuild runs again without Clear, the new sectors
            // stay without the rock list.
            blocked = true;
            SeaLog.Info("terrain: the islands' biomes forbid " + rocks.Count + " kind(s) of rock.");
        }

        private static bool blocked;

        private static BiomeSector MakeSector(string name, Heightmap.Biome biome)
        {
            return new BiomeSector(null, biome)
            {
                AltBiomes =
                {
                    new AltBiome
                    {
                        m_name = name.Replace(" ", ""), m_biome = biome, m_nameOverride = name
                    }
                }
            };
        }

        /// <summary>Whether a point is within this reach of an island's shore.</summary>
        internal static bool NearIsland(Vector3 p, float extra)
        {
            TerrainSite site;
            float lx, lz;
            return InBiome(p.x, p.z, extra, out site, out lx, out lz);
        }

        /// <summary>
        /// Builds the table, and only in a world that is not the menu's.
        /// </summary>
        internal static void Rebuild()
        {
            table = new TerrainSite[0];
            if (!SeaSettings.RealTerrain || !SeaSettings.Islands
                || WorldGenerator.instance == null || WorldGenerator.instance.m_world == null
                || WorldGenerator.instance.m_world.m_menu)
            {
                return;
            }

            // Set while the islands are built, so that the ground read during the build is the
            // game's own and not the islands'.
            bypass = true;
            try
            {
                var grown = new List<TerrainSite>();
                foreach (SeaSite found in SeaWorld.Islands)
                {
                    if (!found.Found)
                    {
                        continue;
                    }

                    Land land = IslandPlans.TerrainLand(found.Kind, found.Index);
                    if (land == null)
                    {
                        continue;
                    }

                    float turn = found.Yaw * Mathf.Deg2Rad;
                    grown.Add(new TerrainSite
                    {
                        Index = found.Index,
                        Kind = found.Kind,
                        X = found.Pos.x,
                        Z = found.Pos.z,
                        Cos = Mathf.Cos(turn),
                        Sin = Mathf.Sin(turn),
                        Reach = land.Yard.Reach,
                        WaterY = 30f,
                        Land = land,
                        Biome = IslandPlans.HeightBiome(IslandPlans.StyleFor(found.Kind, found.Index)),
                        Sector = MakeSector(
                            IslandPlans.BiomeName(found.Kind),
                            IslandPlans.HeightBiome(IslandPlans.StyleFor(found.Kind, found.Index))),
                    });
                }

                table = grown.ToArray();
                SeaLog.Info("terrain: " + table.Length + " island(s) are real ground of this world.");
            }
            catch (System.Exception e)
            {
                SeaLog.Error("terrain: the islands' ground could not be set up: " + e);
                // After a failure, no island is used at all, not only the one that failed.
                table = new TerrainSite[0];
            }
            finally
            {
                bypass = false;
            }
        }

        /// <summary>Whether a world point is within the island's reach, and where it is in the island's own coordinates.</summary>
        internal static bool Locate(TerrainSite s, float wx, float wz, out float lx, out float lz)
        {
            float dx = wx - s.X;
            float dz = wz - s.Z;
            lx = 0f;
            lz = 0f;
            // The reach is checked first and is flat and circular; the rotation is worked out only
            // for points inside it.
            if (dx * dx + dz * dz > s.Reach * s.Reach)
            {
                return false;
            }

            // This rotates the world offset into the island's own axes by the site's yaw.
            lx = dx * s.Cos - dz * s.Sin;
            lz = dx * s.Sin + dz * s.Cos;
            return true;
        }

        private static float Smooth(float u)
        {
            u = u < 0f ? 0f : (u > 1f ? 1f : u);
            // Smoothstep on u clamped to 0–1: u = 0.5 gives 0.5, and u = 0.25 gives 0.15625.
            return u * u * (3f - 2f * u);
        }

        /// <summary>What the first island within reach of a point does to its height and its ground paint.</summary>
        internal static void Height(float wx, float wz, ref float height, ref Color mask)
        {
            foreach (TerrainSite s in table)
            {
                float lx;
                float lz;
                if (!Locate(s, wx, wz, out lx, out lz))
                {
                    continue;
                }

                float shoreDistance = s.Land.ShoreDistance(lx, lz);
                // Beyond 60 outside the shore, this island leaves the ground alone and the next
                // island in the table is tried.
                if (shoreDistance > ShelfReach)
                {
                    continue;
                }

                float wanted = s.WaterY + s.Land.Height(lx, lz);

                // Off the shore, ground the game already made higher than the island's wins.
                if (shoreDistance > 0f && wanted < height)
                {
                    return;
                }

                // A full blend up to 10 outside the shore, fading to none at 60; example: at 35, u
                // = 1 − Smooth(0.5) = 0.5.
                float u = shoreDistance <= 10f ? 1f : 1f - Smooth((shoreDistance - 10f) / 50f);
                height = height + (wanted - height) * u;

                YardShape yard = s.Land.Yard;
                if (shoreDistance <= 0f && s.Land.PavedWeight(lx, lz) > 0.4f)
                {
                    // Paved ground.
                    mask = new Color(0f, 0f, 1f, 1f);
                }

                // The bare patch is checked after the paved ground, so where the two overlap, the
                // bare patch wins.
                if (yard.BareX > 0f && lx > -yard.BareX && lx < yard.BareX && lz > yard.BareZ0 && lz < yard.BareZ1)
                {
                    // The yard's bare patch.
                    mask = new Color(1f, 0f, 0f, 0f);
                }

                // Only the first island whose shelf covers the point shapes it; an island later in
                // the table is never blended in.
                return;
            }
        }

        internal static float BiomeDistance
        {
            get
            {
                return BiomeReach;
            }
        }

        private const float BiomeReach = 14f;
        private const float SectorReach = 78f;

        /// <summary>
        /// The island whose shore is within this reach of the point, and where the point is in its own
        /// coordinates.
        /// </summary>
        internal static bool InBiome(float wx, float wz, float reach, out TerrainSite site, out float lx, out float lz)
        {
            foreach (TerrainSite s in table)
            {
                if (!Locate(s, wx, wz, out lx, out lz))
                {
                    continue;
                }

                // A point within an island's reach but farther than the given distance from its
                // shore lets the search go on to the next island.
                if (s.Land.ShoreDistance(lx, lz) <= reach)
                {
                    site = s;
                    return true;
                }
            }

            site = null;
            lx = 0f;
            lz = 0f;
            return false;
        }

        internal static float SectorDistance
        {
            get
            {
                return SectorReach;
            }
        }

        /// <summary>
        /// Once per world, on the server: the zones round the islands are marked as not yet made and the
        /// game's old plants on them are removed, so that the game places its vegetation on the new ground.
        /// Nothing is done while any of those zones is loaded.
        /// </summary>
        internal static void RegenerateZones()
        {
            ZoneSystem system = ZoneSystem.instance;
            if (system == null || !Active || ZNet.instance == null || !ZNet.instance.IsServer()
                || ZNetScene.instance == null)
            {
                return;
            }

            // If the zones were loaded when this last ran, the key is not set, so the work is
            // tried again on a later call.
            if (system.GetGlobalKey(RegeneratedKey))
            {
                return;
            }

            FieldInfo field = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
            var generated = field != null ? field.GetValue(system) as HashSet<Vector2s> : null;
            if (generated == null)
            {
                SeaLog.Warn("terrain: the list of made zones was not found; the islands' zones are not made afresh.");
                return;
            }

            var zones = new List<Vector2s>();
            foreach (TerrainSite site in table)
            {
                // Each zone of the square that holds the reach circle is included; a zone shared
                // by two islands is listed twice, and the second removal just does not count.
                Vector2s a = ZoneSystem.GetZone(new Vector3(site.X - site.Reach, 0f, site.Z - site.Reach));
                Vector2s b = ZoneSystem.GetZone(new Vector3(site.X + site.Reach, 0f, site.Z + site.Reach));
                for (int zx = a.x; zx <= b.x; zx++)
                {
                    for (int zy = a.y; zy <= b.y; zy++)
                    {
                        zones.Add(new Vector2s(zx, zy));
                    }
                }
            }

            foreach (Vector2s zone in zones)
            {
                // The whole job is put off if even one zone is loaded, so the zones are never made
                // afresh while a player is in them.
                if (system.IsZoneLoaded(zone))
                {
                    SeaLog.Limited("sea.terrain.loaded", "terrain: a zone of an island is loaded now; the zones are made afresh as soon as no one is near them.");
                    return;
                }
            }

            // The game's vegetation prefabs: those of them on the islands, not the mod's own, are removed.
            var known = new HashSet<string>();
            foreach (ZoneSystem.ZoneVegetation vegetation in system.m_vegetation)
            {
                if (vegetation.m_prefab != null)
                {
                    known.Add(vegetation.m_prefab.name);
                }
            }

            int gone = 0;
            foreach (Vector2s zone in new HashSet<Vector2s>(zones))
            {
                foreach (ZDO z in SeaPieces.Gather(ZoneSystem.GetZonePos(zone), ZoneSystem.c_ZoneSize * 0.75f))
                {
                    // Only the game's own vegetation is taken away; the mod's objects and anything
                    // that is not vegetation stay.
                    if (!SeaPieces.IsOurs(z) && ZoneSystem.GetZone(z.GetPosition()).Equals(zone))
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        if (prefab != null && known.Contains(prefab.name))
                        {
                            SeaIslandDirector.Remove(z);
                            gone++;
                        }
                    }
                }
            }

            int made = 0;
            foreach (Vector2s zone in zones)
            {
                if (generated.Remove(zone))
                {
                    made++;
                }
            }

            // The key is set even when no zone was in the made list, so this is done once per
            // world.
            system.SetGlobalKey(RegeneratedKey);
            SeaLog.Info("terrain: " + made + " zone(s) round the islands are made afresh and " +
                        gone + " plant(s) of the old ground are gone (the game will place its vegetation there).");
        }
    }
}
