using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The game's own shop window for a trader of the mod: a hidden helper with the game's Trader component, stocked
    /// with the trader's offers and kept at the NPC while the window is open.
    /// </summary>
    internal static class NativeTraderWindow
    {
        private static Trader _helper;
        internal static GameObject ActiveNpc { get; private set; }
        internal static bool HasActiveHelper { get; private set; }
        internal static int OpeningFrame { get; private set; }

        /// <summary>The game's trader whose voice a trader of the mod speaks with.</summary>
        internal static string VoiceTemplate(string traderId) => traderId switch
        {
            "mokra_dzika" => "BogWitch",
            "ylva_frost" or "grelka" => "Hildir",
            _ => "Haldor",
        };

        internal static bool Open(Player player, GameObject npc, TraderDefinition trader)
        {
            if (StoreGui.instance == null || ObjectDB.instance == null) return false;
            if (_helper == null)
            {
                var go = new GameObject("IT_NativeTraderHelper");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _helper = go.AddComponent<Trader>();
            }
            _helper.m_name = trader.Name;
            _helper.m_items = TraderShop.GetAvailableOffers(player, trader.Id)
                .Select(o => (offer: o, drop: ObjectDB.instance.GetItemPrefab(o.ItemPrefab)?.GetComponent<ItemDrop>()))
                .Where(x => x.drop != null)
                .Select(x => new Trader.TradeItem { m_prefab = x.drop, m_stack = x.offer.Stack, m_price = x.offer.Price, m_requiredGlobalKey = "" })
                .ToList();
            ActiveNpc = npc;
            HasActiveHelper = true;
            OpeningFrame = Time.frameCount;
            KeepHelperAtNpc();
            StoreGui.instance.Show(_helper);
            Quests.TraderDock.Dock();
            return true;
        }

        internal static void KeepHelperAtNpc()
        {
            if (HasActiveHelper && _helper != null && ActiveNpc != null) _helper.transform.position = ActiveNpc.transform.position;
        }

        internal static float HelperDistance(Player player) =>
            player == null || _helper == null ? -1f : Vector3.Distance(_helper.transform.position, player.transform.position);

        internal static void Close()
        {
            HasActiveHelper = false;
            ActiveNpc = null;
        }
    }
}
