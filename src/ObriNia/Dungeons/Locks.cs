/*
 * Wires a lock or door to one or more Mover objects. The id string names a main mover plus
 * optional companions. A shared label function and action are registered on the main mover, and
 * also on an extra use volume when a hotspot is given. Both closures read mover.IsOpen on each
 * call, so the label and the behaviour follow the current state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    internal static class Locks
    {
        internal static void Make(Transform root, RoomState state, Dictionary<string, Mover> movers, string moverId, string item, string name, bool toggle = false, Vector3? hotspot = null)
        {
            Mover mover;
            // Ids are separated by '|', and only the first must exist. For "gateA|gateB", gateA is
            // the lock's mover and gateB, if found, moves with it; a missing companion is skipped
            // silently.
            string[] parts = moverId.Split('|');
            if (!movers.TryGetValue(parts[0], out mover))
            {
                Host.Log.LogWarning("IT dung lock: no mover " + moverId);
                return;
            }
            List<Mover> companions = new List<Mover>();
            for (int i = 1; i < parts.Length; i++)
            {
                Mover other;
                if (movers.TryGetValue(parts[i], out other))
                {
                    companions.Add(other);
                }
            }
            // An open mover that is not toggleable yields an empty label. A closed mover with no
            // item yields Open. Otherwise the label is Unlock, flagged when the local player
            // carries no matching item.
            Func<string> label = () => mover.IsOpen
                ? (toggle ? Host.F("Close {0}", Host.T(name)) : "")
                : (item.Length == 0 ? Host.F("Open {0}", Host.T(name))
                : (Use.Carried(Player.m_localPlayer, item) != null ? Host.F("Unlock {0}", Host.T(name)) : Host.F("Unlock {0} (needs a key)", Host.T(name))));
            Func<Humanoid, bool> act = (Humanoid user) =>
            {
                if (mover.IsOpen)
                {
                    if (!toggle)
                    {
                        return false;
                    }
                    mover.SetOpen(false);
                    foreach (Mover other2 in companions) 
                    {
                        other2.SetOpen(false);
                    }
                    return true;
                }
                else if (item.Length > 0)
                {
                    ItemDrop.ItemData carried = Use.Carried(user, item);
                    if (carried == null)
                    {
                        user.Message(MessageHud.MessageType.Center, Host.T("It is locked. You need a key."), 0, null);
                        return true;
                    }
                    // Every opening from closed takes one key, including a reopening after a
                    // toggle close.
                    user.GetInventory().RemoveOneItem(carried);
                    user.Message(MessageHud.MessageType.Center, Host.T("The key turns."), 0, null);
                }
                mover.SetOpen(true, mover.AwayFrom(user.transform.position));
                foreach (Mover other3 in companions) 
                {
                    other3.SetOpen(true, other3.AwayFrom(user.transform.position));
                }
                return true;
            };
            Use.On(mover.gameObject, name, label, act, null);
            if (hotspot.HasValue)
            {
                Use.Make(root, name, hotspot.Value, new Vector3(2.4f, 2.8f, 2.4f), label, act, null);
            }
        }
    }
}
