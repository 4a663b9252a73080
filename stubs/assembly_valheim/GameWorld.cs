// Stand-in for what the game does when a world loads (assembly_valheim): brings up the net, the scene with its
// prefabs, the object database, the world systems, the GUI singletons and a local player. Called by host/ and tests.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static partial class GameWorld
{
    public static GameObject Root { get; private set; }

    public static Player Start(IEnumerable<GameObject> prefabs = null)
    {
        var list = (prefabs ?? VanillaPrefabs.Build()).Where(p => p != null).ToList();
        WorldGenerator.Initialize(ZNet.World ?? new World("StandInWorld", "standin"));
        Root = new GameObject("_NetScene");
        Root.SetActive(false);
        Root.AddComponent<ZNet>();
        var db = Root.AddComponent<ObjectDB>();
        db.m_items.AddRange(list.Where(p => p.GetComponent<ItemDrop>() != null));
        db.m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects());
        var scene = Root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(list.Where(p => p.GetComponent<ZNetView>() != null));
        scene.m_nonNetViewPrefabs.AddRange(list.Where(p => p.GetComponent<ZNetView>() == null));
        var zones = Root.AddComponent<ZoneSystem>();
        zones.m_zonePrefab = VanillaPrefabs.Zone();
        zones.m_zoneCtrlPrefab = list.Find(p => p.name == "_ZoneCtrl");
        Root.AddComponent<EnvMan>();
        Root.AddComponent<Game>();
        Root.AddComponent<Pathfinding>();
        Root.AddComponent<ClutterSystem>();
        Root.SetActive(true);
        Object.DontDestroyOnLoad(Root);
        var gui = new GameObject("_GameMain");
        gui.AddComponent<Hud>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<StoreGui>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<EnemyHud>();
        gui.AddComponent<DamageText>();
        gui.AddComponent<TextViewer>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
        Object.DontDestroyOnLoad(new GameObject("_GameCamera", typeof(GameCamera))); // the camera stands on its own
        Object.DontDestroyOnLoad(gui);
        Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
        ZNet.instance.LoadWorld();
        ZoneSystem.instance.SpawnZone(new Vector2s(0, 0), ZoneSystem.SpawnMode.Full, out _);
        var go = new GameObject("Player");
        go.SetActive(false);
        go.transform.position = new Vector3(5f, ZoneSystem.instance.GetGroundHeight(new Vector3(5f, 0f, 5f)), 5f);
        go.AddComponent<ZNetView>();
        GameBodies.Body(go);
        var player = go.AddComponent<Player>();
        go.AddComponent<VisEquipment>().m_isPlayer = true;
        VanillaPrefabs.LocalPlayerBody(go);
        go.AddComponent<PlayerController>();
        go.SetActive(true);
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    public static void RunCommand(string line) => Console.instance.TryRunCommand(line);

    // The game's settings window as the menu opens it: a tab row (TabHandler) with a page per tab and the OK button.
    private static T Widget<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public static Settings OpenSettings()
    {
        var root = new GameObject("Settings", typeof(RectTransform));
        root.SetActive(false);
        var row = new GameObject("Tabs", typeof(RectTransform));
        row.transform.SetParent(root.transform, false);
        var tabs = row.AddComponent<TabHandler>();
        foreach (string name in new[] { "Gameplay", "Controls", "Graphics", "Audio" })
        {
            var button = new GameObject(name, typeof(RectTransform)).AddComponent<Button>();
            button.transform.SetParent(row.transform, false);
            var label = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(button.transform, false);
            label.text = name;
            var page = new GameObject(name + "Page", typeof(RectTransform));
            page.transform.SetParent(root.transform, false);
            tabs.m_tabs.Add(new TabHandler.Tab { m_button = button, m_page = (RectTransform)page.transform, m_default = name == "Gameplay", m_onClick = new UnityEvent() });
        }
        // The gameplay page carries the sample widgets the game's pages are made of.
        var game = tabs.m_tabs[0].m_page.gameObject.AddComponent<Valheim.SettingsGui.GameplaySettings>();
        game.m_toggleRun = Widget<Toggle>("Run", game.transform);
        game.m_autoBackups = Widget<Slider>("Backups", game.transform);
        Widget<TextMeshProUGUI>("Label", game.m_autoBackups.transform);
        game.m_resetTutorial = Widget<Button>("ResetTutorial", game.transform);
        game.m_language = Widget<TextMeshProUGUI>("Language", game.transform);
        var settings = root.AddComponent<Settings>();
        settings.m_okButton = Widget<Button>("Ok", root.transform);
        settings.m_backButton = Widget<Button>("Back", root.transform);
        root.SetActive(true);
        return settings;
    }
}
