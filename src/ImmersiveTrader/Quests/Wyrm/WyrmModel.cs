/*
 * Reads a skinned mesh and its bone table from an embedded binary resource, and caches the result
 * by name. The parallel arrays Names, Parents, Position, Rotation and Radius are all indexed by
 * bone. Load reads the data in file order: a magic tag, the counts and the header values, then one
 * record per bone, then the vertex streams, the bone weights and the triangles. It builds the Mesh
 * last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Quests.Wyrm;

internal sealed class WyrmModel
{
  internal Mesh Mesh;
  internal string[] Names;
  internal int[] Parents;
  internal Vector3[] Position;
  internal Quaternion[] Rotation;
  internal float[] Radius;
  internal int Spine, Shoulder;
  internal int WingBones;
  internal float Segment;
  private static readonly Dictionary<string, WyrmModel> cache = new();

  internal static WyrmModel Load(string name)
  {
    // A cached entry is used only while its Mesh still exists. If the Mesh was destroyed, the
    // model is read again and the entry is overwritten.
    if (cache.TryGetValue(name, out var c) && (bool)c.Mesh) return c;
    using var stream = Packed.Open(Assembly.GetExecutingAssembly(), "IT.QuestGeometry." + name + ".skin") ??
                       throw new FileNotFoundException(name + ".skin is not embedded");
    using var br = new BinaryReader(stream);
    // The first four bytes must be "RNB2", or loading fails.
    if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "RNB2") throw new InvalidDataException(name + ".skin header");
    // The counts, in order, are vertices, triangles and bones.
    var vc = br.ReadInt32();
    var tc = br.ReadInt32();
    var bc = br.ReadInt32();
    var m = new WyrmModel
    {
      Spine = br.ReadInt32(), Shoulder = br.ReadInt32(), WingBones = br.ReadInt32(), Segment = br.ReadSingle(),
      Names = new string[bc], Parents = new int[bc], Position = new Vector3[bc], Rotation = new Quaternion[bc],
      Radius = new float[bc]
    };
    for (var i = 0; i < bc; i++)
    {
      // Each name is an int32 byte length followed by that many UTF-8 bytes.
      var n = br.ReadInt32();
      m.Names[i] = Encoding.UTF8.GetString(br.ReadBytes(n));
      m.Parents[i] = br.ReadInt32();
      m.Position[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
      m.Rotation[i] = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
      m.Radius[i] = br.ReadSingle();
    }

    var va = new Vector3[vc];
    var no = new Vector3[vc];
    var uv = new Vector2[vc];
    // The file stores each stream as its own block: all positions, then all normals, then all UVs.
    for (var i = 0; i < vc; i++) va[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
    for (var i = 0; i < vc; i++) no[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
    for (var i = 0; i < vc; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
    // Four bone slots per vertex, stored flat. Vertex 2 uses slots 8 to 11.
    var bi = new int[vc * 4];
    for (var i = 0; i < bi.Length; i++) bi[i] = br.ReadInt32();
    var bw = new float[vc * 4];
    for (var i = 0; i < bw.Length; i++) bw[i] = br.ReadSingle();
    var ix = new int[tc * 3];
    for (var i = 0; i < ix.Length; i++) ix[i] = br.ReadInt32();
    var weights = new BoneWeight[vc];
    for (var i = 0; i < vc; i++)
      weights[i] = new BoneWeight
      {
        boneIndex0 = bi[i * 4], boneIndex1 = bi[i * 4 + 1], boneIndex2 = bi[i * 4 + 2], boneIndex3 = bi[i * 4 + 3],
        weight0 = bw[i * 4], weight1 = bw[i * 4 + 1], weight2 = bw[i * 4 + 2], weight3 = bw[i * 4 + 3]
      };
    var msh = new Mesh
    {
      name = "IT " + name,
      indexFormat = vc > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
    };
    msh.vertices = va;
    msh.normals = no;
    msh.uv = uv;
    msh.triangles = ix;
    msh.boneWeights = weights;
    // Tangents are worked out from the normals and UVs, so they must be assigned first.
    msh.RecalculateTangents();
    // The bounds computed from the vertices are replaced by a fixed 40-unit cube centered on the
    // origin.
    msh.bounds = new Bounds(Vector3.zero, Vector3.one * 40);
    m.Mesh = msh;
    // The model is cached only after a full read, so a failed load leaves no entry behind.
    cache[name] = m;
    return m;
  }
}
