/*
 * Keeps a copy of the game's training dummy as the trader dummy prefab. On every ZNetScene Awake,
 * Register clones piece_TrainingDummy under an inactive storage object and makes it very hard to
 * kill. It then turns the copy into an unbuildable Misc piece with DummyUse added and hands it to
 * ObriNia.Prefabs.Replace. On scene destroy, Release discards the storage so the next Awake starts
 * afresh.
 */
using System;
using ObriNia.Dummy;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    internal static partial class DummyPrefab
    {
        internal const string Name = "TD_TraderDummy";
        internal const string Vanilla = "piece_TrainingDummy";
        internal const string DisplayName = "Trader Dummy";

        /// <summary>
        /// Parent of the copy; it is kept inactive so the copy's components are never awakened
        /// while it is stored.
        /// </summary>
        private static GameObject storage;
        private static Piece piece;

        internal static GameObject Prefab
        {
            get => storage != null ? storage.transform.Find(Name)?.gameObject : null;
        }

        internal static void Release()
        {
            if (storage != null)
            {
                UnityEngine.Object.Destroy(storage);
            }
            storage = null;
            piece = null;
        }

        internal static void Register(ZNetScene scene)
        {
            // Release comes first, so a repeated Awake never leaves two storage objects.
            Release();
            var source = scene.GetPrefab(Vanilla);
            if (source == null)
            {
                Plugin.Log.LogWarning("The game's piece_TrainingDummy was not found in this game version, no trader dummies.");
                return;
            }

            storage = new GameObject("ImmersiveTrader dummy storage");
            storage.SetActive(false);
            storage.transform.SetParent(scene.transform, false);
            var hammer = scene.GetPrefab("Hammer");
            var site = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (site != null)
            {
                // Drops empty slots and any earlier entry of this name from the hammer's build
                // list.
                site.m_pieces.RemoveAll(p => p == null || p.name == Name);
            }

            var go = UnityEngine.Object.Instantiate(source, storage.transform, false);
            go.name = Name;
            var character = go.GetComponent<Character>();
            if (character != null)
            {
                // A million health and no staggering, so hits neither kill nor stagger it during
                // training.
                character.m_health = 1000000f;
                character.m_regenAllHPTime = 5f;
                character.m_name = DisplayName;
                character.m_staggerWhenBlocked = false;
                character.m_staggerDamageFactor = 0f;
            }

            piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.m_name = DisplayName;
            piece.m_description = Tr.T("A trader's training dummy. Bring your own materials, press E and your "
                + "character trains on it by itself.");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_craftingStation = null;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_enabled = false;
            piece.m_canBeRemoved = true;
            go.AddComponent<DummyUse>();
            ObriNia.Prefabs.Replace(scene, go);
            Plugin.Log.LogDebug("Trader dummy registered (not buildable; 'it dummy place' for administrators).");
        }
    }

    // On the server and all clients.
    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class DummyRegisterPatch
    {
        static void Postfix(ZNetScene __instance)
        {
            // A failure is logged rather than thrown, so the scene's own Awake completes.
            try
            {
                DummyPrefab.Register(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Trader dummy registration failed: " + e);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class DummyUnregisterPatch
    {
        /// <summary>
        /// The storage is released before the scene itself is torn down.
        /// </summary>
        static void Prefix()
        {
            DummyPrefab.Release();
        }
    }
}
