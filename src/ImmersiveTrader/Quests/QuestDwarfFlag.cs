/*
 * Recognises the quest's dwarves by a non-empty "it_dwarf" string on their ZDO and bends game
 * behaviour for them through Harmony patches. Prefixes check the flag to skip his AI update, his
 * talker, his damage paths and any Trader's greeting, shop and store window. The local player's
 * [E] is routed to QuestInteract, after QuestDwarfOwn has stripped foreign components, and the
 * hover text is replaced with the quest's prompt. QuestCreatureForeign reports surplus components
 * on a quest creature compared with its prefab. Most checks catch their own exceptions and then
 * let the game's method run unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

// The quest's dwarves are marked by one string on their ZDO; the value is the key a quest finds them by.
internal static class QuestDwarfFlag
{
    /// <summary>
    /// An absent or empty value means the object is not a quest dwarf.
    /// </summary>
    internal const string Key = "it_dwarf";

    /// <summary>
    /// Looks only at the ZNetView on the component's own GameObject, unlike QuestDwarfNoShop.Is,
    /// which also searches parents.
    /// </summary>
    internal static bool Is(Component c)
    {
        ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        return zdo != null && !string.IsNullOrEmpty(zdo.GetString(Key, ""));
    }

    /// <summary>
    /// Reads ZNetScene's private instance dictionary by reflection and returns the first view in
    /// dictionary order whose key matches and which lies within 40 m horizontally.
    /// </summary>
    internal static GameObject Find(string key, Vector3 near)
    {
        if (ZNetScene.instance == null)
        {
            return null;
        }
        // A field value that is null or not a dictionary yields null.
        if (!(AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance) is System.Collections.IDictionary insts))
        {
            return null;
        }
        foreach (object o in insts.Values)
        {
            // The Unity bool check skips views that have been destroyed but are still in the
            // dictionary.
            if (o is ZNetView view && view && view.IsValid() &&
                view.GetZDO().GetString(Key, "") == key)
            {
                Vector3 d = view.transform.position - near;
                d.y = 0f;
                if (d.magnitude <= 40f)
                {
                    return view.gameObject;
                }
            }
        }
        return null;
    }
}

// A quest dwarf runs no AI: the game's update pass is skipped for him, so he keeps the pose he was placed in.
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class QuestDwarfNoAiPatch
{
    /// <summary>
    /// Returning false skips the game's UpdateAI, and the false stored in __result becomes its
    /// return value.
    /// </summary>
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        try
        {
            if (QuestDwarfFlag.Is(__instance))
            {
                __result = false;
                return false;
            }
        }
        catch (System.Exception)
        {
        }
        // If the check throws, the game's method runs as usual; the other patches here that catch
        // exceptions work the same way.
        return true;
    }
}

// The game's proximity talker says nothing for a quest dwarf.
[HarmonyPatch(typeof(NpcTalk), "Update")]
internal static class QuestDwarfNoTalkPatch
{
    private static bool Prefix(NpcTalk __instance)
    {
        try
        {
            if (QuestDwarfFlag.Is(__instance))
            {
                return false;
            }
        }
        catch (System.Exception)
        {
        }
        return true;
    }
}

// Compares the components of a creature made for a quest with those of its prefab and reports, once per
// message, the foreign ones and which plugin they come from.
internal static class QuestCreatureForeign
{
    /// <summary>
    /// Holds the full message texts already reported in this session, so an identical finding is
    /// logged once.
    /// </summary>
    private static readonly HashSet<string> told = new();

    /// <summary>
    /// Counts components per type, inactive ones included, on the prefab and on the made copy; only
    /// the surplus counts. With 2 of a type on the prefab and 4 on the copy, the entry reads "Name
    /// x2", while 3 gives no suffix. This plugin's types and Unity's types are ignored, and any
    /// exception is swallowed.
    /// </summary>
    internal static void Report(GameObject prefab, GameObject made, string creature)
    {
        try
        {
            var base_ = new Dictionary<System.Type, int>();
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    continue;
                }
                System.Type t = c.GetType();
                base_[t] = base_.TryGetValue(t, out int n) ? n + 1 : 1;
            }
            var mine = new Dictionary<System.Type, int>();
            foreach (Component c in made.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    continue;
                }
                System.Type t = c.GetType();
                mine[t] = mine.TryGetValue(t, out int n) ? n + 1 : 1;
            }
            var names = new List<string>();
            bool addedInAwake = false;
            foreach (var kv in mine)
            {
                int had = base_.TryGetValue(kv.Key, out int k) ? k : 0;
                if (kv.Value <= had)
                {
                    continue; // the prefab has as many of these
                }
                System.Reflection.Assembly asm = kv.Key.Assembly;
                string an = asm.GetName().Name ?? "";
                if (asm == typeof(Plugin).Assembly ||
                    an.StartsWith("UnityEngine", System.StringComparison.Ordinal) ||
                    an.StartsWith("Unity.", System.StringComparison.Ordinal))
                {
                    continue;
                }
                string who = WorldCheck.PluginOf(kv.Key);
                // When no plugin is named, the message also gets WorldCheck.PatchedBy for the
                // three Awake methods.
                if (who == null)
                {
                    addedInAwake = true; // a game type added by some other mod
                }
                names.Add(kv.Key.Name + (kv.Value - had > 1 ? " x" + (kv.Value - had) : "") + " (" +
                          (who != null ? "from " + who : "the game's own component, put there by another mod") + ")");
            }
            if (names.Count == 0)
            {
                return;
            }
            string message = "the " + creature + " made for a quest has components that the game's " + creature +
                             " does not have: " + string.Join(", ", names) +
                             (addedInAwake ? WorldCheck.PatchedBy((typeof(Character), "Awake"), (typeof(Humanoid), "Awake"), (typeof(MonsterAI), "Awake")) : "") +
                             ". They are not ours; they are taken off him";
            if (told.Add(message))
            {
                WorldCheck.Finding(message);
            }
        }
        catch (System.Exception)
        {
        }
    }
}

// A quest dwarf takes no damage: the hit is refused locally, over the network and where it is applied.
[HarmonyPatch(typeof(Character), "Damage")]
internal static class QuestDwarfImmunePatch
{
    /// <summary>
    /// The three damage prefixes share one check; skipping the original drops the hit at that
    /// stage.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        try
        {
            if (QuestDwarfFlag.Is(__instance))
            {
                return false;
            }
        }
        catch (System.Exception)
        {
        }
        return true;
    }
}

// Hits from other clients come in through here.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class QuestDwarfImmuneRpcPatch
{
    private static bool Prefix(Character __instance)
    {
        try
        {
            if (QuestDwarfFlag.Is(__instance))
            {
                return false;
            }
        }
        catch (System.Exception)
        {
        }
        return true;
    }
}

// Where an accepted hit is applied.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class QuestDwarfImmuneApplyPatch
{
    private static bool Prefix(Character __instance)
    {
        try
        {
            if (QuestDwarfFlag.Is(__instance))
            {
                return false;
            }
        }
        catch (System.Exception)
        {
        }
        return true;
    }
}

// Takes off a quest dwarf every component that belongs to another plugin, any Trader or Tameable, and any
// interactable that is not the game's own; his transforms, his Character and our own components stay.
internal static class QuestDwarfOwn
{
    /// <summary>
    /// Walks every component in the dwarf's hierarchy, inactive ones included. Transforms and
    /// anything that is a Character, subclasses included, stay, as does this plugin's own code. A
    /// component counts as foreign when WorldCheck names a plugin for it, when it is a Trader or
    /// Tameable, or when it is an Interactable whose type lies outside the game's assembly. Each
    /// failure is logged, and the loop moves on.
    /// </summary>
    internal static void Strip(GameObject dwarf)
    {
        if (dwarf == null)
        {
            return;
        }
        var removed = new List<string>();
        foreach (Component child in dwarf.GetComponentsInChildren<Component>(true))
        {
            try
            {
                if (child == null || child is Transform || child is Character)
                {
                    continue;
                }
                System.Type type = child.GetType();
                System.Reflection.Assembly asm = type.Assembly;
                if (asm == typeof(Plugin).Assembly)
                {
                    continue; // our own components
                }
                bool foreign = WorldCheck.PluginOf(type) != null || child is Trader || child is Tameable ||
                               (child is Interactable && asm != typeof(Character).Assembly);
                if (!foreign)
                {
                    continue;
                }
                // Removed at once rather than at frame end, so the QuestInteract call that follows
                // in the same [E] no longer meets these components.
                Object.DestroyImmediate(child);
                removed.Add(type.Name);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogInfo("Quest dwarf: a component could not be taken off: " + ex.Message);
            }
        }
        if (removed.Count > 0)
        {
            Plugin.Log.LogInfo("Quest dwarf '" + dwarf.name + "': taken off him: " + string.Join(", ", removed) + ".");
        }
    }
}

// The local player's [E] on a quest dwarf goes to the quest's own interaction only, with the game's
// interact animation when it is accepted.
[HarmonyPatch(typeof(Player), "Interact", new System.Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
[HarmonyPriority(800)]
internal static class QuestDwarfInteractPatch
{
    // Looked up by reflection; when it is null, the interaction still runs without the animation.
    private static readonly MethodInfo Animate =
        AccessTools.Method(typeof(Player), "DoInteractAnimation");

    // Priority 800 puts this before prefixes with lower priority. The interacted object may be a
    // child collider, so the view is searched in its parents. Held presses and presses during an
    // attack or dodge are swallowed. Returning false keeps the game's Interact from running, even
    // when the dwarf has no QuestInteract. The animation plays only when QuestInteract.Interact
    // returns true.
    private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
    {
        try
        {
            if (__instance != Player.m_localPlayer || go == null)
            {
                return true;
            }
            ZNetView view = go.GetComponentInParent<ZNetView>();
            if (view == null || !QuestDwarfFlag.Is(view))
            {
                return true;
            }
            if (hold || __instance.InAttack() || __instance.InDodge())
            {
                return false;
            }
            GameObject dwarf = view.gameObject;
            var talker = dwarf.GetComponentInChildren<QuestInteract>();
            Plugin.Log.LogInfo("Quest dwarf '" + dwarf.name + "': [E] on '" + go.name + "', the quest's prompt " +
                               (talker != null ? "is there" : "is not on him (nothing to ask in this step)") + ".");
            QuestDwarfOwn.Strip(dwarf);
            if (talker != null && talker.Interact(__instance, false, alt) && Animate != null)
            {
                Animate.Invoke(__instance, new object[] { dwarf });
            }
            return false;
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Quest dwarf [E]: " + ex);
            return true;
        }
    }
}

// A quest dwarf's hover text is the quest's prompt, or nothing when he has none.
[HarmonyPatch(typeof(Character), "GetHoverText")]
[HarmonyPriority(0)]
internal static class QuestDwarfHoverPatch
{
    /// <summary>
    /// Priority 0 makes this postfix run after the higher-priority ones, so its value replaces
    /// theirs; a dwarf without QuestInteract shows an empty text.
    /// </summary>
    private static void Postfix(Character __instance, ref string __result)
    {
        try
        {
            if (!QuestDwarfFlag.Is(__instance))
            {
                return;
            }
            var talker = __instance.GetComponentInChildren<QuestInteract>();
            __result = talker != null ? talker.GetHoverText() : "";
        }
        catch (System.Exception)
        {
        }
    }
}

// A Trader on a quest dwarf may neither greet, open its shop nor show the store window; each blocked
// Trader is reported once.
internal static class QuestDwarfNoShop
{
    /// <summary>
    /// Instance IDs of the Traders already reported; Update calls Blocked every frame, and this
    /// keeps the report to one per Trader.
    /// </summary>
    private static readonly HashSet<int> told = new();

    internal static void Blocked(Trader trader, string what)
    {
        try
        {
            if (trader == null || !told.Add(trader.GetInstanceID()))
            {
                return;
            }
            string owner = WorldCheck.PluginOf(trader.GetType());
            WorldCheck.Finding("a " +
                (owner != null ? "Trader from " + owner : "Trader component that is not ours") +
                " tried to " + what + " on the quest's dwarf: it was stopped, " +
                "his [E] stays the quest's" +
                (owner == null ? WorldCheck.PatchedBy(
                    (typeof(Character), "Awake"),
                    (typeof(Humanoid), "Awake"),
                    (typeof(MonsterAI), "Awake")) : ""));
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Searches parents, so a Trader on a child object of the dwarf also counts; an exception
    /// yields false, and the game's Trader code then runs.
    /// </summary>
    internal static bool Is(Component c)
    {
        try
        {
            ZNetView view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null && !string.IsNullOrEmpty(zdo.GetString(QuestDwarfFlag.Key, ""));
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Skips the Trader's Update for as long as it sits on a quest dwarf.
/// </summary>
[HarmonyPatch(typeof(Trader), "Update")]
internal static class QuestDwarfNoTraderUpdatePatch
{
    private static bool Prefix(Trader __instance)
    {
        if (!QuestDwarfNoShop.Is(__instance))
        {
            return true;
        }
        QuestDwarfNoShop.Blocked(__instance, "greet the player");
        return false;
    }
}

[HarmonyPatch(typeof(Trader), "Interact")]
internal static class QuestDwarfNoTraderInteractPatch
{
    private static bool Prefix(Trader __instance, ref bool __result)
    {
        if (!QuestDwarfNoShop.Is(__instance))
        {
            return true;
        }
        QuestDwarfNoShop.Blocked(__instance, "open its shop");
        // Setting false tells the caller that the interaction did not happen.
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(StoreGui), "Show")]
internal static class QuestDwarfNoStorePatch
{
    /// <summary>
    /// The parameter is bound by name to StoreGui.Show's trader argument; a null trader is passed
    /// on to the game.
    /// </summary>
    private static bool Prefix(Trader trader)
    {
        if (trader == null || !QuestDwarfNoShop.Is(trader))
        {
            return true;
        }
        QuestDwarfNoShop.Blocked(trader, "show the store window");
        return false;
    }
}
