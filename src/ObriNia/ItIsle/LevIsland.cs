using HarmonyLib;
using ObriNia;
using UnityEngine;

namespace ObriNia.ItIsle {
    /// An island: a copy of the game's Leviathan as its body, and a copy of the game's zone
    /// heightmap as its ground, shaped by the island's layout. An island is found by its exact
    /// middle, which sits a quarter of a metre off the game's one-metre grid.
    /// </summary>
    public sealed class LevIsland : MonoBehaviour {
        internal const string PrefabName = "it_lev_island";
        internal const float OffGrid = 0.25f;
        internal static readonly System.Collections.Generic.List<LevIsland> All =
            new System.Collections.Generic.List<LevIsland>();
        private static readonly System.Reflection.FieldInfo BuildData =
            AccessTools.Field(typeof(Heightmap), "m_buildData");
        private static readonly System.Reflection.FieldInfo Corners =
            AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
        private static readonly System.Reflection.FieldInfo CompilerGround =
            AccessTools.Field(typeof(TerrainComp), "m_hmap");

        /// <summary>
        /// 30 is used before the zone system exists.
        /// </summary>
        private static float Water {
            get {
                ZoneSystem zones = ZoneSystem.instance;
                return zones != null ? zones.m_waterLevel : 30f;
            }
        }

        internal Heightmap Ground;
        /// <summary>Where its middle is: the object's position when it was built.</summary>
        internal Vector3 Middle;

        internal static void Register(ZNetScene scene, GameObject storage) {
            // Islands of a world left before are dropped before the new prefab is made.
            Release();
            System.Collections.Generic.Dictionary<int, GameObject> namedPrefabs =
                (System.Collections.Generic.Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);

            GameObject prefab = new GameObject(PrefabName);
            prefab.transform.SetParent(storage.transform, false);
            ZNetView view = prefab.AddComponent<ZNetView>();
            // The networked object is kept in the world and loaded from far off, as terrain.
            view.m_persistent = true;
            view.m_distant = true;
            view.m_type = ZDO.ObjectType.Terrain;
            view.m_syncInitialScale = false;
            prefab.AddComponent<LevIsland>();
            // Put in under its stable hash so the game can find the prefab by name.
            namedPrefabs[StringExtensionMethods.GetStableHashCode(PrefabName)] = prefab;
            // Added only once, even if registration runs again.
            if (!scene.m_prefabs.Contains(prefab)) {
                scene.m_prefabs.Add(prefab);
            }

            LevCastle.Register(scene, storage, namedPrefabs);
        }

        /// <summary>Leaving one world: its islands are gone, so a living one left in the list would
        /// answer to a position nothing stands on.</summary>
        internal static void Release() {
            All.Clear();
            LevPatches.Forget();
            LevSea.Forget();
        }

        private void Awake() {
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Building is left to the first frame of the island.
        /// </summary>
        private void Start() {
            // Building waits for the first frame, once Awake has found the network view.
            Ensure();
        }

        /// <summary>
        /// Marks the ground around each crop as cultivated, in the heightmap's build data and in its
        /// paint mask, and resets the grass there.
        /// </summary>
        internal void CultivateRows(System.Collections.Generic.List<ObriNia.Sea.StampPiece> crops) {
            // The build data is written in place, so the painted cells hold when the heightmap is
            // rebuilt.
            HeightmapBuilder.HMBuildData hMBuildData = (HeightmapBuilder.HMBuildData)BuildData.GetValue(Ground);
            Texture2D paintMask = Ground.GetPaintMask();
            foreach (ObriNia.Sea.StampPiece crop in crops) {
                Vector3 point = transform.TransformPoint(crop.Position);
                int mask_x, mask_y;
                Ground.WorldToVertexMask(point, out mask_x, out mask_y);
                // The 3 by 3 cells around each crop, kept within the mask and within about 1.3 m
                // of it (1.7 squared).
                for (int y = mask_y - 1; y <= mask_y + 1; y++) for (int x = mask_x - 1; x <= mask_x + 1; x++) {
                    if (x < 0 || y < 0 || x >= paintMask.width || y >= paintMask.height) continue;
                    Vector3 at = Ground.VertexMaskToWorld(x, y);
                    float dx = at.x - point.x, dz = at.z - point.z;
                    if (dx * dx + dz * dz > 1.7f) continue;
                    hMBuildData.m_baseMask[y * paintMask.width + x] = Heightmap.m_paintMaskCultivated;
                    paintMask.SetPixel(x, y, Heightmap.m_paintMaskCultivated);
                }
            }
            paintMask.Apply();
            if (ClutterSystem.instance != null)
                ClutterSystem.instance.ResetGrass(transform.TransformPoint(crops[crops.Count / 2].Position), 25f);
        }

        /// <summary>
        /// Makes the island's ground and body the first time it is asked, and returns true if it
        /// has a ground or is meant to have none.
        /// </summary>
        internal bool Ensure() {
            // Built only once; a build that threw still counts as built and is not tried again.
            if (built) return Ground != null || groundless;
            // A view that is not valid turns the island off without marking it built.
            if (view == null || !view.IsValid()) { enabled = false; return false; }
            built = true;
            try {
                Build();
            } catch (System.Exception err) {
                ObriNia.Dungeons.Host.Log.LogError("lev island: could not be built: " + err);
            }
            return Ground != null || groundless;
        }

        private bool built;
        private bool groundless;
        private ZNetView view;

        private void OnDestroy() { All.Remove(this); }

        private UnityEngine.Quaternion inverse = Quaternion.identity;
        internal LevShape Shape;

        private void Build() {
            Middle = transform.position;
            inverse = Quaternion.Inverse(transform.rotation);
            LevCastle castle = GetComponent<LevCastle>();
            // An island without a castle takes the plain oval shape.
            Shape = castle != null ? new LevCastleShape(castle.Seed, castle.Layout, castle.Mountain, castle.Biome == 2) : new LevOval();
            int body = Shape.BodyScale > 0f ? BuildBody() : 0;
            groundless = castle != null && castle.Layout.NoGround;
            if (!groundless) BuildGround();

            // Done after the ground is made, which registers the island.
            LevPatches.BindWaiting(this);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(Middle, Shape.Reach + 20f);
            ObriNia.Dungeons.Host.Log.LogInfo("lev island: built at " + Middle.ToString("0.00") + " (body of " + body + " part(s), ground " + (Ground != null ? "made" : groundless ? "none, by its layout" : "MISSING") + ").");
        }

        /// <summary>
        /// A copy of the game's Leviathan with its pine trees, its mine stuff and its scripts
        /// removed.
        /// </summary>
        private int BuildBody() {
            GameObject source = ZNetScene.instance.GetPrefab("Leviathan");
            Transform visual_source = source != null ? source.transform.Find("visual") : null;
            if (visual_source == null) {
                ObriNia.Dungeons.Host.Log.LogError("lev island: the game's Leviathan has no 'visual': the island has no body.");
                return 0;
            }

            GameObject holder = new GameObject("body");
            // Kept off while the copy is trimmed so no game script on it runs.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = Shape.BodyShift + Vector3.down * Shape.BodySink;
            holder.transform.localScale = Vector3.one * Shape.BodyScale;

            GameObject copy = Object.Instantiate(visual_source.gameObject, holder.transform, false);
            copy.name = "visual";
            var removed = new System.Collections.Generic.List<GameObject>();
            foreach (Transform child in copy.GetComponentsInChildren<Transform>(true)) {
                if (child == null) continue;
                // Gathered first and destroyed after, so the loop does not walk destroyed
                // children.
                if (child.name == "minestuff" || child.name.StartsWith("Pine_tree", System.StringComparison.Ordinal))
                    removed.Add(child.gameObject);
            }
            foreach (GameObject gone in removed) {
                if (gone != null) Object.DestroyImmediate(gone);
            }
            // Every script on the copy goes, leaving only meshes.
            foreach (MonoBehaviour script in copy.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (script != null) Object.DestroyImmediate(script);
            }

            int meshes = copy.GetComponentsInChildren<MeshRenderer>(true).Length;
            holder.SetActive(true);
            return meshes;
        }

        /// <summary>
        /// The game's own zone heightmap, copied without its children, sized to the island's shape
        /// and given heights and paint from the island's shape and the castle's template.
        /// </summary>
        private void BuildGround() {
            ZoneSystem zones = ZoneSystem.instance;
            Heightmap template = zones != null && zones.m_zonePrefab != null
                ? zones.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            if (template == null) {
                ObriNia.Dungeons.Host.Log.LogError("lev island: the game's zone has no terrain to copy.");
                return;
            }

            // The ground is made with the whole holder switched off, so the game cannot look at
            // the half-made copy.
            GameObject holder = new GameObject("ground");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            GameObject copy = Object.Instantiate(template.gameObject, holder.transform, false);
            copy.name = "ground";
            // Destroyed from the last down so the child indices stay valid.
            for (int i = copy.transform.childCount - 1; i >= 0; i--) {
                Object.DestroyImmediate(copy.transform.GetChild(i).gameObject);
            }

            // The ground sits at height 0 and never turns; the island's turn is put into the shape
            // through Local.
            copy.transform.position = new Vector3(Middle.x, 0f, Middle.z);
            copy.transform.rotation = Quaternion.identity;

            Heightmap hmap = copy.GetComponent<Heightmap>();
            int width = this.Shape.Width;
            hmap.m_width = width;
            hmap.m_scale = 1f;
            // A heightmap of width w has w + 1 vertices a side: width 64 gives 65 by 65.
            int size = width + 1;

            // The corners take the castle's biome: meadows without a castle.
            LevCastle castle = GetComponent<LevCastle>();
            BiomeSector corners = castle == null || castle.Biome == 0 ? BiomeSector.EmptyMeadows
                : castle.Biome == 1 ? BiomeSector.EmptyBlackForest
                : new BiomeSector((AltBiomeWorldData)null, castle.Land);
            BiomeSector[] cornerBiomes = new BiomeSector[] { corners, corners, corners, corners };
            bool mistKeep = castle != null && castle.Layout.MistKeep;
            HeightmapBuilder.HMBuildData data = new HeightmapBuilder.HMBuildData(
                copy.transform.position, width, 1f, false, WorldGenerator.instance);
            data.m_cornerBiomes = cornerBiomes;
            data.m_baseHeights = new System.Collections.Generic.List<float>(size * size);
            data.m_baseMask = new UnityEngine.Color[size * size];
            LevCastle cast = GetComponent<LevCastle>();
            LevTemplate kit = cast != null ? cast.Template : null;
            for (int vy = 0; vy < size; vy++) {
                for (int vx = 0; vx < size; vx++) {
                    // Vertex spacing is one metre, centred on the middle: width 64 runs from 32 m
                    // west to 32 m east.
                    float wx = copy.transform.position.x - width * 0.5f + vx;
                    float wz = copy.transform.position.z - width * 0.5f + vy;
                    // Only the four corners count as edge, not the whole border.
                    bool edge = (vx == 0 || vx == width) && (vy == 0 || vy == width);
                    Vector3 spot = Local(new Vector3(wx, 0f, wz));
                    // Heights below are measured from the water line; the water level is added
                    // back when stored.
                    float land = WorldGenerator.instance.GetHeight(wx, wz) - Water;
                    float field = Shape.GroundHeight(spot.x, spot.z, land);
                    LevCastleShape castleShape = Shape as LevCastleShape;
                    UnityEngine.Color shore = mistKeep ? castleShape.MistPaint(spot.x, spot.z)
                        : castleShape != null ? castleShape.Paint(spot.x, spot.z) : new UnityEngine.Color(0f, 0f, 0f, 1f);
                    // The template overrides heights and paint only within the shape and, on a
                    // mountain, on its summit.
                    if (kit != null && !kit.Old(cast.Layout) && !float.IsNaN(Shape.Height(spot.x, spot.z))) {
                        if (!cast.Mountain || castleShape.OnSummit(spot.x, spot.z)) {
                            float y;
                            if (kit.Height(spot.x, spot.z, out y)) field = y + cast.Lift;
                            UnityEngine.Color ground;
                            if (kit.Paint(spot.x, spot.z, out ground)) shore = ground;
                        }
                    }
                    if (castle != null && castle.Biome == 6) shore.a = 0f;
                    // The corners sit 1 m under water; where the shape has no height the world's
                    // ground is kept 1 m lower.
                    data.m_baseHeights.Add(Water + (edge ? -1f : float.IsNaN(field) ? land - 1f : field));
                    data.m_baseMask[vy * size + vx] = shore;
                }
            }
            BuildData.SetValue(hmap, data);
            Corners.SetValue(hmap, cornerBiomes);
            hmap.m_cornerBiomeList.Clear();
            hmap.m_cornerBiomeList.Add(corners);

            Ground = hmap;
            // Listed only once it has a ground, so lookups never see a half-made island.
            All.Add(this);

            // Switched on last, once the data it reads on start is set.
            holder.SetActive(true);
            MeshRenderer terrain = copy.GetComponent<MeshRenderer>();
            if (Shape.Sand > 0f && terrain != null && terrain.sharedMaterial != null) {
                terrain.sharedMaterial.SetFloat(
                    "_WaterLevel", mistKeep ? Water : Water + Shape.Sand);
            }
        }

        /// <summary>The point relative to the island's middle, flat and turned into the island's
        /// own rotation.</summary>
        internal UnityEngine.Vector3 Local(UnityEngine.Vector3 point) {
            UnityEngine.Vector3 d = point - Middle;
            d.y = 0f;
            // Height is dropped before turning, so only the flat offset is rotated.
            return inverse * d;
        }

        /// <summary>The island shape's height at a world point.</summary>
        internal float HeightAt(float wx, float wz) {
            UnityEngine.Vector3 d = new UnityEngine.Vector3(wx - Middle.x, 0f, wz - Middle.z);
            UnityEngine.Vector3 local = inverse * d;
            return Shape.Height(local.x, local.z);
        }

        /// <summary>
        /// Whether a point lies inside the island shape's mesh.
        /// </summary>
        internal bool InMesh(UnityEngine.Vector3 point) {
            UnityEngine.Vector3 d = Local(point);
            return Shape.Meshed(d.x, d.z);
        }

        internal bool Covers(UnityEngine.Vector3 point) {
            // An island whose build failed covers nothing.
            if (Shape == null || Ground == null && !groundless) return false;
            float dx = point.x - Middle.x, dz = point.z - Middle.z;
            // A quick circle test by the shape's reach first.
            if (dx * dx + dz * dz > Shape.Reach * Shape.Reach) return false;
            if (groundless) {
                UnityEngine.Vector3 local = Local(point);
                LevCastleShape shape = Shape as LevCastleShape;
                // With no ground, a point counts when it is inland by the castle shape, on or
                // inside its edge.
                return shape != null && shape.Inland(local.x, local.z) >= 0f;
            }
            return !float.IsNaN(HeightAt(point.x, point.z));
        }
        internal static LevIsland At(UnityEngine.Vector3 point) {
            foreach (LevIsland island in All) {
                if (island != null && island.Covers(point)) return island;
            }
            return null;
        }

        internal static LevIsland Of(Heightmap map) {
            if (map == null) return null;
            foreach (LevIsland island in All) {
                if (island != null && island.Ground == map) return island;
            }
            return null;
        }

        /// <summary>An island is looked up by where its middle is.</summary>
        internal static LevIsland WithMiddle(UnityEngine.Vector3 point) {
            foreach (LevIsland island in All) {
                // Matched on x and z within 5 cm, ignoring height, among islands with a ground
                // only.
                if (island != null && island.Ground != null && Mathf.Abs(island.Middle.x - point.x) < 0.05f
                    && Mathf.Abs(island.Middle.z - point.z) < 0.05f) return island;
            }
            return null;
        }

        /// <summary>
        /// True when a point sits a quarter of a metre off the one-metre grid in both directions.
        /// </summary>
        internal static bool IsIslandSpot(UnityEngine.Vector3 p) {
            // Both x and z must sit 0.25 past a whole metre, within 2 mm: 10.25 and -3.75 match.
            return Mathf.Abs(Mathf.Repeat(p.x, 1f) - OffGrid) < 0.002f
                && Mathf.Abs(Mathf.Repeat(p.z, 1f) - OffGrid) < 0.002f;
        }

        /// True when a point is on a corner of the game's 64 metre zone grid.
        /// </summary>
        internal static bool IsZoneSpot(UnityEngine.Vector3 p) {
            float ox = Mathf.Repeat(p.x, 64f);
            float oz = Mathf.Repeat(p.z, 64f);
            // Within 2 mm of a multiple of 64 on both axes, from either side.
            return (ox < 0.002f || ox > 63.998f) && (oz < 0.002f || oz > 63.998f);
        }

        /// <summary>Sets the heightmap a terrain modifier works on.</summary>
        internal static void SetGround(TerrainComp compiler, Heightmap map) {
            CompilerGround.SetValue(compiler, map);
        }

        internal static Heightmap GroundOf(TerrainComp compiler) {
            return CompilerGround.GetValue(compiler) as Heightmap;
        }
    }
}
