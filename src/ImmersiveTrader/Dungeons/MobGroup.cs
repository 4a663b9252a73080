/*
 * Raises a group of creatures once, when the local player first comes within range, and opens
 * movers when they are all gone. Update polls every half second. With a Delay it arms a timer
 * instead, and Armed rumbles and then spawns. The group's flags live in the shared RoomState under
 * keys built from Id: "up" once spawned, "ids" with the comma-joined network ids of the spawned
 * creatures, and "dead" once Watch finds none of them left. Spawn reads List, sets star levels
 * through Difficulty, places each creature with FreeSpot, and can force a bow, a boss look, or a
 * rise from the ground through Emerge.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ImmersiveTrader.ItemBench;
using UnityEngine;
namespace ImmersiveTrader.Dungeons
{
    /// Creatures appear when a player comes within range of the group or its trigger point,
    /// optionally after a delay; once all of them are gone the group opens its OnDead movers.
    public sealed class MobGroup : MonoBehaviour
    {
        /// <summary>
        /// Every flag goes through State.K(Id, ...), so two groups with the same Id would read and
        /// write the same flags.
        /// </summary>
        internal RoomState State;
        internal string Id = "mobs";
        /// <summary>
        /// Spawn also reads a third field after the level, "bow" or "boss".
        /// </summary>
        internal string List = "";           // prefab[:level]|prefab[:level]
        /// <summary>
        /// Radius is the horizontal reach around this object when there is no trigger. Rise is the
        /// allowed height difference in both cases.
        /// </summary>
        internal float Radius = 9f, Rise = 3f;
        /// <summary>
        /// When set, range is measured from TriggerLocal in the parent's space using TriggerRadius,
        /// instead of from this object using Radius. Without a parent, this object's position is
        /// used with TriggerRadius.
        /// </summary>
        internal bool HasTrigger;
        internal Vector3 TriggerLocal;
        internal float TriggerRadius = 4f;
        /// <summary>
        /// Base ring radius for FreeSpot; rings at 0.6, 1.4 and 0.3 times this are tried after it.
        /// </summary>
        internal float Spread = 1.6f;
        /// <summary>
        /// Delay is the number of seconds from entering range to spawning. EmergeSeconds is the
        /// climb time handed to Emerge.
        /// </summary>
        internal float Delay, EmergeSeconds = 3.5f;
        internal bool Emerging;
        /// <summary>
        /// No roll is made here: zero or less spawns nothing, and any positive value spawns the
        /// whole list.
        /// </summary>
        internal float Chance = 1f;          // authored roll at the entry
        /// <summary>
        /// armedAt is -1 while no delayed spawn is pending; otherwise it holds the time the spawn
        /// fires.
        /// </summary>
        private float nextCheck, armedAt = -1f, nextWatch;
        private bool rumbled;
        /// <summary>
        /// Built lazily on the first FreeSpot call and shared by all groups.
        /// </summary>
        private static int solidMask;
        internal string OnDead = "";
        internal Dictionary<string, Mover> Movers;

        private void Update()
        {
            // Watch runs ahead of the armed and range checks, so a clear is still detected after
            // the group is spent.
            if (State == null || !State.Valid) return;
            Watch();
            // While armed, range is no longer checked, so leaving the area does not cancel the
            // spawn.
            if (armedAt >= 0f) { Armed(); return; }
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            if (State.GetInt(State.K(Id, "up"), 0) == 1) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // For example, with an unrotated, unscaled parent at the origin and TriggerLocal
            // (0,0,5), the anchor is five units ahead of the parent.
            Vector3 anchor = HasTrigger && transform.parent != null
                ? transform.parent.TransformPoint(TriggerLocal) : transform.position;
            var d = p.transform.position - anchor;
            // Height is tested on its own, so a player more than Rise above or below does not
            // trigger. The distance test that follows is horizontal only.
            if (Mathf.Abs(d.y) > Rise) return;
            d.y = 0f;
            if (d.magnitude > (HasTrigger ? TriggerRadius : Radius)) return;
            // A delay only arms the timer, and "up" is not written until Armed fires.
            if (Delay > 0f)
            {
                armedAt = Time.time + Delay;
                rumbled = false;
            }
            else
            {
                // The flag is set before Spawn, so a spawn that returns early (no ZNetScene, or
                // Chance at zero or less) still leaves the group spent.
                State.Set(State.K(Id, "up"), 1);
                Spawn();
            }
        }
        private void Watch()
        {
            if (Time.time < nextWatch || ZDOMan.instance == null) return;
            nextWatch = Time.time + 0.5f;
            // Only a spawned group that is not yet cleared is watched.
            if (State.GetInt(State.K(Id, "up"), 0) != 1) return;
            if (State.GetInt(State.K(Id, "dead"), 0) == 1) return;
            string ids = State.GetString(State.K(Id, "ids"), "");
            var p = Player.m_localPlayer;
            // The check runs only within 100 units of the local player. An empty id list never
            // clears the group, and that includes a spawn that recorded no creatures.
            if (ids.Length == 0 || p == null || Vector3.Distance(p.transform.position, transform.position) > 100f) return;
            foreach (string key in ids.Split(','))
            {
                var f = key.Split(':');
                // Each entry is UserID:ID of a ZDOID, and malformed entries are skipped. A list
                // holding only malformed entries therefore counts as all gone.
                if (f.Length != 2 || !long.TryParse(f[0], out long user) || !uint.TryParse(f[1], out uint num)) continue;
                // A single surviving creature ends this check until the next tick.
                if (ZDOMan.instance.GetZDO(new ZDOID(user, num)) != null) return;
            }
            // "dead" is set first, so OnDead is opened only once.
            State.Set(State.K(Id, "dead"), 1);
            Mover.OpenSpec(OnDead, Movers);
        }

        /// Takes down every creature this group raised that still exists.
        internal void DestroyMobs()
        {
            if (State == null || !State.Valid || ZDOMan.instance == null) return;
            string ids = State.GetString(State.K(Id, "ids"), "");
            // The "ids" list and the group's flags are left unchanged.
            foreach (string key in ids.Split(','))
            {
                var f = key.Split(':');
                if (f.Length != 2 || !long.TryParse(f[0], out long user) || !uint.TryParse(f[1], out uint num)) continue;
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, num));
                if (zdo == null) continue;
                // Ownership is claimed for this session before the object is destroyed.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        /// <summary>
        /// Found by reflection; if it is null, ForceBow does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo seedField =
            typeof(Humanoid).GetField("m_seed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private void Armed()
        {
            // The rumble plays once: three seconds before the spawn, or at once if Delay is
            // shorter than that.
            if (!rumbled && Time.time >= armedAt - 3f)
            {
                rumbled = true;
                Fx.Play("fx_Abomination_arise", transform.position, Quaternion.identity, 8f, 1f);
            }
            if (Time.time < armedAt) return;
            armedAt = -1f;
            // "up" is read again because it lives in State and may have been set since arming.
            if (State.GetInt(State.K(Id, "up"), 0) == 1) return;
            State.Set(State.K(Id, "up"), 1);
            Spawn();
        }

        private void Spawn()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            if (Chance <= 0f)
            {
                Host.Log.LogInfo("IT dung mobs " + Id + ": nothing stands up in this run (decided at the entry).");
                return;
            }
            var done = new List<string>();
            var entries = List.Split('|');
            for (int i = 0; i < entries.Length; i++)
            {
                // For example, "Skeleton:2:bow" gives prefab Skeleton, authored level 2 and a
                // forced bow.
                var p = entries[i].Trim().Split(':');
                if (p.Length == 0 || p[0].Length == 0) continue;
                var prefab = scene.GetPrefab(p[0]);
                if (prefab == null) { Host.Log.LogWarning("IT dung mobs: no creature " + p[0]); continue; }
                int level = p.Length > 1 ? (int)Info.Num(new Dictionary<string, string> { { "s", p[1] } }, "s", 0f) : 0;
                bool bow = p.Length > 2 && p[2] == "bow";
                bool boss = p.Length > 2 && p[2] == "boss";
                bool bro = p[0].StartsWith("ITD_CryptWarden_Bro", StringComparison.Ordinal);
                bool authored = p[0] == "ITD_CryptWarden_Wraith" || p[0] == "ITD_CryptWarden_Warrior" || bro;
                bool warden = p[0] == "ITD_CryptWarden" || boss || authored;
                // Bosses take MireStars, and wardens (the crypt warden, bosses and the authored
                // wardens) take BossStars, both ignoring the authored level. Other creatures take
                // Stars from the room level and the authored level.
                level = boss ? Difficulty.MireStars(State.Level) : warden ? Difficulty.BossStars(State.Level) : Difficulty.Stars(State.Level, level);
                // The index offsets the starting angle, so the creatures spread out around the
                // post.
                Vector3 at = FreeSpot(i, entries.Length);
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                if (bow) ForceBow(go);
                var ch = go.GetComponent<Character>();
                if (boss && ch != null) MakeBoss(go, ch);
                // The game's level is one above the star count.
                if (ch != null && level > 0) ch.SetLevel(level + 1);
                if (ch != null && warden) Difficulty.Empower(ch, Difficulty.BossPower(State.Level));
                if (ch != null && warden) Host.Log.LogInfo("IT dung boss " + go.name + ": level " + State.Level
                    + ", power x" + Difficulty.BossPower(State.Level).ToString("0.00")
                    + ", health " + ch.GetMaxHealth().ToString("0") + " (the creature's own "
                    + ch.GetMaxHealthBase().ToString("0") + "), stars " + level + ".");
                if (bro)
                {
                    var shared = go.GetComponent<Brother>();
                    // Brothers share a group key made from the stable hash of Id and this group's
                    // position.
                    if (shared != null) shared.SetGroup(StringExtensionMethods.GetStableHashCode(Id), transform.position);
                }
                // Authored wardens never rise from the ground.
                if (Emerging && !authored)
                {
                    var rig = go.AddComponent<Emerge>();
                    rig.Bones = p[0].StartsWith("Skeleton", StringComparison.Ordinal);
                    // Bosses start 4.2 units below their spot and others 3.2.
                    rig.Begin(at, boss ? 4.2f : 3.2f, EmergeSeconds);
                }
                var view = go.GetComponent<ZNetView>();
                // Creatures without a valid network view are not recorded, so Watch and
                // DestroyMobs never see them.
                if (view != null && view.IsValid())
                {
                    var id = view.GetZDO().m_uid;
                    done.Add(id.UserID.ToString() + ":" + id.ID.ToString());
                }
            }
            if (Emerging) HideHeap(1.6f);    // after everyone is out, not while one is still rising
            Fx.Play("sfx_spawn", transform.position, Quaternion.identity, 4f, 1f);
            // Overwrites any earlier list, with entries such as "123:45".
            State.Set(State.K(Id, "ids"), string.Join(",", done.ToArray()));
            Host.Log.LogInfo("IT dung mobs " + Id + ": " + done.Count + " creature(s).");
        }
        /// Hides the remains piles near the group that the creatures rose out of.
        private void HideHeap(float within)
        {
            // The search starts at the parent so that sibling piles are found. It covers active
            // objects only and switches off piles within the given distance of this object.
            var top = transform.parent != null ? transform.parent : transform;
            foreach (var t in top.GetComponentsInChildren<Transform>(false))
            {
                if (t == null || !t.name.StartsWith("Pickable_ForestCryptRemains", StringComparison.Ordinal)) continue;
                if (Vector3.Distance(t.position, transform.position) <= within) t.gameObject.SetActive(false);
            }
        }

        private Vector3 FreeSpot(int i, int n)
        {
            // Creatures are spread around the post so they do not spawn inside geometry or each other;
            // if every spot is blocked, the post itself is used.
            if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                                              "piece", "terrain");
            // With n = 4, for example, creature 1 starts at 90 degrees and creature 2 at 180.
            float start = i * Mathf.PI * 2f / Mathf.Max(1, n);
            float[] rings = { Spread, Spread * 0.6f, Spread * 1.4f, Spread * 0.3f };
            foreach (float ring in rings)
            {
                // Twelve steps 30 degrees apart on each ring, so up to 48 candidates in all.
                for (int step = 0; step < 12; step++)
                {
                    float a = start + step * Mathf.PI * 2f / 12f;
                    // Each candidate sits 0.2 above the post and is free when a capsule of radius
                    // 0.5, from 0.55 to 1.60 above it, touches none of the mask's layers.
                    Vector3 p = transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring + Vector3.up * 0.2f;
                    if (!Physics.CheckCapsule(p + Vector3.up * 0.55f, p + Vector3.up * 1.60f, 0.5f,
                                              solidMask, QueryTriggerInteraction.Ignore)) return p;
                }
            }
            return transform.position + Vector3.up * 0.2f;
        }

        /// A boss is larger and tinted green.
        private static void MakeBoss(GameObject go, Character character)
        {
            // The scale is set to 1.25 outright rather than multiplied.
            go.transform.localScale = Vector3.one * 1.25f;
            var green = new Color(0.55f, 0.85f, 0.45f, 1f);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Renderer.materials gives this renderer its own material instances, so other
                // creatures are not tinted. Each colour moves 65% of the way toward green.
                foreach (var m in r.materials) if (m.HasProperty("_Color"))
                    m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), green, 0.65f));
            }
        }

        /// Finds an equipment seed that gives the creature a bow, by replaying the game's own
        /// equipment choice, and writes it on the creature.
        private static void ForceBow(GameObject go)
        {
            var humanoid = go.GetComponent<Humanoid>();
            var view = go.GetComponent<ZNetView>();
            if (humanoid == null || view == null || !view.IsValid() || seedField == null) return;
            // The global random state is restored in finally, so the search leaves other random
            // draws undisturbed.
            var saved = UnityEngine.Random.state;
            try
            {
                for (int seed = 1; seed < 20000; seed++)
                {
                    UnityEngine.Random.InitState(seed);
                    // Draws run in the order shield, weapon, armor, set. The shield and armor
                    // results are discarded, and only the weapon and the set decide.
                    if (humanoid.m_randomShield.Length > 0) UnityEngine.Random.Range(0, humanoid.m_randomShield.Length);
                    GameObject weapon = humanoid.m_randomWeapon.Length > 0 ? humanoid.m_randomWeapon[UnityEngine.Random.Range(0, humanoid.m_randomWeapon.Length)] : null;
                    if (humanoid.m_randomArmor.Length > 0) UnityEngine.Random.Range(0, humanoid.m_randomArmor.Length);
                    GameObject[] set = humanoid.m_randomSets.Length > 0 ? humanoid.m_randomSets[UnityEngine.Random.Range(0, humanoid.m_randomSets.Length)].m_items : null;
                    // A seed qualifies if the weapon's name, or any set piece's name, contains
                    // "bow" in any case.
                    bool bow = weapon != null && weapon.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!bow && set != null) foreach (var piece in set) if (piece != null && piece.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0) bow = true;
                    if (!bow) continue;
                    // The seed is written both to the network object and to the private field.
                    view.GetZDO().Set(ZDOVars.s_seed, seed);
                    seedField.SetValue(humanoid, seed);
                    return;
                }
                // If none of seeds 1 to 19999 gives a bow, only a warning is logged and the
                // creature keeps its equipment.
                Host.Log.LogWarning("IT dung mobs: no seed gives " + go.name + " a bow.");
            }
            finally { UnityEngine.Random.state = saved; }
        }
    }

    /// Raises a creature out of the ground over a few seconds, with its colliders, physics and
    /// AI held off until it is up; skeletons rattle while they climb.
    internal sealed class Emerge : MonoBehaviour
    {
        internal bool Bones;
        private Vector3 top;
        private float depth, nextRattle;
        private float passed, seconds = 3.5f;
        private Collider[] colliders;
        private bool[] wasOn;
        private Behaviour[] switched;
        private bool[] switchedWas;
        private Rigidbody body;
        private bool bodyWasKinematic;

        /// <summary>
        /// Update relies on the arrays and values set here, so this must run before the first
        /// Update.
        /// </summary>
        internal void Begin(Vector3 spot, float below, float climbSeconds)
        {
            top = spot;
            depth = below;
            // The climb lasts at least 0.3 seconds.
            seconds = Mathf.Max(0.3f, climbSeconds);
            if (Bones) { Fx.Play("sfx_skeleton_alerted", spot, Quaternion.identity, 4f, 1f); Fx.Play("sfx_bonepile_destroyed", spot, Quaternion.identity, 3f, 1f); }
            body = GetComponent<Rigidbody>();
            // The body's earlier kinematic setting is kept so that it can be restored when the
            // climb ends.
            if (body != null) { bodyWasKinematic = body.isKinematic; body.isKinematic = true; }
            colliders = GetComponentsInChildren<Collider>(true);
            wasOn = new bool[colliders.Length];
            // Each collider's earlier enabled state is saved, so it is restored as it was rather
            // than simply switched on.
            for (int i = 0; i < colliders.Length; i++) { wasOn[i] = colliders[i].enabled; colliders[i].enabled = false; }
            var list = new List<Behaviour>();
            var ch = GetComponent<Character>();
            if (ch != null) list.Add(ch);
            var ai = GetComponent<BaseAI>();
            if (ai != null) list.Add(ai);
            switched = list.ToArray();
            switchedWas = new bool[switched.Length];
            for (int i = 0; i < switched.Length; i++) { switchedWas[i] = switched[i].enabled; switched[i].enabled = false; }
            // Starts the full depth below the spot.
            transform.position = top + Vector3.down * depth;
        }
        private void Update()
        {
            passed += Time.deltaTime;
            // Rattles only while the climb is still under way.
            if (Bones && passed >= nextRattle && passed < seconds)
            {
                nextRattle = passed + UnityEngine.Random.Range(0.25f, 0.5f);   // every 0.25-0.5s while climbing
                Fx.Play("sfx_bones_pick", transform.position + Vector3.up * 0.4f, Quaternion.identity, 2f, 1f);
                if (UnityEngine.Random.value < 0.5f) Fx.Play("sfx_skeleton_attack", transform.position + Vector3.up * 0.4f, Quaternion.identity, 3f, 0.7f);
            }
            float a = Mathf.Clamp01(passed / seconds);
            // A smoothstep curve: a = 0.25 gives 0.156 and a = 0.5 gives 0.5, so the climb starts
            // and ends slowly.
            float eased = a * a * (3f - 2f * a);     // heaved, not floated
            transform.position = top + Vector3.down * depth * (1f - eased);
            // Once the climb is complete, colliders, behaviours and physics are put back as they
            // were, and the AI is roused.
            if (a < 1f) return;
            for (int i = 0; i < colliders.Length; i++) if (colliders[i] != null) colliders[i].enabled = wasOn[i];
            for (int i = 0; i < switched.Length; i++) if (switched[i] != null) switched[i].enabled = switchedWas[i];
            if (body != null) body.isKinematic = bodyWasKinematic;
            var ai = GetComponent<BaseAI>();
            if (ai != null)
            {
                // A sleeping monster is woken first, since alerting does not wake it.
                if (ai is MonsterAI m && ai.IsSleeping())
                {
                    // Wakeup is non-public and is called by reflection; if it is not found, the
                    // creature is only alerted.
                    var wakeup = AccessTools.Method(typeof(MonsterAI), "Wakeup");
                    if (wakeup != null) wakeup.Invoke(m, null);
                }
                ai.Alert(); ai.SetHuntPlayer(true);
            }
            // Removes only this component, so the restore runs just once.
            Destroy(this);
        }
    }
}
