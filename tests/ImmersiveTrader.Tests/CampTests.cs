using System.Collections.Generic;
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
        public CampTests() { _ = Game; }

        private static ZoneSystem.ZoneLocation Location(string name) => ZoneSystem.instance.m_locations.First(l => l.m_prefabName == name);

        private static GameObject Spawn(string name, Vector3 at)
        {
            var root = ZoneSystem.instance.SpawnLocation(Location(name), 0, at, Quaternion.identity, ZoneSystem.SpawnMode.Full, new List<GameObject>());
            EngineLoop.Run(10);
            return root;
        }

        [Fact]
        public void TheWorldKnowsEveryCampSiteAndNpcAndForceReportsThem()
        {
            var names = ZoneSystem.instance.m_locations.Select(l => l.m_prefabName).ToList();
            foreach (var trader in TraderRegistry.Traders)
            {
                if (!trader.IsLegendary) Assert.Contains("ImmersiveTrader_Location_" + trader.Id, names);
                Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_" + trader.Id)?.GetComponent<TraderNpc>());
            }
            Assert.Equal(16, names.Count(n => n.StartsWith("ImmersiveTrader_MietegSite_")));
            Assert.True(Location("ImmersiveTrader_Location_midka").m_iconPlaced);
            Assert.Contains(Game.Run("it camps status"), l => l.StartsWith("ImmersiveTrader locations in this save: camps "));
            Assert.Contains(Game.Run("it camps force"), l => l.Contains("locations") || l.Contains("camp"));
        }

        [Fact]
        public void ALoadedCampBuildsItsHouseAndBringsItsTrader()
        {
            var root = Spawn("ImmersiveTrader_Location_midka", new Vector3(300f, 30f, 300f));
            var camp = root.GetComponentInChildren<TraderCampBlueprint>();
            Assert.NotNull(camp.Buildings);
            Assert.NotEmpty(camp.Buildings.GetComponentsInChildren<CampEditSlot>(true));
            var npc = Object.FindObjectsByType<TraderNpc>(FindObjectsSortMode.None).First(n => n.TraderId == "midka");
            Assert.True(Vector3.Distance(npc.transform.position, root.transform.position) < 40f);
            Assert.NotNull(npc.GetComponent<TraderSeated>());
            Assert.True(TraderSafeZone.TryNearest(root.transform.position, 50f, out _, out float radius) && radius >= 14f);
            Assert.Equal("midka", TraderLocationAnchor.NearestTraderId(npc.transform.position, 10f));
            Object.Destroy(root);
        }

        [Fact]
        public void BlueprintPreviewAndCampEditorAnswer()
        {
            Assert.Contains(Game.Run("it blueprint build meadows-home"), l => l.StartsWith("Blueprint meadows-home") && l.Contains(" x "));
            Assert.Contains(Game.Run("it blueprint build no-such-house"), l => l == "Blueprint not found: no-such-house");
            Assert.Contains(Game.Run("it camp save"), l => l.Contains("Start with it camp edit"));
            Assert.Contains(Game.Run("it camp"), l => l.StartsWith("it camp edit|save"));
        }

        [Fact]
        public void MietegMovesToAGeneratedSite()
        {
            var site = Location("ImmersiveTrader_MietegSite_01");
            var at = new Vector3(-2000f, 31f, 2000f);
            ZoneSystem.instance.RegisterLocation(site, at, false);
            var sites = LegendaryMietegSchedule.GeneratedSites().ToList();
            Assert.Contains(sites, s => s.Value == at);
            Assert.True(LegendaryMietegSchedule.Relocate(LegendaryMietegSchedule.CurrentDay(), null));
            Assert.Single(sites, s => LegendaryMietegSchedule.IsActiveNear(s.Value, 5f));
        }

        [Fact]
        public void TheTrollStrollsAndMietegGlows()
        {
            Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_troldad").GetComponent<TroldadStroll>());
            Assert.Null(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_midka").GetComponent<TroldadStroll>());
            Assert.NotNull(Jotunn.Managers.PrefabManager.Instance.GetPrefab("ImmersiveTrader_NPC_legendary_mieteg").GetComponent<MietegGlow>());
        }

        [Fact]
        public void StarterCampsAndSpacingAcrossBiomes()
        {
            Assert.True(TraderPlacementCheck.IsStarter(Location("ImmersiveTrader_Location_troldad")));
            Assert.False(TraderPlacementCheck.IsStarter(Location("ImmersiveTrader_Location_grimvald")));
            Assert.Equal(1000f, Location("ImmersiveTrader_Location_midka").m_minDistanceFromSimilar);
            var zones = ZoneSystem.instance;
            var camp = new Vector3(4000f, 30f, 4000f);
            zones.RegisterLocation(Location("ImmersiveTrader_Location_ylva_frost"), camp, false);
            TraderCampSpacingPatch.Forget();
            // another biome's camp must keep 600 m, the same biome's only its own spacing
            Assert.True(zones.HaveLocationInRange(default, "ImmersiveTrader_garvinia", camp + Vector3.right * 500f, 0f));
            Assert.False(zones.HaveLocationInRange(default, "ImmersiveTrader_garvinia", camp + Vector3.right * 700f, 0f));
            Assert.False(zones.HaveLocationInRange(default, "ImmersiveTrader_hrothgar", camp + Vector3.right * 500f, 0f));
            zones.RegisterLocation(Location("ImmersiveTrader_Location_bjarki_goldtooth"), camp + Vector3.forward * 200f, false);
            Assert.Contains(TraderPlacementCheck.Report(), l => l.StartsWith("VIOLATION ImmersiveTrader_Location_ylva_frost and ImmersiveTrader_Location_bjarki_goldtooth"));
        }
    }
}
