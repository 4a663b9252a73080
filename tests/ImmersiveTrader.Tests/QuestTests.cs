/*
 * Exercises the quest system end to end against a running game: the quest log and the trader's
 * quest, dungeon, contract and cargo pages, a quest's states and steps, deliveries and rewards,
 * the quest items and creatures, the sea orders and the console commands. Every test reaches the
 * game through the shared GameFixture and steps the engine with EngineLoop.Run, so timed behaviour
 * is checked by running enough steps to pass its interval. Most tests begin with Fresh, which
 * wipes quest progress and lifts the player to at least reputation level 1 with midka. Tests that
 * change reputation, global keys, inventory or the player's position put them back at the end,
 * because the "game" collection shares one world between tests.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Quests;
using ImmersiveTrader.Quests.Wyrm;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The quests: the log and the trader's page, a quest's course, the contracts panel, the quest creatures and items, the commands.</summary>
    [Collection("game")]
    public class QuestTests : System.IDisposable
    {
        /// <summary>
        /// Reading this property starts or reuses the one shared game instance; the constructor
        /// discards the value only to force that start before touching the player.
        /// </summary>
        private static GameFixture Game => GameFixture.Game;

        // The quest creatures hit for real: the player is kept from dying of them while the tests look at a quest.
        public QuestTests() { _ = Game; Me.SetGodMode(true); }
        /// <summary>
        /// Turns god mode back off after each test, pairing with the constructor, so no test leaves
        /// the player immune.
        /// </summary>
        public void Dispose() => Me.SetGodMode(false);

        /// <summary>
        /// The local player of the running game; every helper below acts on this player.
        /// </summary>
        private static Player Me => Player.m_localPlayer;
        private static QuestDef Q(string id) => QuestCatalog.Get(id);

        /// <summary>
        /// Counts the named prefab in the player's inventory as the quest code counts it, so tests
        /// see items the way the objectives do.
        /// </summary>
        private static int Count(string prefab) => QuestObjectives.ItemCount(prefab);
        private static void Give(string prefab, int n) => Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), n);
        /// <summary>
        /// Searches inactive children too, and First throws when no button has the name, so a page
        /// that fails to build fails the test at this call.
        /// </summary>
        private static Button Find(string name) => QuestWindow.Root.GetComponentsInChildren<Button>(true).First(b => b.name == name);
        private static string Label(Button b) => b.GetComponentInChildren<Text>(true).text;
        /// <summary>
        /// Holds the key for one engine step and releases it for one more, so a single toggle is
        /// seen as a full press and release.
        /// </summary>
        private static void Press(KeyCode key) { Input.SimulateKey(key, true); EngineLoop.Run(1); Input.SimulateKey(key, false); EngineLoop.Run(1); }

        /// <summary>
        /// Sets the player's midka reputation to exactly points by adding the difference from the
        /// authoritative value. It returns the old value so the caller can restore it: with 10
        /// found and points 4, it adds -6 and returns 10.
        /// </summary>
        private static int Standing(int points)
        {
            int found = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka");
            TraderReputation.Add(Me.GetPlayerID(), "midka", points - found);
            // With steps at 60 a second, as the 60 * 8 wait further down assumes, 200 steps
            // outlast the 3 s cache, so later reads see the new value.
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            return found;
        }

        private static void Fresh()
        {
            // Clears every quest's saved progress before the test builds its own state.
            GameFixture.Game.Run("it quest reset");
            // Keeps a higher standing as it is and raises anything below 4 up to 4. A reputation
            // of 7 stays 7, while 0 becomes 4.
            Standing(System.Math.Max(4, TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka"))); // level 1 at least
        }

        /// <summary>
        /// The J key toggles the log, is ignored while an input field has focus, and the
        /// inventory's info panel gains a button that opens the log.
        /// </summary>
        [Fact]
        public void TheLogOpensOnItsKeyButNotWhileTypingAndFromTheInventoryButton()
        {
            Press(KeyCode.J);
            Assert.True(QuestWindow.IsOpen);
            Press(KeyCode.J);
            Assert.False(QuestWindow.IsOpen);
            var field = new GameObject("Field", typeof(RectTransform));
            field.AddComponent<TMPro.TMP_InputField>();
            // An EventSystem with a TMP input field selected stands for the player typing, which
            // must keep J from toggling the log.
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();
            events.SetSelectedGameObject(field);
            Press(KeyCode.J);
            // Both objects are destroyed before the assertion, so a failing assert still leaves no
            // focused field behind for later tests.
            Object.Destroy(events.gameObject);
            Object.Destroy(field);
            Assert.False(QuestWindow.IsOpen);

            InventoryGui.instance.Show(null);
            // 130 steps pass the 2 s interval at 60 steps a second, so the button has been added
            // before it is looked up.
            EngineLoop.Run(130); // the button is looked for every 2 s
            InventoryGui.instance.m_infoPanel.GetComponentsInChildren<Button>(true).First(b => b.name == "IT_QuestLog").onClick.Invoke();
            // The log must stay open after the inventory hides, so opening it does not depend on
            // the inventory being shown.
            InventoryGui.instance.Hide();
            Assert.True(QuestWindow.IsOpen);
            QuestWindow.Close();
        }

        /// <summary>
        /// A trader object named after the trader id, raised through TraderQuestApi, opens the
        /// quest page. The Accept button's label follows the tab: Accept on quests, Start on
        /// dungeons, then Accept again.
        /// </summary>
        [Fact]
        public void TheTraderOpensHisQuestPageWithItsQuestsAndDungeonsTabs()
        {
            Fresh();
            var go = new GameObject("ImmersiveTrader_midka");
            TraderQuestApi.TryGetTrader("midka", out TraderInfo info);
            // Raise returns true when the quest window took the interaction.
            Assert.True(TraderQuestApi.Raise(new TraderQuestContext(Me, info, go.transform)));
            Assert.True(QuestWindow.IsOpen);
            Assert.Equal("Accept", Label(Find("Accept")));
            Find("PageDungeons").onClick.Invoke();
            Assert.Equal("Start", Label(Find("Accept")));
            Find("PageQuests").onClick.Invoke();
            Assert.Equal("Accept", Label(Find("Accept")));
            QuestWindow.Close();
            Object.Destroy(go);
        }

        /// <summary>
        /// Rows are built only from list entries that own a child named Sub, paired with their
        /// sibling Text. At standing 0 the one such row is the quest still waiting on level 1, with
        /// its requirement as the subtitle.
        /// </summary>
        [Fact]
        public void TheTradersPageListsHisOfferedQuestsThenTheReputationLockedOnesAsWaiting()
        {
            Fresh();
            // The old standing is kept so the last line can restore it.
            int was = Standing(0);
            QuestWindow.Open("midka", "Midka", null, null);
            var rows = QuestWindow.Root.GetComponentsInChildren<Text>().Where(t => t.name == "Sub").Select(t => t.transform.parent.Find("Text").GetComponent<Text>().text + " - " + t.text);
            Assert.Equal(new[] { "For a Darker Day - Requires reputation level 1" }, rows);
            QuestWindow.Close();
            Standing(was);
        }

        /// <summary>
        /// Accepting from the window sets the quest active, stores the state in the player's custom
        /// data and hands out one IT_MidkaSupplies. The gathering step is tracked live: holding the
        /// goods moves it to step 1, and losing two thistles drops it back to step 0.
        /// </summary>
        [Fact]
        public void AQuestIsAcceptedWithItsGiftsAndGatheredThenStepsBackWhenTheGoodsAreGone()
        {
            Fresh();
            // Completing midka_q2 unlocks midka_q3_rudy, the quest under test.
            Game.Run("it quest complete midka_q2");
            QuestDef q = Q("midka_q3_rudy");
            QuestWindow.Open("midka", "Midka", null, q.Id);
            Find("Accept").onClick.Invoke();
            QuestWindow.Close();
            Assert.Equal(QuestState.Active, QuestProgress.GetState(q));
            // Progress is stored in m_customData under a key that ends with the quest id, with
            // "active" as its value.
            Assert.Contains(Me.m_customData, kv => kv.Key.EndsWith("." + q.Id) && kv.Value == "active");
            Assert.Equal(1, Count("IT_MidkaSupplies"));
            Give("Raspberry", 10); Give("Mushroom", 10); Give("Thistle", 2);
            // Twenty steps give the objective tick time to see the new inventory.
            EngineLoop.Run(20);
            Assert.Equal(1, QuestProgress.Step(q)); // gathered: on to Rudy
            Me.GetInventory().RemoveItem("$item_thistle", 2);
            EngineLoop.Run(20);
            Assert.Equal(0, QuestProgress.Step(q)); // the goods gone: back to gathering
            Game.Run("it quest reset");
            // Reset does not take back these handed-over goods, so the test removes them itself.
            Me.GetInventory().RemoveItem("$item_raspberry", 10); Me.GetInventory().RemoveItem("$item_mushroom", 10);
        }

        /// <summary>
        /// Skipping to step 2 makes the quest a delivery. Only rudy_warg takes it, not midka, and
        /// the hand-over strips the supplies and goods from the inventory. TurnIn then marks the
        /// quest done and pays 100 coins and 3 IT_SunflowerSeeds.
        /// </summary>
        [Fact]
        public void ADeliveryIsTakenByItsTraderAndTheTurnInPaysTheRewards()
        {
            Fresh();
            Game.Run("it quest complete midka_q2");
            QuestDef q = Q("midka_q3_rudy");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Give("Raspberry", 10); Give("Mushroom", 10); Give("Thistle", 2);
            QuestProgress.SetStep(q, 2);
            Assert.Null(QuestObjectives.TryDeliver("midka", out _)); // not Midka's to take
            // On success TryDeliver returns the quest that was delivered and fills said with the
            // receiver's line.
            Assert.Same(q, QuestObjectives.TryDeliver("rudy_warg", out string said));
            Assert.False(string.IsNullOrEmpty(said));
            Assert.Equal(0, Count("IT_MidkaSupplies") + Count("Raspberry") + Count("Thistle"));
            // The coin count is read just before TurnIn so the reward shows as an exact
            // difference.
            int coins = Me.GetInventory().CountItems("$item_coins");
            Assert.True(QuestObjectives.TurnIn(q));
            Assert.Equal(QuestState.Done, QuestProgress.GetState(q));
            Assert.Equal(coins + 100, Me.GetInventory().CountItems("$item_coins"));
            Assert.Equal(3, Count("IT_SunflowerSeeds"));
            Game.Run("it quest reset");
        }

        /// <summary>
        /// A quest's own item is handed out on accept, is registered as readable, and is taken by a
        /// trader other than the giver once the delivery step is reached.
        /// </summary>
        [Fact]
        public void AQuestsOwnItemIsGivenOnAcceptAndTakenByTheTraderItGoesTo()
        {
            Fresh();
            Game.Run("it quest complete troldad_05");
            int was = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "troldad");
            // Adding 40 - was sets troldad's standing to exactly 40, and the last line adds was -
            // 40 to undo it.
            TraderReputation.Add(Me.GetPlayerID(), "troldad", 40 - was); // level 4
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            QuestDef q = Q("troldad_06_fish_recipe");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Assert.Equal(1, Count("IT_TroldadRecipe")); // the recipe, readable as a letter
            Assert.True(QuestItems.Readable.ContainsKey("IT_TroldadRecipe"));
            QuestProgress.SetStep(q, 1);
            Assert.Same(q, QuestObjectives.TryDeliver("grimvald", out _));
            Assert.Equal(0, Count("IT_TroldadRecipe"));
            Game.Run("it quest reset");
            TraderReputation.Add(Me.GetPlayerID(), "troldad", was - 40);
        }

        /// <summary>
        /// Using the letter from the inventory opens QuestReader and completes the read step,
        /// moving the quest from 4 to 5, while the letter stays in the inventory for the next
        /// delivery.
        /// </summary>
        [Fact]
        public void AQuestLetterIsReadFromTheInventoryAndItsReadLetterStepIsDone()
        {
            Fresh();
            Game.Run("it quest complete midka_q1");
            QuestDef q = Q("midka_q2_miki");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            QuestProgress.SetStep(q, 4); // Miki's letter picked up: read it
            Give("IT_MikiLetter", 1);
            Me.UseItem(Me.GetInventory(), Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "IT_MikiLetter"), true);
            EngineLoop.Run(20);
            Assert.True(QuestReader.IsOpen);
            Assert.Equal(5, QuestProgress.Step(q));
            Assert.Equal(1, Count("IT_MikiLetter")); // kept for Midka
            QuestReader.Hide();
            Game.Run("it quest reset");
            // Reset leaves these items behind, so the test takes the letter and the gifted
            // supplies itself.
            QuestObjectives.Take("IT_MikiLetter", 1); QuestObjectives.Take("IT_MidkaSupplies", 1);
        }

        /// <summary>
        /// Drives a quest through the state machine: the first quest is Available and the second
        /// Locked, accept makes it Active at step 0, and the step command advances it. Completing
        /// it marks it Done and makes the second quest Available.
        /// </summary>
        [Fact]
        public void AQuestIsAcceptedStepsOnCompletesAndUnlocksTheNext()
        {
            Fresh();
            QuestDef first = Q("midka_q1_supplies"), second = Q("midka_q2_miki");
            Assert.Equal(QuestState.Available, QuestProgress.GetState(first));
            Assert.Equal(QuestState.Locked, QuestProgress.GetState(second));
            Assert.True(QuestProgress.Accept(first, Me.transform.position));
            // The step 0 marker is moved 500 m off, past the 40 to 80 m radius seen in the marker
            // test, so ticks cannot finish the step before the command does.
            QuestProgress.SetVec(first, "c0", new Vector2(Me.transform.position.x + 500f, Me.transform.position.z));
            Assert.Contains("midka_q1_supplies [midka] Active step 0", GameFixture.Game.Run("it list quest"));
            GameFixture.Game.Run("it quest step");
            Assert.Equal(1, QuestProgress.Step(first));
            // The short id midka_q1 is enough for the command to find midka_q1_supplies.
            GameFixture.Game.Run("it quest complete midka_q1");
            Assert.Equal(QuestState.Done, QuestProgress.GetState(first));
            Assert.Equal(QuestState.Available, QuestProgress.GetState(second));
            // Once the quest is done nothing is tracked any more, so the step command has nothing
            // to act on.
            Assert.Contains("No tracked quest.", GameFixture.Game.Run("it quest step"));
        }

        /// <summary>
        /// A quest saved under the drarinor.q. prefix is still read as active when a character
        /// spawns.
        /// </summary>
        [Fact]
        public void AQuestSavedUnderTheOldPrefixIsKeptWhenTheCharacterLoads()
        {
            // The current player is captured first, because the test ends by calling OnSpawned on
            // that player again.
            Player was = Me;
            var go = new GameObject("Player");
            // Unity delays Awake on an inactive object, so ZNetView and Player are both present
            // before either one's Awake runs.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            Player loaded = go.AddComponent<Player>();
            go.SetActive(true);
            loaded.m_customData["drarinor.q." + QuestProgress.Tag + ".midka_q1_supplies"] = "active";
            // OnSpawned runs with the old-prefix key already in custom data, so the spawn is what
            // has to pick it up.
            loaded.OnSpawned(false);
            EngineLoop.Run(20);
            Assert.Equal(QuestState.Active, QuestProgress.GetState(Q("midka_q1_supplies")));
            Object.Destroy(go);
            EngineLoop.Run(1);
            was.OnSpawned(false);
        }

        /// <summary>
        /// The step 0 marker counts only inside its radius. At 80 m off the step stays 0, and at 40
        /// m it moves to 1.
        /// </summary>
        [Fact]
        public void AMarkerStepIsDoneWithinItsRadiusOnly()
        {
            Fresh();
            QuestDef q = Q("midka_q1_supplies");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Vector3 p = Me.transform.position;
            QuestProgress.SetVec(q, "c0", new Vector2(p.x + 80f, p.z));
            // Tick is called directly with step 0, so the check runs at once rather than waiting
            // for the next game update.
            QuestObjectives.Tick(Me, q, 0);
            Assert.Equal(0, QuestProgress.Step(q));
            QuestProgress.SetVec(q, "c0", new Vector2(p.x + 40f, p.z));
            QuestObjectives.Tick(Me, q, 0);
            Assert.Equal(1, QuestProgress.Step(q));
            Game.Run("it quest reset");
        }

        /// <summary>
        /// Step 1 ends when the hiding place at "t" is within sight, which is 25 m passing and 45 m
        /// not. Step 2 ends once the crate is held, and TurnIn completes the quest and takes the
        /// crate.
        /// </summary>
        [Fact]
        public void TheHidingPlaceIsReachedWithinSightAndTheCratePickedUpThenTurnedIn()
        {
            Fresh();
            QuestDef q = Q("midka_q1_supplies");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            QuestProgress.SetStep(q, 1);
            Vector3 p = Me.transform.position;
            QuestProgress.SetVec(q, "t", new Vector2(p.x + 45f, p.z));
            QuestObjectives.Tick(Me, q, 1);
            Assert.Equal(1, QuestProgress.Step(q)); // 45 m: out of sight (30 m)
            QuestProgress.SetVec(q, "t", new Vector2(p.x + 25f, p.z));
            QuestObjectives.Tick(Me, q, 1);
            Assert.Equal(2, QuestProgress.Step(q));
            Give("IT_MidkaSupplies", 1);
            QuestObjectives.Tick(Me, q, 2);
            Assert.Equal(3, QuestProgress.Step(q));
            Assert.True(QuestObjectives.TurnIn(q));
            Assert.Equal(QuestState.Done, QuestProgress.GetState(q));
            Assert.Equal(0, Count("IT_MidkaSupplies"));
            Game.Run("it quest reset");
        }

        /// <summary>
        /// Aborting puts the quest back to Available, stops tracking it and removes its handed-out
        /// supplies. Abort does not complete anything, so midka_q5_ectoplasm stays locked and
        /// Accept refuses it.
        /// </summary>
        [Fact]
        public void AnAbortedQuestIsOfferedAgainUntrackedAndItsItemsArePurged()
        {
            Fresh();
            Game.Run("it quest complete midka_q2");
            QuestDef q = Q("midka_q3_rudy");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Assert.Equal(1, Count("IT_MidkaSupplies"));
            Assert.True(QuestProgress.IsTracked(q));
            QuestProgress.Abort(q);
            // Seventy steps let the purge of the quest's items run before the checks.
            EngineLoop.Run(70);
            Assert.Equal(QuestState.Available, QuestProgress.GetState(q));
            Assert.False(QuestProgress.IsTracked(q));
            Assert.Equal(0, Count("IT_MidkaSupplies"));
            Assert.False(QuestProgress.Accept(Q("midka_q5_ectoplasm"), Me.transform.position)); // still locked
        }

        /// <summary>
        /// The tracked quest's target is shown three ways: an EventArea pin on the minimap at the
        /// target, a single QuestCompass, and its step text on IT_QuestHud. All three go away after
        /// a reset.
        /// </summary>
        [Fact]
        public void TheHudCompassAndMapPinFollowTheTrackedQuest()
        {
            Fresh();
            QuestDef q = Q("midka_q1_supplies");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Vector3 p = Me.transform.position;
            QuestProgress.SetVec(q, "c0", new Vector2(p.x + 300f, p.z));
            EngineLoop.Run(30);
            // m_pins is private, so it is read through reflection. The list is read only once, so
            // the check after the reset relies on pins being removed from this same list.
            var pins = (List<Minimap.PinData>)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);
            // The target lies 300 m east, so the pin's x must fall within 1 m of p.x + 300.
            Assert.Contains(pins, pin => pin.m_type == Minimap.PinType.EventArea && Mathf.Abs(pin.m_pos.x - (p.x + 300f)) < 1f);
            Assert.Single(Object.FindObjectsByType<QuestCompass>(FindObjectsSortMode.None));
            Assert.Contains(GameObject.Find("IT_QuestHud").GetComponentsInChildren<Text>(), t => t.text.Contains("Search for Midka's old hiding place"));
            Game.Run("it quest reset");
            EngineLoop.Run(30);
            Assert.DoesNotContain(pins, pin => pin.m_type == Minimap.PinType.EventArea);
            Assert.Empty(Object.FindObjectsByType<QuestCompass>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// The contracts panel labels its button Take, and at level 1 the contracts page shows the
        /// terms gated behind reputation 2.
        /// </summary>
        [Fact]
        public void TheContractsPanelShowsTheHuntingTasksAndTheSeaContractsWithTheirTerms()
        {
            Fresh();
            int found = Standing(4); // level 1
            Assert.True(QuestWindow.OpenContracts("midka", "Midka", null));
            Assert.Equal("Take", Label(Find("Accept")));
            Find("PageContracts").onClick.Invoke();
            System.Func<string[]> texts = () => QuestWindow.Root.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
            Assert.Contains("Requires reputation 2", texts());
            QuestWindow.Close();
            Standing(found);
        }

        /// <summary>
        /// Taking a hunting task from troldad's page records an active contract in the ledger and
        /// puts an item carrying troldad's contract metadata into the inventory. Cancelling asks
        /// for confirmation first, and only the ConfirmYes press clears the ledger entry.
        /// </summary>
        [Fact]
        public void AHuntingTaskIsTakenFromItsPageAndCancelled()
        {
            Fresh();
            // Counts the active ledger entries of kind "contract" that this player holds with
            // troldad.
            System.Func<int> held = () => MultiplayerIssuedLedger.CountActive(Me.GetPlayerID(), "contract", "troldad");
            Assert.True(QuestWindow.OpenContracts("troldad", "Troldad", null));
            Find("Accept").onClick.Invoke();
            EngineLoop.Run(200); // the order book asks for the new order (every 3 s)
            Assert.Equal(1, held());
            Assert.Contains(Me.GetInventory().GetAllItems(), i => ContractMetadata.TryRead(i, out _, out string trader, out _) && trader == "troldad");
            Find("Abort").onClick.Invoke();
            Assert.Equal("Confirm cancellation", Label(Find("ConfirmYes")));
            Find("ConfirmYes").onClick.Invoke();
            EngineLoop.Run(10);
            Assert.Equal(0, held());
            QuestWindow.Close();
        }

        /// <summary>
        /// Interacting with midka's caravan opens the window on its cargo page, whose button is
        /// labelled Buy. A TraderNpc with the same trader id exists while the caravan is used.
        /// </summary>
        [Fact]
        public void TheCaravanOpensTheCargoPage()
        {
            Fresh();
            var npc = new GameObject("npc").AddComponent<ImmersiveTrader.Components.TraderNpc>();
            npc.TraderId = "midka";
            var caravan = new GameObject("caravan").AddComponent<ImmersiveTrader.Components.TraderCaravan>();
            caravan.TraderId = "midka";
            Assert.True(caravan.Interact(Me, false, false));
            Assert.True(QuestWindow.IsOpen);
            Assert.Equal("Buy", Label(Find("Accept")));
            QuestWindow.Close();
            Object.Destroy(npc.gameObject);
            Object.Destroy(caravan.gameObject);
        }

        /// <summary>
        /// Forty-two quest items are registered, and "it spawn quest 3" drops 27 of them, each as
        /// one pile with the given count: the supplies pile holds 3. A spawned pile carries
        /// QuestMarker and QuestItemTake.
        /// </summary>
        [Fact]
        public void TheQuestItemsAreRegisteredSpawnByCommandAndCarryTheirMarkers()
        {
            Assert.Equal(42, QuestItems.Registered);
            Assert.True(QuestItems.Readable.ContainsKey("IT_MikiLetter"));
            var before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            Assert.Contains("Spawned 27 quest items in front of you.", Game.Run("it spawn quest 3"));
            // Only drops that did not exist before the command are counted, so items already lying
            // in the world do not skew the count.
            var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(before).ToList();
            Assert.Equal(27, drops.Count);
            ItemDrop supplies = drops.Single(d => d.name.StartsWith("IT_MidkaSupplies"));
            Assert.Equal(3, supplies.m_itemData.m_stack);
            Assert.NotNull(supplies.GetComponent<QuestMarker>());
            Assert.NotNull(supplies.GetComponent<QuestItemTake>());
            drops.ForEach(d => Object.Destroy(d.gameObject));
        }

        /// <summary>
        /// Runs each quest and scenery console command once and checks its reply text. These are
        /// status, goto, reset, open, caravan, scenery, the dump commands and ground levelling.
        /// </summary>
        [Fact]
        public void TheQuestCommandsDoTheirJobs()
        {
            Fresh();
            QuestDef q = Q("midka_q1_supplies");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Vector3 home = Me.transform.position;
            // The target is placed 100 m east so the goto reply can be predicted: the coordinates
            // are rounded by F0, giving x + 100 and z.
            QuestProgress.SetVec(q, "t", new Vector2(home.x + 100f, home.z));
            Assert.Contains(Game.Run("it quest status"), l => l.StartsWith("midka_q1_supplies: step 0/4 \"Search for Midka's old hiding place\", target "));
            Assert.Contains("Teleporting to the target of midka_q1_supplies (" + (home.x + 100f).ToString("F0") + ", " + home.z.ToString("F0") + ").", Game.Run("it goto quest midka_q1"));
            // Goto really moves the player, so the test sends them back home before the next
            // commands.
            Me.TeleportTo(home, Me.transform.rotation, true);
            Assert.Contains("Reset midka_q1_supplies (0 quest object(s) removed). Talk to the trader to take it again.", Game.Run("it quest reset midka_q1"));
            Game.Run("it quest open midka");
            Assert.True(QuestWindow.IsOpen);
            QuestWindow.Close();
            // The caravan command needs grelka_03 active, and after Fresh it is not, so only the
            // refusal is checked.
            Assert.Contains("'The Missing Caravan' is not active. Take it from Grelka first (it quest reset grelka_03).", Game.Run("it quest caravan"));
            Assert.Contains("Showing 24 scenery look(s); 'it quest scenery clear' removes them.", Game.Run("it quest scenery all"));
            Assert.Empty(Game.Run("it quest scenery clear"));
            Assert.Contains(Game.Run("it quest dumpui"), l => l.StartsWith("Dumped "));
            Assert.Contains(Game.Run("it quest dumpprefabs Serpent"), l => l.StartsWith("Wrote ") && l.EndsWith("it_prefabs.txt"));
            Assert.Contains("Scenery 'satchel' stands in front of you; the effect appears in a moment. 'it scenery clear' removes it.", Game.Run("it scenery satchel"));
            Assert.Contains("Test scenery removed.", Game.Run("it scenery clear"));
            Assert.Contains(Game.Run("it camps ground 10"), l => l.StartsWith("Ground 10 x 10 m levelled at "));
            Assert.Contains(Game.Run("it camps ground fill 5"), l => l.StartsWith("Ground inside 5 m raised up to "));
        }

        /// <summary>
        /// Each spawn command reports its count. The two stags, three greylings and three single
        /// monsters make 8 new characters, and of those the two Bilewyrms carry WyrmBrain and the
        /// Sea Dragon carries SeaDragonBrain.
        /// </summary>
        [Fact]
        public void TheQuestCreaturesSpawnByCommand()
        {
            var before = Object.FindObjectsByType<Character>(FindObjectsSortMode.None);
            Assert.Contains("Spawned 2 x IT_StoneStag.", Game.Run("it spawn stag 2"));
            Assert.Contains("Spawned 3 x IT_StoneGreyling.", Game.Run("it spawn greyling 3"));
            Assert.Contains("Spawned Bilewyrm (water) 25 m ahead of you.", Game.Run("it spawn bilewyrm"));
            Assert.Contains("Spawned Bilewyrm (air) 25 m ahead of you.", Game.Run("it spawn bilewyrm air"));
            Assert.Contains("Spawned Sea Dragon 25 m ahead of you.", Game.Run("it spawn seadragon"));
            var made = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Except(before).ToList();
            Assert.Equal(8, made.Count);
            Assert.Single(made, c => c.GetComponent<SeaDragonBrain>());
            Assert.Equal(2, made.Count(c => c.GetComponent<WyrmBrain>()));
            made.ForEach(c => Object.Destroy(c.gameObject));
        }

        /// <summary>
        /// A blunt hit of 85 % of maximum health leaves the greyling low, which sets it_stone on
        /// its ZDO. After 480 steps, 8 s at 60 steps a second, the flag is cleared and health
        /// stands at 0.75, checked to two decimals.
        /// </summary>
        [Fact]
        public void TheStoneGreylingTurnsToStoneWhenLowAndMendsToThreeQuarters()
        {
            Fresh();
            var greyling = Object.Instantiate(ZNetScene.instance.GetPrefab("IT_StoneGreyling"), Me.transform.position + Vector3.forward * 30f, Quaternion.identity).GetComponent<Humanoid>();
            // Two steps let the new greyling start up before it is hit.
            EngineLoop.Run(2);
            greyling.ApplyDamage(new HitData { m_damage = { m_blunt = greyling.GetMaxHealth() * 0.85f } }, false, false);
            EngineLoop.Run(10);
            Assert.True(greyling.GetComponent<ZNetView>().GetZDO().GetBool("it_stone"));
            EngineLoop.Run(60 * 8);
            Assert.False(greyling.GetComponent<ZNetView>().GetZDO().GetBool("it_stone"));
            Assert.Equal(0.75f, greyling.GetHealthPercentage(), 2);
            Object.Destroy(greyling.gameObject);
        }

        /// <summary>
        /// Checks each stage of the encounter: nothing boils while the player stays 40 m out, and
        /// standing at the centre for 5 s makes the water boil. After 5 s more three serpents
        /// surface, and once all are dead no more appear.
        /// </summary>
        [Fact]
        public void TheTestEncounterWaitsGathersBoilsFightsAndEnds()
        {
            Assert.Contains("Test encounter 40 m ahead of you: shoal now, then stay within 15 m for 5 s.", Game.Run("it encounter"));
            Vector3 home = Me.transform.position, centre = home + Me.transform.forward * 40f;
            // Only living characters named Serpent count, so the dead ones from the kill below
            // drop out.
            System.Func<List<Character>> serpents = () => Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c.name.StartsWith("Serpent") && !c.IsDead()).ToList();
            EngineLoop.Run(400);
            Assert.Empty(Object.FindObjectsByType<Boil>(FindObjectsSortMode.None)); // waiting, 40 m out
            // Only x and z move to the centre and home.y is kept, so the player is not moved up or
            // down into the water.
            Me.transform.position = new Vector3(centre.x, home.y, centre.z);
            EngineLoop.Run(340);
            Assert.NotEmpty(Object.FindObjectsByType<Boil>(FindObjectsSortMode.None)); // gathered 5 s: the water boils
            EngineLoop.Run(340);
            Assert.Equal(3, serpents().Count); // 5 s more: three serpents surface
            serpents().ForEach(c => c.ApplyDamage(new HitData { m_damage = { m_blunt = 1e6f } }, false, false));
            EngineLoop.Run(600);
            Assert.Empty(serpents()); // all dead: done, nothing more surfaces
            // Puts the player back where the test began, because later tests measure from the
            // player's position.
            Me.transform.position = home;
        }

        /// <summary>
        /// Grimvald's fourth quest needs the Eikthyr global key, level 2 (12 points) and the third
        /// quest done. With the target set at the player's feet and the step at 1, the water boils
        /// and a sea dragon and a serpent surface, moving the step to 2. Killing both moves it to
        /// 3, with outcome "killed".
        /// </summary>
        [Fact]
        public void TheBrinewyrmSurfacesWithTheSeaDragonAndTheQuestMovesOnWhenBothDie()
        {
            Fresh();
            bool was = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr"); // Grimvald waits for Eikthyr
            int found = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "grimvald");
            TraderReputation.Add(Me.GetPlayerID(), "grimvald", 12 - found); // the fourth quest asks for level 2
            EngineLoop.Run(200);
            Game.Run("it quest complete grimvald_q3_shoal");
            QuestDef q = Q("grimvald_q4_brinewyrm");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            // Setting the target to the player's own position puts them already at the spot, so
            // the waiting stage can start at once.
            QuestProgress.SetVec(q, "t", new Vector2(Me.transform.position.x, Me.transform.position.z));
            QuestProgress.SetStep(q, 1); // waiting at the spot
            EngineLoop.Run(720);
            Assert.Equal(2, QuestProgress.Step(q)); // the water boiled, the monsters are up: now kill them
            var monsters = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => !c.IsDead() && (c.name.StartsWith("IT_SeaDragon") || c.name.StartsWith("Serpent"))).ToList();
            Assert.Single(monsters, c => c.GetComponent<SeaDragonBrain>());
            Assert.Equal(2, monsters.Count);
            monsters.ForEach(c => c.ApplyDamage(new HitData { m_damage = { m_blunt = 1e6f } }, false, false));
            EngineLoop.Run(300);
            Assert.Equal(3, QuestProgress.Step(q));
            Assert.Equal("killed", QuestProgress.Var(q, "outcome"));
            Game.Run("it quest reset");
            TraderReputation.Add(Me.GetPlayerID(), "grimvald", found - 12);
            // The global key is removed only if this test set it, so a world where Eikthyr was
            // already beaten keeps the key.
            if (!was) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
        }

        /// <summary>
        /// Commands called without arguments, or with arguments they do not take, such as 11 for
        /// spawn quest or 70 for ground, answer with their help or usage text instead of acting.
        /// </summary>
        [Fact]
        public void TheCommandsAnswerWithTheirUsage()
        {
            Assert.Contains(QuestSpawn.Help, GameFixture.Game.Run("it spawn quest 11"));
            Assert.Contains("Usage: it goto quest <quest>   (ids: it check quest)", GameFixture.Game.Run("it goto quest"));
            Assert.Contains("No quest matches 'nosuch'.", GameFixture.Game.Run("it goto quest nosuch"));
            Assert.Contains(GroundTools.Help, GameFixture.Game.Run("it camps ground 70"));
            Assert.Contains(GameFixture.Game.Run("it scenery list"), l => l.StartsWith("it scenery <name> puts the object in front of you"));
            Assert.Contains("The list of the quests: it list quest", GameFixture.Game.Run("it quest"));
            Assert.Contains(GameFixture.Game.Run("it content"), l => l.StartsWith("Content check: "));
        }

        /// <summary>
        /// A sea order's key joins "it", the player id, the trader, the job's number (3 for Den)
        /// and the whole seconds of Taken, so 1234.7 becomes 1234. Last is 2 for Den and 3 for
        /// Package.
        /// </summary>
        [Fact]
        public void SeaOrdersKeyTheirSlotAndKeepWaterSpotsApart()
        {
            var order = new SeaOrder { TraderId = "grimvald", Job = SeaJob.Den, Taken = 1234.7 };
            Assert.Equal("it:" + Me.GetPlayerID() + ":grimvald:3:1234", order.Key(Me));
            Assert.Equal(2, order.Last);
            Assert.Equal(3, new SeaOrder { Job = SeaJob.Package }.Last);
            var spots = new System.Collections.Generic.List<Vector3> { new Vector3(0f, 30f, 0f) };
            // Near is true for the spot at the origin, about 566 m away, and false at (500, 0,
            // 500), about 707 m away, against a 600 m distance.
            Assert.True(WaterSpots.Near(spots, new Vector3(400f, 0f, 400f), 600f));
            Assert.False(WaterSpots.Near(spots, new Vector3(500f, 0f, 500f), 600f));
            // The encounter stages are ordered so that Fight compares at or above Boiling.
            Assert.True(EncounterSite.Stage.Fight >= EncounterSite.Stage.Boiling);
        }
    }
}
