using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Pack
{
    /// <summary>
    /// One of the game's Dvergr wall lamps hangs off the animal and swings
    /// with its motion.
    ///
    /// Only the lamp's own part of the wall piece's mesh is used. It is cut
    /// out and placed so that its attach point sits on the anchor. The
    /// piece's light and flare are copied onto it.
    ///
    /// The swing is a point on a rod dangling from that anchor. It is carried
    /// along when the anchor moves: it circles when the heading turns, settles
    /// under gravity when the rider starts and stops, and trails when the run
    /// is steady. Inertia acts only on the lamp's transform, never on the
    /// animal's own motion.
    ///
    /// Runs late, after the anchor has moved for the frame.
    /// </summary>
    [DefaultExecutionOrder(60)]
    internal sealed class PackLantern : MonoBehaviour
    {
        /// <summary>
        /// The attach point in the prefab's frame.
        /// </summary>
        private static readonly Vector3 Top = new Vector3(-0.955f, 0.33f, 0f);

        /// <summary>
        /// The lamp's part of the wall piece's mesh, cut once and shared.
        /// </summary>
        private static Mesh hung;
        private static Material[] skin;

        /// <summary>
        /// Multiplier on the vertical part of the anchor's jolt.
        /// </summary>
        private const float Jolt = 2f;
        /// <summary>
        /// Damping rate per second; larger settles the swing sooner.
        /// </summary>
        private const float Damping = 4f;
        /// <summary>
        /// Smoothing time constant, in seconds, for the anchor's velocity.
        /// </summary>
        private const float Evening = 0.04f;
        /// <summary>
        /// Largest change of smoothed anchor velocity taken in one frame, in m/s.
        /// </summary>
        private const float LargestChange = 15f;
        /// <summary>
        /// The rod's length.
        /// </summary>
        private const float Length = 0.86f;
        /// <summary>
        /// X in the wall mesh's frame below which the lamp's part lies.
        /// </summary>
        private const float Cut = -0.7f;

        /// <summary>
        /// Its yaw turns the lamp to the animal's heading.
        /// </summary>
        private Transform animal;
        private Transform point;
        private Transform body;
        /// <summary>
        /// The swinging point's position relative to the anchor.
        /// </summary>
        private Vector3 offset;
        /// <summary>
        /// The point's velocity relative to the anchor.
        /// </summary>
        private Vector3 speed;
        /// <summary>
        /// The anchor's own velocity, smoothed.
        /// </summary>
        private Vector3 moving;
        /// <summary>
        /// The anchor's position on the previous frame.
        /// </summary>
        private Vector3 lastAt;
        /// <summary>
        /// False until the first frame, and again after a jump; the next frame then starts at rest.
        /// </summary>
        private bool started;

        /// <summary>
        /// Drops the cached mesh and materials; they belong to the scene they
        /// were read from and must be re-copied on the next world entry.
        /// </summary>
        internal static void Release()
        {
            // Clearing these makes the next Hang cut a new mesh.
            hung = null;
            skin = null;
        }

        /// <summary>
        /// Hangs the game's lantern off an animal at a point held next to it.
        /// The static fields are cached once from the scene's prefab.
        /// </summary>
        internal static void Hang(Transform animal, Transform point)
        {
            // The prefab and its child paths are looked up by name in the game's scene.
            GameObject source = ZNetScene.instance.GetPrefab("piece_dvergr_lantern");
            Transform wall = source != null ? source.transform.Find("New/default") : null;
            if (wall == null)
            {
                Host.Log.LogWarning("[juki] the game's Dvergr lantern was not found");
                return;
            }

            MeshFilter filter = wall.GetComponent<MeshFilter>();
            MeshRenderer renderer = wall.GetComponent<MeshRenderer>();
            if (filter == null || filter.sharedMesh == null || renderer == null)
            {
                Host.Log.LogWarning("[juki] the Dvergr lantern has no mesh");
                return;
            }

            // Cut only on the first hang; later lamps share the same mesh and material array until
            // Release.
            if (hung == null)
            {
                hung = Copy(filter.sharedMesh);
                skin = renderer.sharedMaterials;
            }

            Transform body = new GameObject("juki_lantern").transform;
            body.SetParent(point, false);
            Transform renders = new GameObject("lantern").transform;
            renders.SetParent(body, false);
            // Shifting the mesh by -Top puts its attach point at body's origin, which sits on
            // point.
            renders.localPosition = -Top;
            renders.gameObject.layer = animal.gameObject.layer;
            renders.gameObject.AddComponent<MeshFilter>().sharedMesh = hung;
            Renderer added = renders.gameObject.AddComponent<MeshRenderer>();
            added.sharedMaterials = skin;
            added.shadowCastingMode = ShadowCastingMode.Off;

            string[] light = { "New/Point Light", "New/flare" };
            foreach (string name in light)
            {
                Transform child = source.transform.Find(name);
                if (child == null)
                {
                    Host.Log.LogWarning("[juki] the Dvergr lantern has no " + name);
                    continue;
                }

                GameObject made = UnityEngine.Object.Instantiate(child.gameObject, renders);
                // The light and flare keep their place relative to the wall mesh; renders now
                // plays that mesh's frame.
                made.transform.localPosition = wall.InverseTransformPoint(child.position);
                made.SetActive(true);
            }

            PackLantern lantern = body.gameObject.AddComponent<PackLantern>();
            lantern.animal = animal;
            lantern.point = point;
            lantern.body = body;
        }

        /// <summary>
        /// Copies the mesh, keeping only the triangles whose corners all lie
        /// beyond <see cref="Cut"/> on X.
        /// </summary>
        private static Mesh Copy(Mesh source)
        {
            Mesh cut = new Mesh { name = source.name + "_juki_lantern" };
            // The copy takes the source's full vertex layout and count, so the raw bytes of every
            // stream fit unchanged and the source indices stay valid.
            cut.SetVertexBufferParams(source.vertexCount, source.GetVertexAttributes());
            float[] positionX = new float[source.vertexCount];
            for (int stream = 0; stream < source.vertexBufferCount; stream++)
            {
                int stride = source.GetVertexBufferStride(stream);
                byte[] bytes = new byte[stride * source.vertexCount];
                using (GraphicsBuffer buffer = source.GetVertexBuffer(stream))
                {
                    buffer.GetData(bytes);
                }

                if (source.GetVertexAttributeStream(VertexAttribute.Position) == stream)
                {
                    // BitConverter.ToSingle reads four bytes as a float, so any other position
                    // format would read the wrong X.
                    if (source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
                    {
                        throw new InvalidOperationException("positions are not 32-bit floats");
                    }

                    int at = source.GetVertexAttributeOffset(VertexAttribute.Position);
                    for (int vertex = 0; vertex < source.vertexCount; vertex++)
                    {
                        positionX[vertex] = BitConverter.ToSingle(bytes, vertex * stride + at);
                    }
                }

                // Every vertex is copied, including those of dropped faces; only the index lists
                // shrink.
                cut.SetVertexBufferData(bytes, 0, 0, bytes.Length, stream);
            }

            int bytesPerIndex;
            byte[] indices;
            using (GraphicsBuffer buffer = source.GetIndexBuffer())
            {
                bytesPerIndex = buffer.stride;
                indices = new byte[bytesPerIndex * buffer.count];
                buffer.GetData(indices);
            }

            var kept = new List<int[]>();
            for (int sub = 0; sub < source.subMeshCount; sub++)
            {
                SubMeshDescriptor descriptor = source.GetSubMesh(sub);
                var triangles = new List<int>();
                for (int at = descriptor.indexStart; at + 2 < descriptor.indexStart + descriptor.indexCount; at += 3)
                {
                    var trio = new int[3];
                    bool hangs = true;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        // Indices are read at their own width (2 or 4 bytes) and baseVertex is
                        // added, so each one points into the full copied vertex buffer.
                        trio[corner] = (int)(bytesPerIndex == sizeof(ushort)
                            ? BitConverter.ToUInt16(indices, (at + corner) * 2)
                            : BitConverter.ToUInt32(indices, (at + corner) * 4)) + descriptor.baseVertex;
                        // A triangle is kept only when all three corners have X below Cut, so a
                        // face straddling the cut is dropped rather than split.
                        hangs &= positionX[trio[corner]] < Cut;
                    }

                    if (hangs)
                    {
                        triangles.AddRange(trio);
                    }
                }

                kept.Add(triangles.ToArray());
            }

            // One sub-mesh per source sub-mesh, all sharing the copied buffers.
            cut.indexFormat = IndexFormat.UInt32;
            cut.subMeshCount = source.subMeshCount;
            for (int sub = 0; sub < kept.Count; sub++)
            {
                // Bounds are not recalculated here; they are set by hand below.
                cut.SetTriangles(kept[sub], sub, false);
            }

            // These fixed bounds enclose the lamp's part alone, around the cut rather than the
            // whole wall piece.
            cut.bounds = new Bounds(new Vector3(-0.96f, -0.28f, 0f), new Vector3(0.4f, 1.25f, 0.4f));
            Host.Log.LogInfo("[juki] the Dvergr lantern's mesh cut from the wall piece: "
                + (kept[0].Length / 3) + " triangles");
            return cut;
        }

        private void LateUpdate()
        {
            if (point == null || animal == null)
            {
                return;
            }

            // Frame time is capped at 0.05 s so a long hitch cannot throw the swing far in one
            // step.
            float delta = Mathf.Min(Time.deltaTime, 0.05f);
            if (delta <= 0f)
            {
                return;
            }

            // A jump of more than five metres between frames, such as a
            // teleport, restarts the swing.
            Vector3 now = point.position;
            if (started && (now - lastAt).sqrMagnitude > 25f)
            {
                started = false;
            }

            // From rest the swing starts hanging; carried along from the old
            // position, the first frame would read the whole distance as a
            // gust of speed and the force cap would kick it sidewards.
            if (!started)
            {
                started = true;
                lastAt = now;
                offset = -Vector3.up * Length;
                moving = speed = Vector3.zero;
            }

            // The anchor's velocity in metres per second over this frame.
            Vector3 heading = (now - lastAt) / delta;
            lastAt = now;
            // Exponential smoothing with a time constant of Evening seconds. At delta 0.02 the
            // factor is 1 - e^-0.5, about 0.39, so the new velocity counts for 39% this frame.
            Vector3 filtered = Vector3.Lerp(moving, heading, 1f - Mathf.Exp(-delta / Evening));
            // The change in smoothed velocity is capped at 15 m/s per frame, so a sudden leap
            // cannot fling the lamp.
            Vector3 ride = Vector3.ClampMagnitude(filtered - moving, LargestChange);
            moving = filtered;
            // Vertical jolts count double.
            ride.y *= Jolt;
            // The anchor's change in velocity pushes the point the opposite way, which is how
            // inertia shows.
            speed -= ride;
            // At delta 0.02 damping keeps e^-0.08, about 92% of the speed each frame.
            speed = (speed + Physics.gravity * delta) * Mathf.Exp(-Damping * delta);
            offset += speed * delta;

            float distance = offset.magnitude;
            // Near zero length the direction is undefined, so the rod is left as it is.
            if (distance > 0.0001f)
            {
                Vector3 direction = offset / distance;
                offset = direction * Length;
                // Speed back along the rod is lost, not stretched.
                float pull = Vector3.Dot(speed, direction);
                speed -= direction * pull;
            }

            // The point is never above the anchor.
            if (offset.y > 0f)
            {
                offset.y = 0f;
                if (speed.y > 0f)
                {
                    speed.y = 0f;
                }

                // Clipping Y shortens the rod; it is stretched back to Length along what remains.
                offset = offset.normalized * Length;
            }

            // The lamp tilts along the rod, then takes the animal's heading, so it faces forward
            // whatever the swing.
            body.rotation = Quaternion.FromToRotation(Vector3.down, offset.normalized)
                * Quaternion.Euler(0f, animal.eulerAngles.y, 0f);
        }
    }
}
