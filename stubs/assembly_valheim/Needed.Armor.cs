// Stand-in for the game's armour (assembly_valheim; the world's database wakes before its scene, GameWorld.Start): an armour item's rigidbody and collider, its model on the ground ("log", a
// mesh with the game's Custom/Creature material) and the body material a chest or legs piece paints (VanillaPrefabs.MakeItem), the Player prefab's "body" skinned renderer under its Visual,
// bound to the 53-bone player skeleton (the local player has the same body, its helmet joint the Head bone), and
// VisEquipment wearing a chest, legs or helmet piece: each child of the item's "attach_skin" is copied onto the wearer
// and skinned to his body's bones (the copies are what AttachArmor returns); a helmet with a rigid "attach" model shows
// a copy of it on the helmet joint (AttachItem). What is worn gives its effects: each item's own, and a set's while all its
// pieces are worn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private static readonly string[] PlayerBones = new[] { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw" }
        .Concat(new[] { "Left", "Right" }.SelectMany(s => new[] { "Shoulder", "Arm", "ForeArm", "Hand" }
            .Concat(new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" }.SelectMany(f => new[] { "1", "2", "3" }.Select(n => "Hand" + f + n)))
            .Select(b => s + b)))
        .Concat(new[] { "Left", "Right" }.SelectMany(s => new[] { "UpLeg", "Leg", "Foot", "ToeBase" }.Select(b => s + b))).ToArray();

    private static void ArmorItem(GameObject item)
    {
        item.AddComponent<Rigidbody>();
        item.AddComponent<BoxCollider>();
        var log = new GameObject("log");
        log.transform.SetParent(item.transform, false);
        log.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = item.name, vertices = new[] { Vector3.zero, new Vector3(0.4f, 0f, 0f), new Vector3(0f, 0.3f, 0f), new Vector3(0f, 0f, 0.5f) }, triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 } };
        log.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = item.name };
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) shared.m_armorMaterial = new Material(Shader.Find("Custom/Player")) { name = item.name };
    }

    private static void ArmorBody(GameObject player)
    {
        Transform visual = player.transform.Find("Visual");
        var armature = new GameObject("Armature").transform;
        armature.SetParent(visual, false);
        Transform[] bones = PlayerBones.Select(n => { var b = new GameObject(n).transform; b.SetParent(armature, false); return b; }).ToArray();
        var body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(visual, false);
        body.sharedMesh = new Mesh { name = "body", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 }, bindposes = Enumerable.Repeat(Matrix4x4.identity, bones.Length).ToArray() };
        body.bones = bones;
        body.rootBone = bones[0];
        player.GetComponent<VisEquipment>().m_bodyModel = body;
        player.GetComponent<VisEquipment>().m_helmet = bones[5];
    }

    internal static void LocalPlayerBody(GameObject player) { PlayerBody(player); ArmorBody(player); }
}

public partial class VisEquipment
{
    [System.NonSerialized] private List<GameObject> m_chestItemInstances = new List<GameObject>();
    [System.NonSerialized] private List<GameObject> m_legItemInstances = new List<GameObject>();
    [System.NonSerialized] private List<GameObject> m_helmetItemInstances = new List<GameObject>();

    private int Wear(Humanoid h, ItemDrop.ItemData.ItemType slot, int current, List<GameObject> worn)
    {
        int hash = Hash(h.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_shared.m_itemType == slot));
        if (hash == current) return current;
        foreach (GameObject old in worn) if (old != null) Object.Destroy(old);
        worn.Clear();
        GameObject rigid = hash != 0 && slot == ItemDrop.ItemData.ItemType.Helmet ? AttachItem(hash, 0, m_helmet) : null;
        if (rigid != null) worn.Add(rigid);
        else if (hash != 0) worn.AddRange(AttachArmor(hash) ?? new List<GameObject>());
        return hash;
    }

    private List<GameObject> WornModels(int itemHash)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        var list = new List<GameObject>();
        if (prefab == null) return list;
        foreach (Transform skin in prefab.transform)
        {
            if (!skin.name.StartsWith("attach_skin")) continue;
            foreach (Transform part in skin)
            {
                GameObject copy = Object.Instantiate(part.gameObject, transform, false);
                copy.name = part.name;
                copy.SetActive(true);
                foreach (SkinnedMeshRenderer smr in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (m_bodyModel == null) continue;
                    smr.rootBone = m_bodyModel.rootBone;
                    smr.bones = m_bodyModel.bones;
                }
                list.Add(copy);
            }
        }
        return list;
    }
}

// The worn items' effects: each one's own (m_equipStatusEffect), and its set's (m_setStatusEffect) while as many items of
// its set (m_setName) as the set's size are worn; an effect no longer due is taken off.
public partial class Humanoid
{
    [System.NonSerialized] private HashSet<StatusEffect> m_wornEffects = new HashSet<StatusEffect>();

    private void UpdateEquipmentStatusEffects()
    {
        var worn = new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();
        var due = new HashSet<StatusEffect>(worn.Select(i => i.m_shared.m_equipStatusEffect).Where(se => se != null));
        foreach (var i in worn)
            if (i.m_shared.m_setStatusEffect != null && i.m_shared.m_setSize > 0 && worn.Count(o => o.m_shared.m_setName == i.m_shared.m_setName) >= i.m_shared.m_setSize) due.Add(i.m_shared.m_setStatusEffect);
        foreach (var se in m_wornEffects) if (!due.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (var se in due) if (!m_wornEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_wornEffects = due;
    }
}
