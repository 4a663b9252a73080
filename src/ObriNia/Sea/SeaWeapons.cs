/*
 * Maps an item name to a strike profile and turns a base amount into game damage. SeaWeapons.Of
 * checks the name against exact names, prefixes and substrings in a fixed order. It returns a new
 * WeaponSpec that differs from the defaults only where a rule matched. A caller then hands a base
 * amount to that spec's Damages and gets back a damage set filled in for one type. Each call
 * builds its own spec, so callers share no state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // What a strike harms with, how far it reaches, how hard it hits
    // and how often it comes.
    internal sealed class WeaponSpec
    {
        /// <summary>
        /// These defaults are kept by any name that no rule in SeaWeapons.Of matches: a slash at
        /// reach 2.3, multiplier 1 and interval 2, not a staff.
        /// </summary>
        internal Kind Damage = Kind.Slash;
        internal float Reach = 2.3f;
        internal float Mult = 1f;
        internal bool Staff;
        internal float Interval = 2f;

        internal enum Kind
        {
            Slash, Blunt, Pierce, Fire, Frost, Lightning, Poison,
        }

        /// <summary>
        /// Scales the amount by Mult and places it in the one field for Damage, leaving every other
        /// field zero. For example, a Sledge spec (Blunt, Mult 1.35) given 20 returns m_blunt 27.
        /// </summary>
        internal HitData.DamageTypes Damages(float amount)
        {
            HitData.DamageTypes dmg = default(HitData.DamageTypes);
            amount *= this.Mult;
            switch (this.Damage)
            {
                case Kind.Blunt: dmg.m_blunt = amount; break;
                case Kind.Pierce: dmg.m_pierce = amount; break;
                case Kind.Fire: dmg.m_fire = amount; break;
                case Kind.Frost: dmg.m_frost = amount; break;
                case Kind.Lightning: dmg.m_lightning = amount; break;
                case Kind.Poison: dmg.m_poison = amount; break;
                // Slash lands here, as does any value outside the listed kinds.
                default: dmg.m_slash = amount; break;
            }

            return dmg;
        }
    }

    internal static class SeaWeapons
    {
        // The strike profile for a weapon, read from its item name.
        internal static WeaponSpec Of(string source)
        {
            WeaponSpec spec = new WeaponSpec();
            // A null or empty name gets the default spec.
            if (string.IsNullOrEmpty(source)) return spec;
            // Two worn items count as staves: the paws strike with frost,
            // the chain with lightning.
            if (source == "TD_RimeclawPaws")
            {
                spec.Staff = true;
                spec.Reach = 22f;
                spec.Interval = 1f;
                spec.Damage = WeaponSpec.Kind.Frost;
                spec.Mult = 0.25f;
                return spec;
            }
            if (source == "TD_BjornStormchain")
            {
                spec.Staff = true;
                spec.Reach = 12f;
                spec.Interval = 1f;
                spec.Damage = WeaponSpec.Kind.Lightning;
                spec.Mult = 0.6f;
                return spec;
            }
            // Any other name with the Staff prefix reaches 22 at interval 1. The inner switch
            // picks the kind, and an unlisted staff falls to fire at 0.8.
            if (source.StartsWith("Staff", StringComparison.Ordinal))
            {
                spec.Staff = true;
                spec.Reach = 22f;
                spec.Interval = 1f;
                switch (source)
                {
                    case "StaffIceShards":
                        spec.Damage = WeaponSpec.Kind.Frost;
                        spec.Mult = 0.25f;
                        break;
                    case "StaffLightning":
                        spec.Damage = WeaponSpec.Kind.Lightning;
                        spec.Mult = 0.7f;
                        break;
                    case "StaffClusterbomb":
                        spec.Damage = WeaponSpec.Kind.Fire;
                        spec.Mult = 0.35f;
                        break;
                    case "StaffGreenRoots":
                        spec.Damage = WeaponSpec.Kind.Poison;
                        spec.Mult = 0.7f;
                        break;
                    default:
                        spec.Damage = WeaponSpec.Kind.Fire;
                        spec.Mult = 0.8f;
                        break;
                }

                return spec;
            }

            // Crossbows keep the default reach and interval but deal pierce at half strength.
            if (source.StartsWith("Crossbow", StringComparison.Ordinal))
            {
                spec.Damage = WeaponSpec.Kind.Pierce;
                spec.Mult = 0.5f;
                return spec;
            }

            // The substring tests run in this order and the first hit wins, so a name holding both
            // Knife and Spear gets the knife profile.
            if (source.IndexOf("Fist", StringComparison.Ordinal) >= 0)
            {
                spec.Reach = 2f;
                return spec;
            }

            if (source.IndexOf("Knife", StringComparison.Ordinal) >= 0)
            {
                spec.Damage = WeaponSpec.Kind.Pierce;
                spec.Reach = 1.8f;
                spec.Mult = 0.8f;
                spec.Interval = 1.5f;
                return spec;
            }

            if (source.IndexOf("Spear", StringComparison.Ordinal) >= 0)
            {
                spec.Damage = WeaponSpec.Kind.Pierce;
                spec.Reach = 1.9f;
                return spec;
            }

            if (source.IndexOf("Atgeir", StringComparison.Ordinal) >= 0)
            {
                spec.Damage = WeaponSpec.Kind.Pierce;
                spec.Reach = 3.2f;
                return spec;
            }

            if (source.IndexOf("Sledge", StringComparison.Ordinal) >= 0)
            {
                spec.Damage = WeaponSpec.Kind.Blunt;
                spec.Reach = 2.7f;
                spec.Mult = 1.35f;
                spec.Interval = 2.6f;
                return spec;
            }

            if (source.IndexOf("Mace", StringComparison.Ordinal) >= 0)
            {
                spec.Damage = WeaponSpec.Kind.Blunt;
                // Only the exact name MaceEldner gets 1.1; every other mace keeps 1.
                spec.Mult = source == "MaceEldner" ? 1.1f : 1f;
                return spec;
            }

            if (source.StartsWith("THSword", StringComparison.Ordinal))
            {
                spec.Reach = 2.6f;
                spec.Mult = 1.25f;
                spec.Interval = 2.4f;
                return spec;
            }

            // This test must come before the Axe prefix test, which would otherwise catch this
            // name and give it the plain axe profile.
            if (source == "AxeBerzerkr")
            {
                spec.Reach = 2.2f;
                spec.Mult = 1.2f;
                spec.Interval = 2.3f;
                return spec;
            }

            if (source.StartsWith("Axe", StringComparison.Ordinal))
            {
                spec.Reach = 2.2f;
                return spec;
            }

            // Anything else: a slash at the default reach.
            return spec;
        }
    }
}
