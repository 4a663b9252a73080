using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    // One piece of the camp: its prefab and its own scale.
    public sealed class CampEditablePiece : MonoBehaviour
    {
        public string Prefab = "";
        public Vector3 BaseScale = Vector3.one;
    }

    // A slot of the camp layout: its index, its origin, whether it was saved, and
    // where its piece came from.
    public sealed class CampEditSlot : MonoBehaviour
    {
        public int Index;
        public Vector3 Origin;
        public bool Saved;
        public string Source = "";
    }

    // Keeps the grass off the ground a camp's buildings stand on.
    public sealed class CampFootprint : MonoBehaviour
    {
        // Counted over squares, not over camps: two camps can lie over the same
        // square, and it stays bare until both are gone.
        private const float Cell = 0.5f;

        private Vector3 _centre;
        private float _radius;

        /// <summary>
        /// The x cell is packed in the high 32 bits and z in the low 32; z is cast through uint so
        /// a negative z does not spill sign bits into x.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        internal static bool Covers(float x, float z)
        {
            // The count test skips hashing on every grass query while no camp is covered.
            return Covered.Count > 0
                && Covered.ContainsKey(Key(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)));
        }

        internal void Take(GameObject built, string traderId)
        {
            // Taking a new building first gives back the squares of the last one, so counts are
            // never added twice.
            Forget();

            Bounds all = default;
            bool any = false;

            foreach (Collider own in built.GetComponentsInChildren<Collider>(false))
            {
                if (own == null || !own.enabled || own.isTrigger) { continue; }

                // Colliders far too large for a building are left out.
                Bounds bounds = own.bounds;
                if (bounds.size.x > 150f || bounds.size.z > 150f) { continue; }

                if (!any) { all = bounds; any = true; }
                else { all.Encapsulate(bounds); }

                int x0 = Mathf.FloorToInt(bounds.min.x / Cell);
                int x1 = Mathf.FloorToInt(bounds.max.x / Cell);
                int z0 = Mathf.FloorToInt(bounds.min.z / Cell);
                int z1 = Mathf.FloorToInt(bounds.max.z / Cell);

                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                    {
                        // Only squares the collider actually stands over, and the
                        // ring of squares round each.
                        Ray look = new Ray(new Vector3((x + 0.5f) * Cell, bounds.max.y + 1f, (z + 0.5f) * Cell), Vector3.down);
                        // The ray starts 1 m above the collider and runs 2 m past its height, so
                        // only squares with collider beneath their centre count.
                        if (!own.Raycast(look, out _, bounds.size.y + 2f)) { continue; }

                        for (int dx = -1; dx <= 1; dx++)
                        {
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                // _mine is a set, so neighbour squares shared by several colliders
                                // are counted once for this camp.
                                _mine.Add(Key(x + dx, z + dz));
                            }
                        }
                    }
                }
            }

            // With no usable collider nothing is counted; the earlier squares were already given
            // back by Forget.
            if (!any) { return; }

            foreach (long cell in _mine)
            {
                Covered[cell] = Covered.TryGetValue(cell, out int count) ? count + 1 : 1;
            }

            _centre = all.center;
            // The regrowth radius reaches 2 m beyond the corners of the combined bounds.
            _radius = new Vector2(all.extents.x, all.extents.z).magnitude + 2f;
            Regrow();
            // Each square is 0.25 m², so the logged area is the square count × 0.25.
            Plugin.Log.LogDebug($"Camp {traderId}: no grass under the buildings ({_mine.Count * Cell * Cell:0} m2).");
        }

        private void Forget()
        {
            // An empty set returns early, so the grass is not reset for nothing.
            if (_mine.Count == 0) { return; }

            foreach (long cell in _mine)
            {
                if (Covered.TryGetValue(cell, out int count))
                {
                    // A square leaves the table when its last camp goes, so Covers turns false
                    // there again.
                    if (count <= 1) { Covered.Remove(cell); }
                    else { Covered[cell] = count - 1; }
                }
            }

            _mine.Clear();
            Regrow();
        }

        // Has the grass around the camp drawn anew, so the change shows.
        private void Regrow()
        {
            // Failures are only logged, so a grass reset cannot stop taking or forgetting a camp.
            try
            {
                if (ClutterSystem.instance != null)
                {
                    ClutterSystem.instance.ResetGrass(_centre, _radius);
                }
            }
            catch (Exception caught)
            {
                Plugin.Log.LogDebug("The grass could not be drawn anew: " + caught.Message);
            }
        }

        // The squares are given back when the camp goes.
        private void OnDestroy() => Forget();

        private readonly HashSet<long> _mine = new HashSet<long>();

        private static readonly Dictionary<long, int> Covered = new Dictionary<long, int>();

        [HarmonyLib.HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
        internal static class NoGrassPatch
        {
            // No grass is placed on a square a camp covers.
            private static void Postfix(Vector3 p, ref bool __result)
            {
                // Only a place that already had grass is changed; false stops grass there.
                if (__result && CampFootprint.Covers(p.x, p.z)) { __result = false; }
            }
        }
    }
}
