/*
 * Turns a mover into a usable door or gate by building two closures: a prompt that reads the
 * door's open state, its key item and whether the local player carries that key, and an
 * interaction that opens, closes or unlocks it. Both closures are registered on the door object
 * and, when a hotspot is given, on a box there too. Companions are opened and closed along with
 * the door, each moving away from the user by its own AwayFrom.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ImmersiveTrader.Dungeons
{
    internal static class Locks
    {
        /// Binds an open/unlock interaction to a mover and its companions (listed after the
        /// first id, separated by '|'), optionally also at a hotspot in the room.
        internal static void Make(Transform root, RoomState state, Dictionary<string, Mover> movers,
                                  string moverId, string item, string name, bool toggle = false, Vector3? hotspot = null)
        {
            // The first id names the door that carries the interaction, and the ids after it are
            // companions; for example "gateA|gateB" makes gateB move with gateA.
            var parts = moverId.Split('|');
            // A missing door logs a warning and binds nothing, while a missing companion is
            // skipped silently below.
            if (!movers.TryGetValue(parts[0], out var door)) { Host.Log.LogWarning("IT dung lock: no mover " + moverId); return; }
            var companions = new List<Mover>();
            for (int a = 1; a < parts.Length; a++)
                if (movers.TryGetValue(parts[a], out var other)) companions.Add(other);
            // Gives empty text for an open door that cannot toggle. Otherwise it gives Close, Open
            // or Unlock, the last with a key hint when the local player lacks the item.
            System.Func<string> Prompt = () =>
            {
                if (door.IsOpen) return toggle ? Host.F("Close {0}", new object[] { Host.T(name) }) : "";
                if (item.Length == 0) return Host.F("Open {0}", new object[] { Host.T(name) });
                return Use.Carried(Player.m_localPlayer, item) != null
                    ? Host.F("Unlock {0}", new object[] { Host.T(name) })
                    : Host.F("Unlock {0} (needs a key)", new object[] { Host.T(name) });
            };
            // Returns true whenever the use was handled, including the locked case where only a
            // message is shown. It returns false only for an open door without toggle.
            System.Func<Humanoid, bool> Try = user =>
            {
                if (door.IsOpen)
                {
                    if (!toggle) return false;
                    door.SetOpen(false);
                    foreach (var other in companions) other.SetOpen(false);
                    return true;
                }
                // The key is consumed on every unlock, so a toggled door that was closed again
                // asks for another key. An empty item name means no key is needed.
                if (item.Length > 0)
                {
                    var key = Use.Carried(user, item);
                    if (key == null) { user.Message(MessageHud.MessageType.Center, Host.T("It is locked. You need a key.")); return true; }
                    user.GetInventory().RemoveOneItem(key);
                    user.Message(MessageHud.MessageType.Center, Host.T("The key turns."));
                }
                door.SetOpen(true, door.AwayFrom(user.transform.position));
                foreach (var other in companions) other.SetOpen(true, other.AwayFrom(user.transform.position));
                return true;
            };
            Use.On(door.gameObject, name, Prompt, Try);
            // The hotspot shares the same Prompt and Try, so both places act on one door state.
            // Its box is 2.4 by 2.8 by 2.4.
            if (hotspot.HasValue) Use.Make(root, name, hotspot.Value, new Vector3(2.4f, 2.8f, 2.4f), Prompt, Try);
        }
    }
}
