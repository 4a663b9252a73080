using System;
using System.Collections.Generic;
using System.IO;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>Island definitions: each kind of island is laid out through the builder,
    /// deterministically from its seed, so every peer builds the same plan.</summary>
    internal static class IslandPlans
    {
        internal const int Version = 21;

        /// <summary>Height of the meadow yard's land above the sea.</summary>
        internal const float MeadowTop = 6f;

        /// <summary>Relief allowance used when planting and placing stones.</summary>
        internal const float MeadowRelief = 0.6f;

        /// <summary>The kind of the meadow yard.</summary>
        internal const string MeadowKind = "stronghold_meadows";

        /// <summary>Height of the Belmont land above the sea.</summary>
        internal const float BelmontTop = 4f;

        /// <summary>Height of the Fort Torment land above the sea.</summary>
        internal const float FortFloor = 3f;

        /// <summary>The camp fire prefab.</summary>
        private static string FireName { get { return SeaNames.Fire; } }

        /// <summary>
        /// The yard's shape: its bare centre and the plots (houses and a field).
        /// </summary>
        internal static YardShape NewYard()
        {
            YardShape yard = new YardShape { BareX = 13f, BareZ0 = -13f, BareZ1 = 14f };
            // Plots are created at the yard's inland height. MeadowYard later reads them back from
            // the built land.
            float floor = yard.Inland;
            yard.Plots.Add(new YardShape.Plot { X = -30f, Z = 6f, R = 9f, H = floor, Kind = 0 });
            yard.Plots.Add(new YardShape.Plot { X = 30f, Z = 10f, R = 9f, H = floor, Kind = 0 });
            yard.Plots.Add(new YardShape.Plot { X = -12f, Z = -30f, R = 9f, H = floor, Kind = 0 });
            yard.Plots.Add(new YardShape.Plot { X = 14f, Z = -31f, R = 9f, H = floor, Kind = 0 });
            // Kind 1 is the field, and Farm fences it. Kind 0 plots get houses.
            yard.Plots.Add(new YardShape.Plot { X = 26f, Z = -14f, R = 6f, H = floor, Kind = 1 });
            return yard;
        }

        /// <summary>Builds a plan by name, then applies the shared postprocessing:
        /// reward chests, tier, boss flag, protected radius and a report.</summary>
        internal static IslandPlan Build(string kind, Transform root, int seed, int site = -1)
        {
            // Site must be set here, before any layout runs, because BlueprintIsland reads it to
            // pick the tier.
            IslandBuilder b = new IslandBuilder(root, seed) { Site = site };
            b.Plan.Name = kind;
            // A layout that throws is logged, and the partial plan still goes through the
            // postprocessing below and is returned.
            try
            {
                switch (kind)
                {
                    case "corsair1": Cove(b); break;
                    case "corsair2": Fort(b); break;
                    case "corsair3": Harbour(b); break;
                    case "wild1": BoneIsle(b); break;
                    case "wild2": TrollRock(b); break;
                    case "wild3": DrownedIsle(b); break;
                    case MeadowKind: MeadowYard(b); break;
                    case "stronghold_mountains": Stronghold(b, StyleFor(kind, site)); break;
                    case "belmont": Belmont(b); break;
                    case "fort_torment": FortTorment(b); break;
                    default:
                        // <style>_<biome>: the three camps, in any biome
                        if (!BiomeCamp(b, kind)) { SeaLog.Warn("no island plan named " + kind); }
                        break;
                }
            }
            catch (Exception ex) { SeaLog.Error("island " + kind + " could not be built: " + ex); }

            // Only the first chest stays, as the reward chest.
            if (b.Plan.Chests.Count > 0)
            {
                IslandPlan.ObjectSpot keep = b.Plan.Chests[0];
                keep.Prefab = SeaNames.Reward;
                b.Plan.Chests.Clear();
                b.Plan.Chests.Add(keep);
            }
            // The rite chest, when a layout sets one, also becomes the reward prefab, on top of
            // the kept chest.
            if (b.Plan.Rite != null) { b.Plan.Rite.Prefab = SeaNames.Reward; }
            // This runs after the layout, so these values override anything the layout set.
            // BiomeCamp sets its own tier, and the corsair and wild kinds keep whatever the
            // builder gave them.
            switch (kind)
            {
                case MeadowKind:
                    b.Plan.Tier = 2;
                    b.Plan.Boss = true;
                    b.Plan.Protect = 58f;
                    break;
                case "stronghold_mountains":
                    // StyleFor depends only on the world seed and the site, so this repeats the
                    // style the layout was built with.
                    b.Plan.Tier = TierOfStyle(StyleFor(kind, site));
                    b.Plan.Boss = true;
                    b.Plan.Protect = 30f;
                    break;
                case "belmont":
                    b.Plan.Tier = TierOfStyle(StyleFor(kind, site));
                    b.Plan.Boss = true;
                    b.Plan.Protect = 60f;
                    break;
                case "fort_torment":
                    b.Plan.Tier = TierOfStyle(StyleFor(kind, site));
                    b.Plan.Boss = true;
                    b.Plan.Protect = 132f;
                    break;
            }
            b.Report(kind);
            return b.Plan;
        }

        /// <summary>
        /// The <c>cove_swamp</c>, <c>fort_mountain</c>, <c>harbour_plains</c> kinds: the camps
        /// built in the named biome, at that biome's tier.
        /// </summary>
        private static bool BiomeCamp(IslandBuilder b, string kind)
        {
            // Splits at the first underscore. Kinds with their own case above never reach here.
            int u = kind.IndexOf('_');
            if (u < 0) { return false; }
            string size = kind.Substring(0, u);
            string biome = kind.Substring(u + 1);
            LandStyle style;
            switch (biome)
            {
                case "blackforest": style = LandStyle.BlackForest; break;
                case "swamp": style = LandStyle.Swamp; break;
                case "mountain": style = LandStyle.Mountain; break;
                case "plains": style = LandStyle.Plains; break;
                case "mistlands": style = LandStyle.Mistlands; break;
                default: return false;
            }
            // The camp's tier follows the biome alone, so a cove in the plains is as hard as a
            // harbour there.
            int tier = TierOfStyle(style);
            switch (size)
            {
                case "cove": Cove(b, style, tier); break;
                case "fort": Fort(b, style, tier); break;
                case "harbour": Harbour(b, style, tier); break;
                default: return false;
            }
            // Set here because Build's second switch does not cover these kinds.
            b.Plan.Tier = tier;
            return true;
        }

        /// <summary>Biome dressing: trees, bushes, rocks on land and rocks in the shallows.</summary>
        private static void Biome(IslandBuilder b, LandStyle style, int trees, int bushes, int rocks, int shallows)
        {
            string[] tr, bu, ro;
            switch (style)
            {
                case LandStyle.BlackForest: tr = ForestTrees; bu = ForestBushes; ro = ForestRocks; break;
                case LandStyle.Swamp: tr = SwampTrees; bu = SwampBushes; ro = SwampRocks; break;
                case LandStyle.Mountain: tr = MountainTrees; bu = MountainBushes; ro = MountainRocks; break;
                case LandStyle.Plains: tr = PlainsTrees; bu = PlainsBushes; ro = PlainsRocks; break;
                case LandStyle.Mistlands: tr = MistTrees; bu = MistBushes; ro = MistRocks; break;
                default: tr = MeadowTrees; bu = MeadowBushes; ro = MeadowRocks; break;
            }
            float top = b.Plan.Top;
            b.Plant(tr, trees, 0.55f, 0.92f, 0.8f, 1.2f, MeadowRelief);
            b.Plant(bu, bushes, 0.35f, 0.95f, 0.8f, 1.3f, MeadowRelief);
            b.Stones(ro, rocks, 0.50f, 0.98f, 0.9f, 1.8f, top + 2.5f, MeadowRelief);
            // Ranges above 1 set these rocks apart from the land ones. They also take their own
            // height and relief.
            b.Stones(ro, shallows, 1.02f, 1.30f, 1.2f, 2.4f, 2.8f, 2.5f);
        }

        /// <summary>Difficulty in steps by the biome, whatever the size of the camp.</summary>
        internal static int TierOfStyle(LandStyle style)
        {
            switch (style)
            {
                case LandStyle.BlackForest: return 2;
                case LandStyle.Swamp: return 3;
                case LandStyle.Mountain: return 4;
                case LandStyle.Plains: return 5;
                case LandStyle.Mistlands: return 6;
                default: return 1;
            }
        }

        /// <summary>The style of a stronghold site, picked from the world seed and the
        /// site index alone, so every peer gets the same one.</summary>
        /// <param name="kind">The island kind.</param>
        /// <param name="index">The site index.</param>
        /// <returns>The resulting land style.</returns>
        internal static LandStyle StyleFor(string kind, int index)
        {
            // Only the three stronghold kinds draw a style. Every other kind reports Meadows
            // whatever its real biome.
            if (kind != "stronghold_mountains" && kind != "belmont" && kind != "fort_torment")
            {
                return LandStyle.Meadows;
            }
            // Falls back to seed 1 when no world is loaded, so the style is still fixed per site
            // index rather than failing.
            long home = WorldGenerator.instance != null && WorldGenerator.instance.m_world != null
                ? WorldGenerator.instance.m_world.m_seed : 1L;
            // Mixes the world seed and the site index into a non-negative Int32 seed: unchecked
            // lets the long product wrap, and the mask clears the sign bit. With no world loaded,
            // site 0 gives 1*31 + 0 + 17 = 48.
            System.Random rng = new System.Random((int)(unchecked(home * 31L + index * 7919L + 17L) & int.MaxValue));
            LandStyle[] all = new LandStyle[]
                { LandStyle.BlackForest, LandStyle.Swamp, LandStyle.Mountain, LandStyle.Plains, LandStyle.Mistlands };
            return all[rng.Next(all.Length)];
        }

        /// <summary>The vanilla biome of each land style.</summary>
        internal static Heightmap.Biome HeightBiome(LandStyle style)
        {
            switch (style)
            {
                case LandStyle.BlackForest: return Heightmap.Biome.BlackForest;
                case LandStyle.Swamp: return Heightmap.Biome.Swamp;
                case LandStyle.Mountain: return Heightmap.Biome.Mountain;
                case LandStyle.Plains: return Heightmap.Biome.Plains;
                case LandStyle.Mistlands: return Heightmap.Biome.Mistlands;
                default: return Heightmap.Biome.Meadows;
            }
        }

        /// <summary>The tier a player needs to approach an island, 0 for none.</summary>
        /// <param name="kind">The island kind.</param>
        /// <param name="index">The site index.</param>
        /// <returns>The required tier.</returns>
        internal static int RequiredTier(string kind, int index)
        {
            if (kind == MeadowKind) { return 2; }
            if (kind == "stronghold_mountains" || kind == "belmont" || kind == "fort_torment")
            { return Math.Max(3, TierOfStyle(StyleFor(kind, index))); }
            return 0;
        }

        /// <summary>
        /// A few extra props of the biome over the clearing; the meadows get none.
        /// </summary>
        private static void Dress(IslandBuilder b, LandStyle style, int count)
        {
            string[] names;
            switch (style)
            {
                case LandStyle.BlackForest: names = ForestDress; break;
                case LandStyle.Swamp: names = SwampDress; break;
                case LandStyle.Mountain: names = MountainDress; break;
                case LandStyle.Plains: names = PlainsDress; break;
                case LandStyle.Mistlands: names = MistDress; break;
                // Meadows and any other style get no extra props.
                default: return;
            }
            b.Plant(names, count, 0.3f, 0.9f, 0.8f, 1.2f, MeadowRelief);
        }

        /// <summary>A vertical log pole, its top a touch below the given height.</summary>
        /// <param name="x">The x.</param>
        /// <param name="z">The z.</param>
        /// <param name="top">The top.</param>
        /// <param name="height">The height scale.</param>
        private static void Pole(IslandBuilder b, float x, float z, float top, float height = 1f)
        {
            GameObject pole = b.Prop("wood_pole_log_4", new Vector3(x, 0, z), b.Between(0f, 360f),
                new Vector3(1f, height, 1f));
            // The pole's top sits 0.2 below the given height.
            b.Fit(pole, x, z, top - 0.2f, float.NaN);
        }

        /// <summary>
        /// A ring of log poles around the clearing, with a gate gap facing angle 0.
        /// </summary>
        /// <param name="radius">The radius in metres.</param>
        /// <param name="baseTop">The base top.</param>
        /// <param name="count">The number.</param>
        /// <param name="gapDegrees">The gap degrees.</param>
        private static void Stockade(IslandBuilder b, float radius, float baseTop, int count, float gapDegrees)
        {
            for (int i = 0; i < count; i++)
            {
                // x uses sin and z uses cos, so angle 0 points along +z, and the gate faces +z.
                float a = i * 360f / count;
                // Skips every angle within gapDegrees of 0 on either side, so the gate is up to
                // twice gapDegrees wide. Cove's 22 poles at 28° skip 0°, 16.4° and 343.6°, leaving
                // 19.
                if (Mathf.Abs(Mathf.DeltaAngle(a, 0f)) < gapDegrees) { continue; }   // the gate
                Pole(b, Mathf.Sin(a * Mathf.Deg2Rad) * radius,
                    Mathf.Cos(a * Mathf.Deg2Rad) * radius, baseTop, b.Between(0.8f, 1.1f));
            }
        }

        /// <summary>A fire (or the given prefab) on the ground.</summary>
        /// <param name="x">The x.</param>
        /// <param name="z">The z.</param>
        /// <param name="top">The top.</param>
        /// <param name="prefab">The prefab.</param>
        private static void Hearth(IslandBuilder b, float x, float z, float top, string prefab = null)
        {
            b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
            {
                Prefab = prefab ?? FireName,
                Local = new Vector3(x, top, z),
            });
        }

        /// <summary>
        /// Barrels and chests around a point, and optionally a table with two chairs.
        /// </summary>
        /// <param name="cx">The cx.</param>
        /// <param name="cz">The cz.</param>
        /// <param name="top">The top.</param>
        /// <param name="barrels">The barrels.</param>
        /// <param name="crates">The crates.</param>
        /// <param name="table">The table.</param>
        private static void Furnish(IslandBuilder b, float cx, float cz, float top, int barrels, int crates, bool table)
        {
            for (int i = 0; i < barrels; i++)
            {
                float a = b.Between(0f, 6.28f), d = b.Between(1.5f, 4.5f);
                float x = cx + Mathf.Sin(a) * d, z = cz + Mathf.Cos(a) * d;
                b.Fit(b.Prop("barrell", x, 0f, z, b.Between(0f, 360f)), x, z, top);
            }
            for (int i = 0; i < crates; i++)
            {
                float a = b.Between(0f, 6.28f), d = b.Between(2.5f, 5.5f);
                float x = cx + Mathf.Sin(a) * d, z = cz + Mathf.Cos(a) * d;
                b.Fit(b.Prop("piece_chest_wood", x, 0f, z, b.Between(0f, 360f)), x, z, top);
            }
            if (table)
            {
                float tx = cx + 2f, tz = cz - 1f;
                b.Fit(b.Prop("piece_table", tx, 0f, tz, 20f), tx, tz, top);
                b.Fit(b.Prop("piece_chair", tx + 0.9f, 0f, tz, 90f), tx + 0.9f, tz, top);
                b.Fit(b.Prop("piece_chair", tx - 0.9f, 0f, tz, -90f), tx - 0.9f, tz, top);
            }
        }

        /// <summary>A corsair garrison around a camp: the captain near the hearth, raiders
        /// on a ring, archers (and mages from tier 4) on a wider ring.</summary>
        /// <param name="tier">The difficulty tier, 1-6 in steps.</param>
        /// <param name="raiders">The raiders.</param>
        /// <param name="archers">The archers.</param>
        /// <param name="cx">The cx.</param>
        /// <param name="cz">The cz.</param>
        /// <param name="radius">The radius in metres.</param>
        private static void Garrison(IslandBuilder b, int tier, int raiders, int archers, float cx, float cz, float radius)
        {
            b.Plan.Creatures.Add(new IslandPlan.SpawnSpot
            { Prefab = SeaCorsairs.Pick(tier, CorsairRole.Captain), Local = new Vector3(cx, 0f, cz + 1.5f), Yaw = 180f });
            for (int i = 0; i < raiders; i++)
            { Around(b, SeaCorsairs.Pick(tier, CorsairRole.Raider), cx, cz, radius, i, raiders); }
            for (int i = 0; i < archers; i++)
            {
                // From tier 4, every third archer (i = 2, 5, ...) is a mage.
                CorsairRole role = tier >= 4 && i % 3 == 2 ? CorsairRole.Mage : CorsairRole.Archer;
                // The + 0.5 puts archers between the raiders' angles, on a ring 1.3 times wider.
                Around(b, SeaCorsairs.Pick(tier, role), cx, cz, radius * 1.3f, i + 0.5f, archers);
            }
        }

        /// <summary>One creature on the ring at <c>radius</c>, facing the centre.</summary>
        /// <param name="cx">The cx.</param>
        /// <param name="cz">The cz.</param>
        /// <param name="radius">The radius in metres.</param>
        /// <param name="i">The index.</param>
        /// <param name="of">The of.</param>
        private static void Around(IslandBuilder b, string prefab, float cx, float cz, float radius, float i, int of)
        {
            // i is a float, so i / of is a real fraction. i = 1 of 4 gives 1.57 rad, a quarter
            // turn. Half-step values such as 0.5 place a creature midway between whole-step ones.
            // The ±0.3 rad jitter draws from the builder's sequence.
            float a = i / of * 6.28f + b.Between(-0.3f, 0.3f);
            b.Plan.Creatures.Add(new IslandPlan.SpawnSpot
            {
                Prefab = prefab,
                Local = new Vector3(cx + Mathf.Sin(a) * radius, 0f, cz + Mathf.Cos(a) * radius),
                Yaw = a * Mathf.Rad2Deg + 180f,
            });
        }

        /// <summary>A tilted wreck, sunk a little into the ground.</summary>
        /// <param name="x">The x.</param>
        /// <param name="z">The z.</param>
        /// <param name="top">The top.</param>
        /// <param name="yaw">The yaw.</param>
        /// <param name="tiltX">The tilt x.</param>
        /// <param name="tiltZ">The tilt z.</param>
        private static void Wreck(IslandBuilder b, string prefab, float x, float z, float top, float yaw,
            float tiltX, float tiltZ)
        {
            GameObject go = b.Prop(prefab, new Vector3(x, 0f, z), yaw, Vector3.one);
            // Prop can return null, for example for an unknown prefab. The wreck is then skipped.
            if (go == null) { return; }
            // Replaces the yaw-only rotation from Prop with the tilted one before fitting. The
            // wreck then sinks 0.8 below top.
            go.transform.localRotation = Quaternion.Euler(tiltX, yaw, tiltZ);
            b.Fit(go, x, z, top - 0.8f);
        }

        /// <summary>
        /// Corsair Cove: palisade, hearth, furniture, two wrecks, a chest and a small garrison.
        /// </summary>
        /// <param name="style">The land style or biome.</param>
        /// <param name="tier">The difficulty tier, 1-6 in steps.</param>
        private static void Cove(IslandBuilder b, LandStyle style = LandStyle.Meadows, int tier = 1)
        {
            b.MakeLand(style, 24f, 12f, 2f, 0.8f, false, 7f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 13f);
            Biome(b, style, 22, 16, 9, 6);
            Dress(b, style, 10);
            Stockade(b, 11f, top, 22, 28f);
            Hearth(b, 0f, 0f, top);
            Furnish(b, 0f, 0f, top, 5, 3, true);
            // Two hulks on the beach.
            Wreck(b, "shipwreck_karve_bow", -9f, -3f, top, 70f, 8f, 6f);
            Wreck(b, "shipwreck_karve_stern", -8f, 6f, top, 110f, -6f, 4f);
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            {
                Prefab = "TreasureChest_meadows",
                Local = new Vector3(-3.5f, top, -4.5f), Yaw = 30f,
            });
            Garrison(b, tier, 3, 2, 0f, 0f, 4.5f);
        }

        /// <summary>
        /// Corsair Fort: stone pillars and arches, banners on poles, braziers and fires,
        /// a wreck, two chests and a garrison.
        /// </summary>
        /// <param name="style">The land style or biome.</param>
        /// <param name="tier">The difficulty tier, 1-6 in steps.</param>
        private static void Fort(IslandBuilder b, LandStyle style = LandStyle.BlackForest, int tier = 2)
        {
            b.MakeLand(style, 30f, 17f, 2.6f, 1.4f, false, 9f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 17.5f);
            Biome(b, style, 30, 14, 12, 8);
            Dress(b, style, 12);
            // Pillars in a ring, leaving the gate gap at angle 0.
            for (int i = 0; i < 12; i++)
            {
                float a = i * 360f / 12;
                // With 12 pillars at 30° steps only i = 0 is skipped. The continue comes before
                // the arch, so the arch at 15° is skipped with it.
                if (Mathf.Abs(Mathf.DeltaAngle(a, 0f)) < 25f) { continue; }   // gate
                float px = Mathf.Sin(a * Mathf.Deg2Rad) * 15f, pz = Mathf.Cos(a * Mathf.Deg2Rad) * 15f;
                b.Fit(b.Prop("stone_pillar", px, 0f, pz, a), px, pz, top);
                if (i % 2 == 0)   // arches between the pillars
                {
                    // Each arch sits halfway, 15°, toward the next pillar, and is turned 90° to
                    // span between them.
                    float ax = a + 15f;
                    float apx = Mathf.Sin(ax * Mathf.Deg2Rad) * 15f, apz = Mathf.Cos(ax * Mathf.Deg2Rad) * 15f;
                    b.Fit(b.Prop("stone_arch", apx, 0f, apz, ax + 90f), apx, apz, top);
                }
            }
            // Banners on poles, with a brazier between each pair.
            for (int i = 0; i < 4; i++)
            {
                float a = 45f + i * 90f;
                float bx = Mathf.Sin(a * Mathf.Deg2Rad) * 9f, bz = Mathf.Cos(a * Mathf.Deg2Rad) * 9f;
                Pole(b, bx, bz, top, 1.15f);
                // i % 3 cycles the banner suffix 3, 4, 5, 3. The banner is fitted 3.59 above top,
                // on the pole.
                b.Fit(b.Prop("piece_banner0" + (3 + i % 3), bx + 0.5f, 0f, bz, a + 90f, 1.6f), bx + 0.5f, bz, top + 3.59f);
                // a + 45 lands on 90°, 180°, 270° and 360°, so each brazier sits between two
                // banners, on a 10 m ring.
                Hearth(b, Mathf.Sin((a + 45f) * Mathf.Deg2Rad) * 10f,
                    Mathf.Cos((a + 45f) * Mathf.Deg2Rad) * 10f, top, SeaNames.Brazier);
            }
            Hearth(b, 0f, -2f, top);
            Furnish(b, 0f, -2f, top, 6, 4, true);
            Wreck(b, "shipwreck_vikingship_front", 11f, -8f, top, 20f, 5f, -5f);
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot { Prefab = "TreasureChest_swamp", Local = new Vector3(-4, top, -6), Yaw = 200f });
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot { Prefab = "TreasureChest_mountains", Local = new Vector3(4.5f, top, -7), Yaw = 160f });
            Garrison(b, tier, 4, 3, 0f, -1f, 5f);
        }

        /// <summary>
        /// Corsair Harbour: palisade, a raised platform on poles, a ring of stone walls,
        /// a fire and two braziers, furniture, two wrecks, two chests and a garrison.
        /// </summary>
        /// <param name="style">The land style or biome.</param>
        /// <param name="tier">The difficulty tier, 1-6 in steps.</param>
        private static void Harbour(IslandBuilder b, LandStyle style = LandStyle.Plains, int tier = 3)
        {
            b.MakeLand(style, 34f, 21f, 3f, 1f, false, 11f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 21.5f);
            Biome(b, style, 8, 20, 14, 8);
            Dress(b, style, 14);

            Stockade(b, 18f, top, 34, 20f);

            // The platform: four poles, a taller pole at each, and a floor on top.
            for (int i = 0; i < 4; i++)
            {
                // Poles at x 10 or 14 and z -10 or -6 frame the 2×2 floor tiles at x 11/13 and z
                // -9/-7.
                float x = (i % 2 == 0 ? -1f : 1f) * 2f + 12f, z = (i < 2 ? -1f : 1f) * 2f - 8f;
                b.Fit(b.Prop("wood_pole_log_4", x, 0f, z, 0f), x, z, float.NaN, top + 8.2f);
                b.Fit(b.Prop("wood_pole_log_4", new Vector3(x, 0, z), 0f, new Vector3(1f, 1.15f, 1f)), x, z, top - 0.3f);
            }
            for (int gx = 0; gx < 2; gx++)
            {
                for (int gz = 0; gz < 2; gz++)
                {
                    float x = 11f + gx * 2f, z = -9f + gz * 2f;
                    b.Fit(b.Prop("wood_floor", x, 0, z, 0f), x, z, float.NaN, top + 8.5f);
                }
            }

            // A ring of stone walls.
            for (int i = 0; i < 7; i++)
            {
                // Seven walls from 40° to 280° on a 7 m ring centred at (0, -4), leaving an
                // opening around 0°. i = 0, 3 and 6 get the larger wall.
                float a = 40f + i * 40f, px = Mathf.Sin(a * Mathf.Deg2Rad) * 7f, pz = Mathf.Cos(a * Mathf.Deg2Rad) * 7f - 4;
                b.Fit(b.Prop(i % 3 == 0 ? "stone_wall_4x2" : "stone_wall_2x1", px, 0, pz, a + 90), px, pz, top);
            }

            Hearth(b, 0f, -4f, top);
            Hearth(b, 6f, 6f, top, SeaNames.Brazier);
            Hearth(b, -6f, 6f, top, SeaNames.Brazier);
            Furnish(b, 0f, -4f, top, 7, 5, true);

            Wreck(b, "shipwreck_vikingship_rear", -14f, -10f, top, 40f, 10f, 8f);
            Wreck(b, "shipwreck_karve_bow", 16f, 6f, top, 250f, -9f, 5f);
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot { Prefab = "TreasureChest_plains_stone", Local = new Vector3(-2.5f, top, -9), Yaw = 180f });
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot { Prefab = "TreasureChest_plains_stone", Local = new Vector3(3f, top, -9.5f), Yaw = 175f });
            Garrison(b, tier, 5, 4, 0f, -3f, 5.5f);
        }

        /// <summary>
        /// The stronghold: the stronghold blueprint stamped on the land, its doors and
        /// gates as fixed objects, wrecks offshore, two fires, two chests and a garrison.
        /// The mountain style gets a taller, wider land.
        /// </summary>
        private static void Stronghold(IslandBuilder b, LandStyle style)
        {
            bool mountain = style == LandStyle.Mountain;
            if (mountain)
            {
                b.MakeLand(style, 58f, 19f, 16f, 2.5f, true, 0f);
            }
            else
            {
                b.MakeLand(style, 38f, 19f, 3f, 1.6f, false, 0f);
            }
            float top = b.Plan.Top;
            b.Keep(0f, 0f, 19.5f);
            if (mountain)
            {
                Biome(b, style, 24, 6, 26, 10);
                b.Wrecks(WreckedDeepNorth, 5, 82f, 125f, 2.2f, null);
            }
            else
            {
                Biome(b, style, 34, 26, 14, 8);
                b.Wrecks(Wrecked, 5, 55f, 100f, 2.2f, null);
            }

            List<StampPiece> stamp = new List<StampPiece>();
            foreach (StampPiece p in IslandBlueprint.Load("sea_stronghold.blueprint"))
            {
                // Doors and gates come out of the stamp and become fixed objects with their exact
                // rotation. Everything else is stamped on the land.
                if (p.Prefab == "wood_door" || p.Prefab == "wood_gate")
                {
                    b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
                    {
                        Prefab = p.Prefab == "wood_door" ? SeaNames.Door : SeaNames.Gate,
                        Local = new Vector3(p.Position.x, top + p.Position.y, p.Position.z),
                        Exact = true,
                        Rot = p.Rotation,
                    });
                }
                else
                {
                    stamp.Add(p);
                }
            }
            b.Plan.Stamp = stamp;
            b.Plan.StampTop = top;

            int tier = TierOfStyle(style);
            Hearth(b, -3f, 2f, top);
            Hearth(b, 3f, -2f, top);
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            {
                Prefab = mountain ? "TreasureChest_mountains" : "TreasureChest_meadows",
                Local = new Vector3(2f, top, 4f), Low = top - 0.8f, High = top + 1.5f,
            });
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            {
                Prefab = mountain ? "TreasureChest_swamp" : "TreasureChest_meadows_01",
                Local = new Vector3(-3.5f, top, -3f), Low = top - 0.8f, High = top + 1.5f,
            });
            // The mountain variant, with its larger land, gets one more raider and one more
            // archer.
            int raiders = mountain ? 6 : 5;
            int archers = mountain ? 5 : 4;
            Spot(b, SeaCorsairs.IdOf(tier, CorsairRole.Captain), 0f, 3f, top - 0.8f, top + 1.5f);
            for (int i = 0; i < raiders; i++)
            {
                Candidate(b, SeaCorsairs.Pick(tier, CorsairRole.Raider), 4f, 15f, top - 0.8f, top + 1.5f);
            }
            for (int i = 0; i < archers; i++)
            {
                CorsairRole role = tier >= 4 && i % 3 == 2 ? CorsairRole.Mage : CorsairRole.Archer;
                // These archers search a height band 2.2 to 11 m above the top, well above the
                // ground band of the others.
                Candidate(b, SeaCorsairs.Pick(tier, role), 3f, 11f, top + 2.2f, top + 11f);
            }
            // One more archer on the ground band, apart from the raised ones.
            Candidate(b, SeaCorsairs.Pick(tier, CorsairRole.Archer), 3f, 11f, top - 0.8f, top + 1.5f);
        }

        /// <summary>A creature at a fixed spot, its height searched between low and high.</summary>
        private static void Spot(IslandBuilder b, string prefab, float x, float z, float low, float high)
        {
            b.Plan.Creatures.Add(new IslandPlan.SpawnSpot
            {
                Prefab = prefab,
                Local = new Vector3(x, 0f, z),
                Yaw = b.Between(0f, 360f),
                Low = low,
                High = high,
            });
        }

        /// <summary>A creature at a random spot on the ring between from and to.</summary>
        private static void Candidate(IslandBuilder b, string prefab, float from, float to, float low, float high)
        {
            float a = b.Between(0f, 6.2832f);
            float r = b.Between(from, to);
            Spot(b, prefab, Mathf.Sin(a) * r, Mathf.Cos(a) * r, low, high);
        }

        /// <summary>A torch on the ground.</summary>
        private static void Torch(IslandBuilder b, float x, float z)
        {
            // Torch heights come from the ground at the spot, with a search band from 0.8 below to
            // 1.2 above.
            float y = b.Ground.Height(x, z);
            b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
            {
                Prefab = SeaNames.Torch,
                Local = new Vector3(x, y, z),
                Yaw = b.Between(0f, 360f),
                Low = y - 0.8f,
                High = y + 1.2f,
            });
        }

        /// <summary>The terrain of the islands that use real terrain, null for the others.</summary>
        internal static Land TerrainLand(string kind, int site)
        {
            Land land = null;
            switch (kind)
            {
                case MeadowKind:
                    // Only these three kinds build real terrain. Others return null.
                    land = new Land(site, NewYard(), MeadowTop, MeadowRelief);
                    break;
                case "belmont":
                    land = new Land(site, NewBelmont(), BelmontTop, 4f);
                    break;
                case "fort_torment":
                    land = new Land(site, NewFort(), FortFloor, 0f);
                    break;
            }
            if (land != null)
            {
                land.Snap = SeaPieces.LoadTerrain(kind);
                // Frozen only when both a terrain snapshot and the things file exist.
                land.Frozen = land.Snap != null && File.Exists(SeaPieces.ThingsFile(kind));
            }
            return land;
        }

        /// <summary>The display name of an island's area.</summary>
        internal static string BiomeName(string kind)
        {
            if (kind == "belmont") { return "The Belmont"; }
            if (kind == "fort_torment") { return "Fort Torment"; }
            return "Corsair Cove";
        }

        /// <summary>The radius of an island's area.</summary>
        internal static float Radius(string kind)
        {
            // Fort Torment covers a larger area than every other kind.
            return kind == "fort_torment" ? 230f : 105f;
        }

        /// <summary>The shape of the Belmont land.</summary>
        internal static YardShape NewBelmont()
        {
            return new YardShape
            {
                Disc = 82f, Box = false, UsePad = false, Inland = 4f, BeachWidth = 8f,
                HillFrom = 46f, HillSlope = 14f, PlantFree = 46f,
            };
        }

        /// <summary>The shape of the Fort Torment land.</summary>
        internal static YardShape NewFort()
        {
            return new YardShape
            {
                Disc = 125f, Box = false, UsePad = false, Inland = 3f, BeachWidth = 1f,
                HillFrom = 125f, HillSlope = 1f, ShelfBase = -12f,
            };
        }

        /// <summary>A camp fire on the ground, skipped where the ground is too low.</summary>
        private static void CampFire(IslandBuilder b, float x, float z)
        {
            float y = b.Ground.Height(x, z);
            // Ground under 1.5 m gets no fire, so none are placed on beach or water.
            if (y < 1.5f) { return; }
            b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
            {
                Prefab = SeaNames.Fire,
                Local = new Vector3(x, y, z),
                Low = y - 0.8f,
                High = y + 1.2f,
            });
        }

        /// <summary>A real piece at the given pose.</summary>
        private static StampPiece Real(string prefab, Vector3 pos, Quaternion rot, bool damaged = false, bool location = false)
        {
            return new StampPiece
            {
                Prefab = prefab,
                Position = pos,
                Rotation = rot,
                Scale = Vector3.one,
                Damaged = damaged,
                Location = location,
            };
        }

        /// <summary>Whether a spot is dry land clear of the keep, the pad and the plots.</summary>
        private static bool FreeLand(IslandBuilder b, YardShape yard, float x, float z, float margin)
        {
            Land land = b.Ground;
            // Rejects spots whose shore distance is above -5 or whose ground is under 2.4 m.
            if (land.ShoreDistance(x, z) > -5f || land.Height(x, z) < 2.4f) { return false; }
            // The bare centre (BareX 13, z -13 to 14), widened by 1 m.
            if (Mathf.Abs(x) < 14f && z > -14f && z < 15f) { return false; }
            // The pad with a 4 m margin on every side.
            if (Mathf.Abs(x) < yard.PadHalfX + 4f && z > yard.PadZ - yard.PadHalfZ - 4f
                && z < yard.PadZ + yard.PadHalfZ + 4f) { return false; }
            foreach (YardShape.Plot p in yard.Plots)
            {
                float dx = x - p.X;
                float dz = z - p.Z;
                // Squared distances, avoiding a square root. The margin widens each plot's radius.
                if (dx * dx + dz * dz < (p.R + margin) * (p.R + margin)) { return false; }
            }
            return true;
        }

        /// <summary>A random free spot on the yard's ring.</summary>
        private static bool AnyLand(IslandBuilder b, YardShape yard, float margin, out float x, out float z)
        {
            // Up to 60 tries on the 17–40 m ring. On failure it returns false with (0, 0), and
            // callers skip that item.
            for (int k = 0; k < 60; k++)
            {
                float a = b.Between(0f, 6.2832f);
                float r = b.Between(17f, 40f);
                x = Mathf.Cos(a) * r;
                z = Mathf.Sin(a) * r;
                if (FreeLand(b, yard, x, z, margin)) { return true; }
            }
            x = 0f;
            z = 0f;
            return false;
        }

        /// <summary>Rubble, stakes and bushes scattered over the yard's free land.</summary>
        private static void Scatter(IslandBuilder b, YardShape yard)
        {
            string[] bushes = { "Bush01", "shrub_2", "Bush02_en" };
            string[] rubble = { "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2" };
            for (int i = 0; i < 8; i++)
            {
                float x, z;
                if (!AnyLand(b, yard, 3f, out x, out z)) { continue; }
                float y = b.Ground.Height(x, z);
                b.Plan.Real.Add(Real(b.Pick(rubble), new Vector3(x, y + 0.2f, z),
                    Quaternion.Euler(b.Between(-25f, 25f), b.Between(0f, 360f), b.Between(-25f, 25f))));
            }
            for (int i = 0; i < 7; i++)
            {
                float x, z;
                if (!AnyLand(b, yard, 3f, out x, out z)) { continue; }
                // With Next in [0, 1) this gives 1 to 3 stakes.
                int stakes = 1 + (int)(b.Next() * 3f);
                for (int k = 0; k < stakes; k++)
                {
                    float sx = x + b.Between(-1.2f, 1.2f);
                    float sz = z + b.Between(-1.2f, 1.2f);
                    // Each stake takes the ground height at its own jittered spot, not at the
                    // group centre.
                    float sy = b.Ground.Height(sx, sz);
                    b.Plan.Real.Add(Real("stake_wall", new Vector3(sx, sy + 0.1f, sz),
                        Quaternion.Euler(b.Between(5f, 60f), b.Between(0f, 360f), 0f)));
                }
            }
            for (int i = 0; i < 12; i++)
            {
                float x, z;
                if (!AnyLand(b, yard, 2f, out x, out z)) { continue; }
                b.Plan.Real.Add(Real(b.Pick(bushes), new Vector3(x, b.Ground.Height(x, z) - 0.1f, z),
                    Quaternion.Euler(0f, b.Between(0f, 360f), 0f)));
            }
        }

        /// <summary>A fenced field with three raspberry bushes.</summary>
        private static void Farm(IslandBuilder b, YardShape.Plot plot)
        {
            float y = plot.H;
            for (int i = 0; i < 3; i++)
            {
                // 2.094 rad is about 120°, so the three bushes sit evenly on a 1.4 m circle,
                // turned by 0.4 rad.
                float a = i * 2.094f + 0.4f;
                b.Plan.Real.Add(Real("RaspberryBush",
                    new Vector3(plot.X + Mathf.Cos(a) * 1.4f, y, plot.Z + Mathf.Sin(a) * 1.4f),
                    Quaternion.Euler(0f, b.Between(0f, 360f), 0f)));
            }
            for (int side = 0; side < 4; side++)
            {
                for (int k = -1; k <= 1; k++)
                {
                    Quaternion rot = Quaternion.Euler(0f, side * 90f, 0f);
                    // Three fence pieces per side (offsets -2, 0, 2) at 3.2 m out, rotated to the
                    // four sides: 12 pieces around the plot.
                    Vector3 off = rot * new Vector3(k * 2f, 0f, 3.2f);
                    b.Plan.Real.Add(Real("wood_fence", new Vector3(plot.X + off.x, y, plot.Z + off.z), rot));
                }
            }
        }

        /// <summary>
        /// The meadow yard: the stronghold blueprint turned around, the karve and its slip
        /// taken from the shipyard blueprint onto the pad, houses and a field on the plots,
        /// scattered rubble, fires, torches, a chest and a garrison.
        /// </summary>
        private static void MeadowYard(IslandBuilder b)
        {
            YardShape yard = NewYard();
            b.MakeYardLand(yard, 16f, 6f, 0.6f);
            // Reads the yard back from the ground after MakeYardLand, so pad and plot values come
            // from the land that was actually built.
            yard = b.Ground.Yard;
            float top = b.Plan.Top, floor = yard.PadHeight;
            b.Keep(0f, 0f, 16.5f);
            b.Keep(0f, yard.PadZ, 18f);
            foreach (YardShape.Plot p in yard.Plots) { b.Keep(p.X, p.Z, p.R + 2f); }

            // Generated plants and rocks only when there is no real terrain.
            if (!b.Plan.RealTerrain) { Biome(b, LandStyle.Meadows, 6, 7, 4, 3); }
            b.ShoreWrecks(ShoreWrecked, 4,
                (x, z) => (z > 5f) && (Mathf.Abs(x) < 30f));

            Quaternion rot = Quaternion.Euler(0f, 180f, 0f);
            Quaternion quay = Quaternion.Euler(0f, -90f, 0f);

            // The karve and the pieces of its slip, from the shipyard blueprint.
            List<StampPiece> shipyard = IslandBlueprint.Load("sea_shipyard.blueprint");
            StampPiece karve = default(StampPiece);
            bool hasKarve = false;
            foreach (StampPiece p in shipyard)
            {
                if (p.Prefab == "Karve")
                {
                    karve = p;
                    hasKarve = true;
                    break;
                }
            }
            List<StampPiece> slip = new List<StampPiece>();
            if (hasKarve)
            {
                // The karve's forward direction flattened onto the ground, and its right-angle
                // across direction, form a local frame for picking the slip.
                Vector3 along = karve.Rotation * Vector3.forward;
                along.y = 0f;
                along.Normalize();
                Vector3 across = new Vector3(along.z, 0f, -along.x);
                foreach (StampPiece p in shipyard)
                {
                    Vector3 d = p.Position - karve.Position;
                    // Keeps pieces within 8 m along and 5 m across the karve. The karve itself (d
                    // = 0) is included and is left out again when the pieces are added.
                    if (Mathf.Abs(d.x * along.x + d.z * along.z) <= 8f
                        && Mathf.Abs(d.x * across.x + d.z * across.z) <= 5f)
                    {
                        slip.Add(p);
                    }
                }
            }
            else
            {
                SeaLog.Warn("island stronghold_meadows: the shipyard blueprint has no Karve.");
            }
            // The slip's ground-plane centroid. With an empty slip it stays at zero and the offset
            // only shifts height and z.
            Vector3 centre = Vector3.zero;
            foreach (StampPiece p in slip) { centre += new Vector3(p.Position.x, 0f, p.Position.z); }
            if (slip.Count > 0) { centre /= slip.Count; }
            Vector3 turned = quay * centre;
            // After the -90° turn, this moves the slip's centre to x 0 and z PadZ - 2, and sets it
            // 3.45 below the pad height.
            Vector3 offset = new Vector3(-turned.x, floor - 3.45f, yard.PadZ - 2f - turned.z);
            List<StampPiece> stamp = new List<StampPiece>();
            if (hasKarve)
            {
                stamp.Add(new StampPiece
                {
                    Prefab = "Karve",
                    Position = quay * karve.Position + offset,
                    Rotation = quay * karve.Rotation,
                    Scale = karve.Scale,
                });
            }
            b.Plan.Stamp = stamp;
            // Stamp positions already include the absolute offset, so no top is added.
            b.Plan.StampTop = 0f;

            // Saved pieces and things are looked up by the meadow kind's name.
            List<StampPiece> real = SeaPieces.LoadFile(MeadowKind);
            List<StampPiece> things = SeaPieces.LoadThings(MeadowKind);
            // Saved things, when present, freeze the plan. They are added alongside the real
            // pieces, not instead of them.
            if (things.Count > 0)
            {
                b.Plan.Real.AddRange(things);
                b.Plan.Frozen = true;
            }
            // Saved pieces replace all the generated dressing below. The chest and garrison after
            // this block are always added.
            if (real.Count > 0)
            {
                b.Plan.Real.AddRange(real);
            }
            else
            {
                foreach (StampPiece p in IslandBlueprint.Load("sea_stronghold.blueprint"))
                {
                    // The stronghold blueprint turned 180° around the centre, its heights raised
                    // by the top, and marked damaged.
                    Vector3 r = rot * p.Position;
                    b.Plan.Real.Add(Real(p.Prefab, new Vector3(r.x, top + r.y, r.z), rot * p.Rotation, true, false));
                }
                foreach (StampPiece p in slip)
                {
                    if (p.Prefab != "Karve")
                    {
                        b.Plan.Real.Add(Real(p.Prefab, quay * p.Position + offset, quay * p.Rotation));
                    }
                }
                // Four houses for the Kind 0 plots in plot order. Any further house plots get
                // nothing.
                string[] banners = { "WoodHouse2", "WoodHouse5", "WoodHouse7", "WoodHouse12" };
                int n = 0;

                // Houses on the house plots, a field on the farm plot.
                foreach (YardShape.Plot p in yard.Plots)
                {
                    if (p.Kind == 0 && n < banners.Length)
                    { b.Plan.Real.Add(Real(banners[n++], new Vector3(p.X, p.H, p.Z),
                        Quaternion.Euler(0f, b.Between(0f, 360f), 0f), true, true)); }
                    else if (p.Kind == 1) { Farm(b, p); }
                }

                Scatter(b, yard);

                // CampFire drops any of these whose ground is under 1.5 m.
                CampFire(b, -8f, 18f);
                CampFire(b, 8f, 18f);
                CampFire(b, 0f, -21f);
                CampFire(b, -23f, -14f);
                CampFire(b, 20f, -2f);
                CampFire(b, 0f, 47f);

                Torch(b, -4f, 15f);
                Torch(b, 4f, 15f);
                Torch(b, -10f, 35f);
                Torch(b, 10f, 35f);
                Torch(b, -10f, 44f);
                Torch(b, 10f, 44f);
            }

            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            { Prefab = "TreasureChest_meadows", Local = new Vector3(-2f, top, -4f), Low = top - 0.8f, High = top + 1.5f });
            Spot(b, SeaCorsairs.IdOf(1, CorsairRole.Captain), 0f, -3f, top - 0.8f, top + 1.5f);
            for (int i = 0; i < 3; i++)
            {
                Candidate(b, SeaCorsairs.IdOf(1, CorsairRole.Raider), 4f, 13f, top - 0.8f, top + 1.5f);
            }
            for (int i = 0; i < 2; i++)
            {
                Candidate(b, SeaCorsairs.IdOf(1, CorsairRole.Axeman), 4f, 13f, top - 0.8f, top + 1.5f);
            }
            Candidate(b, SeaCorsairs.IdOf(1, CorsairRole.Brute), 4f, 11f, top - 0.8f, top + 1.5f);
            for (int i = 0; i < 4; i++)
            {
                Candidate(b, SeaCorsairs.IdOf(1, CorsairRole.Archer), 3f, 11f, top + 2.2f, top + 11f);
            }
            Candidate(b, SeaCorsairs.IdOf(1, CorsairRole.Archer), 3f, 11f, top - 0.8f, top + 1.5f);
            // Three more by the pad.
            Spot(b, SeaCorsairs.IdOf(1, CorsairRole.Axeman), -6f, yard.PadZ - 8f, floor - 1f, floor + 1.8f);
            Spot(b, SeaCorsairs.IdOf(1, CorsairRole.Brute), 7f, yard.PadZ - 7f, floor - 1f, floor + 1.8f);
            Spot(b, SeaCorsairs.IdOf(1, CorsairRole.Archer), 0f, yard.PadZ - 10f, floor - 1f, floor + 1.8f);
        }

        /// <summary>An island built from a blueprint on real terrain: saved pieces when there
        /// are any, otherwise the blueprint shifted onto the ground; then a chest and a
        /// garrison.</summary>
        private static void BlueprintIsland(IslandBuilder b, string kind, string file, float groundY, Vector3 shift)
        {
            // Without real terrain the plan stays empty of pieces, chests and guards. Build still
            // postprocesses it.
            if (!b.UseTerrain(groundY))
            {
                SeaLog.Warn("island " + kind + ": it needs real terrain (the setting RealTerrain) and has none: left empty.");
                return;
            }
            List<StampPiece> real = SeaPieces.LoadFile(kind);
            List<StampPiece> things = SeaPieces.LoadThings(kind);
            if (things.Count > 0)
            {
                b.Plan.Real.AddRange(things);
                b.Plan.Frozen = true;
            }
            if (real.Count > 0)
            {
                b.Plan.Real.AddRange(real);
            }
            else
            {
                foreach (StampPiece p in IslandBlueprint.Load(file))
                {
                    b.Plan.Real.Add(new StampPiece
                    {
                        Prefab = p.Prefab,
                        Position = new Vector3(p.Position.x + shift.x, groundY + p.Position.y, p.Position.z + shift.z),
                        Rotation = p.Rotation,
                        Scale = p.Scale,
                    });
                }
                // Extra dressing only when no saved pieces exist, so saved layouts are left as
                // they were saved.
                if (kind == "belmont") { BelmontDress(b); }
            }
            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            { Prefab = "TreasureChest_meadows", Local = new Vector3(0f, groundY, 0f), Low = groundY - 1f, High = groundY + 4f });
            // Site -1 still yields a fixed style, that of index -1.
            int tier = TierOfStyle(StyleFor(kind, b.Site));
            bool fort = kind == "fort_torment";
            // Fort Torment spreads more guards over a far wider ring, 100 m against 40 m.
            float radius = fort ? 100f : 40f;
            int raiders = fort ? 14 : 9;
            int others = fort ? 9 : 6;
            Spot(b, SeaCorsairs.IdOf(tier, CorsairRole.Captain), 0f, 3f,
                groundY - 1.5f, groundY + 4f);
            for (int i = 0; i < raiders; i++)
            {
                Candidate(b, SeaCorsairs.Pick(tier, CorsairRole.Raider), 6f, radius, groundY - 1.5f, groundY + 4f);
            }
            for (int i = 0; i < others; i++)
            {
                CorsairRole role = tier >= 4 && i % 3 == 2 ? CorsairRole.Mage : CorsairRole.Archer;
                Candidate(b, SeaCorsairs.Pick(tier, role), 6f, radius, groundY - 1.5f, groundY + 6f);
            }
        }

        /// <summary>Belmont, from its blueprint.</summary>
        private static void Belmont(IslandBuilder b)
        {
            BlueprintIsland(b, "belmont", "sea_belmont.blueprint", 4f,
                new Vector3(-1.3f, 0f, 13.4f));
        }

        /// <summary>A random spot on the ring between from and to, on dry land away from
        /// the shore.</summary>
        private static bool RingPoint(IslandBuilder b, float from, float to, out float x, out float z)
        {
            for (int k = 0; k < 60; k++)
            {
                float a = b.Between(0f, 6.2832f);
                float r = b.Between(from, to);
                x = Mathf.Cos(a) * r;
                z = Mathf.Sin(a) * r;
                // Stricter than FreeLand: more than 6 m inland by the same sign, and ground above
                // 2.5 m.
                if (b.Ground.ShoreDistance(x, z) < -6f && b.Ground.Height(x, z) > 2.5f) { return true; }
            }
            x = 0f;
            z = 0f;
            return false;
        }

        /// <summary>
        /// Belmont's dressing: meadow trees and bushes and a few camp fires on the outer ring.
        /// </summary>
        private static void BelmontDress(IslandBuilder b)
        {
            string[] groves = { "Beech_small1", "Beech_small2", "Birch1", "Birch2", "Oak1", "Beech1" };
            string[] understory = { "Bush01", "Bush02_en", "shrub_2", "RaspberryBush", "BlueberryBush" };
            for (int i = 0; i < 12; i++)
            {
                float x, z;
                if (!RingPoint(b, 50f, 76f, out x, out z)) { continue; }
                b.Plan.Real.Add(Real(b.Pick(groves), new Vector3(x, b.Ground.Height(x, z) - 0.05f, z),
                    Quaternion.Euler(0f, b.Between(0f, 360f), 0f)));
            }
            for (int i = 0; i < 26; i++)
            {
                float x, z;
                if (!RingPoint(b, 42f, 78f, out x, out z)) { continue; }
                b.Plan.Real.Add(Real(b.Pick(understory), new Vector3(x, b.Ground.Height(x, z) - 0.05f, z),
                    Quaternion.Euler(0f, b.Between(0f, 360f), 0f)));
            }
            for (int i = 0; i < 9; i++)
            {
                float x, z;
                if (!RingPoint(b, 38f, 70f, out x, out z)) { continue; }
                CampFire(b, x, z);
            }
        }

        /// <summary>Fort Torment, from its blueprint.</summary>
        private static void FortTorment(IslandBuilder b)
        {
            BlueprintIsland(b, "fort_torment", "sea_fort.blueprint", 3.1f,
                new Vector3(-2.5f, 0f, 4.6f));
        }

        /// <summary>
        /// Bone Isle: a meadow with a ruined tower, bone piles and large bones, a brazier,
        /// a chest and skeleton guardians.
        /// </summary>
        private static void BoneIsle(IslandBuilder b)
        {
            b.MakeLand(LandStyle.Meadows, 22f, 11f, 2f, 0.9f, false, 6f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 12);
            Biome(b, LandStyle.Meadows, 12, 14, 9, 5);

            Ruin(b, "StoneTowerRuins07", 0, 0, top, 0f, 1.0f);

            for (int i = 0; i < 7; i++)
            {
                float a = b.Between(0f, 6.28f), d = b.Between(4f, 10f), x = Mathf.Sin(a) * d, z = Mathf.Cos(a) * d;
                b.Fit(b.Prop(i % 2 == 0 ? "skull_pile" : "bone_stack", x, 0, z, b.Between(0f, 360f)), x, z, top);
            }
            for (int i = 0; i < 4; i++)
            {
                float a = b.Between(0f, 6.28f), d = b.Between(5f, 10f), x = Mathf.Sin(a) * d, z = Mathf.Cos(a) * d;
                b.Fit(b.Prop("LargeBone", x, 0, z, b.Between(0f, 360f)), x, z, top, float.NaN);
            }
            Hearth(b, 0, 5f, top, SeaNames.Brazier);

            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            { Prefab = "TreasureChest_meadows_combat", Local = new Vector3(0, top, -3), Yaw = 0f });

            for (int i = 0; i < 4; i++) { Around(b, "Skeleton", 0f, 0f, 7f, i, 4); }
            // Fractions 0.3 and 1.3 of 2 put the two poison skeletons half a turn apart.
            Around(b, "Skeleton_Poison", 0f, 0f, 3f, 0.3f, 2);
            Around(b, "Skeleton_Poison", 0f, 0f, 3f, 1.3f, 2);

            Pickables(b, top, 6, "Pickable_Flint", 3, "Pickable_Stone");
        }

        /// <summary>
        /// Troll Rock: a mountain stone circle with a dolmen, a brazier, a troll cave chest,
        /// trolls and greydwarfs.
        /// </summary>
        private static void TrollRock(IslandBuilder b)
        {
            b.MakeLand(LandStyle.Mountain, 28f, 14f, 3f, 3f, false, 8f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 15f);
            Biome(b, LandStyle.Mountain, 14, 4, 16, 8);

            Ruin(b, "StoneCircle", 0f, 0f, top, 0f, 1.3f);
            Ruin(b, "Dolmen01", 9f, -7f, top, 30f, 1.4f);
            Hearth(b, 0f, 0f, top, SeaNames.Brazier);

            b.Plan.Chests.Add(new IslandPlan.ObjectSpot
            { Prefab = "TreasureChest_trollcave", Local = new Vector3(-6f, top, -8), Yaw = 40f });

            Around(b, "Troll", 0f, 0f, 6f, 0, 2);
            Around(b, "Troll", 0f, 0f, 6f, 1, 2);
            Around(b, "Greydwarf_Elite", 0f, 0f, 10f, 0.2f, 3);
            Around(b, "Greydwarf_Elite", 0f, 0f, 10f, 1.2f, 3);
            Around(b, "Greydwarf_Shaman", 0f, 0f, 9f, 2.1f, 3);

            Pickables(b, top, 5, "Pickable_Stone", 4, "Pickable_Branch");
        }

        /// <summary>
        /// Drowned Isle: a swamp with a ruin and graves, pillars and arches, three rite
        /// braziers around the rite chest, and draugr guardians.
        /// </summary>
        private static void DrownedIsle(IslandBuilder b)
        {
            b.MakeLand(LandStyle.Swamp, 26f, 13f, 2f, 0.9f, false, 8f);
            float top = b.Plan.Top;
            b.Keep(0, 0, 14f);
            Biome(b, LandStyle.Swamp, 18, 10, 8, 6);

            Ruin(b, "SwampRuin2", 0f, -1, top, 0f, 1.0f);
            Ruin(b, "Grave1", -9f, 5f, top, 20f, 1.0f);
            Ruin(b, "Grave1", 9f, 4f, top, -30f, 1.0f);

            for (int i = 0; i < 6; i++)
            {
                float a = b.Between(0f, 6.28f), d = b.Between(10f, 13f), px = Mathf.Sin(a) * d, pz = Mathf.Cos(a) * d;
                b.Fit(b.Prop(i % 2 == 0 ? "stone_pillar" : "stone_arch", px, 0, pz, b.Between(0f, 360f)), px, pz, top);
            }

            // Rite braziers in a triangle around the rite chest.
            for (int i = 0; i < 3; i++)
            {
                // 120° steps, converted to radians, plus a 0.4 rad turn, on a 9 m ring centred at
                // z -1, the rite chest's spot.
                float a = 120f * i * Mathf.Deg2Rad + 0.4f, d = 9f;
                b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
                { Prefab = SeaNames.RiteBrazier, Local = new Vector3(Mathf.Sin(a) * d, top, Mathf.Cos(a) * d - 1f) });
            }
            b.Plan.Rite = new IslandPlan.ObjectSpot
            { Prefab = "TreasureChest_blackforest", Local = new Vector3(0f, top, -1), Yaw = 0f };

            for (int i = 0; i < 4; i++) { Around(b, "Draugr", 0f, -1, 7f, i, 4); }
            Around(b, "Draugr_Elite", 0f, -1, 3f, 0.2f, 2);
            Around(b, "Draugr_Ranged", 0f, -1, 9f, 0.5f, 2);
            Around(b, "Draugr_Ranged", 0f, -1, 9f, 1.5f, 2);

            Pickables(b, top, 5, "Pickable_Mushroom", 3, "Pickable_Thistle");
        }

        /// <summary>Pickables scattered over the clearing: a of the first kind, c of the second.</summary>
        /// <param name="top">The top.</param>
        /// <param name="a">The count of the first kind.</param>
        /// <param name="first">The first kind.</param>
        /// <param name="c">The count of the second kind.</param>
        /// <param name="second">The second kind.</param>
        private static void Pickables(IslandBuilder b, float top, int a, string first, int c, string second)
        {
            for (int i = 0; i < a + c; i++)
            {
                float ang = b.Between(0f, 6.28f), d = b.Between(5f, 11f);
                // The first a spots take the first kind, and the remaining c take the second.
                b.Plan.Fixed.Add(new IslandPlan.ObjectSpot
                {
                    Prefab = i < a ? first : second,
                    Local = new Vector3(Mathf.Sin(ang) * d, top, Mathf.Cos(ang) * d),
                    Yaw = b.Between(0f, 360f),
                });
            }
        }

        /// <summary>A vanilla ruin, sunk 15 cm into the ground.</summary>
        /// <param name="location">The location.</param>
        /// <param name="x">The x.</param>
        /// <param name="z">The z.</param>
        /// <param name="top">The top.</param>
        /// <param name="yaw">The yaw.</param>
        /// <param name="scale">The scale.</param>
        private static void Ruin(IslandBuilder b, string location, float x, float z, float top, float yaw, float scale)
        {
            GameObject go = b.Prop(location, new Vector3(x, top, z), yaw, Vector3.one * scale);
            if (go == null) { return; }
            // The ruin is placed at top first, then fitted 0.15 below it so its base sinks in.
            b.Fit(go, x, z, top - 0.15f);
        }

        private static readonly string[] MeadowTrees = { "Beech1", "Beech_small1", "Beech_small2", "Birch1", "Birch2", "Oak1" };
        private static readonly string[] MeadowBushes = { "Bush01", "Bush02_en", "shrub_2", "RaspberryBush", "BlueberryBush" };
        private static readonly string[] MeadowRocks = { "Rock_7_meadows", "rock4_forest", "Rock_4" };

        private static readonly string[] ForestTrees = { "FirTree", "FirTree_big", "FirTree_small", "Pinetree_01", "FirTree_small_dead" };
        private static readonly string[] ForestBushes = { "Bush01", "shrub_2" };
        private static readonly string[] ForestRocks = { "rock4_forest", "rock3_silver", "Rock_7" };

        private static readonly string[] SwampTrees = { "SwampTree1", "SwampTree2", "SwampTree1", "SwampTree2" };
        private static readonly string[] SwampBushes = { "Bush02_en", "shrub_2" };
        private static readonly string[] SwampRocks = { "Rock_4", "rock4_forest" };

        private static readonly string[] MountainTrees = { "Pinetree_Snow", "Pinetree_Snow", "Pinetree_Snow_dead", "FirTree_small" };
        private static readonly string[] MountainBushes = { "shrub_2_heath" };
        private static readonly string[] MountainRocks = { "rock3_mountain", "rock1_mountain", "rock2_mountain", "rock3_mountain_1" };

        private static readonly string[] PlainsTrees = { "Birch1_aut", "Birch2_aut" };
        private static readonly string[] PlainsBushes = { "Bush01_heath", "shrub_2_heath" };
        private static readonly string[] PlainsRocks = { "Rock_4_plains", "rock4_heath", "rock2_heath", "HeathRockPillar" };

        private static readonly string[] MistTrees = { "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1" };
        private static readonly string[] MistBushes = { "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap" };
        private static readonly string[] MistRocks = { "rock_mistlands1", "rock_mistlands2" };

        /// <summary>The stronghold's offshore wrecks outside the mountains.</summary>
        private static readonly string[] Wrecked = { "ShipWreck01_DN", "ShipWreck02_DN",
            "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN", "ShipWreck01", "ShipWreck02" };

        /// <summary>The yard's shore wrecks.</summary>
        private static readonly string[] ShoreWrecked = { "ShipWreck01", "ShipWreck02",
            "ShipWreck03", "ShipWreck04", "ShipWreck01_DN", "ShipWreck02_DN" };

        /// <summary>The stronghold's offshore wrecks in the mountains.</summary>
        private static readonly string[] WreckedDeepNorth = { "ShipWreck01_DN", "ShipWreck02_DN",
            "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN" };

        /// <summary>Extra biome props for <see cref="Dress"/>.</summary>
        private static readonly string[] ForestDress = { "FirTree_log", "FirTree_log_half", "FirTree_Stub", "Pinetree_01_Stub", "Pickable_Mushroom" };
        private static readonly string[] SwampDress = { "SwampTree1_log", "SwampTree2_log", "SwampTree1_Stub", "Pickable_Thistle" };
        private static readonly string[] MountainDress = { "rock3_silver", "MineRock_Obsidian", "Pickable_Obsidian" };
        private static readonly string[] PlainsDress = { "stone_pile", "Pickable_Flint", "HeathRockPillar" };
        private static readonly string[] MistDress = { "yggashoot_log", "yggashoot_log_half", "Pickable_Mushroom_Magecap" };
    }
}
