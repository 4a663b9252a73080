/*
 * Keeps a companion's state on its inventory item as string entries in the item's custom data, and
 * turns that item into a live companion. Deploy spawns the creature. SetOut then marks the item
 * with the creature id and world, and Note stores the expiry. SetBack later clears those marks and
 * stores the health, life and ready values the creature came back with. Locked, Active and LifeNow
 * read these entries. PackItemPatches uses Locked to keep a marked item in the player's inventory,
 * sends a use of the item to the summon, and acts for the companion when the player dies or leaves
 * the world with saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.Pack
{
    internal static class PackItem
    {
        /// <summary>
        /// Keys of the custom-data entries. Each holds one value written with the invariant
        /// culture, so a saved item parses the same under any locale.
        /// </summary>
        private const string OutKey = "td_juki_out";
        private const string WorldKey = "td_juki_world";
        private const string HpKey = "td_juki_hp";
        private const string LifeKey = "td_juki_life";
        private const string ReadyKey = "td_juki_ready";
        private const string ExpireKey = "td_juki_expire";

        /// <summary>
        /// Returns null both when the item has no custom data and when the key is absent, so
        /// callers treat the two cases alike.
        /// </summary>
        private static string Get(ItemDrop.ItemData item, string key)
        {
            return item.m_customData != null && item.m_customData.TryGetValue(key, out string value)
                ? value
                : null;
        }

        /// <summary>
        /// A missing or unparsable entry gives the fallback, because Get's null makes TryParse
        /// fail. The invariant culture with the Float style reads values such as 1234.5 written by
        /// SetBack's round-trip format.
        /// </summary>
        private static double Number(ItemDrop.ItemData item, string key, double fallback)
        {
            return double.TryParse(Get(item, key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Creates the dictionary on first write. A null value deletes the entry instead of storing
        /// anything, which is how SetBack clears the marks.
        /// </summary>
        private static void Set(ItemDrop.ItemData item, string key, string value)
        {
            if (item.m_customData == null)
                item.m_customData = new Dictionary<string, string>();
            if (value == null)
                item.m_customData.Remove(key);
            else
                item.m_customData[key] = value;
        }

        /// <summary>
        /// The creature id while the companion is out, else 0. A null item, a missing entry and an
        /// unreadable one all read as 0, which is why Deploy never hands out the id 0.
        /// </summary>
        internal static long Out(ItemDrop.ItemData item)
        {
            return item != null && long.TryParse(Get(item, OutKey), out long value) ? value : 0;
        }

        // A companion's item is locked while the companion is out or its summon is pending.
        internal static bool Locked(ItemDrop.ItemData item) =>
            PackKind.Of(item) != null && (Out(item) != 0 || PackSummon.Pending(item));

        /// <summary>
        /// The world UID recorded by SetOut, or 0 when none is stored.
        /// </summary>
        internal static long World(ItemDrop.ItemData item) =>
            long.TryParse(Get(item, WorldKey), out long value) ? value : 0;

        /// <summary>
        /// The stored health, or the kind's full health for an item that has never been sent back.
        /// </summary>
        internal static float Health(ItemDrop.ItemData item, PackKind kind) =>
            (float)Number(item, HpKey, kind.Health);

        /// <summary>
        /// The stored life in seconds, or the caller's fresh value for an item never sent back.
        /// </summary>
        internal static double Life(ItemDrop.ItemData item, double fresh) =>
            Number(item, LifeKey, fresh);

        /// <summary>
        /// The stored ready value, or 0 when absent; SetBack is the only writer here.
        /// </summary>
        internal static double Ready(ItemDrop.ItemData item) => Number(item, ReadyKey, 0);

        // Seconds of life left: counted down to the stored expiry while the companion is
        // out in this world, otherwise the life stored on the item.
        internal static double LifeNow(ItemDrop.ItemData item)
        {
            // The countdown is used only when all four tests hold: the item is out, a network
            // instance is running, the world is the recorded one, and the expiry entry is
            // readable. The entry holds DateTime ticks, so new DateTime(expires) rebuilds the
            // moment. Its difference from the game time gives the seconds left, floored at 0 once
            // the moment has passed.
            if (Out(item) != 0 && ZNet.instance != null && World(item) == ZNet.instance.GetWorldUID()
                && long.TryParse(Get(item, ExpireKey), out long expires))
                return Math.Max(0, (new DateTime(expires) - ZNet.instance.GetTime()).TotalSeconds);
            // In every other case this is the stored life, or a full life for a fresh item. For a
            // day of 1800 seconds, a full life is 7 × 1800 = 12600 seconds.
            return Life(item, PackBeast.Day() * PackKind.LifeDays);
        }

        // Stores the moment, in ticks, at which the companion's life runs out.
        internal static void Note(ItemDrop.ItemData item, long expires)
        {
            // A zero leaves any earlier expiry in place rather than writing a new one.
            if (expires != 0)
                Set(item, ExpireKey, expires.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Marks the item as out with the creature id and world. Variant 1 selects the second icon
        /// registered in PackItems.Add, the darkened one with the tick.
        /// </summary>
        internal static void SetOut(ItemDrop.ItemData item, long id, long world)
        {
            Set(item, OutKey, id.ToString(CultureInfo.InvariantCulture));
            Set(item, WorldKey, world.ToString(CultureInfo.InvariantCulture));
            item.m_variant = 1;
        }

        /// <summary>
        /// Clears the out, world and expiry marks, so Out and World read 0 again and Locked no
        /// longer counts the item as out. The returned values are stored with the round-trip format
        /// so Number reads them back unchanged. Variant 0 restores the plain icon.
        /// </summary>
        internal static void SetBack(ItemDrop.ItemData item, float health, double life, double ready)
        {
            Set(item, OutKey, null);
            Set(item, WorldKey, null);
            Set(item, ExpireKey, null);
            Set(item, HpKey, health.ToString("R", CultureInfo.InvariantCulture));
            Set(item, LifeKey, life.ToString("R", CultureInfo.InvariantCulture));
            Set(item, ReadyKey, ready.ToString("R", CultureInfo.InvariantCulture));
            item.m_variant = 0;
        }

        /// <summary>
        /// Returns the first companion item in the player's inventory that is out in the current
        /// world; items marked out in another world are passed over. Returns null without a player
        /// or a network instance.
        /// </summary>
        internal static ItemDrop.ItemData Active(Player player)
        {
            if (player == null || ZNet.instance == null)
                return null;
            long world = ZNet.instance.GetWorldUID();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (PackKind.Of(item) != null && Out(item) != 0 && World(item) == world)
                    return item;
            return null;
        }

        /// <summary>
        /// Returns false and spawns nothing when the item is not a companion item, the scene is not
        /// ready or the prefab is missing.
        /// </summary>
        internal static bool Deploy(Player player, ItemDrop.ItemData item, Vector3 at, Quaternion facing)
        {
            PackKind kind = PackKind.Of(item);
            if (kind == null || ZNetScene.instance == null)
                return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(kind.Prefab);
            if (prefab == null)
            {
                Dungeons.Host.Log.LogError("[juki] no prefab " + kind.Prefab);
                return false;
            }

            double day = PackBeast.Day();
            // The life carried over from the last return, or a full one for a fresh item.
            double life = Life(item, day * PackKind.LifeDays);
            // The clamp keeps the stored health between 1 and full. A companion stored with 0 hp
            // comes out with 1, and one stored above the kind's health comes out at that health.
            float health = Mathf.Clamp(Health(item, kind), 1, kind.Health);
            // Two GUID hashes make a 64-bit id: the first fills the high 32 bits and the second
            // the low 32. The uint cast stops a negative second hash from sign-extending over the
            // high half.
            long id = ((long)Guid.NewGuid().GetHashCode() << 32) | (uint)Guid.NewGuid().GetHashCode();
            // Out treats 0 as not out, so 0 is never used as an id.
            if (id == 0)
                id = 1;

            // Only the yaw of the facing is kept, so the creature spawns upright.
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.Euler(0, facing.eulerAngles.y, 0));
            // The prefab is expected to carry a PackBeast; Born hands it the id, owner, life and
            // health.
            PackBeast beast = spawned.GetComponent<PackBeast>();
            beast.Born(id, player, life, health);
            SetOut(item, id, ZNet.instance.GetWorldUID());
            // The expiry is the game time plus the life in seconds, stored as ticks for LifeNow.
            Note(item, ZNet.instance.GetTime().AddSeconds(life).Ticks);
            // The log shows the id's low 16 bits as four hex digits and the life in days. For
            // example, 12600 seconds over an 1800-second day prints 7.00.
            Dungeons.Host.Log.LogInfo("[juki] " + kind.Prefab + " " + (id & 0xffff).ToString("x4")
                + " summoned by " + player.GetPlayerName() + ", " + health.ToString("0") + " hp, "
                + (life / day).ToString("0.00") + " days");
            return true;
        }
    }

    // Keeps a companion's item in the player's inventory while the companion is out or
    // being summoned.
    internal static class PackItemPatches
    {
        /// <summary>
        /// Localisation token shown in the centre of the screen when a drop, move or selection is
        /// refused.
        /// </summary>
        private const string Stays = "$td_juki_locked";

        /// <summary>
        /// Lists every patch class nested below, fourteen in all.
        /// </summary>
        internal static Type[] Types => new[]
        {
            typeof(Use), typeof(LifeTip), typeof(Select), typeof(GridDrop), typeof(Drop), typeof(Move),
            typeof(MoveAmount), typeof(IntoOther), typeof(IntoOtherAt), typeof(IntoOtherAmount),
            typeof(Grave), typeof(Unequipped), typeof(Died), typeof(Leaving)
        };

        /// <summary>
        /// Only the local player gets the message; with no local player nothing is shown.
        /// </summary>
        private static void Say(string text)
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // A locked item held by the local player goes into no other inventory, except
        // while the store is loading.
        private static bool Elsewhere(Inventory into, ItemDrop.ItemData item) =>
            PackStore.Loading == 0 && Player.m_localPlayer != null
            && into != Player.m_localPlayer.GetInventory()
            && PackItem.Locked(item)
            && Player.m_localPlayer.GetInventory().ContainsItem(item);

        // Takes the locked items out of the inventory for the length of an operation;
        // Give puts them back afterwards.
        private static void Keep(Inventory inventory, out List<ItemDrop.ItemData> kept)
        {
            // Walks backwards so that RemoveAt does not shift entries not yet visited. Items are
            // taken from the list GetAllItems returns, the same list Give appends to.
            kept = new List<ItemDrop.ItemData>();
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = all.Count - 1; i >= 0; i--)
                if (PackItem.Locked(all[i]))
                {
                    kept.Add(all[i]);
                    all.RemoveAt(i);
                }
        }

        private static void Give(Inventory inventory, List<ItemDrop.ItemData> kept)
        {
            // When nothing was kept there is nothing to restore, and no change call is made.
            if (kept == null || kept.Count == 0)
                return;
            // Returned items go to the end of the list, in the reverse of their earlier order,
            // because Keep collected them backwards.
            inventory.GetAllItems().AddRange(kept);
            // Inventory.Changed is not public, so it is found by reflection. It is called with two
            // false arguments after the list has been altered directly.
            HarmonyLib.AccessTools.Method(typeof(Inventory), "Changed", null, null)
                .Invoke(inventory, new object[] { false, false });
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "UseItem")]
        internal static class Use
        {
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Using a companion's item from the local player's own inventory goes to the
                // summon. Everything else keeps the game's own behaviour.
                if (__instance is Player player && player == Player.m_localPlayer && PackKind.Of(item) != null
                    && ZNet.instance != null)
                {
                    Inventory inventory2 = player.GetInventory();
                    // A null inventory argument counts as the player's own. The item must also be
                    // in that inventory, so an item used from any other inventory takes the game's
                    // own path.
                    if ((inventory == null || inventory == inventory2) && inventory2.ContainsItem(item))
                    {
                        PackSummon.Use(player, item);
                        // Returning false skips the game's UseItem entirely.
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        internal static class LifeTip
        {
            // For companion items only, adds one line to the game's tooltip text with the life
            // left, taken from LifeNow.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (item == null || PackKind.Of(item) == null || ZNet.instance == null)
                    return;
                __result += "\n" + PackBeast.LifeText(PackItem.LifeNow(item));
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        internal static class Select
        {
            /// <summary>
            /// Reads the GUI's private m_dragItem, the item already held by the cursor.
            /// </summary>
            private static readonly HarmonyLib.AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData>
                Dragged = HarmonyLib.AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

            private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                // Locked returns false for a null item, so an empty drag lets the click through
                // unless the clicked item is itself locked.
                if (!PackItem.Locked(item) && !PackItem.Locked(Dragged(__instance)))
                    return true;
                PackItemPatches.Say(Stays);
                return false;
            }
        }

        // Dropping onto a grid slot is refused for a locked item and onto a slot holding one.
        [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        internal static class GridDrop
        {
            private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos,
                ref bool __result)
            {
                Inventory inventory = __instance.GetInventory();
                // GetItemAt gives null for an empty slot, which Locked treats as unlocked.
                if (!PackItem.Locked(item) && (inventory == null || !PackItem.Locked(inventory.GetItemAt(pos.x, pos.y))))
                    return true;
                PackItemPatches.Say(Stays);
                // The refused drop reports false, and the game's DropItem is skipped.
                __result = false;
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        internal static class Drop
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                // A locked item is not dropped by the humanoid; the caller gets false in place of
                // the game's result.
                if (!PackItem.Locked(item))
                    return true;
                PackItemPatches.Say(Stays);
                __result = false;
                return false;
            }
        }

        // Moving a locked item between inventories is refused.
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        internal static class Move
        {
            private static bool Prefix(ItemDrop.ItemData item)
            {
                // This overload's prefix sets no result, unlike the five-argument overload below.
                if (!PackItem.Locked(item))
                    return true;
                PackItemPatches.Say(Stays);
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        internal static class MoveAmount
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!PackItem.Locked(item))
                    return true;
                PackItemPatches.Say(Stays);
                __result = false;
                return false;
            }
        }

        // A locked item held by the player is not added to any other inventory.
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        internal static class IntoOther
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The caller gets false and nothing is added. No message is shown, unlike the move
                // and drop refusals.
                if (!PackItemPatches.Elsewhere(__instance, item))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        internal static class IntoOtherAt
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The same check for the overload that takes a grid position.
                if (!PackItemPatches.Elsewhere(__instance, item))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        internal static class IntoOtherAmount
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // The same check for the overload with the amount and position arguments.
                if (!PackItemPatches.Elsewhere(__instance, item))
                    return true;
                __result = false;
                return false;
            }
        }

        // A grave never takes a locked item: it is taken out before the inventory moves
        // to the grave and put back afterwards.
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
        internal static class Grave
        {
            /// <summary>
            /// Harmony passes __state from Prefix to Postfix, so the items kept here are exactly
            /// the ones given back.
            /// </summary>
            private static void Prefix(Inventory original, out List<ItemDrop.ItemData> __state) =>
                PackItemPatches.Keep(original, out __state);

            private static void Postfix(Inventory original, List<ItemDrop.ItemData> __state) =>
                PackItemPatches.Give(original, __state);
        }

        // The same when the unequipped items are removed.
        [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveUnequipped))]
        internal static class Unequipped
        {
            private static void Prefix(Inventory __instance, out List<ItemDrop.ItemData> __state) =>
                PackItemPatches.Keep(__instance, out __state);

            private static void Postfix(Inventory __instance, List<ItemDrop.ItemData> __state) =>
                PackItemPatches.Give(__instance, __state);
        }

        [HarmonyLib.HarmonyPatch(typeof(Game), "Shutdown")]
        internal static class Leaving
        {
            // When the world is left with saving, the companion is stored before the
            // shutdown runs.
            private static void Prefix(Game __instance, bool saveWorld)
            {
                // Nothing is stored when the world is left without saving or when a shutdown is
                // already under way.
                if (!saveWorld || __instance.IsShuttingDown())
                    return;
                try
                {
                    // An error is logged and swallowed so that the game's shutdown still runs.
                    PackManager.StoreAtLogout(Player.m_localPlayer);
                }
                catch (Exception error)
                {
                    Dungeons.Host.Log.LogError("[juki] storing at logout: " + error);
                }
            }
        }

        // On the local player's death a pending summon is cancelled, and a companion out
        // in this world is told about the grave.
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class Died
        {
            private static void Prefix(Player __instance)
            {
                // Runs before the game's OnDeath, so a pending summon ends first.
                if (__instance == Player.m_localPlayer)
                    PackSummon.Cancel();
            }

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                // Runs after OnDeath. The companion is addressed by the id stored on its item and
                // sent the grave request.
                ItemDrop.ItemData item = PackItem.Active(__instance);
                if (item != null)
                    PackNet.Ask(PackItem.Out(item), "grave");
            }
        }
    }
}
