/*
 * Harmony patches that make a tamed creature carrying a PackBeast component act as a pack beast.
 * Every way an item enters an inventory is checked against PackStore's weight limit and refused or
 * cut down, except while an inventory loads. The interaction and hover patches send alt presses on
 * the beast or its saddle to the bags and block use while it panics. The AI patches stop it
 * targeting, alerting or striking back and hand its movement to the beast itself, and the shared
 * eating field makes it count as hungry only during its own feeding update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Pack;

// The patches for pack beasts: a weight limit on their bags, opening the bags from the beast
// and its saddle, a beast that targets nothing and raises no alarm, and eating its food.
internal static class PackPatches
{
    // The beast whose consume update is running: it counts as hungry for that call.
    private static GameObject eating;

    /// <summary>
    /// Every nested patch class; Loading names no method in its attribute and supplies its targets
    /// through TargetMethods.
    /// </summary>
    internal static Type[] Types => new[]
    {
        typeof(AddWhole), typeof(AddAt), typeof(AddAmount), typeof(Loading), typeof(Swap), typeof(WeightText),
        typeof(Use), typeof(UseText), typeof(Saddle), typeof(SaddleText),
        typeof(NoTarget), typeof(NoAlarm), typeof(Hit), typeof(Flight), typeof(Eat), typeof(Appetite), typeof(Riding),
    };

    /// <summary>
    /// Null for a null component or one without PackBeast, so every patch leaves other objects to
    /// the stock code.
    /// </summary>
    private static PackBeast Beast(Component c) => c != null && c.TryGetComponent(out PackBeast beast) ? beast : null;

    // ---- the beast's bags: a weight limit on every way an item gets in ----

    // An item added whole is refused if it does not fit.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class AddWhole
    {
        // Returning false skips the stock AddItem, and __result false tells the caller nothing was
        // added; a null item goes on to the stock method.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || PackStore.Fits(__instance, item, item.m_stack)) return true;
            PackStore.Refuse();
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// The positioned AddItem overload gets the same check as AddWhole.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class AddAt
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || PackStore.Fits(__instance, item, item.m_stack)) return true;
            PackStore.Refuse();
            __result = false;
            return false;
        }
    }

    // An amount moved in that does not fit whole is cut down to what does.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class AddAmount
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, ref bool __result)
        {
            if (item == null) return true;
            // Example: amount 10 of a stack of 6 gives wanted 6; if Room answers 4, the refusal is
            // shown and amount becomes 4, so only 4 leave the source.
            int wanted = Mathf.Min(amount, item.m_stack);
            int fits = PackStore.Room(__instance, item, wanted);
            if (fits >= wanted) return true;          // the base takes it all
            PackStore.Refuse();
            // Room 0 or less means nothing fits, so the stock move is skipped and reports failure.
            if (fits <= 0) { __result = false; return false; }
            amount = fits;                             // ...part: the move takes only that from where it comes
            return true;
        }
    }

    // While an inventory loads, everything it saved comes back whatever it weighs.
    [HarmonyPatch]
    internal static class Loading
    {
        /// <summary>
        /// Patches every Load overload declared on Inventory.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
            => AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == nameof(Inventory.Load)).Cast<MethodBase>();
        private static void Prefix() => PackStore.Loading++;
        /// <summary>
        /// A finalizer runs even when Load throws, so the counter always returns to its earlier
        /// value; nested loads just count higher.
        /// </summary>
        private static void Finalizer() => PackStore.Loading--;
    }

    // The same question when two stacks trade places over one cell.
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class Swap
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            Inventory to = __instance.GetInventory();
            // Drops within one inventory, or with either inventory unknown, are left to the stock
            // code.
            if (to == null || fromInventory == null || item == null || to == fromInventory) return true;
            ItemDrop.ItemData target = to.GetItemAt(pos.x, pos.y);
            // Only a whole stack dropped onto a different item can swap places; an empty cell or a
            // partial amount is left to the stock code.
            if (target == null || target == item || item.m_stack != amount) return true;
            // Same name, equal quality where quality matters, and a stackable target: such a drop
            // merges rather than swaps, so the limit is not checked here.
            bool merges = target.m_shared.m_name == item.m_shared.m_name
                && (item.m_shared.m_maxQuality <= 1 || target.m_quality == item.m_quality)
                && target.m_shared.m_maxStackSize != 1;
            if (merges) return true;
            float limit;
            // The net weight the destination gains and the source loses in the swap.
            float weigh = item.GetWeight(amount) - target.GetWeight(-1);
            // Either side over its limit refuses the swap. Example: a bag limit of 100 holding 90,
            // dropping 15 onto an item of 3 gives weigh 12, and 102 is over 100.001; the 0.001
            // allows for float rounding.
            if (!(PackStore.Limited(to, out limit) && PackStore.Carried(to) + weigh > limit + 0.001f
                  ? true : PackStore.Limited(fromInventory, out limit) && PackStore.Carried(fromInventory) - weigh > limit + 0.001f)) return true;
            PackStore.Refuse();
            __result = false;
            return false;
        }
    }

    // The open container's weight label shows the beast's load against its limit.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainerWeight")]
    internal static class WeightText
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Open =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static void Postfix(InventoryGui __instance)
        {
            Container here = Open(__instance);
            float limit;
            if (here == null || !PackStore.Limited(here.GetInventory(), out limit)) return;
            // Example: a load of 47.2 under a limit of 100 reads "48/100".
            __instance.m_containerWeight.text = Mathf.CeilToInt(here.GetInventory().GetTotalWeight()).ToString() + "/" + limit;
        }
    }

    // ---- opening it ----

    //   * hold -> the stock interaction;
    //   * alt + press -> the bags;
    //   * press -> the stock interaction;
    //   * press (panicking) -> told why, and nothing else.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class Use
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            PackBeast beast = Beast(__instance);
            // A hold, and any object that is no pack beast, go to the stock interaction.
            if (beast == null || hold) return true;
            if (alt) { beast.Open(user); __result = true; return false; }
            if (!beast.Panicking) return true;
            ((Character)user).Message(MessageHud.MessageType.Center, "$td_juki_panic");
            // __result true reports the press as handled, so the stock interaction does not run.
            __result = true;
            return false;
        }
    }

    // The rename prompt becomes the open prompt, and the life line is added.
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class UseText
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            PackBeast beast = Beast(__instance);
            if (beast == null || string.IsNullOrEmpty(__result)) return;
            // Replaces the localized rename text with the open text wherever it occurs, then
            // appends the beast's life line; an empty hover text is left as it is.
            __result = __result.Replace(Localization.instance.Localize("$hud_rename"), Localization.instance.Localize("$piece_container_open"))
                + "\n" + beast.LifeLine;
        }
    }

    // ---- its saddle opens the bags too, and does nothing while the beast panics ----
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    internal static class Saddle
    {
        private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            PackBeast beast = Beast(__instance.GetCharacter());
            // A repeated press, and a saddle on anything but a pack beast, go to the stock saddle
            // code.
            if (beast == null || repeat) return true;
            if (alt) { beast.Open(character); __result = true; return false; }
            if (!beast.Panicking) return true;
            ((Character)character).Message(MessageHud.MessageType.Center, "$td_juki_panic");
            // A panicking saddle press reports false after the message, while the beast's own
            // press reports true.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
    internal static class SaddleText
    {
        private static void Postfix(Sadle __instance, ref string __result)
        {
            PackBeast beast = Beast(__instance.GetCharacter());
            if (beast == null || string.IsNullOrEmpty(__result)) return;
            // The remove-saddle text becomes the open text, and the life line is appended as on
            // the beast.
            __result = __result.Replace(Localization.instance.Localize("$hud_saddle_remove"), Localization.instance.Localize("$piece_container_open"))
                + "\n" + beast.LifeLine;
        }
    }

    // ---- passive: it sees nothing, and says nothing when something is done to it ----

    // It neither hears nor sees a target.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class NoTarget
    {
        private static bool Prefix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            // The ref flags are set false and the stock UpdateTarget is skipped, so the caller
            // sees a creature that heard and saw nothing.
            if (Beast(__instance) == null) return true;
            canHearTarget = false;
            canSeeTarget = false;
            return false;
        }
    }

    // It is never alerted.
    [HarmonyPatch(typeof(MonsterAI), "SetAlerted")]
    internal static class NoAlarm
    {
        private static void Prefix(MonsterAI __instance, ref bool alert)
        {
            // Only a request to raise the alarm is changed; calls that clear it run unchanged.
            if (alert && Beast(__instance) != null) alert = false;
        }
    }

    // A hit does not turn it on the attacker; a hit from anything but a player is passed to the beast.
    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    internal static class Hit
    {
        private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt =
            AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");

        private static bool Prefix(MonsterAI __instance, Character attacker)
        {
            PackBeast beast = Beast(__instance);
            if (beast == null) return true;
            // The hurt timer is reset and the stock reaction is always skipped; a player's hit
            // goes no further than this.
            SinceHurt(__instance) = 0f;
            if (attacker != null && !attacker.IsPlayer()) beast.Hurt(attacker);
            return false;
        }
    }

    // While it is held, standing, running or on a detour, only the base AI runs and the beast
    // moves itself; otherwise the stock AI runs.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class Flight
    {
        /// <summary>
        /// Calls BaseAI.UpdateAI directly, not virtually, so MonsterAI's own override is bypassed.
        /// </summary>
        private static readonly Func<BaseAI, float, bool> Base =
            AccessTools.MethodDelegate<Func<BaseAI, float, bool>>(AccessTools.DeclaredMethod(typeof(BaseAI), "UpdateAI"), null, false, new[] { typeof(BaseAI), typeof(float) });

        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            PackBeast beast = Beast(__instance);
            // Only the client owning a valid view steers the beast; everyone else runs the stock
            // AI.
            if (beast == null || beast.View == null || !beast.View.IsValid() || !beast.View.IsOwner()) return true;
            // Checks run in this order, so a held beast stops moving even if it is also standing
            // or running; a ridden one falls through to the later checks. Each branch moves the
            // beast only when the base update returned true.
            if (beast.Held && !beast.Ridden) { __result = Base(__instance, dt); if (__result) __instance.StopMoving(); return false; }
            if (beast.Leaving || beast.Standing || beast.CloseEnough()) { __result = Base(__instance, dt); if (__result) beast.Stand(dt); return false; }
            if (beast.Running) { __result = Base(__instance, dt); if (__result) beast.Step(dt); return false; }
            // With no detour under way, the stock MonsterAI update runs.
            if (!beast.Detour()) return true;
            __result = Base(__instance, dt);
            return false;
        }
    }

    // ---- food: while its consume update runs, it counts as hungry ----

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    internal static class Appetite
    {
        private static void Postfix(Tameable __instance, ref bool __result)
        {
            // Matched by GameObject, so only the beast whose consume update is running reads as
            // hungry.
            if (eating != null && ((Component)__instance).gameObject == eating) __result = true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
    internal static class Eat
    {
        private static void Prefix(MonsterAI __instance) =>
            eating = Beast(__instance) != null ? ((Component)__instance).gameObject : null;
        /// <summary>
        /// Clears the field even when the consume update throws, so no later hunger check sees a
        /// stale beast.
        /// </summary>
        private static void Finalizer() => eating = null;
    }

    // ---- the inventory opened while riding a pack beast opens its bags too ----

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class Riding
    {
        private static void Postfix(Container container)
        {
            Player player = Player.m_localPlayer;
            // Only the plain inventory, opened with no container, while the local player is
            // riding.
            if (container != null || player == null || !player.IsRiding()) return;
            // The sadle != null test also turns away a destroyed Unity object.
            PackBeast beast = player.GetDoodadController() is Sadle sadle && sadle != null
                ? Beast(sadle.GetCharacter()) : null;
            if (beast != null) beast.Open(player);
        }
    }
}
