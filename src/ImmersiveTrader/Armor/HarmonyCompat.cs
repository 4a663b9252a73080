namespace HarmonyLib
{
    // BepInEx's Harmony (HarmonyX) has UnpatchSelf: remove every patch this instance's id made.
    internal static class HarmonyCompat
    {
        internal static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
