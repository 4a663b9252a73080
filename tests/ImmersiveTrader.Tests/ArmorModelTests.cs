/*
 * Checks that armour pieces worn by the local player show their own meshes bound to the player's
 * skeleton, and that a full set grants its effect. It also checks that the armour self-check, the
 * triangle budget check and the asset lookup refuse bad input. A test equips through Wear and runs
 * a couple of engine frames so the visible equipment is rebuilt. It records what it sees, then
 * undoes everything with TakeOff before asserting, so a failing assertion still leaves the shared
 * player as found. All tests share one running game in the "game" collection and one local player.
 */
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
        /// <summary>
        /// Reading the fixture only for its side effect makes sure the shared game, and so
        /// Player.m_localPlayer, exists before a test body runs.
        /// </summary>
        public ArmorModelTests() { _ = GameFixture.Game; }

        private static ItemDrop.ItemData Wear(string id)
        {
            // The prefab's item data is cloned, so the inventory and equipment hold the test's own
            // copy; that copy is returned so TakeOff can remove exactly it.
            var item = ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.Clone();
            Me.GetInventory().AddItem(item);
            Me.EquipItem(item);
            return item;
        }

        private static void TakeOff(params ItemDrop.ItemData[] items)
        {
            // Each item is unequipped before it is removed, so its slot is cleared first; two
            // frames then let the visible equipment catch up before later checks.
            foreach (var item in items) { Me.UnequipItem(item); Me.GetInventory().RemoveItem(item); }
            EngineLoop.Run(2);
        }

        [Fact]
        public void WearingASetPieceShowsItsOwnModel()
        {
            var (jerkin, helmet) = (Wear("IT_SwampLightJerkin"), Wear("IT_WhiteBronzeHelmet"));
            // Two frames for the visible equipment to attach both worn models.
            EngineLoop.Run(2);
            // Only renderers whose mesh name starts with the jerkin's id are kept; the assertion
            // expects exactly the female and male variants.
            var worn = Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.sharedMesh != null && s.sharedMesh.name.StartsWith("IT_SwampLightJerkin")).ToList();
            // The helmet's own mesh is read from the prefab's "attach" child, so the check
            // compares mesh identity rather than names.
            Mesh own = ObjectDB.instance.GetItemPrefab("IT_WhiteBronzeHelmet").transform.Find("attach").GetComponentInChildren<MeshFilter>(true).sharedMesh;
            Transform head = Me.GetComponent<VisEquipment>().m_helmet;
            bool hatOn = head.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh == own);
            TakeOff(jerkin, helmet);
            Assert.Equal(new[] { "IT_SwampLightJerkin_female", "IT_SwampLightJerkin_male" }, worn.Select(s => s.sharedMesh.name).OrderBy(n => n));
            // Sharing the first bone transform with the body model shows each worn mesh was bound
            // to the player's own skeleton.
            Assert.All(worn, s => Assert.Same(Me.GetComponent<VisEquipment>().m_bodyModel.bones[0], s.bones[0]));
            Assert.True(hatOn);
            // After TakeOff no jerkin mesh may remain on the player, and the helmet attach point
            // must be empty.
            Assert.DoesNotContain(Me.GetComponentsInChildren<SkinnedMeshRenderer>(true), s => s.sharedMesh != null && s.sharedMesh.name.StartsWith("IT_SwampLightJerkin"));
            Assert.Empty(head.GetComponentsInChildren<MeshFilter>(true));
        }

        [Fact]
        public void AFullSetWornGivesItsSetEffectTillAPieceComesOff()
        {
            var pieces = new[] { "IT_WhiteBronzeHelmet", "IT_WhiteBronzeChest", "IT_WhiteBronzeLegs" }.Select(Wear).ToArray();
            // The set effect is identified by the name hash of the status effect in the helmet's
            // shared data.
            int set = pieces[0].m_shared.m_setStatusEffect.NameHash();
            bool full = Me.GetSEMan().HaveStatusEffect(set);
            // Taking off one piece alone must end the set effect.
            TakeOff(pieces[0]);
            bool less = Me.GetSEMan().HaveStatusEffect(set);
            TakeOff(pieces[1], pieces[2]);
            Assert.True(full);
            Assert.False(less);
        }

        [Fact]
        public void AWarlordsLegsWornOnThePlayerGetTheirKneecapsOnHisLegs()
        {
            var legs = Wear("IT_FrostboundWarlordLegs");
            EngineLoop.Run(2);
            // The legs' skin is picked out by its bone count of 55; the bone at index 53 must
            // carry the kneecap name asserted below.
            var skin = Me.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(s => s.bones.Length == 55);
            var (knee, name) = (skin.bones[53], skin.bones[53].name);
            Transform leftLeg = Me.GetComponent<VisEquipment>().m_bodyModel.bones[46];
            // The body bone at index 46 is lifted by one unit for a frame, and the kneecap's
            // position is read while it is up.
            leftLeg.position += Vector3.up;
            EngineLoop.Run(1);
            Vector3 moved = knee.position;
            // The bone is put back before TakeOff; the assertion adds Vector3.up again, so it
            // checks that the kneecap stood at the lifted bone's own position.
            leftLeg.position -= Vector3.up;
            TakeOff(legs);
            Assert.Equal("TDG_FW_Kneecap_L", name);
            Assert.True(Vector3.Distance(leftLeg.position + Vector3.up, moved) < 0.001f);
        }

        [Fact]
        public void TheSelfCheckNamesAWornMeshOfAnotherSkeleton()
        {
            var skin = ObjectDB.instance.GetItemPrefab("IT_IronSentinelChest").GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh mesh = skin.sharedMesh;
            // A blank mesh with 10 bind poses makes the chest's worn mesh report 10 bones to the
            // self-check.
            skin.sharedMesh = new Mesh { bindposes = new Matrix4x4[10] };
            // Forget comes before each Run, so the second Run reflects the restored mesh rather
            // than the earlier result.
            ArmorSelfCheck.Forget();
            ArmorSelfCheck.Run();
            // Results are copied before the mesh is restored and the check rerun, so later tests
            // see the chest as it was.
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
            // A budget of 12 passes; at 11 the thrown message lists the profile's figures, each
            // 12, against the limit.
            ArmorLowBudget.Validate(bundle, profile, 12);
            Assert.Contains("12/12/12 > 11", Assert.Throws<System.InvalidOperationException>(() => ArmorLowBudget.Validate(bundle, profile, 11)).Message);
        }

        [Fact]
        public void TheMistlandsAndPlainsSetsAreBuiltAndThePlainsHelmTakesTheShamansTwoAntlers()
        {
            foreach (string id in new[] { "IT_MistlandsScaleHelm", "IT_MistlandsScaleJerkin", "IT_MistlandsScaleLegs", "IT_PlainsStuddedHelm", "IT_PlainsStuddedJerkin", "IT_PlainsStuddedLegs" })
                Assert.NotNull(ZNetScene.instance.GetPrefab(id).GetComponentInChildren<SkinnedMeshRenderer>(true));
            Mesh horns = ObjectDB.instance.GetItemPrefab("IT_PlainsStuddedHelm").GetComponentInChildren<PlGenderVariant>(true).maleHorns.sharedMesh;
            // The index list holds three entries per triangle, so 6 indices mean 2 triangles.
            Assert.Equal(2, horns.triangles.Length / 3);
        }

        [Fact]
        public void ABundleTheModDoesNotShipIsRefused()
        {
            // An unknown bundle name throws rather than returning nothing, while the suffix filter
            // still finds the shipped profile.
            Assert.Throws<FileNotFoundException>(() => ExternalAssets.Bundle("tdl_nowhere"));
            Assert.Contains("frostbound_wanderer.armor.json", ExternalAssets.Names(".armor.json"));
        }
    }
}
