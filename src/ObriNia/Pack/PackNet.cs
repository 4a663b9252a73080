/*
 * Routes pack-beast orders between players and the host over four routed RPCs, and runs the host's
 * upkeep of those beasts. A player's Ask reaches OnServer on the host, which finds the beast's
 * world data and hands it to Dispatch. If a client is playing the beast near it, OnRun there makes
 * the live beast obey; otherwise OnData edits or destroys the data on the host. Results return
 * through Reply to OnReply on the asker, which restores the beast's item. ServerTick feeds the
 * same Dispatch path with logout, release and leash orders, using the connection map it fills to
 * spot owners who left.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Pack;

// The network side of a pack beast. The host holds every beast's data, answers the players'
// orders for it, and every couple of seconds looks after beasts whose owners left or are far off.
internal static class PackNet
{
    // the orders, as strings on the wire
    internal const string Return = "return", Call = "call", Stop = "stop", Grave = "grave",
        Leash = "leash", Near = "near", Logout = "logout", Check = "check";
    /// <summary>
    /// Each name must be registered by Register on every peer that can receive it: ServerRpc is
    /// handled on the host, RunRpc on a beast's player, ReplyRpc on the asker and FxRpc on
    /// everyone.
    /// </summary>
    private const string ServerRpc = "TD_JukiServer", RunRpc = "TD_JukiRun", ReplyRpc = "TD_JukiReply";
    private const string FxRpc = "TD_JukiFx";

    /// <summary>
    /// Reflected access to the object manager's private table of every ZDO by id; Find scans all of
    /// it on each call.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    /// <summary>
    /// The RPC instance the handlers were last registered on; a different instance gets them
    /// registered again.
    /// </summary>
    private static ZRoutedRpc registered;
    /// <summary>
    /// Stable hashes of every pack kind's prefab, built on the first Find and kept from then on.
    /// </summary>
    private static HashSet<int> hashes;
    /// <summary>
    /// Seconds gathered toward ServerTick's next two-second pass.
    /// </summary>
    private static float tick;

    // The last session seen holding each player's character, so the host can tell when an
    // owner's session is gone.
    private static readonly Dictionary<long, long> connection = new();

    // Once per routed rpc instance.
    internal static void Register()
    {
        // Comparing with the kept instance skips a second registration on the same one.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(ServerRpc, OnServer);
        registered.Register<ZPackage>(RunRpc, OnRun);
        registered.Register<ZPackage>(ReplyRpc, OnReply);
        registered.Register<ZPackage>(FxRpc, OnFx);
    }

    /// <summary>
    /// Sends a summon effect to every peer (target 0); a seconds value of zero or less stops the
    /// effect with that token instead of showing one.
    /// </summary>
    internal static void Show(long token, string kind, Vector3 at, float seconds, bool placing = false)
    {
        if (ZRoutedRpc.instance == null) return;
        // Fields are written as token, kind, position, seconds, placing, the order OnFx reads them
        // back in.
        ZPackage package = new();
        package.Write(token);
        package.Write(kind);
        package.Write(at);
        package.Write(seconds);
        package.Write(placing);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, package);
    }

    private static void OnFx(long sender, ZPackage p)
    {
        long token = p.ReadLong();
        PackKind kind = PackKind.Find(p.ReadString());
        Vector3 at = p.ReadVector3();
        float seconds = p.ReadSingle();
        bool placing = p.ReadBool();
        // A stop needs only the token, so it works even when the kind name does not resolve; a
        // show with an unknown kind is dropped.
        if (seconds <= 0f) { PackSummonFx.Stop(token); return; }
        if (kind != null) PackSummonFx.Show(token, kind, at, seconds, placing);
    }

    // A player asks the host for something about their pack. The host notes who asked, so the
    // answer goes back to them.
    internal static void Ask(long id, string what)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZRoutedRpc.instance == null) return;
        // No session is written here: the host fills Asker from the RPC's sender when the order
        // arrives.
        Order order = new() { Id = id, What = what, Player = player.GetPlayerID(),
            Name = player.GetPlayerName(), At = player.transform.position };
        // With no target given, the call goes to the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerRpc, order.Pack());
    }

    /// <summary>
    /// True only on the host with its object manager up; every host-side handler checks it first.
    /// </summary>
    private static bool Server => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

    // Every placed pack beast, or with carts set, every cart; id 0 means all of them.
    private static List<ZDO> Find(long id, bool carts)
    {
        // Built lazily, so PackKind.All must be filled before the first Find.
        if (hashes == null)
        {
            hashes = new HashSet<int>();
            foreach (PackKind kind in PackKind.All) hashes.Add(kind.Prefab.GetStableHashCode());
        }

        int cart = "TD_Juki_Cart".GetStableHashCode();
        List<ZDO> found = new();
        foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
        {
            int prefab = zdo.GetPrefab();
            // With carts set, only the cart prefab passes; otherwise only a pack kind's prefab
            // does.
            if (carts ? prefab != cart : !hashes.Contains(prefab)) continue;
            // Id 0 skips this filter, which is how ServerTick gets every beast; a nonzero id keeps
            // only objects stored under that td_juki_id.
            if (id != 0L && zdo.GetLong("td_juki_id", 0L) != id) continue;
            found.Add(zdo);
        }
        return found;
    }

    // Who is playing a pack right now, if anyone.
    private static long Runner(ZDO zdo)
    {
        long owner = zdo.GetOwner();
        // An unowned object has no one simulating it, so the host handles the order itself.
        if (owner == 0L) return 0L;
        // The host is a player here, one that does not ride a ZNetPeer.
        if (owner == ZDOMan.GetSessionID())
            return ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null ? owner : 0L;
        // Any other owner counts only while its peer is near the beast.
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        // Example: a client owns the beast but its reference point is 120 m away in XZ; 120 is not
        // under 96, so 0 is returned and Dispatch lets the host edit the data.
        return peer != null && Utils.DistanceXZ(peer.m_refPos, zdo.GetPosition()) < 96f ? owner : 0L;
    }

    // ---- the host ----

    private static void OnServer(long sender, ZPackage package)
    {
        if (!Server) return;
        Order order = Order.Read(package);
        // Asker comes from the transport sender, not from the packet, so replies reach whoever
        // really asked.
        order.Asker = sender;

        List<ZDO> all = Find(order.Id, false);
        if (all.Count == 0)
        {
            // Nothing in the world: the asker is told it is gone, unless it died.
            if (order.What == Return || order.What == Check)
                if (!ZoneSystem.instance.GetGlobalKey(PackBeast.DeadKey(order.Id)))
                    Reply(sender, "gone", order.Id, 0f, 0d, "");
            return;
        }
        if (order.What == Check) return;   // the summoner only wanted to know it is still there
        // When several objects carry the same id, only the first found is acted on.
        Dispatch(all[0], order);
    }

    private static void Dispatch(ZDO zdo, Order order)
    {
        // The order goes to the player simulating the beast so it acts on the live object; the
        // host changes the stored data only when nobody is.
        long runner = Runner(zdo);
        if (runner != 0L) { ZRoutedRpc.instance.InvokeRoutedRPC(runner, RunRpc, order.Pack()); return; }

        OnData(zdo, order);   // nobody is playing it: the host can do it itself
    }

    // The client that owns the beast in its scene obeys the order itself.
    private static void OnRun(long sender, ZPackage package)
    {
        // Asker travels in the package, so Obey gets the original asker rather than this RPC's
        // sender. A client that is not the host and has no matching beast does nothing.
        Order order = Order.Read(package);
        foreach (PackBeast beast in PackBeast.All)
            if (beast != null && beast.Id == order.Id && beast.View.IsOwner())
            { beast.Obey(order.What, order.Player, order.At, order.Asker); return; }

        // No beast of mine: the host edits its data instead.
        if (Server)
            foreach (ZDO zdo in Find(order.Id, false)) { OnData(zdo, order); break; }
    }

    // The order carried out on the data alone.
    private static void OnData(ZDO zdo, Order order)
    {
        // A blocked logout sends no reply and changes nothing; ServerTick's next pass issues it
        // again, since the logout check comes first there.
        if (order.What == Logout)
        {
            // Taken away because its owner left, but only while nothing is going on with it:
            // not hurt, not loaded, not panicking and not in use. Its carts go with it.
            if (zdo.GetLong("td_juki_hurt", 0L) > ZNet.instance.GetTime().Ticks
                || zdo.GetInt("td_juki_cargo", 0) > 0
                || zdo.GetLong("td_juki_panic", 0L) > ZNet.instance.GetTime().Ticks
                || zdo.GetLong(ZDOVars.s_user, 0L) != 0L) return;
            Destroy(zdo);
            foreach (ZDO cart in Find(order.Id, true)) Destroy(cart);
            // The id is logged by its low 16 bits as four hex digits, e.g. 0x1234abcd is shown as
            // abcd.
            ObriNia.Dungeons.Host.Log.LogInfo("[juki] " + (order.Id & 0xffff).ToString("x4")
                + " taken away: its owner left the world");
            return;
        }

        if (order.What == Return)
        {
            PackKind kind = Kind(zdo);
            // A hurt beast refuses without any reply, so the asker hears nothing back.
            if (zdo.GetLong("td_juki_hurt", 0L) > ZNet.instance.GetTime().Ticks) return;
            if (zdo.GetInt("td_juki_cargo", 0) > 0) { Reply(order.Asker, "no", order.Id, 0f, 0d, "$td_juki_emptyfirst"); return; }

            // A panicking beast cannot be taken back.
            if (zdo.GetLong("td_juki_panic", 0L) > ZNet.instance.GetTime().Ticks)
            { Reply(order.Asker, "no", order.Id, 0f, 0d, "$td_juki_panic"); return; }

            // Health falls back to the kind's full health when none is stored, or to 1 when the
            // prefab matches no kind.
            float health = zdo.GetFloat(ZDOVars.s_health, kind != null ? kind.Health : 1f);
            // Seconds from now until the stored expire tick; negative once that has passed, and
            // OnReply raises anything under 1 to 1.
            double life = (new DateTime(zdo.GetLong("td_juki_expire", 0L)) - ZNet.instance.GetTime()).TotalSeconds;
            Destroy(zdo);
            foreach (ZDO cart in Find(order.Id, true)) Destroy(cart);   // the carts come with it
            // The values are read before Destroy, which is why the order of these lines matters.
            Reply(order.Asker, "back", order.Id, health, life, "");
            return;
        }

        // Any other order takes ownership of the data to set it.
        zdo.SetOwner(ZDOMan.GetSessionID());
        // Call makes the beast follow the asker by name, ends patrol and clears any grave stop.
        if (order.What == Call) { zdo.Set(ZDOVars.s_follow, order.Name); zdo.Set(ZDOVars.s_patrol, false); zdo.Set("td_juki_grave", false); }
        else if (order.What == Stop || order.What == Grave)
        {
            // Stop and Grave end following and patrol around the spot the beast stands on now;
            // Grave also marks it for ServerTick's release check.
            zdo.Set(ZDOVars.s_follow, "");
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, zdo.GetPosition());
            if (order.What == Grave) zdo.Set("td_juki_grave", true);
        }
        else if (order.What == Near) zdo.Set("td_juki_grave", false);
        else if (order.What == Leash)
        {
            // The beast, and its carts just behind it.
            zdo.SetPosition(order.At);
            // Carts go 2.5 m along world -Z from the target, not behind the beast's heading, and
            // the host claims each before moving it.
            foreach (ZDO cart in Find(order.Id, true)) { cart.SetOwner(ZDOMan.GetSessionID()); cart.SetPosition(order.At - Vector3.forward * 2.5f); }
        }
        // Pushes the changed data to peers right away rather than waiting for the regular sync.
        ZDOMan.instance.ForceSendZDO(zdo.m_uid);
    }

    /// <summary>
    /// Linear match of the prefab hash against every kind; null for a prefab that is no pack kind.
    /// </summary>
    private static PackKind Kind(ZDO zdo)
    {
        int prefab = zdo.GetPrefab();
        foreach (PackKind kind in PackKind.All)
            if (kind.Prefab.GetStableHashCode() == prefab) return kind;
        return null;
    }

    private static void Destroy(ZDO zdo)
    {
        // The host claims the object before asking the object manager to destroy it.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    // ---- the back, and word of it ----

    internal static void Reply(long to, string what, long id, float health, double life, string text)
    {
        // Orders started by ServerTick carry no asker, so any reply to them stops here.
        if (to == 0L) return;
        // Written as what, id, health, life, text, the order OnReply reads them in.
        ZPackage package = new();
        package.Write(what);
        package.Write(id);
        package.Write(health);
        package.Write(life);
        package.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(to, ReplyRpc, package);
    }

    // On the asker: a refusal is shown, anything else puts the beast back into its item.
    private static void OnReply(long sender, ZPackage p)
    {
        string what = p.ReadString();
        long id = p.ReadLong();
        float health = p.ReadSingle();
        double life = p.ReadDouble();
        string text = p.ReadString();

        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (what == "no") { player.Message(MessageHud.MessageType.Center, text); return; }

        // Only the first item whose out id matches is updated; with no match the reply is ignored.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (PackKind.Of(item) == null || PackItem.Out(item) != id) continue;
            // Back with what the world reported, or, when it was gone, with what the item held.
            PackKind that = PackKind.Of(item);
            double now = ZNet.instance.GetTimeSeconds();
            // A reported life of 0.4 s is stored as 1 s; every path stores now + 20 as the third
            // value.
            if (what == "back") PackItem.SetBack(item, health, Math.Max(1d, life), now + 20d);
            else PackItem.SetBack(item, PackItem.Health(item, that), PackItem.Life(item, PackBeast.Day() * 7d), now + 20d);
            ObriNia.Dungeons.Host.Log.LogInfo("[juki] " + that.Prefab + " " + (id & 0xffff).ToString("x4") + " back in its item (" + what + ")");
            return;
        }
    }

    // ---- the loop ----

    // Every two seconds on the host. A beast whose owner's session is gone is taken away. One
    // left behind by a grave stop is released once its owner is near again. An idle one far
    // from its owner is brought to them.
    internal static void ServerTick(float dt)
    {
        if (!Server || ZRoutedRpc.instance == null) return;
        tick += dt;
        // Example: at 0.5 s per call the pass runs on every fourth call and tick starts again from
        // 0.
        if (tick < 2f) return;
        tick = 0f;

        // The beasts in the world, and the character of each player still present.
        List<ZDO> all = Find(0L, false);
        if (all.Count == 0) return;
        Dictionary<long, ZDO> present = new();
        // present maps player id to character; connection keeps the session last seen owning each
        // character and is never cleared, so it still names a session after the player leaves.
        foreach (ZDO connected in ZNet.instance.GetAllCharacterZDOS())
            if (connected != null)
            {
                long id = connected.GetLong(ZDOVars.s_playerID, 0L);
                present[id] = connected;
                // A character without a player id goes into present under 0 but never into
                // connection.
                if (id != 0L && connected.GetOwner() != 0L) connection[id] = connected.GetOwner();
            }

        long now = ZNet.instance.GetTime().Ticks;
        foreach (ZDO zdo in all)
        {
            long player = zdo.GetLong("td_juki_owner", 0L);
            long id = zdo.GetLong("td_juki_id", 0L);
            if (player == 0L || id == 0L) continue;

            // The owner's last session is no longer connected: they left.
            if (connection.TryGetValue(player, out long logged) && logged != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(logged) == null)
            { Dispatch(zdo, new Order { Id = id, What = Logout, Player = player, At = zdo.GetPosition() }); continue; }

            // Logout is checked before presence because a departed owner has no character; the
            // host's own session is never treated as gone. Past here the owner must be present and
            // alive.
            if (!present.TryGetValue(player, out ZDO body) || body.GetBool(ZDOVars.s_dead, false)) continue;

            Vector3 at = body.GetPosition();
            float away = Utils.DistanceXZ(at, zdo.GetPosition());

            // Left behind by a grave stop: released once the owner is within 50 m again.
            if (zdo.GetBool("td_juki_grave", false))
            {
                // Both the horizontal distance and the height gap must be under 50 m, so an owner
                // 60 m straight above does not release it.
                if (away < 50f && Mathf.Abs(at.y - zdo.GetPosition().y) < 50f)
                    Dispatch(zdo, new Order { Id = id, What = Near, Player = player, At = at });
                continue;
            }

            // Only an idle beast more than 50 m away: not loaded, not panicking, not in use,
            // and not while its owner is high up in the sky.
            if (away <= 50f || zdo.GetInt("td_juki_cargo", 0) > 0 || zdo.GetLong("td_juki_panic", 0L) > now
                || zdo.GetLong(ZDOVars.s_user, 0L) != 0L || at.y > 3000f) continue;

            // Never into the water.
            if (WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(at.x, at.z) < 29.5f) continue;

            // A random heading 3 m out from the owner; at 90 degrees the beast lands 3 m along +X,
            // lifted 0.5 m above the owner's height.
            Vector3 outside = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 3f;
            Vector3 here = at + outside + Vector3.up * 0.5f;
            ObriNia.Dungeons.Host.Log.LogInfo("[juki] " + (id & 0xffff).ToString("x4") + " is " + away.ToString("0")
                + " m from its owner with empty bags: brought over");
            // The leash goes through Dispatch, so a beast being played is moved by its runner and
            // an unplayed one has its data moved by the host.
            Dispatch(zdo, new Order { Id = id, What = Leash, Player = player, At = here });
        }
    }

    // One order on the wire.
    private sealed class Order
    {
        internal long Id;
        internal long Player;
        internal long Asker;
        internal string What;
        internal string Name;
        internal Vector3 At;

        /// <summary>
        /// Fields are written in the exact order Read takes them; a null Name goes out as the empty
        /// string.
        /// </summary>
        internal ZPackage Pack()
        {
            ZPackage package = new();
            package.Write(Id);
            package.Write(What);
            package.Write(Player);
            package.Write(Name ?? "");
            package.Write(At);
            package.Write(Asker);
            return package;
        }

        internal static Order Read(ZPackage p) => new()
        {
            Id = p.ReadLong(), What = p.ReadString(), Player = p.ReadLong(),
            Name = p.ReadString(), At = p.ReadVector3(), Asker = p.ReadLong(),
        };
    }
}
