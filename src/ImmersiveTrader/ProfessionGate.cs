using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// An admin choice for ValheimProfessions: traders turn away players who hold a profession.
    /// The professions assembly is found by reflection, and Harmony prefixes refuse the contact
    /// while a profession is held. No profession, or the switch off, means every call falls
    /// through at once.
    /// </summary>
    internal static class ProfessionGate
    {
        private static MethodInfo _getActive;
        private static float _nextLook;

        private static MethodInfo Resolve()
        {
            // A method already found is cached for good; while none is found, the assemblies are
            // searched again at most every 30 seconds, so a late-loaded mod is still picked up.
            if (_getActive != null || Time.unscaledTime < _nextLook)
            {
                return _getActive;
            }

            _nextLook = Time.unscaledTime + 30f;
            try
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // GetType with false returns null instead of throwing when the type is absent,
                    // so every assembly can be asked.
                    MethodInfo method = assembly.GetType("ValheimProfessions.ProfessionManager", false)
                        ?.GetMethod("GetActive", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Player) }, null);
                    if (method != null)
                    {
                        _getActive = method;
                        Plugin.Log.LogDebug("ValheimProfessions found: traders can turn away players with a profession.");
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Not installed, or a reshuffled signature - no gate, traders trade for everyone.
            }

            return _getActive;
        }

        /// <summary>True when the switch is on and this player holds a profession.</summary>
        internal static bool Blocks(Player player)
        {
            if (player == null || !Plugin.BlockProfession.Value)
            {
                return false;
            }

            MethodInfo getActive = Resolve();
            if (getActive == null)
            {
                return false;
            }

            try
            {
                // Any non-null profession counts as held; an exception counts as no profession, so
                // a failing mod never locks anyone out.
                return getActive.Invoke(null, new object[] { player }) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Refuses the contact itself and shows the trader's answer in the middle of the screen.
        /// False stops the original.
        /// </summary>
        internal static bool Refuse(Humanoid user, ref bool result)
        {
            // Only players can be refused; any other user and every unblocked player reach the
            // original method.
            if (user is not Player player || !Blocks(player))
            {
                return true;
            }

            player.Message(MessageHud.MessageType.Center, Tr.T("The trader will not deal with you:\n<color=#EAA63B>'You have already learned a trade at a guild. We only deal with wanderers without a profession.'</color>"), 0, null);
            // Interact reports that nothing happened, and returning false skips the original.
            result = false;
            return false;
        }

        /// <summary>The line added to the hover text when the local player is turned away.</summary>
        internal static void Hint(ref string text, string who)
        {
            // Checked against the local player, so the hint matches what happens when he
            // interacts.
            if (Blocks(Player.m_localPlayer))
            {
                text += Tr.F("\n<color=#FF6666>[You have a profession - {0} turns you away]</color>", who);
            }
        }
    }

    /// <summary>The trader himself refuses a blocked player.</summary>
    [HarmonyPatch(typeof(ImmersiveTrader.Components.TraderNpc), nameof(ImmersiveTrader.Components.TraderNpc.Interact))]
    internal static class ProfessionGateNpc
    {
        private static bool Prefix(Humanoid user, ref bool __result)
        {
            return ProfessionGate.Refuse(user, ref __result);
        }
    }

    /// <summary>The notice board opens for nobody blocked.</summary>
    [HarmonyPatch(typeof(ImmersiveTrader.Components.TraderNoticeBoard), nameof(ImmersiveTrader.Components.TraderNoticeBoard.Interact))]
    internal static class ProfessionGateBoard
    {
        private static bool Prefix(Humanoid user, ref bool __result)
        {
            return ProfessionGate.Refuse(user, ref __result);
        }
    }

    /// <summary>Nor does the caravan deal with a blocked player.</summary>
    [HarmonyPatch(typeof(ImmersiveTrader.Components.TraderCaravan), nameof(ImmersiveTrader.Components.TraderCaravan.Interact))]
    internal static class ProfessionGateCaravan
    {
        private static bool Prefix(Humanoid user, ref bool __result)
        {
            return ProfessionGate.Refuse(user, ref __result);
        }
    }
}
