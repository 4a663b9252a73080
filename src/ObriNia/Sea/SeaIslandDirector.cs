using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea;

public sealed class SeaIslandDirector : MonoBehaviour
{
    /// <summary>
    /// Islands stamped with any other number count as an older plan and are purged with their
    /// contents on the next pass.
    /// </summary>
    private const int Version = 21;

    /// <summary>
    /// The first search waits eight seconds after start; afterwards the timer runs every five.
    /// </summary>
    private float next = 8f;
    // Remember that this exact world UID and clock tier already match the
    // existing islands, so the five-second timer does not search and sweep
    // the same islands over and over.
    private bool done;
    private string doneFor = "";
    private int doneTier = -1;

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 5f;
        if (!SeaSettings.Islands || !SeaProgress.Open || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null ||
            !SeaWater.Ready)
        { done = false; return; }
        var uid = ZNet.World != null ? ZNet.World.m_uid.ToString() : "";

        // Terrain work runs every pass, even when the islands are already known to match.
        try { SeaTerrain.BlockRocks(); SeaTerrain.RegenerateZones(); }
        catch (Exception e) { SeaLog.Limited("sea.terrain.regen", "terrain: " + e); }

        // A later clock tier unlocks more of the sites, so it clears the
        // find-once memory.
        if (done && doneFor == uid && doneTier == SeaProgress.Tier()) return;
        // The memory is set only after Ensure finishes; on failure the next try waits thirty
        // seconds instead of five.
        try { Ensure(); done = true; doneFor = uid; doneTier = SeaProgress.Tier(); }
        catch (Exception e) { SeaLog.Error("the islands could not be placed: " + e); next = Time.time + 30f; }
    }

    internal static List<ZDO> Existing()
    {
        var zdos = new List<ZDO>();
        int cursor = 0;
        // The guard caps the paging at 200,000 calls, so a cursor that never reports the end
        // cannot hang the server.
        for (int guard = 0; guard < 200_000; guard++)
            if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(SeaNames.Island, zdos, ref cursor))
                break;
        // The same ZDO can turn up in more than one page.
        var seen = new HashSet<ZDOID>();
        var unique = new List<ZDO>();
        foreach (var z in zdos)
            if (seen.Add(z.m_uid)) unique.Add(z);
        return unique;
    }

    internal static void Remove(ZDO z)
    {
        if (z == null) return;
        // The ZDO is claimed for this session before it is destroyed.
        if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(z);
    }

    // The named pieces that go with an island, without the creatures.
    internal static HashSet<string> RideNames
    {
        get
        {
            var names = new HashSet<string>(Contents);
            names.Add(SeaNames.Fire);
            names.Add(SeaNames.Brazier);
            names.Add(SeaNames.RiteBrazier);
            names.Add(SeaNames.Torch);
            names.Add(SeaNames.Door);
            names.Add(SeaNames.Gate);
            names.Add(SeaNames.Reward);
            // Creatures are taken out last, so a name in both lists counts only as a creature.
            foreach (string c in CreatureNames()) names.Remove(c);
            return names;
        }
    }

    // What goes with the island, named the way the game names it, so it can be
    // taken away and found again later.
    private static readonly string[] Contents = {
        "Skeleton", "Skeleton_Poison", "Troll", "Greydwarf_Elite", "Greydwarf_Shaman",
        "Draugr", "Draugr_Elite", "Draugr_Ranged",
        "TreasureChest_meadows", "TreasureChest_meadows_01", "TreasureChest_meadows_combat",
        "TreasureChest_swamp", "TreasureChest_mountains",
        "TreasureChest_plains_stone", "TreasureChest_trollcave", "TreasureChest_blackforest",
        "Pickable_Flint", "Pickable_Stone", "Pickable_Branch", "Pickable_Mushroom", "Pickable_Thistle"
    };

    private static List<string> CreatureNames()
    {
        var l = new List<string>{
            "Skeleton", "Skeleton_Poison", "Troll",
            "Greydwarf_Elite", "Greydwarf_Shaman",
            "Draugr", "Draugr_Elite", "Draugr_Ranged"
        };
        // Every generated sailor id for clocks 1 to 7 and every role is listed, so a crew of any
        // tier is found.
        for (int clock = 1; clock <= 7; clock++)
            foreach (CorsairRole role in Enum.GetValues(typeof(CorsairRole)))
                l.Add(SeaCorsairs.IdOf(clock, role));
        // Data-defined sailors, so a leftover of any new crew is found too.
        foreach (string k in SeaCorsairs.Defs.Keys) if (!l.Contains(k)) l.Add(k);
        return l;
    }

    // Takes away the island's pieces and everything named that goes with it
    // within 90 m, and returns how many objects were taken away.
    internal static int Clean(ZDO island)
    {
        var centre = island.GetPosition();
        List<string> names = new List<string>(Contents) {
            SeaNames.Fire, SeaNames.Brazier, SeaNames.RiteBrazier, SeaNames.Torch,
            SeaNames.Door, SeaNames.Gate, SeaNames.Reward
        };
        names.AddRange(CreatureNames());
        string kind = island.GetString(SeaNames.Key("kind"), "");
        // The island's own pieces go first, within the radius its kind's plan gives; their count
        // starts the total.
        int taken = SeaPieces.Clear(island, kind, IslandPlans.Radius(kind));

        foreach (string name in names)
        {
            List<ZDO> hits = new List<ZDO>();
            int scan = 0;
            for (int guard = 0; guard < 200_000; guard++)
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(name, hits, ref scan))
                    break;
            foreach (ZDO z in hits)
            {
                Vector3 p = z.GetPosition();
                // Only the horizontal distance counts, so an object far above or below within 90 m
                // still goes.
                if ((p.x - centre.x) * (p.x - centre.x) + (p.z - centre.z) * (p.z - centre.z)
                    > 90f * 90f) continue;
                // Where the object has an instance, it is taken away through the
                // game's own path; otherwise the ZDO is destroyed directly.
                ZNetView inst = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                GameObject obj = inst != null ? inst.gameObject : null;
                if (obj != null) ZNetScene.instance.Destroy(obj);
                else
                {
                    if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(z);
                }
                taken++;
            }
        }

        return taken;
    }

    private static void Purge(ZDO island)
    {
        var centre = island.GetPosition();
        int taken = Clean(island);
        Remove(island);
        SeaLog.Info("islands: an island of an older plan at " + centre.ToString("0") + " taken away with " + taken + " object(s) of its.");
    }

    /// <summary>
    /// Removal runs before creation, so a site whose only island was purged is made again in the
    /// same pass.
    /// </summary>
    internal static void Ensure()
    {
        // Purge islands of an older plan.
        foreach (var z in Existing())
            if (z.GetInt(SeaNames.Key("ver"), 0) != Version)
                Purge(z);

        // One place gets one island, everything else is taken away.
        var byIndex = new Dictionary<int, List<ZDO>>();
        // Existing is called again so the islands purged above are no longer in the list.
        foreach (var g in Existing())
        {
            if (g.GetInt(SeaNames.Key("ver"), 0) != Version) continue;
            // Islands without a site number gather under -1, and two or more there are purged like
            // any duplicate.
            int i = g.GetInt(SeaNames.Key("site"), -1);
            List<ZDO> l;
            if (!byIndex.TryGetValue(i, out l)) { l = new List<ZDO>(); byIndex[i] = l; }
            l.Add(g);
        }
        var keep = new HashSet<int>();
        foreach (var kv in byIndex)
        {
            // Where one site holds several islands, all of them go; the site is not kept, so one
            // is made again below.
            if (kv.Value.Count == 1) { keep.Add(kv.Key); continue; }
            SeaLog.Info("islands: " + kv.Value.Count + " islands at one place (site " + kv.Key +
                "): all taken away, one is made again.");
            foreach (var z in kv.Value) Purge(z);
        }

        // Make the missing ones the current clock tier allows.
        int hash = SeaNames.Island.GetStableHashCode();
        var item = ZNetScene.instance.GetPrefab(SeaNames.Island);
        int made = 0;
        foreach (SeaSite s in SeaWorld.Islands)
        {
            // Sites not found, sites already holding one island, and sites whose plan needs a
            // higher tier are skipped.
            if (!s.Found || keep.Contains(s.Index) || IslandPlans.RequiredTier(s.Kind, s.Index) > SeaProgress.Tier()) continue;
            var prefab = ZDOMan.instance.CreateNewZDO(s.Pos, hash);
            prefab.Persistent = true;
            var nv = item != null ? item.GetComponent<ZNetView>() : null;
            // Without the prefab's ZNetView the ZDO keeps its default type and distance flags.
            if (nv != null) { prefab.Type = nv.m_type; prefab.Distant = nv.m_distant; }
            prefab.SetPrefab(hash);
            prefab.SetRotation(Quaternion.Euler(0f, s.Yaw, 0f));
            prefab.Set(SeaNames.Key("site"), s.Index);
            prefab.Set(SeaNames.Key("kind"), s.Kind);
            prefab.Set(SeaNames.Key("ver"), Version);
            made++;
        }
        SeaLog.Info("islands: " + made + " made, " + keep.Count + " were there.");
    }
}
