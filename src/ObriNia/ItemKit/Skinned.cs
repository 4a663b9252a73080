/*
 * Reads skinned armour models and turns them into Unity meshes bound to the skeleton of the game's
 * Player prefab. Body looks up the renderer named "body" on that prefab once and keeps its bones
 * and bind poses in static fields. MakeMesh with skinning requires Body to have returned true
 * first, since it remaps bone names onto those bones. BoneCount reports 0 until then.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.ItemKit
{
	// An armour model read from the mod and skinned to the player's body.
	internal static class Skinned
	{
		internal sealed class Data
		{
			public string[] Bones;
			public Vector3[] Pos, Nrm;
			public Vector2[] Uv;
			/// <summary>
			/// Four bone slots per vertex, each an index into Bones. They are paired with the four
			/// entries at the same positions in Weights.
			/// </summary>
			public byte[] Idx;
			public float[] Weights;
			public int[] Tris;
		}

		private static Transform[] bodyBones;
		private static Matrix4x4[] bodyBind;

		internal static Data Read(string file)
		{
			var raw = Kit.Raw(file);
			if (raw == null) return null;
			using var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress);
			using var r = new BinaryReader(gz);
			// Layout after the tag: bone names with length prefixes, a vertex count, positions,
			// normals, UVs, four index bytes and four floats per vertex, and then the triangle
			// indices. A missing file gives null, and a wrong tag throws.
			if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TDARM001") throw new InvalidDataException("not an armour model: " + file);
			var d = new Data();
			var bones = r.ReadInt32();
			d.Bones = new string[bones];
			for (var i = 0; i < bones; i++) d.Bones[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
			var n = r.ReadInt32();
			d.Pos = new Vector3[n]; d.Nrm = new Vector3[n]; d.Uv = new Vector2[n];
			for (var i = 0; i < n; i++) d.Pos[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			for (var i = 0; i < n; i++) d.Nrm[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			for (var i = 0; i < n; i++) d.Uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
			d.Idx = r.ReadBytes(n * 4);
			d.Weights = new float[n * 4];
			for (var i = 0; i < n * 4; i++) d.Weights[i] = r.ReadSingle();
			var tris = r.ReadInt32();
			d.Tris = new int[tris];
			for (var i = 0; i < tris; i++) d.Tris[i] = r.ReadInt32();
			return d;
		}

		internal static bool Body()
		{
			// Success is kept for good, while a failure stores nothing, so a call made too early
			// can be retried later.
			if (bodyBones != null) return true;
			var player = PrefabManager.Instance.GetPrefab("Player");
			if (player == null) return false; // too early: Jotunn has not read the game's objects yet.
			SkinnedMeshRenderer body = null;
			foreach (var r in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
				if (r.gameObject.name == "body") { body = r; break; }
			if (body == null || body.bones == null || body.bones.Length == 0) return false;
			var root = player.transform.worldToLocalMatrix;
			bodyBones = body.bones;
			bodyBind = new Matrix4x4[bodyBones.Length];
			for (var i = 0; i < bodyBones.Length; i++)
				bodyBind[i] = (root * bodyBones[i].localToWorldMatrix).inverse;
			return true;
		}

		internal static int BoneCount => bodyBones == null ? 0 : bodyBones.Length;

		internal static Mesh MakeMesh(Data data, bool skinned, string name)
		{
			var mesh = new Mesh { name = Kit.Name + " " + name };
			// The 16-bit index limit is 65535, so larger models switch to 32-bit indices.
			if (data.Pos.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
			mesh.vertices = data.Pos;
			mesh.normals = data.Nrm;
			mesh.uv = data.Uv;
			mesh.triangles = data.Tris;
			if (skinned)
			{
				// Bones are matched by name; one the body lacks falls back to bone 0.
				var map = new int[data.Bones.Length];
				for (var i = 0; i < map.Length; i++)
					map[i] = Array.FindIndex(bodyBones, b => b != null && b.name == data.Bones[i]);
				var weights = new BoneWeight[data.Pos.Length];
				for (var i = 0; i < weights.Length; i++)
				{
					var w = new BoneWeight();
					// Each stored index is translated through map. FindIndex returns -1 for a name
					// the body lacks, and Max clamps that to 0.
					w.boneIndex0 = Mathf.Max(0, map[data.Idx[i * 4]]);
					w.boneIndex1 = Mathf.Max(0, map[data.Idx[i * 4 + 1]]);
					w.boneIndex2 = Mathf.Max(0, map[data.Idx[i * 4 + 2]]);
					w.boneIndex3 = Mathf.Max(0, map[data.Idx[i * 4 + 3]]);
					w.weight0 = data.Weights[i * 4];
					w.weight1 = data.Weights[i * 4 + 1];
					w.weight2 = data.Weights[i * 4 + 2];
					w.weight3 = data.Weights[i * 4 + 3];
					weights[i] = w;
				}
				mesh.boneWeights = weights;
				// Every skinned mesh shares the body's bind pose array, which matches the bone
				// order the body renderer uses.
				mesh.bindposes = bodyBind;
			}
			mesh.RecalculateBounds();
			mesh.RecalculateTangents();
			return mesh;
		}
	}
}
