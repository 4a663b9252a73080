/*
 * Runs a den's obelisk, along with the shared looks, the mire slow-down effect, the carried stone
 * and the one-time chest filling used by the same dungeon code. Each obelisk's health, den number
 * and start time live in its ZDO. A hit on any client is sent as an RPC, and only the owner lowers
 * the health and breaks the stone. Every client reads the same ZDO to drive its own glow and heal
 * pulses, and the owner alone heals the den every three seconds. StoneCarry keeps static state for
 * the local player only, and two Harmony patches read it to slow the carrier and cancel running.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// THE OBELISK of a den.
    ///
    /// While it stands, the brothers of its den that are in their healing
    /// phase mend a little every few seconds. Breaking it staggers every
    /// brother of that den. With no brother of the den left, it crumbles
    /// by itself.
    ///
    /// The damage is applied by the owner through an RPC (the rule that
    /// stops two clients racing on the health). Every client draws the
    /// glow locally.
    /// </summary>
    public sealed class BogObelisk : MonoBehaviour, IDestructible, Hoverable
    {
        /// <summary>
        /// Name under which the obelisk prefab is looked up and spawned elsewhere.
        /// </summary>
        internal const string PrefabName = "ITD_BogObelisk";

        /// <summary>
        /// The ZDO keys hold the health, the den number and the start time in ticks, so every
        /// client sees the same values.
        /// </summary>
        private const string HpKey = "ob_hp";
        private const string GroupKey = "ob_g";
        private const string TimeKey = "ob_t";
        /// <summary>
        /// Health of a fresh obelisk, and the 100% mark used by the glow and the hover text.
        /// </summary>
        private const float MaxHealth = 200f;
        /// <summary>
        /// Height of the collision box; its centre sits at half this, so the box rests on the
        /// ground.
        /// </summary>
        private const float Tall = 6f;

        private ZNetView nview;
        private Light light;
        /// <summary>
        /// Renderers of the primitive model (veins and orb) whose alpha beats each frame; empty
        /// when the shared model is used.
        /// </summary>
        private readonly List<Renderer> glowing = new List<Renderer>();
        /// <summary>
        /// Emissive materials of the shared model, each kept with its original emission so the beat
        /// can scale from it; empty for the primitive model.
        /// </summary>
        private readonly List<Glow> glows = new List<Glow>();
        private float nextAura;
        private float nextHeal;
        /// <summary>
        /// Index of the last three-second heal pulse shown on this client; it starts at 0, so the
        /// first pulse shows when age reaches 3 seconds.
        /// </summary>
        private float lastPulse;
        /// <summary>
        /// Extra brightness added on a local hit, decaying to zero at 4 units per second.
        /// </summary>
        private float flash;
        /// <summary>
        /// Guards Build so the model, light and collider are added only once.
        /// </summary>
        private bool built;

        private sealed class Glow { internal Material Mat; internal Color Base; }

        /// <summary>True while an obelisk of the given den still stands.</summary>
        internal static bool Exists(int group)
        {
            // Scans the static list of live obelisks and matches on the den number in the ZDO,
            // which reads 0 for an obelisk that was never given a den.
            foreach (BogObelisk b in Standing)
                if (b != null && b.nview != null && b.nview.IsValid() && b.nview.GetZDO().GetInt(GroupKey, 0) == group) return true;
            return false;
        }

        /// <summary>
        /// Every obelisk in the scene, added in Awake and removed in OnDestroy; Exists reads it
        /// without searching the scene.
        /// </summary>
        private static readonly List<BogObelisk> Standing = new List<BogObelisk>();

        private void OnDestroy() { Standing.Remove(this); }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // The damage RPC is registered only when the network view is valid; an invalid view
            // gets no handler.
            if (nview != null && nview.IsValid())
                nview.Register<float>("ob_dmg", RpcDamage);
            Standing.Add(this);
            Build();
        }

        /// <summary>
        /// Stamps a freshly spawned obelisk with its den, full health and the network time it
        /// started, and delays the first heal by three seconds.
        /// </summary>
        internal void Init(int group)
        {
            if (nview == null || !nview.IsValid()) return;
            ZDO z = nview.GetZDO();
            z.Set(GroupKey, group);
            z.Set(HpKey, MaxHealth);
            // Without ZNet the start time is 1 rather than 0, so Update still treats the obelisk
            // as started and shows heal pulses.
            z.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            nextHeal = Time.time + 3f;
        }

        // ----------------------------------------------------------------------
        // Model
        // ----------------------------------------------------------------------

        private void Build()
        {
            if (built) return;
            built = true;

            // The shared obelisk model when there is one; the emission of its
            // own materials is kept as the base of the glow.
            GameObject vis = Vfx.ObeliskVisual(transform, 1.15f);
            // With a shared model, its renderers are scanned for emissive materials, a light is
            // added at 2.7 m and a 1.8 × 6 × 1.2 box collider is set, and the primitive model
            // below is skipped.
            if (vis != null)
            {
                foreach (Renderer r in vis.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle and line renderers are skipped so only solid meshes join the
                    // beating emission.
                    if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && m.HasProperty("_EmissionColor")) glows.Add(new Glow { Mat = m, Base = m.GetColor("_EmissionColor") });
                }

                GameObject lg = new GameObject("light");
                lg.transform.SetParent(transform, false);
                lg.transform.localPosition = new Vector3(0f, 2.7f, 0f);
                light = lg.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.30f, 1.00f, 0.40f);
                light.range = 12f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;

                int layer = LayerMask.NameToLayer("static_solid");
                if (layer >= 0) gameObject.layer = layer;
                BoxCollider bx = gameObject.AddComponent<BoxCollider>();
                bx.center = new Vector3(0f, Tall * 0.5f, 0f);
                bx.size = new Vector3(1.8f, Tall, 1.2f);
                return;
            }
            // Stone material for the fallback model: a copy of the model template when one exists,
            // otherwise a copy of the shared line material.
            Material stone = Models.Template != null ? new Material(Models.Template) : new Material(BrotherLook.LineMaterial());
            stone.color = new Color(0.45f, 0.62f, 0.50f, 1f);

            Material lichen = new Material(BrotherLook.LineMaterial());
            lichen.color = new Color(0.35f, 1.00f, 0.45f, 0.95f);

            // Otherwise a stone pillar on a plinth with a tilted cap, glowing
            // veins down its four faces and a light over the top.
            Transform red(string n, PrimitiveType type, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
            {
                // Builds one part of the fallback model from a Unity primitive, parented without
                // changing its local placement.
                GameObject o = GameObject.CreatePrimitive(type);
                o.name = n;
                Collider c = o.GetComponent<Collider>();
                // The primitive's own collider is removed, so the root box collider is the only
                // thing hits and movement meet.
                if (c != null) UnityEngine.Object.Destroy(c);
                o.transform.SetParent(transform, false);
                o.transform.localPosition = pos;
                o.transform.localScale = scale;
                o.transform.localRotation = rot;
                Renderer r = o.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return o.transform;
            }

            red("plinth", PrimitiveType.Cube, new Vector3(0f, 0.3f, 0f), new Vector3(2.0f, 0.6f, 2.0f), Quaternion.identity, stone);
            red("shaft", PrimitiveType.Cube, new Vector3(0f, 3.0f, 0f), new Vector3(1.0f, 4.8f, 1.0f), Quaternion.identity, stone);
            red("cap", PrimitiveType.Cube, new Vector3(0f, 5.75f, 0f), new Vector3(0.9f, 0.9f, 0.9f), Quaternion.Euler(45f, 0f, 45f), stone);

            foreach (Vector3 place in new[] { new Vector3(0.52f, 0f, 0f), new Vector3(-0.52f, 0f, 0f), new Vector3(0f, 0f, 0.52f), new Vector3(0f, 0f, -0.52f) })
            {
                // Each vein is thin (0.04) across the axis of its face and wider (0.14) along it;
                // for the +x face the scale is 0.04 × 4.4 × 0.14.
                Transform v = red("vein", PrimitiveType.Cube, new Vector3(place.x, 2.8f, place.z), new Vector3(Mathf.Abs(place.x) > 0f ? 0.04f : 0.14f, 4.4f, Mathf.Abs(place.z) > 0f ? 0.04f : 0.14f), Quaternion.identity, lichen);
                glowing.Add(v.GetComponent<Renderer>());
            }

            // The core, lit from the inside, over the top of the shaft.
            Transform orb = red("orb", PrimitiveType.Sphere, new Vector3(0f, 6.55f, 0f), new Vector3(0.7f, 0.7f, 0.7f), Quaternion.identity, lichen);
            glowing.Add(orb.GetComponent<Renderer>());

            GameObject lightObj = new GameObject("light");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 3.6f, 0f);
            light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.30f, 1.00f, 0.40f);
            light.range = 12f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;

            // The root goes on the static_solid layer when that layer exists; otherwise it keeps
            // its current layer.
            int l = LayerMask.NameToLayer("static_solid");
            if (l >= 0) gameObject.layer = l;
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, Tall * 0.5f, 0f);
            // The fallback shaft is square, so its box is 1.4 m on both sides, unlike the shared
            // model's 1.8 × 1.2.
            box.size = new Vector3(1.4f, Tall, 1.4f);
        }

        // ----------------------------------------------------------------------
        // Damage, death, pulse
        // ----------------------------------------------------------------------

        public void Damage(HitData hit)
        {
            if (nview == null || !nview.IsValid() || hit == null) return;
            // Half the hit's total damage, held between 8 and 40: a 10-point hit deals 8 and a
            // 120-point hit deals 40, so 200 health takes 5 to 25 hits.
            float d = Mathf.Clamp(hit.GetTotalDamage() * 0.5f, 8f, 40f);
            // Only the damage amount travels; the owner's RpcDamage applies it, so two clients
            // never write the health at once.
            nview.InvokeRPC("ob_dmg", d);

            // The flash and the sound play only on the client that struck; other clients see only
            // the health drop in their glow.
            flash = 1f;
            Fx.Play("sfx_wood_destroyed", transform.position + Vector3.up * 2f, Quaternion.identity, 2f, 0.8f);
        }

        public DestructibleType GetDestructibleType() { return DestructibleType.Default; }

        private void RpcDamage(long sender, float amount)
        {
            // Non-owners ignore the RPC; the ZDO health is changed by one machine only.
            if (!nview.IsOwner()) return;
            ZDO z = nview.GetZDO();
            // Health can fall below zero here; the hover text clamps it for display.
            float hp = z.GetFloat(HpKey, MaxHealth) - amount;
            z.Set(HpKey, hp);
            // A break by damage staggers the den; a break because no brother is left (FixedUpdate)
            // does not.
            if (hp <= 0f) Break(stagger: true);
        }

        private void Break(bool stagger)
        {
            // The den number is read before the object is destroyed.
            int group = nview.GetZDO().GetInt(GroupKey, 0);

            // Staggers every brother of the den.
            if (stagger)
                foreach (Brother b in new List<Brother>(Brother.Active))
                    if (b != null && b.Alive && b.Group == group && b.nview != null && b.nview.IsValid())
                        b.nview.InvokeRPC("br_stun");

            Fx.Play("vfx_troll_rock_destroyed", transform.position + Vector3.up * 2f, Quaternion.identity, 4f, 1.6f);
            Fx.Play("sfx_rock_destroyed", transform.position, Quaternion.identity, 4f, 1f);
            // Destroying through ZNetScene removes the networked object for every client, and
            // OnDestroy then takes it off the Standing list.
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        }

        public string GetHoverName() { return Host.T("Mire obelisk"); }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            // Health falls back to the maximum when the view is not valid, so the hover text still
            // shows a full stone.
            float hp = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(HpKey, MaxHealth) : MaxHealth;
            // The health is clamped at zero and rounded up: 37.2 reads "38 / 200".
            return Host.T("Mire obelisk") + "\n" + Mathf.CeilToInt(Mathf.Max(0f, hp)) + " / " + (int)MaxHealth;
        }

        // ----------------------------------------------------------------------
        // Local beating and the heal pulse
        // ----------------------------------------------------------------------

        private void Update()
        {
            if (nview == null || !nview.IsValid()) return;
            float hp = nview.GetZDO().GetFloat(HpKey, MaxHealth);

            // The hit flash fades from 1 to 0 in a quarter of a second.
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
            // The beat swings between 0.5 and 1.0 about 0.7 times a second.
            float beat = 0.75f + 0.25f * Mathf.Sin(Time.time * 4.5f);
            // Brightness drops with health: at 100 of 200 health the base is 0.675, so the level
            // runs from about 0.34 to 0.675 before any flash.
            float level = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(hp / MaxHealth)) * beat + flash;

            // The light follows the level: 2.4 at a level of 1, and brighter while a flash is
            // added.
            if (light != null) light.intensity = 2.4f * level;
            foreach (Renderer r in glowing)
                if (r != null) { Color c = r.material.color; c.a = Mathf.Clamp01(0.5f + 0.5f * level); r.material.color = c; }

            // The model's own emission, beating with the stone.
            foreach (Glow g in glows)
                if (g.Mat != null) g.Mat.SetColor("_EmissionColor", g.Base * Mathf.Clamp(0.35f + 0.65f * level, 0.2f, 1.6f));

            // A little bad-coloured breath over the stone, seen from near.
            if (Time.time > nextAura && Player.m_localPlayer != null
                && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 60f)
            {
                // The aura plays at most every 1.8 seconds, and only for a local player within 60
                // m.
                nextAura = Time.time + 1.8f;
                BrotherLook.Green(transform.position + Vector3.up * 0.2f, 1.8f);
            }

            // Each heal tick shows as a green breath over the healing brothers.
            long start = nview.GetZDO().GetLong(TimeKey, 0L);
            if (start != 0L && ZNet.instance != null)
            {
                // DateTime ticks are 100 ns, so dividing by 10,000,000 gives seconds since Init.
                float age = (float)((ZNet.instance.GetTime().Ticks - start) / 10000000.0);
                // Three-second slots: an age of 7.5 s gives k = 2, so one pulse shows each time
                // the slot number rises.
                float k = Mathf.Floor(age / 3f);
                // Each client counts from its own lastPulse, so a client that joins late shows one
                // pulse at once and then follows the three-second slots.
                if (k > lastPulse)
                {
                    lastPulse = k;
                    int group = nview.GetZDO().GetInt(GroupKey, 0);
                    foreach (Brother b in Brother.Active)
                        if (b != null && b.Alive && b.Group == group && b.Phase == 7)
                            BrotherLook.Green(b.transform.position + Vector3.up * 0.8f, 1.3f);
                }
            }
        }

        private void FixedUpdate()
        {
            // Healing and the crumbling check run only on the owner, so the den is healed once per
            // tick and not once per client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            int group = nview.GetZDO().GetInt(GroupKey, 0);

            // Every few seconds the healing brothers of the den mend a little;
            // with none of them left, the stone crumbles.
            if (Time.time < nextHeal) return;
            nextHeal = Time.time + 3f;

            // Counts every living brother of the den, whatever its phase; only those in phase 7
            // are healed.
            int alive = 0;
            foreach (Brother b in Brother.Active)
            {
                if (b == null || !b.Alive || b.Group != group) continue;
                alive++;
                // The phase is read from the brother's ZDO under the br_ph key instead of from the
                // Phase property that Update uses.
                if (b.nview.GetZDO().GetInt(PhaseKeyOf(), 0) == 7) b.HealBy(0.02f);
            }
            // With no brother of the den in Brother.Active, the obelisk breaks without staggering
            // anyone.
            if (alive == 0) Break(stagger: false);
        }

        private static string PhaseKeyOf() { return "br_ph"; }
    }

    /// <summary>
    /// The shared looks: the language of the place.
    /// </summary>
    internal static class BrotherLook
    {
        private static Material line;
        /// <summary>
        /// Cached shader from the first successful lookup; it stays null if none of the candidates
        /// is found.
        /// </summary>
        private static Shader shader;
        /// <summary>
        /// First Draugr material found with a main texture; templateLooked makes the search run
        /// once per session, even when it finds nothing.
        /// </summary>
        private static Material template;
        private static bool templateLooked;

        private static Shader Pick()
        {
            if (shader != null) return shader;
            // The candidates are tried in order and the first shader Unity finds is kept; if none
            // is found, null is returned.
            foreach (string n in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent" })
            {
                shader = Shader.Find(n);
                if (shader != null) return shader;
            }
            return shader;
        }

        internal static Material NewLineMaterial()
        {
            // Each call makes a new material, unlike LineMaterial, which hands out one shared
            // instance.
            return new Material(Pick()) { name = "IT dung brothers line" };
        }

        internal static Material LineMaterial()
        {
            // The shared line material is created on first use, and again if it has been
            // destroyed.
            if (line == null) line = NewLineMaterial();
            return line;
        }

        internal static LineRenderer Line(string name, float width)
        {
            GameObject o = new GameObject(name);
            LineRenderer lr = o.AddComponent<LineRenderer>();
            // World-space positions with two points: the caller sets both ends each frame.
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 4;
            lr.material = LineMaterial();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        /// <summary>
        /// A material for one of the brothers' models: a copy of the Draugr's
        /// own material, stripped of its extra maps so that the model's smooth
        /// texture shows; the model's own material when there is no Draugr.
        /// </summary>
        internal static Material NewMaterial(string model)
        {
            Texture2D smooth = Models.SmoothTexture(model);
            Material mat;
            // The prefab scan happens on the first call only; later calls reuse the template
            // found, or the lack of one.
            if (!templateLooked)
            {
                templateLooked = true;
                ZNetScene s = ZNetScene.instance;
                GameObject knight = s != null ? s.GetPrefab("Draugr") : null;
                if (knight != null)
                {
                    foreach (Renderer r in knight.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is ParticleSystemRenderer || r is LineRenderer) continue;
                        foreach (Material m in r.sharedMaterials)
                            if (m != null && m.shader != null && m.HasProperty("_MainTex") && template == null) template = m;
                    }
                }
                Host.Log.LogInfo("IT dung brothers: the material of the brothers is a copy of " + (template != null ? template.name + " (" + template.shader.name + ")" : "nothing (the stone material)") + ".");
            }
            if (template != null)
            {
                // Each brother model gets its own copy, so changing one model's textures does not
                // touch the Draugr prefab or other models.
                mat = new Material(template) { name = "IT dung brother " + model };
                // The mesh arrives already dressed: drop whatever extra maps the
                // borrowed material carries, and let the painted colour speak.
                foreach (string dead in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_SkinBumpMap",
                    "_ChestTex", "_LegsTex", "_ChestBumpMap", "_LegsBumpMap", "_ChestMetal", "_LegsMetal" })
                    if (mat.HasProperty(dead)) mat.SetTexture(dead, null);
                // The shader keywords are turned off with the maps, so the shader stops sampling
                // the cleared normal, gloss and emission slots.
                foreach (string kw in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" }) mat.DisableKeyword(kw);
                // A white base colour leaves the smooth texture's own colours untouched.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (smooth != null) mat.mainTexture = smooth;
            }
            else
            {
                // Without a Draugr template, the model's own material is copied instead.
                mat = new Material(Models.Material(model));
            }
            return mat;
        }

        internal static void Green(Vector3 at, float scale)
        {
            // Fx.Play may return null, in which case there is nothing to tint.
            GameObject vfx = Fx.Play("vfx_Potion_health_medium", at, Quaternion.identity, 4f, scale);
            if (vfx == null) return;
            Color c = new Color(0.30f, 1.00f, 0.40f, 1f);
            foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                // Every particle system in the effect starts in the same green.
                m.startColor = new ParticleSystem.MinMaxGradient(c);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // The colour-over-lifetime module is rewritten only where the effect already uses
                // it; the new gradient keeps the green and fades alpha from 1 to 0.
                if (col.enabled)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                              new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        // ----------------------------------------------------------------------
        // The status: being stuck in the mire
        // ----------------------------------------------------------------------

        /// <summary>
        /// THE STATUS: a player stuck in the mire is forty percent slower
        /// for a short while, and it runs out by itself.
        /// </summary>
        internal static void RegisterEffects()
        {
            try
            {
                SE_Mired sb = ScriptableObject.CreateInstance<SE_Mired>();
                sb.name = "ITD_Mired";
                sb.m_name = Host.T("Mired");
                sb.m_tooltip = Host.T("Stuck in the mire: 40% slower.");
                // The effect lasts 1.6 seconds from its last application, so it must be applied
                // again to stay on.
                sb.m_ttl = 1.6f;
                // The effect is registered through Jotunn's ItemManager; any exception is caught
                // and logged, so a failure here does not stop the mod from loading.
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(sb, fixReference: false));
                Host.Log.LogInfo("IT dung: the status effect TD_Mired is registered.");
            }
            catch (System.Exception ex) { Host.Log.LogError("IT dung TD_Mired failed: " + ex); }
        }

        /// <summary>
        /// Stable hash of the same name given to the status effect, used to look it up by hash.
        /// </summary>
        internal static readonly int MiredHash = StringExtensionMethods.GetStableHashCode("ITD_Mired");
    }

    /// <summary>
    /// THE CARRY SYSTEM.
    ///
    /// A player takes a heavy stone in his hands; he cannot run with it,
    /// and trying to makes him drop it. The held model, the slowdown patch,
    /// the no-running patch and the dropping when the carrier goes all live
    /// here. Only one object is carried at a time.
    /// </summary>
    internal static class StoneCarry
    {
        /// <summary>
        /// Read each frame by the Ticker and by both Harmony patches; true only while the local
        /// player carries something.
        /// </summary>
        internal static bool Active;
        private static GameObject held;

        internal const float Slow = 0.35f; // the weight of it

        /// <summary>
        /// Takes a heavy object in hand: its prefab is shown as a decor in
        /// front of the carrier, and the hand items are hidden.
        /// </summary>
        internal static bool Pick(Humanoid user, string prefab = "Catapult_ammo", string label = "stone ball")
        {
            // Only the local player can carry, because the state is a static held by this client.
            Player p = user as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            // Returns false because nothing was picked up, so the stone on the ground is not
            // used up.
            if (Active) { p.Message(MessageHud.MessageType.Center, Host.T("You already carry one."), 0, null, false); return false; }

            Active = true;
            heldPrefab = prefab;
            p.HideHandItems(false, true);
            // The held model is parented to the player, 1.15 m up and 0.62 m ahead, so it moves
            // with him without further updates.
            held = Scenery.Decor(prefab, p.transform, new Vector3(0f, 1.15f, 0.62f), Quaternion.identity, Vector3.one * 1.3f);
            if (held != null) Scenery.NoFx(held);
            // Makes sure the Ticker exists, which drops the stone on death, teleport or leaving
            // the height.
            Ticker.Ensure();
            p.Message(MessageHud.MessageType.Center, Host.F("You take a {0}. It is heavy: you cannot run with it.", new object[] { Host.T(label) }), 0, null, false);
            return true;
        }

        /// <summary>Returns true when something was being carried, and takes it away.</summary>
        internal static bool Consume()
        {
            // Returns false when nothing is carried, so a caller can refuse an action that needs a
            // stone.
            if (!Active) return false;
            Clear(Player.m_localPlayer);
            return true;
        }

        internal static void Drop(Player player, bool message)
        {
            if (!Active) return;
            // Position and prefab are taken before Clear, so the stone is placed where the carrier
            // stood.
            Vector3 where = player != null ? player.transform.position + player.transform.forward * 0.6f : Vector3.zero;
            string prefab = heldPrefab;
            Clear(player);
            if (player != null)
            {
                // A new loose stone of the same prefab appears just ahead of the carrier; with no
                // player, the stone is simply gone.
                Loose.Make(where + Vector3.up * 0.3f, prefab);
                if (message) player.Message(MessageHud.MessageType.Center, Host.T("The stone slips out of your hands."), 0, null, false);
            }
        }

        /// <summary>
        /// Prefab of the carried object, kept so a dropped stone looks the same as the one picked
        /// up.
        /// </summary>
        private static string heldPrefab = "Catapult_ammo";

        private static void Clear(Player player)
        {
            Active = false;
            if (held != null) UnityEngine.Object.Destroy(held);
            held = null;
            // ShowHandItems is not public, so it is called through reflection, and any exception
            // from it is swallowed.
            if (player != null && showHands != null)
            {
                try { showHands.Invoke(player, new object[] { false, true }); } catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Looked up once through Harmony's AccessTools; null if the method cannot be found, in
        /// which case the hand items are not shown again.
        /// </summary>
        private static readonly MethodInfo showHands = AccessTools.Method(typeof(Humanoid), "ShowHandItems");

        /// <summary>A dropped rock: you can pick it up again from the ground.</summary>
        private sealed class Loose : MonoBehaviour
        {
            private float born;
            private bool falling = true;
            private float fall;

            internal static void Make(Vector3 world, string prefab)
            {
                GameObject go = new GameObject("DroppedStone");
                // The root starts 0.8 m above the drop point and falls from there in Update.
                go.transform.position = world + Vector3.up * 0.8f;
                GameObject rock = Scenery.Decor(prefab, go.transform, new Vector3(0f, 0.25f, 0f), Quaternion.identity, Vector3.one * 1.3f);
                if (rock != null) Scenery.NoFx(rock);
                GameObject body = Scenery.Body("DroppedStoneUse", go.transform, new Vector3(0f, 0.4f, 0f), new Vector3(1.3f, 0.9f, 1.3f), "piece");
                Use.On(body, Host.T("Stone"), () => Host.T("Pick up the stone"),
                    user => { if (!Pick(user, prefab)) return false; UnityEngine.Object.Destroy(go); return true; });
                go.AddComponent<Loose>().born = Time.time;
            }

            private void Update()
            {
                // A loose stone is removed after ten minutes, whether or not it has landed.
                if (Time.time - born > 600f) { UnityEngine.Object.Destroy(gameObject); return; }
                if (!falling) return;
                // Simple gravity: after one second the speed is 9.81, so a 60 fps frame moves it
                // about 0.16 m.
                fall += 9.81f * Time.deltaTime;
                float drop = fall * Time.deltaTime;
                RaycastHit hit;
                // The ray starts 0.3 m above and reaches this frame's step plus that 0.3 m, so
                // ground inside the next step is hit instead of passed through.
                if (UnityEngine.Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, out hit, drop + 0.3f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "Default_small"), QueryTriggerInteraction.Ignore))
                {
                    transform.position = hit.point;
                    falling = false;
                    Fx.Play("sfx_rock_destroyed", hit.point, Quaternion.identity, 3f, 0.6f);
                }
                else
                {
                    transform.position += Vector3.down * drop;
                    // After 20 seconds without finding ground the stone stops where it is.
                    if (Time.time - born > 20f) falling = false; // in a hole: it stays where it is
                }
            }
        }

        /// <summary>
        /// The carrier's book-keeping, one per game session: if the carrier
        /// dies, teleports or leaves the dungeon's height, the object drops.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker instance;

            internal static void Ensure()
            {
                // Only one Ticker is created; DontDestroyOnLoad keeps it across scene loads.
                if (instance != null) return;
                GameObject go = new GameObject("IT dung stone carry");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<Ticker>();
            }

            private void Update()
            {
                if (!Active) return;
                Player p = Player.m_localPlayer;
                // If the local player is gone, the carry flag is cleared without dropping a stone,
                // since there is no position to drop it at.
                if (p == null) { Active = false; return; }
                // Leaving the height means going below y = 2500; that, death or teleporting each
                // drop the stone without a message.
                if (p.IsDead() || p.IsTeleporting() || p.transform.position.y < 2500f)
                    Drop(p, false);
                else p.HideHandItems(false, false);
            }
        }

        [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
        internal static class SlowDown
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                // Runs after the game computes the equipment modifier and subtracts 0.35 from it,
                // for the local carrier only: a modifier of 0 becomes -0.35.
                if (Active && __instance == Player.m_localPlayer) __result -= Slow;
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        internal static class NoRun
        {
            private static void Prefix(Player __instance, ref bool run)
            {
                // Runs before SetControls sees the input; a run request by the local carrier is
                // turned off and the stone is dropped with a message.
                if (!Active || __instance != Player.m_localPlayer || !run) return;
                run = false;
                Drop(__instance, true);
            }
        }
    }

    /// <summary>
    /// Fills a container once from the loot string in its ZDO, on whichever client owns it, then
    /// removes itself.
    /// </summary>
    internal sealed class ChestFiller : MonoBehaviour
    {
        private ZNetView view;
        private Container container;
        private float next;

        /// <summary>
        /// The container may sit on this object or on a child, and the first check is half a second
        /// after Awake.
        /// </summary>
        private void Awake() { view = GetComponent<ZNetView>(); container = GetComponent<Container>() ?? GetComponentInChildren<Container>(); next = Time.time + 0.5f; }

        private void Update()
        {
            // The ZDO is checked twice a second instead of every frame.
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            // A non-owner returns here and keeps polling, so the chest is filled once a client
            // that owns it runs this.
            if (view == null || !view.IsValid() || container == null || !view.IsOwner()) return;
            ZDO z = view.GetZDO();
            string data = z.GetString("td_loot", "");
            // With no loot string, or a chest already marked filled, the component removes itself
            // without filling.
            if (data.Length == 0 || z.GetInt("td_filled", 0) == 1) { if (data.Length == 0 || z.GetInt("td_filled", 0) == 1) Destroy(this); return; }
            TemplateRoom.FillChest(container, data);
            // The filled flag goes into the ZDO, so a later owner or a reload does not fill the
            // chest again.
            z.Set("td_filled", 1);
            Host.Log.LogInfo("IT dung chest: filled with " + container.GetInventory().GetAllItems().Count + " stack(s).");
            Destroy(this);
        }
    }
}
