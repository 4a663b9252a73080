/*
 * Registers two sea creatures cloned from the game's serpent and hatchling, along with their
 * cloned attack items, a cold projectile and a frost status effect, and offers console commands to
 * spawn them or start a test encounter. Register builds the frost effect and the projectile first,
 * because the spit item refers to both. It then builds the items, and finally the creatures, which
 * carry those items as default weapons. Dress strips a cloned creature's own colliders, ragdoll
 * and renderers and passes it to WyrmBody with a retextured serpent material. A Harmony postfix on
 * Attack.OnAttackTrigger recognises the bite and the sea dragon's spit by their shared item data
 * and calls the matching brain's splash or volley.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm
{
    // Sea beasts built on the serpent's brain, body, swim code and animations.
    // Only their data (damage, attacks, swim speed, visuals) is edited.
    internal static class WyrmCreatures
    {
        internal const string WaterId = "IT_Bilewyrm";
        internal const string AirId = "IT_BilewyrmAir";
        internal const string FrostId = "IT_BrineFrost";

        /// <summary>
        /// Set by Register and read by Command. Each stays null if its registration threw before
        /// the assignment, and Command reports that case to the player.
        /// </summary>
        internal static GameObject WaterPrefab;
        internal static GameObject AirPrefab;
        /// <summary>
        /// Captured inside the bite item's edit callback. WyrmBiteSplash compares a weapon's shared
        /// data against this reference to recognise a bite.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData BiteShared;
        internal const float SplashRadius = 6f;
        internal const float DiveTime = 4f;

        private const float WaterScale = 1.0f;
        private const float AirScale = 1.5f;

        /// <summary>
        /// Incremented after each successful add in Projectile, Item and Creature, and reported in
        /// the registration log line.
        /// </summary>
        internal static int Registered;
        /// <summary>
        /// The layer found on the serpent during Register, which is passed to both creatures' body
        /// builds.
        /// </summary>
        internal static int HitLayer;

        /// <summary>
        /// Each of the two try blocks reports its own exception through error. A failure anywhere
        /// in the bilewyrm setup therefore still lets SeaDragon.Register run.
        /// </summary>
        internal static void Register(Action<string> error)
        {
            try
            {
                // These two are built before the items because the spit's edit callback stores
                // references to both.
                StatusEffect frost = Frost();
                GameObject projectile = Projectile();

                // Each edit callback runs inside Item after the source's shared data has been
                // copied, so these values overwrite the source attack's. Assigning default to
                // m_damagesPerLevel zeroes any per-level damage gain.
                GameObject bite = Item("Serpent_attack", "IT_Bilewyrm_bite",
                    (ItemDrop.ItemData.SharedData s) =>
                    {
                        s.m_damages = new HitData.DamageTypes { m_slash = 90f };
                        s.m_damagesPerLevel = default;
                        s.m_aiAttackInterval = 1.5f;
                        s.m_aiWhenFlying = false;
                        BiteShared = s;
                    });
                GameObject spit = Item("hatchling_spit_cold", "IT_Bilewyrm_spit",
                    (ItemDrop.ItemData.SharedData s) =>
                    {
                        s.m_damages = new HitData.DamageTypes { m_pierce = 15f, m_frost = 60f };
                        s.m_damagesPerLevel = default;
                        // The spit interval comes from the plugin's configuration and is read
                        // once, when this callback runs during registration.
                        s.m_aiAttackInterval = Plugin.Instance.WyrmSpitInterval.Value;
                        s.m_aiAttackRange = 24f;
                        s.m_aiAttackRangeMin = 6f;
                        s.m_aiAttackMaxAngle = 12f;
                        s.m_attackStatusEffect = frost;
                        s.m_attackStatusEffectChance = 1f;
                        // s.m_attack is the copy made by Clone in Item, so these edits change only
                        // the new item's attack, not the hatchling's.
                        Attack a = s.m_attack;
                        a.m_attackProjectile = projectile;
                        a.m_projectileBursts = 3;
                        a.m_burstInterval = 0.3f;
                        a.m_projectiles = 1;
                        a.m_projectileVel = 22f;
                        a.m_projectileAccuracy = 5f;
                        // Names the IT_WyrmMouth object that Dress creates under Visual, so the
                        // spit starts from that joint.
                        a.m_attackOriginJoint = "IT_WyrmMouth";
                        a.m_attackHeight = 0f;
                        a.m_attackRange = 0.3f;   // the projectile, not the bite
                        a.m_attackOffset = 0f;
                    });

                GameObject serpent = PrefabManager.Instance.GetPrefab("Serpent");
                if (!serpent) throw new Exception("Serpent missing");
                // The hit layer is taken from the serpent's Tail3 where present.
                int layer = serpent.layer;
                // The search includes inactive children and stops at the first Tail3. Without one,
                // the serpent root's layer is kept.
                foreach (Transform t in serpent.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Tail3") { layer = t.gameObject.layer; break; }
                HitLayer = layer;

                GameObject taunt = PrefabManager.Instance.GetPrefab("Serpent_taunt");

                // Serpent_taunt is optional. Without it, the water creature carries only the bite.
                WaterPrefab = Creature(WaterId, "Serpent",
                    taunt ? new[] { bite, taunt } : new[] { bite },
                    WaterScale, air: false, hitLayer: layer);
                // The air variant is cloned from the hatchling and carries only the spit.
                AirPrefab = Creature(AirId, "Hatchling", new[] { spit },
                    AirScale, air: true, hitLayer: layer);
                // The log line reports the registered count and the Spine value of the loaded wyrm
                // model.
                Plugin.Instance.LoggerGarden(
                    "Bilewyrm: registered (" + Registered + " prefabs, body "
                    + WyrmModel.Load("wyrm").Spine + " joints)");
            }
            catch (Exception e) { error(Tr.F("Bilewyrm: {0}", e)); }

            try { SeaDragon.Register(); }
            catch (Exception e) { error("SeaDragon: " + e); }
        }

        // The game's frost slow, registered under our own id.
        private static StatusEffect Frost()
        {
            // Projectile names this effect by the string FrostId, so the two names must stay
            // equal. The icon and slow multipliers are filled in later by ItBrineFrost.Setup.
            ItBrineFrost frost = ScriptableObject.CreateInstance<ItBrineFrost>();
            frost.name = FrostId;
            frost.m_name = "$se_frost_name";
            frost.m_tooltip = "$se_frost_tooltip";
            frost.m_ttl = 8f;
            frost.m_minSpeedFactor = 0.1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(frost, false));
            return frost;
        }

        // The dragon's ice bolt, cloned to hit water and apply our frost.
        private static GameObject Projectile()
        {
            GameObject dragon = PrefabManager.Instance.GetPrefab("dragon_ice_projectile");
            if (!dragon) throw new Exception("dragon_ice_projectile missing");
            GameObject bolt = PrefabManager.Instance.CreateClonedPrefab(
                "IT_brine_iceball", dragon);
            // Water hits are enabled and reuse the normal hit effects. The original's spawn-on-hit
            // is removed, and the hit applies the frost effect named by FrostId over a 3.5 m area.
            Projectile p = bolt.GetComponent<Projectile>();
            p.m_canHitWater = true;
            p.m_hitWaterEffects = p.m_hitEffects;
            p.m_aoe = 3.5f;
            p.m_spawnOnHit = null;
            p.m_spawnOnHitChance = 0f;
            p.m_statusEffect = FrostId;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(bolt, false));
            Registered++;
            return bolt;
        }

        /// <summary>
        /// Clones an item prefab and gives it its own shared data. Every instance field of the
        /// source is copied by reflection. The attack is then cloned separately, because the field
        /// copy alone would leave both items pointing at one Attack object. Other reference fields
        /// still point at the source's objects.
        /// </summary>
        internal static GameObject Item(string source, string name, System.Action<ItemDrop.ItemData.SharedData> edit)
        {
            GameObject original = PrefabManager.Instance.GetPrefab(source);
            if (!original) throw new Exception("Missing " + source);
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, original);
            ItemDrop.ItemData.SharedData from = original.GetComponent<ItemDrop>().m_itemData.m_shared;
            ItemDrop.ItemData.SharedData data = new ItemDrop.ItemData.SharedData();
            foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(data, field.GetValue(from));
            data.m_attack = from.m_attack.Clone();
            // A fresh ItemData with a stack of 1, whose drop prefab is the clone itself. edit runs
            // after this, on the data the clone actually holds.
            clone.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
            { m_shared = data, m_dropPrefab = clone, m_stack = 1 };
            edit(data);
            // A rejected item throws, which ends the whole bilewyrm registration through
            // Register's catch.
            if (!ItemManager.Instance.AddItem(new CustomItem(clone, false)))
                throw new Exception("Item rejected: " + name);
            Registered++;
            return clone;
        }

        // The creature's material, with its albedo swapped for our embedded
        // picture and its other material inputs zeroed.
        private static readonly Dictionary<string, Material> materials =
            new Dictionary<string, Material>();

        /// <summary>
        /// Returns a cached material per model name. A cached entry that has since been destroyed
        /// fails the truthiness check and is rebuilt.
        /// </summary>
        internal static Material BodyMaterial(GameObject creature, string model)
        {
            Material prepared;
            if (materials.TryGetValue(model, out prepared) && prepared) return prepared;

            SkinnedMeshRenderer source = creature.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (!source || !source.sharedMaterial)
                throw new Exception("No creature material to copy");

            Material clone = new Material(source.sharedMaterial) { name = "IT " + model };
            materials[model] = clone;   // keyed by model

            // The albedo is loaded as sRGB and must exist. The normal map is loaded as linear data
            // and may be missing.
            Texture2D albedo = Picture("tex_" + model + ".jpg", linear: false);
            if (!albedo) throw new Exception("tex_" + model + ".jpg is not embedded");
            Texture2D normal = Picture("tex_" + model + "_n.jpg", linear: true);

            clone.SetTexture("_MainTex", albedo);
            clone.SetTextureScale("_MainTex", Vector2.one);
            clone.SetTextureOffset("_MainTex", Vector2.zero);

            // Zeroed gloss and emission, and a flat normal where none is embedded.
            Texture2D zero = Flat("IT Bilewyrm black", new Color(0, 0, 0, 0));
            Texture2D flat = Flat("IT Bilewyrm flat normal", new Color(0.5f, 0.5f, 1f, 0.5f));

            // Every HasProperty guard lets the same name lists work with shaders that lack some of
            // these inputs.
            foreach (string name in new[] { "_MetallicGlossMap", "_EmissionMap" })
                if (clone.HasProperty(name)) clone.SetTexture(name, zero);
            foreach (string name in new[] { "_BumpMap", "_SkinBumpMap" })
                if (clone.HasProperty(name)) clone.SetTexture(name, normal ? normal : flat);
            // These source textures are cleared, so none of the creature material's own pattern or
            // glow layers remain over the new albedo.
            foreach (string name in new[] { "_ChestTex", "_LegsTex",
                "_StyleTex", "_NoiseGlowTex" })
                if (clone.HasProperty(name)) clone.SetTexture(name, null);
            foreach (string keyword in new[] { "_METALLICGLOSSMAP", "_EMISSION" })
                clone.DisableKeyword(keyword);
            // The normal-map keyword follows whether a normal was embedded, and it is off when
            // only the flat fallback is bound.
            if (normal) clone.EnableKeyword("_NORMALMAP");
            else clone.DisableKeyword("_NORMALMAP");

            // Tints are set to white so the albedo shows unchanged, and the emission colour is set
            // to black.
            foreach (string name in new[] { "_Color", "_BaseColor", "_SkinColor", "_MetalColor" })
                if (clone.HasProperty(name)) clone.SetColor(name, Color.white);
            if (clone.HasProperty("_EmissionColor")) clone.SetColor("_EmissionColor", Color.black);
            // Each pair is a property name and the value to set. The value is applied only where
            // the shader has that property.
            foreach (var f in new[] { ("_Metallic", 0f), ("_MetalGloss", 0.12f),
                ("_Glossiness", 0.25f), ("_UseGlossmap", 0f), ("_NoiseGlowEnabled", 0f),
                ("_Hue", 0f), ("_Saturation", 0f), ("_Value", 0f), ("_BumpScale", 1f) })
                if (clone.HasProperty(f.Item1)) clone.SetFloat(f.Item1, f.Item2);
            return clone;
        }

        // A picture embedded in the dll, with a mip chain.
        private static Texture2D Picture(string file, bool linear)
        {
            // Returns null when the resource is not embedded. BodyMaterial treats that as fatal
            // for the albedo, but for the normal map it binds the flat normal instead.
            using (Stream stream = Packed.Open(Assembly.GetExecutingAssembly(),
                "IT.QuestGeometry." + file))
            {
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // LoadImage resizes the texture to the image's own dimensions. The true mip flag
                // makes it keep a mip chain, and linear decides whether the colours are treated as
                // sRGB.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, true, linear)
                { name = "IT " + file };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.anisoLevel = 4;
                ImageConversion.LoadImage(texture, bytes);
                return texture;
            }
        }

        private static Texture2D Flat(string name, Color colour)
        {
            // Fills a 2×2 linear texture with one colour. Apply's second argument makes it
            // non-readable, which releases its CPU copy.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true) { name = name };
            texture.SetPixels(new[] { colour, colour, colour, colour });
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Clones a Humanoid creature and replaces its stats, resistances and equipment with the
        /// wyrm's. It empties the drops, dresses the clone with the wyrm body and tunes its AI for
        /// flight or for swimming before registering it. A source that is not a Humanoid throws.
        /// </summary>
        private static GameObject Creature(string id, string source, GameObject[] attacks,
            float scale, bool air, int hitLayer)
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(id, source);
            Humanoid humanoid = clone.GetComponent<Humanoid>();
            if (!humanoid) throw new Exception(source + " is not a Humanoid");
            // The faction is copied from the serpent, so the hatchling-based air variant sides
            // with serpents too.
            Humanoid snake = PrefabManager.Instance.GetPrefab("Serpent").GetComponent<Humanoid>();

            humanoid.m_name = Tr.T("Bilewyrm");
            humanoid.m_health = Plugin.Instance.WyrmHealth.Value;
            humanoid.m_boss = false;
            humanoid.m_faction = snake.m_faction;
            // With an empty key, a kill sets no global world key.
            humanoid.m_defeatSetGlobalKey = "";
            humanoid.m_tolerateWater = true;
            humanoid.m_damageModifiers = new HitData.DamageModifiers
            {
                m_chop = HitData.DamageModifier.Ignore,
                m_pickaxe = HitData.DamageModifier.Ignore,
                m_frost = HitData.DamageModifier.VeryResistant,
                m_poison = HitData.DamageModifier.Resistant,
                m_spirit = HitData.DamageModifier.Immune
            };

            // The attacks become the default items and every random equipment list is emptied, so
            // the clone carries only the given attacks.
            humanoid.m_defaultItems = attacks;
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];

            CharacterDrop drop = clone.GetComponent<CharacterDrop>();
            // When the clone has a CharacterDrop, its loot list is emptied.
            if (drop) drop.m_drops.Clear();

            Dress(clone, humanoid, scale, air, hitLayer, "wyrm");

            MonsterAI ai = clone.GetComponent<MonsterAI>();
            // The air variant never lands: it has a zero landing chance, near-endless air time and
            // a certain takeoff. It flies 6 to 13 m up and sees all around within 60 m.
            if (air)
            {
                ai.m_chanceToLand = 0f;
                ai.m_groundDuration = 0f;
                ai.m_airDuration = 99999f;
                ai.m_chanceToTakeoff = 1f;
                ai.m_flyAltitudeMin = 6f;
                ai.m_flyAltitudeMax = 13f;
                ai.m_viewRange = 60f;
                ai.m_viewAngle = 360f;
                humanoid.m_flySlowSpeed = 8f;
                humanoid.m_flyFastSpeed = 18f;
                humanoid.m_acceleration = 0.12f;
            }
            else
            {
                // The water variant keeps the serpent's swim code but gets a faster,
                // tighter-turning swim and a 70 m view range.
                humanoid.m_swimSpeed = 19f;
                humanoid.m_swimAcceleration = 0.5f;
                humanoid.m_swimTurnSpeed = 220f;
                ai.m_serpentTurnRadius = 8f;
                ai.m_circulateWhileCharging = false;
                ai.m_viewRange = 70f;
            }
            // The Air flag on WyrmBrain is what WyrmBiteSplash checks before making a splash.
            clone.AddComponent<WyrmBrain>().Air = air;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Registered++;
            return clone;
        }

        // Turns the source creature's model into one of ours: its ragdoll,
        // LOD, taming, breeding, tail, colliders and weak spots are removed,
        // and the creature renders nothing but our mesh.
        internal static void Dress(GameObject clone, Humanoid humanoid, float scale,
            bool air, int hitLayer, string model)
        {
            // Death effects keep everything but the ragdoll.
            List<EffectList.EffectData> deaths = new List<EffectList.EffectData>();
            // Entries that are null or have no prefab are dropped as well.
            foreach (EffectList.EffectData fx in humanoid.m_deathEffects.m_effectPrefabs)
                if (fx != null && fx.m_prefab && !fx.m_prefab.GetComponent<Ragdoll>())
                    deaths.Add(fx);
            humanoid.m_deathEffects = new EffectList { m_effectPrefabs = deaths.ToArray() };

            // Level effects, LOD groups, taming, breeding and tail components are destroyed,
            // including those on inactive children.
            foreach (LevelEffects levelEffects in clone.GetComponentsInChildren<LevelEffects>(true))
                UnityEngine.Object.DestroyImmediate(levelEffects);
            foreach (LODGroup lod in clone.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(lod);
            foreach (Tameable tameable in clone.GetComponentsInChildren<Tameable>(true))
                UnityEngine.Object.DestroyImmediate(tameable);
            foreach (Procreation procreation in clone.GetComponentsInChildren<Procreation>(true))
                UnityEngine.Object.DestroyImmediate(procreation);
            foreach (Tail tail in clone.GetComponentsInChildren<Tail>(true))
                UnityEngine.Object.DestroyImmediate(tail);
            // Only child colliders and rigidbodies are removed. Any on the root object itself are
            // kept.
            foreach (Collider c in clone.GetComponentsInChildren<Collider>(true))
                if (c.gameObject != clone) UnityEngine.Object.DestroyImmediate(c);
            foreach (Rigidbody b in clone.GetComponentsInChildren<Rigidbody>(true))
                if (b.gameObject != clone) UnityEngine.Object.DestroyImmediate(b);
            humanoid.m_weakSpots = new WeakSpot[0];

            // The existing renderers are switched off but left in place, so their bones can still
            // drive the new body.
            foreach (Renderer r in clone.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            // Animators keep running even when their renderers are off.
            foreach (Animator anim in clone.GetComponentsInChildren<Animator>(true))
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // Scale is set at the root, so it multiplies every child beneath it.
            clone.transform.localScale = Vector3.one * scale;

            Transform visual = clone.transform.Find("Visual");
            if (!visual) throw new Exception(clone.name + " has no Visual");
            // Visual must exist or the registration throws. The mouth object created here is the
            // origin joint named by the spit attack.
            new GameObject("IT_WyrmMouth").transform.SetParent(visual, false);
            WyrmBody.Build(clone,
                BodyMaterial(PrefabManager.Instance.GetPrefab("Serpent"), model),
                scale, air, hitLayer, model);
        }

        // encounter | spawn bilewyrm [air] | spawn seadragon
        internal static bool Command(string[] args, Terminal context)
        {
            // encounter is checked first and needs no further argument.
            if (args.Length >= 1 && args[0] == "encounter")
            {
                Player player = Player.m_localPlayer;
                if (!player || !SeaEncounterRunner.Instance)
                { context.AddString("Enter a world first."); return true; }
                // The test encounter is placed 40 m along the player's facing direction.
                SeaEncounterRunner.Instance.StartTest(
                    player.transform.position + player.transform.forward * 40f);
                context.AddString("Test encounter 40 m ahead of you: shoal now, then stay within 15 m for 5 s.");
                return true;
            }

            // Returns false for anything other than a bilewyrm or seadragon spawn, which leaves it
            // to other handlers.
            if (args.Length < 2 || args[0] != "spawn" || (args[1] != "bilewyrm" && args[1] != "seadragon"))
                return false;
            Player local = Player.m_localPlayer;
            if (!local || !ZNetScene.instance)
            { context.AddString("Enter a world first."); return true; }

            bool seadragon = args[1] == "seadragon";
            // The air option applies only to the bilewyrm. A third argument after seadragon is
            // ignored.
            bool air = !seadragon && args.Length > 2 && args[2] == "air";
            GameObject prefab = seadragon ? SeaDragon.Prefab : air ? AirPrefab : WaterPrefab;
            if (!prefab) { context.AddString("That creature is not registered; see the log."); return true; }
            Vector3 at = local.transform.position + local.transform.forward * 25f;
            // The height is the higher of the ground and the liquid surface, then 10 m above it
            // for the air variant or 1 m below it otherwise. Over water, swimmers therefore start
            // just under the surface.
            at.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at),
                Floating.GetLiquidLevel(at, 1f, LiquidType.All))
                + (air ? 10f : -1f);
            // The spawned creature faces back toward the player.
            UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.LookRotation(-local.transform.forward));
            context.AddString("Spawned " + (seadragon ? "Sea Dragon" : "Bilewyrm (" + (air ? "air" : "water") + ")")
                + " 25 m ahead of you.");
            return true;
        }
    }

    // The game's frost slow, taking its icon, start effects and slow
    // multipliers from the game's own frost effect.
    internal sealed class ItBrineFrost : SE_Frost
    {
        /// <summary>
        /// Looks up the game's frost effect each time it is set up. When ObjectDB or that effect is
        /// absent, it keeps its own fields. base.Setup runs last, so it already sees any copied
        /// values.
        /// </summary>
        public override void Setup(Character character)
        {
            SE_Frost source = ObjectDB.instance
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) as SE_Frost
                : null;
            if (source)
            {
                m_icon = source.m_icon;
                m_startEffects = source.m_startEffects;
                m_frostSlowMultipliers = source.m_frostSlowMultipliers;
            }
            base.Setup(character);
        }
    }

    // Both attacks land through an attack trigger; this is the hook.
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class WyrmBiteSplash
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the private m_character and m_weapon
        /// fields of Attack. Weapons are told apart by reference to their shared data: the sea
        /// dragon's spit triggers its volley, a wyrm's bite triggers its splash, and any other
        /// weapon is ignored.
        /// </summary>
        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (!___m_character || ___m_weapon == null) return;
            if (SeaDragon.SpitShared != null && ___m_weapon.m_shared == SeaDragon.SpitShared)
            {
                SeaDragonBrain dragon = ___m_character.GetComponent<SeaDragonBrain>();
                if (dragon) dragon.Volley();
                return;
            }
            // Both null checks leave every other attack untouched, including those of ordinary
            // creatures.
            if (WyrmCreatures.BiteShared == null || ___m_weapon.m_shared != WyrmCreatures.BiteShared) return;
            // A water bilewyrm's bite makes its splash.
            WyrmBrain brain = ___m_character.GetComponent<WyrmBrain>();
            if (brain && !brain.Air) brain.Splash();
        }
    }
}
