/*
 * Carries the mod's client-server messages as routed RPCs named "ImmersiveTrader_" plus a key of
 * Handlers. Ensure registers every handler once per ZRoutedRpc instance; it runs at ZNet.Awake and
 * before every send, and it clears the client caches whenever the instance changes. Requests
 * usually go ToServer as an "...Ask" message, the handler replies to the sender with Send, and
 * changes the server makes reach every peer through ToAll. Replies are either cached here
 * (cooldowns, reputation, cancellation callbacks) or handed to the owning classes. Payloads are
 * positional ZPackages, lists are sent as a count followed by the entries, and every handler runs
 * inside a try that logs a failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Models;
using UnityEngine;
using ImmersiveTrader.Components;

namespace ImmersiveTrader
{
    /// <summary>
    /// The mod's messages between clients and the server, over the game's routed RPCs. The server alone
    /// changes the ledgers; a client asks and applies the answers. On a host the server is also the local
    /// client: its requests reach its own handlers.
    /// </summary>
    internal static class MultiplayerNetwork
    {
        /// <summary>
        /// Prefix of every route name, followed by a Handlers key.
        /// </summary>
        private const string P = "ImmersiveTrader_";
        // Players within this distance of a kill get it counted toward their contracts.
        private const float KillShareRange = 50f;
        /// <summary>
        /// The routed-RPC instance the handlers were last registered on, compared by reference.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Starts far in the past, so the first handshake is not throttled even when Time.time is
        /// near zero.
        /// </summary>
        private static float _handshakeAt = -100f;
        /// <summary>
        /// Starts far in the past, so ContractAnswerFresh is false until the first progress answer
        /// arrives.
        /// </summary>
        private static float _contractAnswerAt = -100f;
        /// <summary>
        /// Counter for request ids that match "List" replies to their callbacks.
        /// </summary>
        private static int _nextRequest;
        /// <summary>
        /// Pending cancellation-list callbacks by request id; each is removed when it is answered
        /// or when its request could not be sent.
        /// </summary>
        private static readonly Dictionary<int, Action<IReadOnlyList<MultiplayerIssuedLedger.ActiveJob>>> CancellationLists = new Dictionary<int, Action<IReadOnlyList<MultiplayerIssuedLedger.ActiveJob>>>();
        /// <summary>
        /// Days left per "trader|kind|id" key, as last answered by the server.
        /// </summary>
        private static readonly Dictionary<string, int> Cooldowns = new Dictionary<string, int>();
        /// <summary>
        /// Reputation points per trader id from the last handshake reply.
        /// </summary>
        private static readonly Dictionary<string, int> Reputation = new Dictionary<string, int>();
        /// <summary>
        /// Time.time of the last cooldown request per "trader|kind|id" key, used for throttling.
        /// </summary>
        private static readonly Dictionary<string, float> CooldownAsked = new Dictionary<string, float>();

        internal static bool IsServerAuthority => MultiplayerAuthority.CanMutatePersistentState();
        internal static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsDedicated();
        /// <summary>The server said at the handshake that this player is an administrator.</summary>
        internal static bool ServerGrantsAdmin { get; private set; }
        /// <summary>The server answered about the carried contracts within the last ten seconds.</summary>
        internal static bool ContractAnswerFresh => Time.time - _contractAnswerAt < 10f;

        // ---------------------------------------------------------------- plumbing

        private static long Server => ZRoutedRpc.instance.GetServerPeerID();

        /// <summary>Registers the handlers on the current routed-RPC instance (once per instance).</summary>
        internal static bool Ensure()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return false;
            // Already registered on this instance, so there is nothing to do.
            if (_registeredOn == rpc) return true;
            _registeredOn = rpc;
            // The cached cooldowns and reputation belonged to the previous connection.
            Cooldowns.Clear();
            Reputation.Clear();
            foreach (var pair in Handlers)
            {
                // The handler is copied into a local variable, so each registered lambda calls its
                // own entry.
                var handle = pair.Value;
                rpc.Register<ZPackage>(P + pair.Key, (sender, package) =>
                {
                    // A failing handler is logged with its route key and does not propagate.
                    try { handle(sender, package); }
                    catch (Exception e) { Plugin.Log.LogWarning("Message " + pair.Key + " failed: " + e.Message); }
                });
            }
            return true;
        }

        private static bool Send(long target, string name, ZPackage package)
        {
            // With no routed-RPC instance, nothing is sent and the result is false.
            if (!Ensure()) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, P + name, package);
            return true;
        }

        /// <summary>
        /// False when there is no routed-RPC instance or the send could not be made.
        /// </summary>
        private static bool ToServer(string name, ZPackage package) => ZRoutedRpc.instance != null && Send(Server, name, package);
        private static void ToAll(string name, ZPackage package) => Send(ZRoutedRpc.Everybody, name, package);

        /// <summary>
        /// Unlike QuestIssuing's Pack, this one also writes double, float and Vector3 and writes
        /// null as an empty string; any other type throws ArgumentException.
        /// </summary>
        private static ZPackage Pack(params object[] values)
        {
            var package = new ZPackage();
            foreach (object v in values)
            {
                switch (v)
                {
                    case string s: package.Write(s ?? string.Empty); break;
                    case long l: package.Write(l); break;
                    case int i: package.Write(i); break;
                    case bool b: package.Write(b); break;
                    case double d: package.Write(d); break;
                    case float f: package.Write(f); break;
                    case Vector3 p: package.Write(p); break;
                    case null: package.Write(string.Empty); break;
                    default: throw new ArgumentException("cannot send " + v.GetType().Name);
                }
            }
            return package;
        }

        /// <summary>
        /// The values are counted first, then written with nulls as empty strings, which
        /// ReadStrings reads back.
        /// </summary>
        private static void WriteStrings(ZPackage package, IEnumerable<string> values)
        {
            var list = values.ToList();
            package.Write(list.Count);
            foreach (string s in list) package.Write(s ?? string.Empty);
        }

        /// <summary>
        /// Reads the count, then that many strings.
        /// </summary>
        private static List<string> ReadStrings(ZPackage package)
        {
            int n = package.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(package.ReadString());
            return list;
        }

        private static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Keys are the route names without the prefix. Most requests are "...Ask" and are handled
        /// on the server; the plain names are the client-side answers.
        /// </summary>
        private static readonly Dictionary<string, Action<long, ZPackage>> Handlers = new Dictionary<string, Action<long, ZPackage>>
        {
            ["Handshake"] = ServerHandshake,
            ["HandshakeReply"] = ClientHandshake,
            ["ResetsAsk"] = (s, p) => { long who = p.ReadLong(); var m = CooldownResets.For(who); Send(s, "Resets", Pack(m.Contract, m.Dungeon, m.DungeonDay)); },
            ["Resets"] = (s, p) => { if (Local != null) CooldownResets.Apply(Local, new CooldownResets.Marks { Contract = p.ReadDouble(), Dungeon = p.ReadDouble(), DungeonDay = p.ReadInt() }); },
            ["ResetsAgain"] = (s, p) => CooldownResets.AskAgain(),
            ["CooldownsCleared"] = (s, p) => { Cooldowns.Clear(); CooldownAsked.Clear(); },
            ["CooldownAsk"] = (s, p) =>
            {
                long who = p.ReadLong(); string trader = p.ReadString(), kind = p.ReadString(), id = p.ReadString();
                // The answer repeats the key parts with the days left; the Cooldown handler stores
                // them under "trader|kind|id".
                Send(s, "Cooldown", Pack(trader, kind, id, ItemPurchaseCooldown.DaysLeft(who, trader, kind, id, ActivitySettings.PurchaseDays(kind))));
            },
            ["Cooldown"] = (s, p) => { string key = p.ReadString() + "|" + p.ReadString() + "|" + p.ReadString(); Cooldowns[key] = p.ReadInt(); },
            ["CampSave"] = ServerCampSave,
            ["CampEdit"] = (s, p) =>
            {
                string token = p.ReadString(), trader = p.ReadString(), message = p.ReadString(); bool ok = p.ReadBool();
                // Only peers without server authority rebuild here; the server has already rebuilt
                // in ServerCampSave.
                if (!IsServerAuthority) Components.TraderCampBlueprint.RebuildAll();
                // The token is non-empty only for the editor whose save this answers.
                if (token.Length > 0) CampEditor.Saved(token, ok);
                // An empty message shows nothing.
                if (message.Length > 0) Local?.Message(MessageHud.MessageType.TopLeft, message);
            },
            ["MietegAsk"] = (s, p) => { var pk = new ZPackage(); LegendaryMietegSchedule.Write(pk, LegendaryMietegSchedule.ServerState()); Send(s, "Mieteg", pk); },
            ["Mieteg"] = (s, p) => { if (!IsServerAuthority) LegendaryMietegSchedule.ApplyClientState(LegendaryMietegSchedule.Read(p)); },
            ["LocationsAsk"] = (s, p) => Send(s, "Locations", LocationsPackage()),
            ["Locations"] = (s, p) =>
            {
                int n = p.ReadInt(); var camps = new Dictionary<string, Vector3>();
                for (int i = 0; i < n; i++) camps[p.ReadString()] = p.ReadVector3();
                // The server keeps the camp positions it reads from its own world.
                if (!IsServerAuthority) TraderLocationDirectory.SetFromServer(camps);
            },
            ["OrdersAsk"] = (s, p) => Send(s, "Orders", OrdersPackage(p.ReadLong())),
            ["Orders"] = (s, p) =>
            {
                int n = p.ReadInt(); var list = new List<MultiplayerIssuedLedger.Order>();
                // Field order: token, kind, trader, subject, issue time (double), progress,
                // required, matching OrdersPackage.
                for (int i = 0; i < n; i++) list.Add(new MultiplayerIssuedLedger.Order(p.ReadString(), p.ReadString(), p.ReadString(), p.ReadString(), p.ReadDouble(), p.ReadInt(), p.ReadInt()));
                // Uses the current network time, or 0 when ZNet does not exist.
                OrderBook.Replace(list, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
            },
            ["ProgressAsk"] = (s, p) => Send(s, "Progress", ProgressPackage(MultiplayerIssuedLedger.GetContractProgress(p.ReadLong()))),
            ["Possession"] = (s, p) =>
            {
                long who = p.ReadLong(); List<string> tokens = ReadStrings(p);
                // The reported tokens are adopted first, so the progress answer reflects them.
                MultiplayerIssuedLedger.Adopt(who, tokens);
                Send(s, "Progress", ProgressPackage(MultiplayerIssuedLedger.GetContractProgress(who)));
            },
            ["Progress"] = (s, p) =>
            {
                int n = p.ReadInt(); var list = new List<MultiplayerIssuedLedger.ProgressUpdate>();
                // Field order: token, progress, required, context, matching ProgressPackage.
                for (int i = 0; i < n; i++) list.Add(new MultiplayerIssuedLedger.ProgressUpdate(p.ReadString(), p.ReadInt(), p.ReadInt(), p.ReadString()));
                ApplyContractProgress(list);
            },
            ["Lost"] = (s, p) => MultiplayerIssuedLedger.Lose(p.ReadString(), p.ReadString()),
            ["Death"] = (s, p) => ServerDeath(p.ReadString(), p.ReadVector3()),
            ["Kill"] = (s, p) =>
            {
                string prefab = p.ReadString(); Vector3 at = p.ReadVector3(); Player me = Local;
                // Only a client whose player is within 50 m of the kill asks for credit; the
                // others ignore the broadcast.
                if (me == null || Vector3.Distance(me.transform.position, at) > KillShareRange) return;
                // The request includes this player's carried order tokens, the same as a local
                // kill.
                var pk = Pack(me.GetPlayerID(), prefab); WriteStrings(pk, CarriedOrderTokens(me)); ToServer("KillCredit", pk);
            },
            ["KillCredit"] = (s, p) =>
            {
                long who = p.ReadLong(); string prefab = p.ReadString(); List<string> tokens = ReadStrings(p);
                var updates = MultiplayerIssuedLedger.RegisterContractKill(who, prefab, tokens);
                // A reply is sent only when some contract changed.
                if (updates.Count > 0) Send(s, "Progress", ProgressPackage(updates));
            },
            ["Cancel"] = (s, p) =>
            {
                long who = p.ReadLong(); string token = p.ReadString(), kind = p.ReadString(), trader = p.ReadString(), subject = p.ReadString();
                bool ok = MultiplayerIssuedLedger.Cancel(who, token, kind, trader, subject);
                if (ok) Plugin.Log.LogInfo($"Contract or shipment {subject} ({kind}, {trader}) of player {who} cancelled.");
                // The answer is always sent, so the client also learns of a refusal.
                Send(s, "Cancelled", Pack(token, kind, ok));
            },
            ["Cancelled"] = (s, p) => ClientCancelled(p.ReadString(), p.ReadString(), p.ReadBool()),
            ["ListAsk"] = (s, p) =>
            {
                int request = p.ReadInt(); long who = p.ReadLong(); string kind = p.ReadString(), trader = p.ReadString();
                var jobs = MultiplayerIssuedLedger.GetActive(who, kind, trader);
                // The request id is echoed, so the reply finds its callback.
                var pk = Pack(request, jobs.Count);
                // Four strings per job: token, kind, trader, subject.
                foreach (var j in jobs) { pk.Write(j.Token); pk.Write(j.Kind); pk.Write(j.Trader); pk.Write(j.Subject); }
                Send(s, "List", pk);
            },
            ["List"] = (s, p) =>
            {
                int request = p.ReadInt(), n = p.ReadInt(); var jobs = new List<MultiplayerIssuedLedger.ActiveJob>();
                for (int i = 0; i < n; i++) jobs.Add(new MultiplayerIssuedLedger.ActiveJob(p.ReadString(), p.ReadString(), p.ReadString(), p.ReadString()));
                // A callback runs once and is then removed; replies with an unknown id are
                // ignored.
                if (CancellationLists.TryGetValue(request, out var done)) { CancellationLists.Remove(request); done(jobs); }
            },
            ["DungeonSet"] = (s, p) => DungeonCooldownMirror.Set(p.ReadLong(), p.ReadString(), p.ReadInt()),
            ["DungeonSync"] = (s, p) =>
            {
                long who = p.ReadLong(); int n = p.ReadInt(); var groups = new List<string>();
                // Each stored cooldown is merged into the server's mirror while its group names
                // are collected.
                for (int i = 0; i < n; i++) { string g = p.ReadString(); int day = p.ReadInt(); groups.Add(g); DungeonCooldownMirror.Merge(who, g, day); }
                // The reply holds the server's kept days for exactly the groups the client named.
                var kept = DungeonCooldownMirror.Of(who, groups); var pk = Pack(kept.Count);
                foreach (var k in kept) { pk.Write(k.Key); pk.Write(k.Value); }
                Send(s, "Dungeons", pk);
            },
            ["Dungeons"] = (s, p) =>
            {
                int n = p.ReadInt();
                // Entries are adopted only while a local player exists.
                for (int i = 0; i < n; i++) { string g = p.ReadString(); int day = p.ReadInt(); if (Local != null) TraderDungeonApi.Adopt(Local, g, day); }
            },
            ["Stock"] = (s, p) =>
            {
                int n = p.ReadInt(); var offers = new List<TraderOfferDefinition>();
                // Field order matches StockPackage: trader, prefab, price, stack, tier, label,
                // required level.
                for (int i = 0; i < n; i++) offers.Add(new TraderOfferDefinition(p.ReadString(), p.ReadString(), p.ReadInt(), p.ReadInt(), p.ReadInt(), p.ReadString(), p.ReadInt()));
                n = p.ReadInt(); var prices = new Dictionary<string, int>();
                for (int i = 0; i < n; i++) prices[p.ReadString()] = p.ReadInt();
                // The server keeps its own stock and prices.
                if (!IsServerAuthority) { CustomStock.SetSynced(offers); CustomPrices.SetSynced(prices); }
            },
            ["Order"] = (s, p) => QuestIssuing.ServerOrder(s, p),
            ["Ordered"] = (s, p) => QuestIssuing.ClientOrdered(p),
            ["Settle"] = (s, p) => QuestIssuing.ServerSettle(s, p),
            ["Settled"] = (s, p) => QuestIssuing.ClientSettled(p),
        };

        // ---------------------------------------------------------------- handshake

        /// <summary>A client introduces itself: its passports go to the server, which answers with the world's
        /// scope, a fresh passport, the player's reputation and what the client mirrors.</summary>
        internal static void SendHandshake()
        {
            Player player = Local;
            // Needs a local player and a routed-RPC instance, and sends at most once every 3
            // seconds.
            if (player == null || ZRoutedRpc.instance == null || Time.time - _handshakeAt < 3f) return;
            _handshakeAt = Time.time;
            // Handshake layout: player id, reported scope, the passports, then the boss keys.
            var package = Pack(player.GetPlayerID(), CharacterScope.ReportedFor());
            WriteStrings(package, PassportStore.All(player));
            // The personal boss keys the character holds, for the server's progression ledger.
            WriteStrings(package, Enumerable.Range(1, 6).Select(ProgressionGate.RequiredBossKey).Where(k => k != null)
                .Select(PersonalBossProgression.Personal).Where(k => CharacterScope.HasUnique(player, k))
                .Concat(ProgressionGate.HeldBeforeWorlds(player)).Distinct());
            ToServer("Handshake", package);
        }

        private static void ServerHandshake(long sender, ZPackage p)
        {
            // Reads the fields in the order SendHandshake wrote them.
            long who = p.ReadLong();
            // The reported scope string is read only to move past it.
            p.ReadString();
            List<string> passports = ReadStrings(p);
            MultiplayerProgressionLedger.Report(who, ReadStrings(p));
            PassportService.ClaimResult claim = PassportService.Process(who, passports);
            // No new passport is issued while the claim is deferred; an empty string is then sent.
            string passport = claim.Deferred ? null : PassportService.Issue(who);
            // Reply: world scope, scope kind, passport, admin flag (true for an admin peer or the
            // server's own peer id), then the enhancement offer mode as an int.
            var reply = Pack(WorldScope.Own() ?? string.Empty, WorldScope.Kind(), passport ?? string.Empty,
                ObriNia.Admin.IsPeer(sender) || sender == ZRoutedRpc.instance.m_id, (int)Plugin.EnhancementOffers.Value);
            // The reputation snapshot follows as a count and trader/points pairs.
            List<PassportEntry> standing = TraderReputation.SnapshotFor(who);
            reply.Write(standing.Count);
            foreach (PassportEntry e in standing) { reply.Write(e.Trader); reply.Write(e.Points); }
            Plugin.Log.LogInfo($"Multiplayer handshake with player {who}: {claim.Seen} passport(s), {claim.Changed.Count} reputation change(s).");
            // Locations, stock and the Mieteg state follow right after the reply, so a joining
            // client fills all its mirrors at once.
            Send(sender, "HandshakeReply", reply);
            Send(sender, "Locations", LocationsPackage());
            Send(sender, "Stock", StockPackage());
            var mieteg = new ZPackage(); LegendaryMietegSchedule.Write(mieteg, LegendaryMietegSchedule.ServerState()); Send(sender, "Mieteg", mieteg);
        }

        private static void ClientHandshake(long sender, ZPackage p)
        {
            // Reads the fields in the order ServerHandshake's reply wrote them.
            string tag = p.ReadString(), kind = p.ReadString(), passport = p.ReadString();
            ServerGrantsAdmin = p.ReadBool();
            int mode = p.ReadInt();
            int n = p.ReadInt();
            // The cached reputation is replaced wholesale by the server's snapshot.
            Reputation.Clear();
            for (int i = 0; i < n; i++) Reputation[p.ReadString()] = p.ReadInt();
            CharacterScope.Told(tag, kind);
            // Only peers without server authority take the server's mode.
            if (!IsServerAuthority) EnhancementStock.SetServerMode(mode);
            // An empty passport means none was issued, and nothing is stored.
            if (passport.Length > 0 && Local != null) PassportStore.Store(Local, passport);
        }

        /// <summary>
        /// Answers from the handshake snapshot only; false for a trader the server did not list.
        /// </summary>
        internal static bool TryGetCachedReputation(Player player, string trader, out int points) => Reputation.TryGetValue(trader, out points);

        // ---------------------------------------------------------------- cooldowns and resets

        internal static void AskCooldownResets(Player player) { if (player != null) ToServer("ResetsAsk", Pack(player.GetPlayerID())); }
        internal static void BroadcastCooldownResets() => ToAll("ResetsAgain", new ZPackage());
        internal static void BroadcastCooldownsCleared() => ToAll("CooldownsCleared", new ZPackage());

        /// <summary>Asks the server for a purchase cooldown, at most every five seconds per item.</summary>
        internal static void RequestCooldown(Player player, string trader, string kind, string id)
        {
            // A second request for the same key within 5 seconds is dropped; the answer arrives
            // through the Cooldown handler.
            string key = trader + "|" + kind + "|" + id;
            if (CooldownAsked.TryGetValue(key, out float at) && Time.time - at < 5f) return;
            CooldownAsked[key] = Time.time;
            ToServer("CooldownAsk", Pack(player.GetPlayerID(), trader, kind, id));
        }

        /// <summary>
        /// False until the server's answer for this key has arrived.
        /// </summary>
        internal static bool TryGetCachedCooldown(Player player, string trader, string kind, string id, out int days) => Cooldowns.TryGetValue(trader + "|" + kind + "|" + id, out days);

        internal static void SetDungeonCooldown(Player player, string group, int day) { if (player != null) ToServer("DungeonSet", Pack(player.GetPlayerID(), group, day)); }

        internal static void SyncDungeonCooldowns(Player player, List<KeyValuePair<string, int>> stored)
        {
            // Layout: player id, entry count, then group/day pairs.
            var package = Pack(player.GetPlayerID(), stored.Count);
            foreach (var s in stored) { package.Write(s.Key); package.Write(s.Value); }
            ToServer("DungeonSync", package);
        }

        // ---------------------------------------------------------------- camps, Mieteg, locations

        internal static void BroadcastCampEdit(string token, string traderId, string message) => ToAll("CampEdit", Pack(token, traderId, message, true));

        internal static bool SaveCampEdit(string token, string traderId, string revision, List<string> snapshots)
        {
            // Layout: token, trader, revision, then the snapshot strings.
            var package = Pack(token, traderId, revision);
            WriteStrings(package, snapshots);
            return ToServer("CampSave", package);
        }

        private static void ServerCampSave(long sender, ZPackage p)
        {
            string token = p.ReadString(), trader = p.ReadString(), revision = p.ReadString();
            List<string> snapshots = ReadStrings(p);
            // Anyone but an admin peer or the server's own peer id is refused, and only the sender
            // hears of it.
            if (!ObriNia.Admin.IsPeer(sender) && sender != ZRoutedRpc.instance.m_id) { Send(sender, "CampEdit", Pack(token, trader, Tr.T("Only an administrator can edit camps."), false)); return; }
            try
            {
                // Saves, rebuilds the camps and tells everyone, passing the token so the
                // requesting editor can mark its save done.
                string backup = CampEdits.Save(trader, revision, snapshots);
                Components.TraderCampBlueprint.RebuildAll();
                Plugin.Log.LogInfo("Camp and board layout of " + trader + " saved by peer " + sender + "; backup " + backup + ".");
                ToAll("CampEdit", Pack(token, trader, Tr.T("Camp layout saved."), true));
            }
            catch (Exception e) { Send(sender, "CampEdit", Pack(token, trader, e.Message, false)); }
        }

        internal static void BroadcastMietegState(LegendaryMietegSchedule.State state)
        {
            var package = new ZPackage();
            LegendaryMietegSchedule.Write(package, state);
            ToAll("Mieteg", package);
        }

        internal static void RequestMietegState() => ToServer("MietegAsk", new ZPackage());

        private static ZPackage LocationsPackage()
        {
            Dictionary<string, Vector3> camps = TraderLocationDirectory.FromWorld();
            // Layout: count, then camp id and position pairs, as the Locations handler reads them.
            var package = Pack(camps.Count);
            foreach (var c in camps) { package.Write(c.Key); package.Write(c.Value); }
            return package;
        }

        // The server's own shop lines and prices, which a client shows instead of its files.
        private static ZPackage StockPackage()
        {
            // Layout: offer count and seven fields per offer (a null label is sent as empty), then
            // price count and key/value pairs.
            var package = Pack(CustomStock.Active.Count);
            foreach (TraderOfferDefinition o in CustomStock.Active)
            { package.Write(o.TraderId); package.Write(o.ItemPrefab); package.Write(o.Price); package.Write(o.Stack); package.Write(o.BiomeTier); package.Write(o.Label ?? ""); package.Write(o.RequiredReputationLevel); }
            package.Write(CustomPrices.Active.Count);
            foreach (var price in CustomPrices.Active) { package.Write(price.Key); package.Write(price.Value); }
            return package;
        }

        internal static void BroadcastTraderLocations() => ToAll("Locations", LocationsPackage());
        internal static void RequestTraderLocations() => ToServer("LocationsAsk", new ZPackage());

        // ---------------------------------------------------------------- orders and contracts

        private static ZPackage OrdersPackage(long who)
        {
            // Layout: count, then seven fields per order, as the Orders handler reads them.
            var orders = MultiplayerIssuedLedger.ActiveOrders(who);
            var package = Pack(orders.Count);
            foreach (var o in orders) { package.Write(o.Token); package.Write(o.Kind); package.Write(o.Trader); package.Write(o.Subject); package.Write(o.IssuedAt); package.Write(o.Progress); package.Write(o.Required); }
            return package;
        }

        private static ZPackage ProgressPackage(IReadOnlyList<MultiplayerIssuedLedger.ProgressUpdate> updates)
        {
            // Layout: count, then token, progress, required and context per update; a null context
            // is sent as empty.
            var package = Pack(updates.Count);
            foreach (var u in updates) { package.Write(u.Token); package.Write(u.Progress); package.Write(u.Required); package.Write(u.Context ?? string.Empty); }
            return package;
        }

        internal static void RequestOrders(Player player) { if (player != null) ToServer("OrdersAsk", Pack(player.GetPlayerID())); }
        internal static void RequestContractProgress(Player player) { if (player != null) ToServer("ProgressAsk", Pack(player.GetPlayerID())); }

        /// <summary>The tokens of the contract scrolls and shipments this player carries.</summary>
        internal static HashSet<string> CarriedOrderTokens(Player player)
        {
            var tokens = new HashSet<string>();
            if (player == null) return tokens;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!ItemOwnership.IsContractOwner(item, player)) continue;
                // An item that reads as a contract gives its contract token; any other item gives
                // its shipment token. Empty tokens are left out.
                string token = ContractMetadata.TryRead(item, out _, out _, out _) ? ContractMetadata.GetAuthorityToken(item) : TreasureMetadata.GetAuthorityToken(item);
                if (!string.IsNullOrEmpty(token)) tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>What the player reports holding: the carried tokens and the task scrolls kept with the character.</summary>
        internal static string[] ReportedOrderTokens(Player player) =>
            CarriedOrderTokens(player).Concat(OrderStash.WaitingContractTokens(player)).Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray();

        internal static void PublishContractPossession(Player player, string[] tokens)
        {
            var package = Pack(player.GetPlayerID());
            WriteStrings(package, tokens);
            ToServer("Possession", package);
        }

        /// <summary>Writes the server's counts onto the local player's contract scrolls.</summary>
        internal static void ApplyContractProgress(IReadOnlyList<MultiplayerIssuedLedger.ProgressUpdate> updates)
        {
            // The answer time is recorded even without a player, so ContractAnswerFresh reflects
            // the answer.
            _contractAnswerAt = Time.time;
            Player player = Local;
            if (player == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!ContractMetadata.TryRead(item, out string id, out _, out int before)) continue;
                // Updates are matched to scrolls by token.
                var update = updates.FirstOrDefault(u => u.Token == ContractMetadata.GetAuthorityToken(item));
                // A scroll is left alone when there is no update for it or its progress and
                // context are unchanged.
                if (update == null || update.Progress == before && update.Context == ContractMetadata.GetContext(item)) continue;
                ContractMetadata.SetProgress(item, update.Progress, update.Context);
                // Example: before 9 with an update of 10/10 shows both the progress line and,
                // because 10 reaches 10 from below, the completion message once.
                if (update.Progress > before)
                    player.Message(MessageHud.MessageType.TopLeft, Tr.F("Contract progress: {0}/{1}", update.Progress, update.Required));
                if (update.Progress >= update.Required && before < update.Required)
                    player.Message(MessageHud.MessageType.Center, Tr.T("Contract complete: hand it in at the trader."));
            }
        }

        /// <summary>
        /// Layout: token, kind.
        /// </summary>
        internal static void ReportOrderLost(string token, string kind) => ToServer("Lost", Pack(token, kind));

        /// <summary>A creature died where this machine saw it: the server counts Hildir bosses and asks the
        /// players near it for their contracts. Local: only this machine's player is credited.</summary>
        internal static void ReportCreatureDeath(string prefab, Vector3 position, bool local)
        {
            // A local kill credits only this machine's player, straight through KillCredit, with
            // no broadcast.
            if (local)
            {
                Player me = Local;
                if (me == null) return;
                var package = Pack(me.GetPlayerID(), prefab);
                WriteStrings(package, CarriedOrderTokens(me));
                ToServer("KillCredit", package);
                return;
            }
            // Otherwise the server broadcasts the kill, and each client within range asks for its
            // own credit.
            ToServer("Death", Pack(prefab, position));
        }

        private static void ServerDeath(string prefab, Vector3 position)
        {
            HildirBossLedger.RegisterKill(prefab);
            ToAll("Kill", Pack(prefab, position));
        }

        internal static void RequestCancellation(Player player, MultiplayerIssuedLedger.ActiveJob job) =>
            ToServer("Cancel", Pack(player.GetPlayerID(), job.Token, job.Kind, job.Trader, job.Subject));

        private static void ClientCancelled(string token, string kind, bool ok)
        {
            Player player = Local;
            if (player == null) return;
            if (!ok) { player.Message(MessageHud.MessageType.Center, Tr.T("The order could not be cancelled.")); return; }
            // Iterates over a copy because matching items are removed inside the loop.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
                if ((kind == "contract" ? ContractMetadata.GetAuthorityToken(item) : TreasureMetadata.GetAuthorityToken(item)) == token)
                    player.GetInventory().RemoveItem(item);
            OrderBook.AskSoon();
            player.Message(MessageHud.MessageType.Center, kind == "cargo" ? Tr.T("Shipment cancelled.") : Tr.T("Contract cancelled."));
        }

        internal static void RequestCancellationList(Player player, string kind, string traderId, Action<IReadOnlyList<MultiplayerIssuedLedger.ActiveJob>> done)
        {
            // Pre-increment, so the first request id is 1; if the send fails, the callback is
            // dropped immediately.
            int request = ++_nextRequest;
            CancellationLists[request] = done;
            if (!ToServer("ListAsk", Pack(request, player.GetPlayerID(), kind, traderId))) CancellationLists.Remove(request);
        }

        /// <summary>
        /// Delivers to Mieteg at the player's own position.
        /// </summary>
        internal static bool RequestMietegDelivery(Player player, InventoryTreasureService.CarriedTreasure shipment) =>
            QuestIssuing.RequestSettle(player, shipment, LegendaryCargo.TraderId, player.transform.position);

        /// <summary>
        /// The Order and Settle messages carry QuestIssuing's packages unchanged; Answer replies to
        /// a single peer.
        /// </summary>
        internal static bool SendOrder(ZPackage package) => ToServer("Order", package);
        internal static void Answer(long target, string name, ZPackage package) => Send(target, name, package);
        internal static bool SendSettle(ZPackage package) => ToServer("Settle", package);
    }

    /// <summary>The routed RPCs are registered as soon as the net exists.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class MultiplayerNetworkStart
    {
        /// <summary>
        /// Registers the handlers as soon as ZNet wakes; later sends call Ensure again in case the
        /// routed-RPC instance has changed.
        /// </summary>
        private static void Postfix() => MultiplayerNetwork.Ensure();
    }
}
