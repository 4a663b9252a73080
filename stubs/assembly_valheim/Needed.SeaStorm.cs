// Stand-in for the game's creature models the sea's storm hangs in its nets (assembly_valheim's scene prefabs): the
// Draugr's, the Goblin brute's, the Troll's and Fader's Visual, a skinned body (Fader's with its wing bones).
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void DrownedBodies(List<GameObject> list)
    {
        foreach (GameObject go in list)
        {
            if (go.name != "Draugr" && go.name != "GoblinBrute" && go.name != "Troll" && go.name != "Fader") continue;
            Transform visual = Bone("Visual", go.transform);
            BlankBody(go, visual, go.name == "Draugr" ? 2f : 4f);
            if (go.name == "Fader")
                foreach (string side in new[] { "l", "r" }) Bone("Wing2." + side, Bone("Wing1." + side, visual));
        }
    }

    // A blank skinned body under a creature's Visual, that tall, its mesh and material named after the creature.
    private static void BlankBody(GameObject go, Transform visual, float tall)
    {
        var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(visual, false);
        body.sharedMesh = new Mesh { name = go.name, vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, tall, 0.5f) } };
        body.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = go.name.ToLowerInvariant() };
    }
}
