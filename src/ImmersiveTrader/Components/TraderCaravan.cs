using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>A trader's caravan - a Lox parked at his camp on levelled
    /// ground. Interacting with it opens the trader's goods when he is
    /// nearby.</summary>
    public sealed class TraderCaravan : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every enabled caravan, kept in step with OnEnable and OnDisable; entries may be
        /// destroyed objects, so lookups skip nulls.
        /// </summary>
        private static readonly List<TraderCaravan> Active = new List<TraderCaravan>();

        /// <summary>The live caravan of a trader, wherever he is set up.</summary>
        internal static TraderCaravan Find(string traderId)
        {
            // a caravan whose visual is not built yet is not counted
            return Active.FirstOrDefault(c =>
                c != null && c._visual != null && c.TraderId == traderId);
        }

        /// <summary>The live caravan nearest a point, within range.</summary>
        internal static TraderCaravan Nearest(Vector3 point, float range)
        {
            // Sorts by squared distance but filters by real distance; the nearest caravan within
            // range wins, and the result is null if none is in range.
            return Active.Where(c => c != null)
                .OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .FirstOrDefault(c =>
                    Vector3.Distance(c.transform.position, point) <= range);
        }

        public string TraderId = string.Empty;

        private GameObject _visual;
        private GameObject _pad;

        private void OnEnable()
        {
            if (!Active.Contains(this)) Active.Add(this);
            // Mokra's ground is heaped up when it is still empty.
            if (TraderId != "mokra_dzika") return;
            MokraGround ground = MokraGround.Of(gameObject);
            // Heaps ground only while it is empty, so enabling the caravan again does not raise it
            // twice.
            if (ground.Empty) ground.Heap(Vector3.zero, 4f);
        }
        private void OnDisable() { Active.Remove(this); }

        // Built once the camp's ground exists.
        private IEnumerator Start()
        {
            // A dedicated server has nothing to render, so no Lox or ground is built there.
            if (MultiplayerNetwork.IsDedicatedServer) yield break;
            yield return CampGroundPad.WaitForGround(transform);
            Build();
        }

        /// <summary>Move the caravan to a new local place and rebuild it if
        /// it is already built.</summary>
        internal void Relocate(Vector3 localPosition, float rotationY)
        {
            transform.localPosition = localPosition;
            transform.localRotation = Quaternion.Euler(0f, rotationY, 0f);
            // An unbuilt caravan is left for Start to build, so it is not built twice.
            if (_visual != null) Build();
        }

        private void Build()
        {
            // Removes the old Lox before every rebuild; BuildVisual always spawns a new one.
            if (_visual != null) Destroy(_visual);
            if (TraderId == "garvinia")
            {
                // Garvinia's ground is a disc of its own instead of a pad.
                if (_pad != null) { Destroy(_pad); _pad = null; }
                GarviniaGround.Disc(gameObject, transform.position,
                    4f, transform.position.y, false);
                BuildVisual();
                return;
            }
            if (TraderId == "mokra_dzika")
            {
                // Mokra's caravan stands on his own ground
                Vector3 at = transform.position;
                at.y = MokraGround.Stand(at);
                transform.position = at;
                BuildVisual();
                return;
            }
            Vector3 position = transform.position;
            // smooth out any leftover pit at this site first
            CampGroundPad.RepairPit(position, 9f);
            // Passes the local height so the level spot is searched near the caravan's intended
            // height within the camp.
            Vector3? spot = CampGroundPad.NearestLevelSpot(
                position, transform.localPosition.y);
            if (spot != null)
            {
                position = spot.Value;
                transform.position = position;
            }
            // Falls back to a terrace spot only when no ground spot is found at that height.
            float? level = CampGroundPad.GroundSpot(position,
                           transform.localPosition.y)
                ?? CampGroundPad.TerraceSpot(position, transform.localPosition.y);
            if (level != null)
            {
                _pad = CampGroundPad.Level(transform, _pad, position, level.Value,
                        4f);
                BuildVisual();
                return;
            }

            // No level spot: take the surface below, and if that lies at or
            // under the sea line, slide towards the camp's centre until dry
            // ground is found.
            float top = position.y + 3f;
            float surface = TraderNoticeBoard.SurfaceBelow(position, top, transform);
            float sea = ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            // Sliding needs a parent, which stands for the camp centre; the 0.3 margin also treats
            // ground just above the sea line as wet.
            if (surface < sea + 0.3f
                && transform.parent != null)
            {
                Vector3 toward = transform.parent.position - position;
                toward.y = 0f;
                // If the caravan is already at the centre, there is no direction to slide, so it
                // stays where it is.
                if (toward.sqrMagnitude > 0.01f)
                {
                    toward.Normalize();
                    Vector3 start = position;
                    // Moves in 1 metre steps for at most 25 metres, stopping at the first dry
                    // surface; if none is found, the last surface is used.
                    for (float step = 1f;
                         step <= 25f
                         && surface < sea + 0.3f; step++)
                    {
                        position = start + toward * step;
                        surface = TraderNoticeBoard.SurfaceBelow(position, top, transform);
                    }
                }
            }
            position.y = surface;   // the ground, else sea level
            transform.position = position;
            _pad = CampGroundPad.Level(transform, _pad, position, position,
                    4f);

            BuildVisual();
        }

        // The caravan's Lox, placed at the caravan's own origin.
        private void BuildVisual()
        {
            GameObject visual = TraderNoticeBoard.SpawnVisual("Lox", transform, 0);
            if (visual == null) { Plugin.Log.LogWarning($"Caravan {TraderId}: Lox prefab not found."); return; }
            _visual = visual;
            visual.name = "ImmersiveTrader_CaravanLox";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.AddComponent<ObriNia.Pack.PackLook>().Variant = "lox";
        }

        public string GetHoverText()
        {
            TraderDefinition definition = TraderRegistry.Traders.FirstOrDefault(x => x.Id == TraderId);
            string text = Tr.F("Caravan{0}", definition != null ? " - " + definition.Name : string.Empty);
            // Locked traders show the boss to defeat instead of the Goods prompt.
            if (definition != null && !ProgressionGate.CanAccessTrader(Player.m_localPlayer, definition))
                return Tr.F("{0}\nLocked: defeat {1}.", text, RefusalReason.BossName(definition.BiomeTier));
            return Tr.F("{0}\n[<color=yellow><b>E</b></color>] Goods", text);
        }

        public string GetHoverName() { return Tr.T("Caravan"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only players can trade.
            if (hold || !(user is Player player)) return false;

            // The goods belong to the trader himself: the nearest copy of
            // him within range is used, else the camp counts as empty.
            TraderNpc holder = UnityEngine.Object.FindObjectsByType<TraderNpc>(
                FindObjectsSortMode.None)
                .Where(x => x != null && x.TraderId == TraderId)
                .OrderBy(x => (x.transform.position - transform.position).sqrMagnitude)
                .FirstOrDefault(x =>
                    (x.transform.position - transform.position).sqrMagnitude < 10000f);
            if (holder == null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Tr.T("The camp is empty - its trader is away."));
                return true;
            }
            TraderDefinition definition = TraderRegistry.Traders.FirstOrDefault(x => x.Id == TraderId);
            if (definition != null && !ProgressionGate.CanAccessTrader(player, definition))
            {
                player.Message(MessageHud.MessageType.Center, RefusalReason.ForPlayer(
                    definition.Name, RefusalReason.Progress(player, definition),
                    Tr.F("{0}: You're not ready to deal with me yet.", definition.Name)));
                return true;
            }
            // The cargo window is tried first; otherwise the trader's own
            // interaction takes over.
            if (definition != null)
            {
                // Sends the handshake before the cargo window opens, since that window may depend
                // on data from the network.
                MultiplayerNetwork.SendHandshake();
                if (Quests.QuestWindow.OpenCargo(
                        definition.Id, definition.Name, transform, holder.transform.position))
                    return true;
            }

            // Alt is always sent as false to the trader.
            return holder.Interact(user, hold, false);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
