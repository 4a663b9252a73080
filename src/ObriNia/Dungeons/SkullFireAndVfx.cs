/*
 * Builds flame effects for a skull mesh and green or stripped-down copies of the game's own
 * prefabs, and plays effects locally or for every peer. SkullFire runs once, in Start, using the
 * Colours and Eyes it has been given. It adds two particle layers that burn on the mesh surface,
 * one fixed glow per eye position and a point light, all under one holder. Vfx.Register must run
 * before any Clone, because it sets the storage parent and the ZNetScene name dictionary that each
 * copy is written into. Release forgets the names that Register recorded. Tint and the Shift
 * overloads share a thread-static flag that only the three-argument Tint sets. RegisterFx must
 * have run on a view before Everywhere can reach peers through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Start sets everything up from Colours and Eyes, so both must be assigned before the first
    /// frame the component is enabled. If no mesh is found or fewer than two colours are given, the
    /// component turns itself off and adds nothing.
    /// </summary>
    public sealed class SkullFire : MonoBehaviour            // a flame burning on the skull's mesh
    {
        /// <summary>
        /// Start reads the first entry, the entry at Length / 2 and the last entry. With three
        /// colours that is indices 0, 1 and 2. With two colours the middle and the tip are both
        /// index 1.
        /// </summary>
        public Color[] Colours;                              // base -> core -> tip
        /// <summary>
        /// These are positions in the mesh's local space, because the holder sits at the mesh's own
        /// transform. Each entry gets one glow, and null gives none.
        /// </summary>
        public Vector3[] Eyes;                               // where the two eye glows sit on the mesh

        /// <summary>
        /// Sets the emitter shape so particles start on the skull. Mesh emission needs read access
        /// to the mesh data, which is why the readable check picks the branch.
        /// </summary>
        private static void OnSurface(ParticleSystem ps, Mesh mesh)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            // Zeroing the offsets lines the shape up with the holder, which shares the mesh
            // transform, so mesh coordinates land where the mesh is drawn.
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;
            if (mesh.isReadable)
            {
                shape.shapeType = ParticleSystemShapeType.Mesh;
                shape.mesh = mesh;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle; // born on the surface of the mesh it wraps
                // Spawn points move 0.02 units out along each triangle's normal, so particles
                // start just outside the skin rather than inside it.
                shape.normalOffset = 0.02f;
            }
            else                                             // a mesh that cannot be read still burns, as a sphere
            {
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // The radius is 60% of the bounds' half-diagonal. Extents of (0.5, 0.5, 0.5) have
                // a magnitude of about 0.87, which gives a radius of about 0.52.
                shape.radius = mesh.bounds.extents.magnitude * 0.6f;
                // A thickness of 0.3 emits from the outer 30% of the radius instead of the whole
                // volume, so the flame stays near the shell.
                shape.radiusThickness = 0.3f;
                // The sphere is centred on the bounds centre, because the mesh origin need not be
                // its middle.
                shape.position = mesh.bounds.center;
            }
        }

        // A single glowing particle that stays in place: one burst per one-second loop, a long lifetime and no speed.
        private static void Glow(Transform parent, Vector3 at, float size)
        {
            // If no layer comes back, this eye simply gets no glow.
            ParticleSystem ps = HandFlames.Layer("fx_DvergerMage_Fire_start", "light_glow", parent);
            if (ps == null) return;
            ps.transform.localPosition = at;
            // The system is stopped and cleared first because Unity does not accept a new duration
            // while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            // With a cap of one particle, each one-second burst adds nothing while the glow is
            // alive. A new glow appears only after the 1000-second lifetime runs out.
            main.maxParticles = 1;
            main.startLifetime = 1000f;
            main.startSpeed = 0f;
            main.startSize3D = false;
            main.startSize = size;
            main.startColor = new Color(1f, 0.12f, 0.08f, 0.85f);
            // Local simulation and hierarchy scaling make the glow move and scale with the skull.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;
            main.startRotation = 0f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;                      // no steady stream: one particle from the burst
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 1) });
            HandFlames.Plain(ps);
            ParticleSystem.ShapeModule shape = ps.shape;
            // With the shape off, the particle is born exactly at the local position set above.
            shape.enabled = false;
            // Passing false plays only this system and not any child systems.
            ps.Play(false);
        }

        private void Start()
        {
            MeshFilter filter = GetComponentInChildren<MeshFilter>(true);
            // Returning before the holder is made leaves nothing behind when the input is
            // unusable.
            if (filter == null || filter.sharedMesh == null || Colours == null || Colours.Length < 2) { enabled = false; return; }
            Mesh mesh = filter.sharedMesh;
            Color core = Colours[0];
            // With four colours the middle is index 2. It feeds the spark ramp and the light
            // colour.
            Color middle = Colours[Colours.Length / 2];
            Color tip = Colours[Colours.Length - 1];
            Transform holder = new GameObject("TD skull fire").transform;
            // Keeping local values (false) gives the holder an identity local transform under the
            // mesh, so OnSurface, the eye positions and the bounds centre all use mesh
            // coordinates.
            holder.SetParent(filter.transform, false);

            ParticleSystem body = HandFlames.Layer("fx_fenring_frost_hand", "flameball_flipbook_gradient", holder);
            if (body != null)
            {
                HandFlames.Setup(body, 0.2f, 0.5f, 0.95f, 70f, 0.05f, 0.55f, false, HandFlames.Ramp(0f, core, 0.9f, 0.3f, middle, 0.8f, 1f, tip, 0f),
                    0f, 0.15f, 0.45f, new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.15f))); // swell, then fall away
                // OnSurface runs after Setup, so the emitter shape chosen here is the one in
                // force.
                OnSurface(body, mesh);
            }
            ParticleSystem sparks = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", holder);
            if (sparks != null)
            {
                HandFlames.Setup(sparks, 0.03f, 0.8f, 1.5f, 24f, 0.05f, 0.6f, false, HandFlames.Ramp(0f, middle, 1f, 0.4f, middle, 0.9f, 1f, tip, 0f),
                    0.1f, 0.5f, 0.8f, null);
                // The sparks take the same surface, or the same fallback sphere, as the body
                // flame.
                OnSurface(sparks, mesh);
            }
            if (Eyes != null)
                foreach (Vector3 at in Eyes)
                    Glow(holder, at, 0.1f);
            Light candle = new GameObject("TD skull light").AddComponent<Light>();
            candle.transform.SetParent(holder, false);
            // The bounds centre is in mesh space, which matches the holder's space.
            candle.transform.localPosition = mesh.bounds.center;
            candle.type = LightType.Point;
            candle.color = middle;
            candle.range = 4f;
            candle.intensity = 1.1f;
            candle.shadows = LightShadows.None;
        }
    }

    // ------------------------------------------------------------------ the object ------------------------------------------------------------------

    internal static class Vfx
    {
        /// <summary>
        /// Each name passes through Host.Id. Clone registers copies under these names, and other
        /// code looks them up by them.
        /// </summary>
        internal static readonly string Orb = Host.Id("TD_OrbGreen");
        internal static readonly string Shard = Host.Id("TD_OrbGreenShard");
        internal static readonly string OrbAoe = Host.Id("TD_OrbGreenAoe");
        internal static readonly string OrbHit = Host.Id("TD_OrbGreenHit");
        internal static readonly string SkeletonSword = Host.Id("TD_SkeletonSword");
        internal static readonly string SkeletonArcher = Host.Id("TD_SkeletonArcher");
        internal static readonly string Splinter = Host.Id("TD_Splinter");
        /// <summary>
        /// Clearing this in Register keeps a second registration from listing names twice.
        /// </summary>
        private static readonly List<string> made = new List<string>(); // names handed to Fx.Forget on release
        /// <summary>
        /// Clone parents every copy to this object, so it must be set before any Clone runs. A null
        /// value throws inside Clone, and Register's try blocks catch it.
        /// </summary>
        private static GameObject storage;

        /// <summary>
        /// Each builder has its own try, so a failure in one leaves the others' copies in place.
        /// </summary>
        internal static void Register(ZNetScene scene, GameObject store)
        {
            storage = store;
            made.Clear();
            // The private name cache is read by reflection. Clone writes each copy into it under
            // the stable hash of its name.
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            try { MakeOrb(scene, named); }
            catch (Exception e) { Host.Log.LogError("IT dung green orb failed: " + e); }
            try { MakeSplinter(scene, named); }
            catch (Exception e) { Host.Log.LogError("IT dung splinter failed: " + e); }
            try { MakeSkeletons(scene, named); }
            catch (Exception e) { Host.Log.LogError("IT dung skeletons failed: " + e); }
        }

        internal static void Release()
        {
            // Only the recorded names are forgotten. The copies themselves stay under the storage
            // object.
            foreach (string name in made) Fx.Forget(name);
            made.Clear();
            storage = null;
        }

        // A copy of a game prefab under its own name, registered with ZNetScene's prefab list and name cache.
        private static GameObject Clone(ZNetScene scene, Dictionary<int, GameObject> named, string source, string name)
        {
            GameObject original = scene.GetPrefab(source);
            // Callers check for null and skip the parts that depend on this copy.
            if (original == null) { Host.Log.LogWarning("IT dung: " + source + " is not in the game, " + name + " is not made."); return null; }
            GameObject copy = UnityEngine.Object.Instantiate(original, storage.transform, false);
            copy.name = name;
            // Assigning through the indexer replaces an entry with the same hash, so registering
            // again points the name at the newest copy.
            named[name.GetStableHashCode()] = copy;
            if (!scene.m_prefabs.Contains(copy)) scene.m_prefabs.Add(copy);
            made.Add(name);
            return copy;
        }

        // ------------------------------------------------- the green orb of Ahri -------------------------------------------------

        // Green copies of the orb, its returning shard, its blast and the ice shard hit effect.
        private static void MakeOrb(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            // The hit effect and the blast are cloned before the projectiles, because the
            // projectiles are then rewired to point at them.
            GameObject hit = Clone(scene, named, "fx_iceshard_hit", OrbHit);
            GameObject aoe = Clone(scene, named, "staff_OrbofAhri_aoe", OrbAoe);
            GameObject orb = Clone(scene, named, "staff_OrbofAhri_projectile", Orb);
            GameObject shard = Clone(scene, named, "staff_OrbofAhri_projectile_return", Shard);
            if (aoe != null)
            {
                foreach (Aoe the in aoe.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(the); // the blast is only a visual
                // Tinting the blast here covers it even if neither projectile is made.
                Tint(aoe, GreenHue);
            }
            if (hit != null) Tint(hit, GreenHue);
            foreach (GameObject proj in new GameObject[] { orb, shard })
            {
                if (proj == null) continue;
                Projectile projectile = proj.GetComponent<Projectile>();
                if (projectile == null) continue;
                // Returning and all spawns are cleared first. The shard then spawns the green
                // blast directly, and the orb picks it from a one-entry random list, one spawn per
                // hit. Without the blast, neither projectile spawns anything.
                projectile.m_projectileReturn = false;
                projectile.m_spawnOnHit = null;
                projectile.m_randomSpawnOnHit = new List<GameObject>();
                projectile.m_randomSpawnOnHitCount = 0;
                if (aoe != null && proj == shard) projectile.m_spawnOnHit = aoe;
                if (aoe != null && proj == orb) { projectile.m_randomSpawnOnHit = new List<GameObject> { aoe }; projectile.m_randomSpawnOnHitCount = 1; }
                if (hit != null && projectile.m_hitEffects != null && projectile.m_hitEffects.m_effectPrefabs != null)
                    foreach (EffectList.EffectData effect in projectile.m_hitEffects.m_effectPrefabs)
                    {
                        // Only hit effects whose prefab is named "fx_iceshard_hit" are swapped for
                        // the green copy. Any others are kept.
                        if (effect != null && effect.m_prefab != null && effect.m_prefab.name == "fx_iceshard_hit")
                            effect.m_prefab = hit;
                    }
                // This tints only the projectile's own hierarchy. The blast and hit it refers to
                // are separate objects, tinted above.
                Tint(proj, GreenHue);
            }
            Host.Log.LogInfo("IT dung: the green Orb of Ahri (" + Orb + ", " + Shard + ") is made.");
        }

        // The cluster bomb's splinter, flying straight without drag, bounces, area damage or sub-spawns.
        private static void MakeSplinter(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            GameObject splinter = Clone(scene, named, "staff_clusterbombstaff_splinter_projectile", Splinter);
            // If the copy has no Projectile, it stays registered with the game's settings.
            if (splinter == null) return;
            Projectile projectile = splinter.GetComponent<Projectile>();
            if (projectile == null) return;
            projectile.m_drag = 0f;
            projectile.m_bounce = false;
            projectile.m_maxBounces = 0;
            projectile.m_aoe = 0f;
            projectile.m_spawnOnHit = null;
            projectile.m_spawnCount = 0;
        }

        // The game's own skeletons, cut down: not persistent, no drops, undead faction.
        private static void MakeSkeletons(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            GameObject swordsman = Clone(scene, named, "Skeleton_NoArcher", SkeletonSword);
            GameObject archer = Clone(scene, named, "Skeleton", SkeletonArcher);
            foreach (GameObject skeleton in new GameObject[] { swordsman, archer })
            {
                if (skeleton == null) continue;          // one copy lost keeps the other
                ZNetView view = skeleton.GetComponent<ZNetView>();
                // The network object is marked non-persistent, and drops become an empty list
                // rather than null, so drop code finds nothing to give.
                if (view != null) view.m_persistent = false;
                CharacterDrop drops = skeleton.GetComponent<CharacterDrop>();
                if (drops != null) drops.m_drops = new List<CharacterDrop.Drop>();
                Character character = skeleton.GetComponent<Character>();
                if (character != null) character.m_faction = Character.Faction.Undead;
            }
            if (archer != null)
            {
                Humanoid humanoid = archer.GetComponent<Humanoid>();
                if (humanoid != null)                    // only bows for the archer
                {
                    GameObject bow = null;
                    // Takes the first weapon whose name contains "bow", ignoring case. Replacing
                    // the array with that one entry makes the random weapon pick always give the
                    // bow.
                    foreach (GameObject weapon in humanoid.m_randomWeapon)
                        if (weapon != null && weapon.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0) { bow = weapon; break; }
                    if (bow != null) humanoid.m_randomWeapon = new GameObject[] { bow };
                    else Host.Log.LogWarning("IT dung: the Skeleton has no bow among its weapons, the archer is a swordsman.");
                }
            }
            // This logs when at least one skeleton copy exists.
            if (swordsman != null || archer != null) Host.Log.LogInfo("IT dung: the Black Forest skeletons (" + SkeletonSword + ", " + SkeletonArcher + ") are made.");
        }

        // --------------------------------------------------- visuals ---------------------------------------------------

        private static readonly Dictionary<string, GameObject> visuals = new Dictionary<string, GameObject>();
        /// <summary>
        /// The holder is inactive, so clones made under it do not run Awake or OnEnable until their
        /// components have been stripped. DontDestroyOnLoad keeps it across scene changes, and it
        /// is made lazily by whichever visual method runs first.
        /// </summary>
        private static GameObject visualHolder;

        // A copy of a prefab, made on an inactive holder and stripped of its gameplay and network parts,
        // then placed in the world as a plain visual.
        internal static GameObject Visual(string prefab, Vector3 at, float scale = 1f)
        {
            // The game's own prefab when it is loaded, otherwise a load by name.
            ZNetScene scene = ZNetScene.instance;
            // The game's prefab is tried first. Otherwise a load by name is tried, and a failed
            // load is logged and returns null.
            GameObject original = scene != null ? scene.GetPrefab(prefab) : null;
            if (original == null)
            {
                try { original = WaterSource.LoadPrefabByName(prefab); }
                catch (Exception e) { Host.Log.LogWarning("IT dung visual " + prefab + ": " + e.Message); }
            }
            if (original == null) return null;
            if (visualHolder == null)
            {
                visualHolder = new GameObject("IT dung visual holder");
                visualHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(visualHolder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, visualHolder.transform, false);
            // DestroyImmediate removes the parts at once, while the clone is still inactive, so
            // none of them is still present when it wakes.
            foreach (Projectile gone in clone.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (Aoe gone in clone.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (ItemDrop gone in clone.GetComponentsInChildren<ItemDrop>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (LODGroup gone in clone.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (ZSyncTransform gone in clone.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (ZNetView gone in clone.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (TimedDestruction gone in clone.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (Collider gone in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (Rigidbody gone in clone.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(gone);
            // Detaching with false turns the local position into the world position. The position
            // and scale are then set directly.
            clone.transform.SetParent(null, false);
            clone.transform.position = at;
            // A scale of about 1 leaves the prefab's own local scale untouched.
            if (!Mathf.Approximately(scale, 1f)) clone.transform.localScale = Vector3.one * scale;
            // Activating last is what lets the stripped clone wake for the first time.
            clone.SetActive(true);
            return clone;
        }

        // The Obelisk built from the game's elite charred stone spawner, stripped bare and tinted green.
        internal static GameObject ObeliskVisual(Transform parent, float scale)
        {
            ZNetScene scene = ZNetScene.instance;
            // Unlike Visual, this has no load-by-name fallback. Without a scene or the prefab, it
            // returns null.
            GameObject original = scene != null ? scene.GetPrefab("Spawner_CharredStone_Elite") : null;
            if (original == null) return null;
            if (visualHolder == null)
            {
                visualHolder = new GameObject("IT dung visual holder");
                visualHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(visualHolder);
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, visualHolder.transform, false);
            clone.name = Host.Id("TD_ObeliskStone");
            foreach (SpawnArea gone in clone.GetComponentsInChildren<SpawnArea>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (Destructible gone in clone.GetComponentsInChildren<Destructible>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (DropOnDestroyed gone in clone.GetComponentsInChildren<DropOnDestroyed>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (HoverText gone in clone.GetComponentsInChildren<HoverText>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (LODGroup gone in clone.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (Collider gone in clone.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(gone);
            foreach (ZNetView gone in clone.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(gone);
            Tint(clone, GreenHue);                           // nearly colourless stone keeps its colour: only coloured parts turn green
            // The parent is set last. Then the local transform is reset so the stone sits at the
            // parent's origin with a uniform scale.
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one * scale;
            clone.SetActive(true);
            return clone;
        }

        // ------------------------------------------------------ tinting ------------------------------------------------------

        internal const float GreenHue = 0.31f;

        /// <summary>
        /// Shift reads this flag. ThreadStatic keeps a value set on one thread from affecting a
        /// tint on another.
        /// </summary>
        [ThreadStatic]
        private static bool whitesToo;                   // when set, colourless colours are tinted too, at full saturation

        // The tint with the caller's choice on colourless colours.
        internal static void Tint(GameObject go, float hue, bool whites)
        {
            // The finally block resets the flag even if tinting throws, so later plain Tint calls
            // do not tint whites.
            whitesToo = whites;
            try { Tint(go, hue); }
            finally { whitesToo = false; }
        }

        // Moves every particle, material and light colour of the object to the given hue, keeping saturation
        // and value. Materials are copied so the shared ones stay untouched.
        internal static void Tint(GameObject go, float hue)
        {
            // Start colours are always shifted. Colour over lifetime, colour by speed and trail
            // colours are shifted only when their module is enabled.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Shift(main.startColor, hue);
                ParticleSystem.ColorOverLifetimeModule over = ps.colorOverLifetime;
                if (over.enabled) over.color = Shift(over.color, hue);
                ParticleSystem.ColorBySpeedModule by = ps.colorBySpeed;
                if (by.enabled) by.color = Shift(by.color, hue);
                ParticleSystem.TrailModule trail = ps.trails;
                if (trail.enabled)
                {
                    trail.colorOverLifetime = Shift(trail.colorOverLifetime, hue);
                    trail.colorOverTrail = Shift(trail.colorOverTrail, hue);
                }
            }
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array, so slots are replaced in it and assigned back
                // only when at least one material was copied. Each call makes fresh material
                // copies.
                Material[] materials = renderer.sharedMaterials; // a private material per copy: the shared one belongs to the prefab
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    Material material = new Material(materials[i]);
                    // Each colour property the material has is shifted. Properties it lacks are
                    // skipped.
                    foreach (string property in new string[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor", "_EmissiveColor", "_MainColor", "_Tint" })
                    {
                        if (!material.HasProperty(property)) continue;
                        material.SetColor(property, Shift(material.GetColor(property), hue));
                    }
                    materials[i] = material;
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.color = Shift(light.color, hue);
        }

        /// <summary>
        /// Replaces the hue and keeps the value. For example, (1, 0.5, 0) has a saturation of 1 and
        /// a value of 1, giving HSVToRGB(0.31, 1, 1) = (0.14, 1, 0). Alpha is kept.
        /// </summary>
        internal static Color Shift(Color c, float hue)
        {
            // HDR colours are measured clamped, then scaled back up by their brightest component.
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)), out float _,
                out float sat, out float val);
            // Below a saturation of 0.12 the colour is returned as it came. For example, (2, 1, 1)
            // clamps to white with a saturation of 0 and stays unchanged, unless whitesToo is set.
            if (sat < 0.12f && !whitesToo) return c;
            Color shifted = Color.HSVToRGB(hue, whitesToo ? 1f : sat, val);
            float ceiling = Mathf.Max(c.r, c.g, c.b);
            // With whitesToo, (2, 1, 1) becomes (0.14, 1, 0) at full saturation, then is scaled by
            // its ceiling of 2 to (0.28, 2, 0). Colours whose components all stay at or below 1
            // are not scaled.
            if (ceiling > 1f)
            {
                shifted.r *= ceiling;
                shifted.g *= ceiling;
                shifted.b *= ceiling;
            }
            shifted.a = c.a;
            return shifted;
        }

        private static Gradient Shift(Gradient g, float hue)
        {
            // The colour keys are shifted in their own copy, while the alpha keys and mode carry
            // over to a new Gradient, so the source gradient is not edited.
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color, hue);
            Gradient shifted = new Gradient();
            shifted.SetKeys(keys, g.alphaKeys);
            shifted.mode = g.mode;
            return shifted;
        }

        // The mode is kept: a two-colour or random-between-two particle keeps its tonal range on the new hue.
        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, float hue)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Shift(g.color, hue));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, hue), Shift(g.colorMax, hue));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, hue), Shift(g.gradientMax, hue));
                // RandomColor picks from a gradient. It is rebuilt from the shifted gradient, and
                // its mode is set back because a gradient built this way is in Gradient mode.
                default: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue)) { mode = ParticleSystemGradientMode.RandomColor };
            }
        }

        // ------------------------------------------------------------------ on screen ------------------------------------------------------------------

        private const string FxRpc = "td_fx";

        internal static void RegisterFx(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return;
            // The handler ignores the sender and plays the effect on this peer. Everywhere depends
            // on this registration existing on each peer's copy of the view.
            nview.Register<string, Vector3, float>(FxRpc, (_, name, at, scale) => PlayLocal(name, at, scale));
        }

        // Plays an effect here. "@storm:<value>" and "@shards:<value>" are special effects; otherwise
        // "<prefab>@<lifetime>" names a prefab with an optional lifetime, 6 seconds by default.
        private static void PlayLocal(string name, Vector3 at, float scale)
        {
            try
            {
                CultureInfo invariant = CultureInfo.InvariantCulture;
                if (name.StartsWith("@storm:"))
                {
                    // "@storm:2.5" parses "2.5" from index 7 onward. A value that will not parse
                    // plays nothing.
                    if (float.TryParse(name.Substring(7), NumberStyles.Float, invariant, out float sw))
                        StormSpot.Spawn(at, sw, scale);
                    return;
                }
                if (name.StartsWith("@shards:"))
                {
                    if (float.TryParse(name.Substring(8), NumberStyles.Float, invariant, out float sb))
                        ShardBurst.Spawn(at, sb, Mathf.RoundToInt(scale));
                    return;
                }
                float life = 6f;
                int split = name.IndexOf('@');
                // "fx_name@3" gives a lifetime of 3 and the name "fx_name". A failed parse leaves
                // the lifetime at 0. A name starting with '@' has a split of 0 and is played
                // whole, for 6 seconds.
                if (split > 0)
                {
                    float.TryParse(name.Substring(split + 1), NumberStyles.Float, invariant, out life);
                    name = name.Substring(0, split);
                }
                Fx.Play(name, at, Quaternion.identity, life, scale, null);
            }
            catch (Exception e) { Host.Log.LogWarning("IT dung fx " + name + ": " + e.Message); }
        }

        // Plays an effect on every peer through the object's RPC.
        internal static void Everywhere(ZNetView nview, string name, Vector3 at, float scale = 1f)
        {
            if (nview == null || !nview.IsValid()) { PlayLocal(name, at, scale); return; } // an unsynced shot shows here and only here
            // This goes through the registered RPC name, so each peer needs RegisterFx on this
            // view to play it.
            nview.InvokeRPC(ZNetView.Everybody, FxRpc, name, at, scale);
        }
    }
}
