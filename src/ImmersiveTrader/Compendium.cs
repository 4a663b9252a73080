/*
 * Builds the texts for the in-game wiki and adds them to the game's texts dialog. Manual pages are
 * parsed from an embedded text resource for the chosen language and cached, and placeholders in
 * braces are replaced with current config values on every call. A Mods page lists the loaded
 * BepInEx plugins, with descriptions read from a manifest.json in or above each plugin's folder.
 * The Harmony postfix on TextsDialog.UpdateTextsList appends every entry, with the prefix on each
 * title, to the dialog's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ImmersiveTrader.Quests;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The in-game wiki: pages read from text resources with the current config values filled in, and a live list
    /// of the mods actually loaded.
    /// </summary>
    internal static class Compendium
    {
        /// <summary>
        /// Added only by Entries; Manual and ModList return titles without it.
        /// </summary>
        internal const string Prefix = "IT: ";

        /// <summary>
        /// Keyed by the language flag; each resource is parsed at most once, and a missing one is
        /// cached as an empty list.
        /// </summary>
        private static readonly Dictionary<bool, List<KeyValuePair<string, string>>> Read = new Dictionary<bool, List<KeyValuePair<string, string>>>();
        /// <summary>
        /// Built Mods text and the language it was built for; it is rebuilt only when the flag
        /// differs.
        /// </summary>
        private static string mods;
        private static bool modsPolish;

        private static bool Polish
        {
            get { return Tr.Language == "Polish"; }
        }

        internal static IEnumerable<KeyValuePair<string, string>> Entries()
        {
            bool polish = Polish;
            foreach (KeyValuePair<string, string> page in Manual())
            {
                yield return new KeyValuePair<string, string>(Prefix + page.Key, page.Value);
            }
            // The Mods page comes last, after every manual page.
            yield return new KeyValuePair<string, string>(Prefix + (polish ? "Mody" : "Mods"), Mods(polish));
        }

        /// <summary>
        /// The manual's pages with the current config values substituted in.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Manual()
        {
            // Values are read afresh on each call, so changed config settings show in the text
            // while the parsed pages stay cached.
            Dictionary<string, string> values = Values();
            foreach (KeyValuePair<string, string> page in Pages(Polish))
            {
                string text = page.Value;
                foreach (KeyValuePair<string, string> value in values)
                {
                    // For example "{hunt_days}" becomes the lifetime setting's value. A
                    // placeholder with no matching key stays as written.
                    text = text.Replace("{" + value.Key + "}", value.Value);
                }
                yield return new KeyValuePair<string, string>(page.Key, text);
            }
        }

        /// <summary>
        /// The mods actually loaded, one entry each with its name, version and description.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> ModList()
        {
            foreach (PluginInfo mod in Loaded())
            {
                string description = Description(mod);
                yield return new KeyValuePair<string, string>(
                    Plain(mod.Metadata.Name),
                    "<color=orange>" + Plain(mod.Metadata.Name) + "</color>\n" + mod.Metadata.Version?.ToString() + (description.Length > 0 ? "\n\n" + Plain(description) : ""));
            }
        }

        private static List<PluginInfo> Loaded()
        {
            // Entries without metadata are dropped, and the rest are sorted by name without regard
            // to case.
            return BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Where(x => x?.Metadata != null)
                .OrderBy(x => x.Metadata.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static List<KeyValuePair<string, string>> Pages(bool polish)
        {
            List<KeyValuePair<string, string>> pages;
            if (Read.TryGetValue(polish, out pages))
            {
                return pages;
            }
            pages = new List<KeyValuePair<string, string>>();
            string resource = "ImmersiveTrader.Wiki." + (polish ? "wiki-pl.txt" : "wiki-en.txt");
            using (Stream stream = Packed.Open(Assembly.GetExecutingAssembly(), resource))
            {
                // A null stream is logged once; the empty page list is still cached below.
                if (stream == null)
                {
                    Plugin.Log.LogWarning("Compendium: " + resource + " is not in the DLL.");
                }
                else
                {
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        string title = null;
                        System.Text.StringBuilder body = new System.Text.StringBuilder();
                        // Adds the gathered body as a page only when a title exists, so lines
                        // before the first heading are dropped. It then clears the body for the
                        // next page.
                        Action close = delegate
                        {
                            if (title != null)
                            {
                                pages.Add(new KeyValuePair<string, string>(title, body.ToString().TrimEnd()));
                            }
                            body.Length = 0;
                        };
                        string raw;
                        while ((raw = reader.ReadLine()) != null)
                        {
                            // "== Title" starts a page and "# Text" becomes an orange subheading
                            // after a blank line. Blank lines are dropped. "== Hunt", "# Rules"
                            // and "Kill {hunt_max}" give page "Hunt" with body
                            // "\n<color=orange>Rules</color>\nKill {hunt_max}".
                            if (raw.StartsWith("== ", StringComparison.Ordinal))
                            {
                                close();
                                title = raw.Substring(3).Trim();
                            }
                            else if (raw.StartsWith("# ", StringComparison.Ordinal))
                            {
                                body.Append('\n').Append("<color=orange>").Append(raw.Substring(2).Trim()).Append("</color>\n");
                            }
                            else if (raw.Trim().Length > 0)
                            {
                                body.Append(raw.TrimEnd()).Append('\n');
                            }
                        }
                        // Closes the last page, which no later heading would close.
                        close();
                    }
                }
            }
            Read[polish] = pages;
            return pages;
        }

        private static Dictionary<string, string> Values()
        {
            return new Dictionary<string, string>
            {
                ["hunt_days"] = ActivitySettings.HuntingTaskLifetime.Value.ToString(),
                ["hunt_cd"] = ActivitySettings.HuntingTaskCooldown.Value.ToString(),
                ["hunt_max"] = ActivitySettings.HuntingTaskMaxCarried.Value.ToString(),
                ["cargo_days"] = ActivitySettings.CargoLifetime.Value.ToString(),
                ["cargo_cd"] = ActivitySettings.CargoCooldown.Value.ToString(),
                ["cargo_max"] = ActivitySettings.CargoMaxCarried.Value.ToString(),
                ["sea_days"] = ActivitySettings.SeaContractLifetime.Value.ToString(),
                ["sea_cd"] = ActivitySettings.SeaContractCooldown.Value.ToString(),
                ["scroll_cd"] = ActivitySettings.ScrollPurchaseCooldown.Value.ToString(),
                ["crypt_cd"] = ActivitySettings.ForgottenCryptCooldown.Value.ToString(),
                ["drowned_cd"] = ActivitySettings.DrownedCryptCooldown.Value.ToString(),
                ["chasm_cd"] = ActivitySettings.MoltenChasmCooldown.Value.ToString(),
                ["ice_cd"] = ActivitySettings.RimeguardCavesCooldown.Value.ToString(),
                ["dummy_rep"] = AfkTraining.DummyConfig.MinReputation.Value.ToString(),
                ["mieteg_days"] = Plugin.MietegActiveWorldDays.Value.ToString(),
                ["log_key"] = Quests.Plugin.Instance.QuestLogKey == null ? "J" : Quests.Plugin.Instance.QuestLogKey.Value.ToString(),
            };
        }

        private static string Mods(bool polish)
        {
            if (mods != null && modsPolish == polish)
            {
                return mods;
            }
            List<PluginInfo> plugins = Loaded();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // The header carries the plugin count, followed by one block per plugin.
            stringBuilder.Append(polish ? "Mody wczytane w tej grze: " : "Mods loaded in this game: ").Append(plugins.Count).Append('\n');
            foreach (PluginInfo pluginInfo in plugins)
            {
                stringBuilder.Append('\n').Append("<color=orange>").Append(Plain(pluginInfo.Metadata.Name)).Append("</color>  ").Append(pluginInfo.Metadata.Version).Append('\n');
                string text = Description(pluginInfo);
                if (text.Length > 0)
                {
                    stringBuilder.Append(Plain(text)).Append('\n');
                }
            }
            modsPolish = polish;
            // The trailing newline is trimmed before the text is cached.
            return mods = stringBuilder.ToString().TrimEnd();
        }

        private static string Description(PluginInfo plugin)
        {
            try
            {
                if (string.IsNullOrEmpty(plugin.Location))
                {
                    return "";
                }
                // Walks up from the plugin's own folder while it stays inside the plugins root,
                // stopping short of the root itself. A DLL in plugins/A/B checks plugins/A/B, then
                // plugins/A. The first manifest.json found decides the description.
                string root = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar);
                for (DirectoryInfo i = new FileInfo(plugin.Location).Directory; i != null && i.FullName.Length > root.Length && i.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase); i = i.Parent)
                {
                    string manifest = Path.Combine(i.FullName, "manifest.json");
                    if (File.Exists(manifest))
                    {
                        // A manifest without a "description" field gives an empty string.
                        return ((string)JObject.Parse(File.ReadAllText(manifest))["description"] ?? "").Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // An unreadable file or bad JSON is logged at debug level only, and the plugin is
                // listed without a description.
                Plugin.Log.LogDebug("Compendium: no description of " + plugin.Metadata.Name + ": " + ex.Message);
            }
            return "";
        }

        private static string Plain(string text)
        {
            // Angle brackets become parentheses so names and descriptions cannot open rich-text
            // tags, and every "$" is removed.
            return text.Replace("<", "(").Replace(">", ")").Replace("$", "");
        }
    }

    /// <summary>
    /// Adds the in-game wiki to the game's list of texts.
    /// </summary>
    [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
    internal static class CompendiumPatch
    {
        /// <summary>
        /// Runs after the game has filled its list. An exception stops the remaining entries, but
        /// entries already added stay in the list.
        /// </summary>
        private static void Postfix(List<TextsDialog.TextInfo> ___m_texts)
        {
            try
            {
                foreach (KeyValuePair<string, string> entry in Compendium.Entries())
                {
                    ___m_texts.Add(new TextsDialog.TextInfo(entry.Key, entry.Value));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Compendium: the wiki could not be added: " + ex.Message);
            }
        }
    }
}
