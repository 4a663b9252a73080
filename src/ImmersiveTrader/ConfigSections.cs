/*
 * Turns the official configuration manager's flat list of this mod's content settings into
 * collapsible nested groups, and reorders the config's entries. Fold binds one hidden boolean
 * entry per header, whose custom drawer is a toggle button. It then rewrites the
 * ConfigurationManagerAttributes of the content rows: empty category, descending order numbers,
 * and Browsable taken from the open state of their groups. A click on a header only sets a flag;
 * Update then recomputes visibility and calls the manager's BuildSettingList. Start must run after
 * the mod's other settings are bound, because Fold works on a snapshot of them. A folding failure
 * shows every row and stops the folding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Folding section headers in the configuration manager's dialog, and the order of the config's
    /// entries. Row indents and descriptions come from ConfigRows.
    /// </summary>
    internal static class ConfigSections
    {
        /// <summary>
        /// Folding runs only when the plugin with the first GUID is loaded and the one with the
        /// second GUID is absent.
        /// </summary>
        private const string OfficialGuid = "com.bepis.bepinex.configurationmanager";
        private const string ShudnalGuid = "_shudnal.ConfigurationManager";
        // The section that holds the hidden header entries.
        private const string HeaderSection = "Config manager headers";

        // One header row inside the dialog: a bound entry whose custom drawer is the header button.
        private sealed class Node
        {
            /// <summary>
            /// Null for the top header; a nested group points to its enclosing header.
            /// </summary>
            internal Node Parent;
            // Visible while every group above it is open.
            internal bool Visible => Parent == null || (Parent.Open && Parent.Visible);
            internal string Title = string.Empty;
            internal bool Open;
            /// <summary>
            /// Depth starting at 0 for the top header; the rows beneath a header sit one level
            /// deeper.
            /// </summary>
            internal int Level;
            /// <summary>
            /// The same attributes object is stored in the bound entry's description tags, so
            /// setting Browsable here changes what the manager lists.
            /// </summary>
            internal ConfigurationManagerAttributes Attributes;
        }

        /// <summary>
        /// Each moved row's attributes, paired with the group header it sits under.
        /// </summary>
        private static readonly List<ValueTuple<ConfigurationManagerAttributes, Node>> Entries = new List<ValueTuple<ConfigurationManagerAttributes, Node>>();
        private static readonly List<Node> Nodes = new List<Node>();

        /// <summary>
        /// Non-null only while folding is active; it is set to null after a failure so that Update
        /// stops.
        /// </summary>
        private static MonoBehaviour manager;
        private static MethodInfo rebuild;
        private static PropertyInfo search;
        /// <summary>
        /// changed is set by a header click; searching holds the search state seen on the last
        /// Update.
        /// </summary>
        private static bool changed, searching;

        // Folds the content sections under headers, then puts the config's entries in the layout's order.
        internal static void Start(ConfigFile config)
        {
            // A folding failure still lets the sort run.
            try { Fold(config); }
            catch (Exception e) { Plugin.Log.LogWarning($"Config: the folding headers are off: {e.Message}"); ShowAll(); manager = null; }
            try { Sort(config); }
            catch (Exception e) { Plugin.Log.LogWarning($"Config: the sections could not be put in order: {e.Message}"); }
        }

        /// <summary>
        /// Reorders ConfigFile's Entries dictionary, taken by reflection; if the property is not
        /// found, nothing changes.
        /// </summary>
        private static void Sort(ConfigFile config)
        {
            Dictionary<ConfigDefinition, ConfigEntryBase> entries = AccessTools.Property(typeof(ConfigFile), "Entries")?.GetValue(config, null) as Dictionary<ConfigDefinition, ConfigEntryBase>;
            if (entries == null) return;
            List<string> order = ConfigLayout.Order().ToList();
            // Content Settings ranks -1 and comes first. A header entry ranks by its title and any
            // other entry by its section. A name missing from the layout ranks after all others:
            // if the order lists only General Settings and Visual, an entry in Visual ranks 1 and
            // one in an unlisted section ranks 2.
            int Rank(ConfigDefinition d) => d.Section == HeaderSection && d.Key == "Content Settings"
                ? -1 : order.IndexOf(d.Section == HeaderSection ? d.Key : d.Section) is int i && i >= 0 ? i : order.Count;
            // OrderBy is stable, so entries of equal rank keep their current order.
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> ordered = entries.OrderBy(pair => Rank(pair.Key)).ToList();
            // The same dictionary object is cleared and refilled, so the config keeps its own
            // instance.
            entries.Clear();
            foreach (var pair in ordered) entries.Add(pair.Key, pair.Value);
        }

        private static void Fold(ConfigFile config)
        {
            PluginInfo owner;
            if (Chainloader.PluginInfos.ContainsKey(ShudnalGuid) || !Chainloader.PluginInfos.TryGetValue(OfficialGuid, out owner) || owner.Instance == null) return;
            Type t = owner.Instance.GetType();
            // A manager that already folds its categories is left alone.
            Type drawer = t.Assembly.GetType("ConfigurationManager.SettingFieldDrawer");
            // A missing drawer type also leaves the manager alone.
            if (drawer == null || AccessTools.Method(drawer, "DrawCollapsibleCategoryHeader") != null) return;
            rebuild = AccessTools.Method(t, "BuildSettingList");
            search = AccessTools.Property(t, "SearchString");
            // Without BuildSettingList the hidden rows could not be refreshed, so nothing is
            // folded; a missing SearchString only means searching is never seen.
            if (rebuild == null) return;

            manager = owner.Instance;
            // Every entry bound so far.
            List<ConfigEntryBase> bound = config.Keys.ToList().Select(key => config[key]).ToList();
            // The configuration manager lists a higher Order higher, so counting down keeps
            // headers and rows in the sequence they are created.
            int order = 100000;
            // Each header and row takes the next order number, counting down from the top.
            Node Header(string title, string about, Node parent, int indent)
            {
                // Every group starts closed, so at first only the top header is browsable.
                Node node = new Node { Title = title, Parent = parent };
                Nodes.Add(node);
                node.Attributes = new ConfigurationManagerAttributes
                {
                    Category = string.Empty, Order = order--, HideSettingName = true,
                    HideDefaultButton = true, Browsable = node.Visible,
                    CustomDrawer = _ => DrawHeader(node, about, indent),
                };
                // The header is a bound false boolean in the header section, keyed by its title.
                // Its description row is indented by its level times Step, for example 60 pixels
                // at level 3.
                ConfigRows.Indent(config.Bind(HeaderSection, title, false,
                    new ConfigDescription(about, null, node.Attributes)), indent * ConfigRows.Step);
                node.Level = indent;
                return node;
            }

            // Moves a section's rows under a header, keeping their own order and then their keys.
            void MoveSection(string section, Node group)
            {
                // Rows without ConfigurationManagerAttributes are skipped and stay in their own
                // section. The rest sort by Order descending, with a missing Order counting as 0,
                // then by key.
                foreach (var e in bound.Where(e => e.Definition.Section == section)
                    .Select(e => (e, tag: (ConfigurationManagerAttributes)e.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault()))
                    .Where(x => x.tag != null).OrderByDescending(x => x.tag.Order ?? 0).ThenBy(x => x.e.Definition.Key, StringComparer.CurrentCulture))
                {
                    ConfigurationManagerAttributes row = e.tag;
                    // The empty category puts the moved rows together with the headers, which also
                    // use an empty category.
                    row.Category = string.Empty;
                    row.Order = order--;
                    // Shown only while its group and every group above it are open.
                    row.Browsable = group.Open && group.Visible;
                    Entries.Add((row, group));
                    // Rows are indented one level past their header, so rows under a level-1 group
                    // get 40 pixels.
                    ConfigRows.Indent(e.e, (group.Level + 1) * ConfigRows.Step);
                }
            }

            Node content = Header("Content Settings", "Rules and rewards of the mod's activities: tasks, cargo, dungeons, contracts, garden and sea.", null, 0);
            foreach (string section in new[] { "Settings - Hunting tasks", "Settings - Cargo", "Settings - Dungeon", "Settings - Contracts", "Settings - PathOfValheim EXP", "Settings - RootAndRemedies", "Settings - Sea Content" })
            {
                Node group = Header(section, ConfigLayout.About(section), content, 1);
                MoveSection(section, group);
                // Only the hunting tasks section gets the nested Tasks header, with one level-3
                // group per biome whose rows sit at 80 pixels.
                if (section != "Settings - Hunting tasks") continue;
                Node dungeons = Header("Tasks", "Kill counts of the hunting tasks, by biome.", group, 2);
                foreach (string b in ConfigLayout.Biomes)
                {
                    string s = ConfigLayout.Tasks(b);
                    MoveSection(s, Header("Tasks " + b, ConfigLayout.About(s), dungeons, 3));
                }
            }
            // A description row at the top of each top-level section.
            foreach (string title in new[] { "General Settings", "Visual", "Progression" })
            {
                string about = ConfigLayout.About(title);
                // These rows keep their own category with Order 100000 and draw only the
                // description. NoAbout stops ConfigRows printing it a second time. They are not in
                // Nodes, so folding never hides them.
                ConfigRows.NoAbout(config.Bind(HeaderSection, title, false,
                    new ConfigDescription(about, null, new ConfigurationManagerAttributes
                    {
                        Category = title, Order = 100000,
                        HideSettingName = true, HideDefaultButton = true, CustomDrawer = _ => ConfigRows.About(about),
                    })));
            }
            // Indents and descriptions are patched in only when folding gets this far.
            ConfigRows.Start(config, t);
        }

        private static void DrawHeader(Node node, string about, int indent)
        {
            if (indent > 0) GUILayout.Space(indent * ConfigRows.Step);
            // The description becomes the button's tooltip.
            if (GUILayout.Button(new GUIContent((node.Open ? "[-]  " : "[+]  ") + node.Title, about), ConfigRows.Header(indent), GUILayout.ExpandWidth(true)))
            {
                node.Open = !node.Open;
                // Visibility is applied by the next Update, not here.
                changed = true;
            }
        }

        /// <summary>
        /// With all true, every header and row is shown. Otherwise a header shows when every group
        /// above it is open, and a row shows when its group is open and visible.
        /// </summary>
        private static void Apply(bool all)
        {
            foreach (Node n in Nodes) n.Attributes.Browsable = all || n.Visible;
            foreach (var r in Entries) r.Item1.Browsable = all || (r.Item2.Open && r.Item2.Visible);
        }

        private static void ShowAll() => Apply(true);

        /// <summary>
        /// Acts only when a header was toggled or the search box changes between empty and
        /// non-empty. Typing the first character shows every row and rebuilds the list; clearing
        /// the box restores the folds.
        /// </summary>
        internal static void Update()
        {
            if (manager == null || rebuild == null) return;
            // This local searching shadows the field, which is therefore named through the class.
            bool searching = !string.IsNullOrEmpty(search?.GetValue(manager, null) as string);
            if (!changed && searching == ConfigSections.searching) return;
            changed = false;
            ConfigSections.searching = searching;
            try
            {
                // While searching, every row is shown so the manager's filter can find it.
                Apply(searching);
                rebuild.Invoke(manager, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Config: the folding headers stopped: {e.Message}");
                ShowAll();
                manager = null;
            }
        }
    }
}
