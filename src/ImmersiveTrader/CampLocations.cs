/*
 * Builds the trader places and trader NPC prefabs that the game later copies into each world.
 * Register hooks AddNpcs to Jotunn's vanilla-prefabs event, and AddNpcs builds one NPC per trader
 * under a hidden holder, then unhooks itself. All builds the camp and Mieteg site locations on its
 * first call and keeps them. The ZoneSystem.Start postfix adds them to the world's location list.
 * Camp builds a camp prefab with its parts and hands its radius and footprint to the spacing,
 * mid-height and Ashlands rules, and Zone fills in the placing fields that camps and sites share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using ImmersiveTrader.Patches;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Makes the world's trader places: a camp location <c>ImmersiveTrader_Location_&lt;id&gt;</c> per trader of
    /// <see cref="TraderRegistry"/> (but the legendary one), <see cref="SiteCount"/> sites
    /// <c>ImmersiveTrader_MietegSite_NN</c> Legendary Mieteg moves between, and a trader NPC prefab
    /// <c>ImmersiveTrader_NPC_&lt;id&gt;</c> per trader, with the parts the camp and NPC components expect; and hands
    /// each camp's size to the placing rules (spacing, mid height, Ashlands).
    /// </summary>
    internal static class CampLocations
    {
        /// <summary>
        /// This is the same string the spacing patch uses, so camp names built here match the names
        /// it looks for.
        /// </summary>
        internal const string LocationPrefix = TraderCampSpacingPatch.CampPrefix;
        internal const string NpcPrefix = "ImmersiveTrader_NPC_";
        internal const int SiteCount = 16; // as many as the world check counts (WorldCheck.LegendarySites)
        /// <summary>
        /// Used only for tier-0 camps, which share the "starter" group.
        /// </summary>
        private const float StarterSpacing = 1000f;
        /// <summary>
        /// Camps pick from this by biome tier, clamped to the last entry, so any tier above 6 gets
        /// AshLands. Sites cycle through it: site 1 gets Meadows, site 8 Meadows again, and site 16
        /// BlackForest.
        /// </summary>
        private static readonly Heightmap.Biome[] Lands =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands,
        };

        private static GameObject _holder;
        /// <summary>
        /// Filled by the first call to All; later calls return this same list.
        /// </summary>
        private static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

        internal static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddNpcs;

        /// <summary>
        /// The holder is inactive, so prefabs parented under it stay inactive in the hierarchy and
        /// their components do not wake until a copy is made. DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        private static Transform Holder()
        {
            if (_holder != null) return _holder.transform;
            _holder = new GameObject("ImmersiveTrader_Prefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            return _holder.transform;
        }

        /// <summary>
        /// With worldPositionStays false, the child starts at its parent's origin with no rotation.
        /// </summary>
        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // The NPC of each trader: a network object with a body, his trader's visual and the behaviour of his kind.
        private static void AddNpcs()
        {
            foreach (TraderDefinition trader in TraderRegistry.Traders)
            {
                string name = NpcPrefix + trader.Id;
                // Skips a trader whose prefab already exists, so a repeated run adds no
                // duplicates.
                if (PrefabManager.Instance.GetPrefab(name) != null) continue;
                var npc = new GameObject(name);
                npc.transform.SetParent(Holder(), false);
                npc.AddComponent<ZNetView>();
                var body = npc.AddComponent<CapsuleCollider>();
                // The 1.8 m capsule is centred at 0.9 m, so its bottom sits at the NPC's pivot, at
                // his feet.
                body.height = 1.8f; body.radius = 0.4f; body.center = Vector3.up * 0.9f;
                // Kinematic, so only transforms move him and physics does not push him.
                npc.AddComponent<Rigidbody>().isKinematic = true;
                npc.AddComponent<ZSyncTransform>();
                // The body comes from the "Visual" child of the game prefab that
                // NativeTraderWindow picks for this trader. Without one, an empty Visual child
                // stands in its place.
                var template = PrefabManager.Instance.GetPrefab(NativeTraderWindow.VoiceTemplate(trader.Id))?.transform.Find("Visual");
                var visual = template != null ? UnityEngine.Object.Instantiate(template.gameObject, npc.transform, false) : Child(npc, "Visual");
                // Instantiate adds "(Clone)" to the name, so the name is set back to "Visual".
                visual.name = "Visual";
                npc.AddComponent<ZSyncAnimation>();
                var shell = npc.AddComponent<TraderNpc>();
                shell.TraderId = trader.Id;
                // The visual's own colliders hand hovering and use on to the trader.
                foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
                    collider.gameObject.AddComponent<TraderInteractionProxy>().Owner = shell;
                // The legendary trader gets the glow and land keeping, skips fireflies and
                // look-at, and goes straight to Add.
                if (trader.IsLegendary) { npc.AddComponent<MietegGlow>(); npc.AddComponent<NpcStayOnLand>(); Add(npc, name); continue; }
                npc.AddComponent<TraderFireflies>();
                npc.AddComponent<TraderLookAt>();
                if (trader.Id == "troldad") { npc.AddComponent<TroldadStroll>(); npc.AddComponent<TroldadVisual>(); }
                Add(npc, name);
            }
            // Unhooks after the first event, so the NPCs are built once.
            PrefabManager.OnVanillaPrefabsAvailable -= AddNpcs;
        }

        private static void Add(GameObject npc, string name)
        {
            // When AddPrefab refuses, only a warning is logged; the object stays under the holder.
            if (!PrefabManager.Instance.AddPrefab(npc)) Plugin.Log.LogWarning("Trader NPC " + name + " could not be added.");
        }

        /// <summary>The camp and Mieteg site locations, made once and added to every world's location list.</summary>
        internal static IReadOnlyList<ZoneSystem.ZoneLocation> All()
        {
            // After the first call the list holds at least the SiteCount sites, so this check then
            // always returns early.
            if (Locations.Count > 0) return Locations;
            foreach (TraderDefinition trader in TraderRegistry.Traders.Where(t => !t.IsLegendary)) Locations.Add(Camp(trader));
            for (int i = 1; i <= SiteCount; i++) Locations.Add(Site(i));
            return Locations;
        }

        // How far a camp's buildings reach from its centre: the farthest corner of its blueprints' footprints.
        private static float Footprint(string traderId)
        {
            // 12 m is the least reach. For example, a building centred at (6, 8) with half-size
            // (3, 4) reaches 10 + 5 = 15 m.
            float reach = 12f;
            foreach (var building in CampBlueprintConfig.For(traderId))
                if (CampBlueprintConfig.TryFootprint(building, out Vector3 centre, out Vector2 half))
                    reach = Mathf.Max(reach, new Vector2(centre.x, centre.z).magnitude + half.magnitude);
            return reach;
        }

        private static ZoneSystem.ZoneLocation Camp(TraderDefinition trader)
        {
            // The starter camps are one group, so their spacing from similar locations keeps them apart.
            string name = LocationPrefix + trader.Id, group = "ImmersiveTrader_" + (trader.BiomeTier == 0 ? "starter" : trader.Id);
            // The radius adds 6 m of margin: a 15 m footprint gives a 21 m radius.
            float footprint = Footprint(trader.Id), radius = footprint + 6f;
            bool water = CoastalCampPlacement.IsWaterCamp(trader.Id);
            var root = new GameObject(name);
            root.transform.SetParent(Holder(), false);
            var location = root.AddComponent<Location>();
            location.m_exteriorRadius = location.m_interiorRadius = radius;
            location.m_noBuild = true;
            var slopes = root.AddComponent<CampSlopes>();
            // Water camps get no slope disc and no ground levelling.
            if (!water) slopes.Discs = new[] { new Vector4(0f, 0f, footprint, 0f) };
            if (!water) root.AddComponent<RoughGroundLeveling>().Radius = footprint;

            var anchor = Child(root, "ImmersiveTrader_TraderAnchor").AddComponent<TraderLocationAnchor>();
            anchor.TraderId = trader.Id;
            anchor.gameObject.AddComponent<TraderSafeZone>();
            var board = Child(root, "ImmersiveTrader_NoticeBoard").AddComponent<TraderNoticeBoard>();
            board.TraderId = trader.Id;
            board.transform.localPosition = new Vector3(0f, 0f, 4f);
            var caravan = Child(root, "ImmersiveTrader_Caravan").AddComponent<TraderCaravan>();
            caravan.TraderId = trader.Id;
            // Beside the camp until the layout gives it a spot.
            caravan.transform.localPosition = new Vector3(8f, 0f, -8f);
            var wagon = Child(root, "ImmersiveTrader_Wagon").AddComponent<TraderWagon>();
            wagon.TraderId = trader.Id;
            var dummy = Child(root, "ImmersiveTrader_Dummy").AddComponent<AfkTraining.DummySpot>();
            dummy.TraderId = trader.Id;
            var camp = Child(root, "ImmersiveTrader_Camp").AddComponent<TraderCampBlueprint>();
            // The blueprint gets references to these parts so it can move them when it lays out
            // the camp.
            camp.TraderId = trader.Id; camp.Anchor = anchor; camp.Board = board; camp.Caravan = caravan; camp.Wagon = wagon; camp.Dummy = dummy;

            var protection = Child(root, "ImmersiveTrader_HaldorProtection");
            var sphere = protection.AddComponent<SphereCollider>();
            sphere.isTrigger = true; sphere.radius = 1f;
            protection.AddComponent<EffectArea>().m_type = EffectArea.Type.NoMonsters;
            // The trigger sphere has radius 1 and is scaled by the camp radius, so the no-monster
            // area reaches exactly that radius.
            protection.transform.localScale = Vector3.one * radius;
            // The dome is a copy of the force field over Haldor's camp, when the game has it.
            var field = ZoneSystem.instance?.m_locations.FirstOrDefault(l => l.m_prefabName == "Vendor_BlackForest")?.m_prefab.Asset?.transform.Find("ForceField");
            // Without the Haldor location or its ForceField there is no copy; CampDome.Apply still
            // runs.
            if (field != null) UnityEngine.Object.Instantiate(field.gameObject, root.transform, false).name = CampDome.BubbleName;
            Child(root, "ImmersiveTrader_SafeZone").AddComponent<TraderSafeZone>().Radius = radius;
            var clearing = Child(root, "ImmersiveTrader_VegetationClearing_" + trader.Id).AddComponent<CampVegetationClearing>();
            clearing.TraderId = trader.Id; clearing.Radius = radius;
            Child(root, "ImmersiveTrader_Music").AddComponent<TraderCampMusic>();
            CampDome.Apply(root.transform, trader, radius);

            var altitude = CampBlueprintConfig.AltitudeFor(trader.Id);
            var zone = Zone(root, group, Lands[Mathf.Clamp(trader.BiomeTier, 0, Lands.Length - 1)], radius);
            zone.m_biomeArea = CampBlueprintConfig.AreaFor(trader.Id) ?? Heightmap.BiomeArea.Everything;
            // Configured altitudes win. Otherwise water camps sit between -10 and -1.2, below the
            // sea, and land camps between 1 and 1000.
            zone.m_minAltitude = altitude?.Min ?? (water ? -10f : 1f);
            zone.m_maxAltitude = altitude?.Max ?? (water ? -1.2f : 1000f);
            zone.m_snapToWater = water;
            zone.m_iconPlaced = true;
            if (trader.BiomeTier == 0) zone.m_minDistanceFromSimilar = StarterSpacing;

            // Camp runs only while All fills its cache, so each camp registers once.
            TraderCampSpacingPatch.Register(group, name, radius, trader.Biome, footprint);
            CampMidHeight.Register(name, radius);
            if (zone.m_biome == Heightmap.Biome.AshLands) AshlandsCampPlacement.Register(group, footprint);
            return zone;
        }

        // A place Legendary Mieteg may stand; the sites are spread over the lands in turn.
        private static ZoneSystem.ZoneLocation Site(int number)
        {
            string name = LegendaryMietegSchedule.SitePrefix + number.ToString("00");
            var root = new GameObject(name);
            root.transform.SetParent(Holder(), false);
            root.AddComponent<Location>().m_exteriorRadius = 10f;
            Child(root, "ImmersiveTrader_MietegAnchor").AddComponent<LegendaryMietegSiteAnchor>();
            // His notice board, where his hunts are taken, as a camp has its trader's.
            var board = Child(root, "ImmersiveTrader_NoticeBoard").AddComponent<TraderNoticeBoard>();
            board.TraderId = LegendaryCargo.TraderId;
            board.transform.localPosition = new Vector3(0f, 0f, 4f);
            // All sites share one group and a 10 m radius, with no spacing of their own.
            var zone = Zone(root, "ImmersiveTrader_MietegSite", Lands[(number - 1) % Lands.Length], 10f);
            zone.m_minAltitude = 1f;
            return zone;
        }

        private static ZoneSystem.ZoneLocation Zone(GameObject prefab, string group, Heightmap.Biome biome, float radius)
        {
            // Each place is wanted once, placed ahead of the others, on a cleared area with at
            // most 6 m of terrain height difference.
            return new ZoneSystem.ZoneLocation
            {
                m_prefabName = prefab.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab),
                m_hash = prefab.name.GetStableHashCode(),
                m_enable = true, m_biome = biome, m_quantity = 1, m_prioritized = true, m_group = group,
                m_exteriorRadius = radius, m_interiorRadius = radius, m_maxTerrainDelta = 6f, m_clearArea = true,
            };
        }

        /// <summary>Every world's location list gets the trader places once the zone system starts.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "Start")]
        private static class AddToWorld
        {
            /// <summary>
            /// The name check keeps entries that are already in the list from being added twice.
            /// The spacing patch then forgets what it held, after every list update.
            /// </summary>
            private static void Postfix(ZoneSystem __instance)
            {
                foreach (var location in All())
                    if (!__instance.m_locations.Any(l => l.m_prefabName == location.m_prefabName)) __instance.m_locations.Add(location);
                TraderCampSpacingPatch.Forget();
            }
        }
    }
}
