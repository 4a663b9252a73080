/*
 * Removes natural vegetation near each camp on a repeating timer and when a sweep is requested.
 * Every enabled component registers in a shared static list, which the on-demand sweep walks.
 * Start runs a timed loop that sweeps whenever the object manager exists. Sweep gathers nearby
 * network objects into one shared buffer and removes natural objects that are not player-placed.
 * RemoveOrphanGuck then reads the same buffer before it is cleared, so the two must run in that
 * order. Each removal takes ownership, then destroys the live instance, or only the stored object
 * when none is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Keeps the clearing around a camp free of natural trees, bushes, stones
    /// and plants. Player-placed pieces are left untouched. Removal takes
    /// ownership of each object first, so it is replicated.
    /// </summary>
    public sealed class CampVegetationClearing : MonoBehaviour
    {
        /// <summary>
        /// Used only to name the camp in the debug log line.
        /// </summary>
        public string TraderId = string.Empty;
        /// <summary>
        /// Horizontal radius in metres. The main sweep reaches Radius + 3 (17 m by default), and
        /// the guck sack check reaches Radius + 20 (34 m).
        /// </summary>
        public float Radius = 14f;

        /// <summary>
        /// Registry shared by all camps. OnEnable and OnDisable keep it matching the enabled
        /// components, and SweepLoaded iterates it.
        /// </summary>
        private static readonly List<CampVegetationClearing> Active = new List<CampVegetationClearing>();
        /// <summary>
        /// Scratch buffer shared by every instance. Sweep fills it, RemoveOrphanGuck reads it, and
        /// Sweep clears it afterwards.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();

        private void OnEnable()
        {
            // The guard keeps a single entry per component when it is enabled more than once.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private IEnumerator Start()
        {
            // The first pass runs a few seconds in; the first twenty passes
            // come every three seconds, later ones every eight.
            yield return new WaitForSeconds(3f);
            for (int pass = 0; ; pass++)
            {
                // While the manager is missing, the pass is skipped but the loop keeps waiting, so
                // sweeping starts once the world is up.
                if (ZDOMan.instance != null)
                {
                    Sweep();
                }

                yield return new WaitForSeconds(pass < 20 ? 3f : 8f);
            }
        }

        /// <summary>
        /// Clears what can be cleared around every camp loaded here, on
        /// demand. Returns the report for the chat line.
        /// </summary>
        internal static string SweepLoaded()
        {
            // Only the server authority removes anything here; any other peer just gets the
            // message back.
            if (!MultiplayerNetwork.IsServerAuthority)
            {
                return "Vegetation is cleared by the server only.";
            }

            int cleared = 0;
            int camps = 0;
            // Iterates a snapshot, so a camp enabling or disabling during a sweep can't change the
            // list being walked. The null test catches destroyed components still listed.
            foreach (CampVegetationClearing camp in Active.ToArray())
            {
                if (camp == null)
                {
                    continue;
                }

                cleared += camp.Sweep();
                camps++;
            }

            // For example, two loaded camps with 5 and 0 removals report "5 ... around 2 loaded
            // camp(s)".
            return camps == 0
                ? "ImmersiveTrader: no camp is loaded here - walk to a camp (it goto <traderId>) and run it again."
                : $"ImmersiveTrader: {cleared} tree/bush/rock/plant object(s) cleared around {camps} loaded camp(s).";
        }

        // Returns how many it removed, for the on-demand sweep's report.
        private int Sweep()
        {
            ZDOMan zdos = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            // Returning 0 keeps the on-demand total correct when the world is not loaded.
            if (zdos == null || scene == null || ZoneSystem.instance == null)
            {
                return 0;
            }

            Vector3 centre = transform.position;
            Found.Clear();
            zdos.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 0, true), Found, null);

            // Compares squared horizontal distances, so no square root is taken and height is
            // ignored. With Radius 14 the limit is 17² = 289.
            float reach = (Radius + 3f) * (Radius + 3f);
            int cleared = 0;
            foreach (ZDO zdo in Found)
            {
                Vector3 position = zdo.GetPosition();
                float dx = position.x - centre.x;
                float dz = position.z - centre.z;
                if (dx * dx + dz * dz > reach)
                {
                    continue;
                }

                // Anything not natural, and anything player-placed, is kept.
                if (!IsNaturalVegetation(scene, zdo.GetPrefab()) || NativeObjects.PlayerPlaced(zdo))
                {
                    continue;
                }

                zdo.SetOwner(ZDOMan.GetSessionID());
                // A loaded object is destroyed through the scene so its GameObject goes too; an
                // unloaded one only has its stored record removed.
                ZNetView instance = scene.FindInstance(zdo);
                if (instance != null)
                {
                    scene.Destroy(instance.gameObject);
                }
                else
                {
                    zdos.DestroyZDO(zdo);
                }

                cleared++;
            }

            // Must run before Found is cleared, because it scans the same gathered objects.
            cleared += RemoveOrphanGuck(zdos, scene, centre);

            Found.Clear();
            if (cleared > 0)
            {
                Plugin.Log.LogDebug($"Camp {TraderId}: {cleared} tree/bush/rock/plant object(s) cleared within {Radius:0} m.");
            }

            return cleared;
        }

        // Within a wider radius, removes every guck sack that has no tree
        // standing within six metres of it.
        private int RemoveOrphanGuck(ZDOMan zdos, ZNetScene scene, Vector3 centre)
        {
            // Collects the positions of objects whose prefab has a TreeBase; these are the anchors
            // the sacks are checked against.
            List<Vector3> cauldrons = new List<Vector3>();
            List<ZDO> sacks = new List<ZDO>();
            // With Radius 14 this is 34² = 1156, a wider ring than the main sweep uses.
            float reach = (Radius + 20f) * (Radius + 20f);
            foreach (ZDO zdo in Found)
            {
                if (!zdo.IsValid())
                {
                    continue;
                }

                Vector3 position = zdo.GetPosition();
                float dx = position.x - centre.x;
                float dz = position.z - centre.z;
                if (dx * dx + dz * dz > reach)
                {
                    continue;
                }

                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null)
                {
                    continue;
                }

                // Sacks are recognised by a case-insensitive prefab-name prefix.
                if (prefab.name.StartsWith("GuckSack", StringComparison.OrdinalIgnoreCase))
                {
                    sacks.Add(zdo);
                }
                else if (prefab.GetComponent<TreeBase>() != null)
                {
                    cauldrons.Add(position);
                }
            }

            int removed = 0;
            foreach (ZDO sack in sacks)
            {
                Vector3 position = sack.GetPosition();
                bool anchored = false;
                foreach (Vector3 cauldron in cauldrons)
                {
                    float dx = cauldron.x - position.x;
                    float dz = cauldron.z - position.z;
                    // 36 is 6² m², so a sack stays if any anchor lies within 6 m horizontally.
                    // Only anchors inside the 34 m scan count.
                    if (dx * dx + dz * dz < 36f)
                    {
                        anchored = true;
                        break;
                    }
                }

                if (anchored)
                {
                    continue;
                }

                sack.SetOwner(ZDOMan.GetSessionID());
                ZNetView view = scene.FindInstance(sack);
                if (view != null)
                {
                    scene.Destroy(view.gameObject);
                }
                else
                {
                    zdos.DestroyZDO(sack);
                }

                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Passes true as the third argument to the shared natural-prefab test.
        /// </summary>
        private static bool IsNaturalVegetation(ZNetScene scene, int prefabHash)
        {
            return NativeObjects.IsNaturalPrefab(scene, prefabHash, true);
        }
    }
}
