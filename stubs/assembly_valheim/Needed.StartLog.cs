// Stand-in for the game's food prefabs' bodies and the goblin shaman's headdress (assembly_valheim's prefabs):
// a food lies in the world as a body with a solid box on the item layer, as the game's items do; the headdress
// is an item whose skinned model holds its two antlers, one each side of the middle, with the band between them.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void FoodBody(GameObject item)
    {
        item.AddComponent<Rigidbody>();
        item.AddComponent<BoxCollider>();
        item.layer = LayerMask.NameToLayer("item");
    }

    private static void Headdress(List<GameObject> list)
    {
        GameObject go = MakeItem("GoblinShaman_Headdress_antlers", ItemDrop.ItemData.ItemType.Helmet);
        var model = new GameObject("Headdress_antlers");
        model.transform.SetParent(go.transform, false);
        var v = new List<Vector3>();
        foreach (float x in new[] { -0.1f, 0f, 0.1f })
            v.AddRange(new[] { new Vector3(x - 0.02f, 0f, 0f), new Vector3(x + 0.02f, 0f, 0f), new Vector3(x, 0.2f, 0f) });
        var mesh = new Mesh { name = "Headdress_antlers", vertices = v.ToArray(), triangles = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8 } };
        mesh.normals = v.ConvertAll(_ => Vector3.back).ToArray();
        mesh.uv = v.ConvertAll(p => new Vector2(p.x, p.y)).ToArray();
        mesh.RecalculateBounds();
        var smr = model.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "GoblinShaman_Headdress" };
        list.Add(go);
    }
}
