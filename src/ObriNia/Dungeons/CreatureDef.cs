/*
 * Serializable data classes that describe a creature pack: its look, body size, stats, AI ranges,
 * rig, animation source, drops, effects and hand effects. Visual, Body, Stats and AI have
 * initialisers, so a new CreatureDef always holds those objects with their default values. Rig,
 * Animations, Effects, HandVfx and the arrays and dictionaries have none, so they start null
 * unless set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>A creature pack definition, read from data.</summary>

    [Serializable]
    public class CreatureDef
    {
        public CrVisual Visual = new CrVisual();
        public CrBody Body = new CrBody();
        public CrStats Stats = new CrStats();
        public CrAI AI = new CrAI();
        public CrRig Rig;
        public CrAnimations Animations;
        public string ID, Name, Template, Category, RagdollTemplate;
        public Dictionary<string, string> DamageMods;   // e.g. {"Blunt":"Normal","Fire":"Weak"}
        public string[] Attacks;                       // attack-object ids
        public CrDrop[] Drops;
        public CrEffects Effects;
        public CrHandVfx HandVfx;
    }

    [Serializable] public class CrVisual { public string Model; public float Scale = 1f; }
    [Serializable] public class CrBody   { public float Height = 1f; public float Radius = 0.5f; }
    [Serializable] public class CrStats
    {
        /// <summary>
        /// Defaults for new instances: 10 health, walk speed 2, run speed 5, level 1.
        /// </summary>
        public float Health = 10f, WalkSpeed = 2f, RunSpeed = 5f;
        public int Level = 1;
        public string Faction = "ForestMonsters";
    }
    [Serializable] public class CrAI
    {
        public bool Aggressive = true;
        public float ViewRange = 30f, HearingRange = 20f, AlertRange = 20f;
    }
    [Serializable] public class CrDrop
    {
        public string Item;
        /// <summary>
        /// Chance defaults to 1, and Min and Max both default to 1, so an unconfigured drop gives
        /// exactly one item.
        /// </summary>
        public float Chance = 1f;
        public int Min = 1, Max = 1;
    }
    [Serializable] public class CrEffects
    {
        public string[] Hit, Death, Alerted, Idle;
    }
    [Serializable] public class CrHandVfx
    {
        public string Style;
        public string[] Bones;
        /// <summary>
        /// Scale defaults to 1 and Along to 0.4, and the light is on unless turned off.
        /// </summary>
        public float Scale = 1f, Along = 0.4f;
        public bool Light = true;
    }
    /// <summary>Where a pack's motions come from, with optional per-action overrides.</summary>
    [Serializable] public class CrAnimations { public string Source; public Dictionary<string, string> Overrides; }

    [Serializable]
    public class CrRig
    {
        /// <summary>
        /// Stand and DonorStand drive Scale. For example, Stand 2.6 over DonorStand 1.95 gives
        /// about 1.333, and the equal defaults give 1.
        /// </summary>
        public string Mode, Model, Donor, Skin, Texture;
        /// <summary>Model height over donor height; 1 when the donor height is not positive.</summary>
        public float Scale => DonorStand > 0f ? Stand / DonorStand : 1f;

        public float Stand = 1.95f, DonorStand = 1.95f;
        public float SpeedExponent = 0.5f;
    }
}
