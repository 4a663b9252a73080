/*
 * Builds the three Horned Frostguard armor items by cloning vanilla leather prefabs from ObjectDB
 * and replacing their worn and ground visuals with meshes, textures and a material read from the
 * embedded tdl_frostguard asset bundle. Harmony postfixes on ObjectDB Awake and CopyOtherDB call
 * RegisterIn, which runs EnsureBuilt once the vanilla helmet exists and then adds the clones to
 * the database's item and recipe lists. A ZNetScene Awake prefix adds the same clones to the
 * scene's prefab list. The shared bind poses, textures and material are cached in static fields,
 * so every item reuses them. FgGenderVariant, attached to each worn mesh holder, switches between
 * the male and female meshes at runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Armor
{
    // The Horned Frostguard set: each item is a clone of a vanilla leather piece with the set's
    // own meshes, textures and material.
    internal static class FgGear
    {
        /// <summary>
        /// Finished clones keyed by item Id; EnsureBuilt treats the set as complete once this holds
        /// as many entries as Items.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        /// <summary>
        /// Recipes keyed by name; RegisterIn adds each one to ObjectDB.m_recipes if it is not
        /// already there.
        /// </summary>
        private static readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();

        private static HarmonyLib.Harmony harmony;
        private static UnityEngine.GameObject container;
        private static UnityEngine.Matrix4x4[] bind; // 53 bind matrices shared by both meshes
        /// <summary>
        /// The atlas becomes the main texture of the shared material; the legs and chest textures
        /// go into copies of the vanilla armor materials in Build.
        /// </summary>
        private static UnityEngine.Texture2D atlas;
        private static UnityEngine.Texture2D legsTex;
        private static UnityEngine.Texture2D chestTex;
        /// <summary>
        /// Set on the first exception in EnsureBuilt and never cleared, so a failed build is not
        /// retried and RegisterIn then adds nothing.
        /// </summary>
        private static bool failed;

        private const string BundleName = "tdl_frostguard";
        /// <summary>
        /// One material shared by the male, female and ground renderers of all three items; created
        /// once by MakeWorn.
        /// </summary>
        private static UnityEngine.Material worn;

        /// <summary>
        /// Empty: building waits until ObjectDB actually holds the vanilla templates, via the
        /// patches below.
        /// </summary>
        internal static void Start()
        {
            // Built lazily on ObjectDB Awake.
        }

        internal static void Stop()
        {
            // The null-conditional makes this a no-op when no Harmony instance has been assigned.
            harmony?.UnpatchSelf();
        }

        // The asset bundle that carries this set's meshes, materials and textures.
        private static AssetBundle Bundle()
        {
            // ExternalAssets caches the bundle by name, so repeated calls here do not load it
            // twice.
            return ExternalAssets.Bundle(BundleName);
        }

        // The raw bytes of one extracted blob (a TextAsset whose name is the file's stem).
        private static byte[] Resource(string name)
        {
            // Blob names are file names without extension, so "fg_bindposes.bin" is looked up as
            // "fg_bindposes".
            byte[] data = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
            if (data == null)
            {
                throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);
            }

            return data;
        }

        /// <summary>
        /// True when the game's selected language is Polish; chooses which name and description
        /// strings Build writes into the item.
        /// </summary>
        private static bool Polish()
        {
            try
            {
                // The Localization singleton is read through reflection, first as a public static
                // property, then as a field.
                object lz = typeof(Localization).GetProperty("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                            ?? typeof(Localization).GetField("instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                MethodInfo m = typeof(Localization).GetMethod("GetSelectedLanguage", BindingFlags.Public | BindingFlags.Instance);
                // Any missing member, reflection failure or other language falls through to false,
                // which selects the English strings.
                return lz != null && m != null && string.Equals(m.Invoke(lz, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // A texture from the set's asset bundle, looked up by the file's stem.
        private static Texture2D LoadTexture(string file, bool compress)
        {
            Texture2D t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null)
            {
                throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
            }

            return t;
        }

        private static Sprite LoadIcon(string file)
        {
            Texture2D t = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (t == null) throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
            // Uses the whole texture with a centred pivot at 100 pixels per unit.
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // 53 matrices of 16 floats each.
        private static UnityEngine.Matrix4x4[] LoadBind()
        {
            // The blob is read as 53 × 16 little-endian floats, 3392 bytes in all.
            byte[] raw = Resource("fg_bindposes.bin");
            Matrix4x4[] result = new Matrix4x4[53];
            for (int bone = 0; bone < 53; bone++)
            {
                for (int row = 0; row < 4; row++)
                {
                    for (int col = 0; col < 4; col++)
                    {
                        // Floats are stored row by row per matrix; for example bone 1, row 2,
                        // column 3 sits at byte (16 + 8 + 3) × 4 = 108.
                        result[bone][row, col] = BitConverter.ToSingle(raw, (bone * 16 + row * 4 + col) * 4);
                    }
                }
            }

            return result;
        }

        private sealed class ItemMeshes
        {
            public UnityEngine.Mesh Male;
            public UnityEngine.Mesh Female;
            public UnityEngine.Mesh Ground;
        }

        // Two meshes share the UVs, faces and bone weights layout: "BFM1", ints nVert nTri, vert2[nVert],
        // face[nTri*3], then per mesh vert3[nVert] norm3[nVert] bone1[nVert*4] weight[nVert*4]; finally
        // the ground mesh's vert3 and norm3.
        private static ItemMeshes ReadMeshes(string bin, string name)
        {
            // Fields must be read in exactly the order laid out above, because every count and
            // offset depends on nv and nt from the header.
            using (BinaryReader r = new BinaryReader(new MemoryStream(Resource(bin))))
            {
                // Any other four-character tag aborts the build, which EnsureBuilt turns into its
                // permanent failed state.
                if (new string(r.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
                int nv = r.ReadInt32();
                int nt = r.ReadInt32();
                Vector2[] uv = new Vector2[nv];
                for (int i = 0; i < nv; i++) uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // nt counts triangles, so three indices are read for each.
                int[] tri = new int[nt * 3];
                for (int i = 0; i < tri.Length; i++) tri[i] = r.ReadInt32();
                ItemMeshes set = new ItemMeshes();
                // The same UV and triangle arrays are reused; pass 0 yields the male mesh and pass
                // 1 the female.
                for (int pass = 0; pass < 2; pass++)
                {
                    Vector3[] verts = new Vector3[nv];
                    for (int i = 0; i < nv; i++) verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Vector3[] normals = new Vector3[nv];
                    for (int i = 0; i < nv; i++) normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    // One byte per bone index, four influences per vertex, which limits indices to
                    // 0–255.
                    byte[] idx = r.ReadBytes(nv * 4);
                    float[] wt = new float[nv * 4];
                    for (int i = 0; i < wt.Length; i++) wt[i] = r.ReadSingle();
                    BoneWeight[] weights = new BoneWeight[nv];
                    for (int v = 0; v < nv; v++)
                    {
                        weights[v] = new BoneWeight
                        {
                            boneIndex0 = idx[v * 4], boneIndex1 = idx[v * 4 + 1], boneIndex2 = idx[v * 4 + 2], boneIndex3 = idx[v * 4 + 3],
                            weight0 = wt[v * 4], weight1 = wt[v * 4 + 1], weight2 = wt[v * 4 + 2], weight3 = wt[v * 4 + 3]
                        };
                    }

                    UnityEngine.Mesh m = new UnityEngine.Mesh { name = name + (pass == 0 ? "_male" : "_female") };
                    m.vertices = verts; m.normals = normals; m.uv = uv; m.triangles = tri; m.boneWeights = weights;
                    // Relies on EnsureBuilt having filled bind before Build calls ReadMeshes; both
                    // gender meshes get the same bind poses.
                    m.bindposes = bind; m.RecalculateBounds();
                    if (pass == 0) set.Male = m; else set.Female = m;
                }

                // The ground mesh has no bone weights or bind poses; it is drawn by a plain
                // MeshFilter and MeshRenderer.
                Vector3[] gv = new Vector3[nv];
                for (int i = 0; i < nv; i++) gv[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                Vector3[] gn = new Vector3[nv];
                for (int i = 0; i < nv; i++) gn[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                UnityEngine.Mesh g = new UnityEngine.Mesh { name = name + "_ground" };
                g.vertices = gv; g.normals = gn; g.uv = uv; g.triangles = tri; g.RecalculateBounds();
                set.Ground = g;
                return set;
            }
        }

        // The set's material is a copy of the vanilla leather helmet's creature-shader material.
        private static UnityEngine.Material MakeWorn(ObjectDB db)
        {
            // The material is taken from the vanilla leather helmet prefab so the copy keeps its
            // shader and render setup.
            GameObject ring = db.GetItemPrefab("HelmetLeather");
            UnityEngine.Material source = null;
            if (ring != null)
            {
                foreach (Renderer candidate in ring.GetComponentsInChildren<Renderer>(true))
                {
                    // Only a non-skinned MeshRenderer whose material uses the Custom/Creature
                    // shader qualifies; the first match wins.
                    if (candidate is MeshRenderer && candidate.sharedMaterial != null
                        && candidate.sharedMaterial.shader != null && candidate.sharedMaterial.shader.name == "Custom/Creature")
                    {
                        source = candidate.sharedMaterial;
                        break;
                    }
                }
            }

            if (source == null)
            {
                throw new Exception("no vanilla material to copy");
            }

            // Copies the source so the vanilla helmet's material stays untouched; EnsureBuilt
            // stores the result in the static worn field.
            UnityEngine.Material worn = new UnityEngine.Material(source) { name = "IT_HornedFrostguard_mat" };
            worn.SetTexture("_MainTex", atlas);
            // The built-in flat normal texture replaces the vanilla normal map, which would not
            // fit the new atlas.
            if (worn.HasProperty("_BumpMap")) worn.SetTexture("_BumpMap", UnityEngine.Texture2D.normalTexture);
            if (worn.HasProperty("_BumpScale")) worn.SetFloat("_BumpScale", 1f);
            if (worn.HasProperty("_Color")) worn.SetColor("_Color", UnityEngine.Color.white);
            if (worn.HasProperty("_Glossiness")) worn.SetFloat("_Glossiness", 0.08f);
            if (worn.HasProperty("_GlossMapScale")) worn.SetFloat("_GlossMapScale", 0.08f);
            if (worn.HasProperty("_SmoothnessTextureChannel")) worn.SetFloat("_SmoothnessTextureChannel", 0f);
            if (worn.HasProperty("_MetalGloss")) worn.SetFloat("_MetalGloss", 0f);
            if (worn.HasProperty("_Metallic")) worn.SetFloat("_Metallic", 0f);
            // Each property is set only if the shader has it; _Cull 0 turns back-face culling off
            // so single-sided armor shells render from inside too.
            if (worn.HasProperty("_Cull")) worn.SetFloat("_Cull", 0f);
            if (worn.HasProperty("_TwoSidedNormals")) worn.SetFloat("_TwoSidedNormals", 1f);
            // Logs the source material, shader, queue, cull value and keywords to help compare
            // in-game rendering.
            Plugin.Log.LogInfo("Horned Frostguard material: " + source.name + " shader " + worn.shader.name
                               + " queue " + worn.renderQueue + " cull " + (worn.HasProperty("_Cull") ? worn.GetFloat("_Cull").ToString() : "-")
                               + " keywords [" + string.Join(",", worn.shaderKeywords) + "]");
            return worn;
        }

        private sealed class Item
        {
            public string Id;
            public string Vanilla;     // the template prefab
            public string Slot;
            public string Bin;
            public string Icon;
            public string NameEn;
            public string NamePl;
            public string DescEn;
            public string DescPl;
        }

        /// <summary>
        /// One entry per set piece; Vanilla names the template cloned, Bin the mesh blob and Icon
        /// the inventory sprite.
        /// </summary>
        private static readonly Item[] Items =
        {
            new Item { Id = "IT_HornedFrostguardHelmet", Vanilla = "HelmetLeather", Slot = "helmet",
                Bin = "fg_helmet.bin", Icon = "fg_icon_helmet.png",
                NameEn = "Horned Frostguard Helmet", NamePl = "Horned Frostguard Helmet",
                DescEn = "A piece of the Horned Frostguard set.", DescPl = "Część zestawu Horned Frostguard." },
            new Item { Id = "IT_HornedFrostguardChest", Vanilla = "ArmorLeatherChest", Slot = "chest",
                Bin = "fg_chest.bin", Icon = "fg_icon_chest.png",
                NameEn = "Horned Frostguard Chest", NamePl = "Horned Frostguard Chest",
                DescEn = "A piece of the Horned Frostguard set.", DescPl = "Część zestawu Horned Frostguard." },
            new Item { Id = "IT_HornedFrostguardLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs",
                Bin = "fg_legs.bin", Icon = "fg_icon_legs.png",
                NameEn = "Horned Frostguard Legs", NamePl = "Horned Frostguard Legs",
                DescEn = "A piece of the Horned Frostguard set.", DescPl = "Część zestawu Horned Frostguard." }
        };

        // Two meshes on the one prefab, swapped by gender.
        private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
        {
            // Creates an "attach_skin" child holding a male and a female SkinnedMeshRenderer, both
            // using the shared worn material.
            GameObject holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, UnityEngine.Mesh mesh)
            {
                GameObject child = new GameObject(nm);
                child.transform.SetParent(holder.transform, false);
                SkinnedMeshRenderer r = child.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh; r.sharedMaterial = worn;
                // Updating bounds while offscreen keeps the armor from being culled while the
                // animated body moves outside the mesh's static bounds.
                r.updateWhenOffscreen = true; r.quality = SkinQuality.Bone4;
                r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true;
                return r;
            }

            // Parented to the clone with its local transform kept, so it travels with the prefab
            // when the game instantiates it.
            holder.transform.SetParent(root.transform, false);
            FgGenderVariant variant = holder.AddComponent<FgGenderVariant>();
            variant.male = Make("male", meshes.Male);
            variant.female = Make("female", meshes.Female);
            // Left inactive on the prefab.
            holder.SetActive(false);
            return holder;
        }

        /// <summary>
        /// Produces one finished prefab: a clone of the vanilla item with new name, description,
        /// icon, perks, worn meshes, ground mesh, layer and armor material.
        /// </summary>
        private static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            GameObject src = db.GetItemPrefab(it.Vanilla);
            if (src == null) throw new Exception("vanilla item " + it.Vanilla + " not found");
            // Parented under the inactive container, so the clone never becomes active itself and
            // its components' Awake does not run.
            GameObject root = UnityEngine.Object.Instantiate(src, container.transform);
            root.name = it.Id;
            ItemDrop id = root.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData d = id.m_itemData.m_shared;
            d.m_name = pl ? it.NamePl : it.NameEn;
            d.m_description = pl ? it.DescPl : it.DescEn;
            d.m_icons = new[] { LoadIcon(it.Icon) };
            SetPerks.Apply(d, it.Id);
            // Points the drop prefab at the clone, so dropping the item spawns this prefab rather
            // than the vanilla template.
            id.m_itemData.m_dropPrefab = root;

            ItemMeshes M = ReadMeshes(it.Bin, it.Id);

            // The template's own worn visuals and collider give way to the set's meshes.
            foreach (string childName in new[] { "attach", "attach_skin", "collider" })
            {
                Transform old = root.transform.Find(childName);
                // DestroyImmediate is needed because the mesh filter search further down must no
                // longer see the removed children; a deferred Destroy would leave them in place
                // for this frame.
                if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            }

            // Must follow the destroy loop, otherwise the new "attach_skin" holder would be found
            // by name and removed.
            SkinnedHolder(root, M);

            // The ground mesh goes onto the first mesh filter, or onto a new "log" child when there is none.
            Transform mount = null;
            // Includes inactive children; whichever filter comes first in the hierarchy receives
            // the ground mesh.
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length > 0) mount = filters[0].transform;
            if (mount == null)
            {
                GameObject log = new GameObject("log");
                log.transform.SetParent(root.transform, false);
                log.AddComponent<MeshFilter>();
                log.AddComponent<MeshRenderer>();
                mount = log.transform;
            }

            // The mount is reset to identity so the ground mesh is placed exactly as authored
            // relative to the root.
            mount.localPosition = Vector3.zero;
            mount.localRotation = Quaternion.identity;
            mount.localScale = Vector3.one;
            mount.GetComponent<MeshFilter>().sharedMesh = M.Ground;
            mount.GetComponent<MeshRenderer>().sharedMaterial = worn;

            int layer = root.layer;
            // A root on layer 0 is moved to the "item" layer; the mount and all its children are
            // given the same layer.
            if (layer == 0) layer = LayerMask.NameToLayer("item");
            foreach (Transform t in mount.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            root.layer = layer;

            // Legs and chest also tint the body through m_armorMaterial; a copy gets the set's
            // texture and has its bump and metal maps cleared, while the helmet keeps its
            // material.
            if (it.Slot == "legs" && d.m_armorMaterial != null)
            {
                UnityEngine.Material legs = new UnityEngine.Material(d.m_armorMaterial) { name = "IT_HornedFrostguard_legs" };
                legs.SetTexture("_LegsTex", legsTex);
                legs.SetTexture("_LegsBumpMap", null);
                legs.SetTexture("_LegsMetal", null);
                d.m_armorMaterial = legs;
            }
            else if (it.Slot == "chest" && d.m_armorMaterial != null)
            {
                UnityEngine.Material chest = new UnityEngine.Material(d.m_armorMaterial) { name = "IT_HornedFrostguard_chest" };
                chest.SetTexture("_ChestTex", chestTex);
                chest.SetTexture("_ChestBumpMap", null);
                chest.SetTexture("_ChestMetal", null);
                d.m_armorMaterial = chest;
            }

            ArmorPresentation.Apply(root, mount, ArmorPresentation.GroundStyle.Leather);
            return root;
        }

        private static void EnsureBuilt(ObjectDB db)
        {
            // Returns early after a failure, once all items exist, or while ObjectDB lacks the
            // vanilla helmet; only the last two allow a later call to build.
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return; // can retry later
            try
            {
                // The container is created inactive and survives scene loads, so the prefabs it
                // holds stay alive and dormant.
                if (container == null)
                {
                    container = new GameObject("IT_HornedFrostguardContainer");
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                // Order matters: bind must exist before ReadMeshes, and atlas before MakeWorn;
                // each ?? keeps assets from an earlier call.
                bind = bind ?? LoadBind();
                atlas = atlas ?? LoadTexture("fg_atlas.png", true);
                legsTex = legsTex ?? LoadTexture("fg_legs_tex.png", true);
                chestTex = chestTex ?? LoadTexture("fg_chest_tex.png", true);
                worn = worn ?? MakeWorn(db);
                // The language is read once per build, so the item names reflect the language
                // selected at that moment.
                bool pl = Polish();
                foreach (Item it in Items)
                {
                    // Skips items already present in built, so only missing ones are built.
                    if (!built.ContainsKey(it.Id))
                    {
                        GameObject go = Build(db, it, pl);
                        built[it.Id] = go;
                    }
                }

                Plugin.Log.LogInfo("Horned Frostguard: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                // One exception stops the remaining items; those already built stay in built and
                // are still registered.
                failed = true;
                Plugin.Log.LogError("Horned Frostguard build failed: " + e);
            }
        }

        /// <summary>
        /// Builds on demand, then adds clones and recipes missing from this database; calling it
        /// again adds no duplicates.
        /// </summary>
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0) return;
            bool added = false;
            foreach (KeyValuePair<string, GameObject> kv in built)
                if (!db.m_items.Contains(kv.Value)) { db.m_items.Add(kv.Value); added = true; }
            foreach (KeyValuePair<string, Recipe> kv in recipes)
                if (!db.m_recipes.Contains(kv.Value)) { db.m_recipes.Add(kv.Value); added = true; }
            // The private UpdateRegisters is invoked through Traverse only when something was
            // added, so the database's internal lookups include the new entries.
            if (added) Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Horned Frostguard registration: " + e); }
            }
        }

        /// <summary>
        /// A database filled by CopyOtherDB gets the set's items as well.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Horned Frostguard registration: " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// A prefix, so the clones are already in m_prefabs when ZNetScene's own Awake runs; it
            /// builds through the global ObjectDB if that exists.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    if (ObjectDB.instance != null)
                    {
                        EnsureBuilt(ObjectDB.instance);
                    }

                    foreach (KeyValuePair<string, GameObject> kv in built)
                    {
                        if (!__instance.m_prefabs.Contains(kv.Value))
                        {
                            __instance.m_prefabs.Add(kv.Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Horned Frostguard scene registration: " + e);
                }
            }
        }
    }

    // Shows the male or female mesh according to the wearer's model, rechecked every 45 frames.
    internal sealed class FgGenderVariant : MonoBehaviour
    {
        /// <summary>
        /// Assigned by SkinnedHolder when the component is added.
        /// </summary>
        public SkinnedMeshRenderer male;
        public SkinnedMeshRenderer female;
        /// <summary>
        /// -1 never equals a model index, so the first Apply always sets both renderers.
        /// </summary>
        private int shown = -1;
        private int tick;

        private void Start()
        {
            Apply();
        }

        private void Update()
        {
            // With tick starting at 0, Apply runs on Start and then on frames 45, 90, 135 and so
            // on.
            if (++tick % 45 == 0)
            {
                Apply();
            }
        }

        private void Apply()
        {
            // 0 = male, anything else = female.
            int model = 0;
            try
            {
                VisEquipment visuals = GetComponentInParent<VisEquipment>();
                if (visuals != null)
                {
                    // Searches this object and its parents for the wearer's VisEquipment; without
                    // one, or if the lookup throws, the male mesh is used.
                    model = visuals.GetModelIndex();
                }
            }
            catch
            {
                model = 0;
            }

            // Renderers change only when the model index differs from the last one applied.
            if (model == shown)
            {
                return;
            }

            shown = model;
            if (male != null)
            {
                male.enabled = model == 0;
            }

            if (female != null)
            {
                female.enabled = model != 0;
            }
        }
    }
}
