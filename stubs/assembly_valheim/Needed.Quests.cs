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

// Stand-in for the game's own locations the quests and Hildir's hunts look for by name (ZoneSystem's location list):
// the dungeons (Hildir's three among them), ruins, camps and the boss altar, each a blank Location in its biome, placed
// when a new world's locations are generated.
public partial class ZoneSystem
{
    private void QuestLocations()
    {
        if (m_questLocations != null) return;
        m_questLocations = new GameObject("_QuestLocations");
        m_questLocations.SetActive(false);
        const string list = "BlackForest:TrollCave02=12,Crypt2=8,Crypt3=8,Crypt4=8,Hildir_crypt=3;Swamp:SunkenCrypt4=20,SwampRuin1=12,SwampHut1=12,Grave1=12,Bonemass=3;"
            + "Mountain:MountainCave02=8,AbandonedLogCabin02=4,AbandonedLogCabin03=4,AbandonedLogCabin04=4,StoneTowerRuins04=5,StoneTowerRuins05=5,Hildir_cave=3;"
            + "Meadows:WoodFarm1=4;Plains:GoblinCamp2=8,TarPit1=6,Hildir_plainsfortress=3;Mistlands:Mistlands_DvergrTownEntrance1=5,Mistlands_DvergrTownEntrance2=5,"
            + "Mistlands_Excavation1=5,Mistlands_Excavation2=5,Mistlands_GuardTower1_ruined_new=4,Mistlands_GuardTower1_ruined_new2=4,Mistlands_GuardTower3_ruined_new=4";
        foreach (string group in list.Split(';'))
        {
            string[] kv = group.Split(':');
            var biome = (Heightmap.Biome)System.Enum.Parse(typeof(Heightmap.Biome), kv[0]);
            foreach (string entry in kv[1].Split(','))
            {
                string[] nq = entry.Split('=');
                var prefab = new GameObject(nq[0]);
                prefab.transform.SetParent(m_questLocations.transform, false);
                prefab.AddComponent<Location>().m_exteriorRadius = 12f;
                m_locations.Add(new ZoneLocation { m_prefabName = nq[0], m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab), m_biome = biome, m_quantity = int.Parse(nq[1]), m_exteriorRadius = 12f, m_interiorRadius = 12f, m_minDistance = 300f, m_maxTerrainDelta = 12f });
            }
        }
    }
    private GameObject m_questLocations;
}
