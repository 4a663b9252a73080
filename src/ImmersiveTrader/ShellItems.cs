using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader;

// Shell items: three collectable shells (Reef, Deep, Pearl). Consuming one
// runs a self-destructing status effect that tells the reader where the
// active sea legend lies (Reef: direction; Deep: direction and biome;
// Pearl: direction, biome and distance band). Eating the shell is
// harmless — food/stamina zeroed. The icon is an embedded PNG, with the
// parchment icon as fallback; the world model is built by ShellWorldModel.

internal static class ShellItems
{
    internal enum Tier
    {
        Reef,
        Deep,
        Pearl
    }

    internal sealed record ShellDefinition(
        string Id,
        string Name,
        string Resource,
        Tier InfoTier,
        string Description);

    /// <summary>
    /// Order sets registration order; Id feeds the prefab name and the status-effect name, so
    /// changing one renames the saved item.
    /// </summary>
    internal static readonly ShellDefinition[] All =
    [
        new ShellDefinition("shell_reef", Tr.T("Reef-Crusted Shell"),
            "ImmersiveTrader.Assets.ShellReef.png", Tier.Reef,
            Tr.T("Hold the shell to your ear to hear a sea legend.")),
        new ShellDefinition("shell_deep", Tr.T("Deep Sea Shell"),
            "ImmersiveTrader.Assets.ShellDeep.png", Tier.Deep,
            Tr.T("Hold the shell to your ear to hear a sea legend.")),
        new ShellDefinition("shell_pearl", Tr.T("Pearl-Bearing Shell"),
            "ImmersiveTrader.Assets.ShellPearl.png", Tier.Pearl,
            Tr.T("Hold the shell to your ear to hear a sea legend."))
    ];

    /// <summary>
    /// Case-insensitive, matching IsRegistered lookups; holds only ids whose item the ItemManager
    /// accepted.
    /// </summary>
    private static readonly HashSet<string> Registered =
        new(StringComparer.OrdinalIgnoreCase);

    internal static string PrefabName(string id) => $"ImmersiveTrader_{id}";

    internal static bool IsRegistered(string id) => Registered.Contains(id);

    /// <summary>
    /// Register the three shells. Requires the base prefab Coins; a shell
    /// that fails to register is logged and skipped.
    /// </summary>
    internal static void Register()
    {
        // Every shell is cloned from this prefab, so without it none is registered.
        GameObject baseItem = PrefabManager.Instance.GetPrefab("Coins");
        if (baseItem == null)
        {
            Plugin.Log.LogError("Shells: base prefab Coins missing; skipping.");
            return;
        }

        foreach (ShellDefinition shell in All)
        {
            // One failing shell is logged and skipped so the others still register.
            try
            {
                RegisterOne(shell, baseItem);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Shell '{shell.Id}' registration failed: {ex}");
            }
        }

        Plugin.Log.LogDebug($"Shells registered: {Registered.Count}/{All.Length} " +
                            $"({string.Join(", ", Registered)}).");
    }

    private static void RegisterOne(ShellDefinition shell, GameObject source)
    {
        // Falls back to the parchment icon when the embedded PNG is missing; if that is null too,
        // the shell is skipped.
        Sprite icon = EmbeddedAssets.LoadSprite(
            shell.Resource,
            "ImmersiveTrader_ShellIcon_" + shell.Id,
            TextureWrapMode.Clamp,
            "Shell icon missing from DLL: " + shell.Resource,
            true,
            true,
            FilterMode.Trilinear) ?? ContractIconRegistry.Parchment;
        if (icon == null)
        {
            Plugin.Log.LogError($"Shell '{shell.Id}': no icon available; skipping.");
            return;
        }

        // One status effect per shell, added to ObjectDB before the item so the consume effect
        // exists when the item references it.
        SE_ShellCompass seCompass = ScriptableObject.CreateInstance<SE_ShellCompass>();
        seCompass.name = "ImmersiveTrader_" + shell.Id;
        seCompass.m_name = shell.Name;
        seCompass.m_tooltip = "";
        seCompass.m_icon = icon;
        // The effect lasts 0.1 seconds, so its message fires from Setup and it is gone at once; a
        // longer TTL would only keep an idle icon.
        seCompass.m_ttl = 0.1f; // self-destructs just after its one application
        seCompass.InfoTier = shell.InfoTier;
        ObjectDB.instance.m_StatusEffects.Add(seCompass);

        // The item is cloned from the source prefab by name; Register returns before calling this
        // when the source is null.
        var itemConfig = new CustomItem(PrefabName(shell.Id), source.name);
        var itemDrop = itemConfig.ItemDrop;
        if (itemDrop == null)
        {
            Plugin.Log.LogError($"Shell '{shell.Id}': clone has no ItemDrop; skipping.");
            return;
        }

        var shared = itemDrop.m_itemData.m_shared;
        shared.m_icons = new[] { icon };
        shared.m_name = shell.Name;
        shared.m_description = shell.Description;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_consumeStatusEffect = seCompass;
        // All food fields are zeroed so eating gives no food, stamina, eitr or regen and takes no
        // food slot time.
        shared.m_food = 0f;
        shared.m_foodStamina = 0f;
        shared.m_foodEitr = 0f;
        shared.m_foodBurnTime = 0f;
        shared.m_foodRegen = 0f;
        shared.m_maxStackSize = 20;
        shared.m_weight = 1f;
        shared.m_value = 0;
        shared.m_teleportable = true;
        shared.m_questItem = false;
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null;
        itemDrop.m_itemData.m_variant = 0;

        // Built before AddItem so the registered prefab already carries the shell model.
        ShellWorldModel.Attach(itemConfig.ItemPrefab, shell.InfoTier);

        if (!ItemManager.Instance.AddItem(itemConfig))
        {
            Plugin.Log.LogError($"Shell '{shell.Id}': ItemManager rejected the item.");
            return;
        }

        // Reached only when every step succeeded, so IsRegistered means the item is live.
        Registered.Add(shell.Id);
    }
}
