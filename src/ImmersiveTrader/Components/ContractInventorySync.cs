using System;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Tells the authority which order scrolls the local player is carrying.
    /// Checked at most once a second, and on every inventory change; an
    /// unchanged set is only sent again after a retry delay.
    /// Attached once per local player avatar.
    /// </summary>
    public sealed class ContractInventorySync : MonoBehaviour
    {
        private float _nextCheck;
        private float _retryAt;
        private string _tokens = string.Empty;

        internal void Refresh()
        {
            // Zeroing the throttle makes the Update call below run now instead of waiting up to a
            // second.
            _nextCheck = 0f;
            Update();
        }

        private void Update()
        {
            if (Time.time < _nextCheck)
            {
                return;
            }

            _nextCheck = Time.time + 1f;
            Player player = GetComponent<Player>();
            // Only the local player's own avatar reports; a remote avatar carrying this component
            // stays silent.
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null)
            {
                return;
            }

            string[] tokens = MultiplayerNetwork.ReportedOrderTokens(player);
            string joined = string.Join("|", tokens);
            // An unchanged set is skipped until the retry time; any change is sent at once.
            if (joined == _tokens && Time.time < _retryAt)
            {
                return;
            }

            _tokens = joined;
            // Once the authority's answer is fresh, resends slow to 8 s; until then they repeat
            // every 2 s.
            _retryAt = Time.time + (MultiplayerNetwork.ContractAnswerFresh ? 8f : 2f);
            try
            {
                // The authority updates its ledger directly; a client sends its set to the
                // authority instead.
                if (MultiplayerAuthority.CanMutatePersistentState())
                {
                    MultiplayerIssuedLedger.Adopt(player.GetPlayerID(), tokens);
                    MultiplayerNetwork.ApplyContractProgress(MultiplayerIssuedLedger.GetContractProgress(player));
                }
                else
                {
                    MultiplayerNetwork.PublishContractPossession(player, tokens);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Contract recovery sync failed: " + exception.Message);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Attach
        {
            private static void Postfix(Player __instance)
            {
                // Attaches to the local player only, and only once even if the spawn runs again.
                if (__instance == Player.m_localPlayer
                    && __instance.GetComponent<ContractInventorySync>() == null)
                {
                    __instance.gameObject.AddComponent<ContractInventorySync>();
                }
            }
        }

        /// <summary>
        /// Fires on every inventory edit for the local player, so a scroll's
        /// possession (or loss of it) is reported right away.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class InventoryChanged
        {
            private static void Postfix(Inventory __instance)
            {
                Player player = Player.m_localPlayer;
                if (player != null && __instance == player.GetInventory())
                {
                    player.GetComponent<ContractInventorySync>()?.Refresh();
                }
            }
        }
    }
}
