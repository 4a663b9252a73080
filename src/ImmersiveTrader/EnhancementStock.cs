/*
 * Decides which enhancement scroll prefabs shops may stock. With no network, or on the server, the
 * local config value applies. A client uses the mode the server sent, and None until that mode
 * arrives. Prefabs that are not enhancement scrolls are always allowed.
 */
namespace ImmersiveTrader
{
    internal static class EnhancementStock
    {
        /// <summary>
        /// This stays null until the server's value is received, and ResetServerMode sets it back
        /// to null.
        /// </summary>
        private static EnhancementStockMode? _serverMode;
        internal static EnhancementStockMode Mode => ZNet.instance == null || ZNet.instance.IsServer()
            ? Plugin.EnhancementOffers.Value
            : _serverMode ?? EnhancementStockMode.None;

        /// <summary>
        /// Undefined values fall back to None, for example 7 becomes None.
        /// </summary>
        internal static void SetServerMode(int value) =>
            _serverMode = System.Enum.IsDefined(typeof(EnhancementStockMode), value)
                ? (EnhancementStockMode)value
                : EnhancementStockMode.None;

        internal static void ResetServerMode() => _serverMode = null;
        internal static bool Allows(string prefab) => Allows(Mode, prefab);

        internal static bool Allows(EnhancementStockMode mode, string prefab)
        {
            if (!prefab.StartsWith("ImmersiveTrader_EnhancementScroll_", System.StringComparison.Ordinal)) return true;
            bool ward = prefab.StartsWith("ImmersiveTrader_EnhancementScroll_ward_", System.StringComparison.Ordinal);
            // For example, a ward prefab under ScrollsOnly gives false, and None rejects every
            // scroll.
            return mode == EnhancementStockMode.Any ||
                   (mode == EnhancementStockMode.ScrollsOnly && !ward) ||
                   (mode == EnhancementStockMode.WardsOnly && ward);
        }
    }

    /// <summary>Which enhancement scrolls the shops stock; sent to clients as its int value.</summary>
    internal enum EnhancementStockMode { None, Any, ScrollsOnly, WardsOnly }
}
