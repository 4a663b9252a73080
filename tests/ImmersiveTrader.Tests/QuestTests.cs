using System.Linq;
using ImmersiveTrader.Quests;
using ImmersiveTrader.Quests.Wyrm;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The quests: the log and the trader's page, a quest's course, the contracts panel, the quest creatures and items, the commands.</summary>
    [Collection("game")]
    public class QuestTests
    {
        private static GameFixture Game => GameFixture.Game;

        private static Player Me => Player.m_localPlayer;
        private static QuestDef Q(string id) => QuestCatalog.Get(id);

        private static void Fresh()
        {
            GameFixture.Game.Run("it quest reset");
            TraderReputation.Add(Me.GetPlayerID(), "midka", 4);
            EngineLoop.Run(200); // the reputation cache lasts 3 s
        }

        [Fact]
        public void TheLogOpensAndClosesAndTheTraderOpensHisQuestPage()
        {
            QuestWindow.OpenLog();
            Assert.True(QuestWindow.IsOpen);
            QuestWindow.Close();
            Assert.False(QuestWindow.IsOpen);

            Fresh();
            var go = new GameObject("ImmersiveTrader_midka");
            TraderQuestApi.TryGetTrader("midka", out TraderInfo info);
            Assert.True(TraderQuestApi.Raise(new TraderQuestContext(Me, info, go.transform)));
            Assert.True(QuestWindow.IsOpen);
            QuestWindow.Close();
            Object.Destroy(go);
        }

        [Fact]
        public void AQuestIsAcceptedStepsOnCompletesAndUnlocksTheNext()
        {
            Fresh();
            QuestDef first = Q("midka_q1_supplies"), second = Q("midka_q2_miki");
            Assert.Equal(QuestState.Available, QuestProgress.GetState(first));
            Assert.Equal(QuestState.Locked, QuestProgress.GetState(second));
            Assert.True(QuestProgress.Accept(first, Me.transform.position));
            Assert.Contains("midka_q1_supplies [midka] Active step 0", GameFixture.Game.Run("it list quest"));
            GameFixture.Game.Run("it quest step");
            Assert.Equal(1, QuestProgress.Step(first));
            GameFixture.Game.Run("it quest complete midka_q1");
            Assert.Equal(QuestState.Done, QuestProgress.GetState(first));
            Assert.Equal(QuestState.Available, QuestProgress.GetState(second));
            Assert.Contains("No tracked quest.", GameFixture.Game.Run("it quest step"));
        }

        [Fact]
        public void AnAbortedQuestIsOfferedAgainAndUntracked()
        {
            Fresh();
            QuestDef q = Q("midka_q1_supplies");
            Assert.True(QuestProgress.Accept(q, Me.transform.position));
            Assert.True(QuestProgress.IsTracked(q));
            QuestProgress.Abort(q);
            Assert.Equal(QuestState.Available, QuestProgress.GetState(q));
            Assert.False(QuestProgress.IsTracked(q));
            Assert.False(QuestProgress.Accept(Q("midka_q2_miki"), Me.transform.position)); // still locked
        }

        [Fact]
        public void TheContractsPanelOpensOnTheHuntingPage()
        {
            Assert.True(QuestWindow.OpenContracts("midka", "Midka", null));
            Assert.True(QuestWindow.IsOpen);
            EngineLoop.Run(10);
            QuestWindow.Close();
            Assert.False(QuestWindow.IsOpen);
        }

        [Fact]
        public void TheQuestItemsAreRegisteredAndSpawnByCommand()
        {
            Assert.Equal(27, QuestItems.Registered);
            Assert.True(QuestItems.Readable.ContainsKey("IT_MikiLetter"));
            Assert.Contains("Spawned 27 quest items in front of you.", GameFixture.Game.Run("it spawn quest"));
        }

        [Fact]
        public void TheQuestCreaturesSpawnByCommand()
        {
            Assert.Contains("Spawned 2 x IT_StoneStag.", GameFixture.Game.Run("it spawn stag 2"));
            Assert.Contains("Test encounter 40 m ahead of you: shoal now, then stay within 15 m for 5 s.", GameFixture.Game.Run("it encounter"));
            Assert.Contains("Spawned Sea Dragon 25 m ahead of you.", GameFixture.Game.Run("it spawn seadragon"));
            Assert.NotNull(SeaDragon.Prefab.GetComponent<SeaDragonBrain>());
            // They hit for real: none is left to the next test.
            foreach (var c in Character.GetAllCharacters().Where(c => c.name.StartsWith("IT_StoneStag") || c.name.StartsWith("IT_SeaDragon")).ToList())
                ZNetScene.instance.Destroy(c.gameObject);
        }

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

        [Fact]
        public void SeaOrdersKeyTheirSlotAndKeepWaterSpotsApart()
        {
            var order = new SeaOrder { TraderId = "grimvald", Job = SeaJob.Den, Taken = 1234.7 };
            Assert.Equal("it:" + Me.GetPlayerID() + ":grimvald:2:1234", order.Key(Me));
            Assert.Equal(2, order.Last);
            Assert.Equal(3, new SeaOrder { Job = SeaJob.Package }.Last);
            var spots = new System.Collections.Generic.List<Vector3> { new Vector3(0f, 30f, 0f) };
            Assert.True(WaterSpots.Near(spots, new Vector3(400f, 0f, 400f), 600f));
            Assert.False(WaterSpots.Near(spots, new Vector3(500f, 0f, 500f), 600f));
            Assert.True(EncounterSite.Stage.Fight >= EncounterSite.Stage.Boiling);
        }
    }
}
