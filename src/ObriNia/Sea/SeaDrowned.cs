/*
 * Builds a lifeless figure that hangs under the sea surface and sways there. It copies the
 * "Visual" child of a game creature prefab and strips that copy of behaviours, physics and audio.
 * Make picks the prefab, gives each renderer its own material and records pairs of bones to aim.
 * It also adds chains and a disabled point light, then runs Tick once. Every Tick puts each
 * recorded bone back to its rest rotation, aims it again from the body's current orientation, and
 * then lowers the root so the highest tracked point stays HideUnder below the water. The chain
 * meshes, the chain material, the hidden holder object and the set of logged kinds are static, so
 * every instance shares them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ObriNia.Sea
{
    internal sealed class SeaDrowned
    {
        internal int Index;
        internal GameObject Root;
        Transform body;
        Transform rope;
        readonly List<Aim> limbs = new List<Aim>();
        /// <summary>
        /// Degrees about the body's local x axis, added to the roll in Tick; Make sets it to 70 for
        /// "Fader" and to 22 for every other figure.
        /// </summary>
        float pitch = 22f;     // forward lean of the body
        /// <summary>
        /// Each Tick reads the world heights of these transforms to decide how far to sink the
        /// figure: the head, the head end, the hands, the hand ends and any Fader wing segments.
        /// </summary>
        readonly List<Transform> high = new List<Transform>();
        /// <summary>
        /// Only filled for figures made with an explicit kind. The tops of their world bounds join
        /// the sinking check, and their combined box places the Fader chains.
        /// </summary>
        readonly List<Renderer> rends = new List<Renderer>();
        readonly List<Transform> faderChains = new List<Transform>();
        Transform glow;
        /// <summary>
        /// Parallel to glowColour: Tick applies entry i of glowColour to renderer i.
        /// </summary>
        readonly List<Renderer> glowing = new List<Renderer>();
        readonly List<Color> glowColour = new List<Color>();
        Aim head;
        Transform toeL, toeR, eyeL, eyeR;
        ChainAt upChain;
        ChainAt downChain;
        bool big;
        /// <summary>
        /// Bone is turned so that the vector to Child points along Dir. Rest is the bone's local
        /// rotation when the Aim was made and is restored before each aim, so the turns never pile
        /// up. World means Dir is taken in world space, turned only by the body's yaw, rather than
        /// in body space.
        /// </summary>
        sealed class Aim { internal Transform Bone, Child; internal Vector3 Dir; internal Quaternion Rest; internal bool World; }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        float phase;
        float depth;
        float yaw;
        Vector3 spot;
        static readonly Color Tint = new Color(0.03f, 0.035f, 0.03f);
        static readonly Color BoneTint = new Color(0.035f, 0.04f, 0.035f);
        /// <summary>
        /// Write-only: switches the Light on the glow object. Glow creates that light disabled, so
        /// the figure stays dark until this is set to true.
        /// </summary>
        internal bool Lit
        {
            set { if (glow != null) { var l = glow.GetComponent<Light>(); if (l != null) l.enabled = value; } }
        }
        static readonly Color Cold = new Color(0.25f, 1f, 0.35f);
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        sealed class ChainAt { internal Transform T, Anchor; internal bool Up; }
        /// <summary>
        /// Keyed by chain length in tenths of a unit, so a length of 7 is stored under 70.
        /// </summary>
        static readonly Dictionary<int, Mesh> chainMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Kinds whose bone count has already been logged; because it is static, each kind is
        /// logged only once while the process runs.
        /// </summary>
        static readonly HashSet<string> posed = new HashSet<string>();
        /// <summary>
        /// Replaces {S} with the side name and {s} with "l" for Left or "r" for any other side. For
        /// example, "{S}ForeArm" with Left gives "LeftForeArm", and "Lowerarm.{s}" with Right gives
        /// "Lowerarm.r". Empty entries stay empty.
        /// </summary>
        static string[] BoneNames(string[] map, string side)
        {
            var names = new string[map.Length];
            for (int i = 0; i < map.Length; i++) names[i] = map[i].Replace("{S}", side).Replace("{s}", side == "Left" ? "l" : "r");
            return names;
        }
        const float HideUnder = 1f;          // how much of him may sit above the surface, and no more
        static Material ropeMaterial;
        /// <summary>
        /// An inactive object kept across scene loads. Copies are instantiated under it, so they
        /// are not active when created and their behaviours are removed before they can run.
        /// </summary>
        static GameObject holder;

        /// <summary>
        /// Returns null when there is no ZNetScene or when no candidate prefab has a Visual child.
        /// With no kind, odd indices try the skeleton prefabs in order and even indices try only
        /// Draugr. A given kind is tried alone and makes the figure "big".
        /// </summary>
        internal static SeaDrowned Make(Transform parent, int index, Vector3 world, float depth, int seed,
                                        string kind = null)
        {
            var scene = ZNetScene.instance;
            // The same seed always gives the same phase and yaw.
            var rng = new System.Random(seed);
            bool brute = kind == null && index % 2 == 1;
            Transform visual = null;
            if (scene != null)
                foreach (var candidate in kind != null ? new[] { kind }
                         : brute ? new[] { "Skeleton_Poison", "Skeleton_Hildir", "Skeleton", "Draugr" }
                         : new[] { "Draugr" })
                {
                    var prefab = scene.GetPrefab(candidate);
                    visual = prefab != null ? prefab.transform.Find("Visual") : null;
                    if (visual == null) continue;
                    brute = brute && candidate != "Draugr";   // only skeleton bodies wear the heavy pose
                    break;
                }
            if (visual == null) return null;
            if (holder == null) { holder = new GameObject("IT drowned holder"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }

            // Phase offsets Time.time by 0 to 20 seconds, so figures do not bob in step; yaw is
            // anywhere from 0 to 360 degrees.
            var drowned = new SeaDrowned { Index = index, phase = (float)rng.NextDouble() * 20f,
                                           depth = depth, yaw = (float)rng.NextDouble() * 360f, spot = world };
            var copy = UnityEngine.Object.Instantiate(visual.gameObject, holder.transform);
            // A component that another component requires cannot be destroyed first, so up to four
            // passes let the dependents go before the components they need. The loop stops early
            // once none remain.
            for (int i = 0; i < 4; i++)
            {
                var parts = copy.GetComponentsInChildren<MonoBehaviour>(true);
                if (parts.Length == 0) break;
                foreach (var part in parts) if (part != null) UnityEngine.Object.DestroyImmediate(part);
            }
            foreach (var joint in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var audio in copy.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
            // The animators are disabled rather than destroyed, so they do not overwrite the bone
            // rotations that Tick sets.
            foreach (var animator in copy.GetComponentsInChildren<Animator>(true)) animator.enabled = false;

            drowned.Root = new GameObject("IT drowned " + index);
            drowned.Root.transform.SetParent(parent, false);
            // The figure starts depth below the water surface at the given x and z.
            drowned.Root.transform.position = new Vector3(world.x, SeaWater.Surface(world) - depth, world.z);
            drowned.body = new GameObject("Body").transform;
            drowned.body.SetParent(drowned.Root.transform, false);
            copy.transform.SetParent(drowned.body, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

            if (brute) copy.transform.localScale = Vector3.one * 1.25f;

            foreach (var body in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers other than mesh and skinned mesh renderers are hidden.
                if (!(body is SkinnedMeshRenderer || body is MeshRenderer)) { body.enabled = false; continue; }
                // Each renderer gets its own copy of its material, so enabling emission does not
                // change the prefab's shared material.
                var material = new Material(body.sharedMaterial);
                body.sharedMaterial = material;
                body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Only materials that have an emission colour glow. Those already emissive, or on
                // a renderer whose name contains "eye", get Cold times 3.2; the rest get a faint
                // Cold times 0.2.
                if (!material.HasProperty(Emission)) continue;
                var own = material.GetColor(Emission);
                material.EnableKeyword("_EMISSION");
                drowned.glowing.Add(body);
                drowned.glowColour.Add(own.maxColorComponent > 0f || body.name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0
                    ? Cold * 3.2f : Cold * 0.2f);
            }

            // The left side always takes the raised pose, and the right arm hangs.
            bool leftRaised = true;
            bool big = kind != null;
            drowned.big = big;
            drowned.pitch = kind == "Fader" ? 70f : 22f;
            // GoblinBrute uses its own bone names and has no hand-end or foot-end bones, so its
            // empty entries find no limb.
            var boneMap = kind == "GoblinBrute"
                ? new[] { "Upperarm.{s}", "Lowerarm.{s}", "Hand.{s}", "", "uppoerleg.{s}", "lowerleg.{s}", "foot.{s}", "" }
                : new[] { "{S}Arm", "{S}ForeArm", "{S}Hand", "{S}Hand_end", "{S}UpLeg", "{S}Leg", "{S}Foot", "{S}Foot_end" };
            var left = BoneNames(boneMap, "Left");
            var right = BoneNames(boneMap, "Right");
            // Each side adds up to six limbs: three arm segments, one per joint, and three leg
            // segments that point down and slightly toward the midline.
            foreach (var side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                bool mine = (side == "Left") == leftRaised;
                var bones = side == "Left" ? left : right;
                // Only the x of a hanging arm is widened. For a big right upper arm the direction
                // is (0.756, -1, 0.25) before it is normalised.
                float spread = big ? 1.8f : 1f;
                // The raised arm is held up in world space; the other hangs down and out from the body.
                drowned.Limb(copy.transform, bones[0], bones[1], mine ? new Vector3(0.3f * x, 1f, 0.1f) : new Vector3(0.42f * x * spread, -1f, 0.25f), mine);
                drowned.Limb(copy.transform, bones[1], bones[2], mine ? new Vector3(0.2f * x, 1f, 0.25f) : new Vector3(0.3f * x * spread, -1f, 0.6f), mine);
                drowned.Limb(copy.transform, bones[2], bones[3], mine ? new Vector3(0.1f * x, 1f, 0.2f) : new Vector3(0.25f * x * spread, -0.9f, 0.6f), mine);
                drowned.Limb(copy.transform, bones[4], bones[5], new Vector3(-0.07f * x, -1f, 0f));
                drowned.Limb(copy.transform, bones[5], bones[6], new Vector3(-0.03f * x, -1f, 0f));
                drowned.Limb(copy.transform, bones[6], bones[7], new Vector3(0f, -1f, 0.3f));
            }
            if (big)
            {
                // limbs.Count is taken before SpreadWings runs, so it counts only the arm and leg
                // pairs that were found, 12 at most.
                if (!posed.Contains(kind)) { posed.Add(kind); SeaLog.Info("hanging " + kind + ": " + drowned.limbs.Count + " of the 12 pose bones found (arms, hands, legs, feet)."); }
                if (kind == "Fader") drowned.SpreadWings(copy.transform);
            }
            var head = Find(copy.transform, "Head");
            var headEnd = Find(copy.transform, "Head_end");
            if (headEnd == null && head != null)   // a head without Head_end takes its first child that is not an eye
                foreach (Transform child in head) if (!child.name.StartsWith("eye", StringComparison.Ordinal)) { headEnd = child; break; }
            // With an explicit kind, the head is aimed only when a real Head_end bone exists; the
            // child used in its place is accepted only for figures made without a kind. Dir is
            // never read for the head, because Tick passes its own direction.
            if (head != null && headEnd != null && (kind == null || Find(copy.transform, "Head_end") != null)) drowned.head = new Aim { Bone = head, Child = headEnd, Rest = head.localRotation, Dir = Vector3.up };
            drowned.eyeL = Find(copy.transform, "eye_l");
            drowned.eyeR = Find(copy.transform, "eye_r");
            // The foot end marks the toe, and the foot bone is used when the foot end is missing.
            drowned.toeL = Find(copy.transform, left[7]) ?? Find(copy.transform, left[6]);
            drowned.toeR = Find(copy.transform, right[7]) ?? Find(copy.transform, right[6]);
            // The rope field holds a chain 7 units long that hangs from the midpoint between the
            // toes.
            if (drowned.toeL != null && drowned.toeR != null) drowned.rope = Chain(drowned.Root.transform, 7f);
            if (kind == "Fader")
                for (int i = 0; i < 4; i++) drowned.faderChains.Add(Chain(drowned.Root.transform, 9f));
            // Null tips are skipped, so a missing bone just drops out of the height check.
            foreach (var tip in new[] { head, headEnd, Find(copy.transform, left[2]), Find(copy.transform, right[2]), Find(copy.transform, left[3]), Find(copy.transform, right[3]) })
                if (tip != null) drowned.high.Add(tip);
            if (big)
                foreach (var body in copy.GetComponentsInChildren<Renderer>(true))
                    if (body.enabled && (body is SkinnedMeshRenderer || body is MeshRenderer)) { drowned.rends.Add(body);
                        // Posed bones leave the bind bounds, so skinned meshes must not be culled by them.
                        if (body is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true; }
            drowned.glow = Glow(drowned.Root.transform, big);
            copy.SetActive(true);
            // One Tick here means the figure is already posed and sunk before the first frame.
            drowned.Tick();
            return drowned;
        }

        /// <summary>
        /// Makes a child object with the cached mesh for this length. The material is created once
        /// and shared with Rope, so whichever of them runs first sets its name and colour. The
        /// shader falls back from Custom/Creature to Legacy Diffuse and then to Standard.
        /// </summary>
        static Transform Chain(Transform parent, float length)
        {
            var holders = new GameObject("Chain");
            holders.transform.SetParent(parent, false);
            holders.AddComponent<MeshFilter>().sharedMesh = ChainMesh(length);
            Renderer chain = holders.AddComponent<MeshRenderer>();
            if (ropeMaterial == null)
                ropeMaterial = new Material(Shader.Find("Custom/Creature") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard")) { name = "IT drowned chain", color = new Color(0.10f, 0.10f, 0.11f) };
            chain.sharedMaterial = ropeMaterial;
            chain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return holders.transform;
        }

        // Built once per length as a single mesh of links and shared by every chain of that length.
        static Mesh ChainMesh(float length)
        {
            // Lengths that round to the same tenth share one mesh.
            int key = Mathf.RoundToInt(length * 10f);   // decimetres keeps the cache tight
            Mesh cached;
            if (chainMeshes.TryGetValue(key, out cached) && cached != null) return cached;
            const float gap = 0.13f;                    // link-to-link
            // A length of 7 gives RoundToInt(53.8) = 54 links, and a length of 9 gives 69; there
            // are always at least 2.
            int count = Mathf.Max(2, Mathf.RoundToInt(length / gap));
            var verts = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            for (int i = 0; i < count; i++)
            {
                // Link i is centred at i × 0.13 + 0.0845 along +y, so the chain runs upward from
                // its origin. Callers turn it to hang down.
                float at = i * gap + gap * 0.65f;
                bool onEdge = (i & 1) == 1;              // every other link is turned by 90 degrees
                int start = verts.Count;
                const int ringSegments = 10;            // a cross-section every 36 degrees
                const int sides = 6;                    // 6-sided link cross-section
                for (int seg = 0; seg < ringSegments; seg++)
                {
                    float a = seg / (float)ringSegments * Mathf.PI * 2f;
                    // Each link is an oval ring, 0.065 wide in x and 0.0845 in y, swept by a
                    // 6-sided tube of radius 0.017. That makes 10 × 6 = 60 vertices per link.
                    Vector3 hole = new Vector3(Mathf.Cos(a) * 0.065f, Mathf.Sin(a) * 0.065f * 1.3f, 0f);
                    Vector3 outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a) * 1.3f, 0f).normalized;
                    for (int s = 0; s < sides; s++)
                    {
                        float wa = s / (float)sides * Mathf.PI * 2f;
                        Vector3 p = hole + outward * (Mathf.Cos(wa) * 0.017f) + Vector3.forward * (Mathf.Sin(wa) * 0.017f);
                        // Swapping x and z turns the link 90 degrees about the chain's axis.
                        if (onEdge) p = new Vector3(p.z, p.y, p.x);
                        verts.Add(new Vector3(p.x, p.y + at, p.z));
                    }
                }
                // Stitch the cross-sections of this link into a tube
                const int cross = 6;
                for (int r = 0; r < ringSegments; r++)
                    for (int s = 0; s < cross; s++)
                    {
                        // Vertex (ring r, side s) is at start + r × 6 + s. The modulo wraps both
                        // indices, which closes the tube around and along, so each link has 10 × 6
                        // × 2 = 120 triangles.
                        int a = start + r * cross + s, b = start + r * cross + (s + 1) % cross;
                        int c = start + ((r + 1) % ringSegments) * cross + s, d = start + ((r + 1) % ringSegments) * cross + (s + 1) % cross;
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        tris.Add(b); tris.Add(c); tris.Add(d);
                    }
            }
            var mesh = new Mesh { name = "IT chain" + key };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            chainMeshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds a cylinder primitive 0.07 thick and 12 units tall, with its collider removed. It
        /// shares ropeMaterial with the chains.
        /// </summary>
        static Transform Rope(Transform parent)
        {
            var rope = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(rope.GetComponent<Collider>());
            rope.name = "Rope";
            rope.transform.SetParent(parent, false);
            rope.transform.localScale = new Vector3(0.07f, 12f, 0.07f);
            if (ropeMaterial == null)
                ropeMaterial = new Material(Shader.Find("Custom/Creature") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard"))
                    { name = "IT drowned rope", color = new Color(0.12f, 0.10f, 0.07f) };
            var wire = rope.GetComponent<Renderer>();
            wire.sharedMaterial = ropeMaterial;
            wire.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return rope.transform;
        }

        /// <summary>
        /// A point light in the Cold colour, with range 18 and intensity 8 for big figures and 8
        /// and 6 otherwise. It starts disabled, and Lit switches it.
        /// </summary>
        static Transform Glow(Transform parent, bool big = false)
        {
            var glow = new GameObject("Glow");
            glow.transform.SetParent(parent, false);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Cold;
            light.range = big ? 18f : 8f;
            light.intensity = big ? 8f : 6f;
            light.shadows = LightShadows.None;
            light.enabled = false;
            // The light is kept off the water layers.
            int water = -1;
            // The mask starts at -1, which is every bit set. The bit of each water layer name that
            // exists is then cleared, so names that are missing leave the mask as it is.
            foreach (var waterName in new[] { "Water", "water", "WaterVolume" })
            {
                int layer = LayerMask.NameToLayer(waterName);
                if (layer >= 0) water &= ~(1 << layer);
            }
            light.cullingMask = water;
            return glow.transform;
        }

        // Each wing bone chain ending in .l or .r is pointed out to the side its root lies on, a little upward.
        void SpreadWings(Transform root)
        {
            var opened = new System.Text.StringBuilder();
            var sideward = body.InverseTransformDirection(root.TransformDirection(Vector3.right));
            sideward.y = 0f; sideward = sideward.sqrMagnitude < 1e-6f ? Vector3.right : sideward.normalized;
            foreach (var bone in root.GetComponentsInChildren<Transform>(true))
            {
                var name = bone.name.ToLowerInvariant();
                if (name.IndexOf("wing", StringComparison.Ordinal) < 0 || !(name.EndsWith(".l", StringComparison.Ordinal) || name.EndsWith(".r", StringComparison.Ordinal))) continue;
                opened.Append(bone.name).Append(' ');
                var rootFromBody = body.InverseTransformDirection(bone.position - body.position);
                float side = Vector3.Dot(rootFromBody, sideward);
                if (Mathf.Abs(side) < 0.05f) side = name.EndsWith(".r", StringComparison.Ordinal) ? 1f : -1f;
                var outward = (sideward * Mathf.Sign(side) + Vector3.up * 0.25f).normalized;
                var child = bone;
                // Walks down the first child whose name contains "wing", for at most 12 segments.
                // Each segment gets a body-space Aim toward outward, and each child joins the
                // height check.
                for (int step = 0; step < 12 && child != null; step++)
                {
                    Transform next = null;
                    foreach (Transform c in child)
                        if (c.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0 && !c.name.StartsWith("eye", StringComparison.Ordinal)) { next = c; break; }
                    if (next == null) break;
                    limbs.Add(new Aim { Bone = child, Child = next, Dir = outward, Rest = child.localRotation });
                    high.Add(next);
                    child = next;
                }
            }
            SeaLog.Info("Fader's wing roots: " + (opened.Length > 0 ? opened.ToString().Trim() : "none found (no bone named wing)") + ".");
        }

        /// <summary>
        /// Rest is taken now, from the copy's pose as it was instantiated.
        /// </summary>
        void Limb(Transform root, string bone, string child, Vector3 dir, bool world = false)
        {
            // Bones are found by name; a limb missing either end is skipped.
            var bone_ = Find(root, bone);
            var child_ = Find(root, child);
            if (bone_ == null || child_ == null) return;
            limbs.Add(new Aim { Bone = bone_, Child = child_, Dir = dir.normalized, Rest = bone_.localRotation, World = world });
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, and returns the first
        /// exact name match.
        /// </summary>
        static Transform Find(Transform root, string name)
        {
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
                if (candidate.name == name) return candidate;
            return null;
        }

        internal void Tick()
        {
            if (Root == null) return;
            // The bob repeats about every 10.5 seconds (2π/0.6), and the roll of up to 4 degrees
            // about every 21 seconds.
            float time = Time.time + phase;
            // He rises on the swell - 0.25 m at most - and rolls a little.
            float bob = 0.25f * Mathf.Sin(time * 0.6f);
            float roll = 4f * Mathf.Sin(time * 0.3f);
            float surfaceAt = SeaWater.Surface(spot);
            // The root is placed again from spot every frame, so the sinking below does not add up
            // over frames.
            Root.transform.position = new Vector3(spot.x, surfaceAt - depth + bob, spot.z);
            body.localRotation = Quaternion.Euler(pitch + roll * 0.5f, yaw + roll, roll * 0.7f);
            // Limbs first; the head then points from wherever the limbs have put the eyes.
            foreach (var aim in limbs) aim.Bone.localRotation = aim.Rest;
            if (head != null) head.Bone.localRotation = head.Rest;
            // A World direction is turned only by the body's yaw, so the raised arm points up
            // whatever the pitch and roll. Other directions follow the whole body.
            foreach (var aim in limbs) Point(aim, aim.World ? Quaternion.Euler(0f, body.eulerAngles.y, 0f) * aim.Dir : body.TransformDirection(aim.Dir));
            if (head != null)
            {
                // Gaze is the flat direction from the head bone to the midpoint of the eyes, or
                // -body.forward when either eye is missing or the direction is near zero.
                var gaze = eyeL != null && eyeR != null ? (eyeL.position + eyeR.position) * 0.5f - head.Bone.position : -body.forward;
                gaze.y = 0f; gaze = gaze.sqrMagnitude < 1e-6f ? -body.forward : gaze.normalized;
                // This tips the head back, away from the face. Big figures get up 0.8 and gaze
                // -0.6; the others get up 0.34 and gaze -0.94, which is almost level.
                Point(head, big ? Vector3.up * 0.8f - gaze * 0.6f : Vector3.up * 0.34f - gaze * 0.94f);
                if (eyeL != null && eyeR != null)
                {
                    var look = (eyeL.position + eyeR.position) * 0.5f - head.Bone.position;
                    // If the eyes still lie below a y of 0.30, about 17.5 degrees above level, the
                    // head is aimed again, this time toward the face side.
                    if (look.sqrMagnitude > 1e-6f && look.normalized.y < 0.30f)
                        Point(head, Vector3.up * 0.34f + gaze * 0.94f);
                }
            }
            // Despite its name, feet holds the highest point found among the tracked tips and
            // renderer bounds.
            float feet = float.MinValue;
            foreach (var tip in high) if (tip != null && tip.position.y > feet) feet = tip.position.y;
            foreach (var body in rends) if (body != null && body.bounds.max.y > feet) feet = body.bounds.max.y;
            // Worked example: with the surface at 0 and HideUnder at 1, a top at -0.6 moves the
            // root down by 0.4, so the top ends at -1. The root is only ever lowered.
            if (feet > float.MinValue && feet > surfaceAt - HideUnder) Root.transform.position += Vector3.down * (feet - (surfaceAt - HideUnder));
            if (faderChains.Count > 0 && rends.Count > 0)
            {
                // f is the union of the bounds of every live big renderer.
                Bounds f = default; bool any = false;
                foreach (var body in rends) if (body != null) { if (!any) { f = body.bounds; any = true; } else f.Encapsulate(body.bounds); }
                if (any)
                    for (int i = 0; i < faderChains.Count; i++)
                    {
                        // Bit 0 of i picks the x side and bit 1 the z side. This gives four chains
                        // at ±22% of the extents, 0.4 above the bottom of the box.
                        faderChains[i].position = new Vector3(f.center.x + ((i & 1) == 0 ? -1f : 1f) * f.extents.x * 0.22f,
                                                              f.min.y + 0.4f,
                                                              f.center.z + ((i & 2) == 0 ? -1f : 1f) * f.extents.z * 0.22f);
                        // A 180-degree turn about x makes the chain, which is built upward, hang
                        // down.
                        faderChains[i].rotation = Quaternion.Euler(180f, 0f, 0f);
                    }
            }
            if (rope != null && toeL != null && toeR != null)
            {
                // The rope sways up to 2 degrees about x and z away from straight down.
                var dangle = Quaternion.Euler(2f * Mathf.Sin(time * 0.4f), 0f, 2f * Mathf.Cos(time * 0.33f)) * Vector3.down;
                rope.position = (toeL.position + toeR.position) * 0.5f;
                rope.rotation = Quaternion.FromToRotation(Vector3.up, dangle);
            }
            if (glow != null) glow.position = body.position + Vector3.up * 0.8f;
            // Property blocks, so no material is duplicated.
            for (int i = 0; i < glowing.Count; i++)
            {
                if (glowing[i] == null) continue;
                // The existing block is read first, so any other properties set on it are kept,
                // and then only the emission colour is replaced.
                glowing[i].GetPropertyBlock(block);
                block.SetColor(Emission, glowColour[i]);
                glowing[i].SetPropertyBlock(block);
            }
        }

        // Turns the bone so that the direction to its child points along want.
        static void Point(Aim aim, Vector3 want)
        {
            // want does not need to be normalised. The rotation is prepended in world space, so
            // the bone's twist around its own axis is kept as far as FromToRotation allows.
            var now = aim.Child.position - aim.Bone.position;
            // A zero-length bone has no direction.
            if (now.sqrMagnitude < 1e-8f) return;
            aim.Bone.rotation = Quaternion.FromToRotation(now, want) * aim.Bone.rotation;
        }

        internal void Destroy()
        {
            // Removes the root together with its body, chains and light. The static mesh cache,
            // the shared material and the holder object stay for other instances.
            if (Root != null) UnityEngine.Object.Destroy(Root);
        }
    }
}
