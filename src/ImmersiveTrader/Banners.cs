/*
 * Adds a set of cosmetic hammer banners, each locked behind a scroll that teaches it. When vanilla
 * prefabs become available, one handler clones an existing scroll item into one scroll per entry
 * of Kinds. A second handler clones the vanilla banner piece into one piece per entry, each with a
 * shared two-sided cloth mesh and its own material, texture and icon loaded from embedded PNGs.
 * Harmony patches then link the two: a banner counts as known only while the player holds the
 * unlock key built from its Key, reading the scroll adds that key and removes the scroll, and the
 * crafting screen shows the banner in place of the scroll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader
{
    /// <summary>Cosmetic banners to build with the hammer, and the scroll that unlocks each one.</summary>
    internal static class Banners
    {
        /// <summary>
        /// Scroll item names, unlock keys and piece object names are each a prefix followed by a
        /// Kind Key. KeyOfScroll and KeyOfPiece recover the Key by stripping the prefix, and the
        /// prefix is what marks a scroll or piece as a banner's.
        /// </summary>
        internal const string ScrollPrefix = "IT_BannerScroll_";
        internal const string UnlockPrefix = "IT_Banner_";
        internal const string PiecePrefix = "it_banner";
        internal const int BiomeReputation = 3;
        internal const int HypnoReputation = 2;
        /// <summary>
        /// Bytes puts this in front of every resource name, so the Meadows cloth is read from
        /// ImmersiveTrader.Banners.it_bannermeadows.png and its icon from
        /// ImmersiveTrader.Banners.icon_meadows.png.
        /// </summary>
        private const string ResourcePrefix = "ImmersiveTrader.Banners.";

        /// <summary>Gap between the two cloth layers, so they never fight over the same plane.</summary>
        private const float LayerGap = 0.005f;

        /// <summary>
        /// Key ties a scroll, its unlock key and its piece together. Biome, when non-empty, picks
        /// the shard ingredient; the empty one takes raspberries instead. Tier indexes
        /// ShipUpgrades.BiomeColors for the scroll colour, with -1 falling back to red. File names
        /// the embedded cloth and icon images.
        /// </summary>
        internal sealed record Kind(string Key, string Name, string Biome, int Tier, string File);

        /// <summary>
        /// Both registration loops and the forget pass walk this array. Lookups by Key take the
        /// first match, so a repeated Key would never be reached.
        /// </summary>
        internal static readonly Kind[] Kinds =
        {
            new("meadows", Tr.N("Meadows Banner"), "Meadows", 0, "meadows"),
            new("bf",      Tr.N("Black Forest Banner"), "BlackForest", 1, "blackforest"),
            new("swamp",   Tr.N("Swamp Banner"), "Swamp", 2, "swamp"),
            new("mountains", Tr.N("Mountains Banner"), "Mountains", 3, "mountains"),
            new("plains",  Tr.N("Plains Banner"), "Plains", 4, "plains"),
            new("mistlands", Tr.N("Mistlands Banner"), "Mistlands", 5, "mistlands"),
            new("ashlands", Tr.N("Ashlands Banner"), "Ashlands", 6, "ashlands"),
            new("hypno",   Tr.N("Hypnogoogic Banner"), "", -1, "hypno")
        };

        /// <summary>
        /// Sprites built by BannerIcon, keyed by Kind Key. A cached sprite whose Unity object was
        /// destroyed compares equal to null and is built again.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Icons = new();

        internal static string PieceName(string key) => PiecePrefix + key;
        internal static string ScrollName(string key) => ScrollPrefix + key;
        private static string UnlockKey(string key) => UnlockPrefix + key;

        /// <summary>
        /// Gives null when no prefab with that scroll name exists, because the null-conditional
        /// stops before GetComponent.
        /// </summary>
        internal static ItemDrop Scroll(ObjectDB db, string key) =>
            db.GetItemPrefab(ScrollName(key))?.GetComponent<ItemDrop>();

        /// <summary>
        /// Recognises a banner scroll recipe by its product's prefab name. Both recipe UI patches
        /// use it as their gate.
        /// </summary>
        internal static bool IsScrollRecipe(Recipe recipe) => recipe != null && recipe.m_item != null
            && recipe.m_item.name.StartsWith(ScrollPrefix, StringComparison.Ordinal);

        /// <summary>The recipe's own requirements text, so the decree, the quest and the cost the
        /// hammer shows never quote three different prices.</summary>
        private static string BuildCost(Kind kind) => kind.Biome.Length > 0
            ? Tr.F("2 Finewood, 6 Leather scraps and 1 {0} Shard", Tr.T(BiomeWords(kind.Biome)))
            : Tr.T("2 Finewood, 6 Leather scraps and 4 Raspberries");

        /// <summary>The words the player reads, which are not the enum's spelling.</summary>
        private static string BiomeWords(string biome) => biome switch
        {
            "BlackForest" => "Black Forest",
            _ => biome
        };

        /// <summary>
        /// Only subscribes here. Both handlers clone vanilla prefabs, and those can only be fetched
        /// once Jotunn raises OnVanillaPrefabsAvailable.
        /// </summary>
        internal static void Start(Plugin plugin)
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterScroll;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;
        }

        // --- the scroll -------------------------------------------------

        private static void RegisterScroll()
        {
            // Unsubscribes first, so a later raising of the event does not clone and register the
            // scrolls a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterScroll;
            var source = PrefabManager.Instance.GetPrefab("ImmersiveTrader_EnhancementScroll_embers");
            if (source == null || source.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogError("Banner scrolls: the scroll to copy is missing.");
                return;
            }
            // Each kind has its own try block, so a failure is logged and the remaining scrolls
            // still register.
            foreach (var kind in Kinds)
            {
                try
                {
                    var prefab = PrefabManager.Instance.CreateClonedPrefab(ScrollName(kind.Key), source);
                    WorldItemPhysics.NormalizeClone(prefab);
                    // The scroll gets a SharedData object of its own, filled field by field from
                    // the source's, private fields included. Reference fields still point at the
                    // source's objects, which is why m_icons is replaced with a new array below
                    // rather than edited in place.
                    var shared = new ItemDrop.ItemData.SharedData();
                    foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(
                                 BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        f.SetValue(shared, f.GetValue(source.GetComponent<ItemDrop>().m_itemData.m_shared));
                    // m_dropPrefab pointing at the clone is what KeyOfScroll later reads to
                    // recover the Key from an inventory item.
                    prefab.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
                    {
                        m_shared = shared, m_dropPrefab = prefab
                    };
                    shared.m_name = Tr.F("Scroll: {0}", Tr.T(kind.Name));
                    shared.m_description = Tr.F(
                        "Read it to learn to build the {0} with the hammer (Decor tab): {1}. " +
                        "You can give it to another player, who learns from it in his turn.",
                        Tr.T(kind.Name), BuildCost(kind));
                    // One per stack, and Consumable, so using the scroll goes through
                    // Player.ConsumeItem, where ConsumePatch takes over.
                    shared.m_maxStackSize = 1;
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    ItemKit.Apply(shared, ScrollName(kind.Key), ItemRole.Loot);
                    // Set after ItemKit.Apply so this value stands whatever that call assigns.
                    shared.m_value = 0;
                    if (shared.m_icons is { Length: > 0 })
                        shared.m_icons = new[] { ImmersiveTrader.Quests.QuestItems.LetterIcon(
                            ScrollColour(kind), shared.m_icons[0]) };
                    // Cleared so reading a banner scroll carries none of the source scroll's
                    // status effect.
                    shared.m_consumeStatusEffect = null;
                    ImmersiveTrader.Quests.QuestItems.ScrollGlow(prefab, ScrollColour(kind),
                        Color.Lerp(ScrollColour(kind), Color.white, 0.5f));
                    // A rejected registration is turned into an exception so the same catch logs
                    // it with the kind's Key.
                    if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
                        throw new Exception("Registration rejected: " + ScrollName(kind.Key));
                }
                catch (Exception e) { Plugin.Log.LogError($"Banner scroll {kind.Key}: {e}"); }
            }
        }

        /// <summary>The biome's colour for the scroll, red for banners outside the biome tiers.</summary>
        private static Color ScrollColour(Kind kind)
        {
            // The Hypnogoogic banner has Tier -1 and gets the red (0.75, 0.12, 0.10), as does any
            // Tier past the end of BiomeColors.
            if (kind.Tier < 0 || kind.Tier >= ShipUpgrades.BiomeColors.Length)
                return new Color(0.75f, 0.12f, 0.10f);
            return ShipUpgrades.BiomeColors[kind.Tier];
        }

        // --- pieces ---------------------------------------------------------

        /// <summary>The cloth is one quad with a single image stretched over it, which reads as a
        /// backwards banner from the other side. Duplicating the geometry with mirrored texture
        /// coordinates gives each side an image that reads the right way. The copy is offset by a hair
        /// along X, because two quads on the exact same plane fight for every pixel below them.</summary>
        private static Mesh AcrossMesh(Mesh source)
        {
            var vertices = source.vertices;
            var normals = source.normals;
            var tangents = source.tangents;
            var triangles = source.triangles;
            // The extent along Z and Y is taken as the cloth's width and height; the X offset
            // below treats X as the direction the cloth faces.
            float minZ = vertices.Min(p => p.z), maxZ = vertices.Max(p => p.z);
            float minY = vertices.Min(p => p.y), maxY = vertices.Max(p => p.y);
            int n = vertices.Length;

            var v = new Vector3[n * 2];
            var nor = new Vector3[n * 2];
            var uv = new Vector2[n * 2];
            var tan = new Vector4[n * 2];
            for (int i = 0; i < n; i++)
            {
                // Texture coordinates come from each vertex's position, not from the source UVs: a
                // vertex at the minimum Z has fromLeft 0 and one at the maximum has fromLeft 1.
                float fromLeft = (vertices[i].z - minZ) / (maxZ - minZ);
                float fromTop = (vertices[i].y - minY) / (maxY - minY);
                v[i] = vertices[i] + new Vector3(LayerGap, 0f, 0f);
                nor[i] = normals[i];
                // The copy moved by +LayerGap on X takes 1 - fromLeft, which mirrors its image
                // horizontally. The copy at -LayerGap keeps fromLeft. Both keep the source
                // normals.
                uv[i] = new Vector2(1f - fromLeft, fromTop);
                v[i + n] = vertices[i] - new Vector3(LayerGap, 0f, 0f);
                nor[i + n] = normals[i];
                uv[i + n] = new Vector2(fromLeft, fromTop);
                // Tangents are copied only when the source has exactly one per vertex; otherwise
                // they are not assigned to the new mesh at all.
                if (tangents.Length == n) { tan[i] = tangents[i]; tan[i + n] = tangents[i]; }
            }
            var tri = new int[triangles.Length * 2];
            for (int i = 0; i < triangles.Length; i++)
            {
                tri[i] = triangles[i];
                // The second half repeats every triangle on the copied vertices by adding n, with
                // the same winding. With four vertices, triangle (0, 1, 2) also appears as (4, 5,
                // 6).
                tri[triangles.Length + i] = triangles[i] + n;
            }
            // One mesh is built and shared by every banner piece. Keep stops Unity from unloading
            // it while no scene object uses it.
            var mesh = Keep(new Mesh { name = "IT banner cloth", vertices = v, normals = nor, uv = uv, triangles = tri });
            if (tangents.Length == n) mesh.tangents = tan;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void RegisterPieces()
        {
            // Unsubscribes first so the pieces are cloned and registered at most once.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            var source = PrefabManager.Instance.GetPrefab("piece_banner01");
            // The vanilla banner's cloth is its child named default; the same child is looked up
            // again on each clone.
            var cloth = source?.transform.Find("default");
            var mesh = cloth?.GetComponent<MeshFilter>()?.sharedMesh;
            var material = cloth?.GetComponent<MeshRenderer>()?.sharedMaterial;
            if (source == null || mesh == null || material == null)
            {
                Plugin.Log.LogWarning("Banners are not registered: piece_banner01 (its cloth) is missing.");
                return;
            }
            Mesh doubled;
            // If the doubled mesh cannot be built, no banner is registered at all, since every
            // kind depends on it.
            try { doubled = AcrossMesh(mesh); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Banners are not registered: the cloth mesh cannot be read ({e.Message})");
                return;
            }
            foreach (var kind in Kinds)
            {
                try
                {
                    var prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName(kind.Key), source);
                    var clothClone = prefab.transform.Find("default")
                        ?? throw new Exception("the clone has no cloth");
                    clothClone.GetComponent<MeshFilter>().sharedMesh = doubled;
                    // Each kind gets its own copy of the vanilla cloth material, so changing one
                    // banner's texture leaves the others and the vanilla banner untouched.
                    var own = Keep(new Material(material) { name = "IT banner " + kind.Key });
                    own.mainTexture = Cloth(kind.File);
                    // The vanilla normal map is removed, and the colour set to white below, so
                    // only the new texture shapes and colours the cloth.
                    if (own.HasProperty("_BumpMap")) own.SetTexture("_BumpMap", null);
                    own.color = Color.white;
                    clothClone.GetComponent<MeshRenderer>().sharedMaterial = own;
                    var piece = prefab.GetComponent<Piece>();
                    piece.m_name = kind.Name;
                    piece.m_description = Tr.T("A banner of the traders.");
                    piece.m_icon = BannerIcon(kind.Key);
                    piece.m_enabled = true;
                    piece.m_usage = Piece.UsageTagFlags.Misc;
                    var requirements = new List<RequirementConfig>
                    {
                        new("FineWood", 2, 0, true),
                        new("LeatherScraps", 6, 0, true)
                    };
                    // The shard name is built from Biome, so the Black Forest banner asks for
                    // IT_BlackForestShard. The Hypnogoogic banner has an empty Biome and takes 4
                    // Raspberry instead, matching BuildCost's two wordings.
                    if (kind.Biome.Length > 0) requirements.Add(new("IT_" + kind.Biome + "Shard", 1, 0, true));
                    else requirements.Add(new("Raspberry", 4, 0, true));
                    // Every kind goes in the hammer's Furniture category with its three
                    // requirements; the last argument of each requirement is true.
                    var config = new PieceConfig
                    {
                        PieceTable = "Hammer",
                        Category = "Furniture",
                        Requirements = requirements.ToArray()
                    };
                    if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config)))
                        throw new Exception("Registration rejected: " + PieceName(kind.Key));
                }
                catch (Exception e) { Plugin.Log.LogError($"Banner {kind.Key}: {e}"); }
            }
            Plugin.Log.LogDebug("Banners registered in the hammer, Decor tag: " +
                string.Join(", ", Kinds.Select(k => PieceName(k.Key))));
        }

        /// <summary>
        /// Reads an embedded resource completely into memory. A missing resource throws, and inside
        /// the registration loops the per-kind catch logs it.
        /// </summary>
        private static byte[] Bytes(string name)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + name)
                ?? throw new FileNotFoundException("Missing embedded banner resource: " + name);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        /// <summary>
        /// DontUnloadUnusedAsset keeps runtime-made assets alive when they are referenced only by
        /// prefabs. The same object is returned so the call can wrap a constructor.
        /// </summary>
        private static T Keep<T>(T asset) where T : UnityEngine.Object
        {
            asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return asset;
        }

        private static Texture2D Cloth(string file)
        {
            // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG. Mipmaps are on for the cloth.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!texture.LoadImage(Bytes(PiecePrefix + file + ".png"))) throw new InvalidDataException(PiecePrefix + file);
            texture.name = "IT banner " + file;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 4;
            // Apply(false, true) uploads the compressed texture and drops the CPU copy. If
            // compression fails, the message is logged at debug level and the uncompressed texture
            // is kept.
            try { texture.Compress(false); texture.Apply(false, true); }
            catch (Exception e) { Plugin.Log.LogDebug($"Banner texture compression skipped for {file}: {e.Message}"); }
            return Keep(texture);
        }

        internal static Sprite BannerIcon(string key)
        {
            // Returns the cached sprite when one is still alive. Otherwise First throws for a Key
            // that no Kind has.
            if (Icons.TryGetValue(key, out var cached) && cached != null) return cached;
            var file = Kinds.First(k => k.Key == key).File;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(Bytes("icon_" + file + ".png"))) throw new InvalidDataException("icon_" + file);
            texture.name = "IT banner icon " + file;
            Keep(texture);
            // The sprite covers the whole icon texture with a centred pivot, and is cached under
            // its Key.
            return Icons[key] = Keep(Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)));
        }

        // --- learning and forgetting ---------------------------------

        private static bool IsBanner(Piece piece) => piece != null
            && piece.gameObject.name.StartsWith(PiecePrefix, StringComparison.Ordinal);

        /// <summary>
        /// Strips the prefix only, so it_bannerswamp gives swamp.
        /// </summary>
        private static string KeyOfPiece(string pieceObjectName) => pieceObjectName.Substring(PiecePrefix.Length);

        private static bool Knows(Player player, string pieceObjectName) =>
            player.HaveUniqueKey(UnlockKey(KeyOfPiece(pieceObjectName)));

        /// <summary>
        /// Gives null for a null item, an item without a drop prefab, or any item that is not a
        /// banner scroll. IT_BannerScroll_plains gives plains.
        /// </summary>
        private static string KeyOfScroll(ItemDrop.ItemData item)
        {
            var name = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (name == null || !name.StartsWith(ScrollPrefix, StringComparison.Ordinal)) return null;
            return name.Substring(ScrollPrefix.Length);
        }

        /// <summary>
        /// Falls back to the raw Key when no Kind matches it.
        /// </summary>
        private static string BannerName(string key) =>
            Tr.T(Kinds.FirstOrDefault(k => k.Key == key)?.Name ?? key);

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        internal static class UnlockPatch
        {
            /// <summary>
            /// Only answers for IsKnown on banners, and replaces vanilla's result instead of
            /// combining with it. A banner is known when the player holds its unlock key and, if
            /// the piece names a crafting station, that station's name is in the private
            /// m_knownStations. A missing dictionary counts as unknown.
            /// </summary>
            private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode,
                ref bool __result)
            {
                if (mode != Player.RequirementMode.IsKnown || !IsBanner(piece)) return;
                var knows = __instance.HaveUniqueKey(UnlockKey(KeyOfPiece(piece.gameObject.name)));
                var second = true;
                if (piece.m_craftingStation != null)
                {
                    var stations = Traverse.Create(__instance).Field("m_knownStations")
                        .GetValue<Dictionary<string, int>>();
                    second = stations != null && stations.ContainsKey(piece.m_craftingStation.m_name);
                }
                __result = knows && second;
            }
        }

        /// <summary>The game fills m_knownPieces with every piece of the tables on spawn, so a banner has
        /// to be refused there or it would come back from a reload already learned.</summary>
        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        internal static class LearnGuardPatch
        {
            /// <summary>
            /// Returning false skips vanilla AddKnownPiece, so a banner enters the known pieces
            /// only while the player holds its unlock key.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece)
                => !IsBanner(piece) || Knows(__instance, piece.gameObject.name);
        }

        [HarmonyPatch(typeof(Player), "OnSpawned", typeof(bool))]
        internal static class ForgetPatch
        {
            /// <summary>
            /// Acts only for the local player. For every kind whose unlock key is missing, the
            /// kind's Name is removed from the private m_knownRecipes.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var recipes = Traverse.Create(__instance).Field("m_knownRecipes").GetValue<HashSet<string>>();
                if (recipes == null) return;
                foreach (var kind in Kinds)
                    if (!__instance.HaveUniqueKey(UnlockKey(kind.Key))) recipes.Remove(kind.Name);
            }
        }

        [HarmonyPatch]
        internal static class ConsumePatch
        {
            /// <summary>
            /// Set only around the UpdateKnownRecipesList call in ConsumePatch. LearnedMessagePatch
            /// reads it and clears it, and the finally there clears it even when no message was
            /// queued.
            /// </summary>
            internal static string LearnedName;

            /// <summary>
            /// Matches every bool-returning ConsumeItem on Player that takes both an ItemData and
            /// an Inventory, whatever the other parameters are.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == "ConsumeItem" && m.ReturnType == typeof(bool)
                        && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData))
                        && m.GetParameters().Any(p => p.ParameterType == typeof(Inventory)));

            /// <summary>
            /// Harmony skips the patch when no overload matches, instead of failing on an empty
            /// target list.
            /// </summary>
            private static bool Prepare() => TargetMethods().Any();

            /// <summary>
            /// Returns true for other players and non-scroll items, so vanilla runs for them. For a
            /// banner scroll, vanilla is always skipped. A known banner gets a message and false,
            /// and the scroll stays. An unknown one gets its key, loses one scroll and then
            /// refreshes the known lists.
            /// </summary>
            private static bool Prefix(Player __instance, object[] __args, ref bool __result)
            {
                if (__instance != Player.m_localPlayer) return true;
                var item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
                var key = KeyOfScroll(item);
                if (key == null || item == null) return true;
                if (__instance.HaveUniqueKey(UnlockKey(key)))
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        Tr.F("You already know how to build the {0}.", BannerName(key)));
                    __result = false;
                    return false;
                }
                // Falls back to the player's own inventory when the matched overload's Inventory
                // argument is null.
                var inventory = __args.OfType<Inventory>().FirstOrDefault() ?? __instance.GetInventory();
                // The key is added before the refresh below, so UnlockPatch and LearnGuardPatch
                // let the banner in during that refresh and its unlock message is queued while
                // LearnedName is set.
                __instance.AddUniqueKey(UnlockKey(key));
                inventory.RemoveOneItem(item);
                LearnedName = BannerName(key);
                try { Traverse.Create(__instance).Method("UpdateKnownRecipesList").GetValue(); }
                finally { LearnedName = null; }
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
        internal static class LearnedMessagePatch
        {
            /// <summary>
            /// Rewrites the first new-piece message queued while LearnedName is set, then clears
            /// the name so later unlocks keep vanilla's text. The description is emptied.
            /// </summary>
            private static void Prefix(ref string topic, ref string description)
            {
                if (ConsumePatch.LearnedName == null || topic != "$msg_newpiece") return;
                topic = Tr.F("You learned {0}", ConsumePatch.LearnedName);
                description = "";
                ConsumePatch.LearnedName = null;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        internal static class RecipeListPatch
        {
            /// <summary>
            /// Assumes the row just added is the list root's last child, and swaps its label and
            /// icon for the banner's.
            /// </summary>
            private static void Postfix(InventoryGui __instance, Recipe recipe)
            {
                if (!IsScrollRecipe(recipe) || __instance.m_recipeListRoot == null
                    || __instance.m_recipeListRoot.childCount == 0) return;
                var key = recipe.m_item.name.Substring(ScrollPrefix.Length);
                var row = __instance.m_recipeListRoot.GetChild(__instance.m_recipeListRoot.childCount - 1);
                var label = row.Find("name")?.GetComponent<TMP_Text>();
                if (label != null) label.text = Localization.instance.Localize(BannerName(key));
                var icon = row.Find("icon")?.GetComponent<Image>();
                if (icon != null) icon.sprite = BannerIcon(key);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class RecipePanelPatch
        {
            /// <summary>
            /// The private m_selectedRecipe is read through its Recipe property by reflection. For
            /// a banner scroll, the panel's name, icon and description are replaced with the
            /// banner's, and Kinds.First throws if the scroll's Key has no Kind.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                var selected = Traverse.Create(__instance).Field("m_selectedRecipe").GetValue();
                var recipe = selected?.GetType().GetProperty("Recipe")?.GetValue(selected) as Recipe;
                if (recipe == null || !IsScrollRecipe(recipe)) return;
                var key = recipe.m_item.name.Substring(ScrollPrefix.Length);
                var kind = Kinds.First(k => k.Key == key);
                var name = BannerName(key);
                __instance.m_recipeName.text = Localization.instance.Localize(name);
                __instance.m_recipeIcon.sprite = BannerIcon(key);
                __instance.m_recipeDecription.text = Localization.instance.Localize(
                    Tr.F("A banner of the traders. The scroll teaches you to build it with the hammer " +
                        "(Decor tab): {0}.", BuildCost(kind)));
            }
        }
    }
}
