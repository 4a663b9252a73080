/*
 * Builds the Tethered Storm staff, plus the projectiles and area effects its spell uses, once the
 * game's prefabs are available. Start hooks Register to Jotunn's OnVanillaPrefabsAvailable event.
 * Register checks that the two source prefabs exist and then makes the areas and projectiles in
 * MakeAreas. It builds one item per Variants entry through MakeStaff and BuildModel, and adds the
 * item words to the localization. The registered flag and the unsubscribe after success keep this
 * to one pass, while a failure leaves the hook in place for the next event. At attack time
 * BjornAttackTrigger maps the weapon's shared name back to its Variant with Find and hands storm
 * blows to BjornAttacks.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia.ItemKit;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Weapons {
    /// <summary>
    /// The Staff of the Last Berserker: the staff model on a clone of THSwordKrom, carrying
    /// one of Bjørn's weapon spells. The Tethered Storm throws a bear's skull on a chain
    /// where you aim, and it bursts in lightning where it ends.
    /// </summary>
    internal static class BjornStaff {

        /// <summary>
        /// One weapon spell's settings; Kind picks the attack branch in MakeStaff and is handed to
        /// the pendulum on the model.
        /// </summary>
        internal sealed class Variant {
            internal string Id;
            internal string Kind; // wisp | centre | storm
            internal string Name;
            internal string Description;
            /// <summary>
            /// Base damage and its per-level increase, written straight into the item's shared
            /// data.
            /// </summary>
            internal HitData.DamageTypes Damages;
            internal HitData.DamageTypes PerLevel;
            internal float Stamina;
            /// <summary>
            /// Push becomes the item's attack force.
            /// </summary>
            internal float Push;
        }

        /// <summary>
        /// Each entry becomes one registered item; order matters, because StormSwingAim treats the
        /// first entry as the Tethered Storm.
        /// </summary>
        internal static readonly Variant[] Variants = new[] {
            new Variant { Id="IT_BjornStormchain", Kind="storm", Name="Tethered Storm", Stamina=26f, Push=40f,
                Description="A gnarled haft with the skull of an undead bear on a chain: a magic rod, it strikes with spirit and lightning. The blow throws the skull out on its chain, fourteen metres where you aim. Where it ends (a foe, a wall, or the fourteen metres) it explodes in a flash six metres wide that throws foes back, and lightning jumps to the foes near.",
                Damages=new HitData.DamageTypes{ m_spirit=50f, m_lightning=40f }, PerLevel=new HitData.DamageTypes{ m_spirit=3f, m_lightning=2f } },
        };

        internal const string WispId = "IT_BjornWisp";
        /// <summary>
        /// Prefab name of the skull projectile that the Tethered Storm throws.
        /// </summary>
        internal const string ChildId = "IT_BjornWispPiece";
        /// <summary>
        /// Prefab names of the three area effects made in MakeAreas.
        /// </summary>
        internal const string BangId = "IT_BjornWispBang";
        internal const string GreenFireId = "IT_BjornGreenFire";
        internal const string StormBangId = "IT_BjornStormBang";
        /// <summary>
        /// WispRange / WispSpeed sets the wisp's lifetime: 12 / 9 gives about 1.33 s.
        /// </summary>
        internal const float WispSpeed = 9f;
        internal const float WispRange = 12f;
        internal const float StormRange = 14f;

        /// <summary>
        /// Set only after every item is added, so a pass that throws can run again on the next
        /// event.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Returns null when no variant has this name; the compared name is the localization token
        /// from ItemName, as stored in the item's shared data.
        /// </summary>
        internal static Variant Find(string name) {
            return Variants.FirstOrDefault(v => ItemName(v) == name);
        }

        /// <summary>
        /// Example: Id IT_BjornStormchain gives the token $item_it_bjornstormchain, and the
        /// description token appends _description.
        /// </summary>
        internal static string ItemName(Variant v) => "$item_" + v.Id.ToLowerInvariant();

        internal static void Start() {
            // The event may fire more than once; the registered flag stops a second build.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop() {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        private static void Register() {
            if (registered) return;
            try {
                // Both prefabs are required: the staff is cloned from the first and takes its
                // handle material from the second.
                GameObject krom = PrefabManager.Instance.GetPrefab("THSwordKrom");
                GameObject axe = PrefabManager.Instance.GetPrefab("AxeBerzerkr");
                if (krom == null || axe == null)
                    throw new InvalidOperationException("a game prefab is missing (THSwordKrom " + (krom != null) +
                        ", AxeBerzerkr " + (axe != null) + ")");
                MakeAreas();
                foreach (Variant v in Variants) MakeStaff(krom, axe, v);
                registered = true;
                // The handler is removed only after success; on an exception the catch below
                // leaves it subscribed, so the whole build runs again the next time vanilla
                // prefabs become available.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                // Localization.instance may not exist yet, in which case AddWords does nothing and
                // the SetupLanguage patch adds the words later.
                AddWords(Localization.instance);
                Plugin.Log.LogInfo("Bjorn staffs: " + Variants.Length + " items registered (" +
                    string.Join(", ", Variants.Select(variant => variant.Id)) + ").");
            } catch (Exception e) {
                // Errors are logged and not rethrown, and registered stays false.
                Plugin.Log.LogError("Bjorn staffs initialization: " + e);
            }
        }

        /// <summary>
        /// Makes three area effects and two projectiles as cloned prefabs; each one loses its
        /// visual children, gets a BjornGroundFx preset instead, and is handed to the prefab
        /// manager with AddPrefab.
        /// </summary>
        private static void MakeAreas() {
            // Ground fire: where the wisp ends
            GameObject bang = PrefabManager.Instance.CreateClonedPrefab(BangId,
                PrefabManager.Instance.GetPrefab("DvergerStaffFire_fire_aoe"));
            // Ground fire with a 2.6 m radius that lives half a second and gives no knock-back.
            Aoe ab = bang.GetComponent<Aoe>();
            ab.m_radius = 2.6f; ab.m_ttl = 0.5f; ab.m_hitInterval = 0f; ab.m_useAttackSettings = true; ab.m_attackForce = 0f;
            // Children are destroyed from the last index down so a removal never shifts the ones
            // still to visit; DestroyImmediate is used because Destroy waits until the end of the
            // frame.
            for (int i = bang.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(bang.transform.GetChild(i).gameObject);
            bang.AddComponent<BjornGroundFx>().Preset = "wisphit";
            PrefabManager.Instance.AddPrefab(bang);
            // Green fire: the field the green bolt leaves
            GameObject green = PrefabManager.Instance.CreateClonedPrefab(GreenFireId,
                PrefabManager.Instance.GetPrefab("bonemass_aoe"));
            Aoe ag = green.GetComponent<Aoe>();
            // A lingering field: a 3 m radius for 7 s with a one-second hit interval, not attached
            // to the caster.
            ag.m_radius = 3.0f; ag.m_ttl = 7f; ag.m_hitInterval = 1f; ag.m_useAttackSettings = true;
            ag.m_attackForce = 0f; ag.m_attachToCaster = false; ag.m_useTriggers = false;
            for (int i = green.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(green.transform.GetChild(i).gameObject);
            green.AddComponent<BjornGroundFx>().Preset = "greenpatch";
            PrefabManager.Instance.AddPrefab(green);
            // Storm flash: the tethered storm bursts in a ball of lightning
            GameObject storm = PrefabManager.Instance.CreateClonedPrefab(StormBangId,
                PrefabManager.Instance.GetPrefab("DvergerStaffFire_fire_aoe"));
            Aoe ac = storm.GetComponent<Aoe>();
            // A 3 m radius gives the six-metre-wide flash the description promises; it lasts half
            // a second.
            ac.m_radius = 3.0f; ac.m_ttl = 0.5f; ac.m_hitInterval = 0f; ac.m_useAttackSettings = true; ac.m_attackForce = 0f;
            for (int i = storm.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(storm.transform.GetChild(i).gameObject);
            storm.AddComponent<BjornGroundFx>().Preset = "stormhit";
            PrefabManager.Instance.AddPrefab(storm);

            // The wisp: a glowing light following where you aim; ball lightning where it stops
            GameObject wisp = PrefabManager.Instance.CreateClonedPrefab(WispId,
                PrefabManager.Instance.GetPrefab("staff_iceshard_projectile"));
            Projectile pw = wisp.GetComponent<Projectile>();
            // With no gravity the wisp flies straight; its life of WispRange / WispSpeed, about
            // 1.33 s, ends it near twelve metres if it travels at WispSpeed.
            pw.m_gravity = 0f; pw.m_ttl = WispRange / WispSpeed; pw.m_rayRadius = 0.2f; pw.m_aoe = 0f;
            pw.m_stayTTL = 0.6f;
            // An empty hit effect list, together with no spawn-on-hit, removes the source
            // projectile's own impact.
            pw.m_hitEffects = new EffectList();
            pw.m_spawnOnHit = null; // the burst is made by BjornWispEnd, at the point where the wisp ends
            for (int i = wisp.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(wisp.transform.GetChild(i).gameObject);
            wisp.AddComponent<BjornGroundFx>().Preset = "wispflight";
            wisp.AddComponent<BjornWispEnd>();
            PrefabManager.Instance.AddPrefab(wisp);

            // The skull of the tethered storm: thrown by the hit on the chain, and burst where it ends
            GameObject child = PrefabManager.Instance.CreateClonedPrefab(ChildId,
                PrefabManager.Instance.GetPrefab("staff_iceshard_projectile"));
            Projectile pc = child.GetComponent<Projectile>();
            pc.m_gravity = StormRange; pc.m_ttl = 3f; pc.m_rayRadius = 0.15f; pc.m_aoe = 0f; pc.m_stayTTL = 0.6f;
            pc.m_hitEffects = new EffectList();
            pc.m_spawnOnHit = null; // the burst is made by BjornWispEnd (the skull of the storm)
            for (int i = child.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(child.transform.GetChild(i).gameObject);
            child.AddComponent<BjornGroundFx>().Preset = "wisppiece";
            child.AddComponent<BjornWispEnd>();
            PrefabManager.Instance.AddPrefab(child);
        }

        /// <summary>
        /// Builds one staff item: it clones the THSwordKrom prefab and its item data, rewrites the
        /// shared data for the variant, swaps the model, and registers the result with Jotunn's
        /// item manager.
        /// </summary>
        private static void MakeStaff(GameObject krom, GameObject axe, Variant v) {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(v.Id, krom);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData src = krom.GetComponent<ItemDrop>().m_itemData;
            drop.m_itemData = src.Clone();
            var sh = Stats.Copy(drop.m_itemData.m_shared);
            // The name and description are tokens, not text; AddWords supplies the words for both.
            sh.m_name = ItemName(v);
            sh.m_description = ItemName(v) + "_description";
            sh.m_skillType = Skills.SkillType.ElementalMagic;
            // Max quality 1 means the staff cannot be upgraded.
            sh.m_maxQuality = 1;
            sh.m_weight = 2.2f;
            sh.m_damages = v.Damages;
            sh.m_damagesPerLevel = v.PerLevel;
            sh.m_attackForce = v.Push;
            // The source's attack, equip and set effects are cleared, so the staff carries none of
            // them.
            sh.m_attackStatusEffect = null;
            sh.m_equipStatusEffect = null;
            sh.m_setName = "";
            sh.m_setSize = 0;
            sh.m_setStatusEffect = null;
            sh.m_maxDurability = 250f;
            sh.m_durabilityPerLevel = 40f;
            Attack prim = src.m_shared.m_attack;      // the wisps
            Attack sec = src.m_shared.m_secondaryAttack; // the storm's swing
            Attack atk;
            // Kind selects the attack: wisp clones the primary and the others clone the secondary;
            // every branch costs 9 eitr and no stamina.
            if (v.Kind == "wisp") {
                atk = prim.Clone();
                atk.m_damageMultiplier = 1f; atk.m_lastChainDamageMultiplier = 1.4f; atk.m_attackStamina = 0f; atk.m_attackEitr = 9f;
                atk.m_attackType = Attack.AttackType.None;
            } else {
                atk = sec.Clone();
                atk.m_damageMultiplier = 1f; atk.m_attackStamina = 0f; atk.m_attackEitr = 9f;
                // A single chain level, so the swing does not chain into further steps.
                atk.m_attackChainLevels = 1;
                if (v.Kind == "storm") {
                    // No hit of its own: the skull is thrown by BjornAttackTrigger, where you aim.
                    atk.m_attackType = Attack.AttackType.None;
                } else {
                    atk.m_attackRange = 3f; atk.m_attackAngle = 40f;
                }
            }
            // Using the spells raises the skill
            atk.m_raiseSkillAmount = 1f;
            sh.m_attack = atk;
            // A fresh secondary attack replaces the one cloned from the source item.
            sh.m_secondaryAttack = new Attack();
            // The model is built before the icon and the registration; a missing node, mesh or
            // material throws from here and stops this item.
            BuildModel(prefab, axe, v);
            // The icon: the mod's own for the storm, else the cloned item's.
            sh.m_icons = src.m_shared.m_icons;
            if (v.Kind == "storm") {
                Sprite ic = ObriNia.ItemKit.Textures.Icon("bjorn_stormchain_icon.png");
                // If the icon file is missing, the cloned item's icons stay.
                if (ic != null) sh.m_icons = new[] { ic };
            }
            drop.m_itemData.m_shared = sh;
            // The drop prefab points at the new prefab, so a dropped staff spawns as this item.
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_stack = 1;
            // The staff starts at full durability, 250.
            drop.m_itemData.m_durability = sh.m_maxDurability;
            var ci = new Jotunn.Entities.CustomItem(prefab, false);
            // A rejection throws, which Register logs; registered then stays false.
            bool ok = ItemManager.Instance.AddItem(ci);
            if (!ok) throw new InvalidOperationException("Jotunn rejected " + v.Id);
        }

        // The handle: the mod's bjorn_handle model with the Berserkir axe's material, on the
        // attach node; the pendulum gets the tip, where the spire ends.
        private static void BuildModel(GameObject prefab, GameObject axe, Variant v) {
            Transform att = prefab.transform.Find("attach");
            if (att == null) throw new InvalidOperationException("THSwordKrom has no attach node.");
            // Keeps the layer of the first old child for the new shaft, or uses layer 0 when the
            // node has no children.
            int layer = att.childCount > 0 ? att.GetChild(0).gameObject.layer : 0;
            for (int i = att.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(att.GetChild(i).gameObject);
            LODGroup lod = prefab.GetComponent<LODGroup>();
            // The LOD group is removed together with the old children, leaving the new shaft drawn
            // by its own renderer.
            if (lod != null) UnityEngine.Object.DestroyImmediate(lod);

            Mesh mesh = ObriNia.Dungeons.Models.Mesh("bjorn_handle");
            if (mesh == null) throw new InvalidOperationException("the handle model bjorn_handle is not in the mod");
            Transform axeModel = axe.transform.Find("attach/default");
            // The material is taken as a shared material from the axe's attach/default renderer
            // and assigned as shared below.
            Material material = axeModel != null ? axeModel.GetComponent<MeshRenderer>().sharedMaterial : null;
            if (material == null) throw new InvalidOperationException("the Berserkir axe's material was not found");

            GameObject holder = new GameObject("shaft");
            holder.transform.SetParent(att, false);
            holder.layer = layer;
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = material;
            BoxCollider col = holder.AddComponent<BoxCollider>();
            // The collider matches the mesh bounds, since the shaft sits at the attach node's
            // origin and mesh space equals holder space.
            col.center = mesh.bounds.center; col.size = mesh.bounds.size;

            // The tip: the middle of the vertices of the top layer of the spire.
            float top = mesh.vertices.Max(p => p.z);
            Vector3[] tip = mesh.vertices.Where(p => p.z > (top - 0.01f)).ToArray();
            Vector3 local = new Vector3(tip.Average(p => p.x), tip.Average(p => p.y), top);
            // The pendulum goes on the attach node rather than the shaft and receives the tip in
            // the mesh's local coordinates.
            BjornPendulum pend = att.gameObject.AddComponent<BjornPendulum>();
            pend.Kind = v.Kind;
            pend.TipLocal = local;
        }

        // Player.AddKnownItemName asks for the name through Localization.GetTokenSafe: the
        // pickup text breaks without this word.
        internal static void AddWords(Localization loc) {
            if (loc == null) return;
            // AddWord is not public, so it is called through reflection; keys lose their leading
            // $, so the name key becomes item_it_bjornstormchain.
            MethodInfo localizationAddWord = AccessTools.Method(typeof(Localization), "AddWord");
            Action<string, string> add = (key, value) =>
                localizationAddWord.Invoke(loc, new object[] { key.TrimStart('$'), value });
            foreach (Variant v in Variants) {
                add(ItemName(v), v.Name);
                add(ItemName(v) + "_description", v.Description);
            }
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class BjornStaffLanguagePatch {
        /// <summary>
        /// Runs after each SetupLanguage call, so the words are added to the table it has just set
        /// up.
        /// </summary>
        private static void Postfix(Localization __instance) { BjornStaff.AddWords(__instance); }
    }

    /// <summary>
    /// When the local player's Tethered Storm blow triggers, throws the bear's skull.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class BjornAttackTrigger {
        /// <summary>
        /// Field references that read Attack's non-public weapon and attacker fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// Runs after every attack trigger, and any exception is logged as a warning so the attack
        /// itself goes on.
        /// </summary>
        private static void Postfix(Attack __instance) {
            try {
                ItemDrop.ItemData item = Weapon(__instance);
                Humanoid me = Character(__instance);
                if (item == null || me == null || item.m_shared == null) return;
                var v = BjornStaff.Find(item.m_shared.m_name);
                // Only the local player's storm blow throws the skull; other weapons, other kinds
                // and other characters return here.
                if (v == null || v.Kind != "storm" || me != Player.m_localPlayer) return;
                BjornAttacks.Do(v, me, item);
            } catch (Exception e) { Plugin.Log.LogWarning("Bjorn staff blow: " + e); }
        }
    }
}
