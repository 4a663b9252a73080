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
            float tall = go.name == "Draugr" ? 2f : 4f;
            var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(visual, false);
            body.sharedMesh = new Mesh { name = go.name, vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, tall, 0.5f) } };
            body.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = go.name.ToLowerInvariant() };
            if (go.name == "Fader")
                foreach (string side in new[] { "l", "r" }) Bone("Wing2." + side, Bone("Wing1." + side, visual));
        }
    }
}
