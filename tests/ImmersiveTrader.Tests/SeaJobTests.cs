using System.Linq;
using ObriNia.ItIsle;
using ObriNia.Sea;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The sea's jobs at sea: the player at the helm of a ship on deep water, as host/'s "board" puts him.</summary>
    [Collection("game")]
    public class SeaJobTests : System.IDisposable
    {
        private static GameFixture Game => GameFixture.Game;
        private static Player Me => Player.m_localPlayer;
        private readonly Vector3 home;
        private readonly Ship ship;
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> contracts;
        private int rep = -1;

        public SeaJobTests()
        {
            _ = Game;
            home = Me.transform.position;
            Me.SetGodMode(true); // the blows of corsairs, a den's crew and monsters at sea miss a god
            contracts = Me.m_customData.Where(p => p.Key.StartsWith("it.sea.")).ToList();
            ship = GameWorld.Board("Karve", GameWorld.DeepWater(out Vector3 heading), heading);
            GameWorld.Wind = Vector3.Cross(Vector3.up, heading); // a fresh wind on the beam: she sails at her best
        }

        // Ashore again, the ship and whatever the sea left gone with the time of every event.
        public void Dispose()
        {
            GameWorld.Wind = null;
            Me.SetGodMode(false);
            Me.StopDoodadControl();
            ship.RemovePlayer(Me);
            Me.SetStandingOnShip(null);
            Me.transform.position = home;
            // The sea contracts taken here (and their waits) go.
            foreach (var o in ImmersiveTrader.Quests.SeaContracts.Held(Me)) ImmersiveTrader.Quests.SeaContracts.Cancel(Me, o.TraderId, o.Job);
            foreach (string key in Me.m_customData.Keys.Where(k => k.StartsWith("it.sea.")).ToList()) Me.m_customData.Remove(key);
            foreach (var p in contracts) Me.m_customData[p.Key] = p.Value;
            if (rep >= 0) { ImmersiveTrader.TraderReputation.Reset(Me.GetPlayerID(), "midka"); ImmersiveTrader.TraderReputation.Add(Me, "midka", rep); }
            ZNetScene.instance.Destroy(ship.gameObject);
            Game.Run("it event cargo off");
            Game.Run("it event ship clear");
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 901d);
            // Their time up, the events end on the server's next tick, and each is gone 25 s (of its time) after.
            for (int i = 0; i < 10; i++) { EngineLoop.Run(120); if (Said("it event list").Contains("no event runs.")) break; ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 30d); }
        }

        private static string Said(string line) => string.Join("\n", Game.Run(line));
        private int Logged(string part) => Game.Log.Count(l => l.Contains(part));
        private static bool Until(System.Func<bool> done, int seconds) { for (int i = 0; i < seconds && !done(); i++) EngineLoop.Run(60); return done(); }

        // A pirate ship comes up to the ship, which sails on towards her in a light wind and stops when she is near (the
        // corsairs' blows miss a god).
        private void Meet(string style)
        {
            Me.SetGodMode(true);
            GameWorld.Wind *= 0.2f;
            Said("it event ship karve " + style + " 3");
            Until(() => PirateShip.All.Any(p => Vector3.Distance(p.transform.position, ship.transform.position) < 65f), 60);
            ship.SetSpeed(Ship.Speed.Stop);
        }

        // Her sail's speed upgrade (the bench's stamp on her) drives her faster under the same sail and wind.
        [Fact]
        public void HerSailSpeedUpgradeDrivesHerFaster()
        {
            float Way() => Vector3.Dot(ship.GetComponent<Rigidbody>().linearVelocity, ship.transform.forward);
            EngineLoop.Run(180);
            float plain = Way();
            ship.GetComponent<ZNetView>().GetZDO().Set(ImmersiveTrader.ShipUpgrades.StampKey, "sail=speed:5:meadows");
            EngineLoop.Run(180);
            Assert.True(Way() > plain * 1.1f, plain + " -> " + Way());
        }

        // Her oars' manoeuvre upgrade turns her faster under the same rudder (set as the pirates' helm sets it); the
        // player at her helm turns with her about her centre.
        [Fact]
        public void HerOarTurnUpgradeTurnsHerFaster()
        {
            var rudder = HarmonyLib.AccessTools.Field(typeof(Ship), "m_rudderValue");
            float Turn() { Vector3 f = ship.transform.forward; rudder.SetValue(ship, 1f); EngineLoop.Run(60); rudder.SetValue(ship, 0f); return Vector3.Angle(f, ship.transform.forward); }
            ship.SetSpeed(Ship.Speed.Stop);
            EngineLoop.Run(180);
            float off = Vector3.Distance(Me.transform.position, ship.transform.position), plain = Turn();
            ship.GetComponent<ZNetView>().GetZDO().Set(ImmersiveTrader.ShipUpgrades.StampKey, "oars=maneuver:3");
            EngineLoop.Run(120);
            float faster = Turn();
            Assert.True(plain > 5f && faster > plain * 1.08f, plain + " -> " + faster);
            Assert.InRange(Vector3.Distance(Me.transform.position, ship.transform.position), off - 0.3f, off + 0.3f);
        }

        [Fact]
        public void APirateShipSailsAfterTheShipAndRamsIt()
        {
            var hull = ship.GetComponent<WearNTear>();
            float before = hull.GetHealthPercentage();
            Meet("ram");
            // She lies to leeward of the pirate: it runs down on her before a fresh wind.
            Vector3 lee = ship.transform.position - PirateShip.All.Single().transform.position;
            GameWorld.Wind = new Vector3(lee.x, 0f, lee.z).normalized;
            Assert.True(Until(() => hull.GetHealthPercentage() < before, 60));
            Assert.Contains("rams 1", Said("it event ship status"));
        }

        [Fact]
        public void ABoardingPirateShipHarpoonsTheShipAndItsRopeHolds()
        {
            int had = Logged("the rope holds now");
            Meet("board");
            Assert.True(Until(() => Logged("the rope holds now") > had, 60));
            var pirate = PirateShip.All.Single().GetComponent<ZNetView>();
            Assert.Contains(Object.FindObjectsByType<LineConnect>(FindObjectsSortMode.None), l => l.m_peer == pirate);
        }

        // In a light wind a pirate under full sail overhauls a ship sailing on under half sail, and harpoons her.
        [Fact]
        public void APirateShipUnderSailCatchesAShipSailingOn()
        {
            int had = Logged("the harpoon is in the other ship's rail");
            GameWorld.Wind *= 0.2f;
            Me.SetGodMode(true);
            ship.SetSpeed(Ship.Speed.Half);
            Vector3 from = ship.transform.position;
            Said("it event ship karve board 3");
            Assert.True(Until(() => Logged("the harpoon is in the other ship's rail") > had, 120));
            Assert.Equal(Ship.Speed.Half, ship.GetSpeedSetting());
            Assert.True(Vector3.Distance(from, ship.transform.position) > 40f);
        }

        [Fact]
        public void TheCrewOfAShipDrawnAlongsideBoardsIt()
        {
            int had = Logged("landed on the deck of Karve");
            Meet("board");
            Assert.True(Until(() => Logged("landed on the deck of Karve") > had, 90));
            Assert.Contains(Character.GetAllCharacters(), c => c.GetComponent<SeaCorsair>() != null && Vector3.Distance(c.transform.position, ship.transform.position) < 6f);
        }

        // Off the helm on her deck: a corsair's heavy blow pushes the player half a metre and marks him knocked; the game's
        // own push from anyone else throws him over the rail into the sea, where he swims.
        [Fact]
        public void ACorsairsBlowKnocksThePlayerHalfAMetreAndAnothersPushesHimOverboard()
        {
            Meet("board");
            Me.StopDoodadControl();
            Vector3 Local() => ship.transform.InverseTransformPoint(Me.transform.position);
            Vector3 was = Local();
            var blow = new HitData { m_dir = ship.transform.right, m_pushForce = 200f };
            blow.SetAttacker(Character.GetAllCharacters().First(c => c.GetComponent<SeaCorsair>() != null));
            Me.Damage(blow);
            bool knocked = SeaKnock.Is(Me);
            EngineLoop.Run(60);
            float moved = Local().x - was.x;
            Me.Damage(new HitData { m_dir = ship.transform.right, m_pushForce = 300f });
            Assert.True(knocked && moved > 0.3f && moved < 0.7f && Until(() => Me.IsSwimming(), 10), moved + " " + (Local() - was));
        }

        // A pirate ship gone under her crew: they fall into the sea, swim to the ship's ladder and climb aboard.
        [Fact]
        public void TheCrewOfAPirateShipGoneUnderThemSwimsToTheShipsLadderAndClimbsAboard()
        {
            int had = Logged("climbs the ladder of Karve");
            Meet("board");
            ZNetScene.instance.Destroy(PirateShip.All.Single().gameObject);
            var crew = Object.FindObjectsByType<SeaCorsair>(FindObjectsSortMode.None).Select(c => c.GetComponent<Character>()).ToList();
            bool swam = Until(() => crew.Any(c => c.IsSwimming()), 10), climbed = Until(() => Logged("climbs the ladder of Karve") > had, 60);
            bool aboard = crew.Any(c => !c.IsSwimming() && Vector3.Distance(c.transform.position, ship.transform.position) < 6f);
            foreach (var c in crew) ZNetScene.instance.Destroy(c.gameObject);
            Assert.True(swam && climbed && aboard);
        }

        // host/'s "board" again: the player leaves the ship he was on (her deck and helm) for the new one.
        [Fact]
        public void BoardingAgainTakesThePlayerOffHisFirstShip()
        {
            Said("board");
            Ship second = Ship.GetLocalShip();
            bool left = !ship.IsPlayerInBoat(Me) && !ship.HaveControllingPlayer();
            second.RemovePlayer(Me);
            ZNetScene.instance.Destroy(second.gameObject);
            Assert.True(left);
        }

        // A sea contract taken at Midka (reputation and coins given for it; taken as given, or else outright), the ship
        // hove to 60 m short of its spot.
        private ImmersiveTrader.Quests.SeaOrder Contract(ImmersiveTrader.Quests.SeaJob job, System.Action take = null)
        {
            rep = ImmersiveTrader.TraderReputation.GetAuthoritative(Me.GetPlayerID(), "midka");
            ImmersiveTrader.TraderReputation.Add(Me, "midka", 100000);
            EngineLoop.Run(200);
            Me.GetInventory().AddItem("Coins", 200, 1, 0, 0L, "");
            (take ?? (() => ImmersiveTrader.Quests.SeaContracts.Take(Me, "midka", job)))();
            var order = ImmersiveTrader.Quests.SeaContracts.Get(Me, "midka", job);
            Assert.NotNull(order);
            ship.transform.position = new Vector3(order.Target.x, ship.transform.position.y, order.Target.z) - ship.transform.forward * 60f;
            Me.transform.position = ship.transform.position + Vector3.up;
            ship.SetSpeed(Ship.Speed.Stop);
            return order;
        }

        [Fact]
        public void SailingWithCargoDrawsAnEventThatEndsAndIsSwept()
        {
            int had = Logged("ahead of a ship with cargo");
            // By day (before Eikthyr falls only day-time shoals are drawn): the next noon.
            double day = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            ZNet.instance.SetNetTime((System.Math.Floor(now / day) + (now % day < day / 2 ? 0.5 : 1.5)) * day);
            Game.Run("it event cargo on");
            // Entering a new zone of the ocean each second (the ship turns about now and then): 7.5 % a zone.
            for (int i = 0; i < 150 && Logged("ahead of a ship with cargo") == had; i++)
            {
                ship.transform.position += ship.transform.forward * 60f * ((i / 8) % 2 == 0 ? 1f : -1f);
                EngineLoop.Run(60);
            }
            Assert.Equal(had + 1, Logged("ahead of a ship with cargo"));
            Assert.Contains("event #", Said("it event list"));
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 901d);
            EngineLoop.Run(70);
            Assert.Contains(Game.Log, l => l.Contains("events: the time of event #"));
            Me.transform.position = home; // away: its parts are no longer loaded
            EngineLoop.Run(1900);
            Assert.Contains(Game.Log, l => l.Contains(" is gone."));
        }

        [Fact]
        public void APirateShipWhoseCrewIsDeadIsCaptured()
        {
            Assert.Contains("A pirate ship of tier 3 comes for the Karve.", Said("it event ship karve ram 3"));
            EngineLoop.Run(120);
            PirateShip pirate = PirateShip.All.Single();
            var crew = Character.GetAllCharacters().Where(c => c.GetComponent<SeaCorsair>() != null && Vector3.Distance(c.transform.position, pirate.transform.position) < 30f).ToList();
            Assert.NotEmpty(crew);
            Assert.False(pirate.Taken);
            foreach (Character man in crew) man.SetHealth(0f);
            EngineLoop.Run(60);
            Assert.False(pirate.Taken); // the crew counts as dead after 2 s
            EngineLoop.Run(240);
            Assert.True(pirate.Taken);
            Assert.Contains(Game.Log, l => l.Contains("is taken (the whole crew is dead)"));
        }

        [Fact]
        public void AStormAheadWearsTheHullOfAShipInsideIt()
        {
            Assert.Contains("asked the server for a storm event (wrecks)", Said("it event storm wrecks discharge fog 2"));
            var hull = ship.GetComponent<WearNTear>();
            float before = hull.GetHealthPercentage();
            SeaEventClient client = SeaEventClient.Instance;
            for (int i = 0; i < 100 && client.Inside < 0; i++) EngineLoop.Run(30); // 200 m to the storm's edge
            ship.SetSpeed(Ship.Speed.Stop); // hove to in it
            // Its clouds and the drowned hanging in its nets are drawn round the ship.
            var drawn = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            Assert.Contains(drawn, t => t.GetComponent<ParticleSystem>() != null && t.root.name.StartsWith("Sea event "));
            Assert.Contains(drawn, t => t.name.StartsWith("IT drowned "));
            // Its discharges strike the water 14 to 40 m from the ship under the thunderstorm's lightning, the spot lit
            // after (the storm's own bolts fall anywhere in it, so the first strike in that ring is waited for).
            float Off(Vector3? p) => p.HasValue ? Vector2.Distance(new Vector2(p.Value.x, p.Value.z), new Vector2(ship.transform.position.x, ship.transform.position.z)) : 1e6f;
            Vector3? last = client.LastDischarge;
            for (int i = 0; i < 600 && (client.LastDischarge == last || Off(client.LastDischarge) < 14f || Off(client.LastDischarge) > 40.5f); i++) EngineLoop.Run(1);
            Vector3 at = client.LastDischarge.Value;
            Assert.InRange(Off(at), 14f, 40.5f);
            Thunder thunder = SeaStormLightning.Find();
            Assert.True(thunder != null && thunder.gameObject.activeInHierarchy);
            Assert.Contains(Object.FindObjectsByType<Light>(FindObjectsSortMode.None), l => l.name.StartsWith("vfx_lightning_flash"));
            EngineLoop.Run(15);
            Assert.NotNull(GameObject.Find("IT storm spot"));
            // The game's own flash is moved to the last discharge.
            HarmonyLib.AccessTools.Method(typeof(Thunder), "DoFlash").Invoke(thunder, null);
            Assert.Equal(client.LastDischarge.Value + Vector3.up * thunder.m_flashAltitude, HarmonyLib.Traverse.Create(thunder).Field<Vector3>("m_flashPos").Value);
            EngineLoop.Run(300);
            Assert.Contains(Game.Log, l => l.Contains("events: you are in the storm of event #"));
            Assert.True(hull.GetHealthPercentage() < before);
        }

        // A calm event's fog and a storm's clouds go 20 s after its time is up; the drowned in the storm's nets (Fader
        // in his four chains) hang round the ship in it and go once it has left.
        [Fact]
        public void AStormsCloudsAndFogGoWhenItEndsAndItsDrownedWhenTheShipLeaves()
        {
            ship.SetSpeed(Ship.Speed.Stop);
            void End() { ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 901d); EngineLoop.Run(1560); }
            Said("it event calm wrecks fog nodrowned 2");
            EngineLoop.Run(120);
            Assert.NotNull(GameObject.Find("Sea fog"));
            End();
            Assert.Null(GameObject.Find("Sea fog"));
            Said("it event storm wrecks fader 2");
            EngineLoop.Run(60);
            Vector3 middle = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Single(t => t.name.StartsWith("Sea event ")).position;
            ship.transform.position = new Vector3(middle.x, ship.transform.position.y, middle.z);
            Me.transform.position = ship.transform.position + Vector3.up;
            EngineLoop.Run(120);
            Transform[] drawn() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None);
            bool clouds() => drawn().Any(t => t.GetComponent<ParticleSystem>() != null && t.root.name.StartsWith("Sea event "));
            Assert.True(clouds());
            Assert.Contains(drawn(), t => t.name.StartsWith("IT drowned ") && t.GetComponentsInChildren<Transform>().Count(c => c.name == "Chain") == 4);
            End();
            Assert.False(clouds());
            Assert.Contains(drawn(), t => t.name.StartsWith("IT drowned "));
            ship.transform.position = Me.transform.position = home;
            EngineLoop.Run(300);
            Assert.DoesNotContain(drawn(), t => t.name.StartsWith("IT drowned "));
        }

        [Fact]
        public void ADenIsRaisedWithItsKeeperAndChestAndGoesWhenLeft()
        {
            int castles = LevCastle.All.Count;
            Assert.Contains("asked the server for a calm den (island1, tier 2)", Said("it event calm den island1 2"));
            EngineLoop.Run(1300); // sailing up to it: the nearer peer takes it over and stamps the template's pieces
            LevCastle castle = LevCastle.All.Last();
            Assert.Equal(castles + 1, LevCastle.All.Count);
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith(LevCastle.ChestName));
            Assert.Equal(0, castle.KeeperStage());
            chest.Interact(Me, false, false); // asking at the chest calls its keeper
            EngineLoop.Run(60);
            Assert.Equal(1, castle.KeeperStage());
            Me.transform.position = home;
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 901d);
            EngineLoop.Run(300);
            Assert.Equal(castles, LevCastle.All.Count);
        }

        // A console event wants open water with no Leviathan within 300 m, and takes away one running within 600 m.
        [Fact]
        public void ConsoleEventsAvoidLeviathansAndReplaceANearOne()
        {
            ZDO leviathan = ZDOMan.instance.CreateNewZDO(ship.transform.position + ship.transform.forward * 250f, "Leviathan".GetStableHashCode());
            Game.Run("it event calm wrecks");
            Assert.Contains(Game.Log, l => l.Contains("the console asked for a Wrecks, but a Leviathan is within 300 m"));
            ZDOMan.instance.DestroyZDO(leviathan);
            Game.Run("it event calm wrecks");
            Game.Run("it event calm monsters");
            Assert.Contains(Game.Log, l => l.Contains("(calm, wrecks, tier") && l.Contains("is taken away: the console makes another there."));
        }

        // The castle takes no damage, and its chest stays shut while the keeper it called lives.
        [Fact]
        public void ADensCastleIsIndestructibleAndItsChestShutWhileTheKeeperLives()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1300);
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith(LevCastle.ChestName));
            WearNTear wall = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).First(w => w.name.StartsWith("stone_wall_4x2") && Vector3.Distance(w.transform.position, chest.transform.position) < 60f);
            float health = wall.GetHealthPercentage();
            wall.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5000f } });
            Assert.Equal(health, wall.GetHealthPercentage());
            // Its log drawbridge is barred: no hand opens it and it shows no prompt.
            Door bridge = Object.FindObjectsByType<Door>(FindObjectsSortMode.None).First(d => d.name.StartsWith(LevBridge.Prefab) && Vector3.Distance(d.transform.position, chest.transform.position) < 60f);
            Assert.False(bridge.Interact(Me, false, false));
            Assert.Equal("", bridge.GetHoverText());
            Assert.Equal(0, bridge.GetState());
            chest.Interact(Me, false, false);
            EngineLoop.Run(60);
            Assert.True(chest.Interact(Me, false, false));
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal("The chest will not open while its keeper lives.", MessageHud.instance.m_messages.LastOrDefault());
        }

        // A player's building on a den's island breaks when the den goes (here the console makes another there), and
        // what it drops floats.
        [Fact]
        public void APlayersBuildingOnAGoneDenBreaksIntoFloatingDrops()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1300);
            LevCastle castle = LevCastle.All.Last();
            GameObject floor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), castle.transform.TransformPoint(new Vector3(0f, 4.5f, 0f)), Quaternion.identity);
            floor.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 77L); // a player's (the castle's own carry 1)
            floor.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2, m_recover = true } };
            Vector3 at = floor.transform.position;
            Game.Run("it event calm den island1 2");
            Assert.True(floor == null);
            var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("Wood") && Vector3.Distance(d.transform.position, at) < 5f).ToList();
            Assert.NotEmpty(drops);
            Assert.All(drops, d => Assert.NotNull(d.GetComponent<Floating>()));
            foreach (ItemDrop d in drops) ZNetScene.instance.Destroy(d.gameObject);
        }

        // The castle's lift rides lever 3's cycle on its log rails, hung on chains of the game's chain links.
        [Fact]
        public void ADensLiftRidesItsLeversCycle()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1300);
            LevCastle castle = LevCastle.All.Last();
            Transform floor = castle.transform.Find("floor");
            Assert.Equal(castle.Lift, floor.localPosition.y, 2);
            Assert.NotNull(floor.Find("wood_wall_log_4x0.5"));
            int links = castle.transform.Cast<Transform>().Count(t => t.name == "chain" && t.gameObject.activeSelf);
            castle.Record.Set(LevCastle.K("pulled3"), ZNet.instance.GetTime().Ticks - 9 * System.TimeSpan.TicksPerSecond); // 3 s wait, 6 s up
            EngineLoop.Run(3);
            Assert.Equal(castle.Lift + 8f, floor.localPosition.y, 1);
            Assert.True(castle.transform.Cast<Transform>().Count(t => t.name == "chain" && t.gameObject.activeSelf) < links);
        }

        // The den's first lever raises its grate 3.5 m; the second swings the high bridge's halves level, and the
        // cranes' chains pay out with them.
        [Fact]
        public void ADensLeversRaiseItsGrateAndLowerItsBridge()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1300);
            LevCastle castle = LevCastle.All.Last();
            var levers = castle.GetComponentsInChildren<ObriNia.Dungeons.Lever>().Select(l => l.GetComponentInChildren<ObriNia.Dungeons.Use>()).ToList();
            Transform Piece(string name, Vector3 local) => Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Single(w => w.name.StartsWith(name) && Vector3.Distance(w.transform.position, castle.transform.TransformPoint(local)) < 0.3f).transform;
            Transform grate = Piece("wood_beam_1", new Vector3(9.61f, 7f, 14.19f)), half = Piece("wood_floor", new Vector3(-10.29f, 13f, 17.237f));
            var chains = castle.transform.Cast<Transform>().Where(t => t.name == "chain" && t.gameObject.activeSelf).ToDictionary(t => t, t => t.localPosition.y);
            float low = grate.position.y, hanging = half.position.y;
            Assert.Equal(3, levers.Count);
            Assert.True(levers[0].Interact(Me, false, false));
            Assert.False(levers[0].Interact(Me, false, false)); // a lever is pulled once
            Transform winch = castle.transform.Cast<Transform>().First(t => t.name == "chain" && Vector3.Distance(t.localPosition, new Vector3(9.61f, 14.8f, 14.19f)) < 0.5f);
            EngineLoop.Run(240);
            Assert.Equal(low + 3.5f, grate.position.y, 1);
            Assert.Equal(16.55f, winch.localPosition.y, 1); // the grate's chain is wound up with it
            Assert.Equal(hanging, half.position.y, 2);
            levers[1].Interact(Me, false, false);
            EngineLoop.Run(300);
            Assert.Equal(castle.transform.position.y + 20.11f, half.position.y, 1);
            Assert.Contains(chains, c => c.Key.localPosition.y < c.Value - 1f);
        }

        // The den's crew: the ones on its hall walk its floor, the ones outside keep their posts on the island's ground.
        [Fact]
        public void ADensCrewWalksItsHallAndKeepsItsPosts()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1400);
            LevCastle castle = LevCastle.All.Last();
            var walkers = Object.FindObjectsByType<LevWalker>(FindObjectsSortMode.None).Where(w => w.Castle == castle).ToList();
            var posts = Object.FindObjectsByType<LevPost>(FindObjectsSortMode.None).Where(p => castle.OnLand(p.transform.position)).ToList();
            Assert.NotEmpty(walkers);
            Assert.NotEmpty(posts);
            var from = walkers.Select(w => w.transform.position).ToList();
            EngineLoop.Run(900);
            Assert.Contains(walkers, w => Vector3.Distance(w.transform.position, from[walkers.IndexOf(w)]) > 1f);
            Assert.All(walkers, w => Assert.InRange(w.transform.position.y - castle.transform.position.y, 20f, 21f)); // on the hall's floor
        }

        // A Belmont den has the written castle's moving parts (its first lever raises the grate) and its crew on the hall.
        [Fact]
        public void ABelmontDensLeverRaisesItsGrateAndItsCrewWalksItsHall()
        {
            Game.Run("it event calm den island2");
            EngineLoop.Run(1400);
            LevCastle castle = LevCastle.All.Last();
            Assert.Same(LevLayout.Belmont, castle.Layout);
            Transform grate = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Single(w => w.name.StartsWith("wood_beam_1") && Vector3.Distance(w.transform.position, castle.transform.TransformPoint(new Vector3(9.61f, 7f, 14.19f))) < 0.3f).transform;
            float low = grate.position.y;
            castle.GetComponentInChildren<ObriNia.Dungeons.Lever>().GetComponentInChildren<ObriNia.Dungeons.Use>().Interact(Me, false, false);
            EngineLoop.Run(240);
            Assert.Equal(low + 3.5f, grate.position.y, 1);
            Assert.Contains(Object.FindObjectsByType<LevWalker>(FindObjectsSortMode.None), w => w.Castle == castle);
        }

        // An ash den is raised only on the Ashlands' deep water (the south of the world, within 10 km of its middle).
        [Fact]
        public void AnAshDenIsRaisedOnTheAshlandsWater()
        {
            int raised = Logged("(land 6, variant 22) is raised");
            Game.Run("it event calm den island1_ash");
            Assert.Equal(raised, Logged("(land 6, variant 22) is raised")); // not on the temperate sea
            ship.transform.SetPositionAndRotation(new Vector3(-3000f, ship.transform.position.y, -8200f), Quaternion.LookRotation(new Vector3(-0.342f, 0f, -0.94f)));
            Game.Run("it event calm den island1_ash");
            Assert.Equal(raised + 1, Logged("(land 6, variant 22) is raised"));
        }

        // A Mistvale den's passage is dark and shut until its room's lever is pulled; then it glows and takes the
        // player to its landing in the hall.
        [Fact]
        public void AMistvaleDensPassageTakesThePlayerToItsHallOnceItsRoomIsSolved()
        {
            Game.Run("it event calm den island5");
            EngineLoop.Run(1300);
            LevCastle castle = LevCastle.All.Last();
            MistvalePassage passage = castle.GetComponentInChildren<MistvalePassage>();
            var enter = HarmonyLib.AccessTools.Method(typeof(MistvalePassage), "OnTriggerStay");
            Me.StopDoodadControl();
            Vector3 at = Me.transform.position;
            enter.Invoke(passage, new object[] { Me.GetCollider() });
            Assert.Equal(at, Me.transform.position);
            Assert.False(passage.transform.Find("glow").gameObject.activeSelf);
            castle.GetComponentInChildren<ObriNia.Dungeons.Lever>().GetComponentInChildren<ObriNia.Dungeons.Use>().Interact(Me, false, false);
            EngineLoop.Run(2);
            Assert.True(passage.transform.Find("glow").gameObject.activeSelf);
            Vector3 landing = castle.transform.TransformPoint(new Vector3(12f, 20.5f, 12f));
            foreach (Character crew in Character.GetAllCharacters().ToList()) // a crewman walking the hall may stand on the landing
                if (crew != Me && Vector3.Distance(crew.transform.position, landing) < 4f) ZNetScene.instance.Destroy(crew.gameObject);
            enter.Invoke(passage, new object[] { Me.GetCollider() });
            Assert.InRange(Vector3.Distance(landing, Me.transform.position), 0f, 1.5f);
        }

        // A wrecks event (with its fog) has the game's shipwreck pieces and whole wrecks, set afloat in the water as they load.
        [Fact]
        public void AWrecksEventsWrecksFloat()
        {
            Assert.Contains("asked the server for a calm event (wrecks)", Said("it event calm wrecks fog 2"));
            EngineLoop.Run(900);
            Assert.NotNull(GameObject.Find("Sea fog"));
            WreckBob[] wrecks = Object.FindObjectsByType<WreckBob>(FindObjectsSortMode.None);
            Assert.NotEmpty(wrecks);
            Assert.All(wrecks, w => Assert.True(w.name.StartsWith("shipwreck_") || w.name.StartsWith("ShipWreck0")));
            Assert.All(wrecks, w => Assert.True(w.GetComponentsInChildren<Renderer>().Min(r => r.bounds.min.y) < ZoneSystem.instance.m_waterLevel));
        }

        // A calm day-time shoal: its fish are drawn round its middle as the ship comes near.
        [Fact]
        public void AShoalIsDrawnWithItsFish()
        {
            Assert.Contains("asked the server for a calm event (shoal)", Said("it event calm shoal"));
            EngineLoop.Run(600);
            GameObject shoal = GameObject.Find("SeaShoal");
            Assert.NotNull(shoal);
            Assert.Contains(shoal.GetComponentsInChildren<Transform>(), t => t.name == "fish");
        }

        // Rowan's raft comes ahead (his clothes exist), and his shop offers the fish, the rod and the baits open to all.
        [Fact]
        public void RowanComesAndHisShopOffersHisGoods()
        {
            Assert.Contains("The raft is anchored. Go to Rowan and press E.", Said("it event rowan"));
            EngineLoop.Run(10);
            Trader rowan = Object.FindObjectsByType<RowanMan>(FindObjectsSortMode.None).Single().GetComponent<Trader>();
            rowan.Interact(Me, false, false);
            Assert.Same(rowan, StoreGui.instance.ShownTrader);
            string[] offered = rowan.m_items.Select(i => i.m_prefab.name).ToArray();
            StoreGui.instance.Hide();
            ZNetScene.instance.Destroy(rowan.GetComponent<RowanMan>().Raft.gameObject);
            Assert.Equal(new[] { "Fish5", "Fish2", "Fish1", "FishingRod", "FishingBait", "FishingBaitOcean" }, offered);
        }

        // Midka's contracts board lists each of her sea jobs once, under its title, and the row of her den story takes a
        // den contract.
        [Fact]
        public void EachSeaContractsRowTakesTheJobItsStoryTells()
        {
            System.Func<string, UnityEngine.UI.Button[]> buttons = name => ImmersiveTrader.Quests.QuestWindow.Root.GetComponentsInChildren<UnityEngine.UI.Button>(true).Where(b => b.name == name).ToArray();
            System.Func<UnityEngine.UI.Button, string> label = b => b.GetComponentInChildren<UnityEngine.UI.Text>(true).text;
            Contract(ImmersiveTrader.Quests.SeaJob.Den, () =>
            {
                Assert.True(ImmersiveTrader.Quests.QuestWindow.OpenContracts("midka", "Midka", null));
                buttons("PageContracts")[0].onClick.Invoke();
                string[] rows = buttons("Contract").Select(label).ToArray();
                buttons("Contract").First(b => label(b) == "The Sickbay Raiders").onClick.Invoke();
                buttons("Accept")[0].onClick.Invoke();
                ImmersiveTrader.Quests.QuestWindow.Close();
                Assert.Equal(new[] { "Bandages for Ransom", "Blood in the Water", "The Healer's Convoy", "The Sickbay Raiders" }, rows);
            });
        }

        // Rowan's fish are bought from his shop's buy button by his rules: three troll fish of his quality 4, his whole
        // stock of them, and no fourth.
        [Fact]
        public void RowansShopSellsHisStockOfFishAtHisQuality()
        {
            Said("it event rowan");
            EngineLoop.Run(10);
            ship.SetSpeed(Ship.Speed.Stop);
            Trader rowan = Object.FindObjectsByType<RowanMan>(FindObjectsSortMode.None).Single().GetComponent<Trader>();
            Me.transform.position = rowan.transform.position + Vector3.up * 0.5f;
            Inventory bag = Me.GetInventory();
            var had = bag.GetAllItems().ToList();
            int coins = bag.CountItems("$item_coins");
            bag.AddItem("Coins", 200, 1, 0, 0L, "");
            rowan.Interact(Me, false, false);
            StoreGui.instance.SelectItem(rowan.m_items.FindIndex(i => i.m_prefab.name == "Fish5"), false);
            for (int i = 0; i < 4; i++) { StoreGui.instance.OnBuyItem(); EngineLoop.Run(30); }
            var fish = bag.GetAllItems().Where(i => !had.Contains(i) && i.m_shared.m_name != "$item_coins").ToList();
            foreach (var f in fish) bag.RemoveItem(f);
            bag.RemoveItem("$item_coins", bag.CountItems("$item_coins") - coins);
            StoreGui.instance.Hide();
            ZNetScene.instance.Destroy(rowan.GetComponent<RowanMan>().Raft.gameObject);
            Assert.Equal(3, fish.Sum(f => f.m_stack));
            Assert.All(fish, f => Assert.Equal(4, f.m_quality));
        }

        // A wrecks contract taken at a trader: at its spot the player's client asks the server, which makes the event.
        [Fact]
        public void ASeaContractsSpotAsksTheServerForItsEvent()
        {
            var order = Contract(ImmersiveTrader.Quests.SeaJob.Wrecks);
            EngineLoop.Run(400);
            Assert.Contains(Game.Log, l => l.Contains("Sea contract " + order.Key(Me) + ": step 2."));
            Assert.Contains(", wrecks, tier", Said("it event list"));
        }

        // A monsters contract: its wave comes when the ship reaches the spot, and with every monster of it dead the
        // server reports the contract cleared (its last step).
        [Fact]
        public void AMonstersContractIsClearedWhenItsWaveIsDead()
        {
            var order = Contract(ImmersiveTrader.Quests.SeaJob.Monsters);
            for (int i = 0; i < 60 && !Game.Log.Any(l => l.Contains("events: the wave of event #")); i++) EngineLoop.Run(60);
            EngineLoop.Run(60);
            var wave = Character.GetAllCharacters().Where(c => c.GetComponent<SeaEventMonster>() != null).ToList();
            Assert.NotEmpty(wave);
            foreach (Character monster in wave) monster.SetHealth(0f);
            EngineLoop.Run(400);
            Assert.Contains(Game.Log, l => l.Contains("Sea contract " + order.Key(Me) + ": step 3."));
        }

        // A den's chest, once the keeper it called is dead, opens on the treasure of the den's tier.
        [Fact]
        public void ADensChestOpensOnItsTreasureOnceItsKeeperIsDead()
        {
            Game.Run("it event calm den island1 2");
            EngineLoop.Run(1300);
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith(LevCastle.ChestName));
            chest.Interact(Me, false, false); // asking at the chest calls its keeper
            EngineLoop.Run(60);
            ZDO keeper = ZDOMan.instance.GetZDO(LevCastle.All.Last().Record.GetZDOID(LevCastle.K("keeper")));
            ZNetScene.instance.FindInstance(keeper.m_uid).GetComponent<Character>().SetHealth(0f);
            EngineLoop.Run(400);
            Assert.True(chest.Interact(Me, false, false));
            InventoryGui.instance.Hide();
            Assert.NotEmpty(chest.GetInventory().GetAllItems());
        }

        // A den contract: at its spot the den is raised, and once the keeper its chest called is dead the server
        // reports the contract cleared.
        [Fact]
        public void ADenContractIsClearedWhenItsKeeperIsDead()
        {
            var order = Contract(ImmersiveTrader.Quests.SeaJob.Den);
            Container chest = null;
            for (int i = 0; i < 40 && chest == null; i++)
            {
                EngineLoop.Run(60);
                chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).FirstOrDefault(c => c.name.StartsWith(LevCastle.ChestName));
            }
            Assert.NotNull(chest);
            chest.Interact(Me, false, false);
            EngineLoop.Run(60);
            LevCastle castle = LevCastle.All.Last();
            ZDO keeper = ZDOMan.instance.GetZDO(castle.Record.GetZDOID(LevCastle.K("keeper")));
            ZNetScene.instance.FindInstance(keeper.m_uid).GetComponent<Character>().SetHealth(0f);
            EngineLoop.Run(600);
            Assert.Contains(Game.Log, l => l.Contains("Sea contract " + order.Key(Me) + ": step 3."));
        }

        // A cargo contract: its pirates come, and once their crews are dead the captured ships give up the cargo, which,
        // taken aboard, brings the contract to its last step.
        [Fact]
        public void ACargoContractsCargoComesFromItsPirates()
        {
            var order = Contract(ImmersiveTrader.Quests.SeaJob.Package);
            for (int i = 0; i < 30 && PirateShip.All.Count == 0; i++) EngineLoop.Run(60);
            EngineLoop.Run(120);
            foreach (Character man in Character.GetAllCharacters().Where(c => c.GetComponent<SeaCorsair>() != null).ToList()) man.SetHealth(0f);
            EngineLoop.Run(400);
            string key = order.Key(Me);
            Assert.Contains(Game.Log, l => l.Contains("Sea contract " + key + ": step 3."));
            ItemDrop cargo = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).First(d => d.m_itemData.m_customData.TryGetValue("it_sea", out string k) && k == key);
            Assert.True(Me.GetInventory().AddItem(cargo.m_itemData.Clone()));
            ZNetScene.instance.Destroy(cargo.gameObject);
            EngineLoop.Run(120);
            Assert.Contains(Game.Log, l => l.Contains("Sea contract " + key + ": step 4."));
        }
    }
}
