using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ImmersiveTrader.Quests;

// Quest-pin maintenance, split out of QuestBoard. It keeps the area pin right while a quest
// is being worked, and pulls it back the moment that quest leaves the board. It only ever
// acts on a pin it placed itself.
internal static class QuestMap
{
    // What we last placed on the real minimap. Tracked so the pin can be pulled the moment
    // its quest stops being current.
    private static Minimap.PinData pin;
    private static Minimap owner;
    private static Vector3 pos;
    private static float size;

    // Reflected rather than referenced. The null guard keeps the no-pin path working on a
    // build where the field is gone.
    private static readonly FieldInfo Pins = AccessTools.Field(typeof(Minimap), "m_pins");

    // Whether the pin we last added is still in Minimap's live list. This is how we notice it
    // went anyway, when the minimap wiped its pins without us removing ours.
    private static bool OnMap()
    {
        List<Minimap.PinData> list = Pins != null && Minimap.instance
            ? Pins.GetValue(Minimap.instance) as List<Minimap.PinData> : null;
        // If the list can't be read, the pin is assumed present and is kept.
        return list == null || list.Contains(pin);
    }

    // A pin is never replaced while its centre is unchanged. If only the radius changed, the
    // existing pin's size is updated in place. A pin is replaced only when its centre has
    // moved, and removed when there is no centre any more.
    internal static void Set(Vector3? center, float radius)
    {
        // With no minimap there is nothing to call RemovePin on, so the references are just
        // dropped.
        if (!Minimap.instance)
        {
            pin = null;
            owner = null;
            return;
        }

        // A fresh minimap shouldn't keep pointing at a pin from the previous one.
        if (owner != Minimap.instance)
        {
            pin = null;
            owner = Minimap.instance;
        }

        if (pin != null && !OnMap())
            pin = null;

        if (!center.HasValue)
        {
            Remove();
            return;
        }

        // Centres within 1 unit count as unmoved, so small drift does not recreate the pin.
        if (pin != null && (pos - center.Value).sqrMagnitude < 1f)
        {
            // The radius can change under a pin that hasn't moved; resize it in place.
            if (!Mathf.Approximately(size, radius * 2f))
            {
                pin.m_worldSize = radius * 2f;
                size = radius * 2f;
            }
            return;
        }

        // Clears the old pin first so only one of ours is ever on the map.
        Remove();
        pin = Minimap.instance.AddPin(center.Value, Minimap.PinType.EventArea, "",
            false, false, 0L, default);
        // The pin's world size is a diameter, so it is twice the radius.
        pin.m_worldSize = radius * 2f;
        pos = center.Value;
        size = radius * 2f;
    }

    // Pulls the pin we added. The guard keeps this from removing somebody else's pin if the
    // minimap was rebuilt underneath us since we placed it.
    internal static void Remove()
    {
        if (pin != null && Minimap.instance && owner == Minimap.instance)
            Minimap.instance.RemovePin(pin);
        // Cleared even when not removed, so a stale pin is never retried on a newer minimap.
        pin = null;
    }

    // Pushes the field out along the line to the quest for as long as it's beyond 400m.
    // It stops growing at 3km, so the far end doesn't become huge just because the quest
    // is a long way off.
    internal static float Widen(float radius, Vector3 centre, Vector3 player)
    {
        Vector3 delta = centre - player;
        delta.y = 0f;
        // Distance is measured flat, since y is zeroed. For example, a quest 1200 away with radius
        // 50 gives 800 beyond, so 50 + 200 = 250.
        float beyond = delta.magnitude - 400f;
        // The 3000 cap applies only once the player is past 400, so a larger radius can be cut
        // down to 3000 then, but is returned unchanged when the player is near.
        return beyond <= 0f ? radius : Mathf.Min(radius + beyond * 0.25f, 3000f);
    }
}
