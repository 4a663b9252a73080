/*
 * Adds a camp icon to the minimap for each non-legendary trader whose site is discovered and whose
 * camp the player has found, and shrinks those icons to a fixed scale. A postfix on
 * UpdateLocationPins drives Tick, which runs at most every two seconds, reloads the found set
 * whenever the map, player or world changes, and writes it back to the player's custom data only
 * when it grows. A camp counts as found when the player comes within 300 units of it, or when
 * saved pins with the trader's name lie near it; those old pins are then removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Patches;

/// <summary>
/// Marks found trader camps on the map with an icon of their own. Saved pins bearing the
/// trader's name near the camp are replaced by it. Found camps are stored on the character,
/// world by world.
/// </summary>
[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateLocationPins))]
internal static class TraderMapPinsPatch
{
    private static void Postfix(Minimap __instance, List<Minimap.PinData> ___m_pins)
    {
        // Only the message is logged, and the game's own pin update has already run.
        try { TraderMapPins.Tick(__instance, ___m_pins); }
        catch (Exception e) { Plugin.Log.LogWarning("Trader map icons: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
internal static class TraderMapIconScalePatch
{
    private static void Postfix()
    {
        // Every camp pin gets 0.45 scale after each pin update, on top of its double size.
        foreach (var pin in TraderMapPins.Shown)
            if (pin.m_uiElement != null) pin.m_uiElement.localScale = Vector3.one * TraderMapPins.Scale;
    }
}

internal static class TraderMapPins
{
    internal const float FoundWithin = 300f;

    private const float OldPinWithin = 150f;
    private static readonly Dictionary<string, Minimap.PinData> Pins = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Found = new(StringComparer.OrdinalIgnoreCase);
    private static Minimap _map;
    private static Player _player;
    private static string _world = string.Empty;
    /// <summary>
    /// Time.time before which Tick does nothing.
    /// </summary>
    private static float _next;

    internal const float Scale = 0.45f;

    internal static IEnumerable<Minimap.PinData> Shown => Pins.Values;

    internal static void Tick(Minimap map, List<Minimap.PinData> pins)
    {
        if (Time.time < _next) return;
        _next = Time.time + 2f;
        var player = Player.m_localPlayer;
        // Without custom data or a network instance there is nowhere to load or store found camps.
        if (player == null || player.m_customData == null || ZNet.instance == null) return;
        var icon = TraderMapIcon.For(map);
        if (icon == null) return;

        var world = WorldTag;
        // A different map, player or world invalidates both pins and found ids, which are reloaded
        // from "it.camps.found.<world>".
        if (map != _map || player != _player || world != _world)
        {
            Pins.Clear();
            Found.Clear();
            _map = map;
            _player = player;
            _world = world;
            if (player.m_customData.TryGetValue(Key(world), out var saved) && !string.IsNullOrEmpty(saved))
                foreach (var id in saved.Split(';'))
                    if (id.Length > 0) Found.Add(id);
        }

        var changed = false;
        var here = player.transform.position;
        var known = TraderLocationDirectory.Known();
        foreach (var trader in TraderRegistry.Traders)
        {
            if (trader.IsLegendary) continue;
            Pins.TryGetValue(trader.Id, out var own);
            // No discovered site -> show no pin and drop any stale one.
            if (!known.TryGetValue(trader.Id, out var site)) { if (own != null) { map.RemovePin(own); Pins.Remove(trader.Id); } continue; }

            // Saved pins with this trader's name near the camp are replaced by the camp's icon.
            List<Minimap.PinData> old = null;
            // Only saved Icon3 pins whose name equals the trader's exactly and that lie within 150
            // units (XZ) of the site count.
            foreach (var pin in pins)
                if (pin.m_save && pin.m_type == Minimap.PinType.Icon3
                    && pin.m_name == trader.Name
                    && Utils.DistanceXZ(pin.m_pos, site) <= OldPinWithin)
                    (old ??= new()).Add(pin);
            if (old != null)
            {
                foreach (var pin in old) map.RemovePin(pin);
                if (Found.Add(trader.Id)) changed = true;
                Plugin.Log.LogInfo($"Removed {old.Count} old map pin(s) of {trader.Name}; the camp icon replaces them.");
            }

            if (!Found.Contains(trader.Id) && Utils.DistanceXZ(here, site) <= FoundWithin)
            {
                Found.Add(trader.Id);
                changed = true;
            }

            // The pin is rebuilt if it was never made, is no longer in the map's list, or has
            // drifted 1 unit or more from the site.
            if (Found.Contains(trader.Id) && (own == null || !pins.Contains(own) || Utils.DistanceXZ(own.m_pos, site) >= 1f))
            {
                if (own != null) map.RemovePin(own);
                own = map.AddPin(site, Minimap.PinType.None, string.Empty, false, false);
                own.m_icon = icon;
                own.m_doubleSize = true;
                Pins[trader.Id] = own;
            }
        }
        if (!changed) return;
        // Sorted case-insensitively, e.g. found {"b", "A"} is stored as "A;b".
        player.m_customData[Key(world)] = string.Join(";", Found.OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
    }

    private static string WorldTag
    {
        // The world uid in hex; with no world or on any error "0" is used, so such cases share one
        // key.
        get { try { return ZNet.World?.m_uid.ToString("x") ?? "0"; } catch (Exception) { return "0"; } }
    }

    private static string Key(string world) => "it.camps.found." + world;
}
