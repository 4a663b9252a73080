using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A practice target: a projectile hitting it records the hit in the room's state and opens its mover. The
    // game's bullseye effect and hit sound play when it turns hit, but not for a target already hit when it loads.
    public sealed class TargetZone : MonoBehaviour
    {
        internal string Id = "target";
        internal string MoverId = "";
        internal RoomState State;
        internal Dictionary<string, Mover> Movers;
        /// <summary>
        /// The hit is read from the room state each time, so a hit saved earlier counts after
        /// loading.
        /// </summary>
        internal bool Hit => State != null && State.GetInt(State.K(Id, "hit"), 0) == 1;
        bool played, started;

        internal void OnHit()
        {
            // An invalid state or an already hit target ignores further hits, so the mover opens
            // once.
            if (State == null || !State.Valid || Hit) return;
            State.Set(State.K(Id, "hit"), 1);
            Mover.OpenSpec(MoverId, Movers);
        }

        void Update()
        {
            bool hit = Hit;
            // started skips the first frame, so a target loaded already hit stays silent; later
            // the effect plays only on the change to hit.
            if (hit && !played && started)
            {
                Fx.Play("vfx_archerytarget_bullseye_double", transform.position, transform.rotation, 6f, 1f, null);
                Fx.Play("sfx_archery_target_hit", transform.position, Quaternion.identity, 4f, 1f, null);
            }
            played = hit; started = true;
        }
    }
}
