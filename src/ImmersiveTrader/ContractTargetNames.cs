/*
 * Turns prefab identifiers into names shown to players. A fixed table supplies labels for known
 * identifiers. DisplayName checks that table first; matches go through Tr.T, while unknown names
 * are only reformatted.
 */
using System;
using System.Collections.Generic;

namespace ImmersiveTrader;

/// <summary>
/// Maps vanilla prefab identifiers to a player-friendly form. Unlisted names
/// fall back to underscores being replaced by spaces.
/// </summary>
public static class ContractTargetNames
{
    /// <summary>
    /// Keys are compared ordinally, so case matters: "troll" misses this table and gets the
    /// fallback. Some labels differ from their key, for example "Hatchling" shows as "Drake". The
    /// initializer uses indexer assignment, so a repeated key would keep the later value instead of
    /// failing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Greydwarf_Shaman"] = Tr.N("Greydwarf Shaman"),
        ["Greydwarf_Elite"] = Tr.N("Greydwarf Brute"),
        ["Troll"] = Tr.N("Troll"),
        ["Wraith"] = Tr.N("Wraith"),
        ["BlobElite"] = Tr.N("Blob Elite"),
        ["Abomination"] = Tr.N("Abomination"),
        ["Fenring"] = Tr.N("Fenring"),
        ["Hatchling"] = Tr.N("Drake"),
        ["StoneGolem"] = Tr.N("Stone Golem"),
        ["Deathsquito"] = Tr.N("Deathsquito"),
        ["GoblinBrute"] = Tr.N("Fuling Berserker"),
        ["Lox"] = "Lox",
        ["Tick"] = Tr.N("Tick"),
        ["SeekerBrute"] = Tr.N("Seeker Soldier"),
        ["Gjall"] = Tr.N("Gjall"),
        ["Charred_Mage"] = Tr.N("Charred Warlock"),
        ["FallenValkyrie"] = Tr.N("Fallen Valkyrie"),
        ["Morgen"] = Tr.N("Morgen"),
        ["Skeleton_Hildir"] = Tr.N("Brenna"),
        ["Fenring_Cultist_Hildir"] = Tr.N("Geirrhafa"),
        ["GoblinBrute_Hildir"] = Tr.N("Thungr"),
        ["GoblinShaman_Hildir"] = Tr.N("Zil"),
        ["Dverger"] = Tr.N("Dvergr Rogue"),
        ["Serpent"] = Tr.N("Sea Serpent"),
        ["Ghost"] = Tr.N("Ghost"),
        ["Fenring_Cultist"] = Tr.N("Cultist"),
        ["Ulv"] = Tr.N("Ulv"),
        ["GoblinShaman"] = Tr.N("Fuling Shaman"),
        ["BlobTar"] = Tr.N("Growth"),
        ["DvergerMageFire"] = Tr.N("Dvergr Mage"),
        ["DvergerMageSupport"] = Tr.N("Dvergr Support Mage"),
        ["Writhan"] = Tr.N("Writhan"),
        ["Unbjorn"] = Tr.N("Vile"),
        ["Draugr"] = Tr.N("Draugr"),
        ["DraugrElite"] = Tr.N("Draugr Elite"),
        ["Blob"] = Tr.N("Blob"),
        ["Wolf"] = Tr.N("Wolf"),
        ["Seeker"] = Tr.N("Seeker"),
        ["Charred_Melee"] = Tr.N("Charred Soldier"),
        ["Charred_Archer"] = Tr.N("Charred Archer"),
        ["Goblin"] = Tr.N("Fuling"),
        ["Bjorn"] = Tr.N("Bjorn"),
        ["Leech"] = Tr.N("Leech"),
        ["Surtling"] = Tr.N("Surtling"),
        ["Skeleton"] = Tr.N("Skeleton"),
        ["Skeleton_Swamps"] = Tr.N("Swamp Skeleton"),
        ["Skeleton_Mountains"] = Tr.N("Mountain Skeleton"),
        ["Volture"] = Tr.N("Volture"),
        ["BlobLava"] = Tr.N("Lava Blob")
    };

    /// <summary>
    /// Only exact identifiers hit the table, so "Wolf(Clone)" falls back to itself unchanged. For
    /// "Skeleton_Swamps", the stored "Swamp Skeleton" is passed through Tr.T. For an unlisted
    /// "Troll_Elite", the result is "Troll Elite", and the fallback text is not passed through
    /// Tr.T.
    /// </summary>
    public static string DisplayName(string prefabName) =>
        Names.TryGetValue(prefabName, out var name) ? Tr.T(name) : prefabName.Replace('_', ' ');
}
