using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Fills a dungeon chest once with the loot stored on it, and files the
    /// chest under a neutral creator id.
    /// </summary>
    internal sealed class ChestFiller : MonoBehaviour
    {
        private const long BuiltBy = 1L;

        private ZNetView view;
        private Container container;
        private float next;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            container = GetComponent<Container>() ?? GetComponentInChildren<Container>();
            next = Time.time + 0.5f;
        }

        private void Start()
        {
            Piece piece = GetComponent<Piece>();
            if (piece == null)
            {
                return;
            }

            try
            {
                // m_creator is set by reflection; if that fails, only a warning is logged.
                AccessTools.Field(typeof(Piece), "m_creator").SetValue(piece, BuiltBy);

                // The chest also stops being a target for monsters that only
                // hunt player-built pieces.
                if (!piece.m_targetNonPlayerBuilt)
                {
                    piece.m_primaryTarget = false;
                    piece.m_randomTarget = false;
                }
            }
            catch (System.Exception e)
            {
                Host.Log.LogWarning("IT dung chest: no creator set (" + e.Message + ").");
            }
        }

        // Polled until the owner has filled the chest once.
        private void Update()
        {
            if (Time.time < next)
            {
                return;
            }

            next = Time.time + 0.5f;

            // Only the owner fills the chest, so the loot is added once and not by every client.
            if (view == null || !view.IsValid() || container == null || !view.IsOwner())
            {
                return;
            }

            ZDO z = view.GetZDO();
            string loot = z.GetString("td_loot", "");
            // With no loot stored or the filled flag set, the filler removes itself.
            if (loot.Length == 0 || z.GetInt("td_filled", 0) == 1)
            {
                if (loot.Length == 0 || z.GetInt("td_filled", 0) == 1)
                {
                    Destroy(this);
                }

                return;
            }

            TemplateRoom.FillChest(container, loot);
            // The flag is set right after filling, so another owner or a reload does not fill the
            // chest again.
            z.Set("td_filled", 1);
            Host.Log.LogInfo("IT dung chest: filled with " + container.GetInventory().GetAllItems().Count + " stack(s).");
            Destroy(this);
        }
    }

}
