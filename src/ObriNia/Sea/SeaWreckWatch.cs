using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

// WRECK DIAGNOSIS. When a pirate hull breaks apart, a watch of thirty seconds
// starts on that spot. Every half second the pieces are made to pass through
// the ships nearby. Every second it logs where the player stands:
// - how far he is from the middle of the wreck;
// - how fast he moves, and how much of that is away from the middle;
// - whether he is swimming, and which ship he stands on;
// - what is right by him.
// A hull that is already gone is remembered by its position for ten seconds.

internal sealed class SeaWreckWatch : MonoBehaviour
{
    /// <summary>
    /// The watch and its logging stop this many seconds after the debris appears; Update destroys
    /// the object past it.
    /// </summary>
    private const float Lasts = 30f;
    private const float Near = 12f;
    /// <summary>
    /// x, y, z hold where a hull went, w the time it went; entries older than ten seconds are
    /// dropped on the next add and ignored by OfPirates.
    /// </summary>
    private static readonly List<Vector4> gone = new List<Vector4>();

    internal static void HullGone(Vector3 at)
    {
        gone.RemoveAll(g => Time.time - g.w > 10f);
        gone.Add(new Vector4(at.x, at.y, at.z, Time.time));
    }

    private static bool OfPirates(Vector3 at)
    {
        foreach (var h in PirateShip.Hulls)
            if (h != null && (h.transform.position - at).sqrMagnitude < Near * Near) return true;
        foreach (var g in gone)
            if (Time.time - g.w < 10f &&
                (new Vector3(g.x, g.y, g.z) - at).sqrMagnitude < Near * Near) return true;
        return false;
    }

    [HarmonyPatch(typeof(Gibber), "Start")]
    internal static class Gibbed
    {
        private static void Postfix(Gibber __instance)
        {
            try
            {
                // Only debris named like a destroyed object and lying within 12 m of a living or
                // recently gone pirate hull starts a watch; any other debris returns before
                // anything is made.
                if (__instance == null ||
                    !__instance.name.StartsWith("vfx_Destroyed_", StringComparison.Ordinal) ||
                    !OfPirates(__instance.transform.position)) return;
                var go = new GameObject("SeaWreckWatch");
                var w = go.AddComponent<SeaWreckWatch>();
                w.debris = __instance.gameObject;
                w.middle = __instance.transform.position;
                w.born = Time.time;
                // The first pass runs at once, so the pieces already pass through the ships on
                // their first physics step.
                w.Clear();
                SeaLog.Info("diag WRECK: the pieces of a pirate hull at " + w.middle.ToString("0") +
                    " pass through the ships; the player is watched for " + Lasts.ToString("0") + " s.");
            }
            catch (Exception e) { SeaLog.Warn("wreck watch: " + e.Message); }
        }
    }

    private GameObject debris;
    private Vector3 middle;
    private float born;
    private float nextClear, nextLine;

    // The solid colliders of the debris ignore those of every ship within
    // 80 m of the middle.
    private void Clear()
    {
        var mine = debris.GetComponentsInChildren<Collider>(true);
        foreach (var o in Ship.Instances)
        {
            var ship = o as Ship;
            if (ship == null || (ship.transform.position - middle).sqrMagnitude > 80f * 80f) continue;
            // Every pair of solid colliders gets ignored; triggers are skipped so trigger areas
            // still see the debris. With 80 m squared as 6400, a ship at 81 m is left alone.
            foreach (var c in ship.GetComponentsInChildren<Collider>())
                foreach (var d in mine)
                    if (c != null && d != null && !c.isTrigger && !d.isTrigger)
                        Physics.IgnoreCollision(d, c, true);
        }
    }

    private void Line(float age)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var at = p.transform.position;
        var rb = p.GetComponent<Rigidbody>();
        // Height is dropped so the distance and the direction are measured on the water plane
        // only.
        var away = at - middle; away.y = 0f;
        var vel = rb != null ? rb.linearVelocity : Vector3.zero;
        var near = new List<string>();
        // The sphere sits one metre above the player's feet, reaching 1.4 m, so it takes in his
        // whole body; triggers are left out.
        foreach (var c in Physics.OverlapSphere(at + Vector3.up, 1.4f, ~0, QueryTriggerInteraction.Ignore))
        {
            // The player's own colliders are skipped, and at most six others are listed to keep
            // the line short.
            if (c == null || c.GetComponentInParent<Player>() == p || near.Count >= 6) continue;
            string with = c.attachedRigidbody != null
                ? c.attachedRigidbody.name + " " + c.attachedRigidbody.linearVelocity.magnitude.ToString("0.0") + " m/s"
                : "no body";
            near.Add(c.name + " L" + LayerMask.LayerToName(c.gameObject.layer) + " (" + with + ")");
        }
        var ship = p.GetStandingOnShip();
        SeaLog.Info("diag WRECK " + age.ToString("0") + " s: player " +
            away.magnitude.ToString("0.0") + " m from the middle, speed " + vel.magnitude.ToString("0.0") +
            " m/s (" + (away.sqrMagnitude > 0.01f ? Vector3.Dot(vel, away.normalized).ToString("0.0") : "0") +
            " away from it), swimming " + p.IsSwimming() +
            ", on ship " + (ship != null ? Utils.GetPrefabName(ship.gameObject) : "none") + ", near: " +
                (near.Count > 0 ? string.Join("; ", near.ToArray()) : "nothing"));
    }

    private void Update()
    {
        float age = Time.time - born;
        if (age > Lasts) { Destroy(gameObject); return; }
        // Repeated every half second so ships that arrive later and debris pieces that appear
        // later are covered too; it stops once the debris is gone.
        if (debris != null && Time.time >= nextClear) { nextClear = Time.time + 0.5f; Clear(); }
        if (Time.time >= nextLine)
        {
            nextLine = Time.time + 1f;
            // A failing line is logged through the limited channel and doesn't stop the watch.
            try { Line(age); }
            catch (Exception e) { SeaLog.Limited("sea.wreck.watch", "wreck watch: " + e.Message); }
        }
    }
}
