/*
 * Runs a breakable obelisk whose health, group number and pulse start time live in its networked
 * ZDO, so every client reads the same state but only the owner changes it. Awake registers the
 * damage RPC, adds the instance to a static list that Exists searches, and builds either an asset
 * visual or a primitive column, each with a light and a collider. A hit on any client sends the
 * damage RPC. The owner subtracts the damage and, at zero health, breaks the obelisk and stuns its
 * group. Update drives the local glow and pulse effects, while FixedUpdate on the owner heals
 * resting brothers every three seconds and breaks the obelisk quietly once its group has no living
 * brother. BrotherLook supplies the shared materials, the green effect and the status effect
 * registration.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A breakable obelisk that pulses light and, every few seconds, heals the
    /// resting brothers of its group. Breaking it staggers the group.
    /// </summary>
    public sealed class BogObelisk : MonoBehaviour, IDestructible, Hoverable
    {
        /// <summary>The registered prefab name.</summary>
        internal static readonly string PrefabName = Host.Id("TD_BogObelisk");

        /// <summary>
        /// ZDO keys for the shared state. Each read passes a default (MaxHealth for health, 0 for
        /// group and time), so an obelisk that never got Init reads as full health, group 0 and no
        /// pulses.
        /// </summary>
        private const string HpKey = "ob_hp";
        private const string GroupKey = "ob_g";
        private const string TimeKey = "ob_t";

        /// <summary>
        /// Tall sizes the primitive column: the shaft is centred at 3 and the box collider is 6
        /// high, centred at 3.
        /// </summary>
        private const float MaxHealth = 200f;
        private const float Tall = 6f;

        /// <summary>
        /// Every live instance on this client, added in Awake and removed in OnDestroy. Exists
        /// scans it, and its entries may already be destroyed objects, hence the null checks.
        /// </summary>
        private static readonly List<BogObelisk> Standing = new List<BogObelisk>();

        private ZNetView nview;
        private Light light;
        /// <summary>
        /// Only one of these lists is filled, depending on the branch Build takes. glowing holds
        /// the primitive renderers whose alpha pulses; glows holds the asset's emissive materials
        /// with their original colours.
        /// </summary>
        private readonly List<Renderer> glowing = new List<Renderer>();
        private readonly List<Glow> glows = new List<Glow>();

        /// <summary>
        /// Local per-client timers. flash is set to 1 by a hit and decays by 4 per second, so it
        /// fades in a quarter second.
        /// </summary>
        private float nextAura;
        private float nextHeal;
        private float lastPulse;
        private float flash;
        private bool built;

        private sealed class Glow
        {
            internal Material Mat;
            internal Color Base;
        }

        /// <returns>Whether a live obelisk belongs to the given group.</returns>
        internal static bool Exists(int group)
        {
            foreach (BogObelisk b in Standing)
            {
                // An instance whose view or ZDO is not valid is skipped. Because the group read
                // defaults to 0, group 0 also matches obelisks that were never initialised.
                if (b != null && b.nview != null && b.nview.IsValid() &&
                    b.nview.GetZDO().GetInt(GroupKey, 0) == group)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnDestroy()
        {
            // Keeps Exists from counting obelisks that are gone.
            Standing.Remove(this);
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // The RPC is registered only when the view is valid at Awake; Damage checks the
                // same validity before sending it.
                nview.Register<float>("ob_dmg", RpcDamage);
            }

            Standing.Add(this);
            // The built flag makes any second call to Build do nothing.
            Build();
        }

        /// <summary>
        /// Stores the group, full health and the start time of the pulses.
        /// </summary>
        internal void Init(int group)
        {
            // Init needs a valid view, so it must run after Awake. If the view is not valid,
            // nothing is stored and nextHeal stays 0, so the first heal check does not wait.
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            ZDO z = nview.GetZDO();
            z.Set(GroupKey, group);
            z.Set(HpKey, MaxHealth);
            // The start is stored as ZNet ticks. When there is no ZNet instance, 1 is stored
            // instead, keeping the value nonzero because Update treats 0 as no pulses.
            z.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            // The first heal comes three seconds after Init, timed on this client only.
            nextHeal = Time.time + 3f;
        }

        private void Build()
        {
            if (built)
            {
                return;
            }

            built = true;

            // If the asset visual is created, its emissive materials are recorded, a light and a
            // hidden collider are added, and the method returns; otherwise the primitive column is
            // built.
            GameObject visual = Vfx.ObeliskVisual(transform, 1.15f);
            if (visual != null)
            {
                // The emission base colours are kept so the glow can track health.
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is LineRenderer)
                    {
                        continue;
                    }

                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && m.HasProperty("_EmissionColor"))
                        {
                            // The base colour is captured once here so Update scales from it
                            // instead of compounding its own earlier changes.
                            glows.Add(new Glow { Mat = m, Base = m.GetColor("_EmissionColor") });
                        }
                    }
                }

                GameObject lgo = new GameObject("light");
                lgo.transform.SetParent(transform, false);
                lgo.transform.localPosition = new Vector3(0f, 2.7f, 0f);
                light = lgo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.30f, 1f, 0.40f);
                light.range = 12f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;

                // A hidden blocker at the height the asset rises to, so hits land on it.
                int layer = LayerMask.NameToLayer("static_solid");
                // NameToLayer returns -1 for an unknown layer, in which case the object keeps its
                // current layer.
                if (layer >= 0)
                {
                    gameObject.layer = layer;
                }

                BoxCollider hidden = gameObject.AddComponent<BoxCollider>();
                // With centre 3 and height 6, the box spans local y 0 to 6.
                hidden.center = new Vector3(0f, 3f, 0f);
                hidden.size = new Vector3(1.8f, 6f, 1.2f);
                return;
            }

            // Models.Template may be null; Stone then copies the line material instead.
            Material stone = Models.Template;

            // Each call returns a new copy tinted pale green.
            Material Stone()
            {
                Material s = stone != null
                    ? new Material(stone)
                    : new Material(BrotherLook.LineMaterial());
                s.color = new Color(0.45f, 0.62f, 0.50f, 1f);
                return s;
            }

            // Part creates a primitive, removes the primitive's own collider so only the root's
            // box receives hits, places it in local space and assigns the material with shadows
            // off.
            Transform Part(string name, PrimitiveType type, Vector3 pos, Vector3 scale, Quaternion rot, Material mat)
            {
                GameObject p = GameObject.CreatePrimitive(type);
                p.name = name;
                Collider c = p.GetComponent<Collider>();
                if (c != null)
                {
                    Destroy(c);
                }

                p.transform.SetParent(transform, false);
                p.transform.localPosition = pos;
                p.transform.localScale = scale;
                p.transform.localRotation = rot;
                Renderer ren = p.GetComponent<Renderer>();
                ren.sharedMaterial = mat;
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return p.transform;
            }

            Material stone2 = Stone();

            // Primitives, so there is nothing to fail to load.
            Part("plinth", PrimitiveType.Cube, new Vector3(0f, 0.3f, 0f), new Vector3(2f, 0.6f, 2f), Quaternion.identity, stone2);
            // The plinth is centred at 0.3 and 0.6 high, so its top is at 0.6. The shaft is
            // centred at 3 and 4.8 high, so it spans 0.6 to 5.4 and sits on the plinth, with the
            // rotated cap at 5.75.
            Part("shaft", PrimitiveType.Cube, new Vector3(0f, Tall * 0.5f, 0f), new Vector3(1f, Tall * 0.8f, 1f), Quaternion.identity, stone2);
            Part("cap", PrimitiveType.Cube, new Vector3(0f, 5.75f, 0f), new Vector3(0.9f, 0.9f, 0.9f), Quaternion.Euler(45f, 0f, 45f), stone2);

            Material vein = new Material(BrotherLook.LineMaterial()) { color = new Color(0.35f, 1f, 0.45f, 0.95f) };
            foreach (Vector3 off in new[]
            {
                new Vector3(0.52f, 0f, 0f), new Vector3(-0.52f, 0f, 0f),
                new Vector3(0f, 0f, 0.52f), new Vector3(0f, 0f, -0.52f)
            })
            {
                // The veins sit at ±0.52, just outside the shaft's half-width of 0.5. Each is 0.04
                // thick along its offset axis and 0.14 wide along the other, and at 4.4 high,
                // centred at 2.8, it spans 0.6 to 5.0.
                Transform t = Part("vein", PrimitiveType.Cube, new Vector3(off.x, 2.8f, off.z), new Vector3(Mathf.Abs(off.x) > 0f ? 0.04f : 0.14f, 4.4f, Mathf.Abs(off.z) > 0f ? 0.04f : 0.14f), Quaternion.identity, vein);
                glowing.Add(t.GetComponent<Renderer>());
            }

            // The orb shares the vein material. Because Update reads r.material, each renderer
            // gets its own instance on first access and the shared vein material stays unchanged.
            Transform orb = Part("orb", PrimitiveType.Sphere, new Vector3(0f, 6.55f, 0f), new Vector3(0.7f, 0.7f, 0.7f), Quaternion.identity, vein);
            glowing.Add(orb.GetComponent<Renderer>());

            GameObject lgoFallback = new GameObject("light");
            lgoFallback.transform.SetParent(transform, false);
            // At 3.6 the light sits higher than in the asset branch (2.7), near the middle of the
            // column.
            lgoFallback.transform.localPosition = new Vector3(0f, Tall * 0.6f, 0f);
            light = lgoFallback.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.30f, 1f, 0.40f);
            light.range = 12f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;

            // The collider covers the visible column.
            int layerFallback = LayerMask.NameToLayer("static_solid");
            if (layerFallback >= 0)
            {
                gameObject.layer = layerFallback;
            }

            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, Tall * 0.5f, 0f);
            // The collider covers x and z ±0.7 and y 0 to 6.
            box.size = new Vector3(1.4f, Tall, 1.4f);
        }

        /// <summary>Answers a hit.</summary>
        public void Damage(HitData hit)
        {
            if (nview == null || !nview.IsValid() || hit == null)
            {
                return;
            }

            // Damage is halved and clamped: a 10 hit does 8, a 50 hit does 25, and a 200 hit does
            // 40. The obelisk's 200 health therefore falls in 5 to 25 hits.
            float amount = Mathf.Clamp(hit.GetTotalDamage() * 0.5f, 8f, 40f);
            // RpcDamage applies the amount only on the owner; the flash and sound below play just
            // on the client that struck.
            nview.InvokeRPC("ob_dmg", amount);
            flash = 1f;
            Fx.Play("sfx_wood_destroyed", transform.position + Vector3.up * 2f, Quaternion.identity, 2f, 0.8f);
        }

        /// <summary>Counts as an ordinary destructible.</summary>
        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        private void RpcDamage(long sender, float amount)
        {
            // Only the owner writes health, so hits from several clients are summed in one place.
            if (!nview.IsOwner())
            {
                return;
            }

            ZDO z = nview.GetZDO();
            // Health can go below zero; the hover text clamps it to 0.
            float hp = z.GetFloat(HpKey, MaxHealth) - amount;
            z.Set(HpKey, hp);
            if (hp <= 0f)
            {
                Break(true);
            }
        }

        private void Break(bool stagger)
        {
            // The group is read before the object is destroyed.
            int group = nview.GetZDO().GetInt(GroupKey, 0);
            if (stagger)
            {
                // Everyone left in the group staggers.
                foreach (Brother b in new List<Brother>(Brother.Active))
                {
                    if (b != null && b.Alive && b.Group == group && b.nview != null && b.nview.IsValid())
                    {
                        b.nview.InvokeRPC("br_stun");
                    }
                }
            }

            Fx.Play("vfx_troll_rock_destroyed", transform.position + Vector3.up * 2f, Quaternion.identity, 4f, 1.6f);
            Fx.Play("sfx_rock_destroyed", transform.position, Quaternion.identity, 4f, 1f);
            if (ZNetScene.instance != null)
            {
                // Destroying through ZNetScene removes the networked object, and OnDestroy then
                // takes it out of Standing.
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>Hover name.</summary>
        public string GetHoverName()
        {
            return Host.T("Mire obelisk");
        }

        /// <summary>No vertical offset for the hover prompt.</summary>
        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>Hover prompt text with the obelisk's current health.</summary>
        public string GetHoverText()
        {
            float hp = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(HpKey, MaxHealth) : MaxHealth;
            // For example, 37.5 health shows as "38 / 200", and −5 shows as "0 / 200".
            return Host.T("Mire obelisk") + "\n" + Mathf.CeilToInt(Mathf.Max(0f, hp)) + " / " + (int)MaxHealth;
        }

        private void Update()
        {
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            // Health is read from the ZDO every frame, so each client's glow follows the owner's
            // damage.
            float hp = nview.GetZDO().GetFloat(HpKey, MaxHealth);
            flash = Mathf.MoveTowards(flash, 0f, Time.deltaTime * 4f);
            // pulse swings between 0.5 and 1.0 with a period of about 1.4 s. At half health and
            // peak pulse, level is Lerp(0.35,1,0.5)·1 = 0.675, giving a light intensity of 1.62.
            // At full health, peak pulse and a fresh flash, level is 2 and the intensity is 4.8.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 4.5f);
            float level = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(hp / MaxHealth)) * pulse + flash;

            if (light != null)
            {
                light.intensity = 2.4f * level;
            }

            foreach (Renderer r in glowing)
            {
                if (r != null)
                {
                    Color c = r.material.color;
                    // level is at least 0.35·0.5 = 0.175, so the alpha stays between about 0.59
                    // and 1.
                    c.a = Mathf.Clamp01(0.5f + 0.5f * level);
                    r.material.color = c;
                }
            }

            foreach (Glow g in glows)
            {
                if (g.Mat != null)
                {
                    // The emission multiplier is 0.35+0.65·level, clamped to 0.2–1.6; at level 2
                    // it would be 1.65 and is cut to 1.6.
                    g.Mat.SetColor("_EmissionColor", g.Base * Mathf.Clamp(0.35f + 0.65f * level, 0.2f, 1.6f));
                }
            }

            // A purely local effect, played every 1.8 s and only while the local player is within
            // 60 m.
            if (Time.time > nextAura && Player.m_localPlayer != null &&
                Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 60f)
            {
                nextAura = Time.time + 1.8f;
                BrotherLook.Green(transform.position + Vector3.up * 0.2f, 1.8f);
            }

            // Pulses are counted from the shared start time, so every client
            // shows the same beat.
            long start = nview.GetZDO().GetLong(TimeKey, 0L);
            if (start != 0L && ZNet.instance != null)
            {
                // Ticks are 100 ns units, so dividing by 1e7 gives seconds and flooring over 3
                // gives a beat index that rises every 3 s. For example, 7.5 s after the start
                // gives 2.5 and so beat 2. lastPulse starts at 0, so the first effect shows at
                // beat 1.
                float beat = Mathf.Floor((float)((ZNet.instance.GetTime().Ticks - start) / 1e7) / 3f);
                if (beat > lastPulse)
                {
                    lastPulse = beat;
                    int group = nview.GetZDO().GetInt(GroupKey, 0);
                    foreach (Brother b in Brother.Active)
                    {
                        // On each new beat, living brothers of the group whose Phase is 7 get the
                        // green effect at chest height.
                        if (b != null && b.Alive && b.Group == group && b.Phase == 7)
                        {
                            BrotherLook.Green(b.transform.position + Vector3.up * 0.8f, 1.3f);
                        }
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            // Healing and the check for a lost group run only on the owner.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            int group = nview.GetZDO().GetInt(GroupKey, 0);
            if (Time.time < nextHeal)
            {
                return;
            }

            // FixedUpdate, every 3s: the brothers may be far away, so nothing
            // here waits for the player to be near.
            nextHeal = Time.time + 3f;

            // alive counts every living brother of the group, whatever its phase.
            int alive = 0;
            foreach (Brother b in Brother.Active)
            {
                if (b == null || !b.Alive || b.Group != group)
                {
                    continue;
                }

                alive++;

                // Only a brother in the resting phase heals.
                if (b.nview.GetZDO().GetInt(PhaseKeyOf(), 0) == 7)
                {
                    // Called once per three-second tick for each qualifying brother.
                    b.HealBy(0.02f);
                }
            }

            // With no living brother of its group in Brother.Active on this client, the obelisk
            // breaks on this tick without stagger.
            if (alive == 0)
            {
                Break(false);
            }
        }

        /// <summary>
        /// Each brother's phase is read from its own ZDO under this key.
        /// </summary>
        private static string PhaseKeyOf() => "br_ph";
    }

    /// <summary>
    /// Shared visuals for the brothers: line and body materials, the green
    /// heal effect, and the mired status effect.
    /// </summary>
    internal static class BrotherLook
    {
        /// <summary>
        /// A stable hash of the status effect's id, matching the name given in RegisterEffects.
        /// </summary>
        internal static readonly int MiredHash = Host.Id("TD_Mired").GetStableHashCode();

        /// <summary>
        /// Lazily built caches shared by all callers; templateLooked makes the Draugr search run
        /// once.
        /// </summary>
        private static Material line;
        private static Shader shader;
        private static Material template;
        private static bool templateLooked;

        /// <summary>
        /// Tries three shader names in order and caches the first one found. If none is found, it
        /// returns null and searches again on the next call.
        /// </summary>
        private static Shader Pick()
        {
            if (shader != null)
            {
                return shader;
            }

            foreach (string name in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent" })
            {
                shader = Shader.Find(name);
                if (shader != null)
                {
                    break;
                }
            }

            return shader;
        }

        internal static Material NewLineMaterial()
        {
            // Gives a fresh material on every call, unlike LineMaterial, which hands out one
            // cached instance.
            return new Material(Pick()) { name = "IT dung brothers line" };
        }

        internal static Material LineMaterial()
        {
            // Unity's null check also recreates the material if the cached one was destroyed.
            if (line == null)
            {
                line = NewLineMaterial();
            }

            return line;
        }

        /// <summary>
        /// Builds a two-point, world-space line with rounded caps and no shadows; the caller sets
        /// its positions and parent.
        /// </summary>
        internal static LineRenderer Line(string name, float width)
        {
            GameObject go = new GameObject(name);
            LineRenderer lr = go.AddComponent<LineRenderer>();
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
        /// A copy of a draugr's material with the model's picture on it, or the
        /// model's own material when no draugr material is found.
        /// </summary>
        internal static Material NewMaterial(string model)
        {
            // The picture is loaded up front because both branches below may use it.
            Texture2D picture = Models.SmoothTexture(model);

            Material mat;
            // The Draugr search happens only once. If ZNetScene was not ready then, template stays
            // null and every later call falls back to the model's own material.
            if (!templateLooked)
            {
                templateLooked = true;
                ZNetScene scene = ZNetScene.instance;
                GameObject draugr = scene != null ? scene.GetPrefab("Draugr") : null;
                if (draugr != null)
                {
                    foreach (Renderer r in draugr.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is ParticleSystemRenderer || r is LineRenderer)
                        {
                            continue;
                        }

                        foreach (Material m in r.sharedMaterials)
                        {
                            // The first renderer material with a shader and a main texture becomes
                            // the template; the template == null test stops later ones from
                            // replacing it.
                            if (m != null && m.shader != null && m.HasProperty("_MainTex") && template == null)
                            {
                                template = m;
                            }
                        }
                    }
                }

                // Logged once, together with the search.
                Host.Log.LogInfo("IT dung brothers: the material of the brothers is a copy of " +
                    (template != null ? template.name + " (" + template.shader.name + ")" : "nothing (the stone material)") + ".");
            }

            if (template != null)
            {
                mat = new Material(template) { name = "IT dung brother " + model };

                // The template's extra texture layers are cleared and its tint
                // reset, so only the picture shows.
                foreach (string slot in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_SkinBumpMap", "_ChestTex", "_LegsTex", "_ChestBumpMap", "_LegsBumpMap", "_ChestMetal", "_LegsMetal" })
                {
                    if (mat.HasProperty(slot))
                    {
                        mat.SetTexture(slot, null);
                    }
                }

                foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
                {
                    // These keywords are turned off so the shader stops using the maps cleared
                    // above.
                    mat.DisableKeyword(keyword);
                }

                if (mat.HasProperty("_Color"))
                {
                    mat.SetColor("_Color", Color.white);
                }

                if (picture != null)
                {
                    mat.mainTexture = picture;
                }
            }
            else
            {
                // The fallback is still a copy, so callers can change it freely.
                mat = new Material(Models.Material(model));
            }

            return mat;
        }

        internal static void Green(Vector3 at, float scale)
        {
            // Plays the health potion effect and recolours it green. If the effect cannot be
            // created, nothing else happens.
            GameObject vfx = Fx.Play("vfx_Potion_health_medium", at, Quaternion.identity, 4f, scale);
            if (vfx == null)
            {
                return;
            }

            Color green = new Color(0.30f, 1f, 0.40f, 1f);
            foreach (ParticleSystem ps in vfx.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule mm = ps.main;
                mm.startColor = new ParticleSystem.MinMaxGradient(green);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                // The colour over lifetime is replaced only where that module is already on; it
                // then stays green and fades in alpha from 1 to 0.
                if (col.enabled)
                {
                    Gradient g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(green, 0f), new GradientColorKey(green, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(g);
                }
            }
        }

        internal static void RegisterEffects()
        {
            // A failure while registering is logged as an error and does not stop the caller.
            try
            {
                SE_Mired mired = ScriptableObject.CreateInstance<SE_Mired>();
                mired.name = Host.Id("TD_Mired");
                mired.m_name = Host.T("Mired");
                mired.m_tooltip = Host.T("Stuck in the mire: 40% slower.");
                // The effect lasts 1.6 s from each application.
                mired.m_ttl = 1.6f;
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(mired, false));
                Host.Log.LogInfo("IT dung: the status effect TD_Mired is registered.");
            }
            catch (System.Exception e)
            {
                Host.Log.LogError("IT dung TD_Mired failed: " + e);
            }
        }
    }
}
