/*
 * Builds two stone-skinned creatures from embedded data and hooks them into the game's scene and
 * item database. When the scene wakes, an inactive storage object is created, and then the stag
 * and greyling registrations run, each in its own try block. Those registrations use StoneKit's
 * shared helpers: COAHM mesh decoding, the granite material, ragdoll cloning and bone-by-name
 * skinning. Everything built is tracked in the owned list, the item prefabs list and the storage
 * object. Unregister clears all three when the scene is destroyed. The ObjectDB Awake, CopyOtherDB
 * and GiveDefaultItems hooks each call RegisterItems, which skips items already present, so
 * repeated calls are harmless.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using ObriNia;
using ImmersiveTrader.Quests;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using LoggerBepInExLogSource = BepInEx.Logging.ManualLogSource;

namespace ImmersiveTrader.Quests.StoneBeasts
{
    /// <summary>
    /// Shared machinery for the two recruitable stone creatures: embedded mesh+texture decoding, granite material
    /// construction, ragdoll building and registration in the scene and item database.
    /// </summary>
    internal static class StoneKit
    {
        internal static readonly LoggerBepInExLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ITStone");

        /// <summary>
        /// Inactive parent for cloned templates, set by the ZNetScene.Awake postfix before any
        /// registration runs; clones instantiated under it are inactive in the hierarchy, so their
        /// components do not start running. BuildRagdoll needs it to be non-null.
        /// </summary>
        internal static GameObject storage;
        /// <summary>
        /// Item prefabs that RegisterItems adds to the database and Unregister removes again.
        /// </summary>
        internal static readonly List<GameObject> itemPrefabs = new List<GameObject>();

        // Materials, textures and meshes built for the session; Unregister destroys them and empties the list.
        internal static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Removes the item prefabs from the in-memory database and destroys everything built for the session.
        /// </summary>
        internal static void Unregister()
        {
            // The removal only runs while the database still exists; the !i test also drops
            // entries whose objects were already destroyed.
            if (itemPrefabs.Count > 0 && ObjectDB.instance && ObjectDB.instance.m_items != null)
                ObjectDB.instance.m_items.RemoveAll(i => !i || itemPrefabs.Contains(i));
            // Clearing the lists after destroying their contents means a later scene load starts
            // from empty lists instead of referring to destroyed objects.
            itemPrefabs.Clear();
            foreach (var o in owned)
                if (o) UnityEngine.Object.Destroy(o);
            owned.Clear();
            if (storage) UnityEngine.Object.Destroy(storage);
            storage = null;
        }

        // Adds the item prefabs to the database and refreshes its lookups when anything was added.
        internal static void RegisterItems(ObjectDB db)
        {
            // Returns early for a missing database, a database without an item list, or when there
            // is nothing to add.
            if (!db || db.m_items == null || itemPrefabs.Count == 0)
                return;
            var add = false;
            foreach (var item in itemPrefabs)
                if (item && !db.m_items.Contains(item)) { db.m_items.Add(item); add = true; }
            if (add)
                UpdateRegisters(db);
        }

        static void UpdateRegisters(ObjectDB db)
        {
            // The method is looked up by name through reflection. If AccessTools returns no
            // method, Invoke throws, and that is caught and logged like any other failure, so
            // registration carries on.
            try { AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null); }
            catch (Exception e) { Log.LogError("ObjectDB.UpdateRegisters failed: " + e); }
        }

        internal static void RegisterScene(ZNetScene scene, GameObject prefab) => ObriNia.Prefabs.RegisterScene(scene, prefab);

        /// <summary>The untameable cult faction, for controller Enemies lists and KnownTexts.</summary>
        internal static Character.Faction CultistFaction(ZNetScene scene)
        {
            // The cultist's faction is read from the live prefab; when the prefab or its Character
            // component is absent, MountainMonsters is returned and a warning is logged.
            var prefab = scene.GetPrefab("Fenring_Cultist");
            var cultist = prefab != null ? prefab.GetComponent<Character>() : null;
            if (cultist == null)
                Log.LogWarning("Fenring_Cultist prefab missing; using MountainMonsters as the cultist faction.");
            return cultist != null ? cultist.m_faction : Character.Faction.MountainMonsters;
        }

        internal static GameObject Need(ZNetScene scene, string name) =>
            scene.GetPrefab(name) ?? throw new InvalidOperationException("Prefab missing: " + name);

        /// <summary>
        /// Sums the general, blunt, slash, pierce, fire, frost, lightning, poison and spirit
        /// components; other fields of the struct are not counted. Example: blunt 20 plus fire 5
        /// gives 25.
        /// </summary>
        internal static float CharacterDamage(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>Timber Golem death effects with the wood ragdoll swapped for the creature's own model.</summary>
        internal static EffectList BuildDeathEffects(EffectList golemDeath, GameObject ragdoll = null)
        {
            var effects = new List<EffectList.EffectData>();
            // The creature's own ragdoll comes first in the list when one is given.
            if (ragdoll)
                effects.Add(new EffectList.EffectData { m_prefab = ragdoll, m_enabled = true, m_variant = -1 });
            // Golem entries that have a null prefab or a Ragdoll component are dropped, and
            // everything else is kept in order. With no golem list, the result holds only the
            // given ragdoll, or nothing at all.
            if (golemDeath != null)
                foreach (var e in golemDeath.m_effectPrefabs)
                    if (e.m_prefab && !e.m_prefab.GetComponent<Ragdoll>())
                        effects.Add(e);
            return new EffectList { m_effectPrefabs = effects.ToArray() };
        }

        /// <summary>Granite look: a clone of the jotun body material with the embedded atlas and normals, low gloss, no metallic/emission.</summary>
        internal static Material CreateMaterial(GameObject golem, GameObject jotun, string colorRes, string normalRes, bool compress = false)
        {
            // Material source order: the jotun renderer named bodymale, then any jotun skinned
            // renderer, then any golem skinned renderer, and finally a new material using Standard
            // or Diffuse.
            var body = jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name == "bodymale")
                .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
                ?? jotun.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
            var source = body ?? (golem != null ? golem.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null) : null);
            // new Material(source) makes a copy, so the property changes below do not alter the
            // base creatures' shared material.
            var mat = source != null ? new Material(source) : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
            mat.name = "IT granite";
            owned.Add(mat);

            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image; the true argument requests mipmaps.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            using (var s = Resource(colorRes))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                // A resource that cannot be decoded as an image stops material creation with an
                // exception that names the resource.
                if (!tex.LoadImage(ms.ToArray()))
                    throw new InvalidDataException(colorRes);
            }
            tex.name = "IT granite atlas";
            // Clamp stops samples at the atlas border from wrapping around to the opposite edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 4;
            if (compress)
            {
                // Compression is optional: on failure the texture stays uncompressed.
                try { tex.Compress(false); tex.Apply(false, true); }
                catch (Exception e) { Log.LogWarning("Texture compression skipped for " + colorRes + ": " + e.Message); }
            }
            owned.Add(tex);

            // The final true argument creates a linear texture, so the normal data is not
            // converted as if it were sRGB color.
            var normal = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
            using (var s = Resource(normalRes))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                if (!normal.LoadImage(ms.ToArray()))
                    throw new InvalidDataException(normalRes);
            }
            normal.name = "IT granite normals";
            normal.wrapMode = TextureWrapMode.Clamp;
            normal.anisoLevel = 4;
            owned.Add(normal);

            mat.mainTexture = tex;
            mat.color = Color.white;
            // The normal map is only wired up when the shader actually has a _BumpMap slot.
            if (mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                SetFloat(mat, "_BumpScale", 1f);
                mat.EnableKeyword("_NORMALMAP");
            }
            // These helpers skip properties the shader lacks, so the same calls work for the
            // cloned game shader and for the Standard fallback; the net result is no metallic or
            // emission and gloss at 0.06.
            SetTexture(mat, "_MetallicGlossMap", null);
            SetTexture(mat, "_EmissionMap", null);
            mat.DisableKeyword("_METALLICGLOSSMAP");
            mat.DisableKeyword("_EMISSION");
            SetFloat(mat, "_Metallic", 0f);
            SetFloat(mat, "_MetalGloss", 0f);
            SetFloat(mat, "_Glossiness", 0.06f);
            SetFloat(mat, "_GlossMapScale", 0.06f);
            SetFloat(mat, "_UseGlossmap", 0f);
            SetFloat(mat, "_Hue", 0f); SetFloat(mat, "_Saturation", 0f); SetFloat(mat, "_Value", 0f);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            return mat;
        }

        /// <summary>
        /// Setting a property the shader does not declare is skipped rather than attempted.
        /// </summary>
        static void SetTexture(Material m, string name, Texture t) { if (m.HasProperty(name)) m.SetTexture(name, t); }
        static void SetFloat(Material m, string name, float v) { if (m.HasProperty(name)) m.SetFloat(name, v); }

        /// <summary>Skinned mesh decoded from an embedded COAHM resource.</summary>
        internal sealed class MeshData
        {
            /// <summary>
            /// Names that ApplySkin matches against transforms in the target hierarchy; index b
            /// here lines up with boneIndex values in Weights and with BindAdjust[b].
            /// </summary>
            public string[] BoneNames;
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public BoneWeight[] Weights;
            public Vector4[] Tangents;
            /// <summary>
            /// Null for COAHM100 and COAHM200; ToMesh then creates sequential indices.
            /// </summary>
            public int[] Indices;
            // COAHM300: per-bone adjustment multiplied into the bind poses.
            public Matrix4x4[] BindAdjust;

            /// <summary>COAHM100 = interleaved float32 vertices. COAHM200 = planar float32 arrays. COAHM300 adds bind adjustments,
            /// tangents and explicit indices. The resource may be gzip-compressed.</summary>
            public static MeshData Read(string resource)
            {
                // The whole resource is copied into memory so its first two bytes can be checked
                // and the stream rewound.
                using var res = Resource(resource);
                var data = new MemoryStream();
                res.CopyTo(data);
                data.Position = 0;
                // 0x1f 0x8b is the gzip magic number; without it the bytes are read as they are.
                var gz = data.Length > 2 && data.ReadByte() == 0x1f && data.ReadByte() == 0x8b;
                data.Position = 0;
                // Disposing the reader also disposes the stream it wraps, whether that is the gzip
                // stream or the memory stream.
                using var br = new BinaryReader(gz ? new GZipStream(data, CompressionMode.Decompress) : data);
                var header = System.Text.Encoding.ASCII.GetString(br.ReadBytes(8));
                if (header != "COAHM100" && header != "COAHM200" && header != "COAHM300")
                    throw new InvalidDataException(Tr.F("{0}: bad header", resource));
                // Layout: an int32 bone count, then each name as an int32 byte length followed by
                // that many UTF-8 bytes.
                var m = new MeshData { BoneNames = new string[br.ReadInt32()] };
                for (var b = 0; b < m.BoneNames.Length; b++)
                    m.BoneNames[b] = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                // Each bone stores 12 floats for the top three rows, read row by row; the bottom
                // row stays (0,0,0,1) from the identity matrix.
                if (header == "COAHM300")
                {
                    m.BindAdjust = new Matrix4x4[m.BoneNames.Length];
                    for (var b = 0; b < m.BindAdjust.Length; b++)
                    {
                        var x = Matrix4x4.identity;
                        for (var row = 0; row < 3; row++)
                            for (var col = 0; col < 4; col++)
                                x[row, col] = br.ReadSingle();
                        m.BindAdjust[b] = x;
                    }
                }
                var count = br.ReadInt32();
                // With zero bone names, Weights stays null and no weight data is read, so the mesh
                // is static.
                var weighted = m.BoneNames.Length > 0;
                m.Positions = new Vector3[count];
                m.Normals = new Vector3[count];
                m.Uvs = new Vector2[count];
                m.Weights = weighted ? new BoneWeight[count] : null;
                // COAHM100 interleaves each vertex: 8 floats (position, normal, UV), plus 4 index
                // bytes and 4 weight floats when weighted, which is 32 or 52 bytes per vertex.
                if (header == "COAHM100")
                {
                    for (var v = 0; v < count; v++)
                    {
                        m.Positions[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        m.Normals[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        m.Uvs[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                        if (weighted)
                        {
                            var i0 = br.ReadByte(); var i1 = br.ReadByte(); var i2 = br.ReadByte(); var i3 = br.ReadByte();
                            var w0 = br.ReadSingle(); var w1 = br.ReadSingle(); var w2 = br.ReadSingle(); var w3 = br.ReadSingle();
                            m.Weights[v] = new BoneWeight { boneIndex0 = i0, boneIndex1 = i1, boneIndex2 = i2, boneIndex3 = i3, weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3 };
                        }
                    }
                    // This version has no tangents or indices, so ToMesh computes tangents and
                    // uses sequential indices.
                    return m;
                }
                // COAHM200/300: planar float arrays; v300 adds tangents after the normals and explicit indices at the end.
                var pos = new float[count * 3];
                // Each planar block is one byte copy: 12 bytes per vertex for three floats, so
                // 1000 vertices take 12000 bytes. A truncated resource returns fewer bytes, and
                // BlockCopy then throws.
                Buffer.BlockCopy(br.ReadBytes(count * 12), 0, pos, 0, count * 12);
                for (var v = 0; v < count; v++) m.Positions[v] = new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
                var nrm = new float[count * 3];
                Buffer.BlockCopy(br.ReadBytes(count * 12), 0, nrm, 0, count * 12);
                for (var v = 0; v < count; v++) m.Normals[v] = new Vector3(nrm[v * 3], nrm[v * 3 + 1], nrm[v * 3 + 2]);
                if (header == "COAHM300")
                {
                    // Tangents are four floats per vertex (16 bytes), with w holding the
                    // handedness Unity expects.
                    var tan = new float[count * 4];
                    Buffer.BlockCopy(br.ReadBytes(count * 16), 0, tan, 0, count * 16);
                    m.Tangents = new Vector4[count];
                    for (var v = 0; v < count; v++)
                        m.Tangents[v] = new Vector4(tan[v * 4], tan[v * 4 + 1], tan[v * 4 + 2], tan[v * 4 + 3]);
                }
                var uv = new float[count * 2];
                Buffer.BlockCopy(br.ReadBytes(count * 8), 0, uv, 0, count * 8);
                for (var v = 0; v < count; v++) m.Uvs[v] = new Vector2(uv[v * 2], uv[v * 2 + 1]);
                if (weighted)
                {
                    // Bone indices are single bytes, so only the first 256 bones can be
                    // referenced.
                    var idx = br.ReadBytes(count * 4);
                    var wt = new float[count * 4];
                    Buffer.BlockCopy(br.ReadBytes(count * 16), 0, wt, 0, count * 16);
                    for (var v = 0; v < count; v++)
                        m.Weights[v] = new BoneWeight { boneIndex0 = idx[v * 4], boneIndex1 = idx[v * 4 + 1], boneIndex2 = idx[v * 4 + 2], boneIndex3 = idx[v * 4 + 3],
                            weight0 = wt[v * 4], weight1 = wt[v * 4 + 1], weight2 = wt[v * 4 + 2], weight3 = wt[v * 4 + 3] };
                }
                if (header == "COAHM300")
                {
                    // The index block is an int32 count n followed by n int32 indices.
                    var n = br.ReadInt32();
                    m.Indices = new int[n];
                    Buffer.BlockCopy(br.ReadBytes(n * 4), 0, m.Indices, 0, n * 4);
                }
                return m;
            }

            public Mesh ToMesh(string name, List<UnityEngine.Object> owner)
            {
                var indices = Indices;
                // Without explicit indices the vertices form a plain triangle list, one triangle
                // per three consecutive vertices, so the count must be a multiple of three.
                if (indices == null) { indices = new int[Positions.Length]; for (var i = 0; i < indices.Length; i++) indices[i] = i; }
                // UInt32 indices allow more than 65535 vertices.
                var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Vertices are assigned before triangles, because Unity rejects indices that point
                // past the vertex array.
                mesh.vertices = Positions;
                mesh.normals = Normals;
                mesh.uv = Uvs;
                mesh.triangles = indices;
                if (Weights != null) mesh.boneWeights = Weights;
                mesh.RecalculateBounds();
                // RecalculateTangents uses the normals and UVs, so it has to run after they are
                // set.
                if (Tangents != null) mesh.tangents = Tangents; else mesh.RecalculateTangents();
                // The mesh goes into the caller's list so that Unregister can destroy it.
                owner.Add(mesh);
                return mesh;
            }
        }

        /// <summary>
        /// Clones the base creature's death ragdoll, rescales it, reskins it with the stone mesh and registers it in the scene.
        /// Returns null when the source has no ragdoll or building fails.
        /// </summary>
        internal static GameObject BuildRagdoll(ZNetScene scene, GameObject source, GameObject creature, string name,
            MeshData data, Material material, string scaledNode, float scale, IEnumerable<KeyValuePair<string, float>> lengths = null)
        {
            GameObject clone = null;
            try
            {
                var ch = source.GetComponent<Character>();
                // The template is the first death-effect prefab that carries a Ragdoll; with no
                // Character or no such prefab, a warning is logged and null is returned.
                var origin = ch != null ? ch.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab)
                    .FirstOrDefault(p => p && p.GetComponent<Ragdoll>()) : null;
                if (origin == null) { Log.LogWarning(name + ": the base creature has no ragdoll."); return null; }
                // Cloned under the inactive storage object, so the template itself never
                // simulates.
                clone = UnityEngine.Object.Instantiate(origin, storage.transform, false);
                clone.name = name;

                // Level variants and LOD switching belong to the original model.
                foreach (var le in clone.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(le);
                foreach (var lod in clone.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);
                // When several transforms share a name, the first one found wins.
                var all = new Dictionary<string, Transform>();
                foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                    if (!all.ContainsKey(t.name)) all[t.name] = t;

                // The scale goes to the named node when it exists and otherwise to the whole
                // clone. Example: scale 1.3 multiplies that node's localScale by 1.3.
                if (!Mathf.Approximately(scale, 1f))
                {
                    Transform part;
                    (((scaledNode != null) && all.TryGetValue(scaledNode, out part)) ? part : clone.transform).localScale *= scale;
                }
                // Each entry multiplies a bone's offset from its parent. Example: 1.2 places the
                // bone 20% further along the same direction.
                if (lengths != null)
                    foreach (var l in lengths)
                    {
                    Transform b;
                    if (all.TryGetValue(l.Key, out b)) b.localPosition *= l.Value;
                    }
                // After scaling and stretching, each connected anchor is pinned to where the
                // joint's own anchor now lies in the connected body's space, so the changed pose
                // becomes the joints' rest pose.
                foreach (var joint in clone.GetComponentsInChildren<Joint>(true))
                {
                    if (joint.connectedBody == null)
                        continue;
                    joint.autoConfigureConnectedAnchor = false;
                    joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(joint.transform.TransformPoint(joint.anchor));
                }
                // Passing the creature's transform lines up the stone mesh the same way as on the
                // living creature.
                var smr = ApplySkin(clone, data, material, owned, creature.transform);
                // GetComponent cannot return null here, because the template was chosen for having
                // a Ragdoll on its root.
                clone.GetComponent<Ragdoll>().m_mainModel = smr;
                RegisterScene(scene, clone);
                return clone;
            }
            catch (Exception e)
            {
                // A partly built clone is destroyed, so nothing half-configured is left under
                // storage.
                Log.LogError(name + " failed (the creature will vanish on death): " + e);
                if (clone != null) UnityEngine.Object.Destroy(clone);
                return null;
            }
        }

        /// <summary>Hides the existing renderers and adds a skinned renderer for the stone mesh, binding its bones by name.
        /// Bind poses are taken from the current pose, optionally aligned to the same bones under <paramref name="alignTo"/>.</summary>
        internal static SkinnedMeshRenderer ApplySkin(GameObject root, MeshData data, Material material, List<UnityEngine.Object> owner, Transform alignTo = null)
        {
            // Only mesh and skinned renderers are turned off; other renderer types keep drawing.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r is SkinnedMeshRenderer || r is MeshRenderer) r.enabled = false;
            var map = new Dictionary<string, Transform>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!map.ContainsKey(t.name)) map[t.name] = t;
            // The new body is a child of the root, so the bind poses below are relative to this
            // transform.
            var model = new GameObject("COAH stone body").transform;
            model.SetParent(root.transform, false);
            var bones = new Transform[data.BoneNames.Length];
            // exact holds the index of the first bone found by name, which later serves as the
            // alignment anchor.
            var exact = -1;
            for (var b = 0; b < bones.Length; b++)
            {
                if (map.TryGetValue(data.BoneNames[b], out bones[b]))
                {
                    if (exact < 0) exact = b;
                    continue;
                }
                // The weapon bone goes under RightHand_Attach, or RightHand if that is missing,
                // and is added to the map for later lookups.
                if (data.BoneNames[b] == WeaponBoneName) // the weapon bone is created under the right hand
                {
                    Transform hand;
                    if (!map.TryGetValue("RightHand_Attach", out hand) && !map.TryGetValue("RightHand", out hand))
                        throw new InvalidOperationException("Right hand missing on " + root.name);
                    var attach = new GameObject(WeaponBoneName).transform;
                    attach.SetParent(hand, false);
                    bones[b] = attach;
                    map[WeaponBoneName] = attach;
                    continue;
                }
                // A bone missing on the target binds to the nearest ancestor (found under alignTo) that exists there,
                // and to the root when there is none.
                var src = alignTo != null ? alignTo.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == data.BoneNames[b]) : null;
                // Walks the alignTo copy of the bone upward and takes the first ancestor whose
                // name exists on the target.
                for (var t = src != null ? src.parent : null; t != null && bones[b] == null; t = t.parent)
                    map.TryGetValue(t.name, out bones[b]);
                // With alignTo given, a bone that has no matching ancestor binds to the root;
                // without alignTo, a missing bone throws instead.
                if (bones[b] == null && alignTo != null) bones[b] = root.transform;
                if (bones[b] == null)
                    throw new InvalidOperationException("Bone missing on " + root.name + ": " + data.BoneNames[b]);
            }
            if (alignTo != null && exact >= 0)
            {
                var match = alignTo.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == data.BoneNames[exact]);
                if (match != null)
                {
                    // want is where alignTo's root would sit if the matched bone lined up with the
                    // target bone; the model is placed there, so mesh space authored for alignTo
                    // fits the target.
                    var want = bones[exact].localToWorldMatrix * (alignTo.worldToLocalMatrix * match.localToWorldMatrix).inverse;
                    model.position = want.GetColumn(3);
                    model.rotation = want.rotation;
                    var parentScale = root.transform.lossyScale;
                    var scale = want.lossyScale;
                    // The scale is divided by the root's lossy scale, because the model is its
                    // child; 1e-6 guards against dividing by zero. Example: 1.5 divided by 1.5
                    // gives local scale 1.
                    model.localScale = new Vector3(scale.x / Mathf.Max(1e-6f, parentScale.x),
                        scale.y / Mathf.Max(1e-6f, parentScale.y), scale.z / Mathf.Max(1e-6f, parentScale.z));
                }
            }
            var poses = new Matrix4x4[bones.Length];
            for (var b = 0; b < bones.Length; b++)
            {
                // Each bind pose maps model space into the bone's current local space, so the
                // current pose draws the mesh undeformed; BindAdjust is then applied on the
                // mesh-space side.
                poses[b] = bones[b].worldToLocalMatrix * model.localToWorldMatrix;
                if (data.BindAdjust != null) poses[b] = poses[b] * data.BindAdjust[b];
            }
            var mesh = data.ToMesh("COAH stone soldier body", owner);
            mesh.bindposes = poses;
            var smr = model.gameObject.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            // Hips becomes the root bone when it exists; otherwise the first mesh bone is used.
            smr.rootBone = map.TryGetValue("Hips", out var hips) ? hips : bones[0];
            smr.sharedMaterial = material;
            // Bounds are recomputed every frame, so a flailing ragdoll is not culled when its
            // bones leave the original bounds.
            smr.updateWhenOffscreen = true;
            // Four bone influences per vertex, matching the four weights stored for each vertex.
            smr.quality = SkinQuality.Bone4;
            return smr;
        }

        /// <summary>
        /// Resource names get the prefix IT.QuestStone.; a missing resource throws
        /// FileNotFoundException instead of returning null.
        /// </summary>
        internal static Stream Resource(string name) =>
            Assembly.GetExecutingAssembly().GetManifestResourceStream("IT.QuestStone." + name)
                ?? throw new FileNotFoundException(Tr.F("Embedded resource missing: {0}", name));

        // Extra bone the weapon part of a mesh is skinned to, created under the right hand.
        internal const string WeaponBoneName = "IT_Axe";
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class StoneRegisterPatch
    {
        static void Postfix(ZNetScene __instance)
        {
            // Created inactive and parented under the scene, so it is destroyed together with the
            // scene if Unregister has not already destroyed it.
            var go = new GameObject("IT stone storage");
            go.SetActive(false);
            go.transform.SetParent(__instance.transform, false);
            // The storage object is assigned before either registration runs, because BuildRagdoll
            // instantiates clones under it.
            StoneKit.storage = go;
            // Each creature has its own try block, so a failure in one still lets the other
            // register.
            try { StoneStag.Register(__instance); }
            catch (Exception e) { StoneKit.Log.LogError("Stone Stag registration failed: " + e); }
            try { StoneGreyling.Register(__instance); }
            catch (Exception e) { StoneKit.Log.LogError("Stone Greyling registration failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class StoneUnregisterPatch
    {
        /// <summary>
        /// As a prefix, this runs before the scene's own OnDestroy.
        /// </summary>
        static void Prefix() => StoneKit.Unregister();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class StoneObjectDbAwakePatch
    {
        static void Postfix(ObjectDB __instance) => StoneKit.RegisterItems(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class StoneObjectDbCopyPatch
    {
        /// <summary>
        /// After another database's contents are copied in, the item prefabs are added again;
        /// RegisterItems skips any already present.
        /// </summary>
        static void Postfix(ObjectDB __instance) => StoneKit.RegisterItems(__instance);
    }

    /// <summary>Makes sure the item prefabs are registered before a stone creature receives its default items.</summary>
    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class StoneGiveItemsPatch
    {
        static void Prefix(Humanoid __instance)
        {
            // Only humanoids with a DrarinorStoneCreature component trigger this; a null
            // ObjectDB.instance makes RegisterItems return without doing anything.
            if (__instance.GetComponent<DrarinorStoneCreature>())
                StoneKit.RegisterItems(ObjectDB.instance);
        }
    }
}
