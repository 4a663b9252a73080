/*
 * Lends the sea around each island its own "Pirate Den" biome sector and eases the water shoal in
 * toward its coast. At looks up the first island whose coast lies within reach of a point and
 * hands out one cached sector per land biome; the Weather and Where patches use it to override the
 * environment biome and the local player's biome. Tick runs at most every two seconds,
 * re-detecting depth on each water volume near an island and scaling it down by distance to the
 * coast. The shallowed set remembers graded volumes so they are restored once no island is close,
 * and Forget empties it on a reload.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.ItIsle;

internal static class LevSea
{
    internal const string Name = "Pirate Den";

    /// <summary>
    /// A point counts as the island's sea while it is no more than 30 m off the ground edge.
    /// </summary>
    private const float BiomeReach = 30f;

    // Where the per-island shoal is graded in: calm at the bank, then the
    // sea's own depth.
    private const float Calm = 15f;
    /// <summary>
    /// Fade is (offshore − 15) / 60, clamped: at 45 m offshore a depth is halved, within 15 m it
    /// becomes zero, and from 75 m on it is left alone.
    /// </summary>
    private const float Grading = 60f;

    /// <summary>
    /// One sector per land biome, reused so the reference comparison in Where sees the same object
    /// on every update and does not re-announce it.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, BiomeSector> sectors = new();

    private static readonly FieldInfo Depths = AccessTools.Field(typeof(WaterVolume), "m_normalizedDepth");
    private static readonly FieldInfo OneDepth = AccessTools.Field(typeof(WaterVolume), "m_oneDepth");
    private static readonly MethodInfo Detect = AccessTools.Method(typeof(WaterVolume), "DetectWaterDepth");
    private static readonly MethodInfo Material = AccessTools.Method(typeof(WaterVolume), "SetupMaterial");

    private static BiomeSector Make(Heightmap.Biome biome)
    {
        return new BiomeSector(null, biome)
        {
            AltBiomes = { new AltBiome { m_name = "PirateDen", m_biome = biome, m_nameOverride = Name } },
        };
    }

    /// <summary>
    /// The first matching island in LevCastle.All wins; null means no island is within reach.
    /// </summary>
    private static BiomeSector At(Vector3 point)
    {
        foreach (LevCastle castle in LevCastle.All)
        {
            if (castle == null || castle.Island == null || castle.Island.Shape == null || Offshore(castle, point) > BiomeReach)
            {
                continue;
            }
            if (!sectors.TryGetValue(castle.Land, out BiomeSector sector))
            {
                sectors[castle.Land] = sector = Make(castle.Land);
            }
            return sector;
        }
        return null;
    }

    /// <summary>Metres from the island's ground edge (negative on it).</summary>
    private static float Offshore(LevCastle castle, Vector3 point)
    {
        Vector3 local = castle.Island.Local(point);
        if (castle.Island.Shape is not LevCastleShape s)
        {
            // Shapes other than LevCastleShape count as far away, so they get no sector and no
            // grading.
            return 1000f;
        }
        // Inside the square, minus a 4 m margin, the shape's own inland distance is used, negated;
        // outside it a circle of radius 55 + Far stands in for the coast.
        if (Mathf.Abs(local.x) < s.Half - 4f && Mathf.Abs(local.z) < s.Half - 4f)
        {
            return -s.Inland(local.x, local.z);
        }
        return new Vector2(local.x, local.z).magnitude - (55f + castle.Far);
    }

    internal static void Tick()
    {
        if (Time.time < next)
        {
            return;
        }
        next = Time.time + 2f;

        // Volumes Unity has destroyed compare equal to null and are dropped.
        shallowed.RemoveWhere(v => v == null);
        if (LevCastle.All.Count == 0 && shallowed.Count == 0)
        {
            return;
        }

        foreach (WaterVolume volume in WaterVolume.Instances)
        {
            // Volumes with a forced depth keep it untouched.
            if (volume == null || volume.m_heightmap == null || volume.m_forceDepth >= 0f)
            {
                continue;
            }
            // Near an island at all?
            bool near = false;
            foreach (LevCastle castle in LevCastle.All)
            {
                if (castle != null && castle.Island != null && castle.Island.Shape != null
                    && Vector3.Distance(Flat(volume.transform.position), Flat(castle.transform.position)) < 260f)
                {
                    near = true;
                    break;
                }
            }
            // Volumes graded earlier are still visited, so leaving an island's range lets them
            // recover their natural depth.
            if (!near && !shallowed.Contains(volume))
            {
                continue;
            }

            // Clearing the single depth and re-detecting starts from natural values; without this
            // the fades below would compound on every tick.
            OneDepth.SetValue(volume, -1f);
            Detect.Invoke(volume, null);

            bool graded = false;
            float[] depths = (float[])Depths.GetValue(volume);
            Vector2[] corner =
            {
                new Vector2(-32f, 32f), new Vector2(32f, 32f),
                new Vector2(32f, -32f), new Vector2(-32f, -32f),
            };
            for (int i = 0; i < 4; i++)
            {
                Vector3 point = volume.transform.position + new Vector3(corner[i].x, 0f, corner[i].y);
                foreach (LevCastle castle in LevCastle.All)
                {
                    if (castle == null || castle.Island == null || castle.Island.Shape == null)
                    {
                        continue;
                    }
                    // With several islands the fades multiply, so the shallowest result wins.
                    float fade = Mathf.Clamp01((Offshore(castle, point) - Calm) / Grading);
                    if (fade < 1f)
                    {
                        depths[i] *= fade;
                        graded = true;
                    }
                }
            }

            if (graded)
            {
                // Four equal corners are stored as one uniform depth; otherwise −1 keeps the
                // per-corner values.
                bool flat = depths[0].Equals(depths[1]) && depths[0].Equals(depths[2]) && depths[0].Equals(depths[3]);
                OneDepth.SetValue(volume, flat ? depths[0] : -1f);
                shallowed.Add(volume);
            }
            else
            {
                shallowed.Remove(volume);
            }
            // Reapplies the material so the changed depths take effect.
            Material.Invoke(volume, null);
        }
    }

    private static UnityEngine.Vector3 Flat(UnityEngine.Vector3 p)
    {
        p.y = 0f;
        return p;
    }

    /// <summary>A reload wires the volumes afresh: what they held is gone with them.</summary>
    internal static void Forget()
    {
        shallowed.Clear();
    }

    private static readonly HashSet<WaterVolume> shallowed = new();
    private static float next;

    /// <summary>
    /// Near an island, the weather follows the island's sea region.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetBiome))]
    internal static class Weather
    {
        /// <summary>
        /// Only the camera position is checked, so the override follows the view rather than any
        /// player.
        /// </summary>
        private static void Postfix(ref BiomeSector __result)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null || LevCastle.All.Count == 0)
            {
                return;
            }
            BiomeSector sector = At(camera.transform.position);
            if (sector != null)
            {
                __result = sector;
            }
        }
    }

    /// <summary>
    /// The local player only.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateBiome))]
    internal static class Where
    {
        private static readonly FieldInfo Current = AccessTools.Field(typeof(Player), "m_currentBiome");
        private static readonly FieldInfo Data = AccessTools.Field(typeof(Player), "m_currentBiomeData");
        private static readonly MethodInfo Known = AccessTools.Method(typeof(Player), "AddKnownBiome");

        /// <summary>
        /// Returning false skips the game's own UpdateBiome; other players, the intro, a missing
        /// HUD or open sea fall back to it.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (LevCastle.All.Count == 0 || __instance != Player.m_localPlayer
                || Player.m_localPlayer.InIntro() || MessageHud.instance == null)
            {
                return true;
            }
            BiomeSector sector = At(__instance.transform.position);
            if (sector == null)
            {
                return true;
            }
            // Fields are written and AddKnownBiome called only when the sector changes, not on
            // every update.
            if (Data.GetValue(__instance) != sector)
            {
                Current.SetValue(__instance, sector.Biome);
                Data.SetValue(__instance, sector);
                Known.Invoke(__instance, new object[] { sector });
            }
            return false;
        }
    }
}
