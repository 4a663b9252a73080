/*
 * Tests that share one game fixture check the trader camps: that every camp location and NPC
 * prefab is registered, that generated camps follow the biome, lava, coast and spacing rules, and
 * that missing camps can be forced back. They also check that a loaded camp brings its buildings,
 * dome, music, pin and traders who move. Most tests move the local player beside a camp with GoTo
 * so its zone loads, step the engine loop, assert, and then send him away with Home. Tests that
 * add or remove location instances undo those changes at the end, because ZoneSystem state carries
 * over to every later test in the collection.
 */
using System.Linq;
using ImmersiveTrader.Components;
using ImmersiveTrader.Patches;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The trader camps: their locations and NPCs, building a camp, the camp editor, Mieteg's sites, the placing rules.</summary>
    [Collection("game")]
    public class CampTests
    {
        private static GameFixture Game => GameFixture.Game;
        /// <summary>
        /// Reading Game and discarding it makes the shared fixture exist before any test body runs.
        /// </summary>
        public CampTests() { _ = Game; }

        /// <summary>
        /// Looks up a location template by prefab name; First throws if the name was never
        /// registered, so a missing location fails at the lookup.
        /// </summary>
        private static ZoneSystem.ZoneLocation Location(string name) => ZoneSystem.instance.m_locations.First(l => l.m_prefabName == name);

        [Fact]
        public void TheWorldKnowsEveryCampSiteAndNpc()
        {
            var names = ZoneSystem.instance.m_locations.Select(l => l.m_prefabName).ToList();
            foreach (var trader in TraderRegistry.Traders)
            {
                // Legendary traders have no fixed camp location, so only the others must appear
                // here, but every trader needs an NPC prefab that carries TraderNpc.
                if (!trader.IsLegendary) Assert.Contains("ImmersiveTrader_Location_" + trader.Id, names);
                Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_" + trader.Id)?.GetComponent<TraderNpc>());
            }
            // Mieteg's sites are counted by their name prefix.
            Assert.Equal(16, names.Count(n => n.StartsWith("ImmersiveTrader_MietegSite_")));
            Assert.True(Location("ImmersiveTrader_Location_midka").m_iconPlaced);
        }

        private static Player Me => Player.m_localPlayer;

        // The player goes beside a camp of the world (its zone loads), and the trader there is given back.
        private static TraderNpc GoTo(string trader, float off = 3f)
        {
            // The placed instance is used rather than the template, so the position is where the
            // world put the camp; First throws if the camp was never placed.
            var at = ZoneSystem.instance.m_locationInstances.Values.First(i => i.m_location.m_prefabName == "ImmersiveTrader_Location_" + trader).m_position;
            // The offset is applied on both x and z, so the player stands beside the trader, not
            // on him: with off 10 he is about 14.1 m away, since the square root of 200 is about
            // 14.1.
            Me.transform.position = at + new Vector3(off, 0f, off);
            // Sixty steps give the zone time to load and spawn its NPC before the search below.
            EngineLoop.Run(60);
            // Only loaded TraderNpc objects are searched, so the trader is found only once his
            // camp zone has spawned him.
            return Object.FindObjectsByType<TraderNpc>(FindObjectsSortMode.None).First(n => n.TraderId == trader);
        }

        /// <summary>
        /// Moves the player to a fixed point near the origin, away from the camps, and runs two
        /// steps so the move takes effect before the next test.
        /// </summary>
        private static void Home() { Me.transform.position = new Vector3(5f, 31f, 5f); EngineLoop.Run(2); }

        [Fact]
        public void ANewWorldHasEveryCampPlacedByItsRules()
        {
            var camps = ZoneSystem.instance.m_locationInstances.Values.Where(i => TraderCampSpacingPatch.IsCamp(i.m_location)).ToList();
            // Distinct prefab names are counted, so 14 means fourteen different camps, not
            // fourteen instances.
            Assert.Equal(14, camps.Select(c => c.m_location.m_prefabName).Distinct().Count());
            // The template's biome flags ANDed with the biome generated at the instance must be
            // nonzero, so each camp stands in one of its own allowed biomes.
            Assert.All(camps, c => Assert.NotEqual(0, (int)(c.m_location.m_biome & WorldGenerator.instance.GetBiome(c.m_position))));
            Assert.DoesNotContain(TraderPlacementCheck.Report(), l => l.StartsWith("VIOLATION") || l.StartsWith("LAVA") || l.StartsWith("WET"));
            var grimvald = camps.First(c => c.m_location.m_prefabName.EndsWith("grimvald")).m_position;
            // grimvald's generated position passes the coastal check, while the point near the
            // origin is refused both for him and for mokra_dzika.
            Assert.True(CoastalCampPlacement.Accept("ImmersiveTrader_grimvald", grimvald, 30f));
            Assert.False(CoastalCampPlacement.Accept("ImmersiveTrader_grimvald", new Vector3(5f, 31f, 5f), 30f));
            Assert.False(CoastalCampPlacement.Accept("ImmersiveTrader_mokra_dzika", new Vector3(5f, 31f, 5f), 30f));
        }

        [Fact]
        public void NoAshlandsCampOnLava()
        {
            // Scans a 100 by 40 grid with 60 m steps in x and 30 m in z (i = 150 gives x = 0, z =
            // -8630) and keeps the first point counted as lava at 0.25; First throws if none is
            // found.
            var lava = Enumerable.Range(0, 4000).Select(i => new Vector3(-3000f + i % 100 * 60f, 0f, -8600f - i / 100 * 30f)).First(p => ZoneSystem.IsLavaPreHeightmap(p, 0.25f));
            // The same lava point is refused for skjold_cinderborn but accepted for midka, so the
            // lava rule applies only to some camps.
            Assert.False(AshlandsCampPlacement.Accept("ImmersiveTrader_skjold_cinderborn", lava));
            Assert.True(AshlandsCampPlacement.Accept("ImmersiveTrader_midka", lava));
        }

        [Fact]
        public void ForceBringsBackMissingCamps()
        {
            // On a fresh world nothing is missing, so force only reports that everything already
            // exists.
            Assert.Contains(Game.Run("it camps force"), l => l.StartsWith("All ImmersiveTrader camps and Mieteg sites already exist"));
            var zones = ZoneSystem.instance;
            // ToList copies the removed entries before the dictionary changes, so the original
            // instances can be put back at the end.
            var gone = zones.m_locationInstances.Where(kv => kv.Value.m_location.m_prefabName is "ImmersiveTrader_Location_garvinia" or "ImmersiveTrader_MietegSite_05").ToList();
            foreach (var kv in gone) zones.m_locationInstances.Remove(kv.Key);
            // Status counts the instances present, so removing garvinia leaves 13 of 14.
            Assert.Contains(Game.Run("it camps status"), l => l.Contains("camps 13/14"));
            Assert.Contains(Game.Run("it camps force"), l => l.StartsWith("Force-searching for 2 missing locations"));
            // Polls up to 60 times, 100 steps each, until the log reports both registered; if the
            // loop runs out, the status assert below fails.
            for (int i = 0; i < 60 && !Game.Log.Any(l => l.StartsWith("ImmersiveTrader force: registered 2/2")); i++) EngineLoop.Run(100);
            Assert.Contains(Game.Run("it camps status"), l => l.Contains("camps 14/14, Mieteg sites 16/16"));
            // the camp and site taken away come back in place of the forced ones, which would await their zones' reload
            foreach (var kv in zones.m_locationInstances.Where(kv => kv.Value.m_location.m_prefabName is "ImmersiveTrader_Location_garvinia" or "ImmersiveTrader_MietegSite_05").ToList()) zones.m_locationInstances.Remove(kv.Key);
            // Writing back under the original zone keys restores the very instances the other
            // tests expect.
            foreach (var kv in gone) zones.m_locationInstances[kv.Key] = kv.Value;
        }

        [Fact]
        public void AForcedStarterCampKeepsClearOfTheOtherAndStandsOnceHisExploredZoneLoads()
        {
            // Visiting troldad and leaving again makes his zone one the player has been in, which
            // the forced search later counts as explored.
            GoTo("troldad"); Home();
            var zones = ZoneSystem.instance;
            zones.m_locationInstances.Remove(zones.m_locationInstances.First(kv => kv.Value.m_location.m_prefabName == "ImmersiveTrader_Location_troldad").Key);
            // Only log lines written after this count are searched, so messages from earlier tests
            // cannot end the wait.
            int seen = Game.Log.Count;
            Assert.Contains(Game.Run("it camps force"), l => l.StartsWith("Force-searching for 1 missing locations"));
            for (int i = 0; i < 60 && !Game.Log.Skip(seen).Any(l => l.StartsWith("ImmersiveTrader force: registered 1/1 missing locations (1 explored")); i++) EngineLoop.Run(100);
            // The forced starter camp is checked by the same spacing report as the generated ones.
            Assert.DoesNotContain(TraderPlacementCheck.Report(), l => l.StartsWith("VIOLATION"));
            // The forced camp is registered, but its zone has already been loaded once, so it
            // waits for a reload before it stands.
            Assert.Contains(Game.Run("it camps status"), l => l.Contains("camps 14/14") && l.Contains(";1 forced locations await zone reload"));
            // A second visit reloads the zone, after which nothing waits.
            GoTo("troldad"); Home();
            Assert.Contains(Game.Run("it camps status"), l => l.Contains(";0 forced locations await zone reload"));
        }

        [Fact]
        public void AWorldCampStandsWithBoardCaravanWagonDomeAndMusic()
        {
            var npc = GoTo("midka");
            // The blueprint is found among loaded objects by trader id; its transform root holds
            // every part of the camp.
            var camp = Object.FindObjectsByType<TraderCampBlueprint>(FindObjectsSortMode.None).First(c => c.TraderId == "midka");
            var root = camp.transform.root;
            Assert.NotEmpty(camp.Buildings.GetComponentsInChildren<CampEditSlot>(true));
            // Each part is matched by its exact object name anywhere under the root, inactive
            // children included.
            foreach (string part in new[] { "ImmersiveTrader_NoticeBoard", "ImmersiveTrader_Caravan", "ImmersiveTrader_Wagon", CampDome.BubbleName, "ImmersiveTrader_SafeZone" })
                Assert.NotNull(root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part));
            Assert.Contains(Object.FindObjectsByType<MusicLocation>(FindObjectsSortMode.None), m => Vector3.Distance(m.transform.position, npc.transform.position) < 40f);
            // the caravan opens the cargo page
            Assert.True(root.GetComponentInChildren<TraderCaravan>().Interact(Me, false, false));
            Assert.True(Quests.QuestWindow.IsOpen);
            Quests.QuestWindow.Close();
            // A safe zone must be found within 50 m of the camp root, with a radius of at least
            // 14.
            Assert.True(TraderSafeZone.TryNearest(root.transform.position, 50f, out _, out float radius) && radius >= 14f);
            Assert.Equal("midka", TraderLocationAnchor.NearestTraderId(npc.transform.position, 10f));
            // the ground under the camp's levelling pads is level
            var pads = root.GetComponentsInChildren<TerrainModifier>().Where(m => m.m_level).ToList();
            Assert.NotEmpty(pads);
            // Each pad's height plus its level offset must match the ground height to two decimal
            // places.
            Assert.All(pads, m => Assert.Equal(m.transform.position.y + m.m_levelOffset, ZoneSystem.instance.GetGroundHeight(m.transform.position), 2));
            Home();
        }

        [Fact]
        public void NoMonsterComesUnderACampsDome()
        {
            GoTo("midka");
            // Extra steps after arrival, before the dome is measured.
            EngineLoop.Run(120);
            var root = Object.FindObjectsByType<TraderCampBlueprint>(FindObjectsSortMode.None).First(c => c.TraderId == "midka").transform.root;
            var dome = root.GetComponentsInChildren<Transform>(true).First(t => t.name == CampDome.BubbleName);
            // The world x scale of the dome's mesh is taken as its radius.
            float radius = dome.GetComponentInChildren<MeshFilter>().transform.lossyScale.x;
            // A point one metre inside the rim and one metre above the dome's centre must lie in a
            // no-monster area; the call returns the area, or null when there is none.
            Assert.NotNull(EffectArea.IsPointInsideNoMonsterArea(dome.position + new Vector3(radius - 1f, 1f, 0f)));
            // The camp must also not have logged that its no-monster area was misplaced.
            Assert.DoesNotContain(Game.Log, l => l.Contains("no-monster area is not where it was expected"));
            Home();
        }

        [Fact]
        public void TheSeatedTraderStandsAndFacesThePlayerWhileTheShopIsOpen()
        {
            var npc = GoTo("bjarki_goldtooth");
            var seated = npc.GetComponent<TraderSeated>();
            // Before the shop opens, the trader sits.
            Assert.False(seated.Standing);
            Assert.True(NativeTraderWindow.Open(Me, npc.gameObject, TraderRegistry.Traders.First(t => t.Id == "bjarki_goldtooth")));
            EngineLoop.Run(30);
            Assert.True(seated.Standing);
            // Height is zeroed so that only the horizontal heading is compared, within 5 degrees.
            var toMe = Me.transform.position - npc.transform.position; toMe.y = 0f;
            Assert.True(Vector3.Angle(npc.transform.forward, toMe) < 5f);
            NativeTraderWindow.Close();
            // After the window closes, 120 steps give him time to sit down again.
            EngineLoop.Run(120);
            Assert.False(seated.Standing);
            Home();
        }

        [Fact]
        public void ASeatlessTraderTurnsToAPlayerNearHim()
        {
            var npc = GoTo("midka");
            // The player stands 4 m straight behind the trader, so he has to turn about 180
            // degrees.
            Me.transform.position = npc.transform.position - npc.transform.forward * 4f;
            EngineLoop.Run(120);
            var toMe = Me.transform.position - npc.transform.position; toMe.y = 0f;
            // The child named Visual is what turns, not the NPC root.
            Assert.True(Vector3.Angle(npc.transform.Find("Visual").forward, toMe) < 5f);
            Home();
        }

        [Fact]
        public void FirefliesShowOverACampAtNight()
        {
            GoTo("midka", 10f);
            // day is the start of the next day in net seconds: with GetDay() at 3 and a day length
            // of 1800 s it would be 7200.
            double now = ZNet.instance.GetTimeSeconds(), day = (EnvMan.instance.GetDay() + 1) * EnvMan.instance.m_dayLengthSec;
            // At this earlier offset into the day, no fireflies may exist.
            ZNet.instance.SetNetTime(day + 900.0);
            EngineLoop.Run(180);
            Assert.DoesNotContain(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "ImmersiveTrader_Fireflies");
            ZNet.instance.SetNetTime(day + 1860.0);
            EngineLoop.Run(180);
            // At the later offset into the same day they must have appeared.
            Assert.Contains(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "ImmersiveTrader_Fireflies");
            // The saved time is restored so later tests keep their clock.
            ZNet.instance.SetNetTime(now);
            Home();
        }

        [Fact]
        public void ACampIsPinnedAndOldPinsOfItsTraderGiveWay()
        {
            GoTo("midka");
            var at = ZoneSystem.instance.m_locationInstances.Values.First(i => i.m_location.m_prefabName == "ImmersiveTrader_Location_midka").m_position;
            // An older pin named Midka, 20 m from the camp, is added first.
            var old = Minimap.instance.AddPin(at + new Vector3(20f, 0f, 0f), Minimap.PinType.Icon3, "Midka", true, false);
            // 400 steps give the camp time to pin itself and remove the old pin.
            EngineLoop.Run(400);
            Assert.DoesNotContain(old, Minimap.instance.GetPins());
            // The new pin must use TraderMapIcon.Sprite and lie within 1 m of the camp in x and z.
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_icon != null && p.m_icon == TraderMapIcon.Sprite && Utils.DistanceXZ(p.m_pos, at) < 1f);
            Home();
        }

        [Fact]
        public void TheTrollRoamsHisCamp()
        {
            var troll = GoTo("troldad", 12f);
            var start = troll.transform.position;
            // After 1200 steps the troll must have moved more than half a metre, but no more than
            // 40 m from where he started.
            EngineLoop.Run(1200);
            Assert.True(Utils.DistanceXZ(start, troll.transform.position) > 0.5f);
            Assert.True(Utils.DistanceXZ(start, troll.transform.position) < 40f);
            Home();
        }

        [Fact]
        public void CampEditorAddsUndoesAndSavesAPiece()
        {
            GoTo("midka", 6f);
            Assert.Contains(Game.Run("it camp edit"), l => l.StartsWith("Editing midka"));
            Assert.Contains(Game.Run("it camp add piece_bench01"), l => l.StartsWith("piece_bench01 added to the draft"));
            // Nothing has been removed yet, so undo has nothing to restore.
            Assert.Contains(Game.Run("it camp undo"), l => l == "No removed piece to restore.");
            var bench = Object.FindObjectsByType<CampEditablePiece>(FindObjectsSortMode.None).First(p => p.Prefab == "piece_bench01");
            // The camera goes to the player's eyes and aims half a metre above the bench, so that
            // remove picks the bench.
            GameCamera.instance.transform.position = Me.GetEyePoint();
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(bench.transform.position + Vector3.up * 0.5f - Me.GetEyePoint());
            Assert.Contains(Game.Run("it camp remove"), l => l == "Piece removed from the draft.");
            // A removed piece is hidden, not destroyed, so undo can bring back the same object.
            Assert.False(bench.gameObject.activeSelf);
            Assert.Contains(Game.Run("it camp undo"), l => l == "Last removed piece restored.");
            Assert.Contains(Game.Run("it camp save"), l => l.StartsWith("midka: layout saved."));
            // The saved layout lands in the blueprint config file as a line starting with the edit
            // tag and the trader id.
            Assert.Contains(System.IO.File.ReadAllLines(CampBlueprintConfig.FilePath), l => l.StartsWith("edit ; midka ;"));
            EngineLoop.Run(10);
            // Ten steps after saving, the bench stands in the world.
            Assert.Contains(Object.FindObjectsByType<CampEditablePiece>(FindObjectsSortMode.None), p => p.Prefab == "piece_bench01");
            Assert.Contains(Game.Run("it camp edit"), l => l.StartsWith("Editing midka"));
            // Cancelling a fresh edit drops the draft and keeps the saved layout, bench included.
            Assert.Contains(Game.Run("it camp cancel"), l => l == "Draft discarded; saved layout restored.");
            Home();
        }

        [Fact]
        public void BlueprintPreviewAndCampEditorAnswer()
        {
            // A known blueprint reports its size with " x ", and an unknown name gets a not-found
            // line.
            Assert.Contains(Game.Run("it blueprint build meadows-home"), l => l.StartsWith("Blueprint meadows-home") && l.Contains(" x "));
            Assert.Contains(Game.Run("it blueprint build no-such-house"), l => l == "Blueprint not found: no-such-house");
            // Saving without an open edit tells the player to start one first.
            Assert.Contains(Game.Run("it camp save"), l => l.Contains("Start with it camp edit"));
            Assert.Contains(Game.Run("it camp"), l => l.StartsWith("it camp edit|save"));
        }

        [Fact]
        public void TheWagonAndMokrasDockBuildWhole()
        {
            // Each blueprint must build with no reply line that mentions missing pieces.
            foreach (string name in new[] { "trader-wagon", "home-on-stilts-dock" })
                Assert.Contains(Game.Run("it blueprint build " + name), l => l.StartsWith("Blueprint " + name + ": ") && !l.Contains("missing"));
        }

        [Fact]
        public void CampGroundLevelsASquareAndFellsItsTrees()
        {
            var at = new Vector3(900f, 0f, 1500f);
            // Samples the ground at the four corners 10 m from at in x and z, and returns the
            // highest minus the lowest.
            float Spread() { var h = new[] { -10f, 10f }.SelectMany(x => new[] { -10f, 10f }.Select(z => ZoneSystem.instance.GetGroundHeight(at + new Vector3(x, 0f, z)))).ToList(); return h.Max() - h.Min(); }
            Me.transform.position = at + Vector3.up * ZoneSystem.instance.GetGroundHeight(at);
            EngineLoop.Run(5);
            // a wild tree: the stand-in world grows none of its own
            var tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), at + new Vector3(6f, 0f, 6f), Quaternion.identity);
            // Before levelling, the corners differ by more than a metre.
            Assert.True(Spread() > 1f);
            Assert.Contains(Game.Run("it camps ground"), l => l.Contains("removed 1 tree"));
            // After the ground command they differ by under a centimetre.
            Assert.True(Spread() < 0.01f);
            // A destroyed Unity object compares as false, so this proves the tree was felled.
            Assert.False(tree);
            Home();
        }

        [Fact]
        public void MietegMovesToAGeneratedSite()
        {
            var site = Location("ImmersiveTrader_MietegSite_01");
            var at = new Vector3(-2000f, 31f, 2000f);
            // Registers site 01 at a new point; the zone entry is removed at the end.
            ZoneSystem.instance.RegisterLocation(site, at, false);
            var sites = LegendaryMietegSchedule.GeneratedSites().ToList();
            Assert.Contains(sites, s => s.Value == at);
            // With null as the previous site, any generated site may be chosen.
            Assert.True(LegendaryMietegSchedule.Relocate(LegendaryMietegSchedule.CurrentDay(), null));
            // Single requires that exactly one site is active within 5 m.
            var active = sites.Single(s => LegendaryMietegSchedule.IsActiveNear(s.Value, 5f));
            // the next window of days takes him to another site; near him a pin shows
            Assert.True(LegendaryMietegSchedule.Relocate(LegendaryMietegSchedule.CurrentDay(), active.Key));
            var next = sites.Single(s => LegendaryMietegSchedule.IsActiveNear(s.Value, 5f));
            Assert.NotEqual(active.Key, next.Key);
            Me.transform.position = next.Value + new Vector3(40f, 0f, 40f);
            // The player stands about 57 m from the site for 400 steps while the pin appears.
            EngineLoop.Run(400);
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == "Legendary Mieteg" && Utils.DistanceXZ(p.m_pos, next.Value) < 1f);
            Home();
            // Removing the entry at the zone of at undoes the registration.
            ZoneSystem.instance.m_locationInstances.Remove(ZoneSystem.GetZone(at));
        }

        [Fact]
        public void TheTrollStrollsAndMietegGlows()
        {
            // Only troldad's prefab strolls; midka's has no TroldadStroll, and Mieteg's NPC glows.
            Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_troldad").GetComponent<TroldadStroll>());
            Assert.Null(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_midka").GetComponent<TroldadStroll>());
            Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_legendary_mieteg").GetComponent<MietegGlow>());
        }

        [Fact]
        public void StarterCampsAndSpacingAcrossBiomes()
        {
            Assert.True(TraderPlacementCheck.IsStarter(Location("ImmersiveTrader_Location_troldad")));
            Assert.False(TraderPlacementCheck.IsStarter(Location("ImmersiveTrader_Location_grimvald")));
            // midka's own spacing from similar locations is 1000 m.
            Assert.Equal(1000f, Location("ImmersiveTrader_Location_midka").m_minDistanceFromSimilar);
            var zones = ZoneSystem.instance;
            var camp = new Vector3(4000f, 30f, 4000f);
            zones.RegisterLocation(Location("ImmersiveTrader_Location_ylva_frost"), camp, false);
            // Forget is called after each change to the instances, so the spacing patch works from
            // the current set.
            TraderCampSpacingPatch.Forget();
            // another biome's camp must keep 600 m, the same biome's only its own spacing
            Assert.True(zones.HaveLocationInRange(default, "ImmersiveTrader_garvinia", camp + Vector3.right * 500f, 0f));
            Assert.False(zones.HaveLocationInRange(default, "ImmersiveTrader_garvinia", camp + Vector3.right * 700f, 0f));
            Assert.False(zones.HaveLocationInRange(default, "ImmersiveTrader_hrothgar", camp + Vector3.right * 500f, 0f));
            zones.RegisterLocation(Location("ImmersiveTrader_Location_bjarki_goldtooth"), camp + Vector3.forward * 200f, false);
            // bjarki_goldtooth placed 200 m from ylva_frost must be reported as a violation naming
            // both.
            Assert.Contains(TraderPlacementCheck.Report(), l => l.StartsWith("VIOLATION ImmersiveTrader_Location_ylva_frost and ImmersiveTrader_Location_bjarki_goldtooth"));
            // Both test camps are removed and the patch is told to forget them, so later tests see
            // the world as generated.
            zones.m_locationInstances.Remove(ZoneSystem.GetZone(camp));
            zones.m_locationInstances.Remove(ZoneSystem.GetZone(camp + Vector3.forward * 200f));
            TraderCampSpacingPatch.Forget();
        }
    }
}
