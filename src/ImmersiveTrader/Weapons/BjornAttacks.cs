/*
 * Fires the two staff attacks and builds the hits they deal. A postfix on Attack.Start runs for
 * the local player: it turns him to his aim, then for the "wisp" variant calls Do, which launches
 * the ball through Launch. Do sends any other kind to Throw, which gives the owner's pendulum two
 * callbacks: ThrowStep sweeps each step of the swing for a target, and ThrowBack strikes at the
 * end if nothing was met. A strike damages the foe, spawns the explosion and passes the lightning
 * on through Jump. Bang, which other code can call, makes the burst where a ball ends and lays the
 * poison cloud. Every damage value comes from Hit, and the static hit buffers are shared by every
 * cast.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Weapons
{
    // The two staff attacks: a ball launched as a projectile, which bursts
    // and leaves a poison cloud, and a skull thrown on the pendulum, which
    // strikes the first enemy or surface it sweeps into, explodes, and
    // chains lightning to nearby enemies.
    internal static class BjornAttacks
    {
        // Layers the thrown skull sweeps against.
        private static readonly int Mask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "character_net",
            "character_ghost", "hitbox", "character_noenv", "vehicle");

        // Layers the aim ray stops at.
        private static readonly int AimMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece",
            "piece_nonsolid", "terrain", "character", "character_net",
            "vehicle");

        /// <summary>
        /// Scratch buffers for the non-allocating casts. At most 24 hits are reported per cast and
        /// any further ones are dropped. Each cast overwrites what the last one left.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        private static readonly RaycastHit[] AimHits = new RaycastHit[24];

        /// <summary>
        /// Accessor for the private rigidbody field of Character, so Face can turn the physics body
        /// along with the transform.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body
            = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>
        /// The pendulum is looked up on every call, but only the throw uses it; any kind other than
        /// "wisp" counts as a throw.
        /// </summary>
        internal static void Do(BjornStaff.Variant v, Humanoid owner, ItemDrop.ItemData weapon)
        {
            BjornPendulum pendulum = BjornPendulum.Of(owner);
            if (v.Kind == "wisp") { Wisp(owner, weapon); }
            else { Throw(owner, weapon, pendulum); }
        }

        // --- ingredients ----------------------------------------------------

        private static HitData Hit(Humanoid owner, ItemDrop.ItemData weapon,
            float push, Func<HitData.DamageTypes, HitData.DamageTypes> pick)
        {
            // Builds one hit from the weapon's stats. The pick function chooses which damage types
            // carry over and scales them. A random skill factor then scales both the damage and
            // the push. Status effects get the last say through ModifyAttack. These hits can be
            // neither blocked nor dodged.
            HitData hit = new HitData();
            hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
            hit.m_backstabBonus = weapon.m_shared.m_backstabBonus;
            hit.m_skillLevel = owner.GetSkillLevel(weapon.m_shared.m_skillType);
            hit.m_itemLevel = (short)weapon.m_quality;
            hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_skill = weapon.m_shared.m_skillType;
            hit.m_skillRaiseAmount = 1f;
            hit.SetAttacker(owner);
            hit.m_hitType = owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            // Example: with Share(0.5f), a weapon with spirit 40 and poison 20 gives 20 and 10. A
            // skill factor of 0.9 makes those 18 and 9, and a push of 36 becomes 32.4.
            float skill = owner.GetRandomSkillFactor(weapon.m_shared.m_skillType);
            hit.m_damage = pick(weapon.GetDamage());
            hit.m_damage.Modify(skill);
            hit.m_pushForce = push * skill;
            owner.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref hit);
            return hit;
        }

        /// <summary>
        /// Keeps only spirit and poison, each multiplied by k; every other damage type in the
        /// result is zero.
        /// </summary>
        private static Func<HitData.DamageTypes, HitData.DamageTypes> Share(float k)
        {
            return d => new HitData.DamageTypes { m_spirit = d.m_spirit * k, m_poison = d.m_poison * k };
        }

        /// <summary>
        /// Like Share, but carries spirit and lightning instead of spirit and poison.
        /// </summary>
        private static Func<HitData.DamageTypes, HitData.DamageTypes> Spirit(float k)
        {
            return d => new HitData.DamageTypes { m_spirit = d.m_spirit * k, m_lightning = d.m_lightning * k };
        }

        private static GameObject Spawn(string prefabName, Vector3 at, Quaternion rotation,
            Humanoid owner, ItemDrop.ItemData weapon, HitData hit)
        {
            // Instantiates the named prefab at the given pose. It returns null with a warning when
            // there is no scene or no such prefab, so callers must allow a null result. Any
            // IProjectile on the instance is given the owner, weapon and hit with a zero velocity.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Bjorn staff: the prefab " + prefabName + " is not in the scene.");
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, rotation);
            IProjectile projectile = instance.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(owner, Vector3.zero, 0f, hit, weapon, null);
            }
            return instance;
        }

        private static float GroundY(Vector3 p)
        {
            // Height of the ground under p from the zone system; falls back to p's own y when
            // there is no zone system or the lookup fails.
            float ground = 0f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out ground))
            {
                return ground;
            }
            return p.y;
        }

        // Turns him, and his body, to the yaw he is looking along.
        internal static void Face(Humanoid owner)
        {
            owner.transform.rotation = owner.GetLookYaw();
            Rigidbody body = Body(owner);
            if (body != null) body.rotation = owner.transform.rotation;
        }

        // Where he is aiming: the nearest hit along the look, at most 60
        // metres out.
        internal static Vector3 AimPoint(Humanoid owner)
        {
            // The aim ray runs at most 60 m. If nothing valid is hit, the aim point is 60 m along
            // the look.
            Vector3 look = owner.GetLookDir();
            // The local player aims from the camera, everyone else from the eyes.
            Vector3 from = GameCamera.instance != null && owner == Player.m_localPlayer
                ? GameCamera.instance.transform.position
                : owner.GetEyePoint();
            // The reported hits are not sorted, so the loop below searches them for the nearest.
            int count = Physics.RaycastNonAlloc(from, look, AimHits, 60f, AimMask,
                QueryTriggerInteraction.Ignore);
            float nearest = 60f;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = AimHits[i];
                // Skips colliders belonging to the owner's own hierarchy, and anything nearer than
                // 0.3 m, so his own body cannot cut the aim short.
                if (hit.collider == null
                    || hit.collider.transform.IsChildOf(owner.transform) || hit.distance < 0.3f)
                {
                    continue;
                }
                if (hit.distance < nearest) nearest = hit.distance;
            }
            return from + look * nearest;
        }

        internal static Vector3 AimDir(Humanoid owner, Vector3 from)
        {
            // Aims from a launch point toward AimPoint. It falls back to the plain look direction
            // when the aim point is under 1.5 m from that point. It also falls back when the aim
            // strays from the look by a dot product below 0.6, which is more than about 53
            // degrees.
            Vector3 look = owner.GetLookDir();
            Vector3 dir = AimPoint(owner) - from;
            if (dir.magnitude < 1.5f) return look;
            dir.Normalize();
            return Vector3.Dot(dir, look) >= 0.6f ? dir : look;
        }

        private static Vector3 Muzzle(Humanoid owner)
        {
            // Flattens the look to the horizontal. If the look is nearly vertical (horizontal part
            // under 0.1), his forward is used instead. The muzzle sits 1.35 m up and 0.7 m ahead
            // of his position.
            Vector3 look = owner.GetLookDir();
            look.y = 0f;
            look = look.sqrMagnitude > 0.01f ? look.normalized : owner.transform.forward;
            return owner.transform.position + Vector3.up * 1.35f + look * 0.7f;
        }

        // --- the ball -------------------------------------------------------

        private static void Wisp(Humanoid owner, ItemDrop.ItemData weapon)
        {
            // The shot leaves in front of him, at chest height.
            Vector3 orbOrigin = Muzzle(owner);
            Vector3 orbDir = AimDir(owner, orbOrigin);
            // The ball is generation 0, flies at 9 m/s, and carries 35% of the weapon's spirit and
            // poison on a direct hit.
            Launch("IT_BjornWisp", orbOrigin, orbDir, 9f, owner, weapon, 0, 0.35f);
            // The point 12 m along the aim is used only in the log line.
            Plugin.Log.LogInfo("Wispcaller: a ball leaves for " + (orbOrigin + orbDir * 12f)
                + " (aimed " + orbDir.ToString("0.00") + ").");
        }

        private static GameObject Launch(string prefabName, Vector3 at, Vector3 dir,
            float speed, Humanoid owner, ItemDrop.ItemData weapon, int generation, float directShare)
        {
            // Same lookup as Spawn, but this prefab gets a real velocity, dir times speed, so dir
            // should be a unit vector.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Wispcaller: the prefab " + prefabName + " is not in the scene.");
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(dir));
            // Push is 18 for the ball and 10 for any later generation; directShare scales its
            // contact damage.
            HitData hit = Hit(owner, weapon, generation > 0 ? 10f : 18f, Share(directShare));
            BjornWispEnd end = instance.GetComponent<BjornWispEnd>();
            if (end != null)
            {
                // The end component is handed the owner, weapon, generation and flight direction
                // before the projectile is set up.
                end.Owner = owner; end.Weapon = weapon; end.Generation = generation; end.Direction = dir;
            }
            IProjectile projectile = instance.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(owner, dir * speed, 0f, hit, weapon, null);
            }
            return instance;
        }

        private static void Shrink(GameObject go, float size, float seconds)
        {
            // Scales the Aoe radius and the ground effect by size. The Aoe lifetime is replaced
            // only when seconds is positive, so Bang's 0 keeps the prefab's own. A null object is
            // ignored.
            if (go == null) return;
            Aoe aoe = go.GetComponent<Aoe>();
            if (aoe != null) { aoe.m_radius *= size; if (seconds > 0f) aoe.m_ttl = seconds; }
            BjornGroundFx fx = go.GetComponent<BjornGroundFx>();
            if (fx != null) fx.Scale = size;
        }

        internal static void Bang(Humanoid owner, ItemDrop.ItemData weapon, Vector3 point,
            int generation, Vector3 incoming, Vector3 normal, bool struckCharacter)
        {
            // Without an owner or weapon no hit can be built, so nothing happens.
            if (owner == null || weapon == null) return;
            // Any generation above 0 is a piece. A piece deals 30% instead of 50%, pushes 22
            // instead of 36, and bursts at 0.35 of the full area.
            bool piece = generation > 0;
            float damaging = piece ? 0.35f : 1f;
            HitData hit = Hit(owner, weapon, piece ? 22f : 36f, Share(piece ? 0.3f : 0.5f));
            hit.m_point = point;
            Shrink(Spawn("IT_BjornWispBang", point, Quaternion.identity, owner, weapon, hit),
                damaging, 0f);
            Plugin.Log.LogInfo("Wispcaller: " + (piece ? "a piece" : "the ball") + " ends at " + point
                + " (spirit " + hit.m_damage.m_spirit.ToString("0")
                + ", poison " + hit.m_damage.m_poison.ToString("0") + ").");
            // Only the ball itself, never a piece, leaves the poison cloud.
            if (!piece) Cloud(owner, weapon, point);
        }

        private static void Cloud(Humanoid owner, ItemDrop.ItemData weapon, Vector3 point)
        {
            Vector3 p = point;
            // The cloud goes 0.1 m above the ground under the burst, so a ball that bursts in the
            // air still lays its cloud on the ground.
            p.y = GroundY(point) + 0.1f;
            // Carries only 30% of the weapon's poison and no push.
            HitData hit = Hit(owner, weapon, 0f, d => new HitData.DamageTypes { m_poison = d.m_poison * 0.3f });
            hit.m_point = p;
            Spawn("IT_BjornGreenFire", p, Quaternion.identity, owner, weapon, hit);
            Plugin.Log.LogInfo("Wispcaller: the gas cloud settles at " + p
                + " (poison " + hit.m_damage.m_poison.ToString("0") + " a second).");
        }

        private static void Split(Humanoid owner, ItemDrop.ItemData weapon, Vector3 point,
            Vector3 incoming, Vector3 normal, bool struckCharacter)
        {
            float turn = UnityEngine.Random.value * 6.2831855f;
            Vector3 from = point + Vector3.up * 0.35f;
            for (int i = 0; i < 8; i++)
            {
                float r = 3.0f * Mathf.Sqrt((i + 0.5f) / 8f);
                float angle = turn + i * 2.39996f;
                Vector3 target = new Vector3(point.x + Mathf.Cos(angle) * r, 0f,
                    point.z + Mathf.Sin(angle) * r);
                target.y = GroundY(target);
                float time = UnityEngine.Random.Range(0.6f, 0.9f);
                Vector3 flat = new Vector3(target.x - from.x, 0f, target.z - from.z) / time;
                float gravity = 7f * time * time;
                float up = (target.y - from.y + gravity) / time;
                Vector3 v = flat + Vector3.up * up;
                Launch("IT_BjornWispPiece", from, v.normalized, v.magnitude, owner, weapon, 1, 0.1f);
            }
        }

        // Lightning jumps to the two nearest enemies within seven metres.
        private static void Jump(Humanoid owner, ItemDrop.ItemData weapon, Vector3 from, Character struckChar)
        {
            // The spread effect is optional; the chained damage is dealt even when its prefab is
            // missing.
            GameObject spread = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_chainlightning_spread") : null;
            // Picks living enemies of the owner within 7 m of the strike (the squared distance is
            // checked against 49). The owner and the enemy struck directly are left out. They are
            // sorted by distance and at most two are kept. ToList runs the whole query before any
            // damage is dealt.
            foreach (Character chained in Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && c != owner && c != struckChar
                    && BaseAI.IsEnemy(owner, c)
                    && (c.GetCenterPoint() - from).sqrMagnitude < 7f * 7f)
                .OrderBy(c => (c.GetCenterPoint() - from).sqrMagnitude).Take(2).ToList())
            {
                Vector3 to = chained.GetCenterPoint();
                Vector3 d = to - from;
                float dist = d.magnitude;
                // Each chained enemy gets its own hit: 40% of spirit and lightning with a push of
                // 30. It points from the strike toward the target, or along his forward if the two
                // points coincide.
                HitData hit = Hit(owner, weapon, 30f, Spirit(0.4f));
                hit.m_point = to;
                hit.m_dir = dist > 0.01f ? d / dist : owner.transform.forward;
                chained.Damage(hit);
                if (spread != null && dist > 0.1f)
                {
                    GameObject fx = UnityEngine.Object.Instantiate(spread,
                        from + Vector3.up * 0.2f, Quaternion.LookRotation(hit.m_dir));
                    // The effect is scaled uniformly by the distance and two of its child parts
                    // are removed; a missing child is skipped.
                    fx.transform.localScale = Vector3.one * dist;
                    foreach (string core in new[] { "Lightning/smoke", "Lightning/Sparks" })
                    {
                        Transform t = fx.transform.Find(core);
                        if (t != null) UnityEngine.Object.Destroy(t.gameObject);
                    }
                }
                Plugin.Log.LogInfo("Tethered Storm: the lightning jumps to " + chained.name
                    + " (" + dist.ToString("0.0") + " m).");
            }
        }

        // The skull sweeps along each pendulum step until it meets an enemy
        // or a surface; if it meets nothing it strikes where the throw ends.
        private static void Throw(Humanoid owner, ItemDrop.ItemData weapon, BjornPendulum pendulum)
        {
            // Does nothing without a pendulum or while a throw is already in flight.
            if (pendulum == null || pendulum.Throwing) return;
            Vector3 origin = pendulum.TrophyPosition;
            // The direction is fixed when the throw starts and is reused for the fallback strike.
            Vector3 dir = AimDir(owner, origin);
            // Shared by both callbacks, so whichever strikes first sets it and the other then does
            // nothing.
            bool done = false;
            // A foe takes a direct hit of 75% spirit and lightning with a push of 110. Every
            // strike, foe or not, spawns a 50% explosion with a push of 95 and chains lightning to
            // others nearby.
            Action<Vector3, Character, Vector3, Collider> strike = (point, foe, direction, collider) =>
            {
                done = true;
                string foeText = "";
                if (foe != null)
                {
                    HitData hit = Hit(owner, weapon, 110f, Spirit(0.75f));
                    hit.m_point = point;
                    hit.m_dir = direction;
                    hit.m_hitCollider = collider;
                    foe.Damage(hit);
                    foeText = " (spirit " + hit.m_damage.m_spirit.ToString("0")
                        + ", lightning " + hit.m_damage.m_lightning.ToString("0") + ")";
                }
                HitData blast = Hit(owner, weapon, 95f, Spirit(0.5f));
                blast.m_point = point;
                Spawn("IT_BjornStormBang", point, Quaternion.identity, owner, weapon, blast);
                Jump(owner, weapon, point, foe);
                Plugin.Log.LogInfo("Tethered Storm: the skull ends at "
                    + (foe != null ? foe.name : "the ground or the air") + " at " + point + foeText
                    + " (explosion spirit " + blast.m_damage.m_spirit.ToString("0")
                    + ", lightning " + blast.m_damage.m_lightning.ToString("0") + ").");
            };
            // Sweeps a 0.4 m sphere from a to b. It returns true once a strike has happened, and
            // false for steps shorter than 0.0001 m or when nothing valid is met.
            pendulum.ThrowStep = (a, b) =>
            {
                if (done) return true;
                Vector3 move = b - a;
                float length = move.magnitude;
                if (length < 0.0001f) return false;
                int count = Physics.SphereCastNonAlloc(a, 0.4f, move / length, Hits, length,
                    Mask, QueryTriggerInteraction.Ignore);
                RaycastHit best = default(RaycastHit);
                bool any = false;
                Character foe = null;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = Hits[i];
                    // Ignores the owner's own parts and characters that are not his enemies. It
                    // also ignores building pieces, though not other surfaces. The nearest
                    // remaining hit wins.
                    if (hit.collider == null || hit.collider.transform.IsChildOf(owner.transform)) continue;
                    GameObject go = Projectile.FindHitObject(hit.collider);
                    if (go == null || go == owner.gameObject) continue;
                    Character c = go.GetComponent<Character>();
                    if (c != null && !BaseAI.IsEnemy(owner, c)) continue;
                    if (c == null && hit.collider.GetComponentInParent<Piece>() != null) continue;
                    if (!any || hit.distance < best.distance)
                    {
                        best = hit;
                        any = true;
                        foe = c;
                    }
                }
                if (!any) return false;
                // A sphere cast reports a zero point for colliders it overlaps at its start, so
                // the end of the step is used instead.
                Vector3 point = best.point == Vector3.zero ? b : best.point;
                strike(point, foe, move / length, best.collider);
                return true;
            };
            // If the whole swing met nothing, the skull strikes where the throw ends, along the
            // original direction, with no foe.
            pendulum.ThrowBack = end =>
            {
                if (!done) strike(end, null, dir, null);
            };
            // Starts the throw at speed 14 along the aim.
            pendulum.Throw(dir, 14f);
        }
    }

    // Casts the ball when a staff attack starts for the local player, after
    // turning him to face his aim.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class BjornAttackStart
    {
        /// <summary>
        /// Acts only after Start succeeded, and only for the local player's own weapon. Any Bjorn
        /// variant turns him to his aim, but only the wisp is cast from here. Exceptions are logged
        /// instead of escaping into the attack code.
        /// </summary>
        private static void Postfix(bool __result, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (!__result || character == null || weapon == null || weapon.m_shared == null
                || character != Player.m_localPlayer) return;
            try
            {
                BjornStaff.Variant variant = BjornStaff.Find(weapon.m_shared.m_name);
                if (variant != null)
                {
                    BjornAttacks.Face(character);
                    if (variant.Kind == "wisp")
                        BjornAttacks.Do(variant, character, weapon);
                }
            }
            catch (Exception exc) { Plugin.Log.LogWarning("Bjorn staff cast: " + exc); }
        }
    }
}
