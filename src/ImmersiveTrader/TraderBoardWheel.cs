/*
 * Builds the radial menus shown at a trader's notice board and adjusts how the game's tooltip
 * panel displays them. The root wheel lists the trader's contracts or cargo and adds a cancel
 * entry. That entry asks the network layer for the player's active orders and, when the reply
 * arrives, opens a list wheel. Each list entry opens a confirm wheel that sends the cancellation
 * request. Two Harmony postfixes on ElementInfo.Set share the static BoardOpen flag: one sets it
 * whenever a wheel is shown, and the other uses it to show the native item slot for board
 * elements. WheelIcons draws and caches the action badges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Valheim.UI;
using UnityEngine;
using UnityEngine.UI;
using ImmersiveTrader.Models;

namespace ImmersiveTrader
{
    /// <summary>Sub-wheel listing the active orders returned by the ledger.</summary>
    internal sealed class CancellationListConfig : ScriptableObject, IRadialConfig
    {
        private Player _player;
        private IReadOnlyList<MultiplayerIssuedLedger.ActiveJob> _jobs;
        /// <summary>
        /// Must be called before InitRadialConfig, which enumerates _jobs and uses _player for the
        /// backpack check and for the confirmation.
        /// </summary>
        internal void Setup(Player player, IReadOnlyList<MultiplayerIssuedLedger.ActiveJob> jobs)
        {
            _player = player;
            _jobs = jobs;
        }
        public string LocalizedName => Tr.T("Cancel an order");
        public Sprite Sprite => null;
        /// <summary>
        /// Looks up the order's subject in the contract or cargo registry and takes its icon. If
        /// nothing is found, or any lookup throws (the error is logged), it returns the cross
        /// badge.
        /// </summary>
        private static Sprite OrderIcon(MultiplayerIssuedLedger.ActiveJob job)
        {
            try
            {
                Sprite sprite = null;
                // Only the exact kind "contract" is looked up as a contract; every other kind is
                // treated as cargo.
                if (job.Kind == "contract")
                {
                    var contract = TraderActivityRegistry.Activities
                        .FirstOrDefault(x => x.Id == job.Subject);
                    if (contract != null)
                        sprite = ContractIconRegistry.ForSkill(contract.RewardSkill);
                }
                else
                {
                    var cargo = TreasureRegistry.Treasures
                        .FirstOrDefault(x => x.Id == job.Subject);
                    if (cargo != null)
                        sprite = CargoPresentation.IconFor(cargo.Id, cargo.DisplayName);
                }
                if (sprite != null) return sprite;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Order icon: " + ex.Message);
            }
            return WheelIcons.Cross();
        }
        public void InitRadialConfig(RadialBase radial)
        {
            TraderBoardRadial.SetControls(radial);

            // Builds one wheel element per job, in the order the ledger returned them.
            radial.ConstructRadial(_jobs
                .Select(job =>
                {
                    // Uses the registry title or display name, and falls back to the raw Subject
                    // id when the subject is no longer registered.
                    string title = job.Kind == "contract"
                        ? TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == job.Subject)?.Title ?? job.Subject
                        : TreasureRegistry.Treasures.FirstOrDefault(x => x.Id == job.Subject)?.DisplayName ?? job.Subject;
                    // A job counts as carried only when its Token is among the tokens found on the
                    // player. Otherwise the label and subtitle say the item is not in the
                    // backpack, but the job can still be cancelled.
                    bool carried = MultiplayerNetwork.CarriedOrderTokens(_player).Contains(job.Token);
                    return TraderBoardRadial.Element(
                        carried ? title : Tr.F("{0} (not in your backpack)", title),
                        carried ? Tr.T("Select to cancel") : Tr.T("Not in your backpack: lost? Select to cancel"),
                        Tr.T("Opens a confirmation. Payment is not refunded; the original seven-day purchase cooldown continues."),
                        OrderIcon(job),
                        () =>
                        {
                            // Selecting an entry builds a fresh confirm wheel for that job and
                            // opens it, with this list passed as the second argument to Open.
                            CancellationConfirmConfig confirm = TraderBoardRadial.Create<CancellationConfirmConfig>();
                            confirm.Setup(_player, job, title);
                            radial.CanOpen = true;
                            radial.Open(confirm, this);
                            return true;
                        });
                })
                .ToList());
        }
    }

    /// <summary>The second, explicit confirmation for one cancellation.</summary>
    internal sealed class CancellationConfirmConfig : ScriptableObject, IRadialConfig
    {
        private Player _player;
        private MultiplayerIssuedLedger.ActiveJob _job;
        private string _title = string.Empty;
        /// <summary>
        /// Stores the player, job and display title that the confirm wheel needs; _title also feeds
        /// LocalizedName.
        /// </summary>
        internal void Setup(Player player, MultiplayerIssuedLedger.ActiveJob job, string title)
        {
            _player = player;
            _job = job;
            _title = title;
        }
        public string LocalizedName => Tr.F("Cancel {0}?", _title);
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            TraderBoardRadial.SetControls(radial);
            // Two choices, both closing the radial. Confirm sends the cancellation request for
            // _job, and its description quotes the purchase days for the job's kind. Keep order
            // does nothing.
            radial.ConstructRadial(new List<RadialMenuElement>
            {
                TraderBoardRadial.Element(
                    Tr.T("Confirm cancellation"), _title,
                    Tr.F("Frees one active slot. No refund. The original {0}-day cooldown remains. A lost item found later cannot earn a reward.", ActivitySettings.PurchaseDays(_job.Kind)),
                    WheelIcons.Tick(),
                    () => { MultiplayerNetwork.RequestCancellation(_player, _job); return true; },
                    closesRadial: true),
                TraderBoardRadial.Element(
                    Tr.T("Keep order"), _title, Tr.T("Leave the order active."), WheelIcons.Keep(),
                    () => true, closesRadial: true),
            });
        }
    }

    /// <summary>Root wheel of a trader's notice board: contracts or cargo, plus a cancel entry.</summary>
    internal sealed class BoardRootConfig : ScriptableObject, IRadialConfig
    {
        private Player _player;
        private TraderDefinition _trader;
        private bool _goods;
        private Vector3 _origin;
        /// <summary>
        /// When goods is true the wheel lists cargo, otherwise contracts. The origin is only passed
        /// on to cargo purchases.
        /// </summary>
        internal void Setup(Player player, TraderDefinition trader, bool goods = false, Vector3 origin = default)
        {
            _player = player;
            _trader = trader;
            _goods = goods;
            _origin = origin;
        }
        public string LocalizedName => _trader?.Name ?? Tr.T("Notice Board");
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            TraderBoardRadial.SetControls(radial);
            // Cargo mode: each of the trader's treasures becomes an element that tries a purchase
            // for that cargo id. A cancel entry for kind "cargo" is appended last.
            if (_goods)
            {
                List<RadialMenuElement> cargoElements = TreasureRegistry.GetForTrader(_trader.Id)
                    .Select(cargo => TraderBoardRadial.CargoElement(cargo, () =>
                    {
                        QuestIssuing.TryBuyTreasure(_player, _trader, _origin, cargo.Id, 10);
                        return true;
                    }))
                    .ToList<RadialMenuElement>();
                cargoElements.Add(CancelElement(radial, "cargo"));
                radial.ConstructRadial(cargoElements);
                return;
            }
            // The player's reputation level with this trader is read once and passed to every
            // contract element built below.
            int level = TraderReputation.GetLevel(_player, _trader.Id);
            List<RadialMenuElement> contractElements = TraderActivityRegistry.Activities
                .Where(x => x.TraderId == _trader.Id)
                .Select(contract => TraderBoardRadial.ContractElement(_trader, contract, level, () =>
                {
                    NativeContractBridge.TryIssue(_player, _trader, contract);
                    return true;
                }))
                .ToList<RadialMenuElement>();
            contractElements.Add(CancelElement(radial, "contract"));
            radial.ConstructRadial(contractElements);
        }

        /// <summary>
        /// Builds the last entry of the root wheel. closesRadial is false so the wheel stays open
        /// while the order list is requested.
        /// </summary>
        private RadialMenuElement CancelElement(RadialBase radial, string kind)
        {
            return TraderBoardRadial.Element(
                Tr.F("Cancel active {0}", kind == "cargo" ? "shipment" : "contract"),
                Tr.T("Recover a lost slot"),
                Tr.T("Select an active order even if its item was lost. No refund; the original purchase cooldown remains."),
                WheelIcons.Cross(),
                () =>
                {
                    // The callback runs when the list of active jobs for this kind and trader
                    // arrives. A reply arriving after the player has left the radial HUD is
                    // ignored.
                    MultiplayerNetwork.RequestCancellationList(_player, kind, _trader.Id, jobs =>
                    {
                        if (!Hud.InRadial()) return;
                        // An empty reply shows a centred message from the trader instead of
                        // opening an empty wheel.
                        if (jobs.Count == 0)
                        {
                            _player.Message(MessageHud.MessageType.Center,
                                Tr.F("{0}: You've nothing of that kind open with me.", _trader.Name), 0, null, false);
                            return;
                        }
                        CancellationListConfig list = TraderBoardRadial.Create<CancellationListConfig>();
                        list.Setup(_player, jobs);
                        radial.CanOpen = true;
                        radial.Open(list, this);
                    });
                    return true;
                },
                closesRadial: false);
        }
    }

    /// <summary>
    /// Runs after every ElementInfo.Set(config, bool) call, so it sees each wheel config as it is
    /// shown, not only board wheels.
    /// </summary>
    [HarmonyPatch(typeof(ElementInfo), "Set", new[] { typeof(IRadialConfig), typeof(bool) })]
    internal static class BoardWheelTooltipPatch
    {
        // True only while the config last shown is the root board wheel; opening the cancel list
        // or the confirm wheel sets it back to false.
        internal static bool BoardOpen;
        private static readonly string[] ArmorFields = { "m_armorBG", "m_armorIcon", "m_armorText" };
        private static readonly FieldInfo[] CentreFields = new[] { "m_icon", "m_title", "m_subTitle" }
            .Select(n => AccessTools.Field(typeof(ElementInfo), n)).ToArray();
        internal static readonly FieldInfo InventoryInfo = AccessTools.Field(typeof(ElementInfo), "m_inventoryInfo");

        // Shared across all ElementInfo instances. It records whether this class disabled the
        // centre icon and titles, so they are re-enabled only if they were disabled here.
        private static bool _centreHidden;
        internal static void HideCentre(ElementInfo info, bool hide)
        {
            if (!hide && !_centreHidden) return;
            _centreHidden = hide;
            foreach (var f in CentreFields)
                if ((f?.GetValue(info) as Behaviour) is Behaviour b && b != null) b.enabled = !hide;
        }

        private static void Postfix(ElementInfo __instance, IRadialConfig config)
        {
            // Missing fields resolve to null FieldInfos and are skipped. The Unity null check on
            // the Behaviour also skips destroyed components.
            BoardOpen = config is BoardRootConfig;
            var inv = InventoryInfo?.GetValue(__instance) as RadialInventoryInfo;
            if (inv == null || inv == null) return;
            // On the board, the inventory panel is forced visible and opaque. Its armor parts are
            // hidden, and they are shown again for any other wheel.
            if (BoardOpen)
            {
                inv.gameObject.SetActive(true);
                inv.SetAlpha(1f);
            }
            HideCentre(__instance, BoardOpen);
            foreach (var name in ArmorFields)
            {
                var comp = AccessTools.Field(typeof(RadialInventoryInfo), name)?.GetValue(inv) as Component;
                if (comp != null && comp != null) comp.gameObject.SetActive(!BoardOpen);
            }
        }
    }

    /// <summary>Contract elements carry an item stack. Show the native you-have slot.</summary>
    [HarmonyPatch]
    internal static class BoardWheelElementTooltipPatch
    {
        /// <summary>
        /// Finds the Set overload whose first parameter is a RadialMenuElement, looked up by shape
        /// so that no exact signature is required.
        /// </summary>
        private static readonly MethodInfo Target = AccessTools.GetDeclaredMethods(typeof(ElementInfo))
            .FirstOrDefault(m => m.Name == "Set" && m.GetParameters().Length == 2
                && m.GetParameters()[0].ParameterType == typeof(RadialMenuElement));
        private static readonly MethodInfo SetItemElement = AccessTools.GetDeclaredMethods(typeof(RadialInventoryInfo))
            .FirstOrDefault(m => m.Name == "SetElement" && m.GetParameters().Length == 2
                && m.GetParameters()[0].ParameterType == typeof(ItemElement));

        /// <summary>
        /// Harmony skips this patch when Prepare returns false, so a missing method only logs a
        /// warning.
        /// </summary>
        private static bool Prepare()
        {
            if (Target == null) Plugin.Log.LogWarning("Board wheel: ElementInfo.Set(element, animator) not found; contract tooltips stay as the game shows them.");
            return Target != null;
        }
        private static MethodBase TargetMethod() { return Target; }

        /// <summary>
        /// Harmony passes the patched method's first and second arguments as __0 and __1.
        /// </summary>
        private static void Postfix(ElementInfo __instance, RadialMenuElement __0, object __1)
        {
            // Acts only on item elements shown while the root board wheel is open. For those, the
            // centre is hidden and the inventory panel is shown.
            if (!BoardWheelTooltipPatch.BoardOpen) return;
            var item = __0 as ItemElement;
            if (item == null) return;
            var inv = BoardWheelTooltipPatch.InventoryInfo?.GetValue(__instance) as RadialInventoryInfo;
            if (inv == null || inv == null) return;
            BoardWheelTooltipPatch.HideCentre(__instance, true);
            inv.gameObject.SetActive(true);
            inv.SetAlpha(1f);
            // Forwards the element and the original second argument to
            // RadialInventoryInfo.SetElement. If that method was not found this does nothing, and
            // any exception is logged, not thrown.
            try { SetItemElement?.Invoke(inv, new object[] { item, __1 }); }
            catch (Exception ex) { Plugin.Log.LogWarning("Board wheel tooltip failed: " + ex.Message); }
        }
    }

    /// <summary>Small vector badges drawn at runtime for the cancel and tick wheel actions.</summary>
    internal static class WheelIcons
    {
        private static Sprite _cross;
        private static Sprite _tick;
        private static Sprite _keep;

        /// <summary>
        /// Each badge is drawn on first use and cached in its field. Cross and Keep share the X
        /// shape and differ only in colour.
        /// </summary>
        internal static Sprite Cross() => _cross ?? (_cross = Make(false, new Color(0.86f, 0.17f, 0.15f, 1f)));
        internal static Sprite Tick() => _tick ?? (_tick = Make(true, new Color(0.36f, 0.78f, 0.3f, 1f)));
        internal static Sprite Keep() => _keep ?? (_keep = Make(false, new Color(0.72f, 0.7f, 0.66f, 1f)));

        private static Sprite Make(bool tick, Color color)
        {
            // Line segments in 64x64 pixel space: two for the tick, or the two diagonals for the
            // X.
            var segments = tick
                ? new[] { (new Vector2(13, 33), new Vector2(26, 19)), (new Vector2(26, 19), new Vector2(51, 46)) }
                : new[] { (new Vector2(16, 16), new Vector2(48, 48)), (new Vector2(16, 48), new Vector2(48, 16)) };
            var clear = new Color(0.09f, 0.07f, 0.06f, 1f);
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Each pixel is sampled at its centre, and d is its distance to the nearest
                    // segment.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float d = float.MaxValue;
                    foreach (var segment in segments) d = Mathf.Min(d, Distance(p, segment.Item1, segment.Item2));
                    // Up to 5 px from a segment the pixel is the full colour. Between 5 and 6 px
                    // it blends into the dark colour, and from 6 to 7 px it fades out. For
                    // example, d = 5.5 gives an even colour blend at full alpha, d = 6.5 gives the
                    // dark colour at alpha 0.5, and d = 7 or more is transparent.
                    float alpha = Mathf.Clamp01(7f - d);
                    float body = Mathf.Clamp01(5f - d);
                    var colour = Color.Lerp(clear, color, body); colour.a = alpha;
                    pixels[y * 64 + x] = colour;
                }
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // The texture is uploaded without mipmaps and made non-readable. The sprite uses a
            // centre pivot at 100 pixels per unit.
            texture.SetPixels(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
        }
        private static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto segment ab and clamps t to 0..1, so points beyond an end measure to
            // that endpoint. For example, p (32.5, 32.5) on (16,16)-(48,48) gives t of about 0.516
            // and a distance of 0.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }
    }
}
