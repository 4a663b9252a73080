/*
 * A floor tile that asks a FloodVolume to move to onLevel while a live character stands on it
 * (only a player when PlayersOnly is set), and to offLevel when it is left, unless it latches.
 * FixedUpdate samples a box above the tile and acts only when pressed changes. Every client plays
 * the click and sinks the tile in Update, but only the volume's owner sends level requests. When
 * Armed is set, the plate reacts only while it returns true.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class FloodPlate : MonoBehaviour
    {
        static int characterMask;
        private FloodVolume flood;
        private Transform visual;
        private float tileTop;
        private float onLevel = 1f, offLevel;
        private float speed;
        private bool latch, pressed;
        private float depth;
        internal bool PlayersOnly;
        internal Action OnFlood;
        internal Func<bool> Armed;
        /// <summary>
        /// Shared by every plate; colliders beyond the first sixteen found in the box are not
        /// looked at.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[16];

        internal static FloodPlate Make(Transform parent, Vector3 localPosition, FloodVolume flood,
            float onLevel, float offLevel, bool latch = false, float metresPerSecond = 0f)
        {
            GameObject go = new GameObject("FloodPlate");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            float top;
            // MakeTile reports the tile's top height, which Update uses to keep that top 0.12 m
            // above the plate origin.
            Transform t = SpikePlate.MakeTile(go.transform, Vector3.zero, out top);
            FloodPlate plate = go.AddComponent<FloodPlate>();
            plate.flood = flood;
            plate.visual = t;
            plate.tileTop = top;
            plate.onLevel = onLevel;
            plate.offLevel = offLevel;
            plate.latch = latch;
            plate.speed = metresPerSecond;
            return plate;
        }

        private void FixedUpdate()
        {
            if (characterMask == 0) characterMask = LayerMask.GetMask("character", "character_net", "character_ghost");
            if (Armed != null && !Armed()) return;
            // Half-extents of 0.9 x 0.4 x 0.9 centred 0.55 m up cover from 0.15 m to 0.95 m above
            // the plate.
            int n = Physics.OverlapBoxNonAlloc(transform.TransformPoint(new Vector3(0f, 0.55f, 0f)),
                new Vector3(0.9f, 0.4f, 0.9f), buffer, transform.rotation, characterMask, QueryTriggerInteraction.Ignore);
            bool weighted = false;
            for (int i = 0; i < n && !weighted; i++)
            {
                Character c = buffer[i] != null ? buffer[i].GetComponentInParent<Character>() : null;
                if (c != null && !c.IsDead()) if (!PlayersOnly || c is Player) weighted = true;
            }
            if (weighted == pressed) return;
            pressed = weighted;
            if (pressed) Fx.Play("sfx_build_hammer_metal", transform.position, Quaternion.identity, 3f, 1f);
            if (flood == null || !flood.IsOwner) return;
            // A latched plate requests only while the flood's target is still below onLevel, so
            // standing on it again does not repeat OnFlood, and stepping off changes nothing.
            if (pressed) { if (!latch || flood.Target < onLevel) { flood.Request(onLevel, speed); if (OnFlood != null) OnFlood(); } }
            else if (!latch) flood.Request(offLevel, speed);
        }

        private void Update()
        {
            // The tile sinks 0.1 m at 0.5 m/s, taking 0.2 s each way.
            depth = Mathf.MoveTowards(depth, pressed ? 0.1f : 0f, 0.5f * Time.deltaTime);
            if (visual != null) visual.localPosition = new Vector3(0f, 0.12f - tileTop - depth, 0f);
        }
    }
}
