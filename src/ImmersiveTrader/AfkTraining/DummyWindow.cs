/*
 * Runs the panel of one training dummy. The panel shows the dummy's stored training minutes as
 * fifteen tick gauges and a clock, and it keeps a fuel slot that holds items taken out of the
 * player's inventory. It turns those items into minutes and lets the player start training, stop
 * training or switch between attack and block mode. Open resets the shared static state, calls
 * Build and then Refresh, and opens the game's inventory. While the panel is open, Tick refreshes
 * it five times a second. Close gives back whatever is still in the slot and destroys the window.
 * Only one window exists at a time.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ObriNia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.AfkTraining;

/// <summary>
/// The dummy's own panel:
///
///   TRADER DUMMY
///   |||||||||||||||   <- 15 ticks of stored time
///   12:30
///
///   [ SLOT ]  Add Fuel            Materials
///
///   Trains: <icon> Spears
///   Start    Stop    Mode: Attack          Close
/// </summary>
internal static class DummyWindow
{
    /// <summary>
    /// Top object of the window. It is non-null exactly while the panel exists, so IsOpen, Tick and
    /// Refresh all key off it.
    /// </summary>
    private static GameObject root;
    private static RectTransform panelRt;
    /// <summary>
    /// The piece the panel was opened for. Tick closes the window as soon as this reads null.
    /// </summary>
    private static DummyUse dummy;
    private static TMP_Text trainLabel;
    private static TMP_Text warnLine;
    private static TMP_Text state;
    private static TMP_Text timer;
    private static TMP_Text weaponLine;
    private static TMP_Text noteLine;
    private static TMP_Text startLabel;
    private static TMP_Text modeLabel;
    private static TMP_Text slotCount;
    private static TMP_Text slotInfo;
    private static Image slotIcon;
    private static Image trainIcon;
    private static Button addButton;
    private static Button startButton;
    /// <summary>
    /// The mode chosen in the panel and passed to DummyTraining.Start. While this dummy is
    /// training, Refresh overwrites it from the running session.
    /// </summary>
    private static bool blockMode;
    /// <summary>
    /// Whether the materials table is shown. Layout uses it to pick the panel height and to show or
    /// hide the table rows.
    /// </summary>
    private static bool listOpen;
    /// <summary>
    /// Unscaled time of the next periodic Refresh. Unscaled time keeps ticking when the game's time
    /// scale is zero.
    /// </summary>
    private static float nextRefresh;
    /// <summary>
    /// Makes the diagnostic line in Refresh get written once per Open.
    /// </summary>
    private static bool loggedItem;
    /// <summary>
    /// Number of items in the slot. They have already been removed from an inventory, so they exist
    /// only here until GiveBack or AddFuel consumes them. This count goes together with slotPrefab.
    /// </summary>
    private static int slotAmount;

    internal static bool IsOpen => root != null;

    internal static void Open(DummyUse piece)
    {
        // Closing first gives back the slot of any earlier window before the statics are
        // overwritten.
        Close();
        // the game's inventory - the player's own inventory panel
        Animator animator = InventoryGui.instance != null
            ? AccessTools.Field(typeof(InventoryGui), "m_animator").GetValue(InventoryGui.instance) as Animator
            : null;
        // Read before Show below, so the inventory is opened only when the player did not already
        // have it open. The flag comes from the game's private animator.
        bool gameInventoryOpen = animator != null && animator.GetBool("visible");

        dummy = piece;
        // Every open starts with an empty slot, a collapsed table and a fresh log flag.
        slotPrefab = "";
        slotAmount = 0;
        listOpen = false;
        loggedItem = false;
        DummyTraining.Capabilities(Player.m_localPlayer, out bool bareHands, out bool shieldInHand, out _);
        // Keeps the mode of any active session. Otherwise it starts in Block mode only when
        // bareHands is false and a shield is in hand.
        blockMode = DummyTraining.Active ? DummyTraining.BlockMode : !bareHands && shieldInHand;
        // Build must run before Refresh, because Refresh writes into the labels and images Build
        // creates.
        Build();

        InventoryGui inventoryGui = InventoryGui.instance;
        if (inventoryGui != null && !gameInventoryOpen)
        {
            // A failure to open the inventory is only logged, so the panel still works without it.
            try { inventoryGui.Show(null, 1); }
            catch (System.Exception e) { Plugin.Log.LogWarning("The inventory could not be opened: " + e.Message); }
        }
        Refresh();
    }

    internal static void Close()
    {
        if (root != null)
        {
            // The slot is given back before the objects are destroyed, so items held there are
            // returned or dropped.
            GiveBack();
            Object.Destroy(root);
        }
        root = null;
        dummy = null;
        // The table rows died with root. Build fills this list again.
        listParts.Clear();
    }

    internal static void Tick()
    {
        if (root == null) return;
        // The dummy is gone while the window still exists, so the window closes itself.
        if (dummy == null) { Close(); return; }
        if (Time.unscaledTime >= nextRefresh)
        {
            // Limits refreshes to once every 0.2 seconds of real time.
            nextRefresh = Time.unscaledTime + 0.2f;
            Refresh();
        }
    }

    // ---------------------------------------------------------------- build

    private const float PanelWidth = 900f;
    /// <summary>
    /// Moves the panel 420 reference units right of the screen centre. Build and Layout both use
    /// it, so the panel keeps the same horizontal place when it resizes.
    /// </summary>
    private const float ShiftX = 420f;
    private const float TickCount = 15f;
    /// <summary>
    /// Fill images of the tick gauges, left to right. Refresh sets their fillAmount.
    /// </summary>
    private static UnityEngine.UI.Image[] ticks = new UnityEngine.UI.Image[0];
    /// <summary>
    /// Root objects of the materials rows, which Layout switches on and off together.
    /// </summary>
    private static readonly List<UnityEngine.GameObject> listParts = new();

    private static void Build()
    {
        // the game's own skin, found among the loaded objects:
        ObriNia.UiKit.Warn = text => Plugin.Log.LogWarning(text);
        // The warning hook is set before Discover runs, so any warning from the skin search goes
        // to the plugin log.
        ObriNia.UiKit.Discover();

        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, float>> items = DummyItems.All;
        // Three items per row, rounded up, with at least one row. For example, 7 items give (7 +
        // 2) / 3 = 3 rows.
        int rows = Mathf.Max(1, (items.Count + 2) / 3);
        // Open height is 382 units of top area, 50 per table row and 222 for the bottom area. With
        // 3 rows that is 754; closed it is 586.
        listHeightOpen = 382f + rows * 50f + 222f;
        listHeightClosed = 382f + 204f;

        root = new GameObject("TD_Window", typeof(RectTransform));
        root.layer = LayerMask.NameToLayer("UI");
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws this overlay canvas above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 900;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Offsets below are in units of a 2300 by 1294 reference screen, scaled halfway between
        // matching width and height.
        scaler.referenceResolution = new Vector2(2300f, 1294f);
        scaler.matchWidthOrHeight = 0.5f;
        root.AddComponent<GraphicRaycaster>();

        var anchorC = new Vector2(0.5f, 0.5f);
        var anchorTL = new Vector2(0f, 1f);
        var anchorTR = new Vector2(1f, 1f);
        var anchorBL = new Vector2(0f, 0f);
        var anchorBR = new Vector2(1f, 0f);

        // the panel - the game's own panel graphic when the skin was found:
        Image panel = UiKit.Box("panel", root.transform, anchorC, anchorC,
            new Vector2(-PanelWidth / 2f + ShiftX, -listHeightOpen / 2f), new Vector2(PanelWidth / 2f + ShiftX, listHeightOpen / 2f),
            new Color(0.25f, 0.17f, 0.1f, 0.97f));
        // The game's panel sprite, colour and material replace the flat brown only when UiKit
        // found the skin.
        if (UiKit.skin)
        {
            panel.sprite = UiKit.panelSprite;
            panel.type = UiKit.panelType;
            panel.color = UiKit.panelColor;
            panel.pixelsPerUnitMultiplier = UiKit.panelPpu;
            if (UiKit.panelMaterial != null) panel.material = UiKit.panelMaterial;
        }
        panelRt = panel.rectTransform;

        // the title in the game's Norsebold font, at a fixed size:
        Font titleFont = System.Linq.Enumerable.FirstOrDefault(
            Resources.FindObjectsOfTypeAll<Font>(), f => f != null && f.name == "Norsebold");
        if (titleFont != null)
        {
            var titleRect = UiKit.Rect("title", panel.transform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(40f, -80f), new Vector2(-40f, -20f));
            var titleText = titleRect.gameObject.AddComponent<Text>();
            titleText.font = titleFont;
            titleText.fontSize = 46;
            titleText.color = UiKit.titleColor;
            titleText.alignment = TextAnchor.MiddleCenter;
            titleText.raycastTarget = false;
            titleText.horizontalOverflow = HorizontalWrapMode.Overflow;
            titleText.verticalOverflow = VerticalWrapMode.Overflow;
            titleText.text = "Trader Dummy";
            var titleShadow = titleRect.gameObject.AddComponent<Outline>();
            titleShadow.effectColor = Color.black;
            titleShadow.effectDistance = new Vector2(2.5f, -2.5f);
        }
        else
        {
            UiKit.Label("title", panel.transform, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(40f, -80f), new Vector2(-40f, -20f), "TRADER DUMMY", 44f,
                UiKit.titleColor, TextAlignmentOptions.Center);
        }

        // a status line under the title:
        state = UiKit.Label("state", panel.transform, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(40f, -106f), new Vector2(-40f, -80f), "", 26f, UiKit.bodyColor, TextAlignmentOptions.Center);

        // the game's braid line, under the title:
        Sprite braid = UiKit.FindSprite("BraidLineHorisontalMedium");
        if (braid != null)
        {
            var braidImage = UiKit.Box("braid", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-400f, -134f), new Vector2(400f, -112f), new Color(1f, 1f, 1f, 0.55f));
            braidImage.sprite = braid;
            braidImage.raycastTarget = false;
        }

        // the ticks - a bordered slot each with its fill inside, all 15 of them:
        ticks = new UnityEngine.UI.Image[15];
        const float tl = 33f;
        const float tick = 56f;
        // Tick i takes colour i / 5, so ticks 0 to 4 are green, 5 to 9 amber and 10 to 14 red.
        Color[] tickColors = { Green, Amber, Red };
        for (int i = 0; i < 15; i++)
        {
            float x0 = tl + i * tick;
            Image mark = UiKit.Box("tick" + i, panel.transform, anchorTL, anchorTL,
                new Vector2(x0, -208f), new Vector2(x0 + 50f, -140f), Empty);
            Image fill = UiKit.Box("fill", mark.transform, Vector2.zero, Vector2.one,
                new Vector2(4f, 4f), new Vector2(-4f, -4f), tickColors[i / 5]);
            fill.sprite = UiKit.FlatSprite();
            // A vertical filled image lets a tick show a partly used share of its minutes, rising
            // from the bottom.
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            fill.fillOrigin = 0; // filled from the bottom
            fill.fillAmount = 0f;
            fill.raycastTarget = false;
            ticks[i] = fill;
        }

        // the clock under the bar, red when little time is left
        timer = UiKit.Label("timer", panel.transform, anchorTL, anchorTR,
            new Vector2(30f, -282f), new Vector2(-30f, -212f), "", 44f, Beige, TextAlignmentOptions.Center);

        // the slot on the left, brighter when hovered:
        Image slotBox = UiKit.Box("slot", panel.transform, anchorTL, anchorTL,
            new Vector2(30f, -364f), new Vector2(104f, -290f), Empty);
        var slotButton = slotBox.gameObject.AddComponent<Button>();
        slotButton.targetGraphic = slotBox;
        ColorBlock grabColors = slotButton.colors;
        // Highlight components above 1 brighten the box when the pointer is over it.
        grabColors.highlightedColor = new Color(1.4f, 1.3f, 1.2f, 1f);
        slotButton.colors = grabColors;
        slotButton.onClick.AddListener(() =>
        {
            UiKit.ClickSound();
            // Every click goes through SlotClicked, which decides between putting a held item in
            // and giving the slot back.
            SlotClicked();
        });
        slotIcon = UiKit.Box("icon", slotBox.transform, Vector2.zero, Vector2.one,
            new Vector2(5f, 5f), new Vector2(-5f, -5f), new Color(1f, 1f, 1f, 0f));
        slotIcon.raycastTarget = false;
        slotIcon.preserveAspect = true;
        slotCount = UiKit.Label("count", slotBox.transform, Vector2.zero, Vector2.one,
            new Vector2(4f, 2f), new Vector2(-6f, -2f), "", 28f, Beige, TextAlignmentOptions.BottomRight);

        // how much the slot's fuel is worth:
        slotInfo = UiKit.Label("slotinfo", panel.transform, anchorTL, anchorTR,
            new Vector2(470f, -364f), new Vector2(-30f, -290f), "", 24f, Beige,
            TextAlignmentOptions.Left);

        // Refresh enables this button only while the slot holds something.
        addButton = UiKit.MakeButton("add", panel.transform, anchorTL, anchorTL,
            new Vector2(118f, -355f), new Vector2(268f, -299f), "Add Fuel", Green, AddFuel, out _, 26f);
        UiKit.MakeButton("toggle", panel.transform, anchorTL, anchorTL,
            new Vector2(284f, -355f), new Vector2(454f, -299f), "Materials", Orange,
            () => { listOpen = !listOpen; Layout(); Refresh(); }, out _, 26f);

        // the materials table - one row per burnable, three columns, packed together
        for (int i = 0; i < items.Count; i++)
        {
            string prefab = items[i].Key;
            float minutes = items[i].Value;
            // Items are placed in rows of three. Item 4, for example, lands in column 1 and row 1,
            // at x = 320 and y = -432. Each row is 280 wide, leaving a 10 unit gap.
            int col = i % 3;
            int row = i / 3;
            float x = 30f + col * 290f;
            float y = -382f - row * 50f;
            Image rowBack = UiKit.Box("item" + i, panel.transform, anchorTL, anchorTL,
                new Vector2(x, y - 46f), new Vector2(x + 280f, y), RowBack);
            rowBack.raycastTarget = false;
            ItemDrop item = DummyItems.Item(prefab);
            Image icon = UiKit.Box("icon", rowBack.transform, Vector2.zero, Vector2.zero,
                new Vector2(6f, 3f), new Vector2(46f, 43f), Color.white);
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            // An unknown prefab gets a faint white placeholder icon, and its name falls back to
            // the prefab string.
            if (item != null) icon.sprite = item.m_itemData.GetIcon();
            else icon.color = new Color(1f, 1f, 1f, 0.1f);
            string displayName = item != null && Localization.instance != null
                ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
                : prefab;
            UiKit.Label("name", rowBack.transform, Vector2.zero, Vector2.one,
                new Vector2(52f, 0f), new Vector2(-82f, 0f), displayName, 22f, Beige,
                TextAlignmentOptions.Left);
            UiKit.Label("min", rowBack.transform, Vector2.zero, Vector2.one,
                new Vector2(200f, 0f), new Vector2(-6f, 0f), Mathf.Round(minutes * 10f) / 10f + " min", 22f,
                Orange, TextAlignmentOptions.Right);
            // Registered so that Layout can hide this row when the table is collapsed.
            listParts.Add(rowBack.gameObject);
        }

        // what is trained right now - the tool's icon, and next to it its name:
        trainLabel = UiKit.Label("trainlabel", panel.transform, anchorBL, anchorBL,
            new Vector2(30f, 150f), new Vector2(140f, 202f), "Trains:", 26f, Beige,
            TextAlignmentOptions.Left);
        trainIcon = UiKit.Box("trainicon", panel.transform, anchorBL, anchorBL,
            new Vector2(146f, 152f), new Vector2(198f, 200f), new Color(1f, 1f, 1f, 0f));
        trainIcon.raycastTarget = false;
        trainIcon.preserveAspect = true;
        weaponLine = UiKit.Label("weapon", panel.transform, anchorBL, anchorBR,
            new Vector2(208f, 150f), new Vector2(-30f, 202f), "", 26f, Beige,
            TextAlignmentOptions.Left);

        // the complaint - in place of the weapon line, only when something is wrong:
        warnLine = UiKit.Label("warn", panel.transform, anchorBL, anchorBR,
            new Vector2(30f, 150f), new Vector2(-30f, 202f), "", 26f, Orange,
            TextAlignmentOptions.Left);

        // Refresh fills this line with the skill level of the trained skill.
        noteLine = UiKit.Label("note", panel.transform, anchorBL, anchorBR,
            new Vector2(30f, 112f), new Vector2(-30f, 148f), "", 22f, Grey,
            TextAlignmentOptions.Left);

        // the bottom row of buttons:
        startButton = UiKit.MakeButton("start", panel.transform, anchorBL, anchorBL,
            new Vector2(30f, 40f), new Vector2(230f, 104f), "Start", Green, StartPressed, out TMP_Text startText, 30f);
        startLabel = startText;
        UiKit.MakeButton("stop", panel.transform, anchorBL, anchorBL,
            new Vector2(246f, 40f), new Vector2(396f, 104f), "Stop", Red,
            () => DummyTraining.Stop("Training stopped. The minutes that are left stay with you.", true), out _, 30f);
        UiKit.MakeButton("mode", panel.transform, anchorBL, anchorBL,
            new Vector2(412f, 40f), new Vector2(690f, 104f), "Mode: Attack", Orange, ModePressed,
            out TMP_Text modeText, 30f);
        modeLabel = modeText;
        UiKit.MakeButton("close", panel.transform, anchorBR, anchorBR,
            new Vector2(-186f, 40f), new Vector2(-30f, 104f), "Close", Beige, Close, out _, 30f);

        // After Open the table is closed, so this shrinks the panel to the closed height and hides
        // the rows.
        Layout();
    }

    private static float listHeightOpen;
    private static float listHeightClosed;

    /// <summary>Open = the full list, up to the bottom; closed = nothing but the buttons.</summary>
    private static void Layout()
    {
        if (panelRt == null) return;
        float h = listOpen ? listHeightOpen : listHeightClosed;
        // Must use the same width and ShiftX as Build, or the panel would jump sideways on
        // toggling.
        panelRt.offsetMin = new Vector2(-PanelWidth / 2f + ShiftX, -h / 2f);
        panelRt.offsetMax = new Vector2(PanelWidth / 2f + ShiftX, h / 2f);
        foreach (UnityEngine.GameObject part in listParts)
            if (part != null) part.SetActive(listOpen);
    }

    private static readonly Color Beige = new(0.98f, 0.95f, 0.9f);
    private static readonly Color Grey = new(0.65f, 0.62f, 0.58f);
    private static readonly Color Orange = new(1f, 0.63f, 0.235f);
    private static readonly Color Green = new(0.45f, 0.9f, 0.45f);
    /// <summary>
    /// Holds the same colour as Orange and is used for the middle group of ticks.
    /// </summary>
    private static readonly Color Amber = new(1f, 0.63f, 0.235f);
    private static readonly Color Red = new(0.96f, 0.36f, 0.28f);
    private static readonly Color Empty = new(0f, 0f, 0f, 0.5f);
    private static readonly Color RowBack = new(1f, 1f, 1f, 0.05f);

    // ------------------------------------------------------------- behaviour

    private static float Stored() =>
        DummyTraining.Active && ReferenceEquals(DummyTraining.Dummy, dummy)
            ? DummyTraining.Remaining
            : dummy != null ? dummy.Stored : 0f;

    /// <summary>
    /// Linear search of the burnable list; the first match wins. It returns 0 for an unknown or
    /// empty prefab name, and every caller treats 0 or less as "not accepted".
    /// </summary>
    private static float MinutesOf(string prefab)
    {
        foreach (System.Collections.Generic.KeyValuePair<string, float> pair in DummyItems.All)
            if (pair.Key == prefab) return pair.Value;
        return 0f;
    }

    /// <summary>Moves a clicked stack from the player's inventory into the slot.</summary>
    internal static bool TryMoveToSlot(ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        // Returns false only when the window is closed or there is no player or no item. A refused
        // item still returns true, after showing the message.
        if (!IsOpen || player == null || item == null) return false;
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (MinutesOf(prefab) <= 0f)
        {
            player.Message(MessageHud.MessageType.Center, "The dummy does not take this.");
            return true;
        }
        // A click moves the whole stack.
        Put(player.GetInventory(), item, item.m_stack);
        return true;
    }

    /// <summary>Takes <paramref name="amount"/> of <paramref name="held"/> into the dummy's slot.</summary>
    private static void Put(Inventory source, ItemDrop.ItemData held, int amount)
    {
        if (source == null || held == null) return;
        string prefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
        // The amount is kept between 1 and the held stack, so a larger drag amount cannot take
        // more than exists.
        amount = Mathf.Clamp(amount, 1, held.m_stack);
        // another kind already in the slot comes back to you first
        if (slotAmount > 0 && slotPrefab != prefab) GiveBack();
        // The slot changes only after the removal succeeded, so a failed removal leaves both sides
        // as they were.
        if (!source.RemoveItem(held, amount)) return;
        slotPrefab = prefab;
        slotAmount += amount;
        Refresh();
    }

    /// <summary>A held item goes into the slot; with nothing held, the slot's content goes back.</summary>
    private static void SlotClicked()
    {
        Player player = Player.m_localPlayer;
        InventoryGui inventoryGui = InventoryGui.instance;
        if (player == null || inventoryGui == null) return;
        // Reads the game's private drag state. A missing field counts the same as an empty hand.
        var held = DragItemField?.GetValue(inventoryGui) as ItemDrop.ItemData;
        if (held == null)
        {
            // An empty-handed click returns the whole slot.
            if (slotAmount > 0) { GiveBack(); Refresh(); }
            return;
        }
        string prefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
        if (MinutesOf(prefab) <= 0f)
        {
            player.Message(MessageHud.MessageType.Center, "The dummy does not take this.");
            return;
        }
        var source = DragInventoryField?.GetValue(inventoryGui) as Inventory;
        // the amount of the drag itself - usually a whole pile
        int amount = DragAmountField != null ? (int)DragAmountField.GetValue(inventoryGui) : held.m_stack;
        if (source == null) return;
        Put(source, held, amount);
        // let the game know the cursor is free again
        SetupDrag?.Invoke(inventoryGui, new object[] { null, null, 1 });
    }

    private static void GiveBack()
    {
        Player player = Player.m_localPlayer;
        // With nothing to return, or no player, the slot is only reset.
        if (slotAmount <= 0 || slotPrefab == "" || player == null)
        {
            slotAmount = 0;
            slotPrefab = "";
            return;
        }
        ItemDrop prefab = DummyItems.Item(slotPrefab);
        if (prefab != null)
        {
            int back = slotAmount;
            // When the inventory will not take the amount, one object is spawned one unit ahead of
            // and above the player, and its stack is set to the whole amount.
            if (!player.GetInventory().AddItem(prefab.gameObject, back))
            {
                GameObject dropped = Object.Instantiate(prefab.gameObject,
                    player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                ItemDrop drop = dropped.GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(back);
            }
        }
        // The slot always ends up empty after this call.
        slotAmount = 0;
        slotPrefab = "";
    }

    private static void AddFuel()
    {
        Player player = Player.m_localPlayer;
        if (player == null || dummy == null || slotAmount <= 0) return;
        if (dummy.BusyWithOther) { player.Message(MessageHud.MessageType.Center, "Somebody else is training on this dummy."); return; }
        float minutes = MinutesOf(slotPrefab);
        // The number of whole items that fit in the remaining capacity, with 0.001 allowed for
        // float error. For example, with Capacity 60, 50.5 minutes stored and 2 minutes per item:
        // (9.5 + 0.001) / 2 = 4.75, so 4 items fit. The divisor is positive because Put accepts
        // only items worth more than zero minutes.
        int fit = Mathf.Max(0, Mathf.FloorToInt((DummyItems.Capacity - Stored() + 0.001f) / minutes));
        // Whatever does not fit stays in the slot, and the message below reports it.
        int use = Mathf.Min(slotAmount, fit);
        if (use <= 0) { player.Message(MessageHud.MessageType.Center, "You cannot carry more minutes."); return; }
        float add = use * minutes;
        // When this dummy is training, minutes go through DummyTraining so the running clock sees
        // them. Otherwise they go into the dummy's own store.
        if (DummyTraining.Active && ReferenceEquals(DummyTraining.Dummy, dummy)) DummyTraining.Add(add);
        else dummy.SetStored(Stored() + add);
        slotAmount -= use;
        if (slotAmount <= 0) { slotAmount = 0; slotPrefab = ""; }
        player.Message(MessageHud.MessageType.TopLeft,
            "+" + (Mathf.Round(add * 10f) / 10f) + " min of fuel"
            + (slotAmount > 0
                ? " (" + slotAmount + " left in the slot: the dummy is full)"
                : ""));
        Refresh();
    }

    private static void StartPressed()
    {
        if (dummy == null) return;
        if (DummyTraining.Active && ReferenceEquals(DummyTraining.Dummy, dummy)) return; // already
        // A session on another dummy is stopped, with an empty message, before this one starts.
        if (DummyTraining.Active) DummyTraining.Stop("", false);
        if (DummyTraining.Start(dummy, blockMode))
        {
            // Only a successful start closes the panel, which gives back the slot, and then hides
            // the inventory.
            Close();
            InventoryGui inventoryGui = InventoryGui.instance;
            if (inventoryGui != null) inventoryGui.Hide();
        }
    }

    private static void ModePressed()
    {
        if (DummyTraining.Active && ReferenceEquals(DummyTraining.Dummy, dummy))
        {
            // During training the change goes through SetMode, and the panel follows only when
            // SetMode accepts it.
            if (DummyTraining.SetMode(!DummyTraining.BlockMode)) blockMode = DummyTraining.BlockMode;
            Refresh();
            return;
        }
        // Without a session here, only the panel's own choice flips. Start will use it.
        blockMode = !blockMode;
        Refresh();
    }

    private static void Refresh()
    {
        if (root == null || dummy == null) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // Counts as training only when the active session belongs to this dummy.
        bool training = DummyTraining.Active && ReferenceEquals(DummyTraining.Dummy, dummy);
        if (training) blockMode = DummyTraining.BlockMode;

        // the line of ticks - each one holds a fifth of a segment's minutes
        float stored = Stored();
        // Five ticks make one segment, and each tick fills by its share of the minutes. For
        // example, with SegmentMinutes 10 each tick is 2 minutes; 12.5 stored fills ticks 0 to 5
        // fully, tick 6 to (12.5 - 12) / 2 = 0.25, and leaves the rest empty.
        float perTick = DummyConfig.SegmentMinutes.Value / 5f;
        for (int i = 0; i < ticks.Length; i++)
            if (ticks[i] != null) ticks[i].fillAmount = Mathf.Clamp01((stored - i * perTick) / perTick);

        // Whole minutes and leftover seconds: 12.5 minutes shows as 12:30.
        int minutes = Mathf.FloorToInt(stored);
        int seconds = Mathf.FloorToInt((stored - minutes) * 60f);
        // how many players are training at the same clock right now
        int trainers = dummy.Trainers;
        timer.text = string.Format("{0}:{1:00}", minutes, seconds)
                     + (trainers > 1 ? "   x" + trainers + " (" + trainers + " players)" : "");
        // The clock turns red below five stored minutes.
        timer.color = stored < 5f
            ? Red
            : Beige;
        state.text = "";

        if (!loggedItem)
        {
            loggedItem = true;
            Plugin.Log.LogInfo("Training Dummy panel: trains "
                               + (DummyTraining.TrainedItem(player, blockMode) is { } dbg ? dbg.m_shared.m_name : "nothing")
                               + ", time " + stored + " min.");
        }

        // the slot
        ItemDrop slotItem = slotAmount > 0 ? DummyItems.Item(slotPrefab) : null;
        // The slot icon is hidden by zero alpha rather than by deactivation.
        slotIcon.sprite = slotItem != null ? slotItem.m_itemData.GetIcon() : null;
        slotIcon.color = slotItem != null ? Color.white : new Color(1f, 1f, 1f, 0f);
        // The count is shown only for more than one item.
        slotCount.text = slotAmount > 1 ? slotAmount.ToString() : "";
        if (slotAmount > 0 && slotItem != null)
        {
            float minutesPer = MinutesOf(slotPrefab);
            string slotName = Localization.instance != null
                ? Localization.instance.Localize(slotItem.m_itemData.m_shared.m_name) : slotPrefab;
            // For example, 3 items at 2.5 minutes each read "3 x name = 7.5 min".
            slotInfo.text = slotAmount + " x " + slotName + "  =  "
                            + Mathf.Round(slotAmount * minutesPer * 10f) / 10f + " min";
        }
        else slotInfo.text = "";
        if (addButton != null) addButton.interactable = slotAmount > 0;

        // what is trained - the currently held tool, or what the chosen mode wants:
        DummyTraining.Capabilities(player, out bool bareHands, out bool shieldInHand,
            out string heldName);
        ItemDrop.ItemData trained = DummyTraining.TrainedItem(player, blockMode);
        string trainedName = trained != null && Localization.instance != null
            ? Localization.instance.Localize(trained.m_shared.m_name) : heldName;
        // The tool fits when Block mode has a shield in hand, or when Attack mode has bareHands
        // true.
        bool tool = blockMode ? shieldInHand : bareHands;
        warnLine.text = tool
            ? ""
            : blockMode
                ? "You need a shield in your hand to train blocking."
                : "You stupid? What do you want to train with it?";
        // the weapon line with its label and icon shows only when the tool fits the mode:
        trainLabel.gameObject.SetActive(tool);
        weaponLine.gameObject.SetActive(tool);
        trainIcon.gameObject.SetActive(tool);
        weaponLine.text = trainedName;
        Skills.SkillType weaponSkill = DummyTraining.TrainedSkill(player, blockMode);
        // The skill line appears only when TrainedSkill returns a skill other than None. The level
        // is floored to a whole number.
        noteLine.text = weaponSkill != Skills.SkillType.None
            ? "Current skill level: " + DummyTraining.SkillName(weaponSkill) + " " + Mathf.FloorToInt(player.GetSkillLevel(weaponSkill))
            : "";
        Sprite trainedIcon = DummyTraining.TrainingIcon(player, blockMode);
        trainIcon.sprite = trainedIcon;
        trainIcon.color = trainedIcon != null ? Color.white : new Color(1f, 1f, 1f, 0f);

        // mode and start:
        modeLabel.text = blockMode
            ? "Mode: Block"
            : "Mode: Attack";
        startLabel.text = training
            ? "Training"
            : "Start";
        // Start stays disabled while this dummy is training, and its label reads "Training".
        if (startButton != null) startButton.interactable = !training;
    }

    // ------------------------------------------------- the grabbed stack

    private static readonly FieldInfo DragItemField =
        AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventoryField =
        AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly FieldInfo DragAmountField =
        AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly MethodInfo SetupDrag =
        AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) },
            null);

    /// <summary>
    /// Prefab name of the kind in the slot, or "" when it is empty. Open, GiveBack and AddFuel
    /// reset it together with slotAmount.
    /// </summary>
    private static string slotPrefab = "";
}
