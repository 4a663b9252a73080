/*
 * Dresses a swamp trader slot and its notice board with scenery built from game prefabs. Ground
 * adds stilt legs and heaps of earth to the slot's MokraGround, then heaps and re-seats the low
 * pieces of the cloned base. BuildHouse makes a scenery root under the slot and adds vines, sunken
 * trees and bushes, then calls BuildWitchProps (which ends with BuildHouseMist) and BuildReeds.
 * Coordinates are written in the file's frame and shifted by fileOrigin into the slot's frame.
 * Place spawns the first available prefab of a '|'-separated list, scales it by its renderer
 * bounds, seats the bounds' bottom on the target point and disables its colliders.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    internal static class MokraSwampDecor
    {
        /// <summary>
        /// Height limit on a piece's localPosition.y inside the clone; Ground skips pieces above it
        /// as not standing on the ground.
        /// </summary>
        private const float OnGround = 2f;

        /// <summary>
        /// Point in the board's local frame where BuildBoard puts the green ground torch; only its
        /// x and z matter, since y is replaced by MokraGround.Stand.
        /// </summary>
        internal static readonly Vector3 TorchSpot = new Vector3(2.15f, 0f, 0.35f);

        /// <summary>
        /// Prefix list matched case-insensitively in Ground; a piece whose prefab starts with one
        /// of these gets a 1.2 heap and is moved to stand on the ground.
        /// </summary>
        private static readonly string[] Lies = { "BonePileSpawner", "Spawner_DraugrPile", "Pickable_MeatPile",
                                                  "crypt_skeleton_laying", "piece_asksvinskeleton", "piece_groundtorch" };

        /// <summary>
        /// Legs and the two stair heaps use file coordinates minus fileOrigin; the clone's pieces
        /// are handled in world space through their positions.
        /// </summary>
        internal static void Ground(Transform slot, Transform clone, Vector3 fileOrigin)
        {
            var ground = MokraGround.Of(slot.gameObject);
            // Clear is called before any legs or heaps are added for this slot.
            ground.Clear();

            // Legs reach down into the mire, and a heap of earth goes up at both edges of the stairs so neither
            // the steps nor the wall pieces attached to them float above the water.
            ground.Legs(new Vector2(1f - fileOrigin.x, 4f - fileOrigin.z), new Vector2(11f - fileOrigin.x, 16f - fileOrigin.z));
            ground.Heap(new Vector3(-1f, 0f, 2f) - fileOrigin, 3f);
            ground.Heap(new Vector3(13f, 0f, 2f) - fileOrigin, 3f);

            // Then the base's own pieces on the ground: stumps and trees are set on a heap of earth,
            // bushes and bone props also have to stand on the ground in it.
            int heaps = 2, stood = 0;
            foreach (Transform piece in clone)
            {
                if (piece.localPosition.y > OnGround) continue;
                // The board prefix is stripped so matching sees the bare prefab, e.g.
                // "ImmersiveTrader_Board_Bush01" becomes "Bush01".
                string prefab = piece.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)
                              ? piece.name.Substring("ImmersiveTrader_Board_".Length) : piece.name;
                // Logs get no heap and are not moved.
                if (prefab.EndsWith("_log", StringComparison.OrdinalIgnoreCase)) continue;
                float heap;
                bool stake = false;
                // Order matters: "SwampTree1_Stub" matches the case-sensitive "Stub" test first,
                // so it gets 1.5 rather than the 2.5 of trees. Stumps and trees are stakes: they
                // get a heap but keep their position.
                if (prefab.Contains("Stub")) { heap = 1.5f; stake = true; }
                else if (prefab.StartsWith("SwampTree", StringComparison.OrdinalIgnoreCase)) { heap = 2.5f; stake = true; }
                else if (prefab.StartsWith("Bush", StringComparison.OrdinalIgnoreCase)) heap = 1.5f;
                else if (Lies.Any(l => prefab.StartsWith(l, StringComparison.OrdinalIgnoreCase))) heap = 1.2f;
                else continue;
                ground.HeapAt(piece.position, heap);
                heaps++;
                if (stake) continue;

                // The lowest point of all enabled mesh and skinned renderers is used as the
                // piece's bottom; with no such renderer the pivot height stays in place.
                var renderers = piece.GetComponentsInChildren<Renderer>()
                    .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToArray();
                float previous = piece.position.y;
                if (renderers.Length > 0)
                {
                    var box = renderers[0].bounds;
                    foreach (var r in renderers.Skip(1)) box.Encapsulate(r.bounds);
                    previous = box.min.y;
                }
                // Moves the piece by the gap between its bottom and the ground height, e.g. bottom
                // 0.3 and Stand 1.1 lifts it by 0.8.
                piece.position += Vector3.up * (MokraGround.Stand(piece.position) - previous);
                stood++;
            }
            Plugin.Log.LogDebug(string.Format(
                "Mokra ground: {0} heap(s) of earth for the stairs and the house's pieces on the ground, {1} of them set on their heaps.",
                heaps, stood));
        }

        // Bushes, shrubs and trees (fir, pine, beech, birch, oak, swamp trees) of the board are replaced here.
        internal static bool ReplacesBoardPlant(string names)
        {
            // Each '|'-separated name is trimmed and tested by case-insensitive prefix; one match
            // is enough, so "Rock | Pine2" returns true.
            return names.Split('|').Any(name => new[] { "Bush", "shrub", "Fir", "Pine", "Beech", "Birch", "Oak", "SwampTree" }
                .Any(prefix => name.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
        }

        internal static void BuildHouse(Transform slot, Vector3 fileOrigin)
        {
            // A new root is made on every call; SetParent with false keeps its identity local
            // transform, so it lines up with the slot.
            var root = new GameObject("ImmersiveTrader_MokraSwampScenery").transform;
            root.SetParent(slot, false);
            var ground = MokraGround.Of(slot.gameObject);
            // Turns a file-frame point into world space through the root.
            Vector3 p(float x, float y, float z) => root.TransformPoint(new Vector3(x, y, z) - fileOrigin);
            void Vine(float x, float y, float z, float yaw, float height) => Place("vines", root,
                new Vector3(x, y, z) - fileOrigin, new Vector3(0, yaw, 0), height);
            // Sunken wood: trunks other than logs get a heap (2.5 when at least 5 tall, else 1.5),
            // and the base is set depth below the water level, e.g. depth 1.6 puts it 1.6 under
            // the surface. Without a ZoneSystem it stays at the slot's own height.
            void WaterWood(string prefab, float x, float z, float depth, Vector3 rotation, float height)
            {
                Vector3 world = p(x, fileOrigin.y, z);
                if (!prefab.EndsWith("_log")) ground.HeapAt(world, height >= 5f ? 2.5f : 1.5f);
                world.y = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : world.y) - depth;
                Place(prefab, root, root.InverseTransformPoint(world), rotation, height);
            }
            // Dense vines over the house: columns on both side walls and the back wall,
            // plus sunken trunks and trees around it.
            foreach (float z in new[] { 5.4f, 8.4f, 13.6f, 15.2f })
            {
                Vine(0.78f, 5.5f, z, 270f, 2.6f);
                Vine(11.22f, 5.8f, z, 90f, 2.3f);
            }
            Vine(0.78f, 7.8f, 8.4f, 270f, 2.1f);
            Vine(11.22f, 7.8f, 13.6f, 90f, 2.2f);
            Vine(3.4f, 5.6f, 16.22f, 0f, 2.8f);
            Vine(8.4f, 6.1f, 16.22f, 0f, 2.4f);
            // Wide curtains low on both sides.
            Vine(0.78f, 1.1f, 16f, 270f, 3.8f);
            Vine(11.22f, 1.1f, 16f, 90f, 3.8f);
            foreach (float z in new[] { 6.5f, 10.2f, 12f, 14.5f })
            {
                Vine(0.78f, 7.1f, z, 270f, 2.8f);
                Vine(11.22f, 6.7f, z, 90f, 3f);
            }
            foreach (float x in new[] { 1.8f, 5.5f, 7f, 10.2f }) Vine(x, 7.2f, 16.22f, 0f, 2.6f);
            WaterWood("SwampTree2_log", -4.5f, 10f, 1.6f, new Vector3(12, 35, 48), 4.2f);
            WaterWood("SwampTree1_Stub", -2.5f, 17.5f, 0.65f, new Vector3(0, 110, 9), 1.8f);
            WaterWood("SwampTree1", 15f, 19f, 2.2f, new Vector3(0, 215, -11), 9f);
            WaterWood("SwampTree1", -6.5f, 21f, 1.6f, new Vector3(0, 60, 6), 10f);
            // Two alternatives: SwampTree1 is spawned only if SwampTree2 is unavailable.
            WaterWood("SwampTree2|SwampTree1", 8f, 25f, 1.8f, new Vector3(0, 160, -7), 11f);
            WaterWood("SwampTree1_Stub", 17.5f, 13.5f, 0.8f, new Vector3(0, 45, 5), 2.3f);
            // Each bush spot gets a heap first, then is seated at Stand's height; yaw spot.x * 17
            // gives fixed but varied turns, e.g. x -3 gives -51 degrees. moss true tints them.
            foreach (var spot in new[] { new Vector3(-3f, 0f, 15f), new Vector3(-4.8f, 0f, 20f), new Vector3(13.8f, 0f, 17f),
                                         new Vector3(11f, 0f, 22f), new Vector3(3f, 0f, 21f) })
            {
                var world = p(spot.x, 0, spot.z);
                ground.HeapAt(world, 1.5f);
                world.y = MokraGround.Stand(world);
                Place("Bush02_en|Bush01", root, root.InverseTransformPoint(world), new Vector3(0, spot.x * 17f, 0), 1.4f, true);
            }

            BuildWitchProps(root, fileOrigin, ground);
            BuildReeds(root, fileOrigin);
            Plugin.Log.LogDebug("Mokra scenery: dense reeds and attached wall/stilt vines built.");
        }

        /// <summary>
        /// Converts TorchSpot to world space, replaces y with the ground height there, and converts
        /// back to board-local for Place.
        /// </summary>
        internal static void BuildBoard(Transform board)
        {
            var torches = new GameObject("ImmersiveTrader_MokraBoardTorch").transform;
            torches.SetParent(board, false);
            var world = board.TransformPoint(TorchSpot);
            world.y = MokraGround.Stand(world);
            Place("piece_groundtorch_green", torches, board.InverseTransformPoint(world), Vector3.zero, 1.65f);
        }

        // Witch-house clutter in the slot's own frame: interior props at their floor height,
        // outside props on heaps of earth.
        private static void BuildWitchProps(Transform root, Vector3 origin, MokraGround ground)
        {
            // Interior props use an explicit floor height in file coordinates and get no heap.
            void Interior(string prefab, float x, float y, float z, float yaw, float height)
                => Place(prefab, root, new Vector3(x, y, z) - origin, new Vector3(0, yaw, 0), height);
            // Outside props take the slot's base height, get a 1.2 heap, then stand at Stand's
            // height for that spot.
            void Outside(string prefab, float x, float z, float yaw, float height)
            {
                var world = root.TransformPoint(new Vector3(x, origin.y, z) - origin);
                ground.HeapAt(world, 1.2f);
                world.y = MokraGround.Stand(world);
                Place(prefab, root, root.InverseTransformPoint(world), new Vector3(0, yaw, 0), height);
            }

            // Height 0 makes Place skip scaling, so the rug keeps the prefab's own size.
            Interior("rug_asksvin", 6f, 6.1f, 10f, 10f, 0f);
            Interior("piece_groundtorch_green", 10.5f, 6.08f, 6.6f, 30f, 1.65f);
            Interior("piece_groundtorch_green", 1.6f, 6.08f, 13.6f, 70f, 1.65f);
            Interior("piece_groundtorch_green", 10.5f, 6.08f, 14.7f, 100f, 1.65f);
            Interior("Candle_resin", 3.8f, 7.02f, 15f, 20f, 0.35f);
            Interior("Candle_resin", 4.4f, 7.02f, 15.2f, 60f, 0.28f);
            Interior("Candle_resin", 3.9f, 6.93f, 6.5f, 110f, 0.3f);
            Interior("Candle_resin", 1.4f, 6.1f, 11.8f, 0f, 0.38f);
            Interior("Candle_resin", 10.5f, 6.1f, 10.2f, 40f, 0.32f);
            Interior("Candle_resin", 8.7f, 6.1f, 14.8f, 90f, 0.35f);
            Interior("piece_magetable_ext3", 11.05f, 7.6f, 11.3f, 270f, 1.25f);
            Interior("GuckSack", 0.85f, 7.2f, 10.5f, 270f, 1.1f);
            Interior("GuckSack", 11.15f, 7.2f, 12.5f, 90f, 1.1f);

            Outside("piece_groundtorch_green", 12.8f, 2.7f, 0f, 1.65f);
            Outside("piece_groundtorch_green", 17.2f, 3.1f, 40f, 1.65f);
            Outside("piece_asksvinskeleton", 17.3f, 5.8f, 25f, 1.5f);
            Outside("BonePileSpawner", 10.5f, 2.8f, 70f, 0.9f);
            Outside("BonePileSpawner", 15.3f, 3.9f, 160f, 0.8f);
            Outside("crypt_skeleton_laying", 13.4f, 4.4f, 60f, 0.45f);
            Outside("Pickable_MeatPile", 11.8f, 3.3f, 70f, 0.65f);
            Outside("Pickable_MeatPile", 18.3f, 2.4f, 160f, 0.55f);
            Outside("Spawner_DraugrPile", -3.6f, 7f, 20f, 0.9f);
            Outside("Spawner_DraugrPile", 14.8f, 20f, 120f, 0.8f);
            Outside("Spawner_DraugrPile", 2f, 20f, 210f, 0.75f);
            // Sparse bone litter around the grounds.
            foreach (var s in new[] { new Vector3(-3f, 0f, 4f), new Vector3(-4f, 0f, 12f), new Vector3(14f, 0f, 7f),
                                      new Vector3(12f, 0f, 22f), new Vector3(7f, 0f, 20f) })
                Outside("BonePileSpawner", s.x, s.z, s.x * 23f, 0.65f);
            Outside("crypt_skeleton_laying", -2f, 15f, 60f, 0.35f);
            Outside("crypt_skeleton_laying", 14f, 4f, 170f, 0.3f);
            Outside("Pickable_MeatPile", -2.5f, 18f, 70f, 0.45f);
            Outside("Pickable_MeatPile", 13f, 9.5f, 160f, 0.4f);
            Interior("Pickable_MeatPile", 1.5f, 6.1f, 14.8f, 50f, 0.35f);
            // The mist is built last, after all witch props.
            BuildHouseMist(root, origin);
        }

        // The house's own fog, copied from the body-pile's particle effect: low box-shaped puffs in the
        // four corners plus one wide spherical cloud around the house.
        private static void BuildHouseMist(Transform root, Vector3 origin)
        {
            // Looks the pile prefab up in the live ZNetScene and falls back to Jotunn's
            // PrefabManager when the scene is missing or lacks it.
            var source = ZNetScene.instance?.GetPrefab("Spawner_DraugrPile") ?? Jotunn.Managers.PrefabManager.Instance.GetPrefab("Spawner_DraugrPile");
            // Particle systems with "flies" in the name are dropped; sorting on the bool puts
            // smoke or mist systems first, and the stable sort otherwise keeps hierarchy order.
            var effect = (source?.GetComponentsInChildren<ParticleSystem>(true) ?? Array.Empty<ParticleSystem>())
                .Where(p => p.name.IndexOf("flies", StringComparison.OrdinalIgnoreCase) < 0)
                .OrderByDescending(p => p.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       p.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0)
                .FirstOrDefault();
            if (effect == null) { Plugin.Log.LogWarning("Mokra house mist: no looping body-pile particle effect found."); return; }

            // Four corner spots at floor height 6.2 and one central spot at 7; only the last
            // becomes the wide cloud.
            var spots = new[] { new Vector3(3f, 6.2f, 7f), new Vector3(9f, 6.2f, 7f), new Vector3(3f, 6.2f, 13f),
                                new Vector3(9f, 6.2f, 13f), new Vector3(6f, 7f, 10f) };
            for (int i = 0; i < spots.Length; i++)
            {
                var p = spots[i];
                bool wisp = i == spots.Length - 1;
                var go = UnityEngine.Object.Instantiate(effect.gameObject, root, false);
                go.name = "ImmersiveTrader_MokraHouseMist";
                go.transform.localPosition = p - origin;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                // Removes every script on the copy so none of the pile's behaviour runs, and turns
                // off its colliders.
                foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (var collider in go.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                var ps = go.GetComponent<ParticleSystem>();
                // The copy is stopped and cleared before its modules are reconfigured.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main; main.loop = true;
                main.startLifetime = 7f; main.startSpeed = .12f; main.startSize = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
                main.startColor = new Color(.32f, .58f, .19f, .18f); main.maxParticles = wisp ? 3000 : 100;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                // Rates stay under the caps: 400 per second for 7 seconds is about 2800 live
                // particles against 3000, and 7 per second gives about 49 against 100.
                var emission = ps.emission; emission.enabled = true; emission.rateOverTime = wisp ? 400f : 7f;
                var shape = ps.shape; shape.enabled = true; shape.shapeType = wisp ? ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Box;
                // With radiusThickness 0.65 the cloud emits from the outer 65 percent of an 18
                // radius, about 6.3 to 18 units from the centre.
                if (wisp) { shape.radius = 18f; shape.radiusThickness = .65f; shape.scale = Vector3.one; }
                else shape.scale = new Vector3(5f, 3.6f, 5f);
                // Activated and played only after all modules are set.
                go.SetActive(true);
                ps.Play(true);
            }
        }

        // Reeds from the swamp's clutter, laid in bands along both sides of the house on the ground,
        // the water or the heaps of earth, whichever is highest.
        private static void BuildReeds(Transform parent, Vector3 origin)
        {
            // Takes the "instanced_vass" prefab from the swamp clutter list; with no ClutterSystem
            // this is null and no reeds are built.
            var reed = ClutterSystem.instance?.m_clutter.Select(c => c.m_prefab)
                .FirstOrDefault(p => p != null && p.name == "instanced_vass");
            if (reed == null)
            {
                Plugin.Log.LogWarning("Mokra reeds: instanced_vass clutter unavailable.");
                return;
            }

            var clone = UnityEngine.Object.Instantiate(reed, parent, false);
            clone.name = "ImmersiveTrader_MokraReeds";
            var renderer = clone.GetComponent<InstanceRenderer>();
            // A clone without an InstanceRenderer cannot hold instances, so it is destroyed.
            if (renderer == null) { UnityEngine.Object.Destroy(clone); return; }
            renderer.m_lodMaxDistance = 100f;

            // Two sides by 22 lanes by 5 bands gives 220 reed instances.
            int count = 0, lanes = 22;
            for (int side = -1; side <= 1; side += 2)
            {
                for (int lane = 0; lane < lanes; lane++)
                {
                    for (int band = 0; band < 5; band++)
                    {
                        // Fixed jitter from 0 to 0.42 along z, e.g. lane 2 band 1 gives (14 + 11)
                        // % 13 = 12, so 0.42.
                        float wobble = (lane * 7 + band * 11) % 13 * .035f;
                        // Left bands run outward from -1.8 to -3.88, right bands from 13.8 to
                        // 15.88, 0.52 apart.
                        float x = side < 0 ? -1.8f - band * .52f : 13.8f + band * .52f;
                        // Lanes run from z 3 to 17.7 at 0.7 spacing before jitter.
                        float z = 3f + lane * .7f + wobble;
                        var world = parent.TransformPoint(new Vector3(x, origin.y, z) - origin);
                        // A reed sits on the ground, or at most 0.25 below the water surface, and
                        // is raised further when a heap of earth is higher there.
                        if (ZoneSystem.instance != null)
                            world.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(world), ZoneSystem.instance.m_waterLevel - .25f);
                        if (MokraGround.Earth(world, out float earth)) world.y = Mathf.Max(world.y, earth);
                        // Fixed pseudo-random yaw; on the left side the value can be negative,
                        // e.g. -31, which Euler accepts.
                        Quaternion rotation = parent.rotation * Quaternion.Euler(0, (lane * 53 + band * 97 + side * 31) % 360, 0);
                        // Scale cycles through 0.85, 0.97, 1.09, 1.21 and 1.33.
                        renderer.AddInstance(world, rotation, .85f + (lane + band) % 5 * .12f);
                        count++;
                    }
                }
            }
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            clone.SetActive(true);
            Plugin.Log.LogDebug($"Mokra reeds: {count} instances around house.");
        }

        // Spawn the first available prefab, rotate it, scale it to the given height, then stand it on its position.
        private static void Place(string prefabs, Transform parent, Vector3 position, Vector3 rotation,
                                  float height, bool moss = false)
        {
            GameObject clone = null;
            // Tries each '|'-separated name in turn and stops at the first that spawns.
            foreach (var name in prefabs.Split('|')) if ((clone = TraderNoticeBoard.SpawnVisual(name, parent, 0)) != null) break;
            if (clone == null) { Plugin.Log.LogWarning("Mokra scenery prefab unavailable: " + prefabs); return; }
            // The name always uses the first alternative, even when a later one spawned.
            clone.name = "ImmersiveTrader_MokraDecor_" + prefabs.Split('|')[0];
            clone.transform.localPosition = position;
            clone.transform.localRotation = Quaternion.Euler(rotation);

            var renderers = clone.GetComponentsInChildren<Renderer>()
                .Where(r => r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToArray();
            // Bounds are recomputed after scaling, since the world-space bounds change with the
            // scale.
            Bounds BoundsOf()
            {
                var b = renderers[0].bounds;
                foreach (var r in renderers.Skip(1)) b.Encapsulate(r.bounds);
                return b;
            }
            if (renderers.Length > 0)
            {
                var first = BoundsOf();
                // Size the silhouette regardless of the prefab's own scale.
                if (height > 0f && first.size.y > .01f) clone.transform.localScale *= height / first.size.y;
                first = BoundsOf();
                var at = parent.TransformPoint(position);
                // Shifts the clone so its bounds' centre in x and z and its bottom in y sit on the
                // target point.
                clone.transform.position += new Vector3(at.x - first.center.x, at.y - first.min.y, at.z - first.center.z);
                if (moss)
                {
                    // A property block tints every renderer without changing the shared materials.
                    var tint = new MaterialPropertyBlock();
                    tint.SetColor("_Color", new Color(.48f, .57f, .35f, 1f));
                    foreach (var r in renderers) r.SetPropertyBlock(tint);
                }
            }
            // Colliders are disabled even when the clone has no renderers.
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }
    }
}
