/*
 * Spawns a group of creatures when the local player comes near, tracks them through the room
 * state, and notices when they are all gone. Update polls twice a second: it may reset a dead
 * group for respawn, then checks the trigger area and either spawns at once or arms a countdown
 * that Armed finishes. Spawn parses the creature list, places each creature with FreeSpot, adjusts
 * it with ForceBow, MakeBoss, Emerge and CalmUntilNear, then stores the network ids. Watch,
 * Guarding and DestroyMobs all read those ids back. The group's persistent flags live under
 * State.K(Id, ...) keys: up, dead, ids, deadat and again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    public sealed class MobGroup : MonoBehaviour
    {
        /// <summary>
        /// Every persistent value goes through State.K(Id, key), so groups with the same Id share
        /// up, dead, ids, deadat and again.
        /// </summary>
        internal RoomState State;
        internal string Id = "mobs";
        /// <summary>
        /// Entries are separated by '|'. Each is a name with an optional *count, then ':' stars and
        /// ':' tag, and the name part may list '/' alternatives. For "Skeleton/Draugr*3:1:bow",
        /// three picks are made, each randomly one of the two names, with star field 1 and tag bow.
        /// </summary>
        internal string List = "";
        /// <summary>
        /// Horizontal reach of the trigger when HasTrigger is false; Rise is the vertical tolerance
        /// in both cases.
        /// </summary>
        internal float Radius = 9f;
        internal float Rise = 3f;
        internal bool HasTrigger;
        /// <summary>
        /// A point in the parent's local space, used only when HasTrigger is set and a parent
        /// exists; otherwise the group's own position is the centre.
        /// </summary>
        internal Vector3 TriggerLocal;
        internal float TriggerRadius = 4f;
        internal float Spread = 1.6f;
        internal float Delay;
        internal float EmergeSeconds = 3.5f;

        internal float Chance = 1f;
        internal bool Emerging;
        internal string OnDead = "";
        internal bool Hunt;
        internal bool Calm;
        /// <summary>
        /// Seconds after death before the group may reset. Respawns caps the resets, with zero or
        /// less meaning no cap.
        /// </summary>
        internal float Respawn;
        internal int Respawns;
        internal Dictionary<string, Mover> Movers;

        private float nextCheck;
        private float nextWatch;
        /// <summary>
        /// Negative means not armed; otherwise it holds the Time.time at which Armed spawns the
        /// group.
        /// </summary>
        private float armedAt = -1f;
        private bool rumbled;
        private static int solidMask;
        private static readonly FieldInfo seedField = typeof(Humanoid).GetField("m_seed", BindingFlags.Instance | BindingFlags.NonPublic);

        private void Update()
        {
            if (State == null || !State.Valid)
            {
                return;
            }
            // Watch runs every frame, even while armed, and throttles itself to two checks a
            // second.
            Watch();
            // Once armed, proximity is no longer checked, so walking away does not cancel the
            // countdown.
            if (armedAt >= 0f)
            {
                Armed();
                return;
            }
            if (Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + 0.5f;
            // Resets only a dead group, and only while the count in "again" is under Respawns (or
            // Respawns is not positive), and only once Respawn seconds have passed since deadat.
            // With Respawn 300 and Respawns 2, the group can come back twice, five minutes after
            // each clear.
            if (Respawn > 0f && State.GetInt(State.K(Id, "dead")) == 1 && (Respawns <= 0 || State.GetInt(State.K(Id, "again")) < Respawns) && RoomState.Since(State.GetLong(State.K(Id, "deadat"))) >= Respawn)
            {
                State.Set(State.K(Id, "again"), State.GetInt(State.K(Id, "again")) + 1);
                // Clearing up, dead, ids and deadat lets a later poll spawn the group again;
                // returning here makes the spawn wait at least until the next poll.
                State.Set(State.K(Id, "up"), 0);
                State.Set(State.K(Id, "dead"), 0);
                State.Set(State.K(Id, "ids"), "");
                State.Set(State.K(Id, "deadat"), 0L);
                Host.Log.LogInfo("IT dung mobs " + Id + ": asleep again (" + State.GetInt(State.K(Id, "again")) + ").");
                return;
            }
            if (State.GetInt(State.K(Id, "up")) == 1)
            {
                return;
            }
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsDead())
            {
                return;
            }
            Vector3 centre = (HasTrigger && base.transform.parent != null) ? base.transform.parent.TransformPoint(TriggerLocal) : base.transform.position;
            Vector3 offset = localPlayer.transform.position - centre;
            // The vertical gap is tested first, then the flat distance. With Radius 9 and Rise 3,
            // a player 2 m higher and 8 m away triggers the group, but one 4 m higher does not.
            if (Mathf.Abs(offset.y) > Rise)
            {
                return;
            }
            offset.y = 0f;
            if (offset.magnitude > (HasTrigger ? TriggerRadius : Radius))
            {
                return;
            }
            if (Delay > 0f)
            {
                armedAt = Time.time + Delay;
                rumbled = false;
                return;
            }
            // Up is set before Spawn. If Spawn returns early (no scene, or Chance not positive),
            // the group stays marked up with no ids, and no later poll spawns it.
            State.Set(State.K(Id, "up"), 1);
            Spawn();
        }

        private void Watch()
        {
            if (Time.time < nextWatch || ZDOMan.instance == null)
            {
                return;
            }
            nextWatch = Time.time + 0.5f;
            // Only a spawned group that is not yet marked dead is checked.
            if (State.GetInt(State.K(Id, "up")) != 1 || State.GetInt(State.K(Id, "dead")) == 1)
            {
                return;
            }
            string ids = State.GetString(State.K(Id, "ids"));
            Player localPlayer = Player.m_localPlayer;
            // With no recorded ids the group is never judged dead. It is also judged only while
            // the local player is within 100 m of it.
            if (ids.Length == 0 || localPlayer == null || Vector3.Distance(localPlayer.transform.position, base.transform.position) > 100f)
            {
                return;
            }
            string[] entries = ids.Split(',');
            // Ids are "UserID:ID" pairs joined by commas. Any entry whose ZDO still exists means
            // the group lives, and that ends the check.
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                long uid;
                uint id;
                if (parts.Length == 2 && long.TryParse(parts[0], out uid) && uint.TryParse(parts[1], out id) && ZDOMan.instance.GetZDO(new ZDOID(uid, id)) != null)
                {
                    return;
                }
            }
            // All recorded creatures are gone: mark the group dead, stamp the time the respawn
            // timer reads, and run the OnDead spec against Movers.
            State.Set(State.K(Id, "dead"), 1);
            State.Set(State.K(Id, "deadat"), RoomState.Now());
            Mover.OpenSpec(OnDead, Movers);
        }

        /// <summary>
        /// True when any recorded creature of the named group is within r of the point, judged by
        /// its ZDO position. False when the state is invalid, the group is not up, or it is already
        /// dead.
        /// </summary>
        internal static bool Guarding(RoomState state, string group, Vector3 point, float r)
        {
            if (state == null || !state.Valid || ZDOMan.instance == null || state.GetInt(state.K(group, "up")) != 1 || state.GetInt(state.K(group, "dead")) == 1)
            {
                return false;
            }
            string[] array = state.GetString(state.K(group, "ids")).Split(',');
            for (int i = 0; i < array.Length; i++)
            {
                string[] parts = array[i].Split(':');
                long uid;
                uint id;
                if (parts.Length == 2 && long.TryParse(parts[0], out uid) && uint.TryParse(parts[1], out id))
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(uid, id));
                    if (zdo != null && Vector3.Distance(zdo.GetPosition(), point) <= r)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void Armed()
        {
            // The warning effect plays once, 3 s before spawning. With Delay 5 it plays 2 s after
            // arming; with Delay 2 it plays on the first armed frame.
            if (!rumbled && Time.time >= armedAt - 3f)
            {
                rumbled = true;
                Fx.Play("fx_Abomination_arise", base.transform.position, Quaternion.identity, 8f);
            }
            if (Time.time < armedAt)
            {
                return;
            }
            armedAt = -1f;
            // Spawns only if up was not set during the wait.
            if (State.GetInt(State.K(Id, "up")) != 1)
            {
                State.Set(State.K(Id, "up"), 1);
                Spawn();
            }
        }

        private void Spawn()
        {
            ZNetScene instance = ZNetScene.instance;
            if (instance == null)
            {
                return;
            }
            if (Chance <= 0f)
            {
                Host.Log.LogInfo("IT dung mobs " + Id + ": nothing stands up in this run (decided at the entry).");
                return;
            }
            List<string> ids = new List<string>();
            List<string[]> picks = new List<string[]>();
            string[] entries = List.Split('|');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] fields = entries[i].Trim().Split(':');
                // Blank entries, such as one left by a trailing '|', are skipped.
                if (fields.Length == 0 || fields[0].Length == 0)
                {
                    continue;
                }
                int count = 1;
                string names = fields[0];
                int starAt = names.IndexOf('*');
                // A '*' at position 0 is not read as a count. Counts are clamped to 1..12 in the
                // loop below, so "Draugr*20" yields 12 picks.
                if (starAt > 0)
                {
                    // If the count does not parse, count becomes 0 and the clamp raises it to 1.
                    int.TryParse(names.Substring(starAt + 1), out count);
                    names = names.Substring(0, starAt);
                }
                string[] choices = names.Split('/');
                for (int j = 0; j < Mathf.Clamp(count, 1, 12); j++)
                {
                    // Each pick gets its own copy of the fields with only the name replaced. The
                    // choice is made per pick, so "A/B*3" can mix both names.
                    string[] pick = (string[])fields.Clone();
                    pick[0] = choices[(choices.Length > 1) ? UnityEngine.Random.Range(0, choices.Length) : 0].Trim();
                    picks.Add(pick);
                }
            }
            for (int m = 0; m < picks.Count; m++)
            {
                string[] pick = picks[m];
                GameObject prefab = instance.GetPrefab(pick[0]);
                if (prefab == null)
                {
                    Host.Log.LogWarning("IT dung mobs: no creature " + pick[0]);
                    continue;
                }
                // Field 1 is read as the listed star count through Info.Num, with a default of 0
                // when the field is absent.
                int stars = ((pick.Length > 1) ? ((int)Info.Num(new Dictionary<string, string> { { "s", pick[1] } }, "s", 0f)) : 0);
                bool bow = pick.Length > 2 && pick[2] == "bow";
                bool registered = Creatures.Registered.ContainsKey(pick[0]);
                // The tags "elite" and registered "boss" apply only to names in
                // Creatures.Registered; "boss" on any other name makes a plain boss.
                bool elite = registered && pick.Length > 2 && pick[2] == "elite";
                bool registeredBoss = registered && pick.Length > 2 && pick[2] == "boss";
                bool plainBoss = !registered && pick.Length > 2 && pick[2] == "boss";
                bool brother = pick[0].StartsWith(Host.Id("TD_CryptWarden_Bro"), StringComparison.Ordinal);
                bool scriptedBoss = pick[0] == Items.Wraith || pick[0] == Items.Warrior || brother;
                // A creature is a boss if it is the difficulty boss, a scripted boss, or tagged
                // boss either way.
                bool boss = pick[0] == Difficulty.Boss || plainBoss || scriptedBoss || registeredBoss;
                // Bosses ignore the listed stars and take BossStars for the room level. Others
                // pass the listed stars through Difficulty.Stars, and elites add 2.
                stars = ((boss ? Difficulty.BossStars(State.Level) : (Difficulty.Stars(State.Level, stars) + (elite ? 2 : 0))));
                // Passing the index and the total spreads the starting angles evenly around the
                // group.
                Vector3 spot = FreeSpot(m, picks.Count);
                GameObject creature = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                if (bow)
                {
                    ForceBow(creature);
                }
                Character character = creature.GetComponent<Character>();
                if (Hunt)
                {
                    BaseAI ai = creature.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        ai.SetHuntPlayer(true);
                    }
                }
                // Hunt wins over Calm: a hunting creature never gets CalmUntilNear.
                if (Calm && !Hunt)
                {
                    creature.AddComponent<CalmUntilNear>();
                }
                if (plainBoss && character != null)
                {
                    MakeBoss(creature, character);
                }
                if (elite)
                {
                    creature.transform.localScale = Vector3.one * 1.2f;
                }
                if (character != null && stars > 0)
                {
                    // Level counts from 1 with no stars, so 2 stars give level 3; with 0 stars the
                    // prefab's level is left alone.
                    character.SetLevel(stars + 1);
                }
                if (character != null && boss)
                {
                    Difficulty.Empower(character, Difficulty.BossPower(State.Level));
                }
                if (character != null && boss)
                {
                    Host.Log.LogInfo("IT dung boss " + creature.name + ": level " + State.Level + ", power x" + Difficulty.BossPower(State.Level).ToString("0.00") + ", health " + character.GetMaxHealth().ToString("0") + " (the creature's own " + character.GetMaxHealthBase().ToString("0") + "), stars " + stars + ".");
                }
                if (brother)
                {
                    Brother bro = creature.GetComponent<Brother>();
                    if (bro != null)
                    {
                        // Brothers spawned by the same group share a group hash built from Id and
                        // the group's position.
                        bro.SetGroup(StringExtensionMethods.GetStableHashCode(Id), base.transform.position);
                    }
                }
                // Scripted and registered bosses appear in place. Others rise from below: plain
                // bosses from 4.2 m, the rest from 3.2 m.
                if (Emerging && !scriptedBoss && !registeredBoss)
                {
                    Emerge emerge = creature.AddComponent<Emerge>();
                    emerge.Bones = pick[0].StartsWith("Skeleton", StringComparison.Ordinal);
                    emerge.Begin(spot, (plainBoss ? 4.2f : 3.2f), EmergeSeconds);
                }
                ZNetView view = creature.GetComponent<ZNetView>();
                // Only creatures with a valid network view are recorded, in the "UserID:ID" form
                // that Watch, Guarding and DestroyMobs parse.
                if (view != null && view.IsValid())
                {
                    ZDOID uid = view.GetZDO().m_uid;
                    ids.Add(uid.UserID.ToString() + ":" + uid.ID.ToString());
                }
            }
            if (Emerging)
            {
                HideHeap(1.6f);
            }
            Fx.Play("sfx_spawn", base.transform.position, Quaternion.identity, 4f);
            State.Set(State.K(Id, "ids"), string.Join(",", ids.ToArray()));
            Host.Log.LogInfo("IT dung mobs " + Id + ": " + ids.Count + " creature(s).");
        }

        /// <summary>
        /// Disables active objects under the room root (the parent, if any) whose names start with
        /// the given prefix and that lie within the given distance of the group.
        /// </summary>
        private void HideHeap(float within)
        {
            Transform root = ((base.transform.parent != null) ? base.transform.parent : base.transform);
            Transform[] componentsInChildren = root.GetComponentsInChildren<Transform>(false);
            foreach (Transform transform in componentsInChildren)
            {
                if (!(transform == null) && transform.name.StartsWith("Pickable_ForestCryptRemains", StringComparison.Ordinal) && Vector3.Distance(transform.position, base.transform.position) <= within)
                {
                    transform.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Finds a clear standing spot near the group. Creature i of n starts at angle i*2π/n. Up
        /// to 12 angles, 30° apart, are then tried at Spread, 0.6, 1.4 and 0.3 times Spread, in
        /// that order. A spot is taken when a 0.5 m capsule from 0.55 to 1.6 m above it touches no
        /// solid layer. With n 4 and i 1 the search starts at 90°; if nothing is clear, the group's
        /// centre is used.
        /// </summary>
        private Vector3 FreeSpot(int i, int n)
        {
            if (solidMask == 0)
            {
                solidMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "terrain" });
            }
            float start = (float)i * 3.1415927f * 2f / Mathf.Max(1, n);
            foreach (float r in new float[] { Spread, Spread * 0.6f, Spread * 1.4f, Spread * 0.3f })
            {
                for (int j = 0; j < 12; j++)
                {
                    float angle = start + (float)j * 3.1415927f / 6f;
                    Vector3 spot = base.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * r + Vector3.up * 0.2f;
                    if (!Physics.CheckCapsule(spot + Vector3.up * 0.55f, spot + Vector3.up * 1.6f, 0.5f, solidMask, QueryTriggerInteraction.Ignore))
                    {
                        return spot;
                    }
                }
            }
            return base.transform.position + Vector3.up * 0.2f;
        }

        /// <summary>
        /// Enlarges the creature by a quarter and pulls every non-particle material colour 65% of
        /// the way toward a fixed tint.
        /// </summary>
        private static void MakeBoss(GameObject go, Character character)
        {
            go.transform.localScale = Vector3.one * 1.25f;
            Color b = new Color(0.55f, 0.85f, 0.45f, 1f);
            Renderer[] componentsInChildren = go.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in componentsInChildren)
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                
                // Reading renderer.materials gives this renderer its own material instances, so
                // the tint does not reach other objects sharing those materials.
                foreach (Material material in renderer.materials) 
                {
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", Color.Lerp(material.GetColor("_Color"), b, 0.65f));
                    }
                }
            }
        }

        /// <summary>
        /// Searches seeds 1 to 19999 for one whose random equipment choice includes an item with
        /// "bow" in its name. The first such seed is written to the ZDO and to the humanoid's
        /// private seed field. Unity's global Random state is saved and restored in finally, so the
        /// search leaves later random draws unchanged.
        /// </summary>
        private static void ForceBow(GameObject go)
        {
            Humanoid humanoid = go.GetComponent<Humanoid>();
            ZNetView view = go.GetComponent<ZNetView>();
            if (humanoid == null || view == null || !view.IsValid() || seedField == null)
            {
                return;
            }
            UnityEngine.Random.State state = UnityEngine.Random.state;
            try
            {
                for (int i = 1; i < 20000; i++)
                {
                    UnityEngine.Random.InitState(i);
                    // Shield and armour draws are discarded but still advance the sequence, so
                    // they change which weapon and set index each seed yields.
                    if (humanoid.m_randomShield.Length != 0)
                    {
                        UnityEngine.Random.Range(0, humanoid.m_randomShield.Length);
                    }
                    GameObject weapon = ((humanoid.m_randomWeapon.Length != 0) ? humanoid.m_randomWeapon[UnityEngine.Random.Range(0, humanoid.m_randomWeapon.Length)] : null);
                    if (humanoid.m_randomArmor.Length != 0)
                    {
                        UnityEngine.Random.Range(0, humanoid.m_randomArmor.Length);
                    }
                    GameObject[] set = ((humanoid.m_randomSets.Length != 0) ? humanoid.m_randomSets[UnityEngine.Random.Range(0, humanoid.m_randomSets.Length)].m_items : null);
                    bool hasBow = weapon != null && weapon.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!hasBow && set != null)
                    {
                        foreach (GameObject item in set)
                        {
                            if (item != null && item.name.IndexOf("bow", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                hasBow = true;
                            }
                        }
                    }
                    if (hasBow)
                    {
                        view.GetZDO().Set(ZDOVars.s_seed, i, false);
                        seedField.SetValue(humanoid, i);
                        return;
                    }
                }
                // If no seed qualifies, the creature keeps its original seed.
                Host.Log.LogWarning("IT dung mobs: no seed gives " + go.name + " a bow.");
            }
            finally {
                UnityEngine.Random.state = state;
            }
        }

        /// <summary>
        /// Takes ownership of each recorded ZDO still present and destroys it; the group's stored
        /// flags and ids are left as they were.
        /// </summary>
        internal void DestroyMobs()
        {
            if (State == null || !State.Valid || ZDOMan.instance == null)
            {
                return;
            }
            string[] entries = State.GetString(State.K(Id, "ids")).Split(',');
            for (int i = 0; i < entries.Length; i++)
            {
                string[] parts = entries[i].Split(':');
                long uid;
                uint id;
                if (parts.Length == 2 && long.TryParse(parts[0], out uid) && uint.TryParse(parts[1], out id))
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(uid, id));
                    if (zdo != null)
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Raises a freshly spawned creature out of the ground. Begin sinks it and stores, then
    /// switches off, its colliders, Character, BaseAI and physics. Update eases it up, then
    /// restores those saved states, wakes and alerts it, and removes itself.
    /// </summary>
    internal sealed class Emerge : MonoBehaviour
    {
        private Vector3 top;
        private float depth;
        private float seconds = 3.5f;
        private float passed;
        private Collider[] colliders;
        private bool[] wasOn;
        private Behaviour[] switched;
        private bool[] switchedWas;
        private Rigidbody body;
        private bool bodyWasKinematic;
        internal bool Bones;
        private float nextRattle;

        internal void Begin(Vector3 spot, float below, float climbSeconds)
        {
            top = spot;
            depth = below;
            // The 0.3 s floor keeps the division in Update away from zero.
            seconds = Mathf.Max(0.3f, climbSeconds);
            if (Bones)
            {
                Fx.Play("sfx_skeleton_alerted", spot, Quaternion.identity, 4f);
                Fx.Play("sfx_bonepile_destroyed", spot, Quaternion.identity, 3f);
            }
            body = GetComponent<Rigidbody>();
            if (body != null)
            {
                bodyWasKinematic = body.isKinematic;
                body.isKinematic = true;
            }
            colliders = GetComponentsInChildren<Collider>(true);
            // wasOn and switchedWas stay index-aligned with their arrays, so Update can restore
            // each exact prior state.
            wasOn = new bool[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
            {
                wasOn[i] = colliders[i].enabled;
                colliders[i].enabled = false;
            }
            List<Behaviour> list = new List<Behaviour>();
            Character character = GetComponent<Character>();
            if (character != null)
            {
                list.Add(character);
            }
            BaseAI ai = GetComponent<BaseAI>();
            if (ai != null)
            {
                list.Add(ai);
            }
            switched = list.ToArray();
            switchedWas = new bool[switched.Length];
            for (int j = 0; j < switched.Length; j++)
            {
                switchedWas[j] = switched[j].enabled;
                switched[j].enabled = false;
            }
            base.transform.position = top + Vector3.down * depth;
        }

        private void Update()
        {
            passed += Time.deltaTime;
            // Bone rattles play only while rising, every 0.25 to 0.5 s, with an extra sound half
            // the time.
            if (Bones && passed >= nextRattle && passed < seconds)
            {
                nextRattle = passed + UnityEngine.Random.Range(0.25f, 0.5f);
                Fx.Play("sfx_bones_pick", base.transform.position + Vector3.up * 0.4f, Quaternion.identity, 2f);
                if (UnityEngine.Random.value < 0.5f)
                {
                    Fx.Play("sfx_skeleton_attack", base.transform.position + Vector3.up * 0.4f, Quaternion.identity, 3f, 0.7f);
                }
            }
            float done = Mathf.Clamp01(passed / seconds);
            // Smoothstep easing: the rise starts slowly and stops gently. At half the time, eased =
            // 0.5.
            float eased = done * done * (3f - 2f * done);
            base.transform.position = top + Vector3.down * depth * (1f - eased);
            if (done < 1f)
            {
                return;
            }
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = wasOn[i];
                }
            }
            for (int j = 0; j < switched.Length; j++)
            {
                if (switched[j] != null)
                {
                    switched[j].enabled = switchedWas[j];
                }
            }
            if (body != null)
            {
                body.isKinematic = bodyWasKinematic;
            }
            BaseAI ai = GetComponent<BaseAI>();
            if (ai != null)
            {
                MonsterAI monsterAI = ai as MonsterAI;
                // A sleeping MonsterAI is woken through its non-public Wakeup method before it is
                // alerted and set to hunt.
                if (monsterAI != null && monsterAI.IsSleeping())
                {
                    MethodInfo method = AccessTools.Method(typeof(MonsterAI), "Wakeup", null, null);
                    if (method != null)
                    {
                        method.Invoke(monsterAI, null);
                    }
                }
                ai.Alert();
                ai.SetHuntPlayer(true);
            }
            UnityEngine.Object.Destroy(this);
        }
    }

    /// <summary>
    /// Shrinks a creature's view and hearing to 3 m and its alert range to 0. This lasts until the
    /// local player comes within Wake metres or the creature loses more than half a point of
    /// health. Destroying the component puts the saved ranges back.
    /// </summary>
    public sealed class CalmUntilNear : MonoBehaviour
    {
        internal float Wake = 11f;
        private BaseAI ai;
        private Character character;
        private float view;
        private float hear;
        private float alert;

        private void Start()
        {
            ai = GetComponent<BaseAI>();
            character = GetComponent<Character>();
            // Without a BaseAI there is nothing to calm; OnDestroy then sees ai as null and
            // returns.
            if (ai == null)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            view = ai.m_viewRange;
            hear = ai.m_hearRange;
            MonsterAI monsterAI = ai as MonsterAI;
            if (monsterAI != null)
            {
                alert = monsterAI.m_alertRange;
            }
            ai.m_viewRange = 3f;
            ai.m_hearRange = 3f;
            if (monsterAI != null)
            {
                monsterAI.m_alertRange = 0f;
            }
        }

        private void Update()
        {
            Player localPlayer = Player.m_localPlayer;
            // Compared squared: with Wake 11, any distance under 11 m wakes the creature.
            bool near = localPlayer != null && (localPlayer.transform.position - base.transform.position).sqrMagnitude < Wake * Wake;
            bool hurt = character != null && character.GetHealth() < character.GetMaxHealth() - 0.5f;
            if (!near && !hurt)
            {
                return;
            }
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            if (ai == null)
            {
                return;
            }
            ai.m_viewRange = view;
            ai.m_hearRange = hear;
            MonsterAI monsterAI = ai as MonsterAI;
            if (monsterAI != null)
            {
                monsterAI.m_alertRange = alert;
            }
        }
    }
}
