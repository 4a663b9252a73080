/*
 * Keeps player-built iron gates of rooms placed above 3000 m across room rebuilds, and lets some
 * gates lock. SaveAll scans every network object and matches each player-built gate to the nearest
 * named room. It appends the gate's pose, in that room's frame, to a text file per template and
 * then destroys the gate; LoadSidecar parses such lines back into local poses. RemoveStale treats
 * gates above 3000 m that have no creator as leftovers. A gate's network data holds its lock: a
 * flag that Open clears from a lever, or a key name that the Interact patch consumes, and the
 * hover patch shows which one applies.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Iron gates of the rooms. Gates built in a room are written to a file next to the room's template, in the room's
    // frame, so the room comes back with them. A gate can be locked (only a lever opens it) or need a key.
    internal static class Gates
    {
        /// <summary>
        /// Prefab name that SaveAll and RemoveStale hash to recognise gate objects.
        /// </summary>
        private const string GateName = "iron_grate";

        /// <summary>
        /// A template's gate file is the template name plus ".gates" in the Blueprints folder;
        /// SaveAll reads and writes through this path.
        /// </summary>
        private static string SidecarPath(string template)
        {
            return Path.Combine(Blueprints.Folder, template + ".gates");
        }

        // one gate a line: x;y;z;qx;qy;qz;qw
        private static List<KeyValuePair<Vector3, Quaternion>> LoadLines(IEnumerable<string> lines)
        {
            var result = new List<KeyValuePair<Vector3, Quaternion>>();
            // Invariant culture makes the decimal point parse the same way SaveAll writes it,
            // whatever the machine's locale.
            var inv = CultureInfo.InvariantCulture;
            foreach (var line in lines)
            {
                var parts = line.Trim().Split(';');
                // Lines with fewer than seven fields, including blank ones, are skipped, and
                // fields past the seventh are ignored.
                if (parts.Length < 7) continue;
                var v = new float[7];
                bool ok = true;
                // A single unparsable field drops the whole line, because ok stays false once any
                // TryParse fails.
                for (int i = 0; i < 7; i++) ok &= float.TryParse(parts[i], NumberStyles.Float, inv, out v[i]);
                // The quaternion is used as written, without normalising; SaveAll writes rotations
                // rounded to five decimals.
                if (ok) result.Add(new KeyValuePair<Vector3, Quaternion>(new Vector3(v[0], v[1], v[2]), new Quaternion(v[3], v[4], v[5], v[6])));
            }
            return result;
        }

        /// <summary>
        /// Returns the parsed poses of the lines from Host.Sidecar for the template. A null line
        /// set, or any exception (logged as a warning), gives an empty list, so callers never get
        /// null.
        /// </summary>
        internal static List<KeyValuePair<Vector3, Quaternion>> LoadSidecar(string template)
        {
            try
            {
                var lines = Host.Sidecar(template);
                if (lines != null) return LoadLines(lines);
            }
            catch (Exception e)
            {
                Host.Log.LogWarning("IT dung gates file of " + template + ": " + e.Message);
            }
            return new List<KeyValuePair<Vector3, Quaternion>>();
        }

        /// <summary>
        /// Reads ZDOMan's private m_objectsByID table by reflection. It returns null when there is
        /// no manager yet or the field is not found, and callers then do nothing.
        /// </summary>
        private static IDictionary AllObjects()
        {
            if (ZDOMan.instance == null) return null;
            FieldInfo field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            return field != null ? field.GetValue(ZDOMan.instance) as IDictionary : null;
        }

        // player-built gates up in the rooms are written to the file of the nearest named room within 400 m and taken
        // out of the world; they come back with the room.
        internal static string SaveAll()
        {
            var objects = AllObjects();
            if (objects == null) return "";
            // Gates and rooms are recognised by the stable hash of their prefab names.
            int gateCode = StringExtensionMethods.GetStableHashCode(GateName);
            int roomCode = StringExtensionMethods.GetStableHashCode("itdung_room");
            var gates = new List<ZDO>();
            var rooms = new List<ZDO>();
            foreach (DictionaryEntry entry in objects)
            {
                var z = entry.Value as ZDO;
                if (z == null) continue;
                int prefab = z.GetPrefab();
                // A gate counts as player-built only when it stands above 3000 m and has a nonzero
                // creator; RemoveStale takes the ones whose creator is zero.
                if (prefab == roomCode) rooms.Add(z);
                else if (prefab == gateCode && z.GetPosition().y > 3000f && z.GetLong(ZDOVars.s_creator, 0L) != 0L) gates.Add(z);
            }
            // With nothing to save, the empty string is returned and no file is touched.
            if (gates.Count == 0) return "";

            var inv = CultureInfo.InvariantCulture;
            var files = new Dictionary<string, List<string>>();
            var kept = new List<ZDO>();
            int far = 0;
            foreach (var gate in gates)
            {
                ZDO room = null;
                // Starting at 400 makes the search pick the nearest room strictly under 400 m;
                // rooms without a tdr_name are passed over.
                float best = 400f;
                foreach (var r in rooms)
                {
                    float dist = Vector3.Distance(r.GetPosition(), gate.GetPosition());
                    if (dist < best && r.GetString("tdr_name", "").Length > 0)
                    {
                        best = dist;
                        room = r;
                    }
                }
                if (room == null)
                {
                    // Gates with no room in reach stay in the world and are only counted for the
                    // message.
                    far++;
                    continue;
                }

                string template = room.GetString("tdr_name", "");
                // Each template's file is read at most once, and its lines are gathered in files,
                // so several gates of the same room add to one list.
                if (!files.TryGetValue(template, out var lines))
                {
                    lines = new List<string>();
                    string path = SidecarPath(template);
                    if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
                    files[template] = lines;
                }
                // Undoing the room's rotation gives the gate's pose in the room's frame. E.g. a
                // room at (100, 3200, 0) turned 90° about y, with a gate at (102, 3200, 0): the
                // world offset (2, 0, 0) becomes local (0, 0, 2).
                var back = Quaternion.Inverse(room.GetRotation());
                var pos = back * (gate.GetPosition() - room.GetPosition());
                var rot = back * gate.GetRotation();
                bool known = false;
                // A gate within 0.3 m of a position already in the list, including ones added
                // earlier in this call, is not written again but is still removed below, so saving
                // twice does not duplicate lines.
                foreach (var saved in LoadLines(lines))
                {
                    if (Vector3.Distance(saved.Key, pos) < 0.3f)
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                {
                    // Positions are kept to three decimals and rotations to five, with trailing
                    // zeros dropped.
                    lines.Add(string.Join(";", new string[]
                    {
                        pos.x.ToString("0.###", inv), pos.y.ToString("0.###", inv), pos.z.ToString("0.###", inv),
                        rot.x.ToString("0.#####", inv), rot.y.ToString("0.#####", inv), rot.z.ToString("0.#####", inv), rot.w.ToString("0.#####", inv)
                    }));
                }
                // kept takes every matched gate, whether newly written or already known.
                kept.Add(gate);
            }

            string written = "";
            foreach (var file in files)
            {
                // Every file is written before any gate is destroyed, so an exception while
                // writing leaves all gates in the world.
                File.WriteAllLines(SidecarPath(file.Key), file.Value.ToArray());
                // Each file is listed by its path and its total line count, old lines included.
                written = written + (written.Length > 0 ? ", " : "") + SidecarPath(file.Key) + " (" + file.Value.Count + " in all)";
            }
            foreach (var gate in kept)
            {
                // The object is claimed for this session before DestroyZDO, as in Open and
                // RemoveStale.
                gate.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(gate);
            }
            string message = kept.Count + " gate(s) kept in " + written
                + (far > 0 ? "; " + far + " stand more than 400 m from any room and were left" : "")
                + ". They come back with the room (testdung reset, or a new testdung room).";
            Host.Log.LogInfo("IT dung: " + message);
            return message;
        }

        // a lever of the room opens the gate stored under its id as "user:id"
        internal static void Open(RoomState state, string id)
        {
            // The value stored under state.K(id, "gate") is split on ':'; e.g. "123:45" yields
            // ZDOID(123, 45).
            var parts = state.GetString(state.K(id, "gate"), "").Split(':');
            // Anything other than exactly two numeric parts, or a missing ZDOMan, only logs a
            // warning.
            if (!(parts.Length == 2 && long.TryParse(parts[0], out long user) && uint.TryParse(parts[1], out uint number)) || ZDOMan.instance == null)
            {
                Host.Log.LogWarning("IT dung gate " + id + " is not there.");
                return;
            }
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, number));
            if (zdo == null)
            {
                Host.Log.LogWarning("IT dung gate " + id + " has no object.");
                return;
            }
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Clearing itd_locked lifts the lever lock in InteractPatch and HoverPatch; an itd_key
            // on the same gate still keeps Flagged true.
            zdo.Set("itd_locked", false);
            zdo.Set(ZDOVars.s_state, 1);
            Host.Log.LogInfo("IT dung gate " + id + ": opened by its lever.");
        }

        // room gates left up in the rooms by rooms that no longer exist
        internal static int RemoveStale()
        {
            var objects = AllObjects();
            if (objects == null) return 0;
            int cryptCode = StringExtensionMethods.GetStableHashCode("dungeon_sunkencrypt_irongate");
            int gateCode = StringExtensionMethods.GetStableHashCode(GateName);
            var stale = new List<ZDO>();
            foreach (DictionaryEntry entry in objects)
            {
                var z = entry.Value as ZDO;
                // Only gates above 3000 m whose creator is zero are taken, the opposite of
                // SaveAll's creator test, so player-built gates stay.
                if (z != null && (z.GetPrefab() == cryptCode || z.GetPrefab() == gateCode) && z.GetPosition().y > 3000f && z.GetLong(ZDOVars.s_creator, 0L) == 0L) stale.Add(z);
            }
            // Gates are collected first and destroyed afterwards, so the object table is not
            // changed while it is being enumerated.
            foreach (var z in stale)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
            }
            if (stale.Count > 0) Host.Log.LogInfo("IT dung: " + stale.Count + " old iron gate(s) of rooms that are gone were removed.");
            return stale.Count;
        }

        /// <summary>
        /// True when the door has a valid network view whose data holds the lock flag or a nonempty
        /// key name; zdo stays null when there is no valid view.
        /// </summary>
        private static bool Flagged(Door door, out ZDO zdo)
        {
            zdo = null;
            var nview = door != null ? door.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) return false;
            zdo = nview.GetZDO();
            return zdo.GetBool("itd_locked", false) || zdo.GetString("itd_key", "").Length > 0;
        }

        /// <summary>
        /// Prefix on Door.Interact: returning false skips the original and reports the interaction
        /// as handled, while returning true lets the door behave as usual.
        /// </summary>
        [HarmonyPatch(typeof(Door), "Interact")]
        internal static class InteractPatch
        {
            private static bool Prefix(Door __instance, Humanoid character, ref bool __result)
            {
                try
                {
                    if (!Flagged(__instance, out ZDO zdo)) return true;
                    // A lever lock wins over a key, so nothing in the inventory helps.
                    if (zdo.GetBool("itd_locked", false))
                    {
                        character.Message(MessageHud.MessageType.Center, Host.T("It will not move. A lever somewhere opens it."));
                        __result = true;
                        return false;
                    }
                    string key = zdo.GetString("itd_key", "");
                    // item is null when Use.Carried finds nothing for the key named in itd_key,
                    // and the door then stays shut.
                    var item = Use.Carried(character, key);
                    if (item == null)
                    {
                        character.Message(MessageHud.MessageType.Center, Host.T("It is locked. You need a key."));
                        __result = true;
                        return false;
                    }
                    // The key is used up and the gate's key cleared. The door is then no longer
                    // flagged, so later interactions go straight to the original.
                    character.GetInventory().RemoveOneItem(item);
                    character.Message(MessageHud.MessageType.Center, Host.T("The key turns."));
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set("itd_key", "");
                }
                catch (Exception e)
                {
                    // Any exception is logged, and the original Interact still runs.
                    Host.Log.LogWarning("IT dung gate: " + e.Message);
                }
                return true;
            }
        }

        /// <summary>
        /// Postfix on Door.GetHoverText: a flagged door shows its name, the use key and which lock
        /// holds it in place of the usual text, and an exception leaves the original text.
        /// </summary>
        [HarmonyPatch(typeof(Door), "GetHoverText")]
        internal static class HoverPatch
        {
            private static void Postfix(Door __instance, ref string __result)
            {
                try
                {
                    if (!Flagged(__instance, out ZDO zdo)) return;
                    __result = Localization.instance.Localize(__instance.m_name)
                        + "\n[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>] "
                        + (zdo.GetBool("itd_locked", false) ? Host.T("Locked (a lever opens it)") : Host.T("Locked (needs a key)"));
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
