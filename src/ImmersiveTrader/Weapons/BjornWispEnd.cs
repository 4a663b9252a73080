using System;
using ObriNia.Dungeons;
using UnityEngine;

namespace ImmersiveTrader.Weapons
{
    /// <summary>
    /// Follows a thrown orb and sets off its explosion where the orb ends.
    /// </summary>
    internal sealed class BjornWispEnd : MonoBehaviour
    {
        internal Humanoid Owner;
        internal ItemDrop.ItemData Weapon;
        internal int Generation;
        internal Vector3 Direction;
        private string struck = "nothing (its time ran out)";
        /// <summary>
        /// Layers the end-point raycast counts as surfaces. Characters are left out, so a cast near
        /// a character finds no surface.
        /// </summary>
        private static readonly int SurfaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

        /// <summary>
        /// Static and shared by every orb, because on quit each orb's OnDestroy must not start an
        /// explosion.
        /// </summary>
        private static bool quitting;
        private void OnApplicationQuit()
        {
            quitting = true;
        }

        private Vector3 last;
        private Vector3 start;
        private float born;
        private bool struckCharacter;

        private void Awake()
        {
            born = Time.time;
            start = transform.position;
            Projectile projectile = GetComponent<Projectile>();
            if (projectile == null)
            {
                return;
            }
            // Fires only when the projectile actually hits something, and on the frame it does.
            projectile.m_onHit = delegate(Collider collider, Vector3 point, bool water)
            {
                struck = collider != null
                    ? collider.name + " (layer " + LayerMask.LayerToName(collider.gameObject.layer) + ")"
                    : "water or nothing";
                // A character was hit, so the end needs no surface check.
                if (collider != null && collider.GetComponentInParent<Character>() != null)
                {
                    struckCharacter = true;
                }
            };
        }

        private void LateUpdate()
        {
            Vector3 now = transform.position;
            // A zero last means no position has been recorded yet. Moves below 0.001 m leave the
            // last direction as it is, so a stalled orb keeps a valid heading.
            if (last != Vector3.zero && (now - last).sqrMagnitude > 0.000001f)
            {
                Direction = (now - last).normalized;
            }
            last = now;
        }

        private void OnDestroy()
        {
            // On every end of the ball: it hit something, or its life ran out. Nothing happens on quit.
            if (quitting)
            {
                return;
            }
            // Nothing happens while the scene is unloading, or without an owner and a weapon.
            if (!gameObject.scene.isLoaded || Owner == null || Weapon == null)
            {
                return;
            }
            // Uses the last position from LateUpdate, which is where the orb was drawn before it
            // ended.
            Vector3 at = last == Vector3.zero ? transform.position : last;
            try
            {
                // Without a reliable direction the owner's facing is used, so outward is never
                // zero.
                Vector3 outward = Direction.sqrMagnitude > 0.01f ? Direction.normalized : Owner.transform.forward;
                Vector3 normal = Vector3.up;
                // Cast from a little way behind the end, so the surface the ball stopped at is found.
                RaycastHit wall;
                // The cast starts 0.7 m behind the end and reaches 1.8 m, so it covers 1.1 m past
                // the end point. If nothing is hit, the normal stays straight up.
                if (!struckCharacter && Physics.Raycast(at - outward * 0.7f, outward, out wall, 1.8f, SurfaceMask, QueryTriggerInteraction.Ignore))
                {
                    normal = wall.normal;
                }
                // Generation above zero marks a piece rather than a whole ball, as the log line
                // below shows.
                BjornAttacks.Bang(Owner, Weapon, at, Generation, outward, normal, struckCharacter);
                Plugin.Log.LogInfo("Wispcaller: the " + (Generation > 0 ? "piece" : "ball") + " lived " + (Time.time - born).ToString("0.00") + " s and flew " + Vector3.Distance(start, at).ToString("0.0") + " m; it ended at " + struck + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Wispcaller explosion: " + e.Message);
            }
        }
    }
}
