/*
 * An ice spike hung from the ceiling that drops on the local player. Start retries Hang until a
 * ceiling is found above the trap; Hang then places a hanging piece with a light under it. Update
 * watches the player's distance from the tip and starts Fall once. Fall hides the hanging piece,
 * spawns a falling copy, shakes it through a short warning and releases it with a
 * StalactiteStrike, which deals exact damage once; the copy is removed 4 s later. With the default
 * Cool, the hanging piece stays hidden after the first fall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class StalactiteTrap : MonoBehaviour
    {
        /// <summary>
        /// Trigger is the horizontal radius around the tip, Warn the seconds of shaking before
        /// release, and Speed the downward launch speed. A Cool of 9000 or more leaves the trap
        /// spent after one fall.
        /// </summary>
        internal float Trigger = 4.2f, Damage = 30f, Cool = 9999f, Warn = 0.30f,
                       Speed = 13f, Size = 1.8f;
        internal RoomState State;
        private float nextReady;
        private GameObject hanging;        // the roof hook, hidden while it falls
        private Vector3 tipAt;             // straight down from the roof
        private static int ceilingMask;

        private IEnumerator Start()
        {
            // the roof may not be there yet: try a few times, 1 s and then 3 s apart.
            for (int tries = 0; tries < 4 && hanging == null; tries++)
            {
                // Waits 1, 3, 3 and 3 s, for at most four attempts over about 10 s, and stops as
                // soon as Hang succeeds.
                yield return new WaitForSeconds(tries == 0 ? 1f : 3f);
                Hang();
            }
            if (hanging == null)
                Host.Log.LogWarning("IT dung stalactite trap: no ceiling over "
                    + transform.position + ".");
        }

        private void Hang()
        {
            // The layer mask is built once and then shared by every trap.
            if (ceilingMask == 0)
                ceilingMask = LayerMask.GetMask("Default", "static_solid",
                                                "Default_small", "piece");
            // upward ray only, to find the ceiling straight above.
            if (!Physics.Raycast(transform.position + Vector3.up * 1.2f, Vector3.up,
                                 out RaycastHit hit, 25f, ceilingMask, QueryTriggerInteraction.Ignore))
                return;
            // The tip sits 3.05 × Size below the ceiling hit, then 0.30 higher. With Size 1.8 it
            // hangs 5.19 m below the ceiling.
            tipAt = new Vector3(transform.position.x,
                                hit.point.y - 3.05f * Size + 0.30f,
                                transform.position.z);
            hanging = Scenery.Decor(
                "caverock_ice_stalagtite_falling",
                transform,
                transform.InverseTransformPoint(tipAt),
                Quaternion.identity,
                Vector3.one * Size);
            if (hanging == null) return;
            Light g = new GameObject("Glow").AddComponent<Light>();
            g.transform.SetParent(hanging.transform, false);
            g.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            g.type = LightType.Point; g.range = 11f; g.intensity = 1.5f;
            g.color = new Color(0.55f, 0.82f, 1f); g.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Returning while the hanging piece is missing or hidden also covers the whole time a
            // fall is running.
            if (hanging == null || !hanging.activeSelf || Time.time < nextReady) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 pos = p.transform.position;
            // a vertical window plus a horizontal footprint under the tip.
            float dy = pos.y - transform.position.y;
            // The vertical window is measured from the trap's own position, not from the tip: the
            // player must be between 2 m below and 4 m above it.
            if (dy < -2f || dy > 4f) return;
            Vector2 flat = new Vector2(pos.x - tipAt.x, pos.z - tipAt.z);
            if (flat.magnitude > Trigger) return;
            // nextReady is set before the coroutine starts, so a player who stays under the tip
            // does not start a second fall.
            nextReady = Time.time + Cool;
            StartCoroutine(Fall());
        }

        private IEnumerator Fall()
        {
            ZNetScene z = ZNetScene.instance;
            GameObject prefab = z != null ? z.GetPrefab("caverock_ice_stalagtite_falling") : null;
            if (prefab == null)
            {
                Host.Log.LogWarning("IT dung stalactite trap: the game has no "
                    + "caverock_ice_stalagtite_falling.");
                yield break;
            }
            // the hanging hook is hidden while a falling copy takes its place.
            hanging.SetActive(false);
            GameObject go = UnityEngine.Object.Instantiate(prefab, tipAt, Quaternion.identity);
            go.transform.localScale = Vector3.one * Size;
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;       // the script moves it
            // its impact script is what crumbles it on the ground; damage is ours
            ImpactEffect imp = go.GetComponent<ImpactEffect>();
            // Clearing the impact damage leaves StalactiteStrike as the only source of damage.
            if (imp != null) imp.m_damages = default(HitData.DamageTypes);

            // the warning: cracking rock and falling stone, a little motion at the roof
            Fx.Play("vfx_RockDestroyed", tipAt + Vector3.up * 3f * Size,
                    Quaternion.identity, 3f, 0.6f);
            Fx.Play("sfx_rock_wall_crumble", tipAt + Vector3.up * 2f, Quaternion.identity,
                    4f, 1f);
            Fx.Shake(tipAt, 20f, 0.1f);
            float until = Time.time + Warn;
            // The copy jitters up to 6 cm sideways each frame for Warn seconds, stopping early if
            // it is destroyed.
            while (Time.time < until && go != null)
            {
                go.transform.position = tipAt + new Vector3(
                    UnityEngine.Random.Range(-0.06f, 0.06f), 0f,
                    UnityEngine.Random.Range(-0.06f, 0.06f));
                yield return null;
            }
            if (go != null)
            {
                go.transform.position = tipAt;
                if (body != null)
                {
                    body.isKinematic = false;
                    body.linearVelocity = Vector3.down * Speed;
                }
                StalactiteStrike s = go.AddComponent<StalactiteStrike>();
                s.Damage = Damage;
                // With Size 1.8 the radius is 0.55 × 1.8 + 0.4 = 1.39 m.
                s.Radius = 0.55f * Size + 0.4f;   // the pointed shaft only, not the whole plug
                StartCoroutine(Remove(go));
            }
            if (Cool < 9000f)
            {
                yield return new WaitForSeconds(Cool);
                if (hanging != null) hanging.SetActive(true);
            }
        }

        private static IEnumerator Remove(GameObject go)
        {
            // The copy is removed 4 s after release, whether or not it hit anyone.
            yield return new WaitForSeconds(4f);
            if (go != null && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(go);
        }
    }

    // ----------------------------------------------------------------
    // The falling tip: deals the damage once, on whoever it reaches.
    // ----------------------------------------------------------------
    public sealed class StalactiteStrike : MonoBehaviour
    {
        internal float Damage = 30f, Radius = 1.05f;
        private bool done;
        private void FixedUpdate()
        {
            // done makes the strike land at most once.
            if (done) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // horizontal distance only, and a vertical window below the tip.
            Vector3 d = p.transform.position - transform.position;
            if (new Vector2(d.x, d.z).magnitude > Radius) return;
            // d.y is the player's height minus the tip's height, so the player must be from 2.2 m
            // below to 0.4 m above the tip.
            if (d.y > 0.4f || d.y < -2.2f) return;
            done = true;
            ExactDamage.Hit(p, Damage, transform.position);
        }
    }
}
