using System.Linq;
using HarmonyLib;
using ImmersiveTrader.AfkTraining;
using ImmersiveTrader.Mounts;
using ObriNia.Dummy;
using ObriNia.Pack;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The pack animals (juki) and the traders' training dummy.</summary>
    [Collection("game")]
    public class PackTests
    {
        private static GameFixture Game => GameFixture.Game;
        public PackTests() { _ = Game; }

        private static Player Me => Player.m_localPlayer;
        private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

        private static ItemDrop.ItemData Give(string prefab)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        private static DummyUse PlaceDummy()
        {
            Assert.Contains(Game.Run("it dummy place"), l => l.StartsWith("A dummy stands at"));
            return DummyUse.All.OrderBy(d => (d.transform.position - Me.transform.position).sqrMagnitude).First();
        }

        [Fact]
        public void PackItemsAreSoldAtTheBenchAndASummonWantsFreeGround()
        {
            foreach (PackKind kind in PackKind.All) Assert.NotNull(ObjectDB.instance.GetItemPrefab(kind.Item));
            Assert.Contains(ObjectDB.instance.m_recipes, MountsPart.IsRecipe);
            var boar = Give("TD_JukiItem_boar");
            // A block of rock round the player leaves no spot 2-8 m ahead free.
            var rock = new GameObject("Rock", typeof(BoxCollider));
            rock.transform.position = Me.transform.position;
            rock.GetComponent<BoxCollider>().size = new Vector3(30f, 6f, 30f);
            Me.UseItem(Me.GetInventory(), boar, true);
            EngineLoop.Run(240);
            Object.Destroy(rock);
            Assert.Equal("There is no room for it here.", LastMessage);
            Assert.Equal(0L, PackItem.Out(boar));
            Me.GetInventory().RemoveItem(boar);
        }

        [Fact]
        public void ASummonIsRefusedWhileAnotherIsOutOrDuringTheCooldown()
        {
            var boar = Give("TD_JukiItem_boar");
            var wolf = Give("TD_JukiItem_wolf");
            PackItem.SetOut(boar, 42L, ZNet.instance.GetWorldUID());
            Me.UseItem(Me.GetInventory(), wolf, true);
            Assert.Equal("Another pack animal of yours is already out.", LastMessage);
            PackItem.SetBack(boar, 50f, PackBeast.Day() * 7, 0d);
            PackItem.SetBack(wolf, 250f, PackBeast.Day() * 7, ZNet.instance.GetTimeSeconds() + 12.5d);
            Me.UseItem(Me.GetInventory(), wolf, true);
            Assert.Equal("Wait 13 s before calling it again.", LastMessage);
            Me.GetInventory().RemoveItem(boar);
            Me.GetInventory().RemoveItem(wolf);
        }

        [Fact]
        public void TheBagsRefuseMoreThanTheirWeightLimit()
        {
            var bags = new Inventory("bags", null, 2, 2);
            PackStore.Register(bags, 10f);
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            stone.m_stack = 1;
            Assert.True(bags.AddItem(stone));
            var heavy = stone.Clone();
            heavy.m_stack = 50;
            Assert.False(bags.AddItem(heavy));
            Assert.Equal("Too heavy for its bags.", LastMessage);
        }

        [Fact]
        public void TheJukiWordsAreEnglishAndFilled()
        {
            Assert.Equal("Wait 12 s before calling it again.", PackText.T("$td_juki_wait", 12));
            Assert.Equal("Come closer (within 2 m).", PackText.T("$td_juki_closer", 2.0f));
            Assert.Equal("Life: 6 d 12 h", PackBeast.LifeText(6.5 * PackBeast.Day()));
            Assert.Equal("Speed", Localization.instance.Localize("$td_juki_speed"));
        }

        [Fact]
        public void TheDummyCommandsPlaceListAndRemove()
        {
            Assert.Contains(Game.Run("it dummy help"), l => l.StartsWith("  it dummy place"));
            PlaceDummy();
            Assert.Contains(Game.Run("it dummy list"), l => l.Contains("put down by hand"));
            Assert.Contains(Game.Run("it dummy remove"), l => l == "The dummy was taken away.");
            Assert.Contains(Game.Run("it dummy remove"), l => l.StartsWith("No dummy put down by hand within 8 m"));
            Assert.Contains(Game.Run("it dummy jump"), l => l == "Unknown: it dummy jump");
        }

        [Fact]
        public void CampDummyIsSavedOnlyNearACamp()
        {
            Assert.Contains(Game.Run("it camp dummy"), l => l == "No camp within 120 m.");
            Assert.Contains(Game.Run("it camp dummy reset"), l => l == "No camp within 120 m.");
        }

        [Fact]
        public void TheDummyOpensItsWindowTakesFuelAndTrainsUntilTheMinutesRunOut()
        {
            var dummy = PlaceDummy();
            DummyStore.Set(0f);
            Assert.True(dummy.Interact(Me, false, false));
            Assert.True(TrainingWindow.IsOpen);
            Assert.False(Training.Start(dummy, false));
            Assert.Equal(DummySettings.NeedMaterials, LastMessage);
            Assert.True(TrainingWindow.TryMoveToSlot(Give("SurtlingCore")));
            AccessTools.Method(typeof(TrainingWindow), "AddFuel").Invoke(null, null);
            Assert.Equal(2f, dummy.Stored, 2);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("AxeBronze"), 1);
            Me.EquipItem(Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == "AxeBronze"));
            Assert.True(Training.Start(dummy, false));
            EngineLoop.Run(600);
            Assert.True(Training.Remaining < 2f);
            Training.Stop("");
            TrainingWindow.Close();
            Game.Run("it dummy remove");
        }

        [Fact]
        public void ACampPutsItsTradersDummyDown()
        {
            var site = ZoneSystem.instance.m_locations.First(l => l.m_prefabName == "ImmersiveTrader_Location_midka");
            var root = ZoneSystem.instance.SpawnLocation(site, 0, new Vector3(-600f, 30f, 600f), Quaternion.identity, ZoneSystem.SpawnMode.Full, new System.Collections.Generic.List<GameObject>());
            EngineLoop.Run(300);
            var spot = root.GetComponentInChildren<DummySpot>();
            Assert.Equal("midka", spot.TraderId);
            Assert.Contains(DummyUse.All, d => d.TraderId == "midka" && Vector3.Distance(d.transform.position, spot.transform.position) < 3f);
            Object.Destroy(root);
        }

        [Fact]
        public void ACampDummyWantsReputationFive()
        {
            var dummy = PlaceDummy();
            dummy.GetComponent<ZNetView>().GetZDO().Set(DummySpot.KeyTrader, TraderRegistry.Traders.First(t => !t.IsLegendary).Id);
            Assert.True(dummy.Interact(Me, false, false));
            Assert.False(TrainingWindow.IsOpen);
            Assert.StartsWith("Reputation level 5 with ", LastMessage);
            dummy.GetComponent<ZNetView>().GetZDO().Set(DummySpot.KeyTrader, "");
            Game.Run("it dummy remove");
        }
    }
}
