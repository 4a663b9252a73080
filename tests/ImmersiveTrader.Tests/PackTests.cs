/*
 * Runs the pack-animal and training-dummy features inside the shared running game and checks what
 * the player would see: HUD messages, the bar and window buttons, skill gains and dropped items.
 * Each pack test starts from Clear, which uses Home to revive the player on the meadows spot and
 * sweep away nearby characters, then removes every beast and pack item. Summon builds on Clear by
 * giving a pack item, using it and waiting out the cast. Dummy tests start from PlaceDummy or
 * StartTraining and end by removing the dummy with the console command. Time passes only through
 * EngineLoop.Run, so every wait below is a count of frames.
 */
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
    public class PackTests : System.IDisposable
    {
        /// <summary>
        /// The constructor reads this once, so the shared game is up before Me or any engine
        /// singleton is touched.
        /// </summary>
        private static GameFixture Game => GameFixture.Game;
        // Creatures hit for real: the player is kept from dying of one left by another test while he casts.
        public PackTests() { _ = Game; Me.SetGodMode(true); }
        /// <summary>
        /// Runs after every test, even a failing one, so god mode never carries over into the next
        /// test.
        /// </summary>
        public void Dispose() => Me.SetGodMode(false);

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Null when no message has been shown yet; tests read it right after the call that should
        /// have posted one.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();

        /// <summary>
        /// Finds the added item again by its drop prefab's name, taking the last match in inventory
        /// order, so the caller holds the ItemData that UseItem and PackItem work on; if nothing
        /// matches, Last throws and the test fails there.
        /// </summary>
        private static ItemDrop.ItemData Give(string prefab)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        // Alive, alone, on the meadows at the start, looking north.
        private static void Home()
        {
            // Resurrect comes first, so a player left dead by an earlier test can be moved and
            // act.
            Me.Resurrect();
            // Uses the terrain height at (5, 5), so he stands on the ground rather than inside or
            // above it.
            Me.transform.position = new Vector3(5f, ZoneSystem.instance.GetGroundHeight(new Vector3(5f, 0f, 5f)), 5f);
            Me.SetLookDir(Vector3.forward);
            // Nobody else's creatures (nor dummies) left standing round it.
            foreach (var c in Character.GetAllCharacters().ToList())
                if (c != Me && Vector3.Distance(c.transform.position, Me.transform.position) < 60f) ZNetScene.instance.Destroy(c.gameObject);
            // One frame lets the move and the destroys settle before the caller goes on.
            EngineLoop.Run(1);
        }

        /// <summary>
        /// Any dummy elsewhere in the world may still exist, so the one just placed is taken as the
        /// nearest to the player.
        /// </summary>
        private static DummyUse PlaceDummy()
        {
            Home();
            Assert.Contains(Game.Run("it dummy place"), l => l.StartsWith("A dummy stands at"));
            return DummyUse.All.OrderBy(d => (d.transform.position - Me.transform.position).sqrMagnitude).First();
        }

        // No beast out and no pack item carried: each pack test starts from this.
        private static void Clear()
        {
            Home();
            // ToArray copies the list before beasts are destroyed, and the Unity null check skips
            // ones already gone.
            foreach (var b in PackBeast.All.ToArray()) if (b) ZNetScene.instance.Destroy(b.gameObject);
            // PackKind.Of gives null for anything that is not a pack item; ToList copies before
            // removing.
            foreach (var i in Me.GetInventory().GetAllItems().Where(i => PackKind.Of(i) != null).ToList()) Me.GetInventory().RemoveItem(i);
            EngineLoop.Run(2);
        }

        /// <summary>
        /// Waits 200 frames, past the cast (a beast is still absent after 60), then finds the beast
        /// by the id PackItem.Out records on the item, which the caller gets back to check later.
        /// </summary>
        private static PackBeast Summon(string key, out ItemDrop.ItemData item)
        {
            Clear();
            item = Give("TD_JukiItem_" + key);
            Me.UseItem(Me.GetInventory(), item, true);
            EngineLoop.Run(200);
            return PackBeast.Find(PackItem.Out(item));
        }

        // The beast comes up to a random spot near its owner; the owner steps up to it, as the bar's bags and saddle want.
        private static void StepUpTo(PackBeast beast) { Me.transform.position = beast.transform.position - Me.transform.forward; EngineLoop.Run(1); }

        /// <summary>
        /// GameObject.Find only sees an active bar; the true argument lets inactive buttons be
        /// found, and invoking onClick directly needs no pointer input.
        /// </summary>
        private static void ClickBar(string action) =>
            GameObject.Find("td_juki_bar").GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == action).onClick.Invoke();

        /// <summary>
        /// Every pack kind needs a recipe named after its key that makes its item.
        /// </summary>
        [Fact]
        public void PackItemsAreSoldAtTheBenchAndASummonWantsRoom()
        {
            foreach (PackKind kind in PackKind.All)
                Assert.Contains(ObjectDB.instance.m_recipes, r => r && r.name == "IT_Table_Mount_" + kind.Key && r.m_item.name == kind.Item);
            Clear();
            var wall = new GameObject("wall");
            wall.transform.position = Me.transform.position;
            // A 40 × 20 × 40 box centred on the player fills the space a beast would take, so
            // using the boar is refused.
            wall.AddComponent<BoxCollider>().size = new Vector3(40f, 20f, 40f);
            var boar = Give("TD_JukiItem_boar");
            Me.UseItem(Me.GetInventory(), boar, true);
            Assert.Equal("There is no room for it here.", LastMessage);
            Object.Destroy(wall);
            Clear();
        }

        [Fact]
        public void ABeastComesAfterItsCastAndObeysTheBarAndItsKeys()
        {
            Clear();
            var boar = Give("TD_JukiItem_boar");
            Me.UseItem(Me.GetInventory(), boar, true);
            // After 60 frames the cast is still running, so no beast exists yet; 140 more bring
            // it.
            EngineLoop.Run(60);
            Assert.Null(PackBeast.Find(PackItem.Out(boar)));
            EngineLoop.Run(140);
            var beast = PackBeast.Find(PackItem.Out(boar));
            Assert.Equal(Me.gameObject, beast.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.True(GameObject.Find("td_juki_bar").activeSelf);
            ClickBar("Stop");
            EngineLoop.Run(2);
            // Stop leaves the beast standing, and Call sets the player as its follow target again.
            Assert.True(beast.Standing);
            ClickBar("Call");
            EngineLoop.Run(2);
            Assert.Equal(Me.gameObject, beast.GetComponent<MonsterAI>().GetFollowTarget());
            // The static keys array is reached by reflection; the first shortcut is bound to F9
            // here and set back to Empty afterwards so no later test sees it.
            var keys = (BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[])AccessTools.Field(typeof(PackManager), "keys").GetValue(null);
            keys[0].Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F9);
            Input.SimulateKey(KeyCode.F9, true);
            EngineLoop.Run(200);
            Input.SimulateKey(KeyCode.F9, false);
            keys[0].Value = BepInEx.Configuration.KeyboardShortcut.Empty;
            // After the key is held, the item records 0 as out and the beast object is gone, which
            // Unity's bool test reports as false.
            Assert.Equal(0L, PackItem.Out(boar));
            Assert.False(beast);
            Clear();
        }

        [Fact]
        public void AHurtBeastFleesFromItsAttacker()
        {
            var beast = Summon("boar", out _);
            var body = beast.GetComponent<Character>();
            var foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), beast.transform.position + Vector3.right * 2f, Quaternion.identity).GetComponent<Character>();
            // The greyling's AI is switched off so it stays where it was put and only the beast's
            // movement changes the distance.
            foe.GetComponent<BaseAI>().enabled = false;
            var hit = new HitData { m_point = beast.transform.position };
            // Thirty percent of the beast's maximum health, with the greyling set as attacker so
            // the beast knows whom to flee.
            hit.m_damage.m_damage = body.GetMaxHealth() * 0.3f;
            hit.SetAttacker(foe);
            body.Damage(hit);
            EngineLoop.Run(240);
            // The foe started 2 m away, so more than 6 m means the beast ran.
            Assert.True(beast.DistanceTo(foe.transform.position) > 6f, "it runs from the greyling");
            ZNetScene.instance.Destroy(foe.gameObject);
            Clear();
        }

        [Fact]
        public void TheBagsOpenFromTheBarAndADeadBeastDropsThemAndTakesItsItem()
        {
            var beast = Summon("boar", out var boar);
            StepUpTo(beast);
            ClickBar("Bags");
            // The failure text carries the last message, the distance and the collider count to
            // show why the bags did not open.
            Assert.True(InventoryGui.instance.IsContainerOpen(), LastMessage + beast.DistanceTo(Me.transform.position) + "/" + beast.Colliders?.Length);
            InventoryGui.instance.Hide();
            Assert.True(beast.Eq.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 3));
            // Stones already lying about are counted first, so only drops from the dying beast
            // raise the number.
            int stones = Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Stone"));
            // One tick before now puts the beast's end already in the past, so it dies within the
            // next frames.
            beast.GetComponent<ZNetView>().GetZDO().Set(PackBeast.ExpireKey, ZNet.instance.GetTime().Ticks - 1);
            EngineLoop.Run(150);
            Assert.True(Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Stone")) > stones);
            Assert.DoesNotContain(boar, Me.GetInventory().GetAllItems());
            Clear();
        }

        [Fact]
        public void ASaddledLoxIsRiddenFromTheBar()
        {
            StepUpTo(Summon("lox_siodlo", out _));
            ClickBar("Mount");
            // The same button mounts and dismounts.
            Assert.True(Me.IsRiding());
            ClickBar("Mount");
            Assert.False(Me.IsRiding());
            Clear();
        }

        [Fact]
        public void TheBeastWaitsAtTheGraveIsBroughtWhenFarAndGoesBackAtLogout()
        {
            var beast = Summon("wolf", out var wolf);
            // the player rises where he fell, so the host's 2 s check, falling within these frames, would release the grave wait at once
            Traverse.Create(typeof(PackNet)).Field("tick").SetValue(0f);
            // OnDeath is private and called by reflection, so the player dies without taking
            // damage.
            AccessTools.Method(typeof(Player), "OnDeath").Invoke(Me, null);
            EngineLoop.Run(5);
            Me.Resurrect();
            Assert.True(beast.GetComponent<ZNetView>().GetZDO().GetBool(PackBeast.GraveKey));
            PackBar.Do(Me, PackAction.Call);
            // Call then Stop leaves the beast standing, so reaching the player 80 m away can come
            // only from being brought when far.
            PackBar.Do(Me, PackAction.Stop);
            Vector3 home = Me.transform.position;
            Me.transform.position = home + new Vector3(80f, 0f, 0f);
            EngineLoop.Run(200);
            Assert.True(Vector3.Distance(beast.transform.position, Me.transform.position) < 10f);
            Me.transform.position = home;
            // Shutdown is called with true, then m_shuttingDown is cleared so the game keeps
            // running for the tests that follow.
            AccessTools.Method(typeof(global::Game), "Shutdown").Invoke(global::Game.instance, new object[] { true });
            AccessTools.Field(typeof(global::Game), "m_shuttingDown").SetValue(global::Game.instance, false);
            EngineLoop.Run(5);
            Assert.Equal(0L, PackItem.Out(wolf));
            Assert.False(beast);
            Clear();
        }

        [Fact]
        public void ASummonIsRefusedWhileAnotherIsOutOrDuringTheCooldown()
        {
            Clear();
            var boar = Give("TD_JukiItem_boar");
            var wolf = Give("TD_JukiItem_wolf");
            // Marking the boar as out in this world with id 42 is enough for the wolf's summon to
            // be refused.
            PackItem.SetOut(boar, 42L, ZNet.instance.GetWorldUID());
            Me.UseItem(Me.GetInventory(), wolf, true);
            Assert.Equal("Another pack animal of yours is already out.", LastMessage);
            PackItem.SetBack(boar, 50f, PackBeast.Day() * 7, 0d);
            // The wolf's time is set 12.5 s ahead; the message shows it as 13 s.
            PackItem.SetBack(wolf, 250f, PackBeast.Day() * 7, ZNet.instance.GetTimeSeconds() + 12.5d);
            Me.UseItem(Me.GetInventory(), wolf, true);
            Assert.Equal("Wait 13 s before calling it again.", LastMessage);
            // No beast is summoned here, so removing the two items stands in place of Clear.
            Me.GetInventory().RemoveItem(boar);
            Me.GetInventory().RemoveItem(wolf);
        }

        [Fact]
        public void TheBagsRefuseMoreThanTheirWeightLimit()
        {
            // A bare 2 × 2 inventory with no owner, given a weight limit of 10 by
            // PackStore.Register.
            var bags = new Inventory("bags", null, 2, 2);
            PackStore.Register(bags, 10f);
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            stone.m_stack = 1;
            Assert.True(bags.AddItem(stone));
            var heavy = stone.Clone();
            heavy.m_stack = 50;
            Assert.False(bags.AddItem(heavy));
            // The refusal also posts this HUD message.
            Assert.Equal("Too heavy for its bags.", LastMessage);
        }

        [Fact]
        public void AStackDroppedIntoNearlyFullBagsLeavesWhatDoesNotGoInWithThePlayer()
        {
            var bags = Summon("lox_siodlo", out _).Eq.GetInventory();
            // 1075 stones already fill the lox's bags almost to their limit.
            bags.AddItem("Stone", 1075, 1, 0, 0L, "");
            var stones = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            stones.m_stack = 50;
            Assert.True(Me.GetInventory().AddItem(stones, Me.GetInventory().FindEmptySlot(true)));
            // Only 25 of the 50 go in: 1100 stones make 550 weight, 0.5 each, and the other 25
            // stay in the player's stack.
            Assert.True(bags.MoveItemToThis(Me.GetInventory(), stones, 50, 5, 3));
            Assert.Equal(550f, bags.GetTotalWeight());
            Assert.Contains(stones, Me.GetInventory().GetAllItems());
            Assert.Equal(25, stones.m_stack);
            Me.GetInventory().RemoveItem(stones);
            Clear();
        }

        [Fact]
        public void TheJukiWordsAreEnglishAndFilled()
        {
            Assert.Equal("Wait 12 s before calling it again.", PackText.T("$td_juki_wait", 12));
            Assert.Equal("Come closer (within 2 m).", PackText.T("$td_juki_closer", 2.0f));
            // 6.5 days reads as 6 d 12 h.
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
            // The second remove finds nothing, since the only hand-placed dummy is already gone.
            Assert.Contains(Game.Run("it dummy remove"), l => l.StartsWith("No dummy put down by hand within 8 m"));
            // An unknown word is echoed back with the whole command.
            Assert.Contains(Game.Run("it dummy jump"), l => l == "Unknown: it dummy jump");
        }

        [Fact]
        public void CampDummyIsSavedOnlyNearACamp()
        {
            // Away from any camp, both the save and the reset are refused.
            Assert.Contains(Game.Run("it camp dummy"), l => l == "No camp within 120 m.");
            Assert.Contains(Game.Run("it camp dummy reset"), l => l == "No camp within 120 m.");
        }

        /// <summary>
        /// Found only while the window is active.
        /// </summary>
        private static GameObject Window => GameObject.Find("TD_Window");
        private static void Click(string button) => Window.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == button).onClick.Invoke();
        private static float TimerMinutes()
        {
            string[] t = Window.GetComponentsInChildren<TMPro.TMP_Text>(true).First(x => x.name == "timer").text.Split(':');
            // Reads "m:ss" as minutes, taking just the first two digits after the colon; "2:00"
            // gives 2.0.
            return int.Parse(t[0]) + int.Parse(t[1].Substring(0, 2)) / 60f;
        }

        private static DummyUse StartAxeTraining() => StartTraining("AxeBronze");
        private static DummyUse StartTraining(string held)
        {
            var dummy = PlaceDummy();
            // With the store first set to 0, one core added through the window must read exactly 2
            // minutes, checked to two places.
            DummyStore.Set(0f);
            Assert.True(dummy.Interact(Me, false, false));
            Assert.True(TrainingWindow.TryMoveToSlot(Give("SurtlingCore")));
            Click("add");
            Assert.Equal(2f, TimerMinutes(), 2);
            Me.EquipItem(Give(held));
            // A shield switches the window to its other mode before starting.
            if (held.StartsWith("Shield")) Click("mode");
            Click("start");
            Assert.True(Training.Active);
            // Starting closes the window, so later tests reopen it with Interact.
            Assert.False(TrainingWindow.IsOpen);
            return dummy;
        }

        [Fact]
        public void TheDummysWindowTakesFuelStartsTrainingAndCountsDown()
        {
            var dummy = StartAxeTraining();
            EngineLoop.Run(600);
            Assert.True(Training.Gains > 0);
            // Interacting again reopens the window, which shows the timer counting down.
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
            Me.SetGodMode(false); // god mode never runs out of stamina
            StartAxeTraining();
            EngineLoop.Run(120);
            var skill = Me.GetSkills().GetSkill(Skills.SkillType.Fishing);
            skill.m_level = 50f;
            skill.m_accumulator = 0f;
            Me.RaiseSkill(Skills.SkillType.Fishing, 1f);
            // With training on, raising Fishing by 1 at level 50 adds exactly the SkillBonus
            // setting, checked to three places.
            Assert.Equal(DummySettings.SkillBonus.Value, skill.m_accumulator, 3);
            // The skill is reset so the raised values do not stay on the shared player.
            skill.m_level = skill.m_accumulator = 0f;
            // Draining all stamina puts training into its rest.
            Me.UseStamina(Me.GetStamina());
            EngineLoop.Run(2);
            Assert.True(Training.Resting);
            // Only chat lines added after this count are searched for the scold.
            int chat = Chat.instance.m_chatBuffer.Count;
            Input.SimulateKey(KeyCode.W, true);
            // Holding W for two frames counts as moving, which stops training.
            EngineLoop.Run(2);
            Input.SimulateKey(KeyCode.W, false);
            Assert.False(Training.Active);
            Assert.Contains(Chat.instance.m_chatBuffer.Skip(chat), l => l.Contains("COWARD") || l.Contains("QUITTER") || l.Contains("SOLDIER"));
            Game.Run("it dummy remove");
        }

        [Fact]
        public void BlockTrainingTakesBlockedHitsThatRaiseBlocking()
        {
            var dummy = StartTraining("ShieldWood");
            EngineLoop.Run(200);
            var skill = Me.GetSkills().GetSkill(Skills.SkillType.Blocking);
            Assert.True(skill.m_accumulator > 0f);
            skill.m_level = skill.m_accumulator = 0f;
            Assert.True(dummy.Interact(Me, false, false));
            Click("stop");
            // Mode is clicked again to put the window back to its first mode, and the shield is
            // taken off, so later tests start with an axe.
            Click("mode");
            Click("close");
            Me.UnequipItem(Me.LeftItem);
            Game.Run("it dummy remove");
        }

        [Fact]
        public void TheDummyStandsFastUnderTheBlows()
        {
            var dummy = StartAxeTraining();
            Vector3 at = dummy.transform.position;
            EngineLoop.Run(600);
            // After 600 frames of blows the dummy must stand at exactly the same position.
            Assert.Equal(at, dummy.transform.position);
            Assert.True(Training.Active);
            Training.Stop("");
            Game.Run("it dummy remove");
        }

        [Fact]
        public void ACampPutsItsTradersDummyDown()
        {
            var site = ZoneSystem.instance.m_locations.First(l => l.m_prefabName == "ImmersiveTrader_Location_midka");
            // The camp is spawned far from the meadows spot, with full spawning, and given 300
            // frames to put its dummy down.
            var root = ZoneSystem.instance.SpawnLocation(site, 0, new Vector3(-600f, 30f, 600f), Quaternion.identity, ZoneSystem.SpawnMode.Full, new System.Collections.Generic.List<GameObject>());
            EngineLoop.Run(300);
            var spot = root.GetComponentInChildren<DummySpot>();
            Assert.Equal("midka", spot.TraderId);
            // The trader's dummy must stand within 3 m of the camp's spot.
            Assert.Contains(DummyUse.All, d => d.TraderId == "midka" && Vector3.Distance(d.transform.position, spot.transform.position) < 3f);
            // Standing 4 m from the spot puts the player well within the 120 m the camp commands
            // look for.
            Me.transform.position = spot.transform.position + new Vector3(4f, 0f, 0f);
            Assert.Contains(Game.Run("it camp dummy"), l => l.StartsWith("Saved: dummy    ; midka"));
            Assert.Contains(Game.Run("it camp dummy reset"), l => l.StartsWith("midka: the dummy goes back to the place beside the notice board"));
            // Home comes first, so the player is off the camp before it is destroyed.
            Home();
            Object.Destroy(root);
        }

        [Fact]
        public void ACampDummyWantsReputationFive()
        {
            var dummy = PlaceDummy();
            // Ties the dummy to the first trader that is not legendary, so using it asks for
            // reputation.
            dummy.GetComponent<ZNetView>().GetZDO().Set(DummySpot.KeyTrader, TraderRegistry.Traders.First(t => !t.IsLegendary).Id);
            Assert.True(dummy.Interact(Me, false, false));
            Assert.False(TrainingWindow.IsOpen);
            Assert.StartsWith("Reputation level 5 with ", LastMessage);
            // The trader tie is cleared so the dummy can be removed as one put down by hand.
            dummy.GetComponent<ZNetView>().GetZDO().Set(DummySpot.KeyTrader, "");
            Game.Run("it dummy remove");
        }
    }
}
