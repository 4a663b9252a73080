/*
 * Bundles a creature definition with its prefab, source, attacks, problem list and clip table;
 * Problems and Clips are readonly, while the other fields can be replaced.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    internal sealed class CreatureEntry
    {
        internal CreatureDef                 Def   = null!;
        internal GameObject                  Prefab = null!;
        internal string                      Source = null!;
        internal List<AttackDef> Attacks = new();
        internal readonly List<string>                   Problems = new();
        internal readonly Dictionary<string, AnimationClip> Clips = new();
    }
}
