using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    // Trees and bushes of the local biome grown around the notice board, kept clear
    // of the camp's things.
    internal static class BoardPlants
    {
        /// <summary>
        /// Five trees are tried for every biome; a biome with fewer kinds repeats them in turn by
        /// index.
        /// </summary>
        private const int TreeCount = 5;

        /// <summary>
        /// Half the board's width along its own x axis; trees stand beside it at this distance plus
        /// a row.
        /// </summary>
        private const float Half = 1.75f;
        /// <summary>
        /// The board's reach along x that FreeTo measures from; kept a little beyond Half so plants
        /// keep off its edges.
        /// </summary>
        private const float Way = 1.85f;
        /// <summary>
        /// Bushes are drawn back to within 2 m of the board's front edge, 1.75 + 0.25.
        /// </summary>
        private const float BushReach = Half + 0.25f;
        private const float TreeNear = 1f;
        private const float TreeFar = 2f;
        /// <summary>
        /// A tree may stray up to 0.4 m from its mark in any direction.
        /// </summary>
        private const float TreeOff = 0.4f;
        /// <summary>
        /// A tree's height in metres is drawn between 6 and 9; dividing by the kind's Tall gives
        /// its scale.
        /// </summary>
        private const float TreeLow = 6f;
        private const float TreeHigh = 9f;
        private const float TreeApart = 1f;

        /// <summary>
        /// Tall is the prefab's height at scale one, Low the radius its footing needs and Crown the
        /// radius of its top, both at unit width. From is the fraction of the height where the
        /// crown starts; at zero the crown is not tested apart.
        /// </summary>
        private sealed class Kind
        {
            internal readonly string Prefab;
            internal readonly float Tall;
            internal readonly float Low;
            internal readonly float Crown;
            internal readonly float From;

            internal Kind(string prefab, float tall, float low, float crown, float from)
            {
                Prefab = prefab; Tall = tall; Low = low; Crown = crown; From = from;
            }
        }

        private static readonly Kind Bush = new Kind("Bush01", 1.8f, 1.6f, 1.6f, 0f);
        private static readonly Kind HeathBush = new Kind("Bush01_heath", 1.8f, 1.6f, 1.6f, 0f);
        private static readonly Kind Shrub = new Kind("shrub_2", 2.6f, 1.8f, 1.8f, 0f);
        private static readonly Kind HeathShrub = new Kind("shrub_2_heath", 2.6f, 1.8f, 1.8f, 0f);
        private static readonly Kind Juniper = new Kind("Bush02_en", 4.6f, 2f, 2f, 0f);
        private static readonly Kind AshBush = new Kind("AshlandsBush1", 2.1f, 1.7f, 2f, 0f);

        private static readonly Kind Beech = new Kind("Beech1", 29.5f, 3f, 11.4f, 0.3f);
        private static readonly Kind Birch = new Kind("Birch1", 24.5f, 4.1f, 10f, 0.3f);
        private static readonly Kind AutumnBirch = new Kind("Birch1_aut", 24.5f, 4.1f, 10f, 0.3f);
        private static readonly Kind Pine = new Kind("Pinetree_01", 23.8f, 1f, 3.9f, 0.3f);
        private static readonly Kind Fir = new Kind("FirTree", 10.6f, 3.7f, 3.7f, 0f);
        private static readonly Kind SmallFir = new Kind("FirTree_small", 5.3f, 1.8f, 1.8f, 0f);
        private static readonly Kind DeadFir = new Kind("FirTree_small_dead", 10.6f, 3.7f, 3.7f, 0f);
        private static readonly Kind Yggdrasil = new Kind("YggaShoot_small1", 3.2f, 1.2f, 1.2f, 0f);
        private static readonly Kind BurntTree = new Kind("AshlandsTree4", 15.7f, 1.2f, 4.5f, 0.4f);

        /// <summary>
        /// Positions in the board's local x and z, z being forward; negative z lies behind the
        /// front edge that FreeTo measures from.
        /// </summary>
        private static readonly Vector2[] BushSpots = {
            new Vector2(-3.55f, 0.15f),
            new Vector2(-3.4f, 0.9f),
            new Vector2(3.45f, 0.8f),
            new Vector2(3.6f, -0.35f),
            new Vector2(-2.9f, -1.2f),
            new Vector2(-0.8f, -1.8f),
            new Vector2(0.9f, -1.75f),
            new Vector2(2.8f, -1.2f)};

        private static readonly Vector2[] TallSpots = {
            new Vector2(-0.9f, -1.85f),
            new Vector2(2.9f, -1.4f),
            new Vector2(-2.9f, -1.2f) };

        /// <summary>
        /// Positions near the board, in its local space.
        /// </summary>
        internal static readonly Vector3[] Room =
        {
            new Vector3(-2.6f, 0f, -0.9f),
            new Vector3(2.6f, 0f, -0.9f),
            new Vector3(0f, 0f, -1.3f),
            new Vector3(-2.7f, 0f, 0.8f),
            new Vector3(2.7f, 0f, 0.8f)
        };

        // Which trees and bushes grow where Haldor does, by the biome of the spot.
        private static (Kind[] bushes, Kind[] trees, Kind[] tall) For(Vector3 at, string traderBiome)
        {
            // With no world generator the biome is None, and the trader's own biome name decides.
            Heightmap.Biome biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
            string name;
            switch (biome)
            {
                case Heightmap.Biome.Meadows: name = "meadows"; break;
                case Heightmap.Biome.BlackForest: name = "blackforest"; break;
                case Heightmap.Biome.Swamp: name = "swamp"; break;
                case Heightmap.Biome.Mountain: name = "mountains"; break;
                case Heightmap.Biome.Plains: name = "plains"; break;
                case Heightmap.Biome.Mistlands: name = "mistlands"; break;
                case Heightmap.Biome.AshLands: name = "ashlands"; break;
                // The trader's biome name is matched with spaces dropped and in lower case, so
                // "Black Forest" finds "blackforest".
                default: name = traderBiome.Replace(" ", string.Empty).ToLowerInvariant(); break;
            }

            Kind[] None = Array.Empty<Kind>();
            switch (name)
            {
                case "meadows":
                    // Repeating kinds sets the mix: with five trees taken by index, meadows get
                    // two beeches and three birches.
                    return (new[] { Bush }, new[] { Beech, Birch, Beech, Birch, Birch }, None);
                case "blackforest":
                    return (new[] { Shrub }, new[] { SmallFir, Pine, SmallFir, Pine, Pine }, None);
                case "swamp":
                    return (new[] { HeathShrub }, new[] { DeadFir }, None);
                case "mountains":
                    return (None, new[] { SmallFir, Fir }, None);
                case "plains":
                    return (new[] { HeathBush, HeathShrub }, new[] { AutumnBirch }, new[] { Juniper });
                case "mistlands":
                    return (None, new[] { Yggdrasil }, None);
                case "ashlands":
                    return (new[] { AshBush }, new[] { BurntTree }, None);
                default:
                    // An unknown biome grows nothing; Build then only logs zero grown.
                    return (None, None, None);
            }
        }

        // What is already standing in the camp around the board, by the bounds of its
        // mesh renderers. The board's own parts are left out, bar its torch; anything
        // larger than 18 metres across is left out too.
        private static List<Bounds> CampThings(Transform board, Transform visual)
        {
            // The torch hangs under the board's visual; it is counted with the camp's things even
            // though it is part of the board.
            Transform mine = visual.Find("ImmersiveTrader_MokraBoardTorch");

            List<Bounds> things = new List<Bounds>();
            Transform parent = board.parent;
            // A board with no parent has no camp to avoid, and every spot counts as free.
            if (parent == null) { return things; }

            foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) { continue; }
                if (renderer.transform.IsChildOf(board)
                    && (mine == null || !renderer.transform.IsChildOf(mine))) { continue; }

                Bounds bounds = renderer.bounds;
                // Anything over 18 m wide along x or z, such as terrain pieces, would block every
                // spot and is left out.
                if (bounds.size.x > 18f || bounds.size.z > 18f) { continue; }
                things.Add(bounds);
            }

            return things;
        }

        internal static void Build(Transform board, Transform visual, string traderId, string traderBiome)
        {
            (Kind[] bushes, Kind[] trees, Kind[] tall) = For(board.position, traderBiome);

            Transform root = new GameObject("ImmersiveTrader_BoardPlants").transform;
            root.SetParent(visual, false);

            List<Bounds> camp = CampThings(board, visual);
            // Renderer bounds and the ground raycasts in Place must see transforms moved this
            // frame.
            Physics.SyncTransforms();

            int grown = 0, left = 0;
            void Count(bool ok) { if (ok) { grown++; } else { left++; } }

            List<Vector2> trunks = new List<Vector2>();
            for (int i = 0; trees.Length > 0 && i < TreeCount; i++)
            {
                // Seeds are stable hashes of the trader id, so each camp grows the same plants on
                // every load.
                Count(Tree(board, root, trees[i % trees.Length], i, (traderId + "tree" + i).GetStableHashCode(), camp, trunks));
            }

            void Bushes(Kind[] kinds, Vector2[] spots, string row)
            {
                if (kinds.Length == 0) { return; }
                for (int i = 0; i < spots.Length; i++)
                {
                    Count(Shrubbery(board, root, kinds[i % kinds.Length], spots[i], (traderId + row + i).GetStableHashCode(), camp));
                }
            }

            // Tall shrubs go first so they get their spots before the low bushes.
            Bushes(tall, TallSpots, "tall");
            Bushes(bushes, BushSpots, "bush");

            Plugin.Log.LogDebug($"Board plants {traderId}: {grown} grown, {left} left out (no free ground clear of the camp).");
        }

        // A tree set out beside or in front of the board, a metre apart from every
        // trunk already standing and clear of the camp's things. Up to thirty spots
        // are tried.
        private static bool Tree(Transform board, Transform root, Kind kind, int index, int seed,
            List<Bounds> camp, List<Vector2> trunks)
        {
            System.Random random = new System.Random(seed);
            float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);

            // At scale one the tree would be kind.Tall high. For a birch drawn at 7.35 m the scale
            // is 7.35 / 24.5 = 0.3.
            float tall = Between(TreeLow, TreeHigh) / kind.Tall;
            for (int attempt = 0; attempt < 30; attempt++)
            {
                // The first three trees keep to a side of their own for the first
                // tries, after that the side is picked at random; the row is near or
                // far at random.
                int band = index < 3 && attempt < 14 ? index : random.Next(3);
                float row = random.Next(2) == 0 ? TreeNear : TreeFar;
                Vector2 local = band == 1 ? new Vector2(Half + row, 0f)
                    : band == 0 ? new Vector2(-Half - row, 0f)
                    : new Vector2(Between(-Half, Half), -row);

                // Off its mark a little, so the trees do not stand in a row.
                float jitter = Between(0f, TreeOff);
                float way = Between(0f, Mathf.PI * 2f);
                local += new Vector2(Mathf.Cos(way), Mathf.Sin(way)) * jitter;

                // Trunks are compared in the board's local plane, so a tree is kept 1 m from every
                // tree already set.
                if (trunks.Any(t => (t - local).magnitude < TreeApart)) { continue; }

                // Narrowed to the free ground around the board; too narrow and the
                // spot is given up.
                float wide = Mathf.Min(tall, FreeTo(local) / kind.Low);
                // For example, with tall at 0.3 and kind.Low at 4.1, the spot needs at least 0.3 ×
                // 0.55 × 4.1 ≈ 0.68 m clear.
                if (wide < tall * 0.55f) { continue; }

                if (Place(board, root, kind, local, tall, wide, Between(0f, 360f), camp))
                {
                    trunks.Add(local);
                    return true;
                }
            }

            return false;
        }

        private static bool Shrubbery(Transform board, Transform root, Kind kind, Vector2 spot, int seed, List<Bounds> camp)
        {
            System.Random random = new System.Random(seed);
            float Between(float a, float b) => a + (float)random.NextDouble() * (b - a);
            float wide = Between(0.8f, 1.1f);

            for (int attempt = 0; attempt < 30; attempt++)
            {
                // Out a little from the spot, wider with each try, and never farther
                // from the board than its reach.
                Vector2 local = spot + new Vector2(Between(-1f, 1f) * (0.2f + attempt * 0.07f),
                    Between(-1f, 1f) * (0.15f + attempt * 0.05f));
                Vector2 edge = new Vector2(Mathf.Clamp(local.x, -Half, Half), 0f);
                Vector2 off = local - edge;
                if (off.magnitude > BushReach)
                {
                    // The distance is measured from the nearest point on the board's front edge,
                    // so spots beside the ends swing round in an arc.
                    local = edge + off.normalized * BushReach;
                }

                // Only where the bush's spread fits clear of the board.
                if (FreeTo(local) < kind.Low * wide) { continue; }

                if (Place(board, root, kind, local, wide, wide, Between(0f, 360f), camp))
                {
                    return true;
                }
            }

            return false;
        }

        // How far a spot lies from the board and the ground in front of it.
        private static float FreeTo(Vector2 local)
            => new Vector2(Mathf.Max(Mathf.Abs(local.x) - Way, 0f),
                Mathf.Max(0.15f - local.y, 0f)).magnitude;

        private static bool Place(Transform board, Transform root, Kind kind, Vector2 local,
            float tall, float wide, float yaw, List<Bounds> camp)
        {
            Vector3 world = board.TransformPoint(new Vector3(local.x, 0f, local.y));
            // Spots with no ground beneath them are given up.
            if (!CampGroundPad.TryGround(world, out float ground))
            {
                return false;
            }

            // Nothing grows below the water level.
            if (ZoneSystem.instance != null && ground < ZoneSystem.instance.m_waterLevel)
            {
                return false;
            }

            // Given up where a surface stands more than a little above the ground
            // here, so nothing grows under a ledge or inside something built.
            float sunk = TraderNoticeBoard.SurfaceBelow(new Vector3(world.x, ground, world.z), ground + 3f, board) - ground;
            if (sunk > 0.15f) { return false; }

            // The top and crown base are in world height. Where From is zero the crown base is at
            // infinity, so only the footing radius is tested.
            if (Into(camp, world.x, world.z, ground, ground + kind.Tall * tall,
                kind.From > 0f ? ground + kind.Tall * tall * kind.From : float.MaxValue,
                kind.Low * wide, kind.Crown * wide))
            {
                return false;
            }

            GameObject plant = TraderNoticeBoard.SpawnVisual(kind.Prefab, root);
            if (plant == null)
            {
                Plugin.Log.LogWarning("Board plant prefab unavailable: " + kind.Prefab);
                return false;
            }

            plant.name = "ImmersiveTrader_BoardPlant_" + kind.Prefab;
            // Set on the ground, sunk a little, turned and scaled.
            plant.transform.SetPositionAndRotation(new Vector3(world.x, ground - 0.05f, world.z),
                Quaternion.Euler(0f, yaw, 0f));
            // The prefab's own scale is kept and multiplied, not replaced.
            plant.transform.localScale = Vector3.Scale(plant.transform.localScale, new Vector3(wide, tall, wide));

            foreach (Collider collider in plant.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are turned off, so the plants never block the players or the trader.
                collider.enabled = false;
            }

            return true;
        }

        // Whether the plant would reach into anything of the camp: its footing is kept
        // clear of whatever stands between the ground and its top, and its crown of
        // whatever rises above where the crown starts.
        private static bool Into(List<Bounds> camp, float x, float z, float ground,
            float top, float crownBase, float low, float crown)
        {
            return camp.Any(b =>
            {
                // Things wholly below 10 cm above the ground, or above the plant's top, are
                // ignored.
                if (b.max.y < ground + 0.1f || b.min.y > top) { return false; }
                // Things reaching above the crown base are held off by the wider of the two radii.
                float radius = b.max.y > crownBase ? Mathf.Max(low, crown) : low;
                // Distance from the plant to the nearest point of the box in x and z; zero inside
                // it.
                float dx = Mathf.Max(b.min.x - x, 0f, x - b.max.x);
                float dz = Mathf.Max(b.min.z - z, 0f, z - b.max.z);
                return dx * dx + dz * dz < radius * radius;
            });
        }
    }
}
