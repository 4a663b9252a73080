/*
 * Holds one attack's settings as public fields in a serializable class with no methods, so any
 * validation falls to the code that reads it.
 */
using System;
using System.Collections.Generic;

namespace ObriNia.Dungeons
{
    [Serializable]
    public class AttackDef
    {
        /// <summary>
        /// The null! initializers only silence nullable warnings; every string, array and
        /// dictionary field stays null until assigned, so readers must check.
        /// </summary>
        public string Name = null!;
        public string Type = null!;
        public string BaseItem = null!;
        public string Animation = null!;
        public string Clip = null!;
        public string ClipIn = null!;
        public string DamageType = null!;
        public string Projectile = null!;
        public string Sound = null!;
        public string Source = null!;
        public string Status = null!;
        public float  StatusChance;
        public float  HitTime    = 0f;
        public float  Damage;
        public float  Range;
        public float  AttackAngle;
        public float  AttackHeight;
        /// <summary>
        /// Push and Stagger start at 1 rather than 0 when left unset.
        /// </summary>
        public float  Push       = 1f;
        public float  Stagger    = 1f;
        public float  Cooldown;
        public float  AIRange;
        public float  Stamina;
        public float  Eitr;

        public string[] Effects    = null!;
        public string[] HitEffects = null!;
        public Dictionary<string, float>    Params   = null!;
        public Dictionary<string, string[]>  Vfx     = null!;
        public Dictionary<string, string>   Replaces = null!;
    }
}
