/*
 * Runs a single timed summoning at a time, held in static fields. Use refuses or sends back the
 * beast, otherwise searches for a spot, stores the item, player, kind and spot, and announces the
 * cast through PackNet.Show under a fresh token. Tick counts down each frame, cancels if the
 * summoner is gone or dead, teleporting or no longer carrying the item, and at zero calls
 * PackItem.Deploy facing the player. Cancel resends Show with the same token, zero seconds and
 * false. Spot fans through directions and distances, and Free tests ground, flatness, water and
 * room at each point.
 */
using UnityEngine;
using static ObriNia.Dungeons.Host;

namespace ObriNia.Pack
{
    // Summons a pack beast from its item: after a short wait, at a free, flat
    // and dry spot ahead of the player.
    internal static class PackSummon
    {
        private const float Seconds = 3f;
        /// <summary>
        /// Distances run 2 to 8 m in 0.5 m steps, 13 per direction; with 12 directions that is up
        /// to 156 points.
        /// </summary>
        private const float Nearest = 2f;
        private const float Farthest = 8f;
        private const float Step = 0.5f;
        // Offset of the corner checks around the centre of the spot.
        private const float Half = 0.71f;
        /// <summary>
        /// The largest allowed height difference, in metres, among the nine ground samples.
        /// </summary>
        private const float Uneven = 0.5f;

        /// <summary>
        /// Non-null only while a summon is pending; Tick, Cancel and Pending all key off it.
        /// </summary>
        private static ItemDrop.ItemData item;
        private static Player summoner;
        private static string kind;
        private static Vector3 spot;
        private static float left;
        // A different value for each cast: an older Show still on the way must not answer for it.
        private static long token;
        /// <summary>
        /// Stays 0 until the first Spot call builds the layer mask.
        /// </summary>
        private static int mask;

        internal static bool Pending(ItemDrop.ItemData asked)
        {
            return asked != null && asked == item;
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text);
        }

        // Already out, another beast out or being summoned, or still cooling down.
        private static string Refusal(Player player, ItemDrop.ItemData asked)
        {
            // The item's own state is checked first, then any other beast, then the cooldown.
            if (PackItem.Out(asked) != 0L || Pending(asked)) return "$td_juki_alreadyout";
            if (item != null || PackItem.Active(player) != null) return "$td_juki_another";
            // Only a wait above 0 and up to 20 seconds refuses, rounded up: 4.2 s left shows 5; a
            // longer wait gives no refusal.
            double later = PackItem.Ready(asked) - ZNet.instance.GetTimeSeconds();
            return later > 0 && later <= 20d
                ? PackText.T("$td_juki_wait", Mathf.CeilToInt((float)later))
                : null;
        }

        // Using the item of the beast that is out sends it back.
        internal static void Use(Player player, ItemDrop.ItemData asked)
        {
            // A second use of the pending item is ignored rather than restarting the wait.
            if (player.IsDead() || player.IsTeleporting() || Pending(asked)) return;
            if (PackItem.Out(asked) != 0L && PackItem.Active(player) == asked)
            {
                PackBar.Do(player, PackAction.Return);
                return;
            }
            string refusal = Refusal(player, asked);
            if (refusal != null) { Say(player, refusal); return; }
            Vector3 at;
            string why;
            if (!Spot(player, out at, out why))
            {
                Log.LogInfo("[juki] no summoning here: " + why);
                Say(player, "$td_juki_nowhere");
                return;
            }
            item = asked;
            summoner = player;
            kind = PackKind.Of(asked).Key;
            spot = at;
            left = Seconds;
            // Mixing the clock ticks with the player id shifted left 20 bits gives each cast its
            // own token.
            token = System.DateTime.UtcNow.Ticks ^ (player.GetPlayerID() << 20);
            PackNet.Show(token, kind, spot, Seconds, true);
            Log.LogInfo("[juki] summoning " + kind + " at " + spot.ToString("F1"));
        }

        internal static void Tick(float dt)
        {
            if (item == null) return;
            Player player = Player.m_localPlayer;
            // The summoner must still be here, alive and carrying the item.
            if (player == null || player != summoner || ZNet.instance == null
                || player.IsDead() || player.IsTeleporting()
                || !player.GetInventory().ContainsItem(item)) { Cancel(); return; }
            left -= dt;
            if (left > 0) return;
            // The pending state is cleared before Deploy, so the next Tick returns early and
            // Pending turns false whatever Deploy does.
            ItemDrop.ItemData wagon = item;
            item = null;
            summoner = null;
            // The beast faces away from the spot toward the player; within 0.1 m horizontally it
            // keeps identity rotation.
            Vector3 away = player.transform.position - spot;
            away.y = 0f;
            PackItem.Deploy(player, wagon, spot + Vector3.up * 0.1f,
                away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity);
        }

        internal static void Cancel()
        {
            if (item == null) return;
            item = null;
            summoner = null;
            PackNet.Show(token, kind, spot, 0f, false);
            Log.LogInfo("[juki] summoning given up");
        }

        // A ray straight down against the solid layers.
        private static bool Ground(Vector3 from, float reach, out RaycastHit hit)
        {
            return Physics.Raycast(from, Vector3.down, out hit, reach,
                mask, QueryTriggerInteraction.Ignore);
        }

        // Below sea level outside the high-up interiors, or under any liquid.
        private static bool Wet(Vector3 ground)
        {
            // Points at 3000 or higher skip the sea test; below that, ground more than 5 cm under
            // the water level counts as wet.
            if (ground.y < 3000f &&
                ground.y < ZoneSystem.instance.m_waterLevel - 0.05f) return true;
            // Any liquid whose surface is over 5 cm above the ground point also counts.
            return Floating.GetLiquidLevel(ground + Vector3.up * 0.05f, 0f, LiquidType.All) > ground.y + 0.05f;
        }

        // Searches directions fanning out from the player's look, at growing
        // distances, for the first free spot.
        internal static bool Spot(Player player, out Vector3 point, out string reason)
        {
            point = Vector3.zero;
            reason = null;
            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (Ship.GetLocalShip() != null || player.IsAttachedToShip())
            {
                reason = "the player is on a boat";
                return false;
            }

            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f)
            {
                look = player.transform.forward;
                look.y = 0f;
            }
            look.Normalize();
            string last = "no ground there";
            // The integer division makes bearings 0, +30, -30, +60, -60 … -150, +180: twelve
            // directions around the full circle.
            for (int r = 0; r <= 11; r++)
            {
                // straight ahead first, then 30 degree steps alternating sides
                float bearing = r == 0 ? 0f
                    : (r % 2 == 1 ? 1f : -1f) * 30f * ((r + 1) / 2);
                Vector3 dir = Quaternion.Euler(0f, bearing, 0f) * look;
                // The 0.01 margin keeps float steps from skipping the 8 m distance.
                for (float d = Nearest; d <= Farthest + 0.01f; d += Step)
                {
                    // last keeps the reason from the most recent failed point, so the reported
                    // reason is that of the final candidate tried.
                    if (Free(player.transform.position + dir * d, out point, out last))
                        return true;
                }
            }
            // Free may have left a ground hit in point, so it is reset on failure.
            point = Vector3.zero;
            reason = last;
            return false;
        }

        // Ground, flatness, dryness and room around one point.
        private static bool Free(Vector3 from, out Vector3 point, out string reason)
        {
            point = Vector3.zero;
            reason = null;
            RaycastHit hit;
            // Casting from 2 m above with 7 m reach finds ground from 2 m above to 5 m below the
            // probe height.
            if (!Ground(from + Vector3.up * 2f, 7f, out hit))
            {
                reason = "no ground there";
                return false;
            }
            point = hit.point;

            float low = point.y, high = point.y;
            // A 3 by 3 grid 0.71 m apart, centre included; each ray starts 0.6 m above the centre
            // and reaches 1.2 m, so ground outside ±0.6 m of it fails as not flat.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    Vector3 at = new Vector3(point.x + x * Half, point.y + 0.6f, point.z + z * Half);
                    RaycastHit foot;
                    if (!Ground(at, 1.2f, out foot))
                    {
                        reason = "not flat";
                        return false;
                    }
                    // A ship does not count as ground.
                    if (foot.collider.GetComponentInParent<Ship>() != null)
                    {
                        reason = "a boat";
                        return false;
                    }
                    if (Wet(foot.point))
                    {
                        reason = "water";
                        return false;
                    }
                    low = Mathf.Min(low, foot.point.y);
                    high = Mathf.Max(high, foot.point.y);
                }
            // With the centre at 10.0 and one sample at 10.45, the spread is 0.45 and passes;
            // 10.55 would fail.
            if (high - low > Uneven)
            {
                reason = "not flat (" + (high - low).ToString("0.00") + " m)";
                return false;
            }

            // The box spans 0.55 to 1.55 m above the ground point over 1.42 m square, starting
            // clear of the ground itself.
            if (Physics.CheckBox(point + Vector3.up * 1.05f,
                    new Vector3(Half, 0.5f, Half),
                    Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
            {
                reason = "no room";
                return false;
            }
            return true;
        }
    }
}
