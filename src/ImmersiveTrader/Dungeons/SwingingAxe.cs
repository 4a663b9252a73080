/*
 * Builds a beam, a swinging arm with a pole, and an axe head under this object at Start. Each
 * frame it sets the arm's roll from a sine of network time and tests three points on the local
 * player against a box around the blade. The pass count from Swing gates the damage, so a player
 * who stays inside the box is hit again only on a later pass.
 */
using System;
using UnityEngine;
namespace ImmersiveTrader.Dungeons
{
    /// A battleaxe on a swinging arm. The swing is phase-driven off the network clock so every
    /// client computes the same angle from the same number; its hit cannot be blocked or dodged
    /// and lands at most once per pass.
    public sealed class SwingingAxe : MonoBehaviour
    {
        internal float Length = 2.3f;            // arm length from the pivot to the blade
        internal float Amplitude = 62f;          // degrees either side of vertical, at the hinge
        /// <summary>
        /// Seconds for a full back-and-forth, which holds two passes.
        /// </summary>
        internal float Period = 2.2f;
        internal float Damage = 35f;
        private Transform arm, blade;
        /// <summary>
        /// The pass number of the last hit; MinValue lets the first pass hit.
        /// </summary>
        private long lastHitSwing = long.MinValue;
        /// <summary>
        /// Sign of the last angle, used only to play the whoosh as the arm crosses vertical. It
        /// starts at 0, so the first frame plays the whoosh if the player is near.
        /// </summary>
        private int lastSide;
        /// <summary>
        /// Fraction of a cycle added to the time, which offsets axes that share a Period.
        /// </summary>
        internal float Phase;

        private const float AxeScale = 1.8f;
        private const float HeadTip = 0.72f, HeadTop = 0.20f, Edge = 0.34f;
        private void Start()
        {
            arm = new GameObject("Arm").transform;
            arm.SetParent(transform, false);
            Scenery.Decor("woodiron_beam", transform, Vector3.zero,
                Quaternion.Euler(0f, 90f, 0f), new Vector3(0.45f, 1.2f, 1.2f));
            var pole = Scenery.Decor("woodiron_pole", arm, new Vector3(0f, -Length / 2f, 0f),
                Quaternion.identity, new Vector3(0.6f, Length / 2.01f, 0.6f));
            // If the pole decor is missing, a thin non-solid box of full Length is made instead.
            if (pole == null)
                Scenery.Box("Pole", arm, new Vector3(0f, -Length / 2f, 0f), new Vector3(0.14f, Length, 0.14f), "piece_nonsolid", false);
            blade = new GameObject("Blade").transform;
            blade.SetParent(arm, false);
            // The blade hangs at the end of the arm, so it moves with the arm's rotation.
            blade.localPosition = new Vector3(0f, -Length, 0f);
            var model = Scenery.Decor("Battleaxe", blade, new Vector3(0f, 1.196f, 0f),
                Quaternion.Euler(90f, 0f, 0f), Vector3.one * AxeScale);
            // If the axe model is missing, a flat non-solid box is made in its place.
            if (model != null) Scenery.NoFx(model);
            else
                Scenery.Box("Blade", blade, new Vector3(0.306f, 0.3f, 0f), new Vector3(0.612f, 0.9f, 0.08f), "piece_nonsolid", false);
        }
        /// <summary>
        /// Measured in cycles: the fractional part is the position within one swing, and Phase
        /// shifts it.
        /// </summary>
        private double Cycle() => (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / Period + Phase;
        /// <summary>
        /// Zero at whole cycles, +Amplitude a quarter in, and -Amplitude three quarters in.
        /// </summary>
        private float Angle() { return Amplitude * Mathf.Sin((float)(2 * Math.PI * Cycle())); }
        /// <summary>
        /// The count steps at each extreme: Cycle 0.25 to 0.75 is pass 0 and 0.75 to 1.25 is pass
        /// 1, so each sweep from one side to the other is one pass.
        /// </summary>
        private long Swing() { return (long)Math.Floor((Cycle() - 0.25) * 2.0); }   // one count per pass

        // The contact box in the blade's own space, with some grace around the head.
        private bool InBlade(Vector3 point)
        {
            // The box is tested in blade space, so it follows the arm's swing and the blade's
            // scale.
            var p = blade.InverseTransformPoint(point);
            return p.x > -0.35f && p.x < 0.912f && p.y > -0.45f && p.y < 1.236f
                && Mathf.Abs(p.z) < 0.45f;
        }
        private void Update()
        {
            if (arm == null) return;
            float angle = Angle();
            // Rolls the arm about this object's forward axis.
            arm.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
            int side = angle > 0 ? 1 : -1;
            var player = Player.m_localPlayer;
            if (side != lastSide)
            {
                lastSide = side;
                if (player != null && Vector3.Distance(player.transform.position, blade.position) < 18f)
                    Fx.Play("sfx_battleaxe_swing_wosh", blade.position, Quaternion.identity, 3f, 1f);
            }
            long swing = Swing();
            // One hit per pass: once the pass equals lastHitSwing, the rest of it does no damage.
            if (player == null || player.IsDead() || swing == lastHitSwing) return;
            Vector3 p = player.transform.position;
            bool hit = false;
            // Samples 0.4, 0.9 and 1.4 above the player's position; any one inside the box counts
            // as a hit.
            foreach (float up in new[] { 0.4f, 0.9f, 1.4f })
                if (InBlade(p + Vector3.up * up)) { hit = true; break; }
            if (!hit) return;
            lastHitSwing = swing;
            Vector3 point = p + Vector3.up * 0.9f;
            // The push runs along this object's right axis, against the side the arm is on, with a
            // force of 60.
            var h = new HitData { m_damage = { m_damage = Damage }, m_blockable = false, m_dodgeable = false,
                                  m_point = point, m_dir = (transform.right * (angle > 0 ? -1 : 1)).normalized,
                                  m_pushForce = 60f };
            player.Damage(h);
            Fx.Play("vfx_HitSparks", point, Quaternion.identity, 2f, 1f);
            Fx.Play("sfx_battleaxe_hit", point, Quaternion.identity, 3f, 1f);
        }
    }
}
