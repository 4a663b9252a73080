/*
 * Builds a personal chest that a player carries as an item and places as a piece. Start declares
 * the item and hooks Register to the vanilla-prefabs event. Register clones the black-metal chest
 * into a private placeable piece, and clones the hoe into a tool whose own build table holds only
 * that piece. Mark writes the owner id and trader into the item's custom data, and Owner and
 * Trader read them back. Recipes yields one recipe per biome whose core item exists, and Icon
 * composes the item's picture off-screen from the chest and hammer sprites.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Depots;

/// <summary>The depot: a chest a player carries and places, every player's own.</summary>
internal static class Depot
{
    /// <summary>
    /// Item prefab name; Is and IsRecipe compare against it exactly, so a renamed clone of the item
    /// would not match.
    /// </summary>
    internal const string ItemName = "IT_Depot";
    /// <summary>
    /// Piece prefab name; IsPiece matches it by prefix, so placed instances whose names carry a
    /// clone suffix still count.
    /// </summary>
    internal const string PieceName = "IT_DepotPiece";
    internal const string Name = "Depot";
    /// <summary>
    /// Used as every depot recipe's MinLevel.
    /// </summary>
    internal const int MinReputation = 2;
    /// <summary>Cores one depot costs.</summary>
    internal const int CoresPerDepot = 2;
    /// <summary>
    /// Custom-data keys that Mark writes and that Owner and Trader read.
    /// </summary>
    private const string OwnerKey = "it_depot_owner";
    private const string TraderKey = "it_depot_trader";
    /// <summary>
    /// The position in this array is the tier: Recipes looks up the core "IT_" + biome + "Core"
    /// (index 2 gives "IT_SwampCore") and passes the same index to ArmorBiomeAllowed.
    /// </summary>
    private static readonly string[] Biomes =
        ["Meadows", "BlackForest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands"];

    /// <summary>
    /// Inactive holder created on the first Register call; the build table placed under it outlives
    /// scene loads and stays switched off.
    /// </summary>
    private static GameObject storage;

    /// <summary>
    /// Must be called before vanilla prefabs become available, because Register runs only from that
    /// event.
    /// </summary>
    internal static void Start()
    {
        ItemKit.Declare(ItemName, ItemRole.Loot);
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    /// <summary>Whether the item is one of our depots, carried or dropped.</summary>
    internal static bool Is(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName;

    /// <summary>Whether the prefab is our deployed chest, or one of its clones.</summary>
    internal static bool IsPiece(GameObject piece) =>
        piece != null && piece.name.StartsWith(PieceName, StringComparison.Ordinal);

    /// <summary>Whether the recipe is one of our depot recipes, whatever its biome.</summary>
    internal static bool IsRecipe(Recipe recipe) =>
        recipe != null && recipe.m_item != null && recipe.m_item.gameObject.name == ItemName;

    /// <summary>The id of the owner, 0 for a depot with no owner.</summary>
    internal static long Owner(ItemDrop.ItemData item) =>
        item.m_customData.TryGetValue(OwnerKey, out var value) && long.TryParse(value, out var id) ? id : 0L;

    /// <summary>The trader the depot was made by, empty when none is kept.</summary>
    internal static string Trader(ItemDrop.ItemData item) =>
        item.m_customData.TryGetValue(TraderKey, out var value) ? value : string.Empty;

    /// <summary>Remembers whose depot the item is, and of which trader.</summary>
    internal static void Mark(ItemDrop.ItemData item, long owner, string trader)
    {
        // Written with the invariant culture so that Owner's long.TryParse reads it back in any
        // locale; if the key is missing or the text is not a number, Owner gives 0.
        item.m_customData[OwnerKey] = owner.ToString(CultureInfo.InvariantCulture);
        item.m_customData[TraderKey] = trader;
    }

    /// <summary>One depot recipe per biome core, each allowed only where the player may use that
    /// biome's armor.</summary>
    internal static IEnumerable<ObriNia.Crafting.RecipeDef> Recipes(ObjectDB db)
    {
        // Before Register has added the item, this is null and the sequence is empty.
        var result = db.GetItemPrefab(ItemName)?.GetComponent<ItemDrop>();
        if (result == null)
        {
            yield break;
        }

        for (var tier = 0; tier < Biomes.Length; tier++)
        {
            // A biome whose core item is not registered is skipped, so the sequence can hold fewer
            // recipes than there are biomes.
            var core = db.GetItemPrefab("IT_" + Biomes[tier] + "Core")?.GetComponent<ItemDrop>();
            if (core == null)
            {
                continue;
            }

            // A for-loop variable is one variable shared by all iterations, so capturing tier
            // directly would make every Allowed lambda see its final value, 7; this per-iteration
            // copy keeps each recipe's own tier.
            var skinTier = tier;
            yield return new ObriNia.Crafting.RecipeDef
            {
                Key = "Depot_" + Biomes[tier],
                Result = result,
                Costs = [new KeyValuePair<ItemDrop, int>(core, CoresPerDepot)],
                Known = true,
                MinLevel = MinReputation,
                Allowed = player => TraderTable.ArmorBiomeAllowed(player, skinTier),
            };
        }
    }


    /// <summary>
    /// Builds the piece, its build table and the carried item in that order, since the table needs
    /// the piece and the item needs the table.
    /// </summary>
    private static void Register()
    {
        try
        {
            // The chest is the source of the piece and the item's look, the hoe of the item and
            // its table, and the hammer only of the icon overlay.
            var chest = PrefabManager.Instance.GetPrefab("piece_chest_blackmetal");
            var hoe = PrefabManager.Instance.GetPrefab("Hoe");
            var hammer = PrefabManager.Instance.GetPrefab("Hammer");
            var buildPieces = hoe != null ? hoe.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            // On a missing source it returns while still subscribed, so a later firing of the
            // event tries again.
            if (chest == null || hoe == null || hammer == null || buildPieces == null)
            {
                Plugin.Log.LogWarning("The Depot was not made: the game's chest, hoe or hammer is missing.");
                return;
            }

            var description = Tr.T("Your own chest. Hold it from the hotbar and place it, as with the hammer, inside the dome of the trader who sold it. Only you can open it, or take it back with the hammer when it is empty.");
            // Falls back to the plain chest icon when composing fails or the hammer has no icon.
            var icon = Icon(chest.GetComponent<Piece>()?.m_icon, hammer.GetComponent<ItemDrop>()?.m_itemData.GetIcon());

            var prefab = PrefabManager.Instance.CreateClonedPrefab(PieceName, chest);
            // The game's wear-and-tear component is removed from the clone, so the placed depot
            // does not have it.
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                UnityEngine.Object.DestroyImmediate(wear);
            }
            var pieceComponent = prefab.GetComponent<Piece>();
            pieceComponent.m_name = Name;
            pieceComponent.m_description = description;
            // With no resources and no crafting station, placing the piece consumes nothing and
            // needs no workbench.
            pieceComponent.m_resources = [];
            pieceComponent.m_craftingStation = null;
            pieceComponent.m_canBeRemoved = true;
            // The category of the first piece of the hoe's table, if it has one.
            var firstPiece = buildPieces.m_pieces.Count > 0 ? buildPieces.m_pieces[0].GetComponent<Piece>() : null;
            // When the hoe's table is empty or its first entry has no Piece, the chest's own
            // category stays.
            if (firstPiece != null)
            {
                pieceComponent.m_category = firstPiece.m_category;
            }
            if (icon != null)
            {
                pieceComponent.m_icon = icon;
            }
            // A 6 by 4 grid gives 24 slots; Private lets only its creator open it, and
            // autoDestroyEmpty off keeps an empty depot standing.
            var container = prefab.GetComponent<Container>();
            container.m_name = Name;
            container.m_width = 6;
            container.m_height = 4;
            container.m_privacy = Container.PrivacySetting.Private;
            container.m_checkGuardStone = true;
            container.m_autoDestroyEmpty = false;
            // DepotChest is added before the prefab is registered, so every placed copy carries
            // it.
            prefab.AddComponent<DepotChest>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));

            // The item's own build table holds the depot alone; it is kept switched off under a
            // holder that survives scene loads.
            if (storage == null)
            {
                // Created inactive and marked DontDestroyOnLoad, so anything parented to it is
                // neither active nor lost when scenes change.
                storage = new GameObject("IT_DepotParts");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
            }
            // A copy of the hoe's table is used, so the hoe keeps its own pieces; parenting it to
            // the inactive holder keeps the copy inactive.
            var table = UnityEngine.Object.Instantiate(buildPieces.gameObject, storage.transform, false);
            table.name = "IT_DepotPieceTable";
            var tableData = table.GetComponent<PieceTable>();
            // The depot piece is the only entry, so holding the item offers nothing else to build.
            tableData.m_pieces = [prefab];
            // This table cannot be used to remove pieces.
            tableData.m_canRemovePieces = false;

            // Cloning the hoe gives an item that already works as a build tool; pointing
            // m_buildPieces at the new table is what changes what it builds.
            var itemPrefab = PrefabManager.Instance.CreateClonedPrefab(ItemName, hoe);
            var drop = itemPrefab.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = Name;
            shared.m_description = description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_buildPieces = tableData;
            // Stack size and quality of 1 keep each depot a separate item, which lets each one
            // carry its own owner and trader data.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 5f;
            shared.m_value = 0;
            // Not teleportable, weightless durability off and worth 0 to traders.
            shared.m_teleportable = false;
            shared.m_useDurability = false;
            if (icon != null)
            {
                shared.m_icons = [icon];
            }
            // A dropped depot is not removed automatically.
            drop.m_autoDestroy = false;
            // The cloned hoe's own meshes are hidden.
            foreach (var renderer in itemPrefab.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer inherited from the hoe, including inactive ones, is hidden before
                // the chest look is added, so that later look is left untouched.
                renderer.enabled = false;
            }

            // The chest's "New" visual, shrunk and stripped of colliders, so a dropped depot looks
            // like a chest.
            var look = chest.transform.Find("New");
            if (look != null)
            {
                // A copy of the chest's look scaled to 30% becomes the visible model of the
                // carried or dropped item.
                var visual = UnityEngine.Object.Instantiate(look.gameObject, itemPrefab.transform, false);
                visual.name = "depot_look";
                visual.transform.localScale = look.localScale * 0.3f;
                foreach (var collider in visual.GetComponentsInChildren<Collider>(true))
                {
                    // Its colliders are removed so that only the item's own colliders remain.
                    UnityEngine.Object.DestroyImmediate(collider);
                }
                foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Every renderer in the copy is switched on, whatever its state was in the
                    // chest.
                    renderer.enabled = true;
                }
            }

            ItemManager.Instance.AddItem(new CustomItem(itemPrefab, false));
            Plugin.Log.LogInfo("The Depot is made.");
            // It unsubscribes only after success; a failed run stays subscribed and is tried
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }
        catch (Exception e)
        {
            // Exceptions are logged instead of propagating to the event's other handlers, and the
            // subscription stays.
            Plugin.Log.LogError("The Depot was not made: " + e);
        }
    }

    /// <summary>The chest picture with the hammer drawn in one corner. The sprites are read through a
    /// render texture, since their textures may not be readable.</summary>
    private static Sprite Icon(Sprite chest, Sprite hammer)
    {
        // With a missing sprite, or with no graphics device, as on a headless server where render
        // textures can't be read, the chest sprite is returned unchanged; it may be null.
        if (chest == null || hammer == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return chest;
        }

        try
        {
            // The chest fills 64×64; the hammer is drawn at 32×32 over one quarter of it.
            const int Size = 64;
            var canvas = Pixels(chest, Size, Size);
            var overlay = Pixels(hammer, Size / 2, Size / 2);
            for (var y = 0; y < Size / 2; y++)
            {
                for (var x = 0; x < Size / 2; x++)
                {
                    // Row y, column 32 + x. GetPixels arrays start at the bottom-left, so rows
                    // 0–31 and columns 32–63 are the bottom-right quarter; for example y = 0, x =
                    // 0 gives index 32.
                    var index = y * Size + Size / 2 + x;
                    var top = overlay[y * (Size / 2) + x];
                    var bottom = canvas[index];
                    // This is the standard "over" blend. If the hammer's alpha is 0.5 and the
                    // chest's is 1, the result alpha is 0.5 + 1 × 0.5 = 1, and each channel is
                    // half the hammer plus half the chest.
                    var alpha = top.a + bottom.a * (1f - top.a);
                    // A result alpha of 0 becomes transparent, which also avoids dividing by zero.
                    canvas[index] = alpha <= 0f
                        ? Color.clear
                        : new Color(
                            (top.r * top.a + bottom.r * bottom.a * (1f - top.a)) / alpha,
                            (top.g * top.a + bottom.g * bottom.a * (1f - top.a)) / alpha,
                            (top.b * top.a + bottom.b * bottom.a * (1f - top.a)) / alpha,
                            alpha);
                }
            }
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "IT_DepotIcon" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(canvas);
            texture.Apply();
            // A pixels-per-unit value of 64 makes the sprite one unit wide, with its pivot at the
            // centre.
            return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), Size);
        }
        catch (Exception e)
        {
            // Any failure leaves the plain chest icon in use.
            Plugin.Log.LogWarning("The Depot's picture could not be put together: " + e.Message);
            return chest;
        }
    }

    /// <summary>A sprite's part of its texture, redrawn at the size wanted.</summary>
    private static Color[] Pixels(Sprite sprite, int width, int height)
    {
        // Sprites can sit in an atlas, so only textureRect is copied, not the whole texture.
        var source = sprite.texture;
        var frame = sprite.textureRect;
        var staging = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        var previous = RenderTexture.active;
        try
        {
            // Scale and offset are the frame's size and position as fractions of the texture. A
            // 128×128 frame at (256, 0) in a 512×512 texture gives a scale of (0.25, 0.25) and an
            // offset of (0.5, 0), and that region is stretched to width × height.
            Graphics.Blit(source, staging,
                new Vector2(frame.width / source.width, frame.height / source.height),
                new Vector2(frame.x / source.width, frame.y / source.height));
            // ReadPixels reads from the active render texture, so the staging texture is made
            // active first.
            RenderTexture.active = staging;
            var readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readable.Apply();
            var pixels = readable.GetPixels();
            // The pixels are already copied into the array, so the temporary texture can go.
            UnityEngine.Object.Destroy(readable);
            return pixels;
        }
        finally
        {
            // The previously active render texture is restored and the staging one released even
            // when reading throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(staging);
        }
    }
}
