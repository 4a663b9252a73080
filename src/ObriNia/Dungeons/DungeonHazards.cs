using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.Dungeons;

/// <summary>
/// A skull that breathes a poison cloud on a timed cycle and poisons the local player standing under its mouth while the
/// cloud is visible.
/// </summary>
public sealed class PoisonVent : MonoBehaviour
{
    internal float Period = 5f, On = 1.5f, Radius = 1.2f, Tall = 3f;
    internal float Phase;                    // a fraction of the period, so several vents do not act together

    internal float TickDamage = 3f;
    internal int Ticks = 5;

    // where the breath leaves the skull, in the vent's local space
    private static readonly Vector3 Mouth = new Vector3(0f, 0.32f, -0.15f);
    private static readonly FieldInfo poisonLeft = AccessTools.Field(typeof(SE_Poison), "m_damageLeft");
    private static readonly FieldInfo poisonPerHit = AccessTools.Field(typeof(SE_Poison), "m_damagePerHit");
    private const float Warn = 1.2f;
    private bool erupting, warned;
    private float nextHit;

    private void Start() => Scenery.Decor("Skull1", transform,
        new Vector3(0f, 0.05f, 0f), Quaternion.AngleAxis(-90f, Vector3.right) * Quaternion.Euler(0f, -90f, 0f), Vector3.one * 2.2f);

    /// <summary>
    /// Seconds after the breath effect starts until its smoke shows: the earliest start delay of its emitting particle
    /// systems. Measured once and cached.
    /// </summary>
    private static float? smokeDelay;
    private static float SmokeDelay()
    {
        if (smokeDelay.HasValue) return smokeDelay.Value;
        float earliest = float.MaxValue;
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_BonemawSerpent_poisonbreath") : null;
        if (source == null) return 0f;
        foreach (ParticleSystem p in source.GetComponentsInChildren<ParticleSystem>(true))
            if (p.emission.enabled) earliest = Mathf.Min(earliest, p.main.startDelay.constantMin);
        // When no particle system emits, the delay counts as zero and the hazard is live from the
        // start of the cycle.
        smokeDelay = earliest == float.MaxValue ? 0f : earliest;
        Host.Log.LogInfo("IT dung: the poison breath shows its smoke " + smokeDelay.Value.ToString("0.00") + " s after it starts (nobody is hurt before).");
        return smokeDelay.Value;
    }

    /// <summary>
    /// Where the first emitting particle system of the breath effect spawns its smoke, in the effect's own frame.
    /// Measured once and cached.
    /// </summary>
    private static Vector3? smokeStart;
    private static Vector3 StartOffset()
    {
        if (smokeStart.HasValue) return smokeStart.Value;
        Vector3 off = Vector3.zero;
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_BonemawSerpent_poisonbreath") : null;
        if (source != null)
            foreach (ParticleSystem p in source.GetComponentsInChildren<ParticleSystem>(true))
                if (p.emission.enabled) { var shape = p.shape; off = source.transform.InverseTransformPoint(p.transform.TransformPoint(shape.enabled ? shape.position : Vector3.zero)); break; }
        smokeStart = off;
        return off;
    }

    private float Cycle()
    {
        // Dividing by Period before the modulo keeps the cycle on the shared clock, so every
        // client sees a vent in the same state. Phase shifts it by a fraction of a turn; at Period
        // 5 and Phase 0.4 the vent is two seconds ahead of one with Phase 0.
        double t = ((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / Period + Phase) % 1d;
        // A negative clock or phase leaves a negative remainder, which is moved back into 0..1
        // here.
        if (t < 0) t += 1;
        return (float)(t * Period);
    }

    private void Update()
    {
        float cycle = Cycle();
        // The effect starts at cycle 0, ahead of the damage window, so the smoke has time to
        // appear.
        bool vented = cycle < On;
        bool warning = cycle >= Period - Warn;

        Player local = Player.m_localPlayer;
        bool near = local != null && Vector3.Distance(local.transform.position, transform.position) < 35f;

        // direction of the effect, for placing and aiming it
        Quaternion aim = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        Vector3 mouth = transform.TransformPoint(Mouth);

        // the hazard is live while the visible cloud is
        float visible = SmokeDelay() + 0.3f;
        // The damage window trails the effect's start by the smoke's own delay plus 0.3 s. With a
        // 0.5 s delay and On of 1.5 it runs from 0.8 s to 2.3 s of the cycle, so nobody is hurt
        // before the cloud shows.
        bool forming = cycle >= visible && cycle < visible + On;

        if (warning && !warned && near)
            Fx.Play("fx_footstep_mud_run", transform.position, Quaternion.identity, 2f, 1.6f);
        // warned and erupting follow the phase every frame, so each sound or effect plays once on
        // the rising edge, even for a player who was out of range at that moment.
        warned = warning;
        if (vented && !erupting && near)
        {
            // shifted back so the smoke appears at the mouth
            Fx.Play("fx_BonemawSerpent_poisonbreath", mouth - aim * (StartOffset() * 0.8f), aim, 3f, 0.8f);
            Fx.Play("sfx_skeleton_poison_attack_melee", mouth, Quaternion.identity, 3f);
        }
        erupting = vented;

        // A hit sets nextHit 1.5 s ahead, so a player who stays in the cloud is re-poisoned at
        // most once per 1.5 s and not every frame.
        if (!forming || local == null || local.IsDead() || Time.time < nextHit) return;

        // Reach is measured horizontally, at three heights up the body, within the column's height.
        Vector3 to = (local.transform.position - transform.position);
        bool hit = false;
        foreach (float height in new[] { 0.3f, 0.9f, 1.5f })
        {
            Vector3 here = to + Vector3.up * height;
            // The sample must lie within the column's height, from just under the vent's base up
            // to Tall above it.
            if (here.y <= -0.3f || here.y >= Tall) continue;
            if (new Vector2(here.x, here.z).magnitude < Radius) { hit = true; break; }
        }
        if (!hit) return;

        nextHit = Time.time + 1.5f;
        SetPoisoned(local);
    }

    /// <summary>Poison in the engine's own currency: damage is owed down <i>over time</i>, never all at once.</summary>
    private void SetPoisoned(Player player)
    {
        SEMan sem = player.GetSEMan();
        // The running poison is removed first, so a fresh hit resets the total owed and does not
        // stack on top of it.
        if (sem.HaveStatusEffect(SEMan.s_statusEffectPoison)) sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
        SE_Poison se = sem.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        // If the private fields are missing, the engine's default poison stays on instead of the
        // sized one.
        if (se == null || poisonLeft == null || poisonPerHit == null) return;
        se.m_damageInterval = 1f;
        // The lifetime spans exactly Ticks intervals. With 5 ticks of 3 damage the player takes 15
        // over 5 s.
        se.m_ttl = Ticks * se.m_damageInterval;
        poisonLeft.SetValue(se, TickDamage * Ticks);
        poisonPerHit.SetValue(se, TickDamage);
    }
}

public sealed class Lift : MonoBehaviour
{
    internal string Id = "lift", Part = Items.CryptCog, GateId = "";
    internal float Rise = 3f, Travel = 4f, Wait = 5f, Width = 3.6f, Depth = 3.6f, ChainLength = 10f;
    internal Vector3 Winch = new Vector3(1.2f, 0f, 1.2f);
    internal RoomState State;
    internal System.Collections.Generic.Dictionary<string, Mover> Movers;
    internal Vector3 Bottom;

    private const float LinkSpacing = 1.05f;
    private Rigidbody body;
    private Transform slab;
    /// <summary>
    /// The fitting time, stored in the room state, doubles as the "geared" flag; zero means no cog.
    /// </summary>
    private bool Geared => State != null && State.GetLong(State.K(Id, "g"), 0) != 0;

    private void Start()
    {
        GameObject floor = new GameObject("LiftFloor");
        floor.transform.SetParent(transform, false);
        floor.transform.localPosition = Bottom;
        int layer = LayerMask.NameToLayer("piece");
        if (layer >= 0) floor.layer = layer;
        BoxCollider box = floor.AddComponent<BoxCollider>();
        // 0.4 m thick, with its top at the floor's level
        box.size = new Vector3(Width, 0.4f, Depth);
        // The centre sits half the thickness below, so the collider's top face is at the floor's
        // level.
        box.center = new Vector3(0, -0.2f, 0);
        body = floor.AddComponent<Rigidbody>();
        body.isKinematic = true;            // it is driven by MovePosition, and kinematic is what carries a rider
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        slab = floor.transform;

        // four stone floor tiles make up the platform
        foreach (float x in new[] { -Width / 4f, Width / 4f })
            foreach (float z in new[] { -Depth / 4f, Depth / 4f })
                Scenery.Decor("StoneKit_int_floor_2x2", slab, new Vector3(x, -0.2f, z), Quaternion.Euler(0, -90f, 0), new Vector3(Depth / 4f, 0.4f, Width / 4f));

        // the chain runs up from the platform, one link every LinkSpacing metres
        int links = Mathf.CeilToInt(ChainLength / LinkSpacing);
        for (int i = 0; i < links; i++)
            Scenery.Decor("Morkhalla_ChainLink", slab, new Vector3(0f, (i + 0.5f) * LinkSpacing, 0f),
                Quaternion.Euler(0f, 0f, 90f), Vector3.one * 0.35f);

        // The winch runs on the crypt cogwheel; without it the lift stays at the bottom.
        Transform winch = new GameObject("Mechanism").transform;
        winch.SetParent(slab, false);
        winch.localPosition = Winch;
        GameObject engine = Scenery.Decor("COAH_Mechanism", winch, Vector3.zero, Quaternion.identity, Vector3.one);
        if (engine != null) FitTo(engine, 1.2f);
        else Scenery.Box("MechanismBox", winch, new Vector3(0, 0.45f, 0), new Vector3(0.8f, 0.9f, 0.8f), "piece_nonsolid");

        Use.Make(winch, Host.T("Lift mechanism"), new Vector3(0f, 0.6f, 0f), new Vector3(1f, 1.2f, 1f),
            () => Geared ? "" : Use.Carried(Player.m_localPlayer, Part) != null ? Host.T("Put the crypt cogwheel into the mechanism") : Host.T("The mechanism is missing its cogwheel"),
            user =>
            {
                if (Geared) return false;
                ItemDrop.ItemData part = Use.Carried(user, Part);
                // No cogwheel means nothing moves.
                if (part == null)
                {
                    user.Message(MessageHud.MessageType.Center, Host.T("The crypt cogwheel is missing from the mechanism. The lift will not move without it."));
                    // Returning true marks the interaction as handled, so the player gets this
                    // message and nothing else.
                    return true;
                }
                // The item is taken before the state is written, so one cogwheel gears the lift
                // exactly once.
                user.GetInventory().RemoveOneItem(part);
                State.Set(State.K(Id, "g"), RoomState.Now());
                // The gate opens only when a GateId is set and the lift can find it among the
                // room's movers.
                if (GateId.Length > 0 && Movers != null && Movers.TryGetValue(GateId, out Mover gate)) gate.SetOpen(true);
                Fx.Play("sfx_build_hammer_metal", winch.position, Quaternion.identity, 3f);
                user.Message(MessageHud.MessageType.Center, Host.T("The mechanism creaks into motion."));
                return true;
            });
    }

    /// <summary>
    /// Scales a model so its largest rendered extent is <paramref name="maxSize"/>, then stands its lowest point on its
    /// parent's position.
    /// </summary>
    internal static void FitTo(GameObject model, float maxSize)
    {
        Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
        if (all.Length == 0) return;
        // The bounds start from a real renderer, not from an empty box at the origin, which would
        // stretch them to include the world origin.
        Bounds bounds = all[0].bounds;
        foreach (Renderer r in all) bounds.Encapsulate(r.bounds);

        float largest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // a zero-size object cannot be fit and its scale ratio is infinite
        if (largest < 0.01f) return;
        model.transform.localScale *= maxSize / largest;

        // Re-measure after scaling: the pivot is the asset's own origin and is often not at its bottom.
        bounds = all[0].bounds;
        foreach (Renderer r in all) bounds.Encapsulate(r.bounds);
        Vector3 foot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        // This moves the model so the centre of its base stands on the parent's position. The
        // parent must not be null.
        model.transform.position += model.transform.parent.position - foot;
    }

    /// <summary>0 sitting below, 1 risen, between them while it travels. Driven off the clock so it survives logging out.</summary>
    private float Height()
    {
        if (!Geared) return 0f;
        // The lift's phase is the time since the cog was fitted, modulo a round trip of two waits
        // and two travels. With Wait 5 and Travel 4 that is 18 s: 0–5 at the bottom, 5–9 rising,
        // 9–14 at the top, 14–18 descending.
        double t = RoomState.Since(State.GetLong(State.K(Id, "g"), 0)) % (2 * (Wait + Travel));
        if (t < Wait) return 0f;
        t -= Wait;
        if (t < Travel) return Mathf.SmoothStep(0f, 1f, (float)(t / Travel));
        t -= Travel;
        if (t < Wait) return 1f;
        t -= Wait;
        return 1f - Mathf.SmoothStep(0f, 1f, (float)(t / Travel));
    }

    private void FixedUpdate()
    {
        if (body == null) return;
        // MovePosition on a kinematic body is what makes whatever is standing on it go with it
        body.MovePosition(transform.TransformPoint(Bottom + Vector3.up * (Rise * Height())));
    }
}

/// <summary>
/// A skull that shoots a flame on a timed cycle and sets the local player in front of its mouth on fire with the engine's
/// own burning status effect.
/// </summary>
public sealed class FireJet : MonoBehaviour
{
    internal float Period = 4f, On = 2f, Reach = 3f, TickDamage = 3f, HalfWidth = 1f, HalfHeight = 1f;
    internal float Phase;

    // offset of the flame effect from the mouth, in the jet's local space
    private static readonly Vector3 FlameStart = new Vector3(0f, 0.54f, 1.4f);
    private static readonly Vector3 Mouth = new Vector3(0f, -0.15f, 0.32f);
    internal int Ticks = 5;

    private const float Warn = 0.8f;
    private bool erupting, warned;
    private float nextHit;

    private void Start() => Scenery.Decor("Skull1", transform, new Vector3(0f, -0.3f, 0.05f),
        Quaternion.Euler(0f, -90f, 0f), Vector3.one * 2.2f);

    /// <summary>Position on the clock, which moves with the server's and survives logging out: a jet that restarts on relog is one that can be timed.</summary>
    private float Cycle()
    {
        // This is the same shared-clock cycle as the vent's, with its own period and phase.
        double t = ((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time) / Period + Phase) % 1d;
        if (t < 0) t += 1;
        return (float)(t * Period);
    }

    private void Update()
    {
        float cycle = Cycle();
        bool burning = cycle < On;
        bool warning = cycle >= Period - Warn;

        Player local = Player.m_localPlayer;
        bool near = local != null && Vector3.Distance(local.transform.position, transform.position) < 35f;

        Vector3 origin = transform.TransformPoint(Mouth);
        // The flame effect's origin is set back from the mouth by FlameStart, turned with the jet,
        // so the visible fire begins at the skull.
        Vector3 flameOrigin = origin - transform.rotation * FlameStart;

        // a short ignition at the mouth before the flame
        if (warning && !warned && near)
            Fx.Play("fx_fenring_burning_hand_long", origin, transform.rotation, 2f, 0.7f);
        warned = warning;

        if (burning && !erupting && near)
            Fx.Play("fx_fenring_flames", flameOrigin, transform.rotation, 4f, 1f);
        erupting = burning;

        if (!burning || local == null || local.IsDead() || Time.time < nextHit) return;

        // Any body slice may be struck: the flame is a box in front of the mouth, tested at three heights.
        Vector3 lp = local.transform.position;
        bool hit = false;
        foreach (float height in new[] { 0.5f, 0.9f, 1.3f })
        {
            Vector3 point = transform.InverseTransformPoint(lp + Vector3.up * height);
            // The test runs in the jet's local space. The flame is a box that runs from just
            // behind the mouth forward to Reach along z, and is HalfWidth and HalfHeight on each
            // side of the mouth.
            if (point.z > Mouth.z - 0.1f && point.z < Reach && Mathf.Abs(point.x) < HalfWidth && Mathf.Abs(point.y - Mouth.y) < HalfHeight) { hit = true; break; }
        }
        if (!hit) return;

        nextHit = Time.time + 1.5f;
        SetOnFire(local);
    }

    /// <summary><i>Apply</i> the engine's burning ailment, sized to one exchange.</summary>
    private void SetOnFire(Player player)
    {
        SEMan sem = player.GetSEMan();
        // replace an existing burn so each jet deals its own damage over its own ticks
        if (sem.HaveStatusEffect(SEMan.s_statusEffectBurning)) sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
        if (!(sem.AddStatusEffect(SEMan.s_statusEffectBurning) is SE_Burning se)) return;
        se.m_damageInterval = 1f;                       // one exchange = Ticks damage ticks, independent of the class's own pace
        se.m_ttl = Ticks * se.m_damageInterval;
        // If the burn will not take the damage, it is dropped, so no burning effect stays on that
        // deals nothing.
        if (!se.AddFireDamage(TickDamage * Ticks)) sem.RemoveStatusEffect(se);
    }
}

/// <summary>
/// Forces an environment while the local player is inside a room's volume, and releases it when the room goes away.
/// </summary>
public sealed class RoomEnvironment : MonoBehaviour
{
    // EnvZone's private static holding the zone currently in force.
    private static readonly FieldInfo triggered = AccessTools.Field(typeof(EnvZone), "s_triggered");
    private EnvZone zone;

    /// <summary>
    /// A copy of <paramref name="environment"/> with its fog densities scaled by <paramref name="factor"/>, added to the
    /// environment manager once per rounded factor. Returns the environment unchanged for a factor of about 1 or when it is
    /// not found.
    /// </summary>
    private static string Thin(string environment, float factor)
    {
        // A factor near 1 or no environment manager leaves the original environment in force.
        if (factor >= 0.99f || EnvMan.instance == null) return environment;
        // The name carries the factor in percent, so each environment and factor pair is cloned
        // only once. A factor of 0.35 gives "<env>_td_fog35".
        string name = environment + "_td_fog" + Mathf.RoundToInt(factor * 100f);
        foreach (EnvSetup existing in EnvMan.instance.m_environments) if (existing != null && existing.m_name == name) return name;
        EnvSetup baseEnv = null;
        foreach (EnvSetup candidate in EnvMan.instance.m_environments)
            if (candidate != null && candidate.m_name == environment) { baseEnv = candidate; break; }
        if (baseEnv == null) return environment;               // a renamed variant must never break the room
        EnvSetup thinned = baseEnv.Clone();
        thinned.m_name = name;
        thinned.m_fogDensityDay *= factor;
        thinned.m_fogDensityNight *= factor;
        thinned.m_fogDensityMorning *= factor;
        thinned.m_fogDensityEvening *= factor;
        EnvMan.instance.AppendEnvironment(thinned);
        return name;
    }

    /// <summary>
    /// A trigger volume with a <b>forced</b> environment zone; <see cref="OnDestroy"/> gives the biome back.
    /// </summary>
    internal static void Make(Transform root, Vector3 centre, Vector3 size, string environment, bool quiet = false, float fog = 1f)
    {
        environment = Thin(environment, fog);
        GameObject volume = new GameObject("Environment");
        volume.transform.SetParent(root, false);
        volume.transform.localPosition = centre;
        int layer = LayerMask.NameToLayer("character_trigger");
        if (layer >= 0) volume.layer = layer;
        BoxCollider box = volume.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        EnvZone zone = volume.AddComponent<EnvZone>();
        zone.m_environment = environment;
        zone.m_force = true;
        // `quiet` is not used: the zone is always forced.
        volume.AddComponent<RoomEnvironment>().zone = zone;
    }

    private void OnDestroy()
    {
        try
        {
            // The forced environment is cleared only if this room's zone is still the one in
            // force, so leaving one room does not undo another's.
            if (triggered != null && triggered.GetValue(null) == zone)
            {
                triggered.SetValue(null, null);
                if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
            }
        }
        catch (Exception e) { Host.Log.LogWarning("IT dung room environment: " + e.Message); }
    }
}

/// <summary>
/// The way out: a portal that does nothing until somebody uses it. After a short delay (with a dance if the room's puzzle is
/// solved) the player is sent back to the entrance and the run ends.
/// </summary>
internal static class ExitDoor
{
    internal const float Delay = 3f;
    private static bool leaving;
    private static readonly MethodInfo stopEmote = AccessTools.Method(typeof(Player), "StopEmote");

    private sealed class ExitRun : MonoBehaviour
    {
        internal void Begin(Player player, Transform root, bool dance) => StartCoroutine(Run(player, root, dance));

        private System.Collections.IEnumerator Run(Player player, Transform root, bool dance)
        {
            // leaving is static, so while one exit runs, every portal refuses use and shows no
            // prompt.
            leaving = true;
            player.Message(MessageHud.MessageType.Center, Host.T(dance ? "The crypt lets you go." : "You leave the crypt."));
            if (dance) player.StartEmote("dance", false);

            Rigidbody body = player.GetComponent<Rigidbody>();
            float until = Time.time + Delay;
            // The wait ends early if the player dies or is destroyed; then no travel happens.
            while (Time.time < until && player != null && !player.IsDead())
            {
                if (dance && GameCamera.instance != null)
                {
                    // keep the dancer facing the camera
                    Vector3 toCamera = GameCamera.instance.transform.position - player.transform.position;
                    toCamera.y = 0f;
                    if (toCamera.sqrMagnitude > 0.01f)
                    {
                        Quaternion facing = Quaternion.LookRotation(toCamera.normalized);
                        player.transform.rotation = facing;
                        if (body != null) body.rotation = facing;
                    }
                }
                yield return null;
            }
            // leaving is cleared before the teleport, and again in OnDestroy, so an interrupted
            // coroutine cannot leave portals locked.
            leaving = false;

            if (player == null || player.IsDead()) yield break;
            // The dance is stopped before travel so the player does not arrive still emoting. A
            // failure there must not block the exit.
            if (dance && stopEmote != null) { try { stopEmote.Invoke(player, null); } catch { } }
            Travel.GoBack(player, root);
            DungeonRun.End(player);
            Destroy(this);
        }

        private void OnDestroy() => leaving = false;
    }

    /// <summary>A portal to step into rather than a slab to stand on.</summary>
    internal static void Make(Transform root, Vector3 position, Quaternion rotation, float scale = 1f)
    {
        GameObject gate = new GameObject("ExitPortal");
        gate.transform.SetParent(root, false);
        gate.transform.localPosition = position;
        gate.transform.localRotation = rotation;
        if (!ThornGate(gate.transform, 3.2f * scale)) Swirl(gate.transform, 1.25f * scale);

        GameObject sensor = Scenery.Body("ExitUse", root, position + rotation * new Vector3(0f, 1.5f * scale, 0.1f),
            new Vector3(2.2f * scale, 3f * scale, 0.3f), "piece_nonsolid");
        sensor.transform.localRotation = rotation;
        Use.On(sensor, Host.T("Portal"), () => leaving ? "" : Host.T("Leave the crypt"), user =>
        {
            // Only the local player can start the exit, because the coroutine moves and rotates
            // that player directly.
            if (!(user is Player player) || leaving || player != Player.m_localPlayer) return false;
            bool solved = false;
            // The dance plays if any torch puzzle in the room is solved.
            foreach (TorchPuzzle puzzle in root.GetComponentsInChildren<TorchPuzzle>(true)) if (puzzle.Solved) solved = true;
            gate.AddComponent<ExitRun>().Begin(player, root, solved);
            return true;
        });
    }

    /// <summary>The thorn portal from Children of the Ancient Heart, if that mod is loaded.</summary>
    internal static bool ThornGate(Transform parent, float opening)
    {
        try
        {
            Type gate = null;
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                gate = asm.GetType("ChildrenOfTheAncientHeart.CoahThornGate", false);
                if (gate != null) break;
            }
            MethodInfo make = gate?.GetMethod("Make", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (make == null) return false;
            // The gate is built by reflection, so the game runs whether or not that mod is
            // present. Any failure falls back to the swirl.
            Component component = make.Invoke(null, new object[] { parent, Vector3.zero, opening }) as Component;
            if (component == null) return false;

            // light the gate straight away
            FieldInfo lit = component.GetType().GetField("Lit", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (lit != null) lit.SetValue(component, true);
            return true;
        }
        catch (Exception e)
        {
            Host.Log.LogWarning("IT dung exit: COAH's thorn gate failed (" + e.Message + "), the swirl instead.");
            return false;
        }
    }

    /// <summary>A copy of the red target swirl from the wood portal prefab.</summary>
    internal static void Swirl(Transform parent, float scale)
    {
        GameObject portal = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
        Transform target = portal != null ? portal.transform.Find("_target_found_red") : null;
        if (target == null)
        {
            Host.Log.LogWarning("IT dung exit: portal_wood/_target_found_red not found.");
            return;
        }
        GameObject copy = UnityEngine.Object.Instantiate(target.gameObject, parent, false);
        copy.name = "swirl";
        copy.transform.localScale = Vector3.one * scale;
        copy.SetActive(true);
        EffectFade fade = copy.GetComponent<EffectFade>();
        // Toggling the fade off and on restarts it, so the copied effect is visible and not left
        // faded out.
        if (fade != null) { fade.SetActive(false); fade.SetActive(true); }
        // switch every particle system and sound on
        foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
        { ps.gameObject.SetActive(true); var em = ps.emission; em.enabled = true; ps.Play(false); }
        foreach (AudioSource src in copy.GetComponentsInChildren<AudioSource>(true)) { src.loop = true; if (!src.isPlaying) src.Play(); }
    }
}
