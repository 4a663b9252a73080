using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// Lets relic cores hang on item stands that would otherwise refuse them.
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
internal static class RelicStandCanAttachPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        // This only overrides a refusal. Items the stand already accepts, and items without a drop
        // prefab, are left alone.
        if (__result || item == null || !item.m_dropPrefab) return;
        var prefab = item.m_dropPrefab.name;

        // Only cores, and only once an attach prefab exists.
        if (IsCore(prefab) && ItemStand.GetAttachPrefab(item.m_dropPrefab))
            __result = true;
    }

    internal static bool IsCore(string prefab)
    {
        // Lookup is by prefab name. Names not in the catalog are not cores.
        var r = RelicCatalog.Find(prefab);
        return r != null && r.Kind == RelicKind.Core;
    }
}

// Turn an attached core to face along the stand's horizontal forward.
[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
internal static class RelicStandVisualPatch
{
    private static void Postfix(ItemStand __instance,
        GameObject ___m_visualItem, ItemDrop ___m_visualItemDrop)
    {
        if (!___m_visualItem || !___m_visualItemDrop ||
            !RelicStandCanAttachPatch.IsCore(___m_visualItemDrop.gameObject.name))
            return;

        var forward = __instance.transform.forward;
        forward.y = 0f;
        // A stand facing straight up or down has almost no horizontal forward. World forward is
        // used then, so LookRotation never gets a zero vector.
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        ___m_visualItem.transform.rotation =
            Quaternion.LookRotation(forward.normalized, Vector3.up);
    }
}
