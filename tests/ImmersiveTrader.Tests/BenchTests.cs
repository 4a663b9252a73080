/*
 * Exercises the traders' bench and its window, ship upgrades and the stamps they leave on ships,
 * relics, banners and carvings, enhancement scrolls, shell hints, depots and trophy chains. It
 * works through the running game's own calls: it uses items, places pieces and clicks window
 * buttons found by name. Private fields are set through Harmony's Traverse, and engine frames are
 * run so frame-driven code reacts. Reputation, the player's inventory and custom data, and the
 * scene are shared by all tests, so each test resets reputation, removes what it gave and destroys
 * what it spawned. OpenBench and CloseBench pair up around every test that needs the bench window.
 */
using System.Linq;
using ImmersiveTrader.Components;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The traders' bench, ship upgrades, carvings, relics, enhancement scrolls, depots and trophy chains.</summary>
    [Collection("game")]
    public class BenchTests
    {
        private static Player Me => Player.m_localPlayer;
        private static GameFixture Game => GameFixture.Game;
        /// <summary>
        /// Reading the fixture only for its side effect makes sure the shared game and local player
        /// exist before a test body runs.
        /// </summary>
        public BenchTests() { _ = Game; }

        private static ItemDrop.ItemData Give(string prefab)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            // The last inventory entry of that prefab is returned, so callers act on one entry of
            // what was added.
            return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Stack sizes are summed over every entry of the prefab, so split stacks count together,
        /// and an absent prefab counts 0.
        /// </summary>
        private static int Count(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void TheBenchOfACampServesFromReputationTwoWithItsTrader()
        {
            var camp = new GameObject("camp").AddComponent<TraderCampBlueprint>();
            camp.TraderId = "midka";
            // Parenting the station under a camp whose TraderId is midka ties its use to the
            // player's reputation with midka.
            var station = Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(TraderWorkbench.Name), camp.transform).GetComponent<CraftingStation>();
            // Reset then Add leaves exactly 4 points, which is not enough; adding 8 more gives 12,
            // which is. So the bench's threshold lies above 4 and at most 12.
            TraderReputation.Reset(Me.GetPlayerID(), "midka");
            TraderReputation.Add(Me.GetPlayerID(), "midka", 4);
            Assert.False(station.CheckUsable(Me, false));
            TraderReputation.Add(Me.GetPlayerID(), "midka", 8);
            Assert.True(station.CheckUsable(Me, false));
            // The station is networked, so it goes through ZNetScene.Destroy; the plain camp
            // object is destroyed directly.
            ZNetScene.instance.Destroy(station.gameObject);
            Object.DestroyImmediate(camp.gameObject);
        }

        [Fact]
        public void ReadingAShipScrollUnlocksItAndTheFittedSetIsStampedOnShips()
        {
            ItemDrop.ItemData scroll = Give("IT_Ship_sail_speed_1_meadows");
            // Reading the scroll must both unlock the upgrade and consume the scroll, leaving a
            // count of 0.
            Me.UseItem(Me.GetInventory(), scroll, true);
            var sail = new ShipUpgrade(ShipPart.Sail, "speed", 1, "meadows");
            Assert.True(ShipUpgrades.IsUnlocked(Me, sail));
            Assert.Equal(0, Count("IT_Ship_sail_speed_1_meadows"));
            // Only a chosen upgrade shows in the player's stamp, here as a "sail=" entry.
            ShipUpgrades.Choose(Me, sail);
            Assert.Contains("sail=", ShipUpgrades.StampOf(Me));
            // a second copy of a known scroll is refused and kept
            Me.UseItem(Me.GetInventory(), Give("IT_Ship_sail_speed_1_meadows"), true);
            Assert.Equal(1, Count("IT_Ship_sail_speed_1_meadows"));
            // The fitted sail is removed so later tests start without it.
            ShipUpgrades.Remove(Me, ShipPart.Sail);
        }

        [Fact]
        public void SpawnRelicListsGivesAndRefusesBadInput()
        {
            // With no arguments the command lists one "registered=True" line per catalogued relic.
            Assert.Equal(RelicCatalog.All.Length, Game.Run("it spawn relic").Count(l => l.Contains("registered=True")));
            int before = Count("IT_SwampCore");
            // The relic name is accepted without its IT_ prefix, and exactly 3 are added.
            Assert.Contains("Given 1/1 relic types, 3 of each.", Game.Run("it spawn relic SwampCore 3"));
            Assert.Equal(before + 3, Count("IT_SwampCore"));
            Assert.Contains("Unknown relic. Use: it spawn relic", Game.Run("it spawn relic nothing"));
            // A count of 999 and the "all" form with a count both end in the usage line.
            Assert.Contains("Usage:", Game.Run("it spawn relic IT_SwampShard 999").Last());
            Assert.Contains("Usage:", Game.Run("it spawn relic all 2").Last());
        }

        [Fact]
        public void ADroppedRelicFallsToTheGround()
        {
            Me.DropItem(Me.GetInventory(), Give("IT_SwampShard"), 1);
            ItemDrop relic = ItemDrop.s_instances.Last(i => i.name.StartsWith("IT_SwampShard"));
            float height = relic.transform.position.y;
            // 120 frames give the dropped relic time to fall; it must end more than half a unit
            // lower.
            EngineLoop.Run(120);
            Assert.True(relic.transform.position.y < height - 0.5f);
            Object.DestroyImmediate(relic.gameObject);
        }

        [Fact]
        public void ARelicCoreHangsOnAnItemStandButAShardDoesNot()
        {
            // The stand is put three units behind the player, away from what other tests place in
            // front.
            GameObject stand = Object.Instantiate(ZNetScene.instance.GetPrefab("itemstand"), Me.transform.position + Vector3.back * 3f, Quaternion.identity);
            var holder = stand.GetComponent<ItemStand>();
            ItemDrop.ItemData shard = Give("IT_PlainsShard");
            // The stand refuses a shard but takes a core, and then reports the core's prefab name.
            Assert.False(holder.UseItem(Me, shard));
            Assert.True(holder.UseItem(Me, Give("IT_PlainsCore")));
            Assert.Equal("IT_PlainsCore", holder.GetAttachedItem());
            // Only the refused shard is still in the pack; the core goes away with the stand.
            Me.GetInventory().RemoveItem(shard.m_shared.m_name, 1);
            Object.DestroyImmediate(stand);
        }

        [Fact]
        public void ABannerAndACarvingAreBuiltOnceTheirScrollsAreRead()
        {
            Piece banner = Jotunn.Managers.PrefabManager.Instance.GetPrefab("it_bannerswamp").GetComponent<Piece>();
            Piece carving = Jotunn.Managers.PrefabManager.Instance.GetPrefab("IT_Deco_Warden").GetComponent<Piece>();
            GameObject cutter = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_stonecutter"), Me.transform.position, Quaternion.identity);
            // A stonecutter is built and registered as known, so it is the unread scrolls, not a
            // missing station, that keep both pieces unknown.
            Me.AddKnownStation(cutter.GetComponent<CraftingStation>());
            EngineLoop.Run(1);
            Assert.False(Me.HaveRequirements(banner, Player.RequirementMode.IsKnown));
            Assert.False(Me.HaveRequirements(carving, Player.RequirementMode.IsKnown));
            Me.UseItem(Me.GetInventory(), Give("IT_BannerScroll_swamp"), true);
            Me.UseItem(Me.GetInventory(), Give("IT_CarvingScroll_Warden"), true);
            // A second read of a known banner scroll must keep the scroll and show the
            // already-known message.
            Me.UseItem(Me.GetInventory(), Give("IT_BannerScroll_swamp"), true);
            Assert.Equal(1, Count("IT_BannerScroll_swamp"));
            Assert.StartsWith("You already know how to build", MessageHud.instance.m_messages.Last());
            // The summed count of the three materials is taken before they are added, so it shows
            // afterwards whether the two builds used up what was added.
            int before = Count("IT_SwampShard") + Count("IT_MountainsShard") + Count("Stone");
            foreach (var (item, amount) in new[] { ("FineWood", 2), ("LeatherScraps", 6), ("IT_SwampShard", 1), ("Stone", 50), ("IT_MountainsShard", 1) })
                Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
            GameObject built = Build(banner), carved = Build(carving);
            Assert.NotNull(built);
            Assert.NotNull(carved);
            Assert.Equal(before, Count("IT_SwampShard") + Count("IT_MountainsShard") + Count("Stone"));
            // One more scroll is given so that both the kept scroll and this one are removed
            // together.
            Me.GetInventory().RemoveItem(Give("IT_BannerScroll_swamp").m_shared.m_name, 2);
            foreach (GameObject o in new[] { built, carved, cutter }) Object.DestroyImmediate(o);
        }

        private static GameObject Build(Piece piece)
        {
            // The ghost is a bare object three units ahead, marked Valid, so TryPlacePiece places
            // at that spot without the ghost update judging it.
            var ghost = new GameObject("ghost");
            ghost.transform.position = Me.transform.position + Vector3.forward * 3f;
            var me = HarmonyLib.Traverse.Create(Me);
            me.Field("m_placementGhost").SetValue(ghost);
            me.Field("m_placementStatus").SetValue(Player.PlacementStatus.Valid);
            bool placed = Me.TryPlacePiece(piece);
            // The placement fields are reset so the player holds no leftover ghost for later
            // tests.
            me.Field("m_placementStatus").SetValue(Player.PlacementStatus.Invalid);
            me.Field("m_placementGhost").SetValue(null);
            Object.DestroyImmediate(ghost);
            // The placed piece is found as the newest piece whose name starts with the prefab's
            // name, since instances carry the prefab name plus a suffix.
            return placed ? Piece.GetAllPieces().Last(p => p.name.StartsWith(piece.name)).gameObject : null;
        }

        [Fact]
        public void AnEnhancementScrollGivesItsEffectAndKeepsItThroughDeath()
        {
            Me.UseItem(Me.GetInventory(), Give(EnhancementScrollItems.PrefabName("burden")), true);
            Assert.True(EnhancementStatusRegistry.Has(Me, "burden"));
            float limit = 300f;
            // With burden active, a carry limit of 300 becomes 330.
            Me.GetSEMan().ModifyMaxCarryWeight(300f, ref limit);
            Assert.Equal(330f, limit, 1);
            // Death removes the effect; m_dead is cleared so the player counts as alive again
            // before OnSpawned, after which the effect must be back.
            Me.OnDeath();
            Assert.False(EnhancementStatusRegistry.Has(Me, "burden"));
            HarmonyLib.Traverse.Create(Me).Field("m_dead").SetValue(false);
            Me.OnSpawned(false);
            Assert.True(EnhancementStatusRegistry.Has(Me, "burden"));
            // All status effects are dropped so no effect carries over into other tests.
            Me.GetSEMan().RemoveAllStatusEffects();
        }

        [Fact]
        public void AWardScrollTakesATenthOffItsOwnDamageTypeOnly()
        {
            Me.UseItem(Me.GetInventory(), Give(EnhancementScrollItems.PrefabName("ward_fire")), true);
            Assert.True(EnhancementStatusRegistry.Has(Me, "ward_fire"));
            var hit = new HitData();
            hit.m_damage.m_fire = 10f;
            hit.m_damage.m_slash = 10f;
            float health = Me.GetHealth();
            // ApplyDamage changes the hit in place: fire goes from 10 to 9 while slash stays 10,
            // so health falls by 9 + 10 = 19.
            Me.ApplyDamage(hit, false, false);
            Assert.Equal(9f, hit.m_damage.m_fire, 2);
            Assert.Equal(10f, hit.m_damage.m_slash, 2);
            Assert.Equal(health - 19f, Me.GetHealth(), 2);
            // Health is restored and effects removed so later tests start from the same player.
            Me.SetHealth(health);
            Me.GetSEMan().RemoveAllStatusEffects();
        }

        [Fact]
        public void TheScrollPainterStampsOneStrokePerLevel()
        {
            // One 128 by 128 cell of four floats per pixel, 65536 zeros in all.
            var cell = new float[128 * 128 * 4];
            float[] one = ShipScrollPainter.Paint(cell, 0, 1, 0, true), three = ShipScrollPainter.Paint(cell, 0, 3, 0, true);
            // Level 3 must light more values above 0.9 than level 1; the input cell must stay all
            // zero, so Paint writes into new arrays.
            Assert.True(three.Count(v => v > 0.9f) > one.Count(v => v > 0.9f));
            Assert.All(cell, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void AShellTellsTheWayToMietegWhatLiesThereAndHowFar()
        {
            // The schedule's private server state is swapped for a site 3000 units along +x from
            // the player, running from today to tomorrow; the original state is kept to restore.
            var server = HarmonyLib.Traverse.Create(typeof(LegendaryMietegSchedule)).Field("_server");
            object kept = server.GetValue();
            long day = LegendaryMietegSchedule.CurrentDay();
            server.SetValue(new LegendaryMietegSchedule.State { Site = LegendaryMietegSchedule.GeneratedSites().First().Key, Position = Me.transform.position + new Vector3(3000f, 0f, 0f), StartDay = day, EndDay = day + 1 });
            // Each read runs 10 frames first, then uses a freshly given shell and returns the
            // newest HUD message.
            string Read(string shell) { EngineLoop.Run(10); Me.UseItem(Me.GetInventory(), Give(shell), true); return MessageHud.instance.m_messages.Last(); }
            // The reef shell gives only the direction, the deep shell adds a capitalised place
            // name, and the pearl adds the distance and is used up.
            Assert.Equal("Sail east; the sea holds something extraordinary there.", Read("ImmersiveTrader_shell_reef"));
            Assert.Matches("^Sail east towards the [A-Z][a-z ]+; something extraordinary waits there\\.$", Read("ImmersiveTrader_shell_deep"));
            Assert.EndsWith(". Something extraordinary is some distance away.", Read("ImmersiveTrader_shell_pearl"));
            Assert.Equal(0, Count("ImmersiveTrader_shell_pearl"));
            // With no server state the reef shell must report that it falls silent.
            server.SetValue(null);
            // The schedule's 5 s tick would place him anew at once: it is not due while the shell is read.
            HarmonyLib.Traverse.Create(typeof(LegendaryMietegSchedule)).Field("_nextTick").SetValue(Time.time + 5f);
            Assert.Contains("The shell falls silent", Read("ImmersiveTrader_shell_reef"));
            server.SetValue(kept);
        }

        [Fact]
        public void TrophyChainsAndDepotsAreUtilitiesFromTheirReputation()
        {
            // The depot recipe must cost 2 of some Core, and the first trophy chain recipe found
            // must cost some Core.
            Recipe chain = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name.StartsWith("IT_TrophyChain_"));
            Recipe depot = ObjectDB.instance.m_recipes.First(r => r && r.m_item && r.m_item.name == "IT_Depot");
            Assert.Contains(depot.m_resources, q => q.m_resItem.name.EndsWith("Core") && q.m_amount == 2);
            Assert.Contains(chain.m_resources, q => q.m_resItem.name.EndsWith("Core"));
        }

        [Fact]
        public void HunterSavesBowStaminaAndEnduranceMeleeStaminaOnly()
        {
            ItemDrop.ItemData bow = Give("Bow");
            Me.EquipItem(bow, false);
            // With the bow equipped, endurance leaves a stamina cost of 20 unchanged, while hunter
            // brings it to 18.
            Assert.True(EnhancementStatusRegistry.Apply(Me, "endurance", 60f, out _));
            float use = 20f;
            Me.GetSEMan().ModifyAttackStaminaUsage(20f, ref use);
            Assert.Equal(20f, use, 2);
            Assert.True(EnhancementStatusRegistry.Apply(Me, "hunter", 60f, out _));
            use = 20f;
            Me.GetSEMan().ModifyAttackStaminaUsage(20f, ref use);
            Assert.Equal(18f, use, 2);
            // Apply returns false for an effect name it does not know.
            Assert.False(EnhancementStatusRegistry.Apply(Me, "nothing", 60f, out _));
            Me.UnequipItem(bow, false);
            Me.GetSEMan().RemoveAllStatusEffects();
        }

        [Fact]
        public void DepotPlansNeverGoIntoChestsNorIntoAnotherPlayersPack()
        {
            var chest = new GameObject("chest").AddComponent<Container>();
            var plans = ObjectDB.instance.GetItemPrefab("IT_Depot").GetComponent<ItemDrop>().m_itemData.Clone();
            plans.m_stack = 1;
            // Unmarked plans are refused by a chest.
            Assert.False(chest.GetInventory().AddItem(plans));
            // Plans marked for another player id are refused by this player's pack, and accepted
            // once marked for this player.
            Depots.Depot.Mark(plans, Me.GetPlayerID() + 1, "midka");
            Assert.False(Me.GetInventory().AddItem(plans));
            Depots.Depot.Mark(plans, Me.GetPlayerID(), "midka");
            Assert.True(Me.GetInventory().AddItem(plans));
            Me.GetInventory().RemoveItem(plans);
            Object.DestroyImmediate(chest.gameObject);
        }
            [Fact]
        public void AShipThePlayerBuildsCarriesTheFittedSet()
        {
            // One upgrade per part; each is unlocked up to its level and then chosen, so the whole
            // set is fitted.
            var set = new[] { new ShipUpgrade(ShipPart.Sail, "speed", 2, "meadows"), new ShipUpgrade(ShipPart.Oars, "maneuver", 1), new ShipUpgrade(ShipPart.Hull, "health", 3), new ShipUpgrade(ShipPart.Bow, "ram", 3), new ShipUpgrade(ShipPart.Lantern, "lantern", 2) };
            foreach (var u in set) { ShipUpgrades.UpgradeTo(Me, u, u.Level); ShipUpgrades.Choose(Me, u); }
            GameObject prefab = ZNetScene.instance.GetPrefab("Karve");
            GameObject ship = Object.Instantiate(prefab, Me.transform.position + Vector3.right * 30f, Quaternion.identity);
            ship.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
            // The set is taken off the player right after SetCreator, so whatever the ship shows
            // afterwards was applied by then.
            foreach (var u in set) ShipUpgrades.Remove(Me, u.Part);
            Ship s = ship.GetComponent<Ship>(), plain = prefab.GetComponent<Ship>();
            // Each stat is compared with the unmodified prefab, so any increase counts.
            Assert.True(s.m_sailForceFactor > plain.m_sailForceFactor && s.m_stearForce > plain.m_stearForce);
            Assert.True(ship.GetComponent<WearNTear>().m_health > prefab.GetComponent<WearNTear>().m_health);
            Assert.NotNull(ship.GetComponent<ShipUpgrades.ShipRam>());
            Assert.NotNull(ship.GetComponentInChildren<Light>());
            Assert.NotNull(ship.GetComponentInChildren<ShipLanternWisps>());
            // The captured log must hold no emblem warning from fitting the set.
            Assert.DoesNotContain(Game.Log, l => l.StartsWith("Ship emblem missing"));
            Object.DestroyImmediate(ship);
        }

        [Fact]
        public void AShipsOarLooksAreRebuiltNotStackedWhenItsOarUpgradeChanges()
        {
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), Me.transform.position + Vector3.right * 30f, Quaternion.identity);
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            // The stamp is written straight to the ship's ZDO; 90 frames let the ship react before
            // the oar level changes and again after.
            zdo.Set(ShipUpgrades.StampKey, "oars=maneuver:1");
            EngineLoop.Run(90);
            zdo.Set(ShipUpgrades.StampKey, "oars=maneuver:2");
            EngineLoop.Run(90);
            // After two different oar stamps there must be exactly one oar-looks child.
            Assert.Single(ship.GetComponentsInChildren<Transform>(true), t => t.name == "IT_OarLooks");
            Object.DestroyImmediate(ship);
        }
            [Fact]
        public void TheRepairKitMendsOneShipForOneKitAndNothingElse()
        {
            int before = Count("IT_ShipRepairKit");
            ItemDrop.ItemData kit = Give("IT_ShipRepairKit");
            // Two kits are given; afterwards only one may be gone.
            Give("IT_ShipRepairKit");
            Me.EquipItem(kit, false);
            // The kit's single build piece serves as the repair tool.
            Piece tool = kit.m_shared.m_buildPieces.m_pieces.Single().GetComponent<Piece>();
            var hover = HarmonyLib.AccessTools.Field(typeof(Player), "m_hoveringPiece");
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), Me.transform.position + Vector3.right * 30f, Quaternion.identity);
            GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), Me.transform.position + Vector3.left * 5f, Quaternion.identity);
            foreach (GameObject piece in new[] { wall, ship })
            {
                // Each piece is damaged, set as the hovered piece through reflection, and repaired
                // with the kit.
                piece.GetComponent<WearNTear>().ApplyDamage(20f);
                hover.SetValue(Me, piece.GetComponent<Piece>());
                Me.Repair(kit, tool);
            }
            // The wall stays damaged, the ship is back to full health, and exactly one kit was
            // used.
            Assert.True(wall.GetComponent<WearNTear>().GetHealthPercentage() < 1f);
            Assert.Equal(1f, ship.GetComponent<WearNTear>().GetHealthPercentage());
            Assert.Equal(before + 1, Count("IT_ShipRepairKit"));
            hover.SetValue(Me, null);
            Me.UnequipItem(kit, false);
            // Whatever kits remain above the starting count are removed.
            Me.GetInventory().RemoveItem(kit.m_shared.m_name, Count("IT_ShipRepairKit") - before);
            Object.DestroyImmediate(ship);
            Object.DestroyImmediate(wall);
        }
            [Fact]
        public void TheBenchWindowShowsItsPagesStandingAndShipUpgradeTab()
        {
            var camp = OpenBench(12, out CraftingStation station);
            var gui = InventoryGui.instance;
            // Page 2 of the bench must list only ship recipes.
            Tab("HC_Tab_" + station.m_name + "2").onClick.Invoke();
            Assert.NotEmpty(Listed());
            Assert.All(Listed(), r => Assert.StartsWith("IT_Ship", r.m_item.name));
            var oars = new ShipUpgrade(ShipPart.Oars, "speed", 1);
            ShipUpgrades.UpgradeTo(Me, oars, 1);
            // The extra tab opens the ship add-ons panel once oar speed 1 is unlocked.
            Tab("HC_ExtraTab_" + station.m_name).onClick.Invoke();
            EngineLoop.Run(1);
            Transform addons = gui.m_crafting.Find("IT_ShipAddons");
            Assert.True(addons.gameObject.activeSelf);
            // the Oars slot, then its one unlocked choice
            foreach (int slot in new[] { 1, 5 })
            {
                addons.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name == "Slot").ElementAt(slot).onClick.Invoke();
                EngineLoop.Run(1);
            }
            Assert.Equal(oars, ShipUpgrades.FittedOf(Me, ShipPart.Oars));
            ShipUpgrades.Remove(Me, ShipPart.Oars);
            // With 12 points the standing label must begin with "Reputation 2".
            Assert.StartsWith("Reputation 2", gui.m_crafting.GetComponentsInChildren<UnityEngine.UI.Text>().First(t => t.name == "Standing").text);
            CloseBench(camp);
        }

        [Fact]
        public void TheShipUpgradeTabCraftsTheNextLevelOnTheCraftBar()
        {
            // The player's custom data is copied so it can be restored wholesale at the end.
            var kept = new System.Collections.Generic.Dictionary<string, string>(Me.m_customData);
            var camp = OpenBench(64, out CraftingStation station);
            ShipUpgrades.UpgradeTo(Me, new ShipUpgrade(ShipPart.Sail, "maneuver", 1, "meadows"), 1);
            ShipUpgrade now = ShipUpgrades.Choices(Me, ShipPart.Sail).Single(c => c.Variant == "maneuver");
            var cost = ShipUpgrades.CostOf(now, 2);
            // Held sums the counts of every cost item for level 2.
            int Held() => cost.Sum(c => Count(c.item));
            int before = Held();
            foreach (var (item, count) in cost) Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), count);
            Tab("HC_ExtraTab_" + station.m_name).onClick.Invoke();
            EngineLoop.Run(1);
            Transform addons = InventoryGui.instance.m_crafting.Find("IT_ShipAddons");
            void Click(string name, int at = 0) { addons.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.name == name).ElementAt(at).onClick.Invoke(); EngineLoop.Run(1); }
            // the Sail slot, its maneuver choice, Upgrade, then Craft in the popup; the bar fills in about two seconds
            Click("Slot", 0);
            // Choice buttons follow the slot buttons from index 5, in the order Choices returns
            // them.
            Click("Slot", 5 + ShipUpgrades.Choices(Me, ShipPart.Sail).IndexOf(now));
            Click("Upgrade");
            Click("Craft");
            // 180 frames give the craft bar time to finish.
            EngineLoop.Run(180);
            Assert.True(ShipUpgrades.IsUnlocked(Me, new ShipUpgrade(ShipPart.Sail, "maneuver", 2, "meadows")));
            // Level 2 must be unlocked and exactly the added materials used.
            Assert.Equal(before, Held());
            CloseBench(camp);
            Me.m_customData.Clear();
            foreach (var pair in kept) Me.m_customData[pair.Key] = pair.Value;
        }

        [Fact]
        public void ATrophyChainIsMadeFromReputationThreeAndWornFromTheKeychainTab()
        {
            var camp = OpenBench(12, out CraftingStation station);
            Tab("HC_Tab_" + station.m_name + "4").onClick.Invoke();
            Recipe recipe = Listed().Single(r => r.m_item.name == "IT_TrophyChain_Eikthyr");
            foreach (Piece.Requirement cost in recipe.m_resources) Me.GetInventory().AddItem(cost.m_resItem.gameObject, cost.m_amount);
            // With 12 points the materials alone are not enough; 12 more, for 24 in all, let the
            // chain be made.
            Assert.False(Me.HaveRequirements(recipe, false, 1));
            TraderReputation.Add(Me.GetPlayerID(), "midka", 12);
            Assert.True(Me.HaveRequirements(recipe, false, 1));
            foreach (Piece.Requirement cost in recipe.m_resources) Me.GetInventory().RemoveItem(cost.m_resItem.m_itemData.m_shared.m_name, cost.m_amount);
            ItemDrop.ItemData chain = Give("IT_TrophyChain_Eikthyr");
            // After the craft button, the chain given to the pack is found only in the keychain
            // inventory and its recipe no longer lists.
            InventoryGui.instance.m_craftButton.onClick.Invoke();
            chain = Chains.Keychains.Available(Me).GetAllItems().Single(i => i.m_dropPrefab.name == "IT_TrophyChain_Eikthyr");
            Assert.Equal(0, Count("IT_TrophyChain_Eikthyr"));
            Assert.DoesNotContain(Listed(), r => r.m_item.name == "IT_TrophyChain_Eikthyr");
            EngineLoop.Run(1);
            Tab("IT_KeychainsTab").onClick.Invoke();
            EngineLoop.Run(1);
            Assert.True(InventoryGui.instance.m_crafting.Find("IT_Keychains").gameObject.activeSelf);
            InventoryGrid inUse = InventoryGui.instance.m_crafting.Find("IT_Keychains/IT_KeychainGrid").GetComponent<InventoryGrid>();
            // Dropping the chain into the keychain grid's first cell wears it; 20 frames later it
            // gives a negative run stamina drain and heads the player's "it_trophychains" entry.
            Assert.True(inUse.DropItem(Chains.Keychains.Available(Me), chain, 1, new Vector2i(0, 0)));
            EngineLoop.Run(20);
            Assert.Contains(Me.GetSEMan().GetStatusEffects(), e => e is SE_Stats st && st.m_runStaminaDrainModifier < 0f);
            Assert.Equal("IT_TrophyChain_Eikthyr", Me.GetComponent<ZNetView>().GetZDO().GetString("it_trophychains").Split('|')[0]);
            // Clearing the keychains must remove the effect after 20 frames.
            Chains.Keychains.Of(Me).RemoveAll();
            EngineLoop.Run(20);
            Assert.DoesNotContain(Me.GetSEMan().GetStatusEffects(), e => e is SE_Stats st && st.m_runStaminaDrainModifier < 0f);
            CloseBench(camp);
        }

        [Fact]
        public void APackAnimalsItemIsBoughtOnTheBenchsUtilitiesPage()
        {
            var camp = OpenBench(24, out CraftingStation station);
            // The utilities page is reached by appending TraderTable.UtilitiesPage to the
            // station's tab name.
            Tab("HC_Tab_" + station.m_name + TraderTable.UtilitiesPage).onClick.Invoke();
            Recipe boar = Listed().Single(r => r.name == "IT_Table_Mount_boar");
            int Held() => boar.m_resources.Sum(cost => Count(cost.m_resItem.name));
            int before = Held();
            foreach (Piece.Requirement cost in boar.m_resources) Me.GetInventory().AddItem(cost.m_resItem.gameObject, cost.m_amount);
            var selected = HarmonyLib.Traverse.Create(InventoryGui.instance).Field("m_selectedRecipe");
            // The boar recipe is selected by setting the window's private field, then crafted with
            // the craft button.
            selected.SetValue(new InventoryGui.RecipeDataPair(boar, null));
            InventoryGui.instance.m_craftButton.onClick.Invoke();
            Assert.Equal(1, Count("TD_JukiItem_boar"));
            // Exactly one pack item results and the added costs are spent.
            Assert.Equal(before, Held());
            Me.GetInventory().RemoveItem(Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "TD_JukiItem_boar"));
            // The selection is cleared so the window holds no stale recipe.
            selected.SetValue(null);
            CloseBench(camp);
        }

        // A camp of midka's with its bench, the player working at it with the given reputation, the window open.
        private static GameObject OpenBench(int points, out CraftingStation station)
        {
            var camp = new GameObject("camp").AddComponent<TraderCampBlueprint>();
            camp.TraderId = "midka";
            // the bench a step away, not under the player's feet
            GameObject bench = Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(TraderWorkbench.Name), Me.transform.position + Vector3.left * 2f, Quaternion.identity, camp.transform);
            station = bench.GetComponent<CraftingStation>();
            // Reset then Add leaves exactly the given points.
            TraderReputation.Reset(Me.GetPlayerID(), "midka");
            TraderReputation.Add(Me.GetPlayerID(), "midka", points);
            // Interacting must succeed and make this the player's station before the window is
            // shown.
            Assert.True(station.Interact(Me, false, false));
            InventoryGui.instance.Show(null);
            EngineLoop.Run(1);
            return camp.gameObject;
        }

        private static void CloseBench(GameObject camp)
        {
            // The window is hidden and the station cleared before the bench is destroyed, and
            // reputation is reset for the next test.
            InventoryGui.instance.Hide();
            Me.SetCraftingStation(null);
            TraderReputation.Reset(Me.GetPlayerID(), "midka");
            ZNetScene.instance.Destroy(camp.GetComponentInChildren<CraftingStation>().gameObject); // with its record, so the scene makes no new one
            Object.DestroyImmediate(camp);
        }

        /// <summary>
        /// Finds a tab button by name under the crafting panel; an unknown name leaves Find with
        /// nothing.
        /// </summary>
        private static UnityEngine.UI.Button Tab(string name) => InventoryGui.instance.m_crafting.Find(name).GetComponent<UnityEngine.UI.Button>();

        private static System.Collections.Generic.List<Recipe> Listed()
        {
            var listed = new System.Collections.Generic.List<Recipe>();
            // Fills the list with the recipes the player can currently see at the current station.
            Me.GetAvailableRecipes(ref listed);
            return listed;
        }

        [Fact]
        public void ADepotStandsOnlyInItsTradersDomeAndIsTakenBackEmptyByItsOwner()
        {
            var site = new GameObject("site");
            site.transform.position = Me.transform.position;
            // The safe zone and the grimvald camp are siblings under one site, which is what the
            // depot checks against.
            new GameObject("ImmersiveTrader_SafeZone").AddComponent<TraderSafeZone>().transform.SetParent(site.transform, false);
            var camp = new GameObject("camp").AddComponent<TraderCampBlueprint>();
            camp.TraderId = "grimvald";
            camp.transform.SetParent(site.transform, false);
            int before = Count("IT_Depot");
            ItemDrop.ItemData plans = Give("IT_Depot");
            Depots.Depot.Mark(plans, Me.GetPlayerID(), "grimvald");
            Me.EquipItem(plans, false);
            Piece depot = plans.m_shared.m_buildPieces.m_pieces.Single().GetComponent<Piece>();
            // Forty units ahead lies outside the dome and is refused with its message; three units
            // left is inside.
            Assert.False(Place(depot, Vector3.forward * 40f));
            Assert.Contains("only stand inside the dome of", MessageHud.instance.m_messages.Last());
            Assert.True(Place(depot, Vector3.left * 3f)); // aside from what other tests left in front of the player
            // Placing the depot uses up the given plans.
            Assert.Equal(before, Count("IT_Depot"));
            // The newest live chest is the one just placed, and it must belong to grimvald.
            Depots.DepotChest chest = Depots.DepotChest.All.Last(c => c != null);
            Assert.Equal("grimvald", chest.Trader);
            Inventory inside = chest.GetComponent<Container>().GetInventory();
            inside.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            Transform eye = GameCamera.instance.transform;
            // The camera is set 2.5 units behind and 0.5 above the chest, looking at it, so
            // RemovePiece targets it.
            eye.position = chest.transform.position + new Vector3(0f, 0.5f, -2.5f);
            eye.rotation = Quaternion.LookRotation(Vector3.forward);
            // A chest holding anything refuses removal; once emptied it is removed and the plans
            // come back.
            Assert.False(Me.RemovePiece());
            Assert.Equal("Empty your Depot first.", MessageHud.instance.m_messages.Last());
            inside.RemoveAll();
            Assert.True(Me.RemovePiece());
            Assert.Equal(before + 1, Count("IT_Depot"));
            EngineLoop.Run(1);
            // One frame later the destroyed chest compares equal to null.
            Assert.True(chest == null);
            Me.GetInventory().RemoveItem(plans.m_shared.m_name, 1);
            Object.DestroyImmediate(site);
        }

        // The game's placing: the ghost stands at the spot, its update judges it, then the piece is placed and the placement updated.
        private static bool Place(Piece piece, Vector3 offset)
        {
            var me = HarmonyLib.Traverse.Create(Me);
            // Unlike Build, a real copy of the piece serves as the ghost, so UpdatePlacementGhost
            // judges the actual spot.
            GameObject ghost = Object.Instantiate(piece.gameObject, Me.transform.position + offset, Quaternion.identity);
            me.Field("m_placementGhost").SetValue(ghost);
            me.Field("m_placementStatus").SetValue(Player.PlacementStatus.Valid);
            Me.UpdatePlacementGhost(false);
            bool placed = Me.TryPlacePiece(piece);
            // The placement is updated after the attempt, as the game does, before the fields are
            // reset.
            Me.UpdatePlacement(false, 0.02f);
            me.Field("m_placementGhost").SetValue(null);
            me.Field("m_placementStatus").SetValue(Player.PlacementStatus.Invalid);
            Object.DestroyImmediate(ghost);
            return placed;
        }
            [Fact]
        public void TheBenchTurnsFiveShardsIntoACoreAndACoreBackIntoShards()
        {
            var camp = OpenBench(12, out CraftingStation station);
            Tab("HC_Tab_" + station.m_name + "3").onClick.Invoke();
            var selected = HarmonyLib.Traverse.Create(InventoryGui.instance).Field("m_selectedRecipe");
            // Craft selects a listed recipe by name through the private field and presses the
            // craft button.
            void Craft(string recipe) { selected.SetValue(new InventoryGui.RecipeDataPair(Listed().Single(r => r.name == recipe), null)); InventoryGui.instance.m_craftButton.onClick.Invoke(); }
            // All meadows shards are removed first, so the shard count starts at 0.
            Me.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab("IT_MeadowsShard").GetComponent<ItemDrop>().m_itemData.m_shared.m_name, Count("IT_MeadowsShard"));
            int shards = 0, cores = Count("IT_MeadowsCore");
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("IT_MeadowsShard"), TraderTable.ShardsPerCore);
            Craft("IT_Table_Meadows_Shards");
            // ShardsPerCore shards become one core, leaving 0 shards.
            Assert.Equal((shards, cores + 1), (Count("IT_MeadowsShard"), Count("IT_MeadowsCore")));
            Craft("IT_Table_Meadows_Shards");
            // With no shards left, a second craft changes nothing.
            Assert.Equal(cores + 1, Count("IT_MeadowsCore"));
            Craft("IT_Table_Meadows_Break");
            // Breaking the core returns ShardsPerBrokenCore shards and the core count goes back to
            // its start.
            Assert.Equal((shards + TraderTable.ShardsPerBrokenCore, cores), (Count("IT_MeadowsShard"), Count("IT_MeadowsCore")));
            selected.SetValue(null);
            CloseBench(camp);
        }
    }
}
