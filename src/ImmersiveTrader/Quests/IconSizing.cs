/*
 * Reports whether the process runs without a graphics device, so callers can skip visual work.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Quests
{
    internal static class IconSizing
    {
        // True when there is no graphics device, as on a dedicated server.
        internal static bool NoGpu => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    }
}
