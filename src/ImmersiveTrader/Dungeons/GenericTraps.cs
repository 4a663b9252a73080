/*
 * Builds a falling ice trap. StalactiteTrap finds a ceiling above itself and hangs a decorative
 * stalactite with a light there. It watches the local player every frame, and when they come under
 * it, it hides that piece and spawns a live falling copy that trembles, drops and despawns after 4
 * seconds. The falling copy carries a StalactiteStrike, which checks the player's position each
 * physics step and deals its damage once through ExactDamage. The hanging piece comes back after
 * Cool only when Cool is below 9000 seconds.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // An ice stalactite hangs from the ceiling above the trap; when the local player comes close below it, it trembles, falls and strikes, then grows back after Cool.
    public sealed class StalactiteTrap : MonoBehaviour
    {
        internal RoomState State;
        internal float Trigger = 4.2f;
        internal float Damage = 30f;
        /// <summary>
        /// The default of 9999 seconds fails the 9000 check in Fall, so by default the stalactite
        /// drops once and never grows back.
        /// </summary>
        internal float Cool = 9999f;
        internal float Warn = 0.3f;
        internal float Speed = 13f;
        internal float Size = 1.8f;
        private float nextReady;
        private GameObject hanging;
        private Vector3 tipAt;
        /// <summary>
        /// Shared by every trap and built on first use; 0 means not built yet.
        /// </summary>
        private static int ceilingMask;

        private System.Collections.IEnumerator Start()
        {
            // Tries up to four times, about 1, 4, 7 and 10 seconds after start, stopping once a
            // stalactite hangs.
            for(int tries = 0; tries < 4 && hanging == null; tries++)
            {
                yield return new WaitForSeconds(tries == 0 ? 1f : 3f);
                Hang();
            }

            if(hanging == null) Host.Log.LogWarning("IT dung stalactite trap: no ceiling over " + transform.position + ".");
        }

        private void Hang()
        {
            if(ceilingMask == 0) ceilingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            if(!Physics.Raycast(transform.position + Vector3.up * 1.2f, Vector3.up, out RaycastHit hit, 25f, ceilingMask, QueryTriggerInteraction.Ignore)) return;
            // Keeps the trap's x and z and puts the pivot below the ceiling hit: with Size 1.8 it
            // sits 3.05 × 1.8 − 0.3 = 5.19 m under the ceiling.
            tipAt = new Vector3(transform.position.x, hit.point.y - 3.05f * Size + 0.3f, transform.position.z);
            hanging = Scenery.Decor("caverock_ice_stalagtite_falling", transform, transform.InverseTransformPoint(tipAt), Quaternion.identity, Vector3.one * Size);
            if(hanging == null) return;
            Light glow = new GameObject("Glow").AddComponent<Light>();
            glow.transform.SetParent(hanging.transform, false);
            glow.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            glow.type = LightType.Point;
            glow.range = 11f;
            glow.intensity = 1.5f;
            glow.color = new Color(0.55f, 0.82f, 1f);
            glow.shadows = LightShadows.None;
        }

        private void Update()
        {
            // Checks nothing while the stalactite is missing, hidden after a fall, or cooling
            // down.
            if(hanging == null || !hanging.activeSelf || Time.time < nextReady) return;
            Player player = Player.m_localPlayer;
            if(player == null || player.IsDead()) return;
            Vector3 at = player.transform.position;
            float above = at.y - transform.position.y;
            // The player must stand from 2 m below to 4 m above the trap, and within Trigger
            // metres of the tip horizontally.
            if(above < -2f || above > 4f) return;
            if(new Vector2(at.x - tipAt.x, at.z - tipAt.z).magnitude > Trigger) return;
            // Set before the fall starts, so later frames can't trigger it again.
            nextReady = Time.time + Cool;
            StartCoroutine(Fall());
        }

        private IEnumerator Fall()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab("caverock_ice_stalagtite_falling") : null;
            // When the prefab is missing the hanging piece stays visible, but nextReady is already
            // set, so it waits out Cool before trying again.
            if(prefab == null)
            {
                Host.Log.LogWarning("IT dung stalactite trap: the game has no caverock_ice_stalagtite_falling.");
                yield break;
            }

            hanging.SetActive(false);
            GameObject go = Instantiate(prefab, tipAt, Quaternion.identity);
            go.transform.localScale = Vector3.one * Size;
            Rigidbody body = go.GetComponent<Rigidbody>();
            if(body != null) body.isKinematic = true;
            // No wound off the prefab's own impact.
            ImpactEffect impact = go.GetComponent<ImpactEffect>();
            if(impact != null) impact.m_damages = default;

            Fx.Play("vfx_RockDestroyed", tipAt + Vector3.up * 3f * Size, Quaternion.identity, 3f, 0.6f);
            Fx.Play("sfx_rock_wall_crumble", tipAt + Vector3.up * 2f, Quaternion.identity, 4f, 1f);
            Fx.Shake(tipAt, 20f, 0.1f);

            float until = Time.time + Warn;
            // Jitters the copy up to 6 cm sideways around the tip for Warn seconds, stopping early
            // if the object is destroyed.
            while(Time.time < until && go != null)
            {
                go.transform.position = tipAt + new Vector3(Random.Range(-0.06f, 0.06f), 0f, Random.Range(-0.06f, 0.06f));
                yield return null;
            }

            if(go != null)
            {
                go.transform.position = tipAt;
                if(body != null) { body.isKinematic = false; body.linearVelocity = Vector3.down * Speed; }
                StalactiteStrike strike = go.AddComponent<StalactiteStrike>();
                strike.Damage = Damage;
                // With Size 1.8 the strike reaches 0.55 × 1.8 + 0.4 = 1.39 m horizontally.
                strike.Radius = 0.55f * Size + 0.4f;
                StartCoroutine(Remove(go));
            }

            if(Cool < 9000f)
            {
                yield return new WaitForSeconds(Cool);
                if(hanging != null) hanging.SetActive(true);
            }
        }

        private static IEnumerator Remove(GameObject go)
        {
            // Despawns the falling copy through ZNetScene 4 seconds after its release.
            yield return new WaitForSeconds(4f);
            if(go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
        }
    }

    // Strikes the local player once when the falling stalactite passes over them, for exactly its Damage.
    public sealed class StalactiteStrike : MonoBehaviour
    {
        internal float Damage = 30f;
        internal float Radius = 1.05f;
        private bool done;

        private void FixedUpdate()
        {
            if(done) return;
            Player player = Player.m_localPlayer;
            if(player == null || player.IsDead()) return;
            Vector3 at = player.transform.position - transform.position;
            if(new Vector2(at.x, at.z).magnitude > Radius) return;
            // Counts the player only from 2.2 m below to 0.4 m above the stalactite's pivot.
            if(at.y > 0.4f || at.y < -2.2f) return;
            done = true;
            ExactDamage.Hit(player, Damage, transform.position);
        }
    }
}
