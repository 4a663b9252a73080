/*
 * Registers a furniture piece cloned from the game's "piece_table" prefab, with its LOD groups,
 * renderers and colliders replaced by a separate model and a mesh collider built from that model.
 * The piece is created disabled, and once all pieces are registered it is taken out of the
 * hammer's piece table so it cannot be chosen for building. Register keeps the rendered icon in
 * Icon and throws if the piece manager rejects the piece.
 */
using System;
using ImmersiveTrader.Quests;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmersiveTrader
{
    /// <summary>
    /// The blacksmith's and tailor's table. It is registered as a disabled
    /// furniture piece and kept out of the hammer's build menu.
    /// </summary>
    internal static class TraderWorkbench
    {
        internal const string Name = "IT_BlacksmithTailorTable";

        internal static Sprite Icon;

        private static void RemoveFromHammer()
        {
            // Keep it out of the hammer's build menu, so that nothing can offer or place one.
            try
            {
                var table = PieceManager.Instance.GetPieceTable("Hammer");
                if (table != null)
                {
                    // RemoveAll also drops any null entries from the hammer's list, not only this
                    // table.
                    table.m_pieces.RemoveAll(p => p == null || p.name == Name);
                }

                var custom = PieceManager.Instance.GetPiece(Name);
                if (custom != null && custom.Piece != null)
                {
                    custom.Piece.m_enabled = false;
                }
            }
            catch (Exception exception)
            {
                // The exception is logged and not rethrown, so this event handler never throws.
                Plugin.Log.LogWarning("The trader table could not be taken out of the hammer: " + exception.Message);
            }
        }

        internal static void Register()
        {
            var config = new PieceConfig
            {
                Name = "Traders bench",
                Description = "A blacksmith's and tailor's workshop table. It stands in the traders' houses.",
                PieceTable = "Hammer",
                Category = "Furniture",
                CraftingStation = "",
                Enabled = false
            };
            config.AddRequirement("FineWood", 10, true);
            config.AddRequirement("Bronze", 2, true);
            config.AddRequirement("LeatherScraps", 5, true);

            var piece = new CustomPiece(Name, "piece_table", config);
            var prefab = piece.PiecePrefab;
            // The cloned table's look and collision are taken away here: LOD groups destroyed,
            // renderers hidden, colliders destroyed, so only the model placed below is seen and
            // hit.
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                Object.DestroyImmediate(group);
            }
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(col);
            }

            // the model straight onto the piece, plus its own collider built from the model's mesh
            var visual = GardenVisual.PlaceModel(prefab, "blacksmith_tailor_table", 1f, Vector3.zero, Vector3.zero);
            var mesh = visual.GetComponent<MeshFilter>().sharedMesh;
            // The model goes on the layer named "piece", the same layer other building pieces use.
            visual.layer = LayerMask.NameToLayer("piece");
            visual.AddComponent<MeshCollider>().sharedMesh = mesh;

            var wearNTear = prefab.GetComponent<WearNTear>();
            // Clearing the wear states leaves WearNTear no objects from the cloned table to switch
            // between.
            wearNTear.m_new = null;
            wearNTear.m_worn = null;
            wearNTear.m_broken = null;

            piece.Piece.m_comfort = 1;
            piece.Piece.m_canBeRemoved = true;
            piece.Piece.m_craftingStation = null;
            piece.Piece.m_enabled = false;

            // With no graphics device, such as in a headless run, no icon is rendered and Icon
            // takes whatever m_icon the clone already had.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                piece.Piece.m_icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
            }
            Icon = piece.Piece.m_icon;
            TraderTable.Attach(prefab);

            // Throwing here ends Register before RemoveFromHammer is subscribed.
            if (!PieceManager.Instance.AddPiece(piece))
            {
                throw new InvalidOperationException("Workbench registration failed.");
            }

            // take it out of the hammer once all pieces are registered
            PieceManager.OnPiecesRegistered += RemoveFromHammer;

            Plugin.Log.LogDebug($"Registered {Name} (not in the hammer, only in the traders' houses), 2.4 x 1.13 x 1.74 m.");
        }
    }
}
