// Stand-in for the game's ship prefabs' hulls and buoyancy (assembly_valheim's scene assets and Ship's floating):
// each ship is a rigidbody on the vehicle layer whose float box is its hull (its top the deck a metre above the
// waterline) with a rail along each side and a rudder (its paddle) at the stern, of a plain size for its kind; the sea holds a hull up at its draught (the
// physics stand-in's floor). The Harpooned status effect with its rope.
using System.Collections.Generic;
using UnityEngine;

public partial class Ship
{
    // How deep a resting hull sits below the water level.
    internal const float Draught = 0.5f;

    static Ship() => Physics.s_floor = body => body.GetComponent<Ship>() != null ? Floating.GetLiquidLevel(body.position) - Draught : float.NegativeInfinity;
}

public static partial class VanillaPrefabs
{
    // Beam, length and mass of each kind of hull.
    private static void Hull(GameObject ship, string name)
    {
        Vector3 size = name == "Raft" ? new Vector3(2.6f, 1.5f, 3.4f) : name == "Karve" ? new Vector3(3f, 1.5f, 10f)
            : name == "VikingShip" ? new Vector3(5f, 1.5f, 18f) : new Vector3(6.5f, 1.5f, 24f);
        ship.layer = LayerMask.NameToLayer("vehicle");
        var box = ship.GetComponent<Ship>().m_floatCollider;
        box.size = size;
        box.center = new Vector3(0f, 1f - size.y / 2f, 0f);
        foreach (float side in new[] { -1f, 1f }) // the gunwale: a rail 0.6 m high along each side of the deck
        {
            var rail = new GameObject(side < 0f ? "rail_L" : "rail_R");
            rail.layer = ship.layer;
            rail.transform.SetParent(ship.transform, false);
            var plank = rail.AddComponent<BoxCollider>();
            plank.size = new Vector3(0.15f, 0.6f, size.z * 0.9f);
            plank.center = new Vector3(side * (size.x - 0.15f) / 2f, 1.3f, 0f);
        }
        Ladders(ship, size);
        var body = ship.AddComponent<Rigidbody>();
        body.mass = name == "Raft" ? 300f : name == "Karve" ? 1000f : name == "VikingShip" ? 2500f : 3500f;
        var hull = ship.GetComponent<Ship>();
        hull.m_disableLevel = 0.5f;  // the hull leaves the water when its centre of mass is half a metre above it
        hull.m_backwardForce = 0.5f; // the oars push gently
        hull.m_rudderObject = new GameObject("rudder"); // the rudder at the stern, its paddle its first child
        hull.m_rudderObject.transform.SetParent(ship.transform, false);
        hull.m_rudderObject.transform.localPosition = new Vector3(0f, 1f, -size.z / 2f);
        new GameObject("paddle").transform.SetParent(hull.m_rudderObject.transform, false);
    }
}

// The game's status effects that the object database holds beside the items' own: Harpooned (the chitin harpoon's
// pull), whose start effect is the rope, a LineConnect drawn from the spear to its peer.
public static partial class VanillaPrefabs
{
    public static List<StatusEffect> StatusEffects()
    {
        var rope = Make("fx_harpooned_rope");
        Object.DestroyImmediate(rope.GetComponent<ZNetView>());
        rope.AddComponent<LineConnect>();
        var harpooned = ScriptableObject.CreateInstance<SE_Harpooned>();
        harpooned.name = "Harpooned";
        harpooned.m_name = "$se_harpooned_name";
        harpooned.m_startEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = rope } } };
        return new List<StatusEffect> { harpooned };
    }
}
