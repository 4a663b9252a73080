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

        private static GameObject Window => GameObject.Find("TD_Window");
        private static void Click(string button) => Window.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == button).onClick.Invoke();
        private static float TimerMinutes()
        {
            string[] t = Window.GetComponentsInChildren<TMPro.TMP_Text>(true).First(x => x.name == "timer").text.Split(':');
            return int.Parse(t[0]) + int.Parse(t[1].Substring(0, 2)) / 60f;
        }

        private static DummyUse StartAxeTraining()
        {
            var dummy = PlaceDummy();
            DummyStore.Set(0f);
            Assert.True(dummy.Interact(Me, false, false));
            Assert.True(TrainingWindow.TryMoveToSlot(Give("SurtlingCore")));
            Click("add");
            Assert.Equal(2f, TimerMinutes(), 2);
            Me.EquipItem(Give("AxeBronze"));
            Click("start");
            Assert.True(Training.Active);
            Assert.False(TrainingWindow.IsOpen);
            return dummy;
        }

        [Fact]
        public void TheDummysWindowTakesFuelStartsTrainingAndCountsDown()
        {
            var dummy = StartAxeTraining();
            EngineLoop.Run(600);
            Assert.True(Training.Gains > 0);
            Assert.True(dummy.Interact(Me, false, false));
            float before = TimerMinutes();
            EngineLoop.Run(600);
            Assert.True(TimerMinutes() < before);
            Click("stop");
            Click("close");
            Assert.False(Training.Active);
            Game.Run("it dummy remove");
        }

        [Fact]
        public void TrainingRaisesSkillsFasterRestsAtLowStaminaAndStopsWithAScoldOnMoving()
        {
            StartAxeTraining();
            EngineLoop.Run(120);
            var skill = Me.GetSkills().GetSkill(Skills.SkillType.Fishing);
            skill.m_level = 50f;
            skill.m_accumulator = 0f;
            Me.RaiseSkill(Skills.SkillType.Fishing, 1f);
            Assert.Equal(DummySettings.SkillBonus.Value, skill.m_accumulator, 3);
            skill.m_level = skill.m_accumulator = 0f;
            Me.UseStamina(Me.GetStamina());
            EngineLoop.Run(2);
            Assert.True(Training.Resting);
            int chat = Chat.instance.m_chatBuffer.Count;
            Input.SimulateKey(KeyCode.W, true);
            EngineLoop.Run(2);
            Input.SimulateKey(KeyCode.W, false);
            Assert.False(Training.Active);
            Assert.Contains(Chat.instance.m_chatBuffer.Skip(chat), l => l.Contains("COWARD") || l.Contains("QUITTER") || l.Contains("SOLDIER"));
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
