/*
 * Carries sea-event messages between players and the authority over Valheim's routed RPC. Ensure
 * adds every handler once per ZRoutedRpc instance, and each send method calls it first. Incoming
 * messages go to SeaEventClient, to SeaHost.ContractCleared, or to SeaEventServer.Instance, and
 * those last ones are handled only on a process where that instance exists. Sends without a peer
 * id go to the server; the rest go to one peer or to everybody.
 */
using UnityEngine;

namespace ObriNia.Sea
{
    // Routed calls for the sea event kinds.
    internal static class SeaEventNet
    {
        /// <summary>
        /// Holds the instance the handlers were added to. Because the check compares references,
        /// handlers are added again only when a new ZRoutedRpc instance replaces the old one.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Prefixes every method name, so Name("list") becomes "itdung_sea_ev_list". Sender and
        /// handler must build the same string.
        /// </summary>
        private static string Name(string what) => "itdung_sea_ev_" + what;

        internal static void Ensure()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // If networking is not up yet, nothing is recorded, so a later call tries the
            // registration again.
            if (rpc == null || rpc == registered) return;
            registered = rpc;

            rpc.Register<ZPackage>(Name("list"),
                (long sender, ZPackage p) => SeaEventClient.Told(p));

            rpc.Register<ZPackage>(Name("force"),
                (long sender, ZPackage p) =>
                {
                    // Force is the only handler that checks the sender. It runs only when
                    // Admin.IsPeer accepts the sender id.
                    if (SeaEventServer.Instance != null && Admin.IsPeer(sender)) SeaEventServer.Instance.Force(p);
                });

            rpc.Register<int>(Name("day"),
                (long sender, int day) => SeaEventClient.HadToday(day));

            rpc.Register<ZPackage>(Name("made"),
                (long sender, ZPackage p) =>
                {
                    if (SeaEventServer.Instance != null) SeaEventServer.Instance.Made(p);
                });

            rpc.Register<ZDOID>(Name("captured"),
                (long sender, ZDOID id) =>
                {
                    if (SeaEventServer.Instance != null) SeaEventServer.Instance.Taken(id);
                });

            rpc.Register<ZPackage>(Name("contract"),
                (long sender, ZPackage p) =>
                {
                    if (SeaEventServer.Instance != null)
                        SeaEventServer.Instance.ContractAsked(sender, SeaContractWish.Read(p));
                });

            rpc.Register<string>(Name("contract_end"),
                (long sender, string key) =>
                {
                    if (SeaEventServer.Instance != null) SeaEventServer.Instance.ContractEnded(key);
                });

            rpc.Register<string>(Name("contract_cleared"),
                (long sender, string key) => SeaHost.ContractCleared?.Invoke(key));
        }

        // Client to the authority.
        internal static void Contract(SeaContractWish wish)
        {
            Ensure();
            // Without a routed RPC instance the message is dropped silently. Every sender below
            // does the same.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Name("contract"), wish.Write());
        }

        internal static void ContractEnd(string key)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Name("contract_end"), key);
        }

        // The authority, to the player whose contract was cleared.
        internal static void ContractCleared(long peer, string key)
        {
            Ensure();
            // Sent only to the given peer, which its contract_cleared handler then passes to
            // SeaHost.ContractCleared.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Name("contract_cleared"), key);
        }

        // A client took one home.
        internal static void Captured(ZDOID id)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Name("captured"), id);
        }

        // Server to player(s): the running kinds.
        internal static void List(ZPackage p)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Name("list"), p);
        }

        // Admin, client to the authority.
        internal static void Force(ZPackage p)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Name("force"), p);
        }

        // Server to one player: the current day.
        internal static void Day(long peer, int day)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Name("day"), day);
        }

        // A kind the server conjured, announced to every process.
        internal static void Made(int index, ZDOID id)
        {
            Ensure();
            if (ZRoutedRpc.instance == null) return;
            // Writes the index and then the id. The made handler's SeaEventServer.Made must read
            // them in that same order.
            var p = new ZPackage();
            p.Write(index);
            p.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(Name("made"), p);
        }
    }
}
