/*
 * Defines a core and a shard relic for each of seven biome traders and turns them into game items
 * once the game's prefabs exist. The catalog builds the fourteen definitions and looks them up by
 * id or prefab. RelicItems clones a surtling core or a crystal for each, gives it its own copied
 * shared data, edits it, adds physics and effects, and records which prefabs succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Components;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    internal enum RelicKind { None, Core, Shard }

    /// <summary>A trader's relic: Id "&lt;Biome&gt;Core" or "&lt;Biome&gt;Shard", item IT_&lt;Id&gt;; Asset is the model child the effects hang on.</summary>
    internal sealed class RelicDefinition
    {
        internal string Id, Prefab, Name, Asset;
        internal RelicKind Kind;
        /// <summary>
        /// A colour packed as an integer; ColorHex returns it unchanged.
        /// </summary>
        internal int Colour;
    }

    /// <summary>The cores and shards of the seven biome traders.</summary>
    internal static class RelicCatalog
    {
        /// <summary>
        /// Biome goes into the id and prefab name, Words into the display name.
        /// </summary>
        private static readonly (string Biome, string Words, int Colour)[] Biomes =
        {
            ("Meadows", "Meadows", 0x8FCB5A), ("BlackForest", "Black Forest", 0x3F7A4A), ("Swamp", "Swamp", 0x6E7A3A),
            ("Mountains", "Mountains", 0xBFD8F0), ("Plains", "Plains", 0xE0C060), ("Mistlands", "Mistlands", 0x9A7ACF),
            ("Ashlands", "Ashlands", 0xE0502A)
        };

        /// <summary>
        /// Each biome yields Core, then Shard. ("Swamp", "Swamp") gives ids SwampCore and
        /// SwampShard, prefabs IT_SwampCore and IT_SwampShard, and names "Swamp Core" and "Swamp
        /// Shard": 14 entries in all.
        /// </summary>
        internal static readonly RelicDefinition[] All = Biomes.SelectMany(b => new[] { RelicKind.Core, RelicKind.Shard }.Select(k => new RelicDefinition
        {
            Id = b.Biome + k, Prefab = "IT_" + b.Biome + k, Name = b.Words + " " + k, Asset = "relic_model", Kind = k, Colour = b.Colour
        })).ToArray();

        /// <summary>By id or prefab, any case; null when none.</summary>
        internal static RelicDefinition Find(string name) => name == null ? null : All.FirstOrDefault(r =>
            r.Id.Equals(name, StringComparison.OrdinalIgnoreCase) || r.Prefab.Equals(name, StringComparison.OrdinalIgnoreCase));

        internal static int ColorHex(RelicDefinition relic) => relic.Colour;
    }

    /// <summary>Registers the relic items once the game's prefabs exist: a core is a surtling core, a shard a crystal, tinted and glowing.</summary>
    internal static class RelicItems
    {
        /// <summary>
        /// Prefab names of the relics that registered, compared without case.
        /// </summary>
        private static readonly HashSet<string> Registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cores stack to 20, shards to 50.
        /// </summary>
        internal static int MaxStack(RelicDefinition relic) => relic.Kind == RelicKind.Core ? 20 : 50;

        internal static bool IsRegistered(RelicDefinition relic) => Registered.Contains(relic.Prefab);

        /// <summary>
        /// Register unsubscribes itself on first run, so relics are made once.
        /// </summary>
        internal static void Start() => PrefabManager.OnVanillaPrefabsAvailable += Register;

        /// <summary>A copy of a game item with its own shared data, edited and registered.</summary>
        internal static GameObject Make(string source, string name, Action<ItemDrop.ItemData.SharedData> edit)
        {
            GameObject original = PrefabManager.Instance.GetPrefab(source) ?? throw new Exception("Missing " + source);
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, original);
            var data = new ItemDrop.ItemData.SharedData();
            // Every field of the source's shared data is copied by reflection into a new object,
            // so editing the relic's data leaves the source item unchanged.
            foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(data, f.GetValue(original.GetComponent<ItemDrop>().m_itemData.m_shared));
            // A fresh ItemData points its drop prefab at the clone, with a stack of 1.
            clone.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = data, m_dropPrefab = clone, m_stack = 1 };
            edit(data);
            // A rejected item throws, and Register logs it for that relic.
            if (!ItemManager.Instance.AddItem(new CustomItem(clone, false))) throw new Exception("Item rejected: " + name);
            return clone;
        }

        private static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            foreach (RelicDefinition r in RelicCatalog.All)
            {
                // A failure is logged and that relic skipped. The others still register, and only
                // successes enter Registered.
                try
                {
                    GameObject go = Make(r.Kind == RelicKind.Core ? "SurtlingCore" : "Crystal", r.Prefab, s =>
                    {
                        s.m_name = Tr.T(r.Name);
                        s.m_description = Tr.T(r.Kind == RelicKind.Core ? "A trader's core. Made and spent at the Traders bench." : "A trader's shard. Five make a core at the Traders bench.");
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        s.m_maxStackSize = MaxStack(r);
                        s.m_teleportable = true;
                        s.m_value = 0;
                        ItemKit.Apply(s, r.Prefab, ItemRole.Loot);
                    });
                    // The effects look for the model by the catalog's asset name.
                    MeshFilter model = go.GetComponentInChildren<MeshFilter>(true);
                    // The model is renamed to the catalog's asset name, which the effects look
                    // for.
                    if (model) model.gameObject.name = r.Asset;
                    // With no mesh, physics is set up with empty bounds.
                    RelicPhysics.Setup(go, model ? model.sharedMesh.bounds : new Bounds());
                    go.AddComponent<RelicVfx>().ItemId = r.Prefab;
                    Registered.Add(r.Prefab);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Relic " + r.Prefab + ": " + e.Message); }
            }
        }
    }
}
