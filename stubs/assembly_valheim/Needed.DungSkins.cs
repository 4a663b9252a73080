// Stand-in for the game's creature models the dungeon's brothers and Mire Wraith are put on (assembly_valheim's scene
// prefabs): the Fenring's, the Fuling shaman's and the Wraith's animated Visual with its Hips bone (the shaman's right
// hand on it) and a skinned body.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void DungeonDonors(List<GameObject> list)
    {
        foreach (GameObject go in list)
        {
            if (go.name != "Fenring" && go.name != "GoblinShaman" && go.name != "Wraith") continue;
            Transform visual = new GameObject("Visual").AddComponent<Animator>().transform;
            visual.SetParent(go.transform, false);
            Transform hips = Bone("Hips", visual);
            if (go.name == "GoblinShaman") Bone("R_Hand", hips);
            BlankBody(go, visual, 2f);
        }
    }
}
