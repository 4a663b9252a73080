using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Managers;
namespace ObriNia.Dungeons
{
    internal static partial class Scenery
    {
        /// <summary>
        /// Copies are instantiated under this inactive holder so none of their components wake up
        /// before the stripping in Piece is done.
        /// </summary>
        private static GameObject holder;
        private static Material stone;
        private static readonly HashSet<string> keepBehaviours = new HashSet<string> { "WaterVolume", "LightFlicker", "LightLod" };
        internal static bool RemoveJoints;

        /// <summary>
        /// Returns null when there is no scene or the prefab name is unknown, after logging a
        /// warning, so callers must handle null.
        /// </summary>
        internal static GameObject Piece(string prefab, Transform parent, Vector3 localPosition, Quaternion localRotation)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject source = scene != null ? scene.GetPrefab(prefab) : null;
            if (source == null)
            {
                Host.Log.LogWarning("IT dung scenery: no prefab " + prefab);
                return null;
            }
            if (holder == null)
            {
                holder = new GameObject("IT dung scenery holder");
                holder.SetActive(false);
                // The holder survives scene loads, so it is created once and reused by every later
                // Piece call.
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            // Passing false keeps the prefab's local transform values instead of its world
            // placement.
            GameObject copy = UnityEngine.Object.Instantiate(source, holder.transform, false);
            // Instantiate adds a clone suffix to the name; this restores the plain prefab name.
            copy.name = prefab;
            // DestroyImmediate is used here so the components are really gone before the copy is
            // reparented and can become active.
            foreach (var wear in copy.GetComponents<WearNTear>()) UnityEngine.Object.DestroyImmediate(wear);
            // Scenery is not a building piece and has no network object of its own.
            foreach (var p in copy.GetComponents<Piece>()) UnityEngine.Object.DestroyImmediate(p);
            foreach (var v in copy.GetComponents<ZNetView>()) UnityEngine.Object.DestroyImmediate(v);
            // Reparenting comes last, so the copy becomes active, if its new parent is, only after
            // it has been stripped.
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = localPosition;
            copy.transform.localRotation = localRotation;
            return copy;
        }

        // A crypt's own props are more than scenery: water, spawners, chests, pickables and runestones
        // need the game's network objects behind them, so they are stripped from the copy.
        private static void StripCryptJunk(GameObject go)
        {
            // Matches are gathered first and destroyed afterwards, outside the search loop.
            var drop = new List<GameObject>();
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            {
                // The root itself is never dropped, only its children.
                if (tr.gameObject == go) continue;
                string n = tr.name;
                // Name tests ignore case, except "wall", which must match exactly. A child is also
                // dropped if it carries water, runestone, container or pickable components.
                if (n.StartsWith("waterflow", StringComparison.OrdinalIgnoreCase) || n == "wall"
                    || n.StartsWith("mudpile", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("TreasureChest", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Pickable_", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Spawner_", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("WaterCube", StringComparison.OrdinalIgnoreCase)
                    || tr.GetComponent<WaterVolume>() != null
                    || n.IndexOf("Vegvisir", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("runestone", StringComparison.OrdinalIgnoreCase) >= 0 || tr.GetComponent<Vegvisir>() != null
                    || tr.GetComponent<Container>() != null || tr.GetComponent<PickableItem>() != null)
                    drop.Add(tr.gameObject);
            }
            // A child whose parent was dropped earlier is already destroyed with it and reads as
            // null here, so it is skipped.
            foreach (var g in drop) if (g != null) UnityEngine.Object.DestroyImmediate(g);
        }

        /// <summary>
        /// Returns null when Prop does. Colliders are removed from inactive children too, so the
        /// result never blocks movement.
        /// </summary>
        internal static GameObject Decor(string prefab, Transform parent, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            GameObject go = Prop(prefab, parent, localPosition, localRotation, localScale);
            if (go != null) foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            return go;
        }

        /// <summary>
        /// Effects are disabled and particles stopped and cleared, but nothing is destroyed, so
        /// they can still be turned back on.
        /// </summary>
        internal static void NoFx(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = false;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true)) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>
        /// Only a collider, with no renderer, so the box is invisible. Its size is set on the
        /// collider and the scale stays at one.
        /// </summary>
        internal static GameObject Body(string name, Transform parent, Vector3 localPosition, Vector3 size, string layer)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            int layerIndex = LayerMask.NameToLayer(layer);
            // An unknown layer name gives -1, and the object then keeps the default layer.
            if (layerIndex >= 0) go.layer = layerIndex;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            return go;
        }

        // The stone material of the game's own stone floor, found once.
        internal static Material Stone()
        {
            // The cache is only filled on success. If no material was found, null is returned and
            // the search runs again on the next call.
            if (stone != null) return stone;
            ZNetScene scene = ZNetScene.instance;
            GameObject floor = scene != null ? scene.GetPrefab("stone_floor_2x2") : null;
            if (floor != null)
            {
                foreach (var mr in floor.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material m = mr.sharedMaterial;
                    if (m == null) continue;
                    string name = m.name.ToLowerInvariant();
                    // The first renderer's material whose lowercase name contains "stone" but
                    // neither "worn" nor "snow" wins. With no match, Box keeps the primitive's
                    // default material.
                    if (name.Contains("stone") && !name.Contains("worn") && !name.Contains("snow")) { stone = m; break; }
                }
            }
            return stone;
        }

        // A plain cube with the stone look, on the given layer.
        internal static GameObject Box(string name, Transform parent, Vector3 localPosition, Vector3 size, string layer, bool solid = false)
        {
            // The primitive is a unit cube with a MeshRenderer and a BoxCollider, so the local
            // scale below is its size in metres.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = size;
            Material m = Stone();
            if (m != null) go.GetComponent<MeshRenderer>().sharedMaterial = m;
            Collider own = go.GetComponent<Collider>();
            // A non-solid box loses its collider through Destroy, which takes effect at the end of
            // the frame rather than at once.
            if (!solid && own != null) UnityEngine.Object.Destroy(own);
            int layerIndex = LayerMask.NameToLayer(layer);
            // As in Body, an unknown layer name leaves the default layer.
            if (layerIndex >= 0) go.layer = layerIndex;
            return go;
        }
    }
}
