using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // One zone: a box of ground from the placed record, oriented with it.
    public sealed class SlideZone : MonoBehaviour
    {
        internal static readonly List<SlideZone> All = new List<SlideZone>();
        internal Vector3 Size = new Vector3(20f, 20f, 20f);
        internal float Steer = 7f;
        internal float Response = 5f;

        /// <summary>
        /// Only enabled zones are listed; the first matching zone in the list wins.
        /// </summary>
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        internal bool Contains(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            // A point-in-box test in the zone's local space, so the box turns with the object;
            // Size is in local units and also scales with it.
            return Mathf.Abs(local.x) <= Size.x / 2f
                && Mathf.Abs(local.y) <= Size.y / 2f
                && Mathf.Abs(local.z) <= Size.z / 2f;
        }

        internal static SlideZone At(Vector3 world)
        {
            foreach (SlideZone z in All)
                if (z != null && z.Contains(world)) return z;
            return null;
        }
    }

    // After the game's own walking update, lets the local player steer across
    // a slope inside a slide zone: the velocity across the slope is blended
    // toward the player's input times the zone's steer speed.
    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class SlideSteerPatch
    {
        private static readonly FieldInfo normalField
            = AccessTools.Field(typeof(Character), "m_lastGroundNormal");
        private static readonly FieldInfo bodyField
            = AccessTools.Field(typeof(Character), "m_body");
        private static bool told;

        private static void Postfix(Character __instance)
        {
            try
            {
                // Applies only to the local player, and stops for good if either private field
                // could not be found.
                if (SlideZone.All.Count == 0 || __instance == null
                    || __instance != Player.m_localPlayer
                    || normalField == null || bodyField == null) return;
                // flat enough ground (normal.y above 0.92) is left alone.
                SlideZone zone = SlideZone.At(__instance.transform.position);
                if (zone == null || !__instance.IsOnGround()) return;
                Vector3 n = (Vector3)normalField.GetValue(__instance);
                if (n.y > 0.92f) return;
                Rigidbody body = bodyField.GetValue(__instance) as Rigidbody;
                if (body == null) return;

                // Slope line: down the ground; the steer direction is
                // horizontal and across it.
                Vector3 quadratic = Vector3.ProjectOnPlane(Vector3.down, n);
                if (quadratic.sqrMagnitude < 0.0001f) return;
                quadratic.Normalize();
                // Up crossed with the down-slope gives a horizontal vector across the slope.
                Vector3 steer = Vector3.Cross(Vector3.up, quadratic);
                steer.y = 0f;
                if (steer.sqrMagnitude < 0.0001f) return;
                steer.Normalize();

                // The player's input along the cross-slope direction, clamped to -1..1, gives the
                // target speed; with Steer 7 a full sideways input targets 7 m/s.
                float lethal = Mathf.Clamp(
                    Vector3.Dot(__instance.GetMoveDir(), steer), -1f, 1f) * zone.Steer;

                Vector3 v = body.linearVelocity;
                // Only the cross-slope part of velocity changes; speed down the slope is left as
                // the game set it.
                float along = Vector3.Dot(v, steer);
                // time constant
                float blend = 1f - Mathf.Exp(-zone.Response * Time.fixedDeltaTime);
                body.linearVelocity = v + steer * ((lethal - along) * blend);

                // Logs only once per session.
                if (!told)
                {
                    told = true;
                    Host.Log.LogInfo("IT dung slide: steering is on (speed down the "
                        + "slope " + Vector3.Dot(v, quadratic).ToString("0.0")
                        + " m/s, ground normal " + n.ToString("0.00") + ").");
                }
            }
            catch (Exception e)
            {
                Host.Log.LogWarning("IT dung slide: " + e.Message);
            }
        }
    }
}
