/*
 * Allows persistent-state changes only on the server or when no ZNet session exists, and
 * RequireServer throws InvalidOperationException otherwise.
 */
using System;

namespace ImmersiveTrader;

internal static class MultiplayerAuthority
{
    internal static bool CanMutatePersistentState() =>
        ZNet.instance == null || ZNet.instance.IsServer();

    internal static void RequireServer(string operation)
    {
        if (!CanMutatePersistentState())
            throw new InvalidOperationException(
                $"ImmersiveTrader multiplayer authority violation: client attempted {operation}.");
    }
}
