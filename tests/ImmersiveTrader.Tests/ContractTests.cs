/*
 * Runs the trader contract system inside the shared game fixture. Hunting tasks are issued to the
 * local player, finished by scripted kills and handed in at the trader, at Midka's notice board
 * window, at its radial wheel and at the legendary trader's moving site. Shipments are bought from
 * one trader and paid for by another, and the tests also cover expiry, the order stash, scroll
 * ownership, the handshake passport and cooldown resets. The "game" collection shares one world,
 * so reputation, coins, custom data and global keys changed here carry into later tests. Tests
 * therefore restore what they change and move the player back home, and they run a few engine
 * frames after each action before asserting.
 */
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using ImmersiveTrader.Quests;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>Hunting tasks, shipments, owners, passports and cooldown resets, each through the server's messages.</summary>
    [Collection("game")]
    public class ContractTests
    {
        private static GameFixture Game => GameFixture.Game;

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// The id under which reputation, ledger counts and cooldowns are looked up for the local
        /// player.
        /// </summary>
        private static long MyId => Me.GetPlayerID();
        /// <summary>
        /// First throws when no registered trader has the id, so a misspelt id fails the test at
        /// once.
        /// </summary>
        private static TraderDefinition Trader(string id) => TraderRegistry.Traders.First(t => t.Id == id);

        /// <summary>
        /// Reading Game makes sure the shared fixture is up before any test body touches the
        /// player.
        /// </summary>
        public ContractTests() { _ = Game; }

        /// <summary>
        /// Returns null when no inventory item carries contract metadata for the task, which is how
        /// the tests see that a hand-in or an expiry removed the scroll.
        /// </summary>
        private static ItemDrop.ItemData Scroll(string taskId) => Me.GetInventory().GetAllItems()
            .FirstOrDefault(i => ContractMetadata.TryRead(i, out string id, out _, out _) && id == taskId);

        private static TraderActivityDefinition Take(string trader, int index = 0)
        {
            // Composite targets are skipped so the task's TargetPrefab can go straight to Kill,
            // and index picks among the remaining tasks in registry order.
            TraderActivityDefinition task = TraderActivityRegistry.OfferedBy(trader).Where(a => !ContractTargets.IsComposite(a.TargetPrefab)).ElementAt(index);
            // Black Forest traders wait for Eikthyr: the key is down for the issue only, then put back.
            bool was = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            NativeContractBridge.TryIssue(Me, Trader(trader), task);
            // Two frames let the issue reach the inventory before the key is restored.
            EngineLoop.Run(2);
            // The key is removed only if it was not already set, so a world that had Eikthyr
            // defeated keeps that state.
            if (!was) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            return task;
        }

        private static void Kill(string prefab)
        {
            // The creature is spawned 3 m in front of the player and its non-public OnDeath is
            // invoked by reflection, so it dies without combat.
            GameObject body = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Me.transform.position + Vector3.forward * 3f, Quaternion.identity);
            AccessTools.Method(typeof(Character), "OnDeath").Invoke(body.GetComponent<Character>(), null);
            // One frame passes before the caller reads the scroll's progress.
            EngineLoop.Run(1);
        }

        [Fact]
        public void HuntingTaskIsIssuedCountedAndHandedIn()
        {
            TraderActivityDefinition task = Take("midka");
            ItemDrop.ItemData scroll = Scroll(task.Id);
            Assert.NotNull(scroll);
            // A freshly issued scroll must carry a non-empty authority token.
            Assert.NotEmpty(ContractMetadata.GetAuthorityToken(scroll));
            // The ledger now holds exactly one active contract for this player at Midka.
            Assert.Equal(1, MultiplayerIssuedLedger.CountActive(MyId, "contract", "midka"));
            Assert.Contains("Owner:", ItemDrop.ItemData.GetTooltip(scroll, 1, false, 0f, -1, false));

            // Exactly as many kills as the scroll asks for are made, and progress must match that
            // number, not go beyond it.
            int required = ContractMetadata.GetRequiredAmount(scroll, 0);
            for (int i = 0; i < required; i++) Kill(task.TargetPrefab);
            ContractMetadata.TryRead(scroll, out _, out _, out int progress);
            Assert.Equal(required, progress);

            // Reputation and skill are read before the hand-in so their growth can be measured.
            int reputation = TraderReputation.GetAuthoritative(MyId, "midka");
            float skill = Me.GetSkills().GetSkillLevel(task.RewardSkill);
            Assert.True(TraderActivityService.TryTurnInPhysical(Me, "midka"));
            EngineLoop.Run(2);
            Assert.Null(Scroll(task.Id));
            // A hand-in raises reputation by exactly ContractReputation, no more.
            Assert.Equal(reputation + QuestIssuing.ContractReputation, TraderReputation.GetAuthoritative(MyId, "midka"));
            Assert.True(Me.GetSkills().GetSkillLevel(task.RewardSkill) > skill);
            // Handing in also frees the ledger entry.
            Assert.Equal(0, MultiplayerIssuedLedger.CountActive(MyId, "contract", "midka"));
        }

        [Fact]
        public void AnUnfinishedTaskIsRefusedAtTheTraderAndTheSameTaskWaitsForItsCooldown()
        {
            TraderActivityDefinition task = Take("troldad");
            // With no kills made, the hand-in at the trader fails.
            Assert.False(TraderActivityService.TryTurnInPhysical(Me, "troldad"));
            string context = "";
            // Asking for the same task again gives the cooldown text, which expects the configured
            // hunting cooldown to be 7 days.
            Assert.Equal("Available in 7 Valheim days", QuestIssuing.Refusal(MyId, "contract", "troldad", task.Id, ref context, out _));
            // Right after the issue, the days left equal the whole configured cooldown.
            Assert.Equal(ActivitySettings.HuntingTaskCooldown.Value, ItemPurchaseCooldown.DaysLeft(MyId, "troldad", "contract", task.Id, ActivitySettings.HuntingTaskCooldown.Value));
            Take("troldad", 1);
            // With two tasks held, a request for the trader's third offer is refused for open
            // contracts rather than for cooldown, and the out value stays null.
            Assert.Contains("open contracts", QuestIssuing.Refusal(MyId, "contract", "troldad", TraderActivityRegistry.OfferedBy("troldad").ElementAt(2).Id, ref context, out string none));
            Assert.Null(none);
            // The console reset clears hunting-task cooldowns for everybody, so the first task's
            // days left drop to zero.
            Assert.Contains(Game.Run("it reset task all"), l => l.StartsWith("Cooldowns of hunting tasks reset for everybody"));
            Assert.Equal(0, ItemPurchaseCooldown.DaysLeft(MyId, "troldad", "contract", task.Id, ActivitySettings.HuntingTaskCooldown.Value));
        }

        private static RadialBase Wheel => Hud.instance.m_radialMenu;

        // The player goes to a trader's place (its zone loads) and finds the notice board there.
        private static TraderNoticeBoard BoardAt(string trader, Vector3 at, int frames)
        {
            Me.transform.position = at + new Vector3(3f, 0f, 3f);
            EngineLoop.Run(frames);
            // Only the board of the named trader within 30 m horizontally counts, and First throws
            // if it has not spawned within the given frames.
            return Object.FindObjectsByType<TraderNoticeBoard>(FindObjectsSortMode.None).First(b => b.TraderId == trader && Utils.DistanceXZ(b.transform.position, at) < 30f);
        }

        /// <summary>
        /// Midka's board is found at the position of her placed location instance, after 60 frames
        /// for the zone to load.
        /// </summary>
        private static TraderNoticeBoard MidkasBoard() => BoardAt("midka", ZoneSystem.instance.m_locationInstances.Values.First(i => i.m_location.m_prefabName == "ImmersiveTrader_Location_midka").m_position, 60);

        // The player steps up to the board and uses it: its contracts window opens.
        private static void Use(TraderNoticeBoard board) { Me.transform.position = board.transform.position + board.transform.forward * 2f; Assert.True(board.Interact(Me, false, false)); EngineLoop.Run(3); Assert.True(QuestWindow.IsOpen); }

        // The wheel, as the board opens it when its window can't open.
        private static void OpenWheel(TraderNoticeBoard board) { Assert.True(TraderBoardRadial.TryOpen(Me, board.Definition, board, () => TraderInteraction.Handle(Me, board.Definition, board.transform.position), false, board.transform.position)); EngineLoop.Run(3); Assert.True(Hud.InRadial()); }

        /// <summary>
        /// Picks the wheel element whose name matches; First throws when the wheel has no such
        /// entry.
        /// </summary>
        private static void Pick(string name) => Wheel.Use(Wheel.Elements.First(e => e.Name == name));

        /// <summary>
        /// Inactive buttons are searched too, because the window's pages hide some of them.
        /// </summary>
        private static Button Find(string name) => QuestWindow.Root.GetComponentsInChildren<Button>(true).First(b => b.name == name);

        // A row of the window's list, by its title.
        private static void Choose(string title) => QuestWindow.Root.GetComponentsInChildren<Button>(true).First(b => (b.name == "Row" || b.name == "Contract") && b.GetComponentInChildren<Text>(true).text == title).onClick.Invoke();

        /// <summary>
        /// Moves the player to a fixed spot away from the traders' places, so the next test does
        /// not start beside a board.
        /// </summary>
        private static void Home() { Me.transform.position = new Vector3(5f, 31f, 5f); EngineLoop.Run(2); }

        [Fact]
        public void TheBoardsWindowHandsInAHuntingTaskAndTakesASeaContractForItsCoins()
        {
            // Index 3 is a task no other test takes from Midka, which use indexes 0, 1 and 2, so
            // no cooldown they leave can refuse it.
            TraderActivityDefinition task = TraderActivityRegistry.OfferedBy("midka").Where(a => !ContractTargets.IsComposite(a.TargetPrefab)).ElementAt(3);
            TraderNoticeBoard board = MidkasBoard();
            Use(board);
            Choose(task.Title);
            Find("Accept").onClick.Invoke();
            EngineLoop.Run(2);
            for (int i = ContractMetadata.GetRequiredAmount(Scroll(task.Id), 0); i > 0; i--) Kill(task.TargetPrefab);
            int reputation = TraderReputation.GetAuthoritative(MyId, "midka");
            // using the board again hands the finished task in
            Use(board);
            Assert.Null(Scroll(task.Id));
            Assert.Equal(reputation + QuestIssuing.ContractReputation, TraderReputation.GetAuthoritative(MyId, "midka"));
            // A sea contract wants reputation level 2 and its 200 coins: refused without them, taken with them, then given up.
            int points = TraderReputation.GetAuthoritative(MyId, "midka"), coins = Me.GetInventory().CountItems("$item_coins");
            // Adding 12 minus the current points leaves Midka's reputation at exactly 12.
            TraderReputation.Add(MyId, "midka", 12 - points);
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            // The player's sea contract entries are copied before the test so they can be restored
            // afterwards.
            var sea = Me.m_customData.Where(p => p.Key.StartsWith("it.sea.")).ToList();
            // All coins are removed so the first Accept finds none.
            Me.GetInventory().RemoveItem("$item_coins", coins);
            Find("PageContracts").onClick.Invoke();
            Choose(SeaContracts.Title("midka", SeaJob.Monsters));
            Find("Accept").onClick.Invoke();
            // Without coins the first Accept is refused and no sea contract is held.
            Assert.Empty(SeaContracts.Held(Me));
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 200);
            Find("Accept").onClick.Invoke();
            Assert.NotNull(SeaContracts.Get(Me, "midka", SeaJob.Monsters));
            // Exactly 200 coins were added, so a balance of zero shows the whole price was taken.
            Assert.Equal(0, Me.GetInventory().CountItems("$item_coins"));
            Find("Abort").onClick.Invoke();
            // Aborting needs the confirm button as a second step.
            Find("ConfirmYes").onClick.Invoke();
            Assert.Empty(SeaContracts.Held(Me));
            // Sea keys written by this test are dropped first, then the saved entries are written
            // back.
            foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("it.sea.")).ToList()) Me.m_customData.Remove(key);
            foreach (var p in sea) Me.m_customData[p.Key] = p.Value;
            QuestWindow.Close();
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), coins);
            // Subtracting 12 minus the saved points undoes the earlier addition.
            TraderReputation.Add(MyId, "midka", points - 12);
            Home();
        }

        [Fact]
        public void TheBoardsWheelTakesHandsInAndCancelsTasks()
        {
            var tasks = TraderActivityRegistry.OfferedBy("midka").Where(a => !ContractTargets.IsComposite(a.TargetPrefab)).ToList();
            TraderNoticeBoard board = MidkasBoard();
            OpenWheel(board);
            // Picking a task from the wheel takes it and closes the wheel.
            Pick(tasks[1].Title);
            Assert.False(Hud.InRadial());
            for (int i = ContractMetadata.GetRequiredAmount(Scroll(tasks[1].Id), 0); i > 0; i--) Kill(tasks[1].TargetPrefab);
            int reputation = TraderReputation.GetAuthoritative(MyId, "midka");
            // opening the wheel hands the finished task in
            OpenWheel(board);
            Assert.Null(Scroll(tasks[1].Id));
            Assert.Equal(reputation + QuestIssuing.ContractReputation, TraderReputation.GetAuthoritative(MyId, "midka"));
            // The wheel also issues a task directly when it is picked by title.
            Pick(tasks[2].Title);
            Assert.NotNull(Scroll(tasks[2].Id));
            OpenWheel(board);
            // Cancelling takes three picks: the cancel entry, the task, then the confirmation.
            Pick("Cancel active contract");
            Pick(tasks[2].Title);
            Pick("Confirm cancellation");
            Assert.Null(Scroll(tasks[2].Id));
            // A cancelled task also frees its ledger entry.
            Assert.Equal(0, MultiplayerIssuedLedger.CountActive(MyId, "contract", "midka"));
            Home();
        }

        [Fact]
        public void AtMietegsActiveSiteALegendaryHuntIsTakenKilledAndHandedIn()
        {
            // Moves the legendary trader's site to today and makes it the active one.
            Assert.True(LegendaryMietegSchedule.Relocate(LegendaryMietegSchedule.CurrentDay(), null));
            Assert.True(LegendaryMietegSchedule.TryGetActive(out LegendaryMietegSchedule.State site));
            // The site's board gets 400 frames for its zone and objects to load.
            TraderNoticeBoard board = BoardAt(LegendaryCargo.TraderId, site.Position, 400);
            // The board must be visible and must own a proxy with a collider that points back to
            // it, so it can be used.
            Assert.True(board.GetComponentsInChildren<Renderer>().Length > 0 && board.GetComponentsInChildren<NoticeBoardProxy>().Any(p => p.Owner == board && p.GetComponent<Collider>() != null));
            Use(board);
            // The legendary hunt is the trader's first activity whose target starts with
            // "Skeleton", and it is not filtered for composite targets.
            TraderActivityDefinition hunt = TraderActivityRegistry.Activities.First(a => a.TraderId == LegendaryCargo.TraderId && a.TargetPrefab.StartsWith("Skeleton"));
            // The window's rows must list exactly the trader's offered titles, in the same order.
            Assert.Equal(TraderActivityRegistry.OfferedBy(LegendaryCargo.TraderId).Select(a => a.Title), QuestWindow.Root.GetComponentsInChildren<Button>().Where(b => b.name == "Row").Select(b => b.GetComponentInChildren<Text>().text));
            Choose(hunt.Title);
            Find("Accept").onClick.Invoke();
            EngineLoop.Run(2);
            Assert.NotNull(Scroll(hunt.Id));
            // A composite target is made of parts, and each part is finished by killing its first
            // prefab as many times as the part's count.
            foreach (ContractTargets.Part part in ContractTargets.Parts(hunt.TargetPrefab))
                for (int i = 0; i < part.Count; i++) Kill(part.Prefabs[0]);
            float skill = Me.GetSkills().GetSkillLevel(hunt.RewardSkill);
            Use(board); // using the board again hands the hunt in
            Assert.Null(Scroll(hunt.Id));
            Assert.True(Me.GetSkills().GetSkillLevel(hunt.RewardSkill) > skill);
            QuestWindow.Close();
            Home();
        }

        [Fact]
        public void ATaskRunsOutAfterItsLifetime()
        {
            TraderActivityDefinition task = Take("rudy_warg");
            // The network clock is moved a minute past the contract lifetime.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + ContractExpiry.LifetimeSeconds + 60);
            // Once the lifetime has passed, the ledger already counts the contract as inactive
            // before any check runs.
            Assert.Equal(0, MultiplayerIssuedLedger.CountActive(MyId, "contract", "rudy_warg"));
            ContractExpiry.Soon();
            // Soon followed by Check removes the expired scroll from the inventory.
            ContractExpiry.Check(Me);
            Assert.Null(Scroll(task.Id));
        }

        [Fact]
        public void AShipmentIsBoughtCarriedAndDeliveredForItsRoute()
        {
            // Garvinia takes the first shipment with a route to her: none other than this one may be carried.
            foreach (var other in InventoryTreasureService.GetCarried(Me).ToList()) Me.GetInventory().RemoveItem(other.Item);
            // Thirty coins are added so the 10-coin price can always be paid, and the total is
            // then read.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 30);
            int coins = Me.GetInventory().CountItems("$item_coins");
            TreasureDefinition cargo = TreasureRegistry.GetForTrader("mokra_dzika").First();
            // The shipment is bought at a price of 10, and the balance must drop by exactly that
            // amount.
            QuestIssuing.TryBuyTreasure(Me, Trader("mokra_dzika"), Vector3.zero, cargo.Id, 10);
            EngineLoop.Run(2);
            InventoryTreasureService.CarriedTreasure carried = InventoryTreasureService.GetCarried(Me).Single(c => c.TreasureId == cargo.Id);
            Assert.Equal(coins - 10, Me.GetInventory().CountItems("$item_coins"));
            // The carried shipment remembers the trader it was bought from.
            Assert.Equal("mokra_dzika", carried.SourceTraderId);

            // The reward Garvinia gives for this cargo; its item's shared name is what the
            // inventory is counted by.
            RewardDefinition route = RewardRegistry.Rewards.First(r => r.TraderId == "garvinia" && r.TreasureId == cargo.Id);
            string name = ObjectDB.instance.GetItemPrefab(route.ItemPrefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int before = Me.GetInventory().CountItems(name);
            // Delivery at Garvinia goes through, removes the shipment, adds her reward item and
            // frees the buyer's ledger entry.
            Assert.True(QuestDelivery.TryDeliverAny(Me, Trader("garvinia"), Me.transform.position));
            EngineLoop.Run(2);
            Assert.Empty(InventoryTreasureService.GetCarried(Me).Where(c => c.TreasureId == cargo.Id));
            Assert.True(Me.GetInventory().CountItems(name) > before);
            Assert.Equal(0, MultiplayerIssuedLedger.CountActive(MyId, "cargo", "mokra_dzika"));
        }

        [Fact]
        public void MietegTakesNoShipmentWhereHeIsNot()
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 10);
            TreasureDefinition cargo = TreasureRegistry.GetForTrader("hrothgar").First();
            QuestIssuing.TryBuyTreasure(Me, Trader("hrothgar"), Vector3.zero, cargo.Id, 10);
            EngineLoop.Run(2);
            // Away from the legendary site, TryDeliver still returns true, but the shipment stays
            // carried and counted in the ledger.
            Assert.True(LegendaryCargo.TryDeliver(Me, Me.transform.position));
            Assert.Single(InventoryTreasureService.GetCarried(Me).Where(c => c.TreasureId == cargo.Id));
            Assert.Equal(1, MultiplayerIssuedLedger.CountActive(MyId, "cargo", "hrothgar"));
        }

        [Fact]
        public void MietegPaysForAShipmentOnlyOnceEveryTraderOfItsRouteIsOpen()
        {
            // Other shipments are removed so only this cargo is tested.
            foreach (var other in InventoryTreasureService.GetCarried(Me).ToList()) Me.GetInventory().RemoveItem(other.Item);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 10);
            TreasureDefinition cargo = TreasureRegistry.GetForTrader("midka").First();
            QuestIssuing.TryBuyTreasure(Me, Trader("midka"), Vector3.zero, cargo.Id, 10);
            EngineLoop.Run(2);
            Assert.True(LegendaryMietegSchedule.Relocate(LegendaryMietegSchedule.CurrentDay(), null));
            Assert.True(LegendaryMietegSchedule.TryGetActive(out LegendaryMietegSchedule.State site));
            Me.transform.position = site.Position;
            // The route leads on to the Black Forest traders, still locked before Eikthyr falls.
            Assert.True(LegendaryCargo.TryDeliver(Me, site.Position));
            Assert.Single(InventoryTreasureService.GetCarried(Me).Where(c => c.TreasureId == cargo.Id));
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // With the key set the delivery goes through; the key is removed right after so later
            // tests find it as before.
            Assert.True(LegendaryCargo.TryDeliver(Me, site.Position));
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            Assert.Empty(InventoryTreasureService.GetCarried(Me).Where(c => c.TreasureId == cargo.Id));
            Home();
        }

        [Fact]
        public void AStashCutShortIsLeftAsItIsWhenAnItemOfAnotherWorldIsPutAway()
        {
            ZPackage cut = new ZPackage();
            // The stash blob is cut short after the entry's world string, so reading it runs out
            // of data.
            cut.Write(2); cut.Write(1); cut.Write("w-elsewhere"); // one entry, cut off after its world
            string blob = cut.GetBase64();
            Me.m_customData["IT_order_stash"] = blob;
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            ItemDrop.ItemData item = stone.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = stone;
            item.m_customData["it_qs"] = "1";
            // The stone is tagged as an item of the world "elsewhere", which Tick tries to put
            // into the stash.
            item.m_customData["it_w"] = "elsewhere";
            Assert.True(Me.GetInventory().AddItem(item));
            OrderStash.Tick(Me);
            string kept = Me.m_customData["IT_order_stash"];
            // The stash is read and cleaned up before the assertion, so a failure leaves no stash
            // or stone behind.
            Me.m_customData.Remove("IT_order_stash");
            Me.GetInventory().RemoveItem(item);
            // The cut blob must come out byte for byte unchanged.
            Assert.Equal(blob, kept);
        }

        [Fact]
        public void AnotherPlayersScrollCannotEnterTheBackpack()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(ContractRegistry.GetPrefabName(TraderActivityRegistry.Activities.First().Id));
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // The scroll is marked as owned by another player id, so the backpack must refuse it.
            item.m_customData["ImmersiveTrader.Owner"] = "12345";
            Assert.False(Me.GetInventory().AddItem(item));
        }

        [Fact]
        public void TheHandshakeGivesASignedPassportAndResetsReachThePlayer()
        {
            MultiplayerNetwork.SendHandshake();
            // The handshake leaves exactly one passport with the player.
            Assert.Single(PassportStore.All(Me));
            Assert.Contains(Game.Run("it reset contract all"), l => l.StartsWith("Cooldowns of sea Contracts reset for everybody"));
            // After the console reset, this player's contract reset stamp is positive.
            Assert.True(CooldownResets.For(MyId).Contract > 0);
            // Asking for the resets writes them into the player's custom data under keys that
            // start with "it.reset." and end with ".contract".
            MultiplayerNetwork.AskCooldownResets(Me);
            Assert.True(Me.m_customData.Keys.Any(k => k.StartsWith("it.reset.") && k.EndsWith(".contract")));
        }

        [Fact]
        public void AWorldIdWithNothingKeptIsRefused()
        {
            Assert.Contains(Game.Run("it check world nosuch"), l => l.Contains("nothing is kept under the id 'nosuch'"));
            // The world id is the current world's uid as a string.
            Assert.Equal(ZNet.World.m_uid.ToString(), MultiplayerPlayerState.WorldId());
        }

        [Fact]
        public void OrdersOfAnotherWorldArePutAwayAndComeBackInTheirOwn()
        {
            // An order from w-a carried in w-b is put away, while the same flags in its own world
            // w-b mark it dead.
            Assert.Equal(OrderWorld.Fate.PutAway, OrderWorld.Carried("w-a", "w-b", false, true));
            Assert.Equal(OrderWorld.Fate.Dead, OrderWorld.Carried("w-b", "w-b", false, true));
            // A stashed w-a order returns when w-a is current with both flags true, and stays when
            // the current world is w-b with both flags false.
            Assert.Equal(OrderWorld.Waiting.Return, OrderWorld.Stashed("w-a", "w-a", true, true));
            Assert.Equal(OrderWorld.Waiting.Stay, OrderWorld.Stashed("w-a", "w-b", false, false));
        }
    }
}
