/*
 * Chooses the world positions that quests send players to, and carries them between client and
 * server. A client asks the server over two RPCs: one for a quest's single place, one for a trail
 * of points. The server runs the same searches locally and answers, and the answer is stored in
 * the quest's progress variables through Deliver or DeliverTrail. Quests still waiting sit in sets
 * that Resume and the request methods fill and that Retry asks again at most every 30 seconds. The
 * searches read the world generator and the zone system's location list, flood walkable cells to
 * find the giver's reachable land, and seed their draws with the world's id so one world gives the
 * same choice each time.
 */
namespace ImmersiveTrader.Quests
{
    using BepInEx;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using UnityEngine;

    // Asks the server to find the place a quest needs in the current world,
    // waits for the answer and asks again every 30 s while it is still
    // needed; once a target is stored nothing is asked again. Trails of
    // points for the Troldad's quests are laid the same way.
    internal static class QuestFind
    {
        /// <summary>
        /// The RPC for a quest's single place. Init sets it, and RequestBuilding, RequestExtra and
        /// OnServer all send through it, so Init must run before any of them.
        /// </summary>
        private static CustomRPC rpc;
        /// <summary>
        /// Ids of quests still waiting for a target under "t". RequestBuilding adds an id, Deliver
        /// removes it once a target is stored, and Retry drops ids whose quest is gone, no longer
        /// active or already answered.
        /// </summary>
        private static readonly HashSet<string> wanted = new HashSet<string>();
        /// <summary>
        /// Quest ids whose site Retry hands to QuestSites.LayRudySite every cycle, until the quest
        /// has "t" or stops being active. WantSite and Resume fill it.
        /// </summary>
        private static readonly HashSet<string> sitesWanted = new HashSet<string>();
        /// <summary>
        /// How many trail questions a client has sent for each quest. RequestTrail counts up, and
        /// at TrailAsks it lays the trail itself. DeliverTrail clears the count once a full trail
        /// is stored.
        /// </summary>
        private static readonly Dictionary<string, int> trailAsked = new Dictionary<string, int>();
        /// <summary>
        /// Quest ids still waiting for a trail. An id leaves when Retry finds its "tp0" variable
        /// set, or when DeliverTrail stores a full trail.
        /// </summary>
        private static readonly HashSet<string> trailWanted = new HashSet<string>();

        /// <summary>
        /// The Time.time from which Retry may run again; each run pushes it 30 s ahead.
        /// </summary>
        private static float nextRetry;

        // The Troldad's search for his dog: six signs laid from his camp.
        internal const string TrailQuest = "troldad_02_dog_knows";
        private const int TrailPoints = 6;

        // The Troldad's Toy: the walk back from the wooden house, five traces.
        private const int ToyPoints = 5;

        // The home: three signs laid beside the clan's ruin.
        internal const string ToyQuest = "troldad_04_lost_toy";
        internal const string HomeQuest = "troldad_05_former_home";
        private const int HomePoints = 3;

        // The first leg of a trail and every next one, in meters.
        private const float TrailStartMin = 35f;
        private const float TrailStartMax = 70f;
        private const float TrailStepMin = 50f;
        private const float TrailStepMax = 100f;
        private const float TrailCampKeep = 35f;
        /// <summary>
        /// TrailSpot refuses any trace at this distance or more from the world's centre (0, 0).
        /// </summary>
        private const float WorldEdge = 10000f;

        // The nearest ring a trace may fall back to, how far under the water
        // level a wading trace may lie, the steepest slope in degrees, and how
        // often the server is asked before the client lays a trail itself.
        private const float TrailNear = 20f;
        private const float TrailWade = 0.3f;
        private const float TrailSteep = 30f;
        private const int TrailAsks = 3;
        /// <summary>
        /// The RPC for trails. OnTrailServer answers with a count followed by that many x, z pairs,
        /// and OnTrailClient reads them back in the same order.
        /// </summary>
        private static CustomRPC trailRpc;

        // The generator the cached biome corners were read from.
        private static WorldGenerator zoneCornersOf;

        /// <summary>
        /// The round GroundRank checks about a crate or land spot. 87.5 is Reach(50), that is 50 ×
        /// 1.75.
        /// </summary>
        private const float PlaceReach = 87.5f;
        private const float TraceReach = 35f;

        // How far of a biome must lie all round a place said to be deep in it.
        private const float ForestDeep = 40f;

        // The cell the quest giver's reachable land is measured in.
        private const float Cell = 32f;
        /// <summary>
        /// Cache of the last LandFrom flood: the cell keys, the origin it started from and the
        /// reach it covered. A later call with an origin within 1 m and a reach no larger reuses
        /// it.
        /// </summary>
        private static HashSet<long> land;
        private static Vector2 landOrigin;
        private static float landReach;

        // The crate a messenger fetches: a building between 350 and 1000 meters
        // from the quest giver's camp.
        private const float CrateMin = 350f;
        private const float CrateMax = 1000f;
        private const float CrateDry = 1f;

        // How many of the nearest buildings in the ring the crate's draw is among.
        private const int CratePick = 4;

        /// <summary>
        /// The least distances from the giver for the clan's ruin and for the Toy quest's wooden
        /// house. LandPlace takes them as its min and SpecOf uses them as MinDist.
        /// </summary>
        private const float ClanMin = 450f;
        private const float ToyMin = 120f;

        /// <summary>
        /// The least distance from Grimvald for the tower that LandPlace looks for.
        /// </summary>
        private const float TowerMin = 300f;

        private const float LandNear = 1000f;

        /// <summary>
        /// DungeonPlace puts dungeons at least this far from the giver first and nearer ones at the
        /// end of its list. Several specs also use it as MinDist.
        /// </summary>
        private const float DungeonMin = 200f;

        // How far the quest giver's own dry land is followed.
        private const float LandReach = 3000f;

        /// <summary>
        /// The zone system's water level, or 30 when no zone system exists yet. Trail, crate and
        /// land checks all measure heights against it.
        /// </summary>
        private static float Sea =>
            ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>
        /// False when no network instance exists, so code running before login takes the client
        /// path.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // The ground's height, asked of the terrain generator alone, so it is
        // known for tiles that are not loaded.
        private static float Height(Vector2 p) => WorldGenerator.instance.GetHeight(p.x, p.y);
        /// <summary>
        /// The unit vector at angle a in radians, measured from +x toward +y. Dir(0) is (1, 0) and
        /// Dir(π/2) is (0, 1).
        /// </summary>
        private static Vector2 Dir(float a) => new Vector2(Mathf.Cos(a), Mathf.Sin(a));

        internal static void Init()
        {
            // Registers both RPCs with Jotunn. Each pairs a server handler that searches and
            // answers with a client handler that stores the answer.
            rpc = NetworkManager.Instance.AddRPC(
                "IT_FindBuilding",
                OnServer,
                OnClient);
            trailRpc = NetworkManager.Instance.AddRPC(
                "IT_QuestTrail",
                OnTrailServer,
                OnTrailClient);
        }

        // If a question was sent before the zones generated, or before we logged
        // in, or the answer was lost, it is asked again now, every 30 s while still needed.
        internal static void Retry()
        {
            // Runs at most once per 30 s of game time, and not before a network instance exists.
            if (Time.time < nextRetry || ZNet.instance == null)
            {
                return;
            }

            nextRetry = Time.time + 30f;

            // ToList copies each set, so ids can be removed inside the loop.
            foreach (string id in sitesWanted.ToList())
            {
                QuestDef sq = QuestCatalog.Get(id);
                // A quest that is missing, not active or already has its target "t" needs no more
                // asking.
                if (sq == null || QuestProgress.GetState(sq) != QuestState.Active ||
                    QuestProgress.Var(sq, "t") != null)
                {
                    sitesWanted.Remove(id);
                    continue;
                }
                QuestSites.LayRudySite(sq);
            }

            foreach (string id in wanted.ToList())
            {
                QuestDef q = QuestCatalog.Get(id);
                if (q == null || QuestProgress.GetState(q) != QuestState.Active ||
                    QuestProgress.Var(q, "t") != null)
                {
                    wanted.Remove(id);
                    continue;
                }
                // The origin is the stored "o" vector, else the giver's current position. With
                // neither, the id stays in the set and is tried again next cycle.
                Vector2? origin = QuestProgress.Vec(q, "o");
                if (!origin.HasValue && ItBridge.TryTraderPosition(q.TraderId, out Vector3 tp))
                {
                    origin = new Vector2(tp.x, tp.z);
                }
                if (origin.HasValue)
                {
                    // Only x and z of the origin are used, so y is left at 0.
                    RequestBuilding(q, new Vector3(origin.Value.x, 0f, origin.Value.y));
                }
            }

            // Trails asked again until their points are chosen and laid.
            foreach (string id in trailWanted.ToList())
            {
                // For trails, "tp0" (the first stored point) marks the quest as done, not "t".
                QuestDef q = QuestCatalog.Get(id);
                if (q == null || QuestProgress.GetState(q) != QuestState.Active ||
                    QuestProgress.Var(q, "tp0") != null)
                {
                    trailWanted.Remove(id);
                    continue;
                }
                Vector2? origin = QuestProgress.Vec(q, "o");
                if (!origin.HasValue && ItBridge.TryTraderPosition(q.TraderId, out Vector3 tp))
                {
                    origin = new Vector2(tp.x, tp.z);
                }
                if (origin.HasValue)
                {
                    RequestTrail(q, new Vector3(origin.Value.x, 0f, origin.Value.y));
                }
            }
        }

        /// <summary>
        /// Adds or removes a quest among the sites that Retry keeps laying.
        /// </summary>
        internal static void WantSite(string questId, bool wanted)
        {
            if (wanted) sitesWanted.Add(questId); else sitesWanted.Remove(questId);
        }

        // Reading back a save: every active quest still waiting for its place
        // or its trail is asked again.
        internal static void Resume()
        {
            // Each Rudy site quest that is active and has no target yet goes back into the site
            // set.
            foreach (string id in QuestSites.RudySites)
            {
                QuestDef sq = QuestCatalog.Get(id);
                if (sq != null && QuestProgress.GetState(sq) == QuestState.Active &&
                    QuestProgress.Var(sq, "t") == null)
                {
                    sitesWanted.Add(id);
                }
            }
            // Only quests that QuestWorld.NeedsBuilding names are asked again for a building.
            foreach (QuestDef q in QuestCatalog.All)
            {
                if (QuestProgress.GetState(q) == QuestState.Active &&
                    QuestProgress.Var(q, "t") == null && QuestWorld.NeedsBuilding(q.Id))
                {
                    wanted.Add(q.Id);
                }
            }
            // The dog trail is wanted again only while no first point "tp0" is stored.
            QuestDef trail = QuestCatalog.Get(TrailQuest);
            if (trail != null && QuestProgress.GetState(trail) == QuestState.Active &&
                QuestProgress.Var(trail, "tp0") == null)
            {
                trailWanted.Add(trail.Id);
            }
            // The Troldad's Toy: a save taken before its trail was added goes on
            // without the trail, one step further.
            QuestDef toy = QuestCatalog.Get(ToyQuest);
            if (toy != null && QuestProgress.GetState(toy) == QuestState.Active)
            {
                // With no "v2" mark, the quest moves one step on, capped at the last objective,
                // and "v2" is set to "old" so this happens once. With four objectives, step 0
                // becomes 1 and step 3 stays 3.
                if (QuestProgress.Var(toy, "v2") == null)
                {
                    QuestProgress.SetStep(toy, Mathf.Min(
                        QuestProgress.Step(toy) + 1, toy.Objectives.Count - 1));
                    QuestProgress.SetVar(toy, "v2", "old");
                    Plugin.Instance.LoggerGarden("Quest " + toy.Id + ": taken before its trail was added; it goes on without the trail, at step " + QuestProgress.Step(toy) + ".");
                }
                else if (QuestProgress.Var(toy, "v2") == "1" &&
                    QuestProgress.Step(toy) == 0 && QuestProgress.Var(toy, "tp0") == null)
                {
                    // Only a quest marked "1" that is still on step 0 and has no trail is asked
                    // for one.
                    trailWanted.Add(toy.Id);
                }
            }
            QuestDef home = QuestCatalog.Get(HomeQuest);
            if (home != null)
            {
                // An older version laid the signs as a trail; they are cleared and
                // laid anew beside the clan's ruin.
                if (QuestProgress.GetState(home) == QuestState.Active &&
                    QuestProgress.Var(home, "tp0") != null && QuestProgress.Var(home, "v3") == null &&
                    QuestProgress.Step(home) <= 1)
                {
                    // Clears every variable named c0 or t, or starting with site, tp, tc or ti. It
                    // runs only while the quest is active, "tp0" is set, "v3" is not, and the step
                    // is 0 or 1.
                    foreach (string n in QuestProgress.VarNames(home))
                    {
                        if (n == "c0" || n == "t" || n.StartsWith("site", StringComparison.Ordinal) ||
                            n.StartsWith("tp", StringComparison.Ordinal) ||
                            n.StartsWith("tc", StringComparison.Ordinal) ||
                            n.StartsWith("ti", StringComparison.Ordinal))
                        {
                            QuestProgress.SetVar(home, n, null);
                        }
                    }
                    Plugin.Instance.LoggerGarden("Quest " + home.Id + ": its signs were laid as a trail by an older version; they are laid anew beside the clan's ruin.");
                }
                // The clearing above removes "tp0", so the same quest passes this check and its
                // signs are asked for again.
                if (QuestProgress.GetState(home) == QuestState.Active &&
                    QuestProgress.Var(home, "tp0") == null)
                {
                    trailWanted.Add(home.Id);
                }
            }
        }

        // Asks for a quest's place again, from its stored origin or the giver's
        // position; without either it waits for the next retry.
        internal static void AskAgain(QuestDef q)
        {
            Vector2? origin = QuestProgress.Vec(q, "o");
            if (!origin.HasValue && ItBridge.TryTraderPosition(q.TraderId, out Vector3 tp))
            {
                origin = new Vector2(tp.x, tp.z);
            }
            if (origin.HasValue)
            {
                RequestBuilding(q, new Vector3(origin.Value.x, 0f, origin.Value.y));
            }
            else
            {
                // Without an origin, the id waits in the set for Retry, which looks for the origin
                // again.
                wanted.Add(q.Id);
            }
        }

        /// <summary>
        /// Marks the quest as wanted, then finds its place. The server searches at once and
        /// delivers. A client sends the quest id, the origin's x and z, and the stored "skip"
        /// count. A "skip" that is missing or not a number is read as 0, so the first candidate is
        /// taken.
        /// </summary>
        internal static void RequestBuilding(QuestDef q, Vector3 origin)
        {
            wanted.Add(q.Id);
            int skip = 0;
            int.TryParse(QuestProgress.Var(q, "skip"), out skip);
            if (IsServer)
            {
                // The server answers itself at once, with the same skip a client would have sent.
                Deliver(q.Id, FindBuilding(q.Id, new Vector2(origin.x, origin.z), skip));
                return;
            }
            ZNetPeer host = ZNet.instance.GetServerPeer();
            if (host == null)
            {
                // With no server peer yet, the next Retry asks.
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(q.Id);
            pkg.Write(origin.x);
            pkg.Write(origin.z);
            pkg.Write(skip);
            // The order here (id, x, z, skip) is the order OnServer reads.
            rpc.SendPackage(host.m_uid, pkg);
        }

        // The server's half of the question: it looks in its own world and
        // answers only what it found.
        private static IEnumerator OnServer(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            // Skip is read only when bytes remain, so a question without it, as RequestExtra
            // sends, counts as skip 0.
            int skip = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;

            Vector2? target = FindBuilding(id, new Vector2(x, z), skip);

            // The answer always has four fields: the id, a found flag, then x and z, which are
            // zero when nothing was found. OnClient reads them in this order.
            ZPackage answer = new ZPackage();
            answer.Write(id);
            answer.Write(target.HasValue);
            answer.Write(target.HasValue ? target.Value.x : 0f);
            answer.Write(target.HasValue ? target.Value.y : 0f);
            rpc.SendPackage(sender, answer);
            yield return null;
        }

        /// <summary>
        /// Turns the server's answer into a nullable target (null when the flag is false) and hands
        /// it to Deliver, just as the server does for its own searches.
        /// </summary>
        private static IEnumerator OnClient(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            bool found = pkg.ReadBool();
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            Vector2? target = found ? new Vector2(x, z) : (Vector2?)null;
            Deliver(id, target);
            yield return null;
        }

        // How many points a Troldad's trail lies in.
        private static int TrailCount(string questId) =>
            questId == ToyQuest ? ToyPoints : questId == HomeQuest ? HomePoints : TrailPoints;

        // Lay a quest's trail: on the server at once, on a client by asking the
        // server, and after a few unanswered questions on the client itself.
        internal static void RequestTrail(QuestDef q, Vector3 origin)
        {
            // The id is marked wanted first, so Retry still asks even when no network exists yet.
            trailWanted.Add(q.Id);
            if (ZNet.instance == null)
            {
                return;
            }
            if (IsServer)
            {
                DeliverTrail(q.Id, LayTrail(q.Id, new Vector2(origin.x, origin.z)));
                return;
            }
            // A missing count reads as 0. After TrailAsks (3) questions, the client lays the trail
            // from its own world generator. The Toy quest is the exception while its house target
            // "t" is unknown, since that trail starts at the house.
            trailAsked.TryGetValue(q.Id, out int asked);
            if (asked >= TrailAsks)
            {
                if (q.Id == ToyQuest && QuestProgress.Var(q, "t") == null)
                {
                    // Its trail starts from the house, which is not known here yet.
                    return;
                }
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the server did not answer " + asked + " times; the trail is laid here (the locations of the world are not known here).");
                DeliverTrail(q.Id, LayTrail(q.Id, new Vector2(origin.x, origin.z)));
                return;
            }
            ZNetPeer host = ZNet.instance.GetServerPeer();
            if (host == null)
            {
                return;
            }
            // The count rises only when a question is actually sent. With no server peer, nothing
            // is counted.
            trailAsked[q.Id] = asked + 1;
            ZPackage pkg = new ZPackage();
            pkg.Write(q.Id);
            pkg.Write(origin.x);
            pkg.Write(origin.z);
            trailRpc.SendPackage(host.m_uid, pkg);
        }

        /// <summary>
        /// Lays the trail in the server's world and answers with the id, the number of points, then
        /// each point's x and z. An empty list is sent as a count of 0.
        /// </summary>
        private static IEnumerator OnTrailServer(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            List<Vector2> points = LayTrail(id, new Vector2(x, z));
            ZPackage answer = new ZPackage();
            answer.Write(id);
            answer.Write(points.Count);
            foreach (Vector2 p in points)
            {
                answer.Write(p.x);
                answer.Write(p.y);
            }
            trailRpc.SendPackage(sender, answer);
            yield return null;
        }

        /// <summary>
        /// Reads as many x, z pairs as the count says and delivers them. DeliverTrail turns away a
        /// short list.
        /// </summary>
        private static IEnumerator OnTrailClient(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            int n = pkg.ReadInt();
            List<Vector2> points = new List<Vector2>();
            for (int i = 0; i < n; i++)
            {
                float x = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                points.Add(new Vector2(x, z));
            }
            DeliverTrail(id, points);
            yield return null;
        }

        // A trail with fewer points than the quest needs is not stored; the
        // quest is reported as lacking a place and asked again.
        private static void DeliverTrail(string questId, List<Vector2> points)
        {
            // A quest that is gone, not active or already has "tp0" ignores the answer, so a late
            // or repeated reply changes nothing.
            QuestDef q = QuestCatalog.Get(questId);
            if (q == null || QuestProgress.GetState(q) != QuestState.Active ||
                QuestProgress.Var(q, "tp0") != null)
            {
                return;
            }
            // The Toy quest needs 5 points: a list of 4 is refused and reported through
            // QuestTrouble.NoPlace, and the id stays in trailWanted for Retry.
            if (points == null || points.Count < TrailCount(questId))
            {
                Plugin.Instance.LoggerGarden("Quest " + questId + ": no ground found for its trail (asking again in half a minute).");
                QuestTrouble.NoPlace(q);
                return;
            }
            // A full trail ends the asking: the id leaves both the wanted set and the ask count
            // before QuestSites stores the points.
            trailWanted.Remove(questId);
            trailAsked.Remove(questId);
            QuestSites.StoreTrail(q, points);
        }

        /// <summary>
        /// Lays the points of one of the three trail quests. It returns an empty list for any other
        /// id, or when no world generator exists. The Toy trail walks out from the house and is
        /// reversed; the Home signs are three copies of the clan ruin's position; the dog trail
        /// walks out from the origin.
        /// </summary>
        private static List<Vector2> LayTrail(string questId, Vector2 origin)
        {
            List<Vector2> points = new List<Vector2>();
            if (WorldGenerator.instance == null)
            {
                return points;
            }
            if (questId == ToyQuest)
            {
                // The trail goes back from the wooden house toward the giver
                // and is then turned round, so it leads to the house.
                Vector2 giver = FromGiver("troldad", origin);
                QuestDef toyDef = QuestCatalog.Get(ToyQuest);
                // The server finds the house with FindBuilding from the giver's position. A client
                // can only use the target "t" already stored in its quest.
                Vector2? toyHouse = !IsServer ? toyDef == null ? (Vector2?)null
                    : QuestProgress.Vec(toyDef, "t") : FindBuilding(questId, giver, 0);
                if (!toyHouse.HasValue)
                {
                    return points;
                }
                // The draw is seeded by the world and the quest, so server and client lay the same
                // Toy trail in one world.
                System.Random lot = LotOf(questId + "/trail");
                Vector2 d = giver - toyHouse.Value;
                // The first heading points from the house back toward the giver, in degrees from 0
                // to 360. If the giver is within 1 m of the house, it is -1, which lets TrailTry
                // take any direction. A giver at (100, 0) and a house at (0, 0) give 0°.
                float toHouse = d.sqrMagnitude > 1f
                    ? Mathf.Repeat(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, 360f) : -1f;
                Vector2? previous = toyHouse.Value;
                // Each step goes 50 to 100 m on from the last point. A step that finds no spot
                // ends the loop early, leaving fewer than five points for DeliverTrail to refuse.
                for (int i = 0; i < ToyPoints; i++)
                {
                    previous = TrailNext(previous.Value, TrailStepMin, TrailStepMax, ref toHouse, lot, TroldadLand, true);
                    if (!previous.HasValue)
                    {
                        break;
                    }
                    points.Add(previous.Value);
                }
                // Once reversed, the list starts with the trace farthest from the house and ends
                // with the one nearest it, so it is walked toward the house.
                points.Reverse();
                Plugin.Instance.LoggerGarden("Quest " + questId + ": trail of " + points.Count + " / " + ToyPoints + " points laid back from the house at " + toyHouse.Value.ToString("F0") + (points.Count > 0 ? ", first trace " + Vector2.Distance(toyHouse.Value, points[0]).ToString("F0") + " m from it, last " + Vector2.Distance(toyHouse.Value, points[points.Count - 1]).ToString("F0") + " m." : "."));
                return points;
            }
            if (questId == HomeQuest)
            {
                // The three signs stand beside the clan's ruin.
                QuestDef clanSpot = QuestCatalog.Get("troldad_03_clan_remains");
                // The server searches for the clan's ruin from the giver's position. A client uses
                // the ruin stored as "t" in the clan quest.
                Vector2? clan = !IsServer ? clanSpot == null ? (Vector2?)null
                    : QuestProgress.Vec(clanSpot, "t") : FindBuilding("troldad_03_clan_remains", FromGiver("troldad", origin), 0);
                if (!clan.HasValue)
                {
                    return points;
                }
                // All three points are the ruin's own position.
                for (int i = 0; i < HomePoints; i++)
                {
                    points.Add(clan.Value);
                }
                Plugin.Instance.LoggerGarden("Quest " + questId + ": its " + HomePoints + " signs and the remains of the home stand beside the clan's place at " + clan.Value.ToString("F0") + ".");
                return points;
            }
            if (questId != TrailQuest)
            {
                return points;
            }
            // The dog trail starts with no heading and uses an unseeded draw, so it is not
            // repeatable. The first leg goes 35 to 70 m, each next one 50 to 100 m. It stops at
            // six points or at the first step that finds nothing.
            float heading = -1f;
            Vector2? at = TrailNext(origin, TrailStartMin, TrailStartMax, ref heading, null, TroldadLand, true);
            for (int i = 0; at.HasValue && i < TrailPoints; i++)
            {
                points.Add(at.Value);
                if (i < TrailPoints - 1)
                {
                    at = TrailNext(at.Value, TrailStepMin, TrailStepMax, ref heading, null, TroldadLand, true);
                }
            }
            Plugin.Instance.LoggerGarden("Quest " + questId + ": trail of " + points.Count + " / " + TrailPoints + " points laid from " + origin.ToString("F0") + (points.Count > 0 ? ", first at " + Vector2.Distance(origin, points[0]).ToString("F0") + " m, last at " + Vector2.Distance(origin, points[points.Count - 1]).ToString("F0") + " m." : "."));
            return points;
        }

        // The land a Troldad's trail lies in.
        private const Heightmap.Biome TroldadLand = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest;
        /// <summary>
        /// Biomes at heightmap cell corners, keyed by the two corner indices packed into one long.
        /// It is cleared when the world generator changes or when it passes 200000 entries.
        /// </summary>
        private static readonly Dictionary<long, Heightmap.Biome> zoneCorner = new Dictionary<long, Heightmap.Biome>();
        /// <summary>
        /// Returns the biome at corner (k, l), asking the world generator only the first time that
        /// corner is needed.
        /// </summary>
        private static Heightmap.Biome ZoneCorner(int k, int l)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world != zoneCornersOf)
            {
                zoneCornersOf = world;
                zoneCorner.Clear();
            }
            // A heightmap cell is 64 m and the southwest corner of cell (k, l)
            // is (k * 64 - 32, l * 64 - 32).
            long key = unchecked((long)k << 32 ^ (uint)l);
            if (zoneCorner.TryGetValue(key, out Heightmap.Biome b))
            {
                return b;
            }
            if (zoneCorner.Count > 200000)
            {
                zoneCorner.Clear();
            }
            b = world.GetBiome(k * 64f - Cell, l * 64f - Cell, 0.02f);
            zoneCorner[key] = b;
            return b;
        }

        // Whether a point lies in the biome, and, within the given round, every
        // corner of the heightmap cells it touches lies in the biome or beside it.
        internal static bool GroundIs(Vector2 p, Heightmap.Biome biome, float round = 0f, Heightmap.Biome beside = 0)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null)
            {
                return false;
            }
            // The point's own biome must match first; the corner checks below only narrow that
            // further.
            if ((world.GetBiome(p.x, p.y, 0.02f) & biome) == 0)
            {
                return false;
            }
            // Corners may show the biome asked for or the one named beside, such as Ocean in
            // TrailSpot's deep check.
            Heightmap.Biome accept = biome | beside;
            // Cell k spans k × 64 - 32 to k × 64 + 32, so adding 32 and dividing by 64 gives the
            // cell a coordinate falls in. x = 100 with round 35 gives cells 1 to 2; round 0 gives
            // cell 2 alone.
            int x0 = Mathf.FloorToInt((p.x - round + Cell) / 64f), x1 = Mathf.FloorToInt((p.x + round + Cell) / 64f);
            int z0 = Mathf.FloorToInt((p.y - round + Cell) / 64f), z1 = Mathf.FloorToInt((p.y + round + Cell) / 64f);
            for (int kx = x0; kx <= x1; kx++)
            {
                for (int kz = z0; kz <= z1; kz++)
                {
                    // dx and dz run from p to the nearest point of the cell. A cell whose nearest
                    // point lies further than round is skipped, so only cells the circle touches
                    // are tested. With round 0, only a cell containing p passes.
                    float dx = Mathf.Clamp(p.x, kx * 64f - Cell, kx * 64f + Cell) - p.x, dz = Mathf.Clamp(p.y, kz * 64f - Cell, kz * 64f + Cell) - p.y;
                    if (dx * dx + dz * dz > round * round)
                    {
                        continue;
                    }
                    // A single corner outside the accepted biomes fails the whole test.
                    if ((ZoneCorner(kx, kz) & accept) == 0 || (ZoneCorner(kx + 1, kz) & accept) == 0 ||
                        (ZoneCorner(kx, kz + 1) & accept) == 0 || (ZoneCorner(kx + 1, kz + 1) & accept) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // How good a ground point is for a biome: 0 whole round it, 1 its own
        // cell only, 2 the point alone, 3 not at all.
        internal static int GroundRank(Vector2 p, Heightmap.Biome biome, float round)
        {
            // A point in the biome whose own cell corners all match, but with a corner within the
            // round that does not, ranks 1.
            WorldGenerator world = WorldGenerator.instance;
            if (world == null || (world.GetBiome(p.x, p.y, 0.02f) & biome) == 0)
            {
                return 3;
            }
            if (!GroundIs(p, biome))
            {
                return 2;
            }
            if (round > 0f && !GroundIs(p, biome, round))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Scales a radius by 1.75. PlaceReach and TraceReach are Reach(50) and Reach(20).
        /// </summary>
        internal static float Reach(float radius) => radius * 1.75f;

        // A point in the biome with nothing of another biome within two steps.
        private static bool Deep(Vector2 p, Heightmap.Biome biome, Heightmap.Biome beside = 0)
        {
            if ((WorldGenerator.instance.GetBiome(p.x, p.y, 0.02f) & biome) == 0)
            {
                return false;
            }
            // With TrailNear at 20 m, this samples eight headings 45° apart at 20 m and at 40 m,
            // sixteen points in all. It fails at the first point in neither the biome nor the one
            // beside.
            for (int ring = 1; ring <= 2; ring++)
            {
                for (int h = 0; h < 8; h++)
                {
                    Vector2 q = p + Dir(h * Mathf.PI / 4f) * (TrailNear * ring);
                    if ((WorldGenerator.instance.GetBiome(q.x, q.y, 0.02f) & (biome | beside)) == 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // A spot a trace lies on: inside the world, in the biome asked for, at
        // least as high as the floor, not steep, deep in the biome when asked,
        // away from camps and outside any location.
        private static bool TrailSpot(Vector2 p, float floor, Heightmap.Biome only = 0, bool deep = false)
        {
            // The checks stop at the first failure, so InLocation, which walks 25 zones, runs only
            // for a point that passed the rest. The deep check lets Ocean corners pass, and camps
            // must be at least 35 m away.
            if (p.magnitude >= WorldEdge
                || (only != 0 && (WorldGenerator.instance.GetBiome(p.x, p.y, 0.02f) & only) == 0)
                || Height(p) < floor
                || !TrailGentle(p)
                || (deep && !GroundIs(p, only, 35f, Heightmap.Biome.Ocean)) || QuestSites.NearCamp(p, 35f))
            {
                return false;
            }
            return !InLocation(p);
        }

        // No slope steeper than thirty degrees on the four headings round a point.
        private static bool TrailGentle(Vector2 p)
        {
            // Compares the height 2 m off in each of the four axis directions. tan 30° × 2 ≈ 1.15
            // m is the most a neighbour may differ, so a 1.2 m rise over those 2 m fails.
            float h = Height(p), run = Mathf.Tan(30f * Mathf.Deg2Rad) * 2f;
            return Mathf.Abs(Height(p + new Vector2(2f, 0f)) - h) <= run
                && Mathf.Abs(Height(p - new Vector2(2f, 0f)) - h) <= run
                && Mathf.Abs(Height(p + new Vector2(0f, 2f)) - h) <= run
                && Mathf.Abs(Height(p - new Vector2(0f, 2f)) - h) <= run;
        }
        private static bool InLocation(Vector2 p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            // The point's zone and two zones on each side, 25 zones in all, are searched for a
            // location instance whose exterior radius covers the point.
            Vector3 at = new Vector3(p.x, 0f, p.y);
            Vector2s zone = ZoneSystem.GetZone(at);
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dy = -2; dy <= 2; dy++)
                {
                    if (zs.m_locationInstances.TryGetValue(new Vector2s(zone.x + dx, zone.y + dy), out ZoneSystem.LocationInstance loc))
                    {
                        Vector3 d = loc.m_position - at;
                        // Height is dropped, so only the distance on the ground plane is compared
                        // with the radius.
                        d.y = 0f;
                        if (loc.m_location != null && d.magnitude < loc.m_location.m_exteriorRadius)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // The next point of a trail: first in the asked ring, then nearer, then
        // further out ring by ring, then in shallow water.
        private static Vector2? TrailNext(Vector2 from, float lo, float hi, ref float heading, System.Random lot = null, Heightmap.Biome only = 0, bool deep = false)
        {
            // near is 20 m, or lo when lo is smaller. With lo 50 and hi 100, it tries 50–100 m
            // keeping the heading, then 20–50 m, then 100–200, 200–400 and so on, doubling while
            // the inner radius is under 20000 m. Last comes 20–100 m with wading allowed.
            float near = Mathf.Min(TrailNear, lo);
            Vector2? at = TrailTry(from, lo, hi, false, true, ref heading, lot, only, deep);
            // The nearer ring is tried only when there is room between near and lo; with lo of 20
            // or less it is skipped. Every ring after the first takes any direction.
            if (!at.HasValue && near < lo)
            {
                at = TrailSaid(TrailTry(from, near, lo, false, false, ref heading, lot, only, deep), from, "nearer, on dry ground");
            }
            float wide = hi;
            for (float fewer = hi * 2f; !at.HasValue && wide < 20000f; fewer *= 2f)
            {
                at = TrailSaid(TrailTry(from, wide, fewer, false, false, ref heading, lot, only, deep), from, "further, on dry ground");
                wide = fewer;
            }
            if (!at.HasValue)
            {
                at = TrailSaid(TrailTry(from, near, hi, true, false, ref heading, lot, only, deep), from, "in shallow water");
            }
            return at;
        }

        // Reports a point that was found outside the asked ring.
        private static Vector2? TrailSaid(Vector2? p, Vector2 from, string how)
        {
            if (p.HasValue)
            {
                Plugin.Instance.LoggerGarden("Quest trail: no ground in the asked ring, the point lies " + Vector2.Distance(from, p.Value).ToString("F0") + " m on, " + how + ".");
            }
            return p;
        }
        /// <summary>
        /// Draws up to 300 random points in the ring from a to b around from. It returns the first
        /// that is a trail spot and whose way from from passes QuestSites.PathAbove at the deeper
        /// height, and sets heading to its direction in degrees. If every draw misses, it returns
        /// null and leaves heading unchanged.
        /// </summary>
        private static Vector2? TrailTry(Vector2 from, float a, float b, bool wade, bool onwards, ref float heading, System.Random lot = null, Heightmap.Biome only = 0, bool deep = false)
        {
            // A seeded draw gives the same trail every time; without one a plain
            // random draw is used.
            float Draw(float lo, float hi) => lot == null ? UnityEngine.Random.Range(lo, hi) : lo + (hi - lo) * (float)lot.NextDouble();
            // On dry ground a trace must stand 1.5 m above the water level and its way 0.6 m above
            // it. Wading lets both lie as low as 0.3 m under it.
            float floor = wade ? Sea - TrailWade : Sea + 1.5f, deeper = wade ? Sea - TrailWade : Sea + 0.6f;
            for (int tries = 0; tries < 300; tries++)
            {
                // A walker keeps roughly the same way for the first half of the
                // tries, then any way is tried.
                float h = (onwards && heading >= 0f && tries < 150
                    ? heading + Draw(-45f, 45f) : Draw(0f, 360f)) * Mathf.Deg2Rad;
                Vector2 p = from + Dir(h) * Draw(a, b);
                if (TrailSpot(p, floor, only, deep) && QuestSites.PathAbove(from, p, deeper))
                {
                    heading = Mathf.Repeat(h * Mathf.Rad2Deg, 360f);
                    return p;
                }
            }
            return default;
        }

        // An extra place of a quest, stored under the given tag.
        internal static void RequestExtra(QuestDef q, Vector3 origin, string tag)
        {
            // The key joins the quest id and the tag with '#'. SpecOf has entries for such keys,
            // such as "grelka_03_marble_caravan#t1", and Deliver splits the key again to store the
            // answer under the tag.
            string key = q.Id + "#" + tag;
            if (IsServer)
            {
                Deliver(key, FindBuilding(key, new Vector2(origin.x, origin.z), 0));
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            pkg.Write(origin.x);
            pkg.Write(origin.z);
            rpc.SendPackage(ZNet.instance.GetServerPeer().m_uid, pkg);
        }

        /// <summary>
        /// Stores a found place. For a key with '#' after its first character, the target goes
        /// under the tag in the named quest and nothing more happens; a missing target is ignored.
        /// For a plain quest id, it stores "t" and the circle centres, or reports that no place was
        /// found.
        /// </summary>
        private static void Deliver(string questId, Vector2? target)
        {
            int cut = questId.IndexOf('#');
            if (cut > 0)
            {
                QuestDef qd = QuestCatalog.Get(questId.Substring(0, cut));
                if (qd != null && QuestProgress.GetState(qd) == QuestState.Active && target.HasValue)
                {
                    string tag = questId.Substring(cut + 1);
                    // The boss pin is added only the first time the "boss" tag is stored, and only
                    // once the quest has reached step 4.
                    bool wasGarviniaBoss = tag == "boss" && QuestProgress.Var(qd, tag) == null &&
                        QuestProgress.Step(qd) >= 4;
                    QuestProgress.SetVec(qd, tag, target.Value);
                    if (wasGarviniaBoss && Minimap.instance != null)
                    {
                        // The boss is pinned on the minimap at the stored x and z.
                        Minimap.instance.AddPin(new Vector3(target.Value.x, 0f, target.Value.y), Minimap.PinType.Boss, Tr.T("Bonemass"), true, false, 0L, default(Splatform.PlatformUserID));
                    }
                }
                return;
            }
            QuestDef q = QuestCatalog.Get(questId);
            if (q == null || QuestProgress.GetState(q) != QuestState.Active ||
                QuestProgress.Var(q, "t") != null)
            {
                return;
            }
            // With no target, the id stays in wanted, so Retry asks again.
            if (!target.HasValue)
            {
                Plugin.Instance.LoggerGarden("Quest " + questId + ": no suitable location found (asking again in half a minute).");
                QuestTrouble.NoPlace(q);
                return;
            }
            wanted.Remove(questId);
            QuestProgress.SetVec(q, "t", target.Value);
            // Every objective with a circle gets one centre, set a little off the target.
            Vector2 c = Offset(target.Value, q.Objectives[0].Radius);
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                if (QuestObjectives.HasCircle(q.Objectives[i]))
                {
                    QuestProgress.SetVec(q, "c" + i, c);
                }
            }
            QuestSites.AfterTarget(q, target.Value);
        }

        // A goal circle's centre: between 0.3 and 0.75 of the radius off the
        // target, in any direction.
        internal static Vector2 Offset(Vector2 target, float radius, System.Random lot = null)
        {
            // Radius 100 and a draw of 0.5 give 100 × (0.3 + 0.45 × 0.5) = 52.5 m off. With a
            // seeded lot, the distance and the turn are its next two draws.
            float off = radius * (lot != null ? 0.3f + 0.45f * (float)lot.NextDouble()
                : UnityEngine.Random.Range(0.3f, 0.75f));
            float turn = lot != null ? (float)lot.NextDouble() : UnityEngine.Random.value;
            return target + Dir(turn * Mathf.PI * 2f) * off;
        }

        /// <summary>
        /// Packs a cell's x into the high 32 bits and z, as uint, into the low ones, the same
        /// packing ZoneCorner uses.
        /// </summary>
        private static long Key(int x, int z) => (long)x << 32 ^ (uint)z;

        /// <summary>
        /// A cell is walkable when the ground at its centre (x × 32, z × 32) is higher than 1 m
        /// under the water level, so water up to 1 m deep still joins land.
        /// </summary>
        private static bool Walkable(int x, int z) => Height(new Vector2(x * Cell, z * Cell)) > Sea - 1f;

        // The cells of dry land reachable on foot from the origin, within reach;
        // the last answer is kept for the same origin.
        private static HashSet<long> LandFrom(Vector2 origin, float reach)
        {
            // Reused only for an origin within 1 m and a reach no larger than the cached one. Any
            // other call floods anew and replaces the cache.
            if (land != null && (landOrigin - origin).sqrMagnitude < 1f && landReach >= reach)
            {
                return land;
            }
            HashSet<long> cells = new HashSet<long>();
            Queue<Vector2Int> open = new Queue<Vector2Int>();
            // Cells are centred on multiples of 32 m, so rounding finds the cell the origin lies
            // in.
            int cx = Mathf.RoundToInt(origin.x / Cell);
            int cz = Mathf.RoundToInt(origin.y / Cell);
            // A camp by the water starts from the nearest ring that has land.
            for (int r = 0; r <= 4 && open.Count == 0; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dz = -r; dz <= r; dz++)
                    {
                        // Only the border of the square ring at Chebyshev distance r is tested,
                        // and every walkable cell of the first ring that has any becomes a
                        // starting cell. If none is found within 4 cells (about 128 m), the result
                        // is empty.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) == r && Walkable(cx + dx, cz + dz) &&
                            cells.Add(Key(cx + dx, cz + dz)))
                        {
                            open.Enqueue(new Vector2Int(cx + dx, cz + dz));
                        }
                    }
                }
            }
            // The flood stays inside a circle of limit cells round the origin cell. Reach 3000
            // gives ceil(3000 / 32) = 94 cells.
            int limit = Mathf.CeilToInt(reach / Cell);
            while (open.Count > 0)
            {
                Vector2Int c = open.Dequeue();
                // The four neighbours are +x, -x, +z and -z. Diagonals are not followed, so land
                // joined only at a corner is not reached.
                for (int k = 0; k < 4; k++)
                {
                    int x = c.x + (k == 0 ? 1 : k == 1 ? -1 : 0);
                    int z = c.y + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= limit * limit &&
                        !cells.Contains(Key(x, z)) && Walkable(x, z))
                    {
                        cells.Add(Key(x, z));
                        open.Enqueue(new Vector2Int(x, z));
                    }
                }
            }
            // The new flood replaces the cache, together with the origin and reach it was made
            // for.
            land = cells;
            landOrigin = origin;
            landReach = reach;
            return cells;
        }

        /// <summary>
        /// A point is on the land when its own cell or any of the eight around it is in the flood,
        /// so a location up to one cell off the flooded land still counts.
        /// </summary>
        private static bool OnLand(HashSet<long> cells, Vector2 p)
        {
            int x = Mathf.RoundToInt(p.x / Cell);
            int z = Mathf.RoundToInt(p.y / Cell);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (cells.Contains(Key(x + dx, z + dz)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // What each quest looks for: location names, biome, whether it must lie
        // on the giver's land, the distance band and how many candidates to draw from.
        internal static Spec SpecOf(string questId)
        {
            // Exact asks FindIn for whole-name matches; without it a name only has to contain the
            // text, so "Crypt" also matches Crypt2. Skip drops that many nearest candidates first,
            // and Pick is how many of the next nearest are drawn from.
            switch (questId)
            {
                case "midka_q1_supplies":
                    return new Spec { Names = new[] { "StoneHouse3", "StoneHouse4" }, Exact = true, Biome = Heightmap.Biome.BlackForest, Land = false, MinDist = CrateMin, Pick = 4 };
                case "midka_q2_miki":
                    return new Spec { Names = new[] { "TrollCave02" }, Exact = true, Biome = Heightmap.Biome.BlackForest, Land = false, MinDist = DungeonMin };
                case "grelka_01_lost_runes":
                    return new Spec { Names = new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = DungeonMin, MaxDist = 4000f, Pick = 3 };
                case "grelka_02_sap_collectors":
                    return new Spec { Names = new[] { "Mistlands_Excavation1", "Mistlands_Excavation2" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = 100f, MaxDist = 4000f, Pick = 3 };
                case "grelka_03_marble_caravan#t1":
                    return new Spec { Names = new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = 30f, MaxDist = 6000f, Pick = 1, Skip = 0 };
                case "grelka_03_marble_caravan#t2":
                    return new Spec { Names = new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = 30f, MaxDist = 6000f, Pick = 1, Skip = 1 };
                case "grelka_03_marble_caravan#t3":
                    return new Spec { Names = new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = 30f, MaxDist = 6000f, Pick = 1, Skip = 2 };
                case "grelka_04_grandfathers_outpost":
                    return new Spec { Names = new[] { "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower3_ruined_new" }, Exact = true, Biome = Heightmap.Biome.Mistlands, Land = true, MinDist = 0f, MaxDist = 6000f, Pick = 3 };
                case "midka_q5_ectoplasm":
                    return new Spec { Names = new[] { "Crypt2", "Crypt3", "Crypt4" }, Exact = true, Biome = Heightmap.Biome.BlackForest, Land = false, MinDist = DungeonMin };
                case "garvinia_01_man_who_came_back":
                    return new Spec { Names = new[] { "SunkenCrypt" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 250f, MaxDist = 3000f, Pick = 4 };
                case "garvinia_04_name_on_stone":
                    return new Spec { Names = new[] { "SunkenCrypt" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 250f, MaxDist = 3000f, Pick = 4 };
                case "garvinia_04_name_on_stone#boss":
                case "garvinia_05_proof_of_worth":
                    return new Spec { Names = new[] { "Bonemass" }, Biome = Heightmap.Biome.None, Land = false, MinDist = 0f };
                case "garvinia_02_stolen_standard":
                    return new Spec { Names = new[] { "SwampRuin" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 300f, MaxDist = 2000f, Pick = 5 };
                case "mokra_02_juicy_rumor":
                    return new Spec { Names = new[] { "SwampHut" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 300f, MaxDist = 2500f, Pick = 5 };
                case "mokra_03_who_slept":
                    return new Spec { Names = new[] { "SunkenCrypt" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 250f, MaxDist = 3000f, Pick = 4 };
                case "mokra_04_beautiful_smell":
                    return new Spec { Names = new[] { "SwampHut", "SwampRuin" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 300f, MaxDist = 2500f, Pick = 6 };
                case "mokra_05_gossip_of_the_dead":
                    return new Spec { Names = new[] { "Grave1" }, Biome = Heightmap.Biome.Swamp, Land = false, MinDist = 300f, MaxDist = 3000f, Pick = 4 };
                case "hrothgar_02_paper_cuts_deeper":
                    return new Spec { Names = new[] { "MountainCave02" }, Biome = Heightmap.Biome.None, Land = false, MinDist = 150f, MaxDist = 4000f, Pick = 3 };
                case "hrothgar_04_firewood":
                    return new Spec { Names = new[] { "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04" }, Biome = Heightmap.Biome.None, Land = false, MinDist = DungeonMin, MaxDist = 4000f, Pick = 1 };
                case "ylva_03_the_words_for_calm":
                    return new Spec { Names = new[] { "StoneTowerRuins04", "StoneTowerRuins05" }, Biome = Heightmap.Biome.None, Land = false, MinDist = DungeonMin, MaxDist = 4000f, Pick = 3 };
                case "ragnar_04_the_smell_gets_out":
                    return new Spec { Names = new[] { "GoblinCamp" }, Biome = Heightmap.Biome.None, Land = false, MinDist = 0f, Pick = 1 };
                case "bjarki_01_old_cultivator":
                    return new Spec { Names = new[] { "WoodFarm1" }, Biome = Heightmap.Biome.None, Land = false, MinDist = 0f, Pick = 1 };
                case "ragnar_05_book_at_the_bottom":
                    return new Spec { Names = new[] { "TarPit" }, Biome = Heightmap.Biome.None, Land = false, MinDist = 0f, Pick = 1 };
                case "tyrron_04_combat_test":
                    return new Spec { Names = new[] { "Mistlands_DvergrTownEntrance" }, Biome = Heightmap.Biome.Mistlands, Land = false, MinDist = 150f, MaxDist = 4000f, Pick = 3 };
                case "rudy_05_hunted":
                    return new Spec { Names = new[] { "Crypt" }, Biome = Heightmap.Biome.BlackForest, Land = true, MinDist = CrateMin, Pick = 3 };
                case "troldad_03_clan_remains":
                    return new Spec { Names = new[] { "Ruin1", "Ruin2" }, Exact = true, Biome = Heightmap.Biome.BlackForest, Land = true, MinDist = ClanMin, Pick = 4 };
                case ToyQuest:
                    return new Spec { Names = new[] { "WoodHouse", "Ruin" }, Biome = Heightmap.Biome.Meadows, Land = true, MinDist = ToyMin, Pick = 4 };
                // Any other id looks for a name containing "StoneHouse", in any biome, on the
                // giver's land, at least 500 m away.
                default:
                    return new Spec { Names = new[] { "StoneHouse" }, Biome = Heightmap.Biome.None, Land = true, MinDist = 500f };
            }
        }

        // Locations that are not ordinary buildings: this mod's own, dungeons,
        // vendors, altars and the like.
        private static bool NotBuilding(string name)
        {
            // The prefix checks and the list below ignore case. The list matches anywhere in the
            // name, so "Crypt" covers every crypt name and "_sunk" any name that holds it.
            if (name.StartsWith("IT_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("TD_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            foreach (string n in NotBuildings)
            {
                if (name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // A crate: a stone house of the Black Forest in the ring, else another
        // building of the Black Forest or the Meadows, else dry ground of either
        // biome in the ring, else ground nearer in.
        private static Vector2? CratePlace(string questId, Vector2 origin)
        {
            List<KeyValuePair<float, Vector2>> ring = new List<KeyValuePair<float, Vector2>>(),
                meadows = new List<KeyValuePair<float, Vector2>>(), forest = new List<KeyValuePair<float, Vector2>>();
            // Only locations 350 to 1000 m away whose biome is exactly Meadows or Black Forest are
            // kept. The named stone houses of the Black Forest go in the first list, and other
            // buildings are split by biome.
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                string name = place.m_location?.m_prefabName;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                Vector2 loc = new Vector2(place.m_position.x, place.m_position.z);
                float d = Vector2.Distance(origin, loc);
                if (d < CrateMin || d > 1000f)
                {
                    continue;
                }
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(loc.x, loc.y, 0.02f);
                if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest)
                {
                    continue;
                }
                KeyValuePair<float, Vector2> it = new KeyValuePair<float, Vector2>(d, loc);
                if (biome == Heightmap.Biome.BlackForest && CrateHouses.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    ring.Add(it);
                }
                else if (!NotBuilding(name))
                {
                    (biome == Heightmap.Biome.BlackForest ? forest : meadows).Add(it);
                }
            }
            string[] what = { "a wrecked stone house of the Black Forest", "another building of the Black Forest", "a building of the Meadows" };
            List<KeyValuePair<float, Vector2>>[] lists = { ring, forest, meadows };
            for (int i = 0; i < lists.Length; i++)
            {
                if (lists[i].Count == 0)
                {
                    continue;
                }
                // One of the four nearest in the first non-empty list is drawn with LotOf, so the
                // same world gives the same crate. With stone houses at 400, 520 and 900 m, all
                // three are drawn from.
                List<KeyValuePair<float, Vector2>> near = lists[i].OrderBy(v => v.Key).Take(CratePick).ToList();
                KeyValuePair<float, Vector2> chosen = near[LotOf(questId).Next(near.Count)];
                Plugin.Instance.LoggerGarden("Quest " + questId + ": the crate goes to " + what[i] + ", " + chosen.Key.ToString("F0") + " m away (" + ring.Count + " stone houses, " + forest.Count + " other Black Forest buildings, " + meadows.Count + " Meadows buildings within " + CrateMin.ToString("F0") + "-" + 1000f.ToString("F0") + " m).");
                return chosen.Value;
            }
            // With no building found, open dry ground 350 to 1000 m away is tried, Black Forest
            // before Meadows.
            foreach (Heightmap.Biome desert in new[] { Heightmap.Biome.BlackForest, Heightmap.Biome.Meadows })
            {
                Vector2? space = CrateGround(questId, origin, desert, CrateMin, 1000f);
                if (space.HasValue)
                {
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": no building within " + CrateMin.ToString("F0") + "-" + 1000f.ToString("F0") + " m, the crate goes on the ground of the " + desert + ", " + Vector2.Distance(origin, space.Value).ToString("F0") + " m away.");
                    return space;
                }
            }
            // Nothing of the two biomes in the ring: ground nearer in, from just
            // inside the ring down to the giver's camp.
            for (float ringNear = CrateMin - 10f; ringNear >= 20f; ringNear -= 20f)
            {
                // Each ring here is a single circle, from 340 m down by 20 to 20 m. At each one,
                // the Black Forest is tried before the Meadows.
                Vector2? ground = CrateGround(questId, origin, Heightmap.Biome.BlackForest, ringNear, ringNear) ??
                    CrateGround(questId, origin, Heightmap.Biome.Meadows, ringNear, ringNear);
                if (ground.HasValue)
                {
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": no building and no dry ground within " + CrateMin.ToString("F0") + "-" + 1000f.ToString("F0") + " m, the crate goes on the ground " + ringNear.ToString("F0") + " m away.");
                    return ground;
                }
            }
            return null;
        }

        // A dry spot of the biome between min and max from the origin, drawn
        // among the best ranked ones.
        private static Vector2? CrateGround(string questId, Vector2 origin, Heightmap.Biome biome, float min, float max)
        {
            List<Vector2> spots = new List<Vector2>();
            int tier = 3;
            // Walks circles every 25 m from min to max, each with points about 25 m apart and at
            // least eight. r = 350 gives ceil(2π × 350 / 25) = 88 points.
            for (float r = min; r <= max; r += 25f)
            {
                int steps = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * r / 25f));
                for (int i = 0; i < steps; i++)
                {
                    Vector2 p = origin + Dir(i * 2f * Mathf.PI / steps) * r;
                    // Ground up to 1 m above the water level is skipped.
                    if (Height(p) <= Sea + 1f)
                    {
                        continue;
                    }
                    int rank = GroundRank(p, biome, PlaceReach);
                    // A better rank empties the list, so only spots of the best rank found are
                    // drawn from. Rank 3, outside the biome, is never kept.
                    if (rank < tier)
                    {
                        tier = rank;
                        spots.Clear();
                    }
                    if (rank == tier && rank < 3)
                    {
                        spots.Add(p);
                    }
                }
            }
            return spots.Count > 0 ? (Vector2?)spots[LotOf(questId).Next(spots.Count)] : null;
        }

        // A place of the biome on the quest giver's own land: the named kind
        // first, then the second kind, then any other building, then open
        // ground; failing that, the nearest across water, then ground nearer in.
        private static Vector2? LandPlace(string questId, Vector2 origin, Heightmap.Biome biome,
            Func<string, bool> first, float min, string what, bool deep = false,
            Func<string, bool> second = null)
        {
            // The giver's land is flooded to 3000 m. found holds every location in the biome at
            // min or more: rank 0 for the first kind, 1 for the second, 2 for any other building.
            // Non-buildings of rank 2 are dropped.
            HashSet<long> cells = LandFrom(origin, LandReach);
            List<KeyValuePair<float, KeyValuePair<Vector2, int>>> found = new List<KeyValuePair<float, KeyValuePair<Vector2, int>>>();
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                string name = place.m_location?.m_prefabName;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                Vector2 loc = new Vector2(place.m_position.x, place.m_position.z);
                float d = Vector2.Distance(origin, loc);
                // The location's biome must equal the one asked for exactly.
                if (d < min || WorldGenerator.instance.GetBiome(loc.x, loc.y, 0.02f) != biome)
                {
                    continue;
                }
                int rank = first(name) ? 0 : second != null && second(name) ? 1 : 2;
                if (rank == 2 && NotBuilding(name))
                {
                    continue;
                }
                found.Add(new KeyValuePair<float, KeyValuePair<Vector2, int>>(d, new KeyValuePair<Vector2, int>(loc, rank)));
            }
            // The two bands, min to 1000 m and 1000 to 3000 m, are searched in turn, so a place in
            // the nearer band wins over a better rank further out.
            Vector2[] bands = { new Vector2(min, 1000f), new Vector2(1000f, LandReach) };
            if (deep)
            {
                foreach (Vector2 band in bands)
                {
                    // Only the first kind counts here: on the land, deep in the biome, the four
                    // nearest per band, drawn with LotOf.
                    List<KeyValuePair<float, KeyValuePair<Vector2, int>>> near = found
                        .Where(e => e.Key >= band.x && e.Key <= band.y && e.Value.Value == 0 &&
                            OnLand(cells, e.Value.Key) && Deep(e.Value.Key, biome))
                        .OrderBy(e => e.Key).Take(4).ToList();
                    if (near.Count != 0)
                    {
                        KeyValuePair<float, KeyValuePair<Vector2, int>> chosen = near[LotOf(questId).Next(near.Count)];
                        Plugin.Instance.LoggerGarden("Quest " + questId + ": its place is " + what + " deep in the " + biome + " (" + ForestDeep.ToString("F0") + " m of it all round) on the quest giver's land, " + chosen.Key.ToString("F0") + " m from his camp (" + band.x.ToString("F0") + "-" + band.y.ToString("F0") + " m).");
                        return chosen.Value.Key;
                    }
                }
                // When no deep place is found, this is logged and the search goes on below without
                // the depth rule.
                Plugin.Instance.LoggerGarden("Quest " + questId + ": no " + what.Replace("a ", "") + " deep in the " + biome + " on the quest giver's land " + min.ToString("F0") + "-" + LandReach.ToString("F0") + " m away; its place is chosen without that.");
            }
            foreach (Vector2 band in bands)
            {
                foreach (int rank in new[] { 0, 1, 2 })
                {
                    List<KeyValuePair<float, KeyValuePair<Vector2, int>>> near = found
                        .Where(e => e.Key >= band.x && e.Key <= band.y && e.Value.Value == rank && OnLand(cells, e.Value.Key))
                        .OrderBy(e => e.Key).Take(4).ToList();
                    if (near.Count != 0)
                    {
                        KeyValuePair<float, KeyValuePair<Vector2, int>> chosen = near[LotOf(questId).Next(near.Count)];
                        Plugin.Instance.LoggerGarden("Quest " + questId + ": its place is " + (rank < 2 ? what : "another building") + " of the " + biome + " on the quest giver's land, " + chosen.Key.ToString("F0") + " m from his camp (" + band.x.ToString("F0") + "-" + band.y.ToString("F0") + " m).");
                        return chosen.Value.Key;
                    }
                }
                // Open ground in the band comes before anything in a farther band.
                Vector2? ground = LandGround(questId, origin, biome, cells, band.x, band.y);
                if (ground.HasValue)
                {
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": no building of the " + biome + " on the quest giver's land " + band.x.ToString("F0") + "-" + band.y.ToString("F0") + " m away, its place is open ground of the " + biome + " " + Vector2.Distance(origin, ground.Value).ToString("F0") + " m from his camp.");
                    return ground;
                }
            }
            // Off the giver's land, the nearest location of the best rank at min or more is taken,
            // at any distance.
            foreach (int rank in new[] { 0, 1, 2 })
            {
                List<KeyValuePair<float, KeyValuePair<Vector2, int>>> nearest = found
                    .Where(e => e.Value.Value == rank).OrderBy(e => e.Key).Take(1).ToList();
                if (nearest.Count != 0)
                {
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": nothing of the " + biome + " on the quest giver's own land, its place is " + (rank < 2 ? what : "another building") + " " + nearest[0].Key.ToString("F0") + " m away, not on his land (it may need a boat).");
                    return nearest[0].Value.Key;
                }
            }
            // Last come single circles of ground from min - 10 m down by 20 m to 20 m, with no
            // land rule. min 450 tries 440, 420 and so on down to 20 m.
            for (float ringNear = min - 10f; ringNear >= 20f; ringNear -= 20f)
            {
                Vector2? ground = LandGround(questId, origin, biome, null, ringNear, ringNear);
                if (ground.HasValue)
                {
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": no place of the " + biome + " from " + min.ToString("F0") + " m on, its place is ground of the " + biome + " " + ringNear.ToString("F0") + " m from the quest giver's camp.");
                    return ground;
                }
            }
            return null;
        }

        // Dry ground of the biome between min and max, on the given land when
        // one is given, drawn among the best ranked spots.
        private static Vector2? LandGround(string questId, Vector2 origin, Heightmap.Biome biome, HashSet<long> cells, float min, float max)
        {
            List<Vector2> spots = new List<Vector2>();
            int tier = 3;
            // The same circle walk as CrateGround: rings 25 m apart with points about 25 m apart,
            // keeping only the best rank, drawn with LotOf.
            for (float r = min; r <= max; r += 25f)
            {
                int steps = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * r / 25f));
                for (int i = 0; i < steps; i++)
                {
                    Vector2 p = origin + Dir(i * 2f * Mathf.PI / steps) * r;
                    // When cells is given, a point off the flooded land is skipped too; null cells
                    // lift that rule.
                    if (Height(p) <= Sea + 1f || (cells != null && !OnLand(cells, p)))
                    {
                        continue;
                    }
                    int rank = GroundRank(p, biome, PlaceReach);
                    if (rank < tier)
                    {
                        tier = rank;
                        spots.Clear();
                    }
                    if (rank == tier && rank < 3)
                    {
                        spots.Add(p);
                    }
                }
            }
            return spots.Count > 0 ? (Vector2?)spots[LotOf(questId).Next(spots.Count)] : null;
        }

        // The giver's own position when it is known, else the given origin.
        internal static Vector2 FromGiver(string traderId, Vector2 origin)
        {
            if (!ItBridge.TryTraderPosition(traderId, out Vector3 at))
            {
                return origin;
            }
            return new Vector2(at.x, at.z);
        }

        // A random draw that is the same for a quest in the same world.
        internal static System.Random LotOf(string questId)
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            // The world id's two 32-bit halves are XORed into an int and mixed with the quest id's
            // stable hash. Each call makes a fresh generator, so its first draw is the same each
            // time for one world and quest. Without ZNet, the world id is 0.
            return new System.Random((int)(world ^ world >> 32) ^ questId.GetStableHashCode());
        }

        /// <summary>
        /// The ids listed are exactly those that FindBuilding hands to CratePlace, LandPlace,
        /// DungeonPlace or GarviniaPlace instead of the Spec search.
        /// </summary>
        internal static bool HasOwnPlace(string questId)
        {
            return questId == "rudy_05_hunted" || questId == "grimvald_q1_recipe" || questId == "midka_q1_supplies" ||
                questId == "midka_q2_miki" || questId == "midka_q5_ectoplasm" || questId == "troldad_03_clan_remains" ||
                questId == ToyQuest || questId == "garvinia_01_man_who_came_back" || questId == "garvinia_02_stolen_standard" ||
                questId == "garvinia_04_name_on_stone" || MokraPlace(questId);
        }

        private static bool MokraPlace(string questId)
        {
            return questId == "mokra_02_juicy_rumor" || questId == "mokra_03_who_slept" ||
                questId == "mokra_04_beautiful_smell" || questId == "mokra_05_gossip_of_the_dead";
        }

        // What the world lacks when a quest's own place cannot be found.
        internal static string OwnPlaceLack(string questId)
        {
            // The text names what each id's search needs. An id not listed gets the crate search's
            // last need: dry ground of the Black Forest or the Meadows.
            if (MokraPlace(questId))
            {
                return "no " + string.Join(" or ", SpecOf(questId).Names) + " stands in the Swamp";
            }
            if (questId == "garvinia_01_man_who_came_back" || questId == "garvinia_04_name_on_stone")
            {
                return "no sunken crypt stands in the Swamp";
            }
            if (questId == "garvinia_02_stolen_standard")
            {
                return "no stone ruin stands in the Swamp";
            }
            if (questId == "grimvald_q1_recipe")
            {
                return "no tower, no other building and no dry ground of the Black Forest";
            }
            if (questId == ToyQuest)
            {
                return "no wooden house, no other building and no dry ground of the Meadows";
            }
            if (questId == "troldad_03_clan_remains")
            {
                return "no ruin, no other building and no dry ground of the Black Forest";
            }
            if (questId == "midka_q2_miki")
            {
                return "no troll cave (TrollCave02) stands in the Black Forest";
            }
            if (questId == "midka_q5_ectoplasm" || questId == "rudy_05_hunted")
            {
                return "no burial chamber (Crypt2/Crypt3/Crypt4) stands in the Black Forest";
            }
            return "no dry ground of the Black Forest or the Meadows";
        }

        // The place a quest would get in this world, from its giver's position;
        // known tells whether the giver could be found at all.
        internal static Vector2? OwnPlace(string questId, out bool known)
        {
            known = false;
            // The giver is chosen by the id's prefix, with midka for any other. If the zone
            // system, the generator or the giver is missing, known stays false and null is
            // returned without searching.
            string giver = questId.StartsWith("rudy", StringComparison.Ordinal) ? "rudy_warg"
                : questId.StartsWith("troldad", StringComparison.Ordinal) ? "troldad"
                : questId.StartsWith("grimvald", StringComparison.Ordinal) ? "grimvald"
                : questId.StartsWith("garvinia", StringComparison.Ordinal) ? "garvinia"
                : questId.StartsWith("mokra", StringComparison.Ordinal) ? "mokra_dzika"
                : "midka";
            if (!ZoneSystem.instance || WorldGenerator.instance == null || !ItBridge.TryTraderPosition(giver, out Vector3 at))
            {
                return null;
            }
            known = true;
            return FindBuilding(questId, new Vector2(at.x, at.z), 0);
        }

        /// <summary>
        /// Returns null until both the zone system and the world generator exist. Named quests go
        /// to their own searches, each starting from the giver's current position when known; the
        /// rest use their Spec.
        /// </summary>
        private static Vector2? FindBuilding(string questId, Vector2 origin, int skip)
        {
            if (!ZoneSystem.instance || WorldGenerator.instance == null)
            {
                return null;
            }
            if (questId == "garvinia_01_man_who_came_back" || questId == "garvinia_02_stolen_standard" || questId == "garvinia_04_name_on_stone")
            {
                return GarviniaPlace(questId, FromGiver("garvinia", origin), skip);
            }
            if (MokraPlace(questId))
            {
                return GarviniaPlace(questId, FromGiver("mokra_dzika", origin), skip);
            }
            if (questId == "midka_q1_supplies")
            {
                return CratePlace(questId, FromGiver("midka", origin));
            }
            if (questId == "grimvald_q1_recipe")
            {
                return LandPlace(questId, FromGiver("grimvald", origin),
                    Heightmap.Biome.BlackForest, n => string.Equals(n, "StoneTowerRuins03", StringComparison.OrdinalIgnoreCase),
                    TowerMin, "a tower", false,
                    n => SkeletonTowers.Any(r => string.Equals(n, r, StringComparison.OrdinalIgnoreCase)));
            }
            if (questId == "troldad_03_clan_remains")
            {
                return LandPlace(questId, FromGiver("troldad", origin), Heightmap.Biome.BlackForest,
                    n => ClanRuins.Any(r => string.Equals(n, r, StringComparison.OrdinalIgnoreCase)),
                    ClanMin, "a ruin", true);
            }
            if (questId == ToyQuest)
            {
                return LandPlace(questId, FromGiver("troldad", origin), Heightmap.Biome.Meadows,
                    n => n.StartsWith("WoodHouse", StringComparison.OrdinalIgnoreCase), ToyMin, "a wooden house");
            }
            if (questId == "midka_q2_miki")
            {
                return DungeonPlace(questId, TrollCaves, "troll caves", FromGiver("midka", origin), skip);
            }
            if (questId == "midka_q5_ectoplasm")
            {
                return DungeonPlace(questId, Crypts, "burial chambers", FromGiver("midka", origin), skip);
            }
            if (questId == "rudy_05_hunted")
            {
                return DungeonPlace(questId, Crypts, "burial chambers", FromGiver("rudy_warg", origin), skip);
            }
            Spec spec = SpecOf(questId);
            Spec fallback = spec.Fallback;
            bool byLand = spec.Land || (fallback != null && fallback.Land);
            // The first pass keeps a Spec with Land on the giver's flooded land. The second pass,
            // run only for such a spec, drops the land rule. Within each pass, a location in the
            // band is tried before the one nearest to it.
            foreach (bool strictBand in new[] { true, false })
            {
                // Only a quest that may lie on land looks again across water.
                if (!strictBand && !byLand)
                {
                    break;
                }
                // The fourth argument asks for the band strictly; the fifth, the loop value, sets
                // the land rule.
                Vector2? target = FindIn(questId, spec, origin, true, strictBand);
                target = target ?? (fallback == null ? null : FindIn(questId + " (fallback)", fallback, origin, true, strictBand));
                target = target ?? FindIn(questId, spec, origin, false, strictBand);
                target = target ?? (fallback == null ? null : FindIn(questId + " (fallback)", fallback, origin, false, strictBand));
                if (target.HasValue)
                {
                    if (!strictBand)
                    {
                        Plugin.Instance.LoggerGarden("Quest " + questId + ": nothing on the quest giver's own land, the place lies across water.");
                    }
                    return target;
                }
            }
            return null;
        }

        // A location of the spec's names and biome, on the giver's land when
        // asked, drawn among the first in the distance band; when not strict,
        // the one nearest to the band is taken instead.
        private static Vector2? FindIn(string questId, Spec spec, Vector2 origin, bool strict, bool byLand)
        {
            List<KeyValuePair<float, Vector2>> usable = new List<KeyValuePair<float, Vector2>>();
            int matching = 0;
            // The flood reach is MaxDist capped at 3000 m, so a spec with the default MaxDist
            // floods the full 3000 m.
            HashSet<long> cells = spec.Land && byLand ? LandFrom(origin, Mathf.Min(spec.MaxDist, LandReach)) : null;
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                string name = place.m_location?.m_prefabName;
                // matching counts every name match before the biome and land rules, for the log
                // line below.
                if (name == null || !spec.Names.Any(n => spec.Exact
                    ? string.Equals(name, n, StringComparison.OrdinalIgnoreCase)
                    : name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }
                matching++;
                Vector2 loc = new Vector2(place.m_position.x, place.m_position.z);
                if (spec.Biome != Heightmap.Biome.None && WorldGenerator.instance.GetBiome(loc.x, loc.y, 0.02f) != spec.Biome)
                {
                    continue;
                }
                if (cells == null || OnLand(cells, loc))
                {
                    usable.Add(new KeyValuePair<float, Vector2>(Vector2.Distance(origin, loc), loc));
                }
            }
            // Places in the band are sorted by distance, the Skip nearest dropped and the next
            // Pick kept, and one is drawn with Unity's unseeded random. Skip 1 with Pick 1 takes
            // the second nearest tower in the band.
            List<KeyValuePair<float, Vector2>> inRange = usable.Where(v => v.Key >= spec.MinDist && v.Key <= spec.MaxDist)
                .OrderBy(v => v.Key).Skip(spec.Skip).Take(spec.Pick).ToList();
            Plugin.Instance.LoggerGarden("Quest " + questId + ": " + matching + " matching locations in the world (" + string.Join("/", spec.Names) + "), " + usable.Count + " usable" + (cells != null ? " on the quest giver's land (" + cells.Count + " cells)" : spec.Land ? " across water" : "") + ", " + inRange.Count + " in range.");
            if (inRange.Count > 0)
            {
                return inRange[UnityEngine.Random.Range(0, inRange.Count)].Value;
            }
            if (strict)
            {
                return null;
            }
            // Outside strict mode, the place nearest the band's lower edge is taken, with places
            // at or beyond MinDist first. With MinDist 200 and places at 150 and 5000 m, 5000
            // wins.
            return usable.OrderBy(v => v.Key < spec.MinDist ? 1 : 0).ThenBy(v => Mathf.Abs(v.Key - spec.MinDist))
                .Select(v => (Vector2?)v.Value).FirstOrDefault();
        }

        // The nearest locations of the given names in the biome and band.
        internal static List<Vector2> FindNearestN(string[] names, Heightmap.Biome biome, Vector2 origin, int count, float minDist, float maxDist)
        {
            // Names must match exactly, and the biome must be equal unless None is given. Up to
            // count places within the band are returned, nearest first.
            List<Vector2> result = new List<Vector2>();
            if (!ZoneSystem.instance || WorldGenerator.instance == null)
            {
                return result;
            }
            List<KeyValuePair<float, Vector2>> found = new List<KeyValuePair<float, Vector2>>();
            foreach (ZoneSystem.LocationInstance place in ZoneSystem.instance.m_locationInstances.Values)
            {
                string name = place.m_location?.m_prefabName;
                if (name == null || !names.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                Vector2 loc = new Vector2(place.m_position.x, place.m_position.z);
                if (biome != Heightmap.Biome.None && WorldGenerator.instance.GetBiome(loc.x, loc.y, 0.02f) != biome)
                {
                    continue;
                }
                float d = Vector2.Distance(origin, loc);
                if (d < minDist || d > maxDist)
                {
                    continue;
                }
                found.Add(new KeyValuePair<float, Vector2>(d, loc));
            }
            foreach (KeyValuePair<float, Vector2> it in found.OrderBy(v => v.Key).Take(count))
            {
                result.Add(it.Value);
            }
            return result;
        }

        // The distance to the nearest land on sixteen headings, up to cap.
        private static float ShoreDistance(Vector2 p, float cap)
        {
            // Each heading is walked out in 25 m steps only as far as the nearest shore found so
            // far, so later headings look ever shorter. The result is a multiple of 25, or the cap
            // when no ground at or above the water level lies within it.
            float nearest = cap;
            for (int h = 0; h < 16; h++)
            {
                Vector2 dir = Dir(h * Mathf.PI / 8f);
                for (float d = 25f; d < nearest; d += 25f)
                {
                    if (Height(p + dir * d) >= Sea)
                    {
                        nearest = d;
                        break;
                    }
                }
            }
            return nearest;
        }

        // A spot of open ocean between minR and maxR from a point, at least three
        // meters deep, with the shore between shoreMin and shoreMax away.
        internal static Vector2? FindWater(Vector2 from, float minR, float maxR, float shoreMin, float shoreMax, System.Random lot = null, Func<Vector2, bool> free = null)
        {
            if (WorldGenerator.instance == null)
            {
                return null;
            }
            // Up to 900 draws. The radius is uniform across the ring, so inner parts are drawn as
            // often as outer ones. A point is refused beyond 9000 m from the centre, when less
            // than 3 m under the water level, when its biome is not Ocean, or when free says no.
            for (int tries = 0; tries < 900; tries++)
            {
                float turn = lot == null ? UnityEngine.Random.value : (float)lot.NextDouble();
                float r = lot == null ? UnityEngine.Random.Range(minR, maxR) : minR + (float)lot.NextDouble() * (maxR - minR);
                Vector2 p = from + Dir(turn * Mathf.PI * 2f) * r;
                if (p.magnitude > 9000f || Height(p) > Sea - 3f ||
                    WorldGenerator.instance.GetBiome(p.x, p.y, 0.02f) != Heightmap.Biome.Ocean)
                {
                    continue;
                }
                if (free != null && !free(p))
                {
                    continue;
                }
                // The shore is sought to 50 m past shoreMax, so a spot with no land in that reach
                // gets a distance above shoreMax and is refused.
                float shore = ShoreDistance(p, shoreMax + 50f);
                if (shore >= shoreMin && shore <= shoreMax)
                {
                    return p;
                }
            }
            return null;
        }

        private static readonly string[] CrateHouses = { "StoneHouse3", "StoneHouse4" };
        private static readonly string[] NotBuildings = { "Crypt", "TrollCave", "BearCave", "Vendor", "Hildir", "GDKing", "Eikthyrnir", "StartTemple", "Runestone", "Dolmen", "ShipSetting", "BigRockClearing", "Greydwarf_camp", "_sunk", "ImmersiveTrader" };
        private static readonly string[] ClanRuins = { "Ruin1", "Ruin2" };
        private static readonly string[] SkeletonTowers = { "StoneTowerRuins07", "StoneTowerRuins08", "StoneTowerRuins09", "StoneTowerRuins10" };
        private static readonly string[] Crypts = { "Crypt2", "Crypt3", "Crypt4" };
        private static readonly string[] TrollCaves = { "TrollCave02" };
        /// <summary>
        /// ZoneSystem's non-public set of generated zones, read by reflection. If the field is not
        /// found, the value is null and no location is treated as never built.
        /// </summary>
        private static readonly FieldInfo GeneratedZones = typeof(ZoneSystem)
            .GetField("m_generatedZones", BindingFlags.NonPublic | BindingFlags.Instance);

        // How many dungeons of a quest were found gone, so the next one is taken.
        private static readonly Dictionary<string, int> dungeonsGone = new Dictionary<string, int>();

        /// <summary>
        /// Lists every named dungeon in the Black Forest and leaves out those not placed although
        /// their zone was generated. The rest are ordered: those 200 m or more away nearest first,
        /// then the nearer ones farthest first. The index taken is the larger of the stored gone
        /// count and skip. Distances 250, 400, 900, 180 and 50 m give that order, and skip 1 takes
        /// 400.
        /// </summary>
        private static Vector2? DungeonPlace(string questId, string[] names, string what, Vector2 origin, int skip)
        {
            HashSet<Vector2s> generated = GeneratedZones?.GetValue(ZoneSystem.instance) as HashSet<Vector2s>;
            List<KeyValuePair<float, Vector2>> seen = new List<KeyValuePair<float, Vector2>>();
            List<KeyValuePair<float, Vector2>> close = new List<KeyValuePair<float, Vector2>>();
            int all = 0, never = 0;

            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in ZoneSystem.instance.m_locationInstances)
            {
                ZoneSystem.LocationInstance loc = entry.Value;
                string name = loc.m_location?.m_prefabName;
                if (name == null || !names.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                Vector2 v = new Vector2(loc.m_position.x, loc.m_position.z);
                if (WorldGenerator.instance.GetBiome(v.x, v.y, 0.02f) != Heightmap.Biome.BlackForest)
                {
                    continue;
                }
                all++;
                // A location not placed although its zone has been generated counts as never built
                // and is not offered.
                if (!loc.m_placed && generated != null && generated.Contains(entry.Key))
                {
                    never++;
                    continue;
                }
                float d = Vector2.Distance(origin, v);
                (d >= DungeonMin ? seen : close).Add(new KeyValuePair<float, Vector2>(d, v));
            }

            List<KeyValuePair<float, Vector2>> pool = seen.OrderBy(v => v.Key)
                .Concat(close.OrderByDescending(v => v.Key)).ToList();
            dungeonsGone.TryGetValue(questId, out int gone);
            // The stored count only rises, so a smaller skip later does not bring back a dungeon
            // already found gone.
            if (skip > gone)
            {
                gone = skip;
                dungeonsGone[questId] = gone;
            }
            Plugin.Instance.LoggerGarden("Quest " + questId + ": " + all + " " + what + " in the Black Forest of this world, " + never + " never built, " + seen.Count + " at " + DungeonMin.ToString("F0") + " m or more from the quest giver, " + close.Count + " nearer; " + gone + " found gone" + (gone < pool.Count ? ", the dungeon is " + pool[gone].Key.ToString("F0") + " m away." : ": none is left."));
            return gone < pool.Count ? (Vector2?)pool[gone].Value : null;
        }

        // The Swamp's quests: one of the first few places in the band, drawn with
        // the world's seed, then the rest nearest the band first; sunken crypts
        // found gone are skipped.
        private static Vector2? GarviniaPlace(string questId, Vector2 origin, int skip)
        {
            Spec s = SpecOf(questId);
            // Only searches for sunken crypts skip unbuilt ones and use the gone count; other
            // Swamp places always take the first of the pool.
            bool check = s.Names.Contains("SunkenCrypt");
            HashSet<Vector2s> generated = GeneratedZones?.GetValue(ZoneSystem.instance) as HashSet<Vector2s>;
            List<KeyValuePair<float, Vector2>> all = new List<KeyValuePair<float, Vector2>>();
            int never = 0;

            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> entry in ZoneSystem.instance.m_locationInstances)
            {
                ZoneSystem.LocationInstance loc = entry.Value;
                string name = loc.m_location?.m_prefabName;
                if (name == null || !s.Names.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }
                Vector2 v = new Vector2(loc.m_position.x, loc.m_position.z);
                if (s.Biome != Heightmap.Biome.None && WorldGenerator.instance.GetBiome(v.x, v.y, 0.02f) != s.Biome)
                {
                    continue;
                }
                // A crypt in a generated zone that was never placed is not counted.
                if (check && !loc.m_placed && generated != null && generated.Contains(entry.Key))
                {
                    never++;
                    continue;
                }
                all.Add(new KeyValuePair<float, Vector2>(Vector2.Distance(origin, v), v));
            }

            // Ties in distance are broken by x and then y, so equal distances always sort the same
            // way and the shuffle below works on a fixed order.
            List<KeyValuePair<float, Vector2>> sorted = all.OrderBy(v => v.Key).ThenBy(v => v.Value.x).ThenBy(v => v.Value.y).ToList();
            List<KeyValuePair<float, Vector2>> band = sorted.Where(v => v.Key >= s.MinDist && v.Key <= s.MaxDist)
                .Take(s.Pick).ToList();
            System.Random lot = LotOf(questId);
            // A Fisher–Yates shuffle of the first Pick places in the band, using the world-seeded
            // draw, so pool[0] is one of them and the same each time in one world.
            for (int i = band.Count - 1; i > 0; i--)
            {
                int j = lot.Next(i + 1);
                KeyValuePair<float, Vector2> t = band[i]; band[i] = band[j]; band[j] = t;
            }
            // All other places follow the shuffled band, those at or beyond MinDist first, each
            // group ordered by nearness to MinDist. Skipping a gone crypt walks down this list.
            List<KeyValuePair<float, Vector2>> pool = band.Concat(sorted.Where(v => !band.Contains(v))
                .OrderBy(v => v.Key < s.MinDist ? 1 : 0).ThenBy(v => Mathf.Abs(v.Key - s.MinDist))).ToList();
            int gone = 0;
            if (check)
            {
                dungeonsGone.TryGetValue(questId, out gone);
                if (skip > gone)
                {
                    gone = skip;
                    dungeonsGone[questId] = gone;
                }
            }
            Plugin.Instance.LoggerGarden("Quest " + questId + ": " + all.Count + " matching places in the world, " + never + " never built, " + band.Count + " in range; " + gone + " found gone.");
            // When gone reaches the pool's size, no place is left and null is returned.
            return gone < pool.Count ? (Vector2?)pool[gone].Value : null;
        }

        /// <summary>
        /// Search rules for one quest or quest key: names, biome (None for any), the land rule, a
        /// distance band with Skip and Pick, exact or contained name matching, and an optional
        /// fallback Spec. MaxDist defaults to 100000 m and Pick to 1.
        /// </summary>
        internal sealed class Spec
        {
            internal string[] Names;
            internal Heightmap.Biome Biome;
            internal bool Land;
            internal float MinDist;
            internal int Skip;
            internal bool Exact;
            internal Spec Fallback;
            internal float MaxDist = 100000f;
            internal int Pick = 1;
        }
    }
}
