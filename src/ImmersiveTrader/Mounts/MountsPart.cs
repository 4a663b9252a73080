/*
 * Registers the pack animals and turns each row of a fixed table into a trader recipe. Start binds
 * the pack config, adds the PackManager component and hooks PackItems.Register to the
 * vanilla-prefab event; the ZNetScene patches register pack prefabs under a shared hidden holder
 * on Awake and release them on OnDestroy. Recipes looks up each row's result, trophy, food, core
 * and optional saddle in the ObjectDB, and yields a recipe only when every one of them resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia.Crafting;
using ObriNia.Pack;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Mounts;

/// <summary>
/// The mounts: ObriNia's pack animals are registered here and sold as recipes,
/// paid in trophies, food and cores, with a minimum reputation and a biome the player
/// must have reached.
/// </summary>
internal static class MountsPart
{
    /// <summary>
    /// Holder for registered pack parts, created once on first ZNetScene.Awake and kept for the
    /// rest of the session.
    /// </summary>
    private static GameObject storage;

    internal static void Start(Plugin plugin)
    {
        PackManager.Bind(plugin.Config);
        plugin.gameObject.AddComponent<PackManager>();
        PrefabManager.OnVanillaPrefabsAvailable += PackItems.Register;
    }

    /// <summary>
    /// True when the recipe's item prefab name equals the Item of any PackKind, so null recipes or
    /// items count as not a mount.
    /// </summary>
    internal static bool IsRecipe(Recipe recipe) => recipe != null && recipe.m_item != null
        && PackKind.All.Any(kind => kind.Item == recipe.m_item.gameObject.name);

    /// <summary>
    /// The food an animal is paid with when no meat is named: the first item of the
    /// donor animal's own list of things it eats, cached per donor.
    /// </summary>
    private static readonly Dictionary<string, string> Eaten = new(StringComparer.Ordinal);

    private static string EatenBy(string donor)
    {
        // Only found foods are cached, so a donor with no food is looked up again on every call.
        if (Eaten.TryGetValue(donor, out var hit)) return hit;
        // ZNetScene is tried first; before it exists, the Jotunn PrefabManager lookup is used
        // instead.
        var prefab = (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(donor) : null) ?? PrefabManager.Instance.GetPrefab(donor);
        var ai = prefab != null ? prefab.GetComponent<MonsterAI>() : null;
        // Null entries in the donor's consume list are skipped; for the lox rows this gives
        // whatever the Lox's MonsterAI lists first.
        var favourite = ai != null ? ai.m_consumeItems?.FirstOrDefault(item => item != null) : null;
        if (favourite == null) return null;
        Eaten[donor] = favourite.gameObject.name;
        Plugin.Log.LogInfo($"Mounts: the {donor} is fed with {favourite.gameObject.name} (the first of the game's own list).");
        return favourite.gameObject.name;
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class RegisterPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Inactive and kept across scene loads, so one holder serves every later
                // ZNetScene.Awake.
                if (storage == null)
                {
                    storage = new GameObject("IT_MountParts");
                    storage.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(storage);
                }
                PackPrefabs.Register(__instance, storage);
            }
            catch (Exception e) { Plugin.Log.LogError("The pack animals were not registered: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    internal static class UnregisterPatch
    {
        /// <summary>
        /// Runs before the scene's own OnDestroy, while its prefabs still exist.
        /// </summary>
        private static void Prefix() => PackPrefabs.Release();
    }

    /// <summary>
    /// One row of the list: the pack kind, what is paid for it and the animal whose
    /// food is taken when no meat is named.
    /// </summary>
    private sealed class Def
    {
        /// <summary>
        /// Looked up with PackKind.Find; the recipe key becomes "Mount_" plus this, e.g.
        /// "Mount_wolf".
        /// </summary>
        internal string Key = "";
        /// <summary>The meat paid - or null, to take the donor animal's first food.</summary>
        internal string Meat;
        /// <summary>
        /// Passed to TraderTable.BiomeAtLeast for the player; boar is 0, Ashlands rows 6.
        /// </summary>
        internal int Tier;
        internal string Trophy = "";
        internal int TrophyAmount;
        internal string Core = "";
        /// <summary>
        /// Empty means no saddle is required or charged.
        /// </summary>
        internal string Saddle = "";
        internal string Donor = "";
    }

    private static readonly Def[] All =
    {
        new() { Key = "boar", Meat = "RawMeat", Tier = 0, Trophy = "TrophyBoar", TrophyAmount = 5, Core = "IT_MeadowsCore", Donor = "Boar" },
        new() { Key = "wolf", Meat = "RawMeat", Tier = 3, Trophy = "TrophyWolf", TrophyAmount = 3, Core = "IT_MountainsCore", Donor = "Wolf" },
        new() { Key = "lox",  Tier = 4, Trophy = "TrophyLox", TrophyAmount = 3, Core = "IT_PlainsCore", Donor = "Lox" },
        new() { Key = "lox_siodlo", Tier = 4, Trophy = "TrophyLox", TrophyAmount = 3, Core = "IT_PlainsCore", Saddle = "SaddleLox", Donor = "Lox" },
        new() { Key = "asksvin", Tier = 6, Trophy = "TrophyAsksvin", TrophyAmount = 3, Core = "IT_AshlandsCore", Donor = "Asksvin" },
        new() { Key = "asksvin_siodlo", Tier = 6, Trophy = "TrophyAsksvin", TrophyAmount = 3, Core = "IT_AshlandsCore", Saddle = "SaddleAsksvin", Donor = "Asksvin" },
    };

    /// <summary>
    /// Applied to every mount recipe as its MinLevel.
    /// </summary>
    internal const int MinReputation = 3;
    internal const int Trophies = 3, BoarTrophies = 5, Food = 5, Cores = 2;

    internal static IEnumerable<RecipeDef> Recipes(ObjectDB db)
    {
        // A null prefab name, which EatenBy can return, resolves to no item rather than a lookup.
        ItemDrop ItemOf(string prefab) => prefab == null ? null : db.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();

        foreach (var d in All)
        {
            var kind = PackKind.Find(d.Key);
            var result = kind != null ? ItemOf(kind.Item) : null;
            var meat = d.Meat ?? EatenBy(d.Donor);
            var trophy = ItemOf(d.Trophy);
            var food = ItemOf(meat);
            var core = ItemOf(d.Core);
            var saddle = d.Saddle.Length > 0 ? ItemOf(d.Saddle) : null;
            // Any missing item drops the whole row; a saddle is required only when the row names
            // one.
            if (result == null || trophy == null || food == null || core == null || (d.Saddle.Length > 0 && saddle == null)) continue;
            // Boar example: TrophyBoar x5, RawMeat x5 (Food) and IT_MeadowsCore x2 (Cores); the
            // saddle rows add one saddle.
            var costs = new List<KeyValuePair<ItemDrop, int>> { new(trophy, d.TrophyAmount), new(food, Food), new(core, Cores) };
            if (saddle != null) costs.Add(new(saddle, 1));
            // Copied into a local so the Allowed lambda keeps this row's tier.
            var tier = d.Tier;
            yield return new RecipeDef
            {
                Key = "Mount_" + d.Key,
                Result = result,
                Costs = costs.ToArray(),
                Known = true,
                MinLevel = MinReputation,
                Allowed = player => TraderTable.BiomeAtLeast(player, tier),
            };
        }
    }
}
