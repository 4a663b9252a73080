using System.Collections.Generic;

namespace ImmersiveTrader.Components
{
    // Recognises native world objects as opposed to player-placed pieces and this mod's own props.
    public static class NativeObjects
    {
        // Everything this mod spawns as scenery, matched by prefix on clone names.
        public static bool IsOwnProp(string name) =>
            name.StartsWith("ImmersiveTrader", System.StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("IT_", System.StringComparison.Ordinal) ||
            name.StartsWith("TD_", System.StringComparison.Ordinal) ||
            name.StartsWith("DRARINOR",  System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes of the prefab names in the world's vegetation list.
        /// </summary>
        static readonly HashSet<int> Listed = new HashSet<int>();
        static readonly Dictionary<int, bool> Verdicts = new Dictionary<int, bool>();
        static readonly Dictionary<int, bool> VerdictsWithPickables = new Dictionary<int, bool>();
        /// <summary>
        /// Vegetation count when Listed was built; -1 forces the first build.
        /// </summary>
        static int _listedFrom = -1;

        // Verdicts per prefab hash, cleared whenever the world's vegetation list changes; pickables
        // count as natural only when asked for.
        internal static bool IsNaturalPrefab(ZNetScene scene, int prefabHash, bool loosePickables = false)
        {
            Refresh();
            var table = loosePickables ? VerdictsWithPickables : Verdicts;
            // Verdicts are cached per prefab, so a later change to a prefab only shows after a
            // refresh.
            if (table.TryGetValue(prefabHash, out var known)) return known;
            var prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
            var verdict = prefab != null && Judge(prefab, prefabHash, loosePickables);
            table[prefabHash] = verdict;
            return verdict;
        }

        static void Refresh()
        {
            var list = ZoneSystem.instance != null ? ZoneSystem.instance.m_vegetation : null;
            // A change is noticed only by the list's count, so a swap at the same length keeps the
            // old cache.
            if (list == null || list.Count == _listedFrom) return;
            Listed.Clear();
            Verdicts.Clear();
            VerdictsWithPickables.Clear();
            foreach (var entry in list)
                if (entry?.m_prefab != null) Listed.Add(entry.m_prefab.name.GetStableHashCode());
            _listedFrom = list.Count;
        }

        // A creator stamp on the ZDO means a player placed the object.
        internal static bool PlayerPlaced(ZDO zdo) => zdo != null && zdo.GetLong(ZDOVars.s_creator) != 0;

        // Pieces count only as the piece's own root object with a valid ZDO that no player placed.
        internal static bool IsNaturalInstance(UnityEngine.GameObject go, bool loosePickables = false)
        {
            if (go == null) return false;
            var piece = go.GetComponentInParent<Piece>();
            if (piece != null)
            {
                // A child of a piece is never counted as natural.
                if (piece.gameObject != go) return false;
                var view = go.GetComponent<ZNetView>();
                // A piece without a valid network view is not counted, since whether a player
                // placed it can't be told.
                if (view == null || !view.IsValid() || PlayerPlaced(view.GetZDO())) return false;
            }
            Refresh();
            int key = Utils.GetPrefabName(go).GetStableHashCode();
            var table = loosePickables ? VerdictsWithPickables : Verdicts;
            if (table.TryGetValue(key, out var known)) return known;
            var verdict = Judge(go, key, loosePickables);
            table[key] = verdict;
            return verdict;
        }

        // Natural are listed vegetation, trees, logs and stumps, rocks and destructibles that are not
        // building pieces, and optionally pickables; never this mod's own props.
        static bool Judge(UnityEngine.GameObject o, int hash, bool loosePickables)
        {
            // Characters, items and containers are other things entirely.
            if (o.GetComponent<Character>() != null || o.GetComponent<Player>() != null ||
                o.GetComponent<ItemDrop>() != null || o.GetComponent<Container>() != null) return false;
            var isPiece = o.GetComponent<Piece>() != null;
            // Pieces with WearNTear are building pieces and are never natural, even if listed as
            // vegetation.
            if (isPiece && o.GetComponent<WearNTear>() != null) return false;
            var name = Utils.GetPrefabName(o);
            // Listed vegetation is natural before the own-prop check, so a listed name wins.
            if (Listed.Contains(hash)) return true;
            // A piece counts only if it is a pickable, a tree or a destructible.
            if (isPiece && o.GetComponent<Pickable>() == null && o.GetComponent<TreeBase>() == null
                && o.GetComponent<Destructible>() == null) return false;
            if (o.GetComponent<TreeBase>() != null || o.GetComponent<TreeLog>() != null
                || name.IndexOf("_stub", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Set dressing this mod spawns.
            if (IsOwnProp(name)) return false;
            // Rocks, and destructibles that are not building pieces.
            if (o.GetComponent<MineRock>() != null || o.GetComponent<MineRock5>() != null ||
                (o.GetComponent<Destructible>() != null && o.GetComponent<WearNTear>() == null)) return true;
            // Pickables count only when asked; anything else is not natural.
            return loosePickables && o.GetComponent<Pickable>() != null;
        }
    }
}
