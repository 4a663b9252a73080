using HarmonyLib;
using System.Reflection;
using ObriNia;
using UnityEngine;

namespace ObriNia.ItIsle {
    /// The castle's chest, spawns and building rules, all kept on the castles' islands.
    internal static class LevCastlePatches {
        /// <summary>
        /// The first castle whose island covers the point; null when none does or no island is
        /// built yet.
        /// </summary>
        private static LevCastle Near(Vector3 point) {
            foreach (LevCastle castle in LevCastle.All) {
                if (castle != null && castle.Island != null && castle.Island.Covers(point))
                    return castle;
            }
            return null;
        }

        private static bool IsChest(Container box) {
            return box != null && Utils.GetPrefabName(box.gameObject) == LevCastle.ChestName;
        }

        /// The chest stays shut while its keeper lives; asking at it before then summons the keeper.
        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        internal static class ChestTry {
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result) {
                // A held interaction and every other container go to the game as usual.
                if (hold || !IsChest(__instance)) return true;
                LevCastle castle = Near(__instance.transform.position);
                if (castle == null) return true;

                // Stage 0 has no keeper yet, 1 has a living keeper, 2 lets the chest open.
                int stage = castle.KeeperStage();
                if (stage == 2) return true;

                // Only stage 0 summons, so asking again while the keeper lives never calls a
                // second one.
                if (stage == 0) castle.AskSummon(__instance);
                if (character != null)
                    character.Message(MessageHud.MessageType.Center, stage == 0
                        ? "The keeper of the treasure answers."
                        : "The chest will not open while its keeper lives.");
                // Reported as handled, and the game's own opening is skipped.
                __result = true;
                return false;
            }
        }

        /// Says why the chest is shut.
        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        internal static class ChestText {
            private static void Postfix(Container __instance, ref string __result) {
                if (!IsChest(__instance)) return;
                LevCastle castle = Near(__instance.transform.position);
                // The text only changes while the keeper lives; before the summons and after it
                // the game's own text stands.
                if (castle != null && castle.KeeperStage() == 1)
                    __result = "Island treasure\n<color=#ff8a70>(shut: its keeper lives)</color>";
            }
        }

        /// The island has its own animal and nothing else: no wolves, no living things at all.
        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        internal static class NoSpawns {
            /// <summary>
            /// A spawn on any castle's land is dropped before the game makes it.
            /// </summary>
            private static bool Prefix(Vector3 spawnPoint) {
                foreach (LevCastle castle in LevCastle.All)
                    if (castle != null && castle.OnLand(spawnPoint)) return false;
                return true;
            }
        }

        /// A piece whose ghost stands where a castle forbids building is refused as in a no-build zone.
        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        internal static class BeachOnly {
            private static void Postfix(Player __instance) {
                // With no castles loaded, the reflection below is never touched.
                if (LevCastle.All.Count == 0) return;
                GameObject ghost = Ghost.GetValue(__instance) as GameObject;
                if (ghost == null || !ghost.activeSelf) return;

                Vector3 point = ghost.transform.position;
                bool forbidden = false;
                foreach (LevCastle castle in LevCastle.All) {
                    if (castle != null && castle.Forbids(point)) {
                        forbidden = true;
                        break;
                    }
                }
                if (!forbidden) return;
                // Both the status and the ghost's validity are set, so the refusal reads and shows
                // as a no-build zone.
                Status.SetValue(__instance, Player.PlacementStatus.NoBuildZone);
                Valid.Invoke(__instance, new object[] { false });
            }

            /// <summary>
            /// Private members of Player, looked up once by name.
            /// </summary>
            private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
            private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
            private static readonly MethodInfo Valid =
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        }
    }
}
