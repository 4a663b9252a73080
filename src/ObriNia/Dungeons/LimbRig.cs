/*
 * Poses a copy of a mesh by turning groups of vertices about the x axis around per-part pivots,
 * blending each vertex by a per-part weight. Make reads the pivots and weights once per model from
 * compressed data, caches them, and builds an instance that owns its own mesh copy. On every real
 * change, Pose rebuilds the vertices and normals from the untouched originals, so turns never pile
 * up. The owner calls Destroy to free the copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Bends the limbs of a single mesh about their own pivots, using
    /// per-vertex weights read from a ".limbs" file that belongs to the
    /// model. A vertex can carry weight for more than one part, so a limb
    /// stays joined to the body.
    /// </summary>
    internal sealed class LimbRig
    {
        // Keys into the weights and the joint pivots.
        internal const int LegL = 0, LegR = 1, ArmL = 2, ArmR = 3, Blade = 4;
        /// <summary>
        /// Every per-part array has this length, and Make requires the file's part count to equal
        /// it.
        /// </summary>
        internal const int Count = 5;

        // The pivots, the per-limb vertices and the weights are per-model
        // data; the vertex buffers and the mesh belong to one instance.
        private static readonly Dictionary<string, Vector3[]> cachedPivots = new Dictionary<string, Vector3[]>();
        private static readonly Dictionary<string, int[][]> cachedIndices = new Dictionary<string, int[][]>();
        private static readonly Dictionary<string, float[][]> cachedWeights = new Dictionary<string, float[][]>();

        private readonly Vector3[] pivots = new Vector3[Count];
        /// <summary>
        /// The bind arrays are copies of the shared mesh's vertices and normals and are never
        /// changed; vertices and normals are working buffers rebuilt from them on each pose.
        /// </summary>
        private readonly Vector3[] bindVertices;
        private readonly Vector3[] bindNormals;
        private readonly Vector3[] vertices;
        private readonly Vector3[] normals;
        private readonly int[][] indices = new int[Count][];
        private readonly float[][] weights = new float[Count][];

        private readonly Mesh mesh;
        /// <summary>
        /// last holds the angles last applied. posed stays false until the first pose, so that pose
        /// always runs.
        /// </summary>
        private readonly float[] last = new float[Count];
        private bool posed;

        // The order in which the parts are turned.
        private static readonly int[] Order = { Blade, LegL, LegR, ArmL, ArmR };

        /// <summary>
        /// Returns null when the mesh is missing, the model has no .limbs data or parsing fails. A
        /// missing file is cached as null, so later calls return at once; a parse failure is logged
        /// and caches nothing, so the next call tries again. The vertex-count check runs only on
        /// the first load, so later calls for the model must pass a mesh of that size.
        /// </summary>
        internal static LimbRig Make(string model, Mesh shared)
        {
            try
            {
                if (shared == null) return null;

                Vector3[] piv;
                int[][] idx;
                float[][] wts;
                if (!cachedPivots.TryGetValue(model, out piv))
                {
                    var raw = Models.Raw(model + ".limbs");
                    if (raw == null) { cachedPivots[model] = null; return null; }
                    piv = new Vector3[Count];
                    idx = new int[Count][];
                    wts = new float[Count][];
                    // After decompression the data is laid out as LMB1 in ASCII, the vertex count
                    // and part count as int32, five pivots of three floats each, and then, per
                    // part, one byte per vertex. Data that is cut short throws and is caught
                    // below.
                    using (var stream = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
                    using (var reader = new BinaryReader(stream))
                    {
                        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LMB1")
                            throw new Exception("not a limbs file");
                        int count = reader.ReadInt32();
                        int parts = reader.ReadInt32();
                        if (count != shared.vertexCount || parts != Count)
                            throw new Exception("the limbs do not fit the mesh (" + count + " / " + shared.vertexCount + ")");
                        for (int c = 0; c < Count; c++)
                            piv[c] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        for (int c = 0; c < Count; c++)
                        {
                            var bytes = reader.ReadBytes(count);
                            var ids = new List<int>();
                            var ws = new List<float>();
                            for (int v = 0; v < count; v++)
                                if (bytes[v] > 4) { ids.Add(v); ws.Add(bytes[v] / 255f); }
                            idx[c] = ids.ToArray();
                            wts[c] = ws.ToArray();
                        }
                    }
                    cachedPivots[model] = piv;
                    cachedIndices[model] = idx;
                    cachedWeights[model] = wts;
                }
                else
                {
                    if (piv == null) return null;
                    idx = cachedIndices[model];
                    wts = cachedWeights[model];
                }

                return new LimbRig(shared, piv, idx, wts);
            }
            catch (Exception ex)
            {
                Host.Log.LogWarning("IT dung limbs of " + model + ": " + ex.Message);
                return null;
            }
        }

        private LimbRig(Mesh shared, Vector3[] piv, int[][] idx, float[][] wts)
        {
            // The shared mesh is copied, so posing never changes its other users; the cached index
            // and weight arrays are taken as they are and only read.
            mesh = UnityEngine.Object.Instantiate(shared);
            mesh.name = shared.name + " (limbs)";
            mesh.MarkDynamic();
            bindVertices = shared.vertices;
            bindNormals = shared.normals;
            vertices = new Vector3[bindVertices.Length];
            normals = new Vector3[bindNormals.Length];
            Array.Copy(piv, pivots, Count);
            for (int c = 0; c < Count; c++) { indices[c] = idx[c]; weights[c] = wts[c]; }
        }

        internal Mesh Mesh { get { return mesh; }}

        // Angles in degrees, turned about the x axis.
        internal void Pose(float legL, float legR, float armL, float armR, float blade)
        {
            // The rebuild is skipped while every angle is within 0.5 degrees of the last applied
            // pose. Because last updates only on a rebuild, slow changes still add up and trigger
            // one.
            float[] angles = { legL, legR, armL, armR, blade };
            if (posed)
            {
                bool unchanged = true;
                for (int c = 0; c < Count; c++)
                    if (Mathf.Abs(angles[c] - last[c]) > 0.5f) { unchanged = false; break; }
                if (unchanged) return;
            }
            posed = true;
            Array.Copy(angles, last, Count);

            Array.Copy(bindVertices, vertices, vertices.Length);
            Array.Copy(bindNormals, normals, normals.Length);

            // Each part works on the vertices as the earlier parts left them, so a vertex weighted
            // to both the blade and an arm is turned first about the blade pivot and then about
            // the arm's.
            foreach (var part in Order)
            {
                if (Mathf.Abs(angles[part]) < 0.05f) continue;
                // The angle is negated for the turn in the y-z plane. Example: 90 degrees takes dy
                // = 1, dz = 0 to dy = 0, dz = -1.
                var radians = -angles[part] * Mathf.Deg2Rad;
                var c = Mathf.Cos(radians);
                var s = Mathf.Sin(radians);
                var pivot = pivots[part];
                var ids = indices[part];
                var w = weights[part];
                for (int k = 0; k < ids.Length; k++)
                {
                    var v = ids[k];
                    var bind = vertices[v];
                    var dy = bind.y - pivot.y;
                    var dz = bind.z - pivot.z;
                    var ry = dy * c - dz * s + pivot.y;
                    var rz = dy * s + dz * c + pivot.z;
                    var weight = w[k];
                    // The vertex moves only weight of the way toward its fully turned position,
                    // along a straight line; in the example above, a weight of 0.5 ends at dy =
                    // 0.5, dz = -0.5.
                    vertices[v].y += weight * (ry - bind.y);
                    vertices[v].z += weight * (rz - bind.z);

                    // Normals turn the same way but without the pivot offset; the blend shortens
                    // them, which is why every normal is normalised below.
                    var n = normals[v];
                    var nry = n.y * c - n.z * s;
                    var nrz = n.y * s + n.z * c;
                    normals[v].y += weight * (nry - n.y);
                    normals[v].z += weight * (nrz - n.z);
                }
            }

            mesh.vertices = vertices;
            for (int v = 0; v < normals.Length; v++) normals[v].Normalize();
            mesh.normals = normals;
            // Turned limbs can reach outside the bind pose's box, so the bounds are recalculated.
            mesh.RecalculateBounds();
        }

        internal void Destroy()
        {
            // LimbRig is not a component, so its owner must call this to free the copied mesh.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }
}
