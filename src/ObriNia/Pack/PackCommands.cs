/*
 * Gives the player one pack-animal item of a chosen kind and returns the outcome as localized text
 * from PackText.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ObriNia.Pack;

/// <summary>
/// testdung juki: the pack animals.
/// </summary>
internal static class PackCommands
{
    internal static string Help { get { return "testdung juki <" + string.Join("|", PackKind.All.Select((PackKind one) => one.Key).ToArray()) + "> - a pack animal as an item in the backpack (right click it, or its hotbar key, to summon; the bar over the boss power: return, follow, stop, equipment, mount)"; } }

    internal static string Run(Player player, string[] args)
    {
        // The kind key is the third argument, lowercased before lookup. With fewer than three
        // arguments, or an unknown key, the usage text built from Help is returned.
        PackKind kind = args.Length > 2 ? PackKind.Find(args[2].ToLowerInvariant()) : null;
        if (kind == null) return PackText.T("$td_juki_usage", Help);

        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(kind.Item) : null;
        if (item == null) return PackText.T("$td_juki_noitem", kind.Item);
        // One item is added. If the inventory refuses it, nothing is given and the no-room message
        // is returned.
        if (!player.GetInventory().AddItem(item, 1)) return PackText.T("$td_juki_noroom");
        return PackText.T("$td_juki_added", kind.Item);
    }
}
