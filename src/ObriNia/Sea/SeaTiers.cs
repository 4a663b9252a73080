/*
 * Holds a fixed seven-row table of tier settings and the lookups that read it. Each row after the
 * first is unlocked by a boss defeat key. Of turns any tier number into a row by clamping it,
 * KitTier steps down through rows via Of, and OpenFish builds a fish list from a defeat check the
 * caller passes in. All shared state is static readonly data that these methods only read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea;

// The seven-tier ladder: one tier is the distance between two boss kills.
internal static class SeaTiers
{
    /// <summary>
    /// This is the key of tier 2, and tier 1 is the only row whose Key is empty.
    /// </summary>
    internal const string OpenKey = "defeated_eikthyr";
    /// <summary>
    /// Rows must stay in tier order, because Of maps tier n to index n-1.
    /// </summary>
    internal static readonly TierDef[] Rows =
    {
        new() { Tier = 1, Key = "", Biome = "Meadows", Gear = "leather", Fish = Array.Empty<string>(),
            Hp = 0f,   Dmg = 0f,   Coin = 0f,    CoinMin = 60,  CoinMax = 140,  HasKit = true },
        new() { Tier = 2, Key = OpenKey, Biome = "Black Forest", Gear = "bronze", Fish = Array.Empty<string>(),
            Hp = 0f,   Dmg = 0f,   Coin = 0f,    CoinMin = 140, CoinMax = 300,  HasKit = true,
            Wave = new[] { "Serpent" }, ShipsMax = 1,
            Speed = 0.90f, Ram = 0.8f, Storm = 0.6f, Hull = "karve",
            Spoils = new[] { "Tin:5:12", "Copper:3:8" } },
        new() { Tier = 3, Key = "defeated_gdking", Biome = "Swamp", Gear = "iron", Fish = new[] { "Fish5" },
            Hp = 1f,   Dmg = 1f,   Coin = 1f,    CoinMin = 280, CoinMax = 520,  HasKit = true,
            Wave = new[] { "Serpent", "IT_SeaDragon" }, ShipsMax = 2,
            Speed = 0.95f, Ram = 1.0f, Storm = 0.8f, Hull = "karve",
            Spoils = new[] { "IronScrap:6:14", "Chain:1:3" } },
        new() { Tier = 4, Key = "defeated_bonemass", Biome = "Mountains", Gear = "silver and wolf",
            Fish = new[] { "Fish6" },
            Hp = 1.5f, Dmg = 1.4f, Coin = 1.6f,  CoinMin = 420, CoinMax = 780,  HasKit = true,
            Wave = new[] { "Serpent", "Serpent", "IT_SeaDragon" }, ShipsMax = 2,
            Speed = 1.00f, Ram = 1.25f, Storm = 1.0f, Hull = "like",
            Spoils = new[] { "SilverOre:4:10", "FreezeGland:2:5" } },
        new() { Tier = 5, Key = "defeated_dragon", Biome = "Plains", Gear = "black metal, padded",
            Fish = Array.Empty<string>(),
            Hp = 2.0f, Dmg = 1.9f, Coin = 2.4f,  CoinMin = 560, CoinMax = 1040, HasKit = true,
            Wave = new[] { "Serpent", "Serpent", "IT_SeaDragon", "IT_Bilewyrm" }, ShipsMax = 3,
            Speed = 1.05f, Ram = 1.6f, Storm = 1.25f, Hull = "longship",
            Spoils = new[] { "BlackMetalScrap:6:14", "LinenThread:6:12" } },
        new() { Tier = 6, Key = "defeated_goblinking", Biome = "Mistlands", Gear = "carapace and Eitr",
            Fish = new[] { "Fish7" },
            Hp = 2.6f, Dmg = 2.5f, Coin = 3.4f,  CoinMin = 700, CoinMax = 1300, HasKit = true,
            Wave = new[] { "Serpent", "Serpent", "IT_SeaDragon", "IT_SeaDragon", "IT_Bilewyrm" }, ShipsMax = 3,
            Speed = 1.10f, Ram = 2.1f, Storm = 1.5f, Hull = "longship",
            Spoils = new[] { "Carapace:6:12", "Sap:4:8" } },
        new() { Tier = 7, Key = "defeated_queen", Biome = "Ashlands", Gear = "flametal and Embla",
            Fish = Array.Empty<string>(),
            Hp = 3.2f, Dmg = 3.0f, Coin = 4.0f,  CoinMin = 900, CoinMax = 1650, HasKit = true,
            Wave = new[] { "Serpent", "Serpent", "IT_SeaDragon", "IT_SeaDragon", "IT_Bilewyrm" }, ShipsMax = 3,
            Speed = 1.00f, Ram = 2.3f, Storm = 1.5f, Hull = "drakkar",
            Spoils = new[] { "FlametalNew:3:8", "CharredBone:8:16" } },
    };

    /// <summary>
    /// Of and KitTier clamp to this value, so it must equal Rows.Length.
    /// </summary>
    internal const int Max = 7;

    /// <summary>
    /// OpenFish always includes these, whatever has been beaten.
    /// </summary>
    internal static readonly string[] StartFish =
    {
        "Fish1", "Fish2", "Fish3", "Fish8",
    };
    internal static readonly string[] QueenFish = { "Fish9", "Fish12" };
    /// <summary>
    /// No row carries defeated_fader, so OpenFish adds this catch in a separate check.
    /// </summary>
    internal static readonly string[] FaderFish = { "Fish11" };           // above the ladder

    /// <summary>
    /// Out-of-range tiers are clamped rather than rejected: Of(0) returns Rows[0] (tier 1), and
    /// Of(9) returns Rows[6] (tier 7).
    /// </summary>
    internal static TierDef Of(int tier) => Rows[Mathf.Clamp(tier, 1, Max) - 1];

    // Nearest tier at or below this one that owns a kit.
    internal static int KitTier(int tier)
    {
        // Since every shown row has HasKit true, this returns the clamped tier on its first step,
        // so KitTier(10) gives 7.
        for (int t = Mathf.Clamp(tier, 1, Max); t >= 1; t--)
            if (Of(t).HasKit) return t;
        // This is reached only if no row from the clamped tier down to 1 has a kit.
        return 1;
    }

    // Fish open by defeat: the starter catch plus the catch of every beaten
    // boss row. `beaten` is the game's defeated_<key> call.
    internal static List<string> OpenFish(Func<string, bool> beaten)
    {
        // The list starts as a new copy, so the caller can change it without touching StartFish.
        var keys = new List<string>(StartFish);
        // The empty Key of tier 1 is skipped, so beaten is never called with "". Rows with an
        // empty Fish array add nothing.
        foreach (var def in Rows)
            if (def.Key.Length > 0 && beaten(def.Key))
                keys.AddRange(def.Fish);
        // The defeated_queen row has no Fish of its own, so the queen's catch comes from QueenFish
        // here. Entries are added in tier order and duplicates are kept.
        if (beaten("defeated_queen")) keys.AddRange(QueenFish);
        if (beaten("defeated_fader")) keys.AddRange(FaderFish);
        return keys;
    }
}
