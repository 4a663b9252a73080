/*
 * Runs sea events on the server, once a second from Update, as long as this peer is the server and
 * the world is ready. Each tick follows every sailing player's ship and, when it crosses into a
 * new ocean zone, may draw an event ahead of it. It then ages, ends and cleans running events and
 * sends the list to clients. Contracts and console commands make events through the same Make
 * path, and every object an event makes is tagged with its index and kept in its Parts list until
 * it is removed out of sight. The event list, captured ships, cleared contract keys and the index
 * counter are all reset when a new ZDOMan appears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ObriNia.Sea
{
    // Runs the sea events on the server: draws them ahead of ships, makes their objects,
    // ends them and clears what they left behind.
    public sealed class SeaEventServer : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so other code can reach the one live server
        /// component.
        /// </summary>
        internal static SeaEventServer Instance;

        /// <summary>
        /// Running and ended events. Ended ones stay here until their objects are gone, and
        /// Broadcast sends the whole list.
        /// </summary>
        private readonly List<SeaEvent> events = new List<SeaEvent>();
        /// <summary>
        /// Per player id: last ship position, smoothed heading and zone. Entries are dropped in
        /// Tick for players no longer aboard a ship.
        /// </summary>
        private readonly Dictionary<long, Track> tracks = new Dictionary<long, Track>();
        /// <summary>
        /// Per player id: the game day on which that player last drew an event. Together with the
        /// Day key on the character, it allows one drawn event per player per day.
        /// </summary>
        private readonly Dictionary<long, int> had = new Dictionary<long, int>();
        // Pirate ships taken by players: they stay until no player is near them.
        private readonly HashSet<ZDOID> captured = new HashSet<ZDOID>();
        /// <summary>
        /// Contract keys whose goal was reached. Asking for such a contract again only answers that
        /// it is cleared, and ContractEnded drops the key.
        /// </summary>
        private readonly HashSet<string> cleared = new HashSet<string>();
        /// <summary>
        /// Time.time of the next Tick; it moves one second ahead each run.
        /// </summary>
        private float nextTick;
        /// <summary>
        /// Time.time of the next list broadcast. Setting it to 0 forces a broadcast on the next
        /// tick.
        /// </summary>
        private float nextBroadcast;
        /// <summary>
        /// The ZDOMan that the state here belongs to. A different instance means a new world, so
        /// Update resets everything.
        /// </summary>
        private ZDOMan seenFor;
        /// <summary>
        /// Last event index handed out. Indices start at 1 after each reset, and 0 on a ZDO means
        /// "no event" to Sweep.
        /// </summary>
        private int next;
        /// <summary>
        /// Chance that a loot container becomes a barrel, when the barrel prefab exists: 40 in 100.
        /// </summary>
        private const float BarrelShare = 0.4f;

        public SeaEventServer()
        {
        }

        /// <summary>
        /// Called when a pirate ship is taken by players. It drops the hull and its crew from every
        /// event's Parts, so Clean no longer removes them with the event. From then on, only
        /// CapturedShips decides when they go.
        /// </summary>
        internal void Taken(ZDOID id)
        {
            // Only the server owns event state; the call does nothing on clients.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // The hull may already be gone. Its id is still removed from the events and still
            // recorded as captured.
            ZDO hull = ZDOMan.instance.GetZDO(id);
            foreach (SeaEvent e in events)
            {
                e.Parts.Remove(id);
                if (hull != null)
                {
                    foreach (ZDOID crew in CrewOf(hull))
                        e.Parts.Remove(crew);
                }
            }
            captured.Add(id);
        }

        /// <summary>
        /// Reads up to four crew ids stored on a hull under the keys crew0 to crew3 and skips empty
        /// ones. A hull with no crew keys gives an empty list.
        /// </summary>
        private static List<ZDOID> CrewOf(ZDO hull)
        {
            List<ZDOID> crew = new List<ZDOID>();
            for (int i = 0; i < 4; i++)
            {
                ZDOID id = hull.GetZDOID(SeaNames.Key("crew" + i.ToString()));
                if (!id.IsNone())
                    crew.Add(id);
            }
            return crew;
        }

        /// <summary>
        /// Removes the crew of a hull, but only members outside every player's active area. Crew
        /// still in a loaded zone are left in the world.
        /// </summary>
        private static void RemoveCrew(ZDO hull, List<ZDO> chars)
        {
            foreach (ZDOID id in CrewOf(hull))
            {
                ZDO crew = ZDOMan.instance.GetZDO(id);
                if (crew != null && !Loaded(crew.GetPosition(), chars))
                    Remove(crew);
            }
        }

        /// <summary>
        /// Removes captured ships that no player is within 1000 m of, along with unloaded crew.
        /// With no characters online, nothing is checked, so captured ships survive an empty
        /// server.
        /// </summary>
        private void CapturedShips(List<ZDO> chars)
        {
            if (captured.Count == 0 || chars.Count == 0)
                return;
            // Removals are gathered first and applied after the loop, because a HashSet cannot be
            // changed while it is enumerated.
            List<ZDOID> gone = null;
            foreach (ZDOID id in captured)
            {
                ZDO hull = ZDOMan.instance.GetZDO(id);
                // A hull that is missing or invalid skips the distance test and falls through to
                // be forgotten, without any destroy.
                if (hull != null && hull.IsValid())
                {
                    bool near = false;
                    foreach (ZDO character in chars)
                    {
                        // Horizontal distance only. For example, a player 900 m east and 500 m
                        // north is about 1030 m away, so the ship goes.
                        if (Flat(character.GetPosition(), hull.GetPosition()) <= 1000f)
                        {
                            near = true;
                            break;
                        }
                    }
                    if (near)
                        continue;
                    SeaLog.Info("events: a captured pirate ship at " + hull.GetPosition().ToString("0") + " is gone: no player within 1000 m of it.");
                    RemoveCrew(hull, chars);
                    Remove(hull);
                }
                // Reached for hulls that were removed just above and for hulls already gone. A
                // ship with a player near it continued above and stays in the set.
                if (gone == null)
                    gone = new List<ZDOID>();
                gone.Add(id);
            }
            if (gone != null)
            {
                foreach (ZDOID id in gone)
                    captured.Remove(id);
            }
        }

        /// <summary>
        /// Makes the event behind a player's contract request. Already cleared keys are answered as
        /// cleared, and a key with a running event is ignored so a contract never gets two events.
        /// The event is centred on the target, and its course points from where the player stood
        /// toward the target.
        /// </summary>
        internal void ContractAsked(long sender, SeaContractWish wish)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || wish == null || wish.Key.Length == 0
                || ZDOMan.instance == null || ZNetScene.instance == null)
                return;
            if (cleared.Contains(wish.Key))
            {
                SeaEventNet.ContractCleared(sender, wish.Key);
                return;
            }
            foreach (SeaEvent e in events)
            {
                if (!e.Ended && e.Contract != null && e.Contract.Key == wish.Key)
                    return;
            }
            // The course is flattened. If target and origin are within 1 m of each other
            // horizontally, it falls back to world forward, so LookRotation in Make never gets a
            // zero vector.
            Vector3 dir = wish.Target - wish.From;
            dir.y = 0f;
            dir = SeaWater.Flat(dir.sqrMagnitude > 1f ? dir : Vector3.forward);
            Vector3 at = new Vector3(wish.Target.x, SeaWater.Level, wish.Target.z);
            // The contract fixes each option as 1 or 0 instead of leaving it to Toss. Pirates 0
            // selects the first pirate set, though PirateShips uses the contract's own ship list
            // when it has one.
            Wish asked = new Wish
            {
                Discharges = wish.Discharges ? 1 : 0,
                Fog = wish.Fog ? 1 : 0,
                Drowned = wish.Drowned ? 1 : 0,
                Fader = wish.Fader ? 1 : 0,
                Tier = wish.Tier,
                Pirates = 0,
                Keeper = 0
            };
            // Den contracts need the den support to be present; without it the request is dropped
            // silently.
            if (wish.Kind == SeaKind.Den && !SeaDens.Carried)
                return;
            SeaDen den = wish.Kind == SeaKind.Den ? new SeaDen { Island = wish.Island, Middle = at } : null;
            // The ship origin is placed 200 m back along the course, so pirates made from it end
            // up near the target. A Package contract is run as a Pirates event, and leaviathan and
            // crowding checks are not made here.
            Make(at, dir, at - dir * 200f, wish.Storm, wish.Kind == SeaKind.Package ? SeaKind.Pirates : wish.Kind, asked, Now, wish, 0, den);
            Broadcast();
        }

        /// <summary>
        /// Ends every running event of a contract and forgets its cleared state. It then destroys
        /// every loose crate or barrel of the contract's cargo prefabs that carries the key,
        /// anywhere in the world.
        /// </summary>
        internal void ContractEnded(string key)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            cleared.Remove(key);
            foreach (SeaEvent e in events)
            {
                if (!e.Ended && e.Contract != null && e.Contract.Key == key)
                    End(e, Now);
            }
            // ZDOMan's object table is private and read through reflection. If the field or cargo
            // hook is missing, the events are still ended but no cargo is removed.
            FieldInfo field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            IDictionary all = field != null ? field.GetValue(ZDOMan.instance) as IDictionary : null;
            if (all == null || SeaHost.ContractCargo == null)
                return;
            int crate = SeaHost.ContractCargo(false).GetStableHashCode();
            int barrel = SeaHost.ContractCargo(true).GetStableHashCode();
            List<ZDO> cargo = new List<ZDO>();
            // Matches are collected first and destroyed afterwards, so the dictionary is not
            // changed while it is enumerated.
            foreach (object value in all.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo == null)
                    continue;
                if ((zdo.GetPrefab() == crate || zdo.GetPrefab() == barrel) && zdo.GetString(SeaKeys.Contract, "") == key)
                    cargo.Add(zdo);
            }
            foreach (ZDO zdo in cargo)
                Remove(zdo);
        }

        /// <summary>
        /// Ticks a running contract event. With no player within 1000 m of its centre, the event
        /// ends at once. Den events are handed to Den. A monster contract is cleared once its wave
        /// is out and no part flagged as a monster is still valid.
        /// </summary>
        private void Contract(SeaEvent e, List<ZDO> chars, double now)
        {
            bool near = false;
            foreach (ZDO character in chars)
            {
                if (Flat(character.GetPosition(), e.Pos) <= 1000f)
                {
                    near = true;
                    break;
                }
            }
            if (!near)
            {
                End(e, now);
                return;
            }
            if (e.Kind == SeaKind.Den)
            {
                Den(e, chars, now);
                return;
            }
            // Other contract kinds never clear here. They end only by leaving the area or through
            // ContractEnded.
            if (e.Kind != SeaKind.Monsters || !e.WaveDone)
                return;
            foreach (ZDOID id in e.Parts)
            {
                ZDO part = ZDOMan.instance.GetZDO(id);
                // One live monster is enough to keep the contract open. Dead ones drop out because
                // their ZDO is gone or invalid.
                if (part != null && part.IsValid() && part.GetInt(SeaNames.Key("monster"), 0) == 1)
                    return;
            }
            // Only characters of the owning player are told. The key stays in cleared until
            // ContractEnded.
            cleared.Add(e.Contract.Key);
            foreach (ZDO character in chars)
            {
                if (character.GetLong(ZDOVars.s_playerID, 0L) == e.Contract.Owner)
                    SeaEventNet.ContractCleared(character.GetOwner(), e.Contract.Key);
            }
            SeaLog.Info("contract: every monster of " + e.Contract.Key + " is dead.");
            End(e, now);
        }

        /// <summary>
        /// Ticks a den contract. While the island object is missing, it is raised once the owner
        /// comes within 200 m of the den's middle, reusing the island. Once it exists, the contract
        /// clears when its keeper is reported dead.
        /// </summary>
        private void Den(SeaEvent e, List<ZDO> chars, double now)
        {
            if (e.Den == null || !SeaDens.Carried)
                return;
            // An island that was raised but later unloaded or destroyed is treated the same as one
            // never made, so it can be raised again.
            ZDO island = e.IslandId.IsNone() ? null : ZDOMan.instance.GetZDO(e.IslandId);
            if (island == null || !island.IsValid())
            {
                foreach (ZDO character in chars)
                {
                    if (character.GetLong(ZDOVars.s_playerID, 0L) == e.Contract.Owner && Flat(character.GetPosition(), e.Den.Middle) <= 200f)
                    {
                        RaiseDen(e, true);
                        return;
                    }
                }
                return;
            }
            if (!SeaDens.KeeperDead(e.IslandId))
                return;
            cleared.Add(e.Contract.Key);
            foreach (ZDO character in chars)
            {
                if (character.GetLong(ZDOVars.s_playerID, 0L) == e.Contract.Owner)
                    SeaEventNet.ContractCleared(character.GetOwner(), e.Contract.Key);
            }
            SeaLog.Info("contract: the keeper of the den of " + e.Contract.Key + " is dead.");
            End(e, now);
        }

        /// <summary>
        /// Stores the id of the raised island on the event. An empty id is kept as it is, so Den
        /// tries again on a later tick.
        /// </summary>
        private static void RaiseDen(SeaEvent e, bool reuse)
        {
            e.IslandId = SeaDens.Raise(e.Den.Middle, e.Course, e.Den.Island, e.Tier, reuse);
            if (e.IslandId.IsNone())
                SeaLog.Warn("events: the island of event #" + e.Index + " could not be made.");
        }

        /// <summary>
        /// Gathers every valid Leviathan ZDO through the iterative search, which returns true when
        /// done. The loop cap of 200000 passes bounds the call if the search never reports done.
        /// </summary>
        internal static List<ZDO> Leviathans()
        {
            List<ZDO> found = new List<ZDO>();
            if (ZDOMan.instance == null)
                return found;
            int index = 0;
            for (int i = 0; i < 200000; i++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("Leviathan", found, ref index))
                    break;
            }
            found.RemoveAll(z => z == null || !z.IsValid());
            return found;
        }

        /// <summary>
        /// True when any given Leviathan is within 300 m horizontally of the point.
        /// </summary>
        internal static bool NearLeviathan(List<ZDO> leviathans, Vector3 at)
        {
            foreach (ZDO leviathan in leviathans)
            {
                if (Flat(leviathan.GetPosition(), at) <= 300f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks both the event point and, for a den, the island middle, since the two can be far
        /// apart.
        /// </summary>
        private static bool LeviathanAt(Vector3 at, SeaDen den)
        {
            List<ZDO> leviathans = Leviathans();
            return NearLeviathan(leviathans, at) || den != null && NearLeviathan(leviathans, den.Middle);
        }

        /// <summary>
        /// Destroys every Leviathan within 300 m of a running event's centre or its den. The list
        /// is walked backwards so RemoveAt keeps the shared list correct for the events still to be
        /// checked in the same tick.
        /// </summary>
        private static void ClearLeviathans(SeaEvent e, List<ZDO> leviathans)
        {
            for (int i = leviathans.Count - 1; i >= 0; i--)
            {
                ZDO leviathan = leviathans[i];
                Vector3 pos = leviathan.GetPosition();
                if (Flat(pos, e.Pos) <= 300f || e.Den != null && Flat(pos, e.Den.Middle) <= 300f)
                {
                    SeaLog.Info("events: a Leviathan at " + pos.ToString("0") + " is taken out: event #" + e.Index + " runs near it.");
                    Remove(leviathan);
                    leviathans.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Puts the contract's cargo item among the wrecks of a contract Wrecks event, unless one
        /// with this key already exists anywhere. A repeat contract event therefore never doubles
        /// the cargo.
        /// </summary>
        private static void WreckCargo(SeaEvent e)
        {
            SeaContractWish contract = e.Contract;
            // The barrel flag picks which cargo prefab name the hook returns. With no hook or no
            // network prefab, no cargo is made.
            string prefabName = SeaHost.ContractCargo != null ? SeaHost.ContractCargo(contract.Barrel) : null;
            GameObject prefab = prefabName != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                SeaLog.Warn("contract: no cargo item for " + contract.Key + ".");
                return;
            }
            FieldInfo field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            IDictionary all = field != null ? field.GetValue(ZDOMan.instance) as IDictionary : null;
            if (all != null)
            {
                foreach (object value in all.Values)
                {
                    ZDO zdo = value as ZDO;
                    if (zdo != null && zdo.GetString(SeaKeys.Contract, "") == contract.Key && zdo.GetPrefab() == prefabName.GetStableHashCode())
                        return;
                }
            }
            Vector3 at;
            // The cargo needs 10 m of open water. After 16 failed tries it goes at the event
            // centre.
            if (!Spot(e, 10f, out at))
                at = e.Pos;
            // Raised 0.8 m above sea level so it starts afloat.
            at.y = SeaWater.Level + 0.8f;
            int hash = prefabName.GetStableHashCode();
            ZDO cargo = ZDOMan.instance.CreateNewZDO(at, hash);
            // The cargo is not added to Parts, so Clean never removes it. Only ContractEnded
            // removes it.
            cargo.Persistent = true;
            cargo.Type = view.m_type;
            cargo.Distant = view.m_distant;
            cargo.SetPrefab(hash);
            cargo.SetRotation(Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            SeaContractCargo.Mark(cargo, contract.Key, contract.Owner);
            SeaLog.Info("contract: the cargo of " + contract.Key + " floats among the wrecks at " + at.ToString("0") + ".");
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            // Runs on every peer before the server check.
            SeaEventNet.Ensure();
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null
                || ZoneSystem.instance == null || !SeaWater.Ready)
                return;
            // A new ZDOMan instance means a world was loaded or reloaded. All event state is reset
            // and the stored world is swept of event objects left by an earlier session.
            if (seenFor != ZDOMan.instance)
            {
                seenFor = ZDOMan.instance;
                events.Clear();
                tracks.Clear();
                had.Clear();
                captured.Clear();
                cleared.Clear();
                next = 0;
                try
                {
                    Sweep();
                }
                catch (Exception ex)
                {
                    SeaLog.Warn("events: sweeping the world failed: " + ex);
                }
            }
            // Throttles Tick to one run per second of Time.time. The reset above still runs every
            // frame.
            if (Time.time < nextTick)
                return;
            nextTick = Time.time + 1f;
            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                // A failing tick is logged under a limited key, and the next tick runs a second
                // later.
                SeaLog.Limited("sea.events.server", "events: the server's tick failed: " + ex);
            }
        }

        /// <summary>
        /// Network time in seconds. Event start, end and wave times are all in this clock, while
        /// throttles use Time.time.
        /// </summary>
        private static double Now
        {
            get { return ZNet.instance.GetTimeSeconds(); }
        }

        /// <summary>
        /// One server step. It follows each player aboard a ship and draws events on zone changes,
        /// forgets players who left their ship, and handles captured ships. It then walks events
        /// backwards so ended ones can be removed in place, aging, waving, checking contracts and
        /// cleaning each. Finally, it broadcasts at most every two seconds unless something forced
        /// it sooner.
        /// </summary>
        private void Tick()
        {
            double now = Now;
            List<ZDO> chars = ZNet.instance.GetAllCharacterZDOS();
            HashSet<long> sailing = new HashSet<long>();
            foreach (ZDO character in chars)
            {
                long player = character.GetLong(ZDOVars.s_playerID, 0L);
                ZDOID ship = character.GetZDOID(SeaKeys.Ship);
                if (player == 0L || ship.IsNone())
                    continue;
                ZDO shipZdo = ZDOMan.instance.GetZDO(ship);
                // The ship's position is used when its ZDO is known; otherwise the character's own
                // position is used.
                Vector3 pos = shipZdo != null ? shipZdo.GetPosition() : character.GetPosition();
                sailing.Add(player);
                Vector2s zone = ZoneSystem.GetZone(pos);
                Track track;
                // A player's first sighting only records position and zone, so no draw can happen
                // before a heading exists.
                if (!tracks.TryGetValue(player, out track))
                {
                    tracks[player] = new Track { Last = pos, Zone = zone };
                    continue;
                }
                Vector3 moved = pos - track.Last;
                moved.y = 0f;
                float distance = moved.magnitude;
                track.Last = pos;
                // A jump of more than 100 m in one second is taken as a teleport or reload. The
                // zone is updated without a draw, and the heading is left as it was.
                if (distance > 100f)
                {
                    track.Zone = zone;
                    continue;
                }
                // Moves under 0.5 m leave the heading alone. Larger ones blend 40 % toward the new
                // step, so a ship turning 90 degrees needs a few ticks to swing its course.
                if (distance > 0.5f)
                {
                    Vector3 step = moved / distance;
                    track.Dir = track.Dir.sqrMagnitude < 0.01f ? step : Vector3.Lerp(track.Dir, step, 0.4f).normalized;
                }
                // Draws only when the ship enters a new zone, and only over ocean, so a ship
                // sailing straight gets one chance per zone crossed.
                if (zone.x != track.Zone.x || zone.y != track.Zone.y)
                {
                    track.Zone = zone;
                    if (SeaWater.IsOcean(pos.x, pos.z))
                        Draw(character, player, ship, pos, track.Dir, chars, now, character.GetInt(SeaKeys.Cargo, 0) == 1);
                }
            }
            List<long> gone = new List<long>();
            foreach (long player in tracks.Keys)
            {
                if (!sailing.Contains(player))
                    gone.Add(player);
            }
            foreach (long player in gone)
                tracks.Remove(player);
            CapturedShips(chars);
            List<ZDO> leviathans = null;
            for (int i = events.Count - 1; i >= 0; i--)
            {
                SeaEvent e = events[i];
                if (!e.Ended)
                {
                    if (leviathans == null)
                        leviathans = Leviathans();
                    ClearLeviathans(e, leviathans);
                }
                // Events without a contract last 900 s of network time. Contract events end
                // through Contract or ContractEnded instead.
                if (!e.Ended && e.Contract == null && now - e.Start >= 900d)
                    End(e, now);
                if (!e.Ended && e.Kind == SeaKind.Monsters && !e.WaveDone)
                    Wave(e, chars, now);
                if (!e.Ended && e.Contract != null)
                    Contract(e, chars, now);
                if (!e.Ended)
                    continue;
                Clean(e, chars);
                // A drowned effect stays on an ended event until its area is unloaded for everyone
                // and no player is within 100 m of its band. Clearing it forces a broadcast so
                // clients drop it.
                if (e.Drowned && !Loaded(e.Pos, chars) && !Near(e, chars))
                {
                    e.Drowned = false;
                    e.Fader = false;
                    nextBroadcast = 0f;
                }
                // An ended event is forgotten 25 s after ending, once all its parts are gone and
                // the drowned effect is off. A shoal also waits until no player has its centre
                // loaded.
                if (now - e.EndedAt > 25d && e.Parts.Count == 0 && !e.Drowned
                    && (e.Kind != SeaKind.Shoal || !Loaded(e.Pos, chars)))
                {
                    SeaLog.Info("events: " + e + " is gone.");
                    events.RemoveAt(i);
                    nextBroadcast = 0f;
                }
            }
            if (Time.time >= nextBroadcast)
            {
                nextBroadcast = Time.time + 2f;
                Broadcast();
            }
        }

        /// <summary>
        /// True when the player is locked into an event that has not ended.
        /// </summary>
        private bool Running(long player)
        {
            foreach (SeaEvent e in events)
            {
                if (!e.Ended && e.Locked.Contains(player))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when a running event is within 600 m horizontally. Ended events do not count.
        /// </summary>
        private bool Crowded(Vector3 at)
        {
            foreach (SeaEvent e in events)
            {
                if (!e.Ended && Flat(e.Pos, at) < 600f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries to draw an event ahead of a ship that has just entered a new ocean zone. Each
        /// player may draw one per game day, and a ship or player already in a running event draws
        /// none. Pirates are weighted by the pirate rate. A drawn event must also have room, no
        /// Leviathan within 300 m and no other event within 600 m. Everyone aboard the same ship is
        /// locked into it.
        /// </summary>
        private void Draw(ZDO zdo, long player, ZDOID ship, Vector3 pos, Vector3 dir, List<ZDO> chars, double now, bool cargo)
        {
            if (dir.sqrMagnitude < 0.01f || EnvMan.instance == null)
                return;
            int day = EnvMan.instance.GetDay(now);
            int last;
            // The day is checked both on the character's ZDO, which survives this server's state,
            // and in the local map.
            if (zdo.GetInt(SeaKeys.Day, -1) == day || had.TryGetValue(player, out last) && last == day)
                return;
            if (Running(player))
                return;
            foreach (SeaEvent running in events)
            {
                if (!running.Ended && running.Ship.Equals(ship))
                    return;
            }
            // Chance per zone crossing: 7.5 % with cargo aboard, and 0.9375 % (one eighth of that)
            // without.
            float chance = cargo ? 0.075f : 0.009375f;
            float pirateRate = SeaSettings.PirateRate(cargo);
            bool drawn = Random.value < chance;
            // A second roll lets pirate rates above 1 add draws. With cargo and rate 2, the
            // threshold is 0.075 × 1 / 0.925 ≈ 0.081, so some draw happens with chance 0.075 +
            // 0.925 × 0.081 = 0.15, which is chance × rate.
            if (!drawn && (pirateRate <= 1f || Random.value >= chance * (pirateRate - 1f) / (1f - chance)))
                return;
            int tier = EventTier();
            bool storm;
            SeaKind kind;
            if (!Pick(tier, out storm, out kind))
                return;
            // Draws that came only from the second roll are kept only if they pick pirates, so
            // only pirates are multiplied by the rate and the other kinds keep the base chance.
            if (kind != SeaKind.Pirates)
            {
                if (!drawn)
                    return;
            }
            else if (drawn && pirateRate < 1f && Random.value >= pirateRate)
            {
                return;
            }
            Vector3 at = Ahead(pos, dir, storm);
            SeaDen den = null;
            // For a den, the island number comes from SeaDens.Draw for this tier. Room may move
            // the point onto the island and fills den.
            if (!Room(pos, dir, storm, kind, tier, kind == SeaKind.Den ? SeaDens.Draw(tier) : 0, ref at, ref den))
            {
                SeaLog.Info("events: a " + kind + " was drawn but there is no deep open water 200 m ahead of the ship: none.");
                return;
            }
            if (LeviathanAt(at, den))
            {
                SeaLog.Info("events: a " + kind + " was drawn but a Leviathan is within 300 m: none.");
                return;
            }
            if (Crowded(at))
            {
                SeaLog.Info("events: a " + kind + " was drawn but another event runs within 600 m: none.");
                return;
            }
            SeaEvent e = Make(at, dir, pos, storm, kind, null, now, null, tier, den);
            if (!cargo)
                SeaLog.Info("events: event #" + e.Index + " was drawn by a ship with no cargo.");
            e.Ship = ship;
            e.Locked.Add(player);
            foreach (ZDO character in chars)
            {
                if (!character.GetZDOID(SeaKeys.Ship).Equals(ship))
                    continue;
                long aboard = character.GetLong(ZDOVars.s_playerID, 0L);
                if (aboard != 0L)
                    e.Locked.Add(aboard);
            }
            // The day is recorded locally and sent to the character's owner, so the once-a-day
            // rule holds on both sides.
            had[player] = day;
            SeaEventNet.Day(zdo.GetOwner(), day);
            Broadcast();
        }

        /// <summary>
        /// Event point ahead of the ship on its flat heading: 200 m, or 350 m for a storm, at sea
        /// level.
        /// </summary>
        private static Vector3 Ahead(Vector3 from, Vector3 dir, bool storm)
        {
            Vector3 at = from + SeaWater.Flat(dir) * (200f + (storm ? 150f : 0f));
            at.y = SeaWater.Level;
            return at;
        }

        /// <summary>
        /// Open-water test for an event point. The radius and depth figures depend on the event:
        /// storms need the widest clear area, then shoals, then pirates, then the rest.
        /// </summary>
        private static bool WaterFor(Vector3 at, bool storm, SeaKind kind)
        {
            if (storm)
                return SeaWater.OpenWater(at, 150f, 14f);
            if (kind == SeaKind.Shoal)
                return SeaWater.OpenWater(at, 70f, 14f);
            if (kind == SeaKind.Pirates)
                return SeaWater.OpenWater(at, 50f, 10f);
            return SeaWater.OpenWater(at, 40f, 10f);
        }

        /// <summary>
        /// Checks there is room for the event and, for dens, finds the island. A non-storm den
        /// moves the event point to the island middle. A storm den keeps the point ahead of the
        /// ship and tests its water, using the ash-water test only for the tier and island numbers
        /// that the condition below lets through.
        /// </summary>
        private static bool Room(Vector3 from, Vector3 dir, bool storm, SeaKind kind, int tier, int island, ref Vector3 at, ref SeaDen den)
        {
            if (kind != SeaKind.Den)
                return WaterFor(at, storm, kind);
            Vector3 middle;
            if (!SeaDens.Carried || !SeaDens.Find(from, dir, island, tier, out middle))
                return false;
            den = new SeaDen { Island = island, Middle = middle };
            if (storm)
            {
                if (tier < 7 || island >= 5 && island != 8)
                    return WaterFor(at, true, kind);
                return SeaAshWater.Open(at, 150f, 14f);
            }
            at = new Vector3(middle.x, SeaWater.Level, middle.z);
            return true;
        }

        /// <summary>
        /// Event tier: half the time the player progress tier, otherwise one of up to three tiers
        /// below it, never below 1. For progress tier 5, the result is 5 half the time, else 2, 3
        /// or 4, since the integer Random.Range excludes its maximum.
        /// </summary>
        internal static int EventTier()
        {
            int tier = SeaProgress.Tier();
            if (tier <= 1 || Random.value < 0.5f)
                return tier;
            return Random.Range(Mathf.Max(1, tier - 3), tier);
        }

        /// <summary>
        /// Chooses storm and kind. Before sea progress opens, only shoals can come, and only by day
        /// with shoals enabled. Later, storms come half the time when enabled, and kinds are rolled
        /// from fixed weights that include dens only when den support is present and the tier is
        /// within its range.
        /// </summary>
        private static bool Pick(int tier, out bool storm, out SeaKind kind)
        {
            storm = false;
            kind = SeaKind.Shoal;
            bool day = EnvMan.IsDay();
            if (!SeaProgress.Open)
                return SeaSettings.Shoals & day;
            storm = SeaSettings.Storms && Random.value < 0.5f;
            float roll = Random.value * 100f;
            if (SeaDens.Carried && tier <= SeaDens.MaxTier)
            {
                if (storm)
                {
                    // Storm with dens: four equal quarters of monsters, wrecks, pirates and den.
                    kind = roll < 25f ? SeaKind.Monsters : roll < 50f ? SeaKind.Wrecks : roll < 75f ? SeaKind.Pirates : SeaKind.Den;
                }
                else
                {
                    // Calm with dens: pirates 27.2, shoal 26.4, wrecks 18.4, monsters 8 and den 20
                    // out of 100.
                    kind = roll < 27.2f ? SeaKind.Pirates : roll < 53.6f ? SeaKind.Shoal : roll < 72f ? SeaKind.Wrecks : roll < 80f ? SeaKind.Monsters : SeaKind.Den;
                    if (kind == SeaKind.Shoal && (!day || !SeaSettings.Shoals))
                    {
                        // A shoal that cannot happen at night or when disabled is rolled again
                        // over the other 73.6. That keeps pirates 27.2, wrecks 18.4, monsters 8
                        // and den 20 in the same ratio.
                        float again = Random.value * 73.6f;
                        kind = again < 27.2f ? SeaKind.Pirates : again < 45.6f ? SeaKind.Wrecks : again < 53.6f ? SeaKind.Monsters : SeaKind.Den;
                    }
                }
            }
            else if (storm)
            {
                // Storm without dens: monsters below 33, wrecks below 66, and pirates for the last
                // 34 points.
                kind = roll < 33f ? SeaKind.Monsters : roll < 66f ? SeaKind.Wrecks : SeaKind.Pirates;
            }
            else
            {
                // Calm without dens: pirates 34, shoal 33, wrecks 23 and monsters 10. A re-roll
                // over 67 keeps 34 : 23 : 10.
                kind = roll < 34f ? SeaKind.Pirates : roll < 67f ? SeaKind.Shoal : roll < 90f ? SeaKind.Wrecks : SeaKind.Monsters;
                if (kind == SeaKind.Shoal && (!day || !SeaSettings.Shoals))
                {
                    float again = Random.value * 67f;
                    kind = again < 34f ? SeaKind.Pirates : again < 57f ? SeaKind.Wrecks : SeaKind.Monsters;
                }
            }
            return true;
        }

        /// <summary>
        /// Wish values: 1 forces yes, 0 forces no, and any negative value leaves it to a fair coin.
        /// </summary>
        private static bool Toss(int wanted)
        {
            if (wanted >= 0)
                return wanted == 1;
            return Random.value < 0.5f;
        }

        /// <summary>
        /// Builds an event, adds it to the list and makes its objects by kind. A null wish means a
        /// natural draw with every option random. Tier comes from the wish, then the given tier,
        /// then a fresh EventTier roll.
        /// </summary>
        private SeaEvent Make(Vector3 at, Vector3 dir, Vector3 from, bool storm, SeaKind kind, Wish wish, double now, SeaContractWish contract = null, int tier = 0, SeaDen den = null)
        {
            bool forced = wish != null;
            if (wish == null)
                wish = new Wish();
            SeaEvent e = new SeaEvent
            {
                Index = ++next,
                Storm = storm,
                Kind = kind,
                Pos = at,
                Start = now,
                Forced = forced,
                Contract = contract
            };
            // The event's facing is taken from the flattened course; its yaw in degrees is stored
            // for clients.
            e.Yaw = Quaternion.LookRotation(SeaWater.Flat(dir)).eulerAngles.y;
            e.Tier = wish.Tier > 0 ? wish.Tier : tier > 0 ? tier : EventTier();
            e.Den = den;
            e.Course = SeaWater.Flat(dir);
            // Discharges exist only in storms. A storm's drowned flag is off unless the wish gives
            // a non-zero value, so natural storms are never drowned. Fader needs drowned. Fog
            // never comes with storms or shoals, and a keeper comes only with shoals.
            e.Discharges = storm && Toss(wish.Discharges);
            e.Drowned = storm ? wish.Drowned != 0 : kind != SeaKind.Shoal && Toss(wish.Drowned);
            e.Fader = e.Drowned && Toss(wish.Fader);
            e.Fog = !storm && kind != SeaKind.Shoal && Toss(wish.Fog);
            e.Keeper = kind == SeaKind.Shoal && Toss(wish.Keeper);
            // A negative wish picks a random pirate set. ContractAsked passes 0, and Force checks
            // the upper bound before calling.
            e.Pirates = wish.Pirates >= 0 ? wish.Pirates : Random.Range(0, SeaRules.PirateSets.Length);
            events.Add(e);
            switch (kind)
            {
                // Non-contract monster events get three wrecks and two loot containers now. The
                // monsters themselves come later from Wave.
                case SeaKind.Monsters:
                    if (contract == null)
                    {
                        Wrecks(e, 3);
                        Crates(e, 2);
                    }
                    break;
                // Between 9 and 11 wrecks, since the integer maximum is excluded, plus four
                // containers, or the contract cargo for a contract.
                case SeaKind.Wrecks:
                    Wrecks(e, Random.Range(9, 12));
                    if (contract == null)
                        Crates(e, 4);
                    else
                        WreckCargo(e);
                    break;
                case SeaKind.Pirates:
                    PirateShips(e, from, dir);
                    break;
                case SeaKind.Den:
                    // Contract dens reuse an existing island. Drawn and console dens do not.
                    if (den != null)
                        RaiseDen(e, contract != null);
                    break;
            }
            SeaLog.Info("events: " + e
                + (contract != null ? ", of the contract " + contract.Key : forced ? ", made by the console" : ", ahead of a ship with cargo")
                + "; " + e.Parts.Count + " object(s).");
            return e;
        }

        /// <summary>
        /// Creates a persistent network object for a prefab and tags it with the event index and
        /// its spawn point. Its id is added to the event's Parts so Clean and Force can find it
        /// later. Returns null when the prefab has no ZNetView.
        /// </summary>
        private static ZDO NewZdo(SeaEvent e, string prefabName, Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
                return null;
            int hash = prefabName.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = true;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            zdo.Set(SeaKeys.Event, e.Index);
            zdo.Set(SeaKeys.Start, pos);
            e.Parts.Add(zdo.m_uid);
            return zdo;
        }

        /// <summary>
        /// Finds a point with `clear` metres of open water for an event object, in up to 16 random
        /// tries. Natural storm events sample inside their band, kept 10 m in from each edge.
        /// Others sample a ring 15 to 60 m from the centre. On failure, `at` is the centre and
        /// false is returned.
        /// </summary>
        private static bool Spot(SeaEvent e, float clear, out Vector3 at)
        {
            SeaBand band = SeaBand.Of(e);
            for (int i = 0; i < 16; i++)
            {
                if (e.Storm && e.Contract == null)
                {
                    at = band.At(Random.Range(-band.HalfLength + 10f, band.HalfLength - 10f), Random.Range(-band.HalfWidth + 10f, band.HalfWidth - 10f));
                }
                else
                {
                    float angle = Random.Range(0f, 2f * Mathf.PI);
                    float distance = Random.Range(15f, 60f);
                    at = e.Pos + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                }
                at.y = SeaWater.Level;
                if (SeaWater.OpenWater(at, clear, 10f))
                    return true;
            }
            at = e.Pos;
            return false;
        }

        /// <summary>
        /// Places up to `count` wrecks from the wreck pool with a random yaw and small tilt. Wrecks
        /// with no 20 m spot are skipped, so fewer may appear, and none with an empty pool.
        /// </summary>
        private static void Wrecks(SeaEvent e, int count)
        {
            string[] pool = SeaWrecks.Pool();
            for (int i = 0; i < count; i++)
            {
                Vector3 at;
                if (pool.Length != 0 && Spot(e, 20f, out at))
                    NewZdo(e, pool[Random.Range(0, pool.Length)], at, Quaternion.Euler(Random.Range(-7f, 7f), Random.Range(0f, 360f), Random.Range(-9f, 9f)));
            }
        }

        /// <summary>
        /// Places loot containers using the CargoCrate container's grid size for every container,
        /// barrels included. Each one is filled by tier, and its inventory is written straight to
        /// the ZDO. It is also flagged as having its default items, so the items written here are
        /// what it holds.
        /// </summary>
        private static void Crates(SeaEvent e, int count)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("CargoCrate");
            Container container = prefab != null ? prefab.GetComponent<Container>() ?? prefab.GetComponentInChildren<Container>(true) : null;
            if (container == null)
            {
                SeaLog.Warn("events: the game has no CargoCrate: no crates.");
                return;
            }
            bool barrels = ZNetScene.instance.GetPrefab(SeaNames.Barrel) != null;
            for (int i = 0; i < count; i++)
            {
                Vector3 at;
                if (!Spot(e, 15f, out at))
                    continue;
                // Raised 0.6 m above sea level after the spot test, so containers start afloat.
                at.y = SeaWater.Level + 0.6f;
                bool barrel = barrels && Random.value < BarrelShare;
                ZDO zdo = NewZdo(e, barrel ? SeaNames.Barrel : "CargoCrate", at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                if (zdo == null)
                    continue;
                Inventory inventory = new Inventory("sea crate", null, container.m_width, container.m_height);
                string loot = SeaLoot.Fill(inventory, e.Tier);
                ZPackage package = new ZPackage();
                inventory.Save(package);
                zdo.Set(ZDOVars.s_items, package.GetArray());
                zdo.Set(ZDOVars.s_addedDefaultItems, true);
                zdo.Set(SeaNames.Key("filled"), 1);
                SeaLog.Info("events: a " + (barrel ? "barrel" : "crate") + " of tier " + e.Tier + ": " + loot);
            }
        }

        /// <summary>
        /// Owner peer id of the character closest to the point horizontally, or 0 when the list is
        /// empty.
        /// </summary>
        private static long Nearest(List<ZDO> chars, Vector3 at)
        {
            long owner = 0L;
            float best = float.MaxValue;
            foreach (ZDO character in chars)
            {
                float distance = Flat(character.GetPosition(), at);
                if (distance < best)
                {
                    best = distance;
                    owner = character.GetOwner();
                }
            }
            return owner;
        }

        /// <summary>
        /// Places one pirate hull per crew entry, 200 m from the ship origin and facing back toward
        /// it. A contract's own ship list is used when it has entries. The hull prefab comes from
        /// the tier and from the player's ship type found within 30 m of the origin, else Karve.
        /// For a contract, one random hull carries the cargo keys.
        /// </summary>
        private static void PirateShips(SeaEvent e, Vector3 from, Vector3 dir)
        {
            int[] crews = e.Contract != null && e.Contract.Ships.Length != 0 ? e.Contract.Ships : SeaRules.PirateSets[e.Pirates];
            List<ZDO> made = new List<ZDO>();
            Vector3 course = SeaWater.Flat(dir);
            string shipName = "Karve";
            List<ZDO> chars = ZNet.instance.GetAllCharacterZDOS();
            foreach (ZDO character in chars)
            {
                ZDOID shipId = character.GetZDOID(SeaKeys.Ship);
                ZDO ship = shipId.IsNone() ? null : ZDOMan.instance.GetZDO(shipId);
                if (ship == null || Flat(ship.GetPosition(), from) > 30f)
                    continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(ship.GetPrefab());
                if (prefab != null)
                    shipName = prefab.name;
                break;
            }
            for (int k = 0; k < crews.Length; k++)
            {
                // A single ship first tries dead ahead, then up to 45 degrees either side. With
                // several, the first goes 9 to 45 degrees to one side and every other one to the
                // other side.
                float side = crews.Length == 1 ? 0f : k == 0 ? -1f : 1f;
                bool placed = false;
                for (int n = 0; n < 16 && !placed; n++)
                {
                    float angle = side == 0f ? (n == 0 ? 0f : Random.Range(-45f, 45f)) : side * Random.Range(9f, 45f);
                    Vector3 at = from + Quaternion.Euler(0f, angle, 0f) * course * 200f;
                    at.y = SeaWater.Level;
                    if (!SeaWater.OpenWater(at, 50f, 10f))
                        continue;
                    HullProfile profile = HullProfile.ForTier(e.Tier, shipName);
                    ZDO hull = NewZdo(e, profile.Prefab, new Vector3(at.x, SeaWater.Level + 0.4f, at.z), Quaternion.LookRotation(SeaWater.Flat(from - at), Vector3.up));
                    if (hull == null)
                    {
                        SeaLog.Warn("events: no hull " + profile.Prefab + ".");
                        // A missing hull prefab stops placing this ship. The loop still moves on
                        // to the next crew entry.
                        break;
                    }
                    PirateSpawner.Mark(hull, e.Tier, crews[k]);
                    hull.Set(SeaNames.Key("pending"), 1);
                    if (e.Contract != null)
                    {
                        hull.Set(SeaNames.Key("aware"), 1);
                        hull.Set(SeaNames.Key("hunter"), 1);
                    }
                    // Records the owner peer of the nearest character, then clears the hull's own
                    // owner.
                    hull.Set(SeaNames.Key("boarder"), Nearest(chars, at));
                    hull.SetOwner(0L);
                    made.Add(hull);
                    placed = true;
                }
                if (!placed)
                    SeaLog.Info("events: no open water for a pirate ship of event #" + e.Index + ".");
            }
            if (e.Contract != null && made.Count > 0)
            {
                ZDO carrier = made[Random.Range(0, made.Count)];
                carrier.Set(SeaKeys.Contract, e.Contract.Key);
                carrier.Set(SeaKeys.ContractOwner, e.Contract.Owner);
                carrier.Set(SeaKeys.ContractBarrel, e.Contract.Barrel ? 1 : 0);
            }
        }

        /// <summary>
        /// Distance on the horizontal plane, ignoring height. For (0,5,0) and (3,-2,4) it gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Sends the monster wave of a Monsters event. A natural event waits for a ship inside its
        /// storm band, or within 100 m of its centre, then waits 20 s more and centres the wave on
        /// that ship. A contract event skips the wait and centres on the event. Each wave prefab
        /// gets one monster 45 to 80 m out. If none can be made, it tries again in 10 s.
        /// </summary>
        private void Wave(SeaEvent e, List<ZDO> chars, double now)
        {
            ZDO arrived = null;
            SeaBand band = SeaBand.Of(e);
            foreach (ZDO character in chars)
            {
                ZDOID shipId = character.GetZDOID(SeaKeys.Ship);
                ZDO ship = shipId.IsNone() ? null : ZDOMan.instance.GetZDO(shipId);
                if (ship == null)
                    continue;
                Vector3 pos = ship.GetPosition();
                if (e.Storm ? band.Inside(pos) : Flat(pos, e.Pos) <= 100f)
                {
                    arrived = ship;
                    break;
                }
            }
            // WaveAt of 0 or less marks "no ship has come yet" for a natural event.
            if (e.Contract == null && e.WaveAt <= 0d)
            {
                if (arrived != null)
                {
                    e.WaveAt = now + 20d;
                    SeaLog.Info("events: a ship has come to event #" + e.Index + ": the monsters come in 20 s.");
                }
                return;
            }
            if (now < e.WaveAt)
                return;
            // If the ship has left by the time the wave is due, the wave centres on the event
            // instead.
            Vector3 middle = e.Contract == null && arrived != null ? arrived.GetPosition() : e.Pos;
            int count = 0;
            StringBuilder names = new StringBuilder();
            foreach (string name in SeaTiers.Of(e.Tier).Wave)
            {
                if (ZNetScene.instance.GetPrefab(name) == null)
                    continue;
                for (int i = 0; i < 16; i++)
                {
                    float angle = Random.Range(0f, 2f * Mathf.PI);
                    float distance = Random.Range(45f, 80f);
                    Vector3 at = middle + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    at.y = SeaWater.Level;
                    // Each name gets up to 16 tries for deep water. After one is made, the loop
                    // moves to the next name.
                    if (!SeaWater.OpenWater(at, 25f, 14f))
                        continue;
                    // Made 1 m under the surface and turned toward the centre. Its Start is then
                    // set to the event centre, replacing the spawn point NewZdo wrote.
                    ZDO monster = NewZdo(e, name, new Vector3(at.x, SeaWater.Level - 1f, at.z), Quaternion.LookRotation(SeaWater.Flat(middle - at), Vector3.up));
                    if (monster == null)
                        break;
                    monster.Set(SeaKeys.Start, e.Pos);
                    monster.Set(SeaNames.Key("monster"), 1);
                    if (e.Contract != null)
                        monster.Set(SeaNames.Key("hunter"), 1);
                    count++;
                    names.Append(name).Append(' ');
                    break;
                }
            }
            if (count == 0)
            {
                e.WaveAt = now + 10d;
                SeaLog.Limited("sea.events.wave", "events: no monster of event #" + e.Index + " could be made (no deep open water 45-80 m round the ship, or none in the game); again in 10 s.");
                return;
            }
            // The event is marked done after at least one monster, even if some names found no
            // water.
            e.WaveDone = true;
            SeaLog.Info("events: the wave of event #" + e.Index + ": " + names.ToString().Trim() + ".");
        }

        /// <summary>
        /// Marks an event ended and releases its players, so they can draw again on a later day.
        /// The objects stay until Clean finds them out of every player's active area.
        /// </summary>
        private void End(SeaEvent e, double now)
        {
            e.Ended = true;
            e.EndedAt = now;
            e.Locked.Clear();
            SeaLog.Info("events: the time of " + e + " is up.");
            nextBroadcast = 0f;
        }

        /// <summary>
        /// True when the point lies in the active area around the zone of any character, meaning
        /// some client may have it loaded.
        /// </summary>
        private static bool Loaded(Vector3 p, List<ZDO> chars)
        {
            foreach (ZDO character in chars)
            {
                if (ZNetScene.InActiveArea(p, ZoneSystem.GetZone(character.GetPosition())))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when some character is 100 m or less outside the event's band.
        /// </summary>
        private static bool Near(SeaEvent e, List<ZDO> chars)
        {
            SeaBand band = SeaBand.Of(e);
            foreach (ZDO character in chars)
            {
                if (band.Outside(character.GetPosition()) <= 100f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drops ids whose objects are gone, and destroys parts, with their crew, that no player
        /// has loaded. Parts in view stay until players sail off. Walking backwards keeps RemoveAt
        /// correct.
        /// </summary>
        private static void Clean(SeaEvent e, List<ZDO> chars)
        {
            for (int i = e.Parts.Count - 1; i >= 0; i--)
            {
                ZDO part = ZDOMan.instance.GetZDO(e.Parts[i]);
                if (part == null || !part.IsValid())
                {
                    e.Parts.RemoveAt(i);
                }
                else if (!Loaded(part.GetPosition(), chars))
                {
                    RemoveCrew(part, chars);
                    Remove(part);
                    e.Parts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Ownership passes to this server's session before the destroy.
        /// </summary>
        private static void Remove(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Runs once per world. Objects flagged captured are put back in the captured set, and
        /// every other object tagged with an event index is destroyed. The crew of captured hulls
        /// is spared, so taken ships keep their crew across restarts.
        /// </summary>
        private void Sweep()
        {
            FieldInfo field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            IDictionary all = field != null ? field.GetValue(ZDOMan.instance) as IDictionary : null;
            if (all == null)
                return;
            List<ZDO> leftovers = new List<ZDO>();
            foreach (object value in all.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo == null)
                    continue;
                if (zdo.GetInt(SeaKeys.Captured, 0) == 1)
                    captured.Add(zdo.m_uid);
                else if (zdo.GetInt(SeaKeys.Event, 0) != 0)
                    leftovers.Add(zdo);
            }
            HashSet<ZDOID> kept = new HashSet<ZDOID>();
            foreach (ZDOID id in captured)
            {
                ZDO hull = ZDOMan.instance.GetZDO(id);
                if (hull == null)
                    continue;
                foreach (ZDOID crew in CrewOf(hull))
                    kept.Add(crew);
            }
            leftovers.RemoveAll(z => kept.Contains(z.m_uid));
            foreach (ZDO zdo in leftovers)
                Remove(zdo);
            if (leftovers.Count > 0)
                SeaLog.Info("events: the world starts: " + leftovers.Count + " object(s) of earlier events taken away.");
        }

        /// <summary>
        /// The list is written as a count followed by each event, written against the current
        /// network time.
        /// </summary>
        private void Broadcast()
        {
            ZPackage package = new ZPackage();
            package.Write(events.Count);
            double now = Now;
            foreach (SeaEvent e in events)
                e.Write(package, now);
            SeaEventNet.List(package);
        }

        /// <summary>
        /// A client reports an object it made for an event: the event index, then the object's id.
        /// The id is added to that event's Parts so it is cleaned with it. Reports for unknown
        /// indices are ignored, and duplicates are skipped.
        /// </summary>
        internal void Made(ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            int index = p.ReadInt();
            ZDOID id = p.ReadZDOID();
            foreach (SeaEvent e in events)
            {
                if (e.Index != index)
                    continue;
                if (!e.Parts.Contains(id))
                    e.Parts.Add(id);
                return;
            }
        }

        /// <summary>
        /// Console request for an event. Values are read in a fixed order: origin, heading, storm,
        /// kind, seven wish values, and for a den an island number. Unlike a draw, it clears old
        /// den islands ahead, removes every event within 600 m along with its objects and crew, and
        /// then makes the new one.
        /// </summary>
        internal void Force(ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null)
                return;
            Vector3 from = p.ReadVector3();
            Vector3 dir = p.ReadVector3();
            bool storm = p.ReadBool();
            SeaKind kind = (SeaKind)p.ReadInt();
            Wish wish = new Wish
            {
                Pirates = p.ReadInt(),
                Discharges = p.ReadInt(),
                Fog = p.ReadInt(),
                Drowned = p.ReadInt(),
                Fader = p.ReadInt(),
                Keeper = p.ReadInt(),
                Tier = p.ReadInt()
            };
            Vector3 at = Ahead(from, dir, storm);
            // The island number is read after the wish, and only for dens, matching the order in
            // which the request is written.
            int island = kind == SeaKind.Den ? p.ReadInt() : 0;
            if (wish.Pirates >= SeaRules.PirateSets.Length)
            {
                SeaLog.Warn("events: the console asked for pirate set " + wish.Pirates + ", but there are only " + SeaRules.PirateSets.Length + ": none.");
                return;
            }
            if (kind == SeaKind.Den && SeaDens.Clear != null)
                SeaDens.Clear(from + SeaWater.Flat(dir) * 280f);
            SeaDen den = null;
            if (!Room(from, dir, storm, kind, wish.Tier, island, ref at, ref den))
            {
                SeaLog.Warn("events: the console asked for a " + kind + ", but there is no deep open water there (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): none.");
                return;
            }
            if (LeviathanAt(at, den))
            {
                SeaLog.Warn("events: the console asked for a " + kind + ", but a Leviathan is within 300 m (" + at.x.ToString("0") + ", " + at.z.ToString("0") + "): none.");
                return;
            }
            double now = Now;
            // Old events are taken out whether or not they have ended, and their objects are
            // destroyed even if players have them in view.
            for (int k = events.Count - 1; k >= 0; k--)
            {
                if (Flat(events[k].Pos, at) >= 600f)
                    continue;
                foreach (ZDOID id in events[k].Parts)
                {
                    ZDO part = ZDOMan.instance.GetZDO(id);
                    if (part == null || !part.IsValid())
                        continue;
                    foreach (ZDOID crewId in CrewOf(part))
                    {
                        ZDO crew = ZDOMan.instance.GetZDO(crewId);
                        if (crew != null)
                            Remove(crew);
                    }
                    Remove(part);
                }
                SeaLog.Info("events: " + events[k] + " is taken away: the console makes another there.");
                events.RemoveAt(k);
            }
            Make(at, dir, from, storm, kind, wish, now, null, 0, den);
            Broadcast();
        }

        /// <summary>
        /// Per player movement state kept between ticks: last position, smoothed unit heading and
        /// current zone.
        /// </summary>
        private sealed class Track
        {
            internal Vector3 Last;
            internal Vector3 Dir;
            internal Vector2s Zone;
        }

        /// <summary>
        /// Requested options for an event. A negative value means "choose at random"; 0 and 1 force
        /// an option off or on; Tier above 0 fixes the tier.
        /// </summary>
        internal sealed class Wish
        {
            internal int Pirates = -1;
            internal int Discharges = -1;
            internal int Fog = -1;
            internal int Drowned = -1;
            internal int Fader = -1;
            internal int Keeper = -1;
            internal int Tier = -1;
        }
    }
}
