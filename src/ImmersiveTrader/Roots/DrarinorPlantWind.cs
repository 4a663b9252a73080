/*
 * Sways a plant by rewriting the vertex positions of each child mesh from a stored rest pose,
 * about twenty times a second. Start clones every child mesh so that the edits stay on this
 * object, records its rest vertices and height, and widens its bounds. Update reads the game's
 * wind, turns it into local horizontal space and applies one of two models. Flower meshes and
 * meshes taller than 1.5 get a directional lean with a crosswise wobble, and the rest get a plain
 * push weighted by height. OnDestroy destroys the clones Start made.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Roots;

public sealed class DrarinorPlantWind : MonoBehaviour
{
    /// <summary>
    /// One entry per child mesh clone, filled once in Start and walked in every Update.
    /// </summary>
    private readonly List<MovingMesh> moving = new List<MovingMesh>();
    /// <summary>
    /// Time before which Update skips its work.
    /// </summary>
    private float next;
    /// <summary>
    /// Per-instance offset taken from world position, so that neighbouring plants sway out of step.
    /// </summary>
    private float phase;

    private sealed class MovingMesh
    {
        internal Mesh Mesh;
        internal Vector3[] Rest;
        internal Vector3[] Moving;
        internal bool Flowers;
        internal float Top;
    }

    private void Start()
    {
        // For example, a plant at x = 10, z = 0 gets phase 7.3.
        phase = transform.position.x * 0.73f + transform.position.z * 0.91f;
        foreach (var filter in GetComponentsInChildren<MeshFilter>(true))
        {
            // The clone owns its vertices, so the writes below reach only this plant and not other
            // users of the shared mesh.
            var copy = Instantiate(filter.sharedMesh);
            copy.MarkDynamic();
            filter.sharedMesh = copy;
            // Top is read from the clone's original bounds before they are widened below, and its
            // floor of 0.1 keeps the height ratio in Update from dividing by zero.
            moving.Add(new MovingMesh
            {
                Mesh = copy,
                Rest = copy.vertices,
                Moving = new Vector3[copy.vertexCount],
                Flowers = filter.gameObject.name == "Flowers",
                Top = Mathf.Max(0.1f, copy.bounds.max.y)
            });

            // A fixed box spanning y from -0.5 to 3 and 4 units across, so displaced vertices are
            // not culled when they leave their original bounds.
            copy.bounds = new Bounds(new Vector3(0f, 1.25f, 0f), new Vector3(4f, 3.5f, 4f));
        }
    }

    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }

        // Limits the rewrite to once per 0.05 seconds, about 20 times a second.
        next = Time.time + 0.05f;
        // Without an EnvMan the wind is zero, so the short-mesh model stops and the tall model
        // still sways at its minimum speed.
        var windForce = EnvMan.instance ? EnvMan.instance.GetWindForce() : Vector3.zero;
        var localWind = transform.InverseTransformDirection(windForce);

        localWind.y = 0f;
        // Gust factor runs from 0.3 to 1.0 over time.
        float gust = 0.65f + 0.35f * Mathf.Sin(Time.time * 1.1f + phase);
        foreach (var item in moving)
        {
            if (item.Flowers || item.Top > 1.5f)
            {
                // With no usable wind, the lean falls back to local +x.
                var direction = localWind.sqrMagnitude > 0.0001f ? localWind.normalized : Vector3.right;
                var across = Vector3.Cross(Vector3.up, direction);
                // Speed is floored at 0.3 so tall plants and flowers keep moving in calm air.
                float speed = Mathf.Max(localWind.magnitude, 0.3f);
                float amount = item.Flowers ? 0.12f : 0.11f;
                float detail = item.Flowers ? 2.0f : 0.6f;
                for (int v = 0; v < item.Rest.Length; v++)
                {
                    var point = item.Rest[v];
                    // The bend grows with the square of relative height: a vertex at half of Top
                    // moves a quarter as far as one at the top.
                    float rise = Mathf.Clamp01(point.y / item.Top);
                    rise *= rise;
                    float lean = phase + point.x * detail + point.z * detail;
                    var push = direction * (speed * (0.55f + 0.45f * Mathf.Sin(Time.time * 1.7f + lean)))
                        + across * (0.3f * Mathf.Sin(Time.time * 1.1f + lean * 1.3f));
                    // The offset scales with the mesh's own height; for a flower mesh with Top 2
                    // and a top vertex, push is multiplied by 0.12 × 2 = 0.24.
                    item.Moving[v] = point + push * (amount * item.Top * rise);
                }

                // Each pass starts from Rest, so offsets never build up from frame to frame.
                item.Mesh.vertices = item.Moving;
                continue;
            }

            // the plant is rooted at y=0, so the geometry moves with its height
            for (int v = 0; v < item.Rest.Length; v++)
            {
                var point = item.Rest[v];
                // Here the weight uses absolute height, clamped at one unit, so anything at y ≥ 1
                // gets the full push.
                float rise = Mathf.Clamp01(point.y);
                rise *= rise;
                // With wind of 1 at a vertex at y ≥ 1, the offset is 0.1 × gust × (0.5 to 1), at
                // most 0.1 units.
                var push = localWind * (0.1f * rise * gust * (0.75f + 0.25f * Mathf.Sin(Time.time * 2.3f + phase + point.y * 2f)));
                item.Moving[v] = point + push;
            }

            item.Mesh.vertices = item.Moving;
        }
    }

    private void OnDestroy()
    {
        foreach (var item in moving)
        {
            // Skips clones Unity has already destroyed.
            if (item.Mesh)
            {
                Destroy(item.Mesh);
            }
        }
    }
}
