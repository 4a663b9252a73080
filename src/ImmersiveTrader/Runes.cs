/*
 * Hooks RuneheimUI at run time, reaching its types by name through reflection, so nothing happens
 * when that mod is absent. RuneheimQuestLog patches the quest page so its Quest Log opener is
 * skipped, and its Accept button and accept hint are hidden after each layout or detail draw.
 * RuneheimTable sets itself up on the first InventoryGui.Show. It patches RuneheimUI's StandsDown
 * and both HideVanilla methods, but only when the player is at one of our stations that has pages
 * or an extra tab. The reflected fields and methods are stored statically during setup and read
 * later by the patch bodies.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader
{
    /// <summary>
    /// RuneheimUI's quest page: the Quest Log key is left to our log, and
    /// its Accept button and accept hint are hidden whenever it lays out.
    /// </summary>
    internal static class RuneheimQuestLog
    {
        /// <summary>
        /// Read in NoAccept with a null target, so the page's accept button and hint are taken as
        /// static fields.
        /// </summary>
        private static FieldInfo accept;
        private static FieldInfo hint;

        internal static void Setup()
        {
            Type page = ObriNia.Compat.FindType("RuneheimUI.QuestLogPage");
            // Without RuneheimUI loaded there is nothing to patch, and no warning is logged.
            if (page == null)
            {
                return;
            }
            try
            {
                MethodInfo open = AccessTools.Method(page, "OpenLogPrefix");
                MethodInfo relayout = AccessTools.Method(page, "Relayout");
                MethodInfo details = AccessTools.Method(page, "DrawDetails");
                accept = AccessTools.Field(page, "accept");
                hint = AccessTools.Field(page, "hint");
                // The warning covers any missing member, but each member that was found is still
                // patched on its own below.
                if (open == null || relayout == null || details == null || accept == null || hint == null)
                {
                    Plugin.Log.LogWarning("RuneheimUI: its quest page was not found as expected; it may still take the Quest Log key or show Accept.");
                }
                var harmony = new Harmony("traderdev.immersivetrader.runeheimlog");
                if (open != null)
                {
                    harmony.Patch(open, prefix: new HarmonyMethod(typeof(RuneheimQuestLog), nameof(OurLog)));
                }
                if (relayout != null)
                {
                    harmony.Patch(relayout, postfix: new HarmonyMethod(typeof(RuneheimQuestLog), nameof(NoAccept)));
                }
                if (details != null)
                {
                    harmony.Patch(details, postfix: new HarmonyMethod(typeof(RuneheimQuestLog), nameof(NoAccept)));
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("RuneheimUI: its quest page could not be set up: " + exception.Message);
            }
        }

        /// <summary>
        /// As a prefix returning false, this skips OpenLogPrefix, and its caller receives true as
        /// the result.
        /// </summary>
        private static bool OurLog(ref bool __result)
        {
            __result = true;
            return false;
        }

        private static void NoAccept()
        {
            // The `as` casts give null when a field was not found or holds something else, so that
            // piece is just left alone; the hiding runs again after every Relayout and
            // DrawDetails.
            var button = accept?.GetValue(null) as Component;
            if (button != null)
            {
                button.gameObject.SetActive(false);
            }
            var text = hint?.GetValue(null) as TMP_Text;
            // Contains here is case-sensitive, so only a hint holding lowercase "accept" is
            // blanked; other hints stay.
            if (text != null && text.text.Contains("accept"))
            {
                text.text = "";
            }
        }
    }

    /// <summary>
    /// With RuneheimUI, at our own crafting tables the game's crafting
    /// window is shown with the table's tabs: its hiding of that window is
    /// turned off there. Set up at the first Show.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class RuneheimTable
    {
        /// <summary>
        /// Set before the lookup, so a missing mod or a failed setup is not retried on later Shows.
        /// </summary>
        private static bool looked;

        private static MethodInfo restore;
        private static MethodInfo park;

        private static void Prefix()
        {
            if (looked)
            {
                return;
            }
            looked = true;
            Type hider = ObriNia.Compat.FindType("RuneheimUI.VanillaHider");
            if (hider == null)
            {
                return;
            }
            try
            {
                Type pov = ObriNia.Compat.FindType("RuneheimUI.PovLook");
                Type panel = ObriNia.Compat.FindType("RuneheimUI.CraftPanel");
                Type window = ObriNia.Compat.FindType("RuneheimUI.CraftingWindow");
                // The parameter types pick the exact overloads that are invoked later in
                // HideVanillaPrefix.
                restore = AccessTools.Method(hider, "Restore", new[] { typeof(string) });
                park = AccessTools.Method(hider, "ParkCrafting", new[] { typeof(InventoryGui), typeof(bool), typeof(string) });
                MethodInfo standsDown = pov == null ? null : AccessTools.Method(pov, "StandsDown");
                MethodInfo panelHide = panel == null ? null : AccessTools.DeclaredMethod(panel, "HideVanilla", new[] { typeof(bool) });
                MethodInfo windowHide = window == null ? null : AccessTools.DeclaredMethod(window, "HideVanilla", new[] { typeof(bool) });
                // Unlike the quest log, all five members are required; if any one is missing, none
                // of them is patched.
                if (restore == null || park == null || standsDown == null || panelHide == null || windowHide == null)
                {
                    Plugin.Log.LogWarning("RuneheimUI: its crafting panel was not found as expected; the tabs of the traders' table may not show with it.");
                    return;
                }
                var harmony = new Harmony("traderdev.immersivetrader.runeheim");
                var hide = new HarmonyMethod(typeof(RuneheimTable), nameof(HideVanillaPrefix));
                harmony.Patch(panelHide, prefix: hide);
                harmony.Patch(windowHide, prefix: hide);
                harmony.Patch(standsDown, postfix: new HarmonyMethod(typeof(RuneheimTable), nameof(StandsDownPostfix)));
                Plugin.Log.LogInfo("RuneheimUI: at the traders' table the game's crafting window is shown, with the table's tabs.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("RuneheimUI: the traders' table could not be set up for it: " + exception.Message);
            }
        }

        /// <summary>
        /// Only a station of ours with tabs counts: one with zero pages and a null ExtraTab gives
        /// false, and RuneheimUI then behaves as usual.
        /// </summary>
        private static bool AtOurTable()
        {
            return ObriNia.Crafting.Stations.Ours(Player.m_localPlayer, out var station)
                && (station.Pages.Length != 0 || station.ExtraTab != null);
        }

        private static bool IsCraftingElement(object element)
        {
            // Only the short type name is compared, so any type named CraftPanel or CraftingWindow
            // matches, whatever its namespace.
            string type = element.GetType().Name;
            return type == "CraftPanel" || type == "CraftingWindow";
        }

        /// <summary>
        /// RuneheimUI stands its crafting elements down over the vanilla
        /// window; at our table they are kept up, and bring their tabs.
        /// </summary>
        private static void StandsDownPostfix(object __0, ref bool __result)
        {
            // A true result from StandsDown is never touched; only false becomes true, and only
            // for the two crafting elements at our table.
            if (!__result && __0 != null && IsCraftingElement(__0) && AtOurTable())
            {
                __result = true;
            }
        }

        /// <summary>
        /// At our table the game's crafting panel is put back and RuneheimUI's
        /// own crafting is parked, instead of the vanilla window being hidden.
        /// </summary>
        private static bool HideVanillaPrefix(object __instance)
        {
            // Returning true lets HideVanilla run unchanged away from our table, or before the
            // inventory window exists.
            if (InventoryGui.instance == null || !AtOurTable())
            {
                return true;
            }
            restore.Invoke(null, new object[] { "Vanilla crafting panel" });
            // Restore runs first, then the element is parked as "clean" for a CraftPanel and
            // "window" for anything else; returning false skips RuneheimUI's HideVanilla.
            park.Invoke(null, new object[] { InventoryGui.instance, false, __instance.GetType().Name == "CraftPanel" ? "clean" : "window" });
            return false;
        }
    }
}
