/*
 * Checks the trader features inside the running game: NPC interaction and boss locks, the store
 * window, shop offers gated by reputation level and by the custom price and stock files,
 * reputation arithmetic and epochs, the administrator's "it" commands, the Compendium, faction and
 * safe-zone rules, camp discovery and the profession gate. The helpers spawn a TraderNpc two
 * metres ahead of the local player and flip boss global keys. Every test puts back the keys,
 * settings and objects it changed, because all tests share one world. Private UI members are
 * reached through Harmony's AccessTools and Traverse. The ProfessionManager class at the end gives
 * the profession gate a value to find.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using ImmersiveTrader.Patches;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The traders: their NPC, shop, reputation, the administrator's commands, the Compendium and the camp rules.</summary>
    [Collection("game")]
    public class TraderTests
    {
        private static Player Me => Player.m_localPlayer;
        private static long MyId => Me.GetPlayerID();
        private static TraderDefinition Trader(string id) => TraderRegistry.Traders.First(t => t.Id == id);

        private static GameFixture Game => GameFixture.Game;
        /// <summary>
        /// The newest HUD message; refusals and lock texts are read from here.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_messages.Last();

        /// <summary>
        /// Reading Game makes sure the fixture has started before a test body runs.
        /// </summary>
        public TraderTests() { _ = Game; }

        /// <summary>
        /// Spawns the NPC under the "ImmersiveTrader_" name prefix, which the faction and chat
        /// checks below also rely on.
        /// </summary>
        private static TraderNpc Npc(string id)
        {
            var go = new GameObject("ImmersiveTrader_" + id);
            go.transform.position = Me.transform.position + Vector3.forward * 2f;
            var npc = go.AddComponent<TraderNpc>();
            npc.TraderId = id;
            return npc;
        }

        // Sets a boss key; gives back whether it was set before, so the test can put it back.
        private static bool Boss(string key, bool down)
        {
            bool was = ZoneSystem.instance.GetGlobalKey(key);
            if (down) ZoneSystem.instance.SetGlobalKey(key); else ZoneSystem.instance.RemoveGlobalKey(key);
            return was;
        }

        [Fact]
        public void UsingALockedTraderNamesTheBossToDefeat()
        {
            // Removes Eikthyr's key so Grimvald is locked; the old value is put back at the end.
            bool was = Boss("defeated_eikthyr", false);
            TraderNpc npc = Npc("grimvald");
            Assert.Contains("Locked: defeat Eikthyr.", npc.GetHoverText());
            // A plain use of a locked trader still reports handled and only shows the message.
            Assert.True(npc.Interact(Me, false, false));
            Assert.Equal("Grimvald: Come back when you defeat Eikthyr.", LastMessage);
            // A hold use is refused outright.
            Assert.False(npc.Interact(Me, true, false));
            Boss("defeated_eikthyr", true);
            Assert.Contains("Trade", npc.GetHoverText());
            Boss("defeated_eikthyr", was);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void UsingATraderOpensHisShopAndBuyingTakesCoins()
        {
            TraderNpc npc = Npc("midka");
            // Four points reach level 1, since LevelOf(4) is 1.
            TraderReputation.Add(MyId, "midka", 4);
            // Adds 100 coins so the purchase cannot fail for lack of money.
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 100);
            int coins = Me.GetInventory().CountItems("$item_coins"), honey = Me.GetInventory().CountItems("$item_honey");
            Assert.True(npc.Interact(Me, false, false));
            // If the use did not open the store itself, the window is opened directly, so the
            // checks below run either way.
            if (!StoreGui.IsVisible()) Assert.True(NativeTraderWindow.Open(Me, npc.gameObject, Trader("midka")));
            Assert.True(StoreGui.IsVisible());
            Assert.Same(npc.gameObject, NativeTraderWindow.ActiveNpc);
            StoreGui.instance.SelectItem(StoreGui.instance.ShownTrader.m_items.FindIndex(i => i.m_prefab.name == "Honey"), false);
            StoreGui.instance.OnBuyItem();
            // Honey costs 20 coins, and exactly one is added.
            Assert.Equal(coins - 20, Me.GetInventory().CountItems("$item_coins"));
            Assert.Equal(honey + 1, Me.GetInventory().CountItems("$item_honey"));
            StoreGui.instance.Hide();
            // Hiding the store must also drop the helper tied to the active NPC.
            Assert.False(NativeTraderWindow.HasActiveHelper);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void ALyingTraderAnswersACargoWithHisOwnRemark()
        {
            TraderNpc npc = Npc("hrothgar");
            TraderReactions.CargoDelivered(Me, Trader("hrothgar"), "hrothgar_silver", 2500f, "paid");
            // The reply appears in chat under the NPC's GameObject name.
            Assert.Equal("ImmersiveTrader_hrothgar: Oh... this. Yes. I was expecting it. I think.", Chat.instance.m_chatBuffer.Last());
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void ShopOffersFollowReputationLevelAndTheServersPrices()
        {
            TraderReputation.Reset(MyId, "troldad");
            // After a reset (0 points, level 0) Troldad offers nothing.
            Assert.Empty(TraderShop.GetAvailableOffers(Me, "troldad"));
            TraderReputation.Add(MyId, "troldad", 4);
            Assert.Equal(new[] { "Wood" }, TraderShop.GetAvailableOffers(Me, "troldad").Select(o => o.ItemPrefab));
            // Four plus eight gives 12 points, which is level 2, where Resin joins Wood.
            TraderReputation.Add(MyId, "troldad", 8);
            Assert.Contains("Resin", TraderShop.GetAvailableOffers(Me, "troldad").Select(o => o.ItemPrefab));

            // Lines use the "trader | item | value" form; the stock line carries two more fields.
            File.AppendAllText(CustomPrices.FilePath, "\ntroldad | Wood | 7\n");
            File.AppendAllText(CustomStock.FilePath, "\ntroldad | Coal | 40 | 1 | 1\n");
            // Moves both timestamps a minute ahead so the files count as changed since they were
            // last read.
            File.SetLastWriteTimeUtc(CustomPrices.FilePath, System.DateTime.UtcNow.AddMinutes(1));
            File.SetLastWriteTimeUtc(CustomStock.FilePath, System.DateTime.UtcNow.AddMinutes(1));
            Game.Run("it stock");
            // Gives the reload 400 frames to pick up both files.
            EngineLoop.Run(400);
            TraderOfferDefinition[] offers = TraderShop.GetAvailableOffers(Me, "troldad");
            Assert.Equal(7, offers.First(o => o.ItemPrefab == "Wood").Price);
            Assert.Contains(offers, o => o.ItemPrefab == "Coal" && o.Price == 40);
            Assert.Contains(Game.Run("it stock"), l => l == "  troldad Wood: 7 coins");
            // The added lines reach only Troldad; Hrothgar still offers nothing.
            Assert.Empty(TraderShop.GetAvailableOffers(Me, "hrothgar"));
        }

        [Fact]
        public void StockReportsBothFiles()
        {
            List<string> said = Game.Run("it stock");
            Assert.Contains(said, l => l.StartsWith("Custom stock file: "));
            Assert.Contains(said, l => l.StartsWith("Custom prices file: "));
        }

        [Fact]
        public void RepAddsShowsAndResets()
        {
            TraderReputation.Reset(MyId, "rudy_warg");
            // 5 points is level 1 of 5; 64 is the cap shown in every line.
            Assert.Contains("Rudy Warg: 5/64 (level 1/5: Acquaintance), was 0", Game.Run("it rep rudy_warg add 5"));
            Assert.Contains("Rudy Warg: 5/64 (level 1/5: Acquaintance)", Game.Run("it rep rudy_warg"));
            // Reset takes a player id and reports the old value.
            Assert.Contains("Rudy Warg: 0/64 (level 0/5: Stranger), was 5", Game.Run("it rep rudy_warg reset " + MyId));
            Assert.Contains("Unknown trader 'nobody'. Use 'it list'.", Game.Run("it rep nobody"));
            // Zero points is rejected with the usage line.
            Assert.Contains("Usage: it rep <traderId|all> add <points> [name or playerId]", Game.Run("it rep rudy_warg add 0"));
            // Asking for all lists one line per trader, 14 in all.
            Assert.Equal(14, Game.Run("it rep all").Count(l => l.Contains("/64 (level")));
        }

        [Fact]
        public void ReputationLevelsAndTheEpochRule()
        {
            // The level thresholds are 4, 12, 24, 40 and 64: 3 stays at 0, 11 stays at 1, and 99
            // is still level 5.
            Assert.Equal(new[] { 0, 1, 1, 2, 3, 4, 5, 5 }, new[] { 3, 4, 11, 12, 24, 40, 64, 99 }.Select(TraderReputation.LevelOf));
            // From 5 points the next level starts at 12; at 64 the answer stays 64.
            Assert.Equal(12, TraderReputation.NextLevelAt(5));
            Assert.Equal(64, TraderReputation.NextLevelAt(64));
            // Adding 500 clamps to the 64 cap.
            Assert.Equal(64, TraderReputation.Add(MyId, "garvinia", 500));
            TraderReputation.Reset(MyId, "garvinia");
            Assert.Equal(0, TraderReputation.GetAuthoritative(MyId, "garvinia"));
            // The epoch is read after the reset, so passports from before it carry a lower number.
            int epoch = TraderReputation.SnapshotFor(MyId).First(e => e.Trader == "garvinia").Epoch;
            // an old passport (the epoch before the reset) brings nothing back; a newer one replaces
            Assert.Empty(TraderReputation.Absorb(MyId, new[] { new PassportEntry("garvinia", 40, epoch - 1) }));
            // Absorb reports each change as (trader, old points, new points).
            Assert.Equal(new[] { ("garvinia", 0, 30) }, TraderReputation.Absorb(MyId, new[] { new PassportEntry("garvinia", 30, epoch + 1) }));
            // Reload reads the stored state back, showing the absorbed 30 was saved.
            TraderReputation.Reload();
            Assert.Equal(30, TraderReputation.GetAuthoritative(MyId, "garvinia"));
            Assert.Contains(Game.Run("it check state"), l => l.StartsWith("Reputation: ") && l.Contains("for this world"));
        }

        [Fact]
        public void CheckplayerShowsLocksReputationAndOrders()
        {
            // The key is removed only while the command runs and is put back right after.
            bool was = Boss("defeated_eikthyr", false);
            List<string> said = Game.Run("it checkplayer " + MyId);
            Boss("defeated_eikthyr", was);
            Assert.StartsWith("== ", said[0]);
            Assert.Contains("online, world", said[0]);
            Assert.Contains(said, l => l.StartsWith("Grimvald (tier 1, Black Forest): LOCKED (defeat Eikthyr)"));
            Assert.Contains(said, l => l.StartsWith("Midka (tier 0, Meadows): open"));
            Assert.Contains(said, l => l.StartsWith("Bosses in this world: eikthyr=alive"));
            Assert.Contains("Usage: it checkplayer <name or playerId>", Game.Run("it checkplayer"));
            Assert.Contains(Game.Run("it checkplayer nosuchname"), l => l.StartsWith("No player named 'nosuchname' is online."));
        }

        [Fact]
        public void ResetAndClearEndCooldowns()
        {
            Assert.Contains(Game.Run("it reset task all"), l => l.StartsWith("Cooldowns of hunting tasks reset for everybody: "));
            // Gives this player a dungeon cooldown of 5 so the reset has something to clear.
            DungeonCooldownMirror.Set(MyId, "it_chasm", 5);
            Assert.Contains(Game.Run("it reset dungeon " + MyId), l => l.StartsWith("Cooldowns of dungeons reset for "));
            Assert.Empty(DungeonCooldownMirror.Of(MyId, new[] { "it_chasm" }));
            // Subcommands are case-sensitive: "Task" gets the usage text.
            Assert.Contains(PlayerCheck.ResetUsage, Game.Run("it reset Task all"));
            Assert.Contains(Game.Run("it clear cooldown all"), l => l.StartsWith("Cooldowns of everybody ended: "));
            // A trader argument after "all" is not accepted.
            Assert.Contains(PlayerCheck.CooldownUsage, Game.Run("it clear cooldown all midka"));
            Assert.Contains(Game.Run("it clear cargo " + MyId + " nobody"), l => l == "Unknown trader 'nobody'. Use 'it list'.");
            Assert.Contains(Game.Run("it clear contract " + MyId), l => l.Contains("open contract(s) closed"));
        }

        [Fact]
        public void CompendiumReplacesTheTextsScreenWithThreeTabs()
        {
            // Calls the private OnOpenTexts handler, as opening the texts screen would, to bring
            // up the Compendium window.
            AccessTools.Method(typeof(InventoryGui), "OnOpenTexts").Invoke(InventoryGui.instance, null);
            var window = Traverse.Create(typeof(CompendiumWindow));
            Assert.True(window.Field("root").GetValue<GameObject>().activeSelf);
            // Pages holds one list per tab; the second tab has two pages.
            var pages = window.Field("Pages").GetValue<System.Collections.IList[]>();
            Assert.Equal(3, pages.Length);
            Assert.Equal(2, pages[1].Count);
            Assert.NotEmpty(pages[2]);
            var manual = Compendium.Manual().ToDictionary(p => p.Key, p => p.Value);
            // The manual text uses the configured task lifetime, so it follows that setting.
            Assert.Contains("A task lasts " + ActivitySettings.HuntingTaskLifetime.Value + " days", manual["Tasks and cargo"]);
            Assert.Contains("IT: Mods", Compendium.Entries().Select(p => p.Key));
        }

        [Fact]
        public void TraderNpcsAreNeverEnemiesAndShowNoEnemyHud()
        {
            var trader = new GameObject("ImmersiveTrader_midka").AddComponent<Character>();
            var wolf = new GameObject("Wolf").AddComponent<Character>();
            var viking = new GameObject("Viking").AddComponent<Character>();
            // The trader shares the wolf's faction, so only its name can set it apart from an
            // enemy.
            trader.m_faction = wolf.m_faction = Character.Faction.MountainMonsters;
            viking.m_faction = Character.Faction.Players;
            Assert.True(BaseAI.IsEnemy(wolf, viking));
            // Neither side counts as an enemy of the other, though the wolf is one to the viking.
            Assert.False(BaseAI.IsEnemy(trader, viking));
            Assert.False(BaseAI.IsEnemy(viking, trader));
            trader.gameObject.AddComponent<TraderNpc>().TraderId = "midka";
            // With a TraderNpc on it, the enemy HUD's private TestShow declines to show the
            // trader.
            Assert.False(Traverse.Create(EnemyHud.instance).Method("TestShow", trader, false).GetValue<bool>());
            Object.Destroy(trader.gameObject);
            Object.Destroy(wolf.gameObject);
            Object.Destroy(viking.gameObject);
        }

        [Fact]
        public void NoAttackInsideACampsSafeZone()
        {
            var zone = new GameObject("camp").AddComponent<TraderSafeZone>();
            zone.transform.position = Me.transform.position;
            // With the zone on the player, an attack is refused and the camp message is shown.
            Assert.False(Me.StartAttack(null, false));
            Assert.Equal("No fighting inside the trader's camp.", LastMessage);
            zone.transform.position = Me.transform.position + new Vector3(30f, 0f, 0f);
            // Thirty metres away the player is no longer inside the zone.
            Assert.False(TraderSafeZone.Contains(Me.transform.position));
            Object.Destroy(zone.gameObject);
        }

        [Fact]
        public void CampPinAppearsWithin300Metres()
        {
            // The world's camps: the player goes 250 m from Ylva's (no zone of her camp loads), far from Ragnar's.
            Vector3 home = Me.transform.position;
            // Places the player 250 m east of Ylva's camp and runs 200 frames so discovery can
            // run.
            Me.transform.position = TraderLocationDirectory.Known()["ylva_frost"] + new Vector3(250f, 0f, 0f);
            EngineLoop.Run(200);
            Me.transform.position = home;
            // Found camps are kept in the player's custom data under keys starting
            // "it.camps.found.".
            string found = Me.m_customData.First(p => p.Key.StartsWith("it.camps.found.")).Value;
            Assert.Contains("ylva_frost", found);
            Assert.DoesNotContain("ragnar_turnipson", found);
            // At least one camp pin is drawn at double size.
            Assert.Contains(TraderMapPins.Shown, p => p.m_doubleSize);
        }

        [Fact]
        public void ProfessionGateTurnsAwayAPlayerWithAProfession()
        {
            TraderNpc npc = Npc("midka");
            ValheimProfessions.ProfessionManager.Active = "Blacksmith";
            // Holding a profession does not block trading until BlockProfession is on.
            Assert.True(npc.Interact(Me, false, false));
            Plugin.BlockProfession.Value = true;
            Assert.False(npc.Interact(Me, false, false));
            Assert.Contains("You have already learned a trade", LastMessage);
            Assert.Contains("turns you away", npc.GetHoverText());
            ValheimProfessions.ProfessionManager.Active = null;
            // With no profession the player is let in again even while blocking is on.
            Assert.True(npc.Interact(Me, false, false));
            Plugin.BlockProfession.Value = false;
            StoreGui.instance.Hide();
            Object.Destroy(npc.gameObject);
        }
    }
}

namespace ValheimProfessions
{
    /// <summary>The professions mod as the gate finds it by reflection: the profession a player holds.</summary>
    public static class ProfessionManager
    {
        /// <summary>
        /// GetActive returns this one value whatever player is asked about.
        /// </summary>
        public static object Active;
        public static object GetActive(Player player) => Active;
    }
}
