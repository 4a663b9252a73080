using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

public sealed record TraderInfo(string Id, string Name, string Biome, int BiomeTier, string Theme);

public sealed class TraderQuestContext
{
    public TraderQuestContext(
        Player player,
        TraderInfo trader,
        Transform transform)
    {
        this.Player = player;
        this.Trader = trader;
        this.Transform = transform;
    }

    public Player Player { get; }
    public TraderInfo Trader { get; }
    public Transform Transform { get; }
}

/// <summary>
/// Public event API for quest mods. Nothing is raised to anyone without subscribers.
/// </summary>
public static class TraderQuestApi
{
    public const int ApiVersion = 1;

    /// <summary>
    /// Invoked when a player asks for quests at a trader.
    /// </summary>
    public static event Action<TraderQuestContext>? QuestPanelRequested;

    /// <summary>Whether anything is subscribed.</summary>
    public static bool HasListeners => TraderQuestApi.QuestPanelRequested != null;

    /// <summary>All traders the mod knows, with their quest themes.</summary>
    public static IReadOnlyList<TraderInfo> GetTraders() =>
        TraderRegistry.Traders.Select(ToInfo).ToList();

    /// <summary>Position of a trader in the loaded world, when it is present.</summary>
    public static bool TryGetTraderPosition(string traderId, out Vector3 position) =>
        TraderLocationDirectory.TryGet(traderId, out position);

    public static bool TryGetTrader(string traderId, out TraderInfo? info)
    {
        // Ids are compared exactly and case-sensitively; on a miss info is null and the result is
        // false.
        TraderDefinition? match = TraderRegistry.Traders.FirstOrDefault(x => x.Id == traderId);
        info = match == null ? null : ToInfo(match);
        return match != null;
    }

    internal static bool Raise(TraderQuestContext context)
    {
        // Read the event once so the null check and the loop work on the same subscriber list,
        // even if one unsubscribes meanwhile.
        Action<TraderQuestContext>? handler = TraderQuestApi.QuestPanelRequested;
        if (handler == null)
        {
            return false;
        }

        // One broken subscriber must not silence the rest.
        foreach (System.Action<TraderQuestContext> subscriber in handler.GetInvocationList())
        {
            try
            {
                subscriber(context);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"TraderQuestApi subscriber failed: {ex}");
            }
        }

        // True means at least one subscriber was present, even when every one of them threw.
        return true;
    }

    /// <summary>
    /// Callers get a record copy of the fields, never the definition itself.
    /// </summary>
    private static TraderInfo ToInfo(TraderDefinition d) =>
        new(d.Id, d.Name, d.Biome, d.BiomeTier, d.Theme);
}
