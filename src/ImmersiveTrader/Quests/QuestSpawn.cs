/*
 * Spawns the listed quest item prefabs as ground drops around the local player.
 */
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // Test command: 'it spawn quest' puts every quest item on the ground in
    // front of the player, nine to a row.
    internal static class QuestSpawn
    {
        private static readonly string[] Ids =
        {
            "IT_Satchel", "IT_ClanSign", "IT_TornHide", "IT_JackieToy", "IT_Figurine",
            "IT_MidkaSupplies", "IT_MikiLetter", "IT_FishermanBook", "IT_KelpBarrel",
            "IT_BjarkiBarrel", "IT_TrophyBrinewyrm", "IT_BaitFly", "IT_GarviniaNotes",
            "IT_WarBanner", "IT_RottenLetter", "IT_SmugglerLetters", "IT_StinkAmulet",
            "IT_GossipDiary", "IT_RagnarLetter", "IT_MokraFlyTrap", "IT_DragonRepellent",
            "IT_MeasuringCylinder", "IT_RagnarBook", "IT_BjarkiCultivator", "IT_TyrronLetter",
            "IT_TyrronBanner", "IT_ZenekSupplies"
        };

        internal const string Help =
            "it spawn quest [1-10]   (every quest item in front of you: satchel, clan banner, supplies, figurine, letters...)";

        /// <summary>
        /// Returns false for any other command, so the caller tries the next handler. Once matched,
        /// it always returns true and prints why when it spawns nothing.
        /// </summary>
        internal static bool Command(string[] args, Terminal context)
        {
            if (args.Length < 2 || args[0] != "spawn" || args[1] != "quest") return false;

            Player player = Player.m_localPlayer;
            if (!player || ZNetScene.instance == null)
            {
                context.AddString("Enter a world first.");
                return true;
            }

            int stack = 1;
            // An optional third argument must be a whole number from 1 to 10; anything else prints
            // the help line and spawns nothing.
            if (args.Length > 2 && (!int.TryParse(args[2], out stack) || stack < 1 || stack > 10))
            {
                context.AddString(Help);
                return true;
            }

            int i = 0;
            foreach (string id in Ids)
            {
                // A missing prefab is reported and skipped without advancing i, so the grid has no
                // gaps.
                GameObject prefab = ZNetScene.instance.GetPrefab(id);
                if (!prefab)
                {
                    context.AddString("Missing prefab " + id);
                    continue;
                }
                // The row is i / 9, each row 0.8 m further than the first at 2.5 m ahead. The
                // column is i % 9 minus 4, spaced 0.6 m, from 2.4 m left to 2.4 m right, and every
                // item sits 1 m up. For example, item 10 lands 3.3 m ahead and 1.8 m left.
                Vector3 at = player.transform.position
                    + player.transform.forward * (2.5f + i / 9 * 0.8f)
                    + player.transform.right * ((i % 9 - 4) * 0.6f)
                    + Vector3.up * 1.0f;
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
                // The stack is capped at the item's maximum, so asking for 10 of an item that
                // holds one drops one.
                if (drop) drop.SetStack(Mathf.Min(stack, drop.m_itemData.m_shared.m_maxStackSize));
                i++;
            }
            // The count covers only the items actually spawned.
            context.AddString("Spawned " + i + " quest items in front of you.");
            return true;
        }
    }
}
