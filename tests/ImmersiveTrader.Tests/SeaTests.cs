/*
 * Checks the sea content by sending console lines through Say and matching their replies, and also
 * checks the settings binding, the Harmony postfixes on Ship.Start, loot filling and the state of
 * a den's keeper. Several verbs only ask the server, so the replies confirm the request and its
 * parsing, not the spawn. The den test writes the den's ZDO keys directly to move it between
 * keeper states, then destroys the ZDO.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ObriNia.ItIsle;
using ObriNia.Sea;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The sea: events asked by console, pirate ships and corsairs, Rowan, the dens and their keeper, the settings.</summary>
    [Collection("game")]
    public class SeaTests
    {
        private static GameFixture Game => GameFixture.Game;

        /// <summary>
        /// Joins every reply line with newlines so Contains can match a phrase in any of them.
        /// </summary>
        private static string Say(string line) => string.Join("\n", GameFixture.Game.Run(line));

        [Fact]
        public void EventCommandAsksTheServerAndTheListAnswers()
        {
            Assert.Contains("asked the server for a calm event (wrecks) ahead of you", Say("it event calm wrecks nofog 3"));
            // 200 frames let the server handle the request before the list is asked for.
            EngineLoop.Run(200);
            Assert.Contains("events: ", Say("it event list"));
            // A shoal in a storm and an unknown word are both refused by their own messages.
            Assert.Contains("a shoal is never in a storm.", Say("it event storm shoal"));
            Assert.Contains("not a word of the command: sideways", Say("it event calm pirates sideways"));
        }

        [Fact]
        public void DenCommandAsksForTheIslandAndRefusesAnUnknownOne()
        {
            Assert.Contains("asked the server for a calm den (island1, tier 2)", Say("it event calm den island1 2"));
            // A storm den on island1 is named island1_ash in the reply.
            Assert.Contains("asked the server for a storm den (island1_ash, tier 7)", Say("it event storm den island1 7"));
            Assert.Contains("it event [storm|calm] den island1|island2", Say("it den island9"));
        }

        [Fact]
        public void ShipCargoAndCorsairVerbsAnswer()
        {
            Assert.Contains("No pirate ship.", Say("it event ship status"));
            Assert.Contains("cargo: you count as carrying some.", Say("it event cargo on"));
            Assert.Contains("cargo: only real cargo counts.", Say("it event cargo off"));
            Assert.Contains("The bosses are not spawned by this command any more", Say("it event corsair 3 boss"));
        }

        [Fact]
        public void RowanIsAskedAndIslandVerbsKeepRefusing()
        {
            string rowan = Say("it event rowan");
            Assert.False(string.IsNullOrEmpty(rowan));
            Assert.Contains("This mod has no islands of the sea.", Say("it event where"));
            Assert.Contains("This mod has no islands of the sea.", Say("it sea restock"));
        }

        [Fact]
        public void SeaSettingsAreBoundInTheirSection()
        {
            Assert.True(Plugin.SettingsFile.ContainsKey(new ConfigDefinition("Settings - Sea Content", "PiratesWithCargo")));
            Assert.True(Plugin.SettingsFile.ContainsKey(new ConfigDefinition("Settings - Sea Content", "StormDamagePercent")));
        }

        // Plugin.Patch leaves the sea's classes to SeaPart: Ship.Start carries the pirates' and Rowan's postfix once each.
        [Fact]
        public void SeaPatchesAreAppliedOnce()
        {
            // GetPatchInfo returns null when a method has no patches, hence the NotNull check
            // before counting.
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "Start"));
            Assert.NotNull(info);
            // Each of the two postfix classes must appear exactly once on Ship.Start.
            Assert.Equal(1, info.Postfixes.Count(p => p.PatchMethod.DeclaringType == typeof(SeaShipPatches.ShipStart)));
            Assert.Equal(1, info.Postfixes.Count(p => p.PatchMethod.DeclaringType == typeof(RowanFisher.ShipStart)));
        }

        [Fact]
        public void SeaLootStaysInTheTiersCoinRange()
        {
            // An 8 by 4 crate is filled for tier 3; Fill returns a text describing what it put in.
            var chest = new Inventory("sea crate", null, 8, 4);
            string what = SeaLoot.Fill(chest, 3);
            // Coins are summed over every stack whose drop prefab is Coins.
            int coins = chest.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins").Sum(i => i.m_stack);
            // Without a Coins prefab the text must not mention coins; otherwise the total must lie
            // inside tier 3's coin range.
            if (ObjectDB.instance.GetItemPrefab("Coins") == null) Assert.DoesNotContain("Coins", what);
            else Assert.InRange(coins, SeaTiers.Of(3).CoinMin, SeaTiers.Of(3).CoinMax);
        }

        // A den's keeper counts as dead only once the den says so (boss 2) and 3 s have passed.
        [Fact]
        public void DenKeeperIsDeadOnlyAfterTheChestOpens()
        {
            // The den is created 400 m ahead of the player with the Castle layout.
            ZDO den = LevCastle.Create(Player.m_localPlayer.transform.position + Vector3.forward * 400f, Vector3.forward, 1, LevLayout.Castle, 0);
            Assert.NotNull(den);
            Assert.Same(LevLayout.Castle, LevLayout.Of(den));
            Assert.False(SeaDens.KeeperDead(den.m_uid));
            // Boss state 2 with keeperAt set to now is not enough. Moving keeperAt 5 s into the
            // past, beyond the 3 s, makes KeeperDead true.
            den.Set(LevCastle.K("boss"), 2);
            den.Set(LevCastle.K("keeperAt"), ZNet.instance.GetTime().Ticks);
            Assert.False(SeaDens.KeeperDead(den.m_uid));
            den.Set(LevCastle.K("keeperAt"), ZNet.instance.GetTime().Ticks - 5 * System.TimeSpan.TicksPerSecond);
            Assert.True(SeaDens.KeeperDead(den.m_uid));
            ZDOMan.instance.DestroyZDO(den);
        }
    }
}
