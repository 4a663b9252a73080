/*
 * Builds the scenery for quest sites around a root GameObject placed at a world position. Build
 * switches on a look string and fills the root from game prefabs found through FindPrefab, from
 * game locations, from single states of building pieces, or from primitive shapes and hand-made
 * meshes when those are missing. The copy helpers (FromPrefab, FromLocation, PieceState, Ribs)
 * each parent a new holder under the root, copy meshes into it, measure the renderer bounds and
 * rescale. Callers that need the copy just made read it back as the root's last child. Glow adds
 * plain lights and Beacon adds pulsing beams. Textures, materials and meshes that many sites can
 * reuse are built on first use and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Builds the story scenery out of the game's own prefabs and out of simple shapes.
    /// A prefab that cannot be found falls back to a plain shape, so a name going
    /// missing never leaves a quest without its scenery.
    /// </summary>
    internal static partial class QuestVisuals
    {
        // ------------------------------------------------------------------ prefab search

        /// <summary>
        /// Finds a prefab the game can actually instantiate: Jotunn's registry first, then the
        /// live world, then the item database for the handful of props that only exist there.
        /// </summary>
        internal static GameObject FindPrefab(string name)
        {
            // Each source has its own try, so an exception from one source moves the search on to
            // the next instead of ending it.
            try
            {
                GameObject p = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                // Unity's bool test on a GameObject is false both for null and for a destroyed
                // object, so either case falls through to the next source.
                if (p) return p;
            }
            catch (Exception) { }
            try
            {
                // The scene instance is tested first, so a missing net scene gives null here
                // instead of a call on a null reference.
                GameObject p = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (p) return p;
            }
            catch (Exception) { }
            // Last source: any exception here gives null, so callers only need to test the result
            // with Unity's bool check.
            try { return ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null; }
            catch (Exception) { return null; }
        }

        // ------------------------------------------------------------------ titles

        /// <summary>The name a find goes by, keyed by its look.</summary>
        private static readonly Dictionary<string, string> Titles =
            new Dictionary<string, string>
        {
            { "deer", Tr.N("Fallen stag") },
            { "satchel", Tr.T("Buried satchel") },
            { "sign", Tr.T("Clan sign") },
            { "hide", Tr.T("Torn hide") },
            { "toy", Tr.T("Something chewed") },
            { "home", Tr.T("Remains of a home") },
            { "figurine", Tr.T("Old clan grounds") },
            { "bait spot", Tr.T("Rudy's hunting stake") },
            { "tombstone", Tr.T("Garvinia's death totem") },
            { "banner", Tr.T("Garvinia's war banner") },
            { "tablet", Tr.T("Stone tablet") },
            { "tarbook", Tr.T("Ragnar's book") },
            { "cultivator", Tr.T("Old cultivator") },
            { "stove", Tr.T("Furnace") },
            { "tyrronbanner", Tr.T("Tyrron's war banner") },
            { "note", Tr.T("Old letter") },
            { "blackfur", Tr.T("Something caught on the rock") },
            { "library", Tr.T("Cultists' wardrobe") },
            { "nest", Tr.T("Drake nest") },
            { "woodstack", Tr.T("Hrothgar's firewood") },
            { "moonshine", Tr.T("Ragnar's table") },
            { "waymarker", Tr.T("Marker stone") },
            { "stash", Tr.T("Hidden stash") },
            { "refuse", Tr.T("Pile of refuse") },
            { "diarystone", Tr.T("Old diary") },
            { "paws", Tr.T("Paw prints") },
        };

        /// <summary>
        /// Maps a look to its display title through a case-sensitive lookup. A null look, or one
        /// with no entry in Titles (such as "bait", "dug" or "carcass"), gets the same title as the
        /// "bait spot" entry, so an unknown look still gets a name.
        /// </summary>
        internal static string TitleOf(string look) =>
            look != null && Titles.TryGetValue(look, out string title) ? title : Tr.T("Rudy's hunting stake");

        // ------------------------------------------------------------------ building

        private const float TraceLift = 0.02f;

        /// <summary>
        /// Makes a new material on every call, so no two primitive parts share one. Standard is
        /// preferred and the sprite shader is the fallback. Glossiness is lowered to 0.1 only when
        /// the shader has that property, so the fallback shader is left as it is.
        /// </summary>
        private static Material Mat(Color c)
        {
            // Shader.Find returns null when no shader has that name, which is what lets ?? fall
            // through to the second name.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            var m = new Material(shader) { color = c };
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);
            return m;
        }

        /// <summary>
        /// Adds one primitive shape under root, placed in root's local space. This is the building
        /// block for every plain-shape fallback in Build. It returns the new object so a caller can
        /// adjust it further.
        /// </summary>
        private static GameObject Part(GameObject root, PrimitiveType type, Vector3 local,
                                       Vector3 scale, Vector3 euler, Color color)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider that CreatePrimitive adds within this frame,
            // instead of scheduling it, so the shape never blocks the player or physics.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            // worldPositionStays is false, so the local position, scale and angles set below are
            // read in root's space.
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = local;
            go.transform.localScale = scale;
            go.transform.localEulerAngles = euler;
            go.GetComponent<Renderer>().sharedMaterial = Mat(color);
            return go;
        }

        /// <summary>
        /// Lays the game's own blood decals around the spot.
        /// </summary>
        private static void RealBlood(GameObject root, float radius, int count)
        {
            // Both capitalisations of the decal name are tried. With no net scene or no prefab
            // under either name, no decals are laid.
            GameObject prefab = ZNetScene.instance ?
                (ZNetScene.instance.GetPrefab("blood_decal") ??
                 ZNetScene.instance.GetPrefab("blood_Decal")) : null;
            if (!prefab) return;

            for (int i = 0; i < count; i++)
            {
                // insideUnitCircle times radius gives an offset anywhere within radius of the
                // centre. For example, radius 2 can give (1.2, -0.7).
                Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
                GameObject decal = UnityEngine.Object.Instantiate(prefab, root.transform);
                // The decal is lifted 5 cm above root so it does not sink into ground at the
                // root's height.
                decal.transform.localPosition = new Vector3(off.x, 0.05f, off.y);
                // Each particle system in the decal gets a one-hour lifetime and no loop, and is
                // then cleared and replayed. This restarts the copy's particles under those
                // settings, so they last instead of following the prefab's own timing.
                foreach (ParticleSystem ps in decal.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.startLifetime = 3600f;
                    main.loop = false;
                    ps.Clear();
                    ps.Play();
                }
            }
        }

        // The game's mud pile, squashed flat.
        private static bool Mound(GameObject root, Vector3 at, float scale, float flat)
        {
            // FromPrefab names its holder "model " plus the prefab name, which is why the pile can
            // be found again by that name below. A false result lets callers build their own
            // fallback heap.
            if (!FromPrefab(root, "mudpile", scale, at)) return false;
            Transform pile = root.transform.Find("model mudpile");
            // Find returns the first direct child with that name. Setting localScale replaces the
            // holder's whole scale, so flat 0.4 leaves the pile at 40% of its copied height while
            // x and z stay as copied.
            if (pile) pile.localScale = new Vector3(1f, flat, 1f);
            return true;
        }

        /// <summary>A small puff of dust at ground level.</summary>
        internal static void Dust(Vector3 at)
        {
            // A one-off footstep effect placed in world space, not parented to anything, 10 cm
            // above the given point and at half size. With no scene or no prefab it does nothing.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene ? scene.GetPrefab("fx_footstep_grass_land") : null;
            if (!prefab) return;
            var fx = UnityEngine.Object.Instantiate(prefab, at + Vector3.up * 0.1f, Quaternion.identity);
            fx.transform.localScale = Vector3.one * 0.5f;
        }

        /// <summary>
        /// Made on the first Blood call and shared by every blood quad afterwards, so later calls
        /// create no new textures.
        /// </summary>
        private static Material bloodMaterial;
        private static Texture2D bloodTexture;

        /// <summary>
        /// Pools of blood as flat quads on the ground, with a hand-made, ragged-edged texture.
        /// </summary>
        private static void Blood(GameObject root, float radius, int count)
        {
            // The count is held between 3 and 12 pools whatever is asked. For example, 20 becomes
            // 12 and 1 becomes 3.
            count = Mathf.Clamp(count, 3, 12);
            
            // The material and its texture are built only once. If none of the three shaders is
            // found, the method returns without laying pools, and the next call tries again.
            if (bloodMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ??
                                Shader.Find("Standard");
                if (shader == null) return;

                if (bloodTexture == null)
                {
                    // middle is the centre of the 64 by 64 pixel grid, 31.5, so the distance below
                    // is 0 at the centre and 1 at the middle of each edge.
                    const int size = 64;
                    bloodTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                    const float middle = size * 0.5f - 0.5f;
                    for (int y = 0; y < size; y++)
                    {
                        for (int x = 0; x < size; x++)
                        {
                            float distance = Vector2.Distance(
                                new Vector2(x, y), new Vector2(middle, middle)) / middle;
                            // Perlin noise sampled in steps of 0.17 roughens the rim, so the
                            // pool's outline is ragged instead of a perfect circle.
                            float edge = Mathf.PerlinNoise(x * 0.17f, y * 0.17f);
                            // Alpha falls off from the centre and is shifted by the noise. A pixel
                            // at distance 0.5 with noise 0.5 gets 0.5 * 1.6 = 0.8. Values of 0.2
                            // or less become fully clear and the rest are capped at 0.9, which
                            // gives a hard, ragged edge to the pool.
                            float alpha = Mathf.Clamp01(
                                (1f - distance) * 1.6f + (edge - 0.5f) * 0.8f);
                            bloodTexture.SetPixel(x, y, new Color(0.35f, 0.02f, 0.02f,
                                alpha > 0.2f ? Mathf.Min(0.9f, alpha) : 0f));
                        }
                    }
                    // Pixels set with SetPixel are not used for rendering until Apply uploads
                    // them.
                    bloodTexture.Apply();
                }

                // The material is created only after the texture exists, so every later call skips
                // straight to laying the pools.
                bloodMaterial = new Material(shader) { mainTexture = bloodTexture };
            }
            for (int i = 0; i < count; i++)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
                go.transform.SetParent(root.transform, false);
                Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
                // Each pool sits 3 mm above the one before (0.040, 0.043, 0.046 and so on), so
                // overlapping quads do not flicker against each other at the same depth.
                go.transform.localPosition = new Vector3(off.x, 0.04f + i * 0.003f, off.y);
                // Pitching the quad 90 degrees lays it flat and facing up. The random yaw turns
                // the same ragged texture differently for each pool.
                go.transform.localRotation = Quaternion.Euler(90f,
                    UnityEngine.Random.Range(0f, 360f), 0f);
                // Each pool gets a uniform size between 0.8 m and 1.9 m.
                go.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.8f, 1.9f);
                go.GetComponent<Renderer>().sharedMaterial = bloodMaterial;
            }
        }

        // How high above the ground the stag's centre of mass is set before it settles.
        private const float DeerFall = 0.6f;

        /// <summary>
        /// The stag down: the game's own deer ragdoll, stripped of its net view and
        /// ragdoll script and given the live deer's antlers.
        /// </summary>
        private static bool DeerCorpse(GameObject root)
        {
            // Returns false on any failure, so Build can lay a capsule in the deer's place. Every
            // failure is logged first.
            GameObject prefab = FindPrefab("deer_ragdoll");
            if (!prefab)
            {
                Plugin.Instance.LoggerGarden("Quest stag: the game has no deer_ragdoll.");
                return false;
            }

            // Because the copy is made under an inactive parent, its Awake and OnEnable calls wait
            // until body is switched on, which happens only after the ragdoll script and net view
            // have been removed below.
            var body = new GameObject("deer body");
            body.SetActive(false);
            GameObject go = null;

            // Instantiating a ZNetView outside the net scene trips a NullReferenceException
            // in its Awake, so it is switched off around the copy.
            bool disableInit = ZNetView.m_forceDisableInit;
            // The previous flag value is saved and then restored in finally, so the flag goes back
            // to what it was even when Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { go = UnityEngine.Object.Instantiate(prefab, body.transform); }
            catch (Exception ex) { Plugin.Instance.LoggerGarden("Quest stag: " + ex.Message); }
            finally { ZNetView.m_forceDisableInit = disableInit; }
            // On failure the empty parent is removed too, so nothing is left under the root.
            if (!go) { UnityEngine.Object.Destroy(body); return false; }

            // The body is scenery only: no ragdoll script, no net view.
            var ragdoll = go.GetComponent<Ragdoll>();
            // DestroyImmediate is needed here, not Destroy: these components must be gone before
            // body.SetActive(true) later in the same frame, or their Awake would still run.
            if (ragdoll) UnityEngine.Object.DestroyImmediate(ragdoll);
            var zv = go.GetComponent<ZNetView>();
            if (zv) UnityEngine.Object.DestroyImmediate(zv);
            // One fixed level of detail.
            var lod = go.GetComponent<LODGroup>();
            // With the LOD group removed, nothing switches the copy's renderers by distance any
            // more.
            if (lod) UnityEngine.Object.DestroyImmediate(lod);
            // The CG child is the point the placement below puts DeerFall above the ground. A copy
            // without CG or without any rigidbody cannot be placed or settled, so it is dropped.
            Transform cg = go.transform.Find("CG");
            // Inactive children are included because the whole copy is still inactive at this
            // point.
            Rigidbody[] rigidbodies = go.GetComponentsInChildren<Rigidbody>(true);
            if (!cg || rigidbodies.Length == 0)
            {
                UnityEngine.Object.Destroy(body);
                Plugin.Instance.LoggerGarden("Quest stag: deer_ragdoll is not built as expected.");
                return false;
            }
            DeerAntlers(go);
            // updateWhenOffscreen makes the skinned meshes keep updating their bounds as the bones
            // move while the body falls and settles.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.updateWhenOffscreen = true;
            }

            // Laid on its side at a yaw drawn from the quest's own lot, over the highest
            // ground under it.
            Quaternion lieDown = Quaternion.Euler(0f, (float)QuestFind.LotOf("rudy_02_broken_trail/deer").NextDouble() * 360f, 0f) *
                                 Quaternion.Euler(0f, 0f, 90f);
            // Starts from the site's own height. The loop below takes the highest ground at the
            // centre and one metre away along +z, -z, -x and +x, so the body is dropped above any
            // rise under it instead of inside it.
            Vector3 site = root.transform.position;
            float ground = site.y;
            foreach (Vector3 offset in new[]
                {
                    Vector3.zero, Vector3.forward, Vector3.back,
                    Vector3.left, Vector3.right
                })
            {
                ground = Mathf.Max(ground, QuestGroundRing.OnTop(
                    site.x + offset.x, site.z + offset.z));
            }

            // worldPositionStays is false, so parenting does not disturb the world pose, which is
            // set on the next line.
            body.transform.SetParent(root.transform, false);
            // lieDown applies the quest lot's yaw (a draw of 0.25 gives 90 degrees) after a 90
            // degree roll around z that lays the deer on its side. Subtracting the rotated CG
            // offset places the CG itself, not the copy's origin, at DeerFall above the ground.
            // For example, a CG 0.5 m up the local y axis shifts the origin half a metre sideways
            // once rolled.
            body.transform.SetPositionAndRotation(
                new Vector3(site.x, ground + DeerFall, site.z) - lieDown * cg.localPosition,
                lieDown);

            // The copy sits exactly at body's origin, so body's pose is the only placement that
            // counts.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            foreach (Rigidbody rb in rigidbodies)
            {
                // Turning kinematic off lets every bone fall the DeerFall distance and come to
                // rest on the terrain.
                rb.isKinematic = false;

                // Depenetration launches a body out of ground it has clipped through;
                // a cap keeps it gentle.
                rb.maxDepenetrationVelocity = 1f;
            }
            // Activating body now runs Awake on the remaining components and starts physics, with
            // the ragdoll script and net view already gone.
            body.SetActive(true);

            // QuestBodyRest is given the same rigidbody array that was just released to physics.
            body.AddComponent<QuestBodyRest>().Bodies = rigidbodies;

            return true;
        }

        // The ragdoll carries no antlers, so the live deer's 'Antlers 05' mesh is copied
        // onto the ragdoll's head bone.
        private static void DeerAntlers(GameObject body)
        {
            // The live Deer prefab is only read from. Its antler node's mesh and materials are
            // shared into a new object, and the node itself is not moved.
            GameObject deer = FindPrefab("Deer");
            Transform node = deer ?
                deer.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => t.name == "Antlers 05") : null;
            // Searched by name among all descendants, inactive ones included, and the first match
            // wins.
            Transform head = body.GetComponentsInChildren<Transform>(true)
                                 .FirstOrDefault(t => t.name == "Head");
            var meshFilter = node ? node.GetComponent<MeshFilter>() : null;
            var meshRenderer = node ? node.GetComponent<MeshRenderer>() : null;
            // If any piece is missing, the method logs and returns, and the corpse is still used
            // without antlers.
            if (!head || !meshFilter || !meshFilter.sharedMesh || !meshRenderer)
            {
                Plugin.Instance.LoggerGarden("Quest stag: the antlers of the deer's model were not found.");
                return;
            }

            // The antlers are put on the head bone's layer so they are drawn and culled like the
            // rest of the body.
            var antlers = new GameObject("antlers") { layer = head.gameObject.layer };
            antlers.transform.SetParent(head, false);
            // The node's local position, rotation and scale are reused as they are, now measured
            // from the ragdoll's head bone.
            antlers.transform.localPosition = node.localPosition;
            antlers.transform.localRotation = node.localRotation;
            antlers.transform.localScale = node.localScale;
            antlers.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
            antlers.AddComponent<MeshRenderer>().sharedMaterials = meshRenderer.sharedMaterials;

            // The BoxCollider is added after the mesh is assigned, so Unity sizes it to the mesh
            // bounds.
            antlers.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Lays the root's last child flat on the ground at the given spot, tilted to the
        /// slope and turned at random.
        /// </summary>
        private static void LayOnGround(GameObject root, Vector3 at)
        {
            // This acts on the root's last child, which is the holder that the FromPrefab call
            // just before it added. With no children there is nothing to lay down.
            if (root.transform.childCount == 0) return;
            Transform lying = root.transform.GetChild(root.transform.childCount - 1);
            // at is an offset in world axes from the root's position. It is not turned by the
            // root's rotation.
            Vector3 p = root.transform.position + at;
            // The object is set 2 cm above the top of the ground at that point.
            p.y = QuestGroundRing.OnTop(p.x, p.z) + 0.02f;
            // The up vector is the surface normal from height differences 0.4 m either side along
            // x and z, over a 0.8 m baseline. For example, a rise of 0.2 m towards +x gives (-0.2,
            // 0.8, 0) before normalising, which tips about 14 degrees from vertical.
            Vector3 up = new Vector3(
                QuestGroundRing.OnTop(p.x - 0.4f, p.z) - QuestGroundRing.OnTop(p.x + 0.4f, p.z),
                0.8f,
                QuestGroundRing.OnTop(p.x, p.z - 0.4f) - QuestGroundRing.OnTop(p.x, p.z + 0.4f)).normalized;
            // Quaternion products apply right to left, so the random yaw turns the object about
            // its own axis first and the slope tilt is applied after.
            lying.SetPositionAndRotation(p,
                Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        // ------------------------------------ scenery from ready-made game models

        /// <summary>
        /// Copies the meshes of a game location's children over the site, leaving out
        /// every child whose name starts with an entry of the skip list.
        /// </summary>
        internal static bool FromLocation(GameObject root, string locationName, string[] skip)
        {
            try
            {
                // Any exception, including one from the zone manager itself, is caught at the end,
                // logged, and turned into false.
                ZoneSystem.ZoneLocation location = Jotunn.Managers.ZoneManager.Instance.GetZoneLocation(locationName);
                if (location == null) return false;
                // Load is called before Asset is read, so the location prefab is in memory when it
                // is copied.
                location.m_prefab.Load();
                GameObject prefab = location.m_prefab.Asset;
                if (!prefab) return false;

                var model = new GameObject("model " + locationName);
                model.transform.SetParent(root.transform, false);

                int parts = 0;
                // Only the prefab's direct children are walked. Each one gets its own holder, so
                // its local position and rotation inside the location are kept.
                foreach (Transform child in prefab.transform)
                {
                    // Prefixes are matched without regard to case, so the entry "loot" also skips
                    // a child named "LootSpawner".
                    if (skip.Any(s => child.name.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var holder = new GameObject(child.name);
                    holder.transform.SetParent(model.transform, false);
                    holder.transform.localPosition = child.localPosition;
                    holder.transform.localRotation = child.localRotation;
                    // Meshes are copied at scale 1. A child that yields no meshes has its empty
                    // holder removed, and only children that yielded meshes are counted in parts.
                    if (QuestItems.CopyMeshes(child.gameObject, holder.transform, 1f)) parts++;
                    else UnityEngine.Object.Destroy(holder);
                }
                // If no part was copied, the whole model is removed and false is returned, so the
                // caller can build its own fallback.
                if (parts == 0) { UnityEngine.Object.Destroy(model); return false; }

                // Here the bounds are only logged. Unlike FromPrefab, a location copy is never
                // shrunk to 5 m.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                    Plugin.Instance.LoggerGarden($"Scenery location {locationName}: {parts} parts, " +
                        $"{bounds.size.x:F1} x {bounds.size.y:F1} x {bounds.size.z:F1} m");
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden($"Scenery location {locationName} failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies a prefab's meshes over the site at the given scale and lift; anything
        /// larger than 5 m is shrunk to 5 m.
        /// </summary>
        internal static bool FromPrefab(GameObject root, string prefabName, float scale, Vector3 lift)
        {
            GameObject prefab = FindPrefab(prefabName);
            if (!prefab) return false;

            // The holder is named "model " plus the prefab name, and Mound relies on that name to
            // find its pile again.
            var model = new GameObject("model " + prefabName);
            model.transform.SetParent(root.transform, false);
            // lift is the holder's local offset under root, in metres.
            model.transform.localPosition = lift;
            // scale is passed to CopyMeshes. The holder itself stays at scale 1 unless the size
            // check below shrinks it.
            if (!QuestItems.CopyMeshes(prefab, model.transform, scale))
            {
                UnityEngine.Object.Destroy(model);
                return false;
            }

            // Particle renderers are left out, so effect volumes do not inflate the measured size.
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (renderers.Length > 0)
            {
                // The bounds start from the first renderer instead of an empty Bounds, which would
                // always include the world origin and give a huge size.
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                Plugin.Instance.LoggerGarden($"Scenery prefab {prefabName}: " +
                    $"{bounds.size.x:F1} x {bounds.size.y:F1} x {bounds.size.z:F1} m (scale {scale})");
                // Sizes are in world metres. A model whose largest side is 10 m is scaled by 5 /
                // 10 = 0.5, so that side becomes 5 m. Anything up to 5 m is left as it is.
                if (largest > 5f)
                {
                    model.transform.localScale *= 5f / largest;
                    Plugin.Instance.LoggerGarden($"Scenery prefab {prefabName} was {largest:F1} m: scaled down to 5 m.");
                }
            }
            return true;
        }

        /// <summary>A small point light over the site.</summary>
        internal static void Glow(GameObject root, Color color, Vector3 at,
                                  float range = 3.2f, float intensity = 0.55f)
        {
            // A point light with no shadows at a local offset under root. The defaults give a 3.2
            // m reach at intensity 0.55.
            var go = new GameObject("glow");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = at;
            var lamp = go.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.shadows = LightShadows.None;
        }

        /// <summary>A warm light and a small beacon that make a site stand out.</summary>
        internal static void Aglow(GameObject root)
        {
            // The light and the beacon share one warm colour. The light sits 0.9 m up with a 6 m
            // range, and the beam is 2.5 m tall at 0.45 strength.
            Glow(root, new Color(1f, 0.82f, 0.45f), new Vector3(0f, 0.9f, 0f), 6f, 0.8f);
            Beacon(root, new Color(1f, 0.82f, 0.45f), 2.5f, 6f, 0.45f);
        }

        /// <summary>
        /// Gives the hide a copy of the torn mesh and fades its colours.
        /// </summary>
        internal static void Tatter(GameObject holder)
        {
            // The torn mesh is fetched once. A fresh copy of it is then given to every mesh filter
            // under holder that already has a mesh, and filters without a mesh are skipped.
            Mesh torn = GardenVisual.MeshOf("tornhide");
            foreach (MeshFilter mf in holder.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                // The shared mesh is copied rather than changed.
                var mesh = UnityEngine.Object.Instantiate(torn);
                mesh.name = "hide01 torn";
                // Normals and tangents are recomputed on the copy, so lighting and normal maps
                // follow the torn shape.
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mf.sharedMesh = mesh;
                foreach (MeshRenderer r in mf.GetComponents<MeshRenderer>())
                {
                    // Every material is copied before it is tinted, so other objects using the
                    // same materials keep their colours. Empty slots are passed through. The
                    // colour moves 35% towards grey-brown, so pure white becomes about (0.83,
                    // 0.81, 0.80).
                    r.sharedMaterials = r.sharedMaterials.Select(m =>
                    {
                        if (!m) return m;
                        var tinted = new Material(m);
                        if (tinted.HasProperty("_Color"))
                            tinted.SetColor("_Color", Color.Lerp(tinted.GetColor("_Color"),
                                new Color(0.5f, 0.45f, 0.42f), 0.35f));
                        return tinted;
                    }).ToArray();
                }
            }
        }

        /// <summary>
        /// One named child of a building piece (its "broken" or "worn" state, say), copied
        /// over the site.  With a fit the piece is scaled to that size; else anything
        /// larger than 5 m is shrunk to 5 m.
        /// </summary>
        private static GameObject PieceState(GameObject root, string prefabName, string state,
                                             Vector3 pos, Vector3 euler, float fit = 0f)
        {
            // Null stands for failure throughout this method. The home case in Build counts the
            // non-null results and adds a pile when too few pieces came out.
            GameObject prefab = FindPrefab(prefabName);
            if (!prefab) return null;

            Transform source = null;
            // Only direct children are searched, without regard to case, and the first match is
            // taken. For example, "WornBroken" matches a child named "wornbroken".
            foreach (Transform child in prefab.transform)
            {
                if (string.Equals(child.name, state, StringComparison.OrdinalIgnoreCase))
                {
                    source = child;
                    break;
                }
            }
            if (source == null)
            {
                Plugin.Instance.LoggerGarden($"Scenery piece {prefabName}: no child '{state}'");
                return null;
            }

            var piece = new GameObject("piece " + prefabName + " " + state);
            piece.transform.SetParent(root.transform, false);
            // Meshes are copied at scale 1 from the chosen state's subtree only, so the piece's
            // other states are left out.
            if (!QuestItems.CopyMeshes(source.gameObject, piece.transform, 1f))
            {
                UnityEngine.Object.Destroy(piece);
                Plugin.Instance.LoggerGarden($"Scenery piece {prefabName}/{state}: no meshes");
                return null;
            }
            // Position and rotation are reset before measuring. pos and euler are applied only
            // after scaling, so the axis-aligned bounds are read from an unrotated piece.
            piece.transform.localPosition = Vector3.zero;
            piece.transform.localRotation = Quaternion.identity;

            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                Plugin.Instance.LoggerGarden($"Scenery piece {prefabName}/{state}: " +
                    $"{bounds.size.x:F2} x {bounds.size.y:F2} x {bounds.size.z:F2} m");
                // With a fit, the largest side is scaled to exactly fit, up or down; for example,
                // a 2 m branch with fit 1.5 gets scale 0.75. Without a fit, only pieces over 5 m
                // shrink. The 0.01 m floor keeps a nearly empty piece from being blown up by a
                // huge factor.
                if (fit > 0f && largest > 0.01f)
                    piece.transform.localScale = Vector3.one * (fit / largest);
                else if (largest > 5f)
                    piece.transform.localScale = Vector3.one * (5f / largest);
            }

            piece.transform.localPosition = pos;
            piece.transform.localEulerAngles = euler;
            return piece;
        }

        /// <summary>
        /// The game's ribcage, laid down flat if it stands upright, scaled to the fit and
        /// set on the ground at the given spot.
        /// </summary>
        private static GameObject Ribs(GameObject root, float fit, Vector3 at, float yaw, float lift = 0f)
        {
            // Returns the holder, or null when the prefab is missing or yields no meshes. Build
            // tests for null and scatters capsule bones instead.
            GameObject prefab = FindPrefab("skeleton_ribcage");
            if (!prefab) return null;

            var holder = new GameObject("ribcage");
            // Returns the combined world bounds of the holder's non-particle renderers. It is read
            // again after each change of rotation and scale below, because axis-aligned bounds
            // change with both.
            Bounds Measure()
            {
                Renderer[] renderers = holder.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                return bounds;
            }
            holder.transform.SetParent(root.transform, false);
            // Meshes are copied into holder at scale 1, and the final size is set by fit instead.
            if (!QuestItems.CopyMeshes(prefab, holder.transform, 1f))
            {
                UnityEngine.Object.Destroy(holder);
                return null;
            }
            holder.transform.localPosition = Vector3.zero;

            Vector3 size = Measure().size;
            Plugin.Instance.LoggerGarden($"Scenery ribcage: {size.x:F2} x {size.y:F2} x {size.z:F2} m");
            // A ribcage taller than 1.1 times its longest flat side is standing up, and is pitched
            // -90 degrees to lie down. For example, a size of 0.5 x 1.2 x 0.6 gives 1.2 > 0.66, so
            // it is laid flat.
            float pitch = size.y > Mathf.Max(size.x, size.z) * 1.1f ? -90f : 0f;
            holder.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);

            // Measured again after turning, because the pitch swaps which axis is the largest.
            Vector3 turned = Measure().size;
            float largest = Mathf.Max(turned.x, turned.y, turned.z);
            // fit is the wanted length of the largest side. For example, a turned size of 0.9 m
            // with fit 1.47 gives a scale of about 1.63.
            if (largest > 0.01f) holder.transform.localScale = Vector3.one * (fit / largest);

            // The final bounds place the cage: its centre goes over at, and its lowest point goes
            // TraceLift plus lift above the root's height.
            Bounds placed = Measure();
            Vector3 origin = root.transform.position;
            // Adding the difference to the current world position moves the bounds themselves onto
            // the target, whatever offset the meshes have from holder's pivot.
            holder.transform.position += new Vector3(
                origin.x + at.x - placed.center.x,
                origin.y + TraceLift + lift - placed.min.y,
                origin.z + at.z - placed.center.z);
            return holder;
        }

        // ------------------------------------------------------------------ paw prints

        private static readonly Color PawGlow = new Color(1f, 0.82f, 0.45f);

        /// <summary>Paw print meshes and materials, shared by every print.</summary>
        private static UnityEngine.Mesh pawMesh;
        private static Material pawMaterial;

        /// <summary>
        /// Each mesh and material is made on first request and then shared by every print, so a
        /// trail adds no new meshes or materials after the first.
        /// </summary>
        private static UnityEngine.Mesh pawRimMesh;
        private static Material pawRimMaterial;

        /// <summary>
        /// Builds the print once, as triangle fans flat in the xz plane at y 0, about one unit
        /// across before each print's own scale. Later calls return the cached mesh.
        /// </summary>
        private static UnityEngine.Mesh PawMesh()
        {
            if (pawMesh != null) return pawMesh;

            // Closed silhouette: an oval pad and four toes fanned ahead of it.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Adds one ellipse with radii rx and rz, turned by rot radians about its centre, as a
            // fan: a centre vertex, then sides rim vertices, then sides triangles.
            void Blob(float cx, float cz, float rx, float rz, float rot, int sides)
            {
                int start = verts.Count;
                verts.Add(new Vector3(cx, 0f, cz));
                // s and n are the cosine and sine of rot, and each rim point is rotated by them
                // about the blob's centre.
                float s = Mathf.Cos(rot), n = Mathf.Sin(rot);
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2f / sides;
                    float x = Mathf.Cos(a) * rx, z = Mathf.Sin(a) * rz;
                    verts.Add(new Vector3(cx + x * s - z * n, 0f, cz + x * n + z * s));
                }
                for (int i = 0; i < sides; i++)
                {
                    // The winding order is centre, next rim vertex, current rim vertex. This is
                    // clockwise seen from above, which is front-facing in Unity, so the print
                    // shows to a camera looking down.
                    tris.Add(start);
                    tris.Add(start + 1 + (i + 1) % sides);
                    tris.Add(start + 1 + i);
                }
            }
            // The pad is a 7-sided ellipse 0.68 wide and 0.56 deep, centred 0.18 behind the
            // origin.
            Blob(0f, -0.18f, 0.34f, 0.28f, 0f, 7);
            // Four 6-sided toes ahead of the pad. The outer pair sits lower and is angled further
            // out than the middle pair, mirrored in x.
            Blob(-0.40f, 0.2f, 0.11f, 0.17f, 0.45f, 6);
            Blob(-0.14f, 0.4f, 0.11f, 0.18f, 0.15f, 6);
            Blob(0.14f, 0.4f, 0.11f, 0.18f, -0.15f, 6);
            Blob(0.40f, 0.2f, 0.11f, 0.17f, -0.45f, 6);

            pawMesh = new UnityEngine.Mesh { name = "IT paw" };
            pawMesh.SetVertices(verts);
            pawMesh.SetTriangles(tris, 0);
            pawMesh.RecalculateNormals();
            pawMesh.RecalculateBounds();
            return pawMesh;
        }

        // The print's glowing rim: a flat band around the pad and each toe.
        private static UnityEngine.Mesh PawRimMesh()
        {
            // Same five ellipses as PawMesh, so each band traces the edge of the pad or of one
            // toe.
            if (pawRimMesh != null) return pawRimMesh;

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Adds a closed band between an inner ellipse with the fill's radii and an outer
            // ellipse 0.12 wider, so the rim starts at the print's edge and runs outward.
            void Band(float cx, float cz, float rx, float rz, float rot, int n)
            {
                int start = verts.Count;
                float s = Mathf.Cos(rot), c = Mathf.Sin(rot);
                // an inner and an outer ring, joined into a band
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    for (int k = 0; k < 2; k++)
                    {
                        float x = Mathf.Cos(a) * (rx + k * 0.12f), z = Mathf.Sin(a) * (rz + k * 0.12f);
                        verts.Add(new Vector3(cx + x * s - z * c, 0f, cz + x * c + z * s));
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    // Each angle step adds a pair of vertices at start + 2i, inner then outer. The
                    // modulo joins the last step back to the first, which closes the band.
                    int a = start + i * 2, b2 = start + (i + 1) % n * 2;
                    // Two triangles per step make one quad of the band, wound clockwise from above
                    // like the fill so both face up.
                    tris.Add(a);
                    tris.Add(b2 + 1);
                    tris.Add(a + 1);
                    tris.Add(a);
                    tris.Add(b2);
                    tris.Add(b2 + 1);
                }
            }
            Band(0f, -0.18f, 0.34f, 0.28f, 0f, 14);
            Band(-0.40f, 0.2f, 0.11f, 0.17f, 0.45f, 10);
            Band(-0.14f, 0.4f, 0.11f, 0.18f, 0.15f, 10);
            Band(0.14f, 0.4f, 0.11f, 0.18f, -0.15f, 10);
            Band(0.40f, 0.2f, 0.11f, 0.17f, -0.45f, 10);
            pawRimMesh = new UnityEngine.Mesh { name = "IT paw rim" };
            pawRimMesh.SetVertices(verts);
            pawRimMesh.SetTriangles(tris, 0);
            pawRimMesh.RecalculateNormals();
            pawRimMesh.RecalculateBounds();
            return pawRimMesh;
        }

        /// <summary>
        /// The rim uses the unlit sprite shader in the warm glow colour, so it reads bright
        /// whatever the scene lighting.
        /// </summary>
        private static Material PawRimMaterial()
        {
            if (pawRimMaterial == null)
                pawRimMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    color = PawGlow
                };
            return pawRimMaterial;
        }

        /// <summary>
        /// Dark brown and opaque on the same unlit shader. It is made once and shared by every
        /// print.
        /// </summary>
        private static Material PawMaterial()
        {
            if (pawMaterial == null)
                pawMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    color = new Color(0.27f, 0.17f, 0.095f, 1f)
                };
            return pawMaterial;
        }

        /// <summary>
        /// Moves a model so the bottom of its meshes sits on the ground, unless that is
        /// hardly any move or one of 3 m and more.
        /// </summary>
        internal static void RestOnGround(Transform t, float groundY)
        {
            // Particle, trail and line renderers are left out, so only solid meshes decide where
            // the bottom is.
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                .ToArray();
            if (renderers.Length == 0) return;
            Bounds b = renderers[0].bounds;
            foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
            // drop is how far to move up (positive) or down (negative) so the lowest bound meets
            // groundY. For example, with the bottom at 10.4 and the ground at 10.0, drop is -0.4
            // and the model sinks 0.4 m. Moves of 2 cm or less, or of 3 m or more, are skipped.
            float drop = groundY - b.min.y;
            if (Mathf.Abs(drop) > 0.02f && Mathf.Abs(drop) < 3f) t.position += Vector3.up * drop;
        }

        // A soft ball and a vertical beam, both white so the colour stays the script's. Made
        // once: textures do not free themselves.
        private static Texture2D haloTex;
        private static Texture2D beamTex;
        private static UnityEngine.Mesh clothMesh;
        /// <summary>
        /// clothMat is made on the first Cloth call and shared by every banner after it.
        /// </summary>
        private static Material clothMat;

        // ------------------------------------------------------------------ banner

        private static Texture2D BannerTexture()
        {
            // 128 by 192 pixels with mipmaps. Clamp wrapping keeps the opposite edges from
            // bleeding into each other on the cloth.
            var tex = new Texture2D(128, 192, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;                 // 0 at the left edge
                    float v = 1f - y / 191f;            // 0 at the top
                    // weave is a checker of 2-pixel squares, with alternate squares darkened to
                    // 90%.
                    float weave = (x / 2 + y / 2) % 2 == 0 ? 1f : 0.9f;
                    // grain combines a broad noise and a fine noise, ranging from about 0.82 to
                    // 1.24.
                    float grain = 0.82f + 0.3f * Mathf.PerlinNoise(x * 0.05f, y * 0.05f) +
                                  0.12f * Mathf.PerlinNoise(x * 0.22f, y * 0.22f);
                    // Where slow noise passes 0.68, a patch is darkened to 72%.
                    float stain = Mathf.PerlinNoise(x * 0.035f + 9f, y * 0.035f + 9f) > 0.68f ? 0.72f : 1f;
                    // (1 - v)^3 is 1 at v = 0 and 0 at v = 1, so up to 35% darkening lands on the
                    // v = 0 rows. At v = 0.5 the factor is at least 1 - 0.35 * 0.125, about 0.956.
                    float fray = 1f - 0.35f * Mathf.Pow(1f - v, 3f) * Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                    float shade = weave * grain * stain * fray;
                    var col = new Color(0.66f * shade, 0.07f * shade, 0.06f * shade, 1f);

                    // The border takes the outer 7.5% on each side and thin bands at both v ends.
                    // The seams are narrow dark lines just inside the side borders and near v =
                    // 0.94.
                    bool border = u < 0.075f || u > 0.925f || v > 0.965f || v < 0.03f;
                    bool seam = (u > 0.105f && u < 0.12f) || (u > 0.88f && u < 0.895f) ||
                                (v > 0.935f && v < 0.95f);
                    if (border) col = new Color(0.82f * shade, 0.62f * shade, 0.2f * shade, 1f);
                    else if (seam) col = new Color(0.2f * shade, 0.03f * shade, 0.03f * shade, 1f);

                    // The emblem: a ring with a cross inside it and a short slash.
                    float dx = (u - 0.5f) * 128f;
                    // dx and dy are pixel offsets from the texture centre, so the ring is round in
                    // pixels: radius 30, half-width 2.6.
                    float dy = (v - 0.5f) * 192f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    bool ring = Mathf.Abs(r - 30f) < 2.6f;
                    // These are the distances from the lines dx = dy and dx = -dy. Dividing by
                    // 1.414 (the square root of 2) turns the raw difference into a perpendicular
                    // distance.
                    float diagonal = Mathf.Abs(dx - dy) / 1.414f;
                    float antiDiagonal = Mathf.Abs(dx + dy) / 1.414f;
                    // The cross is the two diagonals inside radius 27, plus a solid disc within
                    // radius 6 at the centre.
                    bool cross = ((diagonal < 2.2f || antiDiagonal < 2.2f) && r < 27f) || r < 6f;
                    bool slash = Mathf.Abs(dx - dy) < 1.5f && r > 15f && r < 17f;
                    if (ring || cross)
                        col = new Color(0.9f * shade, 0.84f * shade, 0.7f * shade, 1f);
                    if (slash)
                        col = new Color(0.9f * shade, 0.84f * shade, 0.7f * shade, 1f);
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A 27 by 15 vertex grid: i runs from the top edge to the hem and k across the width. The
        /// vertices are then listed a second time to carry the back face.
        /// </summary>
        private static Mesh BuildClothMesh(float w, float h)
        {
            var verts = new List<Vector3>();
            var uv = new List<Vector2>();
            for (int i = 0; i <= 26; i++)
                for (int k = 0; k <= 14; k++)
                {
                    float v = k / 14f, u = i / 26f;          // v: across, u: top -> hem
                    float curve = 0.30f * h * (1f - Mathf.Abs(2f * v - 1f)); // hangs in the middle
                    float tear = u > 0.85f ?                 // the free end tears into tails
                        (Mathf.PerlinNoise(v * 9f, 3f) - 0.4f) * 0.07f * ((u - 0.85f) / 0.15f) : 0f;
                    // At the hem (u = 1) the sides reach -h, while the middle reaches only -0.7h.
                    // For example, h = 1.45 gives -1.45 m at the sides and about -1.02 m in the
                    // middle. tear then moves the last 15% by a few centimetres.
                    var y = -u * (h - curve * u) + tear * h;
                    // The width narrows by 4% between the top and the hem.
                    var x = (v - 0.5f) * w * (1f - 0.04f * u);
                    // Two sine ripples move the cloth in z. Their size grows from a factor of 0.3
                    // at the top to 1.3 at the hem, so the free end billows most.
                    var z = (0.035f * Mathf.Sin(u * 7f + v * 4f) + 0.025f * Mathf.Sin(v * 11f + u * 3f)) * (0.3f + u);
                    verts.Add(new Vector3(x, y, z));
                    uv.Add(new Vector2(v, 1f - u));
                }
            // Listing the vertices twice, instead of sharing them, gives each face its own
            // recalculated normals. The front normals and the back normals then point opposite
            // ways instead of cancelling out.
            var vs = new List<Vector3>(verts); vs.AddRange(verts);
            var txs = new List<Vector2>(uv); txs.AddRange(uv);
            var tris = new List<int>();
            int row = 15, off = verts.Count;
            for (int i = 0; i < 26; i++) for (int k = 0; k < 14; k++)
                {
                    // a, b, c and d are the corners of one grid cell: b is one step across, c is
                    // one step towards the hem, and d is diagonal from a. The back face uses the
                    // same corners wound in reverse.
                    int a = i * row + k, b = a + 1, c = a + row, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c);
                    tris.Add(off + a); tris.Add(off + c); tris.Add(off + b); // back face
                    tris.Add(off + b); tris.Add(off + c); tris.Add(off + d);
                }
            var mesh = new Mesh { name = "IT cloth" };
            mesh.SetVertices(vs); mesh.SetUVs(0, txs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a new mesh for each banner, sized by w and h, and shares one textured material
        /// across all of them.
        /// </summary>
        internal static GameObject Cloth(GameObject root, Vector3 at, float w, float h)
        {
            // The material and its painted texture are made only on the first call.
            if (clothMat == null)
            {
                clothMat = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"))
                {
                    mainTexture = BannerTexture(), color = Color.white
                };
                // Low gloss and no metal keep the fabric matte. Each setting is skipped when the
                // shader has no such property.
                if (clothMat.HasProperty("_Glossiness")) clothMat.SetFloat("_Glossiness", 0.03f);
                if (clothMat.HasProperty("_Metallic")) clothMat.SetFloat("_Metallic", 0f);
            }
            var go = new GameObject("cloth");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>().sharedMesh = BuildClothMesh(w, h);
            go.AddComponent<MeshRenderer>().sharedMaterial = clothMat;
            return go;
        }

        /// <summary>
        /// A war banner built from primitives under one holder. Because every part and the cloth
        /// are children of holder, scale enlarges them all together.
        /// </summary>
        internal static void Banner(GameObject root, Vector3 at, float scale)
        {
            var holder = new GameObject("war banner");
            holder.transform.SetParent(root.transform, false);
            holder.transform.localPosition = at;
            holder.transform.localScale = Vector3.one * scale;

            // A dark staff and yoke, iron finials, gold braid and tips.
            var staff = new Color(0.2f, 0.13f, 0.08f);
            var iron  = new Color(0.16f, 0.16f, 0.17f);
            var gold  = new Color(0.7f, 0.55f, 0.2f);
            // Unity's cylinder is 2 units tall at scale 1, so a y scale of 1.15 centred at 1.15
            // makes the staff run from the ground to 2.3.
            Part(holder, PrimitiveType.Cylinder, new Vector3(0f, 1.15f, 0f),
                 new Vector3(0.07f, 1.15f, 0.07f), Vector3.zero, staff);
            // The yoke is a cylinder rolled 90 degrees to lie along x. It is 1.12 long and centred
            // at 2.02, so its ends sit near ±0.56, right where the iron finials are.
            Part(holder, PrimitiveType.Cylinder, new Vector3(0f, 2.02f, 0f),
                 new Vector3(0.05f, 0.56f, 0.05f), new Vector3(0f, 0f, 90f), staff);
            Part(holder, PrimitiveType.Sphere, new Vector3(-0.58f, 2.02f, 0f),
                 new Vector3(0.09f, 0.09f, 0.09f), Vector3.zero, iron);
            Part(holder, PrimitiveType.Sphere, new Vector3(0.58f, 2.02f, 0f),
                 new Vector3(0.09f, 0.09f, 0.09f), Vector3.zero, iron);
            // The top finial sits over the staff's tip at 2.3, with a thin iron spike rising from
            // it.
            Part(holder, PrimitiveType.Sphere, new Vector3(0f, 2.34f, 0f),
                 new Vector3(0.11f, 0.11f, 0.11f), Vector3.zero, iron);
            Part(holder, PrimitiveType.Cylinder, new Vector3(0f, 2.50f, 0f),
                 new Vector3(0.025f, 0.14f, 0.025f), Vector3.zero, iron);
            // A flat gold collar 5 cm thick round the staff, just below the top finial.
            Part(holder, PrimitiveType.Cylinder, new Vector3(0f, 2.20f, 0f),
                 new Vector3(0.09f, 0.025f, 0.09f), Vector3.zero, gold);
            for (int s = -1; s <= 1; s += 2) // two gold tips hanging from the yoke
            {
                Part(holder, PrimitiveType.Cylinder, new Vector3(s * 0.5f, 1.93f, 0f),
                     new Vector3(0.015f, 0.09f, 0.015f), Vector3.zero, gold);
                Part(holder, PrimitiveType.Sphere, new Vector3(s * 0.5f, 1.82f, 0f),
                     new Vector3(0.045f, 0.06f, 0.045f), Vector3.zero, gold);
            }

            // The cloth hangs from the yoke, held just off the staff.
            Cloth(holder, new Vector3(0f, 2f, 0.045f), 0.95f, 1.45f);
        }
        /// <summary>
        /// Adds a pulsing beacon under root: two crossed beam quads, three halo quads facing
        /// different axes, and a point light. All of them are handed to the QuestBeacon component
        /// added to root. height sets the beam's length and range sets the light's reach. strength
        /// scales both the quads' alpha and the light's intensity.
        /// </summary>
        internal static void Beacon(GameObject root, Color color, float height, float range,
                                    float strength = 1f)
        {
            // Both textures are made on the first call only, and every later beacon reuses them.
            if (haloTex == null)
            {
                haloTex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp
                };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // d is 0 at the centre and 1 at the middle of each edge. Squaring 1 - d
                        // softens the falloff, so alpha is 0.25 halfway out.
                        float d = Vector2.Distance(new Vector2(x, y),
                                  new Vector2(31.5f, 31.5f)) / 31.5f;
                        float a = Mathf.Clamp01(1f - d);
                        haloTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(a, 2f)));
                    }
                haloTex.Apply();

                beamTex = new Texture2D(16, 128, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp
                };
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 16; x++)
                    {
                        float across = Mathf.Abs(x / 15f * 2f - 1f);   // 1 at the edge
                        float up = y / 127f;                           // 0 at the ground
                        // col narrows the beam towards its middle line. At across = 0.5 the value
                        // is 0.5^1.6, about 0.33.
                        float col = Mathf.Pow(Mathf.Clamp01(1f - across), 1.6f);
                        // fade dims the beam with height. The bottom 4% also ramps up from 0, so
                        // there is no hard line at the ground; at up = 0.02 the factor is about
                        // 0.49.
                        float fade = Mathf.Pow(1f - up, 1.2f) * (up < 0.04f ? up / 0.04f : 1f);
                        beamTex.SetPixel(x, y, new Color(1, 1, 1, col * fade));
                    }
                beamTex.Apply();
            }

            // Only unlit shaders are tried here, so the quads glow in their own colour whatever
            // the scene lighting.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null) return; // no unlit shader found: skip the glow

            // One script pulses every part of the beacon together.
            var pulse = root.AddComponent<QuestBeacon>();
            // Each beacon gets its own random phase between 0 and 6.
            pulse.Phase = UnityEngine.Random.value * 6f;

            var holder = new GameObject("beacon up");
            // Each quad gets a material of its own. That material is registered with the pulse
            // component together with its starting colour, so beacons never share a material.
            GameObject Quad(Texture2D tex, Vector3 at, Vector3 euler, Vector3 scale, float alpha)
            {
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.DestroyImmediate(q.GetComponent<Collider>());
                q.transform.SetParent(holder.transform, false);
                q.transform.localPosition = at;
                q.transform.localEulerAngles = euler;
                q.transform.localScale = scale;
                var m = new Material(shader) { mainTexture = tex, color = new Color(color.r, color.g, color.b, alpha) };
                q.GetComponent<Renderer>().sharedMaterial = m;
                pulse.Add(m, m.color);
                return q;
            }
            holder.transform.SetParent(root.transform, false);
            // The pulse is given the holder's transform here, and the light and its base intensity
            // further down.
            pulse.Up = holder.transform;

            // The beam: two crossed upright planes, brightest at the base and fading overhead.
            for (int a = 0; a < 2; a++)
                Quad(beamTex, new Vector3(0f, height * 0.5f, 0f), new Vector3(0f, a * 90f, 0f),
                     new Vector3(1.1f, height, 1f), 0.55f * strength);
            // The halo: a big soft ball at the base, so the ground reads even from afar.
            for (int a = 0; a < 3; a++)
                Quad(haloTex, new Vector3(0f, 0.55f, 0f), new Vector3(a == 2 ? 90f : 0f,
                     a == 1 ? 90f : 0f, 0f), new Vector3(2.4f, 2.4f, 1f), 0.7f * strength);

            // The light sits 0.9 m up inside the holder. Its intensity, 2.2 times strength, is
            // also handed to the pulse as its base value.
            var lightGo = new GameObject("beacon light");
            lightGo.transform.SetParent(holder.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            var lamp = lightGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = 2.2f * strength;
            pulse.Base = 2.2f * strength;
            lamp.shadows = LightShadows.None;
            pulse.Lamp = lamp;
        }

        /// <summary>
        /// The game's own blood-hit effect, laid down at random spots.  Its splash, skin
        /// flakes and splat decals are dropped, as are its scripts, sounds and lights, and
        /// its particles are played once more without looping.
        /// </summary>
        private static bool BloodVfx(GameObject root, float radius, int count)
        {
            // Returns true only if at least one particle system was restarted across all the
            // copies. It returns false when the scene or the prefab is missing.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene ? scene.GetPrefab("vfx_BloodHit") : null;
            if (!prefab) return false;

            bool reached = false;
            for (int i = 0; i < count; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * radius;
                GameObject go;
                // The same net view guard as for the stag, except that here the flag is set back
                // to false in finally.
                ZNetView.m_forceDisableInit = true;
                try { go = UnityEngine.Object.Instantiate(prefab, root.transform); }
                finally { ZNetView.m_forceDisableInit = false; }

                // Placed 6 cm above root and pitched -90 degrees with a random yaw, so the
                // effect's forward axis points straight up.
                go.transform.localPosition = new Vector3(off.x, 0.06f, off.y);
                go.transform.localRotation = Quaternion.Euler(-90f,
                    UnityEngine.Random.Range(0f, 360f), 0f);

                // Collected first, then destroyed, so the hierarchy does not change while
                // it is walked.
                foreach (Transform child in go.GetComponentsInChildren<Transform>(true)
                    .Where(x => x != go.transform &&
                                (x.name.StartsWith("wetsplsh") || x.name.StartsWith("skinflakes") ||
                                 x.name.StartsWith("blob_splat")))
                    .ToArray())
                    UnityEngine.Object.Destroy(child.gameObject);
                // Scripts, audio sources and lights are collected into an array before destroying,
                // like the children above. Audio sources are matched by type name.
                foreach (Component c in go.GetComponentsInChildren<Component>(true)
                    .Where(x => x is MonoBehaviour || x.GetType().Name == "AudioSource" || x is Light)
                    .ToArray())
                    UnityEngine.Object.Destroy(c);

                // With no loop and no stop action, each system plays once and its object stays in
                // place after the particles end.
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = false;
                    main.stopAction = ParticleSystemStopAction.None;
                    ps.Clear();
                    ps.Play();
                    reached = true;
                }

                // The DrarinorBloodReplay component is added after the effect's own MonoBehaviours are
                // removed, so it is not caught by that sweep.
                go.AddComponent<DrarinorBloodReplay>();
            }
            // true only when some copy had at least one particle system to replay.
            return reached;
        }

        // Tints every material and light under root.
        internal static void Tint(GameObject root, Color tint, Color emission)
        {
            // Particle renderers are skipped. Every other material is copied, its colour moved 70%
            // towards tint and its emission set outright, while lights are moved 60% towards tint.
            // For example, white with tint (0.45, 0.7, 0.25) becomes about (0.62, 0.79, 0.48).
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                r.sharedMaterials = r.sharedMaterials.Select(m =>
                {
                    if (!m) return m;
                    var x = new Material(m);
                    if (x.HasProperty("_Color"))
                        x.SetColor("_Color", Color.Lerp(x.GetColor("_Color"), tint, 0.7f));
                    if (x.HasProperty("_EmissionColor")) x.SetColor("_EmissionColor", emission);
                    return x;
                }).ToArray();
            }
            foreach (Light l in root.GetComponentsInChildren<Light>(true))
                l.color = Color.Lerp(l.color, tint, 0.6f);
        }

        // ------------------------------------------------------------------ the scenery

        /// <summary>
        /// Builds the scenery for one look at the given spot.  A look ending in "glow" (camp,
        /// home) gets an extra light and beacon.  Whatever fails half way is logged and what
        /// was built stays.
        /// </summary>
        internal static GameObject Build(string look, Vector3 pos)
        {
            // Only these two looks carry the glow suffix. Removing the last four letters turns
            // "campglow" into "camp" and "homeglow" into "home", which then get Aglow at the end.
            // "pawsglow" keeps its name and has its own case.
            bool glow = look == "campglow" || look == "homeglow";
            if (glow) look = look.Substring(0, look.Length - 4);

            // This root is the returned object. Every part below hangs under it, so destroying the
            // root removes the whole site.
            var root = new GameObject("IT quest scenery " + look);
            root.transform.position = pos;
            // QuestScenery stores the look without the glow suffix, and a null look as an empty
            // string. A null look falls to the default case of the switch.
            root.AddComponent<QuestScenery>().Look = look ?? "";

            // Colours for the primitive fallbacks in the cases below.
            var bone = new Color(0.86f, 0.82f, 0.7f);
            var wood = new Color(0.35f, 0.22f, 0.1f);
            var stone = new Color(0.45f, 0.45f, 0.45f);
            var earth = new Color(0.25f, 0.17f, 0.1f);

            // An exception in any case is logged by the catch, and the root keeps whatever was
            // added before it.
            try
            {
                switch (look)
                {
                    case "note":
                        GardenVisual.PlaceModel(root, "scroll", 0.3f,
                            new Vector3(0f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(0f, 0.06f, 0f));
                        Beacon(root, new Color(1f, 0.9f, 0.55f), 3f, 8f, 0.3f);
                        break;

                    case "cultivator":
                        // Each case that uses a prefab tries FromPrefab first and builds
                        // primitives only when it returns false.
                        if (!FromPrefab(root, "Cultivator", 1.3f, new Vector3(0f, 0.3f, 0f)))
                        {
                            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.5f, 0f),
                                 new Vector3(0.05f, 0.7f, 0.05f), new Vector3(70f, 0f, 0f), wood);
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.12f, 0.45f),
                                 new Vector3(0.5f, 0.06f, 0.08f), Vector3.zero, new Color(0.3f, 0.3f, 0.32f));
                        }
                        Glow(root, new Color(0.85f, 0.6f, 0.35f), new Vector3(0f, 0.8f, 0f), 3.5f, 0.5f);
                        Beacon(root, new Color(0.85f, 0.6f, 0.35f), 1.6f, 4f, 0.3f);
                        break;

                    case "tarbook":
                        GardenVisual.PlaceModel(root, "book", 0.2f,
                            new Vector3(-90f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(0f, 0.08f, 0f));
                        Glow(root, new Color(0.95f, 0.72f, 0.4f), new Vector3(0f, 0.6f, 0f), 5f, 0.9f);
                        Beacon(root, new Color(0.95f, 0.72f, 0.4f), 3.2f, 7f, 0.5f);
                        break;

                    case "sapcollector":
                        if (!FromPrefab(root, "piece_sapcollector", 1f, Vector3.zero))
                            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.2f, 0f),
                                 new Vector3(0.3f, 0.4f, 0.3f), Vector3.zero, wood);
                        break;

                    case "caravanwagon":
                    {
                        // The blueprint builds the whole trader camp under root. Only when it
                        // returns null is the error logged and the bare wagon prefab, or a box,
                        // used instead.
                        GameObject wagon = BlueprintLibrary.Instantiate("trader-wagon", root.transform, out string error, null);
                        if (wagon != null)
                        {
                            wagon.transform.localPosition = Vector3.zero;
                            wagon.transform.localRotation = Quaternion.identity;
                            // Centre the wagon itself, not the whole camp, over the spot.
                            Transform cart = wagon.transform.Find("ImmersiveTrader_Board_trader_wagon_destructable");
                            if (cart != null)
                            {
                                Renderer[] renderers = cart.GetComponentsInChildren<Renderer>()
                                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                                if (renderers.Length > 0)
                                {
                                    Bounds bounds = renderers[0].bounds;
                                    foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                                    // The cart's world bounds centre is turned into root's local
                                    // space, and the whole camp is shifted by minus its x and z,
                                    // so the cart lands over the spot. Height is left to
                                    // RestOnGround.
                                    Vector3 centre = root.transform.InverseTransformPoint(bounds.center);
                                    wagon.transform.localPosition = new Vector3(-centre.x, 0f, -centre.z);
                                }
                            }
                            // pos.y is the height of the site as given. RestOnGround moves the
                            // camp only when the gap is between 2 cm and 3 m.
                            RestOnGround(wagon.transform, pos.y);
                            wagon.AddComponent<CrateSettler>();
                        }
                        else
                        {
                            Plugin.Instance.LoggerGarden("Caravan wagon: the camp wagon could not be built (" +
                                error + "), the bare wagon instead.");
                            if (!FromPrefab(root, "trader_wagon_destructable", 1f, Vector3.zero))
                                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.4f, 0f),
                                     new Vector3(1.2f, 0.8f, 2f), Vector3.zero, wood);
                        }
                        break;
                    }

                    case "misttorch":
                    {
                        GameObject torch = TraderNoticeBoard.SpawnVisual("piece_groundtorch_mist", root.transform, 0);
                        if (torch != null)
                        {
                            torch.transform.localPosition = Vector3.zero;
                            torch.transform.localRotation = Quaternion.identity;
                            RestOnGround(torch.transform, pos.y);
                            // Every particle force field on the torch gets a Demister unless it
                            // already has one, so no field ends up with two.
                            foreach (ParticleSystemForceField field in
                                     torch.GetComponentsInChildren<ParticleSystemForceField>(true))
                            {
                                if (!field.GetComponent<Demister>()) field.gameObject.AddComponent<Demister>();
                            }
                        }
                        else if (!FromPrefab(root, "piece_groundtorch_mist", 1f, Vector3.zero))
                        {
                            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.6f, 0f),
                                 new Vector3(0.06f, 0.6f, 0.06f), Vector3.zero, wood);
                        }
                        Glow(root, new Color(0.6f, 0.85f, 1f), new Vector3(0f, 1.4f, 0f), 5f, 0.6f);
                        // CaravanTorch is added whichever torch was built, the primitive stick
                        // included.
                        root.AddComponent<CaravanTorch>();
                        break;
                    }

                    case "beacon":
                        if (!FromPrefab(root, "piece_groundtorch_wood", 1f, Vector3.zero))
                            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.25f, 0f),
                                 new Vector3(0.08f, 0.5f, 0.08f), Vector3.zero, wood);
                        break;

                    case "beaconlit":
                        if (!FromPrefab(root, "piece_bonfire", 1f, Vector3.zero))
                            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.15f, 0f),
                                 new Vector3(0.5f, 0.3f, 0.5f), Vector3.zero, wood);
                        // The fire component is added only when a MeshFilter exists somewhere
                        // under root. It is given three colours, from yellow to dark red.
                        if (root.GetComponentInChildren<MeshFilter>(true))
                            root.AddComponent<ObriNia.Dungeons.SkullFire>().Colours = new[]
                            {
                                new Color(1f, 0.75f, 0.25f), new Color(1f, 0.45f, 0.1f), new Color(0.5f, 0.08f, 0.03f)
                            };
                        Glow(root, new Color(1f, 0.55f, 0.2f), new Vector3(0f, 0.6f, 0f), 3.5f, 0.6f);
                        break;

                    case "runetablet":
                        if (!FromPrefab(root, "RuneStone_Mistlands", 1f, Vector3.zero))
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.3f, 0f),
                                 new Vector3(0.45f, 0.5f, 0.07f), new Vector3(0f, 0f, 8f), stone);
                        Glow(root, new Color(0.55f, 0.75f, 1f), new Vector3(0f, 0.8f, 0f), 4f, 0.55f);
                        Beacon(root, new Color(0.55f, 0.75f, 1f), 1.8f, 5.5f, 0.35f);
                        break;

                    case "stove":
                        // The stove is built from primitives only: a stone drum 1.4 m across and
                        // 1.1 m tall standing on the ground, with a dark opening at its +z edge.
                        Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.55f, 0f),
                             new Vector3(1.4f, 0.55f, 1.4f), Vector3.zero, stone);
                        Part(root, PrimitiveType.Cube, new Vector3(0f, 0.4f, 0.7f),
                             new Vector3(0.6f, 0.5f, 0.3f), Vector3.zero, new Color(0.04f, 0.03f, 0.03f));
                        break;

                    case "stash":
                        // The mound's result is ignored here, so the chest, or the box and lid, is
                        // built either way.
                        Mound(root, new Vector3(0f, -0.1f, 0f), 0.6f, 0.4f);
                        if (!FromPrefab(root, "piece_chest_wood", 1f, new Vector3(0.2f, 0f, 0.1f)))
                        {
                            Part(root, PrimitiveType.Cube, new Vector3(0.2f, 0.3f, 0.1f),
                                 new Vector3(0.9f, 0.55f, 0.6f), new Vector3(0f, 20f, 0f), new Color(0.4f, 0.27f, 0.14f));
                            Part(root, PrimitiveType.Cube, new Vector3(0.2f, 0.62f, 0.1f),
                                 new Vector3(0.95f, 0.12f, 0.65f), new Vector3(0f, 20f, 0f), new Color(0.3f, 0.2f, 0.1f));
                        }
                        Glow(root, new Color(0.6f, 0.9f, 0.4f), new Vector3(0.2f, 0.9f, 0.1f), 4f, 0.5f);
                        break;

                    case "refuse":
                        // A squashed mud pile, or a wide earth sphere when the mound fails. The
                        // ribs, branch and skull that follow are optional, and only the necklace's
                        // result is checked.
                        if (!Mound(root, new Vector3(0f, -0.1f, 0f), 1.1f, 0.55f))
                            Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.2f, 0f),
                                 new Vector3(2.4f, 0.9f, 2.4f), Vector3.zero, earth);
                        // The ribs are scaled to 1.47 m on their largest side and lifted 0.28 m,
                        // with their bottom centred 0.55 m along +x and 0.2 m along -z.
                        Ribs(root, 1.47f, new Vector3(0.55f, 0f, -0.2f), UnityEngine.Random.Range(0f, 360f), 0.28f);
                        FromPrefab(root, "BarkaBranch", 0.5f, new Vector3(-0.5f, 0.4f, 0.3f));
                        FromPrefab(root, "Charred_Skull", 1f, new Vector3(-0.2f, 0.55f, -0.5f));
                        if (FromPrefab(root, "SilverNecklace", 1.3f, new Vector3(0.3f, 0.5f, 0.4f)))
                        {
                            // The necklace's holder is the root's last child, because FromPrefab
                            // has just added it.
                            Transform necklace = root.transform.GetChild(root.transform.childCount - 1);
                            Tint(necklace.gameObject, new Color(0.45f, 0.7f, 0.25f), new Color(0.12f, 0.3f, 0.05f));
                            necklace.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                        }
                        else
                        {
                            Part(root, PrimitiveType.Sphere, new Vector3(0.3f, 0.5f, 0.4f),
                                 new Vector3(0.3f, 0.12f, 0.3f), Vector3.zero, new Color(0.4f, 0.58f, 0.25f));
                        }
                        Glow(root, new Color(0.5f, 0.95f, 0.3f), new Vector3(0.3f, 0.9f, 0.4f), 4f, 0.7f);
                        Beacon(root, new Color(0.5f, 0.95f, 0.3f), 1.6f, 4.5f, 0.32f);
                        break;

                    case "diarystone":
                        GardenVisual.PlaceModel(root, "book", 0.28f,
                            new Vector3(90f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(0f, 0.18f, 0f));
                        Glow(root, new Color(0.95f, 0.85f, 0.55f), new Vector3(0f, 0.7f, 0f), 4f, 0.6f);
                        Beacon(root, new Color(0.95f, 0.85f, 0.55f), 2.2f, 6f, 0.35f);
                        break;

                    case "tombstone":
                        if (!FromPrefab(root, "Player_tombstone", 1f, Vector3.zero))
                        {
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f),
                                 new Vector3(0.8f, 1f, 0.2f), Vector3.zero, stone);
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.05f, 0.2f),
                                 new Vector3(1.2f, 0.1f, 1.2f), Vector3.zero, earth);
                        }
                        Glow(root, new Color(0.6f, 0.8f, 0.7f), new Vector3(0f, 1f, 0.3f), 4f, 0.5f);
                        break;

                    case "tablet":
                        if (!FromPrefab(root, "RuneStone_Bonemass", 1f, Vector3.zero))
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 1f, 0f),
                                 new Vector3(1.1f, 2f, 0.3f), new Vector3(0f, 0f, 3f), stone);
                        Glow(root, new Color(0.55f, 0.95f, 0.6f), new Vector3(0f, 1.6f, 0.5f), 5f, 0.8f);
                        break;

                    case "deer":
                        // The fallback is a capsule rolled 90 degrees onto its side, 2.2 m long at
                        // a y scale of 1.1.
                        if (!DeerCorpse(root))
                            Part(root, PrimitiveType.Capsule, new Vector3(0f, 0.5f, 0f),
                                 new Vector3(0.7f, 1.1f, 0.7f), new Vector3(0f, 0f, 90f), new Color(0.4f, 0.28f, 0.16f));
                        QuestBlood.Lay(root);
                        break;

                    case "satchel":
                        GardenVisual.PlaceModel(root, "satchel", 0.34f,
                            new Vector3(-78f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(0f, 0.17f, 0f));
                        Glow(root, new Color(0.8f, 0.55f, 0.28f), new Vector3(0f, 0.4f, 0f), 3f, 0.5f);
                        Beacon(root, new Color(0.8f, 0.55f, 0.28f), 1.4f, 4f, 0.3f);
                        break;

                    case "sign":
                        GardenVisual.PlaceModel(root, "clansign", 0.5625f,
                            new Vector3(-90f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(0f, 0.06f, 0f));
                        Beacon(root, new Color(0.62f, 0.34f, 1f), 2.2f, 7f, 0.7f);
                        break;

                    case "hide":
                        if (FromPrefab(root, "TrollHide", 1f, new Vector3(0f, 0.08f, 0f)))
                        {
                            Tatter(root.transform.GetChild(root.transform.childCount - 1).gameObject);
                        }
                        else
                        {
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.05f, 0f),
                                 new Vector3(1.1f, 0.05f, 0.8f), new Vector3(0f, 25f, 0f), new Color(0.5f, 0.38f, 0.25f));
                            Part(root, PrimitiveType.Cube, new Vector3(0.3f, 0.1f, 0.2f),
                                 new Vector3(0.5f, 0.06f, 0.4f), new Vector3(0f, -30f, 5f), new Color(0.45f, 0.33f, 0.2f));
                        }
                        Glow(root, new Color(0.45f, 0.7f, 1f), new Vector3(0f, 0.6f, 0f), 4f, 0.6f);
                        Beacon(root, new Color(0.45f, 0.7f, 1f), 2.4f, 6f, 0.5f);
                        break;

                    case "toy":
                        if (!FromPrefab(root, "GoblinTotem", 1.4f, new Vector3(0f, 0.2f, 0f)))
                        {
                            Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.12f, 0f),
                                 new Vector3(0.3f, 0.22f, 0.3f), Vector3.zero, new Color(0.55f, 0.3f, 0.3f));
                            Part(root, PrimitiveType.Sphere, new Vector3(0.12f, 0.2f, 0.05f),
                                 new Vector3(0.15f, 0.15f, 0.15f), Vector3.zero, new Color(0.5f, 0.28f, 0.28f));
                        }
                        Glow(root, new Color(1f, 0.82f, 0.45f), new Vector3(0f, 0.7f, 0f), 5f, 0.8f);
                        Beacon(root, new Color(1f, 0.82f, 0.45f), 2f, 5f, 0.4f);
                        break;

                    case "home":
                    {
                        // The ruins of a house: broken walls, floor, beams and poles strewn
                        // around, some mossy, some charred.
                        var rnd = new System.Random(UnityEngine.Random.Range(0, 99999));
                        // The generator is seeded from Unity's random state, so each home gets its
                        // own layout. F maps its draws into the range min to max.
                        float F(float min, float max) => min + (float)rnd.NextDouble() * (max - min);
                        // Spot lies within 1.1 m of the centre on x and z, and between 0.12 m down
                        // and 0.32 m up. Tilt gives a random yaw and up to ±most degrees on x and
                        // z.
                        Vector3 Spot() => new Vector3(F(-1.1f, 1.1f), F(-0.12f, 0.32f), F(-1.1f, 1.1f));
                        Vector3 Tilt(float most) => new Vector3(F(-most, most), F(0f, 360f), F(-most, most));
                        var moss = new Color(0.58f, 0.8f, 0.46f);
                        var ash = new Color(0.3f, 0.24f, 0.2f);
                        int pieces = 0;

                        for (int i = 0; i < 8; i++)
                        {
                            // Eight walls, with the last one 2x1. Even indices use the broken
                            // state and odd ones the worn state, and two in three (i % 3 != 2) are
                            // tinted moss green.
                            GameObject wall = PieceState(root, i == 7 ? "stone_wall_2x1" : "stone_wall_1x1",
                                i % 2 == 0 ? "broken" : "worn", Spot(), Tilt(34f));
                            if (wall == null) continue;
                            pieces++;
                            if (i % 3 != 2) Tint(wall, moss, Color.black);
                        }
                        for (int i = 0; i < 4; i++)
                        {
                            GameObject floor = PieceState(root, "wood_floor_1x1", i == 0 ? "worn" : "broken",
                                Spot() + Vector3.up * 0.05f, Tilt(38f));
                            if (floor == null) continue;
                            pieces++;
                            if (i % 2 == 1) Tint(floor, ash, Color.black);
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            GameObject beam = PieceState(root, "wood_beam", "broken", Spot(), Tilt(30f));
                            if (beam == null) continue;
                            pieces++;
                            if (i == 1) Tint(beam, ash, Color.black);
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            GameObject pole = PieceState(root, "wood_pole", "WornBroken", Spot(), Tilt(40f));
                            if (pole == null) continue;
                            pieces++;
                            Tint(pole, ash, Color.black);
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            if (PieceState(root, "Pickable_Branch", "model", Spot() + Vector3.up * 0.08f,
                                    new Vector3(F(-12f, 12f), F(0f, 360f), F(-12f, 12f)), F(1.1f, 1.6f)) != null)
                                pieces++;
                        }
                        // Up to 19 pieces can come out (8 + 4 + 2 + 2 + 3). Fewer than six found
                        // means most building pieces were missing, so a pile model is added as
                        // well.
                        if (pieces < 6)
                            GardenVisual.PlaceModel(root, "pile", 1f, new Vector3(0f, F(0f, 360f), 0f),
                                new Vector3(0f, 0.07f, 0f));
                        break;
                    }

                    case "figurine":
                    {
                        // The figurine is moved 1.9 m along +x and 0.5 m along -z from the given
                        // spot. It is then dropped to the terrain height there when the zone
                        // system exists.
                        root.transform.position += new Vector3(1.9f, 0f, -0.5f);
                        if (ZoneSystem.instance != null)
                        {
                            Vector3 at = root.transform.position;
                            root.transform.position = new Vector3(at.x, ZoneSystem.instance.GetGroundHeight(at), at.z);
                        }
                        GardenVisual.PlaceModel(root, "figurine", 0.6f,
                            new Vector3(0f, UnityEngine.Random.Range(0f, 360f), 0f), Vector3.zero);
                        Glow(root, new Color(1f, 0.82f, 0.45f), new Vector3(0f, 0.5f, 0f), 4f, 0.6f);
                        Beacon(root, new Color(1f, 0.82f, 0.45f), 2f, 5f, 0.4f);
                        break;
                    }

                    case "dug":
                        if (!Mound(root, new Vector3(0f, -0.05f, 0f), 0.4f, 0.4f))
                            Part(root, PrimitiveType.Sphere, Vector3.zero,
                                 new Vector3(1.1f, 0.3f, 1.1f), Vector3.zero, earth);
                        break;

                    case "ring":
                        // ring and mark differ only in the size passed to QuestGroundRing, 5 or 1.
                        QuestGroundRing.Make(root.transform, pos, 5f);
                        break;

                    case "mark":
                        QuestGroundRing.Make(root.transform, pos, 1f);
                        break;

                    case "paws":
                    case "pawsglow":
                    {
                        // A short wandering trail of seven prints, centred on the spot.
                        bool lit = look == "pawsglow";
                        // The heading starts at random and wanders up to 17 degrees per step. Each
                        // step walks 0.4 to 0.66 m, so the seven prints cover at most about 4.6 m.
                        float heading = UnityEngine.Random.Range(0f, 360f);
                        var spots = new List<Vector3>();
                        var yaws = new List<float>();
                        Vector3 walk = Vector3.zero;
                        for (int i = 0; i < 7; i++)
                        {
                            heading += UnityEngine.Random.Range(-17f, 17f);
                            Quaternion turn = Quaternion.Euler(0f, heading, 0f);
                            walk += turn * Vector3.forward * UnityEngine.Random.Range(0.4f, 0.66f);
                            // Prints alternate left and right of the walking line by 5 to 22 cm,
                            // like footfalls.
                            float side = (i % 2 == 0 ? -1f : 1f) * UnityEngine.Random.Range(0.05f, 0.22f);
                            spots.Add(walk + turn * Vector3.right * side);
                            yaws.Add(heading + UnityEngine.Random.Range(-16f, 16f));
                        }
                        // Half the end point of the walk. Subtracting it from every spot centres
                        // the trail on the root.
                        Vector3 middle = walk * 0.5f;
                        for (int i = 0; i < spots.Count; i++)
                        {
                            var paw = new GameObject("paw");
                            paw.transform.SetParent(root.transform, false);
                            paw.transform.localPosition = spots[i] - middle;
                            Vector3 at = paw.transform.position;
                            // Each print snaps to the terrain plus 3 cm when the zone system is
                            // present. Otherwise it stays at the root's height.
                            if (ZoneSystem.instance != null)
                                paw.transform.position = new Vector3(at.x,
                                    ZoneSystem.instance.GetGroundHeight(at) + 0.03f, at.z);
                            paw.transform.localRotation = Quaternion.Euler(0f, yaws[i], 0f);
                            // A scale of 0.19 to 0.27 turns the roughly one-unit mesh into a print
                            // about 20 to 27 cm across.
                            paw.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.19f, 0.27f);
                            paw.AddComponent<MeshFilter>().sharedMesh = PawMesh();
                            paw.AddComponent<MeshRenderer>().sharedMaterial = PawMaterial();
                            if (lit)
                            {
                                var rim = new GameObject("rim");
                                rim.transform.SetParent(paw.transform, false);
                                // TraceLift is measured in the print's scaled space, so the rim
                                // ends up only about 4 mm above the fill at a 0.2 scale.
                                rim.transform.localPosition = new Vector3(0f, TraceLift, 0f);
                                rim.AddComponent<MeshFilter>().sharedMesh = PawRimMesh();
                                rim.AddComponent<MeshRenderer>().sharedMaterial = PawRimMaterial();
                                // The beacon hangs under the scaled print, so its height is
                                // divided by the print's scale to come out near 0.9 m in the
                                // world. For example, at scale 0.2 it asks for 4.5 local units.
                                float scale = paw.transform.localScale.y;
                                Beacon(paw, PawGlow, 0.9f / scale, 1.6f, 0.3f);
                            }
                        }
                        break;
                    }

                    case "bones":
                        // The bare ribcage copied at 0.8 scale. Four capsule bones within 0.8 m
                        // are the fallback.
                        if (!FromPrefab(root, "skeleton_ribcage", 0.8f, Vector3.zero))
                        {
                            for (int i = 0; i < 4; i++)
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0.06f, UnityEngine.Random.Range(-0.8f, 0.8f)),
                                     new Vector3(0.07f, 0.35f, 0.07f),
                                     new Vector3(90f, UnityEngine.Random.Range(0f, 180f), 0f), bone);
                        }
                        break;

                    case "stag":
                    {
                        // Three branches within 1 m, then an antler 1.1 m out. LayOnGround acts on
                        // the root's last child, so each call has to come straight after its own
                        // FromPrefab.
                        QuestBlood.Lay(root);
                        for (int i = 0; i < 3; i++)
                        {
                            var at = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f));
                            if (FromPrefab(root, "Pickable_Branch", 1f, at))
                                LayOnGround(root, at);
                            else
                                Part(root, PrimitiveType.Cylinder, at + Vector3.up * 0.12f,
                                     new Vector3(0.06f, 0.6f, 0.06f),
                                     new Vector3(80f, UnityEngine.Random.Range(0f, 180f), 0f), wood);
                        }
                        var antler = new Vector3(1.1f, 0f, 0.4f);
                        if (FromPrefab(root, "HardAntler", 1f, antler))
                            LayOnGround(root, antler);
                        else
                            Part(root, PrimitiveType.Capsule, antler + Vector3.up * 0.12f,
                                 new Vector3(0.05f, 0.5f, 0.05f), new Vector3(85f, 30f, 20f), bone);
                        break;
                    }

                    case "blackfur":
                        if (!FromPrefab(root, "WolfHairBundle", 1.6f, new Vector3(0f, 0.05f, 0f)))
                        {
                            for (int i = 0; i < 7; i++)
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), 0.06f, UnityEngine.Random.Range(-0.12f, 0.12f)),
                                     new Vector3(0.03f, 0.16f, 0.03f),
                                     new Vector3(90f, UnityEngine.Random.Range(0f, 360f), 0f), new Color(0.1f, 0.1f, 0.12f));
                        }
                        Blood(root, 2.2f, 6);
                        Beacon(root, new Color(0.75f, 0.8f, 1f), 2.5f, 6f, 0.3f);
                        break;

                    case "library":
                    {
                        // || stops at the first success, so the second wardrobe name is tried only
                        // when the first is not found.
                        if (FromPrefab(root, "prop_chest_warderobe", 1f, Vector3.zero) ||
                            FromPrefab(root, "piece_chest_warderobe", 1f, Vector3.zero))
                        {
                            Glow(root, new Color(0.6f, 0.8f, 1f), new Vector3(0f, 1.2f, 0.4f), 4f, 0.6f);
                            Beacon(root, new Color(0.6f, 0.8f, 1f), 2.5f, 7f, 0.35f);
                            // This break ends the case after a prefab was copied, so the bookcase
                            // below is built only when both names fail.
                            break;
                        }
                        // A plain bookcase: two sides, three shelves, nine books and a scroll.
                        foreach (float x in new[] { -0.75f, 0.75f })
                            Part(root, PrimitiveType.Cube, new Vector3(x, 0.9f, 0f),
                                 new Vector3(0.08f, 1.8f, 0.35f), Vector3.zero, wood);
                        foreach (float y in new[] { 0.25f, 0.85f, 1.45f })
                            Part(root, PrimitiveType.Cube, new Vector3(0f, y, 0f),
                                 new Vector3(1.5f, 0.06f, 0.35f), Vector3.zero, wood);
                        Color[] covers =
                        {
                            new Color(0.35f, 0.1f, 0.1f), new Color(0.12f, 0.2f, 0.35f),
                            new Color(0.2f, 0.28f, 0.14f), new Color(0.3f, 0.25f, 0.15f)
                        };
                        // Books 0 to 4 stand on the 0.85 shelf and books 5 to 8 on the 1.45 shelf,
                        // 0.28 m apart starting at x = -0.6. The extra 0.19 puts the bottom of
                        // each 0.32 m book exactly on the shelf top.
                        for (int i = 0; i < 9; i++)
                            Part(root, PrimitiveType.Cube,
                                 new Vector3(-0.6f + i % 5 * 0.28f, (i < 5 ? 0.85f : 1.45f) + 0.19f, 0f),
                                 new Vector3(0.09f, 0.32f, 0.24f),
                                 new Vector3(0f, 0f, UnityEngine.Random.Range(-8f, 8f)), covers[i % covers.Length]);
                        GardenVisual.PlaceModel(root, "scroll", 0.25f, new Vector3(0f, 35f, 0f),
                            new Vector3(0.1f, 0.34f, 0.02f));
                        Beacon(root, new Color(0.6f, 0.8f, 1f), 2.5f, 7f, 0.35f);
                        break;
                    }

                    case "nest":
                        // Children of the nest location whose names begin with loot, flatten or
                        // Dirt, in any case, are left out.
                        if (!FromLocation(root, "DrakeNest01", new[] { "loot", "flatten", "Dirt" }))
                        {
                            // A ring of sticks with a few bones inside.
                            for (int i = 0; i < 16; i++)
                            {
                                // Sixteen sticks on a 1.25 m circle, at heights staggered in three
                                // steps of 7 cm. Each is yawed by minus its angle, plus up to 25
                                // degrees of jitter.
                                float angle = i * Mathf.PI * 2f / 16f;
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(Mathf.Cos(angle) * 1.25f, 0.14f + i % 3 * 0.07f, Mathf.Sin(angle) * 1.25f),
                                     new Vector3(0.09f, 0.55f, 0.09f),
                                     new Vector3(90f, -angle * Mathf.Rad2Deg + UnityEngine.Random.Range(-25f, 25f), 0f), wood);
                            }
                            for (int i = 0; i < 4; i++)
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), 0.06f, UnityEngine.Random.Range(-0.7f, 0.7f)),
                                     new Vector3(0.05f, 0.22f, 0.05f),
                                     new Vector3(90f, UnityEngine.Random.Range(0f, 180f), 0f), bone);
                        }
                        Beacon(root, new Color(0.6f, 0.9f, 1f), 3f, 8f, 0.35f);
                        break;

                    case "egg":
                        if (!FromPrefab(root, "DragonEgg", 1f, new Vector3(0f, 0.25f, 0f)))
                            Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.45f, 0f),
                                 new Vector3(0.6f, 0.8f, 0.6f), Vector3.zero, new Color(0.5f, 0.75f, 0.85f));
                        Glow(root, new Color(0.5f, 0.9f, 1f), new Vector3(0f, 0.6f, 0f), 5f, 0.8f);
                        break;

                    case "waymarker":
                        // Picks one of the two marker prefabs at even odds.
                        if (!FromPrefab(root, UnityEngine.Random.value < 0.5f ? "marker01" : "marker02", 1f, Vector3.zero))
                        {
                            for (int i = 0; i < 4; i++)
                                Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.2f + i * 0.33f, 0f),
                                     new Vector3(0.7f - i * 0.13f, 0.36f, 0.7f - i * 0.13f),
                                     new Vector3(0f, i * 40f, 0f), stone);
                        }
                        break;

                    case "woodstack":
                        if (!FromPrefab(root, "wood_core_stack", 1f, Vector3.zero))
                        {
                            // Six logs in two rows of three: i / 3 picks the row (0 or 1, 0.38 m
                            // apart) and i % 3 picks the place along z.
                            for (int i = 0; i < 6; i++)
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(0f, 0.2f + i / 3 * 0.38f, -0.4f + i % 3 * 0.4f),
                                     new Vector3(0.36f, 1f, 0.36f), new Vector3(0f, 0f, 90f), wood);
                        }
                        Beacon(root, new Color(1f, 0.8f, 0.5f), 2.5f, 6f, 0.3f);
                        break;

                    case "moonshine":
                    {
                        if (!FromPrefab(root, "piece_table", 1f, Vector3.zero))
                        {
                            Part(root, PrimitiveType.Cube, new Vector3(0f, 0.85f, 0f),
                                 new Vector3(1.6f, 0.08f, 0.9f), Vector3.zero, wood);
                            foreach (float x in new[] { -0.7f, 0.7f })
                                foreach (float z in new[] { -0.35f, 0.35f })
                                    Part(root, PrimitiveType.Cube, new Vector3(x, 0.42f, z),
                                         new Vector3(0.09f, 0.85f, 0.09f), Vector3.zero, wood);
                        }
                        // The bottle stands on the table top, wherever that turned out to be.
                        float top = 0.85f;
                        // The table top is taken as the highest bound above root, but at least 0.5
                        // m, so the bottle stands on whichever table was built. 0.85 stays only
                        // when there is no renderer.
                        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true)
                            .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                        if (renderers.Length > 0)
                        {
                            Bounds bounds = renderers[0].bounds;
                            foreach (Renderer r in renderers) bounds.Encapsulate(r.bounds);
                            top = Mathf.Max(0.5f, bounds.max.y - root.transform.position.y);
                        }
                        Bottle(root, top);
                        break;
                    }

                    case "moonshine bottle":
                        Bottle(root, 0f);
                        break;

                    case "carcass":
                        // Pools within 1.8 m, then the ribs in the centre. Scattered capsule bones
                        // are used when Ribs gives null.
                        Blood(root, 1.8f, 5);
                        if (Ribs(root, 1.47f, Vector3.zero, UnityEngine.Random.Range(0f, 360f)) == null)
                        {
                            for (int i = 0; i < 3; i++)
                                Part(root, PrimitiveType.Capsule,
                                     new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.06f, UnityEngine.Random.Range(-1f, 1f)),
                                     new Vector3(0.06f, 0.3f, 0.06f),
                                     new Vector3(90f, UnityEngine.Random.Range(0f, 180f), 0f), bone);
                        }
                        break;

                    case "camp":
                        // Seven stones on a 0.9 m circle stand in for the fire pit when its prefab
                        // is missing.
                        if (!FromPrefab(root, "fire_pit", 1f, Vector3.zero))
                        {
                            for (int i = 0; i < 7; i++)
                            {
                                float angle = i * Mathf.PI * 2f / 7f;
                                Part(root, PrimitiveType.Sphere,
                                     new Vector3(Mathf.Cos(angle) * 0.9f, 0.12f, Mathf.Sin(angle) * 0.9f),
                                     new Vector3(0.3f, 0.22f, 0.3f), Vector3.zero, stone);
                            }
                        }
                        break;

                    case "bait":
                        Part(root, PrimitiveType.Sphere, new Vector3(0f, 0.08f, 0f),
                             new Vector3(0.18f, 0.12f, 0.18f), Vector3.zero, new Color(0.12f, 0.1f, 0.08f));
                        break;

                    default:
                        // Any look not handled above, null included, gets a marker model with a
                        // reddish light and beacon.
                        GardenVisual.PlaceModel(root, "marker", 1f, Vector3.zero, new Vector3(0f, 1f, 0f));
                        Glow(root, new Color(1f, 0.28f, 0.16f), new Vector3(0f, 1.5f, 0.4f), 7f, 0.7f);
                        Beacon(root, new Color(1f, 0.25f, 0.15f), 3f, 5f, 0.35f);
                        break;
                }

                // Reached only when no case threw, because an exception skips straight to the
                // catch.
                if (glow) Aglow(root);
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest scenery '" + look + "' could not be finished (" +
                    e.GetType().Name + ": " + e.Message + "); what was built stays.");
            }
            // The root is returned even after a failure, holding whatever was built.
            return root;
        }
    }
}
