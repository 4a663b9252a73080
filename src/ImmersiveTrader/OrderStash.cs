/*
 * Moves items bound to one world between a character's inventory and a stash kept in the
 * character's own custom data. Leave and Pass walk every carried item, including the rows of
 * backpacks from the listed backpack mods. For each one, Classify picks its kind and WorldOf finds
 * its world. An item that is put away is copied into a Kept record, the list is written by Save,
 * and only then is the item removed by TakeOut. Pass also rebuilds waiting records with Make and
 * Place when their world or the order listing lets them return, and drops records it judges gone.
 * Load sets a shared read-failure flag, and both callers check it before changing anything.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObriNia;
using ImmersiveTrader.Quests;
using UnityEngine;

namespace ImmersiveTrader
{
    // A task scroll, a merchandise shipment, contract cargo and quest items
    // carry their world in the item, and this is where a carried one follows
    // it: when another world is entered, one of this world's is put away with
    // the character; when its own world is entered again, it comes back out.
    // The order decisions themselves are the pure ones in OrderWorld.
    internal static class OrderStash
    {
        /// <summary>
        /// Classify tells Task and Cargo apart as contract or treasure items; Sea is recognised by
        /// the SeaKey entry and Quest by the QuestStamp key. Save writes these numeric values and
        /// Load casts them back, so their order must not change.
        /// </summary>
        enum Kind { Task, Cargo, Sea, Quest }
        /// <summary>
        /// One stashed item holds enough item data to rebuild it from its prefab, plus its world,
        /// its token and its grid slot.
        /// </summary>
        sealed class Kept
        {
            internal Kind Kind;
            /// <summary>
            /// Tag is a world tag for Task and Cargo, and a QuestPrefix id such as "q-abc" for Sea
            /// and Quest. Token is the authority token for Task and Cargo (possibly empty), the
            /// SeaKey value for Sea, and empty for Quest.
            /// </summary>
            internal string Tag = "", Token = "", Prefab = "", CrafterName = "";
            /// <summary>
            /// X and Y stay -1 for items that came from a backpack or were read from a format 1
            /// record, so Place puts them in any free slot.
            /// </summary>
            internal int Stack = 1, Quality = 1, Variant, WorldLevel, X = -1, Y = -1;
            internal float Durability;
            internal long CrafterId;
            internal bool PickedUp;
            internal Dictionary<string, string> Data = new Dictionary<string, string>();
            /// <summary>
            /// Save writes this as the leading bool of each record, and Load reads that bool back
            /// as Task or Cargo; only format 2 records then restore the full Kind.
            /// </summary>
            internal bool Contract { get { return Kind == Kind.Task; } }
            /// <summary>
            /// Used only to open log lines about a record.
            /// </summary>
            internal string Word
            {
                get
                {
                    if (Kind == Kind.Task) return "Task scroll";
                    return Kind == Kind.Cargo ? "Shipment" : Kind == Kind.Sea ? "Contract cargo" : "Quest item";
                }
            }
        }

        // Backpack mods keep a backpack's rows in the backpack's own custom
        // data, under a key of their own; an item taken out of one is written
        // back there.
        static readonly KeyValuePair<string, string>[] BagMods = new[]
        {
            new KeyValuePair<string, string>("AdvancedBackpacks.Backpacks", "adv_bp"),
            new KeyValuePair<string, string>("ChildrenOfTheAncientHeart.CoahBackpacks", "coah_bp"),
        };
        /// <summary>
        /// Caches the PairOf method for each backpack mod type name. When the type or method is not
        /// found, null is stored, so later calls skip the assembly scan and the Invoke below does
        /// nothing.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> BagPairOf = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// A backpack found in the inventory, its rows as read through the mod, and the custom-data
        /// key that TakeOut writes the rows back under.
        /// </summary>
        sealed class Bag
        {
            internal ItemDrop.ItemData Item = null!;
            internal Inventory Rows = null!;
            internal string Key = "";
        }

        /// <summary>
        /// For each item, and for each mod key with a non-empty value, this calls the mod's static
        /// non-public PairOf with the item and reads the Rows field of the result by reflection.
        /// Any exception is logged and that backpack is skipped. An item carrying both keys yields
        /// two entries.
        /// </summary>
        static List<Bag> Bags(Inventory inventory)
        {
            List<Bag> found = new List<Bag>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_customData == null) continue;
                foreach (KeyValuePair<string, string> worn in BagMods)
                {
                    if (!item.m_customData.TryGetValue(worn.Value, out string b) || string.IsNullOrEmpty(b)) continue;
                    try
                    {
                        if (!BagPairOf.TryGetValue(worn.Key, out MethodInfo? pairOf))
                        {
                            Type? type = null;
                            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                            {
                                type = a.GetType(worn.Key, false);
                                if (type != null) break;
                            }
                            pairOf = type?.GetMethod("PairOf", BindingFlags.Static | BindingFlags.NonPublic);
                            BagPairOf[worn.Key] = pairOf!;
                        }
                        object? view = pairOf?.Invoke(null, new object[] { item });
                        // Backpacks with no items are left out because there is nothing in them to
                        // stash.
                        if (view?.GetType().GetField("Rows")?.GetValue(view) is Inventory rows && rows.GetAllItems().Count > 0)
                            found.Add(new Bag { Item = item, Rows = rows, Key = worn.Value });
                    }
                    catch (Exception ex)
                    {
                        LogLimit.Warn(Plugin.Log, "stash.bag", "A backpack's rows could not be looked into (" + ex.Message + ").");
                    }
                }
            }
            return found;
        }

        // What the character carries, broken into the items themselves and the
        // rows of any backpack that carries them, so every caller removes an
        // item from the right place.
        static List<KeyValuePair<ItemDrop.ItemData, Bag?>> Carried(Inventory inventory)
        {
            // Top-level items come first with a null bag, followed by each backpack's contents.
            // The backpack item itself is also in the top-level list, and backpacks inside
            // backpacks are not opened.
            List<KeyValuePair<ItemDrop.ItemData, Bag?>> all = inventory.GetAllItems().Select(i => new KeyValuePair<ItemDrop.ItemData, Bag?>(i, null)).ToList();
            foreach (Bag bag in Bags(inventory))
                foreach (ItemDrop.ItemData inBag in bag.Rows.GetAllItems()) all.Add(new KeyValuePair<ItemDrop.ItemData, Bag?>(inBag, bag));
            return all;
        }

        /// <summary>
        /// A top-level item is unequipped and then removed. A backpack item is removed from its
        /// rows, and the whole rows inventory is re-saved as base64 into the backpack's custom
        /// data, so the mod reads the smaller contents. Every caller saves the stash before calling
        /// this.
        /// </summary>
        static void TakeOut(Player player, Inventory inventory, ItemDrop.ItemData item, Bag? bag)
        {
            if (bag == null)
            {
                if (item.m_equipped) player.UnequipItem(item, false);
                inventory.RemoveItem(item);
                return;
            }
            bag.Rows.RemoveItem(item);
            ZPackage sack = new ZPackage();
            bag.Rows.Save(sack);
            bag.Item.m_customData[bag.Key] = sack.GetBase64();
        }

        /// <summary>
        /// Empty when the item, its custom data or the tag entry is missing.
        /// </summary>
        internal static string ItemTag(ItemDrop.ItemData? item)
        {
            return item?.m_customData != null && item.m_customData.TryGetValue(ItemTagKey, out string v) ? v : string.Empty;
        }

        /// <summary>
        /// Writes the tag only when the current world id passes WorldTag.IsTag; a null item is
        /// skipped.
        /// </summary>
        internal static void StampNew(ItemDrop.ItemData item)
        {
            string here = WorldTag.Current;
            if (item != null && WorldTag.IsTag(here)) item.m_customData[ItemTagKey] = here;
        }

        /// <summary>
        /// With listed false and listKnown true, OrderWorld.Carried returns Dead for an untagged
        /// item, or when the current world is a tag equal to the item's. Example: item tag "w-A"
        /// with here "w-A" gives true, and here "w-B" gives PutAway and so false.
        /// </summary>
        internal static bool OldRulesApply(ItemDrop.ItemData item)
        {
            return OrderWorld.Carried(ItemTag(item), WorldTag.Current, false, true) == OrderWorld.Fate.Dead;
        }

        /// <summary>
        /// The quest-side id of the current world. It is empty when no network or world is loaded,
        /// or when reading it throws, and Sea and Quest items are then left where they are.
        /// </summary>
        static string HereQ
        {
            get
            {
                try { if (ZNet.instance != null && ZNet.World != null) return QuestPrefix + QuestProgress.Tag; } catch (Exception) { }
                return string.Empty;
            }
        }

        /// <summary>
        /// Contract metadata is tested first, and the treasure id only when there is none. Such an
        /// item counts as Task or Cargo only if the player owns it (which yields the authority
        /// token) or it already carries a world tag. Otherwise it falls through, so an unowned,
        /// untagged contract scroll that also has SeaKey becomes Sea.
        /// </summary>
        static bool Classify(ItemDrop.ItemData item, Player? player, out Kind kind, out string token)
        {
            kind = Kind.Task;
            token = string.Empty;
            if (item?.m_customData == null) return false;
            bool contract = ContractMetadata.TryRead(item, out _, out _, out int contractLevel);
            bool treasure = !contract && InventoryTreasureService.TryGetTreasureId(item, out string treasureId);
            if (contract || treasure)
            {
                string owner = ItemOwnership.IsContractOwner(item, player)
                    ? (contract ? ContractMetadata.GetAuthorityToken(item) : TreasureMetadata.GetAuthorityToken(item)) ?? string.Empty
                    : string.Empty;
                if (owner.Length > 0 || WorldTag.IsTag(ItemTag(item)))
                { kind = contract ? Kind.Task : Kind.Cargo; token = owner; return true; }
            }
            if (item.m_customData.TryGetValue(SeaKey, out string cargo) && !string.IsNullOrEmpty(cargo))
            { kind = Kind.Sea; token = cargo; return true; }
            if (item.m_customData.ContainsKey(QuestStamp)) { kind = Kind.Quest; return true; }
            return false;
        }

        /// <summary>
        /// Task and Cargo use the item tag, possibly empty. Sea and Quest prefer the "it_w" entry
        /// stamped by Leave or Pass, so "abc" gives "q-abc". Without that entry, and only while a
        /// world is loaded, the world is asked from SeaContracts by token or from QuestItemPurge by
        /// prefab name.
        /// </summary>
        static string WorldOf(ItemDrop.ItemData item, Player player, Kind kind, string token, string hereQ)
        {
            if (kind == Kind.Task || kind == Kind.Cargo) return ItemTag(item);
            if (item.m_customData.TryGetValue("it_w", out string w) && !string.IsNullOrEmpty(w)) return QuestPrefix + w;
            if (hereQ.Length == 0) return string.Empty;
            if (kind == Kind.Sea)
            {
                string sea = SeaContracts.WorldOf(player, token);
                return !string.IsNullOrEmpty(sea) ? QuestPrefix + sea : string.Empty;
            }
            return QuestPrefix + QuestItemPurge.WorldOf(player, item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty);
        }

        // Whether an item is contract cargo of a world other than this one.
        internal static bool SeaCargoOfAnotherWorld(Player player, ItemDrop.ItemData? item)
        {
            string hereQ = HereQ;
            if (player == null || hereQ.Length == 0) return false;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(SeaKey, out string token) || string.IsNullOrEmpty(token)) return false;
            string world = WorldOf(item, player, Kind.Sea, token, hereQ);
            // Cargo whose world cannot be found counts as being of this world.
            return world.Length > 0 && world != hereQ;
        }

        /// <summary>
        /// Clears _readFailed first. A missing or empty blob gives an empty list with no failure.
        /// Formats 1 and 2 are read; any other format is logged and an empty list returned without
        /// setting the flag, and Leave and Pass stop earlier through Readable in that case.
        /// </summary>
        static List<Kept> Load(Player player)
        {
            List<Kept> list = new List<Kept>();
            _readFailed = false;
            if (!player.m_customData.TryGetValue(StashKey, out string? blob) || string.IsNullOrEmpty(blob)) return list;
            try
            {
                ZPackage package = new ZPackage(blob);
                int version = package.ReadInt();
                if (version != 1 && version != 2)
                {
                    LogLimit.Warn(Plugin.Log, "stash.version", string.Format("Orders kept with the character are of version {0}, this build reads {1}: left as they are.", version, Version));
                    return list;
                }
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    Kept k = new Kept { Tag = package.ReadString(), Token = package.ReadString() };
                    // Format 1 ends each record after the data entries. Format 2 then adds the
                    // full Kind and the slot, which replace this bool's Task-or-Cargo guess.
                    k.Kind = package.ReadBool() ? Kind.Task : Kind.Cargo;
                    k.Prefab = package.ReadString();
                    k.Stack = package.ReadInt();
                    k.Durability = package.ReadSingle();
                    k.Quality = package.ReadInt();
                    k.Variant = package.ReadInt();
                    k.CrafterId = package.ReadLong();
                    k.CrafterName = package.ReadString();
                    k.WorldLevel = package.ReadInt();
                    k.PickedUp = package.ReadBool();
                    int data = package.ReadInt();
                    for (int d = 0; d < data; d++)
                    {
                        string key = package.ReadString();
                        k.Data[key] = package.ReadString();
                    }
                    if (version >= 2)
                    {
                        k.Kind = (Kind)package.ReadInt();
                        k.X = package.ReadInt();
                        k.Y = package.ReadInt();
                    }
                    list.Add(k);
                }
            }
            catch (Exception ex)
            {
                // Not rewritten on a read that went wrong: the newer save stays
                // usable by the build that made it.
                LogLimit.Warn(Plugin.Log, "stash.read", "Orders kept with the character could not be read (" + ex.Message + "): left as they are.");
                // Leave and Pass test this right after Load and return before Save can overwrite
                // the stored blob.
                _readFailed = true;
                return new List<Kept>();
            }
            return list;
        }

        /// <summary>
        /// Peeks only at the leading format number. With no stash it returns true; with an unknown
        /// number or unparsable data it returns false, so callers change nothing.
        /// </summary>
        static bool Readable(Player player)
        {
            if (!player.m_customData.TryGetValue(StashKey, out string? blob) || string.IsNullOrEmpty(blob)) return true;
            try
            {
                int v = new ZPackage(blob).ReadInt();
                return v == 1 || v == 2;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// An empty list removes the key entirely, which is why WaitingContractTokens can use
        /// ContainsKey as a quick test. The field order here must match Load, and format 2 is
        /// always written.
        /// </summary>
        static void Save(Player player, List<Kept> list)
        {
            if (list.Count == 0) { player.m_customData.Remove(StashKey); return; }
            ZPackage package = new ZPackage();
            package.Write(Version);
            package.Write(list.Count);
            foreach (Kept k in list)
            {
                package.Write(k.Tag);
                package.Write(k.Token);
                package.Write(k.Contract);
                package.Write(k.Prefab);
                package.Write(k.Stack);
                package.Write(k.Durability);
                package.Write(k.Quality);
                package.Write(k.Variant);
                package.Write(k.CrafterId);
                package.Write(k.CrafterName);
                package.Write(k.WorldLevel);
                package.Write(k.PickedUp);
                package.Write(k.Data.Count);
                foreach (KeyValuePair<string, string> pair in k.Data) { package.Write(pair.Key); package.Write(pair.Value); }
                package.Write((int)k.Kind);
                package.Write(k.X);
                package.Write(k.Y);
            }
            player.m_customData[StashKey] = package.GetBase64();
        }

        /// <summary>
        /// "(Clone)" is stripped so that Make can look the prefab up by name in ObjectDB. The
        /// custom data is copied after the caller's stamps, so the record keeps them. A backpack
        /// item's slot refers to the backpack grid and is not kept.
        /// </summary>
        static Kept From(ItemDrop.ItemData item, string tag, string token, Kind kind, bool inBag = false)
        {
            return new Kept
            {
                Tag = tag, Token = token, Kind = kind, Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name.Replace("(Clone)", string.Empty) : string.Empty,
                Stack = item.m_stack, Durability = item.m_durability, Quality = item.m_quality, Variant = item.m_variant,
                CrafterId = item.m_crafterID, CrafterName = item.m_crafterName ?? string.Empty, WorldLevel = item.m_worldLevel, PickedUp = item.m_pickedUp,
                X = inBag ? -1 : item.m_gridPos.x, Y = inBag ? -1 : item.m_gridPos.y,
                Data = new Dictionary<string, string>(item.m_customData)
            };
        }

        /// <summary>
        /// Returns null when ObjectDB is not ready or the prefab has no ItemDrop; Pass then leaves
        /// the record stashed. Otherwise it clones the prefab's item data and restores the saved
        /// fields.
        /// </summary>
        static ItemDrop.ItemData? Make(Kept k)
        {
            GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(k.Prefab) : null;
            ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = k.Stack;
            item.m_durability = k.Durability;
            item.m_quality = k.Quality;
            item.m_variant = k.Variant;
            item.m_crafterID = k.CrafterId;
            item.m_crafterName = k.CrafterName;
            item.m_worldLevel = k.WorldLevel;
            item.m_pickedUp = k.PickedUp;
            item.m_customData = new Dictionary<string, string>(k.Data);
            return item;
        }

        /// <summary>
        /// The saved slot is used when it lies inside the grid and is empty; otherwise the item
        /// goes to any free room, checked first with CanAddItem. Example: a record at (3,1) in an
        /// 8-by-4 grid returns to (3,1) if that slot is free, and anywhere else if it is taken.
        /// </summary>
        static bool Place(Inventory inventory, ItemDrop.ItemData item, Kept k)
        {
            if (k.X >= 0 && k.Y >= 0 && k.X < inventory.GetWidth() && k.Y < inventory.GetHeight() && inventory.GetItemAt(k.X, k.Y) == null)
                return inventory.AddItem(item, new Vector2i(k.X, k.Y));
            return inventory.CanAddItem(item, item.m_stack) && inventory.AddItem(item);
        }

        // The tokens of the task scrolls kept with the character that belong
        // to this world.
        internal static IEnumerable<string> WaitingContractTokens(Player player)
        {
            if (player == null) return System.Array.Empty<string>();
            string here = WorldTag.Current;
            if (!WorldTag.IsTag(here) || !player.m_customData.ContainsKey(StashKey)) return System.Array.Empty<string>();
            // Only Task records of the current world tag that carry a token are counted.
            return Load(player).Where(k => k.Contract && k.Tag == here && !string.IsNullOrEmpty(k.Token)).Select(k => k.Token).ToArray();
        }

        // Plain descriptions of what is kept, one entry each.
        internal static List<string> Describe(Player player)
        {
            // Reads the stash without the Readable or _readFailed checks, so an unreadable stash
            // lists nothing.
            return Load(player).Select(k => string.Format("{0} {1} world={2} token={3} slot={4},{5}",
                k.Kind == Kind.Task ? "task" : k.Kind == Kind.Cargo ? "shipment" : k.Kind == Kind.Sea ? "contract cargo" : "quest item",
                k.Prefab, k.Tag, k.Token, k.X, k.Y)).ToList();
        }

        /// <summary>
        /// Puts away every classified item whatever its world, since this world is being left. An
        /// untagged Task or Cargo is tagged with this world only if it has a token, the current
        /// world is a tag, and the fresh order book lists the token; otherwise it stays carried.
        /// Sea and Quest items need a known world. All records are saved once, before any item is
        /// removed.
        /// </summary>
        internal static void Leave(Player player)
        {
            if (!Readable(player)) return;
            string here = WorldTag.Current;
            string hereQ = HereQ;
            Inventory inventory = player.GetInventory();
            List<Kept> list = Load(player);
            if (_readFailed) return;
            List<KeyValuePair<ItemDrop.ItemData, Bag?>> moved = new List<KeyValuePair<ItemDrop.ItemData, Bag?>>();
            foreach (KeyValuePair<ItemDrop.ItemData, Bag?> pair in Carried(inventory))
            {
                ItemDrop.ItemData item = pair.Key;
                if (!Classify(item, player, out Kind kind, out string token)) continue;
                string world = WorldOf(item, player, kind, token, hereQ);
                if (kind == Kind.Task || kind == Kind.Cargo)
                {
                    if (!WorldTag.IsTag(world))
                    {
                        if (token.Length == 0 || !WorldTag.IsTag(here) || !OrderBook.Fresh || !OrderBook.TryGet(token, out _)) continue;
                        world = here;
                        item.m_customData[ItemTagKey] = world;
                    }
                }
                else
                {
                    if (world.Length == 0) continue;
                    // Strips QuestPrefix, so "q-abc" is stored as "abc" for WorldOf to rebuild
                    // later.
                    item.m_customData["it_w"] = world.Substring(QuestPrefix.Length);
                }
                list.Add(From(item, world, token, kind, pair.Value != null));
                moved.Add(pair);
            }
            // When nothing moved, the stash is not rewritten.
            if (moved.Count == 0) return;
            Save(player, list);
            foreach (KeyValuePair<ItemDrop.ItemData, Bag?> pair in moved) TakeOut(player, inventory, pair.Key, pair.Value);
            Plugin.Log.LogInfo(string.Format("Leaving the world: {0} item(s) of this world (task scrolls, shipments, contract cargo, quest items) suspended with the character.", moved.Count));
        }

        /// <summary>
        /// Requests expiry and order-book updates before the pass, which then runs with whatever
        /// listing OrderBook has at that moment.
        /// </summary>
        internal static void Enter(Player player)
        {
            ContractExpiry.Soon();
            OrderBook.AskSoon();
            Pass(player, true);
        }

        // The same pass outside of entering; only this one reports what still
        // waits for room.
        internal static void Tick(Player player)
        {
            Pass(player, false);
        }

        /// <summary>
        /// First puts away carried items of another world, then tries every stashed record,
        /// including the ones just added. Counts of records left for lack of room are kept for the
        /// report at the end.
        /// </summary>
        static void Pass(Player player, bool entering)
        {
            if (!Readable(player)) return;
            bool book = OrderBook.Fresh;
            string here = WorldTag.Current;
            string hereQ = HereQ;
            Inventory inventory = player.GetInventory();
            List<Kept> list = Load(player);
            if (_readFailed) return;
            int returned = 0, delayedOrders = 0, delayedShipments = 0, delayedSea = 0, delayedQuest = 0;

            // The items carried right now: one of another world is put away
            // with the character.
            foreach (KeyValuePair<ItemDrop.ItemData, Bag?> pair in Carried(inventory))
            {
                ItemDrop.ItemData item = pair.Key;
                if (!Classify(item, player, out Kind kind, out string token)) continue;
                string world = WorldOf(item, player, kind, token, hereQ);
                if (kind == Kind.Task || kind == Kind.Cargo)
                {
                    // A Task or Cargo item that the fresh order book lists stays carried in any
                    // world. When the current world is a tag and differs from the item's, the item
                    // is re-tagged: "w-A" becomes "w-B" in world "w-B".
                    if (token.Length > 0 && book && OrderBook.TryGet(token, out _))
                    {
                        if (!WorldTag.IsTag(here) || world == here) continue;
                        item.m_customData[ItemTagKey] = here;
                        continue;
                    }
                    if (!WorldTag.IsTag(world)) continue;
                    // An unlisted item of this world stays. When the current world is not a tag,
                    // items stay during ticks but are put away on entering.
                    if (WorldTag.IsTag(here) ? world == here : !entering) continue;
                }
                else
                {
                    if (hereQ.Length == 0 || world.Length == 0) continue;
                    // An item of this world stays and gets "it_w" stamped once, so later passes
                    // skip the lookup.
                    if (world == hereQ)
                    {
                        if (item.m_customData.ContainsKey("it_w")) continue;
                        item.m_customData["it_w"] = world.Substring(QuestPrefix.Length);
                        continue;
                    }
                }
                Kept kept = From(item, world, token, kind, pair.Value != null);
                list.Add(kept);
                // Saved for each item before its removal, unlike Leave, which saves once.
                Save(player, list);
                TakeOut(player, inventory, item, pair.Value);
                Plugin.Log.LogInfo(kept.Word + " of another world (" + world + ") put away with the character; this world is " + (kind == Kind.Task || kind == Kind.Cargo ? here : hereQ) + ".");
            }

            // The ones waiting in the stash, in save order.
            foreach (Kept k in list.ToArray())
            {
                // The loop runs over a copy because records are removed inside it.
                OrderWorld.Waiting decision;
                switch (k.Kind)
                {
                    case Kind.Sea:
                        // Sea: nothing happens without a loaded world, and the record returns
                        // whenever SeaContracts still holds its token. A record of this world that
                        // is no longer held is gone, and any other record stays.
                        decision = hereQ.Length == 0 ? OrderWorld.Waiting.Stay
                            : SeaContracts.Holds(player, k.Token) ? OrderWorld.Waiting.Return
                            : k.Tag == hereQ ? OrderWorld.Waiting.Gone : OrderWorld.Waiting.Stay;
                        break;
                    case Kind.Quest:
                        // Quest records return only to their own world and are never dropped.
                        decision = hereQ.Length > 0 && k.Tag == hereQ ? OrderWorld.Waiting.Return : OrderWorld.Waiting.Stay;
                        break;
                    default:
                        // With a token, OrderWorld.Stashed decides: if the book is not fresh the
                        // record stays, and if the token is listed it returns in any world. If it
                        // is unlisted in its own tagged world it is gone. Example: token T, tag
                        // "w-A", here "w-A", T unlisted gives Gone. Without a token, the record
                        // returns only in its own tagged world.
                        decision = k.Token.Length > 0
                            ? OrderWorld.Stashed(k.Tag, here, book && OrderBook.TryGet(k.Token, out _), book)
                            : !WorldTag.IsTag(here) ? OrderWorld.Waiting.Stay : k.Tag == here ? OrderWorld.Waiting.Return : OrderWorld.Waiting.Stay;
                        break;
                }
                if (decision == OrderWorld.Waiting.Stay) continue;
                if (decision == OrderWorld.Waiting.Gone)
                {
                    list.Remove(k);
                    Save(player, list);
                    if (k.Kind == Kind.Task) player.Message(MessageHud.MessageType.Center, Tr.T("A task scroll that waited for you here is no longer valid (it ran out or was cancelled)."), 0, null, false);
                    else if (k.Kind == Kind.Cargo) player.Message(MessageHud.MessageType.Center, Tr.T("A shipment that waited for you here is no longer valid (it ran out, or was cancelled or cleared)."), 0, null, false);
                    Plugin.Log.LogInfo(k.Word + " " + k.Prefab + " kept with the character: its world no longer has it, removed.");
                    continue;
                }
                ItemDrop.ItemData? item = Make(k);
                // The record is kept and retried on later passes.
                if (item == null) { LogLimit.Warn(Plugin.Log, "stash.prefab", "An item kept with the character cannot be returned: " + k.Prefab + " is not in this game. It stays kept."); continue; }
                // Without room the record stays, and it is counted by kind for the tick report.
                if (!Place(inventory, item, k))
                {
                    if (k.Kind == Kind.Task) delayedOrders++;
                    else if (k.Kind == Kind.Cargo) delayedShipments++;
                    else if (k.Kind == Kind.Sea) delayedSea++;
                    else delayedQuest++;
                    continue;
                }
                list.Remove(k);
                Save(player, list);
                // Only returned task scrolls count toward the progress request.
                if (k.Kind == Kind.Task) returned++;
                Plugin.Log.LogInfo(k.Word + " " + k.Prefab + " returned to the backpack (its world: " + k.Tag + ").");
            }

            // Progress is asked for again only when a task scroll came back.
            if (returned > 0)
                MultiplayerNetwork.RequestContractProgress(player);

            // Entering never reports waiting items; the next tick does.
            if (entering) return;
            // A new ZNet instance resets the counts to -1, so the first tick of each session
            // reports anything waiting.
            if (_shownFor != ZNet.instance) { _shownFor = ZNet.instance; _shownTasks = _shownCargo = _shownSea = _shownQuest = -1; }
            // Unchanged counts stay silent. Example: 2 scrolls waiting are reported once, 2 again
            // say nothing, and 1 is reported anew. When the count reaches 0 the memory updates but
            // no message is shown.
            if (delayedOrders == _shownTasks && delayedShipments == _shownCargo && delayedSea == _shownSea && delayedQuest == _shownQuest) return;
            _shownTasks = delayedOrders; _shownCargo = delayedShipments; _shownSea = delayedSea; _shownQuest = delayedQuest;
            List<string> lines = new List<string>();
            if (delayedOrders > 0) lines.Add(Tr.F("Task scrolls waiting: {0}. Free {0} slots.", delayedOrders));
            if (delayedShipments > 0) lines.Add(Tr.F("Shipments waiting: {0}. Free {0} slots.", delayedShipments));
            if (delayedSea > 0) lines.Add(Tr.F("Contract cargo waiting: {0}. Free {0} slots.", delayedSea));
            if (delayedQuest > 0) lines.Add(Tr.F("Quest items waiting: {0}. Free {0} slots.", delayedQuest));
            // Shown only when something changed.
            if (lines.Count > 0) player.Message(MessageHud.MessageType.Center, string.Join("\n", lines), 0, null, false);
        }

        /// <summary>
        /// The key under which the base64 stash is stored in the player's custom data.
        /// </summary>
        const string StashKey = "IT_order_stash";
        /// <summary>
        /// The item custom-data key that holds the world tag.
        /// </summary>
        const string ItemTagKey = "ImmersiveTrader.OrderWorld";
        const string SeaKey = "it_sea";
        const string QuestStamp = "it_qs";
        const string QuestPrefix = "q-";
        /// <summary>
        /// The format that Save writes; Load also accepts 1.
        /// </summary>
        const int Version = 2;
        /// <summary>
        /// The session whose waiting counts are held in the fields below.
        /// </summary>
        static ZNet? _shownFor;
        static bool _readFailed;
        static int _shownTasks = -1, _shownCargo = -1, _shownSea = -1, _shownQuest = -1;
    }
}
