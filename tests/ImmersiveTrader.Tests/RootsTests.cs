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
        public RootsTests() { _ = GameFixture.Game; }

        [Fact]
        public void FoodsRegisterInThreeTiersAndSpawnInFrontOfThePlayer()
        {
            Assert.Contains(GameFixture.Game.Run("it status"), l => l.StartsWith("Foods: ") && l != "Foods: 0/147");
            Assert.Equal(3, RootsModule.Registered.Values.Count(f => f.Id == "F03"));
            Assert.Contains("Spawned 1 kinds of food in front of the player.", GameFixture.Game.Run("it spawn food F03 2 3"));
            Assert.Contains(GameFixture.Game.Run("it list food"), l => l.StartsWith("F03 — "));
        }

        [Fact]
        public void ABadFoodCommandPrintsTheUsageAndASecondTierReplacesTheFirst()
        {
            Assert.Contains(FoodsCommand.Help, GameFixture.Game.Run("it spawn food F03 99"));
            Assert.Contains("it list food|plants|garden", GameFixture.Game.Run("it list trees"));
            FoodDefinition poor = RootsModule.Registered.Values.First(f => f.Id == "F03" && f.Tier == 1);
            FoodDefinition best = RootsModule.Registered.Values.First(f => f.Id == "F03" && f.Tier == 3);
            Assert.True(best.Name != poor.Name && best.Prefab.EndsWith("_T3"));
        }

        [Fact]
        public void WorldRefreshCountsUpAndOnlyRefreshStartsOne()
        {
            int before = WorldRefresh.Generation;
            Assert.Contains(GameFixture.Game.Run("it world refresh"), l => l.StartsWith("World refresh " + (before + 1) + " started."));
            Assert.Contains(GameFixture.Game.Run("it world force"), l => l.StartsWith("it world refresh - ") && l.EndsWith("(refreshes so far: " + (before + 1) + ")"));
            Assert.Equal(before + 1, WorldRefresh.Generation);
        }

        [Fact]
        public void TheSelfCheckReportsEveryArmourPieceAndTheWeapons()
        {
            ArmorSelfCheck.Forget();
            ArmorSelfCheck.Run();
            Assert.Equal(48, ArmorSelfCheck.Pieces);
            Assert.Equal(2, ArmorSelfCheck.WeaponCount);
            Assert.Equal(ArmorSelfCheck.Pieces - ArmorSelfCheck.PiecesGood + ArmorSelfCheck.WeaponCount - ArmorSelfCheck.WeaponsGood, ArmorSelfCheck.Wrong.Count);
        }

        [Fact]
        public void ALightSetPieceGetsItsArmourWeightAndSharedSetEffect()
        {
            var jerkin = new ItemDrop.ItemData.SharedData();
            var hood = new ItemDrop.ItemData.SharedData();
            Assert.True(SetPerks.Apply(jerkin, "IT_MountainFurJerkin"));
            Assert.True(SetPerks.Apply(hood, "IT_MountainFurHelm"));
            Assert.False(SetPerks.Apply(new ItemDrop.ItemData.SharedData(), "HelmetBronze"));
            Assert.Equal(11f, jerkin.m_armor);
            Assert.Equal(3, jerkin.m_setSize);
            Assert.Same(jerkin.m_setStatusEffect, hood.m_setStatusEffect);
            Assert.Contains(jerkin.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            var effect = (SE_DataEffect)jerkin.m_setStatusEffect;
            Assert.Equal(Skills.SkillType.Run, effect.ExtraSkills.Single().Key);
            Assert.Equal(1.06f, effect.m_staminaRegenMultiplier, 3);
        }

        [Fact]
        public void TheKitBuildsAnItemFromItsFileWithTheSetOfTheFile()
        {
            var file = new ItemFile();
            file.Sets.Add(new SetDef { Id = "TestKitSet", Name = "Test set", Effect = new EffectDef { StaminaRegen = 0.5f } });
            file.Items.Add(new ItemDef { Id = "IT_TestKitHelm", Base = "HelmetBronze", Name = "Kit helm", Set = "TestKitSet", Stats = new StatsDef { Armor = 42f } });
            file.Items.Add(new ItemDef { Id = "IT_TestKitChest", Base = "ArmorBronzeChest", Set = "TestKitSet" });
            Assert.True(Builder.Build(file.Items[0], file));
            Assert.False(Builder.Build(file.Items[0], file));
            Assert.False(Builder.Build(new ItemDef { Id = "IT_TestKitNone", Base = "NoSuchItem" }, file));
            var shared = Jotunn.Managers.PrefabManager.Instance.GetPrefab("IT_TestKitHelm").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(42f, shared.m_armor);
            Assert.Equal("Kit helm", shared.m_name);
            Assert.Equal(2, shared.m_setSize);
            Assert.Equal("Test set", shared.m_setStatusEffect.m_name);
            Assert.NotEqual(42f, ZNetScene.instance.GetPrefab("HelmetBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_armor);
        }

        [Fact]
        public void TheStormBurstThrowsBoltsThatGoOutAfterHalfASecond()
        {
            var burst = new GameObject("storm test");
            burst.AddComponent<BjornGroundFx>().Preset = "stormhit";
            EngineLoop.Run(2);
            Assert.NotNull(burst.GetComponent<BjornBolts>());
            Assert.Equal(5, burst.GetComponentsInChildren<LineRenderer>().Length);
            for (int i = 0; i < 60 && burst.GetComponent<BjornBolts>() != null; i++) EngineLoop.Run(1);
            Assert.Null(burst.GetComponent<BjornBolts>());
        }
    }
}
