using System;
using UnityEngine;

namespace ImmersiveTrader.Patches;

/// <summary>
/// The map pin for trader camps: the embedded icon, else a copy of Hildir's
/// pin, else none.
/// </summary>
internal static class TraderMapIcon
{
    internal const string LocationPrefix = Patches.TraderCampSpacingPatch.CampPrefix;

    private static Sprite _sprite;
    private static bool _warned;
    internal static Sprite Sprite => _sprite;

    internal static Sprite For(Minimap map)
    {
        // Only a sprite that was found is cached. While none is found, each call retries the load
        // and the scan, but the warning is logged only once.
        if (_sprite != null) return _sprite;
        _sprite = EmbeddedAssets.LoadSprite(
            "ImmersiveTrader.Assets.TraderMapIcon.png",
            "ImmersiveTraderIcon",
            null,
            "Trader map icon resource missing; using Hildir's icon.",
            false,
            true,
            FilterMode.Trilinear);
        if (_sprite != null) return _sprite;

        // Fall back to the existing Hildir pin, or no icon at all.
        foreach (var data in map.m_locationIcons)
        {
            if (data.m_icon == null || data.m_name == null) continue;
            if (data.m_name.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Instantiate makes a copy, so renaming it does not rename Hildir's own sprite.
            _sprite = UnityEngine.Object.Instantiate(data.m_icon);
            _sprite.name = "ImmersiveTraderIcon";
            return _sprite;
        }
        if (!_warned) Plugin.Log.LogWarning("No map icon available; trader camps get no map icon.");
        _warned = true;
        return null;
    }
}
