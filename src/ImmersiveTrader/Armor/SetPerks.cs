/*
 * Keeps a fixed table of eleven armour sets. Given an item's shared data and prefab id, it stamps
 * that set's armour, the part's own weight, the set's flags and the set status effect onto the
 * item. Three factory methods build the table rows. Light sets add skill bonuses, stamina values
 * and a slight pierce weakness. Mage sets add eitr regeneration, fixed run and jump stamina values
 * and a pierce weakness. The fisherman set adds fishing skill and stamina regeneration. Apply
 * scans the table for the first set that lists the id and returns whether one matched.
 */
using HarmonyLib;
using ObriNia.ItemKit;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    // Set bonuses for the armour sets, attached at build. A part is identified by its prefab name, which stays
    // the same when the displayed name is translated.
    internal static class SetPerks
    {
        /// <summary>
        /// One table row. Weight is indexed in parallel with Ids, so both arrays must keep the same
        /// length and part order.
        /// </summary>
        private sealed class Perk
        {
            public string Key;
            public string Set;
            public string[] Ids;
            public float Armor;
            public float[] Weight;
            public EffectDef Effect;
            public bool Mage;
            public bool NoMovementPenalty;
        }

        /// <summary>
        /// Every skill except Crossbows is written even when its value is 0; a crossbows value of 0
        /// leaves that key out. lessStamina is stored negated for jump and attack stamina. Example,
        /// Black Forest: Sneak 3, Bows 3, Run 2, StaminaRegen .02, JumpStamina and AttackStamina
        /// -0.03.
        /// </summary>
        private static Perk Light(string key, string set, string[] ids, float armor, float[] weight,
            float sneak, float bows, float crossbows, float run, float staminaRegen, float lessStamina)
        {
            var effect = new EffectDef { Name = set + " set", StaminaRegen = staminaRegen,
                JumpStamina = -lessStamina, AttackStamina = -lessStamina };
            effect.Skills["Sneak"] = sneak;
            effect.Skills["Bows"] = bows;
            if (crossbows > 0f) effect.Skills["Crossbows"] = crossbows;
            effect.Skills["Run"] = run;
            effect.Resist["Pierce"] = "SlightlyWeak";
            return new Perk { Key = key, Set = set, Ids = ids, Armor = armor, Weight = weight, Effect = effect };
        }

        /// <summary>
        /// The Mage flag makes Apply clear the part's own eitr regeneration modifier. Only the
        /// regeneration value and armour differ between mage sets; run and jump stamina are the
        /// same for all of them.
        /// </summary>
        private static Perk Mage(string key, string set, string[] ids, float armor, float[] weight, float eitrRegen)
        {
            var effect = new EffectDef { Name = set + " set", EitrRegen = eitrRegen,
                RunStamina = -0.1f, JumpStamina = -0.05f };
            effect.Resist["Pierce"] = "Weak";
            return new Perk { Key = key, Set = set, Ids = ids, Armor = armor, Weight = weight, Effect = effect, Mage = true };
        }

        /// <summary>
        /// NoMovementPenalty makes Apply set the part's movement modifier to 0.
        /// </summary>
        private static Perk Fisherman(string key, string set, string[] ids, float armor, float[] weight,
            float fishing, float staminaRegen)
        {
            var effect = new EffectDef { Name = set + " set", StaminaRegen = staminaRegen };
            effect.Skills["Fishing"] = fishing;
            return new Perk { Key = key, Set = set, Ids = ids, Armor = armor, Weight = weight, Effect = effect,
                NoMovementPenalty = true };
        }

        /// <summary>
        /// Apply stops at the first set containing an id, so an id listed in two rows would only
        /// get the earlier one; every id here appears once.
        /// </summary>
        private static readonly Perk[] All =
        {
            Light("BlackForest", "Black Forest", new[] { "IT_BlackForestHood", "IT_BlackForestJerkin", "IT_BlackForestLegs" }, 7, new[] { 2.4f, 8, 8 }, 3, 3, 0, 2, .02f, .03f),
            Light("SwampLight", "Swamp Light", new[] { "IT_SwampLightHood", "IT_SwampLightJerkin", "IT_SwampLightLegs" }, 9, new[] { 2.4f, 12, 12 }, 6, 6, 0, 4, .04f, .06f),
            Light("MountainFur", "Mountain Fur", new[] { "IT_MountainFurHelm", "IT_MountainFurJerkin", "IT_MountainFurLegs" }, 11, new[] { 2.4f, 12, 12 }, 9, 9, 0, 6, .06f, .09f),
            Light("HornedFrostguard", "Horned Frostguard", new[] { "IT_HornedFrostguardHelmet", "IT_HornedFrostguardChest", "IT_HornedFrostguardLegs" }, 16, new[] { 2.4f, 8, 8 }, 12, 12, 0, 8, .08f, .12f),
            Light("AmethystShadowplate", "Amethyst Shadowplate", new[] { "IT_AmethystShadowplateHelmet", "IT_AmethystShadowplateChest", "IT_AmethystShadowplateLegs" }, 24, new[] { 2.4f, 8, 8 }, 15, 15, 15, 10, .10f, .15f),
            Light("AshlandsEmber", "Ashlands Ember", new[] { "IT_AshlandsDrakeHelm", "IT_AshlandsEmberJerkin", "IT_AshlandsEmberLegs" }, 29, new[] { 2.4f, 8, 8 }, 18, 18, 15, 12, .10f, .15f),
            Mage("NomadMage", "Nomad Mage", new[] { "NomadMageHood", "NomadMageChest", "NomadMageLegs" }, 14, new[] { 1.5f, 5, 5 }, .15f),
            Mage("VioletRaven", "Violet Raven", new[] { "VioletRavenHat", "VioletRavenChest", "VioletRavenLegs" }, 22, new[] { 1.5f, 5, 5 }, .2f),
            Mage("Emberbone", "Emberbone", new[] { "EmberboneHelmet", "EmberboneChest", "EmberboneLegs" }, 27, new[] { 1.5f, 5, 5 }, .25f),
            Mage("FrostboundWanderer", "Frostbound Wanderer", new[] { "TDG_FrostboundWandererHelmet", "TDG_FrostboundWandererChest", "TDG_FrostboundWandererLegs" }, 9, new[] { 1.5f, 7.5f, 7.5f }, .1f),
            Fisherman("Fisherman", "Fisherman", new[] { "TDG_FisherHelmet", "TDG_FisherChest", "TDG_FisherLegs" }, 8, new[] { 1.5f, 5, 5 }, 30, .1f)
        };

        internal static bool Apply(ItemDrop.ItemData.SharedData shared, string id)
        {
            foreach (var perk in All)
            {
                // The part's position also picks its weight. IT_SwampLightJerkin is index 1, so it
                // gets Weight[1] = 12 and the set's armour of 9.
                int part = Array.IndexOf(perk.Ids, id);
                if (part < 0) continue;

                // Every part of a set gets the set's armour, its own weight and the set perk.
                shared.m_armor = perk.Armor;
                shared.m_weight = perk.Weight[part];
                if (perk.Mage) shared.m_eitrRegenModifier = 0f;
                if (perk.NoMovementPenalty) shared.m_movementModifier = 0f;

                // The Mountain Fur Jerkin resists frost.
                if (id == "IT_MountainFurJerkin")
                {
                    if (shared.m_damageModifiers == null) shared.m_damageModifiers = new List<HitData.DamageModPair>();
                    // Removing any existing frost entry first means running Apply twice on the
                    // same shared data still leaves exactly one frost modifier.
                    shared.m_damageModifiers.RemoveAll(m => m.m_type == HitData.DamageType.Frost);
                    shared.m_damageModifiers.Add(new HitData.DamageModPair
                    {
                        m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant
                    });
                }

                shared.m_setName = perk.Set;
                // The set size is the number of listed ids, which is 3 for every row in the table.
                shared.m_setSize = perk.Ids.Length;
                // The effect name is the fixed prefix plus the set key, so each set gets its own
                // name. The icon is the part's first icon, or null when the part has none, so
                // icons must be assigned before this call.
                shared.m_setStatusEffect = Effects.Get("IT_SetEffect_" + perk.Key, perk.Effect,
                    shared.m_icons?.FirstOrDefault());
                return true;
            }
            // For an id in no set, the shared data is left untouched.
            return false;
        }
    }
}
