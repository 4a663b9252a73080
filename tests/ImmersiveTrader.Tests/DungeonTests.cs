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
        private static GameFixture Game => GameFixture.Game;

        public DungeonTests() => _ = Game;

        // No run stays open for the next test.
        public void Dispose() { if (Me.m_customData.ContainsKey(DungeonRun.BackKey)) Game.Run("it dung back"); Me.SetMaxHealth(Me.m_baseHP); Me.SetHealth(Me.m_baseHP); }

        private static Player Me => Player.m_localPlayer;

        // A run of the template, in and standing; the caller ends it.
        private static TemplateRoom Enter(string dungeon, int level)
        {
            Me.SetMaxHealth(100000f); // the room's guards really strike: the player outlasts them while a test looks round
            Me.SetHealth(100000f);
            Assert.Contains($"Starting d_{dungeon} (level {level}); 'it dung back' takes you out.", Game.Run($"it dung start {dungeon} {level}"));
            EngineLoop.Run(400);
            Assert.True(Me.transform.position.y > 2500f);
            TemplateRoom room = DungeonGuard.DungeonOf(Me);
            Assert.NotNull(room);
            return room;
        }

        [Fact]
        public void StartByCommandBuildsTheRoomAndBackEndsTheRun()
        {
            Vector3 home = Me.transform.position;
            TemplateRoom room = Enter("crypt", 3);
            Assert.Equal("d_crypt", room.TemplateName);
            Assert.Equal(3, room.State.Level);
            Assert.True(DungeonRun.OnRunPlot(Me));
            Assert.Contains("The run could not start (are you in a dungeon already? 'it dung back').", Game.Run("it dung start ice"));
            Assert.Contains("Back at the trader; the dungeon run is over.", Game.Run("it dung back"));
            Assert.True(Vector3.Distance(home, Me.transform.position) < 1f);
            Assert.False(Me.m_customData.ContainsKey(DungeonRun.RunKey));
            Assert.Contains("You are on no dungeon run.", Game.Run("it dung back"));
        }

        [Fact]
        public void TraderStartNeedsReputationAndSpendsTheCooldown()
        {
            TraderDungeon crypt = TraderDungeonApi.ForTrader("midka").Single(d => d.Id == Module.CryptId);
            Game.Run("it dung cooldown");
            int had = TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka");
            TraderReputation.Reset(Me.GetPlayerID(), "midka");
            EngineLoop.Run(200); // the reputation cache lasts 3 s
            Assert.False(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            TraderReputation.Add(Me, "midka", 100000);
            EngineLoop.Run(200);
            Assert.True(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            EngineLoop.Run(400);
            Assert.True(TraderDungeonApi.DaysLeft(Me, crypt) > 0);
            Assert.False(TraderDungeonApi.TryStart(Me, crypt, null, 1));
            Game.Run("it dung back");
            Assert.Contains("Every dungeon's cooldown is reset for you.", Game.Run("it dung cooldown"));
            Assert.Equal(0, TraderDungeonApi.DaysLeft(Me, crypt));
            TraderReputation.Reset(Me.GetPlayerID(), "midka"); // the standing the other tests found
            TraderReputation.Add(Me, "midka", had);
        }

        [Fact]
        public void TheExitPortalTakesThePlayerBackAndTheCryptKeepsItsItems()
        {
            TemplateRoom room = Enter("crypt", 2);
            Me.GetInventory().AddItem(Items.CryptKey, 1, 1, 0, 0L, "", false, false);
            Use portal = room.GetComponentsInChildren<Use>(true).Single(u => u.name == "ExitUse");
            Assert.Equal("Leave the crypt", portal.GetHoverText().Split('\n').Last().Split(']').Last().Trim());
            Assert.True(portal.Interact(Me, false, false));
            EngineLoop.Run(400);
            Assert.True(Me.transform.position.y < 2500f);
            Assert.False(Me.m_customData.ContainsKey(DungeonRun.RunKey));
            Assert.Equal(0, Me.GetInventory().CountItems(Items.CryptKey));
        }

        [Fact]
        public void ADeathInTheDungeonPutsThePlayerOut()
        {
            Enter("swamp", 1);
            Assert.InRange(DungeonGuard.SecondsLeft(Me), 1790f, 1800f); // the swamp's limit, less the frames of the arrival
            AccessTools.Method(typeof(Player), "OnDeath").Invoke(Me, null);
            EngineLoop.Run(60);
            Assert.False(Me.IsDead());
            Assert.True(Me.transform.position.y < 2500f);
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
            Assert.Equal(-1, DungeonGuard.SecondsLeft(Me));
        }

        [Theory]
        [InlineData("d_crypt", new[] { typeof(TorchPuzzle), typeof(RuneWall), typeof(Lever), typeof(Mover), typeof(SpikeZone), typeof(SpikePlate), typeof(TrapWatch), typeof(SwingingAxe), typeof(Boulder), typeof(MobGroup) })]
        [InlineData("d_swamp", new[] { typeof(FloodVolume), typeof(FloodPlate), typeof(WaterFace), typeof(WallFall), typeof(PoisonVent), typeof(GreenRain), typeof(MobGroup), typeof(RoomEnvironment) })]
        [InlineData("d_chasm", new[] { typeof(LavaSurface), typeof(FireJet), typeof(CatapultRig), typeof(TargetZone), typeof(BallistaRig), typeof(Lift), typeof(MobGroup) })]
        [InlineData("d_ice", new[] { typeof(TpPortal), typeof(WallNumber), typeof(Halo), typeof(WispSwarm), typeof(MobGroup) })]
        public void EachTemplateBuildsItsMechanisms(string template, System.Type[] parts)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(TemplateRoom.PrefabName), new Vector3(0f, 4000f, 2000f), Quaternion.identity);
            go.GetComponent<ZNetView>().GetZDO().Set("tdr_name", template);
            EngineLoop.Run(5);
            TemplateRoom room = go.GetComponent<TemplateRoom>();
            Assert.True(room.BuiltAt >= 0f);
            Assert.StartsWith("IT dung room " + template + ": ", TemplateRoom.LastReport);
            var made = go.GetComponentsInChildren<Component>(true);
            foreach (System.Type part in parts) Assert.True(made.Any(part.IsInstanceOfType), part.Name + " in " + template);
            ZNetScene.instance.Destroy(go);
            EngineLoop.Run(1);
        }

        [Fact]
        public void TheBossesAndTheirTrophiesAreMadeAndTheTestCommandsSpawnThem()
        {
            foreach (string prefab in new[] { Items.Warden, Items.WardenTrophy, Items.Mire, Items.MireTrophy, Items.Wraith, Items.BroSeer, Items.BroGhoul, Items.BroDelver })
                Assert.True(ZNetScene.instance.GetPrefab(prefab) != null, prefab);
            Assert.Contains(ObjectDB.instance.m_items, i => i != null && i.name == Items.MireTrophy);
            Assert.NotEmpty(Game.Run("it dung test_brothers 2"));
            Assert.Equal(3, Object.FindObjectsByType<Brother>(FindObjectsSortMode.None).Length);
            Assert.NotEmpty(Game.Run("it dung test_wraith 2"));
            Assert.NotEmpty(Object.FindObjectsByType<MireWraith>(FindObjectsSortMode.None));
            Assert.NotEmpty(Game.Run("it dung warrior 2"));
        }

        [Fact]
        public void TheOtherSubCommandsAndTheHelp()
        {
            Assert.Contains("No dungeon room within 150 m.", Game.Run("it dung reset"));
            Assert.Contains("Forced environment lifted.", Game.Run("it dung env"));
            Assert.Contains("Usage: it dung start <crypt|swamp|chasm|ice> [level 1-4]", Game.Run("it dung start nowhere"));
            var help = Game.Run("it dung help");
            Assert.Equal(8, help.Count);
            Assert.StartsWith("it dung start <crypt|swamp|chasm|ice>", help[0]);
            Assert.Contains(Game.Run("it"), l => l.StartsWith("it dung help"));
        }

        [Fact]
        public void ATrophyLostFromObjectDbIsPutBackAndMissingEffectsFallBack()
        {
            Assert.NotEmpty(Trophies.Prefabs);
            GameObject trophy = Trophies.Prefabs[0];
            ObjectDB.instance.m_items.Remove(trophy);
            Assert.Equal(1, Trophies.Verify(ZNetScene.instance, ObjectDB.instance, true));
            Assert.Contains(trophy, ObjectDB.instance.m_items);
            Assert.Equal(0, Trophies.Verify(ZNetScene.instance, ObjectDB.instance, true));
            Assert.Null(Fx.Play("no_such_effect", Vector3.zero));
            Assert.Null(Fx.CloneSystem("no_such_effect", "no_material"));
            Assert.Equal(2.5f, Fx.EmissionSeconds("no_such_effect", 2.5f));
        }

        [Fact]
        public void DifficultyRules()
        {
            Assert.Equal(new[] { 0, 1, 2, 2 }, new[] { 1, 2, 3, 4 }.Select(l => Difficulty.Stars(l, 1)));
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { 1, 2, 3, 9 }.Select(Difficulty.BossStars));
            Assert.Equal(2f, Difficulty.TrapScale(4));
            Assert.Equal(1.5f, Difficulty.BossPower(4));
            Color[] ramp = { Color.red, Color.blue };
            Assert.Equal(Color.Lerp(Color.red, Color.white, 0f), Difficulty.Along(ramp, -1f, 0f));
            Assert.Equal(Color.Lerp(Color.blue, Color.white, 0.25f), Difficulty.Along(ramp, 2f, 1f));
            Assert.InRange(Difficulty.Pulse(), 0f, 1f);
        }

        [Fact]
        public void TemplatesTimeLimitsAndIds()
        {
            Assert.Equal(new[] { "it_crypt", "it_swamp", "it_chasm", "it_ice", null },
                new[] { "d_crypt", "D_SWAMP", "d_chasm", "d_ice", "hall" }.Select(Module.DungeonIdOf));
            Assert.Equal(new[] { 1200f, 1800f, 1800f, 1800f }, new[] { "d_crypt", "d_swamp", "d_chasm", "d_ice" }.Select(DungeonGuard.LimitOf));
            foreach (string t in new[] { "d_crypt", "d_swamp", "d_chasm", "d_ice" })
            {
                RoomTemplateFile file = Blueprints.Find(t);
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_entry");
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_exit");
                Assert.Contains(file.Objects, o => o.Prefab == "testdung_mark_chest");
            }
            Assert.Single(Gates.LoadSidecar("d_crypt"));
            Assert.Equal("ITD_meadowsboss", Host.Id("TD_CryptWarden"));
            Assert.Equal("testdung_mark_water", Marker.PrefabName("water"));
            var info = Info.Parse("id=a, lit ,n=2=3");
            Assert.Equal(("a", "", "2=3"), (Info.Str(info, "ID"), Info.Str(info, "lit", "x"), Info.Str(info, "n")));
        }
    }
}
