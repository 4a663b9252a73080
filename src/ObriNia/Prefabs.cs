using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia
{
    // Adding the prefabs of a mod to the game.
    internal static class Prefabs
    {
        private static Dictionary<int, GameObject> Named(ZNetScene scene)
        {
            // The private name table of the scene; it is the same dictionary the game looks
            // prefabs up in, so adding to it is seen at once.
            return (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
        }

        // Adding a prefab the way the game's replication lookup expects it: the name table and the prefab list together. A
        // prefab whose name is already taken throws.
        internal static void RegisterScene(ZNetScene scene, GameObject prefab)
        {
            Dictionary<int, GameObject> named = Named(scene);
            // The name is hashed with the game's stable hash, the same key the game uses when it
            // looks a prefab up by name.
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            // The check comes before either add, so a collision leaves the name table and the
            // prefab list both unchanged.
            if (named.ContainsKey(hash)) throw new System.InvalidOperationException("Prefab name collision: " + prefab.name);

            named.Add(hash, prefab);
            scene.m_prefabs.Add(prefab);
        }

        // A prefab that replaces the one of the same name in the name table, and is added to the prefab list if it is not there.
        internal static void Replace(ZNetScene scene, GameObject prefab)
        {
            // No check: a taken name is overwritten, which RegisterScene throws on.
            Named(scene)[StringExtensionMethods.GetStableHashCode(prefab.name)] = prefab;
            // Contains compares by reference, so the old prefab of the same name stays in the
            // list.
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        // The table of buildable pieces of the hammer, to add a mod's pieces to it.
        internal static PieceTable Hammer(ZNetScene scene)
        {
            // Null when the scene is not there yet or has no Hammer prefab; the callers then get
            // null.
            GameObject hammer = scene != null ? scene.GetPrefab("Hammer") : null;
            ItemDrop item = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            return item != null ? item.m_itemData.m_shared.m_buildPieces : null;
        }

        // Pieces of the same name (and empty entries) are removed first, so the same piece is never listed twice.
        internal static void AddToHammer(PieceTable table, GameObject prefab)
        {
            if (table == null || prefab == null) return;
            // p == null is Unity's check, so destroyed objects are removed too.
            table.m_pieces.RemoveAll(delegate (GameObject p) { return p == null || p.name == prefab.name; });
            table.m_pieces.Add(prefab);
        }
    }
}
