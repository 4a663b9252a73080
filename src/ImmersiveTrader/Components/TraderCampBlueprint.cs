/*
 * Builds a trader's camp from blueprint plans and fits the camp's protection around what was
 * built. Build gets a plan from CampLayout, then makes a slot under a fresh root for each placed
 * building and instantiates a saved edit or the plan's blueprint into it. It then moves the trader
 * anchor, board, caravan, wagon and dummy to their planned spots. The protection is sized from the
 * plan straight away and fitted again a second later to the colliders that were actually built.
 * Coroutines later level the garvinia compound, settle props onto the ground and log diagnostics.
 * A static registry of enabled camps serves RebuildAll, Nearest, Loaded and the editor's
 * world-to-file conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Builds the trader's camp buildings from their blueprints and fits the camp's protection to them.
    /// </summary>
    public sealed class TraderCampBlueprint : MonoBehaviour
    {
        /// <summary>
        /// Selects the plan, the saved edits and the skip list, and forms part of the clearing
        /// object's name; "garvinia" and "mokra_dzika" get extra steps in Build.
        /// </summary>
        public string TraderId = string.Empty;
        /// <summary>
        /// Moved to the planned trader position on each Build; FitProtection sets the radius of its
        /// own safe zone to zero.
        /// </summary>
        public TraderLocationAnchor Anchor;
        /// <summary>
        /// Relocated on each Build, and its live position widens the refitted circle; for garvinia
        /// it is dropped and stood again by LevelFortress.
        /// </summary>
        public TraderNoticeBoard Board;
        public TraderCaravan Caravan;
        public TraderWagon Wagon;
        public AfkTraining.DummySpot Dummy;
        /// <summary>
        /// Root of the current buildings, a child of this transform; each Build destroys it and
        /// makes a new one.
        /// </summary>
        private GameObject _built;
        /// <summary>
        /// Slot of the first planned building; it stays null when no plan was found, which makes
        /// Nearest skip this camp and ToFile fail.
        /// </summary>
        private Transform _mainSlot;
        /// <summary>
        /// Placement of that first building; its blueprint Origin turns slot-local points into file
        /// coordinates.
        /// </summary>
        private CampLayout.Placement _mainPlacement;

        /// <summary>
        /// Registry of enabled camps, kept by OnEnable and OnDisable; entries are checked against
        /// null before use.
        /// </summary>
        private static readonly List<TraderCampBlueprint> Active = new List<TraderCampBlueprint>();
        /// <summary>
        /// Matched as substrings anywhere in the prefab name, ignoring case; props that match may
        /// be lowered up to 4 m.
        /// </summary>
        private static readonly string[] NatureProps = { "Beech", "Oak", "Fir", "Pine", "Birch", "Bush", "shrub", "Rock", "Pickable", "Tree" };
        /// <summary>
        /// Matched only as name prefixes, ignoring case; these props may be lowered at most 1.5 m.
        /// </summary>
        private static readonly string[] GroundProps = { "smelter", "charcoal_kiln", "blastfurnace", "piece_oven", "windmill", "spinningwheel", "eitrrefinery", "piece_cauldron", "forge", "fermenter", "piece_beehive", "piece_artisanstation", "piece_stonecutter", "piece_workbench", "blackforge", "piece_magetable", "fire_pit", "bonfire", "piece_brazierfloor", "coal_pile" };

        /// <summary>What is actually built now.</summary>
        internal GameObject Buildings => _built;

        /// <summary>
        /// The query is deferred, so Active is filtered when the result is enumerated, not when
        /// this is called.
        /// </summary>
        internal static IEnumerable<TraderCampBlueprint> Loaded()
        {
            return Active.Where(c => c != null);
        }

        /// <summary>True under this camp's own safety dome.</summary>
        internal bool InDome(Vector3 point)
        {
            // The dome is a sibling named object under the camp's parent, the one that
            // FitProtection creates and RefitToBuildings shapes.
            Transform parent = transform.parent;
            Transform dome = parent != null ? parent.Find("ImmersiveTrader_SafeZone") : null;
            TraderSafeZone zone = dome != null ? dome.GetComponent<TraderSafeZone>() : null;
            // A missing zone, or one below 2 m, counts as no dome, so a zone that was switched off
            // with radius 0 never contains a point.
            if (zone == null || zone.Radius < 2f)
            {
                return false;
            }
            Vector3 offset = point - zone.transform.position;
            // Up and Down bound a vertical band around the zone's origin; RefitToBuildings sets
            // them, so before it runs they hold whatever the component starts with.
            if (offset.y > zone.Up || offset.y < -zone.Down)
            {
                return false;
            }
            // Only the horizontal distance is compared, so the test covers a cylinder. With radius
            // 14 an offset of (10, 0, 10) gives 200 > 196 and falls outside.
            offset.y = 0f;
            return offset.sqrMagnitude <= (zone.Radius * zone.Radius);
        }

        /// <summary>The camp closest to a point, within a range.</summary>
        internal static TraderCampBlueprint Nearest(Vector3 point, float range)
        {
            // Sorting by squared distance makes the first camp within range the nearest one; camps
            // that have no main slot are never returned.
            return Active.Where(c => c != null && c._mainSlot != null)
                .OrderBy(c => (c.transform.position - point).sqrMagnitude)
                .FirstOrDefault(c => Vector3.Distance(c.transform.position, point) <= range);
        }

        /// <summary>
        /// Converts a world position and angle into the main slot's own frame, the frame an edit is written in,
        /// with the yaw measured around the slot's up axis.
        /// </summary>
        internal bool ToFile(Vector3 world, float worldYaw, out CampLayout.Placement placement, out Vector3 file, out float fileYaw)
        {
            // The out placement is set before the check, so on failure it may be null.
            placement = _mainPlacement;
            file = Vector3.zero;
            fileYaw = 0f;
            if (_mainSlot == null || _mainPlacement == null)
            {
                return false;
            }
            // InverseTransformPoint undoes the slot's position, rotation and scale, and adding
            // Origin means a point exactly at the slot maps to the blueprint's Origin.
            file = _mainPlacement.Blueprint.Origin + _mainSlot.InverseTransformPoint(world);
            // Example: a world yaw of 30 with the slot at 350 gives Repeat(-320, 360) = 40.
            fileYaw = Mathf.Repeat(worldYaw - _mainSlot.eulerAngles.y, 360f);
            return true;
        }

        private void OnEnable()
        {
            // The Contains check keeps a camp from being listed twice when it is enabled again.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Start()
        {
            // On a dedicated server nothing is built at start, but the camp still registers, and
            // RebuildAll does not check for the server.
            if (MultiplayerNetwork.IsDedicatedServer)
            {
                return;
            }
            Build();
        }

        /// <summary>Reloads the layouts and builds every loaded camp again.</summary>
        internal static int RebuildAll()
        {
            // Edits and config are reloaded, and cached blueprints cleared, before any camp
            // rebuilds, so each Build below runs after all four calls.
            CampEdits.Reload();
            CampBlueprintConfig.Reload();
            BlueprintLibrary.ClearParsed();
            BlueprintLibrary.ClearTemplates();
            int rebuilt = 0;
            // Loops over a copy, so changes to Active during a Build cannot break the enumeration.
            foreach (TraderCampBlueprint camp in Active.ToList())
            {
                if (camp != null)
                {
                    camp.Build();
                    rebuilt++;
                }
            }
            // Counts every non-null camp, including those whose Build returned early because it
            // was being edited or had no plan.
            return rebuilt;
        }

        /// <summary>Sets the hand cart level, lowers it onto the ground, and carries the goods standing on it along
        /// with the same movement.</summary>
        private void RestHandCart(Transform building, Transform cart)
        {
            // Only enabled, non-particle renderers define the cart; without any, or without
            // ZoneSystem, the cart is left as it is.
            List<Renderer> renderers = cart.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToList();
            if (renderers.Count == 0 || ZoneSystem.instance == null)
            {
                return;
            }
            // What is on the cart is whatever goods sit over its own footprint.
            Bounds footprint = renderers[0].bounds;
            foreach (Renderer r in renderers)
            {
                footprint.Encapsulate(r.bounds);
            }
            // Expand adds to the size, so the box grows 0.15 m on each side horizontally and 0.3 m
            // above and below.
            footprint.Expand(new Vector3(0.3f, 0.6f, 0.3f));
            List<Transform> onCart = new List<Transform>();
            foreach (Transform phase in building.GetComponentsInChildren<Transform>(true))
            {
                // Candidates are board props in the same building that are neither the cart, nor
                // inside it, nor one of its ancestors, so no transform is moved twice.
                if (phase == cart || !phase.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal) || phase.IsChildOf(cart) || cart.IsChildOf(phase))
                {
                    continue;
                }
                string goods = phase.name.Substring("ImmersiveTrader_Board_".Length);
                // Only container-like goods, matched by substring and ignoring case, can ride on
                // the cart.
                if (!new[] { "crate", "barrel", "box", "chest", "sack", "bucket", "basket", "bag" }.Any(g => goods.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }
                Renderer[] parts = phase.GetComponentsInChildren<Renderer>();
                if (parts.Length == 0)
                {
                    continue;
                }
                Bounds propBounds = parts[0].bounds;
                foreach (Renderer part in parts)
                {
                    propBounds.Encapsulate(part.bounds);
                }
                // A piece counts as on the cart when the centre of its combined bounds lies inside
                // the expanded footprint.
                if (footprint.Contains(propBounds.center))
                {
                    onCart.Add(phase);
                }
            }
            // The pose is recorded before any change, so the later delta holds both the levelling
            // and the drop.
            Matrix4x4 before = cart.localToWorldMatrix;
            Vector3 forward = Vector3.ProjectOnPlane(cart.forward, Vector3.up);
            // When the cart's forward points almost straight up or down, its flattened length is
            // under 0.1 and the rotation is left alone.
            if (forward.sqrMagnitude > 0.01f)
            {
                cart.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
            }
            // Pushes the new rotation to the physics scene before the ground is sampled.
            Physics.SyncTransforms();
            // The smallest gap between a renderer's bottom and the ground under its centre decides
            // the move, so the lowest part ends up on the ground; a negative gap lifts the cart.
            float drop = float.MaxValue;
            foreach (Renderer r in cart.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer)
                {
                    continue;
                }
                Bounds b = r.bounds;
                if (CampGroundPad.TryGround(new Vector3(b.center.x, 0f, b.center.z), out float ground))
                {
                    drop = Mathf.Min(drop, b.min.y - ground);
                }
            }
            // Moves of 0.03 to 2 m either way are applied: a gap of 0.5 lowers the cart 0.5 m,
            // -0.2 raises it 0.2 m, and 0.02 leaves it and logs 0.
            if (drop != float.MaxValue && Mathf.Abs(drop) >= 0.03f && Mathf.Abs(drop) <= 2f)
            {
                cart.position += Vector3.down * drop;
            }
            else
            {
                drop = 0f;
            }
            // after × before⁻¹ maps any world pose carried by the old cart onto the new one, so
            // the goods keep their place on it.
            Matrix4x4 delta = cart.localToWorldMatrix * before.inverse;
            foreach (Transform phase in onCart)
            {
                phase.position = delta.MultiplyPoint3x4(phase.position);
                phase.rotation = delta.rotation * phase.rotation;
            }
            Plugin.Log.LogDebug($"Camp {TraderId}: the hand cart stands level now and was lowered by {drop:0.00} m ({onCart.Count} piece(s) on it went with it).");
        }

        /// <summary>A few seconds after building, levels the hand carts and lowers workshop props and foliage onto
        /// the surface below them, then logs diagnostics.</summary>
        private System.Collections.IEnumerator SettleProps(GameObject root)
        {
            // Waits three seconds, then skips if the root was replaced or destroyed, or if the
            // camp is open in the editor.
            yield return new WaitForSeconds(3f);
            if (root == null || CampEditor.IsEditing(this))
            {
                yield break;
            }
            Physics.SyncTransforms();
            int lowered = 0;
            // Carts are levelled in a first pass over every building, before any prop below is
            // lowered.
            foreach (Transform phase in root.transform)
            {
                foreach (Transform child in phase.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name == "ImmersiveTrader_Board_Cart")
                    {
                        RestHandCart(phase, child);
                    }
                }
            }
            foreach (Transform phase in root.transform)
            {
                foreach (Transform child in phase.GetComponentsInChildren<Transform>(true))
                {
                    string prefab = child.name;
                    if (!prefab.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    prefab = prefab.Substring("ImmersiveTrader_Board_".Length);
                    // What a player laid stays where they set it, except a coal pile.
                    if (phase.GetComponent<CampEditSlot>()?.Saved == true && !prefab.StartsWith("coal_pile", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Names containing "_ext", ignoring case, are never lowered.
                    if (prefab.IndexOf("_ext", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }
                    bool natural = NatureProps.Any(g => prefab.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!natural && !GroundProps.Any(g => prefab.StartsWith(g, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    Renderer[] parts = child.GetComponentsInChildren<Renderer>();
                    if (parts.Length == 0)
                    {
                        continue;
                    }
                    Bounds bounds = parts[0].bounds;
                    foreach (Renderer part in parts)
                    {
                        bounds.Encapsulate(part.bounds);
                    }
                    // The ray starts 0.3 m above the prop's bottom, so subtracting 0.3 from the
                    // hit distance sets the bottom on the surface. A bottom 1 m up hits at 1.3,
                    // which gives a drop of 1.0.
                    Vector3 center = new Vector3(bounds.center.x, bounds.min.y + 0.3f, bounds.center.z);
                    float below = float.MaxValue;
                    // Casts 4 m down through all layers, ignoring triggers; hits on the prop's own
                    // colliders are skipped and the closest other hit is kept.
                    foreach (RaycastHit hit in Physics.RaycastAll(center, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        if (!hit.collider.transform.IsChildOf(child) && hit.distance < below)
                        {
                            below = hit.distance;
                        }
                    }
                    float drop = below - 0.3f;
                    // Skipped when nothing was hit, when the gap is under 5 cm (already resting,
                    // or sunk into the surface), or when it is over the limit for the prop's kind.
                    if (below == float.MaxValue || drop < 0.05f || drop > (natural ? 4f : 1.5f))
                    {
                        continue;
                    }
                    child.position += Vector3.down * drop;
                    lowered++;
                }
            }
            if (lowered > 0)
            {
                Plugin.Log.LogDebug($"Camp {TraderId}: {lowered} workshop prop(s) lowered onto the ground.");
            }
            // AuditColliders runs AuditDecor first, so both logs follow each settle.
            AuditColliders();
        }

        /// <summary>Logs how high the watched lamps and decor stand above the ground.</summary>
        private void AuditDecor()
        {
            if (_built == null || ZoneSystem.instance == null)
            {
                return;
            }
            // The camp's parent is measured, or this object when there is no parent.
            Vector3 root = (transform.parent != null ? transform.parent.position : transform.position);
            float ground = ZoneSystem.instance.GetGroundHeight(root);
            string[] watched = { "dvergr_lantern_pole", "Rock_4", "Bush0", "FirTree_small", "Beech_small" };
            List<Transform> found = _built.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)
                            && watched.Any(w => t.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            if (found.Count == 0)
            {
                return;
            }
            // Each watched item's height above the ground sampled under its own position.
            List<float> above = found.Select(t => t.position.y - ZoneSystem.instance.GetGroundHeight(t.position)).ToList();
            Plugin.Log.LogDebug($"Camp {TraderId}: {found.Count} lamps/decor, camp root y={root.y:0.00}, ground at centre {ground:0.00}; "
                + $"height above ground min {above.Min():0.00} / avg {above.Average():0.00} / max {above.Max():0.00}; "
                + $"first at {found[0].name.Substring(22)} {found[0].position.x:0},{found[0].position.y:0.0},{found[0].position.z:0}, "
                + $"active {found.Count(t => t.gameObject.activeInHierarchy)}, with renderers {found.Count(t => t.GetComponentsInChildren<Renderer>().Any(r => r.enabled))}");
        }

        /// <summary>Logs the large solid colliders within 30 m of the camp, with their size, layer and path.</summary>
        private void AuditColliders()
        {
            AuditDecor();
            Vector3 centre = transform.parent != null ? transform.parent.position : transform.position;
            int reported = 0;
            List<string> names = new List<string>();
            // Looks through every layer within 30 m of the camp centre, ignoring triggers.
            foreach (Collider c in Physics.OverlapSphere(centre, 30f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c == null || !c.enabled)
                {
                    continue;
                }
                // The terrain is not reported.
                if (c.GetComponentInParent<Heightmap>() != null)
                {
                    continue;
                }
                if (c.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                Bounds shape = c.bounds;
                Vector3 size = shape.size;
                // The widest extent of the world bounds is compared with a limit for each collider
                // type.
                float width = Mathf.Max(size.x, size.y, size.z);
                // Spheres over 3 m, capsules over 4 m, boxes over 8 m and convex meshes over 5 m
                // count; non-convex meshes and other types never do. A 10 × 2 × 3 box counts.
                bool solid = c is SphereCollider ? width > 3f
                    : c is CapsuleCollider ? width > 4f
                    : c is BoxCollider ? width > 8f
                    : c is MeshCollider mesh && mesh.convex && width > 5f;
                if (!solid)
                {
                    continue;
                }
                string name = c.transform.name;
                // Prepends parent names until the path reaches 160 characters, so very deep paths
                // lose their top levels.
                for (Transform p = c.transform.parent; p != null && name.Length < 160; p = p.parent)
                {
                    name = p.name + "/" + name;
                }
                // Only the first three are described, and counting stops at 15.
                if (names.Count < 3)
                {
                    names.Add($"{c.GetType().Name} {size.x:0.#}x{size.y:0.#}x{size.z:0.#} m, layer {LayerMask.LayerToName(c.gameObject.layer)}, {Vector3.Distance(shape.center, centre):0} m from the centre: {name}");
                }
                if (++reported >= 15)
                {
                    break;
                }
            }
            if (reported > 0)
            {
                Plugin.Log.LogDebug($"Camp {TraderId}: {reported} large solid collider(s) near the camp, e.g. {string.Join(" | ", names)}");
            }
        }

        private void FitProtection(CampLayout.Plan plan)
        {
            // Without a parent or any planned building, the protection is left untouched.
            Transform root = transform.parent;
            if (root == null || plan.Buildings.Count == 0)
            {
                return;
            }
            // The smallest circle that holds the trader, every building with a margin around it, and what
            // else the plan sets out.
            Vector2 center = new Vector2(plan.TraderPosition.x, plan.TraderPosition.z);
            float radius = 12f;
            foreach (CampLayout.Placement placement in plan.Buildings)
            {
                EnclosingCircle(ref center, ref radius, new Vector2(placement.Position.x, placement.Position.z), placement.Radius + 4f);
            }
            if (plan.BoardPosition.HasValue)
            {
                EnclosingCircle(ref center, ref radius, new Vector2(plan.BoardPosition.Value.x, plan.BoardPosition.Value.z), 8f);
            }
            if (plan.CaravanPosition.HasValue)
            {
                EnclosingCircle(ref center, ref radius, new Vector2(plan.CaravanPosition.Value.x, plan.CaravanPosition.Value.z), 10f);
            }
            if (plan.WagonPosition.HasValue)
            {
                EnclosingCircle(ref center, ref radius, new Vector2(plan.WagonPosition.Value.x, plan.WagonPosition.Value.z), 8f);
            }
            if (plan.DummyPosition.HasValue)
            {
                EnclosingCircle(ref center, ref radius, new Vector2(plan.DummyPosition.Value.x, plan.DummyPosition.Value.z), 6f);
            }
            // The circle is never smaller than 14 m.
            radius = Mathf.Max(radius, 14f);

            // The monster avoidance circle of this camp.
            Transform protection = root.Find("ImmersiveTrader_HaldorProtection");
            if (protection != null)
            {
                SphereCollider sphere = protection.GetComponent<SphereCollider>();
                if (sphere != null)
                {
                    // Current world radius is the collider radius times the larger horizontal
                    // scale. With radius 1 at scale 20 and a target of 30, localScale is
                    // multiplied by 1.5. Below 0.1 m the scale is left unchanged rather than
                    // divided by a near-zero radius.
                    float old = sphere.radius * Mathf.Max(protection.lossyScale.x, protection.lossyScale.z);
                    if (old > 0.1f)
                    {
                        protection.localScale *= radius / old;
                    }
                }
                // Only x and z move; the sphere keeps its height.
                protection.localPosition = new Vector3(center.x, protection.localPosition.y, center.y);
            }
            CampDome.Fit(root, center, radius);
            // The anchor's own safe zone is switched off; the camp's safe zone takes its place.
            if (Anchor != null)
            {
                TraderSafeZone anchorZone = Anchor.GetComponent<TraderSafeZone>();
                if (anchorZone != null)
                {
                    anchorZone.Radius = 0f;
                }
            }
            // Created under the root with the same name that InDome and RefitToBuildings look for.
            Transform zone = root.Find("ImmersiveTrader_SafeZone");
            if (zone == null)
            {
                GameObject sz = new GameObject("ImmersiveTrader_SafeZone");
                sz.transform.SetParent(root, false);
                zone = sz.transform;
            }
            zone.localPosition = new Vector3(center.x, 0f, center.y);
            TraderSafeZone safeZone = zone.GetComponent<TraderSafeZone>() ?? zone.gameObject.AddComponent<TraderSafeZone>();
            safeZone.Radius = radius;

            Transform clearing = root.Find("ImmersiveTrader_VegetationClearing_" + TraderId);
            if (clearing != null)
            {
                clearing.localPosition = new Vector3(center.x, 0f, center.y);
                CampVegetationClearing clear = clearing.GetComponent<CampVegetationClearing>();
                if (clear != null)
                {
                    // The clearing reaches 2 m beyond the protection circle.
                    clear.Radius = radius + 2f;
                }
            }
            Plugin.Log.LogDebug($"Camp {TraderId}: protection fitted to the buildings: centre ({center.x:0.#}, {center.y:0.#}), radius {radius:0.#} m.");
        }

        /// <summary>Smallest circle containing both, keeping the centre of the bigger one.</summary>
        private static void EnclosingCircle(ref Vector2 c1, ref float r1, Vector2 c2, float r2)
        {
            // If disc 2 already fits inside, nothing changes; if disc 1 fits inside disc 2, disc 2
            // replaces it.
            float distance = (c2 - c1).magnitude;
            if (distance + r2 <= r1)
            {
                return;
            }
            if (distance + r1 <= r2)
            {
                c1 = c2;
                r1 = r2;
                return;
            }
            // Otherwise the new circle spans both far edges. With c1 = (0, 0), r1 = 12, c2 = (20,
            // 0) and r2 = 8, r becomes 20 and the centre moves 8 toward c2 to (8, 0), covering -12
            // to 28.
            float r = (distance + r1 + r2) * 0.5f;
            c1 = c1 + (c2 - c1).normalized * (r - r1);
            r1 = r;
        }

        /// <summary>
        /// The circle is first sized from the plan; a short wait later it is fitted again to the colliders of
        /// what was really built.
        /// </summary>
        private System.Collections.IEnumerator RefitToBuildings()
        {
            // _built and the parent are read after the wait, so a rebuild in between makes this
            // refit use the new buildings.
            yield return new WaitForSeconds(1f);
            GameObject built = _built;
            Transform root = transform.parent;
            if (built == null || root == null)
            {
                yield break;
            }
            Physics.SyncTransforms();
            (GetComponent<CampFootprint>() ?? gameObject.AddComponent<CampFootprint>()).Take(built, TraderId);
            // The corners of each collider's bounds instead of every vertex.
            List<Vector2> points = new List<Vector2>();
            List<Vector3> corners = new List<Vector3>();
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            // Active, enabled, solid colliders count; any wider than 150 m in x or z is left out.
            foreach (Collider collider in built.GetComponentsInChildren<Collider>(false))
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                Bounds b = collider.bounds;
                if (b.size.x > 150f || b.size.z > 150f)
                {
                    continue;
                }
                // Each collider adds the four horizontal corners of its bounds as circle points.
                points.Add(new Vector2(b.min.x, b.min.z));
                points.Add(new Vector2(b.min.x, b.max.z));
                points.Add(new Vector2(b.max.x, b.min.z));
                points.Add(new Vector2(b.max.x, b.max.z));
                lowest = Mathf.Min(lowest, b.min.y);
                highest = Mathf.Max(highest, b.max.y);
                // The four top corners, which the ceiling has to clear.
                corners.Add(new Vector3(b.min.x, b.max.y, b.min.z));
                corners.Add(new Vector3(b.min.x, b.max.y, b.max.z));
                corners.Add(new Vector3(b.max.x, b.max.y, b.min.z));
                corners.Add(new Vector3(b.max.x, b.max.y, b.max.z));
            }
            // Each counted collider adds four points, so fewer than four means none qualified and
            // the fit from the plan stays.
            if (points.Count < 4)
            {
                yield break;
            }
            Vector2 center = SmallestCircle(points, out float radius);
            // 4 m margin around the built colliders, then the live positions of board, caravan,
            // wagon and dummy widen it with the same radii as the plan fit.
            radius += 4f;
            if (Board != null)
            {
                Vector3 p = Board.transform.position;
                EnclosingCircle(ref center, ref radius, new Vector2(p.x, p.z), 8f);
            }
            if (Caravan != null)
            {
                Vector3 p = Caravan.transform.position;
                EnclosingCircle(ref center, ref radius, new Vector2(p.x, p.z), 10f);
            }
            if (Wagon != null)
            {
                Vector3 p = Wagon.transform.position;
                EnclosingCircle(ref center, ref radius, new Vector2(p.x, p.z), 8f);
            }
            if (Dummy != null)
            {
                Vector3 p = Dummy.transform.position;
                EnclosingCircle(ref center, ref radius, new Vector2(p.x, p.z), 6f);
            }
            radius = Mathf.Max(radius, 14f);

            // The circle was found in world x and z and is turned into the root's local frame for
            // positioning.
            Vector3 centerLocal = root.InverseTransformPoint(new Vector3(center.x, 0f, center.y));

            Transform protection = root.Find("ImmersiveTrader_HaldorProtection");
            if (protection != null)
            {
                SphereCollider sphere = protection.GetComponent<SphereCollider>();
                if (sphere != null)
                {
                    float old = sphere.radius * Mathf.Max(protection.lossyScale.x, protection.lossyScale.z);
                    if (old > 0.1f)
                    {
                        protection.localScale *= radius / old;
                    }
                }
                protection.localPosition = new Vector3(centerLocal.x, protection.localPosition.y, centerLocal.z);
            }

            Transform zone = root.Find("ImmersiveTrader_SafeZone");
            TraderSafeZone safeZone = zone != null ? zone.GetComponent<TraderSafeZone>() : null;
            // The dome's roof is raised until the sphere of this radius clears every top corner.
            float ceilingY = lowest;
            foreach (Vector3 corner in corners)
            {
                float inPlane = Mathf.Min(new Vector2(corner.x - center.x, corner.z - center.y).magnitude, radius);
                ceilingY = Mathf.Max(ceilingY, corner.y - Mathf.Sqrt(Mathf.Max(0f, radius * radius - inPlane * inPlane)));
            }
            // The roof is the top of that sphere.
            float roof = ceilingY + radius;
            if (safeZone != null)
            {
                zone.localPosition = new Vector3(centerLocal.x, 0f, centerLocal.z);
                safeZone.Radius = radius;
                // Down and Up set the vertical band that InDome tests; the floor is one radius
                // below the lowest collider bottom.
                safeZone.Down = zone.position.y - (lowest - radius);
                safeZone.Up = roof - zone.position.y;
            }

            Transform clearing = root.Find("ImmersiveTrader_VegetationClearing_" + TraderId);
            if (clearing != null)
            {
                clearing.localPosition = new Vector3(centerLocal.x, 0f, centerLocal.z);
                CampVegetationClearing clear = clearing.GetComponent<CampVegetationClearing>();
                if (clear != null)
                {
                    clear.Radius = radius + 2f;
                }
            }
            CampDome.Shape(root, center, radius, lowest, roof, TraderId);
        }

        /// <summary>Welzl, after a shuffle; the fixed seed keeps the result the same each time.</summary>
        private static Vector2 SmallestCircle(List<Vector2> input, out float radius)
        {
            List<Vector2> points = new List<Vector2>(input);
            System.Random random = new System.Random(12345);
            for (int i = points.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (points[i], points[j]) = (points[j], points[i]);
            }
            Vector2 center = points[0];
            float r = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                // The 0.001 tolerance keeps points that sit on the boundary within rounding from
                // forcing a rebuild.
                if ((points[i] - center).magnitude <= r + 0.001f)
                {
                    continue;
                }
                center = points[i];
                r = 0f;
                for (int j = 0; j < i; j++)
                {
                    if ((points[j] - center).magnitude <= r + 0.001f)
                    {
                        continue;
                    }
                    center = (points[i] + points[j]) * 0.5f;
                    r = (points[i] - points[j]).magnitude * 0.5f;
                    for (int k = 0; k < j; k++)
                    {
                        if ((points[k] - center).magnitude <= r + 0.001f)
                        {
                            continue;
                        }
                        Vector2 p = points[i];
                        Vector2 q = points[j];
                        Vector2 s = points[k];
                        // d is twice the cross product of the triangle, which is zero when the
                        // three points are collinear.
                        float d = 2f * (p.x * (q.y - s.y) + q.x * (s.y - p.y) + s.x * (p.y - q.y));
                        if (Mathf.Abs(d) < 1e-6f)
                        {
                            // For collinear points the circle on the farthest pair covers the
                            // third.
                            float pq = (p - q).magnitude;
                            float ps = (p - s).magnitude;
                            float qs = (q - s).magnitude;
                            if (pq >= ps && pq >= qs)
                            {
                                center = (p + q) * 0.5f;
                                r = pq * 0.5f;
                            }
                            else if (ps >= qs)
                            {
                                center = (p + s) * 0.5f;
                                r = ps * 0.5f;
                            }
                            else
                            {
                                center = (q + s) * 0.5f;
                                r = qs * 0.5f;
                            }
                        }
                        else
                        {
                            float a = p.sqrMagnitude;
                            float b = q.sqrMagnitude;
                            float c = s.sqrMagnitude;
                            // Circumcentre of p, q and s from the standard determinant form, with
                            // the radius as the distance to p.
                            center = new Vector2(
                                (a * (q.y - s.y) + b * (s.y - p.y) + c * (p.y - q.y)) / d,
                                (a * (s.x - q.x) + b * (p.x - s.x) + c * (q.x - p.x)) / d);
                            r = (p - center).magnitude;
                        }
                    }
                }
            }
            radius = r;
            return center;
        }

        /// <summary>
        /// Grounds the built compound as a whole once it stands, after dropping the board, and lets the board
        /// stand again a second later.
        /// </summary>
        private System.Collections.IEnumerator LevelFortress(Transform clone, Transform slot)
        {
            // Waits a second for the buildings to settle, then drops the board and grounds the
            // clone at the slot's height; after another second the board stands again.
            yield return new WaitForSeconds(1f);
            if (clone == null || slot == null)
            {
                yield break;
            }
            Physics.SyncTransforms();
            if (Board != null)
            {
                GarviniaGround.Drop(Board.gameObject);
            }
            CampGroundPad.ObjectGround(clone, slot, slot.position.y);

            yield return new WaitForSeconds(1f);
            if (Board != null)
            {
                Board.StandAgain();
            }
        }

        private void Build()
        {
            // While the camp is being edited, nothing is rebuilt and the current buildings stay.
            if (CampEditor.IsEditing(this))
            {
                return;
            }
            if (_built != null)
            {
                Destroy(_built);
            }
            // The main slot is cleared before planning, so a missing plan leaves an empty root and
            // a camp that Nearest and ToFile ignore.
            _mainSlot = null;
            _mainPlacement = null;
            _built = new GameObject("ImmersiveTrader_CampBuildings");
            _built.transform.SetParent(transform, false);
            CampLayout.Plan plan = CampLayout.PlanFor(TraderId, (building, blueprint) => CampLayout.FaceWater(building, blueprint, transform));
            if (plan == null)
            {
                return;
            }
            int index = 0;
            float lift = 0f;
            foreach (CampLayout.Placement placement in plan.Buildings)
            {
                GameObject slot = new GameObject("ImmersiveTrader_CampBuilding_" + placement.Building.Blueprint);
                slot.transform.SetParent(_built.transform, false);
                // The position is set first, so the water lift can be worked out from this slot's
                // world height.
                slot.transform.localPosition = placement.Position;
                // Garvinia's camp is lifted above the water level.
                if (TraderId == "garvinia" && index == 0 && ZoneSystem.instance != null)
                {
                    // Only garvinia's first building sets the lift, which then applies to every
                    // later slot and object. With water at 30 and the ground at 29.5 the lift is
                    // 0.8 m; dry ground above 29.7 gives 0.
                    lift = Mathf.Max(0f, ZoneSystem.instance.m_waterLevel + 0.3f - slot.transform.position.y);
                    Plugin.Log.LogDebug($"Camp garvinia: ground {slot.transform.position.y:0.00} m, water {ZoneSystem.instance.m_waterLevel:0.00} m, the camp is lifted by {lift:0.00} m.");
                }
                slot.transform.localPosition = placement.Position + Vector3.up * lift;
                slot.transform.localRotation = Quaternion.Euler(0f, placement.RotationY, 0f);
                CampEditSlot marker = slot.AddComponent<CampEditSlot>();
                // Index counts placements in plan order and, with the blueprint name and origin,
                // selects the saved edit.
                marker.Index = index++;
                marker.Source = placement.Building.Blueprint;
                marker.Origin = placement.Blueprint.Origin;
                if (_mainSlot == null)
                {
                    _mainSlot = slot.transform;
                    _mainPlacement = placement;
                }
                // Only small water-facing buildings that do not level themselves get a ground pad,
                // and never in a water camp.
                if (placement.Building.FaceWater && !placement.Building.Levels && placement.Radius <= 20f && !CoastalCampPlacement.IsWaterCamp(TraderId))
                {
                    CampGroundPad.Level(slot.transform, null, slot.transform.position, slot.transform.position.y - 0.1f, placement.Radius + 1f, placement.Radius, false);
                }
                // A saved layout stands in place of the blueprint for this one building.
                BlueprintLibrary.Blueprint saved = CampEdits.For(TraderId, marker.Index, marker.Source, placement.Blueprint);
                marker.Saved = saved != null;
                // The skip list applies only to the plan's blueprint, not to a saved layout.
                GameObject clone = BlueprintLibrary.Instantiate(saved ?? placement.Blueprint, slot.transform, out string source, saved == null ? CampBlueprintConfig.SkipFor(TraderId) : null);
                if (clone == null)
                {
                    Plugin.Log.LogWarning($"Camp {TraderId}: blueprint '{placement.Building.Blueprint}' not built - {source}");
                }
                else
                {
                    Plugin.Log.LogDebug($"Camp {TraderId}: blueprint '{placement.Building.Blueprint}' built ({source}), at x={placement.Position.x:0.#}, z={placement.Position.z:0.#}, rot={placement.RotationY:0}.");
                }
                if (clone != null && TraderId == "garvinia")
                {
                    // A separate levelling coroutine starts for each built garvinia building.
                    StartCoroutine(LevelFortress(clone.transform, slot.transform));
                }
                if (clone != null && TraderId == "mokra_dzika" && placement.Building.Blueprint == "home-on-stilts-dock")
                {
                    MokraSwampDecor.Ground(slot.transform, clone.transform, placement.Blueprint.Origin);
                    MokraSwampDecor.BuildHouse(slot.transform, placement.Blueprint.Origin);
                }
            }
            // Settling waits 3 s and the refit 1 s; the plan-based fit runs at once, so the
            // protection exists before anything is built in full.
            StartCoroutine(SettleProps(_built));
            FitProtection(plan);
            StartCoroutine(RefitToBuildings());

            if (Anchor != null)
            {
                // The anchor gets the same lift as the buildings.
                Anchor.transform.localPosition = plan.TraderPosition + Vector3.up * lift;
                Anchor.transform.localRotation = Quaternion.Euler(0f, plan.TraderRotationY, 0f);
                Anchor.FindFloor = plan.FindFloor;
                Anchor.Indoor = plan.Indoor;
                Anchor.SeatPrefab = plan.Seat;
                Anchor.SeatPull = plan.SeatPull;
                Anchor.RefreshHome();
            }
            if (Board != null && plan.BoardPosition.HasValue)
            {
                Vector3 home = plan.BoardPosition.Value + Vector3.up * lift;
                // Garvinia's board stands at the height of the main slot.
                if (TraderId == "garvinia" && _mainSlot != null)
                {
                    // This replaces the planned height plus the lift with the main slot's local
                    // height, which already includes the lift.
                    home.y = _mainSlot.localPosition.y;
                }
                Board.Relocate(home, plan.BoardRotationY, plan.BoardExact);
            }
            if (Caravan != null && plan.CaravanPosition.HasValue)
            {
                Caravan.Relocate(plan.CaravanPosition.Value + Vector3.up * lift, plan.CaravanRotationY);
            }
            if (Wagon != null && plan.WagonPosition.HasValue)
            {
                Wagon.Relocate(plan.WagonPosition.Value + Vector3.up * lift, plan.WagonRotationY);
            }
            if (Dummy != null && plan.DummyPosition.HasValue)
            {
                Dummy.Relocate(plan.DummyPosition.Value + Vector3.up * lift, plan.DummyRotationY);
            }
        }
    }
}
