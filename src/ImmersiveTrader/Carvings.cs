/*
 * Adds five decorative stone pieces to the hammer and locks each one behind a single-use scroll
 * item. When the game's prefabs become available, one handler clones an existing scroll item into
 * a scroll per carving. A second handler clones a stone wall piece into a build piece per carving
 * and swaps its looks and collider for meshes, textures and icons read from embedded resources.
 * Harmony patches on Player link the two: reading a scroll stores a per-player unique key, and the
 * known-piece check, the learn path and the spawn cleanup all test that key. Further patches on
 * the crafting UI and the unlock message show the carving's name and icon in place of the
 * scroll's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using ImmersiveTrader.Quests;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ImmersiveTrader
{
    /// <summary>
    /// Five stone carvings, buildable with the hammer once learned from a scroll
    /// that you read yourself or hand over to another player.
    /// </summary>
    internal static class Carvings
    {
        /// <summary>
        /// Each entry pairs a lowercase key with the piece's display name. The key builds the
        /// prefab names, resource names and unlock keys. A new entry needs the matching embedded
        /// deco_&lt;key&gt; mesh, texture and icon resources, or that carving's registration throws
        /// and is logged.
        /// </summary>
        internal static readonly (string key, string name)[] Kinds =
        {
            ("claw", Tr.N("Stoneclaw Colossus")),
            ("warden", Tr.N("Fallen Stone Warden")),
            ("viking", Tr.N("Stonebound Viking")),
            ("titan", Tr.N("Fallen Stone Titan")),
            ("sentinel", Tr.N("Silent Sentinel")),
        };

        /// <summary>
        /// The patches below recognise carvings only by these prefixes. Scroll and piece names
        /// capitalise the key's first letter, while unlock keys keep it lowercase.
        /// </summary>
        internal const string ScrollPrefix = "IT_CarvingScroll_";
        internal const string UnlockPrefix = "IT_Carving_";
        internal const string PiecePrefix = "IT_Deco_";

        /// <summary>
        /// The scroll and panel texts state the amount as literal text, so they do not follow this
        /// constant.
        /// </summary>
        private const int StoneCost = 50;
        private const string ResourcePrefix = "IT.Decorations.";

        /// <summary>
        /// Sprites are loaded lazily by CarvingIcon and shared by piece registration and the two
        /// recipe UI patches.
        /// </summary>
        private static readonly Dictionary<string, Sprite> CarvingIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// For example, "claw" gives "IT_Deco_Claw". An empty key throws on key[0].
        /// </summary>
        internal static string PieceName(string key)
        {
            return PiecePrefix + char.ToUpperInvariant(key[0]) + key.Substring(1);
        }

        /// <summary>
        /// For example, "warden" gives "IT_CarvingScroll_Warden".
        /// </summary>
        internal static string ScrollName(string key)
        {
            return ScrollPrefix + char.ToUpperInvariant(key[0]) + key.Substring(1);
        }

        /// <summary>
        /// The key is used exactly as given ("claw" gives "IT_Carving_claw"), so callers lowercase
        /// it first to match what ConsumePatch stores.
        /// </summary>
        private static string UnlockKey(string key)
        {
            return UnlockPrefix + key;
        }

        /// <summary>The scroll prefab of a carving, by its key ("claw", "warden"...).</summary>
        internal static ItemDrop Scroll(ObjectDB db, string key)
        {
            // Returns null when no prefab exists under that name, for example if that scroll's
            // registration failed.
            return db.GetItemPrefab(ScrollName(key))?.GetComponent<ItemDrop>();
        }

        internal static bool IsScrollRecipe(Recipe recipe)
        {
            // Matches on the name of the recipe's item prefab. The comparison is ordinal, so the
            // culture does not affect it.
            return recipe != null && recipe.m_item != null && recipe.m_item.name.StartsWith(ScrollPrefix, StringComparison.Ordinal);
        }

        internal static void Start(Plugin plugin)
        {
            // Both handlers hang on the same event, and each one unsubscribes itself on its first
            // call, so each runs once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterScroll;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;
        }

        /// <summary>
        /// The scroll is a clone of the enhancement scroll with its own shared data, recoloured in the colour of stone.
        /// </summary>
        private static void RegisterScroll()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterScroll;

            // Without this source scroll and its ItemDrop, no carving scroll is registered at all,
            // but the pieces still register.
            GameObject paper = PrefabManager.Instance.GetPrefab("ImmersiveTrader_EnhancementScroll_embers");
            if (paper == null || paper.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogError("Stone carving scrolls: the scroll to copy is missing.");
                return;
            }

            foreach ((string key, string name) in Kinds)
            {
                // The try sits inside the loop, so a failure on one carving is logged and the
                // others still register.
                try
                {
                    GameObject go = PrefabManager.Instance.CreateClonedPrefab(ScrollName(key), paper);
                    WorldItemPhysics.NormalizeClone(go);

                    // Every instance field, public and private, is copied into a fresh SharedData
                    // so the edits below go to an object owned by this scroll. The copy is
                    // shallow, so reference fields such as the icon array still point at the
                    // source's objects until they are replaced.
                    ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
                    foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        field.SetValue(shared, field.GetValue(paper.GetComponent<ItemDrop>().m_itemData.m_shared));
                    }

                    // m_dropPrefab points back at the clone, and KeyOfScroll later reads the
                    // carving key from that prefab's name.
                    ItemDrop.ItemData data = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = go };
                    go.GetComponent<ItemDrop>().m_itemData = data;

                    shared.m_name = Tr.F("Scroll: {0}", Tr.T(name));
                    shared.m_description = Tr.F("Read it to learn to build the {0} with the hammer (Decor tab): 50 Stone and 1 Mountains Shard. You can give it to another player, who learns from it in his turn.", Tr.T(name));
                    shared.m_maxStackSize = 1;
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    ItemKit.Apply(shared, ScrollName(key), ItemRole.Loot);
                    // m_value is set after ItemKit.Apply, so it overrides any value Apply assigns.
                    shared.m_value = 0;
                    // The first inherited icon is replaced with a tinted letter icon built from
                    // it. This is skipped when the copy has no icons.
                    if (shared.m_icons != null && shared.m_icons.Length > 0)
                    {
                        shared.m_icons = new[] { QuestItems.LetterIcon(new Color(0.68f, 0.70f, 0.85f), shared.m_icons[0]) };
                    }

                    // Clearing this means reading the scroll carries no status effect over from
                    // the source scroll.
                    shared.m_consumeStatusEffect = null;

                    Color stone = new Color(0.78f, 0.78f, 0.74f);
                    QuestItems.ScrollGlow(go, stone, new Color(0.9f, 0.9f, 0.85f));
                    // A rejected registration is turned into an exception so the catch below logs
                    // it with the carving key.
                    if (!ItemManager.Instance.AddItem(new CustomItem(go, false)))
                    {
                        throw new Exception("Registration rejected: " + ScrollName(key));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Stone carving scroll " + key + ": " + e);
                }
            }
        }

        // ------------------------------------------------------------------ resources

        private static byte[] Bytes(string name)
        {
            // A null stream from Packed.Open becomes a FileNotFoundException naming the resource.
            // The whole resource is then copied into a byte array.
            using (Stream stream = Packed.Open(Assembly.GetExecutingAssembly(), ResourcePrefix + name) ?? throw new FileNotFoundException("Missing embedded carving resource: " + name))
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// The flag keeps meshes, textures, sprites and materials created at runtime from being
        /// freed as unused assets while only prefabs refer to them.
        /// </summary>
        private static T Keep<T>(T asset) where T : Object
        {
            asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return asset;
        }

        // ------------------------------------------------------------------ meshes (COAHS format)

        /// <summary>Reads one of the carving meshes (COAHS100): the visual mesh and the collision mesh.</summary>
        private static void ReadMeshes(string resource, out Mesh visual, out Mesh collision)
        {
            // The file is read strictly in order: an 8-byte ASCII header, four int32 counts, then
            // vertices, normals, UVs, visual indices, collision vertices and collision indices.
            // All values are little-endian, as BinaryReader reads them. Reordering any read
            // desynchronises every read after it.
            using (BinaryReader r = new BinaryReader(new MemoryStream(Bytes(resource))))
            {
                string Magic = Encoding.ASCII.GetString(r.ReadBytes(8));
                if (Magic != "COAHS100")
                {
                    // The exception propagates to RegisterPieces, which logs it and skips only
                    // this carving.
                    throw new InvalidDataException(resource + ": bad header");
                }

                int vertexCount = r.ReadInt32();
                int triangleIndexCount = r.ReadInt32();
                int collisionVertexCount = r.ReadInt32();
                int collisionTriangleIndexCount = r.ReadInt32();

                // These local functions capture the reader, so each call advances the shared
                // stream position.
                Vector3[] Vectors(int count)
                {
                    Vector3[] v = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }

                    return v;
                }

                int[] Ints(int count)
                {
                    int[] t = new int[count];
                    for (int i = 0; i < count; i++)
                    {
                        t[i] = r.ReadInt32();
                    }

                    return t;
                }

                // Each position, normal and UV block holds vertexCount entries. For example, 1000
                // vertices take 12000 + 12000 + 8000 bytes before the index block starts.
                Vector3[] vertices = Vectors(vertexCount);
                Vector3[] normals = Vectors(vertexCount);
                Vector2[] uv = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }

                visual = Keep(new Mesh { name = "IT carving " + resource });
                // 16-bit indices can address at most 65535 vertices, so larger meshes switch to
                // 32-bit indices. This must happen before triangles are assigned.
                if (vertexCount > 65000)
                {
                    visual.indexFormat = IndexFormat.UInt32;
                }

                visual.vertices = vertices;
                visual.normals = normals;
                visual.uv = uv;
                // The visual indices are read only here, after the UVs, which matches their place
                // in the file. They must be assigned after the vertices they index.
                visual.triangles = Ints(triangleIndexCount);
                visual.RecalculateBounds();
                // Tangents are derived from the normals and UVs just assigned, so the normal map
                // set in MakeMaterial can shade correctly.
                visual.RecalculateTangents();

                // The collision block follows the visual indices. It holds only positions and
                // indices, so its normals are recalculated.
                collision = Keep(new Mesh { name = "IT carving " + resource + " collider", vertices = Vectors(collisionVertexCount), triangles = Ints(collisionTriangleIndexCount) });
                collision.RecalculateBounds();
                collision.RecalculateNormals();
            }
        }

        // ------------------------------------------------------------------ textures

        private static Texture2D Texture(string resource, bool linear)
        {
            // The 2x2 size is replaced by the image's own size on load. Mipmaps are on, and linear
            // is true only for the normal map so it is not treated as sRGB colour.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!ImageConversion.LoadImage(texture, Bytes(resource)))
            {
                throw new InvalidDataException(resource);
            }

            texture.name = "IT carving " + resource;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 4;
            return Keep(texture);
        }

        private static Sprite CarvingIcon(string key)
        {
            // The sprite is reloaded when the cache has no entry or when Unity reports the cached
            // sprite as destroyed.
            if (!CarvingIcons.TryGetValue(key, out Sprite icon) || icon == null)
            {
                CarvingIcons[key] = icon = Icon("deco_" + key + "_icon.png");
            }

            return icon;
        }

        private static Sprite Icon(string resource)
        {
            // UI icons need no mipmaps. The sprite covers the whole image with its pivot at the
            // centre.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, Bytes(resource)))
            {
                throw new InvalidDataException(resource);
            }

            texture.name = "IT carving " + resource;
            Keep(texture);
            return Keep(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
        }

        /// <summary>
        /// The chosen shader may lack any of the properties set below, so missing ones are skipped
        /// silently.
        /// </summary>
        private static void SetFloat(Material m, string name, float v)
        {
            if (m.HasProperty(name))
            {
                m.SetFloat(name, v);
            }
        }

        /// <summary>The stone material: a copy of a stone creature's material, or a standard material as a fallback, with the carving's textures and a matte finish.</summary>
        private static Material MakeMaterial(string key)
        {
            // The source material is searched in order: the renderer named bodymale on
            // JotunWarrior, then any renderer material on it, then the first one on StoneGolem,
            // then a new Standard or Diffuse material. new Material(stone) makes a copy, so the
            // edits below leave the creature's material unchanged.
            GameObject helmet = PrefabManager.Instance.GetPrefab("JotunWarrior");
            GameObject golem = PrefabManager.Instance.GetPrefab("StoneGolem");
            Material stone = (helmet?.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                  .Where(r => r.name == "bodymale").Select(r => r.sharedMaterial)
                                  .FirstOrDefault(m => m != null))
                             ?? (helmet?.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                  .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null))
                             ?? (golem?.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                                 .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null));
            Material material = Keep(stone != null ? new Material(stone)
                : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse")));
            material.name = "IT carving " + key;

            Texture2D texture = Texture("deco_" + key + ".jpg", false);
            try
            {
                // Compressing and then calling Apply with makeNoLongerReadable frees the CPU copy
                // of the texture. If this fails, the texture stays uncompressed and only a debug
                // line is logged.
                texture.Compress(false);
                texture.Apply(false, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Carving texture compression skipped for " + key + ": " + e.Message);
            }

            material.mainTexture = texture;
            material.color = Color.white;
            // The normal map is loaded only when the shader has a _BumpMap slot, and it is loaded
            // as linear data.
            if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", Texture("deco_" + key + "_n.jpg", true));
                SetFloat(material, "_BumpScale", 1f);
                material.EnableKeyword("_NORMALMAP");
            }

            // The metallic and emission maps, their keywords and the related floats inherited from
            // the copied material are cleared. With gloss set to 0.06, the stone renders matte.
            foreach (string n in new[] { "_MetallicGlossMap", "_EmissionMap" })
            {
                if (material.HasProperty(n))
                {
                    material.SetTexture(n, null);
                }
            }

            material.DisableKeyword("_METALLICGLOSSMAP");
            material.DisableKeyword("_EMISSION");
            foreach (string np in new[] { "_Metallic", "_MetalGloss", "_UseGlossmap", "_Hue", "_Saturation", "_Value" })
            {
                SetFloat(material, np, 0f);
            }

            SetFloat(material, "_Glossiness", 0.06f);
            SetFloat(material, "_GlossMapScale", 0.06f);
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }

            return material;
        }

        private static void RegisterPieces()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;

            // The stone wall is the template, so each clone keeps the wall's Piece component. The
            // wall's collider layer is reused, with the "piece" layer as fallback.
            GameObject stoneWall = PrefabManager.Instance.GetPrefab("stone_wall_1x1");
            if (stoneWall == null)
            {
                Plugin.Log.LogWarning("Stone carvings are not registered: stone_wall_1x1 missing.");
                return;
            }

            Collider wallCollider = stoneWall.GetComponentInChildren<Collider>(true);
            int layer = wallCollider != null ? wallCollider.gameObject.layer : LayerMask.NameToLayer("piece");

            foreach ((string key, string name) in Kinds)
            {
                try
                {
                    ReadMeshes("deco_" + key + ".bin", out Mesh visualMesh, out Mesh colliderMesh);

                    GameObject go = PrefabManager.Instance.CreateClonedPrefab(PieceName(key), stoneWall);
                    // DestroyImmediate removes children at once, so walking the indices downward
                    // avoids skipping any as they shift.
                    for (int i = go.transform.childCount - 1; i >= 0; i--)
                    {
                        Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                    }

                    // The root WearNTear, collider, renderer, mesh filter and LOD group components
                    // are removed, so only the children added below define the carving's shape and
                    // look.
                    foreach (WearNTear living in go.GetComponents<WearNTear>())
                    {
                        Object.DestroyImmediate(living);
                    }

                    foreach (Collider collider in go.GetComponents<Collider>())
                    {
                        Object.DestroyImmediate(collider);
                    }

                    foreach (Renderer renderer in go.GetComponents<Renderer>())
                    {
                        Object.DestroyImmediate(renderer);
                    }

                    foreach (MeshFilter filter in go.GetComponents<MeshFilter>())
                    {
                        Object.DestroyImmediate(filter);
                    }

                    foreach (LODGroup lod in go.GetComponents<LODGroup>())
                    {
                        Object.DestroyImmediate(lod);
                    }

                    // The visual and collider children both sit on the wall's collider layer and
                    // use the meshes read for this carving. Each carving gets its own material.
                    GameObject vis = new GameObject("visual");
                    vis.transform.SetParent(go.transform, false);
                    vis.layer = layer;
                    vis.AddComponent<MeshFilter>().sharedMesh = visualMesh;
                    vis.AddComponent<MeshRenderer>().sharedMaterial = MakeMaterial(key);

                    GameObject col = new GameObject("collider");
                    col.transform.SetParent(go.transform, false);
                    col.layer = layer;
                    col.AddComponent<MeshCollider>().sharedMesh = colliderMesh;

                    // Every placement flag is reset explicitly so no restriction inherited from
                    // the wall's Piece remains. m_name is also the value ForgetPatch removes from
                    // the known recipes.
                    Piece piece = go.GetComponent<Piece>();
                    piece.m_name = name;
                    piece.m_description = Tr.T("A carving from the cave of Astronikus.");
                    piece.m_icon = CarvingIcon(key);
                    piece.m_allowedInDungeons = true;
                    piece.m_groundOnly = false;
                    piece.m_groundPiece = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_waterPiece = false;
                    piece.m_notOnWood = false;
                    piece.m_notOnTiltingSurface = false;
                    piece.m_inCeilingOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_onlyInBiome = 0;
                    piece.m_clipGround = true;
                    piece.m_clipEverything = true;
                    piece.m_noClipping = false;
                    piece.m_comfort = 0;
                    piece.m_enabled = true;
                    piece.m_canBeRemoved = true;
                    piece.m_category = Piece.PieceCategory.Misc;
                    piece.m_usage = Piece.UsageTagFlags.BaseBuilding;

                    // The arguments of each RequirementConfig are item, amount, amount per level
                    // and recover.
                    PieceConfig config = new PieceConfig
                    {
                        PieceTable = "Hammer",
                        Category = "Misc",
                        CraftingStation = "piece_stonecutter",
                        Requirements = new[]
                        {
                            new RequirementConfig("Stone", StoneCost, 0, true),
                            new RequirementConfig("IT_MountainsShard", 1, 0, true),
                        },
                    };
                    // A rejected piece is turned into an exception so the catch below logs it with
                    // its key.
                    if (!PieceManager.Instance.AddPiece(new CustomPiece(go, false, config)))
                    {
                        throw new Exception("Registration rejected: " + PieceName(key));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Stone carving " + key + ": " + e);
                }
            }

            // This runs after the loop and lists every carving name, including any whose
            // registration failed above.
            Plugin.Log.LogDebug("Stone carvings registered in the hammer, Decor tag: " + string.Join(", ", Kinds.Select(k => PieceName(k.key))));
        }

        // ------------------------------------------------------------------ unlock through a scroll

        private static bool Knows(Player player, string pieceObjectName)
        {
            // For example, "IT_Deco_Claw" becomes "Claw", then "claw", then "IT_Carving_claw". The
            // name must start with the piece prefix, or Substring can throw.
            return player.HaveUniqueKey(UnlockKey(pieceObjectName.Substring(PiecePrefix.Length).ToLowerInvariant()));
        }

        /// <summary>The key of the carving of a scroll: the name of its prefab, without its prefix.</summary>
        private static string KeyOfScroll(ItemDrop.ItemData item)
        {
            // A null item, a null drop prefab or any other prefix yields null, and callers treat
            // that as "not a carving scroll".
            string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return prefab != null && prefab.StartsWith(ScrollPrefix, StringComparison.Ordinal)
                ? prefab.Substring(ScrollPrefix.Length).ToLowerInvariant()
                : null;
        }

        private static string DecorationName(string key)
        {
            // For an unknown key, FirstOrDefault returns a default tuple with a null name, so the
            // key itself is translated instead.
            return Tr.T(Kinds.FirstOrDefault(k => k.key == key).name ?? key);
        }

        /// <summary>A carving counts as known only once its scroll was read and its crafting station is known.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        internal static class UnlockPatch
        {
            /// <summary>
            /// Only the IsKnown mode is changed, and only for carving pieces. Here the result is
            /// overwritten, so the game's own answer is discarded.
            /// </summary>
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                if (mode != Player.RequirementMode.IsKnown || piece == null || !piece.gameObject.name.StartsWith(PiecePrefix, StringComparison.Ordinal))
                {
                    return;
                }

                bool known = __instance.HaveUniqueKey(UnlockKey(piece.gameObject.name.Substring(PiecePrefix.Length).ToLowerInvariant()));
                bool stationKnown = true;
                if (piece.m_craftingStation != null)
                {
                    // The private m_knownStations map is read by reflection and looked up by the
                    // station's m_name. A missing map counts as an unknown station.
                    Dictionary<string, int> stations = Traverse.Create(__instance).Field("m_knownStations").GetValue<Dictionary<string, int>>();
                    stationKnown = stations != null && stations.ContainsKey(piece.m_craftingStation.m_name);
                }

                __result = known && stationKnown;
            }
        }

        // The game's own learning only registers a carving once it has been learned from its scroll.
        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        internal static class LearnGuardPatch
        {
            /// <summary>
            /// Returning false skips the game's AddKnownPiece, so a carving is added only when the
            /// player already holds its unlock key. Any other piece passes through.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece)
            {
                return piece == null || !piece.gameObject.name.StartsWith(PiecePrefix, StringComparison.Ordinal) || Knows(__instance, piece.gameObject.name);
            }
        }

        /// <summary>On spawn, carvings not learned from a scroll are dropped from the known recipes.</summary>
        [HarmonyPatch(typeof(Player), "OnSpawned", typeof(bool))]
        internal static class ForgetPatch
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's recipe list is pruned.
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                // The private m_knownRecipes set is read by reflection. A null set leaves nothing
                // to prune.
                HashSet<string> recipes = Traverse.Create(__instance).Field("m_knownRecipes").GetValue<HashSet<string>>();
                if (recipes == null)
                {
                    return;
                }

                foreach ((string key, string name) in Kinds)
                {
                    if (!__instance.HaveUniqueKey(UnlockKey(key)))
                    {
                        recipes.Remove(name);
                    }
                }
            }
        }

        /// <summary>Reading a carving scroll teaches the carving and uses up the scroll.</summary>
        [HarmonyPatch]
        internal static class ConsumePatch
        {
            /// <summary>
            /// This is set only while ConsumePatch runs UpdateKnownRecipesList. LearnedMessagePatch
            /// reads it and clears it.
            /// </summary>
            internal static string LearnedName;

            /// <summary>
            /// The patch targets every ConsumeItem overload declared on Player that returns bool
            /// and takes both an ItemData and an Inventory parameter.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                return typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == "ConsumeItem" && m.ReturnType == typeof(bool)
                                && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))
                                && m.GetParameters().Any(p => p.ParameterType == typeof(Inventory)));
            }

            /// <summary>
            /// When no overload matches, Harmony skips this patch class instead of failing.
            /// </summary>
            private static bool Prepare()
            {
                return TargetMethods().Any();
            }

            /// <summary>
            /// Arguments are picked by type rather than position. Non-local players and items that
            /// are not carving scrolls run the original method.
            /// </summary>
            private static bool Prefix(Player __instance, object[] __args, ref bool __result)
            {
                if (!ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    return true;
                }

                string key = KeyOfScroll(__args.OfType<ItemDrop.ItemData>().FirstOrDefault());
                ItemDrop.ItemData data = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
                if (key == null || data == null)
                {
                    return true;
                }

                // Already knowing the carving shows a message and keeps the scroll. The original
                // method is skipped and reports failure.
                if (__instance.HaveUniqueKey(UnlockKey(key)))
                {
                    __instance.Message(MessageHud.MessageType.Center, Tr.F("You already know how to build the {0}.", DecorationName(key)));
                    __result = false;
                    return false;
                }

                // The player's own inventory is used when the call carried no Inventory argument.
                Inventory inventory = __args.OfType<Inventory>().FirstOrDefault() ?? __instance.GetInventory();
                // The key is stored before the recipe refresh so that LearnGuardPatch and
                // UnlockPatch already accept the carving. The finally block clears LearnedName
                // even if the refresh throws.
                __instance.AddUniqueKey(UnlockKey(key));
                inventory.RemoveOneItem(data);
                LearnedName = DecorationName(key);
                try
                {
                    Traverse.Create(__instance).Method("UpdateKnownRecipesList").GetValue();
                }
                finally
                {
                    LearnedName = null;
                }

                // The original consume path never runs for a carving scroll. Removing the scroll
                // and teaching the carving are done entirely here.
                __result = true;
                return false;
            }
        }

        /// <summary>The unlock message of a carving learned from a scroll names the carving.</summary>
        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
        internal static class LearnedMessagePatch
        {
            /// <summary>
            /// The message is renamed only during a scroll read and only for the new-piece topic.
            /// The first match clears LearnedName, so any later unlock message keeps the default
            /// text.
            /// </summary>
            private static void Prefix(ref string topic, ref string description)
            {
                if (ConsumePatch.LearnedName == null || topic != "$msg_newpiece")
                {
                    return;
                }

                topic = Tr.F("You learned {0}", ConsumePatch.LearnedName);
                description = "";
                ConsumePatch.LearnedName = null;
            }
        }

        /// <summary>The scroll wears the name and the picture of the carving in the recipe list.</summary>
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        internal static class RecipeListPatch
        {
            private static void Postfix(InventoryGui __instance, Recipe recipe)
            {
                // The entry just added by the game is taken to be the last child of the list root,
                // so an empty root is skipped.
                if (!IsScrollRecipe(recipe) || __instance.m_recipeListRoot == null || __instance.m_recipeListRoot.childCount == 0)
                {
                    return;
                }

                // For example, "IT_CarvingScroll_Titan" gives the key "titan".
                string key = recipe.m_item.name.Substring(ScrollPrefix.Length).ToLowerInvariant();
                Transform entry = __instance.m_recipeListRoot.GetChild(__instance.m_recipeListRoot.childCount - 1);
                TMP_Text label = entry.Find("name")?.GetComponent<TMP_Text>();
                if (label != null)
                {
                    label.text = Localization.instance.Localize(DecorationName(key));
                }

                Image icon = entry.Find("icon")?.GetComponent<Image>();
                if (icon != null)
                {
                    icon.sprite = CarvingIcon(key);
                }
            }
        }

        /// <summary>Showing the recipe of a carving scroll: the picture and the text of the carving remain on the panel.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class RecipePanelPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // The private selected recipe is read by reflection, and its Recipe property is
                // read by name. A missing field or property yields null and leaves the panel
                // unchanged.
                object selected = Traverse.Create(__instance).Field("m_selectedRecipe").GetValue();
                Recipe recipe = selected?.GetType().GetProperty("Recipe")?.GetValue(selected) as Recipe;
                if (recipe == null || !IsScrollRecipe(recipe))
                {
                    return;
                }

                string key = recipe.m_item.name.Substring(ScrollPrefix.Length).ToLowerInvariant();
                string name = DecorationName(key);
                __instance.m_recipeName.text = Localization.instance.Localize(name);
                __instance.m_recipeIcon.sprite = CarvingIcon(key);
                __instance.m_recipeDecription.text = Localization.instance.Localize(
                    Tr.F("A carving from the cave of Astronikus. The scroll teaches you to build it with the hammer (Decor tab): 50 Stone and 1 Mountains Shard.", name));
            }
        }
    }
}
