/*
 * Opens the game's radial wheel for a trader's bulletin board and builds the wheel's menu entries.
 * TryOpen checks that the HUD wheel and its radial data exist, hands in finished contracts, then
 * starts OpenNextFrame on the host. OpenNextFrame tries to open a BoardRootConfig up to two times,
 * a frame apart, and calls onFailure if neither attempt works. The element builders clone the
 * game's emote or item element prefabs and set their non-public name, subtitle and description
 * through reflection. Every config made with Create goes into OpenConfigs, which is destroyed and
 * cleared before each opening attempt.
 */
using HarmonyLib;
using ImmersiveTrader.Models;
using Valheim.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader
{
    /// <summary>Two-level radial for a bulletin board: request list or delivery terminal, then the quickest filtered actions.</summary>
    internal static class TraderBoardRadial
    {
        // Valheim's setters are non-public; cached for the lifetime of the game.
        private static readonly MethodInfo SetName = AccessTools.PropertySetter(typeof(RadialMenuElement), "Name");
        /// <summary>
        /// Each reflected member may be null if it is not found, so every use goes through a
        /// null-conditional Invoke or GetValue.
        /// </summary>
        private static readonly MethodInfo SetSubTitle = AccessTools.PropertySetter(typeof(RadialMenuElement), "SubTitle");
        private static readonly MethodInfo SetDescription = AccessTools.PropertySetter(typeof(RadialMenuElement), "Description");
        private static readonly FieldInfo IconField = AccessTools.Field(typeof(RadialMenuElement), "m_icon");
        /// <summary>
        /// MemberwiseClone is protected on object, so it needs a NonPublic instance lookup;
        /// invoking it returns a shallow copy.
        /// </summary>
        private static readonly MethodInfo SharedClone = typeof(object).GetMethod(
            "MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly MethodInfo HoverMenuSetter = AccessTools.PropertySetter(typeof(ItemElement), "HoverMenuInteract");

        // Configs created for the wheel; destroyed before the next opening attempt.
        private static readonly List<ScriptableObject> OpenConfigs = new List<ScriptableObject>();
        /// <summary>Opens the board wheel on a later frame; calls onFailure when it does not open.</summary>
        internal static bool TryOpen(Player player, TraderDefinition trader, MonoBehaviour host, Action onFailure,
            bool goods = false, Vector3? origin = null)
        {
            // Hud.instance can be null, so the wheel is looked up null-safely and a missing wheel
            // returns false.
            var radial = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            if (radial == null)
            {
                Plugin.Log.LogWarning("Board wheel: Hud.m_radialMenu is missing.");
                return false;
            }

            if (!EnsureRadialData()) return false;
            // If a wheel is already showing, this returns true without a hand-in or a new opening,
            // so the caller still treats the request as handled.
            if (Hud.InRadial()) return true;

            // A finished contract in the backpack counts the moment the player opens the board.
            try { TraderActivityService.HandInFinished(player, trader.Id); }
            catch (Exception exception) { Plugin.Log.LogWarning("Hand-in of finished contracts failed: " + exception.Message); }
            MultiplayerNetwork.SendHandshake();
            if (!radial.gameObject.activeInHierarchy) radial.gameObject.SetActive(true);
            // Returning true here only means an opening was scheduled; a later failure is reported
            // through onFailure, not through this return value. The origin defaults to the host's
            // position.
            host.StartCoroutine(OpenNextFrame(radial, player, trader, onFailure, goods, origin ?? host.transform.position));
            return true;
        }

        private static IEnumerator OpenNextFrame(RadialBase radial, Player player, TraderDefinition trader,
            Action onFailure, bool goods, Vector3 origin)
        {
            // Each attempt waits one frame, opens, then waits another frame before checking
            // Hud.InRadial, so the wheel has a frame to register as open.
            for (var attempt = 1; attempt <= 2; ++attempt)
            {
                yield return null;
                // This destroys the configs from the previous attempt or opening, so configs made
                // through Create last until the next attempt.
                foreach (var config in OpenConfigs)
                    if (config != null) UnityEngine.Object.Destroy(config);
                OpenConfigs.Clear();
                var rootConfig = Create<BoardRootConfig>();
                rootConfig.Setup(player, trader, goods, origin);
                try
                {
                    if (!radial.gameObject.activeInHierarchy) radial.gameObject.SetActive(true);
                    // CanOpen is forced to true before Open so the wheel accepts this config.
                    radial.CanOpen = true;
                    radial.Open(rootConfig, null);
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"Board wheel could not open for {trader.Id}: {exception}");
                }
                yield return null;
                // A successful opening ends the coroutine here, so onFailure runs only after both
                // attempts fail, and only once.
                if (Hud.InRadial()) yield break;
            }
            Plugin.Log.LogWarning(
                $"Board wheel for {trader.Id} did not open (CanOpen={radial.CanOpen}, active={radial.gameObject.activeInHierarchy}); using the trade window.");
            onFailure();
        }

        /// <summary>Ensures the static RadialData.SO is set, falling back to asset discovery.</summary>
        private static bool EnsureRadialData()
        {
            if (RadialData.SO == null)
            {
                // FindObjectsOfTypeAll also finds loaded assets that are not in the scene; the
                // first match is used to initialise RadialData.
                var so = Resources.FindObjectsOfTypeAll<RadialDataSO>().FirstOrDefault();
                if (so != null) RadialData.Init(so);
            }
            if (RadialData.SO == null) { Plugin.Log.LogWarning("Board wheel: RadialDataSO not found."); return false; }
            // Element instantiates EmoteElement, so a missing one makes the wheel unusable and
            // TryOpen returns false.
            if (RadialData.SO.EmoteElement == null)
            {
                Plugin.Log.LogWarning("Board wheel: RadialDataSO.EmoteElement is missing.");
                return false;
            }
            return true;
        }

        /// <summary>Keyboard and gamepad controls, release-to-use disabled, and a delay that stops the confirm key from firing the first item.</summary>
        internal static void SetControls(RadialBase radial)
        {
            RadialConfigHelper.SetXYControls(radial);
            RadialConfigHelper.SetItemInteractionControls(radial);
            // The current confirm delegate is wrapped, not replaced. If the wheel opened at
            // t=12.0, a press at 12.2 returns false without calling the original, and a press at
            // 12.31 passes through.
            var confirm = radial.GetConfirm;
            var openedAt = Time.time;
            if (confirm != null) radial.GetConfirm = () => Time.time > openedAt + 0.3f && confirm();
            // Returning false means releasing the open key never triggers the hovered item.
            radial.GetReleaseToUse = () => false;
        }

        internal static T Create<T>() where T : ScriptableObject
        {
            var value = ScriptableObject.CreateInstance<T>();
            // DontSave keeps the config out of scene saving. Registering it in OpenConfigs means
            // the next opening attempt destroys it.
            value.hideFlags = HideFlags.DontSave;
            OpenConfigs.Add(value);
            return value;
        }

        internal static RadialMenuElement Element(string name, string subTitle, string description, Sprite icon,
            Func<bool> interact, bool closesRadial = false)
        {
            // Plain entries are copies of the emote element prefab. The icon image is read from
            // its m_icon field and is hidden when no sprite is given.
            var element = UnityEngine.Object.Instantiate(RadialData.SO.EmoteElement);
            SetName?.Invoke(element, new object[] { name });
            SetSubTitle?.Invoke(element, new object[] { subTitle });
            SetDescription?.Invoke(element, new object[] { description });
            element.Interact = interact;
            // closesRadial is captured once. With the default false, the wheel stays open after
            // the entry is used.
            element.CloseOnInteract = () => closesRadial;
            var image = IconField?.GetValue(element) as Image;
            if (image != null)
            {
                image.gameObject.SetActive(icon != null);
                if (icon != null) image.sprite = icon;
            }
            return element;
        }

        /// <summary>Contract entry with the contract item's icon when available, otherwise a plain element; Take.</summary>
        internal static RadialMenuElement ContractElement(TraderDefinition trader, TraderActivityDefinition contract,
            int reputationLevel, Func<bool> take)
        {
            // The required count depends on the player's reputation level, and the target line is
            // built from that count.
            var required = ContractTargets.Required(contract, reputationLevel);
            var targetText = ContractTargets.Describe(contract.TargetPrefab, required);
            var prefab = ObjectDB.instance?.GetItemPrefab(ContractRegistry.GetPrefabName(contract.Id));
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Without an item prefab or an item element template, the entry falls back to a plain
            // element with the reward skill's icon and a reward description, and it closes the
            // wheel when used.
            if (drop == null || RadialData.SO.ItemElement == null)
            {
                return Element(contract.Title, targetText,
                    Tr.F("Reward: +{0:0} levels ({1})", contract.RewardSkillLevels, contract.RewardSkill),
                    ContractIconRegistry.ForSkill(contract.RewardSkill), take, true);
            }
            // This clones the prefab's item data as a single item and stamps it with the contract
            // and trader ids, the required count and the reward skill, so the item element can
            // show it as this contract.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            ContractMetadata.Stamp(item, contract.Id, trader.Id, 0, required, false, contract.RewardSkill);
            var element = UnityEngine.Object.Instantiate(RadialData.SO.ItemElement);
            element.Init(item);
            SetName?.Invoke(element, new object[] { contract.Title });
            // Subtitle: waiting time first, then the held state, then the target line.
            SetSubTitle?.Invoke(element, new object[] { WaitText(trader.Id, "contract", contract.Id) ?? HeldText(contract.Id) ?? targetText });
            element.Interact = take;
            element.CloseOnInteract = () => true;
            // Turning off secondary interaction and sub-wheels leaves taking the contract as the
            // only action.
            element.SecondaryInteract = () => false;
            element.TryOpenSubRadial = (_, _) => false;
            // Clearing HoverMenuInteract removes the hover menu. Any exception from the setter is
            // swallowed.
            try { HoverMenuSetter?.Invoke(element, new object[] { null }); }
            catch { /* setter unavailable; the wheel still works */ }
            return element;
        }

        /// <summary>The waiting time before this contract or item can be taken again. Null when there is no waiting time.</summary>
        private static string WaitText(string traderId, string kind, string id)
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            // The cooldown length comes from PurchaseDays for the given kind, so contracts and
            // cargo can have different waiting periods.
            var days = ItemPurchaseCooldown.DaysLeftForDisplay(player, traderId, kind, id, ActivitySettings.PurchaseDays(kind));
            // One day gives "Available in 1 Valheim day", and three days give "days". Zero or
            // fewer days return null, so the caller falls through to its next subtitle.
            return days > 0 ? Tr.F("Available in {0} Valheim day{1}", days, days == 1 ? "" : "s") : null;
        }

        /// <summary>The state title once this player holds this contract from a bulletin board.</summary>
        private static string HeldText(string contractId)
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            // A contract counts as held only if an inventory item is owned by this player and its
            // metadata reads back with the same contract id.
            var held = player.GetInventory().GetAllItems().Any(x =>
                ItemOwnership.IsContractOwner(x, player) &&
                ContractMetadata.TryRead(x, out var heldId, out _, out _) && heldId == contractId);
            return held ? Tr.T("You hold this contract") : null;
        }

        internal static RadialMenuElement CargoElement(TreasureDefinition cargo, Func<bool> buy)
        {
            // Cargo prefabs are looked up by the "ImmersiveTrader_" prefix joined to the cargo id.
            var prefab = ObjectDB.instance?.GetItemPrefab("ImmersiveTrader_" + cargo.Id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || RadialData.SO.ItemElement == null)
            {
                // Without a prefab or an item element template, the entry falls back to a plain
                // element with the cargo icon and a fixed price text, and it closes the wheel when
                // used.
                return Element(cargo.DisplayName, Tr.T("10 coins"), Tr.T("Trade shipment. Deliver it to another trader."),
                    CargoPresentation.IconFor(cargo.Id, cargo.DisplayName), buy, true);
            }

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            // A copy of the shared data, so price and description change only for this entry.
            if (SharedClone?.Invoke(drop.m_itemData.m_shared, null) is ItemDrop.ItemData.SharedData shared)
            {
                shared.m_description = Tr.F(
                    "{0}\n\n<color=yellow>Price: 10 coins</color>\nTrade shipment: deliver it to another trader.",
                    shared.m_description);
                shared.m_value = 10;
                item.m_shared = shared;
            }
            var element = UnityEngine.Object.Instantiate(RadialData.SO.ItemElement);
            element.Init(item);
            SetName?.Invoke(element, new object[] { cargo.DisplayName });
            // The cooldown is checked against the cargo's owner trader from TreasureRegistry, not
            // the board's trader. Without a cooldown, the subtitle shows the price.
            SetSubTitle?.Invoke(element, new object[] { WaitText(TreasureRegistry.GetOwnerTraderId(cargo.Id), "cargo", cargo.Id) ?? "10 coins" });
            element.Interact = buy;
            element.CloseOnInteract = () => true;
            element.SecondaryInteract = () => false;
            element.TryOpenSubRadial = (_, _) => false;
            try { HoverMenuSetter?.Invoke(element, new object[] { null }); }
            catch { /* setter unavailable; the wheel still works */ }
            return element;
        }
    }
}
