/*
 * Runs one sea island on each machine that loads it, and keeps its progress in keys on the
 * island's networked record so that every machine and every later load see the same state. Start
 * reads the kind and site, stops at once if the record says the island has sunk, and otherwise
 * builds the plan and starts placing the blueprint. Update then drives the rest on the owner only,
 * once every four seconds: real pieces are placed by coroutine, fixed things are made once, the
 * brazier rite is checked, and creatures and chests are stocked. Once the defenders are dead and
 * the reward chest is empty, a start time is written to the record, and that time makes every
 * machine add the finale. Sunk removes the built parts and flags the record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// A sea island. Its plan is built when it starts; the blueprint, the real pieces,
    /// the fixed things, the creatures and the chests are put down step by step, and
    /// the island sinks once its defenders are dead and its reward chest is emptied.
    /// </summary>
    public sealed class SeaIsland : MonoBehaviour
    {
        /// <summary>
        /// Each island adds itself in Awake and removes itself in OnDestroy, so the list holds only
        /// components still in the scene.
        /// </summary>
        internal static readonly List<SeaIsland> All =
            new List<SeaIsland>();

        private ZNetView view;
        private string kind = "";
        private IslandPlan plan;
        /// <summary>
        /// The Time.time at which the plan was built; Update waits two seconds after it before the
        /// owner's first Keep.
        /// </summary>
        private float builtAt;
        /// <summary>
        /// The owner's next Keep time, moved four seconds ahead on each check.
        /// </summary>
        private float nextCheck;
        private float nextFinaleLook;
        private IslandFinale finale;
        private bool built;
        /// <summary>
        /// True once the blueprint props are all placed, or at once when the plan has none; Keep
        /// waits for it.
        /// </summary>
        private bool stamped;
        /// <summary>
        /// Stays -1 when the record has no site; it is passed to every spawned piece and tag.
        /// </summary>
        private int siteIndex = -1;

        /// <summary>
        /// The number of creature and chest slots saved on the island's ZDO.
        /// </summary>
        private const int Slots = 40;

        internal string Kind { get { return kind; } }

        // the ground an island stands on. Null before the island is built.
        internal Land Ground { get { return plan == null ? null : plan.Ground; } }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void Start()
        {
            // Without a valid network view there is no record to read or write, so the component
            // turns itself off.
            if (view == null || !view.IsValid()) { enabled = false; return; }
            var zdo = view.GetZDO();
            kind = zdo.GetString(SeaNames.Key("kind"));
            if (kind.Length == 0) { SeaLog.Warn("an island without a kind at "
                + transform.position.ToString("0")); enabled = false; return; }
            siteIndex = zdo.GetInt(SeaNames.Key("site"), -1);
            // A record flagged as sunk is never rebuilt, on any machine.
            if (zdo.GetInt(SeaNames.Key("sunk"), 0) == 1) { enabled = false; return; }
            long doneAt = zdo.GetLong(SeaNames.Key("doneAt"), 0L);
            // The finale began earlier and its full length has passed, so nothing is rebuilt. Only
            // the owner clears the leftovers and sets the flag; other machines just turn the
            // component off.
            if (doneAt != 0L && IslandFinale.Elapsed(doneAt) >= IslandFinale.TotalSeconds)
            {
                // it had sunk before this went - the leftovers go, quietly
                if (view.IsOwner())
                {
                    SeaIslandDirector.Clean(zdo);
                    zdo.Set(SeaNames.Key("sunk"), 1);
                    SeaLog.Info("island " + kind + ": it had sunk; its leftovers are cleared.");
                }
                enabled = false;
                return;
            }
            // The seed depends only on the record's site and the kind, so it is the same on every
            // machine and every load. For example, site 3 gives 23757 plus the kind's stable hash,
            // and an unset site gives the hash alone.
            int seed = zdo.GetInt(SeaNames.Key("site"), 0) * 7919
                + kind.GetStableHashCode();
            // Any exception while building turns the island off with built still false, so Update
            // never ticks the ground or runs Keep.
            try
            {
                plan = IslandPlans.Build(kind, transform,
                    seed, zdo.GetInt(SeaNames.Key("site"), -1));
                built = true;
                builtAt = Time.time;
                gameObject.AddComponent<IslandProbe>().Init(this);
            }
            catch (Exception e)
            { SeaLog.Error("island " + kind + ": " + e); enabled = false; return; }
            stamped = plan.Stamp == null || plan.Stamp.Count == 0;
            // When there is a blueprint, StampBlueprint sets stamped at its end, and Keep is held
            // back until then.
            if (!stamped) StartCoroutine(StampBlueprint());
            SeaLog.Info("island " + kind + " built at "
                + transform.position.ToString("0") + " (" + transform.childCount
                + " parts" + (stamped ? "" : ", the blueprint of " + plan.Stamp.Count
                + " pieces follows") + ").");
        }

        /// <summary>
        /// Puts the blueprint props under one child holder, with each height raised by the plan's
        /// StampTop. This runs on every machine that reaches Start, not only on the owner.
        /// </summary>
        private System.Collections.IEnumerator StampBlueprint()
        {
            var pieces = plan.Stamp;
            var holder = new GameObject("Stamp").transform;
            holder.SetParent(transform, false);
            int made = 0, missing = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                var go = Dungeons.Scenery.Prop(p.Prefab, holder,
                    new Vector3(p.Position.x, plan.StampTop + p.Position.y,
                        p.Position.z), p.Rotation, p.Scale);
                if (go == null) { missing++; }
                else { made++;
                    // Ship props are passed through StripShip after they are placed.
                    if (p.Prefab == "Karve" || p.Prefab == "VikingShip")
                        IslandBlueprint.StripShip(go);
                }
                // Yields a frame after every 70 pieces, at i = 69, 139 and so on, so a large
                // blueprint is spread over frames.
                if (i % 70 == 69) yield return null;
            }
            stamped = true;
            SeaLog.Info("island " + kind + ": the blueprint is up (" + made + " pieces"
                + (missing > 0 ? ", " + missing + " of the game's missing" : "") + ").");
        }

        private void Update()
        {
            // The ground is ticked every frame while the island is built, on every machine.
            if (built && plan != null && plan.Ground != null) plan.Ground.Tick();
            // the finale is started on every machine that has the island, once it has
            // begun - this checks for it once a second
            if (built && finale == null && Time.time >= nextFinaleLook
                && view != null && view.IsValid())
            {
                // Looks for a start time once a second; only Begin on the owner writes it, and
                // other machines see it through the record.
                nextFinaleLook = Time.time + 1f;
                long at = view.GetZDO().GetLong(SeaNames.Key("doneAt"), 0L);
                if (at != 0L)
                {
                    finale = gameObject.AddComponent<IslandFinale>();
                    finale.Init(this, at);
                }
            }
            // Keep runs only after the blueprint is up, before any finale, at least two seconds
            // after building, and then every four seconds.
            if (!built || !stamped || finale != null
                || Time.time < builtAt + 2f || Time.time < nextCheck) return;
            if (SeaMod.Alongside && (plan == null || plan.Ground == null)) return;
            // The next check is set before the ownership test, so machines that do not own the
            // island also look only every four seconds.
            nextCheck = Time.time + 4f;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            try { Keep(view.GetZDO()); }
            catch (Exception e) { SeaLog.Limited("sea.island.keep", "island " + kind + ": " + e); }
        }

        private void Keep(ZDO zdo)
        {
            if (zdo.GetLong(SeaNames.Key("doneAt"), 0L) != 0L) return;
            // Real pieces come before anything else. The record's value 21 is written only at the
            // end of StampReal, and realRunning keeps a second run from starting while one is
            // active.
            if (plan.Real.Count > 0 && zdo.GetInt(SeaNames.Key("real"), 0) != 21)
            {
                if (!realRunning) StartCoroutine(StampReal(zdo));
                return;
            }
            // first time only: the fixed things are made
            if (zdo.GetInt(SeaNames.Key("fixed"), 0) == 0)
            {
                MakeFixed(zdo);
                zdo.Set(SeaNames.Key("fixed"), 1);
            }
            Rite(zdo);
            // The first stocking ends the pass, and defenders are first counted on the next one.
            if (zdo.GetInt(SeaNames.Key("stocked"), 0) == 0) { Stock(zdo); return; }
            int alive = Alive(zdo);
            // Stored so that Guards and other machines can read the count without counting again.
            zdo.Set(SeaNames.Key("alive"), alive);
            // a boss island with a tier gets its boss once the others are down - once
            if (alive == 0 && plan.Boss && plan.Tier > 0
                && zdo.GetInt(SeaNames.Key("boss"), 0) == 0)
            { SpawnBoss(zdo); return; }
            // With no defenders and an empty reward chest the finale begins. With any defender the
            // restock clock is reset. Otherwise, say on day 10 with RestockDays 2.5, the first
            // pass stores 11, and the camp is filled again once the day plus one reaches 11 + 3 =
            // 14, on day 13 or later.
            if (alive == 0 && Looted(zdo)) Begin(zdo);
            else if (alive > 0) zdo.Set(SeaNames.Key("clear"), 0L);
            else
            {
                // a clear island is filled again only after the restock days
                long now = zdo.GetLong(SeaNames.Key("clear"), 0L);
                long day = Today();
                if (now == 0L) zdo.Set(SeaNames.Key("clear"), day + 1L);
                else if (day + 1L >= now + (long)Mathf.Ceil(SeaSettings.RestockDays))
                {
                    SeaLog.Info("island " + kind + ": the camp is filled again.");
                    Stock(zdo);
                }
            }
        }
        
        private void Rite(ZDO zdo)
        {
            // Every recorded brazier must be known, hold at least 0.15 fuel and be in state 1. The
            // first one that fails ends the check without change, and it is tried again on the
            // next pass. rdone makes the chest appear only once.
            int n = zdo.GetInt(SeaNames.Key("rn"), 0);
            if (n <= 0 || plan.Rite == null || zdo.GetInt(SeaNames.Key("rdone"), 0) == 1)
                return;
            for (int i = 0; i < n; i++)
            {
                var uid = zdo.GetZDOID(SeaNames.Key("rb" + i));
                var f = uid.IsNone() ? null : ZDOMan.instance.GetZDO(uid);
                if (f == null || f.GetFloat(ZDOVars.s_fuel, 0f) < 0.15f
                    || f.GetInt(ZDOVars.s_state, 1) != 1) return;
            }
            zdo.Set(SeaNames.Key("rdone"), 1);
            var chest = Make(ZNetScene.instance, plan.Rite);
            SeaLog.Info("island " + kind + ": the rite is done"
                + (chest != null ? ", the chest is open." : " (the chest could not be put down)."));
            var cn = chest != null ? chest.GetComponent<ZNetView>() : null;
            if (cn != null && cn.GetZDO() != null)
                zdo.Set(SeaNames.Key("rw"), cn.GetZDO().m_uid);
            if (chest != null) Dungeons.Fx.Play("fx_JotunWitch_LightningBolt_Explosion",
                chest.transform.position, Quaternion.identity, 6f, 1f);
        }

        // the game's day count - the clock that fills a clear island again
        private static long Today()
        {
            // Gives 0 when there is no environment manager.
            return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0L;
        }

        internal ZDO Record
        {
            get
            {
                // Null when there is no valid view.
                return view != null && view.IsValid() ? view.GetZDO() : null;
            }
        }

        internal IslandPlan Plan { get { return plan; } }

        private bool nameInside;
        private float nextName;

        private void NameTheBiome()
        {
            var player = Player.m_localPlayer;
            if (player == null || MessageHud.instance == null) return;
            var rel = player.transform.position - transform.position;
            rel.y = 0f;
            bool inside = rel.sqrMagnitude < 85f * 85f;
            if (inside && !nameInside && Time.time >= nextName)
            {
                nextName = Time.time + 300f;
                MessageHud.instance.ShowBiomeFoundMsg("Corsair Cove", true);
            }
            nameInside = inside;
        }

        // the island's defenders still standing; an island not yet stocked counts as guarded
        internal int Guards()
        {
            // With no record, or when the island is not yet stocked, it counts as guarded (1).
            // Otherwise it takes the larger of the stored count, which defaults to 1, and a fresh
            // count. For example, a stored 0 with two live creatures gives 2.
            if (view == null || !view.IsValid()) return 1;
            var zdo = view.GetZDO();
            int having = zdo.GetInt(SeaNames.Key("alive"), 1);
            int counted = zdo.GetInt(SeaNames.Key("stocked"), 0) == 0
                ? 1 : Alive(zdo);
            return Mathf.Max(having, counted);
        }

        private bool Looted(ZDO zdo)
        {
            // An unset id, an unknown chest or a chest whose default items are not yet added all
            // count as not looted.
            var uid = zdo.GetZDOID(SeaNames.Key("rw"));
            if (uid.IsNone()) return false;         // the chest is not even there
            var chest = ZDOMan.instance.GetZDO(uid);
            if (chest == null) return false;
            if (!chest.GetBool(ZDOVars.s_addedDefaultItems)) return false;   // not filled yet
            var bytes = chest.GetByteArray(ZDOVars.s_items);
            if (bytes == null) return false;
            var pkg = new ZPackage(bytes);
            // The int read first is skipped, and the unsigned short after it is taken as the
            // number of items; the chest is emptied only when that number is 0.
            pkg.ReadInt();
            return pkg.ReadUShort() == 0;
        }

        internal void Begin(ZDO zdo)
        {
            // Runs at most once, because an existing start time ends it. The network time in ticks
            // lets every machine measure the finale from the same moment.
            if (zdo.GetLong(SeaNames.Key("doneAt"), 0L) != 0L) return;
            zdo.Set(SeaNames.Key("doneAt"), ZNet.instance.GetTime().Ticks);
            SeaLog.Info("island " + kind + ": the chest is emptied - the island shakes"
                + " now and sinks in a minute.");
        }

        /// <summary>Done: the island is taken away and one is put back at home, whole.</summary>
        internal void Sunk(Vector3 home, Quaternion homeRot)
        {
            // The island object itself stays and is moved home. built is set to false, so Update
            // stops ticking the ground and running Keep.
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            transform.SetPositionAndRotation(home, homeRot);
            built = false;
            // Only the owner clears and flags the record; on the next Start the sunk flag turns
            // the island off.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                // the leftovers that are not on the island object itself go too
                SeaIslandDirector.Clean(view.GetZDO());
                view.GetZDO().Set(SeaNames.Key("sunk"), 1);
            }
            SeaLog.Info("island " + kind + ": it has sunk.");
        }

        internal string Describe()
        {
            // A one-line status of defenders, finale time and reward chest, built from the record.
            if (view == null || !view.IsValid()) return kind + ": no record.";
            var zdo = view.GetZDO();
            long at = zdo.GetLong(SeaNames.Key("doneAt"), 0L);
            return kind + ": " + Guards() + " alive"
                + (at != 0L ? ", the end began " + IslandFinale.Elapsed(at).ToString("0")
                    + " s ago" : "")
                + ", chest " + (zdo.GetZDOID(SeaNames.Key("rw")).IsNone()
                    ? "not made" : Looted(zdo) ? "emptied" : "full or shut");
        }

        internal bool BeginNow()
        {
            if (view == null || !view.IsValid()) return false;
            // Ownership is claimed first so that the write goes through the owner. The result is
            // true whenever the record is valid, even if the finale had already begun.
            if (!view.IsOwner()) view.ClaimOwnership();
            Begin(view.GetZDO());
            return true;
        }

        private void SpawnBoss(ZDO zdo)
        {
            // The flag is written before spawning, so a failed spawn is not tried again until the
            // next stocking.
            zdo.Set(SeaNames.Key("boss"), 1);
            // The kit tier is clamped to slots 1 to 7; only the meadows stronghold at slot 2 uses
            // a variant id, and an empty variant falls back to the plain boss id.
            int slot = Mathf.Clamp(SeaTiers.KitTier(plan.Tier), 1, 7);
            string prefab = SeaNames.Corsair(slot, CorsairRole.Boss);
            if (slot == 2 && kind == "stronghold_meadows")
                prefab = SeaCorsairs.IdWithVariant(2, CorsairRole.Boss, "Meadows");
            if (string.IsNullOrEmpty(prefab))
                prefab = SeaNames.Corsair(slot, CorsairRole.Boss);
            if (!SeaCorsairs.Defs.ContainsKey(prefab)) return;
            float top = plan.Top;
            // The boss stands at local (0, 0, 3) facing yaw 180, on ground between 1.5 m below and
            // 4 m above the plan's top.
            var go = Make(ZNetScene.instance, prefab,
                new Vector3(0f, 0f, 3f), 180f, top - 1.5f, top + 4f);
            ZDO bz = go != null && go.GetComponent<ZNetView>() != null
                ? go.GetComponent<ZNetView>().GetZDO() : null;
            if (bz == null) return;
            int n = zdo.GetInt(SeaNames.Key("mn"), 0);
            // The boss is added to the creature list; when all slots are used, the last one is
            // overwritten.
            if (n >= Slots) n = Slots - 1;
            zdo.Set(SeaNames.Key("m" + n), bz.m_uid);
            zdo.Set(SeaNames.Key("mn"), n + 1);
            // Setting alive to 1 right away lets Guards see a defender before the next count.
            zdo.Set(SeaNames.Key("alive"), 1);
            SeaLog.Info("island " + kind + ": the pirates are dead - the boss "
                + prefab + " has come.");
        }

        private int Alive(ZDO zdo)
        {
            int n = zdo.GetInt(SeaNames.Key("mn"), 0);
            int alive = 0;
            // A creature whose record is unknown does not count; one with no stored health counts
            // as alive, because the default is 1.
            for (int i = 0; i < n && i < Slots; i++)
            {
                var uid = zdo.GetZDOID(SeaNames.Key("m" + i));
                if (uid.IsNone()) continue;
                var mz = ZDOMan.instance.GetZDO(uid);
                if (mz != null && mz.GetFloat(ZDOVars.s_health, 1f) > 0f) alive++;
            }
            return alive;
        }

        private void Stock(ZDO zdo)
        {
            // Creatures and chests from an earlier stocking are removed first, and the boss may
            // come again.
            Clear(zdo, "m", SeaNames.Key("mn"));
            Clear(zdo, "c", SeaNames.Key("cn"));
            zdo.Set(SeaNames.Key("boss"), 0);
            var scene = ZNetScene.instance;
            int made = 0;
            // Without a plan tier a tier is rolled. The reward chest rolls again on its own, so
            // the two can differ.
            int tier = SeaTiers.KitTier(plan.Tier > 0 ? plan.Tier : SeaProgress.Roll());
            bool canStatue = true;
            foreach (var s in plan.Creatures)
            {
                // canStatue is shared by reference across all creatures, so ForTier can change it
                // for the ones that follow.
                string prefab = SeaCorsairs.ForTier(s.Prefab, tier, ref canStatue);
                var go = Make(scene, prefab,
                    s.Local, s.Yaw, s.Low, s.High);
                if (go == null) continue;
                var gz = go.GetComponent<ZNetView>() != null
                    ? go.GetComponent<ZNetView>().GetZDO() : null;
                if (gz == null) continue;
                // the patrol point is set where the creature stands
                var ai = go.GetComponent<BaseAI>();
                if (ai != null) ai.SetPatrolPoint();
                // Creatures are saved in the order they were made, skipping failures, and at most
                // Slots of them.
                zdo.Set(SeaNames.Key("m" + made), gz.m_uid);
                made++;
                if (made >= Slots) break;
            }
            zdo.Set(SeaNames.Key("mn"), made);
            int c = 0;
            foreach (var o in plan.Chests)
            {
                var go = Make(scene, o);
                if (go == null) continue;
                var gz = go.GetComponent<ZNetView>() != null
                    ? go.GetComponent<ZNetView>().GetZDO() : null;
                if (gz == null) continue;
                // the reward chest is filled for the island's tier
                if (o.Prefab == SeaNames.Reward)
                    go.AddComponent<SeaLootFill>().Tier = plan.Tier > 0
                        ? plan.Tier : SeaProgress.Roll();
                zdo.Set(SeaNames.Key("c" + c), gz.m_uid);
                if (o.Prefab == SeaNames.Reward)
                    zdo.Set(SeaNames.Key("rw"), gz.m_uid);
                c++;
            }
            zdo.Set(SeaNames.Key("cn"), c);
            zdo.Set(SeaNames.Key("stocked"), 1);
            // A fresh stocking resets the restock clock.
            zdo.Set(SeaNames.Key("clear"), 0L);
            SeaLog.Info("island " + kind + ": " + made + " of " + plan.Creatures.Count
                + " creature(s) and " + c + " of " + plan.Chests.Count + " chest(s) put in place.");
        }

        // the real pieces, a few at a time, so the ground does not stutter into existence
        private bool realRunning;

        private System.Collections.IEnumerator StampReal(ZDO zdo)
        {
            realRunning = true;
            // the older pieces first; plants only on a frozen plan
            int cleared = SeaPieces.Clear(zdo, kind, IslandPlans.Radius(kind));
            if (plan.Frozen)
                cleared += SeaPieces.RemovePlants(zdo.GetPosition(), IslandPlans.Radius(kind));
            // the lower pieces before the ones standing on them
            var order = new List<StampPiece>(plan.Real);
            // Sorted by local height, lowest first, so pieces that stand on others are placed
            // after them.
            order.Sort(delegate(StampPiece a, StampPiece b)
            { return a.Position.y.CompareTo(b.Position.y); });
            int made = 0, missing = 0, n = 0;
            foreach (var s in order)
            {
                var world = transform.TransformPoint(s.Position);
                var rot = transform.rotation * s.Rotation;
                // A location entry adds whatever count SpawnLocation returns.
                if (s.Location) made += SeaPieces.SpawnLocation(s.Prefab, world, rot,
                    siteIndex, s.Damaged, false);
                else
                {
                    var piece = SeaPieces.Spawn(s.Prefab, world, rot,
                        siteIndex, s.Damaged, s.Scale);
                    if (piece == null) { missing++; }
                    else { made++;
                        // Health is set only for a fraction between 0 and 0.99; other values leave
                        // the piece at its spawned health.
                        if (s.Health > 0f && s.Health < 0.99f) SeaPieces.SetHealth(piece, s.Health);
                    }
                }
                // Yields a frame after every 50 entries.
                if (++n % 50 == 0) yield return null;
            }
            // Written only after every piece is placed. If the run stops partway, Keep starts it
            // again on a later pass.
            zdo.Set(SeaNames.Key("real"), 21);
            realRunning = false;
            SeaLog.Info("island " + kind + ": " + made + " real thing(s) made"
                + (missing > 0 ? ", " + missing + " of the game's missing" : "")
                + (cleared > 0 ? " (" + cleared + " of an older run taken away)" : "") + ".");
        }

        private void MakeFixed(ZDO zdo)
        {
            var scene = ZNetScene.instance;
            int made = 0, n = 0;
            foreach (var o in plan.Fixed)
            {
                // Exact things keep the blueprint's spot and rotation; the others search for
                // ground.
                var go = o.Exact ? MakeExact(scene, o) : Make(scene, o);
                if (go == null) continue;
                SeaPieces.Tag(go, siteIndex);
                made++;
                var gz = go.GetComponent<ZNetView>() != null
                    ? go.GetComponent<ZNetView>().GetZDO() : null;
                if (gz != null && o.Prefab == SeaNames.RiteBrazier)
                {
                    // Rite braziers are saved as rb0, rb1 and so on, with their count in rn, which
                    // Rite reads.
                    zdo.Set(SeaNames.Key("rb" + n), gz.m_uid);
                    n++;
                }
            }
            zdo.Set(SeaNames.Key("rn"), n);
            SeaLog.Info("island " + kind + ": " + made + " of " + plan.Fixed.Count
                + " fire(s) and thing(s) to pick made.");
        }

        /// <summary>Takes away the things saved under the given prefix, whether they are
        /// loaded or only recorded.</summary>
        private void Clear(ZDO zdo, string prefix, string countKey)
        {
            // A loaded object is destroyed through the scene; an object that is only recorded has
            // its record destroyed. At most Slots entries are read.
            int n = zdo.GetInt(countKey, 0);
            for (int i = 0; i < n && i < Slots; i++)
            {
                var uid = zdo.GetZDOID(SeaNames.Key(prefix + i));
                if (uid.IsNone()) continue;
                var go = ZNetScene.instance.FindInstance(uid);
                if (go != null) { ZNetScene.instance.Destroy(go); }
                else
                {
                    var gone = ZDOMan.instance.GetZDO(uid);
                    if (gone != null) ZDOMan.instance.DestroyZDO(gone);
                }
            }
        }

        private GameObject Make(ZNetScene scene, IslandPlan.ObjectSpot spot)
        {
            return Make(scene, spot.Prefab, spot.Local, spot.Yaw, spot.Low, spot.High);
        }

        // -- a thing made EXACTLY where the blueprint put it --

        private GameObject MakeExact(ZNetScene scene, IslandPlan.ObjectSpot spot)
        {
            var prefab = scene.GetPrefab(spot.Prefab);
            if (prefab == null) { SeaLog.Warn("island " + kind + ": no prefab " + spot.Prefab); return null; }
            // No ground search: the spot and rotation are taken relative to the island.
            return UnityEngine.Object.Instantiate(prefab,
                transform.TransformPoint(spot.Local), transform.rotation * spot.Rot);
        }

        private GameObject Make(ZNetScene scene, string prefabName,
            Vector3 local, float yaw, float low, float high)
        {
            var prefab = scene.GetPrefab(prefabName);
            if (prefab == null) { SeaLog.Warn("island " + kind + ": no prefab " + prefabName); return null; }
            float isleY = transform.position.y;
            // A NaN bound falls back to a band from 0.9 m below to 1.6 m above the plan's top, or
            // above local y when the top is 0 or less. With a top of 12, the band is 11.1 to 13.6
            // m above the island origin.
            if (float.IsNaN(low)) low = (plan.Top > 0f ? plan.Top : local.y) - 0.9f;
            if (float.IsNaN(high)) high = (plan.Top > 0f ? plan.Top : local.y) + 1.6f;
            int ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // the exact spot first, then spots further and further out; the first hit in
            // the height band on ground that is not too steep wins, else the part is left out
            for (int ring = 0; ring < 7; ring++)
            {
                // Ring 0 is the exact spot; ring r shifts each axis by up to ±0.9·r m, so ring 6
                // reaches ±5.4 m.
                float ex = ring == 0 ? 0f : UnityEngine.Random.Range(-1.8f, 1.8f) * ring * 0.5f;
                float ez = ring == 0 ? 0f : UnityEngine.Random.Range(-1.8f, 1.8f) * ring * 0.5f;
                Vector3 at = transform.TransformPoint(new Vector3(local.x + ex, 0f, local.z + ez));
                // Each ray starts 45 m above the island origin and runs 80 m down, down to 35 m
                // below the origin.
                var hits = UnityEngine.Physics.RaycastAll(new Vector3(at.x, isleY + 45f, at.z), Vector3.down, 80f, ground, QueryTriggerInteraction.Ignore);
                // Sorted nearest first, so the highest surface that fits wins.
                Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
                foreach (var h in hits)
                {
                    float d = h.point.y - isleY;
                    // A normal with y below 0.5 is steeper than 60 degrees and is skipped, as is
                    // any hit outside the band.
                    if (d < low || d > high || h.normal.y < 0.5f) continue;
                    // Raised 0.15 m above the hit, and turned by the island's rotation plus the
                    // yaw.
                    at.y = h.point.y + 0.15f;
                    return UnityEngine.Object.Instantiate(prefab, at, transform.rotation * Quaternion.Euler(0f, yaw, 0f));
                }
            }
            SeaLog.Info("island " + kind + ": no ground for " + prefabName + " near "
                + local.ToString("0.0") + " between " + low.ToString("0.0") + " and "
                + high.ToString("0.0") + " m; left out.");
            return null;
        }
    }
}
