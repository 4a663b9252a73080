/*
 * Two separate pieces: a filter that drops known record lines from a text template, and a trigger
 * that moves the local player through a portal. The filter reads its record list once from an
 * embedded resource and strips matching lines only from templates that carry a marker line. The
 * portal needs Init to run first, because Update and OnTriggerStay read the room state it sets.
 * While the room's solved key holds a nonzero value, the glow shows and a player standing in the
 * trigger is placed on a clear floor near a landing point given in the island's local space.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.ItIsle
{
    internal static class LevMistvaleGallery
    {
        /// <summary>
        /// Built once, when the type is first used; ordinal comparison makes matches exact and
        /// case-sensitive.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> GalleryRecords
            = LoadGalleryRecords();

        private static System.Collections.Generic.HashSet<string> LoadGalleryRecords()
        {
            System.Collections.Generic.HashSet<string> records
                = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Each resource line becomes one record as read, untrimmed; duplicate lines collapse
            // into one.
            using (System.IO.Stream stream = typeof(LevMistvaleGallery).Assembly.GetManifestResourceStream(
                "ImmersiveTrader.Dens.mistvale-gallery-records.txt"))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                    for (string line; (line = reader.ReadLine()) != null; )
                        records.Add(line);
            return records;
        }

        internal static string Clean(string template)
        {
            string[] lines = template.Split('\n');
            // Templates without the marker line come back unchanged; trimming '\r' lets CRLF
            // templates match too.
            if (!Array.Exists(lines, line => line.TrimEnd('\r') == "seed;101399"))
                return template;

            // Lines are compared with '\r' trimmed, but kept lines keep theirs; with ten lines and
            // three records matched, seven are joined with '\n'.
            string[] kept = Array.FindAll(lines, line => !GalleryRecords.Contains(line.TrimEnd('\r')));
            // When nothing was removed, the same template string is returned.
            return kept.Length == lines.Length ? template : string.Join("\n", kept);
        }
    }

    /// <summary>A portal out of a room that moves the local player to a landing in the
    /// Mistvale hall once the room is solved; it glows while the room is solved.</summary>
    internal sealed class MistvalePassage : MonoBehaviour
    {
        private static readonly int StructureMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Adds character and vehicle layers, so another body standing on a spot blocks it as a
        /// landing.
        /// </summary>
        private static readonly int OccupiedMask = StructureMask | LayerMask.GetMask(
            "character", "character_net", "character_noenvhit", "vehicle");

        /// <summary>
        /// AccessTools.Field gives null when the field is absent, hence the null-conditional set
        /// below.
        /// </summary>
        private static readonly FieldInfo AirAltitude
            = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        /// <summary>
        /// Tried in this order and rotated by the landing's facing: the aim, 0.8 ahead, then 0.7 to
        /// each side.
        /// </summary>
        private static readonly Vector3[] Offsets = {
            Vector3.zero, Vector3.forward * 0.8f, Vector3.left * 0.7f, Vector3.right * 0.7f };

        private RoomState state;
        private string solved;
        private GameObject glow;
        private Transform island;
        private Vector3 exit;
        private Quaternion facing;
        internal Collider ExitTrigger;
        private bool used;

        internal void Init(RoomState room, string solvedKey, GameObject effect, Transform space,
            Vector3 landing, Quaternion rotation)
        {
            state = room;
            solved = solvedKey;
            glow = effect;
            island = space;
            exit = landing;
            facing = rotation;
        }

        private void Update()
        {
            bool on = state.Valid && state.GetLong(solved, 0L) != 0L;
            if (glow.activeSelf != on) glow.SetActive(on);
        }

        private void OnTriggerStay(Collider hit)
        {
            Player player = Player.m_localPlayer;
            if (used || player == null || hit != player.GetCollider() || !player.IsOwner()
                || player.IsDead() || player.IsTeleporting() || player.IsAttached())
                return;
            if (!state.Valid || state.GetLong(solved, 0L) == 0L)
                return;

            // Set before the landing attempt, so a blocked portal doesn't retry every physics
            // step; it clears only when the player leaves the trigger.
            used = true;
            // The landing and facing are stored relative to the island, so they follow it if it
            // moves.
            Vector3 aim = island.TransformPoint(exit);
            Quaternion turn = island.rotation * facing;
            if (!TryLanding(player.GetCollider(), aim, turn, out Vector3 landing))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_portal_blocked");
                Host.Log.LogWarning("Mistvale portal: no clear landing near " + aim
                    + "; player stayed at the entrance.");
                return;
            }
            // Rigidbody and transform are both moved and the velocity is zeroed.
            Rigidbody body = hit.attachedRigidbody;
            body.position = landing;
            body.rotation = turn;
            body.linearVelocity = Vector3.zero;
            player.transform.SetPositionAndRotation(landing, turn);
            AirAltitude?.SetValue(player, landing.y);
            player.SetLookDir(turn * Vector3.forward);
            player.ResetCloth();
            Host.Log.LogInfo("Mistvale portal: player moved from " + transform.position
                + " to " + landing + ".");
        }

        private void OnTriggerExit(Collider hit)
        {
            Player player = Player.m_localPlayer;
            if (player != null && hit == player.GetCollider())
                used = false;
        }

        /// <summary>A landing on a floor piece near the aim, clear of the exit trigger and with
        /// a capsule-worth of free space, trying a few offset points in turn.</summary>
        private bool TryLanding(CapsuleCollider capsule, Vector3 aim, Quaternion turn,
            out Vector3 landing)
        {
            Bounds bounds = capsule.bounds;
            float radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
            // Height of the rigidbody's position above the capsule's bottom: with the body at 10.9
            // and the bottom at 10, middle is 0.9, so a floor hit at 5 gives a landing at 5.98.
            float middle = capsule.attachedRigidbody.position.y - bounds.min.y;

            foreach (Vector3 offset in Offsets)
            {
                Vector3 target = aim + turn * offset;
                // The ray spans 1.25 above to 1.25 below the target; surfaces with normal.y under
                // 0.7 are too steep.
                if (!Physics.Raycast(target + Vector3.up * 1.25f, Vector3.down, out RaycastHit floor,
                    2.5f, StructureMask, QueryTriggerInteraction.Ignore)
                    || floor.normal.y < 0.7f)
                    continue;

                // Only building pieces whose prefab name contains "floor" are accepted.
                Piece piece = floor.collider.GetComponentInParent<Piece>();
                if (piece == null || Utils.GetPrefabName(piece.gameObject).IndexOf(
                    "floor", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                Vector3 contact = floor.point + Vector3.up * 0.08f;
                Vector3 low = contact + Vector3.up * radius;
                Vector3 high = contact + Vector3.up * Mathf.Max(radius, bounds.size.y - radius);
                // The player's bounds set on the contact point; overlapping the exit trigger would
                // put the player straight back in a portal.
                Bounds probe = new Bounds(contact + Vector3.up * bounds.extents.y, bounds.size);
                // ExitTrigger must be set: while it is null every offset is rejected.
                if (ExitTrigger == null || ExitTrigger.bounds.Intersects(probe)
                    || Physics.CheckCapsule(low, high, radius,
                        OccupiedMask, QueryTriggerInteraction.Ignore))
                    continue;

                landing = contact + Vector3.up * middle;
                return true;
            }

            landing = default;
            return false;
        }
    }
}
