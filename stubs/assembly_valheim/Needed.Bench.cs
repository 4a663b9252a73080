// Stand-in for more of the game's prefabs (assembly_valheim), the parts the traders' bench part reads: the banner's
// cloth child "default", the wooden pole's material, the hammer's repair tool (piece_repair, first in its table), the
// lured wisp's glowing ball and the wisp lure's force field (the ship lantern's wisps copy them), and each trophy's
// model under "attach" (the trophy chains copy it).
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static void DressBench(List<GameObject> list)
    {
        GameObject Find(string name) => list.Find(p => p != null && p.name == name);
        // The banner's cloth: an upright sheet across z, 2 m high.
        var cloth = new GameObject("default");
        cloth.transform.SetParent(Find("piece_banner01").transform, false);
        cloth.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(0f, 0f, -0.5f), new Vector3(0f, 2f, -0.5f), new Vector3(0f, 2f, 0.5f), new Vector3(0f, 0f, 0.5f) },
            normals = new[] { Vector3.right, Vector3.right, Vector3.right, Vector3.right },
            triangles = new[] { 0, 1, 2, 0, 2, 3 }
        };
        cloth.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "bannercloth" };
        Find("wood_pole").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "woodpole" };
        GameObject repair = Make("piece_repair");
        Piece piece = repair.AddComponent<Piece>();
        piece.m_name = "$piece_repair";
        piece.m_icon = Icon();
        piece.m_repairPiece = true;
        piece.m_category = Piece.PieceCategory.Misc;
        Find("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Insert(0, repair);
        list.Add(repair);
        var ball = new GameObject("demister_ball");
        ball.transform.SetParent(Find("LuredWisp").transform, false);
        ball.AddComponent<ParticleSystem>();
        ball.AddComponent<Light>().range = 4f;
        var nearby = new GameObject("WispsNearby");
        nearby.transform.SetParent(Find("piece_wisplure").transform, false);
        var field = new GameObject("Particle System Force Field");
        field.transform.SetParent(nearby.transform, false);
        field.AddComponent<ParticleSystemForceField>().endRange = 10f;
        var head = new Mesh
        {
            vertices = new[] { new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.2f, 0f, -0.2f), new Vector3(0f, 0f, 0.2f), new Vector3(0f, 0.4f, 0f) },
            triangles = new[] { 0, 1, 2, 0, 3, 1, 1, 3, 2, 2, 3, 0 }
        };
        head.RecalculateBounds();
        foreach (GameObject item in list)
        {
            if (item == null || item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
            var model = new GameObject("attach");
            model.transform.SetParent(item.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = head;
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "trophy" };
        }
    }
}
