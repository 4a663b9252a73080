// Stand-in for Jotunn.Managers (Jotunn.dll): prefab, item, piece, network, zone, render and synchronization managers.
// They hold what the mod registers and put it into the game stand-in (ZNetScene, ObjectDB, piece tables) when the game
// comes up; Main's Harmony hooks on the game's methods call the Register* steps and raise the events.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Each manager keeps what the mod adds and turns away invalid or same-named prefabs, items,
    /// recipes, status effects and pieces with a warning, then copies them into ZNetScene, ObjectDB
    /// and the piece tables when its Register step runs. Items and pieces enter PrefabManager's
    /// list first, so they reach ZNetScene through it. Prefabs, items, recipes and status effects
    /// added after that step go straight into the live scene or database; pieces do not.
    /// </summary>
    public class PrefabManager
    {
        static PrefabManager() { Main.Init(); }
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;
        private static bool vanillaRaised;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        // The inactive holder of clones, so that their components do not wake up.
        internal GameObject PrefabContainer
        {
            get
            {
                if (container) return container;
                container = new GameObject("Prefabs");
                container.transform.SetParent(Main.RootObject.transform, false);
                container.SetActive(false);
                return container;
            }
        }

        public bool AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab == null || !customPrefab.IsValid()) { Main.Log.LogWarning($"Prefab {customPrefab} is not valid"); return false; }
            if (Prefabs.ContainsKey(customPrefab.Prefab.name)) { Main.Log.LogWarning($"Prefab {customPrefab} already added"); return false; }
            Prefabs.Add(customPrefab.Prefab.name, customPrefab);
            if (ZNetScene.instance) RegisterToZNetScene(customPrefab.Prefab);
            return true;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom) && custom.Prefab) return custom.Prefab;
            var scene = ZNetScene.instance;
            if (scene)
            {
                if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var named) && named) return named;
                var listed = scene.m_prefabs?.FirstOrDefault(p => p && p.name == name) ?? scene.m_nonNetViewPrefabs?.FirstOrDefault(p => p && p.name == name);
                if (listed) return listed;
            }
            var db = ObjectDB.instance;
            if (db && db.m_items != null)
            {
                var item = db.m_items.FirstOrDefault(p => p && p.name == name);
                if (item) return item;
            }
            return Cache.GetPrefab<GameObject>(name);
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView) prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (!original) { Main.Log.LogWarning($"Could not clone {baseName} as {name}: not found"); return null; }
            return CreateClonedPrefab(name, original);
        }
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) throw new ArgumentNullException(nameof(prefab));
            var clone = UnityEngine.Object.Instantiate(prefab, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        public void RemovePrefab(string name) => Prefabs.Remove(name);

        public void RegisterToZNetScene(GameObject gameObject)
        {
            var scene = ZNetScene.instance;
            if (!scene || !gameObject) return;
            int hash = gameObject.name.GetStableHashCode();
            if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.ContainsKey(hash)) return;
            if (!scene.m_prefabs.Contains(gameObject)) scene.m_prefabs.Add(gameObject);
            if (scene.m_namedPrefabs != null) scene.m_namedPrefabs[hash] = gameObject;
        }

        internal static void RaiseVanillaPrefabsAvailable()
        {
            if (vanillaRaised) return;
            vanillaRaised = true;
            Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        // Before ZNetScene.Awake indexes its list: every registered prefab joins it.
        internal void RegisterAllToZNetScene(ZNetScene scene)
        {
            foreach (var custom in Prefabs.Values.ToList())
                if (custom.Prefab && !scene.m_prefabs.Contains(custom.Prefab)) scene.m_prefabs.Add(custom.Prefab);
        }

        internal void AfterZNetSceneAwake(ZNetScene scene)
        {
            foreach (var custom in Prefabs.Values.ToList()) RegisterToZNetScene(custom.Prefab);
            Main.SafeInvoke(OnPrefabsRegistered, nameof(OnPrefabsRegistered));
        }

        public static class Cache
        {
            // A loaded object of that type and name: root game objects are preferred.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // No cache is kept here, unlike Jotunn's Cache, which keeps a lookup by type and
                // name: each call searches every loaded object again.
                var found = Resources.FindObjectsOfTypeAll<T>().Where(o => o && o.name == name).ToList();
                if (typeof(T) == typeof(GameObject))
                    return found.FirstOrDefault(o => !(o as GameObject).transform.parent) ?? found.FirstOrDefault();
                return found.FirstOrDefault();
            }
        }
    }

    public class ItemManager
    {
        static ItemManager() { Main.Init(); }
        private static ItemManager instance;
        public static ItemManager Instance => instance ??= new ItemManager();

        public static event Action OnItemsRegistered;
        public static event Action OnItemsRegisteredFejd;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();
        private ObjectDB registeredDb;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid()) { Main.Log.LogWarning($"Item {customItem} is not valid"); return false; }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) { Main.Log.LogWarning($"Item {customItem} already added"); return false; }
            if (!PrefabManager.Instance.Prefabs.ContainsKey(customItem.ItemPrefab.name) && !PrefabManager.Instance.AddPrefab(customItem.ItemPrefab)) return false;
            Items.Add(customItem);
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            if (registeredDb && registeredDb == ObjectDB.instance) RegisterItemInObjectDB(registeredDb, customItem.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string itemName) => Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == itemName);

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || !customRecipe.IsValid()) { Main.Log.LogWarning($"Recipe {customRecipe} is not valid"); return false; }
            if (Recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name)) { Main.Log.LogWarning($"Recipe {customRecipe} already added"); return false; }
            Recipes.Add(customRecipe);
            if (registeredDb && registeredDb == ObjectDB.instance) RegisterRecipe(registeredDb, customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid()) { Main.Log.LogWarning($"Status effect {customStatusEffect} is not valid"); return false; }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name)) { Main.Log.LogWarning($"Status effect {customStatusEffect} already added"); return false; }
            StatusEffects.Add(customStatusEffect);
            if (registeredDb && registeredDb == ObjectDB.instance) RegisterStatusEffect(registeredDb, customStatusEffect.StatusEffect);
            return true;
        }

        public void RegisterItemInObjectDB(GameObject prefab)
        {
            if (ObjectDB.instance) RegisterItemInObjectDB(ObjectDB.instance, prefab);
        }

        private static void RegisterItemInObjectDB(ObjectDB db, GameObject prefab)
        {
            if (!prefab || db.m_items.Any(i => i && i.name == prefab.name)) return;
            db.m_items.Add(prefab);
            db.UpdateRegisters();
        }

        private static void RegisterStatusEffect(ObjectDB db, StatusEffect effect)
        {
            if (effect == null || db.m_StatusEffects.Any(s => s && s.name == effect.name)) return;
            db.m_StatusEffects.Add(effect);
        }

        private static void RegisterRecipe(ObjectDB db, CustomRecipe custom)
        {
            custom.RecipeConfig?.GetRecipe(custom.Recipe);
            db.m_recipes.RemoveAll(r => r && r != custom.Recipe && r.name == custom.Recipe.name);
            if (!db.m_recipes.Contains(custom.Recipe)) db.m_recipes.Add(custom.Recipe);
        }

        // At the main menu's copy of the database (ObjectDB.CopyOtherDB): items and status effects.
        internal void RegisterFejd(ObjectDB db)
        {
            foreach (var item in Items) RegisterItemInObjectDB(db, item.ItemPrefab);
            foreach (var effect in StatusEffects) RegisterStatusEffect(db, effect.StatusEffect);
            Main.SafeInvoke(OnItemsRegisteredFejd, nameof(OnItemsRegisteredFejd));
        }

        // At the world's database (ObjectDB.Awake): items, status effects and recipes.
        internal void Register(ObjectDB db)
        {
            foreach (var item in Items) { if (!db.m_items.Any(i => i && i.name == item.ItemPrefab.name)) db.m_items.Add(item.ItemPrefab); }
            foreach (var effect in StatusEffects) RegisterStatusEffect(db, effect.StatusEffect);
            db.UpdateRegisters();
            foreach (var recipe in Recipes) RegisterRecipe(db, recipe);
            registeredDb = db;
            Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
        }
    }

    public class PieceManager
    {
        static PieceManager() { Main.Init(); }
        private static PieceManager instance;
        public static PieceManager Instance => instance ??= new PieceManager();

        public static event Action OnPiecesRegistered;
        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid()) { Main.Log.LogWarning($"Piece {customPiece} is not valid"); return false; }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) { Main.Log.LogWarning($"Piece {customPiece} already added"); return false; }
            if (!PrefabManager.Instance.Prefabs.ContainsKey(customPiece.PiecePrefab.name) && !PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab)) return false;
            Pieces.Add(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => Pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == pieceName);

        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string internalName = Stations.Table(name);
            var tables = new List<PieceTable>();
            var db = ObjectDB.instance;
            if (db && db.m_items != null)
                foreach (var item in db.m_items)
                {
                    var table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if (table) tables.Add(table);
                }
            tables.AddRange(Resources.FindObjectsOfTypeAll<PieceTable>());
            return tables.FirstOrDefault(t => t && (t.name == internalName || t.name == name));
        }

        // At the world's database (ObjectDB.Awake): configs are applied and the pieces put on their tables.
        internal void Register()
        {
            foreach (var custom in Pieces)
            {
                try
                {
                    custom.Config?.Resolve(custom.PiecePrefab);
                    if (string.IsNullOrEmpty(custom.PieceTable)) continue;
                    var table = GetPieceTable(custom.PieceTable);
                    if (table == null) { Main.Log.LogWarning($"Piece table {custom.PieceTable} for {custom} was not found"); continue; }
                    if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
                }
                catch (Exception e) { Main.Log.LogWarning($"Piece {custom} could not be registered: {e.Message}"); }
            }
            Main.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }
    }

    public class NetworkManager
    {
        static NetworkManager() { Main.Init(); }
        private static NetworkManager instance;
        public static NetworkManager Instance => instance ??= new NetworkManager();
        internal readonly List<CustomRPC> Rpcs = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            if (Rpcs.Any(r => r.Name == name)) throw new ArgumentException($"RPC {name} is already added");
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            Rpcs.Add(rpc);
            rpc.Register();
            return rpc;
        }

        internal void RegisterAll() { foreach (var rpc in Rpcs) rpc.Register(); }
    }

    public class ZoneManager
    {
        private static ZoneManager instance;
        public static ZoneManager Instance => instance ??= new ZoneManager();

        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
            => ZoneSystem.instance?.m_locations?.FirstOrDefault(l => l != null && l.m_prefabName == name);
    }

    public class RenderManager
    {
        private static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        // Nothing is drawn here: the icon is a blank sprite named after the object.
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var sprite = GUIManager.BlankSprite();
            if (target) sprite.name = target.name;
            return sprite;
        }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager instance;
        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();
        private readonly Dictionary<ConfigEntryBase, object> cached = new Dictionary<ConfigEntryBase, object>();

        // This machine is both server and client: the local player is the server's administrator.
        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.IsServer();

        // Keeps the values of every loaded plug-in's settings, so a later sync can tell what changed.
        private void CacheConfigurationValues()
        {
            cached.Clear();
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info?.Instance != null)
                    foreach (var pair in info.Instance.Config) cached[pair.Value] = pair.Value.BoxedValue;
        }

        // Server and clients share one config in-process: changed values are only logged.
        private void SynchronizeChangedConfig()
        {
            foreach (var pair in cached.ToList())
                if (!Equals(pair.Key.BoxedValue, pair.Value)) Main.Log.LogDebug($"Config {pair.Key.Definition} changed to {pair.Key.GetSerializedValue()}");
            CacheConfigurationValues();
        }
    }
}
