using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// The game's own effects by prefab name: played once at a spot, the camera shaken, and their
    /// particle systems, materials and meshes borrowed for the looks the mod builds itself.
    /// </summary>
    internal static class Fx
    {
        // Prefabs already looked up; a clone that is released is dropped with Forget.
        private static readonly Dictionary<string, GameObject> known = new Dictionary<string, GameObject>();

        private static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (known.TryGetValue(name, out GameObject hit) && hit != null) return hit;
            hit = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (hit != null) known[name] = hit;
            return hit;
        }

        private static bool Named(Object o, string name) =>
            o != null && (o.name == name || o.name == name + " (Instance)");

        /// <summary>Drops a cached prefab, so the next use looks the name up again.</summary>
        internal static void Forget(string name) => known.Remove(name);

        /// <summary>
        /// A local copy of a game effect or sound at a spot, removed after its life (0 keeps it); null when
        /// the game has no such prefab. The copy is never a world object of the net.
        /// </summary>
        internal static GameObject Play(string prefab, Vector3 at, Quaternion rotation = default, float life = 4f,
            float scale = 1f, Transform parent = null)
        {
            GameObject source = Find(prefab);
            if (source == null) return null;
            // A default (all-zero) rotation stands for none.
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
            bool was = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try { copy = Object.Instantiate(source, at, rotation, parent); }
            finally { ZNetView.m_forceDisableInit = was; }
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true)) Object.Destroy(view);
            if (!Mathf.Approximately(scale, 1f)) copy.transform.localScale = copy.transform.localScale * scale;
            if (life > 0f) Object.Destroy(copy, life);
            return copy;
        }

        /// <summary>Shakes the camera of a player within range of the spot.</summary>
        internal static void Shake(Vector3 at, float range, float strength = 0.2f)
        {
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, range, strength, false);
        }

        /// <summary>
        /// A copy of the game effect's particle system drawn with that material (and on that node, when
        /// named), active and not parented; null when the effect has none.
        /// </summary>
        internal static ParticleSystem CloneSystem(string effect, string material, string node = null)
        {
            GameObject source = Find(effect);
            if (source == null) return null;
            foreach (ParticleSystem ps in source.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (node != null && ps.name != node) continue;
                ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                if (r == null || !Named(r.sharedMaterial, material)) continue;
                GameObject copy = Object.Instantiate(ps.gameObject);
                copy.name = ps.name;
                copy.SetActive(true);
                return copy.GetComponent<ParticleSystem>();
            }
            return null;
        }

        /// <summary>The game effect's own material of that name (shared, not copied), or null.</summary>
        internal static Material Borrow(string prefab, string material)
        {
            GameObject source = Find(prefab);
            if (source == null) return null;
            foreach (Renderer r in source.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (Named(m, material)) return m;
            return null;
        }

        /// <summary>The prefab's mesh of that name and the material it is drawn with, or null.</summary>
        internal static Mesh BorrowMesh(string prefab, string mesh, out Material host)
        {
            host = null;
            GameObject source = Find(prefab);
            if (source == null) return null;
            foreach (MeshFilter f in source.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!Named(f.sharedMesh, mesh)) continue;
                Renderer r = f.GetComponent<Renderer>();
                host = r != null ? r.sharedMaterial : null;
                return f.sharedMesh;
            }
            return null;
        }

        /// <summary>
        /// How long the effect emits: the longest of its systems that do not loop, or the fallback when it
        /// is missing or loops.
        /// </summary>
        internal static float EmissionSeconds(string prefab, float fallback)
        {
            GameObject source = Find(prefab);
            float longest = 0f;
            if (source != null)
                foreach (ParticleSystem ps in source.GetComponentsInChildren<ParticleSystem>(true))
                    if (!ps.main.loop) longest = Mathf.Max(longest, ps.main.duration);
            return longest > 0f ? longest : fallback;
        }
    }
}
