/*
 * Keeps natural objects and vanilla locations sitting on ground that has been reshaped after they
 * were placed. After each heightmap applies its modifiers, the difference between its vertex
 * heights and its generated base heights is recorded for vertices that changed during the postfix
 * chain or lie inside this mod's flattening areas or marked points. Every few seconds, a component
 * attached to the network scene compares each eligible object's saved height with the ground
 * before and after that difference, and moves only its transform, leaving the ZDO position
 * untouched. Hanging objects follow a nearby moved object, and objects inside a moved location
 * follow the location. Objects whose ground no longer differs are put back.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Corrects natural objects standing on ground that a world modifier changed within their reach after they were
    /// placed.
    /// </summary>
    public sealed class GroundReseat : MonoBehaviour
    {
        /// <summary>
        /// Seconds between passes of Look.
        /// </summary>
        const float Every = 3f;
        const float Stood = 0.5f;
        const float Hang = 6f;
        /// <summary>
        /// Smallest height change that counts as moved ground; below it a vertex or position is
        /// treated as unchanged.
        /// </summary>
        const float Least = 0.05f;
        const float Interiors = 3000f;

        /// <summary>
        /// One delta per vertex for each changed heightmap, holding current local height minus
        /// generated base height, stored row by row with width + 1 vertices per row; a map is
        /// present only while some delta reaches Least.
        /// </summary>
        static readonly Dictionary<Heightmap, float[]> Changes = new Dictionary<Heightmap, float[]>();
        /// <summary>
        /// Extra circular areas treated as changed ground, each stored as x, reach, z with the
        /// reach in the y component.
        /// </summary>
        static readonly List<Vector3> Marked = new List<Vector3>();
        /// <summary>
        /// Heights snapshotted by Before for the map whose After runs next; one shared buffer,
        /// reallocated only when the vertex count differs.
        /// </summary>
        static float[] before = Array.Empty<float>();
        /// <summary>
        /// Reads the heightmap's private build data, which holds the generated base heights.
        /// </summary>
        static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> Build =
            AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");

        /// <summary>
        /// Cached verdict for one prefab hash.
        /// </summary>
        sealed class Kind
        {
            internal bool Natural;
            internal bool Hangs;
            // Each offset a pass of this prefab can lower it by.
            internal List<float> Offsets = new List<float>();
        }
        /// <summary>
        /// Filled lazily by KindOf; it belongs to the component, so a new scene starts with an
        /// empty cache.
        /// </summary>
        readonly Dictionary<int, Kind> kinds = new Dictionary<int, Kind>();
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        static readonly AccessTools.FieldRef<LocationProxy, GameObject> ProxyInstance =
            AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
        /// <summary>
        /// Shift currently applied to each object's transform on top of its saved height; replaced
        /// at the end of every Look, so an entry exists only while its shift is non-zero.
        /// </summary>
        Dictionary<ZNetView, float> moved = new Dictionary<ZNetView, float>();
        Dictionary<int, List<ZoneSystem.ZoneVegetation>> vegetation;
        float next;

        /// <summary>
        /// Only heightmaps whose modifiers are applied afterwards see the area; an identical point
        /// and reach is stored once.
        /// </summary>
        internal static void Mark(Vector3 at, float reach) { Vector3 m = new Vector3(at.x, reach, at.z); if (!Marked.Contains(m)) { Marked.Add(m); } }

        internal static void Before(Heightmap map)
        {
            // Distant LOD maps and scaled maps are skipped here and in After, so they never get a
            // snapshot or a delta entry.
            if (map.IsDistantLod || map.m_scale != 1f) { return; }
            int size = map.m_width + 1;
            if (before.Length != size * size) { before = new float[size * size]; }
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++) { before[y * size + x] = map.GetHeight(x, y); }
            }
        }

        /// <summary>
        /// Builds the delta map for one heightmap from the Before snapshot, the base heights and
        /// the changed areas, then stores or removes it in Changes.
        /// </summary>
        internal static void After(Heightmap map)
        {
            if (map.IsDistantLod || map.m_scale != 1f) { return; }
            int size = map.m_width + 1;
            // Without matching base heights or a snapshot of the same size, the map's entry in
            // Changes stays as it was.
            List<float> baseHeights = Build(map)?.m_baseHeights;
            if (baseHeights == null || baseHeights.Count != size * size || before.Length != size * size) { return; }
            Vector3 centre = map.transform.position;
            // m_width / 2 is integer division; with a width of 64 the corner vertex sits 32 units
            // left of and below the centre, and vertex (x, y) is at (left + x, bottom + y).
            float left = centre.x - map.m_width / 2;
            float bottom = centre.z - map.m_width / 2;
            // The mod's own flattening, and the points marked by it.
            List<(float x, float z, float reach, bool square)> areas = new List<(float, float, float, bool)>();
            foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
            {
                if (modifier == null || !modifier.enabled || !modifier.name.StartsWith("ImmersiveTrader_", StringComparison.Ordinal)) { continue; }
                // Reach is the larger of the enabled level and smooth radii; a modifier that does
                // neither has reach 0 and is ignored.
                float reach = Mathf.Max(modifier.m_level ? modifier.m_levelRadius : 0f, modifier.m_smooth ? modifier.m_smoothRadius : 0f);
                if (reach > 0f)
                {
                    Vector3 p = modifier.transform.position;
                    areas.Add((p.x, p.z, reach, modifier.m_square));
                }
            }
            foreach (Vector3 m in Marked) { areas.Add((m.x, m.z, m.y, false)); }
            float[] delta = new float[size * size];
            bool changed = false;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int index = y * size + x;
                    float height = map.GetHeight(x, y);
                    // A vertex counts when its height moved between the Before and After
                    // postfixes, or else when it lies in any area: square areas test each axis
                    // against reach, round ones the squared distance.
                    bool inside = Mathf.Abs(height - before[index]) > 0.001f;
                    for (int i = 0; !inside && i < areas.Count; i++)
                    {
                        (float x, float z, float reach, bool square) area = areas[i];
                        float dx = Mathf.Abs(left + x - area.x), dz = Mathf.Abs(bottom + y - area.z);
                        inside = area.square ? dx <= area.reach && dz <= area.reach : dx * dx + dz * dz <= area.reach * area.reach;
                    }
                    if (inside)
                    {
                        // Inside vertices keep the whole difference from the generated ground, so
                        // base 10 and height 12 give 2; outside vertices stay 0, so nothing there
                        // is shifted.
                        delta[index] = height - baseHeights[index];
                        if (Mathf.Abs(delta[index]) >= Least) { changed = true; }
                    }
                }
            }
            bool had = Changes.ContainsKey(map);
            if (changed) { Changes[map] = delta; }
            else { Changes.Remove(map); }
            // 0.72 of the width is just past the half-diagonal (about 0.707 of the width), so the
            // reset circle covers the whole square; it also runs when a map loses its delta.
            if ((changed || had) && ClutterSystem.instance != null) { ClutterSystem.instance.ResetGrass(centre, map.m_width * 0.72f); }
        }

        /// <summary>
        /// Uses the first changed heightmap whose square holds the point and gives the world ground
        /// height now and before the delta, each bilinearly interpolated from the four surrounding
        /// vertices; false when no changed map covers it.
        /// </summary>
        static bool GroundAt(Vector3 at, out float was, out float now)
        {
            was = now = 0f;
            foreach (KeyValuePair<Heightmap, float[]> kv in Changes)
            {
                Heightmap map = kv.Key;
                if (map == null) { continue; }
                Vector3 centre = map.transform.position;
                float gx = at.x - (centre.x - map.m_width / 2);
                float gz = at.z - (centre.z - map.m_width / 2);
                if (gx < 0f || gz < 0f || gx > map.m_width || gz > map.m_width) { continue; }
                // A point on the far edge, with gx equal to the width, goes in the last cell with
                // a blend factor of 1, so ix + 1 stays inside the row.
                int ix = Mathf.Min((int)gx, map.m_width - 1);
                int iz = Mathf.Min((int)gz, map.m_width - 1);
                int stride = map.m_width + 1;
                float tx = gx - ix, tz = gz - iz;
                float Blend(float p, float q, float r, float s)
                    => Mathf.Lerp(Mathf.Lerp(p, q, tx), Mathf.Lerp(r, s, tx), tz);
                float[] delta = kv.Value;
                now = centre.y + Blend(map.GetHeight(ix, iz), map.GetHeight(ix + 1, iz), map.GetHeight(ix, iz + 1), map.GetHeight(ix + 1, iz + 1));
                // Undoes the interpolated delta: with now at 12 and a delta of 2, was is 10.
                was = now - Blend(delta[iz * stride + ix], delta[iz * stride + ix + 1], delta[(iz + 1) * stride + ix], delta[(iz + 1) * stride + ix + 1]);
                return true;
            }
            return false;
        }

        // The size of the change applied to the ground a saved position stands on, if the position still rests on
        // the ground from before the change at one of the given offsets.
        static float Shift(Vector3 saved, List<float> offsets)
        {
            if (!GroundAt(saved, out float was, out float now) || Mathf.Abs(now - was) < Least) { return 0f; }
            foreach (float offset in offsets)
            {
                float fromBefore = Mathf.Abs(saved.y - offset - was), fromAfter = Mathf.Abs(saved.y - offset - now);
                // With was 10, now 12, saved y 10.2 and offset 0, fromBefore is 0.2 and fromAfter
                // 1.8, so the shift is 2; an object already on the new ground gives 0.
                if (fromBefore <= 0.5f && fromBefore < fromAfter) { return now - was; }
            }
            return 0f;
        }

        /// <summary>
        /// Builds each prefab's Kind once; a hash with no prefab gets a Kind that is not Natural,
        /// so its objects are never moved.
        /// </summary>
        Kind KindOf(int hash)
        {
            if (kinds.TryGetValue(hash, out Kind hit)) { return hit; }
            // What vanilla scatters of a prefab, and every offset any position of it can be placed at.
            if (vegetation == null)
            {
                vegetation = new Dictionary<int, List<ZoneSystem.ZoneVegetation>>();
                foreach (ZoneSystem.ZoneVegetation entry in ZoneSystem.instance.m_vegetation)
                {
                    if (entry?.m_prefab == null) { continue; }
                    // Keyed by the stable hash of the prefab name so it matches the prefab hashes
                    // held in ZDOs.
                    int id = entry.m_prefab.name.GetStableHashCode();
                    if (!vegetation.TryGetValue(id, out List<ZoneSystem.ZoneVegetation> positions)) { vegetation[id] = positions = new List<ZoneSystem.ZoneVegetation>(); }
                    positions.Add(entry);
                }
            }
            Kind kind = new Kind();
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab != null)
            {
                bool scattered = vegetation.TryGetValue(hash, out List<ZoneSystem.ZoneVegetation> placements);
                // Never one that can be moved.
                Rigidbody body = prefab.GetComponent<Rigidbody>();
                bool moves = prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null
                             || (body != null && !body.isKinematic);
                kind.Natural = !moves && (scattered || NativeObjects.IsNaturalPrefab(ZNetScene.instance, hash, true));
                // Hanging objects are not judged by their own ground but follow a nearby shifted
                // object; a name match or any scatter entry that snaps to static solids sets this.
                kind.Hangs = prefab.name.StartsWith("GuckSack", StringComparison.OrdinalIgnoreCase)
                             || prefab.name.IndexOf("web", StringComparison.OrdinalIgnoreCase) >= 0;
                if (scattered)
                {
                    foreach (ZoneSystem.ZoneVegetation v in placements)
                    {
                        kind.Offsets.Add(v.m_groundOffset);
                        if (v.m_snapToStaticSolid) { kind.Hangs = true; }
                    }
                }
                else
                {
                    // Prefabs that vegetation does not scatter are only matched at ground offset
                    // 0.
                    kind.Offsets.Add(0f);
                }
            }
            kinds[hash] = kind;
            return kind;
        }

        void Update()
        {
            if (Time.time < next) { return; }
            next = Time.time + Every;
            // With no changed ground and nothing moved there is nothing to place or put back.
            if (Changes.Count == 0 && moved.Count == 0 || ZNetScene.instance == null || ZoneSystem.instance == null) { return; }
            List<Heightmap> gone = new List<Heightmap>();
            // Destroyed heightmaps compare equal to null under Unity's rules; they are removed in
            // a second loop because the dictionary cannot change while its keys are enumerated.
            foreach (Heightmap map in Changes.Keys) { if (map == null) { gone.Add(map); } }
            foreach (Heightmap map in gone) { Changes.Remove(map); }
            Look();
        }

        /// <summary>
        /// Fills keep with a target shift per object in a set order: location contents, natural
        /// objects on changed ground, hanging objects, then objects to put back; then applies them
        /// and replaces moved.
        /// </summary>
        void Look()
        {
            List<ZNetView> views = new List<ZNetView>(Instances(ZNetScene.instance).Values);
            Dictionary<ZNetView, float> keep = new Dictionary<ZNetView, float>();
            List<(int hash, Vector3 at, float shift)> own = new List<(int, Vector3, float)>();
            List<(Vector3 at, float shift)> ground = new List<(Vector3, float)>();
            List<(ZNetView view, Vector3 from)> hung = new List<(ZNetView, Vector3)>();
            int proxyHash = ZoneSystem.instance.m_locationProxyPrefab.name.GetStableHashCode();
            // Location proxies are only matched at their exact saved height.
            List<float> proxyOffset = new List<float> { 0f };
            foreach (ZNetView viw in views)
            {
                if (viw == null || !viw.IsValid() || viw.GetZDO().GetPrefab() != proxyHash) { continue; }
                float shift = Shift(viw.GetZDO().GetPosition(), proxyOffset);
                if (shift == 0f || !viw.TryGetComponent(out LocationProxy proxy)) { continue; }
                GameObject from = ProxyInstance(proxy);
                // Locations the mod builds itself are left alone.
                if (from == null || from.GetComponentInChildren<TraderCampBlueprint>(true) != null
                                 || from.GetComponentInChildren<CampSlopes>(true) != null
                                 || from.GetComponentInChildren<TraderLocationAnchor>(true) != null) { continue; }
                keep[viw] = shift;
                // The proxy's earlier shift, or 0 if none, is taken off each child's current
                // position so it can be compared with unshifted ZDO positions in the next loop.
                moved.TryGetValue(viw, out float already);
                foreach (ZNetView made in from.GetComponentsInChildren<ZNetView>(true))
                {
                    if (made.GetComponent<DungeonGenerator>() != null) { continue; }
                    own.Add((Utils.GetPrefabName(made.gameObject).GetStableHashCode(), made.transform.position - Vector3.up * already, shift));
                }
            }
            foreach (ZNetView v in views)
            {
                if (v == null || !v.IsValid()) { continue; }
                ZDO z = v.GetZDO();
                int hash = z.GetPrefab();
                if (hash == proxyHash) { continue; }
                Vector3 at = z.GetPosition();
                // Dungeon interiors sit high above the world.
                if (at.y > Interiors || NativeObjects.PlayerPlaced(z)) { continue; }
                bool wanted = false;
                foreach ((int made, Vector3 was, float shift) record in own)
                {
                    // An object of the same prefab within 0.5 horizontally and 3 vertically of a
                    // recorded location child takes the location's shift instead of its own ground
                    // test.
                    if (record.made != hash || Mathf.Abs(record.was.x - at.x) > 0.5f || Mathf.Abs(record.was.z - at.z) > 0.5f || Mathf.Abs(record.was.y - at.y) > 3f) { continue; }
                    keep[v] = record.shift; wanted = true;
                    break;
                }
                if (wanted) { continue; }
                Kind kind = KindOf(hash);
                if (!kind.Natural) { continue; }
                float offset = Shift(at, kind.Offsets);
                if (offset != 0f) { keep[v] = offset; ground.Add((at, offset)); }
                else if (kind.Hangs) { hung.Add((v, at)); }
            }
            // Hanging objects follow the nearest natural thing that was moved.
            foreach ((ZNetView view, Vector3 from) in hung)
            {
                // The starting value 36 is 6 squared, so only moved objects within 6 units
                // horizontally are followed, and apply keeps the nearest one's shift; with none in
                // reach apply stays 0 and nothing is added here.
                float shift = 36f, apply = 0f;
                foreach ((Vector3 at, float by) in ground)
                {
                    float dx = at.x - from.x, dz = at.z - from.z, reach = dx * dx + dz * dz;
                    if (reach < shift) { shift = reach; apply = by; }
                }
                if (apply != 0f) { keep[view] = apply; }
            }
            // Objects moved before that no longer need a shift are put back.
            foreach (ZNetView decoration in moved.Keys)
            {
                if (decoration == null || !decoration.IsValid()) { continue; }
                // A target of 0 brings the transform back to its saved height below and drops the
                // entry from moved.
                if (!keep.ContainsKey(decoration)) { keep[decoration] = 0f; }
            }
            Dictionary<ZNetView, float> next = new Dictionary<ZNetView, float>();
            foreach (KeyValuePair<ZNetView, float> kv in keep)
            {
                ZNetView viw = kv.Key;
                float remain = kv.Value;
                // Hold runs only when an object first gets a non-zero shift.
                if (remain != 0f && !moved.ContainsKey(viw)) { Hold(viw.gameObject); }
                // The target is always the saved ZDO height plus the shift, so repeated passes do
                // not add up.
                float wanted = viw.GetZDO().GetPosition().y + remain;
                Vector3 at = viw.transform.position;
                if (Mathf.Abs(at.y - wanted) > 0.01f)
                {
                    // Terrain modifiers below the object keep their place.
                    TerrainModifier[] owned = viw.GetComponentsInChildren<TerrainModifier>(true);
                    Vector3[] place = new Vector3[owned.Length];
                    for (int i = 0; i < owned.Length; i++) { place[i] = owned[i].transform.position; }
                    viw.transform.position = new Vector3(at.x, wanted, at.z);
                    for (int i = 0; i < owned.Length; i++)
                    {
                        // A modifier on the object's own transform moves with it; only child
                        // modifiers that level or smooth are set back.
                        if (owned[i].transform == viw.transform) { continue; }
                        if (owned[i].m_level || owned[i].m_smooth) { owned[i].transform.position = place[i]; }
                    }
                }
                if (remain != 0f) { next[viw] = remain; }
            }
            // Zero shifts were left out of next, so objects that were put back leave moved.
            moved = next;
        }

        /// <summary>
        /// Stops a shifted object from falling, being pushed up, syncing its transform position, or
        /// wearing for lack of support.
        /// </summary>
        static void Hold(GameObject thing)
        {
            foreach (StaticPhysics part in thing.GetComponentsInChildren<StaticPhysics>(true)) { part.m_fall = false; part.m_pushUp = false; }
            foreach (ZSyncTransform sync in thing.GetComponentsInChildren<ZSyncTransform>(true)) { sync.m_syncPosition = false; }
            foreach (WearNTear hold in thing.GetComponentsInChildren<WearNTear>(true)) { hold.m_noSupportWear = false; }
        }

        /// <summary>
        /// Clears the static state, which outlives any one component.
        /// </summary>
        internal static void NewWorld() { Changes.Clear(); Marked.Clear(); }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class GroundReseatStart
    {
        /// <summary>
        /// The statics are cleared before the new component is added, so each scene starts with
        /// empty changes, marks, kinds and moved objects.
        /// </summary>
        static void Postfix(ZNetScene __instance) { GroundReseat.NewWorld(); __instance.gameObject.AddComponent<GroundReseat>(); }
    }

    /// <summary>Before, so the difference is the change and not the ground on top of it.</summary>
    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    internal static class GroundReseatBefore
    {
        /// <summary>
        /// Runs first among the ApplyModifiers postfixes, and After runs last, so heights changed
        /// by postfixes in between mark their vertices as changed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Postfix(Heightmap __instance) { GroundReseat.Before(__instance); }
    }

    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    internal static class GroundReseatAfter
    {
        // Last, so that other passes over a flattened area are found where they left things.
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Heightmap __instance) { GroundReseat.After(__instance); }
    }

    /// <summary>
    /// A companion's AI update is handed to the companion itself.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class JackiePatrolPatch
    {
        /// <summary>
        /// Returning false skips MonsterAI.UpdateAI for that call; objects without the companion
        /// component run it as usual.
        /// </summary>
        static bool Prefix(MonsterAI __instance, float dt)
        {
            JackieCompanion patrol = __instance.GetComponent<JackieCompanion>();
            if (patrol == null) { return true; }
            patrol.Drive(__instance, dt);
            return false;
        }
    }
}
