/*
 * Fills a storm's loot inventory with a random haul and returns a summary line. Fill rolls each
 * reward in turn and hands it to Put. Put resolves the item through ObjectDB, adds it and appends
 * "name xN " to a shared StringBuilder, so the summary lists only the items actually added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObriNia.Dungeons;
using UnityEngine;

namespace ImmersiveTrader.Storms
{
    internal static class StormLoot
    {
        /// <summary>
        /// Adds nothing when ObjectDB or the prefab is missing. The stack is capped at the item's
        /// max stack size: with a max of 50, a roll of 60 adds and reports 50.
        /// </summary>
        private static void Put(Inventory inventory, StringBuilder text, string prefab, int amount)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject prefabObject = db != null ? db.GetItemPrefab(prefab) : null;
            ItemDrop item = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                return;
            }

            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = prefabObject;
            data.m_stack = Mathf.Min(amount, data.m_shared.m_maxStackSize);
            if (inventory.AddItem(data))
            {
                text.Append(prefab).Append(" x").Append(data.m_stack).Append(' ');
            }
        }

        /// <summary>
        /// Integer Random.Range excludes its upper bound, so coins are 5 to 50, arrows 10 to 60,
        /// and shards and IT_FishBile 1 to 2. Arrows come whenever the stage has any, shards and
        /// IT_FishBile each at 50%, and a scroll at 5%.
        /// </summary>
        internal static string Fill(Inventory inventory, int stage)
        {
            StringBuilder text = new StringBuilder();
            Put(inventory, text, "Coins", UnityEngine.Random.Range(5, 51));

            List<string> arrows = StormProgress.ArrowPool(stage);
            if (arrows.Count > 0)
            {
                Put(inventory, text, arrows[UnityEngine.Random.Range(0, arrows.Count)], UnityEngine.Random.Range(10, 61));
            }

            List<string> shards = StormProgress.ShardPool(stage);
            if (shards.Count > 0 && UnityEngine.Random.value < 0.5f)
            {
                Put(inventory, text, shards[UnityEngine.Random.Range(0, shards.Count)], UnityEngine.Random.Range(1, 3));
            }

            if (UnityEngine.Random.value < 0.5f)
            {
                Put(inventory, text, "IT_FishBile", UnityEngine.Random.Range(1, 3));
            }

            if (UnityEngine.Random.value < 0.05f)
            {
                List<string> scrolls = EnhancementScrollItems.RegisteredIds
                    .Concat(EnhancementScrollItems.RegisteredWardIds)
                    .Select(EnhancementScrollItems.PrefabName)
                    .Where(StormProgress.Exists)
                    .ToList();
                if (scrolls.Count > 0)
                {
                    Put(inventory, text, scrolls[UnityEngine.Random.Range(0, scrolls.Count)], 1);
                }
            }

            // Trim drops the space after the last item, and an empty string means nothing was
            // added.
            return text.ToString().Trim();
        }
    }
}
