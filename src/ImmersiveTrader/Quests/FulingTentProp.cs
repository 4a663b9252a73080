using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests;

// A decorative tent camp built from the game's goblin building pieces under one root, with a burning
// bonfire in front. The pieces lose everything that would make them live world objects, and the whole
// camp is snapped onto the ground.
internal static class FulingTentProp
{
    // One row per piece: prefab | local position | local rotation (x y z w) | local scale.
    private static readonly string[] Parts = {
        "goblin_pole_small|-0.879 0.533 3.460|0.08 0.703 0.08 0.703|1 1 1",
        "goblin_pole_small|0.921 0.533 4.890|0.06 0.527 -0.096 -0.843|1 1 1",
        "goblin_roof_45d|-2.000 2.963 0.000|0 0.707 0 -0.707|1 1 1",
        "goblin_roof_45d|0.000 3.213 -2.190|0 1 0 0|1 1 1",
        "goblin_roof_45d|0.000 3.478 2.445|0.169 0 0 -0.986|1 1 1",
        "goblin_roof_45d|2.000 3.083 0.000|0 0.704 0 0.71|1 1 1",
        "goblin_roof_45d_corner|-2.039 2.983 2.000|0 0 0 1|1 1 1",
        "goblin_roof_45d_corner|-2.000 3.048 -2.000|0 0.71 0 -0.704|1 1 1",
        "goblin_roof_45d_corner|2.000 3.063 -2.000|0 1 0 0|1 1 1",
        "goblin_roof_45d_corner|2.000 2.933 2.000|0 0.707 0 0.707|1 1 1",
        "goblin_roof_cap|0.000 3.733 0.000|0 0.707 0 -0.707|1 1 1",
        "goblin_woodwall_1m|-2.470 1.343 -1.290|0 0.924 0 -0.383|1 1 1",
        "goblin_woodwall_1m|-2.353 1.381 1.401|-0.073 0.377 -0.086 -0.919|1 1 1",
        "goblin_woodwall_1m|-1.809 1.343 -1.970|0.13 -0.883 0.212 0.398|1 1 1",
        "goblin_woodwall_1m|-1.683 1.253 2.031|0.17 -0.395 0.066 0.901|1 1 1",
        "goblin_woodwall_1m|-1.179 1.343 -2.640|-0.047 0.885 -0.24 -0.397|1 1 1",
        "goblin_woodwall_1m|-1.003 1.381 2.691|0.163 -0.392 0.039 0.904|1 1 1",
        "goblin_woodwall_1m|1.524 1.381 -2.701|-0.026 -0.909 0.145 -0.39|1 1 1",
        "goblin_woodwall_1m|1.581 1.381 2.714|0.084 0.385 -0.026 0.919|1 1 1",
        "goblin_woodwall_1m|2.204 1.381 -2.041|0.052 0.914 -0.101 0.389|1 1 1",
        "goblin_woodwall_1m|2.211 1.381 2.043|0 0.383 0 0.924|1 1 1",
        "goblin_woodwall_1m|2.681 -0.037 -1.570|0.052 0.914 -0.101 0.389|1 1 1",
        "goblin_woodwall_1m|2.872 1.173 1.363|0.123 0.374 -0.032 0.919|1 1 1",
        "goblin_woodwall_1m|2.874 1.381 -1.411|0.137 0.902 -0.078 0.401|1 1 1",
        "goblin_woodwall_2m|-2.809 1.033 0.000|-0.052 0.705 -0.052 -0.705|1 1 1",
        "goblin_woodwall_2m|0.191 1.163 -3.000|0.143 0 0 -0.99|1 1 1",
        "goblin_woodwall_2m|3.191 0.953 0.000|-0.052 -0.705 -0.052 0.705|1 1 1",
        "wood_wall_log|4.081 1.205 2.280|0 0.834 0 -0.552|1 1 1"
    };

    // How far in front of the tent the bonfire stands.
    private const float BonfireDistance = 6.5f;

    private static readonly List<GameObject> Spawned = new();

    internal static GameObject Spawn(Vector3 position, float yaw)
    {
        if (ZNetScene.instance == null)
        {
            return null;
        }
        // A plain GameObject without a ZNetView, so the camp is local to this client and is not
        // saved.
        var root = new GameObject("DrariNor Fuling tent");
        root.transform.position = position;
        root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // While this is set, the instantiated pieces' ZNetViews do not create ZDOs. finally clears
        // it, so later spawns behave normally even if a row fails.
        ZNetView.m_forceDisableInit = true;
        try
        {
            foreach (string row in Parts)
            {
                string[] f = row.Split('|');
                GameObject prefab = ZNetScene.instance.GetPrefab(f[0]);
                if (prefab == null)
                {
                    continue;
                }
                // A malformed number throws out of Spawn. The flag is still cleared by the
                // finally.
                float[] p = N(f[1]), q = N(f[2]), s = N(f[3]);
                GameObject part = Object.Instantiate(prefab, root.transform, false);
                part.transform.localPosition = new Vector3(p[0], p[1], p[2]);
                part.transform.localRotation = new Quaternion(q[0], q[1], q[2], q[3]);
                part.transform.localScale = new Vector3(s[0], s[1], s[2]);
            }
            GameObject fire = ZNetScene.instance.GetPrefab("bonfire");
            if (fire != null)
            {
                GameObject go = Object.Instantiate(fire, root.transform, false);
                go.name = "bonfire"; // Snap finds it by this name
                // Local z is forward of the root, 6.5 m along the yaw.
                go.transform.localPosition = new Vector3(0f, 0f, BonfireDistance);
                go.transform.localRotation = Quaternion.identity;
                // The world position is set as well, computed from the spawn position and the root's rotation.
                Vector3 at = position + root.transform.rotation * new Vector3(0f, 0f, BonfireDistance);
                go.transform.position = at;
                Burn(go);
            }
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        // The pieces are props only: their wear, destruction, piece and network components come off.
        foreach (WearNTear w in root.GetComponentsInChildren<WearNTear>(true))
        {
            Object.DestroyImmediate(w);
        }
        foreach (Destructible d in root.GetComponentsInChildren<Destructible>(true))
        {
            Object.DestroyImmediate(d);
        }
        foreach (Piece p in root.GetComponentsInChildren<Piece>(true))
        {
            Object.DestroyImmediate(p);
        }
        foreach (ZNetView nv in root.GetComponentsInChildren<ZNetView>(true))
        {
            Object.DestroyImmediate(nv);
        }
        // Without enough ground the camp is dropped, and the caller gets null.
        if (!Snap(root, position))
        {
            Object.Destroy(root);
            return null; // no ground, no tent
        }
        Spawned.Add(root);
        return root;
    }

    internal static void Remove(GameObject root)
    {
        if (root)
        {
            Object.Destroy(root);
        }
        // Removal from the list happens even when the root has already been destroyed.
        Spawned.Remove(root);
    }

    internal static void RemoveAll()
    {
        foreach (GameObject go in Spawned)
        {
            if (go)
            {
                Object.Destroy(go);
            }
        }
        Spawned.Clear();
    }

    // Shows the bonfire burning for good: the lit objects are switched on, the low, empty and player-base
    // objects off, and the Fireplace script is removed so nothing turns it off later.
    private static void Burn(GameObject go)
    {
        Fireplace f = go.GetComponent<Fireplace>();
        if (f != null)
        {
            foreach (GameObject on in new[] { f.m_enabledObject, f.m_enabledObjectHigh, f.m_fullObject })
            {
                if (on)
                {
                    on.SetActive(true);
                }
            }
            if (f.m_enabledObjectLow)
            {
                f.m_enabledObjectLow.SetActive(false);
            }
            if (f.m_emptyObject)
            {
                f.m_emptyObject.SetActive(false);
            }
            if (f.m_playerBaseObject)
            {
                f.m_playerBaseObject.SetActive(false);
            }
            // The Fireplace is destroyed after its objects are set, so its fuel logic can never
            // switch them back.
            Object.DestroyImmediate(f);
        }
    }

    // Samples the ground on a 7x7 grid around the spot and takes its 20th percentile as the surface. The
    // pieces (all but the bonfire) are moved so their lowest renderer sits just on it, and the bonfire is
    // put on the ground below itself. Returns false where too little ground is found.
    internal static bool Snap(GameObject root, Vector3 position)
    {
        if (root == null || ZoneSystem.instance == null)
        {
            return false;
        }
        var floors = new List<float>();
        // 7x7 = 49 samples, 1.1 m apart in the root's frame, spanning ±3.3 m around the spot.
        for (int zi = -3; zi <= 3; zi++)
        {
            for (int ki = -3; ki <= 3; ki++)
            {
                Vector3 w = position + root.transform.rotation * new Vector3(zi * 1.1f, 0f, ki * 1.1f);
                if (ZoneSystem.instance.GetGroundHeight(w, out float g))
                {
                    floors.Add(g);
                }
            }
        }
        // At least 30 of the 49 samples must hit ground.
        if (floors.Count < 30)
        {
            return false;
        }
        floors.Sort();
        // The 20th percentile leans toward the lower ground, so the floor does not float over
        // dips. With 49 samples, the index is floor(9.8) = 9, the 10th lowest height.
        float surface = floors[Mathf.FloorToInt(floors.Count * 0.2f)];
        Transform fire = root.transform.Find("bonfire");
        float lowest = float.MaxValue;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers and everything under the bonfire are left out of the lowest
            // point, because their bounds do not match the solid pieces.
            if (r is ParticleSystemRenderer || (fire != null && r.transform.IsChildOf(fire)))
            {
                continue;
            }
            Bounds b = r.bounds;
            if (b.size.sqrMagnitude > 0f)
            {
                lowest = Mathf.Min(lowest, b.min.y);
            }
        }
        if (lowest < float.MaxValue)
        {
            // 2 cm of clearance above the surface. For example, surface 10.00 and lowest 9.50
            // gives a rise of 0.52. Shifts of 0.08 or less are skipped.
            float rise = surface - lowest + 0.02f;
            if (Mathf.Abs(rise) > 0.08f)
            {
                // Only direct children of the root are moved. Their own children come along with
                // them.
                foreach (Transform t in root.transform)
                {
                    if (t.name != "bonfire")
                    {
                        t.position += Vector3.up * rise;
                    }
                }
            }
        }
        if (fire != null && ZoneSystem.instance.GetGroundHeight(fire.position, out float gd))
        {
            fire.position = new Vector3(fire.position.x, gd, fire.position.z);
        }
        return true;
    }

    private static float[] N(string s)
    {
        // Invariant culture, so values like "0.703" parse the same under any system locale.
        return s.Split(' ').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
    }
}
