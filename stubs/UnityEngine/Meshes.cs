// Stand-in for Unity's Mesh, GraphicsBuffer and the vertex layout types (UnityEngine.CoreModule, UnityEngine.Rendering):
// a mesh holds its arrays and index lists; its vertex/index buffers are laid out from them and read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public partial class Mesh
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        readonly Vector2[][] m_uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        int[] m_indices = new int[0];
        List<SubMeshDescriptor> m_subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        VertexAttributeDescriptor[] m_layout;
        byte[][] m_raw;
        int m_vertexCount;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; in Unity it depends on the mesh's read/write import setting.
        /// </summary>
        public bool isReadable => true;
        public Mesh() { name = ""; }

        internal void CopyFrom(Mesh s)
        {
            m_vertices = (Vector3[])s.m_vertices.Clone(); m_normals = (Vector3[])s.m_normals.Clone(); m_tangents = (Vector4[])s.m_tangents.Clone();
            m_colors = (Color[])s.m_colors.Clone(); for (int i = 0; i < 4; i++) m_uvs[i] = (Vector2[])s.m_uvs[i].Clone();
            m_boneWeights = (BoneWeight[])s.m_boneWeights.Clone(); m_bindposes = (Matrix4x4[])s.m_bindposes.Clone(); m_indices = (int[])s.m_indices.Clone();
            m_subs = new List<SubMeshDescriptor>(s.m_subs); m_layout = (VertexAttributeDescriptor[])s.m_layout?.Clone();
            m_raw = s.m_raw?.Select(b => (byte[])b?.Clone()).ToArray(); m_vertexCount = s.m_vertexCount; bounds = s.bounds; indexFormat = s.indexFormat;
        }

        public int vertexCount => m_vertexCount;
        T[] Fit<T>(T[] a) { return a.Length == m_vertexCount || a.Length == 0 ? a : Resize(a); }
        T[] Resize<T>(T[] a) { var r = (T[])a.Clone(); Array.Resize(ref r, m_vertexCount); return r; }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); m_vertexCount = m_vertices.Length; m_raw = null; } }
        /// <summary>
        /// Normals, tangents and colors are kept even when their length differs from vertexCount,
        /// and Fit pads or cuts them on read; Unity logs an error and ignores such an array.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])Fit(m_normals).Clone(); set { m_normals = value == null ? new Vector3[0] : (Vector3[])value.Clone(); m_raw = null; } }
        public Vector4[] tangents { get => (Vector4[])Fit(m_tangents).Clone(); set { m_tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone(); m_raw = null; } }
        public Color[] colors { get => (Color[])Fit(m_colors).Clone(); set { m_colors = value == null ? new Color[0] : (Color[])value.Clone(); m_raw = null; } }
        public Color32[] colors32 { get => m_colors.Select(c => (Color32)c).ToArray(); set => colors = value?.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => (Vector2[])m_uvs[0].Clone(); set => SetUVs(0, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = value == null ? new BoneWeight[0] : (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(Vector3[] inNormals) { normals = inNormals; }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetTangents(Vector4[] inTangents) { tangents = inTangents; }
        public void SetTangents(List<Vector4> inTangents) { tangents = inTangents.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { m_uvs[channel] = uvs == null ? new Vector2[0] : (Vector2[])uvs.Clone(); m_raw = null; }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs?.ToArray()); }
        /// <summary>
        /// Vector3 and Vector4 UVs keep only x and y here, while Unity stores all of their
        /// components.
        /// </summary>
        public void SetUVs(int channel, List<Vector3> uvs) { SetUVs(channel, uvs?.Select(v => (Vector2)v).ToArray()); }
        public void SetUVs(int channel, List<Vector4> uvs) { SetUVs(channel, uvs?.Select(v => (Vector2)v).ToArray()); }

        public int subMeshCount
        {
            get => m_subs.Count;
            set
            {
                while (m_subs.Count < value) m_subs.Add(new SubMeshDescriptor(m_indices.Length, 0));
                if (value >= 0 && m_subs.Count > value) m_subs.RemoveRange(value, m_subs.Count - value);
            }
        }
        void RebuildIndices(List<int[]> lists)
        {
            var all = new List<int>(); var subs = new List<SubMeshDescriptor>();
            foreach (var l in lists) { subs.Add(new SubMeshDescriptor(all.Count, l.Length)); all.AddRange(l); }
            m_indices = all.ToArray(); m_subs = subs;
        }
        public int[] triangles
        {
            get => Enumerable.Range(0, m_subs.Count).Where(i => m_subs[i].topology == MeshTopology.Triangles).SelectMany(i => GetIndices(i)).ToArray();
            set { RebuildIndices(new List<int[]> { value == null ? new int[0] : (int[])value.Clone() }); if (value != null && value.Length > 0) RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) { return GetIndices(submesh); }
        public int[] GetTriangles(int submesh, bool applyBaseVertex) { return GetIndices(submesh, applyBaseVertex); }
        public int[] GetIndices(int submesh) { return GetIndices(submesh, true); }
        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            var d = m_subs[submesh]; var r = new int[d.indexCount];
            for (int i = 0; i < r.Length; i++) r[i] = m_indices[d.indexStart + i] + (applyBaseVertex ? d.baseVertex : 0);
            return r;
        }
        public void SetTriangles(int[] tris, int submesh) { SetTriangles(tris, submesh, true, 0); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds, int baseVertex = 0) { SetIndices(tris, MeshTopology.Triangles, submesh, calculateBounds, baseVertex); }
        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds, int baseVertex = 0) { SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var lists = Enumerable.Range(0, m_subs.Count).Select(i => GetIndices(i, false)).ToList();
            var topo = m_subs.Select(s => s.topology).ToList(); var bases = m_subs.Select(s => s.baseVertex).ToList();
            lists[submesh] = (int[])indices.Clone(); topo[submesh] = topology; bases[submesh] = baseVertex;
            RebuildIndices(lists);
            for (int i = 0; i < m_subs.Count; i++) { var d = m_subs[i]; d.topology = topo[i]; d.baseVertex = bases[i]; m_subs[i] = d; }
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0];
            for (int i = 0; i < 4; i++) m_uvs[i] = new Vector2[0];
            m_boneWeights = new BoneWeight[0]; m_indices = new int[0]; m_subs = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
            m_vertexCount = 0; m_raw = null; if (!keepVertexLayout) m_layout = null; bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 mn = m_vertices[0], mx = m_vertices[0];
            foreach (var v in m_vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertexCount];
            for (int s = 0; s < m_subs.Count; s++)
            {
                if (m_subs[s].topology != MeshTopology.Triangles) continue;
                var t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    if (t[i] >= n.Length || t[i + 1] >= n.Length || t[i + 2] >= n.Length) continue;
                    var f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        /// <summary>
        /// Gives every vertex the fixed tangent (1,0,0,1) instead of deriving tangents from normals
        /// and UVs as Unity does.
        /// </summary>
        public void RecalculateTangents() { tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), m_vertexCount).ToArray(); }
        /// <summary>
        /// Does nothing in this stub.
        /// </summary>
        public void MarkDynamic() { }

        // Vertex and index buffers, laid out from the arrays.
        static int Size(VertexAttributeFormat f) { switch (f) { case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: return 4; case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: return 2; default: return 1; } }
        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            if (m_layout != null) return (VertexAttributeDescriptor[])m_layout.Clone();
            var l = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3) };
            if (m_normals.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (m_tangents.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (m_colors.Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (int i = 0; i < 4; i++) if (m_uvs[i].Length > 0) l.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, 2));
            return l.ToArray();
        }
        public int GetVertexAttributes(VertexAttributeDescriptor[] attributes) { var a = GetVertexAttributes(); Array.Copy(a, attributes, Math.Min(a.Length, attributes.Length)); return a.Length; }
        public bool HasVertexAttribute(VertexAttribute attr) { return GetVertexAttributes().Any(a => a.attribute == attr); }
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { return GetVertexAttributes().FirstOrDefault(a => a.attribute == attr).format; }
        public int GetVertexAttributeStream(VertexAttribute attr) { var a = GetVertexAttributes().Where(d => d.attribute == attr).ToArray(); return a.Length == 0 ? -1 : a[0].stream; }
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int off = 0; foreach (var a in GetVertexAttributes()) { if (a.attribute == attr) return off; if (a.stream == GetVertexAttributeStream(attr)) off += Size(a.format) * a.dimension; }
            return -1;
        }
        public int vertexBufferCount { get { var a = GetVertexAttributes(); return a.Length == 0 ? 0 : a.Max(d => d.stream) + 1; } }
        public int GetVertexBufferStride(int stream) { return GetVertexAttributes().Where(a => a.stream == stream).Sum(a => Size(a.format) * a.dimension); }

        float[] Values(VertexAttribute attr, int v)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return v < m_vertices.Length ? new[] { m_vertices[v].x, m_vertices[v].y, m_vertices[v].z } : null;
                case VertexAttribute.Normal: return v < m_normals.Length ? new[] { m_normals[v].x, m_normals[v].y, m_normals[v].z } : null;
                case VertexAttribute.Tangent: return v < m_tangents.Length ? new[] { m_tangents[v].x, m_tangents[v].y, m_tangents[v].z, m_tangents[v].w } : null;
                case VertexAttribute.Color: return v < m_colors.Length ? new[] { m_colors[v].r, m_colors[v].g, m_colors[v].b, m_colors[v].a } : null;
                case VertexAttribute.TexCoord0: case VertexAttribute.TexCoord1: case VertexAttribute.TexCoord2: case VertexAttribute.TexCoord3:
                    var uv = m_uvs[attr - VertexAttribute.TexCoord0]; return v < uv.Length ? new[] { uv[v].x, uv[v].y } : null;
                default: return null;
            }
        }
        /// <summary>
        /// Only Float32 attributes are written from the arrays. Bytes of other formats come from
        /// the raw buffer or stay zero, and Decode likewise reads back only Float32 data, while
        /// Unity handles every format.
        /// </summary>
        byte[] Encode(int stream)
        {
            int stride = GetVertexBufferStride(stream); var bytes = new byte[stride * m_vertexCount];
            if (m_raw != null && stream < m_raw.Length && m_raw[stream] != null) Array.Copy(m_raw[stream], bytes, Math.Min(bytes.Length, m_raw[stream].Length));
            int off = 0;
            foreach (var a in GetVertexAttributes().Where(d => d.stream == stream))
            {
                if (a.format == VertexAttributeFormat.Float32)
                    for (int v = 0; v < m_vertexCount; v++) { var vals = Values(a.attribute, v); if (vals == null) break; for (int k = 0; k < a.dimension && k < vals.Length; k++) Buffer.BlockCopy(BitConverter.GetBytes(vals[k]), 0, bytes, v * stride + off + k * 4, 4); }
                off += Size(a.format) * a.dimension;
            }
            return bytes;
        }
        void Decode(int stream, byte[] bytes)
        {
            int stride = GetVertexBufferStride(stream), off = 0;
            foreach (var a in GetVertexAttributes().Where(d => d.stream == stream))
            {
                if (a.format == VertexAttributeFormat.Float32)
                {
                    Func<int, int, float> f = (v, k) => k < a.dimension ? BitConverter.ToSingle(bytes, v * stride + off + k * 4) : 0f;
                    int n = m_vertexCount; int o = off;
                    switch (a.attribute)
                    {
                        case VertexAttribute.Position: m_vertices = Enumerable.Range(0, n).Select(v => new Vector3(f(v, 0), f(v, 1), f(v, 2))).ToArray(); break;
                        case VertexAttribute.Normal: m_normals = Enumerable.Range(0, n).Select(v => new Vector3(f(v, 0), f(v, 1), f(v, 2))).ToArray(); break;
                        case VertexAttribute.Tangent: m_tangents = Enumerable.Range(0, n).Select(v => new Vector4(f(v, 0), f(v, 1), f(v, 2), f(v, 3))).ToArray(); break;
                        case VertexAttribute.Color: m_colors = Enumerable.Range(0, n).Select(v => new Color(f(v, 0), f(v, 1), f(v, 2), f(v, 3))).ToArray(); break;
                        case VertexAttribute.TexCoord0: case VertexAttribute.TexCoord1: case VertexAttribute.TexCoord2: case VertexAttribute.TexCoord3:
                            m_uvs[a.attribute - VertexAttribute.TexCoord0] = Enumerable.Range(0, n).Select(v => new Vector2(f(v, 0), f(v, 1))).ToArray(); break;
                    }
                }
                off += Size(a.format) * a.dimension;
            }
        }
        /// <summary>
        /// Returns a CPU copy of the encoded bytes, so writing to it never changes the mesh, unlike
        /// Unity, where the buffer refers to the mesh's own vertex data on the GPU.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) { return new GraphicsBuffer(Encode(index), GetVertexBufferStride(index), m_vertexCount); }
        /// <summary>
        /// This is also a copy: changes to the returned buffer don't reach m_indices.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4; var b = new byte[m_indices.Length * stride];
            for (int i = 0; i < m_indices.Length; i++) if (stride == 2) Buffer.BlockCopy(BitConverter.GetBytes((ushort)m_indices[i]), 0, b, i * 2, 2); else Buffer.BlockCopy(BitConverter.GetBytes(m_indices[i]), 0, b, i * 4, 4);
            return new GraphicsBuffer(b, stride, m_indices.Length);
        }
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            m_layout = (VertexAttributeDescriptor[])attributes.Clone(); m_vertexCount = vertexCount;
            m_vertices = Resize(m_vertices);
            m_raw = new byte[vertexBufferCount][];
            for (int s = 0; s < m_raw.Length; s++) m_raw[s] = new byte[GetVertexBufferStride(s) * vertexCount];
        }
        public void SetVertexBufferParams(int vertexCount, List<VertexAttributeDescriptor> attributes) { SetVertexBufferParams(vertexCount, attributes.ToArray()); }
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (m_raw == null || stream >= m_raw.Length) { var keep = Enumerable.Range(0, vertexBufferCount).Select(Encode).ToArray(); m_raw = keep; }
            var src = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int elem = Marshal.SizeOf<T>(); var dst = m_raw[stream];
            src.Slice(0, Math.Min(src.Length, Math.Max(0, dst.Length - meshBufferStart * elem))).CopyTo(new Span<byte>(dst, meshBufferStart * elem, dst.Length - meshBufferStart * elem));
            Decode(stream, dst);
        }
        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags); }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; Array.Resize(ref m_indices, indexCount); }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count)).ToArray();
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4, elemBytes = Marshal.SizeOf<T>();
            int startIndex = meshBufferStart * elemBytes / stride;
            for (int i = 0; i * stride + stride <= bytes.Length && startIndex + i < m_indices.Length; i++)
                m_indices[startIndex + i] = stride == 2 ? BitConverter.ToUInt16(bytes, i * 2) : BitConverter.ToInt32(bytes, i * 4);
        }
        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags); }
        /// <summary>
        /// Grows the submesh list for any index, while Unity throws when index is not below
        /// subMeshCount. The descriptor's bounds, firstVertex and vertexCount are stored as given,
        /// where Unity computes them.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            while (m_subs.Count <= index) m_subs.Add(new SubMeshDescriptor(0, 0));
            m_subs[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }
        public SubMeshDescriptor GetSubMesh(int index) { return m_subs[index]; }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32 }
        readonly byte[] m_data;
        public int count { get; }
        public int stride { get; }
        internal GraphicsBuffer(byte[] data, int stride, int count) { m_data = data; this.stride = stride; this.count = count; }
        public GraphicsBuffer(Target target, int count, int stride) : this(new byte[count * stride], stride, count) { }
        public void GetData(Array data) { Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data))); }
        public void SetData(Array data) { Buffer.BlockCopy(data, 0, m_data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data))); }
        /// <summary>
        /// Always true, and Release and Dispose do nothing here; in Unity a released buffer reports
        /// false.
        /// </summary>
        public bool IsValid() { return true; }
        public void Release() { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public MeshTopology topology { get; set; }
        public Bounds bounds { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; bounds = default; firstVertex = 0; vertexCount = 0; }
    }
}
