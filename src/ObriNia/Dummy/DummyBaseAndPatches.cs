/*
 * Supports a training dummy: an abstract base that dummy components derive from, shared settings
 * and text helpers, a cached parser for the configured item-to-minutes list, and Harmony patches
 * on game classes. Patches that check TrainingWindow.IsOpen take over input, cursor, Escape and
 * item moves while the window is open, and patches that check Training.Active rewrite the local
 * player's controls and scale skill gains. Other patches recognise a dummy by its
 * TrainingDummyBase component to replace its hover text and name, empty the hits it lands on
 * players, block its stagger and limit when AI counts it as an enemy. The DummySettings config
 * entries must be bound before TrainingItems or the patches read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Dummy;

/// <summary>
/// Patches identify a dummy only by finding a component of this type on a Character, so every dummy
/// must derive from it.
/// </summary>
public abstract class TrainingDummyBase : MonoBehaviour
{
    internal abstract float Stored { get; }
    internal abstract void SetStored(float minutes);
    internal abstract bool BusyWithOther { get; }
    internal abstract void Stamp(bool on);
    internal abstract int Trainers { get; }
    internal abstract Vector3 Center();
    internal abstract string ColliderKinds();
    internal abstract Vector3 Closest(Vector3 from);
    internal abstract void Scold();
    public abstract string GetHoverText();
}

internal static class DummySettings
{
    internal static ManualLogSource Log;

    internal static ConfigEntry<string> ItemMinutes;
    internal static ConfigEntry<float> SegmentMinutes;
    internal static ConfigEntry<float> SkillBonus;
    internal static ConfigEntry<float> LowStamina;
    internal static ConfigEntry<float> ResumeStamina;
    internal static ConfigEntry<bool> PauseOnMove;

    internal static string T(string english) { return Translate(english); }

    /// <summary>
    /// If the translated pattern has broken placeholders, formatting falls back to the English
    /// pattern, which is assumed to match args.
    /// </summary>
    internal static string F(string english, params object[] args)
    {
        try { return string.Format(Translate(english), args); } catch (FormatException) { return string.Format(english, args); }
    }

    internal static string Title = "Training Dummy";
    internal static string TitleCaps = "TRAINING DUMMY";
    internal static string HoverName = "Training Dummy";
    internal static string NeedMaterials = "Put materials into the dummy first.";
    internal static string Stopped = "Training stopped. The minutes that are left stay in the dummy.";
    internal static string Full = "The dummy is full.";

    /// <summary>
    /// Identity by default, so T and F return the English text unchanged unless this delegate is
    /// replaced.
    /// </summary>
    internal static Func<string, string> Translate = s => s;
}

internal static class TrainingItems
{
    /// <summary>
    /// Last config string that was parsed; the list is rebuilt only when the config value differs
    /// from it.
    /// </summary>
    private static string raw;
    private static List<KeyValuePair<string, float>> list = new();

    internal static List<KeyValuePair<string, float>> All
    {
        get
        {
            // A null config is treated as empty; on the first read raw is null, so an empty config
            // still yields an empty parsed list.
            string now = DummySettings.ItemMinutes.Value ?? "";
            if (now != raw)
            {
                raw = now;
                list = new();
                // For example, "Wood=5, Stone=2.5" gives Stone 2.5 then Wood 5 after sorting.
                // Entries without exactly one '=', with unparseable minutes, or with minutes of
                // zero or less are dropped, and duplicate names are kept.
                foreach (string pair in now.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split('=');
                    // InvariantCulture makes '.' the decimal separator whatever the system locale.
                    if (parts.Length == 2 && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float m) && m > 0)
                    {
                        list.Add(new(parts[0].Trim(), m));
                    }
                }
                // Sorted by minutes ascending, so cheaper items come first.
                list.Sort((a, b) => a.Value.CompareTo(b.Value));
            }
            // The cached list itself is returned, so any change a caller makes persists until the
            // config string changes.
            return list;
        }
    }

    /// <summary>
    /// Three segments; a SegmentMinutes of 10 gives a capacity of 30 minutes.
    /// </summary>
    internal static float Capacity { get { return DummySettings.SegmentMinutes.Value * 3f; } }

    internal static ItemDrop Item(string prefab)
    {
        // Null when ObjectDB is not loaded yet, the prefab name is unknown, or the prefab has no
        // ItemDrop.
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        return go != null ? go.GetComponent<ItemDrop>() : null;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class TakeInputPatch
{
    private static void Postfix(ref bool __result)
    {
        if (TrainingWindow.IsOpen)
        {
            // A false result keeps the player from acting on keys and mouse while the window is
            // open.
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "IsVisible")]
internal static class VisiblePatch
{
    private static void Postfix(ref bool __result)
    {
        if (TrainingWindow.IsOpen)
        {
            // Reporting the inventory as visible makes the game's own inventory checks behave as
            // if a menu is open.
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MouseCapturePatch
{
    private static bool Prefix()
    {
        // Returning false skips the camera's own capture, keeping the cursor unlocked and shown
        // for the window.
        if (!TrainingWindow.IsOpen)
        {
            return true;
        }
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class EscapePatch
{
    private static bool Prefix()
    {
        if (!TrainingWindow.IsOpen)
        {
            return true;
        }
        // Escape closes only the training window and skips Menu.Update for that frame, so the
        // pause menu does not also open.
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            TrainingWindow.Close();
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Character), "GetHoverText")]
internal static class DummyHoverTextPatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        TrainingDummyBase dummy = __instance != null ? __instance.GetComponent<TrainingDummyBase>() : null;
        if (dummy != null)
        {
            __result = dummy.GetHoverText();
        }
    }
}

[HarmonyPatch(typeof(Character), "GetHoverName")]
internal static class DummyHoverNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (__instance != null && __instance.GetComponent<TrainingDummyBase>() != null)
        {
            __result = DummySettings.HoverName;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class MoveToSlotPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        // Only the move-modifier click on an item in the player's own grid is redirected; if
        // TryMoveToSlot accepts the item, the normal handling is skipped.
        if (!TrainingWindow.IsOpen || mod != InventoryGrid.Modifier.Move || item == null || grid != __instance.m_playerGrid)
        {
            return true;
        }
        return !TrainingWindow.TryMoveToSlot(item);
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class RightClickSlotPatch
{
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        if (!TrainingWindow.IsOpen || item == null || grid != __instance.m_playerGrid)
        {
            return true;
        }
        // A right-click is redirected only while either Control key is held; otherwise the game's
        // right-click runs.
        if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true))
        {
            return true;
        }
        return !TrainingWindow.TryMoveToSlot(item);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class HidePatch
{
    private static void Postfix()
    {
        // Hiding the inventory always closes the training window too, including calls when it is
        // not open.
        TrainingWindow.Close();
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class ControlsPatch
{
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
    {
        // Only the local player's controls are changed, and only while training is active.
        if (!Training.Active || __instance != Player.m_localPlayer)
        {
            return;
        }
        Training.Controls(ref movedir, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class HarmlessPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            // Only hits on players that come from a dummy are changed; the surrounding catch
            // swallows any error so damage processing goes on.
            if (hit == null || __instance == null || !__instance.IsPlayer())
            {
                return;
            }
            Character source = hit.GetAttacker();
            if (source == null || source.GetComponent<TrainingDummyBase>() == null)
            {
                return;
            }
            hit.m_damage = default;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;
            // A backstab multiplier of 1 adds nothing, and together with the zeroed fields the hit
            // does no harm.
            hit.m_backstabBonus = 1f;
            hit.m_blockable = true;
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
internal static class EnemyPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only true results are narrowed: if either side is a dummy, with a checked first, they
        // count as enemies only while Training.Swinging says so.
        if (!__result)
        {
            return;
        }
        TrainingDummyBase dummy = null;
        if (a != null)
        {
            dummy = a.GetComponent<TrainingDummyBase>();
        }
        if (dummy == null && b != null)
        {
            dummy = b.GetComponent<TrainingDummyBase>();
        }
        if (dummy == null)
        {
            return;
        }
        __result = Training.Swinging(dummy);
    }
}

[HarmonyPatch(typeof(Character), "Stagger")]
internal static class NoStaggerPatch
{
    private static bool Prefix(Character __instance)
    {
        // Returning false skips Stagger for dummies; a null instance is left to the original
        // method.
        return __instance == null || __instance.GetComponent<TrainingDummyBase>() == null;
    }
}

[HarmonyPatch(typeof(Character), "IsStaggering")]
internal static class NotStaggeringPatch
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        // Dummies never report staggering, even if stagger was set by another route.
        if (__result && __instance != null && __instance.GetComponent<TrainingDummyBase>() != null)
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class SkillPatch
{
    private static void Prefix(Skills __instance, ref float factor)
    {
        // With a SkillBonus of 2 every raise while training runs and is not paused is doubled;
        // Gains counts each such call.
        if (Training.Active && !Training.Paused && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSkills())
        {
            factor *= DummySettings.SkillBonus.Value;
            Training.Gains++;
        }
    }
}
