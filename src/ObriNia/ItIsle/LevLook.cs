using System;
using System.Collections.Generic;
using HarmonyLib;
using ObriNia.Crafting;
using ObriNia.Sea;
using ImmersiveTrader;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.ItIsle
{
    /// <summary>The place is its biome's: the decoration the world has for
    /// where this island is.</summary>
    internal static class LevLook
    {
        private const string Banner = "it_banner";
        private const string HypnoBanner = "it_bannerhypno";
        internal const string CastleTorch = "CastleKit_groundtorch";
        private const string Fence = "wood_fence";
        private const string Wood = "piece_groundtorch_wood";
        private const string Iron = "piece_groundtorch";
        private const string Green = "piece_groundtorch_green";
        private const string Blue = "piece_groundtorch_blue";
        private const string Wisp = "piece_groundtorch_mist";
        private const string Dvergr = "piece_dvergr_lantern_pole";

        /// <summary>What one of what the island holds becomes. What the file
        /// names is the meadows decoration; what the biome's is, stands in
        /// this list: held in a game with nothing of the catalogue in it,
        /// it is the file's own name, same as before.</summary>
        internal static string For(string prefab, Heightmap.Biome biome, bool inBuilding)
        {
            // A banner has several faces and they answer to one another, so it
            // is the biome's face as a whole; another's faces stay with it.
            if (prefab.StartsWith(Banner, StringComparison.Ordinal) && prefab != HypnoBanner)
            {
                return Banner + BannerOf(biome);
            }
            // The castle's own wall-banners become the biome's banner when
            // this world has it; when it does not, they are handed back as
            // they left the file.
            if (prefab.StartsWith("piece_banner", StringComparison.Ordinal))
            {
                // These are swapped only when the scene exists and holds the biome's banner.
                return ZNetScene.instance != null
                    && ZNetScene.instance.GetPrefab(Banner + BannerOf(biome)) != null
                    ? Banner + BannerOf(biome) : prefab;
            }
            // A Mistlands castle keeps its wisp as the file's own piece.
            if (biome == Heightmap.Biome.Mistlands && prefab == Wisp)
            {
                return Wisp;
            }
            // Every lamp of every biome is the biome's lamp, standing or on
            // the wall: the type is the file's, the shape the place's.
            if (!Standing(prefab))
            {
                return prefab;
            }
            Lights(biome, out string castle, out string outside);
            return inBuilding ? castle : outside;
        }

        private static bool Standing(string prefab)
        {
            return prefab == Wood || prefab == Iron || prefab == Green || prefab == Blue
                || prefab == Wisp || prefab == Dvergr
                || prefab == SeaNames.Torch || prefab == SeaNames.TorchGreen;
        }

        private static void Lights(Heightmap.Biome biome, out string castle, out string outside)
        {
            switch (biome)
            {
                case Heightmap.Biome.Swamp:
                    castle = Green;
                    outside = Iron;
                    return;
                case Heightmap.Biome.Mountain:
                    castle = Blue;
                    outside = Blue;
                    return;
                case Heightmap.Biome.Plains:
                    castle = Wood;
                    outside = "bonfire";
                    return;
                case Heightmap.Biome.AshLands:
                    // The catalogue has no lamp of its own; the castle's stone
                    // lamp stands where the file's meadows one did.
                    castle = CastleTorch;
                    outside = "bonfire";
                    return;
                case Heightmap.Biome.Mistlands:
                    castle = Wisp;
                    outside = Dvergr;
                    return;
                // Meadows and every biome not listed get the wooden torch inside and the plain
                // torch outside.
                default:
                    castle = Wood;
                    outside = SeaNames.Torch;
                    return;
            }
        }

        /// <summary>The biome's banner's name part; Meadows where the biome
        /// has none of its own.</summary>
        private static string BannerOf(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest: return "bf";
                case Heightmap.Biome.Swamp: return "swamp";
                case Heightmap.Biome.Mountain: return "mountains";
                case Heightmap.Biome.Plains: return "plains";
                case Heightmap.Biome.Mistlands: return "mistlands";
                case Heightmap.Biome.AshLands: return "ashlands";
                default: return "meadows";
            }
        }

        /// <summary>One that grows where it was put and that players harvest:
        /// what is left of the island is taken with them, as the dwelling's
        /// own code takes it, because the shape is what is met.</summary>
        internal static bool Wild(string prefab)
        {
            GameObject item = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (item == null)
            {
                // With no scene, or a name the scene does not know, only the IT_Crop prefix counts
                // as growth.
                return prefab.StartsWith("IT_Crop", StringComparison.Ordinal);
            }
            return item.GetComponent<TreeBase>() != null
                || item.GetComponent<TreeLog>() != null
                || item.GetComponent<Pickable>() != null
                || item.GetComponent<MineRock>() != null
                || item.GetComponent<MineRock5>() != null
                // A standing piece is destructible but it is not growth
                // in the world's sense: only a bush, a rubble pile, a
                // growth with nothing of a build about it.
                || (item.GetComponent<Destructible>() != null
                    && item.GetComponent<Piece>() == null
                    && item.GetComponent<WearNTear>() == null);
        }

        /// <summary>Where the file's own meadows fences stand, read from the
        /// template, by position.</summary>
        internal static List<Vector3> Fences(IEnumerable<StampPiece> pieces)
        {
            var from = new List<Vector3>();
            foreach (var piece in pieces)
            {
                if (piece.Prefab == Fence)
                {
                    from.Add(piece.Position);
                }
            }
            return from;
        }

        /// <summary>Whether the piece is the file's own fence.</summary>
        internal static bool IsFence(string prefab) => prefab == Fence;

        /// <summary>Whether the spot is behind the file's own fence: two of
        /// them within a kit's pitch, near its own height. False where
        /// there is no fence at all, and loose grass is laid.</summary>
        internal static bool InGarden(Vector3 local, List<Vector3> fences)
        {
            int near = 0;
            foreach (Vector3 at in fences)
            {
                float x = at.x - local.x;
                float z = at.z - local.z;
                // The limits are 4.5 across and 2 up or down. A fence at (3, 0, 3) from the spot
                // gives 9 + 9 = 18, under 20.25, so it counts.
                if (x * x + z * z < 4.5f * 4.5f && Mathf.Abs(at.y - local.y) < 2f)
                {
                    // Two kits together is the kit's own line, and nothing
                    // standing alone hands it its darker patch.
                    near++;
                }
            }
            // A single fence post on its own never puts a spot in the garden.
            return near >= 2;
        }
    }
}
