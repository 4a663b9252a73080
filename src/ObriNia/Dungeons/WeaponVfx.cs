/*
 * Keeps the chosen look on the local player's held weapon. Command stores the colour in current
 * and calls Refresh, which runs the game's UpdateEquipmentVisuals through reflection. That pass,
 * like every other pass, ends in Postfix, which calls Apply only for the local player's
 * VisEquipment. Apply reads the private item instances and items by reflection and picks the
 * instance holding the current weapon. It strips rigs from the other instance and builds a
 * BladeRig unless one with the same look is already there. When current is empty, every rig is
 * stripped.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // 'testdung vfx' - a decorative look on the weapon in the local player's hand.
    //  * Equipment visuals are rebuilt by the game's VisEquipment.UpdateEquipmentVisuals
    //    pass. A postfix rides every pass, so the look survives weapon swaps.
    //  * Only the instance holding the current weapon keeps a rig; the other
    //    hand's rig is stripped.
    internal static class WeaponVfx
    {
        // the colour names the command accepts
        internal static readonly string[] Names = { "rainbow", "crimson", "gold", "ice", "green" };
        /// <summary>
        /// Adding the assembly name makes Find(RigName) match only this rig.
        /// </summary>
        internal static readonly string RigName = "weapon look (" + typeof(WeaponVfx).Assembly.GetName().Name + ")";
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        internal static class Patch
        {
            private static void Postfix(VisEquipment __instance)
            {
                // Any exception stays out of the game's visual update. Warnings are limited to one
                // per 5 seconds of unscaled time, and the rest inside that window are dropped.
                try {
                    if (__instance == null) {
                        return;
                    }
                    var player = Player.m_localPlayer;
                    // Filters out VisEquipment on any other character; IsChildOf is also true for
                    // the player's own transform.
                    if (player == null || !__instance.transform.IsChildOf(player.transform)) {
                        return;
                    }
                    WeaponVfx.Apply(__instance, player);
                } catch (Exception ex) {
                    if (Time.unscaledTime >= nextWarning) {
                        nextWarning = Time.unscaledTime + 5f;
                        Host.Log.LogWarning("WeaponVfx postfix: " + ex);
                    }
                }
            }
        }
        internal static string Command(string argument)
        {
            // Null becomes empty, and the input is trimmed and lowercased, so " Gold " selects
            // gold; an empty argument gets the usage text.
            var arg = (argument ?? string.Empty).Trim().ToLowerInvariant();
            if (arg == "off") {
                current = string.Empty;
                Refresh();
                return "Weapon VFX: off.";
            }
            if (Array.IndexOf(Names, arg) >= 0) {
                current = arg;
                Refresh();
                return "Weapon VFX: " + arg + " on the weapon in your hand (it stays when you swap weapons, until 'testdung vfx off')." +
                    (Player.m_localPlayer == null ? " No player yet." : "");
            }
            return "testdung vfx <" + string.Join("|", Names) + "|off>   (older study prototypes: flame | streak)";
        }
        // one rebuild pass right now
        private static void Refresh()
        {
            var player = Player.m_localPlayer;
            var visuals = player != null ? player.GetComponent<VisEquipment>() : null;
            // Does nothing when there is no player or the reflected method is missing; current is
            // still set, so the game's next pass applies it.
            if (visuals == null || UpdateVisuals == null) {
                return;
            }
            try {
                UpdateVisuals.Invoke(visuals, null);
            } catch (Exception ex) {
                Host.Log.LogWarning("WeaponVfx refresh: " + ex.Message);
            }
        }
        private static void Apply(VisEquipment visuals, Player player)
        {
            // If a reflected field is missing, its instance is null and cannot host a rig.
            var right = RightInst != null ? RightInst.GetValue(visuals) as GameObject : null;
            var left = LeftInst != null ? LeftInst.GetValue(visuals) as GameObject : null;
            GameObject host = null;
            if (current.Length > 0) {
                var weapon = player.GetCurrentWeapon();
                if (weapon != null && weapon.m_shared != null) {
                    // Items are compared by reference with the current weapon; the right hand wins
                    // if both match.
                    var rightItem = RightItem != null && RightItem.GetValue(player) == weapon;
                    var leftItem = LeftItem != null && LeftItem.GetValue(player) == weapon;
                    host = rightItem ? right : (leftItem ? left : null);
                }
            }
            // Both hands are stripped before the early return, so 'off' or having no weapon
            // removes every rig.
            Strip(right, host);
            Strip(left, host);
            if (host == null) {
                return;
            }
            var existing = host.transform.Find(RigName);
            var current_rig = existing != null ? existing.GetComponent<BladeRig>() : null;
            // A rig that already shows the same look is kept, so repeated passes do not rebuild
            // it.
            if (current_rig != null && current_rig.Look == current) {
                return;
            }
            if (existing != null) {
                Remove(existing);
            }
            BladeRig.Create(host.transform, current);
        }
        private static void Strip(GameObject instance, GameObject keep)
        {
            if (instance == null || instance == keep) {
                return;
            }
            var existing = instance.transform.Find(RigName);
            if (existing != null) {
                Remove(existing);
            }
        }
        private static void Remove(Transform rig)
        {
            // Destroy only takes effect at the end of the frame. Renaming and deactivating the rig
            // first hides it at once and keeps Find(RigName) from returning it in the meantime.
            rig.name = RigName + " (old)";           // keeps name-searches off it while it finishes
            rig.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(rig.gameObject);
        }
        /// <summary>
        /// Empty means off; otherwise one of Names.
        /// </summary>
        private static string current = "";
        private static float nextWarning;
        private static readonly FieldInfo RightInst = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftInst = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        private static readonly MethodInfo UpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals");
    }
}
