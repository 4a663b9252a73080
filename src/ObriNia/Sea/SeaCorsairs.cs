/*
 * Keeps a catalogue of pirate crew definitions by tier (1 to 7) and role, and turns each one into
 * a network prefab. DefineAll fills Defs once: Add writes the hand-set tiers 1 and 2, Kit derives
 * tiers 3 to 7 from per-role bases and tier tables, and SetVariant clones an existing entry with
 * other armour, so a donor must be defined before its variants. Register then builds every entry
 * from a copy of the game's Player prefab, or from a Dverger or Draugr body when that fails,
 * enters it in the ZNetScene and records it in Prefabs. At spawn time Pick, PickRanged, ForTier,
 * IdWithVariant and IdOf read Defs to choose an id, with Pick weighting base entries over
 * variants.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ObriNia.Dungeons;
using UnityEngine;
using static ObriNia.Dungeons.Host;

namespace ObriNia.Sea;

/// <summary>
/// All state is static; Defs survives Release, while Prefabs is rebuilt on every Register.
/// </summary>
internal static class SeaCorsairs
{
    /// <summary>
    /// Highest tier. Lookups clamp a requested tier into 1..MaxTier (HitBase into 2..MaxTier), and
    /// tier-7 entries are treated specially: a fixed 34 staff range, random capes, a randomly drawn
    /// boss, and mages that always count as reaching from a ship.
    /// </summary>
    internal const int MaxTier = 7;
    /// <summary>
    /// Written into m_group of every built corsair, in both the player-body path and the fallback
    /// path.
    /// </summary>
    private const string Group = "sea_corsairs";
    /// <summary>
    /// Definitions keyed by the id SeaNames.Corsair gives for tier, role and variant; a later write
    /// with the same id replaces the earlier one. Filled once by DefineAll and not emptied by
    /// Release.
    /// </summary>
    internal static readonly Dictionary<string, CorsairDef> Defs = new Dictionary<string, CorsairDef>();
    /// <summary>
    /// Built objects by definition id. Cleared at the start of each Register and by Release, and
    /// holds only entries whose build succeeded.
    /// </summary>
    internal static readonly Dictionary<string, UnityEngine.GameObject> Prefabs = new Dictionary<string, UnityEngine.GameObject>();

    /// <summary>
    /// Chooses a ranged crew id for a tier: a mage that can reach from a ship, or otherwise an
    /// archer through Pick. Each bow kind present (plain bow, crossbow) counts as one option beside
    /// the single mage option, so a mage comes up with chance 1/(kinds+1).
    /// </summary>
    internal static string PickRanged(int tier)
    {
        tier = Mathf.Clamp(tier, 1, MaxTier);
        var bow = false;
        var crossbow = false;
        var magic = new List<string>();
        foreach (var d in Defs.Values)
        {
            if (d.Tier != tier) continue;
            // Mages count only when ReachesFromAShip holds; they are drawn directly below, without
            // Pick's weighting.
            if (d.Role == CorsairRole.Mage && ReachesFromAShip(d)) magic.Add(d.Id);
            // The else belongs to the inner if, so any weapon name not starting with Crossbow,
            // null included, marks a plain bow. Entries without a weapon list use WeaponSource.
            if (d.Role == CorsairRole.Archer)
            foreach (var w in d.Weapons ?? new[] { d.WeaponSource })
                if (w != null && w.StartsWith("Crossbow", StringComparison.Ordinal)) crossbow = true; else bow = true;
        }
        var variants = (bow ? 1 : 0) + (crossbow ? 1 : 0);
        // Range(0, variants + 1) yields 0..variants, and only the top value selects a mage. At
        // tier 6, where archers carry BowSpineSnap and CrossbowArbalest, variants is 2, so a
        // non-empty magic list wins one time in three. With no archers at the tier, a reaching
        // mage is always chosen.
        if (magic.Count > 0 && UnityEngine.Random.Range(0, variants + 1) == variants)
            return magic[UnityEngine.Random.Range(0, magic.Count)];
        // Falls back to the weighted archer pick; this also covers tiers with no reaching mage.
        return Pick(tier, CorsairRole.Archer);
    }
    /// <summary>
    /// True when every weapon of the mage has a SeaWeapons reach above 12; a single weapon at 12 or
    /// below rules the mage out. Tier-7 mages pass unchecked, matching the fixed 34 range MageStaff
    /// gives them.
    /// </summary>
    private static bool ReachesFromAShip(CorsairDef mage)
    {
        if (mage.Tier == MaxTier) return true;
        foreach (var wn in mage.Weapons ?? new[] { mage.WeaponSource })
            if (SeaWeapons.Of (wn).Reach <= 12f) return false;
        return true;
    }
    /// <summary>
    /// Defines a tier 3 to 7 entry from per-role base values. Health and damage come from the tier
    /// tables and coins from SeaTiers.Of(tier).Coin; hpFactor and dmgFactor scale the result.
    /// Armour arguments come in chest, legs, helmet order, unlike SetVariant's helmet, chest, legs.
    /// </summary>
    private static void Kit(int tier, CorsairRole role, string variant, string name, string[] weapons,
        string chest, string legs, string helmet, string cape, string[] shields, float hpFactor = 1f,
        float dmgFactor = 1f)
    {
        // Per-role bases of health, damage, run speed and coins. Raider has no arm of its own and
        // takes the default. The damage base only sets a ratio against 56 in HitBase.
        var (hp, dmg, speed, coin) = role switch
        {
            CorsairRole.Archer => (240f, 42f, 4.8f, 32),
            CorsairRole.Captain => (1000f, 74f, 5.2f, 160),
            CorsairRole.Axeman => (370f, 62f, 5.1f, 44),
            CorsairRole.Brute => (520f, 100f, 4.8f, 60),
            CorsairRole.Mage => (200f, 50f, 4.6f, 36),
            CorsairRole.Boss => (2000f, 92.5f, 5f, 400),
            _ => (330f, 56f, 5f, 40)
        };
        // Captains and bosses get a larger loot list; from tier 4 on, SilverNecklace joins both
        // lists.
        var loot = role is CorsairRole.Captain or CorsairRole.Boss
            ? tier < 4 ? new[] { "Ruby", "AmberPearl" } : new[] { "Ruby", "SilverNecklace", "AmberPearl" }
            : tier < 4 ? new[] { "Ruby" } : new[] { "Ruby", "SilverNecklace" };
        var id = SeaNames.Corsair (tier, role, variant);
        // Indexed by tier. Only tiers 3 to 7 name a core, and those are the only tiers at which
        // Kit defines bosses.
        var cores = new[] { "", "", "", "IT_SwampCore", "IT_MountainsCore", "IT_PlainsCore", "IT_MistlandsCore", "IT_AshlandsCore" };
        // Boss health comes from a fixed per-tier table, captain health from CaptainHealth, and
        // the rest from the role base times the tier's Hp factor. WeaponSource is the first bow
        // for archers and the marker "kit" otherwise, with the list itself in Weapons. Variant ??
        // "" keeps Variant non-null, which Pick, IdWithVariant and Listing need for
        // Variant.Length.
        Defs[id] = new CorsairDef
        {
            Id = id, Name = name, Tier = tier, Role = role, Variant = variant ?? "",
            Health = (role == CorsairRole.Boss
                ? new[] { 0f, 0f, 0f, 830f, 1150f, 1520f, 1990f, 2490f }[tier]
                : role == CorsairRole.Captain ? CaptainHealth[tier] : hp * SeaTiers.Of(tier).Hp) * hpFactor,
            Damage = HitBase(tier, role, dmg) * dmgFactor,
            Speed = speed, WeaponSource = role == CorsairRole.Archer && weapons is { Length: > 0 } ? weapons[0] : "kit",
            Weapons = weapons,
            Chest = chest, Legs = legs, Helmet = helmet, Cape = cape, Shields = shields,
            Scale = 1f,
            Coins = Mathf.RoundToInt(coin * SeaTiers.Of(tier).Coin),
            Loot = loot,
            LootChance = role is CorsairRole.Captain or CorsairRole.Boss ? 1f : 0.4f,
            Core = role == CorsairRole.Boss ? cores[tier] : null
        };
    }
    /// <summary>
    /// Captains and bosses take their tier's damage directly from their tables. Other roles scale
    /// RaiderBase by their base over 56: a tier-4 archer (base 42) gets 70.9 × 42 / 56 ≈ 53.2, and
    /// a tier-5 brute (base 100) gets 90.4 × 100 / 56 ≈ 161.4.
    /// </summary>
    private static float HitBase(int tier, CorsairRole role, float oldBase)
    {
        // Clamping to 2..7 means indices 0 and 1 of the damage tables are never read.
        tier = Mathf.Clamp (tier, 2, MaxTier);
        return role == CorsairRole.Captain ? CaptainBase[tier] : role == CorsairRole.Boss ? BossBase[tier]
            : RaiderBase[tier] * oldBase / 56f;    // the other patterns keep their biome damage
    }
    private static readonly float[] HpMul = { 0f, 0f, 0f, 1f, 1.5f, 2f, 2.6f };
    private static readonly float[] DmgMul = { 0f, 0f, 0f, 1f, 1.4f, 1.9f, 2.5f };
    private static readonly float[] CoinMul = { 0f, 0f, 0f, 1f, 1.6f, 2.4f, 3.4f };
    /// <summary>
    /// Captain health by tier 1 to 7; Add reads entries 1 and 2, and Kit reads 3 to 7.
    /// </summary>
    internal static readonly float[] CaptainHealth =
        { 0f, 190f, 390f, 590f, 790f, 990f, 1290f, 1590f };
    /// <summary>
    /// Damage bases by tier. The tier-2 values 33, 41.4 and 49 of the three tables equal the
    /// hand-set damages of the tier-2 raider, captain and boss in DefineAll.
    /// </summary>
    private static readonly float[] RaiderBase = { 0f, 0f, 33f, 47.4f, 70.9f, 90.4f, 113.8f, 138f };
    private static readonly float[] CaptainBase = { 0f, 0f, 41.4f, 56.7f, 80.4f, 96.6f, 113.8f, 138f };
    private static readonly float[] BossBase = { 0f, 0f, 49f, 67.1f, 95.1f, 114.3f, 134.7f, 159f };
    /// <summary>
    /// Clones an existing entry (the one with variant from, by default the base) under a new
    /// variant, changing only helmet, chest and legs. If that donor is not defined yet the call
    /// does nothing, so it must run after the donor's Add or Kit. Weapons and Shields are the
    /// donor's own arrays, shared rather than copied.
    /// </summary>
    private static void SetVariant(int tier, CorsairRole role, string variant,
        string helmet, string chest, string legs, string from = "")
    {
        if (!Defs.TryGetValue (SeaNames.Corsair (tier, role, from), out var donor)) return;
        var id = SeaNames.Corsair (tier, role, variant);
        Defs[id] = new CorsairDef
        {
            Id = id, Name = donor.Name, Variant = variant, Weapons = donor.Weapons,
            Shields = donor.Shields, Scale = donor.Scale,
            Tier = tier, Role = role, Health = donor.Health, Damage = donor.Damage,
            Speed = donor.Speed, WeaponSource = donor.WeaponSource,
            Chest = chest, Legs = legs, Helmet = helmet, Cape = donor.Cape, Shield = donor.Shield,
            Coins = donor.Coins, Loot = donor.Loot, LootChance = donor.LootChance, Core = donor.Core
        };
    }
    /// <summary>
    /// Adds armour variants on top of existing entries. For tiers 2 to 6 it adds a Light (grey) and
    /// a Heavy (lead) raider and a Light archer; it also defines the tier-4 and tier-5 mages and
    /// two tier-6 mage re-skins. It relies on DefineKits and the tier-2 Adds having run first.
    /// </summary>
    private static void DefineSets()
    {
        // Each array is helmet, chest, legs, the order SetVariant takes its armour arguments.
        var grey = new Dictionary<int, string[]>
        {
            [2] = new[] { "TD_BlackForestHood", "TD_BlackForestJerkin", "TD_BlackForestLegs" },
            [3] = new[] { "TD_SwampLightHood", "TD_SwampLightJerkin", "TD_SwampLightLegs" },
            [4] = new[] { "TD_MountainFurHelm", "TD_MountainFurJerkin", "TD_MountainFurLegs" },
            [5] = new[] { "TD_PlainsStuddedHelm", "TD_PlainsStuddedJerkin", "TD_PlainsStuddedLegs" },
            [6] = new[] { "TD_MistlandsScaleHelm", "TD_MistlandsScaleJerkin", "TD_MistlandsScaleLegs" },
        };
        var lead = new Dictionary<int, string[]>
        {
            [2] = new[] { "TDG_WhiteBronzeHelmet", "TDG_WhiteBronzeChest", "TDG_WhiteBronzeLegs" },
            [3] = new[] { "TDG_IronSentinelHelmet", "TDG_IronSentinelChest", "TDG_IronSentinelLegs" },
            [4] = new[] { "TDG_FrostboundWarlordHelmet", "TDG_FrostboundWarlordChest", "TDG_FrostboundWarlordLegs" },
            [5] = new[] { "TDG_EmeraldWarlordHelmet", "TDG_EmeraldWarlordChest", "TDG_EmeraldWarlordLegs" },
            [6] = new[] { "TDG_VoidforgedWarlordHelmet", "TDG_VoidforgedWarlordChest", "TDG_VoidforgedWarlordLegs" },
        };
        for (var tier = 2; tier <= 6; tier++)
        {
            var g = grey[tier];
            var l = lead[tier];
            SetVariant (tier, CorsairRole.Raider, "Light", g[0], g[1], g[2]);
            SetVariant (tier, CorsairRole.Raider, "Heavy", l[0], l[1], l[2]);
            SetVariant (tier, CorsairRole.Archer, "Light", g[0], g[1], g[2]);
        }
        // Kit takes chest, legs, helmet here; shields are null for mages.
        Kit (4, CorsairRole.Mage, "Rime", N ("Rime Mage Corsair"), W("TD_RimeclawPaws"),
            "TDG_FrostboundWandererChest", "TDG_FrostboundWandererLegs", "TDG_FrostboundWandererHelmet",
            "CapeWolf", null);
        Kit (5, CorsairRole.Mage, "Storm", N ("Storm Mage Corsair"), W("TD_BjornStormchain"),
            "NomadMageChest", "NomadMageLegs", "NomadMageHood", "CapeLinen", null);
        // Raven clones the tier-6 base mage and FrostRaven clones the Frost mage, both with the
        // same armour.
        SetVariant (6, CorsairRole.Mage, "Raven", "VioletRavenHat", "VioletRavenChest", "VioletRavenLegs");
        SetVariant (6, CorsairRole.Mage, "FrostRaven", "VioletRavenHat", "VioletRavenChest",
            "VioletRavenLegs", from: "Frost");
    }
    /// <summary>
    /// Shorthand that returns its arguments as a string array.
    /// </summary>
    private static string[] W(params string[] weapons) => weapons;
    /// <summary>
    /// Defines the base entries for tiers 3 to 7 and, for tier 7, their Ask, Light and Heavy
    /// variants. Each weapon list is shared by the entries of one tier. Once built, melee entries
    /// draw from that list at random, and archers with two names draw between bow and crossbow.
    /// </summary>
    private static void DefineKits()
    {
        var troll = W("SwordIron", "AxeIron", "MaceIron", "SpearElderbark", "AtgeirIron");
        var heavy = W("SwordIron", "AxeIron", "MaceIron", "SpearElderbark", "AtgeirIron", "SledgeIron");
        var woodShields = W("ShieldBanded", "ShieldIronBuckler", "ShieldIronTower");
        var bows = W("BowHuntsman");
        Kit(3, CorsairRole.Raider, "", N("Corsair Raider"), troll,
            "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide", woodShields);
        Kit(3, CorsairRole.Archer, "", N("Corsair Archer"), bows, "ArmorIronChest", "ArmorIronLegs",
            "HelmetIron", "CapeTrollHide", null);
        Kit(3, CorsairRole.Captain, "", N("Corsair Captain"), troll, "ArmorIronChest", "ArmorIronLegs",
            "HelmetIron", "CapeTrollHide", woodShields);
        Kit(3, CorsairRole.Archer, "Root", N("Corsair Root Archer"), bows,
            "ArmorRootChest", "ArmorRootLegs", "HelmetRoot", "CapeTrollHide", null);
        Kit(3, CorsairRole.Boss, "", N("Bog Warlord"), heavy,
            "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide", woodShields);
        var fenring = W("SwordSilver", "KnifeSilver", "SpearWolfFang");
        var fenWood = W("ShieldSilver", "ShieldSerpentscale");
        Kit(4, CorsairRole.Raider, "", N("Corsair Raider"), fenring,
            "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", fenWood);
        Kit(4, CorsairRole.Archer, "", N("Corsair Archer"), W("BowDraugrFang"),
            "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", null);
        Kit(4, CorsairRole.Captain, "", N("Corsair Captain"), fenring,
            "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf", fenWood);
        Kit(4, CorsairRole.Brute, "Fenris", N("Corsair Brute"),
            W("FistFenrirClaw"), "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf", null);
        Kit(4, CorsairRole.Boss, "", N("Frost Warlord"), fenring, "ArmorWolfChest", "ArmorWolfLegs",
            "HelmetDrake", "CapeWolf", fenWood);
        var padded = W("SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "KnifeBlackMetal", "AtgeirBlackmetal");
        var plainsWood = W("ShieldBlackmetal", "ShieldBlackmetalTower");
        Kit(5, CorsairRole.Raider, "", N("Corsair Raider"), padded,
            "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", plainsWood);
        Kit(5, CorsairRole.Archer, "", N("Corsair Archer"), W("BowDraugrFang"),
            "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", null);
        Kit(5, CorsairRole.Captain, "", N("Corsair Captain"), padded, "ArmorPaddedCuirass",
            "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", plainsWood);
        Kit(5, CorsairRole.Archer, "Lox", N("Corsair Lox Archer"),
            W("BowDraugrFang"), "ArmorLoxChest", "ArmorLoxLegs", "HelmetLox", "CapeLox", null);
        Kit(5, CorsairRole.Brute, "Vilebone", N("Corsair Brute"),
            W("FistBjornUndeadClaw"), "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs",
            "HelmetBerserkerUndead", "CapeLinen", null);
        Kit(5, CorsairRole.Boss, "", N("Plains Warlord"), padded, "ArmorPaddedCuirass",
            "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen", plainsWood);
        var carapace = W("SwordMistwalker", "AxeJotunBane", "SpearCarapace", "THSwordKrom",
            "AtgeirHimminAfl", "KnifeSkollAndHati");
        var mistWood = W("ShieldCarapace", "ShieldCarapaceBuckler");
        Kit(6, CorsairRole.Raider, "", N("Corsair Raider"), carapace,
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", mistWood);
        Kit(6, CorsairRole.Archer, "", N("Corsair Archer"), W("BowSpineSnap", "CrossbowArbalest"),
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", null);
        Kit(6, CorsairRole.Captain, "", N("Corsair Captain"), carapace,
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", mistWood);
        Kit(6, CorsairRole.Mage, "", N("Ember Mage Corsair"), W("StaffFireball"),
            "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather", null);
        Kit(6, CorsairRole.Mage, "Frost", N("Frost Mage Corsair"), W("StaffIceShards"),
            "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather", null);
        Kit(6, CorsairRole.Boss, "", N("Mist Warlord"), carapace,
            "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather", mistWood);
        var flametal = W("SwordNiedhogg", "SpearSplitner", "MaceEldner", "AxeBerzerkr", "THSwordSlayer");
        var ashWood = W("ShieldFlametal", "ShieldFlametalTower");
        // Raider, captain and boss of tier 7 share one kit. Each variant is cloned right after its
        // base exists, because SetVariant needs the donor.
        foreach (var role in new[] { CorsairRole.Raider, CorsairRole.Captain, CorsairRole.Boss })
        {
            Kit(MaxTier, role, "", N(role == CorsairRole.Boss ? "Ash Warlord" : role == CorsairRole.Captain ? "Corsair Captain" : "Corsair Raider"),
                flametal, "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", null, ashWood);
            SetVariant (7, role, "Ask", "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest",
                "ArmorAshlandsMediumlegs");
            SetVariant (7, role, "Light", "IT_AshlandsDrakeHelm", "IT_AshlandsEmberJerkin",
                "IT_AshlandsEmberLegs");
            SetVariant (7, role, "Heavy", "IT_MoltenWarlordHelmet", "IT_MoltenWarlordChest",
                "IT_MoltenWarlordLegs");
        }
        // Tier-7 archers and mages have no cape; Configure gives every tier-7 corsair a random
        // draw between CapeAsh and CapeAsksvin instead.
        Kit(MaxTier, CorsairRole.Archer, "", N("Corsair Archer"), W("BowAshlands", "CrossbowRipper"),
            "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood",
            null, null);
        SetVariant (MaxTier, CorsairRole.Archer, "Light", "IT_AshlandsDrakeHelm",
            "IT_AshlandsEmberJerkin", "IT_AshlandsEmberLegs");
        Kit(MaxTier, CorsairRole.Mage, "", N("Ember Mage Corsair"),
            W("StaffClusterbomb", "StaffLightning"),
            "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "HelmetMage_Ashlands", null, null);
        SetVariant (7, CorsairRole.Mage, "Emberbone", "IT_EmberboneHelmet", "IT_EmberboneChest", "IT_EmberboneLegs");
    }
    /// <summary>
    /// Draws a weighted id among all entries of a tier and role. Each entry goes in once, and the
    /// base entry (empty variant) goes in a second time, doubling its chance. Mages are excluded
    /// from the doubling, and so are raiders and bosses whose tier has Light or Heavy variants.
    /// Tier-3 archers (base, Root, Light) give a pool of four, half of it the base; tier-3 raiders
    /// give three equal shares; tier-2 bosses (base and Meadows) give two thirds base.
    /// </summary>
    internal static string Pick(int tier, CorsairRole role)
    {
        tier = Mathf.Clamp (tier, 1, MaxTier);
        var pool = new List<CorsairDef>();
        var gray = false;
        foreach (var d in Defs.Values)
            if (d.Tier == tier && d.Role == role && d.Variant is "Light" or "Heavy") gray = true;
        foreach (var d in Defs.Values)
        {
            if (d.Tier != tier || d.Role != role) continue;
            pool.Add (d);
            if (d.Variant.Length == 0 && !(gray && role is CorsairRole.Raider or CorsairRole.Boss)
                && role != CorsairRole.Mage) pool.Add (d);
        }
        // Tiers 1 to 3 define no mage, so a mage request there becomes an archer pick.
        if (pool.Count == 0 && role == CorsairRole.Mage) return Pick (tier, CorsairRole.Archer);
        // An empty pool falls back to IdOf, which reroutes to a role that exists.
        return pool.Count > 0 ? pool[UnityEngine.Random.Range (0, pool.Count)].Id : IdOf (tier, role);
    }
    /// <summary>
    /// Maps a crew prefab id onto a given tier, keeping its role. The first captain seen while
    /// bossMade is false, at tier 2 or above, becomes that tier's boss and sets the flag, so
    /// callers sharing one flag get at most one boss. Ids outside Defs and existing bosses come
    /// back unchanged; every other role is redrawn with Pick.
    /// </summary>
    internal static string ForTier(string prefab, int tier, ref bool bossMade)
    {
        if (!Defs.TryGetValue (prefab, out var d)) return prefab;
        if (d.Role == CorsairRole.Captain && !bossMade && tier >= 2)
        {
            // Tier is clamped here, so a tier above 7 gets the tier-7 base boss, while only an
            // exact tier 7 draws a boss variant below.
            var boss = SeaNames.Corsair (Mathf.Clamp (tier, 1, MaxTier), CorsairRole.Boss);
            if (Defs.ContainsKey (boss))
            {
                bossMade = true;
                // At tier 7 Pick draws among the base, Ask, Light and Heavy bosses. Lower tiers
                // take the base boss, so tier 2's Meadows warlord never comes from this path.
                return tier == MaxTier ? Pick (tier, CorsairRole.Boss) : boss;
            }
        }
        if (d.Role == CorsairRole.Boss) return prefab;
        return Pick (tier, d.Role);
    }
    /// <summary>
    /// Returns the first entry of the clamped tier and role whose non-empty variant starts with the
    /// given text, ignoring case, or null if none does. Base entries never match. When several
    /// match, such as Frost for Frost and FrostRaven at tier 6, the one met first while enumerating
    /// Defs wins.
    /// </summary>
    internal static string IdWithVariant(int tier, CorsairRole role, string variant)
    {
        tier = Mathf.Clamp (tier, 1, MaxTier);
        foreach (var d in Defs.Values)
            if (d.Tier == tier && d.Role == role && d.Variant.Length > 0 && d.Variant.StartsWith (variant, StringComparison.OrdinalIgnoreCase))
                return d.Id;
        return null;
    }
    /// <summary>
    /// Builds a text table with one line per entry: tier, lower-case role padded to 8, lower-case
    /// variant or "-" padded to 9, name, and the weapon list or WeaponSource in brackets. Lines are
    /// sorted ordinally, so with single-digit tiers they group by tier, then role, then variant.
    /// </summary>
    internal static string Listing()
    {
        var lines = new List<string>();
        foreach (var c in Defs.Values)
            lines.Add (c.Tier + " " + c.Role.ToString ().ToLowerInvariant ().PadRight (8)
                + (c.Variant.Length > 0 ? c.Variant.ToLowerInvariant () : "-").PadRight (9) + c.Name
                + " [" + (c.Weapons != null ? string.Join (",", c.Weapons) : c.WeaponSource) + "]");
        lines.Sort (StringComparer.Ordinal);
        return string.Join ("\n", lines.ToArray ());
    }
    /// <summary>
    /// Fills Defs once; later calls return at once because Defs is no longer empty. Add supplies
    /// tiers 1 and 2 with hand-set values and weapon markers ("random", "axe", "bear" or a bow)
    /// that Configure reads. DefineKits supplies tiers 3 to 7, and DefineSets runs last because its
    /// clones need donors from both.
    /// </summary>
    private static void DefineAll()
    {
        if (Defs.Count > 0) return;
        var amber = "Amber";
        var amberPearl = "AmberPearl";
        var ruby = "Ruby";
        // Arguments in order: tier, role, name, health, damage, run speed, weapon source, chest,
        // legs, helmet, cape, shield, coins, loot, loot chance.
        Add(1, CorsairRole.Raider,  N("Corsair Raider"), 95,  22, 4.6f, "random", "ArmorLeatherChest",  "ArmorLeatherLegs", "HelmetLeather",  null,           "ShieldWood",       10, new[] { amber },  0.35f);
        Add(1, CorsairRole.Archer,  N("Corsair Archer"), 70,  16, 4.4f, "BowFineWood",  "ArmorLeatherChest",  "ArmorLeatherLegs", null,             null,           null,               8,  new[] { amber },  0.35f);
        Add(1, CorsairRole.Captain, N("Corsair Captain"),CaptainHealth[1],30, 4.8f, "random", "ArmorLeatherChest",  "ArmorLeatherLegs", "HelmetLeather",  "CapeDeerHide", "ShieldWood",       45, new[] { amberPearl, amber }, 0.9f);
        Add(2, CorsairRole.Raider,  N("Corsair Raider"), 190, 33, 4.8f, "random", "ArmorBronzeChest",   "ArmorBronzeLegs",  "HelmetBronze",   null,           "ShieldBronzeBuckler",22, new[] { amberPearl, ruby }, 0.35f);
        Add(2, CorsairRole.Archer,  N("Corsair Archer"), 140, 24, 4.6f, "BowFineWood",  "ArmorBronzeChest",   "ArmorBronzeLegs",  null,             null,           null,               18, new[] { amberPearl }, 0.35f);
        Add(2, CorsairRole.Captain, N("Corsair Captain"),CaptainHealth[2],41.4f, 5f,    "random", "ArmorBronzeChest",   "ArmorBronzeLegs",  "HelmetBronze",   "CapeLinen",    "ShieldBronzeBuckler",90, new[] { ruby, amberPearl }, 0.9f);
        Add(1, CorsairRole.Axeman,  N("Corsair Axeman"), 130, 28, 4.7f, "axe", "ArmorBerserkerChest", "ArmorBerserkerLegs", "HelmetBerserkerHood", null, "ShieldWood", 14, new[] { amber }, 0.35f);
        Add(2, CorsairRole.Axeman,  N("Corsair Axeman"), 230, 38, 4.9f, "axe", "ArmorBerserkerChest", "ArmorBerserkerLegs", "HelmetBerserkerHood", null, "ShieldBronzeBuckler", 26, new[] { amberPearl, ruby }, 0.35f);
        DefineKits();
        Add(2, CorsairRole.Boss,    N("Forest Warlord"),580f,   49, 5f,    "random", "ArmorBronzeChest",  "ArmorBronzeLegs",  "HelmetBronze",  "CapeLinen",    "ShieldBronzeBuckler",180, new[] { ruby, amberPearl }, 1f, core: "IT_BlackForestCore");
        // Same as the Forest Warlord but with the Meadows variant and another core, so Pick draws
        // between the two.
        Add(2, CorsairRole.Boss,    N("Meadows Warlord"), 580f,49, 5f,    "random", "ArmorBronzeChest",  "ArmorBronzeLegs",  "HelmetBronze",  "CapeLinen",    "ShieldBronzeBuckler",180, new[] { ruby, amberPearl }, 1f, "Meadows", core: "IT_MeadowsCore");
        Add(1, CorsairRole.Brute,   N("Corsair Brute"),  190,  44, 4.4f, "bear",   "ArmorBerserkerChest","ArmorBerserkerLegs","HelmetBerserkerHood",null,           null,               18, new[] { amber }, 0.4f);
        Add(2, CorsairRole.Brute,   N("Corsair Brute"),  320,  60.8f, 4.6f, "bear",   "ArmorBerserkerChest","ArmorBerserkerLegs","HelmetBerserkerHood",null,           null,               34, new[] { amberPearl, ruby }, 0.4f);
        DefineSets();
    }
    /// <summary>
    /// Builds a melee weapon item with the id entry id_source from the game item named by source.
    /// Damage comes from the SeaWeapons spec applied to def.Damage, and the spec's reach and
    /// interval become the AI range and pace. The callback also turns off durability loss, stamina
    /// cost and per-level damage gain.
    /// </summary>
    private static UnityEngine.GameObject RandomWeapon(ZNetScene scene, UnityEngine.GameObject storage,
        Dictionary<int, UnityEngine.GameObject> named, CorsairDef def, string source)
    {
        var id = def.Id + "_" + source;
        var spec = SeaWeapons.Of (source);
        return SeaItems.Weapon (scene, storage, named, source, id, s =>
        {
            // The crew's overall strength is carried by the weapon.
            s.m_damages = spec.Damages (def.Damage);
            s.m_damagesPerLevel = default;
            const float weaponReach = 1f;
            s.m_useDurability = false;
            s.m_aiAttackRange = spec.Reach * weaponReach;
            s.m_aiAttackRangeMin = 0f;
            // Captains and bosses attack at least every 1.5 s: a spec interval of 2.2 becomes 1.5,
            // while 1.2 stays 1.2.
            s.m_aiAttackInterval = def.Role is CorsairRole.Captain or CorsairRole.Boss ? Mathf.Min (1.5f, spec.Interval) : spec.Interval;
            s.m_aiAttackMaxAngle = 25f;
            s.m_attack.m_attackStamina = 0f;
            if (weaponReach > 1f) s.m_attack.m_attackRange *= weaponReach;
        });
    }
    /// <summary>
    /// Builds a staff item for a mage. The id is entry id_Staff, with the source name appended only
    /// when the mage has several staffs, so each staff gets its own item. Stamina, eitr and health
    /// costs are zeroed so an attack costs the mage nothing.
    /// </summary>
    private static UnityEngine.GameObject MageStaff(ZNetScene scene, UnityEngine.GameObject storage,
        Dictionary<int, UnityEngine.GameObject> named, CorsairDef def, string source)
    {
        var spec = SeaWeapons.Of (source);
        return SeaItems.Weapon (scene, storage, named, source, def.Id + "_Staff"
            + (def.Weapons is { Length: > 1 } ? source : ""), s =>
        {
            s.m_damages = spec.Damages (def.Damage);
            s.m_damagesPerLevel = default;
            s.m_useDurability = false;
            s.m_aiAttackRangeMin = 0f;
            // Tier-7 mages get a fixed 34 range, which is why ReachesFromAShip passes them
            // unchecked.
            s.m_aiAttackRange = def.Tier == MaxTier && def.Role == CorsairRole.Mage ? 34f : spec.Reach;
            s.m_aiAttackInterval = spec.Interval;
            s.m_aiAttackMaxAngle = 25f;
            s.m_attack.m_attackStamina = 0f;
            s.m_attack.m_attackEitr = 0f;
            s.m_attack.m_attackHealth = 0f;
            if (source == "StaffLightning") s.m_attack.m_requiresReload = false;
            if (s.m_attack.m_projectileBursts > 3)
            {
                // At most a triple burst at a time.
                s.m_attack.m_projectileBursts = 3;
                s.m_attack.m_burstInterval = 0.4f;
                s.m_attack.m_perBurstResourceUsage = false;
            }
            // Runs after the cap, so Rimeclaw always fires three projectiles 0.3 s apart, whatever
            // its burst count was.
            if (source == "TD_RimeclawPaws")
            {
                s.m_attack.m_projectileBursts = 3;
                s.m_attack.m_burstInterval = 0.3f;
                s.m_attack.m_perBurstResourceUsage = false;
                s.m_attack.m_attackEitr = 0f;
            }
        });
    }
    /// <summary>
    /// Writes a hand-set entry. Weapons and Shields stay unset, so Configure builds the gear from
    /// WeaponSource and the single Shield.
    /// </summary>
    private static void Add(int tier, CorsairRole role, string name, float health, float damage, float speed,
        string weapon, string chest, string legs, string helmet, string cape, string shield,
        int coins, string[] loot, float lootChance, string variant = "", string core = null)
    {
        var id = SeaNames.Corsair (tier, role, variant);
        Defs[id] = new CorsairDef
        {
            Id = id, Name = name, Variant = variant, Tier = tier, Role = role, Health = health, Damage = damage,
            Speed = speed, WeaponSource = weapon, Chest = chest, Legs = legs, Helmet = helmet, Cape = cape,
            Shield = shield, Coins = coins, Loot = loot, LootChance = lootChance, Core = core
        };
    }
    /// <summary>
    /// Returns the base id for a clamped tier and role; before DefineAll has run it returns that id
    /// unchecked. A missing role reroutes, mage to archer and anything else to raider. The
    /// recursion ends because every tier from 1 to 7 defines a base archer and a base raider.
    /// </summary>
    internal static string IdOf(int tier, CorsairRole role)
    {
        tier = Mathf.Clamp(tier, 1, MaxTier);
        var specific = SeaNames.Corsair(tier, role);
        if (Defs.Count == 0 || Defs.ContainsKey(specific)) return specific;
        // A mage column an old slot was built around: that tier's archer stands in for it.
        return IdOf(tier, role == CorsairRole.Mage ? CorsairRole.Archer : CorsairRole.Raider);
    }
    /// <summary>
    /// Builds and registers every definition against a ZNetScene. The scene's private
    /// m_namedPrefabs table is fetched by reflection. Each object is entered there under the stable
    /// hash of its name (the entry id) and added to m_prefabs once.
    /// </summary>
    internal static void Register(ZNetScene scene, UnityEngine.GameObject storage)
    {
        DefineAll();
        Prefabs.Clear();
        var named = (Dictionary<int, UnityEngine.GameObject>) AccessTools.Field (typeof (ZNetScene), "m_namedPrefabs").GetValue (scene);
        // Counts entries that had to use the fallback body, for the warning below.
        var security = 0;
        foreach (var def in Defs.Values)
        {
            UnityEngine.GameObject go = null;
            try
            {
                go = Build (scene, storage, named, def);
            }
            catch (Exception ex) { SeaLog.Error ("the corsair " + def.Id + " could not be made from the player: " + ex); }
            // Build returns null without throwing when the game has no Player prefab; both that
            // case and an exception lead to the fallback.
            if (go == null)
                try
                {
                    go = BuildFallback (scene, storage, def);
                    if (go != null) security++;
                }
                catch (Exception ex) { SeaLog.Error ("the corsair " + def.Id + " could not be made at all: " + ex); }
            // An entry that neither path could build is left out of Prefabs and the scene.
            if (go == null) continue;
            named[go.name.GetStableHashCode ()] = go;
            if (!scene.m_prefabs.Contains (go)) scene.m_prefabs.Add (go);
            Prefabs[def.Id] = go;
        }
        if (security > 0) SeaLog.Warn (security + " corsair(s) are dvergr in disguise: the player's body did not work (see the errors above).");
        SeaLog.Info (Prefabs.Count + " of " + Defs.Count + " corsairs are made.");
        // Runs after every entry, so the items made during the builds exist by then.
        SeaItems.AddToDatabase (ObjectDB.instance);
    }
    /// <summary>
    /// Forgets built prefabs and SeaItems' state. Defs is kept, so the next Register reuses the
    /// catalogue.
    /// </summary>
    internal static void Release()
    {
        Prefabs.Clear();
        SeaItems.Release();
    }
    /// <summary>What a corsair turns out to be when the player's body does not work: Dverger, or Draugr.</summary>
    private static UnityEngine.GameObject BuildFallback(ZNetScene scene, UnityEngine.GameObject storage, CorsairDef def)
    {
        // Dverger is preferred and Draugr used otherwise; the donor must carry a Humanoid. The
        // clone keeps the donor's own gear and AI, with only name, group, faction, boss flag,
        // health and a few AI ranges set from the entry.
        var donor = scene.GetPrefab ("Dverger") ?? scene.GetPrefab ("Draugr");
        if (donor == null || donor.GetComponent<Humanoid>() == null) return null;
        var go = UnityEngine.Object.Instantiate(donor, storage.transform, false);
        go.name = def.Id;
        var character = (Character) go.GetComponent<Humanoid>();
        character.m_name = T(def.Name);
        character.m_group = Group;
        character.m_faction = Character.Faction.PlainsMonsters;
        character.m_boss = false;
        character.m_health = def.Health;
        var view = go.GetComponent<ZNetView>();
        if (view != null) { view.m_persistent = true; view.m_distant = false; }
        var ai = go.GetComponent<MonsterAI>();
        if (ai != null) { ai.m_alertRange = 16f; ai.m_avoidWater = true; ai.m_aggravatable = false; ai.m_maxChaseDistance = 45f; }
        // Drops are replaced: 1 to 4 coins every time, plus a boss's core when the game has that
        // item.
        var drops = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
        drops.m_drops = new List<CharacterDrop.Drop>();
        var coins = scene.GetPrefab ("Coins");
        if (coins != null) drops.m_drops.Add(new CharacterDrop.Drop
        {
            m_prefab = coins, m_amountMin = 1, m_amountMax = 4, m_chance = 1f, m_levelMultiplier = false
        });
        if (def.Role == CorsairRole.Boss && !string.IsNullOrEmpty (def.Core))
        {
            var core = scene.GetPrefab (def.Core);
            if (core != null) drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = core, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false
            });
            else SeaLog.Warn (def.Id + ": its guaranteed biome core " + def.Core + " is unavailable.");
        }
        // Adds the same SeaCorsair and DeckPost components as the player-body path; BossFx is
        // added only in that path.
        go.AddComponent<SeaCorsair>().Role = def.Role;
        go.AddComponent<DeckPost>();
        return go;
    }
    /// <summary>
    /// Makes a humanoid from a copy of the Player prefab. It records the Player's public Character
    /// and Humanoid field values, removes the player-only components and the Player itself, adds a
    /// plain Humanoid carrying the recorded values, and hands it to Configure.
    /// </summary>
    private static UnityEngine.GameObject Build(ZNetScene scene, UnityEngine.GameObject storage,
        Dictionary<int, UnityEngine.GameObject> named, CorsairDef def)
    {
        var playerPrefab = scene.GetPrefab ("Player");
        if (playerPrefab == null || playerPrefab.GetComponent<Player>() == null)
        {
            SeaLog.Warn ("the game has no Player prefab: " + def.Id + " is not made.");
            return null;
        }
        var go = UnityEngine.Object.Instantiate(playerPrefab, storage.transform, false);
        go.name = def.Id;
        var player = go.GetComponent<Player>();
        // The player's public Character and Humanoid values are kept and copied onto the new Humanoid.
        var keep = new List<KeyValuePair<FieldInfo, object>>();
        // DeclaredOnly means each type yields only its own fields, so both types are listed.
        // Constants and delegate-typed fields are skipped. The values must be read now, before the
        // Player component is destroyed.
        foreach (var type in new[] { typeof(Character), typeof(Humanoid) })
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (!field.IsLiteral && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                    keep.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(player)));
        // The player's behaviour leaves with the player: his control of the body, his skill record,
        // and his voice.
        foreach (var c in go.GetComponents<MonoBehaviour>())
            if (c != null && c.GetType().Name is "PlayerController" or "Skills" or "Talker")
                UnityEngine.Object.DestroyImmediate(c);
        UnityEngine.Object.DestroyImmediate(player);
        // Only the first child named DevEffects is removed.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            if (t != null && t.gameObject != go && t.name == "DevEffects")
            {
                UnityEngine.Object.DestroyImmediate(t.gameObject);
                break;
            }
        var view = go.GetComponent<ZNetView>();
        if (view != null) { view.m_persistent = true; view.m_distant = false; view.m_syncInitialScale = false; }
        var human = go.AddComponent<Humanoid>();
        // A field that cannot be set is logged and skipped, so one failure does not stop the rest.
        foreach (var kv in keep) try { kv.Key.SetValue(human, kv.Value); }
        catch (Exception ex) { SeaLog.Warn ("field " + kv.Key.Name + " not copied: " + ex.Message); }
        Configure (scene, storage, named, go, human, def);
        return go;
    }
    /// <summary>
    /// Sets up the new Humanoid from the entry: movement, fixed gear, look, ragdoll, weapons, a
    /// fresh MonsterAI and drops. Order matters in places: the random gear arrays are cleared first
    /// and then refilled with this entry's weapons and shields, and the old AI is destroyed before
    /// MonsterAI is added.
    /// </summary>
    private static void Configure(ZNetScene scene, UnityEngine.GameObject storage,
        Dictionary<int, UnityEngine.GameObject> named, UnityEngine.GameObject go, Humanoid human, CorsairDef def)
    {
        human.m_name = T(def.Name);
        human.m_group = Group;
        human.m_faction = Character.Faction.PlainsMonsters;
        human.m_boss = false;
        human.m_health = def.Health;
        // Base speed is 55% of run speed: a run speed of 4.8 gives 2.64.
        human.m_speed = def.Speed * 0.55f;
        human.m_walkSpeed = 1.7f;
        human.m_runSpeed = def.Speed;
        human.m_turnSpeed = 220f;
        human.m_runTurnSpeed = 260f;
        human.m_acceleration = 1f;
        human.m_canSwim = true;
        human.m_tolerateWater = true;
        human.m_staggerWhenBlocked = true;
        human.m_staggerDamageFactor = 0.4f;
        // The corsair wears what this catalogue says, every time.
        human.m_randomWeapon = new UnityEngine.GameObject[0];
        human.m_randomArmor = new UnityEngine.GameObject[0];
        human.m_randomShield = new UnityEngine.GameObject[0];
        human.m_randomSets = new Humanoid.ItemSet[0];
        human.m_randomItems = new Humanoid.RandomItem[0];
        // Player-style visuals with a random body model, hair drawn from 38 prefabs and beards
        // from 26. Archers get a beard 35% of the time and others 70%. The player link is cleared
        // because the Player component was destroyed.
        var vis = go.GetComponent<VisEquipment>();
        if (vis != null)
        {
            vis.m_isPlayer = true;
            vis.m_playerComponent = null;
            vis.m_randomModelIndex = true;
            vis.m_hairPrefabPrefix = "Hair";
            vis.m_hairPrefabCount = 38;
            vis.m_npcHairChance = 0.9f;
            vis.m_beardPrefabPrefix = "Beard";
            vis.m_beardPrefabCount = 26;
            vis.m_npcBeardChance = def.Role == CorsairRole.Archer ? 0.35f : 0.7f;
        }
        else SeaLog.Warn (def.Id + " has no VisEquipment: it will look bare.");
        var ragdoll = scene.GetPrefab("Player_ragdoll");
        if (ragdoll != null)
        {
            // One shared ragdoll for the pirates, with the deer's time to live and its remove effect.
            var ragdollVariantName = Host.Id("TD_SeaRagdoll");
            // Built only on the first call; later corsairs, and later Register runs, find it in
            // the named table by hash.
            if (!named.TryGetValue(ragdollVariantName.GetStableHashCode(), out var ragdollVariant))
            {
                ragdollVariant = UnityEngine.Object.Instantiate(ragdoll, storage.transform, false);
                ragdollVariant.name = ragdollVariantName;
                var clean = ragdollVariant.GetComponent<Ragdoll>();
                if (clean != null)
                {
                    var deer = scene.GetPrefab("deer_ragdoll");
                    var donor = deer != null ? deer.GetComponent<Ragdoll>() : null;
                    // Takes the time-to-live and remove effect from the deer's ragdoll, or
                    // otherwise uses 4 s with no effect.
                    if (donor != null) { clean.m_ttl = donor.m_ttl; clean.m_removeEffect = donor.m_removeEffect; }
                    else
                    {
                        clean.m_ttl = 4f;
                        SeaLog.Warn("the game has no deer_ragdoll: the pirates' bodies stay 4 s and vanish without a puff.");
                    }
                    SeaLog.Info("ragdoll of the pirates: stays " + clean.m_ttl.ToString("0.#") + " s"
                        + (donor != null ? " (the deer's, with its puff)" : " (no deer ragdoll found)") + ".");
                }
                named[ragdollVariantName.GetStableHashCode()] = ragdollVariant;
                if (!scene.m_prefabs.Contains(ragdollVariant)) scene.m_prefabs.Add(ragdollVariant);
            }
            ragdoll = ragdollVariant;
        }
        if (ragdoll != null && human.m_deathEffects != null)
        {
            // Drop only a stray ragdoll effect from that player body, then add this corsair's ragdoll.
            var effects = new List<EffectList.EffectData>();
            foreach (var e in human.m_deathEffects.m_effectPrefabs ?? new EffectList.EffectData[0])
                if (e != null && (e.m_prefab == null || e.m_prefab.GetComponent<Ragdoll>() == null)) effects.Add(e);
            effects.Add(new EffectList.EffectData { m_prefab = ragdoll, m_enabled = true, m_variant = -1 });
            human.m_deathEffects.m_effectPrefabs = effects.ToArray();
        }
        var defaults = new List<UnityEngine.GameObject>();
        var randomWeapons = new List<UnityEngine.GameObject>();
        // Name for a single weapon; Bow or Sword is appended to the id by role alone.
        var weaponName = def.Id + (def.Role == CorsairRole.Archer ? "Bow" : "Sword");
        if (def.Role == CorsairRole.Archer)
        {
            // One bow serves, unless the column names more than one (then one is drawn at random).
            var shots = def.Weapons is { Length: > 1 } ? def.Weapons : new[] { def.WeaponSource };
            foreach (var source in shots)
            {
                var crossbow = source.StartsWith("Crossbow", StringComparison.Ordinal);
                var mult = SeaWeapons.Of (source).Mult;
                // Several bows get an id_source name each and go to the random list; a single bow
                // becomes a default item, so it is always carried.
                var bow = SeaItems.Weapon(scene, storage, named, source, shots.Length > 1 ? def.Id + "_" + source : weaponName, s =>
                {
                    s.m_damages = new HitData.DamageTypes { m_pierce = def.Damage * mult };
                    s.m_damagesPerLevel = default;
                    s.m_useDurability = false;
                    // All bows share a range of 26. Crossbows fire every 5 s and need reloading,
                    // bows every 3.5 s. Damage is pure pierce: def.Damage times the source's
                    // multiplier.
                    s.m_aiAttackRange = 26f;
                    s.m_aiAttackRangeMin = 0f;
                    s.m_aiAttackInterval = crossbow ? 5f : 3.5f;
                    s.m_aiAttackMaxAngle = 12f;
                    // Bows are snapped loose; the engine's default is a charged draw.
                    s.m_attack.m_bowDraw = false;
                    s.m_attack.m_drawDurationMin = 0f;
                    s.m_attack.m_attackStamina = 0f;
                    s.m_attack.m_requiresReload = crossbow;
                    s.m_attack.m_projectileVel = 44f;
                    s.m_attack.m_projectileVelMin = 44f;
                    s.m_attack.m_projectileAccuracy = 3.5f;
                    s.m_attack.m_projectileAccuracyMin = 3.5f;
                });
                if (bow != null) (shots.Length > 1 ? randomWeapons : defaults).Add(bow);
            }
        }
        else if (def.Role == CorsairRole.Mage)
        {
            // The mage wields one staff, or one drawn at random from several.
            var staffs = def.Weapons ?? new[] { "StaffFireball" };
            foreach (var source in staffs)
            {
                var staff = MageStaff(scene, storage, named, def, source);
                if (staff != null) (staffs.Length > 1 ? randomWeapons : defaults).Add(staff);
            }
        }
        else if (def.Weapons != null)
        {
            // Each source is built once; a source listed twice reuses the item and is added again,
            // doubling its weight in the draw.
            var done = new Dictionary<string, UnityEngine.GameObject>();
            foreach (var source in def.Weapons)
            {
                if (!done.TryGetValue(source, out var w))
                {
                    w = RandomWeapon(scene, storage, named, def, source);
                    done[source] = w;
                }
                if (w != null) randomWeapons.Add(w);
            }
        }
        else
        {
            // Tier-1 and tier-2 melee entries. "bear" adds the claw five times beside the five
            // bronze weapons (10 entries, the claw half the draws), and "axe" keeps only axe and
            // atgeir. Any other marker takes the five bronze weapons, and the claw is then built
            // but added zero times.
            var heavy = def.WeaponSource == "bear";
            var axeOnly = def.WeaponSource == "axe";
            foreach (var source in new[] { "SwordBronze", "AtgeirBronze", "AxeBronze", "MaceBronze",
                "SpearBronze", "FistBjornClaw" })
            {
                if (axeOnly && source is not ("AxeBronze" or "AtgeirBronze")) continue;
                var w = RandomWeapon(scene, storage, named, def, source);
                if (w == null) continue;
                // Runs the body copy times; copy-- > 0 tests the value before decrementing it.
                for (var copy = source == "FistBjornClaw" ? (heavy ? 5 : 0) : 1; copy-- > 0;)
                    randomWeapons.Add(w);
            }
        }
        // Armour names go through Host.ItemId; names that do not resolve to an item with ItemDrop
        // are logged and skipped. Here the shield comes from the single Shield field; the Shields
        // list is handled below.
        foreach (var name in new[] { def.Chest, def.Legs, def.Helmet, def.Cape, def.Shield })
        {
            if (string.IsNullOrEmpty(name)) continue;
            var item = scene.GetPrefab(Host.ItemId(name));
            if (item == null || item.GetComponent<ItemDrop>() == null)
            {
                SeaLog.Warn(def.Id + ": the item " + name + " is not in the game, left out.");
                continue;
            }
            defaults.Add(item);
        }
        // Tier-7 entries are defined without a cape; this gives them a random draw between two
        // capes.
        if (def.Tier == MaxTier)
            human.m_randomArmor = new[] { scene.GetPrefab("CapeAsh"), scene.GetPrefab("CapeAsksvin") };
        human.m_defaultItems = defaults.ToArray();
        human.m_randomWeapon = randomWeapons.ToArray();
        if (def.Shields != null)
        {
            var shields = new List<UnityEngine.GameObject>();
            // Shield names are looked up as given, without Host.ItemId.
            foreach (var shield in def.Shields)
            {
                var prefab = scene.GetPrefab(shield);
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null) shields.Add(prefab);
                else SeaLog.Warn(def.Id + ": the shield " + shield + " is not in the game, left out.");
            }
            human.m_randomShield = shields.ToArray();
        }
        var oldAi = go.GetComponent<BaseAI>();
        if (oldAi != null) UnityEngine.Object.DestroyImmediate(oldAi);
        var ai = go.AddComponent<MonsterAI>();
        // Archers see 26, matching their bow range, mages 22, and melee roles 16.
        ai.m_viewRange = def.Role == CorsairRole.Archer ? 26f : def.Role == CorsairRole.Mage ? 22f : 16f;
        ai.m_viewAngle = 110f;
        ai.m_mistVision = false;
        // Archers and mages fall back to close hearing.
        var seesDeck = def.Role != CorsairRole.Archer && def.Role != CorsairRole.Mage;
        // Melee roles get a hear range of 9999, far beyond any deck.
        ai.m_hearRange = seesDeck ? 9999f : 9f;
        ai.m_alertRange = 16f;
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        ai.m_moveMinAngle = 90f;
        ai.m_smoothMovement = true;
        ai.m_avoidFire = false;
        ai.m_afraidOfFire = false;
        ai.m_avoidWater = true;
        ai.m_aggravatable = false;
        ai.m_passiveAggresive = false;
        ai.m_randomMoveRange = 4f;
        ai.m_randomMoveInterval = 14f;
        ai.m_jumpInterval = 0f;
        ai.m_enableHuntPlayer = false;
        ai.m_attackPlayerObjects = false;
        ai.m_fleeIfLowHealth = 0f;
        ai.m_fleeIfNotAlerted = false;
        // Only melee roles circle while charging.
        ai.m_circulateWhileCharging = def.Role != CorsairRole.Archer && def.Role != CorsairRole.Mage;
        ai.m_maxChaseDistance = 0f;
        ai.m_minAttackInterval = 0f;
        ai.m_alertedEffects = new EffectList();
        ai.m_idleSound = new EffectList();
        // Any inherited drops are replaced: 3 to 6 coins every time, then the boss core, then the
        // tier loot.
        var drops = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
        drops.m_drops = new List<CharacterDrop.Drop>();
        var coins = scene.GetPrefab("Coins");
        if (coins != null) drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = coins,
                m_amountMin = 3,
                m_amountMax = 6,
                m_chance = 1f,
                m_levelMultiplier = false
            });
        if (def.Role == CorsairRole.Boss && !string.IsNullOrEmpty(def.Core))
        {
            // The warlord always drops his biome's core when it is in the game.
            var core = scene.GetPrefab(def.Core);
            if (core != null) drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = core,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 1f,
                    m_levelMultiplier = false
                });
            else SeaLog.Warn(def.Id + ": its guaranteed biome core " + def.Core + " is unavailable.");
        }
        // Amber always, amber pearls from tier two, rubies from tier three, a silver necklace from tier four.
        var loot = new List<string>{"Amber"};
        if (def.Tier >= 2) loot.Add("AmberPearl");
        if (def.Tier >= 3) loot.Add("Ruby");
        if (def.Tier >= 4) loot.Add("SilverNecklace");
        // The role's chance is split across the list. A tier-5 captain has 4 items at 0.14 / 4 =
        // 0.035 each, and a tier-1 raider has Amber alone at 0.06. Missing prefabs are skipped but
        // still count in the divisor.
        var lootChance = def.Role == CorsairRole.Boss ? 0.3f : def.Role == CorsairRole.Captain ? 0.14f : 0.06f;
        foreach (var drop in loot)
        {
            var prefab = scene.GetPrefab(drop);
            if (prefab != null) drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = lootChance / loot.Count,
                    m_levelMultiplier = false
                });
        }
        go.AddComponent<SeaCorsair>().Role = def.Role;
        // Only bosses get BossFx.
        if (def.Role == CorsairRole.Boss) go.AddComponent<BossFx>();
        go.AddComponent<DeckPost>();
    }
}
