using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A room built from a saved template under a networked prefab; its props, marks and
    /// real content are made at runtime.
    /// </summary>
    public sealed partial class TemplateRoom : MonoBehaviour
    {
#if ITD_TWIN // TemplateRoom apart from Build: the ObriNia.Dungeons partial holds it
        internal const string PrefabName = "itdung_room";

        internal static readonly List<TemplateRoom> All = new List<TemplateRoom>();
        internal static string LastReport = "";

        private ZNetView view;
        private sealed class SpawnRequest
        {
            internal string Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal float Health;
            internal bool Locked;
            internal bool Lazy;
            internal bool Trap;
            internal float Scale = 1f;
            internal string Loot = "";
            internal string GateId = "";
            internal string Key = "";
        }

        private GameObject made;
        private string built = "";
        internal RoomState State;

        /// <summary>The content this room can make.</summary>
        private readonly List<SpawnRequest> spawns = new List<SpawnRequest>();
        private bool spawnPending;
        internal float BuiltAt = -1f;
        internal Action OnBuilt;

        /// <summary>Prefabs the game does not have, from the last build; 0 means the template arrived whole.</summary>
        internal static int LastMissing;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            State = new RoomState(view);
            All.Add(this);
        }

        internal string TemplateName
        {
            get
            {
                return view != null && view.IsValid() ? view.GetZDO().GetString("tdr_name", "") : "";
            }
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>The chance, decided once per save and level; 1 means these enemies come with this run.</summary>
        private float DecideAtEntry(string id, float chance)
        {
            if (chance >= 1f)
            {
                return 1f;
            }
            string key = State.K(id, "roll");
            int roll = State.GetInt(key, 0);
            if (roll == 0)
            {
                roll = UnityEngine.Random.value <= chance ? 1 : 2;
                State.Set(key, roll);
            }
            return roll == 1 ? 1f : 0f;
        }

        /// <summary>The record that saves the room's content.</summary>
        internal ZDO RootZdo
        {
            get
            {
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        private void Update()
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            string template = view.GetZDO().GetString("tdr_name", "");
            // The build key joins template name, blueprint revision and state epoch; a change to
            // any of them rebuilds the room once, on the next frame.
            string wanted = template + "#" + Blueprints.Revision + "#" + State.Epoch;
            if (wanted != built)
            {
                // Set before building so a Build that throws is not retried every frame; the same
                // key only rebuilds after the name, revision or epoch changes.
                built = wanted;
                try
                {
                    Build(template);
                }
                catch (Exception e)
                {
                    Host.Log.LogError("IT dung room " + template + ": " + e);
                }
                // Stamped even when Build failed, so whatever reads BuiltAt sees the attempt time
                // either way.
                BuiltAt = Time.time;
                if (OnBuilt != null)
                {
                    StartCoroutine(Arrive());
                }
            }
            // Only the owner makes real content, so two clients never both spawn networked copies;
            // a non-owner keeps the pending flag until it becomes owner.
            if (spawnPending && view.IsOwner())
            {
                spawnPending = false;
                SpawnContent();
            }
        }

        private IEnumerator Arrive()
        {
            // give the new colliders a frame to be registered before asking the room about placement
            yield return null;
            // The wait lets props and colliders settle before the callback asks about placement;
            // SyncTransforms pushes moved transforms into physics first.
            yield return new WaitForSeconds(0.6f);
            Physics.SyncTransforms();
            // The callback is cleared before it runs, so it fires once per build, and a callback
            // set again inside it waits for the next build.
            Action done = OnBuilt;
            OnBuilt = null;
            if (done != null)
            {
                done();
            }
        }

        /// <summary>Make the design's real content (a ram, a crate, crushing walls) from data the room owns: once per save and level, on the room's owner; running again never duplicates.</summary>
        private void SpawnContent()
        {
            // The saved flag, not spawnPending, is what stops a second spawn: it lives in
            // networked state and survives rebuilds and owner changes.
            string flag = State.K("room", "spawned");
            if (State.GetInt(flag, 0) == 1 || spawns.Count == 0)
            {
                return;
            }
            // The flag is set before spawning, so an exception partway through leaves the room
            // marked spawned and never makes a second set.
            State.Set(flag, 1);
            ZNetScene scene = ZNetScene.instance;
            List<string> ids = new List<string>();
            foreach (SpawnRequest spawn in spawns)
            {
                GameObject prefab = scene != null ? scene.GetPrefab(spawn.Prefab) : null;
                if (prefab == null)
                {
                    Host.Log.LogWarning("IT dung room: no prefab " + spawn.Prefab + " to place.");
                    continue;
                }
                // Only the prefab's Trap is looked at here; the flag is flipped on the shared
                // prefab around Instantiate so the copy starts armed.
                Trap trap = spawn.Trap ? prefab.GetComponent<Trap>() : null;
                if (trap != null)
                {
                    trap.m_startsArmed = true; // the copy is made armed
                }
                GameObject made = UnityEngine.Object.Instantiate(prefab, transform.TransformPoint(spawn.Position), transform.rotation * spawn.Rotation);
                if (trap != null)
                {
                    // Restored right after Instantiate; skipping this would make every later copy
                    // of this prefab, anywhere in the game, start armed.
                    trap.m_startsArmed = false; // the prefab itself goes back as it was
                    Trap mine = made.GetComponent<Trap>();
                    if (mine != null)
                    {
                        mine.m_triggeredByPlayers = true;
                    }
                }
                ZNetView nv = made.GetComponent<ZNetView>();
                // Objects without a valid networked view are not recorded, so DestroyContent
                // cannot find them again.
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }
                // Health of 0 or less keeps the prefab's own health; a set health also turns back
                // on support and roof wear.
                if (spawn.Health > 0f)
                {
                    nv.GetZDO().Set(ZDOVars.s_health, spawn.Health);
                    WearNTear wnt = made.GetComponent<WearNTear>();
                    if (wnt != null)
                    {
                        wnt.m_noSupportWear = false;
                        wnt.m_noRoofWear = false;
                    }
                }
                if (!Mathf.Approximately(spawn.Scale, 1f))
                {
                    made.transform.localScale = Vector3.one * spawn.Scale;
                    nv.SetLocalScale(Vector3.one * spawn.Scale); // must reach the synced scale too, or it reverts once another client or a server reload reads it
                }
                // A lazy chest only stores the spec on its record; the fill happens wherever
                // td_loot is read, not here.
                if (spawn.Loot.Length > 0 && spawn.Lazy)
                {
                    nv.GetZDO().Set("td_loot", spawn.Loot);
                }
                else if (spawn.Loot.Length > 0)
                {
                    FillChest(made.GetComponentInChildren<Container>(), spawn.Loot);
                }
                if (spawn.GateId.Length > 0)
                {
                    ZDO gz = nv.GetZDO();
                    // The lock fields are written only when there is something to lock, so a plain
                    // gate keeps whatever the prefab starts with.
                    if (spawn.Locked || spawn.Key.Length > 0)
                    {
                        gz.Set("itd_locked", spawn.Locked);
                        gz.Set("itd_key", spawn.Key);
                    }
                    Host.Log.LogInfo("IT dung gate " + spawn.GateId + " made at " + made.transform.position + (spawn.Locked ? " (locked)" : "") + (spawn.Key.Length > 0 ? " (key " + spawn.Key + ")" : ""));
                    // The gate's id is stored as "user:id" under its gate id, the same form as the
                    // ids list below.
                    State.Set(State.K(spawn.GateId, "gate"), gz.m_uid.UserID + ":" + gz.m_uid.ID);
                }
                ZDOID id = nv.GetZDO().m_uid;
                ids.Add(id.UserID + ":" + id.ID);
            }
            // A comma list of "user:id" pairs, e.g. "123:45,123:46"; DestroyContent parses exactly
            // this form.
            State.Set(State.K("room", "ids"), string.Join(",", ids.ToArray()));
            Host.Log.LogInfo("IT dung room: " + ids.Count + " real object(s) made.");
        }

        /// <summary>Puts the loot spec (item:qty|item:qty) into a chest that is in the world.</summary>
        internal static void FillChest(Container chest, string loot)
        {
            if (chest == null || ObjectDB.instance == null)
            {
                Host.Log.LogWarning("IT dung room: no chest to fill.");
                return;
            }
            Inventory inv = chest.GetInventory();
            // The chest is emptied first, so filling twice replaces rather than adds.
            inv.RemoveAll();
            foreach (string pair in loot.Split('|'))
            {
                string[] kv = pair.Trim().Split(':');
                if (kv.Length < 2)
                {
                    continue;
                }
                int qty;
                if (!int.TryParse(kv[1], out qty) || qty < 1)
                {
                    continue;
                }
                if (kv[0] == "@mix" && kv.Length > 3)
                {
                    // a chest of A or of B: this run's count is decided once, here, and then only taken out
                    List<string> first = new List<string>();
                    List<string> second = new List<string>();
                    foreach (string item in kv[2].Split('/'))
                        if (item.Length > 0 && ObjectDB.instance.GetItemPrefab(item) != null)
                            first.Add(item);
                    foreach (string item in kv[3].Split('/'))
                        if (item.Length > 0 && ObjectDB.instance.GetItemPrefab(item) != null)
                            second.Add(item);
                    // Split of qty between the two pools: qty 1 gives 1 or 0 to the first pool by
                    // coin flip; qty 4 gives Range(1,4), so 1 to 3 to the first and the rest to
                    // the second, never all to one side.
                    int take = qty == 1 ? (UnityEngine.Random.value < 0.5f ? 1 : 0) : UnityEngine.Random.Range(1, qty);
                    for (int from = 0; from < 2; from++)
                    {
                        List<string> pool = from == 0 ? first : second;
                        int count = from == 0 ? take : qty - take;
                        // Each pool item is used at most once, so a pool shorter than its count
                        // gives fewer items.
                        for (int n = 0; n < count && pool.Count > 0; n++)
                        {
                            int i = UnityEngine.Random.Range(0, pool.Count);
                            inv.AddItem(pool[i], 1, 1, 0, 0, "", false, false);
                            pool.RemoveAt(i);
                        }
                    }
                    continue;
                }
                if (kv[0] == "@any")
                {
                    // items chosen by lot from those in the list that the game has
                    List<string> names = new List<string>();
                    if (kv.Length > 2)
                    {
                        foreach (string item in kv[2].Split('/'))
                            if (item.Length > 0 && ObjectDB.instance.GetItemPrefab(item) != null)
                                names.Add(item);
                    }
                    if (names.Count == 0)
                    {
                        Host.Log.LogWarning("IT dung room: none of the items in " + pair + " is in the game.");
                    }
                    // Drawn without repeats: qty above the number of known items yields only that
                    // many.
                    for (int n = 0; n < qty && names.Count > 0; n++)
                    {
                        int i = UnityEngine.Random.Range(0, names.Count);
                        inv.AddItem(names[i], 1, 1, 0, 0, "", false, false);
                        names.RemoveAt(i);
                    }
                    continue;
                }
                if (kv[0] == "@scroll")
                {
                    List<string> scrolls = new List<string>();
                    // Scrolls are found by name prefix among all items the game has, each picked
                    // at most once.
                    foreach (GameObject item in ObjectDB.instance.m_items)
                        if (item != null && item.name.StartsWith("ImmersiveTrader_ContractScroll_", StringComparison.Ordinal))
                            scrolls.Add(item.name);
                    for (int n = 0; n < qty && scrolls.Count > 0; n++)
                    {
                        int i = UnityEngine.Random.Range(0, scrolls.Count);
                        inv.AddItem(scrolls[i], 1, 1, 0, 0, "", false, false);
                        scrolls.RemoveAt(i);
                    }
                    continue;
                }
                if (ObjectDB.instance.GetItemPrefab(kv[0]) == null)
                {
                    Host.Log.LogWarning("IT dung room: no item " + kv[0] + " for the chest.");
                    continue;
                }
                ItemDrop id = ObjectDB.instance.GetItemPrefab(kv[0]).GetComponent<ItemDrop>();
                // Quantities above one stack are split: qty 120 with stack 50 adds 50, 50, then
                // 20.
                int stack = id != null ? Mathf.Max(1, id.m_itemData.m_shared.m_maxStackSize) : 1;
                while (qty > 0)
                {
                    inv.AddItem(kv[0], Mathf.Min(stack, qty), 1, 0, 0, "", false, false);
                    qty -= stack;
                }
            }
        }

        /// <summary>Removes the objects the room made, found again through the ids it saved.</summary>
        internal void DestroyContent()
        {
            if (State == null || !State.Valid || ZDOMan.instance == null)
            {
                return;
            }
            string key = State.K("room", "ids");
            string ids = State.GetString(key, "");
            int removed = 0;
            foreach (string entry in ids.Split(','))
            {
                string[] kv = entry.Split(':');
                long user;
                uint item;
                // Entries that are not two numbers, including the single empty entry of an empty
                // list, are skipped.
                if (kv.Length != 2 || !long.TryParse(kv[0], out user) || !uint.TryParse(kv[1], out item))
                {
                    continue;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, item));
                if (zdo == null)
                {
                    continue;
                }
                // The local session takes ownership before destroying, as only an owner's destroy
                // is expected to hold.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }
            // The list is cleared even if some ids were already gone, so a later call finds
            // nothing to remove.
            State.Set(key, "");
            if (removed > 0)
            {
                Host.Log.LogInfo("IT dung room: removed " + removed + " real object(s).");
            }
        }

        /// <summary>Un-claims the room: the enemies and content it made are gone, and its saved flags are reset.</summary>
        internal void ResetRoom()
        {
            foreach (MobGroup group in GetComponentsInChildren<MobGroup>(true))
            {
                // Mobs go first, then the spawned objects, then the spawned flag, so the next
                // owner Update can spawn a fresh set.
                group.DestroyMobs();
            }
            DestroyContent();
            State.Set(State.K("room", "spawned"), 0);
            State.Reset();
        }
#endif

        private void Build(string name)
        {
            // A rebuild throws away the previous template object and the spawn list; real
            // networked content is left alone.
            if (made != null)
            {
                Destroy(made);
            }
            made = null;
            spawns.Clear();
            RoomTemplateFile tpl = Blueprints.Find(name);
            if (tpl == null)
            {
                Host.Log.LogWarning("IT dung room: no template \"" + name + "\" in " + Blueprints.Folder);
                return;
            }
            made = new GameObject("Template_" + name);
            made.transform.SetParent(transform, false);
            Transform root = made.transform;
            int placed = 0;
            HashSet<string> missing = new HashSet<string>();

            Dictionary<string, Mover> movers = new Dictionary<string, Mover>();
            List<TemplateObject> marks = new List<TemplateObject>();
            // Movers are made in a first pass so any prop's grp, and any later mark, can find its
            // mover whatever the template order.
            foreach (TemplateObject obj in tpl.Objects)
            {
                if (!obj.Prefab.StartsWith("testdung_mark_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string m = obj.Prefab.Substring("testdung_mark_".Length);
                if (!string.Equals(m, "mover", StringComparison.OrdinalIgnoreCase)) { continue; }
                {
                    Dictionary<string, string> info = Info.Parse(obj.Info);
                    bool swings = info.ContainsKey("rot");
                    // Without rot the default rise is 4.2 up; with rot the default vertical offset
                    // is 0, as the mover turns instead.
                    Mover one = NewMover(root, movers, Info.Str(info, "id", "m" + movers.Count), new Vector3(Info.Num(info, "dx", 0f), Info.Num(info, "dy", swings ? 0f : 4.2f), Info.Num(info, "dz", 0f)), Info.Num(info, "t", 2.5f));
                    one.Turn = Info.Num(info, "rot", 0f);
                    one.Pivot = new Vector3(Info.Num(info, "px", obj.Position.x), 0f, Info.Num(info, "pz", obj.Position.z));
                    one.SoundName = Info.Str(info, "sfx", one.Turn != 0f ? "sfx_door_open" : one.SoundName);
                    one.Direction = Info.Num(info, "dir", 1f) < 0f ? -1 : 1;
                    one.BurstName = Info.Str(info, "burst", "");
                    one.BurstAt = obj.Position;
                    one.BurstAtEnd = Info.Str(info, "burst_end", "") == "1";
                }
            }
            // Set before the props are made, since Scenery reads it while placing them; only the
            // template named d_swamp turns it on.
            Scenery.RemoveJoints = string.Equals(name, "d_swamp", StringComparison.OrdinalIgnoreCase);
            foreach (TemplateObject obj in tpl.Objects)
            {
                if (obj.Prefab.StartsWith("testdung_mark_", StringComparison.OrdinalIgnoreCase))
                {
                    marks.Add(obj);
                    continue;
                }
                Transform parent = root;
                {
                    Dictionary<string, string> info = Info.Parse(obj.Info);
                    string group = Info.Str(info, "grp", "");
                    if (group.Length > 0)
                    {
                        Mover one;
                        if (!movers.TryGetValue(group, out one))
                        {
                            // A grp naming no mover mark gets a default one that rises 4.2 over
                            // 2.5 seconds.
                            one = NewMover(root, movers, group, Vector3.up * 4.2f, 2.5f);
                        }
                        parent = one.transform;
                    }

                    {
                        Dictionary<string, string> recipe = Info.Parse(obj.Info);
                        // nc=1 places the object as decor; otherwise it is placed as a prop.
                        GameObject spawned = Info.Str(recipe, "nc", "") == "1" ? Scenery.Decor(obj.Prefab, parent, obj.Position, obj.Rotation, obj.Scale) : Scenery.Prop(obj.Prefab, parent, obj.Position, obj.Rotation, obj.Scale);
                        if (spawned != null)
                        {
                            placed++;
                            if (Info.Str(recipe, "nofx", "") == "1") { Scenery.NoFx(spawned); }
                            if (Info.Str(recipe, "sway", "") == "1")
                            {
                                spawned.AddComponent<Sway>().Amplitude = Info.Num(recipe, "amp", 5f);
                            }
                            string read = Info.Str(recipe, "read", "");
                            if (read.Length > 0)
                            {
                                string title = Info.Str(recipe, "title", Host.T("Runestone"));
                                Use.On(spawned, Host.T(title), () => Host.T("Read"), delegate (Humanoid user)
                                {
                                    if (TextViewer.instance != null && user == Player.m_localPlayer)
                                    {
                                        TextViewer.instance.ShowText(TextViewer.Style.Rune, Host.T(title), Host.T(read), true);
                                    }
                                    return true;
                                }, null);
                            }
                            if (Info.Str(recipe, "solid", "") == "1" && spawned.GetComponentInChildren<Collider>() == null)
                            {
                                foreach (MeshFilter mf in spawned.GetComponentsInChildren<MeshFilter>())
                                {
                                    if (mf.sharedMesh != null)
                                    {
                                        mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
                                    }
                                }
                            }
                            foreach (string path in Info.Str(recipe, "drop", "").Split('|'))
                            {
                                Transform part = path.Length > 0 ? spawned.transform.Find(path) : null;
                                if (part != null)
                                {
                                    // Listed child paths are removed at once, so later checks on
                                    // this object already miss them.
                                    DestroyImmediate(part.gameObject);
                                }
                            }
                        }
                        else
                        {
                            missing.Add(obj.Prefab);
                        }
                    }
                }
            }
            List<FloodVolume> waters = new List<FloodVolume>();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // made while the marks are read, used after the room is complete
            Dictionary<string, TorchPuzzle> puzzles = new Dictionary<string, TorchPuzzle>();
            List<TemplateObject> tpSpots = new List<TemplateObject>();
            List<TemplateObject> levers = new List<TemplateObject>();
            Dictionary<string, TemplateObject[]> ropes = new Dictionary<string, TemplateObject[]>();
            Dictionary<string, TemplateObject[]> boulders = new Dictionary<string, TemplateObject[]>();
            Dictionary<string, TabletSet> tablets = new Dictionary<string, TabletSet>();

            foreach (TemplateObject obj in marks)
            {
                string key = obj.Prefab.Substring("testdung_mark_".Length).ToLowerInvariant();
                int seen;
                // seen is the count of this mark kind before this one, e.g. 0 for the first, so
                // default ids like mobs0 and tp1 are unique per kind.
                counts.TryGetValue(key, out seen);
                counts[key] = seen + 1;
                Dictionary<string, string> info = Info.Parse(obj.Info);
                switch (key)
                {
                    case "light":
                        {
                            GameObject go = new GameObject("Light");
                            go.transform.SetParent(root, false);
                            go.transform.localPosition = obj.Position;
                            Light lamp = go.AddComponent<Light>();
                            lamp.type = LightType.Point;
                            // Range scales with the mark's x scale, with a floor of 0.5: scale 2
                            // gives 24, scale 0.1 gives 6.
                            lamp.range = 12f * Mathf.Max(0.5f, obj.Scale.x);
                            lamp.intensity = Info.Num(info, "int", 1.2f);
                            lamp.color = new Color(1f, 0.78f, 0.55f);
                            lamp.shadows = LightShadows.None;
                            // col must be three invariant-culture numbers split by '|', else the
                            // warm default colour stays.
                            string[] rgb = Info.Str(info, "col", "").Split('|');
                            if (rgb.Length == 3)
                            {
                                float r;
                                float g;
                                float b;
                                if (float.TryParse(rgb[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
                                    float.TryParse(rgb[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
                                    float.TryParse(rgb[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                                {
                                    lamp.color = new Color(r, g, b);
                                }
                            }
                            break;
                        }
                    case "water":
                        {
                            GameObject go = new GameObject("Water" + waters.Count);
                            go.transform.SetParent(root, false);
                            go.transform.localPosition = obj.Position;
                            go.transform.localRotation = obj.Rotation;
                            FloodVolume fv = go.AddComponent<FloodVolume>();
                            // Water ids come from the order of water marks, w0, w1, ...;
                            // reordering the template changes which saved flood state each water
                            // reads.
                            fv.Id = "w" + waters.Count;
                            fv.Width = Mathf.Max(0.5f, obj.Scale.x);
                            fv.Height = Mathf.Max(0.5f, obj.Scale.y);
                            fv.Length = Mathf.Max(0.5f, obj.Scale.z);
                            fv.Origin = Vector3.zero;
                            waters.Add(fv);
                            if (info.ContainsKey("style"))
                            {
                                fv.DefaultStyle = info["style"];
                            }
                            float start = Info.Num(info, "start", -1f);
                            // Only the owner seeds the start level, and only if no target was
                            // saved yet, so a rebuild never resets water already moved.
                            if (start >= 0f && view.IsOwner() && view.GetZDO().GetFloat("tdf_" + fv.Id + "_to", -1f) < 0f)
                            {
                                ZDO z = view.GetZDO();
                                z.Set("tdf_" + fv.Id + "_from", Mathf.Clamp01(start));
                                z.Set("tdf_" + fv.Id + "_to", Mathf.Clamp01(start));
                                z.Set("tdf_" + fv.Id + "_t0", 0L);
                            }
                            break;
                        }
                    case "torch":
                        {
                            string puzzleId = Info.Str(info, "id", "torch");
                            TorchPuzzle puzzle;
                            if (!puzzles.TryGetValue(puzzleId, out puzzle))
                            {
                                puzzle = new GameObject("Torches_" + puzzleId).AddComponent<TorchPuzzle>();
                                puzzle.transform.SetParent(root, false);
                                puzzle.State = State;
                                puzzle.Id = puzzleId;
                                puzzle.Movers = movers;
                                puzzle.LeverInput = Info.Str(info, "lever", "") == "1";
                                puzzles[puzzleId] = puzzle;
                            }
                            if (info.ContainsKey("model")) { puzzle.Model = info["model"]; }
                            if (info.ContainsKey("sunk")) { puzzle.Sunk = Info.Num(info, "sunk", 1.2f); }
                            if (info.ContainsKey("seq")) { puzzle.Sequence = info["seq"]; }
                            if (info.ContainsKey("gate")) { puzzle.GateId = info["gate"]; }
                            // All torch marks with the same id feed one puzzle; later marks
                            // overwrite model, sunk, seq and gate.
                            puzzle.Add((int)Info.Num(info, "n", 1f), root, obj.Position, obj.Rotation);
                            break;
                        }
                    case "boulder":
                    case "boulder_stop":
                    case "trip":
                        {
                            string id = Info.Str(info, "id", "boulder");
                            TemplateObject[] both;
                            if (!boulders.TryGetValue(id, out both))
                            {
                                boulders[id] = both = new TemplateObject[3];
                            }
                            // Slots: 0 the boulder, 1 where it stops, 2 the trip plate; a missing
                            // slot gets a default below.
                            both[key == "boulder" ? 0 : key == "boulder_stop" ? 1 : 2] = obj;
                            break;
                        }
                    case "spikes":
                        {
                            SpikeZone zone = new GameObject("Spikes").AddComponent<SpikeZone>();
                            zone.transform.SetParent(root, false);
                            zone.Centre = obj.Position + new Vector3(0f, obj.Scale.y / 2f, 0f);
                            zone.Size = obj.Scale;
                            zone.Damage = Info.Num(info, "dmg", 30f);
                            break;
                        }
                    case "catapult":
                        {
                            CatapultRig rig = new GameObject("Catapult_" + Info.Str(info, "id", "c")).AddComponent<CatapultRig>();
                            rig.transform.SetParent(root, false);
                            rig.State = State;
                            rig.Id = Info.Str(info, "id", "c");
                            rig.Position = obj.Position;
                            rig.Rotation = obj.Rotation;
                            rig.Console = new Vector3(Info.Num(info, "cx", rig.Console.x), 0f, Info.Num(info, "cz", rig.Console.z));
                            rig.AutoTarget = Info.Str(info, "autotarget", "");
                            rig.ThreeLevers = Info.Str(info, "levers", "") == "3";
                            break;
                        }
                    case "target":
                        {
                            GameObject spot = new GameObject("Target_" + Info.Str(info, "id", "t"));
                            spot.transform.SetParent(root, false);
                            spot.transform.localPosition = obj.Position;
                            spot.transform.localRotation = obj.Rotation;
                            Scenery.Prop("piece_ArcheryTarget", spot.transform, Vector3.zero, Quaternion.identity, Vector3.one);
                            TargetZone zone = spot.AddComponent<TargetZone>();
                            zone.State = State;
                            zone.Id = Info.Str(info, "id", "t");
                            zone.MoverId = Info.Str(info, "mover", "");
                            zone.Movers = movers;
                            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
                            if (nonsolid >= 0) { spot.layer = nonsolid; }
                            BoxCollider box = spot.AddComponent<BoxCollider>();
                            box.isTrigger = true;
                            box.center = new Vector3(0f, 1f, 0f);
                            box.size = new Vector3(2.6f, 2.2f, 1.2f) * Info.Num(info, "scale", 1f);
                            break;
                        }
                    case "pile":
                        {
                            string item = Info.Str(info, "item", "Catapult_ammo");
                            GameObject pile = new GameObject("Pile");
                            pile.transform.SetParent(root, false);
                            pile.transform.localPosition = obj.Position;
                            pile.transform.localRotation = obj.Rotation;
                            Scenery.Decor("grausten_pile", pile.transform, Vector3.zero, Quaternion.identity, Vector3.one);
                            string label = Info.Str(info, "name", Host.T("stone ball"));
                            GameObject body = Scenery.Body("PileBody", pile.transform, new Vector3(0f, 0.6f, 0f), new Vector3(2.2f, 1.2f, 2.4f), "piece");
                            bool carry = Info.Str(info, "carry", "") == "1";
                            Use.On(body, Host.T("Pile"), () => Host.F("Take a {0}", label),
                                user =>
                                {
                                    if (carry)
                                    {
                                        return StoneCarry.Pick(user, item, label);
                                    }
                                    Inventory inv = user.GetInventory();
                                    if (inv.GetItem(item, -1, true) != null)
                                    {
                                        user.Message(MessageHud.MessageType.Center, Host.T("You already carry one."));
                                        return true;
                                    }
                                    ItemDrop.ItemData taken = inv.AddItem(item, 1, 1, 0, 0, "", false, false);
                                    user.Message(MessageHud.MessageType.Center, taken != null ? Host.F("You take a {0}.", label) : Host.T("Your inventory is full."));
                                    return true;
                                }, null);
                            break;
                        }
                    case "ballista":
                    case "rope":
                        {
                            string id = Info.Str(info, "id", "b");
                            TemplateObject[] both;
                            if (!ropes.TryGetValue(id, out both))
                            {
                                ropes[id] = both = new TemplateObject[2];
                            }
                            both[key == "ballista" ? 0 : 1] = obj;
                            break;
                        }
                    case "ram":
                        spawns.Add(new SpawnRequest { Prefab = "BatteringRam", Position = obj.Position, Rotation = obj.Rotation });
                        break;
                    case "wall":
                        spawns.Add(new SpawnRequest { Prefab = Info.Str(info, "prefab", "stone_wall_4x2"), Position = obj.Position, Rotation = obj.Rotation, Health = Info.Num(info, "hp", 60f), Scale = Info.Num(info, "sc", 1f) });
                        break;
                    case "item":
                        spawns.Add(new SpawnRequest { Prefab = Info.Str(info, "item", "Chain"), Position = obj.Position, Rotation = obj.Rotation });
                        break;
                    case "chest":
                        // A level-specific loot key, e.g. loot2 on level 2, wins over plain loot.
                        spawns.Add(new SpawnRequest { Prefab = Info.Str(info, "prefab", Host.ChestPrefab.Value), Position = obj.Position, Rotation = obj.Rotation, Loot = Info.Str(info, "loot" + State.Level, Info.Str(info, "loot", "")), Lazy = Info.Str(info, "lazy", "") == "1" });
                        break;
                    case "axe":
                        {
                            SwingingAxe axe = new GameObject("Axe").AddComponent<SwingingAxe>();
                            axe.transform.SetParent(root, false);
                            axe.transform.localPosition = obj.Position;
                            axe.transform.localRotation = obj.Rotation;
                            axe.Length = Info.Num(info, "len", axe.Length);
                            axe.Amplitude = Info.Num(info, "amp", axe.Amplitude);
                            axe.Period = Info.Num(info, "period", axe.Period);
                            axe.Phase = Info.Num(info, "phase", 0f);
                            axe.Damage = Info.Num(info, "dmg", axe.Damage) * Difficulty.TrapScale(State.Level); // traps hit harder on the later levels
                            break;
                        }
                    case "mobs":
                        {
                            MobGroup group = new GameObject("Mobs").AddComponent<MobGroup>();
                            group.transform.SetParent(root, false);
                            group.transform.localPosition = obj.Position;
                            group.State = State;
                            group.Id = Info.Str(info, "id", "mobs" + seen);
                            group.List = Info.Str(info, "list", "");
                            group.Radius = Info.Num(info, "r", 9f);
                            group.Spread = Info.Num(info, "spread", group.Spread);
                            group.Rise = Info.Num(info, "up", group.Rise);
                            if (info.ContainsKey("tx"))
                            {
                                group.HasTrigger = true;
                                group.TriggerLocal = new Vector3(Info.Num(info, "tx", 0f), Info.Num(info, "ty", 0f), Info.Num(info, "tz", 0f));
                                group.TriggerRadius = Info.Num(info, "tr", 4f);
                            }
                            group.OnDead = Info.Str(info, "ondead", "");
                            group.Movers = movers;
                            group.Delay = Info.Num(info, "delay", 0f);
                            group.Emerging = Info.Str(info, "emerge", "") == "1";
                            group.EmergeSeconds = Info.Num(info, "emerge_s", 3.5f);
                            // The roll is stored per level, so leaving and returning gives the
                            // same outcome until the state is reset.
                            group.Chance = DecideAtEntry(group.Id, Info.Num(info, "chance", 1f));
                            break;
                        }
                    case "trapplate":
                        {
                            SpikePlate plate = new GameObject("SpikePlate").AddComponent<SpikePlate>();
                            plate.transform.SetParent(root, false);
                            plate.transform.localPosition = obj.Position;
                            plate.State = State;
                            plate.Id = Info.Str(info, "id", "tp" + seen);
                            plate.Damage = Info.Num(info, "dmg", 35f);
                            plate.SizeX = Info.Num(info, "w", 1.9f);
                            plate.SizeZ = Info.Num(info, "d", 1.9f);
                            plate.Wait = Info.Num(info, "wait", plate.Wait);
                            break;
                        }
                    case "trap":
                        // The trap spawns with huge health so players cannot easily break it.
                        spawns.Add(new SpawnRequest { Prefab = "piece_trap_troll", Position = obj.Position, Rotation = obj.Rotation, Health = 1000000f, Trap = true });
                        {
                            TrapWatch watch = new GameObject("TrapWatch").AddComponent<TrapWatch>();
                            watch.transform.SetParent(root, false);
                            watch.transform.localPosition = obj.Position;
                        }
                        break;
                    case "exit":
                        ExitDoor.Make(root, obj.Position, obj.Rotation, Info.Num(info, "sc", 1f));
                        break;
                    case "tp":
                    case "tpspot":
                        tpSpots.Add(obj);
                        break;
                    case "ironwall":
                    case "abyss":
                    case "lava":
                    case "kill":
                    case "barrier":
                    case "grate":
                    case "rain":
                    case "number":
                    case "halo":
                    case "wisps":
                        Corridor.Make(key, root, obj.Position, obj.Rotation, obj.Scale, info);
                        break;
                    case "fire":
                        {
                            FireJet jet = new GameObject("FireJet").AddComponent<FireJet>();
                            jet.transform.SetParent(root, false);
                            jet.transform.localPosition = obj.Position;
                            jet.transform.localRotation = obj.Rotation;
                            jet.Period = Info.Num(info, "period", jet.Period);
                            jet.On = Fx.EmissionSeconds("fx_fenring_flames", Info.Num(info, "on", jet.On));
                            jet.Reach = Info.Num(info, "reach", jet.Reach);
                            jet.Ticks = (int)Info.Num(info, "ticks", jet.Ticks);
                            jet.TickDamage = Info.Num(info, "tick", jet.TickDamage) * Difficulty.TrapScale(State.Level);
                            break;
                        }
                    case "vent":
                        {
                            PoisonVent vent = new GameObject("PoisonVent").AddComponent<PoisonVent>();
                            vent.transform.SetParent(root, false);
                            vent.transform.localPosition = obj.Position;
                            vent.Period = Info.Num(info, "period", vent.Period);
                            vent.On = Fx.EmissionSeconds("fx_BonemawSerpent_poisonbreath", Info.Num(info, "on", vent.On));
                            vent.Radius = Mathf.Max(1.2f, Info.Num(info, "r", vent.Radius));
                            vent.Tall = Info.Num(info, "tall", vent.Tall);
                            vent.TickDamage = Info.Num(info, "tick", vent.TickDamage) * Difficulty.TrapScale(State.Level);
                            vent.Ticks = (int)Info.Num(info, "ticks", vent.Ticks);
                            break;
                        }
                    case "env":
                        RoomEnvironment.Make(root, obj.Position, obj.Scale, Info.Str(info, "name", "Crypt"), Info.Str(info, "quiet", "") == "1", Info.Num(info, "fog", 1f));
                        break;
                    case "switch":
                    case "lock":
                    case "lift":
                    case "plever":
                    case "runes":
                        // made once THIS room is complete (the second pass below)
                        levers.Add(obj);
                        break;
                    case "gate":
                        spawns.Add(new SpawnRequest { Prefab = Info.Str(info, "prefab", "dungeon_sunkencrypt_irongate"), Position = obj.Position, Rotation = obj.Rotation, GateId = Info.Str(info, "id", "gate" + seen), Locked = Info.Str(info, "locked", "") == "1", Key = Info.Str(info, "key", "") });
                        break;
                    case "spawner":
                        spawns.Add(new SpawnRequest { Prefab = Info.Str(info, "prefab", Host.SpawnerPrefab.Value), Position = obj.Position, Rotation = obj.Rotation });
                        break;
                    case "tablet":
                        {
                            // view=k shows the k-th tablet of the order, slot=k is the k-th pedestal
                            string tid = Info.Str(info, "id", "tab");
                            if (!tablets.ContainsKey(tid)) tablets[tid] = new TabletSet();
                            bool view = info.ContainsKey("view");
                            (view ? tablets[tid].Views : tablets[tid].Slots)[(int)Info.Num(info, view ? "view" : "slot", 1f)] = obj;
                            tablets[tid].Gate = Info.Str(info, "gate", tablets[tid].Gate);
                            break;
                        }
                }
            }
            // the gates saved beside the template
            foreach (KeyValuePair<Vector3, Quaternion> g in Gates.LoadSidecar(name))
            {
                spawns.Add(new SpawnRequest { Prefab = "iron_grate", Position = g.Key, Rotation = g.Value });
            }
            Corridor.Link(root, tpSpots);

            // the boulders, once the whole room is here: the marker's position is the hole it is pushed through
            foreach (KeyValuePair<string, TemplateObject[]> both in boulders)
            {
                TemplateObject[] set = both.Value;
                // A boulder set without the boulder mark is dropped; without a stop it falls to y
                // 0 under its hole.
                if (set[0] == null)
                {
                    continue;
                }
                Boulder boulder = new GameObject("Boulder_" + both.Key).AddComponent<Boulder>();
                boulder.transform.SetParent(root, false);
                Dictionary<string, string> info = Info.Parse(set[0].Info);
                boulder.State = State;
                boulder.Id = both.Key;
                boulder.Hole = set[0].Position;
                // Default stop is straight below the hole at local height 0.
                boulder.Stop = set[1] != null ? set[1].Position : new Vector3(set[0].Position.x, 0f, set[0].Position.z);
                boulder.Radius = Info.Num(info, "r", 1.4f);
                boulder.Damage = Info.Num(info, "dmg", 60f);
                // the plate it is triggered from: the trip marker, else where it stops
                boulder.TripCentre = set[2] != null ? set[2].Position : boulder.Stop;
                boulder.TripSize = set[2] != null ? set[2].Scale : new Vector3(4f, 1f, 4f);
            }

            // the ropes: the ballista's base is the first marker's position, the rope's other end is the second marker
            foreach (KeyValuePair<string, TemplateObject[]> both in ropes)
            {
                TemplateObject[] set = both.Value;
                if (set[0] == null || set[1] == null)
                {
                    Host.Log.LogWarning("IT dung room " + name + ": ballista " + both.Key + " needs a ballista and a rope marker.");
                    continue;
                }
                BallistaRig rig = new GameObject("Ballista_" + both.Key).AddComponent<BallistaRig>();
                rig.transform.SetParent(root, false);
                rig.State = State;
                rig.Id = both.Key;
                rig.Base = set[0].Position;
                rig.Anchor = set[1].Position;
                rig.RopeItem = "ITD_Rope";
            }

            // the tablet puzzles: the gate mark of their gate id is where the red fires shoot
            foreach (KeyValuePair<string, TabletSet> set in tablets)
            {
                TemplateObject gateMark = marks.Find(m => m.Prefab.EndsWith("_gate", StringComparison.OrdinalIgnoreCase) && Info.Str(Info.Parse(m.Info), "id", "") == set.Value.Gate);
                set.Value.GateAt = gateMark != null ? gateMark.Position : Vector3.zero;
                TabletPuzzle tablet = new GameObject("Tablets_" + set.Key).AddComponent<TabletPuzzle>();
                tablet.transform.SetParent(root, false);
                tablet.State = State;
                tablet.Id = set.Key;
                tablet.GateId = set.Value.Gate;
                tablet.GateAt = set.Value.GateAt;
                foreach (KeyValuePair<int, TemplateObject> v in set.Value.Views) tablet.Views[v.Key] = new KeyValuePair<Vector3, Quaternion>(v.Value.Position, v.Value.Rotation);
                foreach (KeyValuePair<int, TemplateObject> v in set.Value.Slots) tablet.Slots[v.Key] = new KeyValuePair<Vector3, Quaternion>(v.Value.Position, v.Value.Rotation);
            }

            // Levers run after every mark so their targets, puzzles and movers all exist.
            foreach (TemplateObject obj in levers)
            {
                string kind = obj.Prefab.Substring("testdung_mark_".Length).ToLowerInvariant();
                Dictionary<string, string> info = Info.Parse(obj.Info);
                Vector3 facing = obj.Rotation * Vector3.forward;
                switch (kind)
                {
                    case "switch":
                        {
                            string flag = State.K(Info.Str(info, "id", "sw"), "done");
                            string open = Info.Str(info, "open", "");
                            Lever.Make(root, Info.Str(info, "model", "wall"), obj.Position, facing, State, Info.Str(info, "id", "sw"), Host.T("Lever"), () => State.GetInt(flag, 0) == 1 ? "" : Host.T("Pull the lever"),
                                delegate
                                {
                                    // A switch works once per save and level; later pulls return
                                    // false.
                                    if (State.GetInt(flag, 0) == 1)
                                    {
                                        return false;
                                    }
                                    State.Set(flag, 1);
                                    foreach (string spec in open.Split('|'))
                                    {
                                        if (spec.Length == 0)
                                        {
                                            continue;
                                        }
                                        // The part before ':' names a mover; otherwise the whole
                                        // name is taken as a gate id.
                                        string one = spec.Split(':')[0];
                                        if (movers.ContainsKey(one))
                                        {
                                            Mover.OpenSpec(spec, movers);
                                        }
                                        else
                                        {
                                            Gates.Open(State, one);
                                        }
                                    }
                                    return true;
                                });
                            break;
                        }
                    case "lock":
                        {
                            Locks.Make(root, State, movers, Info.Str(info, "mover", ""), Info.Str(info, "item", ""), Info.Str(info, "name", Host.T("the door")), Info.Str(info, "toggle", "") == "1", null);
                            break;
                        }
                    case "plever":
                        {
                            TorchPuzzle puzzle;
                            if (!puzzles.TryGetValue(Info.Str(info, "id", "torch"), out puzzle))
                            {
                                Host.Log.LogWarning("IT dung room " + name + ": a puzzle lever without its torches.");
                                break;
                            }
                            int number = (int)Info.Num(info, "n", 1f);
                            Lever.Make(root, Info.Str(info, "model", "floor"), obj.Position, facing, State, puzzle.Id + "_l" + number, Host.F("Lever {0}", number), () => puzzle.Solved ? "" : Host.F("Pull lever {0}", number), delegate (Humanoid user) { puzzle.Press(number); return true; });
                            break;
                        }
                    case "runes":
                        {
                            Mover target;
                            Transform rootParent = movers.TryGetValue(Info.Str(info, "mover", ""), out target) ? target.transform : root;
                            TorchPuzzle puzzle;
                            puzzles.TryGetValue(Info.Str(info, "puzzle", "torch"), out puzzle);
                            RuneWall wall = RuneWall.Make(rootParent, obj.Position, obj.Rotation, puzzle, Info.Num(info, "w", 8f), Info.Num(info, "h", 2.2f), Info.Str(info, "text", ""));
                            if (info.ContainsKey("dead"))
                            {
                                wall.State = State;
                                wall.DeadKey = info["dead"];
                                wall.Ring = Info.Str(info, "ring", "") == "1";
                            }
                            wall.Lamps = Info.Str(info, "nolamps", "") != "1";
                            wall.AlwaysLit = Info.Str(info, "lit", "") == "1";
                            if (Info.Str(info, "col", "") == "green")
                            {
                                wall.Glow = new Color(0.22f, 1f, 0.35f, 1f);
                                wall.LampColor = new Color(0.3f, 1f, 0.4f);
                            }
                            break;
                        }
                    case "lift":
                        {
                            Lift lift = new GameObject("Lift").AddComponent<Lift>();
                            lift.transform.SetParent(root, false);
                            lift.State = State;
                            lift.Id = Info.Str(info, "id", "lift");
                            lift.Movers = movers;
                            lift.Bottom = obj.Position;
                            lift.Rise = Info.Num(info, "dy", 3f);
                            lift.Width = Info.Num(info, "w", 3.6f);
                            lift.Depth = Info.Num(info, "d", 3.6f);
                            lift.Travel = Info.Num(info, "travel", 4f);
                            lift.Wait = Info.Num(info, "wait", 5f);
                            lift.ChainLength = Info.Num(info, "chain", lift.ChainLength);
                            lift.Part = Info.Str(info, "part", "ITD_CryptCog");
                            lift.GateId = Info.Str(info, "gate", "");
                            lift.Winch = new Vector3(Info.Num(info, "wx", lift.Width / 2f - 0.6f), 0f, Info.Num(info, "wz", lift.Depth / 2f - 0.6f));
                            break;
                        }
                }
            }

            // flood systems: plates, levers, falls and water faces, which need a water mark for their target
            foreach (TemplateObject obj in marks)
            {
                string kind = obj.Prefab.Substring("testdung_mark_".Length).ToLowerInvariant();
                if (kind != "plate" && kind != "lever" && kind != "fall" && kind != "waterface")
                {
                    continue;
                }
                // The marker is tied to the nearest water by world distance; with several waters,
                // moving a marker can change its target.
                FloodVolume flood = Nearest(waters, made.transform.TransformPoint(obj.Position));
                if (flood == null)
                {
                    Host.Log.LogWarning("IT dung room " + name + ": a " + kind + " marker but no water marker.");
                    continue;
                }
                Dictionary<string, string> info = Info.Parse(obj.Info);
                string gate = Info.Str(info, "gate", "");
                string[] rise = Info.Str(info, "rise", "").Split('|');
                // shut lowers the rise movers, closes the '!' gates and opens the others; reopen
                // raises the rise movers and closes the unmarked gates, leaving '!' gates shut.
                Action shut = delegate
                {
                    foreach (string raiseId in rise)
                    {
                        Mover one;
                        if (raiseId.Length > 0 && movers.TryGetValue(raiseId, out one))
                        {
                            one.SetOpen(false);
                        }
                    }
                    foreach (string id in gate.Split('|'))
                        if (id.StartsWith("!", StringComparison.Ordinal))
                        {
                            Mover one;
                            if (movers.TryGetValue(id.Substring(1), out one))
                                one.SetOpen(false);
                        }
                    foreach (string id in gate.Split('|'))
                        if (id.Length > 0 && !id.StartsWith("!", StringComparison.Ordinal))
                        {
                            Mover one;
                            if (movers.TryGetValue(id, out one))
                                one.SetOpen(true);
                        }
                };
                Action reopen = delegate
                {
                    foreach (string raiseId in rise)
                    {
                        Mover one;
                        if (raiseId.Length > 0 && movers.TryGetValue(raiseId, out one))
                        {
                            one.SetOpen(true);
                        }
                    }
                    foreach (string id in gate.Split('|'))
                        if (id.Length > 0 && !id.StartsWith("!", StringComparison.Ordinal))
                        {
                            Mover one;
                            if (movers.TryGetValue(id, out one))
                                one.SetOpen(false);
                        }
                };
                if (kind == "plate")
                {
                    FloodPlate plate = FloodPlate.Make(root, obj.Position, flood, 1f, 0f, true, Info.Num(info, "speed", 0.3f));
                    plate.PlayersOnly = true;
                    plate.OnFlood = shut;
                    string needs = Info.Str(info, "needs", "");
                    if (needs.Length > 0)
                    {
                        string[] ids = needs.Split('|');
                        // The plate floods only once every listed id has its done flag at 1.
                        plate.Armed = () =>
                        {
                            foreach (string id in ids)
                            {
                                if (id.Length > 0 && State.GetInt(State.K(id, "done"), 0) != 1)
                                {
                                    return false;
                                }
                            }
                            return true;
                        };
                    }
                }
                else if (kind == "lever" && Info.Str(info, "mode", "") == "drain" && (Info.Str(info, "open", "").Length > 0 || gate.Length > 0))
                {
                    string openIds = Info.Str(info, "open", "");
                    string doneKey = State.K("drainlever", "done");
                    // This lever both drains and opens its targets once; it stays usable while
                    // water is up or the opening has not happened.
                    Lever.Make(root, "pull", obj.Position, obj.Rotation * Vector3.forward, State, "drainlever", Host.T("Lever"),
                        () => flood.Target > 0.02f || (openIds.Length > 0 && State.GetInt(doneKey, 0) == 0) ? Host.T("Pull the lever") : "",
                        delegate (Humanoid user)
                        {
                            if (flood.Target <= 0.02f && (openIds.Length == 0 || State.GetInt(doneKey, 0) == 1))
                            {
                                return false;
                            }
                            if (flood.Target > 0.02f)
                            {
                                flood.Request(0f, 0f);
                                reopen();
                            }
                            State.Set(doneKey, 1);
                            foreach (string spec in openIds.Split('|'))
                            {
                                if (spec.Length == 0)
                                {
                                    continue;
                                }
                                Mover target;
                                if (movers.TryGetValue(spec, out target)) target.SetOpen(true); else Gates.Open(State, spec);
                            }
                            return true;
                        });
                }
                else if (kind == "lever" && Info.Str(info, "mode", "") == "drain")
                {
                    Lever drain = Lever.Make(root, Info.Str(info, "model", "wall"), obj.Position, obj.Rotation * Vector3.forward, null, "drain", Host.T("Lever"), () => flood.Target > 0.02f ? Host.T("Drain the water") : "",
                        delegate (Humanoid user)
                        {
                            if (flood.Target <= 0.02f)
                            {
                                return false;
                            }
                            flood.Request(0f, 0f);
                            reopen();
                            return true;
                        });
                    drain.Drive = () => flood.Target > 0.02f ? 1f : 0f;
                }
                else if (kind == "lever" && gate.Length > 0)
                {
                    Lever lever = Lever.Make(root, Info.Str(info, "model", "wall"), obj.Position, obj.Rotation * Vector3.forward, null, "flood", Host.T("Flood lever"), () => flood.Target > 0.5f ? Host.T("Drain the water") : Host.T("Flood the room"),
                        delegate (Humanoid user)
                        {
                            bool raise = flood.Target <= 0.5f;
                            flood.Request(raise ? 1f : 0f, 0f);
                            if (raise)
                            {
                                shut();
                            }
                            else
                            {
                                reopen();
                            }
                            return true;
                        });
                    lever.Drive = () => flood.Target > 0.5f ? 1f : 0f;
                }
                else if (kind == "lever")
                {
                    FloodLever.Make(root, obj.Position, obj.Rotation, flood, Host.N("the water"));
                }
                else if (kind == "waterface")
                {
                    WaterFace.Make(root, obj.Position, obj.Rotation, flood, Info.Num(info, "w", 2f), Info.Num(info, "h", 3f));
                }
                else
                {
                    WallFall.MakeAt(root, obj.Position, obj.Rotation, flood, Info.Str(info, "nodrain", "") != "1");
                }
            }

            // The owner spawns on the next Update; the saved flag still stops repeats.
            spawnPending = spawns.Count > 0;
            StringBuilder report = new StringBuilder("IT dung room " + name + ": " + placed + " object(s)");
            foreach (KeyValuePair<string, int> kv in counts)
            {
                report.Append(", ").Append(kv.Value).Append(' ').Append(kv.Key);
            }
            if (missing.Count > 0)
            {
                report.Append("; NOT IN THE GAME: ").Append(string.Join(", ", new List<string>(missing).ToArray()));
            }
            Host.Log.LogInfo(report.ToString());
            LastReport = report.ToString();
            // LastReport and LastMissing are static, so they always describe the last room built
            // on this client.
            LastMissing = missing.Count;
        }

#if ITD_TWIN // the ObriNia.Dungeons partial holds these
        private Mover NewMover(Transform root, Dictionary<string, Mover> movers, string id, Vector3 offset, float seconds)
        {
            GameObject go = new GameObject("Group_" + id);
            go.transform.SetParent(root, false);
            Mover one = go.AddComponent<Mover>();
            one.Id = id;
            one.Offset = offset;
            one.Seconds = seconds;
            one.State = State;
            movers[id] = one;
            return one;
        }

        /// <summary>The room nearest the given place; null means none is near enough.</summary>
        internal static TemplateRoom Nearest(Vector3 from, float within)
        {
            TemplateRoom nearest = null;
            float best = within;
            foreach (TemplateRoom room in All)
            {
                if (room == null)
                {
                    continue;
                }
                float gap = Vector3.Distance(room.transform.position, from);
                if (gap < best)
                {
                    best = gap;
                    nearest = room;
                }
            }
            return nearest;
        }

        private static FloodVolume Nearest(List<FloodVolume> waters, Vector3 from)
        {
            FloodVolume nearest = null;
            float best = float.MaxValue;
            foreach (FloodVolume water in waters)
            {
                float d = Vector3.Distance(water.transform.position, from);
                if (d < best)
                {
                    best = d;
                    nearest = water;
                }
            }
            return nearest;
        }
#endif
    }
}
