/*
 * Drives dungeon runs through the "it dung" console commands and the trader's dungeon API, steps
 * the engine with EngineLoop.Run and then checks the player's height, custom data and messages and
 * the room's built parts. The constructor turns on god mode and Dispose ends any run still open
 * and destroys the test creatures and obelisks, so the tests in the shared "game" collection do
 * not inherit a run or a monster. Enter is the common path into a run: start it, wait for the
 * arrival, check that the player stands above 2500 m and return the room. Tests that change trader
 * reputation save the standing first and put it back at the end. The last tests check pure rules:
 * difficulty numbers, layout parsing under another culture, template ids, time limits and markers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Dungeons;
using ObriNia.Dungeons;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The dungeon runs: started by command and from the trader, inside, the rooms' mechanisms, the bosses.</summary>
    [Collection("game")]
    public class DungeonTests : System.IDisposable
    {
        /// <summary>
        /// The fixture is read in the constructor so that the game exists before any test reads Me.
        /// </summary>
        private static GameFixture Game => GameFixture.Game;

        // The rooms' creatures hit for real: the player is kept from dying of them while the tests look at a run.
        public DungeonTests() { _ = Game; Me.SetGodMode(true); }

        // No run stays open for the next test, no test creature (the wraith's skeletons too) or obelisk stays in the world.
        public void Dispose()
        {
            // God mode is switched off so the next test class starts with an ordinary player.
            Me.SetGodMode(false);
            // BackKey is present only while a run is open; "it dung back" ends that run and brings
            // the player out.
            if (Me.m_customData.ContainsKey(DungeonRun.BackKey)) Game.Run("it dung back");
            // Picks Characters carrying a Brother or MireWraith, or named after the wraith's
            // skeletons or the Warrior prefab, and adds every BogObelisk, then destroys each
            // through ZNetScene.
            foreach (Component c in Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c.GetComponent<Brother>() || c.GetComponent<MireWraith>() || c.name.StartsWith("ITD_Skeleton") || c.name.StartsWith(Items.Warrior))
                .Concat<Component>(Object.FindObjectsByType<BogObelisk>(FindObjectsSortMode.None))) ZNetScene.instance.Destroy(c.gameObject);
            // One frame is run so the destroyed objects are gone before the next test looks for
            // its own.
            EngineLoop.Run(1);
        }

        private static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Sums the stacks whose drop prefab has the given name; items with no drop prefab are
        /// skipped, and the result is 0 when none are carried.
        /// </summary>
        private static int Carried(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // A run of the template, in and standing; the caller ends it. The room's creatures hit for real: the player
        // is kept from dying of them while the run is looked at.
        private static TemplateRoom Enter(string dungeon, int level)
        {
            Me.SetGodMode(true);
            // The command takes the bare name ("crypt"), while the answer and the room's template
            // use the d_ prefix.
            Assert.Contains($"Starting d_{dungeon} (level {level}); 'it dung back' takes you out.", Game.Run($"it dung start {dungeon} {level}"));
            // 400 frames give the arrival time to build the room and place the player.
            EngineLoop.Run(400);
            // Above 2500 m means inside a dungeon; the other tests use below 2500 m to mean back
            // in the world.
            Assert.True(Me.transform.position.y > 2500f);
            // DungeonOf must find the room the player stands in; a null here fails the test.
            TemplateRoom room = DungeonGuard.DungeonOf(Me);
            Assert.NotNull(room);
            return room;
        }

        [Fact]
        public void StartByCommandBuildsTheRoomAndBackEndsTheRun()
        {
            // The starting spot is kept so the return can be checked to within 1 m.
            Vector3 home = Me.transform.position;
            TemplateRoom room = Enter("crypt", 3);
            Assert.Equal("d_crypt", room.TemplateName);
            Assert.Equal(3, room.State.Level);
            Assert.True(DungeonRun.OnRunPlot(Me));
            // A second start is refused while the player is still in a run.
            Assert.Contains("The run could not start (are you in a dungeon already? 'it dung back').", Game.Run("it dung start ice"));
            Assert.Contains("Back at the trader; the dungeon run is over.", Game.Run("it dung back"));
            // Going back returns the player to where the run began.
            Assert.True(Vector3.Distance(home, Me.transform.position) < 1f);
            Assert.False(Me.m_customData.ContainsKey(DungeonRun.RunKey));
            // A second "back" with no run open only reports that there is none.
            Assert.Contains("You are on no dungeon run.", Game.Run("it dung back"));
        }

        [Fact]
        public void TraderStartNeedsReputationAndSpendsTheCooldown()
        {
            Me.SetGodMode(true); // the room's creatures and traps hit for real
            // Single fails the test unless midka offers exactly one dungeon with the crypt's id.
            TraderDungeon crypt = TraderDungeonApi.ForTrader("midka").Single(d => d.Id == Module.CryptId);
            // Clears any cooldown left by earlier tests so the start below is not refused for that
            // reason.
            Game.Run("it dung cooldown");
            // The authoritative standing is saved so it can be restored when the test ends.
            int had = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka");
            TraderReputation.Reset(Me.GetPlayerID(), "midka");
            // At 60 frames a second (as 60 * 8 counts 8 s further down), 200 frames are about 3.3
            // s, past the cache's 3 s.
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            // With the reputation reset to nothing, the trader refuses the start.
            Assert.False(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            TraderReputation.Add(Me, "midka", 100000);
            EngineLoop.Run(200);
            // The window's buttons are static fields, read by reflection and clicked in order:
            // first the Dungeons page, then accept on its first dungeon.
            ImmersiveTrader.Quests.QuestWindow.Open("midka", "Midka", null); // the trader's Dungeons tab, its first dungeon, Start
            foreach (string button in new[] { "pageDungeons", "acceptButton" })
                ((UnityEngine.UI.Button)AccessTools.Field(typeof(ImmersiveTrader.Quests.QuestWindow), button).GetValue(null)).onClick.Invoke();
            EngineLoop.Run(400);
            Assert.True(DungeonRun.OnRunPlot(Me));
            // The start through the window spends the cooldown, so a second TryStart is refused.
            Assert.True(TraderDungeonApi.DaysLeft(Me, crypt) > 0);
            Assert.False(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            Game.Run("it dung back");
            // The cooldown command puts DaysLeft back to 0 for this dungeon.
            Assert.Contains("Every dungeon's cooldown is reset for you.", Game.Run("it dung cooldown"));
            Assert.Equal(0, TraderDungeonApi.DaysLeft(Me, crypt));
            // Reset then Add(had) restores the saved standing, since Add adds to what is there.
            TraderReputation.Reset(Me.GetPlayerID(), "midka"); // the standing the other tests found
            TraderReputation.Add(Me, "midka", had);
        }

        [Fact]
        public void WithEveryPlotTakenTheStartIsRefusedAndCostsNoCooldown()
        {
            TraderDungeon crypt = TraderDungeonApi.ForTrader("midka").Single(d => d.Id == Module.CryptId);
            Game.Run("it dung cooldown");
            int had = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka");
            TraderReputation.Add(Me, "midka", 100000);
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            // No frames run inside the loop, so each plot is still uncleared (that takes 5 s after
            // its run) when the next start claims the next one; after PlotCount rounds every plot
            // is taken.
            for (int plot = 0; plot < DungeonRun.PlotCount; plot++) { Game.Run("it dung start crypt 1"); Game.Run("it dung back"); } // each plot is cleared 5 s after its run
            Assert.Contains("The run could not start (are you in a dungeon already? 'it dung back').", Game.Run("it dung start crypt 1"));
            Assert.False(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            // The trader path tells the player why it failed, in the HUD's messages.
            Assert.Contains("Every dungeon is taken. Try again in a while.", MessageHud.instance.m_messages);
            // A refused start must not spend the cooldown.
            Assert.Equal(0, TraderDungeonApi.DaysLeft(Me, crypt));
            TraderReputation.Reset(Me.GetPlayerID(), "midka"); // the standing the other tests found
            TraderReputation.Add(Me, "midka", had);
            // 400 frames are about 6.7 s, past the 5 s each plot needs to clear, so later tests
            // find free plots.
            EngineLoop.Run(400); // the plots are free again
        }

        [Fact]
        public void TheExitPortalTakesThePlayerBackAndTheCryptKeepsItsItems()
        {
            TemplateRoom room = Enter("crypt", 2);
            // A crypt key is given so the test can see that leaving the crypt takes it away.
            Me.GetInventory().AddItem(Items.CryptKey, 1, 1, 0, 0L, "", false, false);
            Use portal = room.GetComponentsInChildren<Use>(true).Single(u => u.name == "ExitUse");
            // The action label is the hover text's last line, after its last ']' (the key hint),
            // trimmed.
            Assert.Equal("Leave the crypt", portal.GetHoverText().Split('\n').Last().Split(']').Last().Trim());
            Assert.True(portal.Interact(Me, false, false));
            EngineLoop.Run(400);
            // Below 2500 m means the player is back in the world.
            Assert.True(Me.transform.position.y < 2500f);
            Assert.False(Me.m_customData.ContainsKey(DungeonRun.RunKey));
            Assert.Equal(0, Carried(Items.CryptKey));
        }

        [Fact]
        public void ADeathInTheDungeonPutsThePlayerOut()
        {
            Enter("swamp", 1);
            // The swamp's limit is 1800 s (see TemplatesTimeLimitsAndIds); the arrival's frames
            // have already used a little of it.
            Assert.InRange(DungeonGuard.SecondsLeft(Me), 1700f, 1800f); // the swamp's limit, less the frames of the arrival
            // OnDeath is private and called by reflection to kill the player without damage.
            AccessTools.Method(typeof(Player), "OnDeath").Invoke(Me, null);
            EngineLoop.Run(60);
            // The player is not left dead: revived out of the dungeon at full health.
            Assert.False(Me.IsDead());
            Assert.True(Me.transform.position.y < 2500f);
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
            // -1 means no dungeon clock is running for the player.
            Assert.Equal(-1, DungeonGuard.SecondsLeft(Me));
        }

        [Fact]
        public void TheTimeLimitWarnsShowsTheClockAndPutsThePlayerOut()
        {
            Enter("crypt", 1);
            long now = ZNet.instance.GetTime().Ticks;
            // The entry time is moved back by 1200 - 290 = 910 s, so 290 s remain of the crypt's
            // 1200 s, just under five minutes.
            Me.m_customData["itdung_entered"] = (now - System.TimeSpan.FromSeconds(1200 - 290).Ticks).ToString();
            EngineLoop.Run(90);
            Assert.Contains("5 minutes left in the crypt.", MessageHud.instance.m_messages);
            var clock = Object.FindObjectsByType<DungeonClock>(FindObjectsSortMode.None).Single().GetComponentInChildren<UnityEngine.UI.Text>(true);
            // About 290 s less the 90 frames (1.5 s) is roughly 288 s, which the clock shows as
            // 04:48, hence the "04:" start.
            Assert.StartsWith("04:", clock.text);
            // 1300 s since entry is past the crypt's 1200 s limit, so the guard ends the run on
            // the next frames.
            Me.m_customData["itdung_entered"] = (now - System.TimeSpan.FromSeconds(1300).Ticks).ToString();
            EngineLoop.Run(90);
            Assert.Contains("Your time in the crypt is over.", MessageHud.instance.m_messages);
            Assert.True(Me.transform.position.y < 2500f);
            Assert.False(Me.m_customData.ContainsKey(DungeonRun.RunKey));
        }

        [Fact]
        public void ARoomThatNeverStandsSendsThePlayerBackAndRefundsTheCooldown()
        {
            Me.SetGodMode(true); // held in the air where no room comes
            TraderDungeon crypt = TraderDungeonApi.ForTrader("midka").Single(d => d.Id == Module.CryptId);
            // GroupOf is private and read by reflection; adopting the group today spends the
            // crypt's cooldown before the run.
            TraderDungeonApi.Adopt(Me, (string)AccessTools.Method(typeof(TraderDungeonApi), "GroupOf").Invoke(null, new object[] { crypt }), TraderDungeonApi.Today());
            Assert.True(TraderDungeonApi.DaysLeft(Me, crypt) > 0);
            Game.Run("it dung start crypt 1");
            EngineLoop.Run(2);
            // The run key holds the room's ZDOID as "user:id"; destroying that ZDO leaves the
            // arrival with no room to find.
            string[] run = Me.m_customData[DungeonRun.RunKey].Split(':');
            ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(new ZDOID(long.Parse(run[0]), uint.Parse(run[1]))));
            EngineLoop.Run(140, 0.5f); // past the 60 s the arrival waits for the room
            Assert.Contains("The dungeon would not open.", MessageHud.instance.m_messages);
            Assert.True(Me.transform.position.y < 2500f);
            // After the failed opening the cooldown is given back, DaysLeft 0.
            Assert.Equal(0, TraderDungeonApi.DaysLeft(Me, crypt));
        }

        [Fact]
        public void TheRoomBringsItsOwnFogAndTheEnvCommandLiftsIt()
        {
            Enter("swamp", 1);
            // The environment's name is the swamp rain with its fog thinned to 0.8, as the name's
            // suffix records.
            Assert.Equal("SwampRain_td_fog80", EnvMan.instance.GetCurrentEnvironment().m_name); // its rain, the fog thinned to 0.8
            Assert.Contains("Forced environment lifted.", Game.Run("it dung env"));
            Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);
        }

        [Fact]
        public void TheSwitchOpensTheLockedGateAndTheKeyGateTakesTheKey()
        {
            TemplateRoom room = Enter("crypt", 1);
            // Reads a door's network data, where the room keeps the lock flag and the key name.
            ZDO Z(Door d) => d.GetComponent<ZNetView>().GetZDO();
            // Only doors within 30 m of the room's origin count; the Single calls below need
            // exactly one locked door and one keyed door among them.
            var doors = Object.FindObjectsByType<Door>(FindObjectsSortMode.None).Where(d => Vector3.Distance(d.transform.position, room.transform.position) < 30f).ToList();
            Door locked = doors.Single(d => Z(d).GetBool("itd_locked", false)), keyed = doors.Single(d => Z(d).GetString("itd_key", "") != "");
            // Trying the locked door first must only give the lever hint.
            locked.Interact(Me, false, false);
            Assert.Contains("It will not move. A lever somewhere opens it.", MessageHud.instance.m_messages);
            // The lever is found by its child's name, then its Use is pressed.
            room.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Lever_sw").GetComponentInChildren<Use>(true).Interact(Me, false, false);
            Assert.False(Z(locked).GetBool("itd_locked", false));
            // State 1 is the door standing open.
            Assert.Equal(1, locked.GetState()); // it stands open
            keyed.Interact(Me, false, false);
            Assert.Contains("It is locked. You need a key.", MessageHud.instance.m_messages);
            Me.GetInventory().AddItem(Items.CryptKey, 1, 1, 0, 0L, "", false, false);
            // With the key carried the door opens and takes the key, so none is left.
            keyed.Interact(Me, false, false);
            Assert.Contains("The key turns.", MessageHud.instance.m_messages);
            Assert.Equal(0, Carried(Items.CryptKey));
        }

        [Fact]
        public void TheTorchesLitInTheirOrderOpenTheDoorAndAWrongOneStartsAgain()
        {
            TemplateRoom room = Enter("crypt", 1);
            TorchPuzzle puzzle = room.GetComponentsInChildren<TorchPuzzle>(true).Single(p => p.Id == "torch");
            // The order is 1212: the first 1 is right, the second 1 is wrong and starts the order
            // again, and the 1, 2, 1, 2 that follow complete it, whichever way the wrong press is
            // counted.
            foreach (int n in new[] { 1, 1, 1, 2, 1, 2 }) // the second 1 is out of the order 1212
                room.GetComponentsInChildren<Use>(true).Single(u => u.GetHoverText().Contains($"Light the torch ({n})")).Interact(Me, false, false);
            Assert.True(puzzle.Solved);
            // 300 frames (5 s) let the door's mover finish opening.
            EngineLoop.Run(300);
            Assert.True(room.GetComponentsInChildren<Mover>(true).Single(m => m.Id == "door").IsOpen);
        }

        [Fact]
        public void TheTabletsSwappedOntoTheirPedestalsSolveThePuzzleAndTheFiresBreakTheIceGate()
        {
            TabletPuzzle puzzle = Enter("ice", 1).GetComponentsInChildren<TabletPuzzle>(true).Single();
            // Five frames let the puzzle lay out its tablets and its permutation.
            EngineLoop.Run(5);
            // The pedestals are a private field, read by reflection.
            var tablets = (Transform[])AccessTools.Field(typeof(TabletPuzzle), "tablets").GetValue(puzzle);
            // Each press is followed by one frame so the swap is stored before the permutation is
            // read again.
            void Press(int station) { tablets[station].GetComponentInChildren<Use>(true).Interact(Me, false, false); EngineLoop.Run(1); }
            for (int slot = 0; slot < 5; slot++)
            {
                // The permutation is read afresh for each slot, since each swap changes it.
                int[] perm = puzzle.State.GetString(puzzle.State.K("tab", "perm"), "").Split(',').Select(int.Parse).ToArray();
                // A slot already holding its own tablet needs no swap, so at most five swaps are
                // made.
                if (perm[slot] == slot) continue;
                Press(perm[slot]); // picked up from this pedestal
                Press(slot);       // swapped with the one that belongs here
            }
            Assert.True(puzzle.Solved);
            // The gate's ZDOID ("user:id") is read before the fires destroy it.
            string[] gate = puzzle.State.GetString(puzzle.State.K("icegate", "gate"), "").Split(':');
            EngineLoop.Run(60 * 8); // the five fires shoot for 7 s
            // No ZDO for that id means the gate was broken.
            Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(long.Parse(gate[0]), uint.Parse(gate[1]))));
        }

        [Fact]
        public void TheTeleportDoorwayTakesThePlayerToItsSpot()
        {
            TpPortal portal = Enter("ice", 1).GetComponentsInChildren<TpPortal>(true).Single();
            // Standing on the doorway is enough; no interaction is needed.
            Me.transform.position = portal.transform.position;
            EngineLoop.Run(120);
            // Spot "b" is stored in the network object's local space and is turned into a world
            // position for the comparison.
            Assert.True(Vector3.Distance(portal.Net.transform.TransformPoint(portal.Net.Spots["b"].Key), Me.transform.position) < 1f);
        }

        [Fact]
        public void TheLiftMovesOnlyOnceItsCogIsIn()
        {
            Lift lift = Enter("chasm", 1).GetComponentsInChildren<Lift>(true).Single();
            Use winch = lift.GetComponentsInChildren<Use>(true).Single();
            Transform platform = lift.GetComponentInChildren<Rigidbody>(true).transform;
            // The platform's height before the winch is kept to measure its rise.
            float bottom = platform.position.y;
            winch.Interact(Me, false, false);
            // Without the cog the winch only explains what is missing.
            Assert.Contains("The crypt cogwheel is missing from the mechanism. The lift will not move without it.", MessageHud.instance.m_messages);
            Me.GetInventory().AddItem(Items.CryptCog, 1, 1, 0, 0L, "", false, false);
            winch.Interact(Me, false, false);
            Assert.Equal(0, Carried(Items.CryptCog));
            EngineLoop.Run(60 * 10); // 5 s at the bottom, 4 s up
            // Compared to one decimal place, since the platform moves in steps.
            Assert.Equal(bottom + lift.Rise, platform.position.y, 1);
        }

        [Fact]
        public void StandingOnTheFloodPlateRaisesTheWaterAndOpensTheSluice()
        {
            TemplateRoom room = Enter("swamp", 1);
            FloodVolume water = room.GetComponentsInChildren<FloodVolume>(true).Single();
            // The water has no target height until the plate is pressed.
            Assert.Equal(0f, water.Target);
            // The player is moved onto the plate; standing there is what triggers it.
            Me.transform.position = room.GetComponentsInChildren<FloodPlate>(true).Single().transform.position;
            EngineLoop.Run(120);
            Assert.True(water.Target > 0f);
            Assert.True(room.GetComponentsInChildren<Mover>(true).Single(m => m.Id == "sluice").IsOpen);
        }

        [Fact]
        public void TheCatapultsBallHitsTheTargetAndLowersTheBridge()
        {
            TemplateRoom room = Enter("chasm", 1);
            Use Find(string name) => room.GetComponentsInChildren<Use>(true).Single(u => u.name == name);
            // Taking from the pile gives one ball of ammo.
            Find("PileBody").Interact(Me, false, false);
            Assert.Equal(1, Carried("Catapult_ammo"));
            // Loading puts the ball into the catapult, so none is carried.
            Find("LoadSpot").Interact(Me, false, false);
            Assert.Equal(0, Carried("Catapult_ammo"));
            while (!Find("Use_Lever: power").GetHoverText().Contains("Power 2 of 5")) Find("Use_Lever: power").Interact(Me, false, false); // the power that reaches the target
            Find("Use_Throttle: fire").Interact(Me, false, false);
            EngineLoop.Run(180);
            Assert.True(room.GetComponentsInChildren<Mover>(true).Single(m => m.Id == "bridge").IsOpen);
        }

        [Fact]
        public void TheBallistaShootsOnlyARopeAndStringsItAcross()
        {
            BallistaRig ballista = Enter("chasm", 1).GetComponentsInChildren<BallistaRig>(true).Single();
            Use body = ballista.GetComponentsInChildren<Use>(true).Single();
            body.Interact(Me, false, false);
            // With no rope the ballista only says what it needs.
            Assert.Contains("The ballista needs a rope to shoot: find a ITD_Rope.", MessageHud.instance.m_messages);
            Me.GetInventory().AddItem(Items.Rope, 1, 1, 0, 0L, "", false, false);
            body.Interact(Me, false, false); // loads
            Assert.Equal(0, Carried(Items.Rope));
            body.Interact(Me, false, false); // fires
            EngineLoop.Run(120);
            // A rope value of 1 in the room's state means the rope now spans the gap.
            Assert.Equal(1, ballista.State.GetInt(ballista.State.K(ballista.Id, "rope"), 0));
        }

        [Theory]
        [InlineData(1, 30, 1, 1)] // loot: Coins:30|@any:1:SilverNecklace/Ruby|@scroll:1
        [InlineData(4, 60, 0, 2)] // loot4: Coins:60|@scroll:2
        public void TheChestHoldsTheLootOfTheRunLevel(int level, int coins, int jewels, int scrolls)
        {
            TemplateRoom room = Enter("crypt", level);
            // The chest is the one container within 30 m of the room's origin.
            Inventory chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, room.transform.position) < 30f).GetInventory();
            Assert.Equal(coins, chest.CountItems("$item_coins"));
            Assert.Equal(jewels, chest.GetAllItems().Count(i => i.m_dropPrefab.name == "Ruby" || i.m_dropPrefab.name == "SilverNecklace"));
            Assert.Equal(scrolls, chest.GetAllItems().Count(i => i.m_dropPrefab.name.StartsWith("ImmersiveTrader_ContractScroll_")));
        }

        [Fact]
        public void TheSwampChestFillsItselfWithTheStoredLoot()
        {
            TemplateRoom room = Enter("swamp", 1); // lazy: Coins:30|@mix:2:Guck/Ooze:Bloodbag/Entrails|@scroll:1
            Inventory chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, room.transform.position) < 30f).GetInventory();
            // Only the coins are checked, as the mixed items are drawn from two choices.
            Assert.Equal(30, chest.CountItems("$item_coins"));
        }

        [Theory]
        [InlineData("d_crypt", new[] { typeof(TorchPuzzle), typeof(RuneWall), typeof(Lever), typeof(Mover), typeof(SpikeZone), typeof(SpikePlate), typeof(TrapWatch), typeof(SwingingAxe), typeof(Boulder), typeof(MobGroup) })]
        [InlineData("d_swamp", new[] { typeof(FloodVolume), typeof(FloodPlate), typeof(WaterFace), typeof(WallFall), typeof(PoisonVent), typeof(GreenRain), typeof(MobGroup), typeof(RoomEnvironment) })]
        [InlineData("d_chasm", new[] { typeof(LavaSurface), typeof(FireJet), typeof(CatapultRig), typeof(TargetZone), typeof(BallistaRig), typeof(Lift), typeof(MobGroup) })]
        [InlineData("d_ice", new[] { typeof(TabletPuzzle), typeof(TpPortal), typeof(WallNumber), typeof(Halo), typeof(WispSwarm), typeof(MobGroup) })]
        public void EachTemplateBuildsItsMechanisms(string template, System.Type[] parts)
        {
            // The room prefab is placed far above the world and named by its ZDO, then given five
            // frames to build.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(TemplateRoom.PrefabName), new Vector3(0f, 4000f, 2000f), Quaternion.identity);
            go.GetComponent<ZNetView>().GetZDO().Set("tdr_name", template);
            EngineLoop.Run(5);
            TemplateRoom room = go.GetComponent<TemplateRoom>();
            // A BuiltAt of 0 or more means the room finished building.
            Assert.True(room.BuiltAt >= 0f);
            Assert.StartsWith("IT dung room " + template + ": ", TemplateRoom.LastReport);
            var made = go.GetComponentsInChildren<Component>(true);
            // Each expected part type must appear somewhere among the room's children, inactive
            // ones included.
            foreach (System.Type part in parts) Assert.True(made.Any(part.IsInstanceOfType), part.Name + " in " + template);
            ZNetScene.instance.Destroy(go);
            EngineLoop.Run(1);
        }

        [Fact]
        public void TheBossesAndTheirTrophiesAreMadeAndTheTestCommandsSpawnThem()
        {
            Me.SetGodMode(true); // the test creatures hit for real
            foreach (string prefab in new[] { Items.Warden, Items.WardenTrophy, Items.Mire, Items.MireTrophy, Items.Wraith, Items.BroSeer, Items.BroGhoul, Items.BroDelver, Items.Warrior, Items.FrostGuardian, Draugmar.PrefabName })
                Assert.True(ZNetScene.instance.GetPrefab(prefab) != null, prefab);
            // The Warrior's drops must include Draugmar's trophy.
            Assert.Contains(ZNetScene.instance.GetPrefab(Items.Warrior).GetComponent<CharacterDrop>().m_drops, d => d.m_prefab.name == "ITD_TrophyDraugmar");
            Assert.Contains(ObjectDB.instance.m_items, i => i != null && i.name == Items.MireTrophy);
            Assert.NotEmpty(Game.Run("it dung test_brothers 2"));
            // test_brothers spawns three Brothers.
            Assert.Equal(3, Object.FindObjectsByType<Brother>(FindObjectsSortMode.None).Length);
            Assert.NotEmpty(Game.Run("it dung test_wraith 2"));
            Assert.NotEmpty(Object.FindObjectsByType<MireWraith>(FindObjectsSortMode.None));
            // The warrior command names the boss, its run level and the distance ahead of the
            // player.
            Assert.Contains("Draugmar the Hollow Knight (a boss of run level 2) is 16 m ahead.", Game.Run("it dung warrior 2"));
        }

        [Theory]
        [InlineData("crypt", "ITD_meadowsboss")]
        [InlineData("swamp", "ITD_swampboss")]
        [InlineData("chasm", "ITD_CryptWarden_Draugmar")]
        [InlineData("ice", "ITD_mountainboss")]
        public void EachRoomsBossStandsUpWithTheStarsOfTheRunLevel(string dungeon, string prefab)
        {
            // Run level 3 gives BossStars(3) = 2 stars (see DifficultyRules), so the boss's level
            // is 3, stars plus one.
            MobGroup boss = Enter(dungeon, 3).GetComponentsInChildren<MobGroup>(true).Single(m => m.Id == "boss");
            Me.transform.position = boss.transform.position;
            // 300 frames after the player stands at the boss group let it stand up.
            EngineLoop.Run(300);
            Character knight = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c.name == prefab + "(Clone)");
            Assert.Equal(Difficulty.BossStars(3) + 1, knight.GetLevel());
            ZNetScene.instance.Destroy(knight.gameObject);
        }

        [Fact]
        public void DraugmarsChargeKeepsItsOrbsCirclingAfterTheGameHasRunAWhile()
        {
            MobGroup boss = Enter("chasm", 3).GetComponentsInChildren<MobGroup>(true).Single(m => m.Id == "boss");
            Me.transform.position = boss.transform.position;
            // 600 frames let game time run well past the start before the charge.
            EngineLoop.Run(600);
            Character knight = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c.name == Draugmar.PrefabName + "(Clone)");
            // the charge clip's first event, as the game's animator sends it
            knight.GetComponentInChildren<DraugmarEvents>().gameObject.SendMessage("TdCharge", 0);
            EngineLoop.Run(1);
            // Every orb of the charge must exist after one frame.
            Assert.Equal(Draugmar.Balls, Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "ITD_FireOrb"));
            ZNetScene.instance.Destroy(knight.gameObject);
        }

        [Theory]
        [InlineData("ITD_CryptWarden_BroGhoul", "horror")]
        [InlineData("ITD_CryptWarden_BroSeer", "sentinel")]
        [InlineData("ITD_CryptWarden_BroDelver", "burrower")]
        [InlineData("ITD_CryptWarden_Wraith", "ghost")]
        public void EachBrotherAndTheWraithWearTheirOwnSkinOnTheirDonor(string prefab, string skin)
        {
            // Exactly one skinned renderer is enabled on each prefab; its mesh name carries the
            // skin.
            SkinnedMeshRenderer body = ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.enabled);
            Assert.Equal("IT dung skin " + skin, body.sharedMesh.name);
        }

        [Fact]
        public void ABrotherUnderAThirdOfItsHealthRaisesTheObelisk()
        {
            Me.SetGodMode(true); // the test creatures hit for real
            Game.Run("it dung test_brothers 1");
            Brother one = Object.FindObjectsByType<Brother>(FindObjectsSortMode.None).First();
            Character body = one.GetComponent<Character>();
            // 0.2 of its health is under a third, so the Brother should raise the obelisk within
            // 300 frames.
            body.SetHealth(body.GetMaxHealth() * 0.2f);
            EngineLoop.Run(300);
            Assert.NotEmpty(Object.FindObjectsByType<BogObelisk>(FindObjectsSortMode.None));
        }

        [Fact]
        public void TheMireWraithRingsItselfWithDecoys()
        {
            Me.SetGodMode(true); // the test creatures hit for real
            Game.Run("it dung test_wraith 1");
            // Waits up to 60 s, 60 frames at a time, and stops as soon as a decoy exists.
            for (int second = 0; second < 60 && Object.FindObjectsByType<WraithDecoy>(FindObjectsSortMode.None).Length == 0; second++) EngineLoop.Run(60);
            Assert.NotEmpty(Object.FindObjectsByType<WraithDecoy>(FindObjectsSortMode.None));
        }

        [Fact]
        public void TheOtherSubCommandsAndTheHelp()
        {
            // Reset needs a room within 150 m, and none stands near the player here.
            Assert.Contains("No dungeon room within 150 m.", Game.Run("it dung reset"));
            // An unknown dungeon name gives the usage line.
            Assert.Contains("Usage: it dung start <crypt|swamp|chasm|ice> [level 1-4]", Game.Run("it dung start nowhere"));
            var help = Game.Run("it dung help");
            // The help has exactly eight lines, the start usage first.
            Assert.Equal(8, help.Count);
            Assert.StartsWith("it dung start <crypt|swamp|chasm|ice>", help[0]);
            // The top-level "it" help lists the dung help command.
            Assert.Contains(Game.Run("it"), l => l.StartsWith("it dung help"));
        }

        [Fact]
        public void ATrophyLostFromObjectDbIsPutBackAndMissingEffectsFallBack()
        {
            Assert.NotEmpty(Trophies.Prefabs);
            GameObject trophy = Trophies.Prefabs[0];
            ObjectDB.instance.m_items.Remove(trophy);
            // Verify returns how many trophies it put back: one after the removal, none on the
            // second call.
            Assert.Equal(1, Trophies.Verify(ZNetScene.instance, ObjectDB.instance, true));
            Assert.Contains(trophy, ObjectDB.instance.m_items);
            Assert.Equal(0, Trophies.Verify(ZNetScene.instance, ObjectDB.instance, true));
            // A missing effect yields null rather than an object.
            Assert.Null(Fx.Play("no_such_effect", Vector3.zero));
            Assert.Null(Fx.CloneSystem("no_such_effect", "no_material"));
            // With no effect found, the given 2.5 s is returned as the fallback duration.
            Assert.Equal(2.5f, Fx.EmissionSeconds("no_such_effect", 2.5f));
        }

        [Fact]
        public void DifficultyRules()
        {
            // Stars(level, 1) gives 0, 1, 2, 2 for levels 1 to 4.
            Assert.Equal(new[] { 0, 1, 2, 2 }, new[] { 1, 2, 3, 4 }.Select(l => Difficulty.Stars(l, 1)));
            // BossStars gives 0, 1, 2 for levels 1 to 3 and stops at 3 for level 9.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { 1, 2, 3, 9 }.Select(Difficulty.BossStars));
            Assert.Equal(2f, Difficulty.TrapScale(4));
            Assert.Equal(1.5f, Difficulty.BossPower(4));
            Color[] ramp = { Color.red, Color.blue };
            // A position of -1 clamps to the ramp's first colour (red), mixed toward white by 0.
            Assert.Equal(Color.Lerp(Color.red, Color.white, 0f), Difficulty.Along(ramp, -1f, 0f));
            // A position of 2 clamps to the last colour (blue), mixed toward white by 0.25.
            Assert.Equal(Color.Lerp(Color.blue, Color.white, 0.25f), Difficulty.Along(ramp, 2f, 1f));
            Assert.InRange(Difficulty.Pulse(), 0f, 1f);
        }

        [Fact]
        public void TheRewardChestWearsTheDragonChestModel()
        {
            Transform model = ZNetScene.instance.GetPrefab(Items.CryptChest).transform.Find("New");
            // The model's meshes must be the three dragon chest meshes, in this order.
            Assert.Equal(new[] { "dragon_chest_base", "dragon_chest_lid", "dragon_chest_lidopen" }.Select(ObriNia.Dungeons.Models.Mesh), model.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh));
        }

        [Fact]
        public void TheCryptArcherKeepsOnlyTheSkeletonsBow()
        {
            // The archer's random weapons are reduced to the one skeleton bow.
            Assert.Equal(new[] { "skeleton_bow" }, ZNetScene.instance.GetPrefab(Vfx.SkeletonArcher).GetComponent<Humanoid>().m_randomWeapon.Select(w => w.name));
        }

        [Fact]
        public void ALayoutWrittenUnderAnotherCultureIsReadWhole()
        {
            List<Cell> cells = Layouts.Generate(7, 25);
            // The layout must hold a negative X so the culture's minus sign is exercised.
            Assert.Contains(cells, c => c.X < 0);
            CultureInfo was = CultureInfo.CurrentCulture;
            string text;
            // The culture is set back in finally, so a failure cannot leave the process in sv-SE.
            try { CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); text = Layouts.Serialize(7, cells); } // the server's culture writes a minus sign of its own
            finally { CultureInfo.CurrentCulture = was; }
            // The parsed cells must match the written ones field for field and in order.
            Assert.Equal(cells.Select(c => (c.X, c.Z, c.Doors, c.Kind)), Layouts.Parse(text).Select(c => (c.X, c.Z, c.Doors, c.Kind)));
        }

        [Fact]
        public void TemplatesTimeLimitsAndIds()
        {
            Assert.Equal(new[] { "it_crypt", "it_swamp", "it_chasm", "it_ice", null },
                new[] { "d_crypt", "D_SWAMP", "d_chasm", "d_ice", "hall" }.Select(Module.DungeonIdOf));
            // The crypt allows 1200 s, the other three 1800 s.
            Assert.Equal(new[] { 1200f, 1800f, 1800f, 1800f }, new[] { "d_crypt", "d_swamp", "d_chasm", "d_ice" }.Select(DungeonGuard.LimitOf));
            foreach (string t in new[] { "d_crypt", "d_swamp", "d_chasm", "d_ice" })
            {
                RoomTemplateFile file = Blueprints.Find(t);
                // Each template must carry its entry, exit and chest markers.
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_entry");
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_exit");
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_chest");
            }
            // The crypt's sidecar holds a single gate.
            Assert.Single(Gates.LoadSidecar("d_crypt"));
            Assert.Equal("ITD_meadowsboss", Host.Id("TD_CryptWarden"));
            Assert.Equal("testdung_mark_water", Marker.PrefabName("water"));
            var info = Info.Parse("id=a, lit ,n=2=3");
            // Keys ignore case ("ID" finds "id"), entries are trimmed, a key with no '=' gives ""
            // rather than the default, and a value splits only at its first '='.
            Assert.Equal(("a", "", "2=3"), (Info.Str(info, "ID"), Info.Str(info, "lit", "x"), Info.Str(info, "n")));
        }
    }
}
