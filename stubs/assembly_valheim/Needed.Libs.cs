// Stand-in for game (assembly_valheim) members that the Jotunn stand-in needs (H5); placeholders until the game helpers' versions arrive.
using System; using System.Collections.Generic; using UnityEngine;
public static class StringExtensionMethods { public static int GetStableHashCode(this string s) => 0; }
public partial class ZNetScene { public static ZNetScene instance; public List<GameObject> m_prefabs; public Dictionary<int, GameObject> m_namedPrefabs; }
public partial class ObjectDB { public static ObjectDB instance; public List<GameObject> m_items; public List<Recipe> m_recipes; public List<StatusEffect> m_StatusEffects; public void UpdateRegisters() {} }
public partial class ItemDrop { public ItemData m_itemData; public class ItemData { public SharedData m_shared; public GameObject m_dropPrefab; public class SharedData { public string m_name; public PieceTable m_buildPieces; } } }
public partial class Piece { public enum PieceCategory { Misc } public class Requirement { public ItemDrop m_resItem; public int m_amount, m_amountPerLevel; public bool m_recover; }
 public string m_name, m_description; public Sprite m_icon; public bool m_enabled; public CraftingStation m_craftingStation; public PieceCategory m_category; public Requirement[] m_resources; }
public partial class Recipe { public ItemDrop m_item; public int m_amount; public bool m_enabled; public CraftingStation m_craftingStation; public int m_minStationLevel; public bool m_requireOnlyOneIngredient; public Piece.Requirement[] m_resources; }
public partial class PieceTable { public List<GameObject> m_pieces; }
public partial class ZNetView { public bool m_persistent; }
public partial class ZRoutedRpc { public static ZRoutedRpc instance; public void Register<T>(string n, Action<long, T> f) {} public void InvokeRoutedRPC(long t, string m, params object[] p) {} }
public partial class ZNet { public static ZNet instance; public bool IsServer() => true; public static long GetUID() => 0;  }
public partial class ZPackage { public void SetPos(int p) {} }
public partial class ZoneSystem { public static ZoneSystem instance; public List<ZoneLocation> m_locations; public class ZoneLocation { public string m_prefabName; } }
