/*
 * Builds three custom armor items at runtime from assets in an external bundle and registers them
 * with the game's item database and network scene. Each item clones a vanilla prefab. It then
 * swaps in localized text and an icon, replaces the worn visuals with male and female skinned
 * meshes read from a binary file, and swaps the ground model. Shared assets (bind poses, textures,
 * the worn material) are loaded once and reused. EnsureBuilt does the lazy, once-only
 * construction, and Harmony patches on database and scene setup feed the results into both
 * registries. A per-instance component picks the gender mesh on the worn model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor;

// Mountain Fur gear: helm, jerkin and trousers.
internal static class MtGear
{
    /// <summary>
    /// Static description of one item: the vanilla prefab to clone, the slot that picks the
    /// armor-material branch in Build, the mesh and icon asset names, and English and Polish text.
    /// </summary>
    private sealed class Item
    {
        public string Id; public string Vanilla; public string Slot;
        public string Bin; public string Icon;
        public string NameEn, NamePl, DescEn, DescPl;
    }

    /// <summary>
    /// The order here is the build order, and Items.Length is how EnsureBuilt tells that every item
    /// is done.
    /// </summary>
    private static readonly Item[] Items = new[]
    {
        new Item { Id = "IT_MountainFurHelm", Vanilla = "HelmetLeather", Slot = "helmet",
                   Bin = "mt_helmet.bin", Icon = "mt_icon_helmet.png",
                   NameEn = "Mountain Fur Helm", NamePl = "Futrzany He\u0142m G\u00f3r",
                   DescEn = "A leather cap with an iron band and nose guard, lined with white fur.",
                   DescPl = "Sk\u00f3rzany he\u0142m z \u017celaznym pasem i nosalem, podbity bia\u0142ym futrem." },
        new Item { Id = "IT_MountainFurJerkin", Vanilla = "ArmorLeatherChest", Slot = "chest",
                   Bin = "mt_chest.bin", Icon = "mt_icon_chest.png",
                   NameEn = "Mountain Fur Jerkin", NamePl = "Futrzany Kaftan G\u00f3r",
                   DescEn = "A laced leather jerkin with black fur shoulders, a white fur collar and hem, a belt with pouches and fur-trimmed bracers.",
                   DescPl = "Sznurowany sk\u00f3rzany kaftan z czarnym futrem na ramionach, bia\u0142ym futrzanym ko\u0142nierzem i obszyciem, pasem z sakwami i karwaszami obszytymi futrem." },
        new Item { Id = "IT_MountainFurLegs", Vanilla = "ArmorLeatherLegs", Slot = "legs",
                   Bin = "mt_legs.bin", Icon = "mt_icon_legs.png",
                   NameEn = "Mountain Fur Trousers", NamePl = "Futrzane Spodnie G\u00f3r",
                   DescEn = "Brown trousers with fur patches and tall buckled fur-cuffed boots.",
                   DescPl = "Br\u0105zowe spodnie z futrzanymi \u0142atami i wysokie buty z klamrami i futrzanymi mankietami." }
    };

    /// <summary>
    /// Finished prefabs keyed by item Id; filled by EnsureBuilt and read by both registration
    /// paths.
    /// </summary>
    private static readonly Dictionary<string, GameObject> built = new();
    private static readonly Dictionary<string, Recipe> recipes = new();
    private static Harmony harmony;
    private static GameObject container;
    /// <summary>
    /// Bind poses shared by every skinned mesh; must be loaded before ReadMeshes runs, because each
    /// mesh takes this array as its bindposes.
    /// </summary>
    private static Matrix4x4[] bind;
    private static Texture2D atlas;
    private static Texture2D legsTex, chestTex;
    /// <summary>
    /// Material shared by the skinned worn meshes and the ground meshes; MakeWorn needs atlas
    /// already loaded.
    /// </summary>
    private static Material worn;
    /// <summary>
    /// Once set, EnsureBuilt stops trying for the rest of the session, and RegisterIn registers
    /// nothing.
    /// </summary>
    private static bool failed;
    private const string BundleName = "tdl_mountains";

    internal static void Start()
    {
    }

    internal static void Stop()
    {
        harmony?.UnpatchSelf();
    }

    private static AssetBundle Bundle()
    {
        return ExternalAssets.Bundle(BundleName);
    }

    /// <summary>
    /// Looks up a raw blob by the file name without its extension, so "mt_helmet.bin" is fetched as
    /// "mt_helmet". It throws if the blob is missing so that EnsureBuilt's catch marks the whole
    /// build as failed.
    /// </summary>
    private static byte[] Resource(string name)
    {
        var data = ExternalAssets.Blob(Bundle(), Path.GetFileNameWithoutExtension(name));
        if (data == null) throw new FileNotFoundException("missing " + name + " in the bundle " + BundleName);
        return data;
    }

    private static bool Polish()
    {
        try
        {
            // The instance is read as a public static property first and as a field second, so
            // either form is accepted. Any exception, or a missing instance or method, yields
            // false and English text.
            object instance = typeof(Localization).GetProperty("instance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null)
                ?? typeof(Localization).GetField("instance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
            var method = typeof(Localization).GetMethod("GetSelectedLanguage",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return instance != null && method != null
                && string.Equals(method.Invoke(instance, null) as string, "Polish", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static Texture2D LoadTexture(string file, bool compress)
    {
        var texture = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
        if (texture == null) throw new FileNotFoundException("missing texture " + file + " in the bundle " + BundleName);
        return texture;
    }

    /// <summary>
    /// Wraps the whole texture in a sprite with a centered pivot at 100 pixels per unit.
    /// </summary>
    private static Sprite LoadIcon(string file)
    {
        var texture = Bundle().LoadAsset<Texture2D>(Path.GetFileNameWithoutExtension(file));
        if (texture == null) throw new FileNotFoundException("missing icon " + file + " in the bundle " + BundleName);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
    }

    private static Matrix4x4[] LoadBind()
    {
        var data = Resource("mt_bindposes.bin");
        // Reads 53 matrices of 16 little-endian floats each, row by row. For example, bone 2, row
        // 1, column 3 is at byte (2*16 + 1*4 + 3)*4 = 156.
        var matrices = new Matrix4x4[53];
        for (var b = 0; b < 53; b++)
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    matrices[b][r, c] = BitConverter.ToSingle(data, (b * 16 + r * 4 + c) * 4);
        return matrices;
    }

    /// <summary>
    /// Parses one item's mesh file. After the "BFM1" tag come the vertex and triangle counts, UVs
    /// and triangle indices shared by all meshes, then two skinned variants (male first), then a
    /// ground pose. Each variant holds positions, normals, four bone-index bytes per vertex and
    /// four float weights per vertex. With 100 vertices, one variant block is 1200 + 1200 + 400 +
    /// 1600 = 4400 bytes. The fields must be read in exactly this order.
    /// </summary>
    private static ItemMeshes ReadMeshes(string bin, string name)
    {
        using var reader = new BinaryReader(new MemoryStream(Resource(bin)));
        if (new string(reader.ReadChars(4)) != "BFM1") throw new Exception("bad file " + bin);
        var vertexCount = reader.ReadInt32();
        var triangleCount = reader.ReadInt32();
        var uv = new Vector2[vertexCount];
        // The same uv and triangles arrays are given to all three meshes, so every pose must share
        // one vertex layout.
        for (var i = 0; i < vertexCount; i++) uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        var triangles = new int[triangleCount * 3];
        for (var i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
        var meshes = new ItemMeshes();
        for (var variant = 0; variant < 2; variant++)
        {
            var vertices = new Vector3[vertexCount];
            for (var i = 0; i < vertexCount; i++)
                vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var normals = new Vector3[vertexCount];
            for (var i = 0; i < vertexCount; i++)
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            // Bone indices are single bytes, so each vertex can reference bones 0 to 255.
            var bytes = reader.ReadBytes(vertexCount * 4);
            var weights = new float[vertexCount * 4];
            for (var i = 0; i < weights.Length; i++) weights[i] = reader.ReadSingle();
            var boneWeights = new BoneWeight[vertexCount];
            for (var i = 0; i < vertexCount; i++)
                boneWeights[i] = new BoneWeight
                {
                    boneIndex0 = bytes[i * 4], boneIndex1 = bytes[i * 4 + 1],
                    boneIndex2 = bytes[i * 4 + 2], boneIndex3 = bytes[i * 4 + 3],
                    weight0 = weights[i * 4], weight1 = weights[i * 4 + 1],
                    weight2 = weights[i * 4 + 2], weight3 = weights[i * 4 + 3]
                };
            var mesh = new Mesh
            {
                name = name + (variant == 0 ? "_male" : "_female"),
                vertices = vertices, normals = normals, uv = uv, triangles = triangles,
                boneWeights = boneWeights, bindposes = bind
            };
            mesh.RecalculateBounds();
            if (variant == 0) meshes.Male = mesh; else meshes.Female = mesh;
        }
        // The ground pose has positions and normals but no weights or bind poses, so it becomes a
        // plain static mesh for the dropped item.
        var groundVertices = new Vector3[vertexCount];
        for (var i = 0; i < vertexCount; i++)
            groundVertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        var groundNormals = new Vector3[vertexCount];
        for (var i = 0; i < vertexCount; i++)
            groundNormals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        var ground = new Mesh
        {
            name = name + "_ground",
            vertices = groundVertices, normals = groundNormals, uv = uv, triangles = triangles
        };
        ground.RecalculateBounds();
        meshes.Ground = ground;
        return meshes;
    }

    /// <summary>
    /// Copies the shader setup from a vanilla helmet renderer so the armor is lit like native gear,
    /// then overrides only the properties the copied shader exposes.
    /// </summary>
    private static Material MakeWorn(ObjectDB db)
    {
        var helmet = db.GetItemPrefab("HelmetLeather");
        Material source = null;
        // Takes the first MeshRenderer in the helmet prefab, inactive children included, whose
        // shared material uses the "Custom/Creature" shader.
        if (helmet != null)
            foreach (var renderer in helmet.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer && renderer.sharedMaterial != null
                    && renderer.sharedMaterial.shader != null
                    && renderer.sharedMaterial.shader.name == "Custom/Creature")
                { source = renderer.sharedMaterial; break; }
        if (source == null) throw new Exception("no vanilla material to copy");
        var material = new Material(source) { name = "IT_MountainFur_mat" };
        material.SetTexture("_MainTex", atlas);
        // A flat default normal map stands in for the vanilla bump texture, because that texture
        // would not match the new atlas layout.
        if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", Texture2D.normalTexture);
        if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 1.0f);
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.08f);
        if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", 0.08f);
        if (material.HasProperty("_SmoothnessTextureChannel")) material.SetFloat("_SmoothnessTextureChannel", 0f);
        if (material.HasProperty("_MetalGloss")) material.SetFloat("_MetalGloss", 0f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        // Unity's cull value 0 turns culling off, so both faces of the thin fur geometry are
        // drawn.
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
        if (material.HasProperty("_TwoSidedNormals")) material.SetFloat("_TwoSidedNormals", 1f);
        Plugin.Log.LogInfo("Mountain Fur material: " + source.name + " shader " + material.shader.name
            + " queue " + material.renderQueue + " cull " + (material.HasProperty("_Cull") ? material.GetFloat("_Cull").ToString() : "-")
            + " keywords [" + string.Join(",", material.shaderKeywords) + "]");
        return material;
    }

    /// <summary>
    /// Adds an "attach_skin" child holding one skinned renderer per gender. MtGenderVariant chooses
    /// between them at runtime.
    /// </summary>
    private static GameObject SkinnedHolder(GameObject root, ItemMeshes meshes)
    {
        var holder = new GameObject("attach_skin");
        SkinnedMeshRenderer Make(string nm, Mesh mesh)
        {
            var g = new GameObject(nm);
            g.transform.SetParent(holder.transform, false);
            var smr = g.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterial = worn;
            smr.updateWhenOffscreen = true;
            smr.quality = SkinQuality.Bone4;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            smr.receiveShadows = true;
            return smr;
        }
        holder.transform.SetParent(root.transform, false);
        var variant = holder.AddComponent<MtGenderVariant>();
        variant.male = Make("male", meshes.Male);
        variant.female = Make("female", meshes.Female);
        // The holder is left inactive on the template prefab.
        holder.SetActive(false);
        return holder;
    }

    /// <summary>
    /// Turns one Item into a finished, inactive prefab. The steps are: clone the vanilla item,
    /// rewrite its shared data, replace its visuals, fix its layers, and swap the slot's body
    /// texture material.
    /// </summary>
    private static GameObject Build(ObjectDB db, Item it, bool pl)
    {
        var vanilla = db.GetItemPrefab(it.Vanilla);
        if (vanilla == null) throw new Exception("vanilla item " + it.Vanilla + " not found");
        // Parenting to the inactive container keeps the clone inactive, so its components do not
        // start running as a live object.
        var prefab = UnityEngine.Object.Instantiate(vanilla, container.transform);
        prefab.name = it.Id;
        var itemDrop = prefab.GetComponent<ItemDrop>();
        var data = itemDrop.m_itemData;
        var shared = data.m_shared;
        shared.m_name = pl ? it.NamePl : it.NameEn;
        shared.m_description = pl ? it.DescPl : it.DescEn;
        shared.m_icons = new[] { LoadIcon(it.Icon) };
        // Perks are applied after the name and icons are set, on the same shared data object.
        SetPerks.Apply(shared, it.Id);
        // The drop prefab must point at the clone itself; otherwise dropping the item would spawn
        // the vanilla one.
        itemDrop.m_itemData.m_dropPrefab = prefab;
        var meshes = ReadMeshes(it.Bin, it.Id);
        // drop the vanilla equipment visuals
        foreach (var name in new[] { "attach", "attach_skin", "collider" })
        {
            var child = prefab.transform.Find(name);
            // DestroyImmediate removes the old children now. A deferred Destroy would leave them
            // in place, so the MeshFilter search below could pick up a vanilla mesh.
            if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        SkinnedHolder(prefab, meshes);
        Transform view = null;
        // The first remaining MeshFilter, if there is one, becomes the ground model. If none is
        // left, a new "log" child with a filter and renderer is created.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        { view = filter.transform; break; }
        if (view == null)
        {
            var made = new GameObject("log");
            made.transform.SetParent(prefab.transform, false);
            made.AddComponent<MeshFilter>(); made.AddComponent<MeshRenderer>();
            view = made.transform;
        }
        view.localPosition = Vector3.zero; view.localRotation = Quaternion.identity; view.localScale = Vector3.one;
        view.GetComponent<MeshFilter>().sharedMesh = meshes.Ground;
        view.GetComponent<MeshRenderer>().sharedMaterial = worn;
        var layer = prefab.layer;
        // A prefab left on layer 0 is moved to the "item" layer, and the same layer is pushed to
        // every transform under the ground view.
        if (layer == 0) layer = LayerMask.NameToLayer("item");
        foreach (var transform in view.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = layer;
        prefab.layer = layer;
        // Legs and chest replace only their body texture in a copy of the vanilla armor material
        // and clear its bump and metal maps. The helmet keeps its armor material unchanged.
        if (it.Slot == "legs" && shared.m_armorMaterial != null)
        {
            var legs = new Material(shared.m_armorMaterial) { name = "IT_MountainFur_legs" };
            legs.SetTexture("_LegsTex", legsTex);
            legs.SetTexture("_LegsBumpMap", null); legs.SetTexture("_LegsMetal", null);
            shared.m_armorMaterial = legs;
        }
        else if (it.Slot == "chest" && shared.m_armorMaterial != null)
        {
            var chest = new Material(shared.m_armorMaterial) { name = "IT_MountainFur_chest" };
            chest.SetTexture("_ChestTex", chestTex);
            chest.SetTexture("_ChestBumpMap", null); chest.SetTexture("_ChestMetal", null);
            shared.m_armorMaterial = chest;
        }
        ArmorPresentation.Apply(prefab, view, ArmorPresentation.GroundStyle.Leather);
        return prefab;
    }

    /// <summary>
    /// Builds what is still missing once the database has the vanilla helmet loaded; until then it
    /// simply returns, so calls made too early are harmless.
    /// </summary>
    private static void EnsureBuilt(ObjectDB db)
    {
        if (failed || built.Count == Items.Length || db == null || db.GetItemPrefab("HelmetLeather") == null) return;
        try
        {
            if (container == null)
            {
                container = new GameObject("IT_MountainFurContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }
            // Each shared asset is loaded only if still null. The order matters: bind is needed by
            // ReadMeshes, and atlas is needed by MakeWorn.
            bind = bind ?? LoadBind();
            atlas = atlas ?? LoadTexture("mt_atlas.png", true);
            legsTex = legsTex ?? LoadTexture("mt_legs_tex.png", true);
            chestTex = chestTex ?? LoadTexture("mt_chest_tex.png", true);
            worn = worn ?? MakeWorn(db);
            // The language is read once per build, so the item text follows the language chosen
            // when the prefabs are made.
            var pl = Polish();
            foreach (var it in Items)
            {
                // Items that already exist are skipped, so a call after a partial build does not
                // make duplicates.
                if (built.ContainsKey(it.Id)) continue;
                built[it.Id] = Build(db, it, pl);
            }
            Plugin.Log.LogInfo("Mountain Fur: built " + built.Count + " items");
        }
        catch (Exception e)
        {
            // Items built before the exception stay in built, but failed stops every later build
            // and registration.
            failed = true;
            Plugin.Log.LogError("Mountain Fur build failed: " + e);
        }
    }

    /// <summary>
    /// Adds built prefabs and entries of recipes to this database only when they are absent, so
    /// repeated calls on the same database add nothing twice.
    /// </summary>
    private static void RegisterIn(ObjectDB db)
    {
        EnsureBuilt(db);
        if (failed || built.Count == 0) return;
        var changed = false;
        foreach (var pair in built)
            if (!db.m_items.Contains(pair.Value)) { db.m_items.Add(pair.Value); changed = true; }
        foreach (var pair in recipes)
            if (!db.m_recipes.Contains(pair.Value)) { db.m_recipes.Add(pair.Value); changed = true; }
        // The database's internal lookup is rebuilt through reflection only if a list actually
        // grew.
        if (changed) Traverse.Create(db).Method("UpdateRegisters").GetValue();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class DbAwakePatch
    {
        /// <summary>
        /// Registration runs both when a database wakes and after it copies another. Errors are
        /// logged and not rethrown, so the patched method is not interrupted.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Mountain Fur registration: " + e); }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class DbCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            try { RegisterIn(__instance); } catch (Exception e) { Plugin.Log.LogError("Mountain Fur registration: " + e); }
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
                if (ObjectDB.instance != null) EnsureBuilt(ObjectDB.instance);
                foreach (var pair in built)
                    if (!__instance.m_prefabs.Contains(pair.Value)) __instance.m_prefabs.Add(pair.Value);
            }
            catch (Exception e) { Plugin.Log.LogError("Mountain Fur scene registration: " + e); }
        }
    }

    private sealed class ItemMeshes
    {
        public Mesh Male;
        public Mesh Female;
        public Mesh Ground;
    }
}

// shows the variant matching the wearer's gender once the wearer is known
internal sealed class MtGenderVariant : MonoBehaviour
{
    public SkinnedMeshRenderer male;
    public SkinnedMeshRenderer female;

    /// <summary>
    /// Starts at -1 so the first Apply always sets both renderers.
    /// </summary>
    private int shown = -1;
    private int tick;

    private void Start()
    {
        Apply();
    }

    private void Update()
    {
        // Checks only on every 45th frame, so a model change shows up within 45 frames.
        if (++tick % 45 != 0) return;
        Apply();
    }

    private void Apply()
    {
        // With no VisEquipment parent, or if the lookup throws, model 0 is used and the male mesh
        // shows. Any nonzero index shows the female mesh.
        var model = 0;
        try
        {
            var equipment = GetComponentInParent<VisEquipment>();
            if (equipment != null) model = equipment.GetModelIndex();
        }
        catch { model = 0; }
        // Renderers are toggled only when the model index changes.
        if (model == shown) return;
        shown = model;
        if (male != null) male.enabled = model == 0;
        if (female != null) female.enabled = model != 0;
    }
}
