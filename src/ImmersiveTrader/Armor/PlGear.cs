/*
 * Builds three armor items by cloning vanilla leather prefabs from ObjectDB, swapping their worn
 * and ground meshes for ones read from binary blobs in an asset bundle, and then registering the
 * clones. Harmony postfixes on ObjectDB.Awake and CopyOtherDB go through RegisterIn to
 * EnsureBuilt. A prefix on ZNetScene.Awake calls EnsureBuilt directly. Bind poses, textures and
 * the worn material are static fields loaded once and shared by every item. They must be loaded in
 * order: bind before any mesh is read, and the atlas before the material is made. The first
 * exception sets failed, and no later call retries the build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
 
namespace ImmersiveTrader.Armor
{
    // Plains Studded Armor: three leather pieces with their own geometry, atlas and icons, single-layer holders carrying their own posed meshes, and Polish text.
    internal static class PlGear
    {
        /// <summary>
        /// One catalog entry: Vanilla names the prefab that is cloned, Bin the mesh blob, and Slot
        /// picks the branches in Build ("helmet", "chest" or "legs"); Polish() chooses between the
        /// En and Pl texts.
        /// </summary>
        private sealed class Item
        {
            public string Id;
            public string Vanilla;
            public string Slot;
            public string Bin;
            public string Icon;
            public string NameEn;
            public string NamePl;
            public string DescEn;
            public string DescPl;
        }
 
        /// <summary>
        /// Built in this order. EnsureBuilt treats built.Count == Items.Length as "all done", so
        /// each Id has to be unique.
        /// </summary>
        private static readonly Item[] Items =
        {
            new Item { Id = "IT_PlainsStuddedHelm",   Vanilla = "HelmetLeather",    Slot = "helmet", Bin = "pl_helmet.bin",
                NameEn = "Plains Studded Helm", NamePl = "Nabijany Hełm Równin",
                DescEn = "A leather coif-helm with a studded iron band and nose guard, trimmed in cream.",
                DescPl = "Skórzany hełm z kapturem, nabijanym żelaznym pasem i nosalem, obszyty kremową lamówką.",
                Icon = "pl_icon_helmet.png" },
            new Item { Id = "IT_PlainsStuddedJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest",  Bin = "pl_chest.bin",
                NameEn = "Plains Studded Jerkin", NamePl = "Nabijany Kaftan Równin",
                DescEn = "A laced leather jerkin with riveted steel shoulder plates, a belt with pouches and trimmed bracers.",
                DescPl = "Sznurowany skórzany kaftan z nitowanymi stalowymi płytami na ramionach, pasem z sakwami i obszytymi karwaszami.",
                Icon = "pl_icon_chest.png" },
            new Item { Id = "IT_PlainsStuddedLegs",   Vanilla = "ArmorLeatherLegs", Slot = "legs",  Bin = "pl_legs.bin",
                NameEn = "Plains Studded Trousers", NamePl = "Nabijane Spodnie Równin",
                DescEn = "Brown leather trousers with cream panels and tall strapped boots with steel toe caps.",
                DescPl = "Brązowe skórzane spodnie z kremowymi wstawkami i wysokie buty z paskami i stalowymi czubkami.",
                Icon = "pl_icon_legs.png" },
        };
 
        /// <summary>
        /// Male and Female are skinned against the shared bind poses; Ground has no bone weights.
        /// </summary>
        private sealed class ItemMeshes
        {
            public Mesh Male, Female, Ground;
        }
 
        /// <summary>
        /// Keyed by Item.Id. The values are the cloned prefabs, which are parented under the
        /// inactive container.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        /// <summary>
        /// RegisterIn adds whatever this holds to ObjectDB.m_recipes, skipping entries already
        /// there.
        /// </summary>
        private static readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        private static Harmony harmony;
        private static GameObject container;
        private static Matrix4x4[] bind;
        /// <summary>
        /// Each is loaded once by EnsureBuilt through ??, then reused for every item and every
        /// later call.
        /// </summary>
        private static Texture2D atlas, legsTex, chestTex;
        /// <summary>
        /// One material shared by both body renderers of the holder and by the ground renderer of
        /// every item.
        /// </summary>
        private static Material worn;
        /// <summary>
        /// Set by the first exception in EnsureBuilt; after that EnsureBuilt and RegisterIn return
        /// at once.
        /// </summary>
        private static bool failed;
 
        private const string BundleName = "tdl_plains";
        // The shaman's horned headdress, sitting on the plains cap.
        private const string HornDonor = "GoblinShaman_Headdress_antlers";
        /// <summary>
        /// Index into the bind pose array read by LoadBind; Antlers gives every antler vertex full
        /// weight on this bone.
        /// </summary>
        private const int HeadBone = 5;
 
        internal static void Start()
        {
        }
 
        internal static void Stop()
        {
            // Only unpatches when a Harmony instance is held in the field.
            if (harmony != null) harmony.UnpatchSelf();
        }
 
        private static AssetBundle Bundle() { return ExternalAssets.Bundle(BundleName); }
 
        private static byte[] Resource(string name)
        {
            // The bundle lookup drops the extension, so "pl_legs.bin" resolves to the asset
            // "pl_legs". Throwing instead of returning null lets EnsureBuilt's catch stop the
            // whole build.
            var data = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
            if (data == null) throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);
            return data;
        }
 
        // The game's selected language, not the system culture.
        private static bool Polish()
        {
            try
            {
                // The singleton is tried as a public static property first and then as a field. A
                // missing member, a null instance or any reflection exception gives false, and
                // with it the English texts.
                object inst = typeof(Localization).GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                              ?? typeof(Localization).GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                var sel = typeof(Localization).GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.Instance);
                // The comparison ignores case, so "polish" also matches. EnsureBuilt reads this
                // once, so the item texts are fixed when the items are built.
                return inst != null && sel != null
                    && string.Equals(sel.Invoke(inst, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
 
        private static Texture2D LoadTexture(string file, bool compress)
        {
            // Found by the file name without its extension. A missing asset throws rather than
            // leaving a null texture on the material.
            var result = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (result == null) throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
            return result;
        }
 
        private static Sprite LoadIcon(string file)
        {
            var t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null) throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }
 
        private static Matrix4x4[] LoadBind()
        {
            // A too-short blob makes BitConverter throw below, and that throw fails the build.
            var raw = Resource("pl_bindposes.bin");
            // Fixed at 53 matrices; HeadBone and every bone index in the mesh blobs refer to
            // positions in this array.
            var m = new Matrix4x4[53];
            for (int b = 0; b < 53; b++)
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        m[b][r, c] = BitConverter.ToSingle(raw, (b * 16 + r * 4 + c) * 4);
            return m;
        }
 
        private static ItemMeshes ReadMeshes(string bin, string name)
        {
            // Blob layout: the magic, vertex count, triangle count, shared UVs and indices, then a
            // male and a female block (positions, normals, 4 joint bytes and 4 weights per
            // vertex), then ground positions and normals. All three meshes share the vertex count,
            // UVs and triangles. bind must be loaded first, because it becomes each skinned mesh's
            // bindposes.
            using (var br = new BinaryReader(new MemoryStream(Resource(bin))))
            {
                if (new string(br.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
                // vc sizes every per-vertex array. For vc = 1000, each body block is 1000 * (12 +
                // 12 + 4 + 16) = 44000 bytes.
                int vc = br.ReadInt32(), tc = br.ReadInt32();
                var uv = new Vector2[vc];
                for (int i = 0; i < vc; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                // tc counts triangles, so three indices are read for each.
                var tris = new int[tc * 3];
                for (int i = 0; i < tris.Length; i++) tris[i] = br.ReadInt32();
                var result = new ItemMeshes();
                for (int g = 0; g < 2; g++)
                {
                    var pos = new Vector3[vc];
                    for (int i = 0; i < vc; i++) pos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    var nrm = new Vector3[vc];
                    for (int i = 0; i < vc; i++) nrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    // One byte per joint, so the indices can reach 255, but they are used as
                    // indices into the 53 bind poses.
                    var joints = br.ReadBytes(vc * 4);
                    var wts = new float[vc * 4];
                    for (int i = 0; i < wts.Length; i++) wts[i] = br.ReadSingle();
                    var bw = new BoneWeight[vc];
                    // Every vertex takes exactly four influences, in the order the joint bytes and
                    // weights were stored.
                    for (int i = 0; i < vc; i++)
                        bw[i] = new BoneWeight
                        {
                            boneIndex0 = joints[i * 4], boneIndex1 = joints[i * 4 + 1], boneIndex2 = joints[i * 4 + 2], boneIndex3 = joints[i * 4 + 3],
                            weight0 = wts[i * 4], weight1 = wts[i * 4 + 1], weight2 = wts[i * 4 + 2], weight3 = wts[i * 4 + 3],
                        };
                    var mesh = new Mesh
                    {
                        name = name + (g == 0 ? "_male" : "_female"),
                        vertices = pos, normals = nrm, uv = uv, triangles = tris,
                        boneWeights = bw, bindposes = bind,
                    };
                    mesh.RecalculateBounds();
                    // The first block (g == 0) becomes the male mesh and the second the female
                    // mesh. The reading order must match the blob.
                    if (g == 0) result.Male = mesh; else result.Female = mesh;
                }
                var gpos = new Vector3[vc];
                for (int i = 0; i < vc; i++) gpos[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                var gnrm = new Vector3[vc];
                for (int i = 0; i < vc; i++) gnrm[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Built with no bone weights or bind poses, because it is drawn by a plain
                // MeshRenderer on the dropped item.
                var ground = new Mesh { name = name + "_ground", vertices = gpos, normals = gnrm, uv = uv, triangles = tris };
                ground.RecalculateBounds();
                result.Ground = ground;
                return result;
            }
        }
 
        // The shaman's headdress antlers: one mesh per body pinned to the head bone, and one riding the ground model.
        private static void AddHorns(ObjectDB db, GameObject holder, Transform ground, int layer)
        {
            // A missing donor leaves source null, which the check below turns into an exception
            // that Build logs.
            var donor = db.GetItemPrefab(HornDonor);
            var source = donor == null ? null : donor.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Uses source, but it is only called after the check below has passed.
            SkinnedMeshRenderer Worn(string name, Mesh mesh)
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterial = source.sharedMaterial;
                smr.updateWhenOffscreen = true;
                smr.quality = SkinQuality.Bone4; smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; smr.receiveShadows = true;
                return smr;
            }
            // The mesh must be readable because Antlers reads its vertices, normals, UVs and
            // triangles.
            if (source == null || source.sharedMesh == null || !source.sharedMesh.isReadable)
                throw new Exception("no readable mesh on " + HornDonor);
            // One donor mesh gives three meshes: two skinned ones moved by the male and female
            // matrices, and an unskinned one moved by the ground matrices.
            var male = Antlers(source.sharedMesh, MalePos, MaleNeg, "IT_PlainsHorns_male", true);
            var female = Antlers(source.sharedMesh, FemalePos, FemaleNeg, "IT_PlainsHorns_female", true);
            var groundHorns = Antlers(source.sharedMesh, GroundPos, GroundNeg, "IT_PlainsHorns_ground", false);
            // The PlGenderVariant added by SkinnedHolder; its horn fields get the worn antler
            // renderers.
            var variant = holder.GetComponent<PlGenderVariant>();
            variant.maleHorns = Worn("horns_male", male);
            variant.femaleHorns = Worn("horns_female", female);
            // Given the ground's layer explicitly, because Build sets the layers on the ground
            // subtree before this is called.
            var tmesh = new GameObject("horns") { layer = layer };
            tmesh.transform.SetParent(ground, false);
            tmesh.AddComponent<MeshFilter>().sharedMesh = groundHorns;
            tmesh.AddComponent<MeshRenderer>().sharedMaterial = source.sharedMaterial;
            Plugin.Log.LogInfo("Plains Studded: shaman antlers on the helm, " + male.vertexCount + " vertices, " + (male.triangles.Length / 3) + " triangles");
        }

        // From the headdress: the connected shells lying wholly on one side of x = 0, each side moved by its own 3x4 matrix; there must be exactly two. UVs are the headdress's own.
        private static Mesh Antlers(Mesh headdress, float[] positiveSide, float[] negativeSide, string name, bool skinned)
        {
            // Steps: weld coincident vertices, join them into shells with union-find, find each
            // shell's x range, keep only the shells wholly on one side, move each kept shell by
            // its side's matrix, then rebuild the triangles.
            var vv = headdress.vertices; var nn = headdress.normals; var uv0 = headdress.uv; var tt = headdress.triangles;
            // Welded connectivity: the mesh splits vertices along its seams though its surface is continuous, and without the weld the shells fall apart.
            var grid = new Dictionary<Vector3Int, int>(); var map = new int[vv.Length];
            for (int i = 0; i < vv.Length; i++)
            {
                // Positions are scaled by 1e7 and rounded, so nearby seam copies share a key. For
                // example, x = 0.12345671 and 0.12345674 both give 1234567.
                var key = Vector3Int.RoundToInt(vv[i] * 1e7f);
                // The first vertex seen at a key gets the next welded id, grid.Count; later
                // vertices at that key reuse it.
                if (!grid.TryGetValue(key, out map[i])) { map[i] = grid.Count; grid[key] = map[i]; }
            }
            var parent = new int[grid.Count];
            Func<int, int> root = null;
            // Find with path halving: each step points a node at its grandparent, which keeps
            // later lookups short.
            root = a => { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; };
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            for (int t = 0; t < tt.Length; t += 3)
            {
                int a = root(map[tt[t]]), b = root(map[tt[t + 1]]);
                // Each triangle joins its three welded vertices: the roots of the second and third
                // corners are hung under the first corner's root.
                parent[b] = a; parent[root(map[tt[t + 2]])] = a;
            }
            // The per-shell x extent, keyed by root, which decides which side's matrix applies.
            var minX = new Dictionary<int, float>();
            var maxX = new Dictionary<int, float>();
            for (int i = 0; i < vv.Length; i++)
            {
                int r = root(map[i]);
                float v = vv[i].x;
                if (!minX.ContainsKey(r) || v < minX[r]) minX[r] = v;
                if (!maxX.ContainsKey(r) || v > maxX[r]) maxX[r] = v;
            }
            var vertices = new List<Vector3>(); var normals = new List<Vector3>();
            var uv1 = new List<Vector2>(); var indices = new List<int>();
            var remap = new int[vv.Length];
            var hornRoots = new HashSet<int>();
            for (int i = 0; i < vv.Length; i++)
            {
                int r = root(map[i]);
                remap[i] = -1;
                // A shell with minX > 0 takes positiveSide and one with maxX < 0 takes
                // negativeSide. A shell touching or crossing x = 0 (for example minX = -0.1, maxX
                // = 0.2) is dropped with remap -1.
                var side = minX[r] > 0f ? positiveSide : (maxX[r] < 0f ? negativeSide : null);
                if (side == null) continue;
                hornRoots.Add(r);
                remap[i] = vertices.Count;
                var v = vv[i]; var n = nn[i];
                // Row-major 3x4 affine transform. With MalePos, x = 0.1 maps to -0.7368422 * 0.1 -
                // 3.976604e-06 ≈ -0.0736882.
                vertices.Add(new Vector3(side[0] * v.x + side[1] * v.y + side[2] * v.z + side[3], side[4] * v.x + side[5] * v.y + side[6] * v.z + side[7], side[8] * v.x + side[9] * v.y + side[10] * v.z + side[11]));
                // Normals use only the linear part, with no translation, and are renormalized
                // after the transform.
                normals.Add(new Vector3(side[0] * n.x + side[1] * n.y + side[2] * n.z, side[4] * n.x + side[5] * n.y + side[6] * n.z, side[8] * n.x + side[9] * n.y + side[10] * n.z).normalized);
                uv1.Add(uv0[i]);
            }
            // This counts kept shells on both sides together, so two on the positive side and none
            // on the negative also passes.
            if (hornRoots.Count != 2)
                throw new Exception("expected 2 antlers in " + HornDonor + ", found " + hornRoots.Count);
            for (int t = 0; t < tt.Length; t += 3)
            {
                // A shell is kept or dropped whole, so checking the first corner decides the whole
                // triangle.
                if (remap[tt[t]] < 0) continue;
                indices.Add(remap[tt[t]]); indices.Add(remap[tt[t + 1]]); indices.Add(remap[tt[t + 2]]);
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv1);
            mesh.SetTriangles(indices, 0);
            if (skinned)
            {
                var bw = new BoneWeight[vertices.Count];
                // Full weight on HeadBone with the same bind poses as the armor meshes, so the
                // antlers move only with that bone.
                for (int i = 0; i < bw.Length; i++) bw[i] = new BoneWeight { boneIndex0 = HeadBone, weight0 = 1f };
                mesh.boneWeights = bw;
                mesh.bindposes = bind;
            }
            mesh.RecalculateBounds();
            return mesh;
        }
 
        /// <summary>
        /// Read in Antlers as three rows of four: three linear coefficients and then a translation.
        /// There is one matrix per side of x = 0 for each target.
        /// </summary>
        private static readonly float[] MalePos = new float[]
        {
            -0.7368422f, 0f, 0f, -3.976604e-06f,
            0f, -0.7368419f, 0.0002572336f, 5.133668e-06f,
            0f, 0.0002571268f, 0.7368419f, 0.009400624f,
        };
        private static readonly float[] MaleNeg = new float[]
        {
            -0.7368422f, 0f, 0f, 4.023392e-05f,
            0f, -0.7368419f, 0.0002572336f, 5.133671e-06f,
            0f, 0.0002571268f, 0.7368419f, 0.009312895f,
        };
        private static readonly float[] FemalePos = new float[]
        {
            -0.7368422f, 0f, 0f, -3.874427e-05f,
            0f, -0.7368419f, 0.0002572336f, 5.133667e-06f,
            0f, 0.0002571268f, 0.7368419f, 0.009406012f,
        };
        private static readonly float[] FemaleNeg = new float[]
        {
            -0.7368422f, 0f, 0f, 5.466254e-06f,
            0f, -0.7368419f, 0.0002572336f, 5.133669e-06f,
            0f, 0.0002571268f, 0.7368419f, 0.009359951f,
        };
        /// <summary>
        /// Ground matrices: the second row takes mostly z and the third mostly y, and both differ
        /// in scale from the worn ones.
        /// </summary>
        private static readonly float[] GroundPos = new float[]
        {
            -82.27984f, 0f, 0f, -0.00246839f,
            -5.363233e-06f, 0.0287206f, 82.27982f, -1.035178f,
            0f, 82.27982f, -0.02872766f, -0.02076025f,
        };
        private static readonly float[] GroundNeg = new float[]
        {
            -82.27984f, 0f, 0f, 0.0024684f,
            -5.363233e-06f, 0.0287206f, 82.27982f, -1.044974f,
            0f, 82.27982f, -0.02872766f, -0.02076025f,
        };
 
        private static Sprite HornIcon()
        {
            // Taken from the assembly's embedded resources, not the bundle; a missing or
            // undecodable image throws.
            using (var src = typeof(PlGear).Assembly.GetManifestResourceStream("ImmersiveTrader.Armor.assets.pl_icon_helmet_horns.png"))
            using (var ms = new MemoryStream())
            {
                if (src == null) throw new FileNotFoundException("missing embedded icon ImmersiveTrader.Armor.assets.pl_icon_helmet_horns.png");
                src.CopyTo(ms);
                // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                // decoded image.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                if (!t.LoadImage(ms.ToArray())) throw new InvalidDataException("cannot read ImmersiveTrader.Armor.assets.pl_icon_helmet_horns.png");
                return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            }
        }

        // A copy of the vanilla leather helmet's Custom/Creature material carrying the plains atlas; nothing is written to the vanilla asset.
        private static Material MakeWorn(ObjectDB db)
        {
            // Uses the first MeshRenderer under HelmetLeather whose shared material runs
            // Custom/Creature; skinned renderers are skipped.
            var vanilla = db.GetItemPrefab("HelmetLeather");
            Material src = null;
            if (vanilla != null)
                foreach (var r in vanilla.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name == "Custom/Creature")
                    { src = r.sharedMaterial; break; }
            if (src == null) throw new Exception("no vanilla material to copy");
            // new Material(src) makes a copy, so the settings below change only the copy. atlas
            // must already be loaded.
            var m = new Material(src) { name = "IT_PlainsStudded_mat" };
            m.SetTexture("_MainTex", atlas);
            // Each property is set only when the shader exposes it. The flat normalTexture removes
            // any bump detail of the vanilla helmet.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", Texture2D.normalTexture);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.08f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0.08f);
            // The pieces carry no gloss or metal map.
            if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
            if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Cull off, two-sided normals on: the straps and panels are one-sided shells.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_TwoSidedNormals")) m.SetFloat("_TwoSidedNormals", 1f);
            // Logs the resulting shader, queue, cull value and keywords for checking the copy.
            Plugin.Log.LogInfo("Plains Studded material: " + src.name + " shader " + m.shader.name + " queue " + m.renderQueue + " cull " + (m.HasProperty("_Cull") ? m.GetFloat("_Cull").ToString() : "-") + " keywords [" + string.Join(",", m.shaderKeywords) + "]");
            return m;
        }
 
        // One single-layer skinned holder carrying its own male and female posed meshes; PlGenderVariant shows whichever matches the wearer.
        private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
        {
            // Named like the vanilla child that Build destroys just before this call, so the copy
            // keeps one child of that name.
            var holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, Mesh mesh)
            {
                var go = new GameObject(nm);
                go.transform.SetParent(holder.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterial = worn;
                smr.updateWhenOffscreen = true;
                smr.quality = SkinQuality.Bone4; smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; smr.receiveShadows = true;
                return smr;
            }
            // worldPositionStays is false, so the holder sits at identity under the item root, and
            // so do its renderers under it.
            holder.transform.SetParent(root.transform, false);
            var variant = holder.AddComponent<PlGenderVariant>();
            variant.male = Make("male", meshes.Male);
            variant.female = Make("female", meshes.Female);
            // Added in an inactive state; PlGenderVariant takes whichever renderer matches the
            // wearer.
            holder.SetActive(false);
            return holder;
        }
 
        private static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            // The vanilla prefab is only read and instantiated here, never changed.
            var origPrefab = db.GetItemPrefab(it.Vanilla);
            if (origPrefab == null) throw new Exception("vanilla item " + it.Vanilla + " not found");
            // Instantiate-first: the copy keeps the vanilla root's components.
            var go = UnityEngine.Object.Instantiate(origPrefab, container.transform);
            go.name = it.Id;
            var item = go.GetComponent<ItemDrop>();
            var sh = item.m_itemData.m_shared;
            sh.m_name = pl ? it.NamePl : it.NameEn;
            sh.m_description = pl ? it.DescPl : it.DescEn;
            // The helmet always uses the embedded antler icon; the other two load theirs from the
            // bundle.
            sh.m_icons = new[] { it.Slot == "helmet" ? HornIcon() : LoadIcon(it.Icon) };
            SetPerks.Apply(sh, it.Id);
            ItemKit.Declare(it.Id, ItemRole.Loot);
            // Dropping the item spawns this clone, not the vanilla prefab.
            item.m_itemData.m_dropPrefab = go;
 
            // Read before the vanilla children are removed, so a bad blob throws before the clone
            // is stripped.
            var meshes = ReadMeshes(it.Bin, it.Id);
            // The vanilla attachments and collider go; the new holder and ground mesh replace them.
            foreach (var killName in new[] { "attach", "attach_skin", "collider" })
            {
                var first = go.transform.Find(killName);
                // DestroyImmediate, not Destroy, so the MeshFilter search below no longer sees the
                // removed children.
                if (first != null) UnityEngine.Object.DestroyImmediate(first.gameObject);
            }
            var skin = SkinnedHolder(go, meshes);

            // The ground mesh rides the first MeshFilter left on the copy, or a new one; its mesh, material and collider are set in code.
            Transform ground = null;
            // GetComponentsInChildren starts at the root itself. The holder's renderers are
            // skinned and carry no MeshFilter, so they are never picked.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                ground = mf.transform;
                break;
            }
            if (ground == null)
            {
                // The fallback carries a filter, a renderer and a box collider, so the
                // GetComponent calls below find all three.
                var tmesh = new GameObject("log");
                tmesh.transform.SetParent(go.transform, false);
                tmesh.AddComponent<MeshFilter>();
                tmesh.AddComponent<MeshRenderer>();
                tmesh.AddComponent<BoxCollider>();
                ground = tmesh.transform;
            }
            // Reset so the ground mesh coordinates land in item-root space and the collider
            // matches them.
            ground.localPosition = Vector3.zero;
            ground.localRotation = Quaternion.identity;
            ground.localScale = Vector3.one;
            ground.GetComponent<MeshFilter>().sharedMesh = meshes.Ground;
            ground.GetComponent<MeshRenderer>().sharedMaterial = worn;
            var collider = ground.GetComponent<BoxCollider>();
            if (collider == null) collider = ground.gameObject.AddComponent<BoxCollider>();
            // The box is fitted to the ground mesh bounds in the ground transform's local space.
            collider.center = meshes.Ground.bounds.center;
            collider.size = meshes.Ground.bounds.size;
            int layer = go.layer;
            // An unset layer 0 is replaced by "item". It is applied to the ground subtree and the
            // root, but not to the holder.
            if (layer == 0) layer = LayerMask.NameToLayer("item");
            foreach (var t in ground.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            go.layer = layer;

            // The body textures ride copies of the vanilla armor materials.
            if (it.Slot == "legs" && sh.m_armorMaterial != null)
            {
                // A copy of the vanilla armor material with only the body texture swapped; the
                // helmet has no branch here and keeps its material.
                var mat = new Material(sh.m_armorMaterial) { name = "IT_PlainsStudded_legs" };
                mat.SetTexture("_LegsTex", legsTex);
                sh.m_armorMaterial = mat;
            }
            else if (it.Slot == "chest" && sh.m_armorMaterial != null)
            {
                var mat = new Material(sh.m_armorMaterial) { name = "IT_PlainsStudded_chest" };
                mat.SetTexture("_ChestTex", chestTex);
                sh.m_armorMaterial = mat;
            }

            // The helm carries the shaman's antlers on the head bone; a run without a graphics device skips them.
            if (it.Slot == "helmet" && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // A failure here is logged and the helm is still returned, without antlers.
                try { AddHorns(db, skin, ground, layer); }
                catch (Exception e) { Plugin.Log.LogError("Plains Studded antlers: " + e); }
            }
            return go;
        }

        private static void EnsureBuilt(ObjectDB db)
        {
            // Returns early when the build failed, every item exists, there is no database, or the
            // database has no HelmetLeather, the material source.
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return;
            try
            {
                if (container == null)
                {
                    // Inactive and kept across scene loads, so every clone under it persists and
                    // stays inactive.
                    container = new GameObject("IT_PlainsStuddedContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                // The order matters: ReadMeshes and Antlers need bind, and MakeWorn needs atlas.
                bind = bind ?? LoadBind();
                atlas = atlas ?? LoadTexture("pl_atlas.png", true);
                legsTex = legsTex ?? LoadTexture("pl_legs_tex.png", true);
                chestTex = chestTex ?? LoadTexture("pl_chest_tex.png", true);
                worn = worn ?? MakeWorn(db);
                var pl = Polish();
                foreach (var it in Items)
                {
                    // Items already in built are skipped, so a repeat call only builds what is
                    // missing.
                    if (built.ContainsKey(it.Id)) continue;
                    var go = Build(db, it, pl);
                    built[it.Id] = go;
                }
                Plugin.Log.LogInfo("Plains Studded: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                // The items built before the exception stay in built. RegisterIn then ignores
                // them, while SceneAwakePatch still adds them.
                failed = true;
                Plugin.Log.LogError("Plains Studded build failed: " + e);
            }
        }
 
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            var added = false;
            foreach (var kv in built)
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); added = true; }
            foreach (var kv in recipes)
                if (!db.m_recipes.Contains(kv.Value)) { db.m_recipes.Add(kv.Value); added = true; }
            // ObjectDB's UpdateRegisters is called through Traverse only when a list actually
            // changed.
            if (added) Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }
 
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            /// <summary>
            /// Runs after Awake so the database is filled. Exceptions are logged, not rethrown, so
            /// the game's call completes.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Plains Studded registration: " + e); }
            }
        }
 
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            /// <summary>
            /// Does the same for a database filled by CopyOtherDB, so copied databases also carry
            /// the items.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Plains Studded registration: " + e); }
            }
        }
 
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// A prefix, so the clones are already in m_prefabs when ZNetScene.Awake runs. Nothing
            /// is built while ObjectDB.instance is null.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                    foreach (var kv in built)
                        if (!__instance.m_prefabs.Contains(kv.Value)) __instance.m_prefabs.Add(kv.Value);
                }
                catch (Exception e) { Plugin.Log.LogError("Plains Studded scene registration: " + e); }
            }
        }
    }
}
