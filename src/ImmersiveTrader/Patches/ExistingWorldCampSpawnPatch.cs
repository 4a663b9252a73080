/*
 * Hands each zone that ZoneSystem.SpawnZone reports as spawned, with a root object, to
 * ExistingWorldCampGeneration.Materialize; failed spawns or a missing root are ignored.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
internal static class ExistingWorldCampSpawnPatch
{
    private static void Postfix(ZoneSystem __instance, Vector2s zoneID, GameObject root, bool __result)
    {
        if (__result && root != null) ExistingWorldCampGeneration.Materialize(__instance, zoneID, root);
    }
}
