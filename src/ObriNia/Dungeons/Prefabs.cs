/*
 * Builds the mod's network prefabs at run time under one inactive holder object parented to the
 * ZNetScene, and enters each one by name hash into the scene's named-prefab table and its prefab
 * list. Register always calls Release first, which has the other registries release their objects
 * and then destroys the old holder, so a second Register replaces the earlier set instead of
 * adding to it. Simple one-component prefabs go through Make. The larger groups each sit in their
 * own try/catch, so a failing group logs an error and the rest still register. Storage exposes the
 * holder so those groups can parent their objects under it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
namespace ObriNia.Dungeons
{
    internal static class Prefabs
    {
        internal const string ChamberName = "itdung_chamber";
        internal const string FloodName = "itdung_flood";
        internal const string FallsAName = "itdung_falls_a";
        internal const string FallsBName = "itdung_falls_b";
        internal const string DungeonName = "itdung_dungeon";
        /// <summary>
        /// Because the holder is inactive, every template under it is inactive in the hierarchy, so
        /// the templates' own Awake and Update do not run; only spawned copies come alive.
        /// </summary>
        private static GameObject storage;
        internal static GameObject Storage { get { return storage; } }

        /// <summary>
        /// Other registries are released before the holder is destroyed. Nulling the field lets the
        /// next Register start clean.
        /// </summary>
        internal static void Release()
        {
            Items.ReleaseCog();
            RigKit.Release();
            Vfx.Release();
            if (storage != null) Object.Destroy(storage);
            storage = null;
        }

        internal static void Register(ZNetScene scene)
        {
            Release();
            storage = new GameObject("IT dung storage");
            storage.SetActive(false);
            // Parenting to the scene's transform means the holder and all its templates are
            // destroyed along with the scene object.
            storage.transform.SetParent(scene.transform, false);
            // Reached by reflection. Make writes straight into this table so the new prefabs
            // resolve by name like the game's own.
            var dict = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            Make(scene, dict, ChamberName, go => go.AddComponent<Chamber>());
            // The two falls variants differ only in fill speed and in whether the water drains
            // when the player leaves. B keeps its water, and Chamber.Build gives it a lever
            // because of that.
            Make(scene, dict, FallsAName, go => { var c = go.AddComponent<Chamber>(); c.Falls = true; c.Speed = 0.25f; c.DrainOnLeave = true; });
            Make(scene, dict, FallsBName, go => { var c = go.AddComponent<Chamber>(); c.Falls = true; c.Speed = 0.5f; c.DrainOnLeave = false; });
            Make(scene, dict, FloodName, go => go.AddComponent<FloodVolume>());
            Make(scene, dict, DungeonName, go => go.AddComponent<Dungeon>());
            Make(scene, dict, "itdung_room", go => go.AddComponent<TemplateRoom>());
            // Each lambda gets its own copy of the kind through kk, so every marker prefab keeps
            // the kind it was made for.
            foreach (string k in Marker.Kinds) { string kk = k; Make(scene, dict, Marker.PrefabName(kk), go => go.AddComponent<Marker>().Kind = kk); }
            // These are referenced by prefab, so they have to exist before a world is generated.
            Host.Log.LogInfo("IT dung registered its prefabs (" + (6 + Marker.Kinds.Length) + ").");
            try { Items.RegisterCog(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung crypt cogwheel failed: " + ex); }
            try { Items.RegisterChest(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung crypt chest failed: " + ex); }
            try { Items.RegisterWarden(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung crypt warden failed: " + ex); }
            try { Items.RegisterMire(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung swamp Colossus failed: " + ex); }
            // These two are made with persistent set to false and no initial-scale sync, unlike
            // the defaults the other Make calls use.
            Make(scene, dict, BogObelisk.PrefabName, go => go.AddComponent<BogObelisk>(), false, false);
            Make(scene, dict, BogZone.PrefabName, go => go.AddComponent<BogZone>(), false, false);
            try { Vfx.Register(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung effects failed: " + ex); }
            try { Items.RegisterBrothers(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung brothers failed: " + ex); }
            try { Items.RegisterWraith(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung Mire Wraith failed: " + ex); }
            try { Trophies.Register(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung trophies failed: " + ex); }
            try { Creatures.RegisterAll(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung creatures failed: " + ex); }
            try { Trophies.AddDrops(scene); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung trophy drops failed: " + ex); }
            try { Draugmar.Register(scene, storage); }
            catch (System.Exception ex) { Host.Log.LogError("IT dung Draugmar (second version) failed: " + ex); }
        }

        /// <summary>
        /// Needs storage to exist, so it runs only inside Register after the holder is created. The
        /// ZNetView is configured before the add callback runs, so components added there already
        /// find a view on the object.
        /// </summary>
        private static void Make(ZNetScene scene, Dictionary<int, GameObject> dict, string name, System.Action<GameObject> add, bool syncScale = false, bool persistent = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(storage.transform, false);
            var view = go.AddComponent<ZNetView>();
            view.m_persistent = persistent;
            view.m_distant = false;
            view.m_syncInitialScale = syncScale;
            add(go);
            // The key must be the name's stable hash. A later Make with the same name overwrites
            // the earlier entry.
            dict[name.GetStableHashCode()] = go;
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
        }
    }
}
