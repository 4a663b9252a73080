using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Builds scenery by copying game prefabs and taking off what would make them behave as game
    /// objects; the copies are neither saved nor synced.
    /// </summary>
    internal static partial class Scenery
    {
#if ITD_TWIN // the ObriNia.Dungeons partial holds these
        /// <summary>
        /// One inactive holder is shared by every copy and kept across scene loads; copies only
        /// pass through it before going to their real parent.
        /// </summary>
        private static GameObject holder;

        private static Material stone;

        /// <summary>
        /// When false, joints are left on props even though their rigidbodies are removed below.
        /// </summary>
        internal static bool RemoveJoints;

        // A building piece copied as plain scenery: no wear, no piece data,
        // no network view.
        internal static GameObject Piece(string prefab, Transform parent, Vector3 localPosition, Quaternion localRotation)
        {
            ZNetScene scene = ZNetScene.instance;
            // Returns null with a warning when the scene is not up yet or the name is unknown, so
            // callers must allow for a null piece.
            GameObject template = scene != null ? scene.GetPrefab(prefab) : null;
            if (template == null)
            {
                Host.Log.LogWarning("IT dung scenery: no prefab " + prefab);
                return null;
            }

            // Copies are made under an inactive holder so that no Awake runs
            // before the unwanted components are gone.
            if (holder == null)
            {
                holder = new GameObject("IT dung scenery holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            GameObject copy = UnityEngine.Object.Instantiate(template, holder.transform, false);
            copy.name = prefab;

            // DestroyImmediate is needed here: a deferred Destroy would leave these components in
            // place when the copy becomes active under its parent.
            foreach (WearNTear wnt in copy.GetComponents<WearNTear>()) UnityEngine.Object.DestroyImmediate(wnt);
            foreach (global::Piece piece in copy.GetComponents<global::Piece>()) UnityEngine.Object.DestroyImmediate(piece);
            foreach (ZNetView zdo in copy.GetComponents<ZNetView>()) UnityEngine.Object.DestroyImmediate(zdo);

            // Reparenting to an active parent is what finally runs Awake, now on the stripped copy
            // only.
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = localPosition;
            copy.transform.localRotation = localRotation;
            return copy;
        }
#endif

        // A prop copied as scenery: every behaviour but the visual ones is
        // taken off.
        internal static GameObject Prop(string prefab, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject template = scene != null ? scene.GetPrefab(prefab) : null;
            if (template == null)
            {
                // Prefabs that the network scene does not list are looked up by name through the
                // water-source loader; a failure there is logged and the location lookup is tried
                // next.
                try { template = WaterSource.LoadPrefabByName(prefab); }
                catch (System.Exception ex) { Host.Log.LogWarning("IT dung scenery " + prefab + ": " + ex.Message); }
            }
            // Not a prefab: try a ZoneSystem location of that name.
            if (template == null)
            {
                try
                {
                    ZoneSystem zs = ZoneSystem.instance;
                    if (zs != null) foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
                            if (string.Equals(loc.m_name, prefab, StringComparison.OrdinalIgnoreCase))
                            {
                                // The location asset may not be loaded yet, so it is loaded before
                                // being read.
                                loc.m_prefab.Load();
                                template = loc.m_prefab.Asset;
                                break;
                            }
                }
                catch (System.Exception ex) { Host.Log.LogWarning("IT dung scenery (location) " + prefab + ": " + ex.Message); }
            }
            if (template == null) return null;

            if (holder == null)
            {
                holder = new GameObject("IT dung scenery holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            GameObject copy = UnityEngine.Object.Instantiate(template, holder.transform, false);
            copy.name = prefab;

            // Crypt kit pieces carry loot, water and spawners as children; these are removed by
            // name before the general stripping.
            if (prefab.StartsWith("sunkencrypt_new_", StringComparison.Ordinal)) StripCryptJunk(copy);

            // Creatures under the prop are removed whole, not just their behaviour, so no body
            // mesh stays behind; the root itself is kept.
            foreach (Character c in copy.GetComponentsInChildren<Character>(true))
                if (c.gameObject != copy) UnityEngine.Object.DestroyImmediate(c.gameObject);

            foreach (RandomFlyingBird bird in copy.GetComponentsInChildren<RandomFlyingBird>(true))
                if (bird != null && bird.gameObject != copy) UnityEngine.Object.DestroyImmediate(bird.gameObject);

            // RandomSpawn choices are rolled here, seeded by prefab and
            // position so the same prop always comes out the same.
            System.Random flat = new System.Random(prefab.GetStableHashCode() ^ Mathf.RoundToInt(localPosition.x * 10f) * 73856093
                                                                ^ Mathf.RoundToInt(localPosition.z * 10f) * 19349663);
            foreach (RandomSpawn spawn in copy.GetComponentsInChildren<RandomSpawn>(true))
            {
                // A chance of 100 always keeps the object, and a chance of 0 keeps it only on an
                // exact 0.0 roll.
                bool keep = flat.NextDouble() * 100.0 <= spawn.m_chanceToSpawn;
                if (spawn.m_OffObject != null) spawn.m_OffObject.SetActive(!keep);
                if (!keep) spawn.gameObject.SetActive(false);
            }

            MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
            // Destroyed in reverse order so that components which depend on later ones go first.
            for (int i = behaviours.Length - 1; i >= 0; i--)
            {
                MonoBehaviour b = behaviours[i];
                // Network views are skipped here and removed in their own pass afterwards, once
                // nothing that might still use them is left.
                if (b == null || b is ZNetView || keepBehaviours.Contains(b.GetType().Name)) continue;
                UnityEngine.Object.DestroyImmediate(b);
            }
            foreach (ZNetView zdo in copy.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(zdo);
            if (RemoveJoints)
            {
                foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            }
            // Without rigidbodies the remaining colliders are static, so copied props never fall
            // or get pushed.
            foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);

            // The scale is set last, after the reparent, so it is relative to the new parent.
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = localPosition;
            copy.transform.localRotation = localRotation;
            copy.transform.localScale = localScale;
            return copy;
        }

#if ITD_TWIN // the ObriNia.Dungeons partial holds these
        // Removes water, loot, spawners and runestones that the crypt kit
        // pieces carry along.
        private static void StripCryptJunk(GameObject go)
        {
            List<GameObject> kill = new List<GameObject>();
            // Matches are collected first and destroyed afterwards, because destroying while
            // walking the hierarchy would break the walk.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.gameObject == go) continue;
                string name = t.name;
                // Only a child named exactly "wall" is removed; names that merely start with it
                // are kept.
                if (name.StartsWith("waterflow", StringComparison.OrdinalIgnoreCase) || name == "wall")
                {
                    kill.Add(t.gameObject);
                    continue;
                }
                if (name.StartsWith("mudpile", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("TreasureChest", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("Pickable_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("Spawner_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("WaterCube", StringComparison.OrdinalIgnoreCase) ||
                    t.GetComponent<WaterVolume>() != null ||
                    name.IndexOf("Vegvisir", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("runestone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    t.GetComponent<Vegvisir>() != null ||
                    t.GetComponent<Container>() != null ||
                    t.GetComponent<PickableItem>() != null) kill.Add(t.gameObject);
            }
            // The null check covers a child that was already destroyed along with a listed
            // ancestor.
            foreach (GameObject dead in kill) if (dead != null) UnityEngine.Object.DestroyImmediate(dead);
        }

        // A prop without colliders.
        internal static GameObject Decor(string prefab, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            GameObject copy = Prop(prefab, parent, localPosition, localRotation, localScale);
            if (copy != null)
                foreach (Collider c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            return copy;
        }

        /// <summary>
        /// Silences particles and lights under the object; the effects stay on the object, only
        /// stopped or disabled.
        /// </summary>
        internal static void NoFx(GameObject go)
        {
            foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                r.enabled = false;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>
        /// An invisible box collider; an unknown layer name leaves the object on the default layer.
        /// </summary>
        internal static GameObject Body(string name, Transform parent, Vector3 localPosition, Vector3 size, string layer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            int index = LayerMask.NameToLayer(layer);
            if (index >= 0) go.layer = index;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            return go;
        }

        // The stone material of the stone floor piece, looked up once.
        internal static Material Stone()
        {
            // The lookup is retried on every call while no material has been found, for example
            // before the scene exists.
            if (stone != null) return stone;
            ZNetScene scene = ZNetScene.instance;
            GameObject probe = scene != null ? scene.GetPrefab("stone_floor_2x2") : null;
            if (probe != null)
                foreach (MeshRenderer mr in probe.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m = mr.sharedMaterial;
                    if (m == null) continue;
                    string named = m.name.ToLowerInvariant();
                    // The first stone material that is neither worn nor snowy is taken; if none
                    // matches, null is returned and cubes keep their default material.
                    if (named.Contains("stone") && !named.Contains("worn") && !named.Contains("snow")) { stone = m; break; }
                }
            return stone;
        }

        // A stone-textured cube.
        internal static GameObject Box(string name, Transform parent, Vector3 localPosition, Vector3 size, string layer, bool keepCollider)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            Material m = Stone();
            if (m != null) go.GetComponent<MeshRenderer>().sharedMaterial = m;
            Collider c = go.GetComponent<Collider>();
            // Destroy is deferred, so the collider is still there until the end of the frame.
            if (!keepCollider && c != null) UnityEngine.Object.Destroy(c);
            int index = LayerMask.NameToLayer(layer);
            if (index >= 0) go.layer = index;
            return go;
        }

        // Behaviours a prop keeps.
        private static readonly HashSet<string> keepBehaviours = new HashSet<string>
        {
            "WaterVolume", "LightFlicker", "LightLod",
        };
#endif
    }
}
