/*
 * Runs the plug-in's foods, garden, armour, kit, weapon, world-refresh, dump and admin features
 * inside one shared running game. Most tests send console lines through GameFixture.Game.Run and
 * match the printed lines. Others place prefabs in front of the local player and step EngineLoop.
 * Every test in the "game" collection shares the same world, player and inventory, so a test that
 * places objects, fills the inventory, equips items, eats food or changes vegetation undoes that
 * at its end. Place gives new objects a frame to start, and Later jumps network time so timed
 * growth and production happen without real waiting.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Armor;
using ImmersiveTrader.Roots;
using ImmersiveTrader.Weapons;
using ObriNia.ItemKit;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>Roots and remedies, the armour sets, the item kit and the weapons, through the plug-in's start.</summary>
    [Collection("game")]
    public class RootsTests
    {
        /// <summary>
        /// Reading GameFixture.Game makes sure the shared game has started before any test body
        /// runs; the value itself is thrown away.
        /// </summary>
        public RootsTests() { _ = GameFixture.Game; }

        [Fact]
        public void FoodsRegisterInThreeTiersAndSpawnInFrontOfThePlayer()
        {
            // Any "Foods: " line other than 0 of 147 passes, so at least one food must have
            // registered at start.
            Assert.Contains(GameFixture.Game.Run("it status"), l => l.StartsWith("Foods: ") && l != "Foods: 0/147");
            // The single id F03 yields three registered definitions, one per tier, so the
            // registry's keys must be more than the bare id.
            Assert.Equal(3, RootsModule.Registered.Values.Count(f => f.Id == "F03"));
            // The reply counts kinds of food, so asking for one id gives 1 whatever the two
            // numbers after it are.
            Assert.Contains("Spawned 1 kinds of food in front of the player.", GameFixture.Game.Run("it spawn food F03 2 3"));
            Assert.Contains(GameFixture.Game.Run("it list food"), l => l.StartsWith("F03 — "));
            Assert.Contains(GameFixture.Game.Run("it spawn raw 1"), l => l.StartsWith("Spawned ") && l.EndsWith(" raw foods."));
        }

        [Fact]
        public void ABadFoodCommandPrintsTheUsageAndASecondTierReplacesTheFirst()
        {
            // With 99 as the last number the command prints FoodsCommand.Help instead of spawning
            // anything.
            Assert.Contains(FoodsCommand.Help, GameFixture.Game.Run("it spawn food F03 99"));
            // An unknown list kind answers with the usage line naming the three kinds that exist.
            Assert.Contains("it list food|plants|garden", GameFixture.Game.Run("it list trees"));
            FoodDefinition poor = RootsModule.Registered.Values.First(f => f.Id == "F03" && f.Tier == 1);
            FoodDefinition best = RootsModule.Registered.Values.First(f => f.Id == "F03" && f.Tier == 3);
            // The tier 3 definition has its own name and a prefab ending in _T3, so each tier is a
            // separate item rather than the same one renamed.
            Assert.True(best.Name != poor.Name && best.Prefab.EndsWith("_T3"));
        }

        [Fact]
        public void GardenItemsAndSeedsSpawnAndTheirAmountsAreChecked()
        {
            Assert.Contains("IT_Clay", GameFixture.Game.Run("it list garden"));
            // The reply reports the plant items actually spawned: 2 here, for an argument of 3.
            Assert.Contains("Plant items spawned: 2", GameFixture.Game.Run("it spawn seeds 3"));
            // 99 lies outside the 1–50 range, so only the usage text comes back.
            Assert.Contains("it spawn garden [1–50]", GameFixture.Game.Run("it spawn garden 99"));
            // This passes only while no trap stands within 20 m, which is why the trap test
            // destroys both of its traps.
            Assert.Contains("No traps within 20 m.", GameFixture.Game.Run("it garden nearby"));
        }

        [Fact]
        public void WorldRefreshCountsUpAndOnlyRefreshStartsOne()
        {
            // "it world refresh" raises Generation by one and names the new number, while "it
            // world force" only prints the usage with the count so far; the final equality shows
            // force started nothing.
            int before = WorldRefresh.Generation;
            Assert.Contains(GameFixture.Game.Run("it world refresh"), l => l.StartsWith("World refresh " + (before + 1) + " started."));
            Assert.Contains(GameFixture.Game.Run("it world force"), l => l.StartsWith("it world refresh - ") && l.EndsWith("(refreshes so far: " + (before + 1) + ")"));
            Assert.Equal(before + 1, WorldRefresh.Generation);
        }

        [Fact]
        public void TheSelfCheckReportsEveryArmourPieceAndTheWeapons()
        {
            // Forget is called first so the counts checked below come from this Run alone.
            ArmorSelfCheck.Forget();
            ArmorSelfCheck.Run();
            // The expected totals are 48 armour pieces and 2 weapons, all of them good and none
            // listed in Wrong.
            Assert.Equal(48, ArmorSelfCheck.Pieces);
            Assert.Equal(2, ArmorSelfCheck.WeaponCount);
            Assert.Equal((48, 2), (ArmorSelfCheck.PiecesGood, ArmorSelfCheck.WeaponsGood));
            Assert.Empty(ArmorSelfCheck.Wrong);
        }

        [Fact]
        public void ALightSetPieceGetsItsArmourWeightAndSharedSetEffect()
        {
            // Bare SharedData objects, not attached to any prefab, let SetPerks.Apply be checked
            // on its own.
            var jerkin = new ItemDrop.ItemData.SharedData();
            var hood = new ItemDrop.ItemData.SharedData();
            // Apply returns true for the plug-in's own pieces and false for a vanilla name such as
            // HelmetBronze, which it leaves untouched.
            Assert.True(SetPerks.Apply(jerkin, "IT_MountainFurJerkin"));
            Assert.True(SetPerks.Apply(hood, "IT_MountainFurHelm"));
            Assert.False(SetPerks.Apply(new ItemDrop.ItemData.SharedData(), "HelmetBronze"));
            Assert.Equal(11f, jerkin.m_armor);
            Assert.Equal(3, jerkin.m_setSize);
            // Assert.Same shows both pieces hold one shared set effect instance, not a copy each.
            Assert.Same(jerkin.m_setStatusEffect, hood.m_setStatusEffect);
            Assert.Contains(jerkin.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            var effect = (SE_DataEffect)jerkin.m_setStatusEffect;
            Assert.Equal(Skills.SkillType.Run, effect.ExtraSkills.Single().Key);
            // The stamina regen multiplier is compared to 1.06 to three decimal places.
            Assert.Equal(1.06f, effect.m_staminaRegenMultiplier, 3);
        }

        [Fact]
        public void TheKitBuildsAnItemFromItsFileWithTheSetOfTheFile()
        {
            // An ItemFile built in memory with one set and two items that both name that set.
            var file = new ItemFile();
            file.Sets.Add(new SetDef { Id = "TestKitSet", Name = "Test set", Effect = new EffectDef { StaminaRegen = 0.5f } });
            file.Items.Add(new ItemDef { Id = "IT_TestKitHelm", Base = "HelmetBronze", Name = "Kit helm", Set = "TestKitSet", Stats = new StatsDef { Armor = 42f } });
            file.Items.Add(new ItemDef { Id = "IT_TestKitChest", Base = "ArmorBronzeChest", Set = "TestKitSet" });
            // A first build succeeds. Building the same id again returns false, and so does an
            // item whose base prefab does not exist.
            Assert.True(Builder.Build(file.Items[0], file));
            Assert.False(Builder.Build(file.Items[0], file));
            Assert.False(Builder.Build(new ItemDef { Id = "IT_TestKitNone", Base = "NoSuchItem" }, file));
            var shared = Jotunn.Managers.PrefabManager.Instance.GetPrefab("IT_TestKitHelm").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(42f, shared.m_armor);
            Assert.Equal("Kit helm", shared.m_name);
            // The set size is 2 because two items in the file name TestKitSet, even though only
            // the helm has been built.
            Assert.Equal(2, shared.m_setSize);
            Assert.Equal("Test set", shared.m_setStatusEffect.m_name);
            // HelmetBronze keeps its own armour, so the build changed the new item and not its
            // base.
            Assert.NotEqual(42f, ZNetScene.instance.GetPrefab("HelmetBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_armor);
        }

        [Fact]
        public void TheStormBurstThrowsBoltsThatGoOutAfterHalfASecond()
        {
            // Adding BjornGroundFx with the "stormhit" preset is enough; within two frames it adds
            // BjornBolts and five line renderers as children.
            var burst = new GameObject("storm test");
            burst.AddComponent<BjornGroundFx>().Preset = "stormhit";
            EngineLoop.Run(2);
            Assert.NotNull(burst.GetComponent<BjornBolts>());
            Assert.Equal(5, burst.GetComponentsInChildren<LineRenderer>().Length);
            // Steps one frame at a time, at most 60, and stops early once BjornBolts has removed
            // itself; the next assert fails if 60 frames were not enough.
            for (int i = 0; i < 60 && burst.GetComponent<BjornBolts>() != null; i++) EngineLoop.Run(1);
            Assert.Null(burst.GetComponent<BjornBolts>());
        }

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Hands out a Clone of the prefab's ItemData so each use gets its own item instance.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        /// <summary>
        /// Spawns the prefab 3 m along world forward from the player, activates it and runs one
        /// frame so it has started. Every call uses the same spot, which the trap test relies on.
        /// </summary>
        private static GameObject Place(string prefab) { var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Me.transform.position + Vector3.forward * 3f, Quaternion.identity); go.SetActive(true); EngineLoop.Run(1); return go; }
        /// <summary>
        /// Moves network time forward by the given seconds, then runs 70 frames so components that
        /// compare net time act on the jump.
        /// </summary>
        private static void Later(double seconds) { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds); EngineLoop.Run(70); }

        [Fact]
        public void TheArmourSetsStandOnTheBenchWithTheirSetEffects()
        {
            var chest = ObjectDB.instance.GetItemPrefab("IT_IronSentinelChest").GetComponent<ItemDrop>().m_itemData.m_shared;
            // The chest belongs to the three-piece IronSentinel set, whose effect is named
            // SetEffect_IronSentinel.
            Assert.Equal(("IronSentinel", 3, "SetEffect_IronSentinel"), (chest.m_setName, chest.m_setSize, chest.m_setStatusEffect.name));
            Assert.Equal(ItemDrop.ItemData.ItemType.Chest, chest.m_itemType);
            var recipe = ArmorRecipes.All(ObjectDB.instance).Single(r => r.Key == "Armor_IT_IronSentinelChest");
            // The first quality level of the chest's recipe takes the white bronze chest, so one
            // set is upgraded from another.
            Assert.Equal("IT_WhiteBronzeChest", recipe.CostsByQuality[0].Key.name);
            // Counts the armour pieces that have at least one recipe; all 48 must have one.
            Assert.Equal(48, ArmorRecipes.AllPieces().Count(p => ArmorRecipes.All(ObjectDB.instance).Any(r => r.Result.name == p)));
            // The r && check skips recipe entries that Unity reports as destroyed before their
            // name is read.
            Assert.Contains(ObjectDB.instance.m_recipes, r => r && r.name.StartsWith("IT_Table_") && r.m_item.name == "IT_EmberboneLegs");
        }

        [Fact]
        public void AFoodTierLowersItsCostAndOnlyOneTierOfAFamilyIsEaten()
        {
            // Clears earlier meals so only this test's foods count; they are cleared again at the
            // end for later tests.
            Me.GetFoods().Clear();
            float cost = 20f;
            Assert.True(Me.EatFood(Item("IT_F01_SmokedBoarJerky_T2")));
            // An attack stamina cost of 20 passes through the status effect manager and comes out
            // cut by FoodRules.Percent(2), the tier of the jerky eaten.
            Me.GetSEMan().ModifyAttackStaminaUsage(20f, ref cost);
            Assert.Equal(20f * (1f - FoodRules.Percent(2)), cost, 3);
            // Tier 3 of family F01 is refused while its tier 2 is active, but family F03 can still
            // be eaten.
            Assert.False(Me.CanEat(Item("IT_F01_SmokedBoarJerky_T3"), false));
            Assert.True(Me.CanEat(Item("IT_F03_DriedQueensJam_T3"), false));
            Assert.True(Me.EatFood(Item("IT_F17_SmokedEyescream")));
            // The eitr cost of 10 is expected to shrink by Percent(1) alone, so only the second
            // food, which has no tier suffix, counts toward eitr here.
            Assert.Equal(10f * (1f - FoodRules.Percent(1)), new Attack { m_attackEitr = 10f }.GetAttackEitr(Me, null), 3);
            Me.GetFoods().Clear();
        }

        [Fact]
        public void FoodRulesSumTheBestTierOfTheThreeBestSources()
        {
            // A appears twice, with tiers 3 and 1, so its best tier 3 is kept. D is the fourth
            // source, so only A 3, B 2 and C 1 are summed, for 0.05 in all.
            var eaten = new Dictionary<string, int> { ["A"] = 3, ["B"] = 2, ["C"] = 1, ["D"] = 1 }.ToList();
            eaten.Add(new KeyValuePair<string, int>("A", 1));
            Assert.Equal(0.05f, FoodRules.Percent(eaten), 4);
            // Reduce with these three arguments must come out at exactly 0.
            Assert.Equal(0f, FoodRules.Reduce(1f, 50f, 0.05f));
        }

        [Fact]
        public void ACropGrowsIntoItsMaturePlantOverTime()
        {
            // The crop seedling is placed, and then time jumps one second past its grow time.
            var crop = Place("IT_Crop0");
            Vector3 at = crop.transform.position;
            Later(crop.GetComponent<Plant>().m_growTime + 1);
            // Unity's false for a destroyed object shows the seedling was replaced.
            Assert.False(crop);
            // The mature plant must stand at exactly the seedling's position; it is destroyed
            // afterwards so later tests do not find it.
            Pickable mature = Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).FirstOrDefault(p => p.name.StartsWith("IT_Crop0_Mature") && p.transform.position == at);
            Assert.NotNull(mature);
            ZNetScene.instance.Destroy(mature.gameObject);
        }

        [Fact]
        public void AMosquitoTrapFillsOverTimeGivesItsCatchAndTwoTrapsTooCloseStop()
        {
            var trap = Place("IT_MosquitoTrap");
            // Five frames let the trap start. Time then moves on in two halves that total one
            // second more than SecondsPerUnit, so exactly one unit of the four is made.
            EngineLoop.Run(5);
            Later(GardenRules.SecondsPerUnit / 2);
            Later(GardenRules.SecondsPerUnit / 2 + 1);
            Assert.Contains(GameFixture.Game.Run("it garden nearby"), l => l.StartsWith("Mosquito Trap: 1/4;") && l.Contains("Working"));
            int Needles() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("Needle"));
            int needles = Needles();
            // The trap is emptied through its Beehive component, which drops one Needle into the
            // world and resets the count to 0/4.
            Assert.True(trap.GetComponent<Beehive>().Interact(Me, false, false));
            Assert.Equal(needles + 1, Needles());
            Assert.Contains(GameFixture.Game.Run("it garden nearby"), l => l.StartsWith("Mosquito Trap: 0/4;"));
            // The second trap lands on the same spot as the first because Place always uses one
            // position, so DrarinorInsectProducer.Blocked reports it as too close.
            var twin = Place("IT_MosquitoTrap");
            EngineLoop.Run(2);
            Assert.Equal("Mosquito traps are too close together.", twin.GetComponent<DrarinorInsectProducer>().Blocked());
            ZNetScene.instance.Destroy(trap); ZNetScene.instance.Destroy(twin); EngineLoop.Run(1);
        }

        [Fact]
        public void ARosemaryPlanterStartsTrimmedAndGivesLeavesOnceRegrown()
        {
            var planter = Place("IT_RosemaryPlanter").GetComponent<Pickable>();
            // A fresh planter starts trimmed, so picking it at once fails.
            Assert.False(planter.Interact(Me, false, false));
            EngineLoop.Run(300);
            // Time jumps one second past the configured regrow minutes, converted to seconds.
            Later(RootsModule.RosemaryRegrowMinutes.Value * 60f + 1);
            string leaves = Item("IT_RosemaryLeaves").m_shared.m_name;
            int before = Me.GetInventory().CountItems(leaves);
            Assert.True(planter.Interact(Me, false, false));
            // One pick gives three leaves, which are removed again so inventory counts stay as
            // they were for later tests.
            Assert.Equal(before + 3, Me.GetInventory().CountItems(leaves));
            Me.GetInventory().RemoveItem(leaves, 3);
            ZNetScene.instance.Destroy(planter.gameObject);
        }

        [Fact]
        public void TheScrewPressGivesBileByTheFishAndFiveForSerpentMeat()
        {
            // Reads the input names of the recipe called IT_Recipe_FishBile_x plus the amount, in
            // recipe order. Single fails if that name is missing or appears twice.
            string[] Fish(int bile) => ObjectDB.instance.m_recipes.Single(r => r && r.name == "IT_Recipe_FishBile_x" + bile).m_resources.Select(q => q.m_resItem.name).ToArray();
            Assert.Equal(new[] { "Fish1", "Fish5" }, Fish(2));
            Assert.Equal(new[] { "Fish3", "Fish9", "Fish11", "SerpentMeat", "BoneMawSerpentMeat" }, Fish(5));
        }

        [Fact]
        public void TheScrewPressMakesOilAtThePrepTableAndThreeCauldronExtensionsMakeTheKhachapuri()
        {
            // m_selectedRecipe is a private field of InventoryGui, so Traverse sets it directly to
            // make the craft button craft the chosen recipe.
            var selected = HarmonyLib.Traverse.Create(InventoryGui.instance).Field("m_selectedRecipe");
            var built = new List<GameObject>();
            // Places the station and then its extensions, adds exactly the recipe's inputs, opens
            // the station, crafts once, takes away leftovers and products, and returns how many
            // were made.
            int Craft(string station, string recipe, params string[] extensions)
            {
                built.Add(Place(station));
                foreach (string e in extensions) built.Add(Place(e));
                Recipe r = ObjectDB.instance.m_recipes.Single(q => q && q.name == recipe);
                foreach (Piece.Requirement q in r.m_resources) Me.GetInventory().AddItem(q.m_resItem.gameObject, q.m_amount);
                // The station is the object placed just before its extensions. In the second call,
                // built holds 2 + 4 = 6 objects, and 6 − 1 − 3 = 2 picks the cauldron.
                Assert.True(built[built.Count - 1 - extensions.Length].GetComponent<CraftingStation>().Interact(Me, false, false));
                selected.SetValue(new InventoryGui.RecipeDataPair(r, null));
                InventoryGui.instance.m_craftButton.onClick.Invoke();
                // Removes whatever inputs the craft did not use, so a failed craft leaves no stray
                // items behind.
                foreach (Piece.Requirement q in r.m_resources) Me.GetInventory().RemoveItem(q.m_resItem.m_itemData.m_shared.m_name, q.m_amount);
                string made = r.m_item.m_itemData.m_shared.m_name;
                int count = Me.GetInventory().CountItems(made);
                Me.GetInventory().RemoveItem(made, count);
                return count;
            }
            Assert.Equal(1, Craft("piece_preptable", "IT_Recipe_SunflowerOil", "IT_ScrewPress"));
            Assert.Equal(1, Craft("piece_cauldron", "Recipe_IT_Khachapuri", "cauldron_ext1_spice", "cauldron_ext3_butchertable", "cauldron_ext5_mortarandpestle"));
            // Clears the selection and the station in use so later tests do not start inside a
            // crafting menu.
            selected.SetValue(null);
            Me.SetCraftingStation(null);
            foreach (GameObject go in built) ZNetScene.instance.Destroy(go);
        }

        [Fact]
        public void TheSmokehouseSmokesAFoodWithWoodOverTime()
        {
            // The smokehouse is a Smelter, so its wood and ore switches are used directly with the
            // player as the user.
            var house = Place("IT_Smokehouse").GetComponent<Smelter>();
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 8);
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoarJerky"), 1);
            // Eight uses load all eight pieces of wood that were added; the jerky then goes in as
            // the ore.
            for (int i = 0; i < 8; i++) house.m_addWoodSwitch.m_onUse(house.m_addWoodSwitch, Me, null);
            Assert.True(house.m_addOreSwitch.m_onUse(house.m_addOreSwitch, Me, null));
            // Smoked jerky is counted by prefab name among ItemDrop objects in the world.
            int Smoked() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("IT_F01_SmokedBoarJerky"));
            int before = Smoked();
            EngineLoop.Run(40, 60f);
            Assert.Equal(before + 1, Smoked());
            ZNetScene.instance.Destroy(house.gameObject);
        }

        [Fact]
        public void TheStaffBendsTheSpineToTheAimWhileSwinging()
        {
            // Spine1 is the bone whose rotation shows the bend.
            var spine = Me.GetComponent<VisEquipment>().m_bodyModel.bones.First(b => b.name == "Spine1");
            var staff = Item("IT_BjornStormchain");
            Me.GetInventory().AddItem(staff);
            Me.EquipItem(staff);
            // The look direction is tilted upward, so aiming needs the spine to bend.
            Me.SetLookDir(new Vector3(0f, 0.5f, 1f));
            Assert.True(Me.StartAttack(null, false));
            EngineLoop.Run(10);
            // Ten frames into the swing the bone is more than 5° from rest. After 200 frames it is
            // back at rest, checked to one decimal place.
            Assert.True(Quaternion.Angle(spine.localRotation, Quaternion.identity) > 5f);
            EngineLoop.Run(200);
            Assert.Equal(0f, Quaternion.Angle(spine.localRotation, Quaternion.identity), 1);
            Me.UnequipItem(staff); Me.GetInventory().RemoveItem(staff);
            // Resets the look direction to forward for the tests that follow.
            Me.SetLookDir(Vector3.forward);
        }

        [Fact]
        public void TheImprovedMeadsLastLongerOrShorterByTheirRule()
        {
            var minor = ObjectDB.instance.GetItemPrefab("IT_MeadHealthMinor").GetComponent<ItemDrop>().m_itemData.m_shared;
            var frost = ObjectDB.instance.GetItemPrefab("IT_MeadFrostResist").GetComponent<ItemDrop>().m_itemData.m_shared;
            // Both improved meads are compared against the ttl of the vanilla frost resist mead,
            // to two decimal places.
            float baseTtl = ObjectDB.instance.GetItemPrefab("MeadFrostResist").GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect.m_ttl;
            Assert.Equal(baseTtl * 0.8f, minor.m_consumeStatusEffect.m_ttl, 2);
            Assert.Equal(baseTtl * 1.2f, frost.m_consumeStatusEffect.m_ttl, 2);
        }

        [Fact]
        public void WildPlantsRowanAndMushroomsAreInTheWorldsVegetation()
        {
            // Entries without a prefab are skipped before their names are read.
            var wild = ZoneSystem.instance.m_vegetation.Where(v => v.m_prefab).Select(v => v.m_prefab.name).ToList();
            Assert.Contains("IT_RowanBush1", wild);
            Assert.Contains("IT_WildMushroomGreen", wild);
            Assert.Contains("IT_Crop4_Mature", wild);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("IT_Khachapuri"));
        }

        [Fact]
        public void AWorldRefreshGrowsAWildSunflowerInTheZoneThePlayerStartedIn()
        {
            // The zone round the origin was explored before the mod's kinds joined the table; sunflowers set to 99%.
            var sunflower = ZoneSystem.instance.m_vegetation.Single(v => v.m_prefab && v.m_prefab.name == "IT_Crop1_Mature");
            // The sunflower's spawn chance is saved, raised to 0.99 for the refresh, and put back
            // before any assert so a failure cannot leave the table changed.
            float chance = sunflower.m_max;
            sunflower.m_max = 0.99f;
            // Only mature sunflowers standing in zone (0,0) count.
            Pickable[] Grown() => Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Where(p => p.name.StartsWith("IT_Crop1_Mature") && ZoneSystem.GetZone(p.transform.position) == new Vector2s(0, 0)).ToArray();
            Assert.Empty(Grown());
            GameFixture.Game.Run("it world refresh");
            // Twelve times sixty frames give the refresh time to regenerate the zone.
            EngineLoop.Run(12 * 60);
            Pickable[] grown = Grown();
            sunflower.m_max = chance;
            // The grown plants are destroyed before the count is checked so they never outlive the
            // test.
            foreach (Pickable p in grown) ZNetScene.instance.Destroy(p.gameObject);
            Assert.Single(grown);
        }

        [Fact]
        public void TheDumpsWriteTheirFilesAndPasteNeedsACopy()
        {
            // Each dump or paste command is checked only by the start or end of its reply.
            Assert.Contains(GameFixture.Game.Run("it dumpnear 10"), l => l.StartsWith("Near 10 m: "));
            Assert.Contains(GameFixture.Game.Run("it paste nothing"), l => l.StartsWith("No ") && l.EndsWith("copy-nothing.txt (it copyarea first)."));
            Assert.Contains(GameFixture.Game.Run("it dumploc NoSuchPlace"), l => l.StartsWith("No location 'NoSuchPlace'."));
            Assert.Contains(GameFixture.Game.Run("it dumpsprites status"), l => l.StartsWith("Status effect icons: "));
        }

        [Fact]
        public void ACopiedAreaPastesInFrontOfThePlayerAndClears()
        {
            var bench = Place("piece_workbench");
            Vector3 p = bench.transform.position;
            // Invariant formatting keeps the coordinates culture-neutral so the command parses
            // them.
            Assert.Contains(GameFixture.Game.Run(System.FormattableString.Invariant($"it copyarea rwtest {p.x} {p.y} {p.z} 3 piece_workbench")), l => l.StartsWith("Saved 1 objects to "));
            Assert.Contains(GameFixture.Game.Run("it paste rwtest"), l => l.StartsWith("Pasted rwtest: 1 parts, 8 m in front of you"));
            // Clearing removes the one pasted copy; the original bench is destroyed separately.
            Assert.Contains("Removed 1 pasted copies.", GameFixture.Game.Run("it paste clear"));
            ZNetScene.instance.Destroy(bench);
        }

        /// <summary>
        /// A fake socket with a fixed host name that always reports itself connected.
        /// </summary>
        private sealed class Socket : ISocket { public string Host; public string GetHostName() => Host; public bool IsConnected() => true; }

        [Fact]
        public void TheServerAnswersAnAdminAskFromItsAdminFile()
        {
            // The peer's uid is the local routed RPC id, so an RPC routed to this id is answered
            // as if from this peer, whose host name ends in the number the admin file lists later.
            var peer = new ZNetPeer { m_uid = ZRoutedRpc.instance.m_id, m_socket = new Socket { Host = "Steam_76561190000000042" } };
            string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "admin.txt");
            bool? Ask()
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "IT_RootsAdminCheck (server)", new ZPackage());
                EngineLoop.Run(3);
                // Reads AdminGate's private static answer field by reflection; it is cast to bool?
                // so an absent answer stays null.
                return (bool?)typeof(AdminGate).GetField("answer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            }
            ZNet.instance.GetPeers().Add(peer);
            try
            {
                // With no admin file the answer is false; once the file lists the number after a
                // comment line, it is true.
                Assert.False(Ask());
                System.IO.File.WriteAllLines(file, new[] { "# admins", "76561190000000042" });
                Assert.True(Ask());
            }
            finally { ZNet.instance.GetPeers().Remove(peer); System.IO.File.Delete(file); }
        }

        [Fact]
        public void TheRimeclawPawsThrowTwoShardsOnTheLastBlowOfTheCombo()
        {
            var paws = Item("IT_RimeclawPaws");
            Me.GetInventory().AddItem(paws);
            Me.EquipItem(paws);
            int Shards() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Count(p => p.name.StartsWith("staff_iceshard_projectile"));
            int before = Shards();
            // Three attacks with 60 frames each run the whole combo.
            for (int blow = 0; blow < 3; blow++) { Assert.True(Me.StartAttack(null, false)); EngineLoop.Run(60); }
            // Expects one shard from each of the first two blows and two from the last, counted
            // against the shards already in the world.
            Assert.Equal(1 + 1 + 2, Shards() - before);
            Me.UnequipItem(paws); Me.GetInventory().RemoveItem(paws);
            Assert.Contains(WeaponSets.All(ObjectDB.instance), r => r.Result.name == "IT_RimeclawPaws");
            var broth = ObjectDB.instance.m_recipes.Single(r => r && r.m_item && r.m_item.name == "IT_RimeberryBroth");
            // The broth is made at the cauldron and gives 62 eitr.
            Assert.Equal(("piece_cauldron", 62f), (broth.m_craftingStation.name, broth.m_item.m_itemData.m_shared.m_foodEitr));
        }

        [Fact]
        public void TheStormBlastHitsAFoeInItsRadiusOnceAndGoes()
        {
            Vector3 at = Me.transform.position + new Vector3(40f, 0f, 40f);
            // Places a Greyling x metres to the right of the point, with its AI turned off so it
            // stays where it was put.
            Character Foe(float x) { var c = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), at + Vector3.right * x, Quaternion.identity).GetComponent<Character>(); c.GetComponent<BaseAI>().enabled = false; return c; }
            Character near = Foe(2f), far = Foe(5f);
            var blast = Object.Instantiate(ZNetScene.instance.GetPrefab("IT_BjornStormBang"), at, Quaternion.identity).GetComponent<Aoe>();
            // The blast is given 5 lightning damage and no direction or push.
            blast.Setup(Me, Vector3.zero, 0f, new HitData { m_damage = { m_lightning = 5f } }, null, null);
            EngineLoop.Run(60);
            // After 60 frames the foe 2 m away has lost exactly 5 health, once only, while the one
            // 5 m away is untouched, and the blast object is gone.
            Assert.Equal((near.GetMaxHealth() - 5f, far.GetMaxHealth()), (near.GetHealth(), far.GetHealth()));
            Assert.False(blast);
            Object.Destroy(near.gameObject); Object.Destroy(far.gameObject);
        }

        [Fact]
        public void TheTetheredStormStrikesAFoeThirteenMetresAhead()
        {
            var staff = Item("IT_BjornStormchain");
            Me.GetInventory().AddItem(staff);
            Me.EquipItem(staff);
            EngineLoop.Run(5);
            // The look direction is flattened to the horizontal so a foe 13 m ahead on that line
            // sits on the aim. The original direction is restored at the end.
            Vector3 look = Me.GetLookDir(), ahead = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            Me.SetLookDir(ahead);
            var foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), Me.transform.position + ahead * 13f, Quaternion.identity).GetComponent<Character>();
            foe.GetComponent<BaseAI>().enabled = false;
            // The log length is noted so only lines written after the attack are searched.
            int before = GameFixture.Game.Log.Count;
            Assert.True(Me.StartAttack(null, false));
            EngineLoop.Run(200);
            Assert.Contains(GameFixture.Game.Log.Skip(before), l => l.StartsWith("Tethered Storm: the skull ends at Greyling"));
            ZNetScene.instance.Destroy(foe.gameObject);
            Me.UnequipItem(staff); Me.GetInventory().RemoveItem(staff);
            Me.SetLookDir(look);
        }

        [Fact]
        public void TheTetheredStormThrowsItsSkullThatBurstsWithLightning()
        {
            var staff = Item("IT_BjornStormchain");
            Me.GetInventory().AddItem(staff);
            Me.EquipItem(staff);
            EngineLoop.Run(5);
            // A foe stands still two metres beside where the skull ends; the chain lightning hits it.
            Vector3 end = BjornPendulum.Of(Me).TrophyPosition + BjornAttacks.AimDir(Me, BjornPendulum.Of(Me).TrophyPosition) * 14f;
            var foe = Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"), end + Vector3.right * 2f, Quaternion.identity).GetComponent<Character>();
            foe.GetComponent<BaseAI>().enabled = false;
            // God mode is on only during the attack and is turned off at the end.
            Me.SetGodMode(true);
            int before = GameFixture.Game.Log.Count;
            Assert.True(Me.StartAttack(null, false));
            EngineLoop.Run(200);
            Assert.Contains(GameFixture.Game.Log.Skip(before), l => l.StartsWith("Tethered Storm: the skull ends at the ground or the air"));
            Assert.Contains(GameFixture.Game.Log.Skip(before), l => l.StartsWith("Tethered Storm: the lightning jumps to Greyling"));
            Assert.True(foe.GetHealth() < foe.GetMaxHealth());
            ZNetScene.instance.Destroy(foe.gameObject); Me.SetGodMode(false);
            Me.UnequipItem(staff); Me.GetInventory().RemoveItem(staff);
            Assert.Contains(WeaponSets.All(ObjectDB.instance), r => r.Result.name == "IT_BjornStormchain");
        }
    }
}
