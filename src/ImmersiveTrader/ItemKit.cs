using System.Collections.Generic;

namespace ImmersiveTrader
{
    // The mod's own items all carry the "IT_" prefix; this kit records the role
    // each of them was given.
    internal static class ItemKit
    {
        /// <summary>
        /// Every item of the mod has this prefix, whatever its role. The test is ordinal and
        /// case-sensitive, and null never matches.
        /// </summary>
        internal const string QuestPrefix = "IT_";

        internal static bool BelongsToQuests(string prefab)
        {
            return prefab != null && prefab.StartsWith(QuestPrefix, System.StringComparison.Ordinal);
        }

        // The roles declared by prefab.
        private static readonly Dictionary<string, ItemRole> declared = new Dictionary<string, ItemRole>(System.StringComparer.Ordinal);

        internal static void Declare(string prefab, ItemRole role)
        {
            // Null or empty names are ignored. Declaring a prefab again replaces its earlier role.
            if (!string.IsNullOrEmpty(prefab))
            {
                declared[prefab] = role;
            }
        }

        // Sets the shared data's quest flag from the role and declares the role.
        internal static void Apply(ItemDrop.ItemData.SharedData shared, string prefab, ItemRole role)
        {
            if (shared != null)
            {
                // Any role other than Quest clears the flag. A null shared only records the role.
                shared.m_questItem = role == ItemRole.Quest;
            }
            Declare(prefab, role);
        }
        /// <summary>
        /// This is the dictionary itself, so later declarations show up in it.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, ItemRole>> Declared { get { return declared; } }

        internal static bool TryDeclared(string prefab, out ItemRole role)
        {
            // Null is looked up as the empty key, which Declare never stores, so it returns false.
            return declared.TryGetValue(prefab ?? "", out role);
        }

        // The role of one of the mod's own prefabs: the declared one, Loot for a relic,
        // otherwise from the quest flag - or null for anything that is not the mod's.
        internal static ItemRole? RoleOf(string prefab, ItemDrop.ItemData.SharedData shared)
        {
            if (!BelongsToQuests(prefab) || shared == null)
            {
                return null;
            }
            // The declared role wins, then a relic catalog entry, then the quest flag.
            return declared.TryGetValue(prefab, out ItemRole overridden)
                ? overridden
                : RelicCatalog.Find(prefab) != null ? ItemRole.Loot
                : shared.m_questItem ? ItemRole.Quest : ItemRole.Default;
        }
    }
}
