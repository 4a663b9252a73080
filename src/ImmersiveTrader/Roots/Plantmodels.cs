/*
 * Builds plant visuals from gzipped mesh data and a PNG atlas embedded in the assembly. Visual is
 * the main entry. It creates one shared material on its first call, either from a vanilla prefab's
 * vegetation material or from a plain fallback shader. It then loads and caches the foliage mesh,
 * plus a flower mesh when a matching resource exists, scales the result to a target height, and
 * attaches renderers, adding DrarinorPlantWind for most indexes. Meshes and the material stay in
 * static fields and are shared by every visual. Icon builds sprites from PNGs for each index, and
 * HideOriginal hides an object's existing renderers so that a new visual can stand in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots;

internal static class PlantModels
{
    /// <summary>
    /// Keyed by model index: foliage under 100, flowers at 100 + index. Entries are shared by every
    /// visual and never removed.
    /// </summary>
    private static readonly Dictionary<int, Mesh> Meshes = new Dictionary<int, Mesh>();
    /// <summary>
    /// Null until the first Visual call; if creation yields null, each later call tries again.
    /// </summary>
    private static Material material;
    /// <summary>
    /// Keeps the fallback message to one log line per process.
    /// </summary>
    private static bool loggedFallback;

    /// <summary>
    /// Reads a whole embedded resource under the "DRARINOR.Plants." prefix; throws when the name is
    /// absent, never returns null.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DRARINOR.Plants." + name))
        {
            if (stream == null)
            {
                throw new Exception("Missing plant resource " + name);
            }

            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    /// <summary>
    /// Data layout: an int32 vertex count and an int32 index count, then positions, normals and UVs
    /// for each vertex, then the indices, each index naming one corner of a triangle.
    /// </summary>
    private static Mesh Model(int index)
    {
        if (Meshes.TryGetValue(index, out var cached))
        {
            return cached;
        }

        // Index 7 reads P07.mesh.gz; index 107 reads F07.mesh.gz.
        using (var data = new GZipStream(new MemoryStream(Resource((index < 100 ? "P" : "F") + (index % 100).ToString("00") + ".mesh.gz")), CompressionMode.Decompress))
        using (var reader = new BinaryReader(data))
        {
            int count = reader.ReadInt32();
            int triangles = reader.ReadInt32();
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uvs = new Vector2[count];
            var side = new int[triangles];
            for (int v = 0; v < count; v++)
            {
                vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            for (int v = 0; v < count; v++)
            {
                normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            for (int v = 0; v < count; v++)
            {
                // V is flipped so the stored image coordinates match Unity's bottom-up UV space.
                uvs[v] = new Vector2(reader.ReadSingle(), 1f - reader.ReadSingle());
            }

            for (int i = 0; i < triangles; i++)
            {
                side[i] = reader.ReadInt32();
            }

            var colors = new Color[count];
            for (int v = 0; v < count; v++)
            {
                colors[v] = Color.white;
            }

            var mesh = new Mesh
            {
                name = "DRARINOR plant model " + index,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
            };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = side;
            // Visual depends on these bounds to work out the scale.
            mesh.RecalculateBounds();
            Meshes[index] = mesh;
            return mesh;
        }
    }

    /// <summary>
    /// Returns an empty holder parented to the given object when no material can be made.
    /// </summary>
    internal static GameObject Visual(GameObject parent, int index, float height,
        bool unhealthy = false, float depth = 1f)
    {
        if (!material)
        {
            material = CreateMaterial(parent);
        }

        var visual = new GameObject("DRARINOR Visual " + index) { layer = parent.layer };
        visual.transform.SetParent(parent.transform, false);
        if (!material)
        {
            return visual;
        }

        var foliage = Model(index);
        // "Fxx" variants carry flowers as a second mesh
        Mesh flowers = null;
        // Checks that the flower resource exists first, since Resource throws on a missing name.
        if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(
                "DRARINOR.Plants.F" + index.ToString("00") + ".mesh.gz") != null)
        {
            flowers = Model(100 + index);
        }

        var bounds = foliage.bounds.size;
        // The largest extent is fitted to the height: bounds of 0.5 × 2 × 0.8 with a height of 1
        // give a scale of 0.5. A height of zero or less keeps native size, and the 0.001 floor
        // guards against a flat mesh.
        float scale = height > 0f ? height / Math.Max(0.001f, Math.Max(bounds.x, Math.Max(bounds.y, bounds.z))) : 1f;
        visual.transform.localScale = new Vector3(scale, scale, scale);

        Material selected = material;
        if (unhealthy)
        {
            // Each unhealthy visual gets its own copy of the material, tinted brown, so the shared
            // material stays untouched.
            selected = new Material(material);
            if (selected.HasProperty("_Color"))
            {
                selected.SetColor("_Color", new Color(0.5f, 0.35f, 0.2f));
            }
        }

        Attach(visual, foliage, selected, "Foliage");
        if (flowers)
        {
            Attach(visual, flowers, selected, "Flowers");
        }

        // Indexes 3, 7, 11 and so on stay still.
        if (index % 4 != 3)
        {
            visual.AddComponent<DrarinorPlantWind>();
        }

        return visual;
    }

    private static void Attach(GameObject root, Mesh mesh, Material selected, string name)
    {
        var obj = new GameObject(name) { layer = root.layer };
        obj.transform.SetParent(root.transform, false);
        obj.AddComponent<MeshFilter>().sharedMesh = mesh;
        obj.AddComponent<MeshRenderer>().sharedMaterial = selected;
    }

    /// <summary>
    /// Searches the prefabs in order for the first material that has one of the texture slots. For
    /// crop prefabs only the Custom/Vegetation shader counts, while wood_floor accepts any shader
    /// as a last resort. The string of attempts goes into the fallback log.
    /// </summary>
    private static Material CreateMaterial(GameObject parent)
    {
        Material vegetation = null;
        string textureProperty = null;
        var tried = new System.Text.StringBuilder();
        foreach (string prefabName in new[] { "Pickable_Carrot", "sapling_carrot", "BlueberryBush", "wood_floor" })
        {
            if (vegetation)
            {
                break;
            }

            var prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                tried.Append(prefabName).Append(": no prefab; ");
                continue;
            }

            tried.Append(prefabName).Append(": ");
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var candidate in renderer.sharedMaterials)
                {
                    if (!candidate || !candidate.shader)
                    {
                        tried.Append(candidate ? "material without shader " : "empty slot ");
                        continue;
                    }

                    tried.Append(candidate.shader.name).Append(' ');
                    // Only wood_floor skips the shader name check.
                    if (prefabName != "wood_floor" && candidate.shader.name != "Custom/Vegetation")
                    {
                        continue;
                    }

                    // The first slot present wins and is remembered, so the atlas goes into that
                    // same slot later.
                    foreach (string slot in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                    {
                        if (candidate.HasProperty(slot))
                        {
                            vegetation = candidate;
                            textureProperty = slot;
                            break;
                        }
                    }

                    if (vegetation)
                    {
                        break;
                    }
                }

                if (vegetation)
                {
                    break;
                }
            }
        }

        if (!vegetation)
        {
            if (!loggedFallback)
            {
                loggedFallback = true;
                RootsModule.Log("No vanilla crop material found ("
                    + tried.ToString().Trim()
                    + "): plain material used for the plants.");
            }

            // Takes the first of these shaders that is found.
            var shader = Shader.Find("Standard")
                ?? Shader.Find("Legacy Shaders/Diffuse")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Texture")
                ?? Shader.Find("Hidden/InternalErrorShader");
            if (!shader)
            {
                // A null here makes Visual return empty holders.
                return null;
            }

            var plainTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2×2 placeholder to the PNG's real size.
            if (!plainTexture.LoadImage(Resource("atlas.png")))
            {
                throw new Exception("Plant atlas failed");
            }

            // Point filtering and clamping keep atlas texels sharp, without bleeding in from the
            // edges.
            plainTexture.filterMode = FilterMode.Point;
            plainTexture.wrapMode = TextureWrapMode.Clamp;
            var plainMaterial = new Material(shader) { name = "DRARINOR plants (plain)" };
            if (plainMaterial.HasProperty("_MainTex"))
            {
                plainMaterial.SetTexture("_MainTex", plainTexture);
            }

            return plainMaterial;
        }

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(Resource("atlas.png")))
        {
            throw new Exception("Plant atlas failed");
        }

        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        // The copy keeps the vanilla shader and its settings, and only the properties below are
        // changed.
        var material = new Material(vegetation) { name = "DRARINOR plants" };
        material.SetTexture(textureProperty, texture);
        // A unit scale and zero offset let the mesh UVs address the atlas directly.
        material.SetTextureScale(textureProperty, Vector2.one);
        material.SetTextureOffset(textureProperty, Vector2.zero);
        foreach (string colorProperty in new[] { "_Color", "_BaseColor" })
        {
            if (material.HasProperty(colorProperty))
            {
                // White keeps the vanilla tint from recolouring the atlas.
                material.SetColor(colorProperty, Color.white);
            }
        }

        // the prefab materials carry maps and flags that are not this art's
        foreach (string dependent in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap",
            "_EmissionMap", "_SkinBumpMap", "_MossTex" })
        {
            if (material.HasProperty(dependent))
            {
                material.SetTexture(dependent, null);
            }
        }
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", Color.black);
        }
        foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
        {
            material.DisableKeyword(keyword);
        }
        foreach (string scalar in new[] { "_Metallic", "_Glossiness", "_Smoothness", "_BumpScale" })
        {
            if (material.HasProperty(scalar))
            {
                material.SetFloat(scalar, 0f);
            }
        }

        // Zeroing the shader's own sway and cull settings leaves motion to DrarinorPlantWind and
        // renders both faces, if the shader reads _Cull that way.
        foreach (string motion in new[] { "_SwayDistance", "_RippleDistance", "_Cull" })
        {
            if (material.HasProperty(motion))
            {
                material.SetFloat(motion, 0f);
            }
        }
        // Alpha below 0.5 is cut away, if the shader has an alpha cutoff.
        if (material.HasProperty("_Cutoff"))
        {
            material.SetFloat("_Cutoff", 0.5f);
        }
        if (material.HasProperty("_TwoSidedNormals"))
        {
            material.SetFloat("_TwoSidedNormals", 1f);
        }

        return material;
    }

    /// <summary>
    /// Builds a sprite from the index's PNG, sized through IconSizing.Fit against the original
    /// sprite.
    /// </summary>
    internal static Sprite Icon(int index, Sprite original)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        texture.LoadImage(Resource("P" + index.ToString("00") + ".png"));
        var sprite = IconSizing.Fit(texture, original, 0.94f);
        // If Fit made its sprite on another texture, the loaded one is no longer needed; otherwise
        // it backs the sprite and must stay.
        if (sprite.texture != texture)
        {
            UnityEngine.Object.Destroy(texture);
        }

        return sprite;
    }

    internal static void HideOriginal(GameObject obj)
    {
        // LOD groups are removed at once, so none is left holding the renderers that are disabled
        // below.
        foreach (var lod in obj.GetComponentsInChildren<LODGroup>(true))
        {
            UnityEngine.Object.DestroyImmediate(lod);
        }

        foreach (var renderer in obj.GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = false; // colliders and interaction stay
        }
    }
}
