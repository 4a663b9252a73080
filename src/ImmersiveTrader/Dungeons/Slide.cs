/*
 * Lets the local player steer sideways while sliding down steep ground inside a zone. SlideZone
 * boxes join a shared list while enabled. A Harmony postfix on Character.UpdateWalking finds the
 * zone holding the player and works out the slope's downhill and across directions from the ground
 * normal. It then eases the body's across-slope speed toward the player's sideways input, leaving
 * the downhill speed as the game set it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // A box in which the local player, while on a slope, can steer sideways as they slide down.
    public sealed class SlideZone : MonoBehaviour
    {
        internal static readonly List<SlideZone> All = new List<SlideZone>();
        /// <summary>
        /// Full box extents in the zone's local space, centred on its transform, so the transform's
        /// scale applies too.
        /// </summary>
        internal Vector3 Size = new Vector3(20f, 20f, 20f);
        internal float Steer = 7f;
        internal float Response = 5f;

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        internal bool Contains(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            return Mathf.Abs(local.x) <= Size.x / 2f && Mathf.Abs(local.y) <= Size.y / 2f && Mathf.Abs(local.z) <= Size.z / 2f;
        }

        internal static SlideZone At(Vector3 world)
        {
            // Returns the first enabled zone containing the point; where zones overlap, list order
            // decides.
            foreach(SlideZone zone in All)
                if(zone != null && zone.Contains(world)) return zone;
            return null;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class SlideSteerPatch
    {
        private static readonly FieldInfo normalField = AccessTools.Field(typeof(Character), "m_lastGroundNormal");
        private static readonly FieldInfo bodyField = AccessTools.Field(typeof(Character), "m_body");
        private static bool told;

        private static void Postfix(Character __instance)
        {
            try
            {
                if(SlideZone.All.Count == 0 || __instance == null || __instance != Player.m_localPlayer || normalField == null || bodyField == null) return;
                SlideZone zone = SlideZone.At(__instance.transform.position);
                if(zone == null || !__instance.IsOnGround()) return;
                Vector3 normal = (Vector3)normalField.GetValue(__instance);
                // Ground flatter than about 23 degrees, where the normal's y is above 0.92, is
                // left alone.
                if(normal.y > 0.92f) return;
                Rigidbody body = bodyField.GetValue(__instance) as Rigidbody;
                if(body == null) return;
                Vector3 downhill = Vector3.ProjectOnPlane(Vector3.down, normal);
                if(downhill.sqrMagnitude < 0.0001f) return;
                downhill.Normalize();
                // Horizontal direction at right angles to downhill; move input along it steers
                // that way.
                Vector3 across = Vector3.Cross(Vector3.up, downhill);
                across.y = 0f;
                if(across.sqrMagnitude < 0.0001f) return;
                across.Normalize();
                float want = Mathf.Clamp(Vector3.Dot(__instance.GetMoveDir(), across), -1f, 1f) * zone.Steer;
                Vector3 velocity = body.linearVelocity;
                float have = Vector3.Dot(velocity, across);
                // Closes a fixed share of the gap each step: with Response 5 and a 0.02 s step the
                // blend is about 0.095, so wanting 7 m/s from 0 adds about 0.67 m/s.
                float blend = 1f - Mathf.Exp(-zone.Response * Time.fixedDeltaTime);
                body.linearVelocity = velocity + across * ((want - have) * blend);
                // Logged only once per session, the first time steering acts.
                if(!told)
                {
                    told = true;
                    Host.Log.LogInfo("IT dung slide: steering is on (speed down the slope " + Vector3.Dot(velocity, downhill).ToString("0.0") + " m/s, ground normal " + normal.ToString("0.00") + ").");
                }
            }
            catch(System.Exception e)
            {
                Host.Log.LogWarning("IT dung slide: " + e.Message);
            }
        }
    }
}
