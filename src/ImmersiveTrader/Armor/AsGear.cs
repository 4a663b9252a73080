/*
 * Adds three custom armour items to the game by cloning vanilla leather prefabs and replacing
 * their names, icons, ground meshes, worn skinned meshes and armour textures with data loaded from
 * two asset bundles. EnsureBuilt loads the shared bind poses, textures and materials once, then
 * Build makes one hidden prefab per entry in Items and caches it in built. Harmony patches on
 * ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake call into that cache, so whichever runs
 * first triggers the build and each later one only registers the cached prefabs. AsGenderVariant,
 * attached to each worn mesh holder, switches between the male and female skinned meshes at
 * runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    // The Ashlands Ember set: helm, chest and legs, built as skinned meshes on clones of the
    // vanilla leather items, with textures and icons from the asset bundles.
    internal static class AsGear
    {
        /// <summary>
        /// Bundle holding the bind poses, packed mesh files, the helm and chest textures, the legs
        /// armour texture and the icons; the pants texture comes from PantsBundleName instead.
        /// </summary>
        private const string BundleName = "belraria_ashlands";
        private const string PantsBundleName = "belraria_ashlands_pants";

        private static HarmonyLib.Harmony harmony;
        /// <summary>
        /// Inactive, persistent parent for every cloned prefab, created on the first build pass and
        /// reused after a scene change.
        /// </summary>
        private static GameObject container;
        private static Matrix4x4[] bind;
        private static Texture2D atlas;     // flat colour — helm + chest
        private static Texture2D legsTex;   // the legs' own armour texture
        private static Texture2D chestTex;  // the chest's own armour texture
        private static Texture2D pantsTex;
        private static Material worn;
        private static Material pants;
        /// <summary>
        /// Set once any build step throws; from then on EnsureBuilt and RegisterIn return at once,
        /// so a broken bundle is reported a single time rather than on every database or scene
        /// load.
        /// </summary>
        private static bool failed;

        private sealed class Item
        {
            public string Id;
            public string Vanilla;
            public string Slot;
            public string Bin;
            public string Icon;
            public string NameEn, NamePl, DescEn, DescPl;
        }

        private sealed class ItemMeshes
        {
            public Mesh Male;
            public Mesh Female;
            public Mesh Ground;
        }

        /// <summary>
        /// Finished prefabs keyed by item Id; EnsureBuilt skips ids already here, so items finished
        /// before a failure are kept and not rebuilt.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new();
        private static readonly Dictionary<string, Recipe> recipes = new();

        private static readonly Item[] Items =
        {
            new Item { Id = "IT_AshlandsDrakeHelm", Vanilla = "HelmetLeather", Slot = "helmet",
                Bin = "as_helmet.bin", Icon = "as_icon_helmet.png",
                NameEn = "Ashlands Drake Helm", NamePl = "Smoczy Hełm Popiołów",
                DescEn = "A drake skull mask crowned with ember-lit feathers.",
                DescPl = "Maska ze smoczej czaszki ukoronowana piórami rozżarzonymi jak węgle." },
            new Item { Id = "IT_AshlandsEmberJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest",
                Bin = "as_chest.bin", Icon = "as_icon_chest.png",
                NameEn = "Ashlands Ember Jerkin", NamePl = "Żarowy Kaftan Popiołów",
                DescEn = "A jerkin of layered scorched scales with a red scarf, a spiked belt and scaled bracers.",
                DescPl = "Kaftan z nakładających się osmalonych łusek z czerwonym szalem, kolczastym pasem i łuskowymi karwaszami." },
            new Item { Id = "IT_AshlandsEmberLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs",
                Bin = "as_legs.bin", Icon = "as_icon_legs.png",
                NameEn = "Ashlands Ember Boots", NamePl = "Żarowe Buty Popiołów",
                DescEn = "Knee-high wrapped boots with spiked knee guards, over charcoal trousers.",
                DescPl = "Wysokie owijane buty z kolczastymi osłonami kolan, nad grafitowymi spodniami." },
        };

        internal static void Start()
        {
        }

        internal static void Stop()
        {
            harmony?.UnpatchSelf();
        }

        private static AssetBundle Bundle() => ExternalAssets.Bundle(BundleName);

        /// <summary>
        /// Looks a file up by its name without extension, so "as_helmet.bin" is read from the
        /// bundle entry "as_helmet", and throws if it is absent so the build pass stops.
        /// </summary>
        private static byte[] Resource(string fileName)
        {
            byte[] data = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(fileName));
            if (data == null) throw new FileNotFoundException("missing " + fileName + " in the bundle " + BundleName);
            return data;
        }

        /// <summary>
        /// Reads the selected language through reflection, trying a static property named instance
        /// and then a static field, so it works with either form; any missing member or exception
        /// gives false, which means English texts.
        /// </summary>
        private static bool Polish()
        {
            try
            {
                object instance = typeof(Localization).GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) ?? typeof(Localization).GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                var m = typeof(Localization).GetMethod("GetSelectedLanguage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                return instance != null && m != null && string.Equals(m.Invoke(instance, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }


        private static Texture2D LoadTexture(string file, bool compress)
        {
            Texture2D t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null) throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
            return t;
        }

        private static Sprite LoadIcon(string file)
        {
            Texture2D t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null) throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
            // The sprite covers the whole texture with a centred pivot and 100 pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // ---- bind poses and packed meshes ------------------
        private static Matrix4x4[] LoadBind()
        {
            // The file holds 53 row-major 4x4 float matrices back to back, 3392 bytes in all; the
            // matrix for bone b, row r, column c sits at float index b*16+r*4+c, so bone 2, row 1,
            // column 3 is float 39 at byte offset 156.
            byte[] raw = Resource("as_bindposes.bin");
            var list = new Matrix4x4[53];
            for (int b = 0; b < 53; b++)
            {
                for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    list[b][r, c] = BitConverter.ToSingle(raw, (b * 16 + r * 4 + c) * 4);
            }
            return list;
        }

        /// <summary>
        /// Decodes a "BFM1" file: vertex count V, triangle count T, V shared UVs, T*3 shared
        /// triangle indices, then for the male and then the female body V positions, V normals,
        /// four bone-index bytes and four weights per vertex, and finally the ground positions and
        /// normals. The static bind array must already be loaded, since both worn meshes take it as
        /// their bind poses.
        /// </summary>
        private static ItemMeshes ReadMeshes(string bin, string name)
        {
            using (var br = new BinaryReader(new MemoryStream(Resource(bin))))
            {
                if (new string(br.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
                int V = br.ReadInt32(), T = br.ReadInt32();
                var uvs = new Vector2[V];
                for (int v = 0; v < V; v++) uvs[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                var tris = new int[T * 3];
                for (int i = 0; i < tris.Length; i++) tris[i] = br.ReadInt32();
                var meshes = new ItemMeshes();
                // Both body meshes keep the same UVs and triangle list and differ only in
                // positions, normals and skin weights, so the one texture fits either body.
                for (int bodyIndex = 0; bodyIndex < 2; bodyIndex++) // male, female
                {
                    var vert = new Vector3[V];
                    for (int v = 0; v < V; v++) vert[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    var nrm = new Vector3[V];
                    for (int v = 0; v < V; v++) nrm[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    // Bone indices are single bytes, so this format can only address bones 0 to
                    // 255, which covers the 53 bind poses.
                    var idx = br.ReadBytes(V * 4);
                    var w = new float[V * 4];
                    for (int i = 0; i < w.Length; i++) w[i] = br.ReadSingle();
                    var bw = new BoneWeight[V];
                    for (int v = 0; v < V; v++)
                        bw[v] = new BoneWeight { boneIndex0 = idx[v * 4], boneIndex1 = idx[v * 4 + 1],
                                                 boneIndex2 = idx[v * 4 + 2], boneIndex3 = idx[v * 4 + 3],
                                                 weight0 = w[v * 4], weight1 = w[v * 4 + 1],
                                                 weight2 = w[v * 4 + 2], weight3 = w[v * 4 + 3] };
                    var mesh = new Mesh { name = name + (bodyIndex == 0 ? "_male" : "_female") };
                    mesh.vertices = vert; mesh.normals = nrm; mesh.uv = uvs; mesh.triangles = tris;
                    mesh.boneWeights = bw; mesh.bindposes = bind;
                    mesh.RecalculateBounds();
                    if (bodyIndex == 0) meshes.Male = mesh; else meshes.Female = mesh;
                }
                // The ground mesh reuses the same UVs and triangles but has no bone weights or
                // bind poses, because it is drawn by a plain MeshRenderer.
                var gv = new Vector3[V];
                for (int v = 0; v < V; v++) gv[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                var gn = new Vector3[V];
                for (int v = 0; v < V; v++) gn[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                var gm = new Mesh { name = name + "_ground" };
                gm.vertices = gv; gm.normals = gn; gm.uv = uvs; gm.triangles = tris;
                gm.RecalculateBounds();
                meshes.Ground = gm;
                return meshes;
            }
        }

        // The worn material: a copy of the leather helm's "Custom/Creature" material wearing
        // the atlas colour texture.
        private static Material MakeWorn(ObjectDB db)
        {
            // Copies the first MeshRenderer material on the vanilla leather helm whose shader is
            // "Custom/Creature"; if none is found the whole build pass fails through the exception
            // below.
            GameObject sourcePrefab = db.GetItemPrefab("HelmetLeather");
            Material source = null;
            if (sourcePrefab != null)
                foreach (var r in sourcePrefab.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null
                        && r.sharedMaterial.shader.name == "Custom/Creature")
                    { source = r.sharedMaterial; break; }
            if (source == null) throw new Exception("no vanilla material to copy");
            Material m = new Material(source) { name = "IT_AshlandsEmber_mat" };
            // Needs atlas already loaded, which EnsureBuilt does before it calls this method.
            m.SetTexture("_MainTex", atlas);
            // Each property is set only if the shader has it, so a shader without one of these
            // names is left as copied instead of failing; the flat normal map, low gloss and zero
            // metallic values override whatever the leather helm used.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", Texture2D.normalTexture);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.08f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 0.08f);
            if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
            if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 0f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // Zero is the value of culling Off in Unity's CullMode, so back faces of the thin
            // armour shells are drawn too.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_TwoSidedNormals")) m.SetFloat("_TwoSidedNormals", 1f);
            Plugin.Log.LogInfo("Ashlands Ember material: " + source.name + " shader " + m.shader.name + " queue " + m.renderQueue + " cull " + (m.HasProperty("_Cull") ? m.GetFloat("_Cull").ToString() : "-") + " keywords [" + string.Join(",", m.shaderKeywords) + "]");
            return m;
        }

        // The pants' separate texture, from its own bundle.
        private static Texture2D LoadPants()
        {
            Texture2D t = ExternalAssets.Bundle(PantsBundleName).LoadAsset<Texture2D>("as_pants");
            if (t == null) throw new FileNotFoundException("missing texture as_pants in the bundle " + PantsBundleName);
            return t;
        }

        /// <summary>
        /// Builds an "attach_skin" child on root carrying the male and female skinned renderers and
        /// an AsGenderVariant that chooses between them; the holder is left inactive, so neither
        /// renderer draws and the switcher does not run until something activates it.
        /// </summary>
        private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes, Material material)
        {
            var holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, Mesh mesh)
            {
                var go = new GameObject(nm); go.transform.SetParent(holder.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh; smr.sharedMaterial = material;
                // Keeps the skinned bounds updated while off screen, so a mesh whose bounds come
                // from the bind pose is not culled once the body has moved it.
                smr.updateWhenOffscreen = true;
                smr.quality = SkinQuality.Bone4;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
                return smr;
            }
            holder.transform.SetParent(root.transform, false);
            var ctrl = holder.AddComponent<AsGenderVariant>();
            ctrl.male = Make("male", meshes.Male);
            ctrl.female = Make("female", meshes.Female);
            holder.SetActive(false);
            return holder;
        }

        private static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            GameObject vanilla = db.GetItemPrefab(it.Vanilla);
            if (vanilla == null) throw new Exception("vanilla item " + it.Vanilla + " not found");
            // Instantiating under the inactive container keeps the clone inactive in the
            // hierarchy, so its components do not wake up as a live object in the world.
            GameObject go = UnityEngine.Object.Instantiate(vanilla, container.transform);
            go.name = it.Id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = pl ? it.NamePl : it.NameEn;
            s.m_description = pl ? it.DescPl : it.DescEn;
            s.m_icons = new[] { LoadIcon(it.Icon) };
            SetPerks.Apply(s, it.Id);
            // Points the drop prefab at the clone itself rather than the vanilla item, so dropping
            // the item spawns this prefab.
            drop.m_itemData.m_dropPrefab = go;
            ItemMeshes meshes = ReadMeshes(it.Bin, it.Id);
            // Removes any existing children with these names that came with the vanilla clone,
            // before the new skinned holder named "attach_skin" is added.
            foreach (string stale in new[] { "attach", "attach_skin", "collider" })
            {
                Transform t = go.transform.Find(stale);
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            Material viewMaterial = it.Slot == "legs" ? pants : worn;
            SkinnedHolder(go, meshes, viewMaterial);

            Transform groundMesh = null;
            // The new skinned holder has no MeshFilter, so this finds the first MeshFilter on the
            // clone, normally the vanilla ground model; a child named "log" is made only when the
            // clone has none.
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true)) { groundMesh = mf.transform; break; }
            if (groundMesh == null)
            {
                var holder = new GameObject("log");
                holder.transform.SetParent(go.transform, false);
                holder.AddComponent<MeshFilter>();
                holder.AddComponent<MeshRenderer>();
                groundMesh = holder.transform;
            }
            // Resets the transform so the ground mesh vertices are used as stored in the bin file.
            groundMesh.localPosition = Vector3.zero;
            groundMesh.localRotation = Quaternion.identity;
            groundMesh.localScale = Vector3.one;
            groundMesh.GetComponent<MeshFilter>().sharedMesh = meshes.Ground;
            groundMesh.GetComponent<MeshRenderer>().sharedMaterial = viewMaterial;
            // Keeps the clone's own layer and falls back to the "item" layer only when that layer
            // is 0, then applies it to the ground mesh and all its children.
            int pickupLayer = go.layer != 0 ? go.layer : LayerMask.NameToLayer("item");
            foreach (var tr in groundMesh.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = pickupLayer;
            go.layer = pickupLayer;

            // Legs and chest items also get a copy of the vanilla armour material with their own
            // texture and cleared bump and metal maps; the shared vanilla material is copied
            // rather than edited so the original leather items keep their look. The helm falls
            // through both branches.
            if (it.Slot == "legs" && s.m_armorMaterial != null)
            {
                var jacket = new Material(s.m_armorMaterial) { name = "IT_AshlandsEmber_legs" };
                jacket.SetTexture("_LegsTex", legsTex);
                jacket.SetTexture("_LegsBumpMap", null);
                jacket.SetTexture("_LegsMetal", null);
                s.m_armorMaterial = jacket;
            }
            else if (it.Slot == "chest" && s.m_armorMaterial != null)
            {
                var jacket = new Material(s.m_armorMaterial) { name = "IT_AshlandsEmber_chest" };
                jacket.SetTexture("_ChestTex", chestTex);
                jacket.SetTexture("_ChestBumpMap", null);
                jacket.SetTexture("_ChestMetal", null);
                s.m_armorMaterial = jacket;
            }

            ArmorPresentation.Apply(go, groundMesh, ArmorPresentation.GroundStyle.Leather);
            return go;
        }

        private static void EnsureBuilt(ObjectDB db)
        {
            // Returns early after a failure, once every item is built, or while the database does
            // not yet hold the vanilla leather helm that MakeWorn copies.
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return;
            try
            {
                if (container == null)
                {
                    container = new GameObject("IT_AshlandsEmberContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                // Each asset is loaded only when still null, and the order is needed: bind before
                // Build reads meshes, atlas before MakeWorn, and worn before pants copies it.
                bind = bind ?? LoadBind();
                atlas = atlas ?? LoadTexture("as_atlas.png", true);
                legsTex = legsTex ?? LoadTexture("as_legs_tex.png", true);
                chestTex = chestTex ?? LoadTexture("as_chest_tex.png", true);
                worn = worn ?? MakeWorn(db);
                pantsTex = pantsTex ?? LoadPants();
                if (pants == null)
                {
                    // The pants material is the worn material with only its main texture replaced,
                    // so both keep the same shader settings.
                    pants = new Material(worn) { name = "IT_AshlandsEmber_pants_mat" };
                    pants.SetTexture("_MainTex", pantsTex);
                }
                // The language is read once per build pass, so items built in one pass share a
                // language and are not renamed if it changes later.
                bool polish = Polish();
                foreach (var it in Items)
                {
                    if (built.ContainsKey(it.Id)) continue;
                    GameObject go = Build(db, it, polish);
                    built[it.Id] = go;
                }
                Plugin.Log.LogInfo("Ashlands Ember: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError("Ashlands Ember build failed: " + e);
            }
        }

        /// <summary>
        /// Builds if needed, then adds each cached prefab and recipe the database does not already
        /// contain.
        /// </summary>
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            bool added = false;
            foreach (var kv in built)
            {
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); added = true; }
            }
            foreach (var kv in recipes)
                if (!db.m_recipes.Contains(kv.Value)) { db.m_recipes.Add(kv.Value); added = true; }
            // UpdateRegisters is called through Traverse only when something was added, so
            // repeated calls on the same database do not rebuild its lookups.
            if (added)
                HarmonyLib.Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        /// <summary>
        /// Registers the items when a database wakes; errors are logged and not rethrown, so a
        /// failure here does not break the game's own Awake.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Ashlands Ember registration: " + e); }
            }
        }

        /// <summary>
        /// Registers the items again after the database copies entries from another database.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Ashlands Ember registration: " + e); }
            }
        }

        // Builds the items if needed and adds them to the scene's prefabs before ZNetScene.Awake
        // registers them.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // Builds from the current database when one exists; if none does and nothing
                    // is cached yet, built is empty and nothing is added.
                    if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                    foreach (var kv in built)
                        if (!__instance.m_prefabs.Contains(kv.Value)) __instance.m_prefabs.Add(kv.Value);
                }
                catch (Exception e) { Plugin.Log.LogError("Ashlands Ember scene registration: " + e); }
            }
        }
    }

    // Shows only the mesh that matches the wearer's body model, following
    // VisEquipment.GetModelIndex() (0 male, otherwise female), rechecked every 45 frames.
    internal sealed class AsGenderVariant : MonoBehaviour
    {
        public SkinnedMeshRenderer male;
        public SkinnedMeshRenderer female;

        /// <summary>
        /// Holds -1 before the first Apply, so the first call always sets both renderers; after
        /// that it stores the last index applied.
        /// </summary>
        private int shown = -1;
        private int tick;

        private void Start() { Apply(); }

        private void Update()
        {
            // Counts frames and calls Apply on every 45th one, for example frames 45, 90 and 135,
            // which limits the parent lookup cost.
            if (++tick % 45 != 0) return;
            Apply();
        }

        private void Apply()
        {
            int index = 0;
            try
            {
                // Looks for VisEquipment on this object or a parent; when it is missing or throws,
                // the index stays 0 and the male mesh is shown.
                VisEquipment ve = GetComponentInParent<VisEquipment>();
                if (ve != null) index = ve.GetModelIndex();
            }
            catch { index = 0; }
            // Returns early when the index has not changed, so renderers are switched only when
            // the body model changes.
            if (index == shown) return;
            shown = index;
            if (male != null) male.enabled = index == 0;
            if (female != null) female.enabled = index != 0;
        }
    }
}
