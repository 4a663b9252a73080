/*
 * Draws leather straps between a pack beast and the cart whose Id matches the beast's. Init makes
 * one Trace per rein in the data, each with a bone-based anchor on the body and a point in cart
 * space. Each LateUpdate finds the cart, creates the strap under the beast and a loop under the
 * cart on first use, then stretches the strap as a unit box between the two points. Box meshes are
 * shared through a static cache keyed by texture and uv, which Release empties. Execution order 70
 * runs this LateUpdate after scripts with lower order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Pack
{
    // Leather straps running from the beast's harness points to the cart,
    // with a loop on the cart at each strap's end. Each strap is a small box
    // mesh stretched between the two points.
    [DefaultExecutionOrder(70)]
    internal sealed class PackReins : MonoBehaviour
    {
        // Box meshes, cached by texture and uv rectangle.
        private static readonly Dictionary<string, Mesh> boxes =
            new Dictionary<string, Mesh>();

        /// <summary>
        /// Only the cache is cleared; the next Leather call for any strap builds a new mesh.
        /// </summary>
        internal static void Release() { boxes.Clear(); }
        /// <summary>
        /// Strap and Loop stay null until a cart is first found, and are made once per Trace.
        /// </summary>
        private sealed class Trace { internal PackAnchor Body; internal Vector3 Cart; internal Transform Strap, Loop; }
        private readonly List<Trace> traces = new List<Trace>();
        private long id;
        private PackCart cart;
        private PackBeast beast;
        private Material leather;
        private PackData.Strap strap;

        internal void Init(PackData data, Transform[] bones, Matrix4x4[] rest, Material material)
        {
            leather = material;
            strap = data.Trace;
            beast = GetComponent<PackBeast>();
            foreach (PackData.Rein r in data.Reins)
                traces.Add(new Trace { Body = new PackAnchor(r.Body, bones, rest), Cart = r.Cart });
        }

        private void LateUpdate()
        {
            if (beast == null || strap == null || leather == null) return;
            // The search reruns when there is no cart or the beast's Id has changed; an Id of 0
            // never matches, so it leaves cart null.
            if (cart == null || cart.Id != beast.Id)
            {
                cart = null;
                id = beast.Id;
                foreach (var c in PackCart.All)
                    if (c != null && c.Id == id && id != 0) { cart = c; break; }
            }
            foreach (Trace r in traces)
            {
                if (cart == null)
                {
                    // Without a cart the strap is only hidden, to be reused once a cart appears.
                    if (r.Strap != null) r.Strap.gameObject.SetActive(false);
                    continue;
                }
                if (r.Strap == null) r.Strap = Box("juki_trace", transform, strap, leather, gameObject.layer);
                // The loop sits on the cart at the strap's cart end, with the
                // cart's scale undone.
                if (r.Loop == null)
                {
                    r.Loop = Box("juki_loop", cart.transform, strap, leather, gameObject.layer);
                    r.Loop.localPosition = r.Cart;
                    // The loop lives in cart space, so dividing by the cart's x scale keeps its
                    // world size; at cart scale 1.25, up is 0.8. The 0.01 floor keeps a zero scale
                    // from dividing by zero.
                    float up = 1f / Mathf.Max(0.01f, cart.transform.localScale.x);
                    r.Loop.localScale = new Vector3(0.068f, 0.068f, 0.032f) * up;
                }

                Vector3 b = r.Body.World();
                Vector3 c = cart.transform.TransformPoint(r.Cart);
                Vector3 d = c - b;
                // A squared length of 0.0001 is 1 cm; shorter straps are hidden, which also keeps
                // LookRotation from getting a zero vector.
                bool shown = d.sqrMagnitude > 0.0001f;
                r.Strap.gameObject.SetActive(shown);
                if (!shown) continue;

                // The box is centred between both ends and its unit z length is scaled to the
                // distance.
                r.Strap.position = (b + c) * 0.5f;
                r.Strap.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                // The strap hangs under the beast, so the beast's scale is undone.
                Vector3 parent = transform.lossyScale;
                // A beast lossy scale of 2 and a Thick of 0.04 give a local 0.02, which is 0.04 in
                // the world.
                r.Strap.localScale = new Vector3(strap.Thick / parent.x, strap.Width / parent.y, d.magnitude / parent.z);
            }
        }

        private void OnDestroy()
        {
            foreach (Trace r in traces)
            {
                // Loops hang under the cart, not this object, so they are destroyed here
                // explicitly.
                if (r.Strap != null) Destroy(r.Strap.gameObject);
                if (r.Loop != null) Destroy(r.Loop.gameObject);
            }
        }

        // A child object drawing the leather box, casting no shadows.
        internal static Transform Box(string name, Transform parent,
            PackData.Strap strap, Material leather, int layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.layer = layer;
            // The mesh comes from the shared cache, so many straps draw the same Mesh.
            go.AddComponent<MeshFilter>().sharedMesh = Leather(strap);
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = leather; 
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private static Mesh Leather(PackData.Strap strap)
        {
            Mesh mesh;
            // The uv is rounded to three decimals, so two rectangles differing by less than 0.0005
            // share a mesh.
            string key = strap.Texture + strap.Uv.ToString("F3");
            // The null check also catches a cached mesh that Unity has destroyed, which is then
            // rebuilt.
            if (boxes.TryGetValue(key, out mesh) && mesh != null)
                return mesh;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            Vector2[] corners =
            {
                new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(-0.5f, 0.5f)
            };
            // Six faces of a unit box, each drawn from both sides, all showing
            // the strap's uv rectangle.
            Vector3[] faces =
            {
                Vector3.right, Vector3.left, Vector3.up,
                Vector3.down, Vector3.forward, Vector3.back
            };
            foreach (Vector3 outward in faces)
            {
                // For the up and down faces, up would be parallel to the face's outward direction,
                // so right is used as the in-plane axis.
                Vector3 along = Mathf.Abs(outward.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 across = Vector3.Cross(outward, along);
                int start = verts.Count;
                foreach (Vector2 corner in corners)
                {
                    // For the right face, across is right × up = forward, and corner (-0.5, -0.5)
                    // gives vertex (0.5, -0.5, -0.5).
                    verts.Add(outward * 0.5f + along * corner.x + across * corner.y);
                    normals.Add(outward);
                    // Corner x runs from Uv.x to Uv.z and corner y from Uv.y to Uv.w, so each face
                    // shows the whole rectangle.
                    uvs.Add(new Vector2(
                        Mathf.Lerp(strap.Uv.x, strap.Uv.z, corner.x + 0.5f),
                        Mathf.Lerp(strap.Uv.y, strap.Uv.w, corner.y + 0.5f)));
                }
                // The second pair of triangles reverses the winding so the face draws from both
                // sides; six faces give 24 vertices and 72 indices.
                tris.AddRange(new[]
                {
                    start + 0, start + 1, start + 2, start + 0, start + 2, start + 3,
                    start + 0, start + 2, start + 1, start + 0, start + 3, start + 2
                });
            }
            mesh = new Mesh { name = "juki_leather_" + strap.Texture };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            boxes[key] = mesh;
            return mesh;
        }
    }
}
