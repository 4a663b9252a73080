/*
 * Enforces the rules for Depot plans and placed Depot chests by patching game methods with
 * Harmony. Crafting is gated to one Depot per trader. New plans are marked with the crafter and
 * the bench's trader. While a Depot ghost is placed, the `placingDepot` flag lets it past the
 * no-build check, and `Denial` decides instead. `TryPlacePiece` remembers the plans in `used` so
 * the `UpdatePlacement` postfix can take them from the backpack, and `SetCreator` stamps the new
 * chest. Removal goes through `Take`. The inventory patches all ask `Refused`, which relies on the
 * `Chests` table filled as containers wake.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using TMPro;
using HarmonyLib;
using ObriNia;
using UnityEngine;
using ImmersiveTrader;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using static ImmersiveTrader.Tr;

namespace ImmersiveTrader.Depots
{
    internal static class DepotRules
    {
        /// <summary>
        /// Holds the inventory of every non-tombstone container seen in `Container.Awake`; only the
        /// presence of a key is ever read, and weak keys let an inventory go with its container.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, object> Chests = new ConditionalWeakTable<Inventory, object>();
        /// <summary>
        /// True only inside `UpdatePlacementGhost` while the ghost is a Depot, so `NoBuildPatch`
        /// changes the game's answer for that window alone.
        /// </summary>
        private static bool placingDepot;
        /// <summary>
        /// Set by the `TryPlacePiece` prefix, cleared again if placement fails, and consumed by the
        /// next `UpdatePlacement` postfix.
        /// </summary>
        private static ItemDrop.ItemData used;

        private static string TraderName(string id)
        {
            // An id with no registered trader comes back as itself, untranslated.
            TraderDefinition trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == id);
            return trader != null ? T(trader.Name) : id;
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);        //so the player sees why nothing happened
        }

        private static ItemDrop.ItemData InHand(Player player)
        {
            return Traverse.Create(player).Method("GetRightItem").GetValue<ItemDrop.ItemData>();        //the plans are what is in the hands
        }

        private static TraderCampBlueprint CampAt(Vector3 point, string trader)
        {
            // An empty trader matches any camp, so unmarked plans accept the first dome that
            // contains the point.
            return TraderCampBlueprint.Loaded().FirstOrDefault(c =>
                (trader.Length == 0 || c.TraderId == trader) && c.InDome(point));
        }

        private static bool Placed(long owner, string trader)
        {
            // `DepotChest.All` only holds enabled chests, so only chests loaded in the scene count
            // here.
            return DepotChest.All.Any(c => c != null && c.Owner == owner && c.Trader == trader);
        }

        private static bool Has(Player player, string trader)
        {
            // Plans still in the backpack count as well as a placed chest, so either one blocks a
            // second Depot for that trader.
            return player.GetInventory().GetAllItems().Any(i => Depot.Is(i) && Depot.Trader(i) == trader)
                || Placed(player.GetPlayerID(), trader);
        }

        /// <summary>
        /// Returns null to allow placement, and also returns null whenever the held item is not a
        /// Depot. Otherwise it checks ownership, then the dome, then one chest per camp, and
        /// returns the first message that applies. For example, plans marked for trader A held
        /// inside B's dome find no camp and name A.
        /// </summary>
        private static string Denial(Player player, Vector3 point)
        {
            ItemDrop.ItemData item = InHand(player);
            if (!Depot.Is(item)) return null;

            // Owner 0 means unmarked plans, which anyone may place.
            long owner = Depot.Owner(item);
            if (owner != 0L && owner != player.GetPlayerID())
                return T("This is not your Depot.");

            string trader = Depot.Trader(item);
            TraderCampBlueprint camp = CampAt(point, trader);
            if (camp == null)
                return trader.Length == 0
                    ? T("A Depot can only stand inside a trader's dome.")
                    : F("This Depot can only stand inside the dome of {0}.", TraderName(trader));

            // The camp's own trader is used, so unmarked plans are still limited to one chest per
            // camp.
            return Placed(player.GetPlayerID(), camp.TraderId) ? T("Your Depot already stands in this camp.") : null;
        }

        private static string BenchTrader(Player player)
        {
            return TraderTable.TraderHere(player);
        }

        private static GameObject Ghost(Player player)
        {
            return Traverse.Create(player).Field("m_placementGhost").GetValue<GameObject>();
        }

        /// <summary>
        /// The checks run in order: ward access, then ownership, then an unused and empty chest,
        /// and each refusal tells the player why. A missing kit prefab fails silently.
        /// </summary>
        private static bool Take(Player player, DepotChest chest)
        {
            Piece piece = chest.GetComponent<Piece>();
            Container container = chest.GetComponent<Container>();
            ZNetView view = chest.GetComponent<ZNetView>();
            if (piece == null || container == null || view == null || !view.IsValid()) return false;

            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
            {
                Say(player, "$msg_privatezone");                        //the game's own answer to another's land
                return false;
            }

            if (chest.Owner != player.GetPlayerID())
            {
                Say(player, T("This is not your Depot."));
                return false;
            }

            if (container.IsInUse() || container.GetInventory().NrOfItems() > 0)
            {
                Say(player, T("Empty your Depot first."));
                return false;
            }

            GameObject kit = ObjectDB.instance.GetItemPrefab("IT_Depot");
            ItemDrop drop = kit != null ? kit.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;

            // The returned plans start with empty custom data, then carry this player as owner and
            // the chest's trader.
            ItemDrop.ItemData taken = drop.m_itemData.Clone();
            taken.m_dropPrefab = kit;
            taken.m_stack = 1;
            taken.m_customData = new Dictionary<string, string>();
            Depot.Mark(taken, player.GetPlayerID(), chest.Trader);

            // The plans go into the backpack before the chest is destroyed, so a full backpack
            // leaves the chest standing.
            if (!player.GetInventory().CanAddItem(taken, 1) || !player.GetInventory().AddItem(taken))
            {
                Say(player, T("No room in your backpack."));
                return false;
            }

            piece.m_placeEffect?.Create(piece.transform.position, piece.transform.rotation, piece.transform);
            view.ClaimOwnership();                  //or the server still thinks it stands, and undoes it in a few seconds
            ZNetScene.instance.Destroy(chest.gameObject);
            return true;
        }

        private static bool Refused(Inventory target, ItemDrop.ItemData item)
        {
            // Anything that is not a Depot, or has no target, is never refused.
            if (!Depot.Is(item) || target == null) return false;
            if (Chests.TryGetValue(target, out _)) return true;          //plans never go into a chest

            Player player = Player.m_localPlayer;
            // The second rule only concerns the local player's own inventory: another player's
            // plans may not enter it.
            return player != null && target == player.GetInventory() && Anothers(item);
        }

        private static bool Anothers(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Depot.Is(item)) return false;

            long owner = Depot.Owner(item);
            // Unmarked plans, with owner 0, are never another's.
            return owner != 0L && owner != player.GetPlayerID();
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class OnePerTraderPatch
        {
            private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                // This only ever turns a yes into a no. Discovery queries and the no-cost cheat
                // are left untouched.
                if (!__result || discover || !Depot.IsRecipe(recipe) || __instance.NoCostCheat()) return;

                string trader = BenchTrader(__instance);
                // A bench with no trader gives an empty id and imposes no limit.
                if (trader.Length > 0 && Has(__instance, trader))
                    __result = false;                               //a second trader's plans can still be forged, and the note says why 'no'
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class DescriptionPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || __instance.m_recipeDecription == null) return;

                    // The selected recipe is wrapped, so it is read by reflection, as a field
                    // first and then as a property.
                    object selected = Traverse.Create(__instance).Field("m_selectedRecipe").GetValue();
                    if (selected == null) return;

                    Traverse wrapper = Traverse.Create(selected);
                    Recipe recipe = wrapper.Field("Recipe").GetValue<Recipe>()
                        ?? wrapper.Property("Recipe").GetValue<Recipe>();
                    if (recipe == null || !Depot.IsRecipe(recipe)) return;

                    string trader = BenchTrader(player);
                    // The same test as `OnePerTraderPatch`, so the red note appears exactly when
                    // crafting is refused.
                    if (trader.Length > 0 && Has(player, trader))
                    {
                        TMP_Text text = __instance.m_recipeDecription;
                        text.text += "\n\n<color=#ff6a5a>" + F("You already have the Depot of {0}.", TraderName(trader)) + "</color>";
                    }
                }
                catch (Exception ex) { LogLimit.Warn(Plugin.Log, "depot.description", "The Depot's note could not be added: " + ex.Message); }
            }
        }

        //Freshly forged plans are marked with the crafter and the bench's trader.

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class CraftedPatch
        {
            /// <summary>
            /// Every unmarked Depot in the backpack is stamped, while plans that already have an
            /// owner keep their mark. At a bench with no trader, the mark's trader is empty.
            /// </summary>
            private static void Postfix(Player player)
            {
                if (player == null) return;

                string trader = BenchTrader(player);
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (Depot.Is(item) && Depot.Owner(item) == 0L)
                        Depot.Mark(item, player.GetPlayerID(), trader);
                }
            }
        }

        //While a Depot ghost is being placed, the game's no-build locations do not refuse it; the dome decides instead.

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        internal static class GhostPatch
        {
            private static void Prefix(Player __instance)
            {
                // Set before the game's own validity checks run, so `NoBuildPatch` sees it during
                // them.
                placingDepot = Depot.IsPiece(Ghost(__instance));
            }

            /// <summary>
            /// Runs after the game has judged the ghost, so a denial overrides whatever status it
            /// reached.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                GameObject ghost = Ghost(__instance);
                if (!Depot.IsPiece(ghost) || !ghost.activeSelf) return;
                if (Denial(__instance, ghost.transform.position) == null) return;

                FieldInfo status = AccessTools.Field(typeof(Player), "m_placementStatus");
                // The status enum is set by parsing its member name, and the ghost is then
                // recoloured as invalid.
                status.SetValue(__instance, Enum.Parse(status.FieldType, "Invalid"));
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid")
                    .Invoke(__instance, new object[] { false });
            }

            /// <summary>
            /// Finalizers run even when the original throws.
            /// </summary>
            private static void Finalizer()
            {
                placingDepot = false;                                   //and never survives an exception into the next placement
            }
        }

        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        internal static class NoBuildPatch
        {
            private static bool Prefix(ref bool __result)
            {
                // Setting the result and returning false skips the original check.
                if (!placingDepot) return true;                         //every other consumer of the check gets the game's answer back
                __result = false;
                return false;
            }
        }

        //The plans in hand are remembered while placing; a refused placement forgets them and says why.

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        internal static class PlacePatch
        {
            private static void Prefix(Player __instance, Piece piece)
            {
                // Plans are only remembered for a Depot piece; any other piece clears `used`.
                used = piece != null && Depot.IsPiece(piece.gameObject) ? InHand(__instance) : null;
            }

            private static void Postfix(Player __instance, Piece piece, bool __result)
            {
                if (piece == null || !Depot.IsPiece(piece.gameObject)) return;
                // On success `used` is kept for `SpentPatch` to remove.
                if (__result) return;

                used = null;
                GameObject ghost = Ghost(__instance);
                // The denial is worked out again at the ghost's position so the player learns the
                // reason. Failures with no denial stay silent.
                string denial = ghost != null ? Denial(__instance, ghost.transform.position) : null;
                if (denial != null)
                    Say(__instance, denial);
            }
        }

        //The plans leave the backpack once the camp stands.

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        internal static class SpentPatch
        {
            private static void Postfix(Player __instance)
            {
                // `used` is read once and cleared at once, so each placement removes the plans at
                // most one time.
                if (used == null || __instance != Player.m_localPlayer) return;

                ItemDrop.ItemData item = used;
                used = null;

                if (!Depot.Is(item)) return;

                // The plans are unequipped first, because they are held in the hand while placing.
                __instance.UnequipItem(item, false);
                __instance.GetInventory().RemoveItem(item);
            }
        }

        //The creator is set when the piece is placed, so the chest learns its trader and its owner's name then.

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        internal static class ClaimPatch
        {
            /// <summary>
            /// `__0` is the creator's id, so only the local player's own placements are stamped.
            /// </summary>
            private static void Postfix(Piece __instance, long __0)
            {
                DepotChest chest = __instance.GetComponent<DepotChest>();
                Player player = Player.m_localPlayer;
                if (chest == null || player == null || __0 != player.GetPlayerID()) return;

                ItemDrop.ItemData item = InHand(player);
                string trader = Depot.Is(item) ? Depot.Trader(item) : string.Empty;
                // Plans with no trader fall back to the camp whose dome holds the chest, or to
                // empty if there is none.
                if (trader.Length == 0)
                    trader = CampAt(__instance.transform.position, string.Empty)?.TraderId ?? string.Empty;

                chest.Claim(trader, player.GetPlayerName());
            }
        }

        //The plans are known from the start, so the recipe board offers them.

        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        internal static class KnownPatch
        {
            private static void Prefix(Player __instance)
            {
                // Read by reflection; if the field is absent, nothing is added.
                HashSet<string> known = AccessTools.Field(typeof(Player), "m_knownRecipes")
                    ?.GetValue(__instance) as HashSet<string>;
                known?.Add("Depot");
            }
        }

        //Taking a Depot back goes through its own checks and returns the plans to the backpack.

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        internal static class TakeBackPatch
        {
            private static bool Prefix(Player __instance, ref bool __result)
            {
                // The game's removal ray is repeated (camera forward, 50 units, the player's
                // remove mask) to learn what is being removed.
                GameCamera camera = GameCamera.instance;
                if (camera == null) return true;

                int mask = Traverse.Create(__instance).Field("m_removeRayMask").GetValue<int>();
                if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f, mask))
                    return true;

                // Beyond the player's place distance, the game's own removal runs unchanged.
                if (Vector3.Distance(hit.point, __instance.m_eye.position) >= __instance.m_maxPlaceDistance)
                    return true;

                DepotChest chest = hit.collider.GetComponentInParent<DepotChest>();
                if (chest == null) return true;

                // A Depot chest never reaches the game's removal; `Take` decides, and its result
                // becomes the call's result.
                __result = Take(__instance, chest);
                return false;
            }
        }

        //A chest is recognised when it wakes, so every answer further down is one comparison.

        [HarmonyPatch(typeof(Container), "Awake")]
        internal static class ChestSeenPatch
        {
            private static void Postfix(Container __instance)
            {
                Inventory inventory = __instance.GetInventory();
                // Tombstones are not recorded, so only the rule about another player's plans in
                // the backpack can apply to them.
                if (inventory == null || __instance.GetComponent<TombStone>() != null) return;

                // The lookup comes first because `ConditionalWeakTable.Add` throws on a key that
                // is already present.
                if (!Chests.TryGetValue(inventory, out _))
                    Chests.Add(inventory, inventory);
            }
        }

        //Plans never go into a chest, and another player's plans never into the backpack.

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData))]
        internal static class AddPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // A refusal skips the original and reports false, exactly as the other `AddItem`
                // overloads below do.
                if (!Refused(__instance, item)) return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(Vector2i))]
        internal static class AddAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refused(__instance, item)) return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
        internal static class AddSomeAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refused(__instance, item)) return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
        internal static class MovePatch
        {
            /// <summary>
            /// No result is set here; returning false skips the move.
            /// </summary>
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item) => !Refused(__instance, item);
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        internal static class MoveAtPatch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refused(__instance, item)) return true;

                __result = false;
                return false;
            }
        }

        //Dropping onto an occupied slot swaps both ways, so both the dragged item and the occupant are looked at.

        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        internal static class SwapPatch
        {
            /// <summary>
            /// Dragging an item onto an occupied slot sends the occupant back to `fromInventory`.
            /// For example, dragging wood from a chest onto plans in the backpack would put the
            /// plans in the chest, so it is refused.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                Inventory target = __instance.GetInventory();
                if (target == null || item == null) return true;

                ItemDrop.ItemData occupant = target.GetItemAt(pos.x, pos.y);
                // When the occupant is the dragged item itself, it is dropped back onto its own
                // slot and nothing moves the other way.
                if (!Refused(target, item) && (occupant == null || occupant == item || !Refused(fromInventory, occupant)))
                    return true;

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
        internal static class CanPickupPatch
        {
            private static void Postfix(ItemDrop __instance, ref bool __result)
            {
                // This only turns a yes into a no, for plans owned by another player.
                if (__result && Anothers(__instance.m_itemData))
                    __result = false;
            }
        }

        //Picking up another player's plans is refused, and the player is told why.

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        internal static class PickupPatch
        {
            private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
            {
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // Only the local player is stopped, and only for another player's plans; every
                // other pickup runs the original.
                if (drop == null || __instance != Player.m_localPlayer || !Anothers(drop.m_itemData)) return true;

                Say((Player)__instance, T("This is not your Depot."));
                __result = false;
                return false;
            }
        }
    }
}
