using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Storms
{
    /// <summary>
    /// The server's storms. Ships with cargo sailing open water roll for a storm every 300 m;
    /// a storm opens 400 m ahead. A console command makes one where a player (or their ship) is.
    /// A storm holds either monsters that come in waves (up to two per visit) or many wrecks,
    /// plus floating cargo. Everything made is marked and taken away when no player is near.
    /// </summary>
    public sealed class StormServer : MonoBehaviour
    {
        internal static StormServer Instance;

        private float nextTick;

        private float nextBroadcast;

        /// <summary>
        /// The ZDOMan the lists belong to; a different instance means a new world and a reset.
        /// </summary>
        private ZDOMan seenFor;

        private bool swept;

        /// <summary>
        /// Counts every visit ever begun, to number them in the log and the status text.
        /// </summary>
        private int visits;

        /// <summary>
        /// Storm numbers go up and are never reused within a world, so a session's Storm can be
        /// told from a newer storm.
        /// </summary>
        private int nextStorm;

        private const float FirstWave = 20f;     // the gap before the first wave of a visit

        private const float WaveMin = 70f;

        private const float WaveMax = 100f;

        /// <summary>
        /// Seconds a ship may be away from its storm before its visit ends; coming back later
        /// starts a new visit with fresh waves.
        /// </summary>
        private const float Leave = 120f;

        /// <summary>
        /// Distance in metres beyond every character at which a made object is taken away.
        /// </summary>
        private const float FarAway = 500f;

        private const int Waves = 2;

        private readonly List<StormSite> storms = new List<StormSite>();

        private readonly Dictionary<ZDOID, Session> sessions = new Dictionary<ZDOID, Session>();

        private readonly Dictionary<ZDOID, Track> tracks = new Dictionary<ZDOID, Track>();

        private readonly List<Made> made = new List<Made>();          // everything made, for the cleanup

        private sealed class Session
        {
            internal ZDOID Ship;

            /// <summary>
            /// Matches StormSite.Index, not a position in the storms list, which shifts as storms
            /// are removed.
            /// </summary>
            internal int Storm;            // the index of the storm visited

            internal int Waves;            // waves made for the visit: 0, 1 or 2

            internal float NextEvent;

            internal float LastSeen;

            internal int Index;
        }

        private sealed class Made
        {
            internal ZDOID Id;

            internal ZDOID Ship;

            internal bool Crate;
        }

        private sealed class Group        // characters sharing an it_storm_ship: their count, cargo mark and a position
        {
            internal int Members;

            internal bool Cargo;

            internal Vector3 Position;
        }

        private sealed class Track        // one ship's odometer: the distance sailed on open water
        {
            internal Vector3 Last;

            internal Vector3 Dir;

            /// <summary>
            /// Open-water metres since the last 300 m roll, so it stays below 300 after each Sail
            /// call.
            /// </summary>
            internal float Sailed;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            ZNet zn = ZNet.instance;
            // Storms run only on the server and only once the water level is known.
            if (zn == null || !zn.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null
                || !StormWater.Ready)
            {
                return;
            }

            if (seenFor != ZDOMan.instance)
            {
                // Without this, ZDOIDs of the old world would be looked up in the new one.
                seenFor = ZDOMan.instance;          // a new world: the old lists pointed at another zdo manager
                storms.Clear();
                sessions.Clear();
                tracks.Clear();
                made.Clear();
                swept = false;
                nextStorm = 0;
            }

            if (Time.time < nextTick)
            {
                return;
            }

            // One tick per second: the distances and the 300 m odometer are counted in these
            // steps.
            nextTick = Time.time + 1f;

            try
            {
                if (!swept)
                {
                    swept = true;
                    // Done before the first Tick, so leftovers of an earlier run are gone before
                    // new storms are made.
                    Sweep();                        // once per world
                }

                Tick();
            }
            catch (Exception ex)
            {
                StormLog.Limited("storm.server", "the server's storm tick failed: " + ex);
            }
        }

        /// <summary>One tick: storms roll, storms go, sessions end, events happen, stale objects go.</summary>
        private void Tick()
        {
            float now = Time.time;

            List<ZDO> characters = ZNet.instance.GetAllCharacterZDOS();

            // ships: their members and whether one of them carries cargo
            Dictionary<ZDOID, Group> groups = new Dictionary<ZDOID, Group>();   // it_storm_ship -> members, cargo, position
            foreach (ZDO c in characters)
            {
                // Characters without this mark are on no ship and take no part in rolls or visits.
                ZDOID ship = c.GetZDOID("it_storm_ship");
                if (ship.IsNone())
                {
                    continue;
                }

                if (!groups.TryGetValue(ship, out Group g))
                {
                    // The first member's position is kept only as a fallback for a ship whose ZDO
                    // cannot be found.
                    g = new Group { Position = c.GetPosition() };
                    groups[ship] = g;
                }

                ++g.Members;
                if (c.GetInt("it_storm_cargo", 0) == 1)
                {
                    g.Cargo = true;
                }
            }

            // where each ship is now: its ZDO, else the first member's position
            Dictionary<ZDOID, Vector3> groupPos = new Dictionary<ZDOID, Vector3>();
            foreach (KeyValuePair<ZDOID, Group> kv in groups)
            {
                ZDO zo = ZDOMan.instance.GetZDO(kv.Key);
                groupPos[kv.Key] = zo != null ? zo.GetPosition() : kv.Value.Position;
            }

            if (StormProgress.Open)
            {
                foreach (KeyValuePair<ZDOID, Group> kv in groups)
                {
                    if (kv.Value.Cargo)
                    {
                        Sail(kv.Key, groupPos[kv.Key]);
                    }
                }
            }

            // Odometers reset when the ship is gone, has no cargo, or storms are closed, so a ship
            // never saves up distance from before.
            foreach (ZDOID gone in tracks.Keys.Where(k => !groups.ContainsKey(k) || !groups[k].Cargo || !StormProgress.Open).ToList())
            {
                tracks.Remove(gone);
            }

            // storms that nobody is near
            List<Vector3> around = characters.Select(z => z.GetPosition()).ToList();
            for (int i = storms.Count - 1; i >= 0; i--)
            {
                StormBand band = StormBand.Of(storms[i]);
                bool near = false;
                foreach (Vector3 p in around)
                {
                    // A storm stays while any character, on a ship or not, is within 3500 m of the
                    // band's outside.
                    if (band.Outside(p) <= 3500f)
                    {
                        near = true;
                        break;
                    }
                }

                if (!near)
                {
                    StormLog.Info("storm #" + storms[i].Index + " is gone: no player within " + 3500f.ToString("0") + " m.");
                    RemoveStorm(i);
                }
            }

            // visits: a wave every so often for each storm where one of our ships with cargo is
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            foreach (KeyValuePair<ZDOID, Group> kv in groups)
            {
                Vector3 shipPos = groupPos[kv.Key];
                StormSite s = StormAt(shipPos);
                if (s == null || !s.Monsters)
                {
                    continue;
                }

                // A console storm brings waves even without cargo; a rolled one only to ships with
                // cargo.
                if (!kv.Value.Cargo && !s.Forced)
                {
                    continue;
                }

                seen.Add(kv.Key);

                // A new session also starts when the ship moves into another storm, so waves are
                // counted per storm.
                if (!sessions.TryGetValue(kv.Key, out Session ss) || ss.Storm != s.Index)
                {
                    ss = new Session { Ship = kv.Key, Storm = s.Index, NextEvent = now + FirstWave, LastSeen = now, Index = ++visits };
                    sessions[kv.Key] = ss;
                    StormLog.Info("storm #" + s.Index + ": a ship with " + (s.Forced ? "no need of cargo (made by the console)" : "cargo")
                        + " and " + kv.Value.Members + " aboard comes in; the first wave in " + FirstWave.ToString("0")
                        + " s; the bosses beaten: " + (StormProgress.StageOf(s.Stage) + 1) + ".");
                }

                ss.LastSeen = now;
                // At most two waves per visit; after that the session only keeps LastSeen fresh.
                if (ss.Waves < Waves && now >= ss.NextEvent)
                {
                    Wave(ss, s, shipPos, now);
                }
            }

            // the visits over: the ship not seen in its storm for Leave seconds, or the storm taken away
            foreach (ZDOID sid in sessions.Where(p => !seen.Contains(p.Key) && (now - p.Value.LastSeen > Leave || !storms.Exists(x => x.Index == p.Value.Storm))).Select(s => s.Key).ToList())
            {
                StormLog.Info("storm #" + sessions[sid].Storm + ": the visit of a ship is over (" + sessions[sid].Waves + " wave(s)).");
                sessions.Remove(sid);
            }

            Clean();

            if (now >= nextBroadcast)
            {
                nextBroadcast = now + 2f;
                Broadcast();
            }
        }

        /// <summary>Which storm band holds a point (under the storms' tops).</summary>
        private StormSite StormAt(Vector3 p)
        {
            // Anything more than 80 m above the water is above every storm and in none.
            if (p.y > StormWater.Level + 80f)
            {
                return null;
            }

            foreach (StormSite s in storms)
            {
                if (StormBand.Of(s).Inside(p, 0f))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Odometer for a ship with cargo: every 300 m of open water sailed means a 10% roll of the
        /// dice, and on success a storm opens 400 m ahead if the water there is deep and open and no
        /// other storm is near. Steps above 100 m are not counted, and a new ship starts at zero.
        /// </summary>
        private void Sail(ZDOID ship, Vector3 pos)
        {
            if (!tracks.TryGetValue(ship, out Track t))
            {
                tracks[ship] = new Track { Last = pos };
                return;
            }

            Vector3 step = pos - t.Last;
            step.y = 0f;
            float dist = step.magnitude;
            t.Last = pos;
            // A jump above 100 m in one second, such as a teleport, is dropped; the position is
            // still updated so the next step measures from here.
            if (dist > WaveMax)
            {
                return;
            }

            // Steps of 0.5 m or less keep the old heading; otherwise the heading moves 20% toward
            // the new direction each tick.
            if (dist > 0.5f)
            {
                Vector3 dir = step / dist;
                t.Dir = t.Dir.sqrMagnitude < 0.01f ? dir : Vector3.Lerp(t.Dir, dir, 0.2f).normalized;
            }

            // Distance on shallow or coastal water moves the ship but never counts toward a roll.
            if (!StormWater.IsOcean(pos.x, pos.z))
            {
                return;
            }

            t.Sailed += dist;
            // A loop, so a long step may pass 300 m more than once; each pass is its own 10% roll.
            while (t.Sailed >= 300f)
            {
                t.Sailed -= 300f;
                if (UnityEngine.Random.value >= 0.1f)
                {
                    continue;
                }

                // No heading yet, such as a ship that has only drifted in small steps: nowhere to
                // put the storm.
                if (t.Dir.sqrMagnitude < 0.01f)
                {
                    continue;
                }

                Vector3 at = pos + t.Dir.normalized * 400f;
                at.y = StormWater.Level;
                if (!StormWater.OpenWater(at, 150f, 14f))
                {
                    StormLog.Info("a roll hit, but there is no deep open water " + 400f.ToString("0") + " m ahead of the ship: no storm.");
                    continue;
                }

                bool taken = false;
                foreach (StormSite st in storms)
                {
                    // Centres closer than 600 m count as taken, so rolled storms never overlap.
                    if (StormWater.Distance2D(st.Pos, at) < 600f)     // do not stack them
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                {
                    // Rolled storms have stage -1; discharges, monsters and Fader are each 50/50.
                    Make(at, false, -1, UnityEngine.Random.value < 0.5f, UnityEngine.Random.value < 0.5f, UnityEngine.Random.value < 0.5f);
                }
            }
        }

        /// <summary>
        /// A storm made at this point: the flags, then its wrecks and floating cargo - three
        /// wrecks and one cargo when it holds monsters, 9-11 wrecks and three cargo otherwise.
        /// </summary>
        private StormSite Make(Vector3 at, bool forced, int stage, bool discharges, bool monsters, bool fader)
        {
            StormSite site = new StormSite
            {
                Index = ++nextStorm,
                Pos = new Vector3(at.x, StormWater.Level, at.z),
                Yaw = UnityEngine.Random.Range(0f, 360f),
                Discharges = discharges,
                Monsters = monsters,
                Fader = fader,
                Forced = forced,
                Stage = stage
            };
            storms.Add(site);

            // Random.Range with ints leaves out the top, so 9 to 11 wrecks.
            int wrecks = Wrecks(site, monsters ? 3 : UnityEngine.Random.Range(9, 12));
            int cargo = Cargo(site, monsters ? 1 : 3);

            StormLog.Info("storm #" + site.Index + " appears at " + at.x.ToString("0") + ", " + at.z.ToString("0")
                + (forced ? " (made by the console)" : " ahead of a ship with cargo")
                + "; lightning: " + (discharges ? "with discharges" : "normal")
                + "; it holds: " + (monsters ? "monsters (in waves)" : "many wrecks")
                + ", " + wrecks + " wreck(s), " + cargo + " floating cargo; the drowned: "
                + 60 + ", the Fuling Berserker and the Troll" + (fader ? " and Fader" : "") + ".");
            // Zero sends the new storm to clients on this very tick, not up to 2 s later.
            nextBroadcast = 0f;
            return site;
        }

        /// <summary>
        /// Wrecks in the storm band: up to 12 tries each for a spot of open water, each wreck
        /// turned at random and tilted a few degrees.
        /// </summary>
        private int Wrecks(StormSite site, int want)
        {
            List<string> pool = StormWrecks.Pool();
            if (pool.Count == 0)
            {
                StormLog.Limited("storm.wrecks", "the game has none of the wreck pieces: the storms have no wrecks.");
                return 0;
            }

            StormBand band = StormBand.Of(site);
            int made = 0;
            for (int n = 0; n < want; ++n)
            {
                for (int tries = 0; tries < 12; ++tries)
                {
                    // A 10 m margin keeps each spot inside the band's edges.
                    Vector3 at = band.At(UnityEngine.Random.Range(-band.HalfLength + 10f, band.HalfLength - 10f),
                        UnityEngine.Random.Range(-band.HalfWidth + 10f, band.HalfWidth - 10f));
                    at.y = StormWater.Level;
                    if (!StormWater.OpenWater(at, 20f, 10f))
                    {
                        continue;
                    }

                    ZDO zdo = NewZdo(pool[UnityEngine.Random.Range(0, pool.Count)], at,
                        Quaternion.Euler(UnityEngine.Random.Range(-7f, 7f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-9f, 9f)));
                    if (zdo == null)
                    {
                        // A null ZDO means the prefab has no ZNetView; trying again would not
                        // help, so this wreck is skipped.
                        break;
                    }

                    // Wrecks live in the storm's list, not in made, so they go with the storm
                    // rather than by distance.
                    site.Wrecks.Add(zdo.m_uid);
                    ++made;
                    break;
                }
            }

            return made;
        }

        private void RemoveStorm(int index)
        {
            foreach (ZDOID id in storms[index].Wrecks)
            {
                ZDO zo = ZDOMan.instance.GetZDO(id);
                if (zo != null && zo.IsValid())
                {
                    Remove(zo);
                }
            }

            // Removed last: the loop above reads this storm's wreck list.
            storms.RemoveAt(index);
        }

        /// <summary>
        /// A console 'storm' from a player: a storm where they are - at their ship if they have
        /// one, else at the player. Storms within 300 m are taken away first. A flag of 2 means
        /// 50/50, 1 means on.
        /// </summary>
        internal void Here(long sender, int stage, int kind, int content, int fader)
        {
            if (!PlaceOf(sender, out Vector3 at))
            {
                StormLog.Warn("storm here: no character of peer " + sender + " found.");
                return;
            }

            // A flag of 2 is a coin toss, 1 is on, anything else is off.
            bool discharges = kind == 2 ? UnityEngine.Random.value < 0.5f : kind == 1;
            bool monsters = content == 2 ? UnityEngine.Random.value < 0.5f : content == 1;
            // Backwards, since RemoveStorm shifts the later entries down.
            for (int i = storms.Count - 1; i >= 0; i--)
            {
                if (StormWater.Distance2D(storms[i].Pos, at) < 300f)
                {
                    StormLog.Info("storm #" + storms[i].Index + " is taken away: another one is made on its place.");
                    RemoveStorm(i);
                }
            }

            Make(at, true, stage, discharges, monsters, fader == 2 ? UnityEngine.Random.value < 0.5f : fader == 1);
        }

        /// <summary>Where a player of a peer stands: their ship, else themselves; else the local player.</summary>
        private static bool PlaceOf(long sender, out Vector3 at)
        {
            at = Vector3.zero;
            ZDO zo = null;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null && !peer.m_characterID.IsNone())
            {
                zo = ZDOMan.instance.GetZDO(peer.m_characterID);
            }
            else if (sender == ZDOMan.GetSessionID() && Player.m_localPlayer != null)
            {
                ZNetView nv = Player.m_localPlayer.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    zo = nv.GetZDO();
                }
            }

            if (zo == null)
            {
                return false;
            }

            ZDOID ship = zo.GetZDOID("it_storm_ship");
            ZDO sz = ship.IsNone() ? null : ZDOMan.instance.GetZDO(ship);
            at = sz != null ? sz.GetPosition() : zo.GetPosition();
            return true;
        }

        /// <summary>One wave: the monsters of the storm's stage, 45 - 80 m round the ship, on deep open water.</summary>
        private void Wave(Session s, StormSite storm, Vector3 ship, float now)
        {
            StormStage stage = StormProgress.Current(storm.Stage);
            if (stage == null)
            {
                // No beaten boss: the session is marked full so no more waves are tried this
                // visit.
                s.Waves = Waves;
                StormLog.Info("storm #" + s.Storm + ": no boss is beaten: no events.");
                return;
            }

            ZNetScene zns = ZNetScene.instance;
            int made = 0;
            StringBuilder log = new StringBuilder();
            foreach (string id in stage.Wave)
            {
                if (zns.GetPrefab(id) == null)
                {
                    // Ids whose prefab is absent in this install are skipped without using a spot.
                    continue;                   // optional bosses are optional
                }

                if (!WaterSpot(ship, 45f, 80f, 25f, 14f, out Vector3 at))
                {
                    continue;
                }

                // made 1 m below the surface, facing the ship
                Create(id, new Vector3(at.x, StormWater.Level - 1f, at.z), Quaternion.LookRotation(StormWater.Flat(ship - at), Vector3.up), s.Ship, false);
                ++made;
                log.Append(id).Append(' ');
            }

            if (made == 0)
            {
                StormLog.Info("storm #" + s.Storm + ": no monster could be made round the ship (no deep open water 45-80 m round it); again in 10 s.");
                // Nothing spawned: the wave count stays and the same wave is tried again in 10 s.
                s.NextEvent = now + 10f;
                return;
            }

            ++s.Waves;
            // The next wave comes 70-100 s after this one.
            s.NextEvent = now + UnityEngine.Random.Range(WaveMin, WaveMax);
            StormLog.Info("storm #" + s.Storm + ": wave " + s.Waves + " of " + Waves + ": " + made + " monster(s) (" + log.ToString().Trim() + ") round the ship.");
        }

        /// <summary>A spot deep enough and otherwise clear, min-max m from <paramref name="centre" />; 16 tries at random angles.</summary>
        private static bool WaterSpot(Vector3 centre, float min, float max, float clear, float depth, out Vector3 at)
        {
            for (int i = 0; i < 16; ++i)
            {
                float a = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float d = UnityEngine.Random.Range(min, max);
                Vector3 p = centre + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                p.y = StormWater.Level;
                if (StormWater.OpenWater(p, clear, depth))
                {
                    at = p;
                    return true;
                }
            }

            at = centre;
            return false;
        }

        /// <summary>A new ZDO for a prefab, marked as the storm's; null when the prefab has no znetview.</summary>
        private ZDO NewZdo(string prefabName, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            ZNetView nv = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (nv == null)
            {
                return null;
            }

            // The ZDO is made directly rather than by instantiating, so the prefab is created on
            // the client that owns the area.
            int hash = prefabName.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = nv.m_persistent;
            zdo.Type = nv.m_type;
            zdo.Distant = nv.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // This mark is what Sweep looks for on the next start.
            zdo.Set("it_storm", 1);
            return zdo;
        }

        private void Create(string prefabName, Vector3 pos, Quaternion rot, ZDOID ship, bool crate)
        {
            ZDO zdo = NewZdo(prefabName, pos, rot);
            if (zdo != null)
            {
                made.Add(new Made { Id = zdo.m_uid, Ship = ship, Crate = crate });
            }
        }

        /// <summary>
        /// One floating cargo of the storm: a crate (IT_StormCargo) or, 40% of the time when
        /// the prefab exists, a barrel (IT_StormBarrel), filled by StormLoot for the storm's stage.
        /// </summary>
        private ZDO CreateCargo(Vector3 pos, int stage)
        {
            ZNetScene zns = ZNetScene.instance;
            string id = zns.GetPrefab("IT_StormBarrel") != null && UnityEngine.Random.value < 0.4f ? "IT_StormBarrel" : "IT_StormCargo";
            GameObject prefab = zns.GetPrefab(id);
            Container tpl = prefab != null ? prefab.GetComponent<Container>() ?? prefab.GetComponentInChildren<Container>(true) : null;
            if (tpl == null)
            {
                StormLog.Limited("storm.crate", "the prefab " + id + " is not there (or has no container): the storms leave no cargo.");
                return null;
            }

            ZDO zdo = NewZdo(id, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (zdo == null)
            {
                return null;
            }

            // The inventory is sized to the prefab's container so the saved items fit when the
            // container loads.
            Inventory inv = new Inventory("storm crate", null, tpl.m_width, tpl.m_height);
            string what = StormLoot.Fill(inv, stage);
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            // Marks the defaults as added so the container keeps the loot instead of filling in
            // its own.
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            StormLog.Info((id == "IT_StormBarrel" ? "barrel: " : "crate: ") + what);
            return zdo;
        }

        private int Cargo(StormSite site, int count)
        {
            StormBand band = StormBand.Of(site);
            int made = 0;
            for (int n = 0; n < count; ++n)
            {
                for (int tries = 0; tries < 12; ++tries)
                {
                    Vector3 at = band.At(UnityEngine.Random.Range(-band.HalfLength + 10f, band.HalfLength - 10f),
                        UnityEngine.Random.Range(-band.HalfWidth + 10f, band.HalfWidth - 10f));
                    at.y = StormWater.Level + 0.6f;                 // the crate sits on the water
                    if (!StormWater.OpenWater(at, 15f, 10f))
                    {
                        continue;
                    }

                    ZDO zdo = CreateCargo(at, site.Stage);
                    if (zdo == null)
                    {
                        break;
                    }

                    // Cargo goes into the storm's wreck list too, so it leaves with its storm.
                    site.Wrecks.Add(zdo.m_uid);
                    ++made;
                    break;
                }
            }

            return made;
        }

        /// <summary>Taking away made things with no player within 500 m; gone ones leave the list.</summary>
        private void Clean()
        {
            if (made.Count == 0)
            {
                return;
            }

            List<Vector3> around = ZNet.instance.GetAllCharacterZDOS().Select(z => z.GetPosition()).ToList();
            for (int i = made.Count - 1; i >= 0; i--)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(made[i].Id);
                // Objects already destroyed, such as monsters killed or crates broken, just leave
                // the list.
                if (zdo == null || !zdo.IsValid())
                {
                    made.RemoveAt(i);
                    continue;
                }

                Vector3 pos = zdo.GetPosition();
                bool near = false;
                foreach (Vector3 p in around)
                {
                    if (StormWater.Distance2D(pos, p) < FarAway)
                    {
                        near = true;
                        break;
                    }
                }

                if (!near)
                {
                    made.RemoveAt(i);
                    Remove(zdo);
                }
            }
        }

        private static void Remove(ZDO zdo)
        {
            // The server takes ownership first, so the ZDOMan destroys it from here.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>At the start: every marked object left over from an earlier session goes.</summary>
        private void Sweep()
        {
            // The ZDO table is private; if the field is not found, the sweep does nothing.
            FieldInfo f = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            IDictionary dict = f != null ? f.GetValue(ZDOMan.instance) as IDictionary : null;
            if (dict == null)
            {
                return;
            }

            // Collected first, since destroying while iterating would change the dictionary.
            List<ZDO> gone = new List<ZDO>();
            foreach (object v in dict.Values)
            {
                if (v is ZDO z && z.GetInt("it_storm", 0) == 1)
                {
                    gone.Add(z);
                }
            }

            foreach (ZDO z in gone)
            {
                Remove(z);
            }

            if (gone.Count > 0)
            {
                StormLog.Info("the world starts: " + gone.Count + " object(s) of an earlier visit taken away.");
            }
        }

        /// <summary>The storms to the local client and to every peer; every 2 s, and when a storm is made.</summary>
        private void Broadcast()
        {
            StormClient.SetStorms(storms);
            MultiplayerNetwork.BroadcastStorms(storms);
        }

        /// <summary>A status text: the storms, the visits and the objects made.</summary>
        internal string Describe()
        {
            StringBuilder s = new StringBuilder("the server: " + storms.Count + " storm(s)");
            foreach (StormSite st in storms)
            {
                s.Append("\n  ").Append(st).Append(st.Forced ? ", made by the console" : "")
                    .Append(st.Discharges ? ", with discharges" : ", normal")
                    .Append(st.Monsters ? ", monsters" : ", many wrecks")
                    .Append(", stage ").Append(StormProgress.StageOf(st.Stage) + 1);
            }

            foreach (Session s2 in sessions.Values)
            {
                s.Append("\n  visit ").Append(s2.Index).Append(": storm #").Append(s2.Storm).Append(", waves ").Append(s2.Waves).Append('/').Append(Waves)
                    .Append(", next wave in ").Append(Mathf.Max(0f, s2.NextEvent - Time.time).ToString("0")).Append(" s");
            }

            s.Append("\n  ").Append(made.Count).Append(" object(s) made, ").Append(tracks.Count).Append(" ship(s) with cargo rolling.");
            return s.ToString();
        }
    }
}
