/*
 * Builds the three Swamp Light armour items at runtime. Each item is a clone of a vanilla leather
 * prefab, kept in an inactive container that persists across scene loads. Its name, icon, stats,
 * attachments, ground mesh and body textures are replaced with data read from the asset bundle.
 * The bind poses, textures and worn material are loaded once into static fields and shared by
 * every item, and the built dictionary records which items exist. Harmony-attributed patches on
 * ObjectDB Awake and CopyOtherDB add the items and recipes to each database, and a patch on
 * ZNetScene Awake adds them to the scene prefabs. SwGenderVariant on each worn holder picks the
 * male or the female skinned mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia.ItemKit;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Armor
{
    // The Swamp Light set: a hood, a jerkin and trousers built over the vanilla leather pieces, with their own
    // skinned meshes, ground meshes, textures and icons.
    internal static class SwGear
    {
        static Harmony harmony;
        /// <summary>
        /// Parent of every built prefab. Because it is inactive, the clones under it stay inactive
        /// in the hierarchy. EnsureBuilt marks it DontDestroyOnLoad so it survives scene changes.
        /// </summary>
        static GameObject container;
        /// <summary>
        /// Shared by every skinned mesh, so it must be loaded before ReadMeshes runs.
        /// </summary>
        static Matrix4x4[] bind;
        static Texture2D atlas, legsTex, chestTex;
        /// <summary>
        /// One material shared by the skinned and ground renderers of all three items.
        /// </summary>
        static Material worn;
        /// <summary>
        /// Once true, EnsureBuilt and RegisterIn do nothing for the rest of the session.
        /// </summary>
        static bool failed;
        const string BundleName = "tdl_swamp";
        /// <summary>
        /// Keyed by item id. When its count equals Items.Length, the build is complete and
        /// EnsureBuilt returns at once.
        /// </summary>
        static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        // Recipes are added to ObjectDB together with the items.
        static readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();

        // Whether the game runs in Polish, read by reflection.
        static bool Polish()
        {
            try
            {
                // Tries a static property named instance first, then a static field. A missing
                // member, a null instance or any reflection exception yields false, so names fall
                // back to English.
                var instance = (typeof(Localization).GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null))
                    ?? typeof(Localization).GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                var get = typeof(Localization).GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.Instance);
                return instance != null && get != null
                    && string.Equals(get.Invoke(instance, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ---- items ----------------------------------------------------------------------------------
        static readonly Item[] Items =
        {
            new Item { Id = "IT_SwampLightHood", Vanilla = "HelmetLeather", Slot = "helmet",
                Bin = "sw_helmet.bin", Icon = "sw_icon_helmet.png",
                NameEn = "Swamp Light Hood", NamePl = "Lekki Kaptur Bagien",
                DescEn = "A stitched leather hood with a rolled collar, made for the wet.",
                DescPl = "Zszywany skórzany kaptur ze zwiniętym kołnierzem, uszyty na mokradła." },
            new Item { Id = "IT_SwampLightJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest",
                Bin = "sw_chest.bin", Icon = "sw_icon_chest.png",
                NameEn = "Swamp Light Jerkin", NamePl = "Lekki Kaftan Bagien",
                DescEn = "A laced leather jerkin with plated shoulders, a belted skirt with pouches and buckled bracers.",
                DescPl = "Sznurowany skórzany kaftan z płytami na ramionach, spódnicą z sakwami i karwaszami z klamrami." },
            new Item { Id = "IT_SwampLightLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs",
                Bin = "sw_legs.bin", Icon = "sw_icon_legs.png",
                NameEn = "Swamp Light Trousers", NamePl = "Lekkie Spodnie Bagien",
                DescEn = "Green-dyed trousers with thigh plates and tall buckled boots.",
                DescPl = "Zielone spodnie z płytami na udach i wysokie buty z klamrami." }
        };

        /// <summary>
        /// Vanilla names the prefab cloned as the base. Bin and Icon are bundle file names whose
        /// extensions are dropped at lookup.
        /// </summary>
        sealed class Item
        {
            public string Id, Vanilla, Slot, Bin, Icon;
            public string NameEn, NamePl, DescEn, DescPl;
        }

        internal static void Start() { }
        internal static void Stop() { harmony?.UnpatchSelf(); }

        static AssetBundle Bundle() { return ExternalAssets.Bundle(BundleName); }

        /// <summary>
        /// The extension is dropped, so "sw_helmet.bin" is fetched as "sw_helmet". A missing blob
        /// throws, and EnsureBuilt turns that into a permanent failure.
        /// </summary>
        static byte[] Resource(string name)
        {
            var data = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
            if (data == null) throw new FileNotFoundException("missing " + name + " in the bundle tdl_swamp");
            return data;
        }

        static Texture2D LoadTexture(string file, bool compress)
        {
            // Looked up by file name without extension, like the other bundle assets; a missing
            // texture throws.
            var tex = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (tex == null) throw new FileNotFoundException("missing texture " + file + " in the bundle tdl_swamp");
            return tex;
        }

        static Sprite LoadIcon(string file)
        {
            var tex = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (tex == null) throw new FileNotFoundException("missing icon " + file + " in the bundle tdl_swamp");
            // The sprite covers the whole texture, with a centred pivot and 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
        }

        // sw_bindposes.bin: 53 4x4 float matrices, row-major.
        static Matrix4x4[] LoadBind()
        {
            // The blob must hold at least 53 × 64 = 3392 bytes, or BitConverter throws.
            var data = Resource("sw_bindposes.bin");
            var m = new Matrix4x4[53];
            for (int b = 0; b < 53; b++)
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        m[b][r, c] = BitConverter.ToSingle(data, ((b * 16 + r * 4 + c) * 4));
            return m;
        }

        // One item .bin: UVs and triangles, then the male and the female skinned mesh, then the ground mesh.
        sealed class ItemMeshes
        {
            public Mesh Male;       // worn by a male character
            public Mesh Female;
            public Mesh Ground;     // shown when the item lies on the ground

        }

        /// <summary>
        /// Reads the tag, the vertex count and the triangle count. It then reads the UVs and
        /// triangle indices shared by all three meshes, two skinned blocks, and one ground block.
        /// Nothing in the file marks block boundaries, so the reads must follow this exact order.
        /// Each skinned block holds, per vertex, a position, a normal, four bone-index bytes and
        /// four float weights. The ground block holds positions and normals only.
        /// </summary>
        static ItemMeshes ReadMeshes(string bin, string name)
        {
            using (var r = new BinaryReader(new MemoryStream(Resource(bin))))
            {
                // A header that does not match the four-character tag throws, which EnsureBuilt
                // logs and treats as a failed build.
                if (new string(r.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
                int nVert = r.ReadInt32(), nTri = r.ReadInt32();
                var uv = new Vector2[nVert];
                for (int i = 0; i < nVert; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                var tris = new int[nTri * 3];
                for (int i = 0; i < tris.Length; i++) tris[i] = r.ReadInt32();

                var meshes = new ItemMeshes();
                for (int gender = 0; gender < 2; gender++)
                {
                    var verts = new Vector3[nVert];
                    for (int i = 0; i < nVert; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var normals = new Vector3[nVert];
                    for (int i = 0; i < nVert; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // Bone indexes are single bytes, four per vertex, read in one block ahead of
                    // the matching weights.
                    var idx = r.ReadBytes(nVert * 4);
                    var w = new float[nVert * 4];
                    for (int i = 0; i < w.Length; i++) w[i] = r.ReadSingle();
                    var bw = new BoneWeight[nVert];
                    for (int i = 0; i < nVert; i++)
                        bw[i] = new BoneWeight { boneIndex0 = idx[i*4], boneIndex1 = idx[i*4+1],
                            boneIndex2 = idx[i*4+2], boneIndex3 = idx[i*4+3],
                            weight0 = w[i*4], weight1 = w[i*4+1], weight2 = w[i*4+2], weight3 = w[i*4+3] };

                    // Pass 0 builds the male mesh and pass 1 the female mesh; both use the same
                    // UVs and triangles.
                    var mesh = new Mesh { name = name + (gender == 0 ? "_male" : "_female") };
                    mesh.vertices = verts;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.triangles = tris;
                    mesh.boneWeights = bw;
                    // Every skinned mesh gets the same bind array, so the bone indexes from the
                    // file index into its 53 matrices.
                    mesh.bindposes = bind;
                    mesh.RecalculateBounds();
                    if (gender == 0) meshes.Male = mesh; else meshes.Female = mesh;
                }

                // The ground mesh, unweighted; the trousers keep only their boots.
                var gv = new Vector3[nVert];
                for (int i = 0; i < nVert; i++) gv[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var gn = new Vector3[nVert];
                for (int i = 0; i < nVert; i++) gn[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                var ground = new Mesh { name = name + "_ground" };
                // Only the trousers get a filtered ground mesh. The other items use the full
                // ground vertex set with the shared UVs and triangles.
                if (name == "IT_SwampLightLegs") SetGroundBoots(ground, gv, gn, uv, tris);
                else
                {
                    ground.vertices = gv; ground.normals = gn; ground.uv = uv; ground.triangles = tris;
                }
                ground.RecalculateBounds();
                meshes.Ground = ground;
                return meshes;
            }
        }

        /// <summary>
        /// Drops every triangle that has any vertex above y = 0.13, then compacts the rest. map
        /// turns an old vertex index into its new one, so a vertex shared by kept triangles is
        /// copied once. Example: keeping (0,1,2) and (2,1,3) gives four vertices and indices
        /// 0,1,2,2,1,3. If vertex 3 sat at y 0.2, the second triangle would go and three vertices
        /// would remain.
        /// </summary>
        static void SetGroundBoots(Mesh mesh, Vector3[] positions, Vector3[] normals, Vector2[] uv, int[] triangles)
        {
            var map = new Dictionary<int, int>();
            var vertices = new List<Vector3>();
            var groundNormals = new List<Vector3>();
            var groundUv = new List<Vector2>();
            var groundTriangles = new List<int>();

            for (int t = 0; t < triangles.Length; t += 3)
            {
                bool removed = positions[triangles[t]].y > 0.13f || positions[triangles[t + 1]].y > 0.13f || positions[triangles[t + 2]].y > 0.13f;
                if (removed) continue;
                for (int k = t; k < t + 3; k++)
                {
                    int old = triangles[k];
                    if (!map.TryGetValue(old, out int index))
                    {
                        map[old] = index = vertices.Count;
                        vertices.Add(positions[old]);
                        groundNormals.Add(normals[old]);
                        groundUv.Add(uv[old]);
                    }
                    groundTriangles.Add(index);
                }
            }

            // Vertices are set before the triangles so that every index is in range when the
            // triangles are assigned.
            mesh.SetVertices(vertices);
            mesh.SetNormals(groundNormals);
            mesh.SetUVs(0, groundUv);
            mesh.SetTriangles(groundTriangles, 0);
        }

        /// <summary>
        /// Copies the first MeshRenderer material on the HelmetLeather prefab, inactive children
        /// included, whose shader is Custom/Creature. It then swaps in the atlas and flat surface
        /// values. Each property is set only if the shader has it, so a missing property is
        /// skipped. Finding no such material throws.
        /// </summary>
        static Material MakeWorn(ObjectDB db)
        {
            var leatherChest = db.GetItemPrefab("HelmetLeather");
            Material source = null;
            if (leatherChest != null)
                foreach (var r in leatherChest.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null
                        && r.sharedMaterial.shader.name == "Custom/Creature") { source = r.sharedMaterial; break; }
            if (source == null) throw new Exception("no vanilla material to copy");

            var mat = new Material(source) { name = "IT_SwampLight_mat" };
            mat.SetTexture("_MainTex", atlas);
            // The vanilla's _BumpMap belongs to its own UV layout.
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", Texture2D.normalTexture);
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1f);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.08f);
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 0.08f);
            if (mat.HasProperty("_SmoothnessTextureChannel")) mat.SetFloat("_SmoothnessTextureChannel", 0f);
            if (mat.HasProperty("_MetalGloss")) mat.SetFloat("_MetalGloss", 0f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            // Back-face culling is turned off, so both sides of every triangle are drawn.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)CullMode.Off);
            if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 1f);

            // Logs the chosen source, shader, queue, cull value and keywords, for checking how the
            // copied material ended up.
            Plugin.Log.LogInfo("Swamp Light material: " + source.name + " shader " + mat.shader.name
                + " queue " + mat.renderQueue + " cull " + (mat.HasProperty("_Cull") ? mat.GetFloat("_Cull").ToString() : "-")
                + " keywords [" + string.Join(",", mat.shaderKeywords) + "]");
            return mat;
        }

        // One skinned holder under the item. Both meshes are always built, and SwGenderVariant shows only
        // the one matching the wearer's model, read from the wearer's VisEquipment.
        static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
        {
            // Build destroys any vanilla child called attach_skin first, so this holder is the
            // only one with that name.
            var holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, Mesh mesh)
            {
                var go = new GameObject(nm);
                go.transform.SetParent(holder.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterial = worn;
                // Bounds are recomputed while off screen too, so the animated mesh is not culled
                // by stale bounds.
                smr.updateWhenOffscreen = true;
                // Four bones per vertex, matching the four weights read from the file.
                smr.quality = SkinQuality.Bone4;
                smr.shadowCastingMode = ShadowCastingMode.On;
                smr.receiveShadows = true;
                return smr;
            }
            holder.transform.SetParent(root.transform, false);
            var variant = holder.AddComponent<SwGenderVariant>();
            variant.male = Make("male", meshes.Male);
            variant.female = Make("female", meshes.Female);
            // The holder is stored inactive inside the prefab.
            holder.SetActive(false);
            return holder;
        }

        // ---- build one item -------------------------------------------------------------------------
        static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            var vanilla = db.GetItemPrefab(it.Vanilla);
            if (vanilla == null) throw new Exception("vanilla item " + it.Vanilla + " not found");
            var go = UnityEngine.Object.Instantiate(vanilla, container.transform);
            go.name = it.Id;

            var itemDrop = go.GetComponent<ItemDrop>();
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_name = pl ? it.NamePl : it.NameEn;
            shared.m_description = pl ? it.DescPl : it.DescEn;
            shared.m_icons = new[] { LoadIcon(it.Icon) };
            // The set perk, chosen by the item's prefab name.
            SetPerks.Apply(shared, it.Id);
            // Points the item data back at this clone, not at the vanilla prefab it was copied
            // from.
            itemDrop.m_itemData.m_dropPrefab = go;

            var mr = ReadMeshes(it.Bin, it.Id);

            // The vanilla attachments and collider are replaced by the set's own.
            foreach (string n in new[] { "attach", "attach_skin", "collider" })
            {
                var t = go.transform.Find(n);
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }

            SkinnedHolder(go, mr);

            Transform ground = null;
            // Runs after the attachments are destroyed, so it takes the first MeshFilter still
            // under the clone, inactive ones included. A bare log object is created when none is
            // left.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) { ground = mf.transform; break; }
            if (ground == null)
            {
                var lg = new GameObject("log");
                lg.transform.SetParent(go.transform, false);
                lg.AddComponent<MeshFilter>();
                lg.AddComponent<MeshRenderer>();
                ground = lg.transform;
            }
            ground.localPosition = Vector3.zero;
            ground.localRotation = Quaternion.identity;
            ground.localScale = Vector3.one;
            ground.GetComponent<MeshFilter>().sharedMesh = mr.Ground;
            ground.GetComponent<MeshRenderer>().sharedMaterial = worn;
            // Keeps the clone's layer unless it is 0, in which case the "item" layer is used. The
            // layer is applied to the ground object, its children and the root.
            int layer = go.layer != 0 ? go.layer : LayerMask.NameToLayer("item");
            foreach (var t in ground.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            go.layer = layer;

            // The body textures worn with the trousers and the jerkin.
            if (it.Slot == "legs" && shared.m_armorMaterial != null)
            {
                var mat = new Material(shared.m_armorMaterial) { name = "IT_SwampLight_legs" };
                mat.SetTexture("_LegsTex", legsTex);
                mat.SetTexture("_LegsBumpMap", null);
                mat.SetTexture("_LegsMetal", null);
                shared.m_armorMaterial = mat;
            }
            else if (it.Slot == "chest" && shared.m_armorMaterial != null)
            {
                var mat = new Material(shared.m_armorMaterial) { name = "IT_SwampLight_chest" };
                mat.SetTexture("_ChestTex", chestTex);
                mat.SetTexture("_ChestBumpMap", null);
                mat.SetTexture("_ChestMetal", null);
                shared.m_armorMaterial = mat;
            }

            ArmorPresentation.Apply(go, ground, ArmorPresentation.GroundStyle.Leather);

            return go;
        }

        // Built once, as soon as the vanilla leather pieces are in ObjectDB; a failure is logged and not retried.
        static void EnsureBuilt(ObjectDB db)
        {
            // Returns early after a failure, once every item is built, or while HelmetLeather is
            // not yet in the database, since MakeWorn copies its material.
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return;
            try
            {
                if (container == null)
                {
                    container = new GameObject("IT_SwampLightContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }

                // Each ?? loads an asset only on the first pass. bind comes first because
                // ReadMeshes writes it into every mesh, and worn must follow atlas because
                // MakeWorn uses it.
                bind = bind ?? LoadBind();
                atlas = atlas ?? LoadTexture("sw_atlas.png", true);
                legsTex = legsTex ?? LoadTexture("sw_legs_tex.png", true);
                chestTex = chestTex ?? LoadTexture("sw_chest_tex.png", true);
                worn = worn ?? MakeWorn(db);

                // The language is read at build time, so the names and descriptions fixed here do
                // not follow a later language change.
                bool pl = Polish();
                foreach (var it in Items)
                {
                    if (built.ContainsKey(it.Id)) continue;
                    built[it.Id] = Build(db, it, pl);
                }
                Plugin.Log.LogInfo("Swamp Light: built " + built.Count + " items");
            }
            catch (Exception e) { failed = true; Plugin.Log.LogError("Swamp Light build failed: " + e); }
        }

        /// <summary>
        /// The Contains checks keep repeated calls from adding duplicates. UpdateRegisters is
        /// invoked only when something was actually added.
        /// </summary>
        static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            bool changed = false;
            foreach (var kv in built)
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); changed = true; }
            foreach (var kv in recipes)
                if (!db.m_recipes.Contains(kv.Value)) { db.m_recipes.Add(kv.Value); changed = true; }
            if (changed) Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            /// <summary>
            /// Exceptions are logged and swallowed, so a registration error does not propagate out
            /// of ObjectDB.Awake.
            /// </summary>
            static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Swamp Light registration: " + e); }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            /// <summary>
            /// Registers the items again whenever the database copies another one in, since the
            /// copy can replace its lists.
            /// </summary>
            static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Swamp Light registration: " + e); }
            }
        }

        // The items are also added to ZNetScene's prefabs so they can be spawned.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// Runs before the original Awake body, so the built prefabs are already in m_prefabs
            /// at that point. It builds first if ObjectDB exists but the items are not yet built.
            /// </summary>
            static void Prefix(ZNetScene __instance)
            {
                try
                {
                    if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                    foreach (var kv in built)
                        if (!__instance.m_prefabs.Contains(kv.Value)) __instance.m_prefabs.Add(kv.Value);
                }
                catch (Exception e) { Plugin.Log.LogError("Swamp Light scene registration: " + e); }
            }
        }
    }

    // Shows the male or the female mesh of an item for the wearer's model.
    internal sealed class SwGenderVariant : MonoBehaviour
    {
        /// <summary>
        /// Assigned by SkinnedHolder when the holder is created.
        /// </summary>
        public SkinnedMeshRenderer male, female;

        void Start() { Apply(); }

        /// <summary>
        /// Update calls Apply when tick is a multiple of 45, that is on the 45th, 90th and later
        /// frames.
        /// </summary>
        int tick;
        void Update()
        {
            // The wearer's model changes rarely, so it is checked every 45 frames, not every frame.
            if (++tick % 45 == 0) Apply();
        }

        /// <summary>
        /// Starts at -1, which no model index matches, so the first Apply always sets both
        /// renderers.
        /// </summary>
        int shown = -1;
        void Apply()
        {
            // The model stays 0, and the male mesh shows, when there is no VisEquipment above or
            // reading it throws.
            int model = 0;
            try
            {
                var ve = GetComponentInParent<VisEquipment>();
                if (ve != null) model = ve.GetModelIndex();
            }
            catch { model = 0; }

            if (model == shown) return;
            shown = model;
            // Model 0 shows the male mesh, and any other index shows the female mesh.
            if (male != null) male.enabled = model == 0;
            if (female != null) female.enabled = model != 0;
        }
    }
}
