// Stand-in for the game's food prefabs' bodies, the goblin shaman's headdress and more of the game's prefabs the mod
// names (assembly_valheim's prefabs): a food lies in the world as a body with a solid box on the item layer, as the
// game's items do; the headdress is an item whose skinned model holds its two antlers, one each side of the middle,
// with the band between them; the Dvergr wall lantern shines with its light; the forest crypt's chest is drawn by
// its stone base and its closed and open lids; the Skeleton takes a sword or its bow; the world store's rock, the proustite
// powder, the Orb of Ahri's and the cluster bomb's projectiles, the orb's area and the frost orb's hit.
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

    private static void StartPrefabs(List<GameObject> list)
    {
        Headdress(list);
        list.Add(MakeItem("ProustitePowder", ItemDrop.ItemData.ItemType.Material));
        foreach (string name in "Rock_3,fx_iceshard_hit,staff_OrbofAhri_aoe,staff_OrbofAhri_projectile,staff_OrbofAhri_projectile_return,staff_clusterbombstaff_splinter_projectile".Split(','))
        {
            GameObject go = Make(name);
            if (name.Contains("projectile")) go.AddComponent<Projectile>();
            else if (name.EndsWith("_aoe")) go.AddComponent<Aoe>();
            list.Add(go);
        }
        GameObject bow = MakeItem("skeleton_bow", ItemDrop.ItemData.ItemType.Bow);
        list.Add(bow);
        list.Find(g => g.name == "Skeleton").GetComponent<Humanoid>().m_randomWeapon = new[] { s_items["skeleton_sword"], bow };
        var light = new GameObject("Point light");
        light.transform.SetParent(list.Find(g => g.name == "piece_dvergr_lantern").transform, false);
        light.AddComponent<Light>();
        Transform shell = new GameObject("New").transform;
        shell.SetParent(list.Find(g => g.name == "TreasureChest_forestcrypt").transform, false);
        foreach (string part in new[] { "stonechest", "stonechesttop_closed", "stonechesttop_open" })
        {
            var go = new GameObject(part);
            go.transform.SetParent(shell, false);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "stonechest" };
        }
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
