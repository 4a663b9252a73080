/*
 * Builds a lever-driven lift beside the castle at runtime and runs it. Init makes a kinematic
 * floor with box colliders for the floor and three rails, dresses them in collider-less copies of
 * timber prefab meshes (Part and CopyTimber, measured with Bounds), and pools chain links for two
 * chains hung from anchors found by raycasting the wall. After Init, FixedUpdate moves the floor
 * between the bottom and top heights on a fixed cycle counted from the castle's record of when
 * lever 3 was pulled. LateUpdate then stretches the chain links between their anchors and the
 * floor's new position. Until Init runs, both updates return at once.
 */
using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using ObriNia.Sea;
using UnityEngine;

namespace ObriNia.ItIsle
{
    internal sealed class LevLift : MonoBehaviour
    {
        /// <summary>
        /// from and to are the floor's local heights at rest and at the top, and anchor is the
        /// landing height the chain anchors are searched from; the random generator is seeded from
        /// the castle seed, so the same castle and prefabs give the same worn or broken picks.
        /// </summary>
        internal void Init(LevCastle owner, float from, float to, float anchor)
        {
            castle = owner;
            bottom = from;
            top = to;
            dice = new System.Random(owner.Seed * 31 + 5);
            int layer = LayerMask.NameToLayer("piece");
            GameObject floor = new GameObject("floor");
            slab = floor.transform;
            slab.SetParent(transform, false);
            slab.localPosition = new Vector3(Spot.x, bottom, Spot.z);
            if (layer >= 0)
            {
                floor.layer = layer;
            }

            // the collider's top face sits at the floor's origin (centre -0.2, height 0.4), so
            // bottom and top are heights of the walking surface, and the floor tiles below are
            // laid with their tops at that height.
            BoxCollider col = floor.AddComponent<BoxCollider>();
            col.size = new Vector3(4f, 0.4f, 2f);
            col.center = new Vector3(0, -0.2f, 0);
            // kinematic and rotation-frozen, it is moved only by MovePosition in FixedUpdate, and
            // interpolation smooths it between physics steps.
            body = floor.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.constraints = RigidbodyConstraints.FreezeRotation;
            // two floor tiles at x = -1 and 1 keep their own size and turn (along -1) and have
            // their tops at the walking surface.
            foreach (float x in new[] { -1f, 1f })
            {
                Part("wood_floor", floor.transform, -1, new Vector3(x, 0, 0), 0f, true);
            }

            // logs under the floor's two long edges, turned to run along x and scaled to its 4
            // unit width.
            foreach (float z in new[] { -0.8f, 0.8f })
            {
                Part("wood_wall_log_4x0.5", floor.transform, 0, new Vector3(0, -0.3f, z), 4f, false);
            }

            // each Rail gives the collision, and the logs and poles dressing it are only looks;
            // this one closes the +z edge with logs at two heights and three upright poles.
            Transform side = Rail(new Vector3(0, 0, 0.92f), new Vector3(4f, 1.3f, 0.12f));
            Part("wood_wall_log_4x0.5", side, 0, new Vector3(0, 0.6f, 0), 4f, false);
            Part("wood_wall_log_4x0.5", side, 0, new Vector3(0, 1.2f, 0), 4f, false);
            foreach (float x in new[] { -1.9f, 0f, 1.9f })
            {
                Part("wood_pole_log", side, 1, new Vector3(x, 0.65f, 0), 1.3f, false);
            }

            // the two end rails close x = ±1.9; the one at -1.9 is kept as entry, which
            // FixedUpdate switches off while the floor rests at the bottom.
            Transform right = Rail(new Vector3(1.9f, 0, 0), new Vector3(0.12f, 1.3f, 2f));
            Transform entrySide = Rail(new Vector3(-1.9f, 0, 0), new Vector3(0.12f, 1.3f, 2f));
            foreach (Transform post in new[] { right, entrySide })
            {
                Part("wood_wall_log", post, 2, new Vector3(0, 0.6f, 0), 1.9f, false);
                Part("wood_wall_log", post, 2, new Vector3(0, 1.2f, 0), 1.9f, false);
                Part("wood_pole_log", post, 1, new Vector3(0, 0.65f, -0.9f), 1.3f, false);
            }

            entry = entrySide.gameObject;

            // two chains anchored on the wall above, down to the floor's two corners
            GameObject proto = Scenery.Decor(Model, base.transform, Vector3.zero, Quaternion.identity, Vector3.one);
            // a throwaway chain model is measured once: its bounds centre becomes offset, so each
            // link placed at -offset has its mesh centred on its origin, and its longest side
            // becomes linkAxis, the axis LateUpdate stretches and points down the chain. If the
            // model can't be made, offset stays zero and linkAxis keeps 0.
            Vector3 offset = Vector3.zero;
            if (proto != null)
            {
                Bounds box = Bounds(proto, base.transform);
                Vector3 size = box.size;
                offset = box.center;
                linkAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                UnityEngine.Object.Destroy(proto);
            }

            // one chain per side, hung from its wall anchor to the floor corner at x = Spot.x ±
            // 1.9.
            foreach (float sign in new[] { -1f, 1f })
            {
                Chain c = new Chain { Anchor = WallAnchor(sign, anchor), Corner = Spot.x + sign * 1.9f };
                // up to ChainsMost links are pooled, hidden until LateUpdate needs them; the first
                // link the model can't be made for ends that pool, so a chain may hold fewer
                // links, or none.
                for (int i = 0; i < ChainsMost; i++)
                {
                    Transform link = new GameObject("chain").transform;
                    link.SetParent(base.transform, false);
                    if (Scenery.Decor(Model, link, -offset, Quaternion.identity, Vector3.one) == null)
                    {
                        UnityEngine.Object.Destroy(link.gameObject);
                        break;
                    }

                    link.gameObject.SetActive(false);
                    c.Links.Add(link);
                }

                chains.Add(c);
            }
        }

        /// <summary>
        /// each ray starts 4 units past Spot on z, at the probe's x and height, and runs 10 units
        /// along -z; only a probe's x and y are used. RaycastAll's hits come unordered, so they are
        /// sorted and the nearest stone_arch or stone_wall_4x2 wins, turned into local space and
        /// moved BackOff further along -z. Hits with no ZNetView above them are passed over, and if
        /// neither probe finds such a piece the fixed fallback point is the anchor.
        /// </summary>
        Vector3 WallAnchor(float side, float landing)
        {
            Vector3 fallback = side < 0f
                ? new Vector3(-22.37f, landing + 0.15f, 25f)
                : new Vector3(-14.82f, landing + 0.15f, 23.49f);
            Vector3[] probes =
            {
                new Vector3(side < 0f ? -20.9f : -16.07f, landing + 1.15f, Spot.z),
                fallback
            };
            foreach (Vector3 p in probes)
            {
                RaycastHit[] hits = Physics.RaycastAll(
                    transform.TransformPoint(new Vector3(p.x, p.y, Spot.z + 4f)), -transform.forward, 10f,
                    LayerMask.GetMask("piece", "Default", "static_solid", "Default_small"),
                    QueryTriggerInteraction.Ignore);
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit h in hits)
                {
                    ZNetView view = h.collider.GetComponentInParent<ZNetView>();
                    if (view == null)
                    {
                        continue;
                    }

                    string name = Utils.GetPrefabName(view.gameObject);
                    if (name == "stone_arch" || name == "stone_wall_4x2")
                    {
                        return transform.InverseTransformPoint(h.point) + Vector3.back * BackOff;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// the collider's centre is raised by half its height so the box stands on the floor's
        /// surface instead of straddling it.
        /// </summary>
        Transform Rail(Vector3 at, Vector3 size)
        {
            GameObject rail = new GameObject("rail");
            rail.transform.SetParent(slab, false);
            rail.transform.localPosition = at;
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0)
            {
                rail.layer = layer;
            }

            BoxCollider col = rail.AddComponent<BoxCollider>();
            col.size = size;
            col.center = new Vector3(0, size.y / 2f, 0);
            return rail.transform;
        }

        const float BackOff = 0.18f;

        /// <summary>
        /// copies the prefab's visible timber under parent. along picks the parent axis (0 x, 1 y,
        /// 2 z) the copy's longest side is turned to, after that side is scaled to length; along -1
        /// leaves size and turn alone. The copy's bounds centre then goes to at, or with topAt its
        /// top face goes to at.y. A prefab missing from the scene is only logged.
        /// </summary>
        void Part(string prefab, Transform parent, int along, Vector3 at, float length, bool topAt)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                Host.Log.LogWarning("lev castle: the lift has no " + prefab + ".");
                return;
            }

            // worn or broken, picked at random
            WearNTear wear = source.GetComponent<WearNTear>();
            // with WearNTear the copy shows broken or worn at even odds, each falling back to the
            // other when absent; if neither exists, or there is no WearNTear, variant is null and
            // CopyTimber takes the children by their active state.
            GameObject variant = wear == null ? null : (dice.Next(2) != 0 ? (wear.m_broken ?? wear.m_worn) : (wear.m_worn ?? wear.m_broken));
            GameObject copy = new GameObject(prefab);
            copy.transform.SetParent(parent, false);
            // renderers used only by lower LOD levels: those of levels 1 and up, minus any also in
            // level 0, so shared renderers stay and only the best detail is copied.
            HashSet<Renderer> lowerDetail = new HashSet<Renderer>();
            foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                {
                    lowerDetail.UnionWith(lods[i].renderers);
                }

                if (lods.Length != 0)
                {
                    lowerDetail.ExceptWith(lods[0].renderers);
                }
            }

            CopyTimber(source.transform, copy.transform, wear, variant, lowerDetail);
            // the copy still has identity rotation here, so the longest side measured in parent
            // space is the copy's own local axis that gets scaled; a pole measuring 2 along y with
            // length 1.3 gets scale y 0.65.
            Vector3 size = Bounds(copy, parent).size;
            {
                if (along >= 0)
                {
                    int length_i = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                    if (length > 0f && size[length_i] > 0.01f)
                    {
                        Vector3 scale = copy.transform.localScale;
                        scale[length_i] *= length / size[length_i];
                        copy.transform.localScale = scale;
                    }

                    Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                    if (length_i != along)
                    {
                        // turns the longest axis onto the wanted one, so a log longest along x
                        // with along 2 ends up running along z.
                        copy.transform.localRotation = Quaternion.FromToRotation(axes[length_i], axes[along]);
                    }
                }

                // measured again after scaling and turning; with topAt the centre is set extents.y
                // below at, so the top lands on at.
                Bounds box = Bounds(copy, parent);
                Vector3 want = topAt ? at - Vector3.up * box.extents.y : at;
                copy.transform.localPosition += want - box.center;
            }
        }

        // timber pieces copied mesh-for-mesh: only enabled meshes of the best level and of the
        // picked variant come over, with their materials and shadows
        static void CopyTimber(Transform source, Transform copy, WearNTear wear, GameObject variant, HashSet<Renderer> lowerDetail)
        {
            MeshFilter source_filter = source.GetComponent<MeshFilter>();
            MeshRenderer source_mesh = source.GetComponent<MeshRenderer>();
            // only the mesh and its look come over; no collider or other component is copied.
            if (source_filter != null && source_filter.sharedMesh != null && source_mesh != null && source_mesh.enabled && !lowerDetail.Contains(source_mesh))
            {
                copy.gameObject.AddComponent<MeshFilter>().sharedMesh = source_filter.sharedMesh;
                Renderer mesh = copy.gameObject.AddComponent<MeshRenderer>();
                mesh.sharedMaterials = source_mesh.sharedMaterials;
                mesh.shadowCastingMode = source_mesh.shadowCastingMode;
                mesh.receiveShadows = source_mesh.receiveShadows;
            }

            foreach (Transform child in source)
            {
                GameObject model = child.gameObject;
                // when a variant was picked, of the new, worn and broken models only that one is
                // copied, whatever its active state, and any other child only if it is active
                // itself. With no variant, wear is never read, so a null wear is fine.
                if ((variant != null && (model == wear.m_new || model == wear.m_worn || model == wear.m_broken)
                    ? model != variant
                    : !model.activeSelf))
                {
                    continue;
                }

                // each copied child keeps its local position, rotation and scale, so the copy
                // keeps the prefab's layout.
                Transform copied = new GameObject(child.name).transform;
                copied.SetParent(copy, false);
                copied.localPosition = child.localPosition;
                copied.localRotation = child.localRotation;
                copied.localScale = child.localScale;
                CopyTimber(child, copied, wear, variant, lowerDetail);
            }
        }

        // the parts' bounds measured in the space they will be placed in, each mesh's eight
        // corners taken through the exact transform to it, so lossy scales and rotations land
        internal static Bounds Bounds(GameObject model, Transform space)
        {
            // any means no corner has been taken yet: the first corner seeds the box so the zero
            // origin of an empty Bounds isn't swallowed. With no active mesh the result is an
            // empty box at zero, and Part then skips scaling since no side passes 0.01.
            Bounds outer = new Bounds();
            bool any = true;
            foreach (MeshFilter mesh in model.GetComponentsInChildren<MeshFilter>(false))
            {
                if (mesh.sharedMesh == null)
                {
                    continue;
                }

                // from the mesh's local space to space's, through every transform in between.
                Matrix4x4 toSpace = space.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                Bounds b = mesh.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // bits 0, 1 and 2 of i pick min or max on x, y and z, giving all eight
                    // corners; i = 5 is max x, min y, max z.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = toSpace.MultiplyPoint3x4(corner);
                    if (any)
                    {
                        outer = new Bounds(p, Vector3.zero);
                        any = false;
                    }
                    else
                    {
                        outer.Encapsulate(p);
                    }
                }
            }

            return outer;
        }

        // 0 at the bottom, 1 at the top; three seconds' wait at each end, six running
        float Way()
        {
            // no castle, or a lever never pulled (PulledAt 0), leaves the floor at the bottom.
            long at = castle != null ? castle.PulledAt(Lever) : 0;
            if (at == 0)
            {
                return 0f;
            }

            // the position comes only from time since the pull, so it needs no state of its own.
            // The 18 s cycle is 0–3 rest below, 3–9 rise, 9–12 rest above, 12–18 descend; 7.5 s
            // gives run 4.5, t 0.25 and SmoothStep 0.156, and 25 s wraps to 7 s.
            float run = LevCastle.Elapsed(at) % CycleSeconds;
            if (run < Pause)
            {
                return 0f;
            }

            run -= Pause;
            if (run < RideSeconds)
            {
                return Mathf.SmoothStep(0f, 1f, run / RideSeconds);
            }

            run -= RideSeconds;
            if (run < Pause)
            {
                return 1f;
            }

            // the way down mirrors the way up.
            return 1f - Mathf.SmoothStep(0f, 1f, (run - Pause) / RideSeconds);
        }

        void FixedUpdate()
        {
            if (body == null)
            {
                return;
            }

            // MovePosition moves the floor in the physics step and everything under slab follows;
            // entry's rail is on once the floor is off the bottom (w above 0.01) and off again
            // when it is back at rest.
            float w = Way();
            float y = Mathf.Lerp(bottom, top, w);
            body.MovePosition(transform.TransformPoint(new Vector3(Spot.x, y, Spot.z)));
            if (entry != null)
            {
                entry.SetActive(w > 0.01f);
            }
        }

        // the chains follow the floor every frame, each link placed by hand
        void LateUpdate()
        {
            if (slab == null)
            {
                return;
            }

            // reads where physics actually put the floor, in this object's local space.
            float floorY = transform.InverseTransformPoint(slab.position).y;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            foreach (Chain c in chains)
            {
                // each chain ends at its corner on the floor's -z edge.
                Vector3 end = new Vector3(c.Corner, floorY, Spot.z - 0.92f);
                Vector3 span = end - c.Anchor;
                float length = span.magnitude;
                // as many links as fit at LinkStep each, at least 1 and at most the pool, then
                // stretched to share the span evenly; a 3.0 span gives round(2.86) = 3 links of
                // 1.0, a 6.3 span 6 links of 1.05.
                int n = Mathf.Clamp(Mathf.RoundToInt(length / LinkStep), 1, c.Links.Count);
                float each = n > 0 ? length / n : 0f;
                Vector3 along = span / Mathf.Max(0.01f, length);
                for (int i = 0; i < c.Links.Count; i++)
                {
                    Transform link = c.Links[i];
                    bool shown = i < n;
                    // activity is set only when it changes, so hidden links aren't toggled every
                    // frame.
                    if (link.gameObject.activeSelf != shown)
                    {
                        link.gameObject.SetActive(shown);
                    }

                    if (!shown)
                    {
                        continue;
                    }

                    Vector3 size = Vector3.one * LinkScale;
                    // only linkAxis is stretched, by each / LinkStep, so a 1.0 segment makes that
                    // side 0.333 while the others stay 0.35.
                    size[linkAxis] = LinkScale * each / LinkStep;
                    // link i sits at the middle of its own segment, its long axis pointing down
                    // the chain.
                    link.localPosition = c.Anchor + along * (each * (i + 0.5f));
                    link.localRotation = Quaternion.FromToRotation(axes[linkAxis], along);
                    link.localScale = size;
                }
            }
        }

        LevCastle castle;
        float bottom;
        float top;
        Rigidbody body;
        Transform slab;
        GameObject entry;
        System.Random dice;
        int linkAxis;
        /// <summary>
        /// the lift's middle in this object's local space; its y is unused, the floor's height
        /// coming from bottom and top.
        /// </summary>
        static readonly Vector3 Spot = new Vector3(-18.5f, 0, 26.2f);
        readonly List<Chain> chains = new List<Chain>();

        const float LinkScale = 0.35f;
        const float LinkStep = 1.05f;
        const int ChainsMost = 12;
        const float Pause = 3f;
        const float RideSeconds = 6f;
        const float CycleSeconds = Pause + RideSeconds + Pause + RideSeconds;
        /// <summary>
        /// the PulledAt index of the lever that drives this lift.
        /// </summary>
        const int Lever = 3;
        const string Model = "Morkhalla_ChainLink";

        /// <summary>
        /// Anchor is the local point on the wall, Corner the local x of the floor corner the chain
        /// ends at, and Links the pool LateUpdate shows and places.
        /// </summary>
        sealed class Chain
        {
            internal Vector3 Anchor;
            internal float Corner;
            internal readonly List<Transform> Links = new List<Transform>();
        }

    }
}
