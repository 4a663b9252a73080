/*
 * Builds three wearable armor items at runtime by cloning vanilla leather item prefabs, swapping
 * their visuals for meshes and textures read from an asset bundle, and registering the clones with
 * the game's item database and network scene. EnsureBuilt loads the shared resources once (bind
 * poses, textures, a copied material) and then calls Build for each item not yet built. The
 * Harmony postfixes on ObjectDB.Awake and CopyOtherDB call RegisterIn, which adds the built
 * prefabs and recipes to the database. The ZNetScene.Awake prefix adds the same prefabs to the
 * scene's prefab list. An exception during building sets a flag that stops all further building
 * and registration for the session, and MlGenderVariant picks the male or female skinned mesh
 * while an item is worn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    /// Mistlands scale gear: helm, chest and legs with male and female meshes, cloned from
    /// the vanilla leather set.
    internal static class MlGear
    {
        /// <summary>
        /// Every blob, texture and icon lookup goes through this bundle, and the missing-asset
        /// errors quote its name.
        /// </summary>
        private const string BundleName = "tdl_mistlands";
        /// <summary>
        /// One item's static description: its prefab id, the vanilla prefab it clones, the slot
        /// that decides which armor texture is replaced, the blob and icon asset names, and its
        /// English and Polish texts.
        /// </summary>
        private sealed class Item
        {
            public string Id, Vanilla, Slot, Bin, Icon, NameEn, NamePl, DescEn, DescPl;
        }

        /// <summary>
        /// EnsureBuilt treats building as finished once built holds as many entries as this array
        /// has.
        /// </summary>
        private static readonly Item[] Items =
        {
            new() { Id = "IT_MistlandsScaleHelm", Vanilla = "HelmetLeather", Slot = "helmet",
                Bin = "ml_helmet.bin", Icon = "ml_icon_helmet.png",
                NameEn = "Mistlands Scale Helm", NamePl = "\u0141uskowy He\u0142m Mgie\u0142",
                DescEn = "A horned scale helm over a violet hood, shimmering like the black stone of the Mistlands.",
                DescPl = "Rogaty \u0142uskowy he\u0142m na fioletowym kapturze, mieni\u0105cy si\u0119 jak czarny kamie\u0144 Mglistych Krain." },
            new() { Id = "IT_MistlandsScaleJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest",
                Bin = "ml_chest.bin", Icon = "ml_icon_chest.png",
                NameEn = "Mistlands Scale Jerkin", NamePl = "\u0141uskowy Kaftan Mgie\u0142",
                DescEn = "A jerkin of overlapping shimmering scales over violet cloth, with a studded belt and scaled bracers.",
                DescPl = "Kaftan z zachodz\u0105cych na siebie mieni\u0105cych si\u0119 \u0142usek na fioletowym p\u0142otnie, z nabijanym pasem i \u0142uskowymi karwaszami." },
            new() { Id = "IT_MistlandsScaleLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs",
                Bin = "ml_legs.bin", Icon = "ml_icon_legs.png",
                NameEn = "Mistlands Scale Trousers", NamePl = "\u0141uskowe Spodnie Mgie\u0142",
                DescEn = "Violet trousers with scaled thigh guards, crystal knee guards and tall strapped boots.",
                DescPl = "Fioletowe spodnie z \u0142uskowymi os\u0142onami ud, kryszta\u0142owymi os\u0142onami kolan i wysokimi butami z paskami." },
        };

        /// <summary>
        /// Built prefabs keyed by item Id. EnsureBuilt skips any Id already present, so a later
        /// call never builds the same item twice.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new();
        /// <summary>
        /// RegisterIn adds each value to ObjectDB.m_recipes if it is not already in that list.
        /// </summary>
        private static readonly Dictionary<string, Recipe> recipes = new();
        /// <summary>
        /// A blob yields three meshes: male and female skinned variants that share UVs and
        /// triangles, plus a static ground mesh.
        /// </summary>
        private sealed class ItemMeshes { public Mesh Male, Female, Ground; }
        private static Harmony harmony;
        private static GameObject container;
        /// <summary>
        /// Shared caches, filled once with ??= in EnsureBuilt and reused by every item.
        /// </summary>
        private static Matrix4x4[] bind;
        private static Texture2D atlas, legsTex, chestTex;
        private static Material worn;
        /// <summary>
        /// Set by the first exception in EnsureBuilt. While it is true, EnsureBuilt returns at once
        /// and RegisterIn adds nothing.
        /// </summary>
        private static bool failed;

        internal static void Start() { }
        /// <summary>
        /// The null-conditional call makes Stop do nothing while harmony is unset.
        /// </summary>
        internal static void Stop() => harmony?.UnpatchSelf();

        private static AssetBundle Bundle() => ExternalAssets.Bundle(BundleName);

        private static byte[] Resource(string name)
        {
            // The blob is looked up by the name without its extension, so "ml_chest.bin" is found
            // as "ml_chest". A null result becomes a FileNotFoundException, which EnsureBuilt
            // catches before setting failed.
            var b = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
            if (b == null)
                throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);
            return b;
        }

        /// <summary>
        /// Returns true only when the Localization singleton reports "Polish" as the selected
        /// language, compared case-insensitively. Reflection first tries a public static property
        /// named instance and then a field of that name. A missing member or any exception yields
        /// false, so the English texts are the fallback.
        /// </summary>
        private static bool Polish()
        {
            try
            {
                var inst = typeof(Localization).GetProperty("instance",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                    ?? typeof(Localization).GetField("instance",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                var m = typeof(Localization).GetMethod("GetSelectedLanguage",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                return inst != null && m != null &&
                       string.Equals(m.Invoke(inst, null) as string, "Polish",
                           StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static Texture2D LoadTexture(string file, bool compress)
        {
            // The texture is looked up by file name without extension. Throwing here makes the
            // whole build fail instead of producing items with missing textures.
            var t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null)
                throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
            return t;
        }

        private static Sprite LoadIcon(string file)
        {
            var t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null)
                throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
            // The sprite covers the full texture, with its pivot at the centre and 100 pixels per
            // unit.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Matrix4x4[] LoadBind()
        {
            // The blob must hold 53 matrices of 16 four-byte floats, 3392 bytes in all, or
            // BitConverter throws.
            byte[] all = Resource("ml_bindposes.bin");
            var arr = new Matrix4x4[53];
            for (int i = 0; i < 53; i++)
            for (int c = 0; c < 4; c++)
            for (int r = 0; r < 4; r++)
            {
                // Floats are stored column by column. For example, matrix 1, column 2, row 3 sits
                // at byte (16 + 8 + 3) * 4 = 108.
                int o = (i * 16 + c * 4 + r) * 4;
                arr[i][r, c] = BitConverter.ToSingle(all, o);
            }
            return arr;
        }

        /// A copy of the leather helm's creature material, carrying the gear atlas.
        private static Material MakeWorn(ObjectDB db)
        {
            var helm = db.GetItemPrefab("HelmetLeather");
            Material source = null;
            if (helm != null)
            {
                // Takes the first MeshRenderer whose shared material uses the Custom/Creature
                // shader. The type test excludes skinned renderers, and inactive children are
                // searched too.
                foreach (var r in helm.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is MeshRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null &&
                        r.sharedMaterial.shader.name == "Custom/Creature")
                    {
                        source = r.sharedMaterial;
                        break;
                    }
                }
            }
            if (source == null)
                throw new Exception("no vanilla material to copy");
            // The copy leaves the vanilla helm's material untouched. The HasProperty guards apply
            // only the properties the shader has: a flat normal map, low gloss, no metal, culling
            // off (0) and two-sided normals.
            var mat = new Material(source) { name = "IT_MistlandsScale_mat" };
            mat.SetTexture("_MainTex", atlas);
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", Texture2D.normalTexture);
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1f);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.08f);
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 0.08f);
            if (mat.HasProperty("_SmoothnessTextureChannel")) mat.SetFloat("_SmoothnessTextureChannel", 0f);
            if (mat.HasProperty("_MetalGloss")) mat.SetFloat("_MetalGloss", 0f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 1f);
            Plugin.Log.LogInfo("Mistlands Scale material: " + source.name + " shader " + mat.shader.name +
                               " queue " + mat.renderQueue +
                               " cull " + (mat.HasProperty("_Cull") ? mat.GetFloat("_Cull").ToString() : "-") +
                               " keywords [" + string.Join(",", mat.shaderKeywords) + "]");
            return mat;
        }

        /// <summary>
        /// BFM1 layout: a 4-char magic, the vertex and triangle counts, vc UV pairs, tc*3 int
        /// indices, then a male block and a female block, then ground positions and normals.
        /// BinaryReader reads all of it little-endian.
        /// </summary>
        private static ItemMeshes ReadMeshes(string bin, string name)
        {
            using var br = new BinaryReader(new MemoryStream(Resource(bin)));
            if (new string(br.ReadChars(4)) != "BFM1")
                throw new Exception("bad file " + bin);
            // Each skinned block takes vc*44 bytes (12 position, 12 normal, 4 index bytes and 16
            // weight bytes per vertex). With vc = 1000 that is 44000 bytes per block.
            int vc = br.ReadInt32(), tc = br.ReadInt32();
            var uv = new Vector2[vc];
            for (int i = 0; i < vc; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
            var tris = new int[tc * 3];
            for (int i = 0; i < tris.Length; i++) tris[i] = br.ReadInt32();
            var meshes = new ItemMeshes();
            for (int g = 0; g < 2; g++)
            {
                var v = new Vector3[vc];
                for (int i = 0; i < vc; i++) v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                var n = new Vector3[vc];
                for (int i = 0; i < vc; i++) n[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Bone indices are one byte each, so they range from 0 to 255 and are meant to
                // address the 53 shared bind poses.
                byte[] bi = br.ReadBytes(vc * 4);
                var bw = new float[vc * 4];
                for (int i = 0; i < bw.Length; i++) bw[i] = br.ReadSingle();
                var bones = new BoneWeight[vc];
                for (int i = 0; i < vc; i++)
                    bones[i] = new BoneWeight {
                        boneIndex0 = bi[i * 4], boneIndex1 = bi[i * 4 + 1],
                        boneIndex2 = bi[i * 4 + 2], boneIndex3 = bi[i * 4 + 3],
                        weight0 = bw[i * 4], weight1 = bw[i * 4 + 1], weight2 = bw[i * 4 + 2], weight3 = bw[i * 4 + 3]
                    };
                var mesh = new Mesh { name = name + (g == 0 ? "_male" : "_female") };
                mesh.vertices = v; mesh.normals = n; mesh.uv = uv; mesh.triangles = tris;
                mesh.boneWeights = bones; mesh.bindposes = bind;
                // Bounds are recomputed from the positions just assigned, since the blob carries
                // none.
                mesh.RecalculateBounds();
                if (g == 0) meshes.Male = mesh; else meshes.Female = mesh;
            }
            var gv = new Vector3[vc];
            for (int i = 0; i < vc; i++) gv[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            var gn = new Vector3[vc];
            for (int i = 0; i < vc; i++) gn[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            // The ground mesh has no bone weights or bind poses; it is drawn by a plain
            // MeshRenderer.
            var ground = new Mesh { name = name + "_ground" };
            ground.vertices = gv; ground.normals = gn; ground.uv = uv; ground.triangles = tris;
            ground.RecalculateBounds();
            meshes.Ground = ground;
            return meshes;
        }

        /// <summary>
        /// Creates an "attach_skin" child under root holding two SkinnedMeshRenderers that share
        /// the worn material. MlGenderVariant keeps a reference to both and enables one of them,
        /// and the holder is left inactive.
        /// </summary>
        private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
        {
            var holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, Mesh mesh)
            {
                var go = new GameObject(nm);
                go.transform.SetParent(holder.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.sharedMaterial = worn;
                // Offscreen updating keeps the skinned bounds current even when the mesh starts
                // outside the camera view.
                smr.updateWhenOffscreen = true;
                smr.quality = SkinQuality.Bone4;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
                return smr;
            }
            holder.transform.SetParent(root.transform, false);
            var variant = holder.AddComponent<MlGenderVariant>();
            variant.male = Make("male", meshes.Male);
            variant.female = Make("female", meshes.Female);
            holder.SetActive(false);
            return holder;
        }

        private static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            var baseItem = db.GetItemPrefab(it.Vanilla);
            if (baseItem == null)
                throw new Exception("vanilla item " + it.Vanilla + " not found");
            // Instantiating under the inactive container leaves the clone inactive in the
            // hierarchy, so Unity calls none of its Awake methods while it is being altered.
            var armor = UnityEngine.Object.Instantiate(baseItem, container.transform);
            armor.name = it.Id;
            var drop = armor.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = pl ? it.NamePl : it.NameEn;
            shared.m_description = pl ? it.DescPl : it.DescEn;
            shared.m_icons = new[] { LoadIcon(it.Icon) };
            SetPerks.Apply(shared, it.Id);
            ItemKit.Declare(it.Id, ItemRole.Loot);
            // Points the item data at the clone itself rather than at the vanilla leather prefab.
            drop.m_itemData.m_dropPrefab = armor;

            var meshes = ReadMeshes(it.Bin, it.Id);
            // Removes the vanilla visual and collider children by name before the new skin holder
            // is added; any tag that is absent is skipped.
            foreach (var tag in new[] { "attach", "attach_skin", "collider" })
            {
                var t = armor.transform.Find(tag);
                if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            SkinnedHolder(armor, meshes);

            // the ground model onto the mesh filter of the cloned item
            Transform groundXf = null;
            // After those removals, the first MeshFilter found, inactive ones included, carries
            // the ground model. If there is none, a "log" child with a filter, a renderer and a
            // box collider is created.
            foreach (var f in armor.GetComponentsInChildren<MeshFilter>(true)) { groundXf = f.transform; break; }
            if (groundXf == null)
            {
                var log = new GameObject("log");
                log.transform.SetParent(armor.transform, false);
                log.AddComponent<MeshFilter>(); log.AddComponent<MeshRenderer>(); log.AddComponent<BoxCollider>();
                groundXf = log.transform;
            }
            // Resets the local transform so the ground mesh sits exactly as authored relative to
            // the item root.
            groundXf.localPosition = Vector3.zero;
            groundXf.localRotation = Quaternion.identity;
            groundXf.localScale = Vector3.one;
            groundXf.GetComponent<MeshFilter>().sharedMesh = meshes.Ground;
            groundXf.GetComponent<MeshRenderer>().sharedMaterial = worn;
            // the drop collider fits the ground model and sits on the ground object
            var dropCol = groundXf.GetComponent<BoxCollider>();
            if (dropCol == null)
                dropCol = groundXf.gameObject.AddComponent<BoxCollider>();
            // The collider is fitted to the ground mesh's local bounds.
            dropCol.center = meshes.Ground.bounds.center;
            dropCol.size = meshes.Ground.bounds.size;
            // Keeps the clone's layer unless it is 0, in which case the "item" layer is used. The
            // chosen layer goes onto the ground object, its descendants and the root.
            var layer = armor.layer != 0 ? armor.layer : LayerMask.NameToLayer("item");
            foreach (var tr in groundXf.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = layer;
            armor.layer = layer;

            // Legs and chest items get a copy of the armor material carrying their own texture, so
            // the vanilla leather items that share the original are unchanged. Helmets keep the
            // vanilla material.
            if (it.Slot == "legs" && shared.m_armorMaterial != null)
            {
                var mats = new Material(shared.m_armorMaterial) { name = "IT_MistlandsScale_legs" };
                mats.SetTexture("_LegsTex", legsTex);
                shared.m_armorMaterial = mats;
            }
            else if (it.Slot == "chest" && shared.m_armorMaterial != null)
            {
                var mats = new Material(shared.m_armorMaterial) { name = "IT_MistlandsScale_chest" };
                mats.SetTexture("_ChestTex", chestTex);
                shared.m_armorMaterial = mats;
            }
            return armor;
        }

        private static void EnsureBuilt(ObjectDB db)
        {
            // Returns early after a failure or once every item is built.
            if (failed || built.Count == Items.Length) return;
            // Waits until the database contains HelmetLeather, which MakeWorn needs as its
            // material source.
            if (db == null || db.GetItemPrefab("HelmetLeather") == null) return;
            try
            {
                // The container is created once, kept inactive and survives scene loads, so the
                // built prefabs under it persist.
                if (container == null)
                {
                    container = new GameObject("IT_MistlandsScaleContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                bind ??= LoadBind();
                atlas ??= LoadTexture("ml_atlas.png", true);
                legsTex ??= LoadTexture("ml_legs_tex.png", true);
                chestTex ??= LoadTexture("ml_chest_tex.png", true);
                worn ??= MakeWorn(db);

                // The language is read once per build pass, so every item built in that pass uses
                // the same texts.
                bool pl = Polish();
                foreach (var it in Items)
                {
                    // An exception stops this loop and sets failed, so a partial build stays
                    // partial.
                    if (built.ContainsKey(it.Id)) continue;
                    var armor = Build(db, it, pl);
                    built[it.Id] = armor;
                }
                Plugin.Log.LogInfo("Mistlands Scale: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Log.LogError("Mistlands Scale build failed: " + e);
            }
        }

        /// <summary>
        /// Both Contains checks make repeated calls add nothing twice. UpdateRegisters is invoked
        /// through reflection only when one of the lists actually changed.
        /// </summary>
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            bool dirty = false;
            foreach (var kv in built)
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); dirty = true; }
            foreach (var kv in recipes)
                if (!db.m_recipes.Contains(kv.Value)) { db.m_recipes.Add(kv.Value); dirty = true; }
            if (dirty) Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        /// <summary>
        /// A registration error is logged rather than rethrown, so the game's own Awake is not
        /// disrupted.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Mistlands Scale registration: " + e); }
            }
        }

        /// <summary>
        /// Repeats the registration after CopyOtherDB, using the same Contains checks.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Mistlands Scale registration: " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// Runs as a prefix, so the prefabs are already in m_prefabs when the original Awake
            /// body runs.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // Builds only if an ObjectDB exists yet; either way, whatever has been built
                    // is added.
                    if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                    foreach (var kv in built)
                        if (!__instance.m_prefabs.Contains(kv.Value)) __instance.m_prefabs.Add(kv.Value);
                }
                catch (Exception e) { Plugin.Log.LogError("Mistlands Scale scene registration: " + e); }
            }
        }
    }

    internal sealed class MlGenderVariant : MonoBehaviour
    {
        public SkinnedMeshRenderer male, female;
        /// <summary>
        /// Starts at -1 so the first Apply always sets the renderers.
        /// </summary>
        private int shown = -1;
        private int tick;

        private void Start() => Apply();
        private void Update()
        {
            // Rechecks only every 45th frame after Start.
            if (++tick % 45 != 0) return;
            Apply();
        }

        private void Apply()
        {
            // Index 0 shows the male mesh and any other index shows the female one. With no
            // VisEquipment among the parents, or on an exception, the male mesh is shown.
            int idx = 0;
            try
            {
                var ve = GetComponentInParent<VisEquipment>();
                if (ve != null) idx = ve.GetModelIndex();
            }
            catch { idx = 0; }
            // Renderers are toggled only when the index differs from the one last applied.
            if (idx == shown) return;
            shown = idx;
            if (male != null) male.enabled = idx == 0;
            if (female != null) female.enabled = idx != 0;
        }
    }
}
