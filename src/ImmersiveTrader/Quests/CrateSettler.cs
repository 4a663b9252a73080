using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ObriNia.Dungeons;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Puts the crates and barrels of the caravan wagon at their resting height. A moment
    /// after start each one is moved up or down until it meets something that can hold it
    /// (the wagon, the crate under it or the ground), a few passes over, so that one resting
    /// on another follows it. A piece that then rests on nothing of the wagon and is far from
    /// the wagon's height is on a slope or a rock, and is left out; the rest are settled again.
    /// </summary>
    internal sealed class CrateSettler : MonoBehaviour
    {
        internal static readonly List<CrateSettler> All = new List<CrateSettler>();
        private static readonly string[] Props = { "piece_chest_barrel", "dvergrprops_barrel",
                                                    "dvergrprops_crate", "CastleKit_braided_box01" };

        private static Bounds BoundsOf(Transform t)
        {
            Renderer[] rs = t.GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (rs.Length == 0) return new Bounds(t.position, Vector3.zero);
            Bounds b = rs[0].bounds; foreach (Renderer r in rs) b.Encapsulate(r.bounds); return b;
        }

        /// <summary>
        /// The height at which a box whose lowest part is at <paramref name="b"/> comes to rest,
        /// and the collider that is meant to hold it, wagon or crate.
        /// </summary>
        private static float Support(Transform piece, Bounds b, out Collider on)
        {
            on = null;
            // The terrain height at the centre is the floor; a ray hit only replaces it when it
            // lies higher.
            float at = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(b.center) : b.min.y;
            int Mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // The centre and four points at 60% of the extents toward the corners, so a box held
            // only at an edge is still supported.
            foreach (Vector3 f in new[] { Vector3.zero, new Vector3(.6f, 0, .6f), new Vector3(-.6f, 0, .6f),
                                          new Vector3(.6f, 0, -.6f), new Vector3(-.6f, 0, -.6f) })
            {
                foreach (RaycastHit h in Physics.RaycastAll(new Vector3(b.center.x + f.x * b.extents.x,
                                            b.min.y + 0.3f, b.center.z + f.z * b.extents.z), Vector3.down, 12f,
                                            Mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (h.collider.transform.IsChildOf(piece) || h.collider.GetComponentInParent<Character>() != null) continue;
                    // Rays are sorted nearest first, so the first hit that is not the piece itself
                    // or a creature decides; one at or below the floor ends that ray.
                    if (h.point.y <= at) break;
                    at = h.point.y; on = h.collider;
                    break;
                }
            }
            return at;
        }

        private IEnumerator Start()
        {
            // Physics.SyncTransforms is needed after each move or the raycasts still see the old
            // collider positions.
            yield return new WaitForSeconds(1f);     // after the container's own start
            Physics.SyncTransforms();
            // the crates and barrels on the wagon, from the lowest up, so that one that rests
            // on another comes after it
            List<Transform> pieces = new List<Transform>();
            foreach (Transform child in transform)
            {
                if (!child.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)) continue;
                string prefab = child.name.Substring("ImmersiveTrader_Board_".Length);
                if (Props.Any(p => prefab.StartsWith(p, StringComparison.OrdinalIgnoreCase))) pieces.Add(child);
            }
            // Sorted from the lowest bottom up, so a box on another is measured after the one
            // below has settled.
            pieces = pieces.OrderBy(p => BoundsOf(p).min.y).ToList();
            // each piece is set where it comes to rest and the next is measured from that pose
            int moved = 0;
            // Up to three passes; one that moves nothing ends the loop early.
            for (int pass = 0; pass < 3; pass++)
            {
                bool any = false;
                foreach (Transform piece in pieces)
                {
                    Bounds b = BoundsOf(piece);
                    float move = Support(piece, b, out Collider _) - b.min.y;
                    // Moves under 0.03 m are noise; moves over 4 m are taken as bad support and
                    // skipped.
                    if (Mathf.Abs(move) < 0.03f || Mathf.Abs(move) > 4f) continue;
                    piece.position += Vector3.up * move;
                    Physics.SyncTransforms();
                    any = true; moved++;
                }
                if (!any) break;
            }
            // the wagon's height: a piece resting on nothing of the wagon and far from it is left out
            float floor = transform.parent != null ? transform.parent.position.y : transform.position.y;
            int out_ = 0;
            foreach (Transform piece in pieces)
            {
                if (!piece.gameObject.activeSelf) continue;
                Bounds b = BoundsOf(piece);
                float at = Support(piece, b, out Collider on);
                // A piece held by any collider under this wagon stays; otherwise it stays only
                // within 0.7 m of the wagon's height.
                if (on != null && on.transform.IsChildOf(transform)) continue;
                if (Mathf.Abs(at - floor) <= 0.7f) continue;
                // Deactivated and not destroyed, so its colliders drop out of the later raycasts
                // and it is skipped by the activeSelf checks.
                piece.gameObject.SetActive(false);
                out_++;
                Physics.SyncTransforms();
            }
            // Settling runs again only when a piece was left out, since only then can a piece have
            // lost what held it.
            if (out_ > 0)
                // the ones that rested on a piece left out are settled again
                for (int pass = 0; pass < 2; pass++)
                {
                    bool any = false;
                    foreach (Transform piece in pieces)
                    {
                        if (!piece.gameObject.activeSelf) continue;
                        Bounds b = BoundsOf(piece);
                        float move = Support(piece, b, out Collider _) - b.min.y;
                        if (Mathf.Abs(move) < 0.03f || Mathf.Abs(move) > 4f) continue;
                        piece.position += Vector3.up * move;
                        Physics.SyncTransforms();
                        any = true;
                    }
                    if (!any) break;
                }
            Plugin.Instance.LoggerGarden("Caravan wagon: " + pieces.Count + " crate/barrel piece(s), " + moved
                                          + " move(s) to rest on the wagon, on each other or on the ground, "
                                          + out_ + " left out (on a slope or a rock).");
        }

        private void Awake() { All.Add(this); }
        private void OnDestroy() { All.Remove(this); }
    }
}
