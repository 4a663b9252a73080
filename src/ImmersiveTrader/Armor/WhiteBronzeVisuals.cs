/*
 * Fits the rigid helmet meshes using numbers from the piece's JSON visualAdjustment. The worn mesh
 * under attach is scaled about the origin and then moved by the offset, while the ground mesh
 * under log is only scaled. Listed vertices are removed along with every triangle that uses them.
 * Each mesh is checked against the expected vertex and removed-triangle counts, and a mismatch
 * throws, so a changed model fails instead of being cut in the wrong places.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class WhiteBronzeVisuals
    {
        internal static void Apply(GameObject prefab, JObject item)
        {
            JObject adjustment = item["visualAdjustment"] as JObject;
            if (adjustment == null) { return; }
            // Only the helmet may carry an adjustment; any other piece with one throws, and
            // Register logs that piece as failed.
            if ((string)item["id"] != "TDG_WhiteBronzeHelmet")
            {
                throw new InvalidDataException("The rigid helmet adjustment must not affect other armor slots");
            }
            float scale = (float)adjustment["scale"];
            // Scale must lie in (0, 1], e.g. 0.9 shrinks by 10%, as the log line reports.
            if (scale <= 0f || scale > 1f) { throw new InvalidDataException("Invalid helmet reduction"); }
            JArray offset = (JArray)adjustment["offset"];
            Vector3 center = new Vector3((float)offset[0], (float)offset[1], (float)offset[2]);
            Adjust(prefab.transform.Find("attach"), scale, center, (JArray)adjustment["removeVertices"],
                (int)adjustment["sourceVertexCount"], (int)adjustment["removedTriangles"]);
            // Both meshes check the same removedTriangles count but use their own vertex counts
            // and removal lists.
            Adjust(prefab.transform.Find("log"), scale, Vector3.zero, (JArray)adjustment["groundRemoveVertices"],
                (int)adjustment["groundVertexCount"], (int)adjustment["removedTriangles"]);
            Plugin.Log.LogInfo("White Bronze helmet: reduced by " + Mathf.RoundToInt((1f - scale) * 100f)
                + "% around the eye line; four detached fragments removed.");
        }
        private static void Adjust(Transform socket, float scale, Vector3 offset, JArray removed,
            int expectedVertices, int expectedRemovedTriangles)
        {
            var filter = socket == null ? null : socket.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) { throw new InvalidDataException("Missing rigid helmet mesh"); }
            Mesh source = filter.sharedMesh;
            if (source.vertexCount != expectedVertices || source.subMeshCount != 1)
            {
                throw new InvalidDataException("Helmet source layout changed; revalidate the fitting and debris selection");
            }
            // Duplicate indices collapse in the set; any index outside the mesh throws.
            var discard = new System.Collections.Generic.HashSet<int>(removed.Values<int>());
            if (discard.Any(i => i < 0 || i >= source.vertexCount)) { throw new InvalidDataException("Invalid detached-fragment index"); }
            int[] triangles = source.triangles;
            var kept = new System.Collections.Generic.List<int>();
            // A triangle is dropped when any of its three corners is discarded, e.g. corners 4, 7,
            // 9 go if 7 is listed.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                if (!discard.Contains(triangles[i]) && !discard.Contains(triangles[i + 1]) && !discard.Contains(triangles[i + 2]))
                { kept.Add(triangles[i]); kept.Add(triangles[i + 1]); kept.Add(triangles[i + 2]); }
            }
            if ((triangles.Length - kept.Count) / 3 != expectedRemovedTriangles)
            { throw new InvalidDataException("Detached-fragment triangle count changed"); }
            // Kept vertices are compacted in ascending order and remap sends each old index to its
            // new one, e.g. kept 0, 2, 5 become 0, 1, 2; vertices no kept triangle uses are
            // dropped too.
            int[] vertices = kept.Distinct().OrderBy(i => i).ToArray();
            int[] remap = new int[source.vertexCount];
            for (int i = 0; i < vertices.Length; i++) { remap[vertices[i]] = i; }
            Vector3[] positions = source.vertices;
            Vector3[] normals = source.normals;
            Vector2[] uv = source.uv;
            if (normals.Length != source.vertexCount || uv.Length != source.vertexCount)
            { throw new InvalidDataException("Helmet source normals or UVs are missing"); }
            var mesh = new Mesh { name = source.name + "_fitted" };
            // Positions are scaled and then offset; normals are copied unchanged because a uniform
            // scale keeps their direction.
            mesh.vertices = vertices.Select(i => positions[i] * scale + offset).ToArray();
            mesh.normals = vertices.Select(i => normals[i]).ToArray();
            mesh.uv = vertices.Select(i => uv[i]).ToArray();
            Vector4[] tangents = source.tangents;
            // Tangents are copied only when the source has one per vertex.
            if (tangents.Length == source.vertexCount) { mesh.tangents = vertices.Select(i => tangents[i]).ToArray(); }
            mesh.triangles = kept.Select(i => remap[i]).ToArray();
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
        }
    }
}
