/*
 * Runs a swinging-axe trap on the local client. Start builds a pivoting arm carrying a pole and a
 * blade, under a fixed beam. Update turns the arm by a sine of time, plays a swoosh each time it
 * crosses the vertical, and damages the local player when the blade box reaches them. Each
 * half-swing has an index from Swing, and the player can be hit at most once per index.
 */
using System;
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class SwingingAxe : MonoBehaviour
    {
        /// <summary>
        /// Offset in whole cycles, so an axe with Phase 0.5 swings opposite to one with Phase 0.
        /// </summary>
        internal float Phase;
        internal float Length = 2.3f;
        internal float Amplitude = 62f;
        internal float Period = 2.2f;
        internal float Damage = 35f;

        private const float AxeScale = 1.8f;
        private const float HeadTip = 0.72f;
        private const float HeadTop = 0.2f;
        private const float Edge = 0.34f;

        private Transform arm;
        private Transform blade;
        private int lastSide;
        /// <summary>
        /// Starts below any real index so the first swing can hit.
        /// </summary>
        private long lastHitSwing = long.MinValue;

        private void Start()
        {
            arm = new GameObject("Arm").transform;
            arm.SetParent(base.transform, false);
            Scenery.Decor("woodiron_beam", base.transform, Vector3.zero, Quaternion.Euler(0f, 90f, 0f), new Vector3(0.45f, 1.2f, 1.2f));
            if (Scenery.Decor("woodiron_pole", arm, new Vector3(0f, (0f-Length)/2f, 0f), Quaternion.identity, new Vector3(0.6f, Length/2.01f, 0.6f)) == null)
            {
                Scenery.Box("Pole", arm, new Vector3(0f, (0f-Length)/2f, 0f), new Vector3(0.14f, Length, 0.14f), "piece_nonsolid", solid: false);
            }
            blade = new GameObject("Blade").transform;
            blade.SetParent(arm, false);
            blade.localPosition = new Vector3(0f, 0f-Length, 0f);
            GameObject axe = Scenery.Decor("Battleaxe", blade, new Vector3(0f, 1.196f, 0f), Quaternion.Euler(90f, 0f, 0f), Vector3.one * AxeScale);
            if (axe != null)
            {
                Scenery.NoFx(axe);
            }            
            else 
            {
                Scenery.Box("Blade", blade, new Vector3(0.306f, 0.3f, 0f), new Vector3(0.612f, 0.9f, 0.08f), "piece_nonsolid", solid: false);
            }
        }

        private double Cycle()
        {
            // Cycles elapsed: time divided by Period, plus Phase, using network time whenever ZNet
            // exists.
            return (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / Period + Phase;
        }

        private float Angle()
        {
            // With Amplitude 62, a cycle of 0.25 gives +62°, 0.5 gives 0° and 0.75 gives −62°.
            return Amplitude * Mathf.Sin((float)(6.283185307179586 * Cycle()));
        }

        private long Swing()
        {
            // The index steps at the swing extremes (cycles 0.25, 0.75, ...), so each pass through
            // the bottom has its own index. A cycle of 0.5 gives floor(0.5) = 0; a cycle of 0.8
            // gives floor(1.1) = 1.
            return (long)Math.Floor((Cycle() - 0.25)*2.0);
        }

        private bool InBlade(Vector3 point)
        {
            Vector3 local = blade.InverseTransformPoint(point);
            // Box in blade space around the axe head, larger on every side than the fallback blade
            // box.
            return local.x > -0.35f && local.x < 0.912f && local.y > -0.45f && local.y < 1.236f && Mathf.Abs(local.z) < 0.45f;
        }

        private void Update()
        {
            if (arm == null)
            {
                return;
            }
            float x = Angle();
            arm.localRotation = Quaternion.AngleAxis(x, Vector3.forward);
            // A side change means the blade crossed the vertical; the swoosh plays only within 18
            // m.
            int side = ((x > 0f) ? 1 : (-1));
            Player localPlayer = Player.m_localPlayer;
            if (side != lastSide)
            {
                lastSide = side;
                if (localPlayer != null && Vector3.Distance(localPlayer.transform.position, blade.position) < 18f)
                {
                    Fx.Play("sfx_battleaxe_swing_wosh", blade.position, Quaternion.identity, 3f, 1f, null);
                }
            }
            long swing = Swing();
            if (localPlayer == null || localPlayer.IsDead() || swing == lastHitSwing)
            {
                return;
            }
            Vector3 feet = localPlayer.transform.position;
            bool touched = false;
            // Three heights above the feet stand in for the player's body; one of them inside the
            // box is enough.
            foreach (float height in new float[] { 0.4f, 0.9f, 1.4f })
            {
                if (InBlade(feet + Vector3.up * height))
                {
                    touched = true;
                    break;
                }
            }
            if (!touched)
            {
                return;
            }
            lastHitSwing = swing;
            Vector3 position = feet + Vector3.up * 0.9f;
            HitData hitData = new HitData();
            hitData.m_damage.m_damage = Damage;
            hitData.m_blockable = false;
            hitData.m_dodgeable = false;
            hitData.m_point = position;
            // The push points against the current side, back toward the centre of the swing.
            hitData.m_dir = (base.transform.right * (x > 0f ? -1f : 1f)).normalized;
            hitData.m_pushForce = 60f;
            localPlayer.Damage(hitData);
            Fx.Play("vfx_HitSparks", position, Quaternion.identity, 2f, 1f, null);
            Fx.Play("sfx_battleaxe_hit", position, Quaternion.identity, 3f, 1f, null);
        }
    }
}
