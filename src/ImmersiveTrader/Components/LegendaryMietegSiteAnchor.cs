/*
 * Every two seconds on a client, it keeps at most one legendary trader at this site while his
 * schedule is active nearby. When the schedule is not active near the site, every matching trader
 * within 10 m that this client may remove is destroyed. Otherwise, once the area has loaded, it
 * adopts a trader already standing here or spawns a non-persistent one held at the site. On later
 * checks it compares ZDO ids and drops its own spawn if another copy wins. _ownsNpc records
 * whether this component spawned the copy in _npc, so only that copy is ever destroyed on a
 * handover or in OnDestroy.
 */
using System;
using UnityEngine;

namespace ImmersiveTrader.Components;

/// <summary>
/// Places the legendary trader at this site while his schedule is active nearby and removes him
/// when it ends. A trader already standing at the site is adopted. When several copies exist, the
/// one with the lowest ZDO id is kept.
/// </summary>
public sealed class LegendaryMietegSiteAnchor : MonoBehaviour
{
    internal const string PrefabName = "ImmersiveTrader_NPC_legendary_mieteg";

    private const float Radius = 10f;
    private GameObject _npc;
    private bool _ownsNpc;
    /// <summary>
    /// _nextCheck limits the work in Update to one check every 2 s. _enabledAt starts a 4 s wait
    /// after enabling before any trader is adopted or spawned.
    /// </summary>
    private float _nextCheck, _enabledAt;

    private void OnEnable() { _enabledAt = Time.time; }

    private void Update()
    {
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 2f;
        if (ZNetScene.instance == null || MultiplayerNetwork.IsDedicatedServer) return;
        // Removal is checked before the player and area tests, so a trader is cleared as soon as
        // the schedule ends, even while the area is still loading.
        if (!LegendaryMietegSchedule.IsActiveNear(transform.position, 5f)) { RemoveAll(); return; }
        if (Player.m_localPlayer == null || !ZNetScene.instance.IsAreaReady(transform.position)
            || Time.time - _enabledAt < 4f) return;
        // A destroyed trader compares equal to null in Unity, so _ownsNpc is reset before
        // searching again.
        if (_npc == null) { _ownsNpc = false; EnsureNpc(); } else { ResolveDuplicates(); }
    }

    private void EnsureNpc()
    {
        foreach (var npc in FindObjectsByType<TraderNpc>(FindObjectsSortMode.None))
            if (IsMieteg(npc)) { _npc = npc.gameObject; return; }

        var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName);
        if (prefab == null) { Plugin.Log.LogWarning("Mieteg site: prefab missing."); return; }
        // The prefab is made inactive during Instantiate, so the clone starts inactive and its
        // Awake waits until m_persistent is set. The prefab's own active state is then restored.
        bool was = prefab.activeSelf;
        prefab.SetActive(false);
        _npc = Instantiate(prefab, transform.position, transform.rotation);
        prefab.SetActive(was);
        var zn = _npc.GetComponent<ZNetView>();
        if (zn != null) zn.m_persistent = false;
        _npc.SetActive(true);
        _ownsNpc = true;
        // Reuses an existing NpcStayOnLand if the prefab has one, then pins it to the site.
        var stay = _npc.GetComponent<NpcStayOnLand>() ?? _npc.AddComponent<NpcStayOnLand>();
        stay.HoldAtHome = true; stay.SetHome(transform.position);
        Plugin.Log.LogInfo($"Legendary Mieteg appeared at {transform.position.x:0},{transform.position.z:0}.");
    }

    private void ResolveDuplicates()
    {
        GameObject keeper = null; ZDOID keeperId = ZDOID.None;
        foreach (var npc in FindObjectsByType<TraderNpc>(FindObjectsSortMode.None))
        {
            if (!IsMieteg(npc)) continue;
            var zdo = npc.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) continue;
            var id = zdo.m_uid;
            // Ids are ordered by UserID, then by ID. For example, (2,99) beats (5,3), and (5,3)
            // beats (5,10).
            if (keeper == null || id.UserID < keeperId.UserID || id.UserID == keeperId.UserID && id.ID < keeperId.ID)
            { keeper = npc.gameObject; keeperId = id; }
        }
        if (keeper == null || keeper == _npc) return;
        // Only a trader this component spawned is destroyed; an adopted loser is left to whoever
        // created it.
        if (_ownsNpc) DestroyNpc(_npc);
        _npc = keeper; _ownsNpc = false;
    }

    private void RemoveAll()
    {
        _npc = null; _ownsNpc = false;
        foreach (var npc in FindObjectsByType<TraderNpc>(FindObjectsSortMode.None))
            if (IsMieteg(npc))
            {
                var zn = npc.GetComponent<ZNetView>();
                // A copy is destroyed only if it has no valid network view or this client owns it;
                // other copies are left to their owner.
                if (zn == null || !zn.IsValid() || zn.IsOwner())
                {
                    Plugin.Log.LogInfo($"Legendary Mieteg left {transform.position.x:0},{transform.position.z:0}.");
                    DestroyNpc(npc.gameObject);
                }
            }
    }

    private bool IsMieteg(TraderNpc npc)
    {
        if (npc == null || !string.Equals(npc.TraderId, "legendary_mieteg", StringComparison.Ordinal)) return false;
        // Height is ignored, so the check is a horizontal circle, compared squared against 10 × 10
        // = 100.
        var delta = npc.transform.position - transform.position; delta.y = 0f;
        return delta.sqrMagnitude <= Radius * Radius;
    }

    private void OnDestroy() { if (_ownsNpc) DestroyNpc(_npc); _npc = null; }

    private static void DestroyNpc(GameObject obj)
    {
        if (obj == null) return;
        var zn = obj.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid() && ZNetScene.instance != null)
        {
            // Ownership is claimed first, so the networked destroy is issued by the owner.
            if (!zn.IsOwner()) zn.ClaimOwnership();
            ZNetScene.instance.Destroy(obj);
        }
        else Destroy(obj);
    }
}
