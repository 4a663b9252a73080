using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Lets an order scroll lying on the ground crumble away on its own once
    /// its time is up (see <see cref="ContractExpiry"/>). Attached to spawned
    /// item drops; only the owner of the drop keeps the clock.
    /// </summary>
    public sealed class GroundContractExpiry : MonoBehaviour
    {
        private const string DroppedAtKey = "ImmersiveTrader_contract_dropped_at";

        // How long an item without a limited order may lie on the ground.
        private const double DroppedItemLifetime = 3.5 * 60 * 60;

        // A limited contract or a limited cargo order uses its own lifetime;
        // anything else uses the dropped-item lifetime.
        private double Lifetime()
        {
            ItemDrop drop = GetComponent<ItemDrop>();
            ItemDrop.ItemData item = drop?.m_itemData;
            if (item != null
                && ContractMetadata.TryRead(item, out _, out string variant, out _)
                && ContractExpiry.Limited(variant))
            {
                return ContractExpiry.LifetimeSeconds;
            }

            if (item != null
                && TreasureMetadata.TryRead(item, out string kind, out _)
                && CargoExpiry.Limited(kind))
            {
                return CargoExpiry.LifetimeSeconds;
            }

            return DroppedItemLifetime;
        }

        private IEnumerator Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Waits until the network view has a ZDO, because the stamp is stored on it.
            while (view != null && !view.IsValid())
            {
                yield return new WaitForSeconds(2f);
            }

            if (view == null)
            {
                yield break;
            }

            while (true)
            {
                // Only the owner counts and destroys, so two peers never expire the same drop.
                if (view.IsOwner() && ZNet.instance != null)
                {
                    ZDO zdo = view.GetZDO();
                    if (zdo != null)
                    {
                        long droppedAt = zdo.GetLong(DroppedAtKey, 0L);
                        double now = ZNet.instance.GetTimeSeconds();
                        if (droppedAt == 0)
                        {
                            // Stamped in the world timeline, not Time.time,
                            // so a reload doesn't reset the clock.
                            zdo.Set(DroppedAtKey, (long)Math.Max(1d, Math.Floor(now)));
                        }
                        else if (now - droppedAt >= Lifetime())
                        {
                            // Reported before the destroy, while the item data can still be read.
                            ReportLost();
                            ZNetScene.instance.Destroy(gameObject);
                            yield break;
                        }
                    }
                }

                yield return new WaitForSeconds(30f);
            }
        }

        // Reports the scroll's order as lost, as a contract or as cargo.
        private void ReportLost()
        {
            try
            {
                ItemDrop drop = GetComponent<ItemDrop>();
                if (drop == null)
                {
                    return;
                }

                // Load is called by reflection to refresh m_itemData from the ZDO first; if the
                // method is absent, the existing data is used.
                AccessTools.Method(typeof(ItemDrop), "Load")?.Invoke(drop, null);
                ItemDrop.ItemData item = drop.m_itemData;
                if (item == null)
                {
                    return;
                }

                // The prefab name decides whether the token comes from contract or cargo metadata.
                bool contract = Utils.GetPrefabName(gameObject).StartsWith("ImmersiveTrader_ContractScroll", StringComparison.Ordinal);
                string token = contract ? ContractMetadata.GetAuthorityToken(item) : TreasureMetadata.GetAuthorityToken(item);
                if (!string.IsNullOrEmpty(token))
                {
                    MultiplayerNetwork.ReportOrderLost(token, contract ? "contract" : "cargo");
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Lost order could not be reported: " + exception.Message);
            }
        }
    }
}
