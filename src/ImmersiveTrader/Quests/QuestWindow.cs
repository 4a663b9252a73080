using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using ImmersiveTrader.Models;

namespace ImmersiveTrader.Quests
{
    // The trader's quest ledger. A large parchment half pages, as opposed to a list. Left: the
    // trader, the standing, and the quests on offer. Right: the one picked open, its story, how
    // far along it is, and what it pays.
    internal static partial class QuestWindow
    {
        // Cargo mode. The same window, reused for the bring-it errand: the cargo on the left,
        // the traders it can go to on the right, and a map between the two places.
        private static bool cargoMode;
        private static Vector3 cargoOrigin;
        private static TreasureDefinition chosenCargo;

        // Page tabs, keyed to what the book is open at. The cargo page is its own, since Cargo
        // has no tab of its own. Tallies sit under the closed tabs.
        private static Button pageCargo;
        private static Image pageCargoFace;
        private static GameObject pageCargoFrame;
        private static BookTab pageCargoBook;
        private static Image cargoTraderBox;
        private static Image cargoMapBox;
        private static ScrollRect cargoTraderScroll;
        private static RectTransform cargoTraderList;
        private static RectTransform mapArea;
        private static RectTransform mapPinHere;
        private static RectTransform mapPinThere;
        private static RectTransform mapRope;
        private static RawImage cargoMap;
        private static Text mapNameHere;
        private static Text mapNameThere;
        private static bool mapMaterialMade;
        private static bool inCargo;
        private static float nextCargoRefresh;
        private static int cargoRedraws;
        private const float TradersW = 164f;
        private const float PaneH = 292f;

        // The map, shown flat from above and scaled to fit, never panned. The spot you are at
        // and the destination marked on it, with a line between.
        private const float MapX = 482f;
        private const float MapW = 350f;

        // What handing it in is worth.
        private const int CargoPrice = 10;
        // The level that cargo and the other traders are open at.
        private const int ListLevel = 0;
        private const int MapLevel = 3;
        private const int PayLevel = 4;
        private const float CarryH = 24f;
        private static Text cargoCarry;
        private static Texture2D ownMap;
        private static bool ownMapWarned;
        private static bool contractMode;
        private static bool boardMode;
        private static int contractPage;
        private static TraderActivityDefinition chosenContract;
        private static Button pageHunt;
        private static Button pageContracts;

        private static Button tracking;
        private static Text trackingLabel;
        private const float TrackW = 150f;
        private const float TrackH = 28f;
        private static Image pageHuntFace;
        private static Image pageContractsFace;
        private static GameObject pageHuntFrame;
        private static GameObject pageContractsFrame;
        private static BookTab pageHuntBook;
        private static BookTab pageContractsBook;
        private static RectTransform contractInfo;
        private static RectTransform contractBody;
        private static Text infoKill;
        private static Text infoCooldown;
        private static Text infoCooldownTag;
        private static TMPro.TextMeshProUGUI infoCutStars;
        private static Text infoCutText;
        private static GameObject confirmRoot;
        private static Text confirmTitle;
        private static Text confirmText;
        private static Text confirmYesLabel;
        private static Text confirmNoLabel;
        private static Button confirmYes;
        private static Button confirmNo;
        private static MultiplayerIssuedLedger.Order confirmOrder;
        private static float nextContractRefresh;
        private static float burstUntil;
        private static float nextCooldownAsk;
        private static bool inContracts;
        private const float ContractInfoH = 88f;
        private const float GainLift = 20f;
        private const int HuntIndex = 0;
        private const int ContractsIndex = 1;
        private const int WeakLevel = 2;
        private const int AttackLevel = 3;
        private const int LootLevel = 4;
        private static Sprite padlockSprite;

        // Dungeons aside, a quest is a person's story, not a chart of its finer details. The
        // portrait and its bracket leave room for a wide run of rewards in a row under them.
        private const float PortraitSide = 150f;
        private const float LootSide = 68f;
        private const float LootGap = 6f;
        private const float BodyWidth = 486f;

        private const float StoryRowH = 82f;
        private const float ScrollCellW = 100f;
        private static RectTransform storyRow;
        private static RectTransform storyCells;
        private static ScrollRect storyRowScroll;
        private static RectTransform stepRows;
        private const int RewardSlots = 7;
        private const float RightX = 310f;
        private const float RightW = 522f;
        private const float StoryTop = 138f;

        private const float StripBottom = 430f;

        // The standing's two rows and the rule between. The tag column a step's text starts
        // after, so the wrapped lines of a step line up under its first.
        private const float TagW = 96f;
        private const float LineH = 20f;
        private static GameObject root;
        private static Text windowTitle;
        private static Text header;
        private static Text titleText;
        private static Text stateText;
        private static Text descText;
        private static Text repText;
        private static Text repPoints;
        private static Text stepTag;
        private static Text stepText;
        private static ScrollRect listScroll;
        private static ScrollRect logScroll;
        private static RectTransform logList;
        private static bool logMode;
        private static RectTransform list;
        private static RectTransform content;
        private static RectTransform rewardRow;
        private static RectTransform storyBox;
        private static RectTransform strip;
        private static RectTransform repFill;
        private static RectTransform stripRule;
        private static RectTransform needTag;
        private static RectTransform needRow;
        private const string ColdHint = "Protection against the cold";
        private static ScrollRect descScroll;
        private static Button acceptButton;
        private static Button abortButton;
        private static Text noRoomText;
        private static QuestDef roomQuest;
        private static bool noRoomSaid;
        private static float nextRoom;
        private static Text acceptLabel;
        private static Text abortLabel;
        private static string traderId;
        private static string traderName;
        private static QuestDef selected;
        // When the standing is next re-read while the window is open.
        private static float nextStanding;
        private static bool dungeonMode;
        private static Button pageQuests;
        private static Button pageDungeons;
        private static Image pageQuestsFace;
        private static Image pageDungeonsFace;
        private static GameObject pageQuestsFrame;
        private static GameObject pageDungeonsFrame;
        private static GameObject pageLine;    //the light line each tab sits above
        private static BookTab pageQuestsBook;
        private static BookTab pageDungeonsBook;
        private static Text pageLabel;
        private static GameObject pageBar;     //the gap's bar, between the two open tabs

        private const float PageW = 66f;           //a page tab's width, open and shut alike
        private const float PageOpenH = 56f;       //how high an open page tab stands
        private const float PageShutH = 38f;       //how high a shut one stands
        private const float PageLineY = 80f;       //the line's height above the content area
        private const float PageBarH = 38f;        //the bar's height in the gap
        private const float PageX0 = 34f;          //the books' first left edge
        private const float PageBarLen = 140f;     //the bar in the gap, sized for the longer pair

        private static TMPro.TextMeshProUGUI headerStars;
        private static Image repBar;

        private static Font headerFont;

        // The under-tab 2x2 tally, shared by Quests and Dungeons.
        private static Text tallyContracts;
        private static Text tallyCargo;
        private static Text tallyNew;
        private static RectTransform dungeonInfo;
        private static Text durationText;
        private static Text bossText;
        private static Text rewardText;
        private static Text monstersText;
        private static Text dungeonRepText;
        private static Text statusText;
        private static TMPro.TextMeshProUGUI dungeonRepStars;

        private static TMPro.TextMeshProUGUI bossStars;
        private static Button[] levelButtons;
        private static Image[] levelFaces;
        private static GameObject[] levelFrames;
        private static Text[] levelLabels;
        private static Image[][] levelSkulls;
        private static TraderDungeon chosenDungeon;
        private static TraderDungeon levelFor;                 //which dungeon the levels are drawn for
        private static int chosenLevel;
        private const float InfoRowH = 26f;
        private const float PickerH = 46f;
        private const float LevelW = 104f;

        internal static Transform Anchor;

        // The ledger's own width, what its sub-panels are laid out against.
        internal const float BaseW = 860f;
        internal const float WindowH = 560f;

        private static Sprite questTabIcon;
        private static Sprite skull;
        private static SeaJob seaChosen;
        private static SeaJob? seaConfirm;

        // Opens the back of the card into the place cargo is set.
        // id is the trader who will send it, name is what the player knows them as, and
        // origin is where the player was standing when they asked, so the map's dot on that
        // side is them and not a guess.
        internal static bool OpenCargo(string id, string name, Transform anchor,
                                       Vector3 origin)
        {
            // Nothing is reset or built when there is no local player, no GUI front layer, or the
            // game runs headless; the caller gets false and the window stays as it was.
            if (!Player.m_localPlayer || GUIManager.CustomGUIFront == null
                || GUIManager.IsHeadless()) return false;
            // Every other mode is cleared before cargoMode is set, so Refresh sees cargo as the
            // only mode that is on.
            logMode = false;
            dungeonMode = false;
            chosenDungeon = null;
            levelFor = null;
            contractMode = false;
            boardMode = false;
            cargoMode = true;
            // With inCargo false, the first RefreshCargo counts as a fresh open: the list scrolls
            // to the top and does not restore the saved position.
            inCargo = false;
            cargoRedraws = 0;
            chosenCargo = null;
            // An empty chosenTarget matches no destination, so EnsureTarget always picks a new one
            // on the first refresh.
            chosenTarget = "";
            cargoOrigin = origin;
            traderId = id;
            traderName = name;
            Anchor = anchor;
            selected = null;

            // The window is built once, on first open, and reused on every later open.
            if (!root) Build();
            root.SetActive(true);

            // The window's own size: how far the ledger reaches, for every page, whatever is on it.
            root.transform.localScale = Vector3.one * QuestUi.Scale();
            // Game input stays blocked while the window is open, so clicks and keys do not reach
            // the player too.
            GUIManager.BlockInput(true);
            // Free the cursor too, so the player can click while reading.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            ItBridge.AskForCamps();

            OrderBook.AskSoon();

            // From the moment it opens, then for a short burst afterwards, so that data which
            // arrives a little later still makes it to the screen.
            nextCooldownAsk = 0f;
            // Refreshes keep coming for three seconds after opening; opened at 100.0 unscaled
            // seconds, the burst runs until 103.0. Unscaled time keeps this going while the game
            // is paused or slowed.
            burstUntil = Time.unscaledTime + 3f;
            Refresh();
            return true;
        }

        // The Cargo tab's picture, taken from the game's own sheet of them. Failing that, the
        // first cargo's drawing, and failing that the quest tab's.
        private static Sprite CargoTabIcon()
        {
            // The fallbacks run in order: the named sheet icon, then the first registered cargo's
            // icon, then the quest tab's icon. A throw from the registry or the icon lookup drops
            // straight to the last one.
            var own = TabIcon("TabCargo");
            if (own != null) return own;
            try
            {
                var first = TreasureRegistry.Treasures.FirstOrDefault();
                var thing = first != null ? CargoPresentation.IconFor(first.Id, first.DisplayName) : null;
                if (thing != null) return thing;
            }
            catch (Exception) {}
            return QuestTabIcon();
        }

        private static string ShortName(TraderDefinition t)
        {
            // This one trader id always gets a fixed short name. Any other trader gets the first
            // word of its translated name, so "Anna Smith" gives "Anna". A name with no space, or
            // one that starts with a space (gap 0), is returned whole.
            if (t.Id == "spalony_zenek") return "Zenek";
            var whole = Tr.T(t.Name);
            var gap = whole.IndexOf(' ');
            return gap > 0 ? whole.Substring(0, gap) : whole;
        }

        // The Cargo tab, made once and kept in the window, beside the two of its book, with
        // the trader list on the left and the map on the right. All of it starts hidden.
        private static void BuildCargo(Transform b)
        {
            var axis = new Vector2(0.5f, 0.5f);

            // The click action is empty, so pressing the cargo tab does nothing; it is only there
            // to show which page is open.
            pageCargo = PageTab("PageCargo", b, TabX(0), false, CargoTabIcon(), out pageCargoFace, out pageCargoFrame, out pageCargoBook, () => {});
            pageCargo.gameObject.SetActive(false);

            // A line above the two panes, saying what the page is for.
            cargoCarry = QuestUi.Label("CargoCarry", b, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(312f, -138f), new Vector2(518f, 22f), 16, QuestUi.Body,
                TextAnchor.MiddleLeft, true);
            cargoCarry.text = Tr.T("Carry the cargo to another trader.");
            cargoCarry.gameObject.SetActive(false);

            // The one who will have it, and where to take it. Same box as the contract traders.
            cargoTraderBox = QuestSkin.Inset("CargoTraders", b, new Vector2(RightX, -162f),
                new Vector2(TradersW, PaneH - 44f), 0.5f);
            cargoTraderScroll = QuestUi.Scroll("CargoTraderList", cargoTraderBox.transform,
                Vector2.zero, Vector2.zero, out cargoTraderList, 2f);
            QuestUi.Stretch((RectTransform)cargoTraderScroll.transform, 3f);
            cargoTraderScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            cargoTraderScroll.scrollSensitivity = 150f;
            cargoTraderBox.gameObject.SetActive(false);

            // The map. Not a moving camera: the world drawn once from above and scaled to
            // fit, the two places on it with a line between.
            cargoMapBox = QuestSkin.Inset("CargoMap", b, new Vector2(MapX, -162f), new Vector2(MapW, PaneH - 44f), 0.6f);
            mapArea = QuestUi.Rect("MapArea", cargoMapBox.transform, axis, axis, Vector2.zero, Vector2.zero);
            QuestUi.Stretch(mapArea, 3f);
            // The mask clips the pins, names and rope to the map area, so a pin near an edge is
            // cut off and never drawn over the frame.
            mapArea.gameObject.AddComponent<RectMask2D>();
            cargoMap = QuestUi.Rect("Map", mapArea, axis, axis, Vector2.zero, Vector2.zero)
                .gameObject.AddComponent<RawImage>();
            QuestUi.Stretch(cargoMap.rectTransform, 0f);
            cargoMap.raycastTarget = false;
            // The map image stays hidden until it has something to show; the pins and rope are
            // hidden too, and each is shown on its own.
            cargoMap.gameObject.SetActive(false);
            mapRope = QuestUi.Rect("Rope", mapArea, axis, axis, Vector2.zero, new Vector2(10, 12));
            var rope = mapRope.gameObject.AddComponent<Image>();
            rope.raycastTarget = false;
            // With no braided sprite, the rope is a plain orange bar instead of a tinted line.
            var dash = QuestSkin.Named("BraidLineHorisontalMedium");
            if (dash != null)
            {
                rope.sprite = dash;
                rope.color = new Color(1f, 0.92f, 0.78f, 1f);
            }
            else rope.color = new Color(0.85f, 0.62f, 0.3f, 1f);
            mapRope.gameObject.SetActive(false);
            mapPinHere = MapPin("PinHere");
            mapPinThere = MapPin("PinThere");

            // Each place's name, set just under its pin and shown with it, so the map says which
            // is which and not only that there are two.
            mapNameHere = QuestUi.Label("NameHere", mapArea, axis, axis, Vector2.zero,
                new Vector2(200, 28), 19, QuestUi.Body, TextAnchor.MiddleCenter, true);
            mapNameThere = QuestUi.Label("NameThere", mapArea, axis, axis, Vector2.zero,
                new Vector2(200, 28), 19, QuestUi.Title, TextAnchor.MiddleCenter, true);
            mapNameHere.gameObject.SetActive(false);
            mapNameThere.gameObject.SetActive(false);

            cargoMapBox.gameObject.SetActive(false);
        }

        // One place's pin on the flattened map. The icon is the one the traders wear on the
        // minimap, so this pin and the one on the minimap read as the same place.
        private static RectTransform MapPin(string name)
        {
            var axis = new Vector2(0.5f, 0.5f);
            var pin = QuestUi.Rect(name, mapArea, axis, axis, Vector2.zero, new Vector2(56, 56));
            var img = pin.gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            Sprite s = null;

            // The trader's own map icon, and a plain coloured pin when there is none.
            try { if (Minimap.instance != null) s = ImmersiveTrader.Patches.TraderMapIcon.For(Minimap.instance); }
            catch (Exception) {}
            if (s != null)
            {
                img.sprite = s;
                img.preserveAspect = true;
            }
            else img.color = new Color(1f, 0.82f, 0.25f, 1f);
            pin.gameObject.SetActive(false);
            return pin;
        }

        // Leaves cargo mode. The page controls go too, since on their own they would stand
        // where the hunt and contracts tabs are. If a cargo was chosen it is still there the
        // next time the page is opened.
        private static void HideCargo()
        {
            inCargo = false;
            if (pageCargo != null) pageCargo.gameObject.SetActive(false);
            if (cargoTraderBox != null) cargoTraderBox.gameObject.SetActive(false);
            if (cargoMapBox != null) cargoMapBox.gameObject.SetActive(false);
            if (cargoCarry != null) cargoCarry.gameObject.SetActive(false);
        }

        private static void SaveCargoScroll()
        {
            // Positions are saved only while the cargo page is actually showing, so leaving some
            // other page never overwrites them.
            if (!inCargo || listScroll == null || cargoTraderScroll == null) return;
            savedList = listScroll.verticalNormalizedPosition;
            savedTraders = cargoTraderScroll.verticalNormalizedPosition;
        }

        // Draws a notice at a spot on the given parent: the title, and under it the lock mark
        // for the level it needs.
        private static void ShutNotice(Transform parent, string title, int need, Vector2 at)
        {
            var a = new Vector2(0f, 1f);
            var label = QuestUi.Label("Note", parent, a, a, at, new Vector2(240f, 22f),
                15, QuestUi.Orange, TextAnchor.UpperLeft, false);
            label.text = title;
            LockMark(QuestUi.Rect("Note", parent, a, a, new Vector2(at.x, at.y - InfoRowH),
                new Vector2(240f, CarryH)), Vector2.zero, need);
        }

        private static void ClearNotes(Transform parent)
        {
            // The loop runs backwards because children are removed as it goes. Counting up would
            // skip the child that moves into each freed index.
            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                if (child.name != "Note") continue;
                // Destroy only takes effect at the end of the frame. Detaching first means
                // childCount and any layout rebuilt this frame no longer see the note.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        // Where one cargo stands with this player: its issued order, whether it is carried,
        // and how long until it is available again.
        private static CInfo CargoCheck(Player player, TreasureDefinition c)
        {
            var info = new CInfo();
            var held = MultiplayerNetwork.CarriedOrderTokens(player);
            foreach (var o in OrderBook.All)
            {
                // Only the first order for this trader, kind and cargo counts; any later matches
                // are ignored.
                if (o.Kind != "cargo" || o.Trader != traderId || o.Subject != c.Id) continue;
                info.Order = o;
                break;
            }
            // A carried item counts only when it is this cargo, came from this trader, and belongs
            // to this player under its contract.
            var carried = InventoryTreasureService.GetCarried(player).Any(x =>
                x.TreasureId == c.Id && x.SourceTraderId == traderId && ItemOwnership.IsContractOwner(x.Item, player));
            info.Cooldown = CooldownQuiet(player, traderId, "cargo", c.Id);
            // The states are checked in a fixed order. An issued order is Held if its token or an
            // owned item is carried, and Lost otherwise. With no order, a carried item still gives
            // Held. After that, any cooldown above zero gives Wait, and only zero gives Available.
            if (info.Order != null) info.State = held.Contains(info.Order.Token) || carried ? CState.Held
                : CState.Lost;
            else if (carried)       info.State = CState.Held;
            else if (info.Cooldown > 0) info.State = CState.Wait;
            else                    info.State = CState.Available;
            return info;
        }

        // The words for where a cargo stands.
        private static string CargoWords(CInfo info)
        {
            switch (info.State)
            {
                case CState.Held: return Tr.T("In your backpack");
                case CState.Lost: return Tr.T("Taken - not in your backpack");
                case CState.Wait:
                    // The plural ending follows the count: 1 gives "day" and 3 gives "days".
                    return Tr.F("Available in {0} Valheim day{1}", info.Cooldown, info.Cooldown == 1 ? "" : "s");
                default: return Tr.T("10 coins");
            }
        }

        private static List<TraderDefinition> Destinations(TreasureDefinition c)
        {
            // Legendary traders and this trader are left out. A cargo with no matching reward at
            // any trader gives an empty list. The order is by biome tier, then by name, so the
            // list reads the same on every refresh.
            return TraderRegistry.Traders
                .Where(t => !t.IsLegendary && t.Id != traderId)
                .Where(t => RewardRegistry.Rewards.Any(r => r.TraderId == t.Id && r.TreasureId == c.Id))
                .OrderBy(t => t.BiomeTier).ThenBy(t => t.Name)
                .ToList();
        }

        // Whether a destination counts as found for paying and for showing.
        private static bool IsFound(string id)
        {
            return StandingOf(id) != Standing.NotFound;
        }

        private static bool PaysNow(Player player, TraderDefinition t)
        {
            return ProgressionGate.IsRewardTierUnlocked(player, t.BiomeTier);
        }

        // A position as the map means it, which only has the two dimensions that lie flat on
        // it.
        private static Vector2 XZ(Vector3 v)
        {
            return new Vector2(v.x, v.z);
        }

        // The level the cargo page is open at: the player's reputation with this trader.
        private static int CargoLevel(Player player)
        {
            // The page is opened at the player's reputation level with this trader, not at a level
            // stored on the window.
            return TraderReputation.GetLevel(player, traderId);
        }

        // Keeps the chosen destination one that is still there to take the cargo to. Found and
        // paying is first when there is one, then any that is found, then the first of all,
        // so there is always something the map can go to.
        private static void EnsureTarget(Player player, List<TraderDefinition> destinations)
        {
            // A target that is still among the destinations is kept as chosen.
            if (destinations.Any(t => t.Id == chosenTarget)) return;
            // When no destination exists at all, the target becomes "", and the map has nothing to
            // point at.
            chosenTarget = (destinations.FirstOrDefault(t => IsFound(t.Id) && PaysNow(player, t))
                            ?? destinations.FirstOrDefault(t => IsFound(t.Id))
                            ?? destinations.FirstOrDefault())?.Id ?? "";
        }

        // The left column of cargo mode, as one string, so a redraw can be kept off when
        // what is on it has not changed.
        private static string CargoLeftSignature()
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(traderId)) return "";
            var sb = new System.Text.StringBuilder();
            // Fields are joined with '|' and each cargo ends with ';', so "2|c1|t3|5|0:0:;" is
            // level 2, cargo c1, target t3, five orders, and one Available cargo with no token.
            // The order count is included so that adding or removing any order forces a redraw.
            sb.Append(CargoLevel(player))
              .Append('|').Append(chosenCargo?.Id).Append('|').Append(chosenTarget)
              .Append('|').Append(OrderBook.All.Count).Append('|');
            // Each cargo adds its state number, its cooldown and its order token; a missing token
            // adds nothing between ':' and ';'.
            foreach (var cargo in TreasureRegistry.GetForTrader(traderId))
            {
                var info = CargoCheck(player, cargo);
                sb.Append((int)info.State).Append(':').Append(info.Cooldown).Append(':')
                  .Append(info.Order?.Token).Append(';');
            }
            return sb.ToString();
        }

        // Everything the right half of cargo mode is drawn from: the trader's standing,
        // the chosen cargo, and where each destination stands now. A redraw that would
        // build the same map again is skipped.
        private static string CargoRightSignature()
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(traderId)) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(CargoLevel(player))
              .Append('|').Append(chosenCargo?.Id).Append('|').Append(chosenTarget).Append('|');
            if (chosenCargo != null)
                foreach (var t in Destinations(chosenCargo))
                    sb.Append(IsFound(t.Id) ? 'f' : 'n')
                      .Append(PaysNow(player, t) ? 'o' : 'l')
                      .Append(ItBridge.TryTraderPosition(t.Id, out _) ? 'p' : '-');
            return sb.ToString();
        }

        // Where two texts first differ, for reading the log.
        private static string FirstDifference(string before, string after)
        {
            int i = 0;
            // Cut shows up to 40 characters, starting 12 before the difference, so a difference at
            // 30 shows characters 18 to 57. Since i never passes the shorter text's length, the
            // start is always inside both texts.
            string Cut(string s)
            {
                var from = Math.Max(0, i - 12);
                return s.Substring(from, Math.Min(s.Length - from, 40));
            }
            while (i < before.Length && i < after.Length && before[i] == after[i]) i++;
            return "at " + i + ": '" + Cut(before) + "' -> '" + Cut(after) + "'";
        }

        // Cargo mode: the trader who will have the cargo, then the map and the places it
        // can go. Two columns with strips between them, the way the quest page is built.
        // A cargo is nothing you earn standing for, so the levels, the goals and the warmth
        // line are all out of the way.
        private static void RefreshCargo()
        {
            var player = Player.m_localPlayer;
            var trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == traderId);
            // HideContracts clears inCargo, and the value is put back straight after, because the
            // scroll restore below depends on it.
            var keepCargo = inCargo;
            HideContracts();
            inCargo = keepCargo;
            int level = CargoLevel(player);
            // The window title is hidden because the open tab's label names the page.
            windowTitle.gameObject.SetActive(false);    //the card's own pages say which face is out
            pageQuests.gameObject.SetActive(false);      //one tab at a time while a book is open
            pageDungeons.gameObject.SetActive(false);
            ExtraTabs(false, -1);
            pageCargo.gameObject.SetActive(true);
            PageTabLook(pageCargo, pageCargoBook, true);
            SetTabX(pageCargo, TabX(0));                 //the only tab the cargo page ever has
            pageLine.SetActive(true);
            pageBar.SetActive(true);
            pageLabel.text = Tr.T("Cargo");
            AdjustBar(true);
            // AdjustBar sets the gap's length from its anchor and size, not its place, which
            // it leaves as it last was, so the place is set here.
            var gapBar = (RectTransform)pageBar.transform;
            // TabX(0) is the same spot the cargo tab is placed at, so the bar lines up under the
            // tab.
            gapBar.anchoredPosition = new Vector2(TabX(0), gapBar.anchoredPosition.y);
            PlaceHead(true);
            ShowStanding();

            strip.gameObject.SetActive(false);
            dungeonInfo.gameObject.SetActive(false);
            descScroll.gameObject.SetActive(false);
            logScroll.gameObject.SetActive(false);
            descText.gameObject.SetActive(false);
            rewardRow.gameObject.SetActive(true);
            rewardRow.anchoredPosition = new Vector2(RightX, -416f);
            abortButton.gameObject.SetActive(true);
            acceptButton.gameObject.SetActive(true);

            // The cargos the trader has a way with, with one chosen. Chosen is kept across
            // refreshes so the map stays where it was put.
            var cargos = TreasureRegistry.GetForTrader(traderId).ToList();
            // A cargo is kept until the trader no longer lists it; then the first one is chosen,
            // or null when the trader has none, and the destinations are empty.
            if (chosenCargo == null || !cargos.Contains(chosenCargo))
                chosenCargo = cargos.FirstOrDefault();
            var destinations = chosenCargo != null ? Destinations(chosenCargo) : new List<TraderDefinition>();
            EnsureTarget(player, destinations);

            cargoTraderBox.gameObject.SetActive(true);
            cargoMapBox.gameObject.SetActive(true);

            bool knows = level >= 0;           // which is always yes, from 0 up

            foreach (var cargo in cargos)
                AddCargoRow(cargo, player, knows);

            DrawCargoRight(player, trader, level, destinations);

            // The first rebuild measures the list. Changing the viewport's right edge for the
            // scrollbar changes the width the rows wrap to, so the list is rebuilt again with the
            // final width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            // The half-pixel margin stops rounding from showing a scrollbar on a list that only
            // just fits.
            bool spill = list.rect.height > ((RectTransform)listScroll.transform).rect.height + 0.5f;
            listScroll.viewport.offsetMax = new Vector2(spill ? -9f : 0f, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);

            bool staying = inCargo;               // the same cargo screen coming back, only redrawn at rest
            inCargo = true;
            // 1 is the top of a vertical ScrollRect. A redraw of the same page restores the saved
            // spot, clamped to 0..1; a fresh open starts at the top.
            listScroll.verticalNormalizedPosition = staying
                ? Mathf.Clamp01(savedList) : 1f;
            FinishCargoRight(staying);
            // The signature is stored only after the page is fully drawn, so a later refresh
            // compares against what is really on screen.
            cargoLeftSig = CargoLeftSignature();
        }
    }
}
