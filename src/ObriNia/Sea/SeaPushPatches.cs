using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // Where a blow pushes its target: the attacker of the hit or area blast being applied
    // is remembered while it is applied, and a pushback from a pirate is handed to SeaPush
    // instead of the game's own.
    internal static class SeaPushPatches
    {
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class Blow
        {
            /// <summary>
            /// The previous attacker is saved so nested damage calls restore it in the order they
            /// were made.
            /// </summary>
            private static void Prefix(HitData hit, out Character __state)
            {
                __state = SeaPush.Attacker;
                SeaPush.Attacker = hit != null ? hit.GetAttacker() : null;
            }
            /// <summary>
            /// A finalizer runs even when the damage call throws, so the remembered attacker never
            /// leaks past it.
            /// </summary>
            private static void Finalizer(Character __state) => SeaPush.Attacker = __state;
        }

        // The blast carries the one who cast it.

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        internal static class Blast
        {
            private static void Prefix(Aoe __instance, out Character __state)
            {
                __state = SeaPush.Attacker;
                SeaPush.Attacker = Owner(__instance);
            }
            private static void Finalizer(Character __state) => SeaPush.Attacker = __state;

            /// <summary>
            /// Read through a field reference because the owner field is not public.
            /// </summary>
            private static readonly AccessTools.FieldRef<Aoe, Character> Owner = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
        }

        [HarmonyPatch(typeof(Character), "ApplyPushback", new System.Type[] { typeof(Vector3), typeof(float) })]
        internal static class Short
        {
            private static bool Prefix(Character __instance, Vector3 dir, float pushForce)
            {
                // Zero or negative pushes and pushes from anyone but a pirate keep the game's own
                // handling.
                if (pushForce <= 0f || !SeaPush.FromPirate(__instance)) return true;
                SeaPush.Start(__instance, dir, pushForce);
                return false;
            }
        }

        // No launch off the ground from a pirate's blow.

        [HarmonyPatch(typeof(Character), "ForceJump")]
        internal static class NoLaunch
        {
            /// <summary>
            /// Skipping the original blocks the jump whenever the current attacker is a pirate.
            /// </summary>
            private static bool Prefix(Character __instance) => !SeaPush.FromPirate(__instance);
        }

        [HarmonyPatch(typeof(Character), "AddPushbackForce")]
        internal static class Walk
        {
            /// <summary>
            /// Runs after the game has added its pushback, so SeaPush can reshape the final
            /// velocity.
            /// </summary>
            private static void Postfix(Character __instance, ref Vector3 velocity)
                => SeaPush.Move(__instance, ref velocity);
        }
    }
}
