/*
 * Wires the shared sea library into this plugin. Start sets the config section and tags, wakes the
 * library against this plugin's config, and fills the SeaHost hooks with this mod's cargo names,
 * owner stamp, keeper placement and contract check. It then applies the library's Harmony patches
 * and starts the pirate-den part. The on flag gates two ZNetScene patches: Register creates one
 * inactive holder object on scene Awake and registers sea and den prefabs into it, and Release
 * tears both down and destroys the holder on OnDestroy. Command translates `it ...` console words
 * into den commands or `it sea ...` commands.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using ObriNia.Sea;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// IT's sea content.
    ///
    /// Die Technik kommt aus der Sea-Bibliothek; hier steht nur, welche
    /// Einstellungen, Namen und Hooks IT ihr gibt.
    /// </summary>
    static class SeaPart
    {
        static bool on;
        static GameObject storage;

        internal static void Start(Plugin plugin, Harmony harmony)
        {
            SeaSettings.Section = "Settings - Sea Content";
            SeaSettings.Tags = () => [new ConfigurationManagerAttributes()];
            SeaSettings.ServerTags = order => [ConfigLayout.Attr(order, true)];

            // Die Sea-Bibliothek, gebunden an die Config dieses Plugins.
            SeaMod.Awake(plugin.gameObject, plugin.Config);

            // The library calls back into RowanFisher whenever it needs to place its keeper.
            SeaHost.PlaceKeeper = RowanFisher.AnchorAt;

            // The flag chooses the prefab name: true gives the barrel, false the package.
            SeaHost.ContractCargo = barrel => barrel ? "IT_SeaBarrel" : "IT_SeaPackage";
            // This writes the owner into the cargo's ZDO under "it_owner".
            SeaHost.StampCargo = (zdo, owner) => zdo.Set("it_owner", owner);

            SeaHost.CargoItem = ImmersiveTrader.Quests.SeaCargo.Name;
            SeaHost.ContractCleared = ImmersiveTrader.Quests.SeaContracts.Cleared;
            PrefabManager.OnVanillaPrefabsAvailable += ImmersiveTrader.Quests.SeaCargo.Register;

            foreach (Type type in SeaMod.PatchTypes)
            {
                // Each patch class is applied on its own, so a failing one is logged and skipped
                // while the rest still apply.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Plugin.Log.LogError($"IT sea: patch {type.Name} failed and was skipped: {ex.Message}"); }
            }
            // This is set only after the hooks and patches are in place. The scene patches do
            // nothing until then.
            on = true;

            // Die Piratennester.
            DenPart.Start(plugin, harmony);
        }

        /// <summary>`it den ...` and `it [storm|calm] den ...` go to the
        /// pirate den; everything else is handed to the sea commands.</summary>
        internal static void Command(string[] args, Terminal context)
        {
            // With no subcommand, the word defaults to "help".
            string word = args.Length > 1 ? args[1].ToLowerInvariant() : "help";

            // Den-Form: `it den N` und `it [storm|calm] den N`.
            if (word == "den") { DenPart.Command(args, 2, null, context); return; }
            // Here the den keyword comes third, so its arguments start at index 3. The storm or
            // calm word becomes a true or false weather flag, while the plain den form passes
            // null.
            if ((word == "storm" || word == "calm")
                && args.Length > 2 && args[2].ToLowerInvariant() == "den")
            { DenPart.Command(args, 3, word == "storm", context); return; }

            // On help, the den usage line is printed first, and execution then falls through to
            // run `it sea help`.
            if (word == "help") context.AddString("it event [storm|calm] den island1|2|5|6 - a pirate den ahead of you");

            // Sonst wird daraus ein `it sea ...`-Kommando.
            var parts = new System.Collections.Generic.List<string> { "it", "sea" };
            // skip marks where the original arguments are copied from. For "storm" or "calm" it is
            // 1, so the word itself is kept: `it storm x` becomes `it sea event storm x`.
            // Otherwise the word is replaced: `it ship status` becomes `it sea pirate status`, and
            // `it ship` becomes `it sea pirates`.
            int skip = 2;
            if (word == "storm" || word == "calm")
            { parts.Add("event"); skip = 1; }
            else if (word == "list") parts.Add("events");
            else if (word == "ship")
            {
                string sub = args.Length > 2 ? args[2].ToLowerInvariant() : "";
                parts.Add(sub == "status" || sub == "clear" || sub == "diag" ? "pirate" : "pirates");
            }
            else parts.Add(word);
            for (int i = skip; i < args.Length; i++) parts.Add(args[i]);
            SeaCommands.Run(new SeaArgs(parts.ToArray(), context));
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        internal static class Register
        {
            /// <summary>
            /// This runs after other postfixes, including Jotunn's.
            /// </summary>
            [HarmonyPriority(Priority.Last), HarmonyAfter("com.jotunn.jotunn", "author.othermod")]
            static void Postfix(ZNetScene __instance)
            {
                if (!on) return;
                try
                {
                    // The holder is made once, kept inactive, and survives scene loads, so later
                    // Awake calls reuse it until Release clears it.
                    if (storage == null)
                    {
                        storage = new GameObject("IT_SeaPrefabs");
                        storage.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(storage);
                    }
                    SeaMod.Register(__instance, storage);
                    DenPart.Register(__instance, storage);
                }
                catch (Exception ex) { Plugin.Log.LogError($"IT sea: registration failed: {ex}"); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        internal static class Release
        {
            static void Prefix()
            {
                if (!on) return;
                try
                {
                    SeaMod.Release();
                    DenPart.Release();
                    // Nulling the holder makes the next ZNetScene.Awake build a fresh one.
                    if (storage != null) UnityEngine.Object.Destroy(storage);
                    storage = null;
                }
                catch (Exception ex) { Plugin.Log.LogError($"IT sea: release failed: {ex}"); }
            }
        }
    }
}
