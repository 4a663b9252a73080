// Stand-in for two game prefabs' parts (assembly_valheim's scene prefabs) that Rowan the fisherman is built from: the
// Player prefab's animated "Visual" child (the mod keeps the player's VisEquipment and this Visual's Animator), and
// the fishing float's model ("default") and its line ("RodLine", a LineRenderer).
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void PlayerBody(GameObject go) => new GameObject("Visual").AddComponent<Animator>().transform.SetParent(go.transform, false);

    private static void RodFloat(List<GameObject> prefabs)
    {
        GameObject rod = prefabs.Find(p => p.name == "FishingRodFloat");
        if (rod == null) return;
        new GameObject("default").transform.SetParent(rod.transform, false);
        new GameObject("RodLine").AddComponent<LineRenderer>().transform.SetParent(rod.transform, false);
    }
}
