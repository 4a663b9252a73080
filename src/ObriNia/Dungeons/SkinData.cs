/*
 * Reads a model's rig and skinned mesh from a gzip-compressed binary ".skin" resource and keeps
 * one result per model name. Load checks the cache, fetches the bytes through Models.Raw and hands
 * them to Read. Read fills the arrays in file order: the header, one record per bone, per-vertex
 * arrays laid out field by field, and then the triangle indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>Rig and mesh data of a model: its height and stance, each bone's joint,
    /// rest position, rotation and sculpt offset, and the vertices with their weights.</summary>
    internal sealed class SkinData
    {
        internal float Height, Stand;
        internal bool Posture;
        internal Quaternion[] Sculpt;
        internal Vector3[] Offset;
        internal string[] Names;
        internal float[] Factor;
        internal bool[] Top;
        internal Vector3[] Joint, Rest;
        internal Matrix4x4[] Rot;
        internal Vector3[] Pos, Nrm;
        internal Vector2[] Uv;
        internal BoneWeight[] Weights;
        internal int[] Tris;

        /// <summary>
        /// Also stores null for a missing or unreadable skin, so each such model is warned about
        /// once and not read again.
        /// </summary>
        private static readonly Dictionary<string, SkinData> cache = new Dictionary<string, SkinData>();

        internal static SkinData Load(string model)
        {
            SkinData cached;
            if (cache.TryGetValue(model, out cached)) return cached;
            SkinData data = null;
            // Any exception while decoding, including an EndOfStreamException from truncated data,
            // is logged and leaves the cached entry null.
            try
            {
                byte[] raw = Models.Raw(model + ".skin");
                if (raw != null) data = Read(raw);
                else Host.Log.LogWarning("IT dung rig: no skin for " + model);
            }
            catch (System.Exception e) { Host.Log.LogError("IT dung rig: the skin of " + model + " is unreadable: " + e); }
            cache[model] = data;
            return data;
        }

        private static SkinData Read(byte[] raw)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gz))
            {
                // The 8-byte ASCII tag must match; a stream shorter than that returns fewer bytes
                // and fails the same check.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TDSKIN02") throw new InvalidDataException("not a skin");
                // BinaryReader reads little-endian values; the header is two floats and a posture
                // byte, followed by the bone count.
                SkinData s = new SkinData { Height = r.ReadSingle(), Stand = r.ReadSingle() };
                s.Posture = r.ReadByte() != 0;
                int bones = r.ReadInt32();
                s.Names = new string[bones]; s.Factor = new float[bones]; s.Top = new bool[bones];
                s.Joint = new Vector3[bones]; s.Rest = new Vector3[bones]; s.Rot = new Matrix4x4[bones];
                s.Sculpt = new Quaternion[bones]; s.Offset = new Vector3[bones];
                for (int i = 0; i < bones; i++)
                {
                    // Each name is a 32-bit byte length followed by that many UTF-8 bytes.
                    s.Names[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    s.Factor[i] = r.ReadSingle(); s.Top[i] = r.ReadByte() != 0;
                    s.Joint[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    s.Rest[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Matrix4x4 m = Matrix4x4.identity;
                    // A 3x3 rotation is stored row by row into the upper-left corner of an
                    // identity matrix.
                    for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++) m[row, col] = r.ReadSingle();
                    s.Rot[i] = m;
                    Matrix4x4 sc = Matrix4x4.identity;
                    for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++) sc[row, col] = r.ReadSingle();
                    // The sculpt matrix is kept only as the quaternion derived from it.
                    s.Sculpt[i] = sc.rotation;
                    s.Offset[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                int n = r.ReadInt32();
                s.Pos = new Vector3[n]; s.Nrm = new Vector3[n]; s.Uv = new Vector2[n]; s.Weights = new BoneWeight[n];
                for (int i = 0; i < n; i++) s.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < n; i++) s.Nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < n; i++) s.Uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // The four bone indices of every vertex come as one byte block, so a vertex can
                // refer only to bones 0 to 255. The weights follow in a separate pass as four
                // floats per vertex.
                byte[] four = r.ReadBytes(n * 4);
                for (int i = 0; i < n; i++)
                    s.Weights[i] = new BoneWeight { boneIndex0 = four[i * 4], boneIndex1 = four[i * 4 + 1],
                        boneIndex2 = four[i * 4 + 2], boneIndex3 = four[i * 4 + 3] };
                for (int i = 0; i < n; i++)
                {
                    BoneWeight w = s.Weights[i];
                    w.weight0 = r.ReadSingle(); w.weight1 = r.ReadSingle(); w.weight2 = r.ReadSingle(); w.weight3 = r.ReadSingle();
                    // BoneWeight is a struct, so the filled copy has to be written back.
                    s.Weights[i] = w;
                }
                // Tris is a flat list with three indices per triangle.
                int t = r.ReadInt32();
                s.Tris = new int[t];
                for (int i = 0; i < t; i++) s.Tris[i] = r.ReadInt32();
                return s;
            }
        }
    }
}
