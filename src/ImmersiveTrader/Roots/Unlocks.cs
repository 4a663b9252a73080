/*
 * Changes how the game decides whether the mod's pieces count as known. A Harmony postfix on
 * Player.HaveRequirements acts only in the IsKnown mode and only for the screw press and the
 * pieces listed in PieceKey, leaving every other result untouched. A listed piece is known once
 * the player knows the key item's material and the piece's crafting station; the press needs only
 * the prep table station. Known stations are read by reflection from the player's private station
 * dictionary, keyed by station name.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ImmersiveTrader.Roots;

/// <summary>
/// Pieces count as known once the player knows their key item and their crafting station; the
/// screw press counts as known once the prep table is known.
/// </summary>
internal static class Unlocks
{
    private const string Press = "IT_ScrewPress";
    private const string PrepTable = "piece_preptable";
    /// <summary>
    /// Piece prefab name to the item prefab whose material must be known.
    /// </summary>
    private static readonly Dictionary<string, string> PieceKey = new Dictionary<string, string>
    {
        { "IT_Smokehouse", "IT_Clay" }, { "IT_DryingRack", "IT_Clay" },
        { "IT_SaltPan", "IT_Clay" }, { "IT_MosquitoTrap", "IT_MosquitoNet" },
        { "IT_RosemaryPlanter", "IT_RosemaryRoot" }, { "IT_FlytrapPlanter", "IT_LiveFlytrap" },
        { "IT_OysterWall", "IT_OysterMycelium" }, { "IT_RowanSapling", "IT_RowanBunch" }
    };
    /// <summary>
    /// If the field is not found, this is null and every check that needs a known station returns
    /// false.
    /// </summary>
    private static readonly FieldInfo Stations = AccessTools.Field(typeof(Player), "m_knownStations");

    /// <summary>
    /// False while ObjectDB is not ready or when the prefab has no ItemDrop; the check uses the
    /// item's display name.
    /// </summary>
    private static bool Knows(Player player, string prefab)
    {
        var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = item ? item.GetComponent<ItemDrop>() : null;
        return drop && player.IsMaterialKnown(drop.m_itemData.m_shared.m_name);
    }

    private static bool KnowsStation(Player player, string prefab)
    {
        var station = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        var table = station ? station.GetComponent<CraftingStation>() : null;
        return table && Stations?.GetValue(player) is Dictionary<string, int> known
            && known.ContainsKey(table.m_name);
    }

    /// <summary>
    /// A piece without a crafting station always passes.
    /// </summary>
    private static bool KnowsStationOf(Player player, Piece piece)
    {
        var station = piece.m_craftingStation;
        return !station || (Stations?.GetValue(player) is Dictionary<string, int> known
            && known.ContainsKey(station.m_name));
    }

    /// <summary>Overrides only the known-check of the mod's own pieces.</summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    private static class PiecePatch
    {
        private static void Postfix(Player __instance, Piece piece,
            Player.RequirementMode mode, ref bool __result)
        {
            // Other modes and null pieces keep the game's own result.
            if (mode != Player.RequirementMode.IsKnown || !piece) return;
            string prefab = Utils.GetPrefabName(piece.gameObject);
            if (prefab == Press)
                __result = KnowsStation(__instance, PrepTable);
            else if (PieceKey.TryGetValue(prefab, out string key))
                __result = Knows(__instance, key) && KnowsStationOf(__instance, piece);
        }
    }
}
