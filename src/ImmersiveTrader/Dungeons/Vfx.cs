using BepInEx.Logging;
using HarmonyLib;
using SoftReferenceableAssets;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Our own visual effects. Each one is cloned from a prefab the game already ships, tinted, and registered
    /// under our own name.
    ///
    /// The clone goes into the scene's prefab list (ZNetScene.m_prefabs) and into its named prefab list, so that
    /// GetPrefab finds it by the hash of our name.
    /// </summary>
    internal static class Vfx
    {
        /// <summary>The Orb of Ahri projectile, tinted light green.</summary>
        internal const string Orb = "ITD_OrbGreen";
        /// <summary>The orb's returning projectile, tinted light green.</summary>
        internal const string Shard = "ITD_OrbGreenShard";
        /// <summary>The orb's area effect, tinted light green, with its damage removed.</summary>
        internal const string OrbAoe = "ITD_OrbGreenAoe";
        /// <summary>The hit effect of the frost orb, tinted light green.</summary>
        internal const string OrbHit = "ITD_OrbGreenHit";
        /// <summary>A skeleton with a sword.</summary>
        internal const string SkeletonSword = "ITD_SkeletonSword";
        /// <summary>A skeleton with a bow.</summary>
        internal const string SkeletonArcher = "ITD_SkeletonArcher";
        /// <summary>The splinter of the cluster bomb staff.</summary>
        internal const string Splinter = "ITD_Splinter";

        /// <summary>Light green, as a hue (0..1). Value and saturation are kept from the original.</summary>
        internal const float GreenHue = 0.31f;
        private static GameObject storage;
        private static GameObject visualHolder;

        /// <summary>Every clone we have made, so they can be forgotten on release.</summary>
        private static readonly List<string> made = new List<string>();
        private static readonly Dictionary<string, GameObject> visuals = new Dictionary<string, GameObject>();
        private const string FxRpc = "td_fx";

        /// <summary>Called once, when ZNetScene has read its prefab list.</summary>
        internal static void Register(ZNetScene scene, GameObject store)
        {
            storage = store;
            made.Clear();
            Dictionary<int, GameObject> named;
            // GetPrefab looks clones up by the hash of their name in this private dictionary, so a
            // clone must be added here as well as to m_prefabs.
            named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);

            // Each family is built in its own try, so one that throws still lets the others be
            // made.
            try { MakeOrb(scene, named); } catch (Exception ex) { Host.Log.LogError("IT dung green orb failed: " + ex); }
            try { MakeSplinter(scene, named); } catch (Exception ex) { Host.Log.LogError("IT dung splinter failed: " + ex); }
            try { MakeSkeletons(scene, named); } catch (Exception ex) { Host.Log.LogError("IT dung skeletons failed: " + ex); }
        }

        /// <summary>Called when ZNetScene is destroyed (leaving the game, or a server shutdown). The clones are gone with it.</summary>
        internal static void Release()
        {
            // Release empties the list, so a later Register starts from an empty list.
            foreach (string name in made) Fx.Forget(name);
            made.Clear();
            // Clone parents copies under storage, so Register must set it before any Clone call.
            storage = null;
        }

        /// <summary>
        /// Copies the game's prefab into our own storage and registers the copy under our name, in the named prefab
        /// list and in the scene's prefab list. Returns null when the game has no such prefab.
        /// </summary>
        private static GameObject Clone(ZNetScene scene, Dictionary<int, GameObject> named, string source, string name)
        {
            GameObject original = scene.GetPrefab(source);
            if (original == null) { Host.Log.LogWarning("IT dung: " + source + " is not in the game, " + name + " is not made."); return null; }

            // The copy lives under the storage object. Passing false keeps the prefab's local
            // transform instead of recomputing it against the new parent.
            GameObject copy = UnityEngine.Object.Instantiate(original, storage.transform, false);
            copy.name = name;
            // This assigns by hash rather than adding, so registering the same name twice replaces
            // the entry instead of throwing.
            named[name.GetStableHashCode()] = copy;
            // The Contains check keeps a second Register from listing the same object twice.
            if (!scene.m_prefabs.Contains(copy)) scene.m_prefabs.Add(copy);
            made.Add(name);
            return copy;
        }

        /// <summary>The Orb of Ahri, its return projectile and its area effect, tinted light green, with a tinted clone of the frost orb's hit effect. The area effect's Aoe scripts are removed, so it deals no damage.</summary>
        private static void MakeOrb(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            // The hit and area clones are made before the projectiles because the projectiles are
            // re-pointed at them below. A missing one stays null and is skipped.
            GameObject hit = Clone(scene, named, "fx_iceshard_hit", OrbHit);
            GameObject aoe = Clone(scene, named, "staff_OrbofAhri_aoe", OrbAoe);
            GameObject cast = Clone(scene, named, "staff_OrbofAhri_projectile", Orb);
            GameObject shard = Clone(scene, named, "staff_OrbofAhri_projectile_return", Shard);

            if (aoe != null)
            {
                // DestroyImmediate removes the component now. Destroy would wait until the end of
                // the frame, and a deferred removal may not take effect on an object kept as a
                // prefab.
                foreach (Aoe blast in aoe.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(blast);
                Tint(aoe, GreenHue);
            }
            if (hit != null) Tint(hit, GreenHue);

            // The projectiles no longer return; the shard spawns the green area effect on hit, the orb spawns it as its random spawn, and the frost hit effect is swapped for the green one.
            foreach (GameObject spell in new[] { cast, shard })
            {
                if (spell == null) continue;
                Projectile p = spell.GetComponent<Projectile>();
                if (p == null) continue;
                // Every spawn setting is cleared first, then only the one that belongs to this
                // projectile is set back. The other keeps nothing from the game's original.
                p.m_projectileReturn = false;
                p.m_spawnOnHit = null;
                p.m_randomSpawnOnHit = new List<GameObject>();
                p.m_randomSpawnOnHitCount = 0;
                if (aoe != null && spell == shard) p.m_spawnOnHit = aoe;
                if (aoe != null && spell == cast) { p.m_randomSpawnOnHit = new List<GameObject> { aoe }; p.m_randomSpawnOnHitCount = 1; }
                // Only entries that point at the game's frost hit prefab, matched by name, are
                // swapped. Other hit effects keep their prefab.
                if (hit != null && p.m_hitEffects != null && p.m_hitEffects.m_effectPrefabs != null)
                    foreach (EffectList.EffectData e in p.m_hitEffects.m_effectPrefabs)
                        if (e != null && e.m_prefab != null && e.m_prefab.name == "fx_iceshard_hit") e.m_prefab = hit;
                // Tint reaches only this object's children. The area and hit clones it now
                // references are tinted on their own above.
                Tint(spell, GreenHue);
            }
            Host.Log.LogInfo("IT dung: the green Orb of Ahri (ITD_OrbGreen, ITD_OrbGreenShard) is made.");
        }

        /// <summary>The cluster bomb splinter, without drag, bounces, area damage or anything spawned on hit.</summary>
        private static void MakeSplinter(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            GameObject splinter = Clone(scene, named, "staff_clusterbombstaff_splinter_projectile", Splinter);
            if (splinter == null) return;
            Projectile p = splinter.GetComponent<Projectile>();
            if (p == null) return;
            p.m_drag = 0f;
            p.m_bounce = false;
            p.m_maxBounces = 0;
            p.m_aoe = 0f;
            p.m_spawnOnHit = null;
            p.m_spawnCount = 0;
        }

        /// <summary>A sword skeleton and an archer skeleton. They are not persistent, have no drops and belong to the undead faction; the archer keeps only its bow.</summary>
        private static void MakeSkeletons(ZNetScene scene, Dictionary<int, GameObject> named)
        {
            GameObject sword = Clone(scene, named, "Skeleton_NoArcher", SkeletonSword);
            GameObject archer = Clone(scene, named, "Skeleton", SkeletonArcher);

            foreach (GameObject skeleton in new[] { sword, archer })
            {
                if (skeleton == null) continue;
                ZNetView nview = skeleton.GetComponent<ZNetView>();
                // Non-persistent, so these skeletons are not kept in the saved world.
                if (nview != null) nview.m_persistent = false;
                CharacterDrop drops = skeleton.GetComponent<CharacterDrop>();
                // An empty list rather than null, so code that walks the drops finds nothing to
                // drop.
                if (drops != null) drops.m_drops = new List<CharacterDrop.Drop>();
                Character c = skeleton.GetComponent<Character>();
                if (c != null) c.m_faction = Character.Faction.Undead;
            }

            if (archer != null)
            {
                Humanoid h = archer.GetComponent<Humanoid>();
                if (h != null)
                {
                    GameObject bow = null;
                    // The first weapon whose name contains "bow", in any case, is kept. If none
                    // matches, the random weapon list is left whole.
                    foreach (GameObject weapon in h.m_randomWeapon)
                        if (weapon != null && weapon.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0) { bow = weapon; break; }
                    if (bow != null) h.m_randomWeapon = new[] { bow };
                    else Host.Log.LogWarning("IT dung: the Skeleton has no bow among its weapons, the archer is a swordsman.");
                }
            }

            // This logs when at least one skeleton was made, even if the other was not.
            if (sword != null || archer != null) Host.Log.LogInfo("IT dung: the Black Forest skeletons (ITD_SkeletonSword, ITD_SkeletonArcher) are made.");
        }

        /// <summary>
        /// A copy of a game prefab for looks only: everything that would act, network or collide is stripped.
        /// Returns null when the prefab is not found.
        /// </summary>
        internal static GameObject Visual(string prefab, Vector3 at, float scale = 1f)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject original = scene != null ? scene.GetPrefab(prefab) : null;
            if (original == null) return null;

            if (visualHolder == null)
            {
                visualHolder = new GameObject("IT dung visual holder");
                // The holder is inactive, so a copy made under it is inactive too. Its scripts
                // don't wake up before the stripping below.
                visualHolder.SetActive(false);
                // DontDestroyOnLoad keeps the holder through scene loads, so later copies can be
                // made under it.
                UnityEngine.Object.DontDestroyOnLoad(visualHolder);
            }

            GameObject copy = UnityEngine.Object.Instantiate(original, visualHolder.transform, false);
            // The copy is stripped while it is still inactive under the holder. Nothing that acts,
            // syncs or collides ever runs on it.
            foreach (Projectile p in copy.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.DestroyImmediate(p);
            foreach (Aoe aoe in copy.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(aoe);
            foreach (ItemDrop item in copy.GetComponentsInChildren<ItemDrop>(true)) UnityEngine.Object.DestroyImmediate(item);
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            // ZSyncTransform goes before ZNetView because it works through the view.
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(sync);
            foreach (ZNetView nview in copy.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nview);
            foreach (TimedDestruction timed in copy.GetComponentsInChildren<TimedDestruction>(true)) UnityEngine.Object.DestroyImmediate(timed);
            foreach (Collider col in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            // Rigidbodies go after the colliders, so no collider is left on a body that is being
            // removed.
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);

            // Detaching makes the copy a root object. Its active state then depends on itself
            // alone, and the SetActive below shows it.
            copy.transform.SetParent(null, false);
            copy.transform.position = at;
            // A scale of 1 keeps the prefab's own scale. Any other value replaces it rather than
            // multiplying it: 2 gives (2,2,2) even if the prefab was at 0.5.
            if (!Mathf.Approximately(scale, 1f)) copy.transform.localScale = Vector3.one * scale;
            copy.SetActive(true);
            return copy;
        }

        /// <summary>A look-only copy of the charred stone spawner, tinted light green, placed under the parent.</summary>
        internal static GameObject ObeliskVisual(Transform parent, float scale)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject original = scene != null ? scene.GetPrefab("Spawner_CharredStone_Elite") : null;
            if (original == null) return null;

            if (visualHolder == null)
            {
                visualHolder = new GameObject("IT dung visual holder");
                visualHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(visualHolder);
            }

            GameObject copy = UnityEngine.Object.Instantiate(original, visualHolder.transform, false);
            // This name lets the copy be told apart from the game's spawner in the hierarchy.
            copy.name = "ITD_ObeliskStone";
            foreach (SpawnArea spawner in copy.GetComponentsInChildren<SpawnArea>(true)) UnityEngine.Object.DestroyImmediate(spawner);
            foreach (Destructible destructible in copy.GetComponentsInChildren<Destructible>(true)) UnityEngine.Object.DestroyImmediate(destructible);
            foreach (DropOnDestroyed drop in copy.GetComponentsInChildren<DropOnDestroyed>(true)) UnityEngine.Object.DestroyImmediate(drop);
            foreach (HoverText hover in copy.GetComponentsInChildren<HoverText>(true)) UnityEngine.Object.DestroyImmediate(hover);
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
            foreach (Collider col in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            foreach (ZNetView nview in copy.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(nview);
            // The tint is applied while the copy is still inactive, before it is shown.
            Tint(copy, GreenHue);

            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // Unlike Visual, the scale is always set here, so the prefab's own scale is never
            // kept.
            copy.transform.localScale = Vector3.one * scale;
            copy.SetActive(true);
            return copy;
        }

        /// <summary>Registers the effect RPC on the given ZNetView, so a client plays the effects it is told to.</summary>
        internal static void RegisterFx(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return;
            // The handler runs on each peer that receives the call. A failed play is logged and
            // not thrown back into the network code.
            nview.Register<string, Vector3, float>(FxRpc, (long sender, string name, Vector3 at, float scale) =>
            {
                try { Fx.Play(name, at, Quaternion.identity, 6f, scale); }
                catch (Exception ex) { Host.Log.LogWarning("IT dung fx " + name + ": " + ex.Message); }
            });
        }

        /// <summary>Plays an effect on every peer through the nview's RPC, or only locally when there is no valid nview.</summary>
        internal static void Everywhere(ZNetView nview, string name, Vector3 at, float scale = 1f)
        {
            if (nview == null || !nview.IsValid()) { Fx.Play(name, at, Quaternion.identity, 6f, scale); return; }
            // Everybody includes this peer, so the effect plays locally through the RPC as well,
            // with no separate local call.
            nview.InvokeRPC(ZNetView.Everybody, FxRpc, name, at, scale);
        }

        /// <summary>
        /// Shifts the hue of every particle system, material colour and light in the object. Materials are copied,
        /// so the game's own stay as they are.
        /// </summary>
        internal static void Tint(GameObject go, float hue)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = Shift(main.startColor, hue);
                ParticleSystem.ColorOverLifetimeModule overLifetime = ps.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = Shift(overLifetime.color, hue);
                ParticleSystem.ColorBySpeedModule bySpeed = ps.colorBySpeed;
                if (bySpeed.enabled) bySpeed.color = Shift(bySpeed.color, hue);
                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Shift(trails.colorOverLifetime, hue);
                    trails.colorOverTrail = Shift(trails.colorOverTrail, hue);
                }
            }

            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array. The edited array must be assigned
                // back for the renderer to use it.
                Material[] materials = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    // Each non-null slot gets a new material, even one with none of the colour
                    // properties. The game's shared material is never written to.
                    Material copy = new Material(materials[i]);
                    foreach (string property in new[] { "_Color", "_TintColor", "_BaseColor", "_EmissionColor", "_EmissiveColor", "_MainColor", "_Tint" })
                        if (copy.HasProperty(property)) copy.SetColor(property, Shift(copy.GetColor(property), hue));
                    materials[i] = copy;
                    changed = true;
                }
                if (changed) r.sharedMaterials = materials;
            }

            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.color = Shift(light.color, hue);
        }

        /// <summary>
        /// Hue shift with the original's saturation and value, and with HDR brightness above 1 kept.
        /// </summary>
        internal static Color Shift(Color c, float hue)
        {
            float h, s, v;
            // HSV is taken from colours clamped to 0..1. For example, HDR (2, 0.5, 0.5) reads as
            // (1, 0.5, 0.5): s = 0.5, v = 1.
            Color.RGBToHSV(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b)), out h, out s, out v);
            // Near-grey colours keep their hue and their HDR values untouched, alpha included.
            if (s < 0.12f) return c; // white and the like are not tinted
            Color shifted = Color.HSVToRGB(hue, s, v);
            float boost = Mathf.Max(c.r, c.g, c.b);
            // HDR brightness comes back only when a channel was above 1. In the example above,
            // HSVToRGB(0.31, 0.5, 1) is scaled by 2.
            if (boost > 1f) { shifted.r *= boost; shifted.g *= boost; shifted.b *= boost; }
            // Alpha is never shifted.
            shifted.a = c.a;
            return shifted;
        }

        private static Gradient Shift(Gradient g, float hue)
        {
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Shift(keys[i].color, hue);
            Gradient shifted = new Gradient();
            // Only the colour keys change. Alpha keys and blend mode are copied over.
            shifted.SetKeys(keys, g.alphaKeys);
            shifted.mode = g.mode;
            return shifted;
        }

        private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient g, float hue)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Shift(g.color, hue));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Shift(g.colorMin, hue), Shift(g.colorMax, hue));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Shift(g.gradientMin, hue), Shift(g.gradientMax, hue));
                // The remaining mode, RandomColor, picks from a gradient. It is rebuilt from the
                // shifted gradient and the mode is set back.
                default:
                    ParticleSystem.MinMaxGradient randomBetween = new ParticleSystem.MinMaxGradient(Shift(g.gradient, hue));
                    randomBetween.mode = ParticleSystemGradientMode.RandomColor;
                    return randomBetween;
            }
        }
    }
}
