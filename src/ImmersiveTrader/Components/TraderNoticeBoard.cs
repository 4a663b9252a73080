using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// A trader's notice board in his camp: using it hands in his finished contracts and opens his contracts window
    /// (his hunting tasks and sea contracts, taken and cancelled there), or, when that can't open, the wheel of his
    /// hunting tasks (<see cref="TraderBoardRadial"/>).
    /// </summary>
    public sealed class TraderNoticeBoard : MonoBehaviour, Hoverable, Interactable
    {
        public string TraderId;
        private GameObject _visual;

        internal TraderDefinition Definition => TraderRegistry.Traders.FirstOrDefault(t => t.Id == TraderId);

        private void Start()
        {
            if (MultiplayerNetwork.IsDedicatedServer || _visual != null) return;
            TraderDefinition def = Definition;
            string biome = def?.Biome ?? "Meadows";
            // A trader's biome with no section (Mieteg's Ocean) takes that of the land under the board, as its plants do.
            Heightmap.Biome land = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.None;
            if (NoticeBoardConfig.For(biome).Count == 0 && land != Heightmap.Biome.None) biome = land == Heightmap.Biome.Mountain ? "Mountains" : land.ToString();
            _visual = new GameObject("ImmersiveTrader_BoardVisual");
            _visual.transform.SetParent(transform, false);
            _visual.transform.localPosition = Vector3.down * NoticeBoardConfig.Lower(biome);
            // The board of the biome from ImmersiveTrader-boards.cfg: each part is the first prefab of its line the game knows.
            foreach (NoticeBoardConfig.Part part in NoticeBoardConfig.For(biome))
            {
                GameObject piece = null;
                foreach (string name in part.Prefab.Split('|'))
                    if ((piece = SpawnVisual(name.Trim(), _visual.transform)) != null) break;
                if (piece == null) continue;
                piece.transform.localRotation = Quaternion.Euler(0f, part.RotationY, 0f);
                Bounds bounds = LocalBounds(piece);
                Vector3 scale = part.Scale;
                for (int axis = 0; axis < 3; axis++)
                    if (part.Size[axis] > 0f && bounds.size[axis] > 0f) scale[axis] = part.Size[axis] / bounds.size[axis];
                piece.transform.localScale = Vector3.Scale(piece.transform.localScale, scale);
                piece.transform.localPosition = new Vector3(part.Position.x, part.Position.y - bounds.min.y * scale.y, part.Position.z);
                foreach (Collider c in piece.GetComponentsInChildren<Collider>(true))
                    if (c.GetComponent<NoticeBoardProxy>() == null) c.gameObject.AddComponent<NoticeBoardProxy>().Owner = this;
            }
            if (TraderId == "mokra_dzika") MokraSwampDecor.BuildBoard(transform);
            else if (def != null) BoardPlants.Build(transform, _visual.transform, def.Id, def.Biome);
        }

        // The renderers' box in the copy's own frame, before it is scaled.
        private static Bounds LocalBounds(GameObject piece)
        {
            Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Bounds b = renderers[0].bounds;
            foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
            b.center -= piece.transform.position;
            return b;
        }

        public string GetHoverName() => Tr.T("Notice Board");

        public string GetHoverText()
        {
            TraderDefinition def = Definition;
            if (def == null) return GetHoverName();
            if (!ProgressionGate.CanAccessTrader(Player.m_localPlayer, def))
                return Tr.F("{0}\nLocked: defeat {1}.", GetHoverName(), RefusalReason.BossName(def.BiomeTier));
            string text = Tr.F("{0} - {1}\n[<color=yellow><b>E</b></color>] Hunting tasks", GetHoverName(), def.Name);
            ProfessionGate.Hint(ref text, def.Name);
            return text;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;
            TraderDefinition def = Definition;
            if (def == null) return false;
            if (RefusalReason.Refuses(player, def)) return true;
            // Finished contracts in the backpack are handed in, then the board's contracts window (hunting tasks and
            // sea contracts) opens, as the caravan's cargo window does; without it the wheel of the hunting tasks,
            // and without that what the trader himself has ready.
            TraderActivityService.HandInFinished(player, def.Id);
            MultiplayerNetwork.SendHandshake();
            if (Quests.QuestWindow.OpenContracts(def.Id, def.Name, transform)) return true;
            System.Action fallback = () => TraderInteraction.Handle(player, def, transform.position);
            if (!TraderBoardRadial.TryOpen(player, def, this, fallback, false, transform.position))
                fallback();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>Moves the board inside its camp; unless exact, it is stood on the ground there.</summary>
        internal void Relocate(Vector3 local, float rotationY, bool exact)
        {
            transform.localPosition = local;
            transform.localRotation = Quaternion.Euler(0f, rotationY, 0f);
            if (!exact) StandAgain();
        }

        /// <summary>Stands the board on whatever is below it now (after the ground was levelled).</summary>
        internal void StandAgain()
        {
            Vector3 at = transform.position;
            at.y = SurfaceBelow(at, at.y + 3f, transform);
            transform.position = at;
        }

        /// <summary>
        /// A look-only copy of a prefab under a parent: not networked, not saved, without physics. Null when
        /// the game has no such prefab. The frame the callers count (dock pieces) is not used by the copy itself.
        /// </summary>
        internal static GameObject SpawnVisual(string prefab, Transform parent, int frame = 0)
        {
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source == null) source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
            if (source == null) return null;
            bool before = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject copy;
            try { copy = Instantiate(source, parent, false); }
            finally { ZNetView.m_forceDisableInit = before; }
            copy.name = prefab;
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true)) DestroyImmediate(sync);
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true)) DestroyImmediate(view);
            return copy;
        }

        /// <summary>The highest surface below a point, from a height down, ignoring the colliders of one object;
        /// the terrain's height where nothing is hit.</summary>
        internal static float SurfaceBelow(Vector3 at, float fromY, Transform ignore)
        {
            float best = float.MinValue;
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(at.x, fromY, at.z), Vector3.down, 1000f))
            {
                if (hit.collider == null || hit.collider.isTrigger || (ignore != null && hit.collider.transform.IsChildOf(ignore))) continue;
                if (hit.point.y > best) best = hit.point.y;
            }
            if (best > float.MinValue) return best;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground) ? ground : at.y;
        }
    }
}
