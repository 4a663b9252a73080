/*
 * Hangs a trophy from a chain at the left hip of each player and swings it with simple physics. A
 * Harmony postfix on Player.Awake adds the component. The owning client writes the worn item names
 * to the player's ZDO, and every client with a graphics device reads that string and builds or
 * clears the trophy to match. Bones() finds the hip and leg bones and derives a rest-pose frame,
 * which Fit() uses to move the anchor outward past worn armour. Each LateUpdate carries the anchor
 * with the hips, then runs three substeps of gravity and collision against body capsules before
 * drawing the sagging chain.
 */
using HarmonyLib;
using ObriNia;
using ObriNia.Dungeons;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Chains
{
    internal sealed class TrophyChainVisual : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding the worn names joined by '|'; an empty value means nothing is shown.
        /// </summary>
        private const string Key = "it_trophychains";
        /// <summary>
        /// ChainShown is the visible chain length in metres and ChainWidth is the LineRenderer
        /// width.
        /// </summary>
        private const float ChainShown = 0.15f, ChainWidth = 0.048f;
        /// <summary>
        /// Anchor offset from the hips in metres: Left is the minimum sideways distance, and Up is
        /// the height along the rest up axis.
        /// </summary>
        private const float Left = 0.215f, Up = 0.05f;
        private const float TorsoRadius = 0.165f, ThighRadius = 0.095f;
        private const int Segments = 5;
        /// <summary>
        /// Jolt scales the vertical part of each inertial kick, Damping is the per-second velocity
        /// decay rate, Evening is the smoothing time constant for anchor velocity in seconds, and
        /// LargestChange caps one kick.
        /// </summary>
        private const float Jolt = 2f, Damping = 4f, Evening = 0.04f, LargestChange = 15f;

        private Player player;
        private ZNetView view;
        private VisEquipment visual;
        private SkinnedMeshRenderer body;
        private Transform hips, spine, upLeg, leg;
        /// <summary>
        /// Forward offset per slot, indexed alongside anchors and hanging, which all have a single
        /// slot.
        /// </summary>
        private static readonly float[] Forward = new float[] { 0f };
        private float nextWrite, nextFit;
        /// <summary>
        /// Anchor points in the hips bone's local space, turned into world points with
        /// hips.TransformPoint each frame.
        /// </summary>
        private readonly Vector3[] anchors = new Vector3[1];

        private ChainFit.Frame frame;
        /// <summary>
        /// Bind pose of the hips, mapping rest mesh space into hips-local space.
        /// </summary>
        private Matrix4x4 hipsPose;
        private Vector3 restHips, restLeft, restUp, restForward;
        /// <summary>
        /// Rest-mesh units per world metre, used to scale the metre offsets in Place.
        /// </summary>
        private float restUnits;
        /// <summary>
        /// True only when bind poses could be read; Fit runs only then.
        /// </summary>
        private bool posed;
        /// <summary>
        /// Lateral clearance measured by ChainFit; when it is above zero, Beyond keeps the trophy
        /// at least that far out along the left axis.
        /// </summary>
        private float side;
        /// <summary>
        /// Signature of the worn parts at the last fit, so Fit skips work while the outfit is
        /// unchanged.
        /// </summary>
        private string fitted = string.Empty;

        /// <summary>
        /// Simulation state for one trophy: End is the trophy's centre point and Belt is the
        /// smoothed anchor velocity.
        /// </summary>
        private sealed class Hanging
        {
            internal string Item = string.Empty;
            internal Transform Trophy;
            internal LineRenderer Chain;
            internal Vector3 Anchor, End, Velocity, Belt;
            internal float Length, Depth;
            internal bool Started;
        }

        private readonly Hanging[] hanging = new Hanging[1];

        /// <summary>
        /// Names string currently built, compared with the ZDO value each frame to decide when to
        /// rebuild.
        /// </summary>
        private string shown = string.Empty;
        /// <summary>
        /// Shared by every player's chain and created once.
        /// </summary>
        private static Material chainMaterial;
        private static Quaternion? standTurn;

        private void Awake()
        {
            player = GetComponent<Player>();
            view = GetComponent<ZNetView>();
            visual = GetComponent<VisEquipment>();
        }

        private void OnDestroy()
        {
            Clear();
        }

        /// <summary>
        /// Destroys the trophy and chain objects and empties shown, so the next LateUpdate rebuilds
        /// from the ZDO value.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < hanging.Length; i++)
            {
                Hanging h = hanging[i];
                if (h == null) continue;
                if (h.Trophy != null) UnityEngine.Object.Destroy(h.Trophy.gameObject);
                if (h.Chain != null) UnityEngine.Object.Destroy(h.Chain.gameObject);
                hanging[i] = null;
            }
            shown = string.Empty;
        }

        private void LateUpdate()
        {
            if (player == null || view == null || !view.IsValid()) return;
            ZDO zdo = view.GetZDO();

            // Only the owner writes, at most every 0.25 s, and only when the value changed, which
            // keeps ZDO traffic low.
            if (view.IsOwner() && Time.time >= nextWrite)
            {
                nextWrite = Time.time + 0.25f;
                if (Keychains.Of(player) != null)
                {
                    Keychains.Sweep(player);
                    string[] worn = Keychains.Worn(player);
                    string want = worn.All(n => string.IsNullOrEmpty(n)) ? string.Empty
                        : string.Join("|", worn);
                    if (zdo.GetString(Key, string.Empty) != want) zdo.Set(Key, want);
                    ChainBonus.Keep(player, worn[0]);
                }
            }

            // On a headless server the networking above still runs, but nothing is drawn.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            string wanted = zdo.GetString(Key, string.Empty);
            if (player.IsDead()) wanted = string.Empty;
            if (visual == null || visual.m_bodyModel == null) return;
            // A new body model needs its bones found again; if that fails, this returns and it is
            // retried next frame.
            if (visual.m_bodyModel != body && !Bones()) return;
            if (wanted != shown) Build(wanted);
            if (shown.Length == 0) return;

            if (posed && Time.time >= nextFit)
            {
                nextFit = Time.time + 1f;
                Fit();
            }

            // dt is capped at 0.05 s so a long frame cannot launch the trophy.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;

            for (int i = 0; i < hanging.Length; i++)
            {
                Hanging h = hanging[i];
                if (h == null) continue;
                // Follow receives the raw deltaTime rather than the capped dt.
                Follow(h, hips.TransformPoint(anchors[i]), Time.deltaTime);
            }

            // Three substeps of dt/3, each integrating before constraints, keep collisions stable:
            // at dt 0.03 each step is 0.01 s.
            float step = dt / 3f;
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Hanging h in hanging)
                {
                    if (h != null) Swing(h, step);
                }
                foreach (Hanging h in hanging)
                {
                    if (h != null) Hold(h);
                }
            }
            foreach (Hanging h in hanging)
            {
                if (h != null) Draw(h, dt);
            }
        }

        /// <summary>
        /// Returns false, leaving body unset, when any of the seven bones is missing. Otherwise it
        /// sets the anchors and frame, then clears the trophy so it is rebuilt on the new body.
        /// </summary>
        private bool Bones()
        {
            SkinnedMeshRenderer rend = visual.m_bodyModel;
            Transform[] bones = rend.bones;
            hips = Bone("Hips", bones);
            spine = Bone("Spine", bones);
            upLeg = Bone("LeftUpLeg", bones);
            leg = Bone("LeftLeg", bones);
            Transform r = Bone("RightUpLeg", bones), foot = Bone("LeftFoot", bones), toe = Bone("LeftToeBase", bones);
            if (hips == null || spine == null || upLeg == null || leg == null || r == null || foot == null || toe == null)
            {
                return false;
            }
            Mesh mesh = rend.sharedMesh;
            Matrix4x4[] poses = null;
            try { poses = mesh != null ? mesh.bindposes : null; }
            catch (Exception x) { Plugin.Log.LogWarning("Trophy chains: the body's rest pose cannot be read, the hip is taken as it stands now: " + x.Message); }
            for (int i = 0; i < anchors.Length; i++)
            {
                if (poses != null && poses.Length == bones.Length)
                {
                    Vector3 barH = At(hips, bones, poses), barUL = At(upLeg, bones, poses), barR = At(r, bones, poses);
                    // Rest axes: left runs from the right thigh to the left thigh, up is
                    // hips-to-spine made perpendicular to left, and forward is their cross
                    // product.
                    Vector3 aL = (barUL - barR).normalized;
                    Vector3 aU = Vector3.ProjectOnPlane(At(spine, bones, poses) - barH, aL).normalized;
                    Vector3 aF = Vector3.Cross(-aL, aU).normalized;
                    // Forward is flipped if it points against the foot-to-toe direction, so it
                    // faces where the toes point.
                    if (Vector3.Dot(At(toe, bones, poses) - At(foot, bones, poses), aF) < 0f) aF = -aF;
                    // Ratio of the thighs' rest-space distance to their current world distance,
                    // giving mesh units per metre.
                    restUnits = (barUL - barR).magnitude / Mathf.Max(0.01f, Vector3.Distance(upLeg.position, r.position));
                    restHips = barH; restLeft = aL; restUp = aU; restForward = aF;
                    hipsPose = poses[Array.IndexOf(bones, hips)];
                    Place(i, Left);
                }
                else
                {
                    Transform p = player.transform;
                    anchors[i] = hips.InverseTransformPoint(hips.position - p.right * Left + p.up * Up + p.forward * Forward[i]);
                }
            }
            body = rend;
            posed = poses != null && poses.Length == bones.Length;
            if (posed)
            {
                frame = new ChainFit.Frame
                {
                    Left = hipsPose.MultiplyVector(restLeft).normalized,
                    Up = hipsPose.MultiplyVector(restUp).normalized,
                    Forward = hipsPose.MultiplyVector(restForward).normalized,
                    Metre = hips.TransformVector(Vector3.right).magnitude
                };
            }
            fitted = string.Empty;
            side = 0f;
            Clear();
            return true;
        }

        /// <summary>
        /// Builds the offset in metres along the rest axes, scales it into mesh units, and maps it
        /// through hipsPose into hips-local space.
        /// </summary>
        private void Place(int i, float lateral)
        {
            anchors[i] = hipsPose.MultiplyPoint3x4(restHips + (restLeft * lateral + restUp * Up + restForward * Forward[i]) * restUnits);
        }

        private void Fit()
        {
            try
            {
                List<ChainFit.Part> worn = ChainFit.Parts(visual);
                string signature = ChainFit.Signature(worn);
                if (signature == fitted) return;
                fitted = signature;
                float outer;
                ChainFit.Measure(worn, hips, frame, hipsPose, Up, 0.39f, out outer, out side);
                for (int i = 0; i < anchors.Length; i++)
                {
                    // The anchor sits 0.024 m beyond the outermost worn part, but never nearer
                    // than Left.
                    Place(i, Mathf.Max(Left, outer + 0.024f));
                }
            }
            catch (Exception x) { ObriNia.LogLimit.Warn(Plugin.Log, "chain.fit", "Keychain fit failed: " + x); }
        }

        /// <summary>
        /// Slots whose name is empty or whose Make fails stay null. shown is set anyway, so a
        /// failed slot is not retried until the ZDO value changes; a missing material leaves shown
        /// empty, so it is retried every frame.
        /// </summary>
        private void Build(string wanted)
        {
            Clear();
            if (wanted.Length == 0) return;
            if (ChainMaterial() == null) return;
            string[] names = wanted.Split('|');
            for (int i = 0; i < hanging.Length && i < names.Length; i++)
            {
                if (names[i].Length == 0) continue;
                try
                {
                    hanging[i] = Make(names[i]);
                }
                catch (Exception x) { Plugin.Log.LogWarning("Trophy chain " + names[i] + " could not be drawn: " + x.Message); }
            }
            shown = wanted;
            Plugin.Log.LogInfo("Keychain drawn: " + wanted + (posed ? "" : " (not fitted: the body's rest pose cannot be read)"));
        }

        private static Material ChainMaterial()
        {
            if (chainMaterial != null) return chainMaterial;
            // The texture is copied from the grappling point prefab's line, and the material is
            // cached only once that succeeds.
            GameObject holder = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("GrapplingPoint") : null;
            LineRenderer line = holder != null ? holder.GetComponent<LineRenderer>() : null;
            if (line == null || line.sharedMaterial == null) return null;
            chainMaterial = new Material(line.sharedMaterial) { name = "IT trophy chain" };
            chainMaterial.mainTextureScale = new Vector2(10f, 1f);
            return chainMaterial;
        }

        /// <summary>
        /// Returns null when the item prefab has no "attach" child. The trophy is a copy of that
        /// child under a stand rotated like an item stand, with colliders removed and its layer set
        /// to match the body.
        /// </summary>
        private Hanging Make(string name)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db != null ? db.GetItemPrefab(name) : null;
            Transform mount = prefab != null ? prefab.transform.Find("attach") : null;
            if (mount == null) return null;
            int layer = visual.m_bodyModel.gameObject.layer;

            Transform root = new GameObject("IT trophy " + name).transform;
            Transform stand = new GameObject("stand").transform;
            stand.SetParent(root, false);
            stand.localRotation = StandTurn();

            GameObject trophy = UnityEngine.Object.Instantiate(mount.gameObject, stand, false);
            trophy.SetActive(true);
            trophy.transform.localPosition = mount.localPosition;
            trophy.transform.localRotation = mount.localRotation * Quaternion.Euler(ItemTurn(prefab));
            trophy.transform.localScale = mount.localScale;
            foreach (Collider c in trophy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            // The drawn renderers are recorded before the LOD groups are destroyed, and then every
            // other mesh renderer is hidden.
            List<Renderer> shown = TrophyChains.Drawn(trophy.transform).ToList();
            foreach (LODGroup lod in trophy.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (Renderer r in trophy.GetComponentsInChildren<Renderer>(true))
            {
                if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = shown.Contains(r);
            }
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            float drop = 0.12f, depth = drop;
            Bounds bounds;
            if (TrophyChains.Bounds(root, stand, out bounds))
            {
                // The stand is moved so the bounds' centre lands on the root, and the half-height
                // and half-depth become the drop and collision padding.
                stand.localPosition -= bounds.center;
                drop = bounds.extents.y;
                depth = bounds.extents.z;
            }

            if (trophy.GetComponentInChildren<SkullFire>(true) != null)
            {
                root.gameObject.AddComponent<ChainFire>().Factor = TrophyChains.FactorOf(name);
            }

            GameObject linkHolder = new GameObject("IT trophy chain line") { layer = layer };
            LineRenderer line = linkHolder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Segments + 1;
            line.widthMultiplier = ChainWidth;
            line.textureMode = LineTextureMode.Tile;
            line.alignment = LineAlignment.View;
            line.sharedMaterial = ChainMaterial();
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;

            // Length is the visible chain plus half the trophy height, because End is the trophy's
            // centre.
            return new Hanging { Item = name, Trophy = root, Chain = line, Length = ChainShown + drop, Depth = depth };
        }

        private static Quaternion StandTurn()
        {
            if (standTurn.HasValue) return standTurn.Value;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("itemstand") : null;
            ItemStand stand = prefab != null ? prefab.GetComponent<ItemStand>() : null;
            // This fixed rotation is returned when the item stand is unavailable; it is not
            // cached, so the lookup is tried again next time.
            if (stand == null || stand.m_attachOther == null)
            {
                return new Quaternion(0f, 0.7071068f, 0.7071068f, 0f);
            }
            standTurn = Quaternion.Inverse(prefab.transform.rotation) * stand.m_attachOther.rotation;
            return standTurn.Value;
        }

        private static Vector3 ItemTurn(GameObject prefab)
        {
            // Uses the rotation of the first item-stand offset that includes the Floor
            // orientation.
            List<ItemStand.OrientationSettings> wanted = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemStandOffsets;
            if (wanted == null) return Vector3.zero;
            foreach (ItemStand.OrientationSettings o in wanted)
            {
                if ((o.m_orientations & ItemStand.ItemOrientations.Floor) != 0) return o.m_rotation;
            }
            return Vector3.zero;
        }

        private static void Follow(Hanging h, Vector3 anchor, float time)
        {
            // On the first frame, or when the anchor jumps more than 1.5 m (sqrMagnitude 2.25),
            // the trophy is reset to hang straight down at rest.
            if (!h.Started || (anchor - h.Anchor).sqrMagnitude > 2.25f)
            {
                h.Anchor = anchor;
                h.End = anchor + Vector3.down * h.Length;
                h.Belt = h.Velocity = Vector3.zero;
                h.Started = true;
                return;
            }
            // Exponential smoothing of anchor velocity: at time 0.02 the blend is 1 - e^-0.5,
            // about 0.39.
            Vector3 belt = Vector3.Lerp(h.Belt, (anchor - h.Anchor) / time, 1f - Mathf.Exp(-time / Evening));
            Vector3 kick = Vector3.ClampMagnitude(belt - h.Belt, LargestChange);
            // The change in smoothed velocity is subtracted from the trophy, so it lags when the
            // hips accelerate, and vertical kicks are doubled.
            h.Velocity -= new Vector3(kick.x, kick.y * Jolt, kick.z);
            // End is carried rigidly with the anchor, so only the kick makes it swing.
            h.End += anchor - h.Anchor;
            h.Anchor = anchor;
            h.Belt = belt;
        }

        private static void Swing(Hanging h, float dt)
        {
            // Gravity is added and the velocity decayed by e^(-4 dt) before moving End.
            h.Velocity = (h.Velocity + Physics.gravity * dt) * Mathf.Exp(-Damping * dt);
            h.End += h.Velocity * dt;
        }

        /// <summary>
        /// Constraints applied in order: rope length, no rising above the anchor, the torso and
        /// left-thigh capsules, then the side clearance.
        /// </summary>
        private void Hold(Hanging h)
        {
            Vector3 arm = h.End - h.Anchor;
            float len = arm.magnitude;
            if (len > h.Length)
            {
                Vector3 dir = arm / len;
                h.End = h.Anchor + dir * h.Length;
                float fast = Vector3.Dot(h.Velocity, dir);
                // Only the outward speed along the rope is removed, which leaves the swing intact.
                if (fast > 0f) h.Velocity -= dir * fast;
            }
            if (h.End.y > h.Anchor.y)
            {
                h.End.y = h.Anchor.y;
                if (h.Velocity.y > 0f) h.Velocity.y = 0f;
            }
            Outside(h, hips.position, spine.position, TorsoRadius);
            Outside(h, upLeg.position, leg.position, ThighRadius);
            if (side > 0f) Beyond(h);
        }

        private void Beyond(Hanging h)
        {
            Vector3 barbell = hips.TransformDirection(frame.Left).normalized;
            // Shortfall between End's projection on the hips' left axis and side plus the trophy
            // depth.
            float need = side + h.Depth - Vector3.Dot(h.End - hips.position, barbell);
            if (need <= 0f) return;
            Push(h, barbell * need);
        }

        private static void Push(Hanging h, Vector3 push)
        {
            h.End += push;
            Vector3 dir = push.normalized;
            float into = Vector3.Dot(h.Velocity, dir);
            // Cancels only the velocity heading back into the obstacle.
            if (into < 0f) h.Velocity -= dir * into;
        }

        private void Outside(Hanging h, Vector3 from, Vector3 to, float radius)
        {
            Vector3 span = to - from;
            // Closest point on the bone segment, clamped to its ends; a near-zero segment uses its
            // start.
            float along = span.sqrMagnitude > 0.000001f
                ? Mathf.Clamp01(Vector3.Dot(h.End - from, span) / span.sqrMagnitude) : 0f;
            Vector3 normal = h.End - (from + span * along);
            float dist = normal.magnitude;
            // Example: a torso radius of 0.165 plus a depth of 0.1 gives a keep of 0.265, so an
            // End 0.2 away is pushed out 0.065.
            float keep = radius + h.Depth;
            if (dist >= keep) return;
            Vector3 dir = dist > 0.0001f ? normal / dist : -player.transform.right;
            // A direction toward the player's right has its right component flipped, so pushes
            // always go to the left side.
            if (Vector3.Dot(dir, -player.transform.right) < 0f) dir = Vector3.Reflect(dir, player.transform.right);
            Push(h, dir * (keep - dist));
        }

        private void Draw(Hanging h, float dt)
        {
            Vector3 arm = h.End - h.Anchor;
            float len = arm.magnitude;
            // A slack chain sags in a parabola with 4t(1-t) peaking at curve: with Length 0.3 and
            // len 0.2, curve is sqrt(0.375·0.2·0.1), about 0.087.
            float curve = len < h.Length ? Mathf.Sqrt(0.375f * Mathf.Max(len, 0.02f) * (h.Length - len)) : 0f;
            for (int i = 0; i <= Segments; i++)
            {
                float t = i / (float)Segments;
                h.Chain.SetPosition(i, Vector3.Lerp(h.Anchor, h.End, t) + Vector3.down * (curve * 4f * t * (1f - t)));
            }

            Vector3 face = Vector3.ProjectOnPlane(-player.transform.right, Vector3.up);
            if (face.sqrMagnitude < 0.0001f) face = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            Quaternion want = Quaternion.LookRotation(face.normalized, Vector3.up);
            h.Trophy.position = h.End;
            // The trophy faces the player's left; it snaps when more than 90° off and otherwise
            // eases in at rate 8.
            h.Trophy.rotation = Quaternion.Angle(h.Trophy.rotation, want) > 90f
                ? want : Quaternion.Slerp(h.Trophy.rotation, want, 1f - Mathf.Exp(-8f * dt));

            // Trophy and chain are hidden whenever the body model is inactive or disabled, toggled
            // only when that changes.
            bool seen = visual.m_bodyModel.gameObject.activeInHierarchy && visual.m_bodyModel.enabled;
            if (h.Trophy.gameObject.activeSelf != seen)
            {
                h.Trophy.gameObject.SetActive(seen);
                h.Chain.gameObject.SetActive(seen);
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        internal static class PlayerAwakePatch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance.GetComponent<TrophyChainVisual>() == null)
                {
                    __instance.gameObject.AddComponent<TrophyChainVisual>();
                }
            }
        }

        private static Transform Bone(string name, Transform[] bones)
        {
            return bones.FirstOrDefault(b => b != null && b.name == name);
        }

        /// <summary>
        /// Rest position of a bone in mesh space: the inverse bind pose applied to the bone's own
        /// origin.
        /// </summary>
        private static Vector3 At(Transform bone, Transform[] bones, Matrix4x4[] poses)
        {
            return poses[Array.IndexOf(bones, bone)].inverse.MultiplyPoint3x4(Vector3.zero);
        }
    }
}
