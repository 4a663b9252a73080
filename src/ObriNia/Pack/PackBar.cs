/*
 * Builds a row of command slots on its own canvas under the HUD and keeps it in step with the
 * player's active pack item. Make must run first; it creates the slots in a fixed order (Return,
 * Call, Stop, Bags, Mount) and leaves the bar hidden. Tick, run each frame, decides whether the
 * bar shows, dims slots whose action cannot happen now, keeps tooltips current, lays the shown
 * slots out left to right and places the bar above the hotbar. A press reaches Do, which re-checks
 * conditions and then sends a request through PackNet, opens the beast's bags, or uses its saddle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObriNia.Pack
{
    /// <summary>
    /// The packbeast command bar: five drawn buttons over the player's hotbar.
    /// Mount is shown only for kinds with a saddle and swaps between mount and
    /// unmount. A right click on any button does the same job as a left click.
    /// </summary>
    internal sealed class PackBar
    {
        /// <summary>
        /// With all five slots the bar is 5 × 40 + 4 × 4 = 216 units wide; without Mount it is 172.
        /// </summary>
        private const float Side = 40.0f;
        private const float Gap = 4.0f;
        private const float Picture = 34.0f;
        // How far above the hotbar row the bar sits.
        private const float Lift = 56.0f;

        /// <summary>
        /// Per-button state: the Icon's alpha shows whether the action is available, and Tip stays
        /// null until a tooltip prefab is found.
        /// </summary>
        private sealed class Slot
        {
            internal PackAction Action;
            internal GameObject Root;
            internal Image Icon;
            internal UITooltip Tip;
        }

        /// <summary>
        /// Insertion order from Make is also the left-to-right layout order in Tick.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();

        private GameObject root;
        private RectTransform rect;
        private Sprite mount;
        private Sprite unmount;

        internal static PackBar Make(Hud hud)
        {
            PackBar bar = new PackBar();
            // The own Canvas with overrideSorting and order 650 draws the bar above HUD canvases
            // sorted lower; the GraphicRaycaster lets its buttons take clicks.
            bar.root = new GameObject("td_juki_bar", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(Image));
            bar.root.transform.SetParent(hud.m_rootObject.transform, false);
            bar.rect = (RectTransform)bar.root.transform;
            // A lower-left pivot lets Place set the position straight from the hotbar's left and
            // top edges.
            bar.rect.pivot = new Vector2(0.0f, 0.0f);
            Canvas canvas = bar.root.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 650;
            Image shade = bar.root.GetComponent<Image>();
            shade.color = Color.clear;
            shade.raycastTarget = false;

            // Both sprites are kept so Tick can swap the Mount slot's icon as the player gets on
            // or off.
            bar.mount = PackItems.Picture("juki_bar_mount");
            bar.unmount = PackItems.Picture("juki_bar_unmount");
            bar.Add(PackAction.Return, PackItems.Picture("juki_bar_return"));
            bar.Add(PackAction.Call, PackItems.Picture("juki_bar_call"));
            bar.Add(PackAction.Stop, PackItems.Picture("juki_bar_stop"));
            bar.Add(PackAction.Bags, PackItems.Picture("juki_bar_eq"));
            bar.Add(PackAction.Mount, bar.mount);
            // Starts hidden; Tick shows it only when there is an active pack item.
            bar.root.SetActive(false);
            return bar;
        }

        /// <summary>Borrows the hotbar's own slot texture, so a command slot
        /// stamps from the same mould as every other, and falls back to a
        /// translucent black square if the hotbar prefab cannot be found.</summary>
        private static void Dress(Image slot)
        {
            HotkeyBar hotbar = Hud.instance != null
                ? Hud.instance.m_rootObject.GetComponentInChildren<HotkeyBar>(true)
                : null;
            Image mold = hotbar != null && hotbar.m_elementPrefab != null
                ? hotbar.m_elementPrefab.GetComponent<Image>()
                : null;

            // A nearly transparent mould would give invisible slots, so it falls back below alpha
            // 0.1.
            if (mold != null && mold.color.a > 0.1f)
            {
                slot.sprite = mold.sprite;
                slot.type = mold.type;
                slot.material = mold.material;
                slot.color = mold.color;
                slot.pixelsPerUnitMultiplier = mold.pixelsPerUnitMultiplier;
            }
            else
            {
                slot.color = new Color(0.0f, 0.0f, 0.0f, 0.45f);
            }
        }

        private void Add(PackAction action, Sprite picture)
        {
            Slot slot = new Slot();
            slot.Action = action;
            slot.Root = new GameObject(action.ToString(), typeof(RectTransform), typeof(Image), typeof(Button));
            slot.Root.transform.SetParent(root.transform, false);

            RectTransform panel = (RectTransform)slot.Root.transform;
            // Left-middle anchor and pivot make anchoredPosition.x in Tick the slot's left-edge
            // offset from the bar.
            panel.anchorMin = new Vector2(0.0f, 0.5f);
            panel.anchorMax = new Vector2(0.0f, 0.5f);
            panel.pivot = new Vector2(0.0f, 0.5f);
            panel.sizeDelta = new Vector2(Side, Side);
            Dress(slot.Root.GetComponent<Image>());

            GameObject icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(slot.Root.transform, false);
            ((RectTransform)icon.transform).sizeDelta = new Vector2(Picture, Picture);
            slot.Icon = icon.GetComponent<Image>();
            slot.Icon.sprite = picture;
            slot.Icon.raycastTarget = false;

            Button button = slot.Root.GetComponent<Button>();
            // Making the icon the target graphic lets hover and press tints act on the picture
            // rather than the slot background.
            button.targetGraphic = slot.Icon;
            Navigation nav = button.navigation;
            // Navigation is off so keyboard or gamepad focus never moves onto these buttons.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            PackAction fired = action;
            button.onClick.AddListener(delegate { if (Player.m_localPlayer != null) PackBar.Do(Player.m_localPlayer, fired); });

            PackRightClick hint = slot.Root.AddComponent<PackRightClick>();
            hint.Action = action;

            slots.Add(slot);
        }

        /// <summary>
        /// One corner buffer shared by every call to Place, refilled by each GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Gives each slot a tooltip naming its action, cloned from the
        /// tooltip prefab of the inventory grid's element, and waits until
        /// that prefab can be found.
        /// </summary>
        private static void Hint(Slot slot, bool riding)
        {
            // Until the inventory grid's tooltip prefab can be found this returns early, so the
            // next Tick retries.
            if (slot.Tip == null)
            {
                InventoryGui inventory = InventoryGui.instance;
                GameObject lattice = inventory != null && inventory.m_playerGrid != null
                    ? inventory.m_playerGrid.m_elementPrefab
                    : null;
                UITooltip found = lattice != null ? lattice.GetComponentInChildren<UITooltip>(true) : null;
                if (found == null || found.m_tooltipPrefab == null)
                {
                    return;
                }
                slot.Tip = slot.Root.AddComponent<UITooltip>();
                slot.Tip.m_tooltipPrefab = found.m_tooltipPrefab;
            }
            // Mount's wording depends on riding, so its topic can change while the other four stay
            // fixed.
            string topic = slot.Action == PackAction.Return ? "$td_juki_return"
                         : slot.Action == PackAction.Call ? "$td_juki_follow"
                         : slot.Action == PackAction.Stop ? "$td_juki_stop"
                         : slot.Action == PackAction.Bags ? "$td_juki_equipment"
                         : riding ? "$td_juki_unmount" : "$td_juki_mount";
            // Set is only called when the topic differs, e.g. once on mounting and once on
            // dismounting.
            if (slot.Tip.m_topic != topic)
            {
                slot.Tip.Set(topic, "", null);
            }
        }

        internal void Tick(Player player)
        {
            if (root == null)
            {
                return;
            }
            ItemDrop.ItemData backItem = PackItem.Active(player);
            // No active item, a dead player, an open menu or an open map all hide the whole bar.
            bool show = backItem != null && !player.IsDead() && !Menu.IsVisible() && !Minimap.IsOpen();
            if (root.activeSelf != show)
            {
                root.SetActive(show);
            }
            if (!show)
            {
                return;
            }
            PackKind kind = PackKind.Of(backItem);
            PackBeast beast = PackBeast.Find(PackItem.Out(backItem));
            bool startled = beast != null && beast.Panicking;
            bool astride = player.IsRiding();
            bool hurt = beast != null && beast.Wounded;
            bool walking = beast != null && beast.Leaving;
            // With no beast found the distance is MaxValue, so both seen and notHeld come out
            // false.
            float reach = beast != null ? beast.DistanceTo(player.transform.position) : float.MaxValue;
            bool seen = reach <= 2.0f;
            bool notHeld = reach <= kind.Reach;
            float x = 0.0f;
            foreach (Slot slot in slots)
            {
                // Mount is hidden for kinds without a saddle and skipped in layout, so no gap is
                // left.
                bool shown = slot.Action != PackAction.Mount || kind.Saddle;
                if (slot.Root.activeSelf != shown)
                {
                    slot.Root.SetActive(shown);
                }
                if (!shown)
                {
                    continue;
                }
                bool lit = true;
                switch (slot.Action)
                {
                case PackAction.Return:
                    // Return also needs a found beast to be unridden and carry no cargo; a beast
                    // that cannot be found leaves it lit if the player is not riding.
                    lit = !startled && !hurt && !walking && !astride && ((beast == null || (!beast.Ridden && beast.Cargo == 0)));
                    break;
                case PackAction.Call:
                case PackAction.Stop:
                    lit = !startled && !walking;
                    break;
                case PackAction.Bags:
                    lit = notHeld;
                    break;
                case PackAction.Mount:
                    slot.Icon.sprite = astride ? unmount : mount;
                    // && binds tighter than ||: lit while riding, or when within 2 units and not
                    // startled.
                    lit = astride || seen && !startled;
                    break;
                }
                // Dimming only signals; a dim slot still fires Do, which makes its own checks.
                slot.Icon.color = new Color(1.0f, 1.0f, 1.0f, lit ? 0.9f : 0.3f);
                Hint(slot, astride);
                ((RectTransform)slot.Root.transform).anchoredPosition = new Vector2(x, 0.0f);
                // Each shown slot advances x by 44, so after four slots x is 176 and the width set
                // below is 172.
                x += Side + Gap;
            }
            rect.sizeDelta = new Vector2(x - Gap, Side);
            Place();
        }

        /// <summary>
        /// Centres the bar over the hotbar's measured footprint rather than
        /// half a guessed screen, so a change of resolution cannot push it
        /// off to one side.
        /// </summary>
        private void Place()
        {
            // m_gpRoot's children are measured as the hotbar footprint.
            RectTransform grid = Hud.instance.m_gpRoot;
            if (grid == null)
            {
                return;
            }
            float left = float.MaxValue;
            float up = float.MinValue;
            // The union of world corners of every sized child, inactive ones included, gives the
            // leftmost x and topmost y; zero-sized rects are skipped so they cannot pull the edge.
            foreach (RectTransform part in grid.GetComponentsInChildren<RectTransform>(true))
            {
                if (part.rect.width <= 0.0f || part.rect.height <= 0.0f)
                {
                    continue;
                }
                part.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    left = Mathf.Min(left, corner.x);
                    up = Mathf.Max(up, corner.y);
                }
            }
            // When no child had a size, the grid's own position stands in.
            if (left == float.MaxValue)
            {
                left = grid.position.x;
                up = grid.position.y;
            }
            // Lift is scaled by lossyScale.y so the gap stays 56 canvas units whatever the canvas
            // scale.
            rect.position = new Vector3(left, up + Lift * rect.lossyScale.y, grid.position.z);
        }

        /// <summary>
        /// Shared by left and right clicks; the active item and beast are looked up again here
        /// rather than taken from the last Tick.
        /// </summary>
        internal static void Do(Player player, PackAction action)
        {
            ItemDrop.ItemData item = PackItem.Active(player);
            if (item == null)
            {
                return;
            }
            // Find can return null, e.g. for a beast not currently present; Call and Stop still
            // send their requests then.
            long id = PackItem.Out(item);
            PackBeast beast = PackBeast.Find(id);
            switch (action)
            {
            case PackAction.Return:
                // A wounded beast ignores Return without any message.
                if (beast != null && beast.Wounded)
                {
                    return;
                }
                // Riding, by the player or on the beast, blocks Return with a message to dismount
                // first.
                if (player.IsRiding() || (beast != null && beast.Ridden))
                {
                    Say(player, "$td_juki_dismount");
                    return;
                }
                PackNet.Ask(id, "return");
                break;
            case PackAction.Call:
                PackNet.Ask(id, "call");
                break;
            case PackAction.Stop:
                PackNet.Ask(id, "stop");
                break;
            case PackAction.Bags:
                if (beast == null)
                {
                    // The message carries the kind's Reach as the distance to get within.
                    Say(player, PackText.T("$td_juki_closer", PackKind.Of(item).Reach));
                    return;
                }
                // The inventory is closed before the beast's bags open, and again below before the
                // saddle is used.
                if (InventoryGui.IsVisible())
                {
                    InventoryGui.instance.Hide();
                }
                beast.Open(player);
                break;
            case PackAction.Mount:
                if (player.IsRiding())
                {
                    // Dismount through the game's own teardown.
                    player.StopDoodadControl();
                    break;
                }
                // Same 2-unit limit as the Mount slot's lit state in Tick.
                if (beast == null || beast.Kind == null || !beast.Kind.Saddle || beast.DistanceTo(player.transform.position) > 2.0f)
                {
                    Say(player, PackText.T("$td_juki_closer", 2.0f));
                    return;
                }
                if (beast.Panicking)
                {
                    Say(player, "$td_juki_panic");
                    return;
                }
                // Only an active Sadle in the beast's children counts.
                Sadle saddle = beast.GetComponentInChildren<Sadle>(false);
                if (saddle == null)
                {
                    ObriNia.Dungeons.Host.Log.LogWarning("[juki] no saddle on " + beast.name);
                    return;
                }
                if (InventoryGui.IsVisible())
                {
                    InventoryGui.instance.Hide();
                }
                saddle.Interact(player, false, false);
                break;
            }
        }

        private static void Say(Player player, string text)
        {
            player.Message(MessageHud.MessageType.Center, text, 0, null);
        }
    }

    /// <summary>Maps a right click on a slot to the same action as left-click.</summary>
    internal sealed class PackRightClick : MonoBehaviour, IPointerClickHandler
    {
        internal PackAction Action;

        /// <summary>
        /// Only the right button is handled here; the left click reaches Do through the Button's
        /// onClick.
        /// </summary>
        public void OnPointerClick(PointerEventData click)
        {
            if (click.button == PointerEventData.InputButton.Right && Player.m_localPlayer != null)
            {
                PackBar.Do(Player.m_localPlayer, Action);
            }
        }
    }
}
