using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace ObriNia.Dungeons
{
    // A floor of spikes that rises a second after anyone stands on it, holds a breath, returns, re-arms.
    public sealed class SpikePlate : MonoBehaviour
    {
        internal RoomState State;
        internal string Id = "plate";
        internal float Damage = 30f;
        internal float SizeX = 1.9f;
        internal float SizeZ = 1.9f;
        internal float Wait = 1f;
        private Transform[] tiles;
        private Transform[] spikes;
        private float tileTop;
        private long seen;
        private bool started;
        private bool hurt;
        private const float Up = 0.20f; private const float Stay = 2.0f; private const float Down = 0.5f; private const float Rearm = 6f; private const float CrossSpeed = 5.3f; internal const float Raised = 0.12f;
        /// <summary>
        /// Wait from a run-up of length metres at CrossSpeed, minus the raise time: for length 5,
        /// (5 + 0.05) / 5.3 - 0.12 is about 0.83 s. Never below 0.1 s.
        /// </summary>
        internal static float WaitFor(float length) { return Mathf.Max(0.1f, (length + 0.05f) / CrossSpeed - Raised); }

        private void Start()
        {
            List<Transform> tilesL = new List<Transform>();
            List<Transform> spikesL = new List<Transform>();
            const float Tile = 1.6f;
            const float Pitch = 1.7f;
            // Tiles per side at 1.7 spacing, never fewer than one: a 1.9 plate gives floor((1.9 +
            // 0.1) / 1.7) = 1 tile, a 3.6 plate gives 2.
            int nx = Mathf.Max(1, Mathf.FloorToInt((SizeX + Pitch - Tile) / Pitch));
            int nz = Mathf.Max(1, Mathf.FloorToInt((SizeZ + Pitch - Tile) / Pitch));
            for (int ix = 0; ix < nx; ix++)
            {
                for (int iz = 0; iz < nz; iz++)
                {
                    // Tiles are centred on the plate's origin: with two tiles they sit at -0.85
                    // and +0.85.
                    Vector3 at = new Vector3((ix - (nx - 1) / 2f) * Pitch, 0f, (iz - (nz - 1) / 2f) * Pitch);
                    float top;
                    Transform tile = MakeTile(transform, at, out top);
                    // The first tile's top stands for all of them, since every tile is made the
                    // same way.
                    if (tilesL.Count == 0) tileTop = top;
                    tilesL.Add(tile);
                    foreach (float ox in new[] { -0.4f, 0.4f })
                    foreach (float oz in new[] { -0.4f, 0.4f })
                    {
                        // Four spikes per tile, 0.4 in from its centre. They start squashed to
                        // 0.01 high and grow in Update.
                        GameObject s = Scenery.Decor("dvergrprops_wood_stake", transform,
                            at + new Vector3(ox, Raised, oz), Quaternion.identity, new Vector3(0.6f, 0.01f, 0.6f));
                        // A missing prop leaves that spike out; tiles without spikes still work.
                        if (s != null) spikesL.Add(s.transform);
                    }
                }
            }
            tiles = tilesL.ToArray();
            spikes = spikesL.ToArray();
        }

        internal static Transform MakeTile(Transform plate, Vector3 at, out float top)
        {
            GameObject tile = Scenery.Decor("stone_floor_2x2", plate, at,
                Quaternion.identity, Vector3.one * 0.8f);
            // Without the stone floor prefab, a plain box of the same 1.6 footprint stands in.
            if (tile == null) tile = Scenery.Box("Tile", plate, at, new Vector3(1.6f, 0.5f, 1.6f), "piece", false);
            float high = float.MinValue;
            foreach (var rr in tile.GetComponentsInChildren<Renderer>()) high = Mathf.Max(high, rr.bounds.max.y);
            // With no renderers, high stays at MinValue and the top falls back to 0.5 above the
            // plate.
            top = high > float.MinValue ? high - plate.position.y : 0.5f;
            return tile.transform;
        }

        private bool Over(Vector3 world, float halfX, float halfZ, float height)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            // Only the footprint counts, from 0.4 below the plate up to the given height above it.
            return Mathf.Abs(local.x) < halfX && Mathf.Abs(local.z) < halfZ && local.y > -0.4f && local.y < height;
        }

        private void Update()
        {
            if (State == null || !State.Valid || spikes == null || tiles == null) return;
            // The trigger time lives in the shared room state, so every client sees the same
            // cycle.
            string key = State.K(Id, "t"); long trig = State.GetLong(key, 0L);
            double t = RoomState.Since(trig);
            // The spikes wait for someone to stand on the plate, not for a clock that may be long gone.
            Player probe = Player.m_localPlayer;
            // A new trigger is only taken once the previous cycle plus Rearm has passed. The stand
            // test uses a margin 0.05 inside the edges so brushing the rim does not start it.
            if (probe != null && !probe.IsDead() && t > Rearm &&
                Over(probe.transform.position, SizeX / 2f - 0.05f, SizeZ / 2f - 0.05f, 0.7f))
            { State.Set(key, RoomState.Now()); trig = State.GetLong(key, 0L); t = 0; }
            // A new trigger time resets the one-hit guard. The sound is skipped on the first frame
            // so a plate already mid-cycle on load stays silent.
            if (trig != seen) { seen = trig; hurt = false; if (started && t < 1) Fx.Play("sfx_build_hammer_metal", transform.position); }
            started = true;
            const float PressDepth = 0.1f;
            const float ExactHp = 30f;
            float amount = 0f;
            // Cycle: rise over Up, hold for Stay, sink over Down; amount runs 0 to 1 to 0. With
            // Wait 1 the spikes are fully up from 1.2 s to 3.2 s and gone at 3.7 s.
            if (t >= Wait && t < Wait + Up) amount = (float)((t - Wait) / Up);
            else if (t >= Wait + Up && t < Wait + Up + Stay) amount = 1f;
            else if (t >= Wait + Up + Stay && t < Wait + Up + Stay + Down) amount = 1f - (float)((t - Wait - Up - Stay) / Down);
            // Once triggered, the whole floor sits a little lower until the spikes start to return,
            // so the opening press is felt.
            float lower = Raised - tileTop - (t >= 0 && t < Wait + Up + Stay ? PressDepth : 0f);
            // Tiles are set so their top sits at Raised above the plate, or PressDepth lower while
            // pressed.
            foreach (Transform tile in tiles) tile.localPosition = new Vector3(tile.localPosition.x, lower, tile.localPosition.z);
            foreach (Transform s in spikes)
                s.localScale = new Vector3(0.6f, Mathf.Max(0.01f, 0.5f * amount), 0.6f);
            // Damage lands once per cycle, once the spikes are past 60% of their height. The hit
            // box is wider than the trigger box, so a player stepping off the edge is still
            // caught.
            if (amount > 0.6f && !hurt)
            {
                Player p = Player.m_localPlayer;
                if (p != null && !p.IsDead() && Over(p.transform.position, SizeX / 2f + PressDepth, SizeZ / 2f + PressDepth, 1.6f))
                { hurt = true; ExactDamage.Hit(p, ExactHp, p.transform.position + Vector3.up * 0.3f); }
            }
        }
    }

    // The trolls' own cage is theirs: it runs on its own ZDO, and a damage multiplier cannot change
    // what one swing actually deals, because range and motion are the game's too.
    // So this stops it at its own health bar instead - throw whatever you like at it.
    public sealed class TrapWatch : MonoBehaviour
    {
        private float next;
        private float baseline = -1f;
        private Trap trap;
        private ZNetView view;
        internal float Dps;

        /// <summary>
        /// Checked four times a second, not every frame.
        /// </summary>
        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.25f;
            if (trap == null) { Find(); return; }
            if (view == null || !view.IsValid()) { trap = null; return; }
            // Only the ZDO owner writes health, so clients do not fight over the value.
            if (!view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            float now = zdo.GetFloat(ZDOVars.s_health, -1f);
            if (now < 0f) return;
            // The baseline follows the highest health seen, so repairs or a reload raise it.
            if (baseline < 0f || now > baseline) baseline = now;
            // Any drop of more than 0.5 is undone, and an armed trap is switched off.
            if (now < baseline - 0.5f)
            {
                zdo.Set(ZDOVars.s_health, baseline);
                if (zdo.GetInt(ZDOVars.s_state, 0) == 1) view.InvokeRPC("RPC_RequestStateChange", 0);
            }
        }

        private void Find()
        {
            foreach (Trap t in FindObjectsOfType<Trap>())
            {
                // Only a trap within 2.5 m of this object counts, since 6.25 is 2.5 squared.
                if ((t.transform.position - transform.position).sqrMagnitude > 6.25f) continue;
                ZNetView v = t.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                trap = t; view = v; baseline = -1f;
                // The strike is the game's own arc, from its own spot, so it only reaches you under
                // the cage - which is where it has to hurt.
                Aoe strike = Dps > 0f && t.m_AOE != null ? t.m_AOE.GetComponent<Aoe>() : null;
                if (strike != null)
                {
                    float total = strike.m_damage.GetTotalDamage();
                    // One hit a second, scaled so each hit deals Dps: a stock hit of 50 with Dps
                    // 20 is scaled by 0.4.
                    strike.m_hitInterval = 1f;
                    if (total > 0.01f) strike.m_damage.Modify(Dps / total);
                    Host.Log.LogInfo("IT dung troll trap: " + Dps.ToString("0") + " damage a second (the game's own was " + total.ToString("0") + " a hit).");
                }
                // The same switch the floor trap has, on its own hitbox, so you can walk straight up and switch it off.
                Use.On(Scenery.Body("Disarm", t.transform, new Vector3(0f, 0.4f, 0f), new Vector3(1.9f, 0.9f, 1.9f), "piece_nonsolid"), "Troll trap",
                    () => view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_state, 0) == 1 ? "Disarm the trap" : "",
                    user =>
                    {
                        // Disarming goes through the trap's own state RPC, the same one the health
                        // guard uses.
                        if (view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_state, 0) == 1) { view.InvokeRPC("RPC_RequestStateChange", 0); return true; }
                        return false;
                    });
                // Only the first matching trap is bound.
                return;
            }
        }
    }
}
