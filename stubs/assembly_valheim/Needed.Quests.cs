// Stand-in for the game's creature models the quest creatures are made from (assembly_valheim's scene prefabs):
// the serpent's and hatchling's Visual with the serpent's skinned body and material, the greyling's animated
// Visual with its bones, the moose's and greyling's death ragdolls, and the deer's ragdoll body and antlers.
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void QuestBodies(GameObject go, string name)
    {
        // The deer's ragdoll: its centre of gravity and a rigid body.
        if (name == "deer_ragdoll") { go.AddComponent<Ragdoll>(); Transform cg = Bone("CG", go.transform); cg.gameObject.AddComponent<Rigidbody>(); Bone("Head", cg); }
        // The live deer's antlers mesh.
        if (name == "Deer") { Transform antlers = Bone("Antlers 05", go.transform); antlers.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh(); antlers.gameObject.AddComponent<MeshRenderer>(); }
        if (name == "Serpent" || name == "Hatchling")
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            if (name != "Serpent") return;
            var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(visual.transform, false);
            body.sharedMaterial = new Material(Shader.Find("Custom/Creature"));
        }
        if (name == "Greyling")
        {
            Transform visual = new GameObject("Visual").AddComponent<Animator>().transform;
            visual.SetParent(go.transform, false);
            Transform root = Bone("root", visual), spine3 = Bone("spine3", Bone("spine2", Bone("spine1", root)));
            Bone("head", spine3);
            foreach (string s in new[] { "l_", "r_" })
            {
                Bone(s + "foot", Bone(s + "leg2", Bone(s + "leg1", Bone(s + "hip", root))));
                Bone(s + "hand", Bone(s + "arm2", Bone(s + "arm1", Bone(s + "shoulder", spine3))));
            }
        }
        if (name == "Moose" || name == "Greyling")
        {
            GameObject ragdoll = Make(name.ToLowerInvariant() + "_ragdoll");
            ragdoll.AddComponent<Ragdoll>();
            go.GetComponent<Character>().m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        }
    }

    private static Transform Bone(string name, Transform parent)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = Vector3.up * 0.2f;
        return t;
    }
}
