// Stand-in for Valheim's GUI and console (assembly_valheim, assembly_guiutils): Terminal/Chat/Console, Localization,
// Hud, Minimap, InventoryGui, StoreGui, TextsDialog, MessageHud and the small widgets. Windows hold state, print to stdout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Context = context; Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        public int TryParameterInt(int parameterIndex, int defaultValue = 1) => Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out int v) ? v : defaultValue;
        public float TryParameterFloat(int parameterIndex, float defaultValue = 1f) => Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public bool HasArgumentAnywhere(string value, int firstIndexToCheck = 0, bool toLower = true) => Args.Skip(firstIndexToCheck).Any(a => string.Equals(a, value, toLower ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }
    public class ConsoleCommand
    {
        public string Command, Description;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, RemoteCommand, OnlyAdmin;
        private readonly ConsoleEvent action;
        private readonly ConsoleEventFailable actionFailable;
        private readonly ConsoleOptionsFetcher fetcher;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { Command = command.ToLower(); Description = description; this.action = action; IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; fetcher = optionsFetcher; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin; commands[Command] = this; }
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        { Command = command.ToLower(); Description = description; actionFailable = action; IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; fetcher = optionsFetcher; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin; commands[Command] = this; }
        public List<string> GetTabOptions() => fetcher?.Invoke();
        /// <summary>
        /// Every command passes this check in the stub, so the cheat, server-only and admin flags
        /// are never enforced; the game refuses cheat commands while cheats are off and server-only
        /// commands on a client.
        /// </summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => true;
        public bool RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return true; }
            object r = actionFailable?.Invoke(args);
            if (r is bool b && !b || r is string) { args.Context?.AddString("Error executing command: " + (r is string s ? s : "check parameters")); return false; }
            return true;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();
    public static event Action<string> OnOutput;

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (OnOutput != null) OnOutput(text); else System.Console.WriteLine(text);
    }
    public void AddString(string user, string text, Talker.Type type, bool timestamp = false) => AddString(user + ": " + text);
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (commands.TryGetValue(args.Args[0], out var cmd) && cmd.IsValid(this, skipAllowedCheck)) cmd.RunAction(args);
        else if (!silentFail) AddString("'" + args.Args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
    }
    public static ConsoleCommand GetCommand(string name) => commands.TryGetValue(name, out var c) ? c : null;
    static Terminal()
    {
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        { foreach (var c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command)) args.Context?.AddString(c.Command + " - " + c.Description); });
    }
}
internal static class GuiParts
{
    internal static T Part<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }
}
public static class Talker { public enum Type { Whisper, Normal, Shout, Ping } }

public partial class Chat : Terminal
{
    public static Chat instance;
    private bool m_focus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focus;
    /// <summary>
    /// The game shows this text in a bubble above the talking character; here it only goes to the
    /// chat buffer and output as one line, and offset, distance, lifetime and size are ignored.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => AddString((string.IsNullOrEmpty(topic) ? (talker != null ? talker.name : "npc") : topic) + ": " + Localization.instance.Localize(text));
}

public partial class Console : Terminal
{
    public static Console instance;
    private static bool s_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => s_visible;
    public void Print(string text) => AddString(text);
}

public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";
    private static readonly Regex s_token = new Regex(@"\$[\w\.]+", RegexOptions.Compiled);
    public static Localization instance { get { if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage("English"); } return m_instance; } }
    public string GetSelectedLanguage() => m_language;
    /// <summary>
    /// The stub lists only English, unlike the game, which offers every language it ships.
    /// </summary>
    public List<string> GetLanguages() => new List<string> { "English" };
    /// <summary>
    /// Only the language name is stored; no translation table is loaded, so the stub translates
    /// only the words added through AddWord, whereas the game loads the whole table for the chosen
    /// language.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language) { m_language = language; return true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string text) => m_translations[key] = text;
    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word.TrimStart('$'), out translated);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var t) ? t : m.Value);
    }
    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }
    public Dictionary<string, string> GetStrings() => m_translations;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public RectTransform m_gpRoot;
    public Valheim.UI.RadialBase m_radialMenu;
    private void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = gameObject;
        // The radial menu under the HUD, and the game's radial data: the element templates its wheels copy.
        if (m_radialMenu == null) m_radialMenu = new GameObject("RadialMenu").AddComponent<Valheim.UI.RadialBase>();
        m_radialMenu.transform.SetParent(transform, false);
        if (Valheim.UI.RadialData.SO != null) return;
        var data = ScriptableObject.CreateInstance<Valheim.UI.RadialDataSO>();
        data.EmoteElement = new GameObject("EmoteElement").AddComponent<Valheim.UI.EmoteElement>();
        data.ItemElement = new GameObject("ItemElement").AddComponent<Valheim.UI.ItemElement>();
        data.EmoteElement.transform.SetParent(m_radialMenu.transform, false);
        data.ItemElement.transform.SetParent(m_radialMenu.transform, false);
        Valheim.UI.RadialData.Init(data);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always false in this stub; the game reports whether the build piece menu is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => instance != null && instance.m_radialMenu != null && instance.m_radialMenu.IsOpen;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TogglePieceSelection() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage) { }
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapMode { None, Small, Large }
    public class PinData
    {
        public string m_name = ""; public PinType m_type; public Sprite m_icon; public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize, m_animate; public float m_worldSize; public long m_ownerID; public Splatform.PlatformUserID m_author;
        public RectTransform m_uiElement; public GameObject m_checkedElement;
    }
    [Serializable] public class LocationSpriteData { public string m_name = ""; public Sprite m_icon; }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageSmall;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool[] m_explored = new bool[256 * 256];
    private bool[] m_exploredOthers = new bool[256 * 256];
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public bool RemovePin(Vector3 pos, float radius)
    {
        var p = m_pins.FirstOrDefault(x => Utils.DistanceXZ(x.m_pos, pos) < radius);
        return p != null && m_pins.Remove(p);
    }
    public List<PinData> GetPins() => m_pins;
    /// <summary>
    /// Every position counts as explored in this stub, whereas the game looks the position up in
    /// its explored map.
    /// </summary>
    public bool IsExplored(Vector3 worldPos) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetLocationIcon(string name) => m_locationIcons.FirstOrDefault(l => l.m_name == name)?.m_icon;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocationPins(float dt) => LocationPins(dt);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins() { }
    /// <summary>
    /// Exploring does nothing here, so the explored grids are never filled in; the game reveals the
    /// map around the player as they move.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateExplore(float dt, Player player) { }
    private void Update() { if (Player.m_localPlayer != null) { UpdateExplore(Time.deltaTime, Player.m_localPlayer); UpdateLocationPins(Time.deltaTime); UpdatePins(); } }
}

public partial class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
    }
    public static InventoryGui instance;
    private RecipeDataPair m_selectedRecipe;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public RectTransform m_craftingStationLevelRoot;
    public RectTransform m_repairPanel;
    public RectTransform m_infoPanel;
    public Transform m_craftProgressPanel;
    public GuiBar m_craftProgressBar;
    public Button m_tabCraft, m_tabUpgrade, m_craftButton, m_repairButton;
    public TMP_Text m_recipeDecription, m_recipeName, m_containerWeight;
    public Image m_recipeIcon, m_minStationLevelIcon;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TextsDialog m_textsDialog;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public float m_craftDuration = 2f, m_craftDurationSkillMaxDecrease = 0.5f;
    private Animator m_animator;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private Container m_currentContainer;
    private bool m_visible;
    private bool m_upgradeTab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
        if (m_crafting == null) m_crafting = GuiParts.Part<RectTransform>(transform, "Crafting");
        if (m_recipeListRoot == null) m_recipeListRoot = GuiParts.Part<RectTransform>(m_crafting, "RecipeList");
        if (m_craftingStationLevelRoot == null) m_craftingStationLevelRoot = GuiParts.Part<RectTransform>(m_crafting, "StationLevel");
        if (m_repairPanel == null) m_repairPanel = GuiParts.Part<RectTransform>(m_crafting, "RepairPanel");
        if (m_infoPanel == null) m_infoPanel = GuiParts.Part<RectTransform>(transform, "Info");
        if (m_infoPanel.childCount == 0) GuiParts.Part<Button>(m_infoPanel, "Trophies"); // the info panel's trophies button
        if (m_craftProgressPanel == null) { m_craftProgressPanel = GuiParts.Part<RectTransform>(m_crafting, "CraftProgress"); m_craftProgressPanel.gameObject.SetActive(false); }
        if (m_craftProgressBar == null) m_craftProgressBar = GuiParts.Part<GuiBar>(m_craftProgressPanel, "Bar");
        if (m_tabCraft == null) m_tabCraft = GuiParts.Part<Button>(m_crafting, "TabCraft");
        if (m_tabUpgrade == null) m_tabUpgrade = GuiParts.Part<Button>(m_crafting, "TabUpgrade");
        if (m_craftButton == null) m_craftButton = GuiParts.Part<Button>(m_crafting, "Craft");
        if (m_repairButton == null) m_repairButton = GuiParts.Part<Button>(m_repairPanel, "Repair");
        if (m_recipeName == null) m_recipeName = GuiParts.Part<TextMeshProUGUI>(m_crafting, "RecipeName");
        if (m_recipeDecription == null) m_recipeDecription = GuiParts.Part<TextMeshProUGUI>(m_crafting, "RecipeDescription");
        if (m_containerWeight == null) m_containerWeight = GuiParts.Part<TextMeshProUGUI>(transform, "ContainerWeight");
        if (m_recipeIcon == null) m_recipeIcon = GuiParts.Part<Image>(m_crafting, "RecipeIcon");
        if (m_minStationLevelIcon == null) m_minStationLevelIcon = GuiParts.Part<Image>(m_crafting, "MinStationLevel");
        if (m_playerGrid == null) m_playerGrid = GuiParts.Part<InventoryGrid>(transform, "PlayerGrid");
        if (m_containerGrid == null) m_containerGrid = GuiParts.Part<InventoryGrid>(transform, "ContainerGrid");
        if (m_textsDialog == null) m_textsDialog = GuiParts.Part<TextsDialog>(transform, "Texts");
        m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
        m_craftButton.onClick.AddListener(() => { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); });
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
    /// <summary>
    /// Opening here only records the container and the visible flag: no panels are built or
    /// animated and activeGroup is ignored, unlike the game's inventory window.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_visible = true; m_currentContainer = container; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_visible = false; m_currentContainer = null; }
    public bool IsContainerOpen() => m_currentContainer != null;
    public bool InUpradeTab() => m_upgradeTab;
    public bool InCraftTab() => !m_upgradeTab;
    public void OnTabCraftPressed() { m_upgradeTab = false; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_upgradeTab = true; UpdateCraftingPanel(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipe(Player player, float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) { }
    /// <summary>
    /// Crafting here spends the costs and adds the output at once, one unit at a time; the game's
    /// version also handles the upgrade tab and item quality.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        var station = player.GetCurrentCraftingStation();
        if (station == null) return;
        var nview = station.GetComponent<ZNetView>();
        if (nview.GetZDO().GetBool(ZDOVars.s_inUse, false)) return;
        // the chosen recipe, when its costs are there: they are spent and what it makes goes into the pack
        Recipe recipe = m_selectedRecipe?.Recipe;
        if (recipe == null || recipe.m_item == null || !player.HaveRequirements(recipe, false, 1)) return;
        player.ConsumeResources(recipe.m_resources, 1);
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player, float dt) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainerWeight() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnOpenTexts() { if (m_textsDialog != null) m_textsDialog.Setup(Player.m_localPlayer); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(int index, bool playSound = true) { }
    private void Update()
    {
        var p = Player.m_localPlayer;
        if (!m_visible || p == null) return;
        UpdateContainer(p, Time.deltaTime);
        UpdateRecipe(p, Time.deltaTime);
        UpdateContainerWeight();
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 10f;
    public RectTransform m_tooltipAnchor;
    public UIGroupHandler m_uiGroup;
    public RectTransform m_gridRoot;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    private Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;
    // A drop puts the dragged item into the cell; an item of another kind there swaps into the dragged one's place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there == null || there.m_shared.m_name == item.m_shared.m_name) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        Vector2i back = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(there);
        return m_inventory.AddItem(item, pos) && fromInventory.AddItem(there, back);
    }
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private void Awake() { instance = this; if (m_rootPanel == null) m_rootPanel = new GameObject("StorePanel", typeof(RectTransform)); m_rootPanel.transform.SetParent(transform, false); m_rootPanel.SetActive(false); }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader) { m_trader = trader; m_rootPanel.SetActive(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_trader = null; m_rootPanel.SetActive(false); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData GetSellableItem() => null;
}

public partial class TextsDialog : MonoBehaviour
{
    public class TextInfo { public string m_topic, m_text; public GameObject m_listElement; public GameObject m_selected; public TextInfo(string topic, string text) { m_topic = topic; m_text = text; } }
    public GameObject m_elementPrefab;
    public TMP_Text m_textArea, m_textAreaTopic;
    private List<TextInfo> m_texts = new List<TextInfo>();
    private void Awake()
    {
        if (m_textArea == null) m_textArea = GuiParts.Part<TextMeshProUGUI>(transform, "Text");
        if (m_textAreaTopic == null) m_textAreaTopic = GuiParts.Part<TextMeshProUGUI>(transform, "Topic");
        if (m_elementPrefab == null) { m_elementPrefab = GuiParts.Part<RectTransform>(transform, "Element").gameObject; GuiParts.Part<TextMeshProUGUI>(m_elementPrefab.transform, "name"); m_elementPrefab.SetActive(false); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player) { gameObject.SetActive(true); UpdateTextsList(); }
    /// <summary>
    /// The list is only cleared here, so it stays empty; the game fills it with the texts the
    /// player has learned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList() { m_texts.Clear(); }
    public void OnClose() => gameObject.SetActive(false);
    public List<TextInfo> Texts => m_texts;
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public List<string> m_messages = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The game draws the message on screen and drops repeated ones unless overrideSpamCheck is
    /// set; this stub records and prints every message and ignores the icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool overrideSpamCheck = false)
    {
        string line = Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : "");
        m_messages.Add(line);
        System.Console.WriteLine("[" + type + "] " + line);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description) => ShowMessage(MessageType.TopLeft, topic + ": " + description);
    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    private static bool s_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => s_visible;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class EnemyHud : MonoBehaviour
{
    public class HudData { public Character m_character; public GameObject m_gui; public GuiBar m_healthFast, m_healthSlow; public TextMeshProUGUI m_name; public float m_hoverTimer = 99999f; }
    public static EnemyHud instance;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Always true in this stub; the game decides from distance and visibility whether to show an
    /// enemy's health bar.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible) => true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount) { if (!m_huds.ContainsKey(c)) m_huds[c] = new HudData { m_character = c }; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, Sadle sadle, float dt) { }
    public void RemoveCharacterHud(Character character) => m_huds.Remove(character);
    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
}

public partial class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance;
    private void Awake() => instance = this;
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, dmg.ToString("0.#"), player);
    /// <summary>
    /// No floating number is shown in this stub; the game pops the text up at the given position.
    /// </summary>
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) { }
}

public partial class HotkeyBar : MonoBehaviour { public GameObject m_elementPrefab; }

public partial class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "", m_topic = "";
    public RectTransform m_anchor;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default) { m_topic = topic; m_text = text; if (anchor != null) m_anchor = anchor; }
}

public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_width = 100f;
    private float m_value, m_maxValue = 1f;
    public void SetValue(float value) => m_value = value;
    public void SetMaxValue(float max) => m_maxValue = max;
    /// <summary>
    /// The game's bar eases toward the set value over time; here the value is returned straight
    /// away with no smoothing, and the maximum is not taken into account.
    /// </summary>
    public float GetSmoothValue() => m_value;
}

public partial class TabHandler : MonoBehaviour
{
    [Serializable] public class Tab { public Button m_button; public RectTransform m_page; public bool m_default; public UnityEngine.Events.UnityEvent m_onClick; }
    public List<Tab> m_tabs = new List<Tab>();
    public bool m_keybaordInput = true, m_tabKeyInput = true;
    private int m_selected;
    private void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++) { int index = i; m_tabs[i].m_button?.onClick.AddListener(() => SetActiveTab(index)); }
        int first = m_tabs.FindIndex(t => t.m_default);
        if (m_tabs.Count > 0) SetActiveTab(first < 0 ? 0 : first);
    }
    public int GetActiveTab() => m_selected;
    public void SetActiveTab(int index)
    {
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++) if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        m_tabs[index].m_onClick?.Invoke();
        // The settings dialog tells the page's tab that it opened.
        if (m_tabs[index].m_page != null && Settings.instance != null)
            foreach (var tab in m_tabs[index].m_page.GetComponents<MonoBehaviour>().OfType<Valheim.SettingsGui.ISettingsTab>())
                tab.OnTabOpen(Settings.instance.m_backButton, Settings.instance.m_okButton);
    }
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public partial class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    private bool m_visible;
    public string m_topic = "", m_text = "";
    private void Awake() => instance = this;
    public bool IsVisible() => m_visible;
    /// <summary>
    /// The game opens a text window in the given style and can hide it by itself; this stub only
    /// stores and prints the localized topic and text, ignoring style and autoHide.
    /// </summary>
    public void ShowText(Style style, string topic, string text, bool autoHide)
    { m_visible = true; m_topic = Localization.instance.Localize(topic); m_text = Localization.instance.Localize(text); System.Console.WriteLine(m_topic + "\n" + m_text); }
    public void Hide() => m_visible = false;
}

public partial class UIGroupHandler : MonoBehaviour { public bool m_active; public bool IsActive => m_active; public void SetActive(bool active) => m_active = active; }

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

public partial class Settings : MonoBehaviour
{
    public static Settings instance;
    public Button m_okButton, m_backButton;
    private bool m_blockNavigation;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
    private void Start()
    {
        m_okButton?.onClick.AddListener(OnOk);
        m_backButton?.onClick.AddListener(OnBack);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void BlockNavigation(bool block) => m_blockNavigation = block;
    private IEnumerable<Valheim.SettingsGui.ISettingsTab> Tabs() => GetComponentsInChildren<MonoBehaviour>(true).OfType<Valheim.SettingsGui.ISettingsTab>();
    // OK lets every tab write its changes, then the dialog closes; Back lets them throw theirs away.
    public void OnOk() { foreach (var tab in Tabs().ToList()) tab.OnOkAsync(() => { }); Destroy(gameObject); }
    public void OnBack() { foreach (var tab in Tabs().ToList()) tab.OnBack(); Destroy(gameObject); }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { }
    /// <summary>
    /// No camera shake happens in this stub; the game shakes the camera when the point is within
    /// range.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
}

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();
    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;
        void Initialize();
        void Terminate();
        void OnSharedSettingChanged(string setting, int value);
        void OnTabOpen(Button backButton, Button okButton);
        void OnOkAsync(OkActionCompletedHandler done);
        void OnBack();
    }
    public class GameplaySettings : MonoBehaviour
    {
        public Toggle m_toggleRun;
        public Slider m_autoBackups;
        public Button m_resetTutorial;
        public TMP_Text m_language;
    }
}

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }
    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; set; } = "";
        public string SubTitle { get; set; } = "";
        public string Description { get; set; } = "";
        public Image m_icon;
        public Func<bool> Interact, SecondaryInteract, CloseOnInteract;
        public Func<RadialBase, int, bool> TryOpenSubRadial;
    }
    public class EmoteElement : RadialMenuElement { }
    public class ItemElement : RadialMenuElement
    {
        public ItemDrop.ItemData m_item;
        public Func<bool> HoverMenuInteract { get; set; }
        public void Init(ItemDrop.ItemData item) { m_item = item; Name = item?.m_shared?.m_name ?? ""; }
    }
    public class ElementInfo : MonoBehaviour
    {
        private RadialInventoryInfo m_inventoryInfo;
        public TMP_Text m_name, m_subtitle, m_description;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(IRadialConfig config, bool isBackButton) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(RadialMenuElement element, Animator animator) { }
    }
    public class RadialInventoryInfo : MonoBehaviour
    {
        public void SetAlpha(float alpha) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItemElement(ItemElement element) { }
    }
    public class RadialBase : MonoBehaviour
    {
        public bool CanOpen = true;
        public Func<bool> GetConfirm, GetReleaseToUse, GetBack, GetClose;
        public bool IsOpen { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        public List<RadialMenuElement> Elements { get; } = new List<RadialMenuElement>();
        public void ConstructRadial(List<RadialMenuElement> elements) { Elements.Clear(); Elements.AddRange(elements); }
        public void Open(IRadialConfig config, IRadialConfig parent = null)
        {
            if (!CanOpen) return;
            IsOpen = true; CurrentConfig = config; gameObject.SetActive(true);
            config?.InitRadialConfig(this);
        }
        public void Close() { IsOpen = false; CurrentConfig = null; }
        // The player picks an element of the open wheel: it is used, and the wheel closes when the element says so.
        public void Use(RadialMenuElement element)
        {
            if (IsOpen && element.Interact != null && element.Interact() && element.CloseOnInteract != null && element.CloseOnInteract()) Close();
        }
    }
    public class RadialDataSO : ScriptableObject { public EmoteElement EmoteElement; public ItemElement ItemElement; }
    public static class RadialData
    {
        public static RadialDataSO SO { get; private set; }
        public static void Init(RadialDataSO so) => SO = so;
    }
    public static class RadialConfigHelper
    {
        public static void SetXYControls(RadialBase radial) { }
        public static void SetItemInteractionControls(RadialBase radial) { }
    }
}
