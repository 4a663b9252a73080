/*
 * Console commands for training dummies. Handle dispatches 'it dummy' verbs: it lists dummies
 * within 200 m, removes the nearest hand-placed one within 8 m, or places a new one in front of
 * the player. Save writes or removes a trader's 'dummy' line in the camp blueprint file, then
 * rebuilds every camp so the saved place takes effect; its reset form drops the line so the spot
 * falls back to its default. Both methods pick hand-placed dummies through ByHand, where an empty
 * TraderId marks a dummy put down by hand, and take them away through Erase.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ObriNia.Dummy;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    internal static class DummyCommands
    {
        /// <summary>
        /// Up to two decimals with a dot in any locale, so the saved line reads the same
        /// everywhere: 1.5f gives "1.5", 2f gives "2" and 3.14159f gives "3.14".
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        internal static void Help(Terminal c)
        {
            c.AddString("  it dummy place    - puts a training dummy down in front of you");
            c.AddString("  it dummy remove   - takes away the nearest dummy that was put down by hand (within 8 m)");
            c.AddString("  it dummy list     - the dummies around you (which trader's, or put down by hand)");
            c.AddString("  it camp dummy     - saves the dummy next to you (put down by hand, else the place you stand"
                + " on) as that trader's dummy place, in ImmersiveTrader-camps.cfg; 'it camp dummy reset' goes back"
                + " to the place beside the notice board");
        }

        internal static void Handle(string[] args, Terminal c)
        {
            // With no verb after the first argument, help is shown; the verb is matched
            // lower-cased.
            string verb = args.Length > 1 ? args[1].ToLowerInvariant() : "help";
            var player = Player.m_localPlayer;
            if (verb == "help" || player == null)
            {
                Help(c);
                if (player == null)
                {
                    c.AddString("Enter a world first.");
                }
                return;
            }
            if (verb == "list")
            {
                int n = 0;
                // Sorted nearest first, so the loop can stop at the first dummy past 200 m,
                // because every dummy after it is farther.
                foreach (var d in DummyUse.All.OrderBy(d => (d.transform.position - player.transform.position).sqrMagnitude))
                {
                    float dist = Vector3.Distance(d.transform.position, player.transform.position);
                    if (dist > 200f)
                    {
                        break;
                    }
                    string t = d.TraderId;
                    c.AddString(string.Format("  {0}: {1:0} m away at {2:0.#}, {3:0.#}, {4:0.#}",
                        t.Length > 0 ? "trader " + t : "put down by hand", dist,
                        d.transform.position.x, d.transform.position.y, d.transform.position.z));
                    n++;
                }
                c.AddString(n == 0 ? "No training dummy within 200 m."
                    : string.Format("{0} dummy/dummies. Enabled in the config: {1}; from reputation level {2}.",
                        n, DummyConfig.Enabled.Value, DummyConfig.MinReputation.Value));
                return;
            }
            if (verb == "remove")
            {
                var near = ByHand(player.transform.position, 8f);
                if (near == null)
                {
                    c.AddString("No dummy put down by hand within 8 m (the traders' own are not removed this way; "
                        + "'Enabled' in the config switches them off).");
                    return;
                }
                Erase(near.gameObject);
                c.AddString("The dummy was taken away.");
                return;
            }
            if (verb == "place")
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(DummyPrefab.Name) : null;
                if (prefab == null)
                {
                    c.AddString("The dummy prefab is not there (the game's own training dummy was not found).");
                    return;
                }
                var spot = player.transform.position + player.transform.forward * 2.5f;
                // The ground is looked for from 1.5 m above the point and the dummy is set 0.05 m
                // over it; the 180° turn makes it face the player.
                spot.y = TraderNoticeBoard.SurfaceBelow(spot, spot.y + 1.5f, player.transform) + 0.05f;
                UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f,
                    player.transform.eulerAngles.y + 180f, 0f));
                c.AddString(string.Format("A dummy stands at {0:0.#}, {1:0.#}, {2:0.#}. Move it by taking it away "
                    + "('it dummy remove') and placing it again and save its place with 'it camp dummy'.",
                    spot.x, spot.y, spot.z));
                return;
            }
            c.AddString("Unknown: it dummy " + verb);
            Help(c);
        }

        // Only the dummies put down by hand.
        private static DummyUse ByHand(Vector3 near, float range)
        {
            // Filters by range first, then takes the nearest by squared distance; null when none
            // is in range.
            return DummyUse.All
                .Where(d => d.TraderId.Length == 0 && Vector3.Distance(d.transform.position, near) <= range)
                .OrderBy(d => (d.transform.position - near).sqrMagnitude)
                .FirstOrDefault();
        }

        private static void Erase(GameObject obj)
        {
            var z = obj.GetComponent<ZNetView>();
            if (z != null && z.IsValid() && ZNetScene.instance != null)
            {
                // The networked destroy goes through the owner, so ownership is taken first when
                // another peer holds it.
                if (!z.IsOwner())
                {
                    z.ClaimOwnership();
                }
                ZNetScene.instance.Destroy(obj);
            }
            else
            {
                // Without a valid network view or scene, the object is only destroyed locally.
                UnityEngine.Object.Destroy(obj);
            }
        }

        // 'it camp dummy': the dummy put down by hand within 8 m (by preference, or else the place you stand on) as
        // that trader's dummy place in the camp line for the campfire within 120 m. 'it camp dummy reset' takes that
        // away again: the dummy goes back beside the notice board and the line is taken out.
        internal static void Save(string[] args, Terminal c)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                c.AddString("Enter a world first.");
                return;
            }
            bool reset = args.Length > 2 && args[2].Equals("reset", StringComparison.OrdinalIgnoreCase);
            var near = ByHand(player.transform.position, 8f);
            // The saved place is the hand-placed dummy's position and facing, else the player's
            // own.
            var spot = near != null ? near.transform : player.transform;
            var campfire = DummySpot.Nearest(spot.position, 120f);
            // The camp needs a parent, as the plain line stores coordinates relative to it.
            if (campfire == null || campfire.transform.parent == null)
            {
                c.AddString("No camp within 120 m.");
                return;
            }
            string traderId = campfire.TraderId;
            string line;
            if (reset)
            {
                // Back to the place beside the notice board.
                line = "";
            }
            else
            {
                var layout = TraderCampBlueprint.Nearest(spot.position, 120f);
                // When the nearest blueprint belongs to the same trader and converts the point,
                // the line holds x, y, z and a rotation in the blueprint's own frame, marked
                // 'file'.
                if (layout != null && layout.TraderId == traderId
                    && layout.ToFile(spot.position, spot.eulerAngles.y, out _, out var at, out var rot))
                {
                    line = "dummy    ; " + traderId + " ; file ; " + F(at.x) + " ; " + F(at.y) + " ; " + F(at.z)
                        + " ; " + F(rot);
                }
                else
                {
                    var local = campfire.transform.parent.InverseTransformPoint(spot.position);
                    // Yaw relative to the camp, wrapped into 0–360: a spot yaw of 30 and a camp
                    // yaw of 300 give Repeat(-270, 360) = 90.
                    float relY = Mathf.Repeat(spot.eulerAngles.y - campfire.transform.parent.eulerAngles.y, 360f);
                    line = "dummy    ; " + traderId + " ; " + F(local.x) + " ; " + F(local.z) + " ; " + F(relY);
                    // Moves the live spot at once with y set to 0; the height is left to the
                    // spot's own ground search.
                    campfire.Relocate(new Vector3(local.x, 0f, local.z), relY);
                }
            }
            var lines = File.ReadAllLines(CampBlueprintConfig.FilePath).ToList();
            // Fields are trimmed, so the padded 'dummy    ' first field matches; the first line
            // for this trader is the one replaced or removed.
            int had = lines.FindIndex(l =>
            {
                var f = l.Split(';').Select(s => s.Trim()).ToArray();
                return f != null && f.Length > 1 && f[0] == "dummy" && f[1] == traderId;
            });
            // An empty line (reset) removes an existing entry; otherwise the entry is replaced in
            // place or appended.
            if (line.Length == 0)
            {
                if (had >= 0)
                {
                    lines.RemoveAt(had);
                }
            }
            else if (had >= 0)
            {
                lines[had] = line;
            }
            else
            {
                lines.Add(line);
            }
            File.WriteAllLines(CampBlueprintConfig.FilePath, lines);
            // The hand-placed dummy is taken away only on a save; on reset it stays where it is.
            if (near != null && !reset)
            {
                Erase(near.gameObject);
            }
            // Every camp is rebuilt from the rewritten file, and the returned count goes into the
            // message.
            int made = TraderCampBlueprint.RebuildAll();
            c.AddString(reset
                ? string.Format("{0}: the dummy goes back to the place beside the notice board ({1} camp(s) rebuilt).",
                    traderId, made)
                : string.Format("Saved: {0} ({1} camp(s) rebuilt). Send this line to keep it as the default.",
                    line, made));
        }
    }
}
