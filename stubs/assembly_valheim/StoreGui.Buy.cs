// Stand-in for the game's StoreGui purchase (the buy button): pick one of the shown trader's offers and buy it when
// the player can afford it (CanAfford) - the selected item is bought (BuySelectedItem): the coins are taken from the
// local player's inventory and the item stack is given.
using System.Linq;
using System.Runtime.CompilerServices;

public partial class StoreGui
{
    public Trader ShownTrader => m_trader;

    public void SelectItem(int index, bool center) =>
        m_selectedItem = m_trader != null && index >= 0 && index < m_trader.m_items.Count ? m_trader.m_items[index] : null;

    public void OnBuyItem()
    {
        if (m_selectedItem != null && CanAfford(m_selectedItem)) BuySelectedItem();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        Trader.TradeItem item = m_selectedItem;
        if (player == null || item == null || item.m_prefab == null) return;
        Inventory inventory = player.GetInventory();
        if (!inventory.CanAddItem(item.m_prefab.gameObject, item.m_stack)) return;
        inventory.RemoveItem("$item_coins", item.m_price);
        inventory.AddItem(item.m_prefab.gameObject, item.m_stack);
        player.Message(MessageHud.MessageType.Center, "$msg_bought " + item.m_prefab.m_itemData.m_shared.m_name, item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanAfford(Trader.TradeItem item) =>
        Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().CountItems("$item_coins") >= item.m_price;
}
