/*
 * Lists shipwreck prefabs, swaps the ice materials on frozen ships, and makes wreck pieces ride
 * the water surface. Pool filters the name arrays against the running ZNetScene, and Thaw copies
 * the hull and sail materials off the VikingShip prefab. Float and the WearNTear Awake postfix
 * both attach a WreckBob. WreckBob measures the wreck once in Start and fixes a draft there. After
 * that, each LateUpdate puts the wreck at the water level plus that draft and tilts it toward the
 * local slope.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // Sunken ships that are real 3D models - the buildable shipwreck
    // pieces, used wherever a named one fits.
    internal static class SeaWrecks
    {
        internal static readonly string[] Real =
        {
            "shipwreck_karve_bottomboards", "shipwreck_karve_bow",
            "shipwreck_karve_dragonhead", "shipwreck_karve_stern",
            "shipwreck_karve_sternpost", "shipwreck_vikingship_front",
            "shipwreck_vikingship_frontpiece", "shipwreck_vikingship_mast1",
            "shipwreck_vikingship_rear",
        };

        internal static readonly string[] Whole =
        {
            "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04",
        };

        internal static readonly string[] DeepNorth =
        {
            "frozenship", "frozenship02", "frozenship03",
        };

        // Named after what they are.
        internal static readonly string[] Asked =
        {
            "shipwreck_drakkar_bottomboards", "shipwreck_drakkar_bow",
            "shipwreck_drakkar_bow_drachen", "shipwreck_drakkar_dragonhead",
            "shipwreck_drakkar_mast", "shipwreck_drakkar_ribs",
            "shipwreck_drakkar_stern", "shipwreck_karve_bottomboards",
            "shipwreck_karve_bow", "shipwreck_karve_mast",
            "shipwreck_karve_ribs", "shipwreck_karve_stern",
            "shipwreck_longship_bottomboards", "shipwreck_longship_bow",
            "shipwreck_longship_mast", "shipwreck_longship_ribs",
            "shipwreck_longship_stern",
            "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04",
            "VikingGraveyard01", "VikingGraveyard02", "VikingGraveyard03",
            "VikingGraveyard04", "VikingGraveyard05",
            "frozenship", "frozenship02", "frozenship03",
        };

        // The wreck prefabs that exist in the running scene; without a
        // scene, only the buildable pieces are listed.
        internal static string[] Pool()
        {
            // With no scene, the Real names are kept unchecked; with a scene, each name must
            // resolve to a prefab. Whole and DeepNorth follow only when there is a scene, so the
            // order is Real, Whole, DeepNorth, and the result can be empty.
            ZNetScene scene = ZNetScene.instance;
            List<string> all = new List<string>();
            foreach (string name in Real)
            {
                if (scene == null || scene.GetPrefab(name) != null)
                {
                    all.Add(name);
                }
            }

            if (scene != null)
            {
                foreach (string name in Whole)
                {
                    if (scene.GetPrefab(name) != null)
                    {
                        all.Add(name);
                    }
                }
            }

            if (scene != null)
            {
                foreach (string name in DeepNorth)
                {
                    if (scene.GetPrefab(name) != null)
                    {
                        all.Add(name);
                    }
                }
            }

            return all.ToArray();
        }

        // The frozen ships are clothed in ice materials. Their planks are
        // the Viking ship's own, so both materials are lifted off that ship.
        internal static void Thaw(GameObject go)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject viking = scene != null
                ? scene.GetPrefab("VikingShip") : null;
            if (viking == null || go == null) return;

            Material hull = null;
            Material sail = null;
            // The search covers inactive children too. It takes the first material with a
            // ship_worn prefix as the hull and the first named exactly sail as the sail.
            foreach (Renderer r in
                viking.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    if (hull == null
                        && m.name.StartsWith("ship_worn", StringComparison.Ordinal))
                    {
                        hull = m;
                    }
                    else if (sail == null && m.name == "sail")
                    {
                        sail = m;
                    }
                }
            }

            foreach (Renderer r in
                go.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy of the array, so a replacement only takes effect
                // once the array is assigned back, and that happens only for renderers where
                // something changed.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    string name = mats[i].name;
                    // Each frozen material is swapped only if its Viking ship counterpart was
                    // found; if one was missing, that kind stays icy.
                    if (hull != null && name.StartsWith(
                            "ship_frozen_mat", StringComparison.Ordinal))
                    {
                        mats[i] = hull;
                        changed = true;
                    }
                    else if (sail != null && name.StartsWith(
                            "sail_frozen", StringComparison.Ordinal))
                    {
                        mats[i] = sail;
                        changed = true;
                    }
                }

                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Reuses a WreckBob already on the object or adds one. Share is read only in
        /// WreckBob.Start, so setting it after Start has run changes nothing.
        /// </summary>
        internal static void Float(GameObject go, float share = 0.4f)
        {
            WreckBob bob = go.GetComponent<WreckBob>() ?? go.AddComponent<WreckBob>();
            bob.Share = share;
        }

        /// <summary>
        /// True for names ending in _DN (case-sensitive) or starting with FrozenShip in any case.
        /// </summary>
        internal static bool Wintry(string name)
        {
            return name.EndsWith("_DN", StringComparison.Ordinal)
                || name.StartsWith("FrozenShip", StringComparison.OrdinalIgnoreCase);
        }
    }

    // A sunken ship sits the way hulls do: on the water, and heeled.
    // The level is read at three points around the hull's position.
    public sealed class WreckBob : MonoBehaviour
    {
        /// <summary>
        /// The fraction of the bounds height placed below the water. Heeled models are capped at
        /// 0.25.
        /// </summary>
        internal float Share = 0.4f;

        /// <summary>
        /// x and z are captured once in Start and reused every frame, so the wreck never drifts
        /// sideways. Only its height and tilt follow the water.
        /// </summary>
        private Quaternion rest;
        private float draft;
        private float x;
        private float z;
        private bool ready;

        private void Start()
        {
            this.rest = this.transform.rotation;
            string prefab = Utils.GetPrefabName(this.gameObject);
            // Frozen ships and Viking ship pieces are heeled to one side
            // and sit shallower.
            if (prefab.StartsWith("frozenship", StringComparison.OrdinalIgnoreCase)
                || prefab.IndexOf("vikingship", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The side comes from the object's id, so every client
                // that sees the ship heels it the same way.
                ZNetView nv = this.GetComponent<ZNetView>();
                // Without a valid network object, the seed falls back to a rounded mix of the
                // position, so a wreck at the same spot still heels the same way.
                int seed = nv != null && nv.IsValid()
                    ? nv.GetZDO().m_uid.GetHashCode()
                    : Mathf.RoundToInt(this.transform.position.x * 7f
                        + this.transform.position.z * 13f);
                // Along the keel, whatever way the old ship turns - and
                // the keel is the long way of the bounds.
                Quaternion saved = this.transform.rotation;
                // Renderer bounds are world-aligned, so the rotation is cleared while they are
                // measured. That gives the extent along the model's own axes, and the rotation is
                // then restored.
                this.transform.rotation = Quaternion.identity;
                Bounds extent = default(Bounds);
                bool any = false;
                foreach (Renderer r in
                         this.GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer
                        || r is LineRenderer) continue;
                    if (!any) { extent = r.bounds; any = true; }
                    else extent.Encapsulate(r.bounds);
                }
                this.transform.rotation = saved;
                // The longer horizontal side becomes the tilt axis; a tie or no renderers gives
                // forward. The seed's low bit picks +45 or -45 degrees about that axis, applied in
                // the model's own frame on top of its rest rotation.
                Vector3 along = any && extent.size.x > extent.size.z
                    ? Vector3.right : Vector3.forward;
                this.rest *= Quaternion.AngleAxis(
                    (seed & 1) == 0 ? 45f : -45f, along);
                this.transform.rotation = this.rest;
                this.Share = Mathf.Min(this.Share, 0.25f);
            }
            this.x = this.transform.position.x;
            this.z = this.transform.position.z;
            Bounds b = default(Bounds);
            bool found = false;
            // Bounds are measured again after the heel, so the draft fits the tilted shape.
            foreach (Renderer rend in this.GetComponentsInChildren<Renderer>())
            {
                if (rend is ParticleSystemRenderer || rend is TrailRenderer
                    || rend is LineRenderer) continue;
                if (!found)
                {
                    b = rend.bounds;
                    found = true;
                }
                else
                {
                    b.Encapsulate(rend.bounds);
                }
            }

            // Sinks the bottom Share of the bounds height below the level. For example, Share 0.4,
            // height 10 and a bottom 1 below the origin give -4 - (-1) = -3. The origin then sits
            // 3 below the water and the bottom 4 below it.
            this.draft = found
                ? -this.Share * b.size.y - (b.min.y - this.transform.position.y)
                : 0f;
            this.ready = true;
        }

        private void LateUpdate()
        {
            if (!this.ready) return;

            _ = this.transform.position;
            // Samples the water at the wreck and 2.5 units along +x and +z. A reading below -5000
            // at any of the three points leaves the wreck as it was for this frame.
            float c = WreckBob.Level(this.x, this.z);
            float h = WreckBob.Level(this.x + 2.5f, this.z);
            float f = WreckBob.Level(this.x, this.z + 2.5f);
            if (c < -5000f || h < -5000f || f < -5000f)
            {
                return;
            }

            // Each rise over the 2.5 spacing becomes an angle in degrees, clamped to plus or minus
            // 6. A rise of 0.5 gives about 11.3 degrees, which is clamped to 6.
            float pitch = Mathf.Clamp(
                Mathf.Atan2(h - c, 2.5f) * 57.29578f, -6f, 6f);
            float roll = Mathf.Clamp(
                Mathf.Atan2(f - c, 2.5f) * 57.29578f, -6f, 6f);
            this.transform.position = new Vector3(
                this.x,
                c + (SeaWater.Level - SeaWater.Level) + this.draft,
                this.z);
            // The tilt is applied in world axes ahead of rest, so the heel chosen in Start is
            // kept.
            this.transform.rotation =
                Quaternion.Euler(-pitch, 0f, roll) * this.rest;
        }

        private static float Level(float wx, float wz)
        {
            return Floating.GetLiquidLevel(
                new Vector3(wx, SeaWater.Level, wz), 1f, LiquidType.Water);
        }
    }

    // Each load is a new object, whether a ship is met again or not.
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class WreckAfloat
    {
        /// <summary>
        /// Any exception is caught and dropped, so this postfix never keeps a piece from finishing
        /// Awake.
        /// </summary>
        private static void Postfix(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // This runs before the WreckBob check, so a pirateWreck flag of 1 adds PirateLook
                // once to any piece, floating or not.
                if (nv != null && nv.IsValid()
                    && nv.GetZDO().GetInt(
                        SeaNames.Key("pirateWreck"), 0) == 1
                    && __instance.GetComponent<PirateLook>() == null)
                {
                    __instance.gameObject.AddComponent<PirateLook>();
                }

                if (__instance.GetComponent<WreckBob>() != null) return;
                // Without the sea islands, only wrecks that belong to an
                // event float.
                if (!ObriNia.Dungeons.Host.SeaIslands)
                {
                    if (nv == null || !nv.IsValid()
                        || nv.GetZDO().GetInt(SeaKeys.Event, 0) == 0)
                    {
                        return;
                    }
                }

                string name =
                    Utils.GetPrefabName(__instance.gameObject);
                // Only names with a shipwreck_ prefix in any case pass, minus chests. The
                // ShipWreck and frozenship names lack this prefix and are not floated here.
                if (!name.StartsWith("shipwreck_", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (name.EndsWith("_chest", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                __instance.gameObject.AddComponent<WreckBob>();
                // A hull has no support under it, and without this it
                // would break apart the moment its first plank fell.
                __instance.m_noSupportWear = false;
                __instance.m_noRoofWear = false;
            }
            catch (Exception)
            {
            }
        }
    }
}
