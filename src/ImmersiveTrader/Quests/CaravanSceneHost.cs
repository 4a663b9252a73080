/*
 * Sets up a scene prop (a wagon plus torches) that every client builds the same way from one
 * shared network record. Register adds the prefab once. Create spawns it and writes the torch
 * positions onto its ZDO. On each rendering client, Start waits a frame and then builds the props
 * as children of the root. From then on, Update reads the flicker and fog flags every frame, and
 * SetEffects is the only writer of those flags. The static All list tracks live hosts for Near.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests;

// The props of the broken caravan, anchored by a non-persistent ZDO so every client builds the same scene.
// The wagon sits in the root's frame; the torch positions are stored on the ZDO as world vectors. The
// torches' flicker and the local fog are flags on the same ZDO.
internal sealed class CaravanSceneHost : MonoBehaviour
{
    internal const string PrefabName = "IT_CaravanScene";
    /// <summary>
    /// Holds records joined by '|', each one "x;y;z"; a torch at (1.5, 20, -3) is stored as
    /// "1.5;20;-3".
    /// </summary>
    internal const string KeyTorches = "it_cv_torches";
    internal const string KeyFlicker = "it_cv_flk";
    internal const string KeyFog = "it_cv_fog";

    /// <summary>
    /// Filled in Awake and emptied in OnDestroy; all hosts share it.
    /// </summary>
    internal static readonly List<CaravanSceneHost> All = new();

    private readonly List<CaravanTorch> torches = new();
    private ZNetView view;
    /// <summary>
    /// The fog level this host last handed to QuestSites; 0 means it has not turned fog on.
    /// </summary>
    private float appliedFog;
    /// <summary>
    /// Set only after Start has finished building without an exception; until then Update does
    /// nothing.
    /// </summary>
    private bool built;

    internal static void Register()
    {
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
        var view = prefab.GetComponent<ZNetView>();
        // Not persistent, so the scene is not saved with the world.
        view.m_persistent = false;
        view.m_distant = false;
        prefab.AddComponent<CaravanSceneHost>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
    }

    /// <summary>
    /// Returns the first host in registration order whose horizontal distance is within radius, not
    /// the nearest one; a host 5 m away and 10 m higher matches radius 6 because the height is
    /// zeroed.
    /// </summary>
    internal static CaravanSceneHost Near(Vector3 at, float radius)
    {
        foreach (CaravanSceneHost host in All)
        {
            // Unity's bool conversion is false for a host that has been destroyed but is still
            // listed.
            if (!(bool)host)
            {
                continue;
            }
            Vector3 d = host.transform.position - at;
            d.y = 0f;
            if (d.magnitude <= radius)
            {
                return host;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when there is no scene or prefab, and returns the object without torch data
    /// when it has no ZDO.
    /// </summary>
    internal static GameObject Create(Vector3 spot, float yaw, List<Vector3> torchSpots)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
        if (!prefab)
        {
            return null;
        }
        GameObject go = Object.Instantiate(prefab, spot, Quaternion.Euler(0f, yaw, 0f));
        var view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
        {
            return go;
        }
        CultureInfo inv = CultureInfo.InvariantCulture;
        zdo.Persistent = false;
        // The "R" format with the invariant culture round-trips each float, so Start parses the
        // same values on any locale; an empty torchSpots list stores an empty string.
        zdo.Set(KeyTorches, string.Join("|", torchSpots.Select(p =>
            p.x.ToString("R", inv) + ";" + p.y.ToString("R", inv) + ";" + p.z.ToString("R", inv))));
        return go;
    }

    /// <summary>
    /// Writes only when the view is valid; other clients pick the values up in their own Update.
    /// </summary>
    internal void SetEffects(float fog, bool flicker)
    {
        if (view == null || !view.IsValid())
        {
            return;
        }
        if (!view.IsOwner())
        {
            view.ClaimOwnership(); // only the owning client may write the flags
        }
        ZDO zdo = view.GetZDO();
        zdo.Set(KeyFog, fog);
        zdo.Set(KeyFlicker, flicker);
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        All.Add(this);
    }

    /// <summary>
    /// Fog is cleared only if this host applied it, so removing a host that never used fog leaves
    /// QuestSites untouched.
    /// </summary>
    private void OnDestroy()
    {
        All.Remove(this);
        if (appliedFog > 0f)
        {
            QuestSites.FogOff();
        }
    }

    private IEnumerator Start()
    {
        yield return null; // let the ZDO load
        if (view == null || !view.IsValid())
        {
            yield break;
        }
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            yield break; // a dedicated server renders nothing
        }
        try
        {
            GameObject wagon = QuestVisuals.Build("caravanwagon", transform.position);
            wagon.transform.rotation = transform.rotation;
            wagon.transform.SetParent(transform, true);
            CultureInfo inv = CultureInfo.InvariantCulture;
            // An empty value splits into one empty record, and that record fails the length check;
            // any malformed record is skipped the same way.
            foreach (string rec in view.GetZDO().GetString(KeyTorches, "").Split('|'))
            {
                string[] t = rec.Split(';');
                if (t.Length != 3 || !float.TryParse(t[0], NumberStyles.Float, inv, out float x) ||
                    !float.TryParse(t[1], NumberStyles.Float, inv, out float y) ||
                    !float.TryParse(t[2], NumberStyles.Float, inv, out float z))
                {
                    continue;
                }
                // The torch keeps its stored world position when parented, because SetParent is
                // called with true.
                GameObject tr = QuestVisuals.Build("misttorch", new Vector3(x, y, z)); // world prop
                tr.transform.SetParent(transform, true);
                // Only torches that carry a CaravanTorch take part in the flicker control.
                var torch = tr.GetComponent<CaravanTorch>();
                if (torch)
                {
                    torches.Add(torch);
                }
            }
            built = true;
        }
        catch (System.Exception ex)
        {
            // When this fails, built stays false, so Update ignores this host for as long as it
            // lives.
            Plugin.Instance.LoggerGarden("Caravan scene could not be built here: " + ex);
        }
    }

    private void Update()
    {
        if (!built || view == null || !view.IsValid())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        bool flicker = zdo.GetBool(KeyFlicker, false);
        foreach (CaravanTorch torch in torches)
        {
            if (torch)
            {
                torch.Flickering = flicker;
            }
        }
        // The fog applies only while the local player is within reach, so it lifts when he steps away.
        Player local = Player.m_localPlayer;
        float level = 0f;
        if (local != null)
        {
            Vector3 d = local.transform.position - transform.position;
            d.y = 0f;
            // Within 90 m horizontally the stored level applies; at 100 m the level is 0, so fog
            // that was applied gets turned off.
            if (d.magnitude <= 90f)
            {
                level = zdo.GetFloat(KeyFog, 0f);
            }
        }
        // QuestSites is called only when the level changes: walking in with 0.6 stored calls
        // FogLevel(0.6) once, and later frames at 0.6 do nothing.
        if (!Mathf.Approximately(level, appliedFog))
        {
            if (level > 0f)
            {
                QuestSites.FogLevel(level);
            }
            else
            {
                QuestSites.FogOff();
            }
            appliedFog = level;
        }
    }
}
