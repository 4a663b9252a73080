using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The game hooks of pirate ships and their crews: they add PirateShip to marked hulls, drive
    /// its sailing, shut its chest while guarded, and keep the crew on its deck posts.
    /// </summary>
    internal static class SeaShipPatches
    {
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly int Forward = ZSyncAnimation.GetHash("forward_speed"), Sideway = ZSyncAnimation.GetHash("sideway_speed");

        private static Ship ShipOf(Component c) => c != null ? c.GetComponentInParent<Ship>() : null;

        /// <summary>A marked hull gets its pirate brain and its upgrade looks; every other ship is
        /// watched so that the pirates hear of its wreck.</summary>
        [HarmonyPatch(typeof(Ship), "Start")]
        internal static class ShipStart
        {
            private static void Postfix(Ship __instance)
            {
                if (!PirateShip.HasMark(__instance)) { PirateShip.Watch(__instance); return; }
                if (__instance.GetComponent<PirateShip>() == null) __instance.gameObject.AddComponent<PirateShip>();
                if (__instance.GetComponent<PirateAddonLooks>() == null) __instance.gameObject.AddComponent<PirateAddonLooks>();
            }
        }

        /// <summary>A pirate ship sails by its own step; the game's physics runs when it says so.</summary>
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        internal static class ShipPhysics
        {
            private static bool Prefix(Ship __instance, float fixedDeltaTime)
            {
                var pirate = __instance.GetComponent<PirateShip>();
                return pirate == null || pirate.Step(fixedDeltaTime);
            }
        }

        /// <summary>The ship's chest stays shut while its crew guards it.</summary>
        [HarmonyPatch(typeof(Container), "Interact")]
        internal static class StorageShut
        {
            private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
            {
                if (!PirateShip.Guarded(ShipOf(__instance))) return true;
                if (character != null) character.Message(MessageHud.MessageType.Center, "The crew guards this chest.");
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        internal static class StorageShutHover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                if (PirateShip.Guarded(ShipOf(__instance))) __result = __instance.m_name + "\n(guarded by the crew)";
            }
        }

        /// <summary>A destroyed pirate hull drops no materials.</summary>
        [HarmonyPatch(typeof(Piece), "DropResources")]
        internal static class NoMaterials
        {
            private static bool Prefix(Piece __instance) => !PirateShip.HasMark(__instance.GetComponent<Ship>());
        }

        /// <summary>A crewman held on his deck is never in the water.</summary>
        [HarmonyPatch(typeof(Character), "InWater")]
        internal static class CrewDry
        {
            private static bool Prefix(Character __instance, ref bool __result)
            {
                if (!DeckPost.IsHeld(__instance)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>A crewman held on his deck does not flee from it.</summary>
        [HarmonyPatch(typeof(BaseAI), "Flee")]
        internal static class CrewStays
        {
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                if (!DeckPost.IsHeld(__instance.GetComponent<Character>())) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>Each physics step moves the crewman by his deck post.</summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        internal static class CrewPlace
        {
            private static void Postfix(Character __instance, float fixedDeltaTime)
            {
                var post = DeckPost.Of(__instance);
                if (post != null) post.Step(fixedDeltaTime);
            }
        }

        /// <summary>The walk animation of a held crewman follows his real motion, not the ship's.</summary>
        [HarmonyPatch(typeof(ZSyncAnimation), "SetFloat", typeof(int), typeof(float))]
        internal static class CrewNoIdleWalk
        {
            private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
            {
                var post = DeckPost.OfAnimation(__instance);
                if (post != null) post.Animate(hash == Forward, hash == Sideway, ref value);
            }
        }

        /// <summary>A held crewman walks on his deck, never runs.</summary>
        [HarmonyPatch(typeof(Character), "SetRun")]
        internal static class CrewDoesNotRun
        {
            private static void Prefix(Character __instance, ref bool run)
            {
                if (DeckPost.IsHeld(__instance)) run = false;
            }
        }

        /// <summary>A crewman's blows do not wear his own hull.</summary>
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        internal static class OwnHull
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                var ship = __instance.GetComponent<Ship>();
                var attacker = hit != null ? hit.GetAttacker() : null;
                return ship == null || attacker == null || !PirateShip.HasMark(ship) || !PirateHits.Crew(ship).Contains(attacker);
            }
        }

        /// <summary>While his post steers him, he faces the way he walks.</summary>
        [HarmonyPatch(typeof(Character), "SetLookDir")]
        internal static class CrewFaces
        {
            private static void Prefix(Character __instance, ref Vector3 dir)
            {
                if (DeckPost.Faces(__instance, out var way) && way.sqrMagnitude > 1e-4f) dir = way;
            }
        }

        /// <summary>A held crewman takes no impact damage from the hulls he stands among.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        internal static class CrewNoImpact
        {
            private static bool Prefix(Character __instance, HitData hit)
                => hit == null || !DeckPost.IsHeld(__instance) || (hit.m_hitType != HitData.HitType.Impact && hit.m_hitType != HitData.HitType.Boat);
        }

        /// <summary>A harpoon thrown from a pirate ship passes through that ship.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        internal static class HarpoonSkipsOwnShip
        {
            private static bool Prefix(Projectile __instance, Collider collider)
                => !(PirateShip.HarpoonShip.TryGetValue(__instance, out var own) && own != null && ShipOf(collider) == own);
        }

        /// <summary>A pushed character on a ship or a deck post is marked knocked for a moment.</summary>
        [HarmonyPatch(typeof(Character), "ApplyPushback", typeof(Vector3), typeof(float))]
        internal static class Knocked
        {
            private static void Postfix(Character __instance, float pushForce)
            {
                if (pushForce > 0f) SeaKnock.Mark(__instance);
            }
        }

        /// <summary>A knocked character is moved freely but not thrown up more than MaxUp.</summary>
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        internal static class KnockedFree
        {
            private static void Postfix(Character __instance)
            {
                if (!SeaKnock.Is(__instance)) return;
                var body = Body(__instance);
                if (body != null && body.linearVelocity.y > SeaKnock.MaxUp)
                    body.linearVelocity = new Vector3(body.linearVelocity.x, SeaKnock.MaxUp, body.linearVelocity.z);
            }
        }
    }
}
