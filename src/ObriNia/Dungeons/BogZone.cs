/*
 * Places a networked ground zone and runs it on every client that loads it. Spawn instantiates the
 * prefab, snaps it to the floor, and writes kind, radius, life, warning time, a tick timestamp and
 * an optional owner into the ZDO. Update reads those keys once, builds two line rings, and then
 * each frame works out the zone's age from network time. During the warning Look draws the filling
 * ring; after it, Apply slows or poisons only the local player, so each client handles its own
 * player. The ZDO owner removes the object once warning plus life has passed.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A ground zone kept on its ZDO, so every client draws the same one. After a
    /// warning time the Mist kind poisons and the Snare kind slows a player standing
    /// inside; a Mark only warns. It is drawn as line rings: the outer ring and a
    /// filling ring that grows through the warning.
    /// </summary>
    public sealed class BogZone : MonoBehaviour
    {
        /// <summary>
        /// Update treats a negative kind as settings not yet arrived, so kind values must stay
        /// non-negative. Look gives any kind other than Snare or Mist the orange Mark tint.
        /// </summary>
        internal const int Mist = 0, Snare = 1, Mark = 2;

        /// <summary>
        /// Spawn looks this name up in ZNetScene; if no prefab is registered under it, Spawn logs a
        /// warning and places nothing.
        /// </summary>
        internal static readonly string PrefabName = Host.Id("TD_BogZone");

        /// <summary>
        /// Spawn writes these keys and Update reads them, so a key renamed on one side makes the
        /// reader fall back to its defaults.
        /// </summary>
        private const string KindKey = "z_k", RadiusKey = "z_r", LifeKey = "z_l",
            WarnKey = "z_w", TimeKey = "z_t", OwnerKey = "z_o";

        /// <summary>
        /// Every setting is written straight after instantiation. A client that sees the object
        /// before KindKey reaches it keeps retrying in Update, because kind stays negative until
        /// then.
        /// </summary>
        internal static void Spawn(Vector3 at, int kind, float radius, float life, float warn, Character owner)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                Host.Log.LogWarning("IT dung: no zone prefab.");
                return;
            }

            // Snapping y before instantiation keeps the rings, puffs and the 2.5 m vertical check
            // in Apply relative to the floor, not to the point that was passed in.
            at.y = Ground(at);
            ZNetView view = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ZNetView>();
            // Without a valid view there is no ZDO to fill, so the zone gets no settings and
            // Update never activates it.
            if (view == null || !view.IsValid())
                return;

            ZDO zdo = view.GetZDO();
            zdo.Set(KindKey, kind);
            zdo.Set(RadiusKey, radius);
            zdo.Set(LifeKey, life);
            zdo.Set(WarnKey, warn);
            // Ticks are 100 ns units, which Update divides by 1e7 to get seconds. With no ZNet the
            // value is 1, so the key never holds the 0 that Update reads as missing.
            zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            if (owner != null)
                zdo.Set(OwnerKey, owner.GetZDOID());
        }

        /// <summary>
        /// Casts down from 3 m above p for 12 m, so it finds surfaces from 3 m above to 9 m below
        /// p. For example, with p.y = 10 and a floor at 4, the ray runs from 13 to 1 and returns 4.
        /// A miss keeps p.y.
        /// </summary>
        private static float Ground(Vector3 p)
        {
            // Start high and let the hit tell us.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                12f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))
                ? hit.point.y : p.y;
        }

        /// <summary>
        /// These are local copies of the ZDO settings, filled once when kind is first read.
        /// </summary>
        private float radius, life, warn;
        private ZDOID owner;
        private LineRenderer ring, fill;
        private GameObject disk;
        /// <summary>
        /// These are Time.time deadlines on this client: nextBite spaces out the slow or poison,
        /// and nextPuff spaces out the plume effects.
        /// </summary>
        private float nextBite, nextPuff;
        /// <summary>
        /// -1 marks that the ZDO settings have not been read yet; Update uses it as its one-time
        /// setup flag.
        /// </summary>
        private int kind = -1;
        private ZNetView nview;
        private static Material diskMaterial;

        private void Awake() { nview = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (nview == null || !nview.IsValid())
                return;

            ZDO zdo = nview.GetZDO();
            // Settings are read only once, so changes to the ZDO after setup are not picked up,
            // except for TimeKey, which is read every frame.
            if (kind < 0)
            {
                kind = zdo.GetInt(KindKey, -1);
                if (kind < 0)
                    return;
                // These defaults apply only if the matching key was never written.
                radius = zdo.GetFloat(RadiusKey, 4f);
                life = zdo.GetFloat(LifeKey, 6f);
                warn = zdo.GetFloat(WarnKey, 1.2f);
                owner = zdo.GetZDOID(OwnerKey);
                Build();
            }

            // If born is 0 or ZNet is missing, age stays 0, so the zone warns and never expires.
            long born = zdo.GetLong(TimeKey, 0L);
            float age = born == 0L || ZNet.instance == null ? 0f
                : (float)((ZNet.instance.GetTime().Ticks - born) / 1e7);
            // With warn 1.2 and life 6, the zone is active from 1.2 s and ends at 7.2 s.
            if (age >= warn + life)
            {
                // Every client stops drawing at that age, but only the ZDO owner destroys the
                // networked object, so it is removed once.
                if (nview.IsOwner() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // A mark only ever warns.
            bool active = age >= warn && kind != Mark;
            // Look runs before Apply and depends on the rings that Build created during setup.
            Look(age, active);
            if (active)
                Apply();
        }

        private void Build()
        {
            // The outer ring is slightly wider than the filling ring it contains.
            ring = Loop(0.14f);
            fill = Loop(0.1f);
        }

        /// <summary>
        /// Each ring is a child of the zone, but it uses world space, so Circle must write absolute
        /// positions. With loop set, the last of the 32 points joins back to the first.
        /// </summary>
        private LineRenderer Loop(float width)
        {
            GameObject go = new GameObject(Host.Id("TD_ZoneRing"));
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 32;
            line.startWidth = width;
            line.endWidth = width;
            line.material = BrotherLook.LineMaterial();
            line.shadowCastingMode = ShadowCastingMode.Off;
            return line;
        }

        /// <summary>
        /// Points are spaced evenly at i·2π/count radians. Because the 0.12 height is scaled by r
        /// too, a ring of radius 4 sits 0.48 m up, and a ring of radius 0 collapses onto the
        /// centre.
        /// </summary>
        private void Circle(LineRenderer lr, float r)
        {
            int count = lr.positionCount;
            for (int i = 0; i < count; i++)
            {
                float a = i * 2f * Mathf.PI / count;
                lr.SetPosition(i, transform.position + new Vector3(Mathf.Cos(a), 0.12f, Mathf.Sin(a)) * r);
            }
        }

        private void Look(float age, bool active)
        {
            Color tint = kind == Snare ? new Color(0.55f, 0.45f, 0.2f)
                       : kind == Mist ? new Color(0.35f, 0.9f, 0.3f)
                       : new Color(1f, 0.6f, 0.25f);

            if (!active)
            {
                // The warning: the ring brightens while the inner ring fills out to it.
                float k = Mathf.Clamp01(age / Mathf.Max(0.1f, warn));
                Color warning = tint;
                warning.a = 0.3f + 0.5f * k;
                ring.startColor = warning;
                ring.endColor = warning;
                Circle(ring, radius);
                fill.startColor = warning;
                fill.endColor = warning;
                Circle(fill, radius * k);
                return;
            }

            // Once the zone is active the filling ring is hidden for good, and the outer ring
            // drops to a fixed alpha of 0.35.
            fill.enabled = false;
            Color live = tint;
            live.a = 0.35f;
            ring.startColor = live;
            ring.endColor = live;
            Circle(ring, radius);

            // Plumes are played only when the local player is within 40 m, and on each client
            // separately.
            if (Time.time > nextPuff && Player.m_localPlayer != null
                && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 40f)
            {
                nextPuff = Time.time + (kind == Mist ? 0.4f : 0.65f);
                // Larger mist areas get denser plumes.
                int puffs = kind == Mist
                    ? Mathf.Max(2, Mathf.RoundToInt(radius * radius / 8f)) : 1;
                for (int i = 0; i < puffs; i++)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    // The square root spreads plumes evenly over the disk's area instead of
                    // bunching them at the centre.
                    float d = radius * Mathf.Sqrt(Random.value);
                    Vector3 at = transform.position + new Vector3(Mathf.Cos(a) * d, 0.05f, Mathf.Sin(a) * d);
                    if (kind == Mist)
                        Fx.Play("fx_BonemawSerpent_poisonbreath", at, Quaternion.LookRotation(Vector3.up, Vector3.forward), 2.2f, 0.7f);
                    else
                        Fx.Play("fx_gdking_rootspawn", at, Quaternion.identity, 3f, 0.5f);
                }
            }
        }

        /// <summary>
        /// Only the local player is checked, so each client applies the zone to its own player.
        /// </summary>
        private void Apply()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
                return;

            Vector3 off = player.transform.position - transform.position;
            // The test uses a cylinder: at most 2.5 m above or below the centre, and within radius
            // on the ground plane.
            if (Mathf.Abs(off.y) > 2.5f || new Vector2(off.x, off.z).magnitude > radius)
                return;

            if (kind == Snare)
            {
                // The snare re-applies the mired effect at most every 0.4 s while the player stays
                // inside.
                if (Time.time < nextBite)
                    return;
                nextBite = Time.time + 0.4f;
                player.GetSEMan().AddStatusEffect(BrotherLook.MiredHash, true, 0, 0f, -1);
                return;
            }

            if (kind == Mist)
            {
                if (Time.time < nextBite)
                    return;
                // Mist lands one 10-point poison hit per second at most. It cannot be dodged or
                // blocked and causes no stagger.
                nextBite = Time.time + 1f;
                HitData hit = new HitData();
                hit.m_damage.m_poison = 10f;
                hit.m_point = player.GetCenterPoint();
                hit.m_dir = Vector3.up;
                hit.m_staggerMultiplier = 0f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                hit.m_attacker = owner;
                player.Damage(hit);
            }
        }
    }
}
