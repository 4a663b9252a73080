using System.IO;
using System.Linq;
using ImmersiveTrader.Armor;
using UnityEngine;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>The armour sets' own models, built by the sets' readers from their bundles, through the plug-in's start.</summary>
    [Collection("game")]
    public class ArmorModelTests
    {
        private static GameFixture Game => GameFixture.Game;
        private static Player Me => Player.m_localPlayer;
        public ArmorModelTests() { _ = GameFixture.Game; }

        [Fact]
        public void WearingASetPieceShowsItsOwnModel()
        {
            var jerkin = ObjectDB.instance.GetItemPrefab("IT_SwampLightJerkin").GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(jerkin);
            Me.EquipItem(jerkin);
            EngineLoop.Run(2);
            var worn = Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh != null && s.sharedMesh.name.StartsWith("IT_SwampLightJerkin")).ToList();
            Me.UnequipItem(jerkin); Me.GetInventory().RemoveItem(jerkin);
            EngineLoop.Run(2);
            Assert.Equal(new[] { "IT_SwampLightJerkin_female", "IT_SwampLightJerkin_male" }, worn.Select(s => s.sharedMesh.name).OrderBy(n => n));
            Assert.All(worn, s => Assert.Equal(53, s.sharedMesh.bindposes.Length));
            Assert.DoesNotContain(Me.GetComponentsInChildren<SkinnedMeshRenderer>(true), s => s.sharedMesh != null && s.sharedMesh.name.StartsWith("IT_SwampLightJerkin"));
        }

        [Fact]
        public void TheSelfCheckNamesAWornMeshOfAnotherSkeleton()
        {
            var skin = ObjectDB.instance.GetItemPrefab("IT_IronSentinelChest").GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh mesh = skin.sharedMesh;
            skin.sharedMesh = new Mesh { bindposes = new Matrix4x4[10] };
            ArmorSelfCheck.Forget();
            ArmorSelfCheck.Run();
            var (wrong, good) = (ArmorSelfCheck.Wrong.ToArray(), ArmorSelfCheck.PiecesGood);
            skin.sharedMesh = mesh;
            ArmorSelfCheck.Forget();
            ArmorSelfCheck.Run();
            Assert.Equal(new[] { "Armour sets: IT_IronSentinelChest: a worn mesh has 10 bones (the player has 53)" }, wrong);
            Assert.Equal(47, good);
        }

        [Fact]
        public void ARobeProfileOverItsTriangleBudgetIsRefused()
        {
            var profile = Newtonsoft.Json.Linq.JObject.Parse(ExternalAssets.Text("frostbound_wanderer.armor.json"));
            var bundle = ExternalAssets.File((string)profile["bundle"]);
            ArmorLowBudget.Validate(bundle, profile, 12);
            Assert.Contains("12/12/12 > 11", Assert.Throws<System.InvalidOperationException>(() => ArmorLowBudget.Validate(bundle, profile, 11)).Message);
        }

        [Fact]
        public void ABundleTheModDoesNotShipIsRefused()
        {
            Assert.Throws<FileNotFoundException>(() => ExternalAssets.Bundle("tdl_nowhere"));
            Assert.Contains("frostbound_wanderer.armor.json", ExternalAssets.Names(".armor.json"));
        }
    }
}
