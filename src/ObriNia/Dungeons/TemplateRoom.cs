/*
 * Drives live dungeon rooms and their effects. Each TemplateRoom registers itself in a static list
 * when it wakes and rebuilds whenever its ZDO template name, the blueprint revision or its state
 * epoch changes. After a build, the owner instantiates the room's queued spawn requests and
 * records their ZDO ids in room state, so DestroyContent and ResetRoom can later remove them.
 * Chests are filled from a pipe-separated loot string of fixed items and token rolls. A Harmony
 * postfix adds the ZDOs of registered rooms near the reference position to the reference sector's
 * object list. A separate component circles coloured flames and a colour-shifting point light
 * around a flagged rune key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Flames circling a rune key, one per colour (red, violet, blue), with a point light that shifts
    /// between those colours.
    /// </summary>
    public sealed class RuneKeyEffects : MonoBehaviour
    {
        /// <summary>
        /// ZDO int key. Start keeps this component only when the value is exactly 1.
        /// </summary>
        internal const string Flag = "td_runekey";

        /// <summary>
        /// One palette per flame, each read as core, mid and outer colour for the Ramp stops at 0,
        /// 0.18 and 1. The mid colour [1] also tints the lamp. The palette count sets both the
        /// number of flames and the length of the light's colour cycle.
        /// </summary>
        private static readonly Color[][] Flames = {
            new[] { new Color(1f, 0.85f, 0.6f), new Color(1f, 0.18f, 0.08f), new Color(0.55f, 0.02f, 0.02f) },
            new[] { new Color(0.95f, 0.8f, 1f), new Color(0.7f, 0.2f, 1f), new Color(0.3f, 0.02f, 0.65f) },
            new[] { new Color(0.85f, 0.95f, 1f), new Color(0.2f, 0.45f, 1f), new Color(0f, 0.15f, 0.85f) } };

        /// <summary>
        /// One anchor per palette. Place sets their world positions every frame, and OnDestroy
        /// destroys them explicitly.
        /// </summary>
        private readonly List<Transform> anchors = new List<Transform>();
        private Light lamp;
        private Vector3 centre;
        /// <summary>
        /// Used as is when the key has no MeshRenderer.
        /// </summary>
        private float radius = 0.2f;

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only this component is removed; the key object itself stays.
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(Flag, 0) != 1) { Destroy(this); return; }

            // The key is picked up automatically.
            ItemDrop drop = GetComponent<ItemDrop>();
            if (drop != null) drop.m_autoPickup = true;

            // The flames circle the combined bounds of the model.
            MeshRenderer[] meshes = GetComponentsInChildren<MeshRenderer>(true);
            if (meshes.Length > 0)
            {
                Bounds b = meshes[0].bounds;
                foreach (MeshRenderer m in meshes) b.Encapsulate(m.bounds);
                // The centre is kept in local space so it follows the key when the key moves or
                // rotates.
                centre = transform.InverseTransformPoint(b.center);
                // The radius is the largest half-extent plus 0.04, with a floor of 0.12. Extents
                // (0.05, 0.3, 0.1) give 0.34; extents of 0.02 give 0.06, which is raised to 0.12.
                radius = Mathf.Max(0.12f, Mathf.Max(b.extents.x, b.extents.y, b.extents.z) + 0.04f);
            }

            foreach (Color[] palette in Flames)
            {
                Transform anchor = new GameObject("TD key flame").transform;
                // If Layer returns null the anchor is still added, so Place still moves it and
                // OnDestroy still removes it.
                ParticleSystem ps = HandFlames.Layer("fx_fenring_frost_hand", "flameball_flipbook_gradient", anchor);
                if (ps != null)
                    HandFlames.Setup(ps, 0.2f, 0.4f, 0.65f, 24f, 0.03f, 0.35f, true,
                        HandFlames.Ramp(0f, palette[0], 0.9f, 0.18f, palette[1], 0.8f, 1f, palette[2], 0f), 0f, 0.1f, 0.3f,
                        new AnimationCurve(new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.15f)));
                anchors.Add(anchor);
            }

            lamp = new GameObject("TD key light").AddComponent<Light>();
            // The light is parented to the key with its local position kept, so it sits at the
            // model centre and follows the key.
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = centre;
            lamp.type = LightType.Point;
            lamp.range = 7f;
            lamp.intensity = 1.5f;
            lamp.shadows = LightShadows.None;
            // Places the flames once so they are already in position before the first LateUpdate.
            Place();
        }

        private void Place()
        {
            float t = Time.time;
            Vector3 at = transform.TransformPoint(centre);
            for (int i = 0; i < anchors.Count; i++)
            {
                // All anchors spin together at 2.2 rad/s and are spread evenly around the circle;
                // with three anchors they sit 2π/3 apart.
                float a = t * 2.2f + i * Mathf.PI * 2f / anchors.Count;
                // Each anchor moves on a horizontal circle of the given radius. It also bobs
                // vertically by 0.35 × radius, and its index shifts the bob's phase.
                anchors[i].position = at + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a * 1.3f + i) * radius * 0.35f,
                    Mathf.Sin(a) * radius);
            }
        }

        private void LateUpdate()
        {
            // Anchors are empty when Start removed the component early. LateUpdate can still run
            // in that frame, and lamp is then null.
            if (anchors.Count == 0) return;
            Place();
            float cycle = Time.time * 0.5f;
            // The cycle advances 0.5 per second, so each colour blend takes two seconds. At
            // Time.time 3, cycle is 1.5 and first is 1 (violet).
            int first = Mathf.FloorToInt(cycle) % Flames.Length;
            // Continuing the example, the lamp blends violet toward blue by SmoothStep(0.5) = 0.5.
            // After the last palette the index wraps back to the first.
            lamp.color = Color.Lerp(Flames[first][1], Flames[(first + 1) % Flames.Length][1], Mathf.SmoothStep(0f, 1f, cycle - Mathf.Floor(cycle)));
            // Flickers between 1.35 and 1.65.
            lamp.intensity = 1.5f + 0.15f * Mathf.Sin(Time.time * 5f);
        }

        private void OnDestroy()
        {
            foreach (Transform anchor in anchors) if (anchor != null) Destroy(anchor.gameObject);
        }
    }

    /// <summary>A live copy of a dungeon template. Awake adds it to the registry the moment it exists.</summary>
    public sealed partial class TemplateRoom : MonoBehaviour
    {
        internal const string PrefabName = "itdung_room";

        /// <summary>
        /// Static registry read by Nearest and KeepRoomsAlive. Entries may be destroyed Unity
        /// objects, so readers check them for null.
        /// </summary>
        internal static readonly List<TemplateRoom> All = new List<TemplateRoom>();

        private ZNetView view;
        private GameObject made;
        /// <summary>
        /// The key of the last build attempt. It starts empty, so the first Update with a valid
        /// view always builds.
        /// </summary>
        private string built = "";
        internal RoomState State;
        /// <summary>
        /// Position and Rotation are local to the room. Health above 0 overrides the object's
        /// health. Lazy stores the loot string instead of filling the chest. A GateId records the
        /// door's ZDO id in state.
        /// </summary>
        private sealed class SpawnRequest
        {
            internal string Prefab, Loot = "";
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Health;
            internal bool Locked, Lazy, Trap;
            internal float Scale = 1f;
            internal string GateId = "";
            internal string Key = "";
        }

        private readonly List<SpawnRequest> spawns = new List<SpawnRequest>();
        /// <summary>
        /// Only an owner's Update consumes this flag; on other peers it stays set until ownership
        /// arrives.
        /// </summary>
        private bool spawnPending;
        /// <summary>
        /// Stays -1 until the first build attempt, and is set even when Build throws.
        /// </summary>
        internal float BuiltAt = -1f;
        /// <summary>
        /// One-shot callback. Arrive clears it before invoking it.
        /// </summary>
        internal Action OnBuilt;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            // State is created here, before any Update, so instance methods can use it without a
            // null check once Awake has run.
            State = new RoomState(view);
            All.Add(this);
        }

        /// <summary>The template this room was built from, whether it was spawned here or streamed to us.</summary>
        internal string TemplateName
        {
            get { return (view != null && view.IsValid()) ? view.GetZDO().GetString("tdr_name", "") : ""; }
        }

        internal static string LastReport = "";

        internal static int LastMissing;

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Roll once against the chance and hold the answer in state, so later checks give the same result.
        /// </summary>
        private float DecideAtEntry(string id, float chance)
        {
            // A certain chance needs no roll, and nothing is stored for it.
            if (chance >= 1f) return 1f;
            string key = State.K(id, "roll");
            int roll = State.GetInt(key, 0);
            // 0 means not rolled yet, 1 passed and 2 failed. Storing the result makes every later
            // call, on any peer reading this state, agree. For example, chance 0.3 and a value of
            // 0.7 store 2 and return 0.
            if (roll == 0) { roll = UnityEngine.Random.value <= chance ? 1 : 2; State.Set(key, roll); }
            return roll == 1 ? 1f : 0f;
        }

        /// <summary>The room's own ZDO, or null while the view is not valid.</summary>
        internal ZDO RootZdo { get { return (view != null && view.IsValid()) ? view.GetZDO() : null; } }

        /// <summary>Nearest live room closer than the given distance.</summary>
        internal static TemplateRoom Nearest(Vector3 from, float within)
        {
            TemplateRoom best = null;
            // Starting at the limit means only rooms strictly closer than it qualify; the method
            // returns null when none do.
            float bestD = within;
            foreach (TemplateRoom room in All)
            {
                if (room == null) continue;
                float d = Vector3.Distance(room.transform.position, from);
                if (d < bestD) { bestD = d; best = room; }
            }
            return best;
        }

        private void Update()
        {
            if (view == null || !view.IsValid()) return;
            string want = view.GetZDO().GetString("tdr_name", "");
            // A change in any part forces a rebuild. For example, "crypt#4#0" becomes "crypt#4#1"
            // when the epoch rises.
            string key = want + "#" + Blueprints.Revision + "#" + State.Epoch;
            if (key != built)
            {
                // The key is stored before building, so a Build that throws is not retried every
                // frame, only when the key changes again.
                built = key;
                try { Build(want); }
                catch (Exception e) { Host.Log.LogError("IT dung room " + want + ": " + e); }
                BuiltAt = Time.time;
                // The callback only runs if one was set before this build.
                if (OnBuilt != null) StartCoroutine(Arrive());
            }
            // Only the owning peer places content, so one peer instantiates it.
            if (spawnPending && view.IsOwner()) { spawnPending = false; SpawnContent(); }
        }

        /// <summary>
        /// Waits a frame and a short delay, syncs the physics transforms, then calls OnBuilt once.
        /// </summary>
        private IEnumerator Arrive()
        {
            // Waits one frame and then 0.6 s after the build.
            yield return null;
            yield return new WaitForSeconds(0.6f);
            // Syncs transforms so physics queries in the callback see the rebuilt room.
            Physics.SyncTransforms();
            // The field is cleared before invoking, so a callback that assigns a new OnBuilt keeps
            // it for the next build instead of losing it.
            Action cb = OnBuilt;
            OnBuilt = null;
            if (cb != null) cb.Invoke();
        }

        /// <summary>
        /// Places the room's real objects once; the spawned flag keeps a later visit from placing them again.
        /// </summary>
        private void SpawnContent()
        {
            string spawnedKey = State.K("room", "spawned");
            // The flag lives in room state and is set before instantiating, so a failure partway
            // through does not place objects twice. With no requests the flag is left unset, so a
            // later spawn can still run.
            if (State.GetInt(spawnedKey, 0) == 1 || spawns.Count == 0) return;
            State.Set(spawnedKey, 1);
            ZNetScene scene = ZNetScene.instance;
            List<string> ids = new List<string>();
            foreach (SpawnRequest s in spawns)
            {
                GameObject prefab = scene != null ? scene.GetPrefab(s.Prefab) : null;
                if (prefab == null) { Host.Log.LogWarning("IT dung room: no prefab " + s.Prefab + " to place."); continue; }
                // The prefab starts armed only for this instantiate; the copy is then triggered by players.
                Trap trap = s.Trap ? prefab.GetComponent<Trap>() : null;
                // This changes the shared prefab; it is reset right after Instantiate so other
                // instantiations of the prefab are unaffected.
                if (trap != null) trap.m_startsArmed = true;
                // Room-local position and rotation are converted to world space.
                GameObject go = UnityEngine.Object.Instantiate(prefab, transform.TransformPoint(s.Position), transform.rotation * s.Rotation);
                if (trap != null)
                {
                    trap.m_startsArmed = false;
                    Trap armed = go.GetComponent<Trap>();
                    if (armed != null) armed.m_triggeredByPlayers = true;
                }
                ZNetView nv = go.GetComponent<ZNetView>();
                // Objects without a valid view are not recorded in the ids and get no health,
                // scale, loot or gate data.
                if (nv == null || !nv.IsValid()) continue;
                if (s.Health > 0)
                {
                    nv.GetZDO().Set(ZDOVars.s_health, s.Health);
                    WearNTear wnt = go.GetComponent<WearNTear>();
                    if (wnt != null) { wnt.m_noSupportWear = false; wnt.m_noRoofWear = false; }
                }
                if (!Mathf.Approximately(s.Scale, 1f))
                {
                    go.transform.localScale = Vector3.one * s.Scale;
                    // Both the transform and the view are scaled so the scale is carried by the
                    // network view as well.
                    nv.SetLocalScale(Vector3.one * s.Scale);
                }
                if (s.Loot.Length > 0 && s.Lazy)
                {
                    // Store the loot on the object for a later fill.
                    nv.GetZDO().Set("td_loot", s.Loot);
                }
                else if (s.Loot.Length > 0)
                {
                    FillChest(go.GetComponentInChildren<Container>(), s.Loot);
                }
                if (s.GateId.Length > 0)
                {
                    // Write the lock state before anyone touches the door.
                    ZDO zdo = nv.GetZDO();
                    // These keys are only written for locked or keyed gates; other doors keep
                    // their own defaults.
                    if (s.Locked || s.Key.Length > 0) { zdo.Set("itd_locked", s.Locked); zdo.Set("itd_key", s.Key); }
                    Host.Log.LogInfo("IT dung gate " + s.GateId + " made at " + go.transform.position
                        + (s.Locked ? " (locked)" : "") + (s.Key.Length > 0 ? " (key " + s.Key + ")" : ""));
                    // Remember the door's ZDO id under its gate id.
                    State.Set(State.K(s.GateId, "gate"), zdo.m_uid.UserID + ":" + zdo.m_uid.ID);
                }
                ZDOID u = nv.GetZDO().m_uid;
                // Ids use the "user:id" form joined by commas, which DestroyContent parses back.
                ids.Add(u.UserID + ":" + u.ID);
            }
            State.Set(State.K("room", "ids"), string.Join(",", ids.ToArray()));
            Host.Log.LogInfo("IT dung room: " + ids.Count + " real object(s) made.");
        }

        /// <summary>Fill a chest from template loot: Prefab:amount pairs joined with |.</summary>
        internal static void FillChest(Container chest, string loot)
        {
            if (chest == null || ObjectDB.instance == null) { Host.Log.LogWarning("IT dung room: no chest to fill."); return; }
            Inventory inv = chest.GetInventory();
            // Existing contents are cleared, so a refill replaces them rather than adding to them.
            inv.RemoveAll();
            foreach (string spec in loot.Split('|'))
            {
                string[] kv = spec.Trim().Split(':');
                // Entries without a colon, such as a bare "Wood", are skipped.
                if (kv.Length < 2) continue;
                // amount is N or A-B; anything else skips the entry
                int count; int lo, hi;
                string[] span = kv[1].Split('-');
                // For "A-B" the bounds are inclusive because the integer Random.Range excludes its
                // upper bound; "2-5" gives 2 to 5. A reversed "5-2" falls through to the plain
                // parse, fails and is skipped.
                if (span.Length == 2 && int.TryParse(span[0], out lo) && int.TryParse(span[1], out hi) && lo >= 1 && hi >= lo) count = UnityEngine.Random.Range(lo, hi + 1);
                else if (!int.TryParse(kv[1], out count) || count < 1) continue;
                // Token rolls instead of a name: `@mix` splits the count between two pools, `@any` draws
                // from one pool and `@scroll` draws contract scrolls, each without repeats.
                if (kv[0] == "@mix" && kv.Length > 3)
                {
                    List<string> pool = new List<string>(), outPool = new List<string>();
                    // Ids unknown to ObjectDB are dropped from both pools, which are the third and
                    // fourth colon fields.
                    foreach (string id in kv[2].Split('/')) if (id.Length > 0 && ObjectDB.instance.GetItemPrefab(id) != null) pool.Add(id);
                    foreach (string id in kv[3].Split('/')) if (id.Length > 0 && ObjectDB.instance.GetItemPrefab(id) != null) outPool.Add(id);
                    // With a count of 2 or more, the first pool gets 1 to count-1 draws; with a
                    // count of 1 a coin flip decides. A count of 4 gives 1–3 from the first pool
                    // and the rest from the second.
                    int insideSlots = count == 1 ? (UnityEngine.Random.value < 0.5f ? 1 : 0) : UnityEngine.Random.Range(1, count);
                    for (int side = 0; side < 2; side++)
                    {
                        List<string> p = side == 0 ? pool : outPool;
                        int n = side == 0 ? insideSlots : count - insideSlots;
                        // Draws stop when a pool runs dry, so a small pool yields fewer items.
                        for (int i = 0; i < n && p.Count > 0; i++)
                        {
                            int pick = UnityEngine.Random.Range(0, p.Count);
                            inv.AddItem(p[pick], 1, 1, 0, 0L, "", false, false); p.RemoveAt(pick);
                        }
                    }
                    continue;
                }
                if (kv[0] == "@any")
                {
                    List<string> pool = new List<string>();
                    if (kv.Length > 2) foreach (string id in kv[2].Split('/')) if (id.Length > 0 && ObjectDB.instance.GetItemPrefab(id) != null) pool.Add(id);
                    if (pool.Count == 0) Host.Log.LogWarning("IT dung room: none of the items in " + spec + " is in the game.");
                    // A count above the pool size yields each pooled item once.
                    for (int i = 0; i < count && pool.Count > 0; i++)
                    {
                        int pick = UnityEngine.Random.Range(0, pool.Count);
                        inv.AddItem(pool[pick], 1, 1, 0, 0L, "", false, false); pool.RemoveAt(pick);
                    }
                    continue;
                }
                if (kv[0] == "@scroll")
                {
                    List<string> scrolls = new List<string>();
                    // The pool is every item whose name has this prefix.
                    foreach (GameObject prefab in ObjectDB.instance.m_items)
                        if (prefab != null && prefab.name.StartsWith("ImmersiveTrader_ContractScroll_", StringComparison.Ordinal))
                            scrolls.Add(prefab.name);
                    for (int i = 0; i < count && scrolls.Count > 0; i++)
                    {
                        int pick = UnityEngine.Random.Range(0, scrolls.Count);
                        inv.AddItem(scrolls[pick], 1, 1, 0, 0L, "", false, false); scrolls.RemoveAt(pick);
                    }
                    continue;
                }
                if (ObjectDB.instance.GetItemPrefab(kv[0]) == null) { Host.Log.LogWarning("IT dung room: no item " + kv[0] + " for the chest."); continue; }
                ItemDrop id2 = ObjectDB.instance.GetItemPrefab(kv[0]).GetComponent<ItemDrop>();
                // The stack size is at least 1, so the loop below always ends.
                int stackMax = id2 != null ? Mathf.Max(1, id2.m_itemData.m_shared.m_maxStackSize) : 1;
                // Splits the count into full stacks. A count of 120 with a stack size of 50 adds
                // 50, 50 and 20.
                while (count > 0)
                {
                    inv.AddItem(kv[0], Mathf.Min(stackMax, count), 1, 0, 0L, "", false, false);
                    count -= stackMax;
                }
            }
        }

        /// <summary>Destroy what the room made, through ZDOMan, and forget it.</summary>
        internal void DestroyContent()
        {
            if (State == null || !State.Valid || ZDOMan.instance == null) return;
            string key = State.K("room", "ids");
            string ids = State.GetString(key, "");
            int gone = 0;
            foreach (string part in ids.Split(','))
            {
                string[] pair = part.Split(':');
                long user; uint id;
                // Malformed parts are skipped, including the single empty part that an empty list
                // yields.
                if (pair.Length != 2 || !long.TryParse(pair[0], out user) || !uint.TryParse(pair[1], out id)) continue;
                ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                if (zdo == null) continue;
                // Ownership moves to this session first, since the object may have been made by
                // another peer.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                gone++;
            }
            // Clearing the list makes a second call remove nothing.
            State.Set(key, "");
            if (gone > 0) Host.Log.LogInfo("IT dung room: removed " + gone + " real object(s).");
        }

        /// <summary>Fresh again: mobs and real objects removed, state cleared so the next build starts empty.</summary>
        internal void ResetRoom()
        {
            // Inactive children are included so hidden groups also lose their mobs.
            foreach (MobGroup group in GetComponentsInChildren<MobGroup>(true)) group.DestroyMobs();
            DestroyContent();
            // Clearing the spawned flag lets SpawnContent place the content again.
            State.Set(State.K("room", "spawned"), 0);
            State.Reset();
        }

        private void AddLeverSparks(Transform root, Vector3 position, string id, float every, Func<bool> waiting)
        {
            // The spark object sits under the given root. Its state flag key is "id/nosparks", its
            // interval is at least 0.5 s, and waiting decides when it is active.
            LeverSparks spark = new GameObject("LeverSparks_" + id).AddComponent<LeverSparks>();
            spark.transform.SetParent(root, false);
            spark.transform.localPosition = position;
            spark.State = State; spark.Flag = State.K(id, "nosparks");
            spark.Every = Mathf.Max(0.5f, every); spark.Active = waiting;
        }

        /// <summary>Creates a mover under the root and registers it by its id.</summary>
        private Mover NewMover(Transform root, Dictionary<string, Mover> movers, string id, Vector3 offset, float seconds)
        {
            GameObject go = new GameObject("Group_" + id);
            go.transform.SetParent(root, false);
            Mover m = go.AddComponent<Mover>();
            m.Id = id; m.Offset = offset; m.Seconds = seconds; m.State = State;
            // A mover with the same id replaces the earlier one in the dictionary.
            movers[id] = m;
            return m;
        }

        /// <summary>
        /// Returns null for an empty list; on a tie the first volume wins.
        /// </summary>
        private static FloodVolume Nearest(List<FloodVolume> waters, Vector3 from)
        {
            FloodVolume best = null; float bestD = float.MaxValue;
            foreach (FloodVolume w in waters) { float d = Vector3.Distance(w.transform.position, from); if (d < bestD) { bestD = d; best = w; } }
            return best;
        }
    }

    /// <summary>
    /// Adds the template rooms within 500 m of the reference position to the objects of the reference
    /// sector, so they keep being simulated.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "FindSectorObjects",
        new[] { typeof(Vector2s), typeof(SimulationDistance), typeof(List<ZDO>), typeof(List<ZDO>) })]
    internal static class KeepRoomsAlive
    {
        private static void Postfix(Vector2s sector, List<ZDO> sectorObjects)
        {
            // Any exception is swallowed, leaving the list that the original method built.
            try
            {
                if (sectorObjects == null || TemplateRoom.All.Count == 0 || ZNet.instance == null) return;
                Vector3 reference = ZNet.instance.GetReferencePosition();
                Vector2s mine = ZoneSystem.GetZone(reference);
                // Only the search for the reference position's own sector is extended, so the
                // rooms are added once per search rather than for every sector.
                if (mine.x != sector.x || mine.y != sector.y) return;
                foreach (TemplateRoom room in TemplateRoom.All)
                {
                    // Rooms farther than 500 m from the reference position are left out.
                    if (room == null || Vector3.Distance(room.transform.position, reference) > 500f) continue;
                    ZDO zdo = room.RootZdo;
                    // The Contains check keeps a room's ZDO from being listed twice.
                    if (zdo != null && !sectorObjects.Contains(zdo)) sectorObjects.Add(zdo);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
