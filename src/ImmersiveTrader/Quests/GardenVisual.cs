/*
 * Builds quest scenery from mesh and texture resources embedded in the assembly and attaches it
 * under a given parent. PlaceModel and Attach ask Load for a parsed mesh and its list of material
 * keys. Material then turns each key into a material: either a vanilla one found on a game prefab,
 * or a copy retextured with a packed image. Models, materials and textures each sit in a static
 * dictionary keyed by name, so each resource is read and each material is built at most once, and
 * all placed objects share them. Vanilla throws when a prefab is not registered, so models can
 * only be attached once PrefabManager can return the game's prefabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Quests
{
    // Quest models packed into the assembly: gzipped meshes with one
    // material key per submesh, dressed in vanilla materials or in packed
    // textures laid over them. Everything is loaded once and cached.
    internal static class GardenVisual
    {
        /// <summary>
        /// One parsed model: the mesh has one submesh per entry of Keys, and Keys[i] is the
        /// material key read for submesh i.
        /// </summary>
        private sealed class Model
        {
            public Mesh Mesh;
            public string[] Keys;
        }

        /// <summary>
        /// Parsed models by resource name. An entry is added only after a full parse succeeds, so a
        /// file that throws is read again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Model> Models = new Dictionary<string, Model>();
        /// <summary>
        /// Built materials by material key, shared by every renderer that uses that key.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// Loaded textures by name, without the tex_ prefix. The first call's linear and smooth
        /// arguments fix the settings of the cached texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Reads a whole embedded resource under the IT.QuestGeometry. prefix into a byte array; a
        /// null stream becomes an exception naming the resource.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream stream = Packed.Open(Assembly.GetExecutingAssembly(), "IT.QuestGeometry." + name))
            {
                if (stream == null) throw new Exception("Missing quest resource: " + name);
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        internal static Mesh MeshOf(string name)
        {
            return Load(name).Mesh;
        }

        // Layout: "DRARINOR2", vertex count, submesh count, positions, normals,
        // uvs, then per submesh its material key and its triangle indices.
        private static Model Load(string name)
        {
            // A cache hit returns the same Mesh instance, so every placed copy shares one mesh.
            if (Models.TryGetValue(name, out Model cached)) return cached;

            // The resource is the name plus .mesh.gz, decompressed while it is read; BinaryReader
            // reads every number in little-endian order.
            using (GZipStream gzip = new GZipStream(new MemoryStream(Resource(name + ".mesh.gz")), CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(gzip))
            {
                // The first nine bytes must match the format header exactly, so nothing else is
                // parsed from a file with a different header.
                if (Encoding.ASCII.GetString(reader.ReadBytes(9)) != "DRARINOR2")
                    throw new Exception("Unsupported mesh format: " + name);
                int vertexCount = reader.ReadInt32();
                int subMeshCount = reader.ReadInt32();
                Vector3[] vertices = new Vector3[vertexCount];
                Vector3[] normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                Color[] colors = new Color[vertexCount];
                // Each block is read in full before the next: all positions, then all normals,
                // then all uvs, at twelve, twelve and eight bytes per vertex.
                for (int i = 0; i < vertexCount; i++)
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++)
                    normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                for (int i = 0; i < vertexCount; i++)
                {
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    // Vertex colours are not stored in the file; every vertex gets white, so a
                    // shader that multiplies by vertex colour leaves the texture unchanged.
                    colors[i] = Color.white;
                }

                Mesh mesh = new Mesh { name = "IT quest " + name };
                // Unity's default 16-bit indices reach only 65535, so larger meshes switch to
                // 32-bit indices before any data is set; for example, 70000 vertices use UInt32.
                if (vertexCount > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.colors = colors;
                // The submesh count has to be set before SetTriangles fills each submesh by its
                // index.
                mesh.subMeshCount = subMeshCount;

                string[] keys = new string[subMeshCount];
                for (int s = 0; s < subMeshCount; s++)
                {
                    // Each submesh record is a length-prefixed UTF-8 key, then an index count,
                    // then that many indices.
                    keys[s] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                    int[] triangles = new int[reader.ReadInt32()];
                    for (int t = 0; t < triangles.Length; t++)
                        triangles[t] = reader.ReadInt32();
                    mesh.SetTriangles(triangles, s);
                }
                mesh.RecalculateBounds();
                // Tangents are computed from the normals and uvs, and this step is skipped for an
                // empty mesh.
                if (vertexCount > 0) mesh.RecalculateTangents();

                Model model = new Model { Mesh = mesh, Keys = keys };
                Models.Add(name, model);
                return model;
            }
        }

        private static Material Vanilla(string prefab, string material)
        {
            // Searches every renderer of a game prefab, inactive children included, and returns
            // the matching shared material itself rather than a copy.
            GameObject source = PrefabManager.Instance.GetPrefab(prefab);
            if (!source) throw new Exception("Vanilla prefab missing: " + prefab);
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in renderer.sharedMaterials)
                    if (m && m.name.Replace(" (Instance)", "") == material)
                        return m;
            throw new Exception("Vanilla material missing: " + prefab + "/" + material);
        }

        private static Texture2D Texture(string name, bool linear = false, bool smooth = false)
        {
            if (Textures.TryGetValue(name, out Texture2D cached)) return cached;
            // The 2x2 size is only a placeholder, because LoadImage replaces it with the PNG's own
            // size; mipmaps are on, and linear picks linear rather than sRGB sampling.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = "IT " + name };
            if (!ImageConversion.LoadImage(texture, Resource("tex_" + name + ".png")))
                throw new Exception("Quest texture failed to load: " + name);
            // Smooth textures get bilinear filtering, clamping and anisotropy 4; the others stay
            // pixel-sharp and tile.
            texture.filterMode = smooth ? FilterMode.Bilinear : FilterMode.Point;
            texture.wrapMode = smooth ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            texture.anisoLevel = smooth ? 4 : 1;
            Textures.Add(name, texture);
            return texture;
        }

        // A copy of the template with its own main texture and a white tint;
        // unless asked to keep them, the normal, metallic and emission maps go.
        private static Material Retexture(Material template, string name, Texture texture, bool keepNormal)
        {
            Material copy = new Material(template) { name = name };
            if (texture) copy.SetTexture("_MainTex", texture);
            // Scale and offset are reset so that the new texture maps one to one onto the mesh
            // uvs.
            copy.SetTextureScale("_MainTex", Vector2.one);
            copy.SetTextureOffset("_MainTex", Vector2.zero);
            if (!keepNormal)
            {
                foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                    if (copy.HasProperty(map)) copy.SetTexture(map, null);
                foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
                    copy.DisableKeyword(keyword);
            }
            foreach (string tint in new[] { "_Color", "_BaseColor" })
                if (copy.HasProperty(tint)) copy.SetColor(tint, Color.white);
            return copy;
        }

        // A model's material key: a vanilla name, or a prefix and a packed
        // texture ("c:" on stone, "a:"/"v:" on a still foliage cutout, "b:"
        // with the texture's _color file on stone).
        private static Material Material(string key)
        {
            // Keys are cached exactly as given, so a key such as "stone" or "c:wall" is built once
            // no matter how many models use it.
            if (Materials.TryGetValue(key, out Material cached)) return cached;
            Material made;
            switch (key)
            {
                case "stone":
                    // The plain vanilla keys use the game's material unchanged. Only "wood"
                    // becomes a copy, with its maps kept and its tint set to white.
                    made = Vanilla("stone_wall_2x1", "stone_mat");
                    break;
                case "wood":
                    made = Retexture(Vanilla("wood_pole", "woodpole"), "IT quest wood", null, true);
                    break;
                case "straw":
                    made = Vanilla("wood_roof", "straw_roof");
                    break;
                case "straw_a":
                    made = Vanilla("wood_roof", "straw_roof_alpha");
                    break;
                case "dark":
                    made = Vanilla("darkwood_beam", "DarkWood_mat");
                    break;
                case "log":
                    made = Vanilla("wood_pole_log", "logwall");
                    break;
                case "iron":
                    made = Vanilla("IronNails", "ironnails");
                    break;
                default:
                    // Every other key is a two-character prefix followed by a texture name:
                    // "c:wall" loads tex_wall.png and "b:wall" loads tex_wall_color.png. A key
                    // shorter than two characters throws here.
                    string name = key.Substring(2);
                    if (key.StartsWith("c:"))
                    {
                        made = Retexture(Vanilla("stone_wall_2x1", "stone_mat"), "IT quest " + name, Texture(name), false);
                    }
                    else if (key.StartsWith("a:") || key.StartsWith("v:"))
                    {
                        made = Retexture(Vanilla("BlueberryBush", "Bush01"), "IT quest " + name, Texture(name), false);
                        // Setting sway and ripple to zero holds the foliage still, and an alpha
                        // cutoff of 0.5 makes pixels below half alpha transparent.
                        foreach (string property in new[] { "_SwayDistance", "_RippleDistance" })
                            if (made.HasProperty(property)) made.SetFloat(property, 0f);
                        if (made.HasProperty("_Cutoff")) made.SetFloat("_Cutoff", 0.5f);
                    }
                    else if (key.StartsWith("b:"))
                    {
                        made = Retexture(Vanilla("stone_wall_2x1", "stone_mat"), "IT quest " + name, Texture(name + "_color"), false);
                    }
                    else
                    {
                        throw new Exception("Unknown quest material key: " + key);
                    }
                    break;
            }
            // Only a material that was built without throwing is cached.
            Materials.Add(key, made);
            return made;
        }

        /// <summary>
        /// Attaches the model, then sets its scale, rotation and position, all relative to the
        /// parent.
        /// </summary>
        internal static GameObject PlaceModel(GameObject parent, string name, float scale, Vector3 euler, Vector3 at)
        {
            GameObject placed = Attach(parent, name);
            placed.transform.localScale = Vector3.one * scale;
            placed.transform.localEulerAngles = euler;
            placed.transform.localPosition = at;
            return placed;
        }

        private static GameObject Attach(GameObject parent, string name)
        {
            Model model = Load(name);
            GameObject child = new GameObject(name);
            // The child takes the parent's layer, and SetParent with false places it at the
            // parent's local origin.
            child.layer = parent.layer;
            child.transform.SetParent(parent.transform, false);
            // A model with no submeshes stays an empty object with no filter or renderer.
            if (model.Keys.Length == 0) return child;
            child.AddComponent<MeshFilter>().sharedMesh = model.Mesh;
            Material[] materials = new Material[model.Keys.Length];
            for (int i = 0; i < materials.Length; i++)
                materials[i] = Material(model.Keys[i]);
            child.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return child;
        }
    }
}
