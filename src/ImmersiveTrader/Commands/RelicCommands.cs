/*
 * Handles the relic spawn command. With no name or "list", it prints every catalogued relic
 * without needing a player. Otherwise it gives the local player the requested count of one relic
 * or one of each relic, skipping unregistered ones and those without room, and reports how many
 * types were given.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Commands
{
    // it spawn relic [all | name?] [count?]
    internal static class RelicCommands
    {
        internal static void Run(string[] args, Terminal context)
        {
            // The list is shown without a player.
            if (args.Length < 2 || args[1].Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                foreach (RelicDefinition r in RelicCatalog.All)
                {
                    context.AddString($"{r.Prefab}: {r.Name}, stack {RelicItems.MaxStack(r)}, registered={RelicItems.IsRegistered(r)}");
                }
                return;
            }

            Player player = Player.m_localPlayer;
            if (!player)
            {
                context.AddString("Enter a world with a player first.");
                return;
            }

            bool everything = args[1].Equals("all", StringComparison.OrdinalIgnoreCase);
            // Find returns null for an unknown name, which the next check turns into an error
            // message.
            var picked = everything ? RelicCatalog.All.ToArray() : new[] { RelicCatalog.Find(args[1]) };
            if (picked.Any(x => x == null))
            {
                context.AddString("Unknown relic. Use: it spawn relic");
                return;
            }

            int want = 1;
            // More than three arguments are rejected, and so is a count after "all". A count must
            // be 1 up to the chosen relic's stack limit: "all 5" and a count of 0 are refused, and
            // with no count want stays 1.
            if (args.Length > 3 || (everything && args.Length != 2)
                || (args.Length == 3 && (!int.TryParse(args[2], out want) || want < 1 || want > RelicItems.MaxStack(picked[0]))))
            {
                context.AddString("Usage: it spawn relic all | it spawn relic <id or prefab> [count up to the item's stack limit]");
                return;
            }

            int given = 0;
            foreach (RelicDefinition r in picked)
            {
                GameObject item = ObjectDB.instance?.GetItemPrefab(r.Prefab);
                if (!item || !RelicItems.IsRegistered(r))
                {
                    context.AddString("Not registered: " + r.Prefab);
                    continue;
                }

                Inventory inv = player.GetInventory();
                // Space is checked before adding, so a relic that does not fit is reported and
                // skipped instead of being given in part.
                if (!inv.CanAddItem(item, want))
                {
                    context.AddString("Not enough space for " + r.Name);
                    continue;
                }
                if (inv.AddItem(item, want))
                {
                    given++;
                }
            }
            // given counts relic types added, not single items.
            context.AddString($"Given {given}/{picked.Length} relic types, {want} of each.");
        }
    }
}
