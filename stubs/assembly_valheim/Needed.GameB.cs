// Stand-in placeholders for game types of half A (items, trader) that half B's files name; delete when stubs-gameA is merged.
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public partial class ItemDrop { public ItemData m_itemData; public class ItemData { public SharedData m_shared; public class SharedData { public string m_name; public ItemType m_itemType; } public enum ItemType { None } } }
public partial class Trader { public class TradeItem { } }
public partial class Recipe { public ItemDrop m_item; }
public partial class Player { public static Player m_localPlayer; public CraftingStation GetCurrentCraftingStation() => null; }
