using System;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Storms;

/// <summary>
/// A storm wreck: the game's own prefab held at the water level with a share of its height
/// above the surface, heeling a little with the waves.
/// </summary>
public sealed class StormWreckBob : MonoBehaviour
{
    /// <summary>The share of the wreck's height standing above the water.</summary>
    internal float Share = 0.4f;

    /// The wreck's rotation at rest; the heel is applied on top of it.
    private Quaternion rest;

    /// The offset of the object from the water level.
    private float draft;

    private float x, z;
    private bool ready;

    private void Start()
    {
        rest = transform.rotation;
        var name = Utils.GetPrefabName(gameObject);
        // A Viking ship wreck or a frozen ship lies on its side and sits lower in the water.
        if (name.IndexOf("vikingship", System.StringComparison.OrdinalIgnoreCase) >= 0 || StormWrecks.Wintry(name))
        {
            // Tilted 45 degrees about its longer horizontal axis, the way picked by the
            // wreck's ZDO id (or its position).
            var self = GetComponent<ZNetView>();
            // The direction of the list comes from the ZDO id when there is one, so each machine
            // tilts the same wreck the same way; the position is only the fallback.
            var hash = self != null && self.IsValid() ? self.GetZDO().m_uid.GetHashCode() : Mathf.RoundToInt(transform.position.x * 7f + transform.position.z * 13f);
            var saved = transform.rotation;
            // Bounds are measured unrotated so the longer axis is the wreck's own, not the
            // world's.
            transform.rotation = Quaternion.identity;
            Bounds all = default;
            bool any = false;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!any) { all = r.bounds; any = true; } else all.Encapsulate(r.bounds);
            }
            transform.rotation = saved;
            var axis = any && all.size.x > all.size.z ? Vector3.right : Vector3.forward;
            rest *= Quaternion.AngleAxis((hash & 1) == 0 ? 45f : -45f, axis);
            transform.rotation = rest;
            // A listing wreck shows at most a quarter of its height above the water.
            Share = Mathf.Min(Share, 0.25f);
        }
        x = transform.position.x;
        z = transform.position.z;
        Bounds bounds = default;
        bool have = false;
        foreach (var r in GetComponentsInChildren<Renderer>())
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            if (!have) { bounds = r.bounds; have = true; } else bounds.Encapsulate(r.bounds);
        }
        // Sets the offset so the lowest point sits (1 - Share) of the height below the surface. E.g. 10
        // m tall with its bottom 1 m below the pivot and Share 0.4: draft = -6 + 1 = -5, so the
        // pivot is 5 m under the water.
        draft = have ? -(1f - Share) * bounds.size.y - (bounds.min.y - transform.position.y) : 0f;
        ready = true;
    }

    private void LateUpdate()
    {
        if (!ready) return;
        // The water level at the centre and at two points 2.5 m apart; the heel from them is
        // clamped to 6 degrees.
        float host = Level(x, z);
        float fx = Level(x + 2.5f, z);
        float fz = Level(x, z + 2.5f);
        // A very low level is taken as no water here, and the wreck keeps its last pose.
        if (host < -5000f || fx < -5000f || fz < -5000f) return;
        // The slope over 2.5 m in degrees; a rise of 0.5 m gives about 11°, clamped to 6.
        float hu = Mathf.Clamp(Mathf.Atan2(fx - host, 2.5f) * Mathf.Rad2Deg, -6f, 6f);
        float hv = Mathf.Clamp(Mathf.Atan2(fz - host, 2.5f) * Mathf.Rad2Deg, -6f, 6f);
        transform.position = new Vector3(x, host + draft, z);
        // The heel is applied over the rest pose, so a listing wreck keeps its 45°.
        transform.rotation = Quaternion.Euler(-hu, 0f, hv) * rest;
    }

    private static float Level(float wx, float wz) => Floating.GetLiquidLevel(new Vector3(wx, StormWater.Level, wz), 1f, LiquidType.Water);
}

/// <summary>
/// The storms' ship wrecks: dressed and held afloat, with no wear from missing support or
/// roof.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "Awake")]
internal static class StormWreckAfloat
{
    private static void Postfix(WearNTear __instance)
    {
        try
        {
            if (__instance == null || !StormWreckDress.Dress(__instance.gameObject, "shipwreck_")) return;
            // Both flags are cleared only on dressed wrecks, so these wrecks take no wear from
            // lacking support or roof.
            __instance.m_noSupportWear = false;
            __instance.m_noRoofWear = false;
        }
        catch (System.Exception)
        {
        }
    }
}

/// <summary>
/// The storms' frozen ships: dressed and held afloat too.
/// </summary>
[HarmonyPatch(typeof(Destructible), "Awake")]
internal static class StormFrozenWreckAfloat
{
    private static void Postfix(Destructible __instance)
    {
        try
        {
            if (__instance != null) StormWreckDress.Dress(__instance.gameObject, "frozenship");
        }
        catch (System.Exception)
        {
        }
    }
}

internal static class StormWreckDress
{
    internal static bool Dress(GameObject go, string namePrefix)
    {
        // Dressing runs once: a second Awake on the same object does nothing.
        if (go.GetComponent<StormWreckBob>() != null) return false;
        var self = go.GetComponent<ZNetView>();
        if (self == null || !self.IsValid() || self.GetZDO().GetInt("it_storm", 0) != 1) return false;
        var name = Utils.GetPrefabName(go);
        // The prefix keeps one patch from dressing the other kind of wreck.
        if (!name.StartsWith(namePrefix, System.StringComparison.OrdinalIgnoreCase)) return false;
        if (StormWrecks.Wintry(name))
        {
            // The frozen ship loses its snow and ice.
            StripWinter(go);
            Thaw(go);
        }
        go.AddComponent<StormWreckBob>();
        return true;
    }

    /// <summary>Removes the children whose names speak of snow, ice, frost or icicles.</summary>
    private static void StripWinter(GameObject go)
    {
        foreach (var tf in go.GetComponentsInChildren<Transform>(true))
        {
            if (tf == null || tf == go.transform) continue;
            var n = tf.name.ToLowerInvariant();
            // The test is on any part of the name, so any child whose name holds "ice" is removed,
            // e.g. "slice".
            if (n.Contains("snow") || n.Contains("ice") || n.Contains("frost") || n.Contains("icicle"))
                UnityEngine.Object.Destroy(tf.gameObject);
        }
    }

    /// <summary>The frozen wood and sail materials are swapped for the Viking ship's own
    /// worn wood and sail.</summary>
    private static void Thaw(GameObject go)
    {
        // The materials are taken from the game's VikingShip prefab.
        var zns = ZNetScene.instance;
        var viking = zns != null ? zns.GetPrefab("VikingShip") : null;
        if (viking == null || go == null) return;
        UnityEngine.Material wood = null, sail = null;
        foreach (var r in viking.GetComponentsInChildren<Renderer>(true))
        {
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                // The first material that matches is kept; without a match that kind is not
                // swapped.
                if (wood == null && m.name.StartsWith("ship_worn", System.StringComparison.Ordinal)) wood = m;
                else if (sail == null && m.name == "sail") sail = m;
            }
        }
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                var mn = mats[i].name;
                if (wood != null && mn.StartsWith("ship_frozen_mat", System.StringComparison.Ordinal)) { mats[i] = wood; changed = true; }
                else if (sail != null && mn.StartsWith("sail_frozen", System.StringComparison.Ordinal)) { mats[i] = sail; changed = true; }
            }
            // The array is a copy, so it is assigned back only when something changed.
            if (changed) r.sharedMaterials = mats;
        }
    }
}
