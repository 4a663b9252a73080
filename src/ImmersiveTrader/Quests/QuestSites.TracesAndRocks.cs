/*
 * Spawns and tracks three kinds of quest objects near the player: trail traces to investigate,
 * items set on rock tops to pick up, and furnace positions around a camp. TickTrace fixes each
 * trace's circle centre ("tc") and any moved position ("tp") in QuestProgress and builds the trace
 * object when the player is close. It then attaches a QuestInvestigate whose Done calls TraceRead,
 * which counts traces read in order and advances the quest after the last one. While the player
 * lingers near a trace, Pulse plays finder ping effects recoloured by Amber. TickRockThings saves
 * a standing point found by RockTop and wires a QuestInteract to RockThingTaken, and FurnaceSpots
 * saves camp furnace positions. The things, traceIn, rockSeen and furnaceSeen dictionaries and
 * nextPulse are shared across ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestSites
    {
        /// <summary>
        /// Runs every tick for trace idx. Once the trace object exists and has its
        /// QuestInvestigate, later ticks only track the circle timer and pulse; the collider and
        /// QuestInvestigate setup at the end runs once per built object.
        /// </summary>
        private static void TickTrace(Player player, QuestDef q, int step, ObjectiveDef o, int idx, Vector2 p)
        {
            bool listens = q.Id == "rudy_02_broken_trail";
            // The circle centre is written only when absent, so it stays fixed across ticks and
            // saves. It is p itself for the quest id checked above and QuestFind.Offset(p,
            // o.Radius) for all others.
            if (!QuestProgress.Vec(q, "tc" + idx).HasValue)
            {
                QuestProgress.SetVec(q, "tc" + idx, listens ? p : QuestFind.Offset(p, o.Radius));
            }
            // TraceRead removes both the traceIn and the things entries under this same key, so
            // the format must match there.
            string key = "D:" + q.Id + "tp" + idx;
            Vector3 pw = player.transform.position;
            // For the former-home quest once v3 is "1", LayBeside is tried every tick until "laid"
            // is set. If it succeeds and a "tp" vector is stored, p takes that stored position.
            bool shown = q.Id == "troldad_05_former_home" && QuestProgress.Var(q, "v3") == "1";
            if (shown && QuestProgress.Var(q, "laid") == null && LayBeside(q, player))
            {
                Vector2? moved = QuestProgress.Vec(q, "tp" + idx);
                if (moved.HasValue)
                {
                    p = moved.Value;
                }
            }
            // While this is true, no decor trace is built below; only the 20 s fallback mark can
            // appear.
            bool waitForTrader = shown && QuestProgress.Var(q, "laid") == null;
            // Distance is measured to the saved centre "tc", not to p, so a moved trace keeps its
            // original circle. Interiors never count as near. The .Value is set just above.
            bool near = !player.InInterior()
                && Vector2.Distance(QuestProgress.Vec(q, "tc" + idx).Value, new Vector2(pw.x, pw.z)) <= o.Radius;
            // Leaving the circle drops the entry and entering starts it once, so traceIn always
            // holds the time of the latest entry.
            if (!near)
            {
                traceIn.Remove(key);
            }
            else if (!traceIn.ContainsKey(key))
            {
                traceIn[key] = Time.time;
            }
            // True after 20 s of unbroken presence in the circle; it only matters while no trace
            // object exists.
            bool heard = near && Time.time - traceIn[key] >= 20f;
            GameObject trace;
            // The bool test also catches an object that Unity has destroyed but that is still held
            // in things.
            if (!things.TryGetValue(key, out trace) || !trace)
            {
                Vector3 at = Ground(p);
                // Beyond 90 m horizontally nothing is built or pulsed this tick.
                if (QuestObjectives.Flat(at, pw) > 90f)
                {
                    return;
                }
                if (!waitForTrader)
                {
                    ZoneSystem zs = ZoneSystem.instance;
                    // Building goes ahead when there is no ZNetScene at all, or when the area
                    // around the spot has loaded.
                    if (!(bool)(UnityEngine.Object)ZNetScene.instance || ZNetScene.instance.IsAreaReady(at))
                    {
                        bool dry = true;
                        // Without a ZoneSystem, or for the shown case, put stays at and dry stays
                        // true, so decor goes exactly on the spot.
                        Vector3 put = (bool)(UnityEngine.Object)zs && !shown ? FindDry(at, zs, true, TraceSteep,
                            QuestProgress.Vec(q, "tc" + idx), o.Radius, out dry) : at;
                        // A move of more than 1 m is saved as "tp", so later ticks, TraceRead and
                        // StagSpot use the new position instead of recomputing it.
                        if (QuestObjectives.Flat(put, at) > 1f)
                        {
                            p = new Vector2(put.x, put.z);
                            QuestProgress.SetVec(q, "tp" + idx, p);
                            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": trace " + (idx + 1)
                                + " moved " + QuestObjectives.Flat(put, at).ToString("F0") + " m within its circle.");
                        }
                        // The check after this block reads things again, so what Decor leaves
                        // under key decides whether the fallback mark below is needed.
                        if (dry)
                        {
                            Decor(q, "tp" + idx, put, o.Look, pw, false);
                        }
                        else
                        {
                            things[key] = QuestVisuals.Build("mark", new Vector3(p.x, QuestGroundRing.Surface(p.x, p.y), p.y));
                            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no free ground in the circle of trace "
                                + (idx + 1) + "; a mark on the ground stands in for it.");
                        }
                    }
                }
                // Fallback: once the player has stood 20 s in the circle without an object
                // appearing, a ground mark is built at p. This can happen even while waiting for
                // the trader or for the area to load.
                if ((!things.TryGetValue(key, out trace) || !trace) && heard)
                {
                    trace = things[key] = QuestVisuals.Build("mark", new Vector3(p.x, QuestGroundRing.Surface(p.x, p.y), p.y));
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": trace " + (idx + 1) + " did not come in " + 20f.ToString("F0") + " s in its circle; a mark on the ground stands in for it.");
                }
                if (!trace)
                {
                    return;
                }
            }
            // Pulse has its own nextPulse timer, so calling it every tick only plays effects at
            // its chosen interval.
            if (near && Time.time - traceIn[key] >= TracePulse)
            {
                Pulse(player, trace);
            }
            // The presence of QuestInvestigate marks setup as done, so the collider is never added
            // twice.
            if (trace.GetComponent<QuestInvestigate>())
            {
                return;
            }
            // Bounds of the "paw" children are computed in the trace's local space. The first
            // point seeds the box, because starting from the zero box would always include the
            // origin.
            bool have = false;
            Bounds b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Transform t in trace.transform)
            {
                if (t.name == "paw")
                {
                    Vector3 lp = trace.transform.InverseTransformPoint(t.position);
                    if (!have)
                    {
                        b = new Bounds(lp, Vector3.zero);
                        have = true;
                    }
                    else
                    {
                        b.Encapsulate(lp);
                    }
                }
            }
            trace.layer = LayerMask.NameToLayer("piece_nonsolid");
            BoxCollider col = trace.AddComponent<BoxCollider>();
            // With paws, the box is padded 0.8 m on each axis and lifted 0.3 m; otherwise a 2×1×2
            // m box resting on the ground is used.
            if (have)
            {
                col.center = new Vector3(b.center.x, b.center.y + 0.3f, b.center.z);
                col.size = new Vector3(b.size.x + 0.8f, b.size.y + 0.8f, b.size.z + 0.8f);
            }
            else
            {
                col.center = new Vector3(0f, 0.5f, 0f);
                col.size = new Vector3(2f, 1f, 2f);
            }
            QuestInvestigate inv = trace.AddComponent<QuestInvestigate>();
            inv.Centre = have ? b.center : Vector3.zero;
            inv.Quest = q;
            inv.Locks = o.LockMove;
            // The lambda captures this trace, which TraceRead dusts and destroys.
            inv.Done = () => TraceRead(q, step, o, idx, trace);
            if (q.Id == "troldad_05_former_home")
            {
                QuestMarkers.ForSign(trace);
            }
        }
        /// <summary>
        /// Pulses from all traces share one nextPulse timer. The interval is a lerp between the
        /// finder effect's close and distant frequencies by q, which is horizontal distance over
        /// PulseRange clamped to 0..1. For example, q = 0.5 gives the midpoint interval and the
        /// medium ping.
        /// </summary>
        private static void Pulse(Player player, GameObject trace)
        {
            if (Time.time < nextPulse)
            {
                return;
            }
            // When the "Wishbone" status effect cannot be found, the next attempt is 5 s later.
            SE_Finder f = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect("Wishbone".GetStableHashCode()) as SE_Finder : null;
            if (f == null)
            {
                nextPulse = Time.time + 5f;
                return;
            }
            float q = Mathf.Clamp01(Utils.DistanceXZ(player.transform.position, trace.transform.position) / PulseRange);
            nextPulse = Time.time + Mathf.Lerp(f.m_closeFrequency, f.m_distantFrequency, q);
            // The ping tier is chosen by q: below 0.2 near, below 0.6 medium, otherwise far.
            EffectList.EffectData[] fx = (q < 0.2f ? f.m_pingEffectNear : q < 0.6f ? f.m_pingEffectMed : f.m_pingEffectFar).m_effectPrefabs;
            foreach (EffectList.EffectData d in fx)
            {
                if (d == null || !d.m_enabled || d.m_prefab == null)
                {
                    continue;
                }
                GameObject g;
                // The flag is raised only around Instantiate and restored in finally, so it is
                // never left set even if Instantiate throws. ZNetView and ZSyncTransform copies
                // are then destroyed so the effect exists only on this client.
                bool old = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try
                {
                    g = UnityEngine.Object.Instantiate<GameObject>(d.m_prefab, player.transform.position, player.transform.rotation);
                }
                finally
                {
                    ZNetView.m_forceDisableInit = old;
                }
                foreach (ZNetView n in g.GetComponentsInChildren<ZNetView>(true))
                {
                    UnityEngine.Object.Destroy(n);
                }
                foreach (ZSyncTransform s in g.GetComponentsInChildren<ZSyncTransform>(true))
                {
                    UnityEngine.Object.Destroy(s);
                }
                // Attached effects follow the player; SetParent with true keeps their current
                // world position.
                if (d.m_attach)
                {
                    g.transform.SetParent(player.transform, true);
                }
                // A failure while recolouring is logged rather than thrown; the effect still plays
                // and is destroyed after 6 s.
                try
                {
                    Amber(g);
                }
                catch (Exception e)
                {
                    Plugin.Instance.LoggerGarden("Quest pulse: the effect could not be coloured (" + e.Message + ").");
                }
                UnityEngine.Object.Destroy(g, 6f);
            }
        }
        /// <summary>
        /// The brightest channel acts as luminance to scale PulseTint, and alpha is kept. Example:
        /// (0.2, 0.8, 0.4, 0.5) gives PulseTint × 0.8 with alpha 0.5.
        /// </summary>
        private static Color Tinted(Color was)
        {
            float lum = Mathf.Max(was.r, Mathf.Max(was.g, was.b));
            return new Color(PulseTint.r * lum, PulseTint.g * lum, PulseTint.b * lum, was.a);
        }
        /// <summary>
        /// Only those of the three colour properties that the shader has are tinted.
        /// </summary>
        private static void TintMaterial(Material m)
        {
            if (m == null)
            {
                return;
            }
            foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
            {
                if (m.HasProperty(prop))
                {
                    m.SetColor(prop, Tinted(m.GetColor(prop)));
                }
            }
        }
        /// <summary>
        /// Lights get PulseTint outright. The particle start colour becomes PulseTint, keeping
        /// alpha only when the mode is a single colour and otherwise using alpha 1.
        /// </summary>
        private static void Amber(GameObject go)
        {
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = PulseTint;
            }
            foreach (ParticleSystem f in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = f.main;
                ParticleSystem.MinMaxGradient c = m.startColor;
                float al = c.mode == ParticleSystemGradientMode.Color ? c.color.a : 1f;
                m.startColor = new Color(PulseTint.r, PulseTint.g, PulseTint.b, al);
                ParticleSystem.ColorOverLifetimeModule col = f.colorOverLifetime;
                // colorKeys returns a copy, so the tinted keys go into a new Gradient that is
                // assigned back through the module, which writes through to the system.
                if (col.enabled && col.color.mode == ParticleSystemGradientMode.Gradient && col.color.gradient != null)
                {
                    Gradient g = col.color.gradient;
                    GradientColorKey[] ck = g.colorKeys;
                    for (int i = 0; i < ck.Length; i++)
                    {
                        ck[i].color = Tinted(ck[i].color);
                    }
                    Gradient ng = new Gradient();
                    ng.SetKeys(ck, g.alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(ng);
                }
                ParticleSystemRenderer r = f.GetComponent<ParticleSystemRenderer>();
                if (r == null)
                {
                    continue;
                }
                // r.material gives the renderer its own material instance, so the prefab's shared
                // material is untouched. The trail material is copied explicitly before tinting.
                if (r.sharedMaterial != null)
                {
                    TintMaterial(r.material);
                }
                if (r.trailMaterial != null)
                {
                    Material tm = new Material(r.trailMaterial);
                    TintMaterial(tm);
                    r.trailMaterial = tm;
                }
            }
        }
        /// <summary>
        /// The timer and object are cleared before any state checks, so a read trace vanishes even
        /// when it doesn't count. Its saved vectors stay, so TickTrace rebuilds it on a later tick.
        /// </summary>
        private static void TraceRead(QuestDef q, int step, ObjectiveDef o, int idx, GameObject trace)
        {
            traceIn.Remove("D:" + q.Id + "tp" + idx);
            if (trace)
            {
                QuestVisuals.Dust(trace.transform.position);
                UnityEngine.Object.Destroy(trace);
            }
            things.Remove("D:" + q.Id + "tp" + idx);
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step)
            {
                return;
            }
            int taken = Int(q, "ti" + step);
            // Traces count only in order: with TrailFrom = 3 and taken = 1, only idx 4 advances
            // the counter.
            if (o.TrailFrom + taken != idx)
            {
                return;
            }
            // Read before Advance; it has a value only when a "tp" position was stored for this
            // trace.
            Vector2? was = QuestProgress.Vec(q, "tp" + idx);
            taken++;
            QuestProgress.SetVar(q, "ti" + step, taken.ToString());
            // On the last trace, "site" is set for the dog quest, and for the former-home quest
            // only while v3 isn't "1". The trail quest gets StagSpot's point instead.
            if (taken >= o.Count)
            {
                if (was.HasValue && (q.Id == "troldad_02_dog_knows"
                    || q.Id == "troldad_05_former_home" && QuestProgress.Var(q, "v3") != "1"))
                {
                    QuestProgress.SetVec(q, "site", was.Value);
                }
                if (was.HasValue && q.Id == "rudy_02_broken_trail")
                {
                    QuestProgress.SetVec(q, "site", StagSpot(q, idx, was.Value));
                }
                QuestProgress.Advance(q);
            }
        }
        /// <summary>
        /// The heading runs from the previous trace to the last one, or along +x when they are
        /// under 1 m apart. The random source comes from QuestFind.LotOf on the quest id, so
        /// repeated calls for a quest try candidates in the same sequence. Four rings of 40 tries
        /// each place a candidate StagOn from the last trace. Try 0 uses the exact heading, tries
        /// 1–24 stay within ±45° of it, and the rest take any direction.
        /// </summary>
        private static Vector2 StagSpot(QuestDef q, int idx, Vector2 last)
        {
            Vector2? prev = QuestProgress.Vec(q, "tp" + (idx - 1));
            System.Random r = QuestFind.LotOf(q.Id + "/stag");
            Vector2 dir = prev.HasValue && (last - prev.Value).sqrMagnitude > 1f ? last - prev.Value : Vector2.right;
            float head = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            for (int ring = 0; ring < 4; ring++)
            {
                for (int i = 0; i < 40; i++)
                {
                    float a = (i == 0 ? head : i < 25 ? head + (float)(r.NextDouble() * 90.0 - 45.0) : (float)r.NextDouble() * 360f) * Mathf.Deg2Rad;
                    Vector2 to = last + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * StagOn;
                    // Rings 0–2 require Black Forest, with only ring 0 passing 54 to IsLand; ring
                    // 3 accepts any biome and skips the 120 m camp check. If every ring fails, the
                    // stag lies at the last trace.
                    if (IsLand(to, ring == 3 ? Heightmap.Biome.None : Heightmap.Biome.BlackForest, ring == 0 ? 54f : 0f, ring)
                        && PathDry(last, to)
                        && (ring == 3 || !NearCamp(to, 120f)))
                    {
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the stag lies " + StagOn.ToString("F0")
                            + " m from the last trace, at " + to.ToString("F0")
                            + (ring == 3 ? " (no free ground of the Black Forest there)"
                                : ring == 2 ? " (on the edge of the Black Forest)"
                                : ring == 1 ? " (its circle reaches another biome's zone)" : "") + ".");
                        return to;
                    }
                }
            }
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no dry land " + StagOn.ToString("F0") + " m from the last trace; the stag lies at the trace.");
            return last;
        }
        /// <summary>
        /// Each tick, this handles items not yet taken ("bf" unset) that have a spot ("bt"), are
        /// not already built, lie within 75 m and whose area is loaded.
        /// </summary>
        private static void TickRockThings(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            Vector3 pw = player.transform.position;
            for (int k = 0; k < o.Count; k++)
            {
                if (QuestProgress.Var(q, "bf" + k) != null)
                {
                    continue;
                }
                Vector2? spot = QuestProgress.Vec(q, "bt" + k);
                if (!spot.HasValue)
                {
                    continue;
                }
                string key = "I:" + q.Id + "#" + step + "." + k;
                GameObject go;
                if (things.TryGetValue(key, out go) && go)
                {
                    continue;
                }
                Vector3 at = Ground(spot.Value);
                if (QuestObjectives.Flat(at, pw) > 75f)
                {
                    continue;
                }
                // Resetting rockSeen here restarts the 4 s settle wait whenever the area unloads.
                if ((bool)(UnityEngine.Object)ZNetScene.instance && !ZNetScene.instance.IsAreaReady(at))
                {
                    rockSeen.Remove(key);
                    continue;
                }
                Vector3 top;
                // The standing point is computed only once, after the area has been ready for 4 s,
                // and then saved as "bs" so later ticks and sessions reuse it.
                if (!Vec3(QuestProgress.Var(q, "bs" + k), out top))
                {
                    float since;
                    if (!rockSeen.TryGetValue(key, out since))
                    {
                        rockSeen[key] = Time.time;
                        continue;
                    }
                    if (Time.time - since < 4f)
                    {
                        continue;
                    }
                    string what;
                    // RockTop searches 18 m around the spot; when it finds nothing, Dry(at) is
                    // used instead.
                    if (!RockTop(at, 18f, out top, out what))
                    {
                        top = Dry(at);
                        what = Tr.T("the ground (nothing loaded to stand on)");
                    }
                    // The "R" format with invariant culture round-trips exactly through Vec3,
                    // whatever the locale.
                    QuestProgress.SetVar(q, "bs" + k, top.x.ToString("R", CultureInfo.InvariantCulture) + ";" + top.y.ToString("R", CultureInfo.InvariantCulture) + ";" + top.z.ToString("R", CultureInfo.InvariantCulture));
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": thing " + (k + 1) + " stands on " + what
                        + " at " + top.ToString("F1") + ", " + (top.y - ZoneSystem.instance.GetGroundHeight(top)).ToString("F1")
                        + " m above the ground below it, " + QuestObjectives.Flat(top, at).ToString("F0") + " m from its place.");
                }
                GameObject go2 = Laid(q, o.Look, top);
                go2.layer = LayerMask.NameToLayer("piece_nonsolid");
                BoxCollider col = go2.AddComponent<BoxCollider>();
                col.size = new Vector3(1.6f, 2.4f, 1.6f);
                col.center = new Vector3(0f, HomeClear, 0f);
                // A for-loop variable is shared across iterations, so the lambda needs this
                // per-iteration copy.
                int kk = k;
                QuestInteract i = go2.AddComponent<QuestInteract>();
                i.Title = QuestVisuals.TitleOf(o.Look);
                i.Prompt = o.Prompt;
                i.Action = p => RockThingTaken(q, step, o, kk, go2, key);
                things[key] = go2;
            }
        }
        /// <summary>
        /// Returns true on every path. A stale call, a repeat take, or a reward that
        /// QuestProgress.Blocked rejects changes nothing and leaves the object in place.
        /// </summary>
        private static bool RockThingTaken(QuestDef q, int step, ObjectiveDef o, int k, GameObject go, string key)
        {
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step || QuestProgress.Var(q, "bf" + k) != null)
            {
                return true;
            }
            if (QuestProgress.Blocked(new[] { new RewardDef(o.Item, 1) }, null))
            {
                return true;
            }
            // The flag is set before the item is given. The count shown is then rebuilt from all
            // flags, e.g. "2 / 3".
            QuestProgress.SetVar(q, "bf" + k, "1");
            QuestProgress.GiveSome(o.Item, 1);
            things.Remove(key);
            UnityEngine.Object.Destroy(go);
            int n = 0;
            for (int i = 0; i < o.Count; i++)
            {
                if (QuestProgress.Var(q, "bf" + i) != null)
                {
                    n++;
                }
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, QuestObjectives.DisplayName(o.Item) + " " + n + " / " + o.Count, 0, null);
            return true;
        }
        /// <summary>
        /// Null input, anything other than three ';'-separated parts, or an unparsable part returns
        /// false with v zeroed.
        /// </summary>
        private static bool Vec3(string raw, out Vector3 v)
        {
            v = default(Vector3);
            string[] a = raw?.Split(';');
            float x, y, z;
            if (a == null || a.Length != 3
                || !float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            v = new Vector3(x, y, z);
            return true;
        }
        /// <summary>
        /// Rays are cast down from 120 m above the centre on a 1.5 m grid inside a disc of radius
        /// reach. For reach 18, that is 25 offsets per axis, with corners outside the disc skipped.
        /// A rock or cliff top rising 2 m to TraceSteep above the ground is preferred, and the
        /// highest one wins; otherwise the highest terrain hit is used. With no hits at all it
        /// returns false and spot stays at centre.
        /// </summary>
        private static bool RockTop(Vector3 centre, float reach, out Vector3 spot, out string what)
        {
            spot = centre;
            what = "";
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            int rayMask = LayerMask.GetMask(new[] { "Default", "static_solid", "terrain", "Default_small" });
            int clearMask = LayerMask.GetMask(new[] { "Default", "static_solid", "terrain", "Default_small", "piece" });
            int terrain = LayerMask.NameToLayer("terrain");
            float best = float.MinValue;
            float flat = float.MinValue;
            Vector3 at = centre;
            string whatRock = null;
            for (float dx = -reach; dx <= reach; dx += 1.5f)
            {
                for (float dz = -reach; dz <= reach; dz += 1.5f)
                {
                    if (dx * dx + dz * dz > reach * reach)
                    {
                        continue;
                    }
                    RaycastHit h;
                    if (!Physics.Raycast(new Vector3(centre.x + dx, centre.y + 120f, centre.z + dz), Vector3.down,
                        out h, 260f, rayMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Hits are skipped when too steep, within 0.5 m of Sea, or without standing
                    // room. That room is a capsule of radius ExposedTar from FloorFell to 2.2 m
                    // up, and it also checks pieces.
                    if (h.normal.y < FloorFell || h.point.y < Sea + 0.5f
                        || Physics.CheckCapsule(h.point + Vector3.up * FloorFell, h.point + Vector3.up * 2.2f,
                            ExposedTar, clearMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Terrain is recognised by layer or by a Heightmap parent, and only feeds the
                    // fallback.
                    if (h.collider.gameObject.layer == terrain || h.collider.GetComponentInParent<Heightmap>())
                    {
                        if (h.point.y > flat)
                        {
                            flat = h.point.y;
                            at = h.point;
                        }
                        continue;
                    }
                    string name = RockName(h.collider);
                    if (name == null)
                    {
                        continue;
                    }
                    float rise = h.point.y - zs.GetGroundHeight(h.point);
                    if (rise >= 2f && rise <= TraceSteep && h.point.y > best)
                    {
                        best = h.point.y;
                        spot = h.point;
                        whatRock = name;
                    }
                }
            }
            if (whatRock != null)
            {
                what = Tr.F("the rock {0}", whatRock);
                return true;
            }
            if (flat > float.MinValue)
            {
                spot = at;
                what = Tr.F("the highest ground (no rock top within {0} m)", reach.ToString("F0"));
                return true;
            }
            return false;
        }
        /// <summary>
        /// The walk goes from the collider up to the root. It returns the first name containing
        /// "rock" or "cliff" (case-insensitive) with "(Clone)" removed, or null when none does.
        /// </summary>
        private static string RockName(Collider c)
        {
            for (Transform t = c.transform; t; t = t.parent)
            {
                string n = t.name;
                if (n.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("cliff", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return n.Replace("(Clone)", "");
                }
            }
            return null;
        }
        /// <summary>
        /// Saved spots are returned only when all o.Count are stored. Otherwise the method returns
        /// null until 6 s after the first call for this quest and step, then searches and saves.
        /// Missing slots are filled on a 14 m ring around camp and flagged "fsm".
        /// </summary>
        private static List<Vector3> FurnaceSpots(QuestDef q, int step, ObjectiveDef o, Vector3 camp)
        {
            List<Vector3> got = new List<Vector3>();
            bool savedAll = true;
            for (int i = 0; i < o.Count; i++)
            {
                Vector2? fs = QuestProgress.Vec(q, "fs" + step + "." + i);
                float fsy;
                // A missing or bad height leaves fsy at 0, because TryParse writes 0 on failure.
                float.TryParse(QuestProgress.Var(q, "fsy" + step + "." + i), NumberStyles.Float, CultureInfo.InvariantCulture, out fsy);
                if (!fs.HasValue)
                {
                    savedAll = false;
                    break;
                }
                got.Add(new Vector3(fs.Value.x, fsy, fs.Value.y));
            }
            if (savedAll)
            {
                return got;
            }
            string cacheKey = q.Id + "#" + step;
            float since;
            if (!furnaceSeen.TryGetValue(cacheKey, out since))
            {
                furnaceSeen[cacheKey] = Time.time;
                return null;
            }
            if (Time.time - since < 6f)
            {
                return null;
            }
            string[] names = { "smelter", "charcoal_kiln", "blastfurnace", "piece_oven", "blackforge", "forge" };
            Dictionary<int, KeyValuePair<string, UnityEngine.Vector3>> found = new Dictionary<int, KeyValuePair<string, UnityEngine.Vector3>>();
            // All layers and triggers are included. Only the nearest ancestor with the board
            // prefix decides, and a prefix with an unlisted suffix ends that walk.
            foreach (Collider c in Physics.OverlapSphere(camp, TracePulse, -1, QueryTriggerInteraction.Collide))
            {
                for (Transform t = c ? c.transform : null; t != null; t = t.parent)
                {
                    if (!t.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string n = t.name.Substring("ImmersiveTrader_Board_".Length);
                    if (Array.IndexOf(names, n) < 0)
                    {
                        break;
                    }
                    found[t.GetInstanceID()] = new KeyValuePair<string, UnityEngine.Vector3>(n, t.position);
                    break;
                }
            }
            // When the sphere finds nothing, every loaded Transform within TracePulse horizontally
            // is scanned instead. Entries are keyed by instance id, so duplicates collapse.
            if (found.Count == 0)
            {
                foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (!t.name.StartsWith("ImmersiveTrader_Board_", StringComparison.Ordinal)
                        || QuestObjectives.Flat(t.position, camp) > TracePulse)
                    {
                        continue;
                    }
                    string n = t.name.Substring("ImmersiveTrader_Board_".Length);
                    if (Array.IndexOf(names, n) >= 0)
                    {
                        found[t.GetInstanceID()] = new KeyValuePair<string, UnityEngine.Vector3>(n, t.position);
                    }
                }
            }
            // Spots are ordered by list position, then by x and z rounded to 0.1 m, which keeps
            // the result stable between runs.
            got = found.Values.OrderBy(f => Array.IndexOf(names, f.Key))
                .ThenBy(f => Mathf.Round(f.Value.x * 10f))
                .ThenBy(f => Mathf.Round(f.Value.z * 10f)).Select(f => f.Value).Take(o.Count).ToList();
            int had = got.Count;
            for (int j = had; j < o.Count; j++)
            {
                // Fill slots are spread evenly from 0.7 rad. For example, Count 3 with 1 found
                // gives angles 0.7 and 0.7 + π.
                float a = (j - had) * (float)Math.PI * 2f / Mathf.Max(1, o.Count - had) + 0.7f;
                Vector3 at = camp + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 14f;
                got.Add(Dry(Ground(new Vector3(at.x, 0f, at.z))));
                QuestProgress.SetVar(q, "fsm" + step + "." + j, "1");
            }
            for (int i = 0; i < got.Count; i++)
            {
                QuestProgress.SetVec(q, "fs" + step + "." + i, new Vector2(got[i].x, got[i].z));
                QuestProgress.SetVar(q, "fsy" + step + "." + i, got[i].y.ToString("R", CultureInfo.InvariantCulture));
            }
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + had + " furnace(s) of the camp found within "
                + TracePulse.ToString("F0") + " m of " + camp.ToString("F0")
                + (had < o.Count ? ", " + (o.Count - had) + " of the quest's own put beside it" : "") + ".");
            return got;
        }
    }
}
