/*
 * Builds three wearable armor items at runtime and registers them with the game's item and network
 * prefab tables. Each item is a clone of a vanilla prefab, which keeps its components but gets new
 * names, an icon, perks, skinned and ground meshes read from binary files, and materials that use
 * textures from an asset bundle. Harmony patches on ObjectDB and ZNetScene call EnsureBuilt, which
 * loads the shared assets once and then builds each item that is still missing. Bind poses must be
 * loaded before any mesh is read, and the atlas before the worn material is made. Any exception
 * sets a flag that stops all later building and registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class AmGear
    {
        private static Harmony harmony;
        /// <summary>
        /// Inactive parent of every clone, kept across scene loads, so the clones stay inactive in
        /// the hierarchy and act only as prefabs.
        /// </summary>
        private static GameObject container;
        /// <summary>
        /// Bind poses shared by every skinned mesh. ReadMeshes assigns this array, so it must be
        /// loaded first.
        /// </summary>
        private static Matrix4x4[] bind;
        private static Texture2D atlas;
        private static Texture2D legsTex;
        private static Texture2D chestTex;
        private static Material worn;
        /// <summary>
        /// Built prefabs keyed by item id. Once the count equals Items.Length, EnsureBuilt returns
        /// at once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Set by any exception in EnsureBuilt and never cleared, so a failed build is not retried
        /// and nothing is registered.
        /// </summary>
        private static bool failed;

        private const string BundleName = "tdl_amethyst";
        /// <summary>
        /// Used for the red, green and blue channels of the emission color, giving (0.55, 0.55,
        /// 0.55, 1).
        /// </summary>
        private const float GlowStrength = 0.55f;

        private sealed class Item
        {
            /// <summary>
            /// Vanilla names the prefab to clone, Slot picks the armor-material branch in Build,
            /// and Bin and Icon are file names whose extension is dropped for the bundle lookup.
            /// </summary>
            public string Id, Vanilla, Slot, Bin, Icon, NameEn, NamePl, DescEn, DescPl;
        }

        private static readonly Item[] Items =
        {
            new Item { Id = "IT_AmethystShadowplateHelmet", Vanilla = "HelmetLeather", Slot = "helmet", Bin = "am_helmet.bin",
                Icon = "am_icon_helmet.png", NameEn = "Amethyst Shadowplate Helmet", NamePl = "Amethyst Shadowplate Helmet",
                DescEn = "A piece of the Amethyst Shadowplate set.", DescPl = "Część zestawu Amethyst Shadowplate." },
            new Item { Id = "IT_AmethystShadowplateChest", Vanilla = "ArmorLeatherChest", Slot = "chest", Bin = "am_chest.bin",
                Icon = "am_icon_chest.png", NameEn = "Amethyst Shadowplate Chest", NamePl = "Amethyst Shadowplate Chest",
                DescEn = "A piece of the Amethyst Shadowplate set.", DescPl = "Część zestawu Amethyst Shadowplate." },
            new Item { Id = "IT_AmethystShadowplateLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs", Bin = "am_legs.bin",
                Icon = "am_icon_legs.png", NameEn = "Amethyst Shadowplate Legs", NamePl = "Amethyst Shadowplate Legs",
                DescEn = "A piece of the Amethyst Shadowplate set.", DescPl = "Część zestawu Amethyst Shadowplate." },
        };

        internal static void Start()
        {
        }

        internal static void Stop()
        {
            if (harmony != null)
                harmony.UnpatchSelf();
        }

        private static AssetBundle Bundle()
        {
            return ExternalAssets.Bundle(BundleName);
        }

        /// <summary>
        /// Looks the blob up by file name without its extension, so "am_legs.bin" becomes
        /// "am_legs". It throws instead of returning null, so a missing file reaches EnsureBuilt's
        /// catch.
        /// </summary>
        private static byte[] Resource(string name)
        {
            byte[] blob = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
            if (blob == null)
                throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);
            return blob;
        }

        /// <summary>
        /// Reads the game's selected language by reflection, trying a static property and then a
        /// static field named instance. A missing member or any exception gives false, so English
        /// texts are used.
        /// </summary>
        private static bool Polish()
        {
            try
            {
                var inst = typeof(Localization).GetProperty("instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null)
                    ?? typeof(Localization).GetField("instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                var m = typeof(Localization).GetMethod("GetSelectedLanguage", BindingFlags.Instance | BindingFlags.Public);
                // The as-cast gives null for a non-string result, and string.Equals then returns
                // false.
                return inst != null && m != null && string.Equals(m.Invoke(inst, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static Texture2D LoadTexture(string file, bool compress)
        {
            Texture2D tex = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (tex == null)
                throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
            return tex;
        }

        private static Sprite LoadIcon(string file)
        {
            Texture2D tex = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
            if (tex == null)
                throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
            // The sprite covers the whole texture, with its pivot at the center and 100 pixels per
            // unit.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Reads 53 matrices of 16 floats each in row-major order, so the blob needs at least 53 ×
        /// 64 = 3392 bytes. For example, bone 2, row 1, column 3 is read at byte (32 + 4 + 3) × 4 =
        /// 156.
        /// </summary>
        private static Matrix4x4[] LoadBind()
        {
            byte[] raw = Resource("am_bindposes.bin");
            var m = new Matrix4x4[53];
            for (int b = 0; b < 53; b++)
                for (int row = 0; row < 4; row++)
                    for (int col = 0; col < 4; col++)
                        m[b][row, col] = BitConverter.ToSingle(raw, (b * 16 + row * 4 + col) * 4);
            return m;
        }

        private sealed class ItemMeshes
        {
            public Mesh Male, Female, Ground;
        }

        /// <summary>
        /// The blob holds, in this order: the magic "BFM1", the vertex and triangle counts, UVs and
        /// triangle indices shared by all three meshes, then for the male and female bodies the
        /// positions, normals, four bone-index bytes and four weights per vertex, and finally the
        /// ground positions and normals. The reads must follow this order exactly.
        /// </summary>
        private static ItemMeshes ReadMeshes(string bin, string name)
        {
            using (var reader = new BinaryReader(new MemoryStream(Resource(bin))))
            {
                if (new string(reader.ReadChars(4)) != "BFM1")
                    throw new Exception("bad file " + bin);
                int vertexCount = reader.ReadInt32();
                int triangleCount = reader.ReadInt32();

                // Captures reader and vertexCount and reads three floats per vertex, so each call
                // consumes vertexCount × 12 bytes.
                Vector3[] ReadVectors()
                {
                    var list = new Vector3[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        list[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    return list;
                }

                var uv = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                    uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // There are three indices per triangle, so 100 triangles read 300 ints.
                var triangles = new int[triangleCount * 3];
                for (int i = 0; i < triangles.Length; i++)
                    triangles[i] = reader.ReadInt32();

                var result = new ItemMeshes();
                for (int body = 0; body < 2; body++)
                {
                    Vector3[] vertices = ReadVectors();
                    Vector3[] normals = ReadVectors();
                    // Bone indices are single bytes, so each one is 0–255 and indexes the shared
                    // bind array.
                    byte[] bones = reader.ReadBytes(vertexCount * 4);
                    var weights = new float[vertexCount * 4];
                    for (int i = 0; i < weights.Length; i++)
                        weights[i] = reader.ReadSingle();
                    var boneWeights = new BoneWeight[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        // Vertex i takes the four entries from i × 4 to i × 4 + 3. For example,
                        // vertex 2 uses bones bytes 8–11 and weights 8–11.
                        boneWeights[i] = new BoneWeight
                        {
                            boneIndex0 = bones[i * 4], boneIndex1 = bones[i * 4 + 1],
                            boneIndex2 = bones[i * 4 + 2], boneIndex3 = bones[i * 4 + 3],
                            weight0 = weights[i * 4], weight1 = weights[i * 4 + 1],
                            weight2 = weights[i * 4 + 2], weight3 = weights[i * 4 + 3]
                        };
                    }
                    var mesh = new Mesh { name = name + (body == 0 ? "_male" : "_female") };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.triangles = triangles;
                    mesh.boneWeights = boneWeights;
                    mesh.bindposes = bind;
                    mesh.RecalculateBounds();
                    if (body == 0)
                        result.Male = mesh;
                    else
                        result.Female = mesh;
                }

                // The ground mesh gets no bone weights or bind poses; it is drawn by a plain
                // MeshRenderer on the dropped item.
                Vector3[] groundVertices = ReadVectors();
                Vector3[] groundNormals = ReadVectors();
                var ground = new Mesh { name = name + "_ground" };
                ground.vertices = groundVertices;
                ground.normals = groundNormals;
                ground.uv = uv;
                ground.triangles = triangles;
                ground.RecalculateBounds();
                result.Ground = ground;
                return result;
            }
        }

        /// <summary>
        /// Copies the first MeshRenderer material under the HelmetLeather prefab whose shader is
        /// Custom/Creature, so the new material keeps that shader and its settings. It then
        /// overrides only the properties the shader declares. If no such material is found, it
        /// throws, which aborts the whole build.
        /// </summary>
        private static Material MakeWorn(ObjectDB db)
        {
            GameObject helmet = db.GetItemPrefab("HelmetLeather");
            Material creature = null;
            if (helmet != null)
                foreach (Renderer rn in helmet.GetComponentsInChildren<Renderer>(true))
                    if (rn is MeshRenderer && rn.sharedMaterial != null && rn.sharedMaterial.shader != null
                        && rn.sharedMaterial.shader.name == "Custom/Creature")
                    {
                        creature = rn.sharedMaterial;
                        break;
                    }
            if (creature == null)
                throw new Exception("no vanilla material to copy");
            var m = new Material(creature) { name = "IT_AmethystShadowplate_mat" };
            m.SetTexture("_MainTex", atlas);
            if (m.HasProperty("_BumpMap"))
                m.SetTexture("_BumpMap", Texture2D.normalTexture);
            if (m.HasProperty("_BumpScale"))
                m.SetFloat("_BumpScale", 1f);
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Glossiness"))
                m.SetFloat("_Glossiness", 0.08f);
            if (m.HasProperty("_GlossMapScale"))
                m.SetFloat("_GlossMapScale", 0.08f);
            if (m.HasProperty("_SmoothnessTextureChannel"))
                m.SetFloat("_SmoothnessTextureChannel", 0f);
            if (m.HasProperty("_MetalGloss"))
                m.SetFloat("_MetalGloss", 0f);
            if (m.HasProperty("_Metallic"))
                m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Cull"))
                m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_TwoSidedNormals"))
                m.SetFloat("_TwoSidedNormals", 1f);

            // Emission is optional: when the texture or the shader property is missing, only a
            // warning is logged and the material is still used.
            Texture2D glow = Bundle().LoadAsset<Texture2D>("am_emission");
            if (glow != null && m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", glow);
                if (m.HasProperty("_EmissionColor"))
                    m.SetColor("_EmissionColor", new Color(GlowStrength, GlowStrength, GlowStrength, 1f));
                // The keyword turns on the emission variant in shaders that define it; setting the
                // texture and color alone does not.
                m.EnableKeyword("_EMISSION");
            }
            else
            {
                Plugin.Log.LogWarning("Amethyst Shadowplate: no emission map in the bundle, or the shader has no _EmissionMap: nothing shines");
            }

            Plugin.Log.LogInfo("Amethyst Shadowplate material: " + creature.name + " shader " + m.shader.name + " queue " + m.renderQueue + " cull " + (m.HasProperty("_Cull") ? m.GetFloat("_Cull").ToString() : "-") + " keywords [" + string.Join(",", m.shaderKeywords) + "]");
            return m;
        }

        /// <summary>
        /// Adds an "attach_skin" child to root holding male and female SkinnedMeshRenderers that
        /// share the worn material, plus an AmGenderVariant that chooses between them. The holder
        /// is left inactive on the prefab.
        /// </summary>
        private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
        {
            GameObject holder = new GameObject("attach_skin");
            SkinnedMeshRenderer Make(string nm, Mesh mesh)
            {
                var go = new GameObject(nm);
                go.transform.SetParent(holder.transform, false);
                var r = go.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                r.sharedMaterial = worn;
                // Skinned bounds are updated every frame, so the renderers are not culled when
                // their stored mesh bounds are stale.
                r.updateWhenOffscreen = true;
                r.quality = SkinQuality.Bone4;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
                return r;
            }
            holder.transform.SetParent(root.transform, false);
            var v = holder.AddComponent<AmGenderVariant>();
            v.male = Make("male", meshes.Male);
            v.female = Make("female", meshes.Female);
            holder.SetActive(false);
            return holder;
        }

        /// <summary>
        /// Clones the vanilla prefab into the inactive container and rewrites its shared item data
        /// and visuals. The name and description use the language found at build time and are not
        /// updated if it changes later.
        /// </summary>
        private static GameObject Build(ObjectDB db, Item it, bool pl)
        {
            GameObject prefab = db.GetItemPrefab(it.Vanilla);
            if (prefab == null)
                throw new Exception("vanilla item " + it.Vanilla + " not found");
            GameObject go = UnityEngine.Object.Instantiate(prefab, container.transform);
            go.name = it.Id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
            sh.m_name = pl ? it.NamePl : it.NameEn;
            sh.m_description = pl ? it.DescPl : it.DescEn;
            sh.m_icons = new[] { LoadIcon(it.Icon) };
            SetPerks.Apply(sh, it.Id);
            // Points the drop prefab at the clone itself, so dropping the item spawns this prefab
            // and not the vanilla one.
            drop.m_itemData.m_dropPrefab = go;
            ItemMeshes meshes = ReadMeshes(it.Bin, it.Id);

            // Removes the vanilla visual children at once; a deferred Destroy would leave them to
            // be found by the MeshFilter search below and would leave a second "attach_skin" next
            // to the new one.
            foreach (string stale in new[] { "attach", "attach_skin", "collider" })
            {
                Transform t = go.transform.Find(stale);
                if (t != null)
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            SkinnedHolder(go, meshes);
            Transform ground = null;
            // The first MeshFilter in the hierarchy, inactive ones included, becomes the ground
            // visual. If there is none, a new "log" child with a filter and renderer is made.
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                ground = mf.transform;
                break;
            }
            if (ground == null)
            {
                var holder = new GameObject("log");
                holder.transform.SetParent(go.transform, false);
                holder.AddComponent<MeshFilter>();
                holder.AddComponent<MeshRenderer>();
                ground = holder.transform;
            }
            // Resets the transform so the ground mesh sits at the item's origin, whatever offset
            // the vanilla child had.
            ground.localPosition = Vector3.zero;
            ground.localRotation = Quaternion.identity;
            ground.localScale = Vector3.one;
            ground.GetComponent<MeshFilter>().sharedMesh = meshes.Ground;
            ground.GetComponent<MeshRenderer>().sharedMaterial = worn;
            // Keeps the prefab's layer unless it is 0, in which case the "item" layer is used; the
            // ground hierarchy and the root get the same layer.
            int itemLayer = go.layer == 0 ? LayerMask.NameToLayer("item") : go.layer;
            foreach (Transform t in ground.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = itemLayer;
            go.layer = itemLayer;

            // Legs and chest copy the equipped armor material with their own texture and clear its
            // bump and metal maps; the helmet keeps its material unchanged.
            if (it.Slot == "legs" && sh.m_armorMaterial != null)
            {
                var m = new Material(sh.m_armorMaterial) { name = "IT_AmethystShadowplate_legs" };
                m.SetTexture("_LegsTex", legsTex);
                m.SetTexture("_LegsBumpMap", null);
                m.SetTexture("_LegsMetal", null);
                sh.m_armorMaterial = m;
            }
            else if (it.Slot == "chest" && sh.m_armorMaterial != null)
            {
                var m = new Material(sh.m_armorMaterial) { name = "IT_AmethystShadowplate_chest" };
                m.SetTexture("_ChestTex", chestTex);
                m.SetTexture("_ChestBumpMap", null);
                m.SetTexture("_ChestMetal", null);
                sh.m_armorMaterial = m;
            }
            ArmorPresentation.Apply(go, ground, ArmorPresentation.GroundStyle.Leather);
            return go;
        }

        /// <summary>
        /// Returns early when a build has failed, all items exist, or the DB is null or not yet
        /// filled (HelmetLeather missing). The ?? loads and the ContainsKey skip make repeated
        /// calls reuse earlier assets and build only what is missing.
        /// </summary>
        private static void EnsureBuilt(ObjectDB db)
        {
            if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null)
                return;
            try
            {
                if (container == null)
                {
                    container = new GameObject("IT_AmethystShadowplateContainer");
                    // The container is deactivated before any clone is put under it, so the clones
                    // never become active in the hierarchy.
                    container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(container);
                }
                bind = bind ?? LoadBind();
                atlas = atlas ?? LoadTexture("am_atlas.png", true);
                legsTex = legsTex ?? LoadTexture("am_legs_tex.png", true);
                chestTex = chestTex ?? LoadTexture("am_chest_tex.png", true);
                worn = worn ?? MakeWorn(db);
                bool pl = Polish();
                foreach (Item it in Items)
                {
                    if (built.ContainsKey(it.Id))
                        continue;
                    GameObject go = Build(db, it, pl);
                    built[it.Id] = go;
                }
                Plugin.Log.LogInfo("Amethyst Shadowplate: built " + built.Count + " items");
            }
            catch (Exception e)
            {
                // Items built before the exception stay in built, but the flag stops RegisterIn
                // from adding them.
                failed = true;
                Plugin.Log.LogError("Amethyst Shadowplate build failed: " + e);
            }
        }

        /// <summary>
        /// Adds each built prefab and recipe that the DB does not already list, so repeated calls
        /// from Awake and CopyOtherDB add no duplicates. The non-public UpdateRegisters is called
        /// through Traverse, and only when something was added.
        /// </summary>
        private static void RegisterIn(ObjectDB db)
        {
            EnsureBuilt(db);
            if (failed || built.Count == 0)
                return;
            bool changed = false;
            foreach (KeyValuePair<string, GameObject> kv in built)
                if (!db.m_items.Contains(kv.Value))
                {
                    db.m_items.Add(kv.Value);
                    changed = true;
                }
            foreach (KeyValuePair<string, Recipe> kv in recipes)
                if (!db.m_recipes.Contains(kv.Value))
                {
                    db.m_recipes.Add(kv.Value);
                    changed = true;
                }
            if (changed)
                Traverse.Create(db).Method("UpdateRegisters").GetValue();
        }

        /// <summary>
        /// The postfix runs after ObjectDB.Awake, when the vanilla prefabs to clone are present.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try
                {
                    RegisterIn(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Amethyst Shadowplate registration: " + e);
                }
            }
        }

        /// <summary>
        /// CopyOtherDB gets the same registration after it runs.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                try
                {
                    RegisterIn(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Amethyst Shadowplate registration: " + e);
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// As a prefix, this puts the prefabs into m_prefabs before the scene's own Awake runs.
            /// </summary>
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    if (ObjectDB.instance != null)
                        EnsureBuilt(ObjectDB.instance);
                    foreach (KeyValuePair<string, GameObject> kv in built)
                        if (!__instance.m_prefabs.Contains(kv.Value))
                            __instance.m_prefabs.Add(kv.Value);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Amethyst Shadowplate scene registration: " + e);
                }
            }
        }
    }

    /// <summary>
    /// Shows the male or female skinned renderer according to the model index of the nearest parent
    /// VisEquipment. Index 0 shows male and any other index shows female. If there is no
    /// VisEquipment or the lookup throws, male is shown.
    /// </summary>
    internal sealed class AmGenderVariant : MonoBehaviour
    {
        public SkinnedMeshRenderer male;
        public SkinnedMeshRenderer female;
        private int tick;
        /// <summary>
        /// Starts at -1, so the first Apply always sets both renderers.
        /// </summary>
        private int shown = -1;

        private void Start()
        {
            Apply();
        }

        private void Update()
        {
            // Rechecks on every 45th frame, for example frames 45 and 90, instead of every frame.
            if (++tick % 45 == 0)
                Apply();
        }

        private void Apply()
        {
            int v = 0;
            try
            {
                VisEquipment ve = GetComponentInParent<VisEquipment>();
                if (ve != null)
                    v = ve.GetModelIndex();
            }
            catch
            {
                v = 0;
            }
            // Renderers are toggled only when the index changes.
            if (v == shown)
                return;
            shown = v;
            if (male != null)
                male.enabled = v == 0;
            if (female != null)
                female.enabled = v != 0;
        }
    }
}
