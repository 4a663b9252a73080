/*
 * Wires the quest system into the plugin and runs it each frame. Init binds config, adds
 * QuestRunner and SeaEncounterRunner to the plugin's GameObject, and hooks item, creature and
 * translation setup to Jotunn's vanilla-prefabs event. ItBridge listens for trader panel requests:
 * it settles owed payments, hands in a deliverable objective if there is one, and otherwise opens
 * the quest board. QuestRunner closes windows and watches keys every frame, and every quarter
 * second it advances active quests and points the HUD, map, compass and ground rings at the newest
 * tracked quest. A Harmony postfix blanks the crosshair hover name while a quest window is open.
 */
using System;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Quests.Wyrm;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ImmersiveTrader.Quests;

internal static class QuestModule
{
    // Wyrm creatures register once vanilla prefabs exist.
    private static void RegisterWyrm()
    {
        // Unsubscribing first means later raises of the event do not register the creatures a
        // second time.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= RegisterWyrm;
        // Messages passed to this callback are written to the plugin log as errors.
        WyrmCreatures.Register(message => Plugin.Log.LogError(message));
    }

    internal static void Init(ImmersiveTrader.Plugin plugin)
    {
        // Binding comes first so the config entries exist before the runner components start
        // reading them, such as Plugin.Instance.QuestLogKey in QuestRunner.
        Plugin.Instance.BindConfig(plugin.Config);
        QuestHud.Bind(plugin.Config);
        QuestGroundRing.Bind(plugin.Config);
        QuestCompass.Bind(plugin.Config);
        // Both runners live on the plugin's GameObject, so QuestRunner.OnDestroy runs with it and
        // closes the window and removes the map marker.
        plugin.gameObject.AddComponent<QuestRunner>();
        plugin.gameObject.AddComponent<SeaEncounterRunner>();
        // Quest items: registered once vanilla items exist.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += QuestItems.Register;
        QuestFind.Init();

        ItBridge.Connect();
        CaravanSceneHost.Register();
        QuestBossNet.Init();
        QuestAreaNet.Init();
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += RegisterWyrm;

        // Multicast handlers run in subscription order, so translation runs after
        // QuestItems.Register and RegisterWyrm when the event is raised.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += QuestCatalog.Translate;
    }
}

// IT bridge lifecycle and bridge-driven completion state.
internal static class ItBridge
{
    /// <summary>
    /// Unscaled time before which AskForCamps does nothing, so pausing or slowing the game does not
    /// change the throttle.
    /// </summary>
    private static float nextAsk;

    internal static void Connect()
    {
        TraderQuestApi.QuestPanelRequested += OnRequested;
    }

    // Pull status only when a trader interaction needs it.
    internal static void AskForCamps()
    {
        if (Time.unscaledTime < nextAsk)
        {
            return;
        }
        // The next time is set before the request, so a failing request also waits 8 seconds: a
        // call at 100.0 sets 108.0, a call at 105.0 returns early, and a call at 108.0 asks again.
        nextAsk = Time.unscaledTime + 8f;
        try
        {
            MultiplayerNetwork.RequestTraderLocations();
        }
        catch (Exception)
        {
            // Locations stay unknown.
        }
    }

    /// <summary>
    /// The result and the out value come straight from TraderQuestApi.TryGetTraderPosition through
    /// Lookup.
    /// </summary>
    internal static bool TryTraderPosition(string id, out Vector3 position)
    {
        position = default;
        return Lookup(id, out position);
    }

    private static bool Lookup(string id, out Vector3 position)
    {
        return TraderQuestApi.TryGetTraderPosition(id, out position);
    }

    /// <summary>
    /// Falls back in order: QuestReader, then the rune-style TextViewer, then a center message when
    /// neither can show the text.
    /// </summary>
    private static void ShowDialogue(string who, string text)
    {
        var player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        // Null or empty text skips the reader and the inventory and only posts a center message,
        // with null turned into an empty string.
        if (string.IsNullOrEmpty(text))
        {
            player.Message(MessageHud.MessageType.Center, text ?? "");
            return;
        }
        // The inventory is hidden before any reader opens so the two do not share the screen.
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        if (QuestReader.Show(who, text))
        {
            return;
        }
        if (TextViewer.instance == null)
        {
            player.Message(MessageHud.MessageType.Center, text);
            return;
        }
        TextViewer.instance.ShowText(TextViewer.Style.Rune, who, text, false);
    }

    // Delivers or turns in a quest without opening the board.
    internal static void FinishWithoutTalk(string traderId, string traderName)
    {
        // A non-null result from TryDeliver counts as a delivery; its quickLine is shown and no
        // turn-in is tried.
        if (QuestObjectives.TryDeliver(traderId, out var quickLine) != null)
        {
            ShowDialogue(traderName, quickLine);
            return;
        }
        // Only the first quest of this trader that TurnIn accepts is completed on each call.
        foreach (var q in QuestCatalog.All)
        {
            if (q.TraderId == traderId && QuestObjectives.TurnIn(q))
            {
                var o = QuestProgress.Var(q, "outcome");
                // When the quest's "outcome" variable matches a key in CompleteVariants, that text
                // is shown; an unset outcome or one without an entry falls back to CompleteText.
                ShowDialogue(traderName, o != null && q.CompleteVariants.TryGetValue(o, out var t) ? t : q.CompleteText);
                return;
            }
        }
    }

    // Pays what is owed, then delivers or opens the board.
    private static void OnRequested(TraderQuestContext c)
    {
        // Refusals is sampled before PayOwed so a change during payment can be noticed; ShowNoRoom
        // runs only then, and never when a delivery returned early.
        var before = QuestProgress.Refusals;
        QuestProgress.PayOwed(c.Trader.Id);
        if (QuestObjectives.TryDeliver(c.Trader.Id, out var quickLine) != null)
        {
            ShowDialogue(c.Trader.Name, quickLine);
            return;
        }
        QuestWindow.Open(c.Trader.Id, c.Trader.Name, c.Transform);
        if (QuestProgress.Refusals != before)
        {
            QuestWindow.ShowNoRoom();
        }

        // After the board opens, the first quest of this trader with LostSaid set, non-empty
        // LostText and a missing carried item shows that text in the reader over the board.
        foreach (var q in QuestCatalog.All)
        {
            if (q.TraderId == c.Trader.Id && q.LostSaid && !string.IsNullOrEmpty(q.LostText) && QuestObjectives.CarriedMissing(q))
            {
                QuestReader.Show(c.Trader.Name, q.LostText);
                return;
            }
        }
    }
}

// Ticks objective progress and draws the circle of the quest being pursued.
internal sealed class QuestRunner : MonoBehaviour
{
    /// <summary>
    /// The window closes once its anchor is farther than 8 units; the check compares squared
    /// lengths against 64 to skip a square root.
    /// </summary>
    private const float CloseDistance = 8f;
    /// <summary>
    /// Game time of the next quarter-second Tick; Time.time is scaled, so it stops advancing while
    /// the time scale is zero.
    /// </summary>
    private float nextTick;
    private LineRenderer ring;
    /// <summary>
    /// ringQuest, ringStep and ringBuilt cache the last ring build so the same quest and step are
    /// rebuilt at most every 2 seconds.
    /// </summary>
    private int ringStep = -1;
    private QuestDef ringQuest;
    private float ringBuilt;
    /// <summary>
    /// Makes QuestFind.Resume run once per local player; Tick clears it whenever no player exists,
    /// so the next player resumes again.
    /// </summary>
    private bool resumed;

    private void LateUpdate()
    {
        // Runs after every Update of the frame, as the late half of TraderDock.Tick.
        TraderDock.Late();
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        QuestKey.Watch();

        // Reader keys over quest windows.
        var readerEscape = QuestReader.IsOpen && Input.GetKeyDown(KeyCode.Escape);
        // The reader also closes when there is no player or the player is dead.
        if (QuestReader.IsOpen && (readerEscape || !player || player.IsDead()))
        {
            QuestReader.Hide();
        }

        // readerEscape keeps one Escape press from closing both the reader and the window beneath
        // it; with the anchor 9 units away, 81 > 64 closes the window.
        if (QuestWindow.IsOpen && !readerEscape &&
            (!player || player.IsDead() || Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)
             || (QuestWindow.Anchor && (QuestWindow.Anchor.position - player.transform.position).sqrMagnitude > CloseDistance * CloseDistance)))
        {
            QuestWindow.Close();
        }
        // These calls run every frame, ahead of the quarter-second throttle below.
        QuestWindow.Tick();
        TraderDock.Tick();
        QuestLogButton.Ensure();
        QuestLogKeyTick(player);
        SenealTabs.Ensure();

        if (Time.time < nextTick)
        {
            return;
        }
        nextTick = Time.time + 0.25f;
        Tick(player);
    }

    // Whether a text field holds the cursor.
    private static bool Typing()
    {
        // Chat, console, text input and menu come first, then the focused UI object.
        if ((bool)Chat.instance && Chat.instance.HasFocus())
        {
            return true;
        }
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible())
        {
            return true;
        }
        var current = EventSystem.current;
        var focused = current ? current.currentSelectedGameObject : null;
        if (focused)
        {
            // Matching the type name's ending catches any component named like InputField without
            // referencing its type.
            foreach (var component in focused.GetComponents<Component>())
            {
                if (component && component.GetType().Name.EndsWith("InputField"))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // Quest log shortcut, configurable. Esc and TAB close the log through the close watch.
    private static void QuestLogKeyTick(Player player)
    {
        var entry = Plugin.Instance.QuestLogKey;
        // A missing entry or KeyCode.None turns the shortcut off, as do headless mode and a dead
        // or absent player.
        if (entry == null || entry.Value == KeyCode.None || !player || player.IsDead() || Jotunn.Managers.GUIManager.IsHeadless())
        {
            return;
        }
        // The key is ignored while typing so the letter does not toggle the log.
        if (!Input.GetKeyDown(entry.Value) || Typing())
        {
            return;
        }
        // The same key toggles: pressing it with the window open closes it.
        if (QuestWindow.IsOpen)
        {
            QuestWindow.Close();
            return;
        }
        if (InventoryGui.instance && InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        QuestWindow.OpenLog();
    }

    private void Tick(Player player)
    {
        if (!player)
        {
            resumed = false;
        }
        if (player)
        {
            QuestProgress.MigrateLegacy();
        }
        if (player && !resumed)
        {
            resumed = true;
            QuestFind.Resume();
        }
        if (player)
        {
            QuestFind.Retry();
        }
        if (player)
        {
            QuestBossTrophies.Mark(player);
        }
        if (player && !Jotunn.Managers.GUIManager.IsHeadless())
        {
            QuestSites.Maintain(player);
            QuestItemPurge.Tick(player);
        }
        // Without a player, or in headless mode, every marker is cleared and SeaContracts gets
        // null before returning.
        if (!player || Jotunn.Managers.GUIManager.IsHeadless())
        {
            QuestHud.Hide();
            SetRing(null, -1);
            QuestMap.Set(null, 0f);
            QuestCompass.Point(null, 0f);
            QuestGroundRing.Focus(null, 0f);
            SeaContracts.Tick(null);
            return;
        }

        // Sea contracts tick on their own clock, apart from progress.
        try { SeaContracts.Tick(player); } catch (Exception error) { Plugin.Instance.LoggerGarden("Sea contracts: " + error); }
        try { CooldownResets.Tick(player); } catch (Exception error) { Plugin.Instance.LoggerGarden("Cooldown resets: " + error); }

        // Advance every active quest first.
        var progressed = false;
        foreach (var q in QuestCatalog.All)
        {
            if (QuestProgress.GetState(q) != QuestState.Active)
            {
                continue;
            }
            var step = QuestProgress.Step(q);
            // A step outside the objective list is skipped rather than indexed.
            if (step < 0 || step >= q.Objectives.Count)
            {
                continue;
            }
            QuestObjectives.Tick(player, q, step);
            // Progress counts when the step moved or the quest left Active; however many quests
            // progress, one sound plays per tick.
            if (QuestProgress.Step(q) != step || QuestProgress.GetState(q) != QuestState.Active)
            {
                progressed = true;
            }
        }
        if (progressed)
        {
            QuestUiSound();
        }

        // Only quests still on an objective belong on the HUD, newest pinned highest.
        var active = QuestProgress.TrackedList()
            .Where(t => QuestProgress.Step(t) < t.Objectives.Count).ToList();

        // HUD hides behind full-screen windows, where it would only cover them.
        var suppress = !(Jotunn.Managers.GUIManager.CustomGUIFront != null)
                       || InventoryGui.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible()
                       || TextInput.IsVisible() || QuestWindow.IsOpen
                       || (Minimap.instance && Minimap.IsOpen());

        // The circle and compass settle on the newest active quest.
        if (active.Count == 0)
        {
            SetRing(null, -1);
            QuestMap.Set(null, 0f);
            QuestCompass.Point(null, 0f);
            QuestGroundRing.Focus(null, 0f);
            // With nothing tracked, the HUD still shows when QuestHud.Anything reports content for
            // the player.
            if (suppress || !QuestHud.Anything(player))
            {
                QuestHud.Hide();
                return;
            }
            QuestHud.Show(active, player.transform.position);
            return;
        }
        // The last tracked quest is the newest; the filter above kept only quests whose step is
        // below their objective count.
        var latest = active[active.Count - 1];
        var activeStep = QuestProgress.Step(latest);
        var objective = latest.Objectives[activeStep];

        // A zone circles and marks on the map.
        var circleRadius = QuestObjectives.CircleRadius(latest, activeStep);
        // Inside an interior the circle is dropped unless it is the quest's target dungeon.
        var circle = QuestObjectives.HasCircle(objective) && !(player.InInterior() && !QuestObjectives.InTargetDungeon(player, latest))
            ? QuestProgress.CircleCenter(latest, activeStep) : null;
        // QuestMap.Widen adjusts the map radius only when a circle exists; otherwise the plain
        // radius is passed.
        QuestMap.Set(circle, circle.HasValue ? QuestMap.Widen(circleRadius, circle.Value, player.transform.position) : circleRadius);

        // Outdoors the compass points to the circle once the player has left it.
        var inside = circle.HasValue && !player.InInterior();
        // With a radius of 40, standing 55 units away horizontally releases the compass toward the
        // circle; at 30 it points nowhere.
        var released = inside && QuestObjectives.Flat(circle.Value, player.transform.position) > circleRadius;
        // Guided objectives and PlaceAtRoots objectives both read QuestProgress.Zone, only
        // outdoors and without a circle; zone takes precedence below.
        var zone = circle.HasValue || !QuestObjectives.Guided(objective) || player.InInterior()
            ? null : QuestProgress.Zone(latest, activeStep);
        var roots = circle.HasValue || objective.Kind != ObjectiveKind.PlaceAtRoots || player.InInterior()
            ? null : QuestProgress.Zone(latest, activeStep);
        if (zone.HasValue)
        {
            // The compass is hidden inside the dome at the zone.
            QuestCompass.Point(suppress || QuestObjectives.InDomeAt(zone.Value, player.transform.position) ? null : zone, 0f);
        }
        else if (roots.HasValue)
        {
            // The compass points at the roots only outside objective.Radius.
            QuestCompass.Point(suppress || !(QuestObjectives.Flat(roots.Value, player.transform.position) > objective.Radius)
                ? null : roots, objective.Radius);
        }
        else
        {
            QuestCompass.Point(released && !suppress ? circle : null, circleRadius);
        }

        // The bait quest rings its first circle; elsewhere the zone circle is ringed.
        if (latest.Id == "rudy_03_bait" && objective.Kind == ObjectiveKind.PlaceBait && !player.InInterior())
        {
            QuestGroundRing.Focus(QuestProgress.CircleCenter(latest, 0), QuestObjectives.CircleRadius(latest, 0));
        }
        else
        {
            // Otherwise the ground ring shows only while outdoors with a circle, and only if the
            // objective is ringed.
            QuestGroundRing.Focus(inside && QuestObjectives.Ringed(latest, activeStep) ? circle : null, circleRadius);
        }

        if (suppress)
        {
            QuestHud.Hide();
        }
        else
        {
            QuestHud.Show(active, player.transform.position);
        }
        SetRing(latest, activeStep);
    }

    // Standard UI tick played when quest objectives progress.
    internal static void QuestUiSound()
    {
        // One mouse-over sound is spawned at the camera; without ZNetScene, the prefab or a camera
        // nothing plays.
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_gui_mouse_over") : null;
        if (prefab && Utils.GetMainCamera())
        {
            UnityEngine.Object.Instantiate(prefab, Utils.GetMainCamera().transform.position, Quaternion.identity);
        }
    }

    // The marked circle's edge has to read on the open ground too.
    private void SetRing(QuestDef q, int step)
    {
        // Only Gather objectives get this LineRenderer ring, centered on the quest's zone for that
        // step.
        var center = q != null && q.Objectives[step].Kind == ObjectiveKind.Gather
            ? QuestProgress.Zone(q, step) : null;
        if (!center.HasValue)
        {
            if (ring)
            {
                ring.gameObject.SetActive(false);
            }
            ringQuest = null;
            return;
        }
        // The ring is built lazily; if neither shader is found it stays unbuilt and creation is
        // tried again on the next call.
        if (!ring)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                return;
            }
            var obj = new GameObject("IT_QuestRing");
            obj.transform.SetParent(transform, false);
            ring = obj.AddComponent<LineRenderer>();
            ring.loop = true;
            ring.useWorldSpace = true;
            ring.positionCount = 64;
            ring.widthMultiplier = 0.5f;
            ring.material = new Material(shader);
            ring.startColor = ring.endColor = new Color(1f, 0.82f, 0.25f, 0.9f);
        }
        ring.gameObject.SetActive(true);
        // The ring is active again before this check, so a cached ring still shows while its
        // points are left unchanged.
        if (ringQuest == q && ringStep == step && Time.time - ringBuilt < 2f)
        {
            return;
        }
        ringQuest = q;
        ringStep = step;
        ringBuilt = Time.time;

        // The circle sits a little above the ground.
        var radius = q.Objectives[step].Radius;
        for (var i = 0; i < 64; i++)
        {
            // Sixty-four points split the full turn evenly; point 16 has angle π/2, giving offset
            // (0, 0, radius) from the center.
            var angle = i * Mathf.PI * 2f / 64f;
            var point = center.Value + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // Each point follows the terrain height plus 0.6, falling back to the center's height
            // without a ZoneSystem.
            point.y = (ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(point) : center.Value.y) + 0.6f;
            ring.SetPosition(i, point);
        }
    }

    private void OnDestroy()
    {
        // Closing here keeps the window from staying open after its runner is gone.
        if (QuestWindow.IsOpen)
        {
            QuestWindow.Close();
        }
        QuestMap.Remove();
    }
}

// The crosshair hover line never shows while a quest window holds the screen.
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class HideHoverWhileQuestWindow
{
    private static void Postfix(Hud __instance)
    {
        // Runs after each Hud.UpdateCrosshair call, overwriting the hover name it just set.
        if (QuestWindow.IsOpen && (bool)__instance.m_hoverName)
        {
            ((TMPro.TMP_Text)__instance.m_hoverName).text = "";
        }
    }
}
