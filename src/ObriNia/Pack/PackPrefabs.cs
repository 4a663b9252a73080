/*
 * Builds the pack-beast and cart prefabs from the game's own prefabs and makes them spawnable by
 * name. Register reads the scene's private name-hash table by reflection, copies each kind's donor
 * animal and then the game's cart under the given storage parent, and adds each copy to both that
 * table and the scene's prefab list. Any one prefab that fails is logged and skipped without
 * stopping the rest. The count of prefabs made is logged, and PackNet.Register runs last. Release
 * hands cleanup on to PackLook and PackCart.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ObriNia.Dungeons.Host;

namespace ObriNia.Pack
{
    // Once the game has all its prefabs:
    //  - each kind's donor animal is copied into a pack beast,
    //  - the game's cart is copied without its storage, its load visuals turned off,
    //  - the new prefabs are registered by name so they can be spawned anywhere.
    internal static class PackPrefabs
    {
        internal static void Register(ZNetScene scene, GameObject storage)
        {
            // The table is keyed by the stable hash of a prefab's name; Add writes into it so the
            // new prefabs resolve by name like the game's own.
            var named = (Dictionary<int, GameObject>)AccessTools
                .Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            GameObject source = scene.GetPrefab("Cart");
            // Only the cart storage's background sprite is used, for every bag panel; with no cart
            // or no Container it is null and the bags get no background.
            Container trunk = source != null ? source.GetComponentInChildren<Container>(true) : null;

            int made = 0;
            foreach (PackKind kind in PackKind.All)
            {
                // Each kind gets its own try, so a missing donor costs only that kind; with three
                // kinds and one donor missing, made ends at 3 counting the cart.
                try { Add(scene, named, Animal(scene, storage, kind, trunk != null ? trunk.m_bkg : null)); made++; }
                catch (Exception e) { Log.LogError("[juki] " + kind.Prefab + " was not made: " + e); }
            }
            try { Add(scene, named, Cart(storage, source)); made++; }
            catch (Exception e) { Log.LogError("[juki] the cart was not made: " + e); }

            Log.LogInfo("[juki] registered " + made + " prefabs.");
            PackNet.Register();
        }

        internal static void Release()
        {
            PackLook.Release();
            PackCart.Release();
        }

        private static void Add(ZNetScene scene, Dictionary<int, GameObject> named, GameObject prefab)
        {
            // The indexer replaces an entry with the same hash instead of throwing as
            // Dictionary.Add would.
            named[prefab.name.GetStableHashCode()] = prefab;
            scene.m_prefabs.Add(prefab);
        }

        // A copy of the donor animal: same ZNetView and ids, same body.
        private static GameObject Animal(ZNetScene scene, GameObject storage, PackKind kind, Sprite background)
        {
            GameObject donor = scene.GetPrefab(kind.Donor);
            if (donor == null)
                throw new InvalidOperationException("the game has no " + kind.Donor);
            // The copy is parented to storage with worldPositionStays false; the name is set at
            // once because Add hashes it and Unity's default copy name ends in "(Clone)".
            GameObject go = UnityEngine.Object.Instantiate(donor, storage.transform, false);
            go.name = kind.Prefab;

            Character ch = go.GetComponent<Character>();
            ch.m_health = kind.Health;

            // No breeding.
            var pregnancy = go.GetComponent<Procreation>();
            // DestroyImmediate removes the component from the template now; a deferred Destroy
            // would leave it on the prefab copied at spawn.
            if (pregnancy != null) UnityEngine.Object.DestroyImmediate(pregnancy);

            var tame = go.GetComponent<Tameable>();
            tame.m_startsTamed = true;
            tame.m_commandable = true;
            tame.m_saddleItem = null;
            tame.m_dropSaddleOnDeath = false;
            // A kind without a saddle has the donor's saddle cleared; a kind that needs one on a
            // donor lacking it throws, and Register skips that kind.
            if (!kind.Saddle)
                tame.m_saddle = null;
            else if (tame.m_saddle == null)
                throw new InvalidOperationException(kind.Donor + " has no saddle");

            // The bags, on a child object; wards don't lock them.
            var bags = new GameObject("td_juki_bags");
            bags.transform.SetParent(go.transform, false);
            Container eq = bags.AddComponent<Container>();
            eq.m_name = ch.m_name;
            eq.m_bkg = background;
            eq.m_width = kind.Width;
            eq.m_height = kind.Height;
            eq.m_privacy = Container.PrivacySetting.Public;
            eq.m_checkGuardStone = false;
            // Bags live on the animal's own ZDO instead of the `__child` of a Container prefab.
            eq.m_rootObjectOverride = go.GetComponent<ZNetView>();

            // PackBeast and PackLook both get the kind's key; PackBeast also holds the bag
            // Container made above.
            var beast = go.AddComponent<PackBeast>();
            beast.Variant = kind.Key;
            beast.Eq = eq;
            go.AddComponent<PackLook>().Variant = kind.Key;
            return go;
        }

        // The game's cart: keeps its body and wheels, loses its own storage.
        private static GameObject Cart(GameObject storage, GameObject source)
        {
            if (source == null)
                throw new InvalidOperationException("the game has no Cart");
            // The cart's fit numbers always come from the "wolf" data set, whatever kinds exist.
            PackData.CartFit fit = PackData.Load("wolf").Cart;
            GameObject go = UnityEngine.Object.Instantiate(source, storage.transform, false);
            go.name = "TD_Juki_Cart";

            // All Vagon settings are read into PackCart here, before Vagon is destroyed further
            // down.
            var vagon = go.GetComponent<Vagon>();
            var script = go.AddComponent<PackCart>();
            script.Anchor = fit.Anchor;
            script.Connected = fit.Connected;
            script.Extend = fit.Extend;
            script.Threshold = fit.Threshold;
            script.BaseMass = vagon.m_baseMass;
            script.WeightFactor = vagon.m_itemWeightMassFactor;
            script.Spring = vagon.m_spring;
            script.Damping = vagon.m_springDamping;
            // The load visuals start hidden; PackCart gets Vagon's thresholds for them.
            script.LoadShown = new GameObject[vagon.m_loadVis.Count];
            script.LoadFrom = new float[vagon.m_loadVis.Count];
            for (int i = 0; i < vagon.m_loadVis.Count; i++)
            {
                script.LoadShown[i] = vagon.m_loadVis[i].m_gameobject;
                script.LoadFrom[i] = vagon.m_loadVis[i].m_minPercentage;
                // Each hidden object keeps its Vagon minimum percentage in LoadFrom at the same
                // index.
                if (script.LoadShown[i] != null) script.LoadShown[i].SetActive(false);
            }
            script.WheelSounds = vagon.m_wheelLoops;
            script.Wheels = vagon.m_wheels;
            script.MinPitch = vagon.m_minPitch;
            script.MaxPitch = vagon.m_maxPitch;
            script.MaxPitchSpeed = vagon.m_maxPitchVel;
            script.MaxVolume = vagon.m_maxVol;
            script.MaxVolumeSpeed = vagon.m_maxVolVel;
            script.AudioSpeed = vagon.m_audioChangeSpeed;

            // The true argument also reaches inactive children, so no Container survives on the
            // copy.
            foreach (Container trunk in go.GetComponentsInChildren<Container>(true))
                UnityEngine.Object.DestroyImmediate(trunk);
            UnityEngine.Object.DestroyImmediate(vagon);

            // The game's build components and the rope go too.
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) UnityEngine.Object.DestroyImmediate(wear);
            var piece = go.GetComponent<Piece>();
            if (piece != null) UnityEngine.Object.DestroyImmediate(piece);
            var rope = go.GetComponent<LineRenderer>();
            if (rope != null) UnityEngine.Object.DestroyImmediate(rope);

            // Longer handles to reach the beast.
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true))
            {
                // Only children named exactly "handle" or "handle (1)" are stretched.
                bool handle = child.name == "handle" || child.name == "handle (1)";
                if (!handle) continue;
                Vector3 p = child.localPosition;
                // The position moves by half the added length; with Extend 0.8, z moves by 0.4
                // while z scale grows by 0.8.
                p.z += fit.Extend * 0.5f;
                child.localPosition = p;
                Vector3 s = child.localScale;
                s.z += fit.Extend;
                child.localScale = s;
            }
            // Applied last, this uniform scale also resizes the stretched handles.
            go.transform.localScale = Vector3.one * fit.Scale;
            return go;
        }
    }
}
