/*
 * Builds the rowan content from stock game prefabs: a palette-coloured berry material, an edible
 * bunch item, one harvestable bush per entry in BushPrefabs and a cultivator sapling that grows
 * into those bushes. Register runs the steps in a fixed order, because each bush's Pickable needs
 * the item prefab and the sapling's Plant needs the finished bushes. Each bush copies the LOD
 * models of a small beech and adds a fruit mesh for every LOD level. MountFruit then splits the
 * beech triangles named in per-mesh mount data and snaps the matching fruit vertices onto those
 * points, so berries and branches share exact positions. Any exception stops registration and goes
 * to the error callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNia.Dungeons;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots;

/// <summary>Rowan bunch item, the harvestable rowan bushes and the sapling that grows into them.</summary>
internal static class Rowan
{
    internal const string ItemPrefab = "IT_RowanBunch";
    internal const string SaplingPrefab = "IT_RowanSapling";
    internal const string ItemName = "Rowan Bunch";
    internal const string BushName = "Rowan Bush";
    internal const string SaplingName = "Rowan Sapling";
    /// <summary>
    /// Kept parallel with BeechPrefabs and FruitMeshes: MakeBush uses index i to pick the beech,
    /// the prefab name and the fruit mesh prefix, so all three arrays need the same length.
    /// </summary>
    internal static readonly string[] BushPrefabs = { "IT_RowanBush1", "IT_RowanBush2" };
    private static readonly string[] BeechPrefabs = { "Beech_small1", "Beech_small2" };
    private static readonly string[] FruitMeshes =
    {
        "rowan_bush1",
        "rowan_bush2"
    };
    /// <summary>
    /// Order is item, bush, sapling; Descriptions holds the item text at index 0 and the sapling
    /// text at index 1.
    /// </summary>
    internal static readonly string[] Names = { Tr.N(ItemName), Tr.N(BushName), Tr.N(SaplingName) };
    internal static readonly string[] Descriptions =
    {
        Tr.N("A tight bunch of orange rowan berries."),
        Tr.N("Plant on cultivated ground. Grows into a rowan bush.")
    };
    /// <summary>
    /// Target horizontal extent of the dropped bunch model; MakeItem scales the mesh so its wider
    /// side in x or z matches this.
    /// </summary>
    private const float BunchWidth = 0.48f;

    /// <summary>
    /// Nothing is rethrown: the first failing step ends the sequence, and the exception text is
    /// passed to error with a prefix.
    /// </summary>
    internal static void Register(System.Action<string> error)
    {
        try
        {
            // The raspberry bush is the template for every bush, and the material of its
            // hide-when-picked mesh is the shader source for the item's material.
            GameObject rasp = Vanilla("RaspberryBush");
            GameObject fruit = Vanilla("Raspberry");
            GameObject[] beech = BeechPrefabs.Select(Vanilla).ToArray();
            var source = rasp.GetComponent<Pickable>().m_hideWhenPicked
                .GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            var material = FruitMaterial(source);
            // Only the item's material is touched here; each bush builds its own materials in
            // MakeBush.
            foreach (string property in new[] { "_SwayDistance", "_RippleDistance" })
                if (material.HasProperty(property)) material.SetFloat(property, 0);
            var item = MakeItem(fruit, material);
            var bushes = new GameObject[BushPrefabs.Length];
            for (int i = 0; i < BushPrefabs.Length; i++)
                bushes[i] = MakeBush(rasp, beech[i], item, i);
            MakeSapling(bushes);
            RootsModule.Log("Rowan registered: " + ItemPrefab + ", " + string.Join(", ", BushPrefabs)
                + " and " + SaplingPrefab + ".");
        }
        catch (System.Exception e) { error("Rowan registration failed: " + e); }
    }

    /// <summary>
    /// Throwing instead of returning null lets a missing stock prefab end Register through its
    /// catch.
    /// </summary>
    private static GameObject Vanilla(string name) => PrefabManager.Instance.GetPrefab(name)
        ?? throw new System.InvalidOperationException("Missing prefab " + name);

    /// <summary>A copy of the stock berry material with the rowan palette and no normal, gloss or emission maps.</summary>
    private static Material FruitMaterial(Material template)
    {
        // The texture comes from WildKit's cache, so every material made here shares one texture
        // instance, while each call still returns a new material.
        var texture = WildKit.Texture("rowan_palette.png");
        if (!texture) throw new System.InvalidOperationException("Missing rowan palette");
        var material = new Material(template) { name = "IT Rowan" };
        material.mainTexture = texture;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        foreach (string property in new[] { "_Color", "_BaseColor" })
            if (material.HasProperty(property)) material.SetColor(property, Color.white);
        foreach (string property in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            if (material.HasProperty(property)) material.SetTexture(property, null);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        // The keywords are disabled as well, so the shader variant does not sample the maps
        // cleared above.
        foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
            material.DisableKeyword(keyword);
        foreach (string property in new[] { "_Glossiness", "_Metallic" })
            if (material.HasProperty(property)) material.SetFloat(property, 0);
        return material;
    }

    /// <summary>The harvested bunch: an edible copy of the raspberry item with its own model and icon.</summary>
    private static GameObject MakeItem(GameObject template, Material material)
    {
        var prefab = RootsModule.Clone(ItemPrefab, template);
        var item = prefab.GetComponent<ItemDrop>();
        // WildKit.Copy is shallow, so reference fields stay shared with the raspberry's data; that
        // is why m_icons gets a new array below instead of being edited.
        var shared = WildKit.Copy(item.m_itemData.m_shared);
        var icon = WildKit.Icon("rowan_icon.png");
        if (!icon) throw new System.InvalidOperationException("Missing rowan icon");
        shared.m_name = ItemName;
        shared.m_description = Tr.T(Descriptions[0]);
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_food = 20;
        shared.m_foodStamina = 20;
        shared.m_foodEitr = 15;
        shared.m_consumeStatusEffect = null;
        shared.m_icons = new[] { icon };
        ItemKit.Apply(shared, ItemPrefab, ItemRole.Loot);
        // A new ItemData points the drop at the copied shared data and at this prefab, not at the
        // raspberry.
        item.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab };

        ClearRenderers(prefab);
        var attach = prefab.transform.Find("attach");
        if (attach) { attach.localPosition = Vector3.zero; attach.localScale = Vector3.one; }
        var bunch = AddMesh(attach ? attach : prefab.transform, "rowan_bunch", material);
        var bounds = bunch.GetComponent<MeshFilter>().sharedMesh.bounds;
        // Example: mesh bounds of 0.8 in x and 0.6 in z give scale 0.48 / 0.8 = 0.6.
        float scale = BunchWidth / Mathf.Max(bounds.size.x, bounds.size.z);
        bunch.transform.localScale = Vector3.one * scale;
        // Centres the mesh horizontally and puts its lowest point on the parent's origin; the
        // offset is multiplied by scale because it is applied after scaling. With centre x 0.1,
        // min y -0.2 and scale 0.6, x becomes -0.06 and y 0.12.
        bunch.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale;

        var collider = prefab.GetComponentInChildren<BoxCollider>(true);
        if (collider)
        {
            // Fits the template's box collider to the bunch bounds by going through world space
            // into the collider's own local space, so the scaling and offset above are accounted
            // for.
            collider.center = collider.transform.InverseTransformPoint(
                bunch.transform.TransformPoint(bounds.center));
            collider.size = collider.transform.InverseTransformVector(
                bunch.transform.TransformVector(bounds.size));
        }
        // A rejected item throws, which Register reports and which stops the bushes and sapling
        // from being built.
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            throw new System.InvalidOperationException("Item registration rejected: " + ItemPrefab);
        return prefab;
    }

    /// <summary>The vanilla beech sapling, planted on cultivated ground and growing into a rowan bush.</summary>
    private static void MakeSapling(GameObject[] bushes)
    {
        var prefab = RootsModule.Clone(SaplingPrefab, Vanilla("Beech_Sapling"));
        var growth = prefab.GetComponent<Plant>();
        growth.m_name = SaplingName;
        // Minimum and maximum grow time are set equal, so every sapling takes the same time.
        growth.m_growTime = growth.m_growTimeMax = 4500;
        // The grown bush is chosen from these prefabs, so all bush variants made by Register can
        // appear.
        growth.m_grownPrefabs = bushes;
        growth.m_minScale = growth.m_maxScale = 1;
        growth.m_growRadius = 0.75f;
        growth.m_needCultivatedGround = true;
        growth.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
        // A sapling in a spot where it cannot grow stays in place instead of being removed.
        growth.m_destroyIfCantGrow = false;
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = SaplingName;
        piece.m_cultivatedGroundOnly = true;
        piece.m_spaceRequirement = 0.75f;
        var config = new PieceConfig
        {
            Name = SaplingName,
            Description = Tr.T(Descriptions[1]),
            PieceTable = "Cultivator",
            Category = "Misc",
            Requirements = new[]
            {
                new RequirementConfig(ItemPrefab, 3, 0, true),
                new RequirementConfig("BeechSeeds", 1, 0, true)
            }
        };
        if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config)))
            throw new System.InvalidOperationException("Piece registration rejected: " + SaplingPrefab);
    }

    /// <summary>
    /// One farmed bush using the stock small beeches. Each LOD slot of the beech gets a copy of its
    /// model with the fruit mesh for that slot mounted on its branches.
    /// </summary>
    private static GameObject MakeBush(GameObject template, GameObject beech, GameObject item, int variant)
    {
        var bush = RootsModule.Clone(BushPrefabs[variant], template);
        var pickable = bush.GetComponent<Pickable>();
        // Destroyed immediately, before ClearRenderers, so the raspberries vanish from the clone
        // and later lookups in the same frame do not find them.
        Object.DestroyImmediate(pickable.m_hideWhenPicked);
        ClearRenderers(bush);
        // Removes the raspberry's destruction drops, so destroying a bush gives no items.
        foreach (DropOnDestroyed drop in bush.GetComponentsInChildren<DropOnDestroyed>(true))
            Object.DestroyImmediate(drop);
        // Holds all berry renderers; it becomes m_hideWhenPicked below, so picking hides only the
        // berries and leaves the beech model visible.
        var fruit = new GameObject("Rowan fruit");
        fruit.transform.SetParent(bush.transform, false);

        // Works only because ClearRenderers has already destroyed the template's LODGroup with
        // DestroyImmediate; Unity allows one LODGroup per object.
        var group = bush.AddComponent<LODGroup>();
        var source = beech.GetComponent<LODGroup>();
        group.fadeMode = source.fadeMode;
        group.animateCrossFading = source.animateCrossFading;
        group.size = source.size;
        group.localReferencePoint = source.localReferencePoint;
        var lods = source.GetLODs();
        for (int i = 0; i < lods.Length; i++)
        {
            var lod = lods[i];
            // Single throws unless the beech LOD has exactly one MeshRenderer, which ends
            // registration.
            var tree = lod.renderers.OfType<MeshRenderer>().Single();
            var copy = CopyBeechRenderer(tree, bush.transform);
            // Example: variant 0, LOD 1 gives "rowan_bush1_lod1", which names both the fruit mesh
            // and its mount data.
            string meshName = FruitMeshes[variant] + "_lod" + i;
            var material = FruitMaterial(tree.sharedMaterials[0]);
            material.SetFloat("_AddSnow", 0);
            var berries = AddMesh(fruit.transform, meshName, material);
            // The berries get the beech's local transform so fruit and branch meshes share one
            // space, which MountFruit's position check relies on.
            CopyLocalTransform(tree.transform, berries.transform);
            var target = copy.GetComponent<MeshFilter>();
            var mesh = berries.GetComponent<MeshFilter>().sharedMesh;
            // The copy gets a new mesh, so the stock beech mesh stays unchanged, while the fruit
            // mesh is edited in place.
            target.sharedMesh = MountFruit(target.sharedMesh, mesh, meshName);

            // Branch copy and berries live in the same LOD slot, so both switch detail levels
            // together.
            lod.renderers = new Renderer[] { copy, berries };
            lods[i] = lod;
        }
        group.SetLODs(lods);
        // The reach capsule is sized from the highest-detail branch copy.
        AddReach(bush, lods[0].renderers[0]);

        pickable.m_itemPrefab = item;
        pickable.m_hideWhenPicked = fruit;
        pickable.m_overrideName = BushName;
        // Exactly one bunch per pick, with no scaling, skill gain, level bonus or extra drops.
        pickable.m_minAmountScaled = pickable.m_amount = 1;
        pickable.m_dontScale = true;
        pickable.m_harvestable = false;
        pickable.m_pickRaiseSkill = Skills.SkillType.None;
        pickable.m_maxLevelBonusChance = 0;
        pickable.m_extraDrops = new DropTable();
        pickable.m_defaultPicked = false;
        pickable.m_defaultEnabled = true;

        // The bush is added as a plain prefab, which lets the sapling spawn it when it finishes
        // growing.
        PrefabManager.Instance.AddPrefab(new CustomPrefab(bush, false));
        return bush;
    }

    /// <summary>A trigger capsule on the item layer around the tree, so the bush can be picked.</summary>
    private static void AddReach(GameObject bush, Renderer tree)
    {
        // Converts the mesh bounds through the renderer's local position, rotation and scale into
        // bush space. Example: bounds centre (0,2,0), size (3,4,3) and scale 1.5 give centre y 3,
        // height 6 and radius 2.25.
        var bounds = tree.GetComponent<MeshFilter>().sharedMesh.bounds;
        var transform = tree.transform;
        var center = transform.localPosition + transform.localRotation
            * Vector3.Scale(bounds.center, transform.localScale);
        var size = Vector3.Scale(bounds.size, transform.localScale);
        var reach = new GameObject("Rowan reach") { layer = LayerMask.NameToLayer("item") };
        reach.transform.SetParent(bush.transform, false);
        var capsule = reach.AddComponent<CapsuleCollider>();
        capsule.center = center;
        capsule.height = Mathf.Abs(size.y);
        // The radius covers the wider horizontal side; rotation is applied to the centre only, not
        // to the size.
        capsule.radius = Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.z)) * 0.5f;
        capsule.isTrigger = true;
    }

    /// <summary>
    /// Strips LOD groups, renderers and filters from the object and every child, including inactive
    /// ones, at once, so new ones can be added in the same frame.
    /// </summary>
    private static void ClearRenderers(GameObject obj)
    {
        foreach (LODGroup group in obj.GetComponentsInChildren<LODGroup>(true))
            Object.DestroyImmediate(group);
        foreach (MeshRenderer renderer in obj.GetComponentsInChildren<MeshRenderer>(true))
            Object.DestroyImmediate(renderer);
        foreach (MeshFilter filter in obj.GetComponentsInChildren<MeshFilter>(true))
            Object.DestroyImmediate(filter);
    }

    /// <summary>
    /// The child takes the parent's layer; the mesh from ObriNia.Dungeons.Models is assigned
    /// directly, so MountFruit edits that same mesh.
    /// </summary>
    private static MeshRenderer AddMesh(Transform parent, string name, Material material)
    {
        var mesh = ObriNia.Dungeons.Models.Mesh(name);
        if (!mesh) throw new System.InvalidOperationException("Missing mesh " + name);
        var child = new GameObject(name) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    /// <summary>A copy of a beech renderer with its mesh, materials and shadow settings.</summary>
    private static Renderer CopyBeechRenderer(MeshRenderer source, Transform parent)
    {
        // The copy keeps the source name, layer and local transform; its mesh starts as the stock
        // beech mesh until MakeBush replaces it.
        var child = new GameObject(source.name) { layer = source.gameObject.layer };
        var transform = child.transform;
        transform.SetParent(parent, false);
        CopyLocalTransform(source.transform, transform);
        child.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
        var renderer = (Renderer)child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = source.sharedMaterials;
        renderer.shadowCastingMode = source.shadowCastingMode;
        renderer.receiveShadows = source.receiveShadows;
        return renderer;
    }

    private static void CopyLocalTransform(Transform source, Transform target)
    {
        target.localPosition = source.localPosition;
        target.localRotation = source.localRotation;
        target.localScale = source.localScale;
    }

    /// <summary>
    /// Splits each beech triangle named in the mount data at a weighted point and moves the matching
    /// fruit vertex onto that point, so the fruit ends flush with the branch.
    /// </summary>
    private static Mesh MountFruit(Mesh source, Mesh fruit, string meshName)
    {
        // Only submesh 0 is split; the mount entries index triangles in this list.
        var triangles = source.GetTriangles(0);
        var vertices = new List<Vector3>(source.vertices);
        var normals = new List<Vector3>(source.normals);
        var tangents = new List<Vector4>(source.tangents);
        var uv = new List<Vector2>(source.uv);
        var petalVertices = fruit.vertices;
        var petalNormals = fruit.normals;
        // The fruit's own tangents are not kept; every fruit vertex starts with this default
        // unless a mount entry overwrites it.
        var petalTangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), fruit.vertexCount).ToArray();
        byte[] bytes = ObriNia.Dungeons.Models.Raw(meshName + ".mounts")
            ?? throw new System.InvalidOperationException("Missing branch attachment data " + meshName);

        // Dictionary.Add throws if the data names one triangle twice, so each triangle is split at
        // most once.
        var additions = new Dictionary<int, int>(); // original triangle start -> added vertex
        using (var reader = new BinaryReader(new MemoryStream(bytes)))
        {
            // Layout: an int32 count, then per entry an int32 triangle number, three float weights
            // and an int32 fruit vertex index.
            int count = reader.ReadInt32();
            for (int n = 0; n < count; n++)
            {
                // Example: triangle 5 starts at index 15 in the triangle list.
                int corner = 3 * reader.ReadInt32();
                int a = triangles[corner], b = triangles[corner + 1], c = triangles[corner + 2];
                float wa = reader.ReadSingle(), wb = reader.ReadSingle(), wc = reader.ReadSingle();
                int target = reader.ReadInt32();
                var position = vertices[a] * wa + vertices[b] * wb + vertices[c] * wc;
                // A squared distance of 0.000001 allows about 0.001 units between the weighted
                // beech point and the fruit vertex; anything farther means the beech geometry
                // differs and stops registration.
                if ((position - petalVertices[target]).sqrMagnitude > 0.000001f)
                    throw new System.InvalidOperationException("Beech branch geometry does not match " + meshName);
                var normal = (normals[a] * wa + normals[b] * wb + normals[c] * wc).normalized;
                var tangent = tangents[a] * wa + tangents[b] * wb + tangents[c] * wc;
                // The new vertex index is the current vertex count, so with 1000 vertices it gets
                // index 1000.
                additions.Add(corner, vertices.Count);
                vertices.Add(position);
                normals.Add(normal);
                tangents.Add(tangent);
                uv.Add(uv[a] * wa + uv[b] * wb + uv[c] * wc);
                // The fruit vertex takes the exact position, normal and tangent of the new branch
                // vertex, so the two meshes meet without a gap or shading seam.
                petalVertices[target] = position;
                petalNormals[target] = normal;
                petalTangents[target] = tangent;
            }
        }

        // Each split triangle turns 3 indices into 9, so capacity grows by 6 per addition.
        var indices = new List<int>(triangles.Length + additions.Count * 6);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            // The split keeps winding order: the triangle becomes three triangles fanned around
            // the new vertex.
            if (additions.TryGetValue(i, out int ab))
                indices.AddRange(new[] { a, b, ab, b, c, ab, c, a, ab });
            else
                indices.AddRange(new[] { a, b, c });
        }
        var mesh = new Mesh { name = meshName + " beech", subMeshCount = source.subMeshCount };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(indices, 0);
        // Any other submeshes are copied unchanged.
        for (int i = 1; i < source.subMeshCount; i++) mesh.SetTriangles(source.GetTriangles(i), i);
        // The old bounds still hold, since every added vertex lies inside an existing triangle.
        mesh.bounds = source.bounds;
        fruit.vertices = petalVertices;
        fruit.normals = petalNormals;
        fruit.tangents = petalTangents;
        return mesh;
    }
}
