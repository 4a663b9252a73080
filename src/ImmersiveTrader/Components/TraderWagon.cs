using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// The covered wagon that one trader camps from, built from the 'trader-wagon' blueprint.
    /// It is built on clients only; a dedicated server skips it.
    /// </summary>
    public sealed class TraderWagon : MonoBehaviour
    {
        public string TraderId = string.Empty;

        /// <summary>Whether the wagon has been given its spot, after which it is levelled and built.</summary>
        public bool HasSpot;

        private GameObject _visual;
        private GameObject _pad;

        private static readonly List<TraderWagon> Active = new List<TraderWagon>();

        /// <summary>
        /// Guarded against adding the same wagon twice.
        /// </summary>
        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }

        /// <summary>The nearest active wagon within range.</summary>
        internal static TraderWagon Nearest(Vector3 point, float range)
        {
            // Null entries are skipped, since a destroyed wagon still compares equal to null.
            return Active.Where(c => c != null).OrderBy(c => (c.transform.position - point).sqrMagnitude)
                         .FirstOrDefault(c => Vector3.Distance(c.transform.position, point) <= range);
        }
        private const string BlueprintName = "trader-wagon";

        // The start of the prefab names of the crates and barrels that are settled onto what is under them.
        private static readonly string[] CrateProps = { "piece_chest_barrel", "dvergrprops_barrel", "dvergrprops_crate", "CastleKit_braided_box01" };

        private IEnumerator Start()
        {
            // Returns early on a dedicated server, so the wagon is never levelled or built there.
            if (MultiplayerNetwork.IsDedicatedServer) yield break;
            yield return CampGroundPad.WaitForGround(transform);
            // A wagon with no spot waits for Relocate, which builds it itself.
            if (HasSpot) Build();
        }

        /// <summary>
        /// Moves the wagon to its spot and, once the ground there is loaded, levels and builds it.
        /// </summary>
        internal void Relocate(Vector3 localPosition, float rotationY)
        {
            transform.localPosition = localPosition;
            transform.localRotation = Quaternion.Euler(0f, rotationY, 0f);
            HasSpot = true;
            StartCoroutine(BuildOnceGroundIsThere());
        }

        private IEnumerator BuildOnceGroundIsThere()
        {
            yield return CampGroundPad.WaitForGround(transform);
            Build();
        }

        private void Build()
        {
            // The old visual is removed first, so building again never leaves two wagons.
            if (_visual != null) Destroy(_visual);
            if (TraderId != "mokra_dzika") CampGroundPad.RepairPit(transform.position, 10f);
            Vector3 spot = transform.position;
            // The local height is passed to the ground helpers along with the world spot.
            if (TraderId != "mokra_dzika" && CampGroundPad.NearestLevelSpot(spot, transform.localPosition.y) is Vector3 better)
            {
                spot = better; transform.position = spot;
            }
            // Level ground is tried first, then a terrace step; mokra_dzika skips both and always
            // stands on the surface.
            if (TraderId != "mokra_dzika" && CampGroundPad.GroundSpot(spot, transform.localPosition.y) is float level) _pad = CampGroundPad.Level(transform, _pad, spot, level, 5f);
            else if (TraderId != "mokra_dzika" && CampGroundPad.TerraceSpot(spot, transform.localPosition.y) is float step) _pad = CampGroundPad.Level(transform, _pad, spot, step, 5f);
            else StandOnSurface();

            BuildVisual();
        }

        /// <summary>
        /// Stands the wagon on the surface below it. For mokra_dzika it stands on her own ground; for everyone else,
        /// when the spot is in a hole or water, it is moved back towards the camp until there is ground.
        /// </summary>
        private void StandOnSurface()
        {
            Vector3 spot = transform.position;
            if (TraderId == "mokra_dzika")
            {
                MokraGround g = MokraGround.Of(gameObject);
                // Her ground is heaped once, only when empty.
                if (g.Empty) g.Heap(Vector3.zero, 4f);
                spot.y = MokraGround.Stand(spot); transform.position = spot;
                return;
            }
            float top = spot.y + 3f;
            float ground = TraderNoticeBoard.SurfaceBelow(spot, top, transform), water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            // Ground less than 0.3 m above the water level counts as a hole or water.
            if (ground < water + 0.3f && transform.parent != null)            // a hole or water right where it stands
            {
                Vector3 away = transform.parent.position - spot; away.y = 0f;   // back into the camp
                if (away.sqrMagnitude > 0.01f)
                {
                    away.Normalize();
                    // Steps 1 m at a time up to 25 m towards the camp until ground is found; if
                    // none is, the last sample is kept.
                    Vector3 from = spot; for (float d = 1f; d <= 25f && ground < water + 0.3f; d++) { spot = from + away * d; ground = TraderNoticeBoard.SurfaceBelow(spot, top, transform); }
                }
            }
            spot.y = ground;
            transform.position = spot;
            // The pad here is 4.5 m across, against 5 m on level or terraced ground.
            _pad = TraderId == "mokra_dzika" ? null : CampGroundPad.Level(transform, _pad, spot, spot, 4.5f);
        }

        /// <summary>Builds the wagon's visual from the blueprint and settles it.</summary>
        private void BuildVisual()
        {
            GameObject visual = BlueprintLibrary.Instantiate(BlueprintName, transform, out string how);
            if (visual == null) { Plugin.Log.LogWarning($"Wagon {TraderId}: '{BlueprintName}' not built - {how}"); return; }
            _visual = visual; visual.name = "ImmersiveTrader_WagonVisual";
            StartCoroutine(SnapAndSettle(visual));
            Plugin.Log.LogDebug($"Wagon {TraderId}: built ({how}).");
        }

        /// <summary>
        /// After a second, stands the whole rig on the ground, then drops each crate and barrel onto what is under it.
        /// </summary>
        private IEnumerator SnapAndSettle(GameObject visual)
        {
            // The wait gives the blueprint pieces a second to be placed before their bounds are
            // measured.
            yield return new WaitForSeconds(1f);
            if (visual == null) yield break;
            Physics.SyncTransforms();
            SnapToGround(visual);
            yield return SettleCrates(visual);
        }

        /// <summary>
        /// Moves the whole wagon onto the ground under it, sampled on a grid over its bounds. Only small shifts are made.
        /// </summary>
        private void SnapToGround(GameObject visual)
        {
            if (ZoneSystem.instance == null) return;
            List<Renderer> rs = visual.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToList();
            if (rs.Count == 0) return;
            Bounds b = rs[0].bounds; foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            List<float> ground = new List<float>();
            // A 5 by 5 grid from -0.8 to +0.8 of the half-size on each axis, 25 samples.
            for (int x = -2; x <= 2; x++) for (int z = -2; z <= 2; z++)
                if (CampGroundPad.TryGround(new Vector3(b.center.x + x * b.extents.x * 0.4f, 0f, b.center.z + z * b.extents.z * 0.4f), out float y)) ground.Add(y);
            // At least 9 of the 25 samples must find ground.
            if (ground.Count < 9) return;                                     // not enough of it found: leave it
            ground.Sort();
            // Example: 20 samples sorted, index 6 is used, so up to six low samples are passed
            // over.
            float shift = ground[Mathf.FloorToInt(ground.Count * 0.3f)] - b.min.y;      // low end, not the lowest: one hollow sample must not bury all four wheels
            // Shifts under 0.25 m or over 2 m are left as they are.
            if (Mathf.Abs(shift) < 0.25f || Mathf.Abs(shift) > 2f) return;    // nothing to fix, or it is the whole vehicle that is wrong
            visual.transform.position += Vector3.up * shift;
            Plugin.Log.LogDebug($"Wagon {TraderId}: stood {-shift:+0.00;-0.00} m off the ground, moved onto it.");
        }

        /// <summary>
        /// Drops each crate and barrel of the visual onto the surface under it.
        /// </summary>
        private IEnumerator SettleCrates(GameObject visual)
        {
            yield return null;                                  // the settle above has to land first
            if (visual == null) yield break;
            Physics.SyncTransforms();
            int moved = 0;
            // Only direct children are looked at, and only those whose prefab name starts with one
            // of the crate props.
            foreach (Transform t in visual.transform)
            {
                if (!t.name.StartsWith("ImmersiveTrader_Board_", System.StringComparison.Ordinal)) continue;
                string prefab = t.name.Substring("ImmersiveTrader_Board_".Length);
                if (!CrateProps.Any(g => prefab.StartsWith(g, System.StringComparison.OrdinalIgnoreCase))) continue;
                Renderer[] rs = t.GetComponentsInChildren<Renderer>();
                if (rs.Length == 0) continue;
                Bounds b = rs[0].bounds; foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                float y = TraderNoticeBoard.SurfaceBelow(b.center, b.max.y + 1f, t);
                // Each piece's lowest point is put on the surface below, searched from 1 m above
                // its top so it does not hit itself.
                t.position += Vector3.up * (y - b.min.y); moved++;
            }
            if (moved > 0) Plugin.Log.LogDebug($"Wagon {TraderId}: {moved} crate/barrel piece(s) settled onto the ground.");
        }
    }
}
