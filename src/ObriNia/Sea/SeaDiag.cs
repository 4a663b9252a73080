/*
 * Builds one-line diagnostic reports about pirate ships, their crew and the local player, and
 * writes each through SeaLog with a "diag" prefix. Snapshot walks every PirateShip, listing its
 * motion, colliders, networked fields and up to five crew seats, and formats each man through Man.
 * PlayerJolt and PlayerHigh take a jolt or height measured by their callers and add what the
 * player touches and who stands near him. HullText and Brief give shorter motion readings meant
 * for repeated sampling. Private Character fields are read through Harmony field references
 * resolved once when the class loads, and any that fail are null so their part of the text is left
 * out.
 */
using System;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Diagnostics written to the log while the game runs: a snapshot of every
    /// pirate ship and its crew, the state of the player and the men around him
    /// when he is jolted, and readings of the ship's motion.
    /// </summary>
    internal static class SeaDiag
    {
        /// <summary>
        /// The one recorder object made by Ensure; while it is non-null, Ensure creates no second
        /// one.
        /// </summary>
        internal static GameObject Recorder;
        /// <summary>
        /// Switch sets this to true on "off" and to false on "on".
        /// </summary>
        internal static bool Paused;

        /// <summary>
        /// References into private Character state. Each is null when Ref cannot resolve the field,
        /// and every reader below checks for null before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> GroundBody = Ref<Rigidbody>("m_lastGroundBody");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> AttachBody = Ref<Rigidbody>("m_lastAttachBody");
        private static readonly AccessTools.FieldRef<Character, float> GroundTimer = Ref<float>("m_groundForceTimer");
        private static readonly AccessTools.FieldRef<Character, float> GroundTouch = Ref<float>("m_lastGroundTouch");
        /// <summary>
        /// Looked up across public and non-public instance members; if the property does not exist
        /// this is null, and Man leaves out the ship-volume count.
        /// </summary>
        private static readonly PropertyInfo ShipVolumes = typeof(Character).GetProperty("InNumShipVolumes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Catching here turns a missing or mistyped field into null instead of an exception during
        /// static initialisation, which would make the whole class fail to load.
        /// </summary>
        private static AccessTools.FieldRef<Character, T> Ref<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Character, T>(name); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns at once if the recorder exists. DontDestroyOnLoad keeps the object, and the
        /// SeaDiagRecorder component on it, across scene loads.
        /// </summary>
        internal static void Ensure()
        {
            if (Recorder != null) { return; }
            Recorder = new GameObject("SeaDiagRecorder");
            UnityEngine.Object.DontDestroyOnLoad(Recorder);
            Recorder.AddComponent<SeaDiagRecorder>();
        }

        /// <summary>
        /// "on" clears Paused and ensures the recorder exists, and "off" sets Paused. Any other
        /// argument, null included, writes one snapshot at once. The returned text is the reply
        /// shown to the user.
        /// </summary>
        internal static string Switch(string mode)
        {
            if (mode == "on") { Paused = false; Ensure(); return "diag is ON (it is on by itself whenever a pirate ship exists)."; }
            if (mode == "off") { Paused = true; return "diag is paused until 'sea pirate diag on'."; }
            Snapshot();
            return "diag: a full snapshot is in the log ('diag' lines).";
        }

        private static void Line(string text) { SeaLog.Info("diag " + text); }

        /// <summary>
        /// Describes a collider by its object name prefixed with up to four ancestor names, then
        /// its collider type without the word "Collider", a trigger mark and its layer name. A
        /// capsule on "Plank" under "Deck", "Hull" and "Ship" reads "Ship/Hull/Deck/Plank [Capsule
        /// L&lt;layer&gt;]".
        /// </summary>
        private static string Where(Collider c)
        {
            if (c == null) { return "none"; }
            StringBuilder path = new StringBuilder(c.name);
            int depth = 0;
            // The null test comes first, so reaching the root ends the walk without counting it.
            // Since depth++ < 4 compares before incrementing, at most four ancestors are
            // prepended.
            for (Transform t = c.transform.parent; t != null && depth++ < 4; t = t.parent)
            {
                path.Insert(0, t.name + "/");
            }
            return path + " [" + c.GetType().Name.Replace("Collider", "") + (c.isTrigger ? " TRIGGER" : "") + " L" + LayerMask.LayerToName(c.gameObject.layer) + "]";
        }

        /// <summary>
        /// The hull used is the nearest registered ship within 60 m, which need not be the one the
        /// player stands on. The line reports the velocity change, the place jump, the player's
        /// state, his last ground collider, the colliders he overlaps, the characters within 3 m
        /// and the hull's speed.
        /// </summary>
        internal static void PlayerJolt(Player player, string what, Vector3 dv, float jump)
        {
            Ship hull = NearestHull(player.transform.position);
            StringBuilder sb = new StringBuilder("diag " + what + ": velocity change (" + dv.x.ToString("0.0") + ", " + dv.y.ToString("0.0") + ", " + dv.z.ToString("0.0") + ") = " + dv.magnitude.ToString("0.0") + " m/s, place jump " + jump.ToString("0.0") + " m | " + Man(player, hull));
            sb.Append(" | ground collider ").Append(Where(player.GetLastGroundCollider()));
            // A 1 m sphere centred 1 m above the feet, tested on every layer (-1) with triggers
            // ignored, roughly covers the player's body.
            Collider[] near = Physics.OverlapSphere(player.transform.position + Vector3.up * 1f, 1f, -1, QueryTriggerInteraction.Ignore);
            int touching = 0;
            sb.Append(" | touching:");
            foreach (Collider col in near)
            {
                if (col == null || col.transform.IsChildOf(player.transform)) { continue; }
                // The counter is compared before it is incremented, so eight colliders are printed
                // and a ninth foreign one adds " ..." and ends the loop. The player's own child
                // colliders were skipped above and never count.
                if (touching++ >= 8) { sb.Append(" ..."); break; }
                sb.Append(' ').Append(Where(col)).Append(" of ").Append(col.attachedRigidbody != null ? col.attachedRigidbody.name : "no body").Append(';');
            }
            if (touching == 0) { sb.Append(" nothing"); }

            sb.Append(" | men within 3 m:");
            int men = 0;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == player) { continue; }
                // The squared distance is compared with 9, which is 3 m squared, so no square root
                // is needed for the filter.
                if ((other.transform.position - player.transform.position).sqrMagnitude > 9f) { continue; }
                DeckPost post = DeckPost.Of(other);
                Rigidbody body = other.GetComponent<Rigidbody>();
                sb.Append(' ').Append(Utils.GetPrefabName(other.gameObject)).Append(' ').Append(Vector3.Distance(other.transform.position, player.transform.position).ToString("0.0")).Append(" m").Append(post != null ? " " + post.Where() : "")
                    .Append(body != null ? " speed " + body.linearVelocity.magnitude.ToString("0.0") + (body.isKinematic ? " kinematic" : "") : "").Append(';');
                men++;
            }
            if (men == 0) { sb.Append(" none"); }

            // When no ship lies within 60 m, hull is null and the hull-velocity part is omitted.
            Rigidbody hullBody = hull != null ? hull.GetComponent<Rigidbody>() : null;
            if (hullBody != null)
            {
                sb.Append(" | hull velocity ").Append(hullBody.linearVelocity.magnitude.ToString("0.0")).Append(" m/s, up ").Append(hullBody.linearVelocity.y.ToString("0.0"));
            }
            SeaLog.Info(sb.ToString());
        }

        /// <summary>
        /// hull must not be null, because its prefab name is read without a check. height is the
        /// caller's measure over the keel.
        /// </summary>
        internal static void PlayerHigh(Player player, Ship hull, float height)
        {
            SeaLog.Info("diag HIGH: the player stands " + height.ToString("0.0") + " m over the keel of " + Utils.GetPrefabName(hull.gameObject) + " | ground collider " + Where(player.GetLastGroundCollider()) + " | " + Man(player, hull));
        }

        /// <summary>
        /// Logs a header with the ship count, game time and water level, then the local player if
        /// one exists. For each pirate ship it logs the motion line, the collider list, the
        /// networked fields and each of the five crew seats.
        /// </summary>
        internal static void Snapshot()
        {
            Player p = Player.m_localPlayer;
            Line("---- snapshot, " + PirateShip.All.Count + " pirate ship(s), game time " + Time.time.ToString("0.0") + " s, water level " + SeaWater.Level.ToString("0.00"));
            if (p != null)
            {
                // The ship under the player is preferred, so footprint margins are measured
                // against the deck he stands on. NearestHull is only the fallback.
                Ship under = p.GetStandingOnShip();
                Line("player " + Man(p, under != null ? under : NearestHull(p.transform.position)));
            }
            foreach (PirateShip v in PirateShip.All)
            {
                if (v == null) { continue; }
                Ship ship = v.GetComponent<Ship>();
                // A previousSpeed of 0 leaves out the acceleration, since a single snapshot has no
                // earlier reading.
                Line(HullText(v, ship, 0f));
                Line("hull of " + Utils.GetPrefabName(v.gameObject) + ": " + Colliders(ship));
                ZNetView view = v.GetComponent<ZNetView>();
                // A missing or invalid network view gives no ZDO. The ship's networked fields and
                // crew seats are then skipped and the loop moves to the next ship.
                ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                if (z == null) { Line("hull has no network object"); continue; }

                // Missing integer keys read as 0 and missing addons as an empty string. The style
                // number is printed raw, with its meanings spelled out in the text.
                Line("hull zdo: tier " + z.GetInt(SeaNames.Key("tier"), 0) + ", style " + z.GetInt(SeaNames.Key("style"), 0) + " (0 = ram, 1 = boarding, 2 = circling), crewn " + z.GetInt(SeaNames.Key("crewn"), 0) + ", addons '" + z.GetString(PirateAddons.Key, "") + "', owner " + (v.Owner ? "me" : "another peer"));
                // Seats 0 to 4 come from the keys crew0 to crew4. Each seat reports one of three
                // things: no man; an id whose object is not loaded here, with health (-1 when
                // unset) and boarded flag if its ZDO is still known; or the loaded character
                // through Man.
                for (int i = 0; i < 5; i++)
                {
                    ZDOID id = z.GetZDOID(SeaNames.Key("crew" + i));
                    if (id.IsNone()) { Line("seat " + i + ": no man"); continue; }
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                    if (go == null) { Line("seat " + i + ": " + id + " not loaded here" + (zdo != null ? ", hp " + zdo.GetFloat(ZDOVars.s_health, -1f).ToString("0") + ", boarded " + zdo.GetInt(SeaNames.Key("boarded"), 0) : ", no zdo (gone)")); continue; }
                    Character c = go.GetComponent<Character>();
                    Line("seat " + i + ": " + (c != null ? Man(c, ship) : go.name + " is not a character"));
                }
            }
        }

        /// <summary>The registered ship nearest to a point, used to report how high a man
        /// stands over whatever is beneath him rather than whichever keel the game has to
        /// hand at that moment.</summary>
        internal static Ship NearestHull(Vector3 at)
        {
            Ship best = null;
            // The search starts at 60 m squared, so only ships closer than 60 m can win, and
            // beyond that the result is null. Because the comparison is strictly less-than, a tie
            // keeps the first ship found.
            float bestDistance = 60f * 60f;
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                // Ship.Instances holds IMonoUpdater entries, so each is cast and anything that is
                // not a Ship is skipped.
                Ship ship = updater as Ship;
                if (ship == null) { continue; }
                float d = (ship.transform.position - at).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = ship; }
            }
            return best;
        }

        /// <summary>
        /// Lists every collider under the ship, inactive objects included, with type, trigger mark,
        /// layer and " off" when disabled. After fourteen it appends " ..." and stops, and the
        /// trailing space is trimmed.
        /// </summary>
        private static string Colliders(Ship ship)
        {
            if (ship == null) { return "no ship"; }
            StringBuilder sb = new StringBuilder();
            int n = 0;
            foreach (Collider c in ship.GetComponentsInChildren<Collider>(true))
            {
                if (n++ >= 14) { sb.Append(" ..."); break; }
                sb.Append(c.name).Append('[').Append(c.GetType().Name.Replace("Collider", "")).Append(c.isTrigger ? " TRIGGER" : "").Append(" L").Append(LayerMask.LayerToName(c.gameObject.layer)).Append(c.enabled ? "" : " off").Append("] ");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// "along" and "side" are the hull velocity dotted with the forward vector from
        /// SeaWater.Flat and with the right axis. Roll and pitch are signed angles from world up to
        /// the hull's up, projected across the forward and right axes. Acceleration treats
        /// previousSpeed as the along speed 0.1 s earlier, so 5.0 then 5.3 m/s gives 3.00 m/s2.
        /// </summary>
        internal static string HullText(PirateShip pirate, Ship ship, float previousSpeed)
        {
            Rigidbody rb = ship != null ? ship.GetComponent<Rigidbody>() : null;
            if (rb == null) { return "hull ?"; }
            Vector3 forward = SeaWater.Flat(ship.transform.forward);
            float along = Vector3.Dot(rb.linearVelocity, forward);
            float roll = Vector3.SignedAngle(Vector3.up, Vector3.ProjectOnPlane(ship.transform.up, ship.transform.forward), ship.transform.forward);
            float pitch = Vector3.SignedAngle(Vector3.up, Vector3.ProjectOnPlane(ship.transform.up, ship.transform.right), ship.transform.right);
            return "hull " + Utils.GetPrefabName(ship.gameObject) + " " + pirate.Status() + " | " + pirate.DiagText() + " | along " + along.ToString("0.00") + " m/s, side " + Vector3.Dot(rb.linearVelocity, ship.transform.right).ToString("0.00") + ", up " + rb.linearVelocity.y.ToString("0.00") + ", yaw " + rb.angularVelocity.y.ToString("0.0") + " rad/s, roll " + roll.ToString("0.0") + ", pitch " + pitch.ToString("0.0") + ", y " + ship.transform.position.y.ToString("0.00") + ", mass " + rb.mass.ToString("0") + (previousSpeed != 0f ? ", accel " + ((along - previousSpeed) / 0.1f).ToString("0.00") + " m/s2" : "");
        }

        /// <summary>
        /// Formats one character's full state against a ship that may be null. With a ship, it
        /// gives his position in hull space and, when the ship has a float collider, his distance
        /// to the sides of that box.
        /// </summary>
        internal static string Man(Character c, Ship ship)
        {
            if (c == null) { return "(none)"; }
            Rigidbody rb = c.GetComponent<Rigidbody>();
            Vector3 p = c.transform.position;
            StringBuilder sb = new StringBuilder();
            sb.Append(Utils.GetPrefabName(c.gameObject)).Append(" hp ").Append(c.GetHealth().ToString("0")).Append(c.IsDead() ? " DEAD" : "");
            Rigidbody ground = GroundBody != null ? GroundBody(c) : null;
            Rigidbody attach = AttachBody != null ? AttachBody(c) : null;
            Ship lastGroundShip = c.GetStandingOnShip();

            Rigidbody shipBody = ship != null ? ship.GetComponent<Rigidbody>() : null;
            if (ship != null)
            {
                BoxCollider box = ship.m_floatCollider;
                Vector3 local0 = ship.transform.InverseTransformPoint(p);
                sb.Append(" | on ").Append(Utils.GetPrefabName(ship.gameObject))
                    .Append(" local (").Append(local0.x.ToString("0.0")).Append(", ").Append(local0.y.ToString("0.0")).Append(", ").Append(local0.z.ToString("0.0")).Append(")");

                if (box != null)
                {
                    // The offset is taken in the box's own space relative to its centre, and
                    // half-size minus the absolute offset is scaled to metres. With size x 4,
                    // local x 1.5 and scale 2 this gives (2 - 1.5) * 2 = 1.0 m, and any negative
                    // margin is marked OUTSIDE.
                    Vector3 local = box.transform.InverseTransformPoint(p) - box.center;
                    Vector3 scale = box.transform.lossyScale;
                    float edgeX = (box.size.x * 0.5f - Mathf.Abs(local.x)) * Mathf.Abs(scale.x);
                    float edgeZ = (box.size.z * 0.5f - Mathf.Abs(local.z)) * Mathf.Abs(scale.z);
                    sb.Append(", to the edge of the footprint x ").Append(edgeX.ToString("0.0")).Append(" z ").Append(edgeZ.ToString("0.0")).Append(edgeX < 0f || edgeZ < 0f ? " (OUTSIDE)" : "");
                }
            }

            sb.Append(" | above water ").Append((p.y - SeaWater.Level).ToString("0.00"));
            sb.Append(" | swimming ").Append(c.IsSwimming()).Append(", on ground ").Append(c.IsOnGround());
            if (GroundTouch != null) { sb.Append(" (touched ").Append(GroundTouch(c).ToString("0.00")).Append(" s ago)"); }
            sb.Append(" | ground body ").Append(ground != null ? ground.name + " L" + LayerMask.LayerToName(ground.gameObject.layer) : "none");
            sb.Append(", standing on ship ").Append(lastGroundShip != null ? Utils.GetPrefabName(lastGroundShip.gameObject) : "none");
            // Reading the property can throw at call time. A failure drops only the ship-volume
            // part of the text.
            if (ShipVolumes != null) { try { sb.Append(", ship volumes ").Append(ShipVolumes.GetValue(c, null)); } catch (Exception) { } }
            if (GroundTimer != null) { sb.Append(", ground-force timer ").Append(GroundTimer(c).ToString("0.00")); }
            // This is true whenever the attach-body field holds a body. It is false as well when
            // that field could not be resolved.
            sb.Append(", held-in-place ").Append(attach != null);

            if (rb != null)
            {
                // The reference velocity is the ground body's velocity at the man's point, else
                // the ship's, else zero. Removing it and the vertical part leaves horizontal slip,
                // so a man moving 3 m/s on a deck moving 3 m/s the same way shows 0.00.
                Vector3 dragFrom = ground != null ? ground.GetPointVelocity(p) : shipBody != null ? shipBody.GetPointVelocity(p) : Vector3.zero;
                Vector3 againstDeck = rb.linearVelocity - dragFrom;
                againstDeck.y = 0f;
                sb.Append(" | velocity ").Append(rb.linearVelocity.magnitude.ToString("0.00")).Append(", against the deck ").Append(againstDeck.magnitude.ToString("0.00")).Append(", up ").Append(rb.linearVelocity.y.ToString("0.00"));
                sb.Append(", gravity ").Append(rb.useGravity).Append(", kinematic ").Append(rb.isKinematic);
            }

            bool held = DeckPost.IsHeld(c);
            sb.Append(" | helm-held ").Append(held);
            DeckPost post = DeckPost.Of(c);
            if (post != null) { sb.Append(", place ").Append(post.Where()); }
            ZNetView zn = c.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
            {
                // A missing seated key reads as 0 and a missing seat key as -1.
                sb.Append(", seated ").Append(zn.GetZDO().GetInt(SeaNames.Key("seated"), 0)).Append(", seat ").Append(zn.GetZDO().GetInt(SeaNames.Key("seat"), -1)).Append(", owner ").Append(zn.IsOwner() ? "me" : "another peer");
            }
            MonsterAI mind = c.GetComponent<MonsterAI>();
            if (mind != null)
            {
                Character target = mind.GetTargetCreature();
                sb.Append(" | mind ").Append(mind.enabled ? "on" : "off").Append(", target ").Append(target != null ? Utils.GetPrefabName(target.gameObject) + " " + Vector3.Distance(p, target.transform.position).ToString("0") + " m" : "none").Append(", alerted ").Append(mind.IsAlerted());
            }
            // The weapon is looked up only for Humanoid characters. Others, and humanoids without
            // a weapon or its shared data, add nothing.
            Humanoid h = c as Humanoid;
            var weapon = h != null ? h.GetCurrentWeapon() : null;
            if (weapon != null && weapon.m_shared != null) { sb.Append(", weapon ").Append(weapon.m_shared.m_name); }
            return sb.ToString();
        }

        /// <summary>
        /// Gives a compact reading for repeated sampling, using the same slip and margin sums as
        /// Man. The character must not be null. Margins stay at 99 without a ship or float
        /// collider, and the position stays in world coordinates without a ship.
        /// </summary>
        internal static string Brief(Character c, Ship ship, float time)
        {
            Rigidbody rb = c.GetComponent<Rigidbody>();
            Vector3 p = c.transform.position;
            Rigidbody ground = GroundBody != null ? GroundBody(c) : null;
            Rigidbody shipBody = ship != null ? ship.GetComponent<Rigidbody>() : null;
            Vector3 dragFrom = ground != null ? ground.GetPointVelocity(p) : shipBody != null ? shipBody.GetPointVelocity(p) : Vector3.zero;
            // Without a rigidbody the slip reads 0.00 and the vertical speed prints as "?".
            Vector3 againstDeck = rb != null ? rb.linearVelocity - dragFrom : Vector3.zero;
            againstDeck.y = 0f;
            float edgeX = 99f, edgeZ = 99f;
            if (ship != null && ship.m_floatCollider != null)
            {
                BoxCollider box = ship.m_floatCollider;
                Vector3 local = box.transform.InverseTransformPoint(p) - box.center;
                Vector3 scale = box.transform.lossyScale;
                edgeX = (box.size.x * 0.5f - Mathf.Abs(local.x)) * Mathf.Abs(scale.x);
                edgeZ = (box.size.z * 0.5f - Mathf.Abs(local.z)) * Mathf.Abs(scale.z);
            }
            Vector3 local0 = ship != null ? ship.transform.InverseTransformPoint(p) : p;
            return "t " + time.ToString("0.0") + " local (" + local0.x.ToString("0.0") + ", " + local0.y.ToString("0.0") + ", " + local0.z.ToString("0.0") + ") edge " + edgeX.ToString("0.0") + "/" + edgeZ.ToString("0.0") + " ground " + c.IsOnGround() + " body " + (ground != null ? ground.name : "none") + " vs-deck " + againstDeck.magnitude.ToString("0.00") + " up " + (rb != null ? rb.linearVelocity.y.ToString("0.00") : "?") + " hull " + (shipBody != null ? shipBody.linearVelocity.magnitude.ToString("0.00") : "?") + " m/s yaw " + (shipBody != null ? shipBody.angularVelocity.y.ToString("0.00") : "?") + " swim " + c.IsSwimming();
        }
    }
}
