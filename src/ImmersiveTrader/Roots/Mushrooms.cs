/*
 * Builds two glowing mushrooms out of the game's own mushroom prefabs and the mod's model, icon
 * and textures. For each variant it makes a food item, a pickable plant with a light and tinted
 * mist, a stump that regrows into the plant, a Cultivator piece that places the plant, and a wild
 * copy. Register runs the steps per variant in a fixed order, because each step uses objects the
 * earlier ones produced. Split divides the model mesh by triangle height into a stump, whose open
 * top it closes, and a cap.
 */
using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static ImmersiveTrader.ItemRole;

namespace ImmersiveTrader.Roots;

/// <summary>
/// Two glowing mushrooms, each with a pickable plant, a regrowing stump, a cultivator piece and a wild variant.
/// </summary>
internal static class Mushrooms
{
    /// <summary>
    /// PlantScale is shared by the plant's cap and stump objects and by every stump growth stage,
    /// so the two halves of the mesh line up wherever they appear. StumpHeight is the fraction of
    /// the mesh height where Split cuts: a mesh spanning y 0 to 0.4 is cut at 0.1.
    /// </summary>
    private const float PlantScale = 0.7f, ItemScale = 0.5f, StumpHeight = 0.25f;
    /// <summary>
    /// Scale of the cloned mist effect, alpha of its tint, and particles emitted per second.
    /// </summary>
    private const float MistScale = 0.15f, MistAlpha = 0.35f, MistRate = 2f;
    private const int MistParticles = 12;
    /// <summary>
    /// Number of mushroom items the Cultivator piece requires, and also the amount listed as
    /// recoverable resources on the stump.
    /// </summary>
    private const int StumpCost = 3;

    /// <summary>
    /// Definition of one mushroom; every prefab id and asset file name is derived from Suffix.
    /// </summary>
    internal sealed class Variant
    {
        internal readonly string Suffix, Asset, BaseItem, BasePlant, Name;
        internal readonly Color Glow;
        internal readonly float Health, Stamina, Eitr;

        internal Variant(string suffix, string baseItem, string basePlant, string name,
                         Color glow, float health, float stamina, float eitr)
        {
            Health = health;
            Stamina = stamina;
            Eitr = eitr;
            Suffix = suffix;
            // "Blue" gives "mushroom_blue", the prefix for the mesh, the icon and both textures.
            Asset = "mushroom_" + suffix.ToLowerInvariant();
            BaseItem = baseItem;
            BasePlant = basePlant;
            Name = name;
            Glow = glow;
        }

        /// <summary>
        /// With suffix "Blue" these give "IT_MushroomBlue", "IT_Pickable_MushroomBlue",
        /// "IT_MushroomStumpBlue", "IT_PlantedMushroomBlue" and "IT_WildMushroomBlue".
        /// </summary>
        internal string ItemId => "IT_Mushroom" + Suffix;
        internal string PlantId => "IT_Pickable_Mushroom" + Suffix;
        internal string StumpId => "IT_MushroomStump" + Suffix;
        internal string PlantedId => "IT_PlantedMushroom" + Suffix;
        internal string WildId => "IT_WildMushroom" + Suffix;
        internal string StumpName => Name + " stump";
    }

    /// <summary>
    /// Arguments in order: suffix, game item prefab, game pickable prefab, display name, glow
    /// colour, then health, stamina and eitr food values.
    /// </summary>
    internal static readonly Variant[] Variants =
    {
        new("Blue", "Mushroom", "Pickable_Mushroom", "Stropharia aeruginosa", new(0.6f, 0.25f, 1f), 20f, 23f, 18f),
        new("Green", "MushroomYellow", "Pickable_Mushroom_yellow", "Gliophorus psittacinus", new(0.4f, 1f, 0.2f), 22f, 22f, 22f)
    };

    /// <summary>
    /// The same strings as the variants' Name and StumpName values, in variant order.
    /// </summary>
    internal static readonly string[] Names =
    {
        Tr.N("Stropharia aeruginosa"), Tr.N("Gliophorus psittacinus"),
        Tr.N("Stropharia aeruginosa stump"), Tr.N("Gliophorus psittacinus stump")
    };
    /// <summary>
    /// Index 0 is the item description and index 1 the Cultivator piece description.
    /// </summary>
    internal static readonly string[] Descriptions =
    {
        Tr.N("A softly glowing mushroom."),
        Tr.N("Plant on cultivated ground. The mushroom grows back from the stump.")
    };

    internal static void Register(Action<string> error)
    {
        foreach (Variant def in Variants)
        {
            // A failure in one variant goes to the error callback with its item id, and the loop
            // still moves on to the next variant.
            try
            {
                PrefabManager prefabs = PrefabManager.Instance;
                GameObject plant = prefabs.GetPrefab(def.BasePlant);
                GameObject item = prefabs.GetPrefab(def.BaseItem);
                // Unity's object test is false for both null and destroyed objects.
                if (!plant || !item)
                {
                    throw new InvalidOperationException("Missing game mushroom prefab");
                }

                Mesh whole = ObriNia.Dungeons.Models.Mesh(def.Asset);
                Sprite icon = WildKit.Icon(def.Asset + "_icon.png");
                if (!whole || !icon)
                {
                    throw new InvalidOperationException("Missing mushroom model or icon");
                }

                // The item's existing renderer, found even if inactive, supplies the shader and
                // settings for the new material.
                MeshRenderer attach = item.transform.Find("attach").GetComponentInChildren<MeshRenderer>(true);
                Material material = MaterialFor(attach.sharedMaterial, def);
                Split(whole, out Mesh stump, out Mesh cap);
                // The order matters: the plant drops the item, the stump grows into the plant and
                // reads its respawn time, and the piece and wild copy are both cloned from the
                // finished plant.
                GameObject newItem = RegisterItem(def, item, whole, material, icon);
                GameObject newPlant = RegisterPlant(def, plant, newItem, whole, stump, cap, material);
                RegisterStump(def, newPlant, newItem, stump, material);
                RegisterPlanting(def, newPlant, icon);
                RegisterWild(def, newPlant);
                RootsModule.Log("Registered " + def.PlantId + ", " + def.PlantedId + ", " +
                                def.StumpId + ", " + def.WildId + " and " + def.ItemId + ".");
            }
            catch (Exception ex)
            {
                error("Failed to register " + def.ItemId + ": " + ex);
            }
        }
    }

    /// <summary>
    /// Returns a new material based on the template, with this variant's colour texture and an
    /// emission map lit by a dimmed copy of the glow colour.
    /// </summary>
    private static Material MaterialFor(Material template, Variant def)
    {
        Texture2D color = WildKit.Texture(def.Asset + "_color.png", false);
        Texture2D emission = WildKit.Texture(def.Asset + "_emission.png", true);
        if (!color || !emission)
        {
            throw new InvalidOperationException("Missing mushroom textures");
        }

        var material = new Material(template)
        {
            name = def.Name,
            color = Color.white,
            mainTexture = color,
            mainTextureScale = Vector2.one,
            mainTextureOffset = Vector2.zero
        };
        // The template's normal map is removed and its keyword disabled, leaving the colour and
        // emission textures as the only maps.
        material.SetTexture("_BumpMap", null);
        material.DisableKeyword("_NORMALMAP");
        material.SetFloat("_Glossiness", 0.12f);
        material.SetTexture("_EmissionMap", emission);
        // For Blue the emission colour is (0.6, 0.25, 1) × 0.65 = (0.39, 0.1625, 0.65).
        material.SetColor("_EmissionColor", def.Glow * 0.65f);
        material.EnableKeyword("_EMISSION");
        // Keeps the emission out of global illumination, so it lights only the surface itself.
        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return material;
    }

    private static GameObject RegisterItem(Variant def, GameObject template, Mesh mesh,
                                           Material material, Sprite icon)
    {
        GameObject item = RootsModule.Clone(def.ItemId, template);
        ItemDrop drop = item.GetComponent<ItemDrop>();
        // All item fields are set on the shared data that WildKit.Copy returns, and that object is
        // then placed in a fresh ItemData.
        ItemDrop.ItemData.SharedData shared = WildKit.Copy(drop.m_itemData.m_shared);
        shared.m_name = def.Name;
        shared.m_description = Tr.T(Descriptions[0]);
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_food = def.Health;
        shared.m_foodStamina = def.Stamina;
        shared.m_foodEitr = def.Eitr;
        // With the consume effect cleared, eating gives only the food values; Blue gives 20
        // health, 23 stamina and 18 eitr.
        shared.m_consumeStatusEffect = null;
        shared.m_icons = new[] { icon };
        ItemKit.Apply(shared, def.ItemId, Loot);
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = item };

        Transform attach = item.transform.Find("attach");
        // The attach transform is reset first, so collider bounds are taken from the unscaled
        // mesh; scaling attach afterwards shrinks the mesh and its colliders together.
        attach.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        attach.localScale = Vector3.one;
        foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
        {
            ReplaceMesh(filter, mesh, material);
            if (filter.TryGetComponent(out BoxCollider collider))
            {
                collider.center = mesh.bounds.center;
                collider.size = mesh.bounds.size;
            }
        }

        attach.localScale = Vector3.one * ItemScale;
        // Lights are disabled only on the dropped item; the plant gets its own light in
        // RegisterPlant.
        foreach (Light light in item.GetComponentsInChildren<Light>(true))
        {
            light.enabled = false;
        }

        // A rejected item throws, and Register reports the failure.
        if (!ItemManager.Instance.AddItem(new CustomItem(item, false)))
        {
            throw new InvalidOperationException("Jotunn rejected " + def.ItemId);
        }

        return item;
    }

    /// <summary>
    /// Only the cap goes into the pickable's m_hideWhenPicked cluster, while the new Stump object
    /// sits on the plant root outside that cluster.
    /// </summary>
    private static GameObject RegisterPlant(Variant def, GameObject template, GameObject item, Mesh mesh,
                                            Mesh stump, Mesh cap, Material material)
    {
        GameObject plant = RootsModule.Clone(def.PlantId, template);
        Pickable pickable = plant.GetComponent<Pickable>();
        GameObject cluster = pickable.m_hideWhenPicked;
        MeshFilter capFilter = cluster.GetComponentInChildren<MeshFilter>(true);
        ReplaceMesh(capFilter, cap, material);
        // The collider covers the whole mushroom rather than just the cap: with extents (0.2, 0.5,
        // 0.15) the radius is 0.2.
        if (capFilter.TryGetComponent(out SphereCollider collider))
        {
            collider.center = mesh.bounds.center;
            collider.radius = Mathf.Max(mesh.bounds.extents.x, mesh.bounds.extents.z);
        }

        var stumpObject = new GameObject("Stump") { layer = cluster.layer };
        stumpObject.transform.SetParent(plant.transform, false);
        stumpObject.AddComponent<MeshFilter>().sharedMesh = stump;
        stumpObject.AddComponent<MeshRenderer>().sharedMaterial = material;

        // Both halves use the same scale because they keep the coordinates of the original mesh.
        stumpObject.transform.localScale = Vector3.one * PlantScale;
        cluster.transform.localScale = Vector3.one * PlantScale;

        pickable.m_itemPrefab = item;
        pickable.m_overrideName = def.Name;
        // Each pick yields exactly one item, with no world-level scaling and no extra drops.
        pickable.m_amount = pickable.m_minAmountScaled = 1;
        pickable.m_dontScale = true;
        pickable.m_extraDrops = new DropTable();

        // An existing light in the cluster is reused; otherwise a new one is created under the
        // cluster.
        Light light = cluster.GetComponentInChildren<Light>(true);
        if (!light)
        {
            var lightObject = new GameObject("Mushroom glow") { layer = cluster.layer };
            lightObject.transform.SetParent(cluster.transform, false);
            light = lightObject.AddComponent<Light>();
        }

        // Set in the cluster's unscaled space: a mesh top at y 0.4 gives 0.292, which the
        // cluster's 0.7 scale brings to about 0.2.
        light.transform.localPosition = new Vector3(0f, mesh.bounds.max.y * 0.73f, 0f);
        light.type = LightType.Point;
        light.color = def.Glow;
        light.intensity = 2.5f;
        light.range = 1.5f;
        light.shadows = LightShadows.None;

        AddMist(cluster.transform, def.Glow);
        // The result of AddPrefab is not checked, unlike AddItem and AddPiece.
        PrefabManager.Instance.AddPrefab(new CustomPrefab(plant, false));
        return plant;
    }

    /// <summary>
    /// A wild copy of the plant that does not respawn.
    /// </summary>
    private static void RegisterWild(Variant def, GameObject plant)
    {
        // Cloning the finished plant carries over its cap, stump, light and mist.
        GameObject wild = RootsModule.Clone(def.WildId, plant);
        Pickable pickable = wild.GetComponent<Pickable>();
        pickable.m_respawnTimeMinutes = 0;
        pickable.m_hideWhenPicked = null;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(wild, false));
    }

    /// <summary>
    /// Spores drifting off the cap, from the game's swamp mist effect, tinted to the mushroom.
    /// </summary>
    private static void AddMist(Transform parent, Color color)
    {
        // A missing effect is only logged, and the plant is registered without mist.
        GameObject mist = PrefabManager.Instance.GetPrefab("vfx_swamp_mist");
        if (!mist)
        {
            RootsModule.Log("Mushroom mist: the game's vfx_swamp_mist is missing.");
            return;
        }

        GameObject clone = UnityEngine.Object.Instantiate(mist, parent);
        clone.name = "Mushroom mist";
        // The clone lives inside the plant prefab, so its own network view is removed.
        // DestroyImmediate removes it at once instead of waiting for the end of the frame.
        ZNetView self = clone.GetComponent<ZNetView>();
        if (self)
        {
            UnityEngine.Object.DestroyImmediate(self);
        }

        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one * MistScale;
        foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new Color(color.r, color.g, color.b, MistAlpha);
            main.maxParticles = MistParticles;
            // Hierarchy scaling makes the particles follow the parent scales, MistScale and
            // PlantScale, instead of keeping the effect's full size.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = MistRate;
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            if (renderer && renderer.sharedMaterial && renderer.sharedMaterial.HasProperty("_CamFadeDistance"))
            {
                // The material is copied first, so the game's own mist effect is left unchanged.
                // Only the first component of _CamFadeDistance is set to zero; the other three are
                // kept.
                var material = new Material(renderer.sharedMaterial);
                Vector4 fade = material.GetVector("_CamFadeDistance");
                material.SetVector("_CamFadeDistance", new Vector4(0f, fade.y, fade.z, fade.w));
                renderer.sharedMaterial = material;
            }
        }
    }

    private static void RegisterPlanting(Variant def, GameObject plantPrefab, Sprite icon)
    {
        // No null check is needed here: RegisterStump runs just before this and throws if
        // sapling_carrot is missing.
        Piece sapling = PrefabManager.Instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
        GameObject planted = RootsModule.Clone(def.PlantedId, plantPrefab);
        var piece = planted.AddComponent<Piece>();
        piece.m_name = def.Name;
        piece.m_description = Tr.T(Descriptions[1]);
        piece.m_icon = icon;
        piece.m_placeEffect = sapling.m_placeEffect;
        piece.m_groundOnly = sapling.m_groundOnly;
        piece.m_cultivatedGroundOnly = true;
        // The placed plant can't be removed with the hammer. The requirement's recover flag is
        // false, while the stump's resources have recover set to true.
        piece.m_canBeRemoved = false;
        piece.m_primaryTarget = false;
        piece.m_randomTarget = false;
        var config = new PieceConfig
        {
            Name = def.Name,
            Description = Tr.T(Descriptions[1]),
            PieceTable = "Cultivator",
            Category = "Misc",
            Icon = icon,
            Requirements = new[] { new RequirementConfig(def.ItemId, StumpCost, 0, false) }
        };
        if (!PieceManager.Instance.AddPiece(new CustomPiece(planted, true, config)))
        {
            throw new InvalidOperationException("Jotunn rejected " + def.PlantedId);
        }
    }

    /// <summary>
    /// A stump that grows back into the mushroom plant in the plant's respawn time.
    /// </summary>
    private static void RegisterStump(Variant def, GameObject plantPrefab, GameObject item,
                                      Mesh stump, Material material)
    {
        GameObject sapling = PrefabManager.Instance.GetPrefab("sapling_carrot");
        if (!sapling)
        {
            throw new InvalidOperationException("Missing game prefab sapling_carrot");
        }

        GameObject prefab = RootsModule.Clone(def.StumpId, sapling);
        var plant = prefab.GetComponent<Plant>();
        plant.m_name = def.StumpName;
        // Pickable respawn time is in minutes and Plant grow time is in seconds, so a 240-minute
        // respawn becomes 14400 seconds. Min and max are equal, so growth time does not vary.
        plant.m_growTime = plant.m_growTimeMax = plantPrefab.GetComponent<Pickable>().m_respawnTimeMinutes * 60f;
        plant.m_grownPrefabs = new[] { plantPrefab };
        plant.m_minScale = plant.m_maxScale = 1f;

        // A grey-tinted copy of the material marks the two unhealthy stages.
        var dead = new Material(material) { name = material.name + " unhealthy" };
        dead.color = new Color(0.6f, 0.6f, 0.6f, 1f);
        foreach (string stage in new[] { "healthy", "unhealthy", "healthy_grown", "unhealthy_grown" })
        {
            Transform visual = prefab.transform.Find(stage);
            // Children are gathered into a list before any are destroyed, because destroying them
            // while enumerating the transform would change the collection mid-loop. Each stage
            // transform then shows the stump mesh itself.
            var old = new List<GameObject>();
            foreach (Transform child in visual)
            {
                old.Add(child.gameObject);
            }

            foreach (GameObject child in old)
            {
                UnityEngine.Object.DestroyImmediate(child);
            }

            visual.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            visual.localScale = Vector3.one * PlantScale;
            visual.GetComponent<MeshFilter>().sharedMesh = stump;
            visual.GetComponent<MeshRenderer>().sharedMaterial =
                stage.StartsWith("unhealthy") ? dead : material;
        }

        if (prefab.GetComponent<CapsuleCollider>() is { } collider)
        {
            // The collider is sized to the scaled stump. Extents x 0.1 and z 0.12 give a radius of
            // 0.084. A height of 0.12 becomes 0.084, with the centre at 0.042, so the capsule
            // stands on the ground.
            collider.radius = Mathf.Max(stump.bounds.extents.x, stump.bounds.extents.z) * PlantScale;
            collider.height = stump.bounds.size.y * PlantScale;
            collider.center = new Vector3(0f, collider.height * 0.5f, 0f);
        }

        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = def.StumpName;

        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = StumpCost, m_recover = true }
        };
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
    }

    /// <summary>
    /// Cuts the mesh at 25% of its height into a stump and a cap.
    /// </summary>
    private static void Split(Mesh whole, out Mesh stump, out Mesh cap)
    {
        // Only submesh 0 is read. Both output meshes keep the full vertex arrays and differ only
        // in which triangles they index.
        Vector3[] positions = whole.vertices;
        Vector3[] normals = whole.normals;
        Vector2[] uv = whole.uv;
        int[] triangles = whole.GetTriangles(0);
        float bottom = whole.bounds.min.y;
        float cutAt = bottom + whole.bounds.size.y * StumpHeight;

        var stumpIndices = new List<int>();
        var capIndices = new List<int>();
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            // Each triangle is assigned by the average height of its three corners. With the cut
            // at 0.1, corners at 0.05, 0.1 and 0.12 average 0.09, so the triangle goes to the
            // stump.
            float height = (positions[a].y + positions[b].y + positions[c].y) / 3f;
            (height < cutAt ? stumpIndices : capIndices).Add(a);
            (height < cutAt ? stumpIndices : capIndices).Add(b);
            (height < cutAt ? stumpIndices : capIndices).Add(c);
        }

        // Edges used by a single stump triangle lie on the open border.
        var edges = new Dictionary<(Corner, Corner), int>();
        for (int i = 0; i < stumpIndices.Count; i += 3)
        {
            for (int n = 0; n < 3; n++)
            {
                (Corner, Corner) edge = Edge(positions[stumpIndices[i + n]], positions[stumpIndices[i + (n + 1) % 3]]);
                // Edges are keyed by rounded position, not by vertex index, so seam vertices that
                // are duplicated for different normals or UVs still count as one shared edge.
                edges[edge] = edges.TryGetValue(edge, out int count) ? count + 1 : 1;
            }
        }

        var vertices = new List<Vector3>(positions);
        var normalList = new List<Vector3>(normals);
        var uvList = new List<Vector2>(uv);
        var triangleList = new List<int>(stumpIndices);

        // Border edges in the upper half of the stump are closed with an upward-facing fan
        // around their centre.
        float cutLine = bottom + (cutAt - bottom) * 0.5f;
        var cutEdges = new List<(int A, int B)>();
        var centre = Vector3.zero;
        for (int i = 0; i < stumpIndices.Count; i += 3)
        {
            for (int n = 0; n < 3; n++)
            {
                int a = stumpIndices[i + n], b = stumpIndices[i + (n + 1) % 3];
                if (edges[Edge(positions[a], positions[b])] == 1 && (positions[a].y + positions[b].y) * 0.5f >= cutLine)
                {
                    cutEdges.Add((a, b));
                    centre += positions[a] + positions[b];
                }
            }
        }

        if (cutEdges.Count > 0)
        {
            // Both endpoints of every edge are added to the sum, so the divisor is twice the edge
            // count, and shared corners weigh more.
            centre /= cutEdges.Count * 2f;
            int apex = vertices.Count;
            vertices.Add(centre);
            normalList.Add(Vector3.up);
            uvList.Add(uv[cutEdges[0].A]);
            // Each lid triangle gets its own two vertices with an upward normal, so the lid is
            // flat-lit without changing the side normals. The winding is flipped per edge so that
            // every triangle faces up whichever way the border edge runs.
            foreach ((int a, int b) in cutEdges)
            {
                bool facesUp = Vector3.Cross(positions[b] - positions[a], centre - positions[a]).y > 0f;
                int start = vertices.Count;
                vertices.Add(positions[a]);
                normalList.Add(Vector3.up);
                uvList.Add(uv[a]);
                vertices.Add(positions[b]);
                normalList.Add(Vector3.up);
                uvList.Add(uv[b]);
                triangleList.Add(start);
                triangleList.Add(facesUp ? start + 1 : apex);
                triangleList.Add(facesUp ? apex : start + 1);
            }
        }

        stump = Build(whole.name + " stump", vertices, normalList, uvList, triangleList);
        cap = Build(whole.name + " cap", new List<Vector3>(positions), new List<Vector3>(normals),
                    new List<Vector2>(uv), capIndices);
    }

    /// <summary>
    /// Sorting the two corners makes an edge and its reverse produce the same key.
    /// </summary>
    private static (Corner, Corner) Edge(Vector3 a, Vector3 b)
    {
        Corner ca = new(a), cb = new(b);
        return ca.CompareTo(cb) <= 0 ? (ca, cb) : (cb, ca);
    }

    /// <summary>
    /// Positions are rounded to 1/10000 of a unit, so 0.12346 becomes 1235, and nearly equal
    /// corners collapse into one key. Dictionary equality uses the struct's default field
    /// comparison.
    /// </summary>
    private struct Corner : IComparable<Corner>
    {
        internal int X, Y, Z;

        internal Corner(Vector3 p)
        {
            X = Mathf.RoundToInt(p.x * 10000f);
            Y = Mathf.RoundToInt(p.y * 10000f);
            Z = Mathf.RoundToInt(p.z * 10000f);
        }

        public int CompareTo(Corner other)
        {
            // Compares X first, then Y, then Z; Edge only needs this to give a consistent order.
            if (X != other.X) return X.CompareTo(other.X);
            if (Y != other.Y) return Y.CompareTo(other.Y);
            return Z.CompareTo(other.Z);
        }
    }

    private static Mesh Build(string name, List<Vector3> vertices, List<Vector3> normals,
                              List<Vector2> uv, List<int> triangles)
    {
        // Bounds are recalculated because Split and the collider code read mesh.bounds.
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void ReplaceMesh(MeshFilter filter, Mesh mesh, Material material)
    {
        // Resets the filter's transform so the new mesh sits at its own origin. The renderer on
        // the same object gets the material, and an LODGroup there, if present, has its bounds
        // refreshed.
        filter.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        filter.transform.localScale = Vector3.one;
        filter.sharedMesh = mesh;
        filter.GetComponent<MeshRenderer>().sharedMaterial = material;
        if (filter.TryGetComponent(out LODGroup group))
        {
            group.RecalculateBounds();
        }
    }
}
