using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// The trader standing in his camp: hovering names him, using him hands in what he waits for, else opens his
    /// quest log with his shop beside it (or, with no quest log, what <see cref="TraderInteraction"/> offers).
    /// </summary>
    public sealed class TraderNpc : MonoBehaviour, Hoverable, Interactable
    {
        public string TraderId;

        // The trader speaks his reactions over his head.
        private void Awake()
        {
            if (GetComponent<TraderBanter>() == null) gameObject.AddComponent<TraderBanter>();
        }

        internal TraderDefinition Definition => TraderRegistry.Traders.FirstOrDefault(t => t.Id == TraderId);

        public string GetHoverName() => Tr.T(Definition?.Name ?? TraderId ?? "");

        public string GetHoverText()
        {
            TraderDefinition def = Definition;
            if (def == null) return "";
            string text = Tr.T(def.Name);
            if (!ProgressionGate.CanAccessTrader(Player.m_localPlayer, def))
                return Tr.F("{0}\nLocked: defeat {1}.", text, RefusalReason.BossName(def.BiomeTier));
            int level = TraderReputation.GetLevel(Player.m_localPlayer, def.Id);
            text += Tr.F("\nReputation {0}  -  {1}", level, TraderReputation.NameOf(level));
            text += Tr.T("\n[<color=yellow><b>E</b></color>] Trade");
            ProfessionGate.Hint(ref text, def.Name);
            return text;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;
            TraderDefinition def = Definition;
            if (def == null) return false;
            if (RefusalReason.Refuses(player, def)) return true;
            if (!TraderQuestApi.HasListeners)
            {
                TraderInteraction.Handle(player, def, transform.position);
                return true;
            }
            if (QuestDelivery.TryDeliverAny(player, def, transform.position) || TraderActivityService.TryTurnInPhysical(player, def.Id))
                return true;
            TraderQuestApi.TryGetTrader(def.Id, out TraderInfo info);
            TraderQuestApi.Raise(new TraderQuestContext(player, info, transform));
            NativeTraderWindow.Open(player, gameObject, def);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
