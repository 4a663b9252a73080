/*
 * Reads a gzip-compressed static mesh from the mod's assets through Kit.Raw and caches it by file
 * name. Data is laid out as a 9-byte ASCII tag, a vertex count and a submesh count. Then come all
 * positions, all normals and all UVs. Each submesh follows as a length-prefixed name, an index
 * count and that many triangle indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.ItemKit
{
	// A plain mesh read from the mod, kept once per file.
	internal static class Rigid
	{
		private static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

		internal static Mesh Read(string file)
		{
			// A missing file is cached as null, so later calls return null without reading again.
			// A file that throws is not cached and is read again on the next call.
			if (cache.TryGetValue(file, out var mesh)) return mesh;
			var raw = Kit.Raw(file);
			if (raw == null) { cache[file] = null; return null; }
			using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
			using var r = new BinaryReader(gz);
			if (Encoding.ASCII.GetString(r.ReadBytes(9)) != "DRARINOR2") throw new InvalidDataException("not a mesh: " + file);
			var verts = r.ReadInt32();
			var subs = r.ReadInt32();
			var pos = new Vector3[verts]; var nrm = new Vector3[verts]; var uv = new Vector2[verts];
			for (var i = 0; i < verts; i++) pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			for (var i = 0; i < verts; i++) nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			for (var i = 0; i < verts; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
			mesh = new Mesh { name = Kit.Name + " " + file };
			if (verts > 65000) mesh.indexFormat = IndexFormat.UInt32; // a high-detail mesh has more vertices than 16-bit indices reach.
			mesh.vertices = pos;
			mesh.normals = nrm;
			mesh.uv = uv;
			// The submesh count has to be set before SetTriangles can fill each submesh by index.
			mesh.subMeshCount = subs;
			for (var s = 0; s < subs; s++)
			{
				var materialName = Encoding.ASCII.GetString(r.ReadBytes(r.ReadInt32())); // the material name, unused.
				var tris = new int[r.ReadInt32()];
				for (var i = 0; i < tris.Length; i++) tris[i] = r.ReadInt32();
				mesh.SetTriangles(tris, s);
			}
			mesh.RecalculateBounds();
			cache[file] = mesh;
			return mesh;
		}
	}
}
