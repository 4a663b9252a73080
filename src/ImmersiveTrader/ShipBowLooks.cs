/*
 * Mounts a metal bow mesh on a ship and trims the stock figurehead so the two don't overlap. Build
 * creates a child object that copies the hull's local pose, then calls Assemble. Assemble reads a
 * gzip-packed mesh from embedded resources and builds a material from a copy of the hull material,
 * with color, normal and metallic maps. It then cuts the stock head mesh above a height before
 * mounting the renderer. Textures live in a static reference-counted cache shared by all
 * instances. RestoreHull puts the original head meshes back, and OnDestroy also releases meshes,
 * the material and texture references.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace ImmersiveTrader;

internal sealed class ShipBowLooks : MonoBehaviour
{
    /// <summary>
    /// Meshes created here; OnDestroy destroys them, and the list is also handed to
    /// ShipRamHitbox.Install.
    /// </summary>
    readonly System.Collections.Generic.List<Mesh> _meshes = [];
    /// <summary>
    /// Each record keeps the filter, the mesh it showed before, and the cut copy, so RestoreHull
    /// can swap back and free the copy.
    /// </summary>
    readonly System.Collections.Generic.List<(MeshFilter Filter, Mesh Original, Mesh Cut)> _cutMeshes = [];
    /// <summary>
    /// One entry per successful LoadTexture call, repeats included, so OnDestroy releases exactly
    /// the counts this instance took.
    /// </summary>
    readonly System.Collections.Generic.List<string> _textureKeys = [];
    /// <summary>
    /// Static across all instances: Users counts holders, and the texture is destroyed only when
    /// the last holder releases it.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (Texture2D Texture, int Users)> SharedTextures = [];
    Material _metal; // one instance carries that shape's color, normal, and metallic-smoothness maps

    internal static void Build(Ship ship, Transform parent, int level, Material hullMaterial)
    {
        // Level 1 maps to bronze, 2 to silver and 3 to blackmetal in Assemble; anything else
        // builds nothing.
        if (level is < 1 or > 3) return;
        // Any prefab other than "VikingShip" is treated as a karve.
        bool longboat = Utils.GetPrefabName(ship.gameObject) == "VikingShip";
        Transform hullSpace = ship.transform.Find("ship");
        if (hullSpace == null) return;

        // The root copies the "ship" child's local position, rotation and scale under parent, so
        // the bow mesh is placed in that same basis.
        GameObject root = new($"IT_Bow_{level}");
        root.transform.SetParent(parent, false);
        // Only inherit the stock hull's local basis/scale.
        root.transform.localPosition = hullSpace.localPosition;
        root.transform.localRotation = hullSpace.localRotation;
        root.transform.localScale = hullSpace.localScale;
        var looks = root.AddComponent<ShipBowLooks>();
        looks.Assemble(hullSpace, longboat, level, hullMaterial);
    }

    void Assemble(Transform hullSpace, bool longboat, int level, Material hullMaterial)
    {
        string vessel = longboat ? "longboat" : "karve";
        string shape = level == 2 ? "silver" : level == 1 ? "bronze" : "blackmetal";
        string asset = $"ImmersiveTrader.ShipBows.{vessel}-{shape}";
        string sharedTexture = $"ImmersiveTrader.ShipBows.{shape}";

        using Stream mesh = typeof(ShipBowLooks).Assembly.GetManifestResourceStream(asset + ".mesh");
        Shader standard = Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
        // && binds tighter than ||, so this fails when the mesh resource is missing, or when there
        // is neither a hull material nor a found shader.
        if (mesh == null || hullMaterial == null && standard == null)
        {
            Plugin.Log.LogWarning($"Bow art unavailable for {vessel}/{shape}: missing resource or shader.");
            return;
        }
        using var decompressed = new MemoryStream();
        // leaveOpen keeps the resource stream for its own using to dispose.
        using (var gzip = new GZipStream(mesh, CompressionMode.Decompress, leaveOpen: true))
            gzip.CopyTo(decompressed);
        decompressed.Position = 0;
        using var reader = new BinaryReader(decompressed);
        int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
        // Layout: two Int32 counts (8 bytes), then per vertex 3 position floats and 2 UV floats
        // (20 bytes), plus 3 normal floats when present (32 bytes), then UInt16 indices. The total
        // length tells which layout it is; e.g. 100 vertices and 300 indices give 3808 bytes with
        // normals and 2608 without.
        bool normalized = decompressed.Length == 8 + vertexCount * 32L + indexCount * 2L;
        // 65000 keeps vertex indices within 16-bit range, and the index count must form whole
        // triangles; any other length aborts without a warning.
        if (vertexCount <= 0 || vertexCount > 65000 || indexCount <= 0 || indexCount % 3 != 0 ||
            !normalized && decompressed.Length != 8 + vertexCount * 20L + indexCount * 2L) return;

        var vertices = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        var normals = normalized ? new Vector3[vertexCount] : null;
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            if (normals != null)
                normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        var indices = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
            indices[i] = reader.ReadUInt16();
            // An out-of-range index aborts the whole build silently.
            if (indices[i] >= vertexCount) return;
        }

        // The per-shape color map shared by both vessels is tried first, then a per-asset image.
        var colorMap = LoadTexture(sharedTexture + ".color.png", false) ??
                       LoadTexture(asset + ".png", false);
        if (colorMap == null)
        {
            Plugin.Log.LogWarning($"Bow art unavailable for {vessel}/{shape}: missing color map.");
            return;
        }
        // Cut heights are in hullSpace local Y; the bow is only mounted if at least one stock head
        // mesh was trimmed.
        if (!ReplaceStockHead(hullSpace, longboat, longboat ? 3.565f : 2.070f))
        {
            Plugin.Log.LogWarning($"Bow art skipped for {vessel}/{shape}: stock figurehead mesh unavailable.");
            return;
        }

        // Preserve the live stock hull material and switch only its maps. This keeps
        // Valheim's authored ambient response while adding normal and orm-metal detail.
        _metal = hullMaterial == null ? new Material(standard) : new Material(hullMaterial);
        _metal.mainTexture = colorMap;
        _metal.mainTextureScale = Vector2.one;
        _metal.mainTextureOffset = Vector2.zero;
        if (_metal.HasProperty("_Color")) _metal.color = Color.white;

        // These calls must follow creating _metal; BindMap returns false while it is null.
        bool normalMapped = BindMap(sharedTexture + ".normal.png", "_BumpMap", "_NORMALMAP");
        bool metadataMapped = BindMap(sharedTexture + ".metallic.png", "_MetallicGlossMap", "_METALLICGLOSSMAP");
        if (normalMapped && _metal.HasProperty("_BumpScale"))
            _metal.SetFloat("_BumpScale", 1f);
        if (metadataMapped)
        {
            // Channel 0 makes the Standard shader read smoothness from the metallic map's alpha
            // rather than the albedo alpha.
            if (_metal.HasProperty("_SmoothnessTextureChannel"))
                _metal.SetFloat("_SmoothnessTextureChannel", 0f);
            _metal.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
        }

        // Forces opaque geometry rendering whatever queue, tag or alpha-test the hull material
        // carried.
        _metal.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        _metal.SetOverrideTag("RenderType", "Opaque");
        _metal.DisableKeyword("_ALPHATEST_ON");
        // Per level, e.g. level 3 gets smoothness 0.19 and metallic 0.11.
        float smoothness = level == 2 ? 0.38f : level == 1 ? 0.35f : 0.19f;
        float metallic = level == 2 ? 0.44f : level == 1 ? 0.32f : 0.11f;
        if (_metal.HasProperty("_Metallic")) _metal.SetFloat("_Metallic", metallic);
        if (_metal.HasProperty("_Glossiness")) _metal.SetFloat("_Glossiness", smoothness);
        // With a metallic map, scale 1 lets its alpha carry smoothness; without one, the scale
        // falls back to the level value.
        if (_metal.HasProperty("_GlossMapScale"))
            _metal.SetFloat("_GlossMapScale", metadataMapped ? 1f : smoothness);

        var shapeMesh = new Mesh { name = asset, vertices = vertices, uv = uvs, triangles = indices };
        if (normals == null) shapeMesh.RecalculateNormals(); else shapeMesh.normals = normals;
        // Tangents are only needed when a normal map is bound.
        if (normalMapped) shapeMesh.RecalculateTangents();
        shapeMesh.RecalculateBounds();
        _meshes.Add(shapeMesh);
        gameObject.AddComponent<MeshFilter>().sharedMesh = shapeMesh;
        gameObject.AddComponent<MeshRenderer>().sharedMaterial = _metal;
        ShipRamHitbox.Install(transform, hullSpace, level, shapeMesh, _meshes);
        Plugin.Log.LogDebug($"Bow 3D mounted: {vessel}/{shape} ({vertexCount} vertices, {_metal.shader.name}, normal={normalMapped}, reflectance={metadataMapped}).");
    }

    Texture2D LoadTexture(string name, bool linear)
    {
        // On a hit the user count rises and the key is recorded again; the linear flag is ignored,
        // so the texture keeps the color space it was first loaded with.
        if (SharedTextures.TryGetValue(name, out var shared))
        {
            SharedTextures[name] = (shared.Texture, shared.Users + 1);
            _textureKeys.Add(name);
            return shared.Texture;
        }
        using Stream stream = typeof(ShipBowLooks).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        // The 2x2 size is a placeholder that LoadImage replaces; marking it non-readable drops the
        // CPU copy after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);
        if (!texture.LoadImage(bytes.ToArray(), markNonReadable: true))
        {
            Destroy(texture);
            return null;
        }
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 8;
        SharedTextures.Add(name, (texture, 1));
        _textureKeys.Add(name);
        return texture;
    }

    bool BindMap(string name, string property, string keyword)
    {
        // Returning here takes no cache reference, so there is nothing to release later.
        if (_metal == null || !_metal.HasProperty(property)) return false;
        var texture = LoadTexture(name, linear: true);
        // A missing texture sets the property to null and turns the keyword off.
        _metal.SetTexture(property, texture);
        if (texture != null) _metal.EnableKeyword(keyword);
        else _metal.DisableKeyword(keyword);
        return texture != null;
    }

    bool ReplaceStockHead(Transform hullSpace, bool longboat, float height)
    {
        bool replaced = false;
        foreach (var filter in hullSpace.GetComponentsInChildren<MeshFilter>(includeInactive: true))
        {
            Mesh source = filter.sharedMesh;
            // Vertices can only be read from readable meshes.
            if (source == null || !source.isReadable) continue;

            // Longboat's rigged FBX exposes "skull_head" plus a large "hull" prop mesh inside the same
            // ship_head GameObject. Exact names keep other figureheads and Karve's hull untouched.
            bool sourceMatches = longboat
                ? filter.name == "skull_head" && source.name == "skull_head"
                : filter.name == "hull" && source.name == "boat";
            if (!sourceMatches) continue;

            // Source mesh vertices are in their MeshFilter's local bind space. Transforming through
            // hullSpace.worldToLocalMatrix deliberately includes inherited local X/Z mirroring.
            var localFromPrefab = hullSpace.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var shared = source.vertices;
            var vertices = new System.Collections.Generic.List<Vector3>(shared);
            var normals = new System.Collections.Generic.List<Vector3>(source.normals);
            var tangents = new System.Collections.Generic.List<Vector4>(source.tangents);
            var uv = new System.Collections.Generic.List<Vector2>(source.uv);
            var cut = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(shared, localFromPrefab.MultiplyPoint3x4));
            // Keeps the edge's start if it lies at or below height, and on a crossing appends a
            // vertex at fraction t. E.g. from.y 3, to.y 5, height 4 gives t 0.5, the midpoint. It
            // is only called with original indices, which cut covers.
            void AddEdge(int from, int to, System.Collections.Generic.List<int> polygon)
            {
                bool fromKept = cut[from].y <= height;
                if (fromKept) polygon.Add(from);
                if (fromKept == cut[to].y <= height) return;
                float t = (height - cut[from].y) / (cut[to].y - cut[from].y);
                polygon.Add(vertices.Count);
                vertices.Add(Vector3.Lerp(vertices[from], vertices[to], t));
                // Attributes are appended only when the source has them; the count checks before
                // Set* keep mismatched arrays from being applied.
                if (normals.Count > 0) normals.Add(Vector3.Lerp(normals[from], normals[to], t).normalized);
                if (uv.Count > 0) uv.Add(Vector2.Lerp(uv[from], uv[to], t));
                if (tangents.Count > 0) tangents.Add(Vector4.Lerp(tangents[from], tangents[to], t));
            }

            // Remove the prefab's visual head on a copy of its mesh.
            // Split boundary faces against the actual mesh rather than clipping a bounding sphere.
            var cutMesh = UnityEngine.Object.Instantiate(source);
            var submeshIndices = new System.Collections.Generic.List<int[]>();
            for (int submesh = 0; submesh < source.subMeshCount; submesh++)
            {
                int[] triangles = source.GetTriangles(submesh);
                var kept = new System.Collections.Generic.List<int>(triangles.Length);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // A face is kept whole if it lies entirely behind the depth threshold (12
                    // longboat, 4.2 karve) or entirely at or below height; only the forward faces
                    // reaching above height get clipped.
                    bool wholeFace = Mathf.Max(cut[a].z, cut[b].z, cut[c].z) < (longboat ? 12f : 4.2f) ||
                                     Mathf.Max(cut[a].y, cut[b].y, cut[c].y) <= height;
                    if (wholeFace)
                    {
                        kept.Add(a); kept.Add(b); kept.Add(c);
                        continue;
                    }
                    // Clipping yields 0, 3 or 4 points, which are fan-triangulated; a 4-point
                    // polygon gives two triangles, and a face wholly above height adds none.
                    var polygon = new System.Collections.Generic.List<int>(4);
                    AddEdge(a, b, polygon);
                    AddEdge(b, c, polygon);
                    AddEdge(c, a, polygon);
                    for (int j = 1; j + 1 < polygon.Count; j++)
                    {
                        kept.Add(polygon[0]);
                        kept.Add(polygon[j]);
                        kept.Add(polygon[j + 1]);
                    }
                }
                submeshIndices.Add(kept.ToArray());
            }
            // Vertices go in before triangles because the new indices point at the appended
            // vertices.
            cutMesh.SetVertices(vertices);
            if (normals.Count == vertices.Count) cutMesh.SetNormals(normals);
            if (tangents.Count == vertices.Count) cutMesh.SetTangents(tangents);
            if (uv.Count == vertices.Count) cutMesh.SetUVs(0, uv);
            for (int submesh = 0; submesh < submeshIndices.Count; submesh++)
                cutMesh.SetTriangles(submeshIndices[submesh], submesh, calculateBounds: false);
            cutMesh.RecalculateBounds();
            filter.sharedMesh = cutMesh;
            _cutMeshes.Add((filter, source, cutMesh));
            replaced = true;
        }
        return replaced;
    }

    internal void RestoreHull()
    {
        ShipRamHitbox.Disable(transform);
        foreach (var record in _cutMeshes)
        {
            // Swaps back only if the filter still shows the cut copy, so a mesh assigned since
            // then is left in place; the copy is destroyed either way.
            if (record.Filter != null && record.Filter.sharedMesh == record.Cut)
                record.Filter.sharedMesh = record.Original;
            Destroy(record.Cut);
        }
        // Clearing lets OnDestroy call this again without destroying a mesh twice.
        _cutMeshes.Clear();
    }

    void OnDestroy()
    {
        RestoreHull();
        foreach (var shapeMesh in _meshes) Destroy(shapeMesh);
        if (_metal != null) Destroy(_metal);
        // Each recorded key gives back one user; the last one removes the entry and destroys the
        // texture.
        foreach (string key in _textureKeys)
        {
            var shared = SharedTextures[key];
            if (shared.Users > 1) SharedTextures[key] = (shared.Texture, shared.Users - 1);
            else { SharedTextures.Remove(key); Destroy(shared.Texture); }
        }
        _textureKeys.Clear();
    }
}
