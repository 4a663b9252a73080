/*
 * The reward chest is held shut by counting SeaFinale.Guards around the chest's position on every
 * interaction and every hover. No state is kept between calls, so the chest opens as soon as the
 * count reaches zero.
 */
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    internal static class SeaFinalePatches
    {
        // The reward chest refuses to open while anything still lives on its island.

        [HarmonyPatch(typeof(Container), "Interact")]
        internal static class ChestShut
        {
            private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // A held key, and any container that is not the reward, fall through to the game's
                // own code.
                if (hold || !SeaFinale.IsReward(__instance)) return true;
                int guards = SeaFinale.Guards(__instance.transform.position);
                if (guards <= 0) return true;
                if (character != null) character.Message(MessageHud.MessageType.Center, "The chest will not open while anything still lives on this island.");
                // After the message is shown, true is reported so the attempt counts as handled
                // without opening the chest.
                __result = true;
                return false;
            }
        }

        // The hover says so as well, not only the click.

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        internal static class ChestShutHover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (!SeaFinale.IsReward(__instance)) return;
                // With no guards left, the game's own hover text is kept.
                if (SeaFinale.Guards(__instance.transform.position) > 0)
                    __result = "Island treasure\n<color=#ff8a70>(shut: something still lives on this island)</color>";
            }
        }
    }
}
