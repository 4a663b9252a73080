/*
 * Holds the sergeant's banter pools and the Harmony patches that make an open dummy window behave
 * like a modal popup. While DummyWindow.IsOpen is true, player input is switched off, the
 * inventory GUI reports itself visible, the cursor is freed, and Escape closes the panel instead
 * of reaching the game menu. Move-clicks and ctrl+right-clicks on the player grid are redirected
 * to DummyWindow.TryMoveToSlot, and hiding the inventory closes the panel too. Characters that
 * carry a DummyUse component get their own hover text and name. While DummyTraining.Active is
 * true, the local player's controls are passed through DummyTraining.Controls.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    /// <summary>Banter - sergeant lines</summary>
    internal static class DummyBanter
    {
        private static readonly string[] Idle =
        {
            "The only easy day was yesterday, son.",
            "Back in the delta we slept in shifts. In trees. With a spear. Don't ask about the snake.",
            "I don't know but I've been told, a troll hits hard but he's real old!",
            "Two is one, one is none. Bring a spare sword.",
            "I once carried a boat on my head for a whole week. Never found out why.",
            "Mud, cold water, sand in the boots. That's a Tuesday.",
            "Slow is smooth, smooth is fast. Feel that? That's smooth.",
            "Hooyah! ...What? It's just a thing we say where I'm from.",
            "If you're cold, you're alive. If you're cold and wet, you're a professional.",
            "We had frogs back then. Ate them too. Tastes like boar. Everything tastes like boar.",
            "Quiet professionals don't talk this much. I'm retired.",
            "Hell week taught me two things: sleep is a rumour and a dry sock is a feast.",
            "I'm not saying I won the war. I'm saying it stopped after I got there.",
            "Sugar cookie! That's what we called a muddy recruit. You are a very sweet one.",
            "Night vision? We had a moon and a prayer.",
            "Eat your berries, they fix the knees. Don't ask me how I know.",
            "Ring the bell? There's no bell, boy. There's only the next swing.",
            "Sound off! One, two! Three, four! Break it down: one, two, three, four, ONE-TWO-THREE-FOUR!",
            "My knees are older than the Black Forest and twice as creaky.",
            "I'm not yelling. This is my indoor voice. We were mostly outdoors.",
            "Charlie Mike! Means keep going. Don't ask which Charlie.",
            "The jungle doesn't care about your feelings, kid. Neither do I. Carry on.",
            "I once crossed a river with a rope, a knife and a bad attitude. Two out of three held.",
            "Left! Left! Left, right, left! Who's got the sword? You've got the sword!",
            "Drop and give me twenty. Or thirty. I'm not your mother.",
            "EKHHH WE HAVE GO TO THE CHOPPA..."
        };


        private static readonly string[] Training =
        {
            "Left, right, left! Hold that stance!",
            "Feet, hips, shoulders. Like a frog on a lily pad!",
            "One more swing. And another. And another. Good. You're still standing, that's all the medal you need.",
            "I don't know but I've been told, hit the dummy, don't be bold!",
            "Pain is just weakness leaving the body. Or a bad knee. Hard to tell at my age.",
            "Again! Slow is smooth, smooth is fast!",
            "You call that a swing? My grandmother swings harder. She was a swinger. Of axes.",
            "Breathe, kid. In through the nose. Out through the war.",
            "Good! Now do it for twenty more minutes. And then twenty more.",
            "Back in the delta they'd have made you do it with a log on your shoulder. Lucky you.",
            "Sound off! One, two! Three, four! Hit it once, hit it more!",
            "Don't look at me, look at the dummy! I'm the handsome one, I know.",
            "That's it. Ugly but effective. I like ugly but effective.",
            "EKHHH WE HAVE GO TO THE CHOPPA..."
        };


        private static readonly string[] Scolds =
        {
            "COWARD!",
            "WHERE DO YOU THINK YOU ARE GOING, YOU COWARD?!",
            "QUITTER! MY GRANDMOTHER TRAINS LONGER!",
            "GET BACK HERE, SOLDIER! THE ONLY EASY DAY WAS YESTERDAY!",
            "TIRED ALREADY? WEAK! COWARD!",
            "DROP AND GIVE ME TWENTY, YOU COWARD!",
            "THE DUMMY DIDN'T QUIT ON YOU, COWARD!"
        };

        /// <summary>
        /// Random.Range with int arguments excludes the upper bound, so the index runs from 0 to
        /// Scolds.Length - 1 and every scold has an equal chance.
        /// </summary>
        internal static string Scolding() => Scolds[UnityEngine.Random.Range(0, Scolds.Length)];

        /// <summary>
        /// A single field is shared by both pools, so a line that appears in both pools is not said
        /// twice in a row even when the mode switches between idle and training.
        /// </summary>
        private static string last = "";

        internal static string Next(bool training)
        {
            string[] pool = training ? Training : Idle;
            string pick;
            int tries = 0;
            // The loop redraws while the pick equals the last line, for at most six draws. With
            // the 14 training lines, all six draws hit the previous line with odd (1/14)^6; in
            // that case the repeat is returned. The cap keeps the loop finite even if a pool holds
            // only one line.
            do { pick = pool[UnityEngine.Random.Range(0, pool.Length)]; tries++; }
            while (pick == last && tries < 6);
            // The pick is remembered so the next call, from either pool, avoids it.
            last = pick;
            return pick;
        }
    }

    // ---- the dummy menu is a popup, not the world: keep input and mouse out of it ----
    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    internal static class DummyTakeInputPatch
    {
        /// <summary>
        /// Forcing TakeInput to false while the window is open keeps the player from acting on keys
        /// and clicks meant for the panel.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (DummyWindow.IsOpen) __result = false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.IsVisible))]
    internal static class DummyVisiblePatch
    {
        /// <summary>
        /// Callers that check InventoryGui.IsVisible then treat the screen as occupied whenever the
        /// dummy window is open, even if the inventory itself is not showing.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (DummyWindow.IsOpen) __result = true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    internal static class DummyMouseCapturePatch
    {
        /// <summary>
        /// Returning false skips the original UpdateMouseCapture, so the unlocked, shown cursor set
        /// here stands while the window is open. When the window is closed, the original runs
        /// unchanged.
        /// </summary>
        private static bool Prefix()
        {
            if (!DummyWindow.IsOpen) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    /// <summary>Escape closes the panel - the game's Esc lives on Menu.Update, not the inventory.</summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class DummyEscapePatch
    {
        private static bool Prefix()
        {
            // The original Menu.Update runs normally unless the window is open.
            if (!DummyWindow.IsOpen) return true;
            if (ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                DummyWindow.Close();
                // Skipping Menu.Update on the frame Escape is pressed lets that press close only
                // the panel. Any other frame with the window open falls through to the original.
                return false;
            }
            return true;
        }
    }

    // ---- the dummy's own hover text and name ----
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class DummyHoverTextPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // The null check runs before GetComponent. Characters without DummyUse keep the text
            // the game computed.
            var d = __instance != null ? __instance.GetComponent<DummyUse>() : null;
            if (d != null) __result = d.GetHoverText();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class DummyHoverNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // The name is replaced only after the original has run, and only for characters that
            // carry DummyUse.
            if (__instance != null && __instance.GetComponent<DummyUse>() != null)
                __result = "Training Dummy";
        }
    }

    // ---- move-click from a player slot into the dummy ----
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class DummyMoveToSlotPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Only move-modifier clicks on an actual item are intercepted, and only while the
            // window is open. Everything else goes to the game's handler.
            if (!DummyWindow.IsOpen || mod != InventoryGrid.Modifier.Move || item == null) return true;
            // Clicks in any grid other than the player's own grid are left alone.
            if (grid != __instance.m_playerGrid) return true;
            // A true result from TryMoveToSlot means the item was handled, so the original handler
            // is skipped. A false result lets the game's default click behaviour run.
            return !DummyWindow.TryMoveToSlot(item);
        }
    }

    // ---- ctrl+right-click from a player slot into the dummy ----
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    internal static class DummyRightClickSlotPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!DummyWindow.IsOpen || item == null) return true;
            if (grid != __instance.m_playerGrid) return true;
            // Either Control key counts. Without one, a right-click keeps its normal meaning.
            if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)) return true;
            return !DummyWindow.TryMoveToSlot(item);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class DummyHidePatch
    {
        /// <summary>
        /// Every call to InventoryGui.Hide also closes the dummy panel, so the two windows close
        /// together.
        /// </summary>
        private static void Postfix() => DummyWindow.Close();
    }

    /// <summary>
    /// While training, the local player's controls are handed to the training logic.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class DummyControlsPatch
    {
        private static void Prefix(Player __instance,
            ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
        {
            // Only the local player's controls are rewritten, and only while training is active.
            // Other players pass through untouched.
            if (!DummyTraining.Active || __instance != Player.m_localPlayer) return;
            // Every control value is passed by ref, so what DummyTraining.Controls writes is what
            // SetControls then uses.
            DummyTraining.Controls(ref movedir, ref attack, ref attackHold, ref secondaryAttack,
                                   ref secondaryAttackHold, ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun);
        }
    }
}
