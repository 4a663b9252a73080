/*
 * Builds and caches what the contract board shows about a target prefab, read off its Character,
 * Humanoid and CharacterDrop components and off every enabled spawn entry in the loaded spawn
 * lists, and renders a cached portrait of its Visual. Get runs Fill, which sets health and damage
 * modifiers, then fills attacks, spawn places and drops in that order. Three static caches persist
 * for the session: Cache, _spawns and Previews. Both Get and Preview need ZNetScene loaded to find
 * the prefab. An info built while it is missing comes back with FromPrefab false and stays cached
 * like any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// One row of the drop list, preformatted for display: Count reads like "x2" or "x1-3", and
    /// Chance is empty when the drop is effectively certain.
    /// </summary>
    internal sealed class DropInfo
    {
        public Sprite Icon;
        public string Name = "";
        public string Count = "";
        public string Chance = "";
    }

    /// <summary>
    /// FromPrefab is set only once the prefab was found. Weak and Resists are comma-joined
    /// localized damage names, and Fallback holds the icon of the first trophy drop.
    /// </summary>
    internal sealed class MonsterInfo
    {
        public float Health;
        public Sprite Fallback;
        public bool FromPrefab;
        public string Prefab = "";
        public string Name = "";       // display name, localized
        public string Weak = "";
        public string Resists = "";
        public readonly List<string> Attacks = new List<string>();
        public string Found = "";
        public readonly List<DropInfo> Drops = new List<DropInfo>();
    }

    // Everything the board can tell about a named target, read off the target's own prefab,
    // not written per monster.
    internal static class MonsterFacts
    {
        /// <summary>
        /// Keyed by prefab name with no eviction, so the first result for a name, empty or partial,
        /// is what every later call sees.
        /// </summary>
        private static readonly Dictionary<string, MonsterInfo> Cache = new Dictionary<string, MonsterInfo>();

        /// <summary>
        /// The info is cached even when Fill throws partway, so fields filled before the exception
        /// stay and the warning is logged only once per name.
        /// </summary>
        internal static MonsterInfo Get(string prefabName)
        {
            if (Cache.TryGetValue(prefabName, out MonsterInfo hit)) return hit;
            MonsterInfo info = new MonsterInfo { Prefab = prefabName, Name = ContractTargetNames.DisplayName(prefabName) };
            try { Fill(info); }
            catch (Exception ex) { Plugin.Log.LogWarning("Monster facts for " + prefabName + ": " + ex.Message); }
            Cache[prefabName] = info;
            return info;
        }

        private static GameObject PrefabOf(string name)
        {
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>
        /// A localized result that is empty or still starts with "$" or "[" is treated as
        /// untranslated. For example, "$inventory_blunt" coming back unchanged yields "Blunt".
        /// </summary>
        private static string Loc(string key, string fallback)
        {
            string s = Localization.instance != null ? Localization.instance.Localize(key) : key;
            return !string.IsNullOrEmpty(s) && !s.StartsWith("$") && !s.StartsWith("[") ? s : fallback;
        }

        /// <summary>
        /// FromPrefab is set before any component is read, so it stays true even if a later step
        /// throws.
        /// </summary>
        private static void Fill(MonsterInfo info)
        {
            GameObject go = PrefabOf(info.Prefab);
            if (go == null) return;
            info.FromPrefab = true;

            Character ch = go.GetComponent<Character>();
            if (ch != null)
            {
                info.Health = ch.m_health;
                HitData.DamageModifiers mods = ch.m_damageModifiers;
                List<string> weak = new List<string>(), resists = new List<string>();
                // Weak and VeryWeak count as weaknesses, while Resistant, VeryResistant and Immune
                // count as resistances. Any other modifier, such as Normal, lands in neither list.
                void Sort(string key, string fallback, HitData.DamageModifier mod)
                {
                    string name = Loc("$inventory_" + key, fallback);
                    if (mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak)
                        weak.Add(name);
                    else if (mod == HitData.DamageModifier.Resistant || mod == HitData.DamageModifier.VeryResistant
                        || mod == HitData.DamageModifier.Immune)
                        resists.Add(name);
                }
                // The order of these calls is the order the damage types appear in the joined Weak
                // and Resists texts.
                Sort("blunt", "Blunt", mods.m_blunt);
                Sort("slash", "Slash", mods.m_slash);
                Sort("pierce", "Pierce", mods.m_pierce);
                Sort("fire", "Fire", mods.m_fire);
                Sort("frost", "Frost", mods.m_frost);
                Sort("lightning", "Lightning", mods.m_lightning);
                Sort("poison", "Poison", mods.m_poison);
                Sort("spirit", "Spirit", mods.m_spirit);
                info.Weak = string.Join(", ", weak);
                info.Resists = string.Join(", ", resists);
            }

            FillAttacks(info, go);
            FillFound(info, go);
            FillDrops(info, go);
        }

        // The weapons it is given (default items, random weapons and sets), not what it was seen using.
        private static void FillAttacks(MonsterInfo info, GameObject go)
        {
            // Only humanoids carry item lists, so other monsters show no attacks.
            Humanoid h = go.GetComponent<Humanoid>();
            if (h == null) return;
            List<GameObject> defs = new List<GameObject>();
            if (h.m_defaultItems != null) defs.AddRange(h.m_defaultItems);
            if (h.m_randomWeapon != null) defs.AddRange(h.m_randomWeapon);
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet set in h.m_randomSets)
                    if (set?.m_items != null) defs.AddRange(set.m_items);
            // Identical lines are kept once: two weapons with the same kind, damages and effect
            // give one entry.
            HashSet<string> seen = new HashSet<string>();
            foreach (GameObject gob in defs)
            {
                if (gob == null) continue;
                ItemDrop drop = gob.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared == null) continue;
                HitData.DamageTypes t = shared.m_damages;
                List<string> parts = new List<string>();
                void Add(float value, string key, string fallback)
                {
                    // Values under 0.5 would print as "0" with the {0:0} format, so they are
                    // dropped. A slash value of 12.4 prints as "12 slash".
                    if (value < 0.5f) return;
                    parts.Add(string.Format("{0:0} {1}", value, Loc("$inventory_" + key, fallback).ToLowerInvariant()));
                }
                Add(t.m_damage, "damage", "damage");
                Add(t.m_blunt, "blunt", "Blunt");
                Add(t.m_slash, "slash", "Slash");
                Add(t.m_pierce, "pierce", "Pierce");
                Add(t.m_fire, "fire", "Fire");
                Add(t.m_frost, "frost", "Frost");
                Add(t.m_lightning, "lightning", "Lightning");
                Add(t.m_poison, "poison", "Poison");
                Add(t.m_spirit, "spirit", "Spirit");
                // An item with no damage of at least 0.5 is not listed at all.
                if (parts.Count == 0) continue;
                // Projectile and TriggerProjectile attacks count as Ranged and Area attacks as
                // Area. Every other attack type, or a missing Attack, stays Melee.
                string kind = Tr.T("Melee");
                Attack atk = shared.m_attack;
                if (atk != null)
                {
                    if (atk.m_attackType == Attack.AttackType.Projectile || atk.m_attackType == Attack.AttackType.TriggerProjectile)
                        kind = Tr.T("Ranged");
                    else if (atk.m_attackType == Attack.AttackType.Area) kind = Tr.T("Area");
                }
                string line = kind + ": " + string.Join(", ", parts);
                if (shared.m_attackStatusEffect != null)
                {
                    string se = Loc(shared.m_attackStatusEffect.m_name, shared.m_attackStatusEffect.name);
                    if (!string.IsNullOrEmpty(se)) line += "  (" + se + ")";
                }
                if (seen.Add(line)) info.Attacks.Add(line);
                // The list stops after five distinct lines, so later weapons in defs are never
                // inspected.
                if (info.Attacks.Count >= 5) break;
            }
        }

        // ── Where it stands. Every spawner's own prefab list and biome mask: no per-monster lists. ────
        private static List<SpawnSystem.SpawnData> _spawns;

        /// <summary>
        /// Gathers lists from loose SpawnSystemList objects and from every SpawnSystem's
        /// m_spawnLists. The HashSet keeps a list reachable both ways from being counted twice.
        /// Only an empty result is rebuilt on the next call; any non-empty one is reused for the
        /// session.
        /// </summary>
        private static List<SpawnSystem.SpawnData> Spawns()
        {
            if (_spawns != null && _spawns.Count > 0) return _spawns;
            List<SpawnSystem.SpawnData> all = new List<SpawnSystem.SpawnData>();
            try
            {
                HashSet<SpawnSystemList> lists = new HashSet<SpawnSystemList>();
                foreach (SpawnSystemList l in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                    if (l != null) lists.Add(l);
                foreach (SpawnSystem s in Resources.FindObjectsOfTypeAll<SpawnSystem>())
                    if (s?.m_spawnLists != null)
                        foreach (SpawnSystemList l in s.m_spawnLists)
                            if (l != null) lists.Add(l);
                foreach (SpawnSystemList l in lists)
                    if (l.m_spawners != null)
                        foreach (SpawnSystem.SpawnData sd in l.m_spawners)
                            if (sd != null && sd.m_enabled && sd.m_prefab != null) all.Add(sd);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Spawn lists could not be read: " + ex.Message);
            }
            // Entries gathered before an exception are still kept and returned.
            _spawns = all;
            return all;
        }

        private static void FillFound(MonsterInfo info, GameObject go)
        {
            // Entries match by exact prefab name, so every spawner entry naming this prefab
            // contributes.
            List<SpawnSystem.SpawnData> mine = Spawns()
                .Where(s => s.m_prefab != null && s.m_prefab.name == go.name).ToList();
            if (mine.Count == 0)
            {
                info.Found = Tr.T("Only in special places: camps, crypts, ruins and events.");
                return;
            }
            // Biome masks and day/night flags are OR-ed across entries, and group takes the
            // largest m_groupSizeMax, starting at 1.
            Heightmap.Biome biomes = 0;
            bool day = false, night = false;
            int group = 1;
            foreach (SpawnSystem.SpawnData s in mine)
            {
                biomes |= s.m_biome;
                day |= s.m_spawnAtDay;
                night |= s.m_spawnAtNight;
                group = Math.Max(group, s.m_groupSizeMax);
            }
            // Names follow the Biomes table order. A biome bit that is not in the table is never
            // named, and if none match the text is "Unknown".
            List<string> names = Biomes.Where(b => (biomes & b.Item1) != 0)
                .Select(b => Loc(b.Item2, b.Item3)).ToList();
            string where = names.Count == 0 ? Tr.T("Unknown") : string.Join(", ", names);
            // A time note appears only when the entries together cover just one time. An entry for
            // night only plus another for day only sets both flags, so no note is added.
            if (night && !day) where += "  -  " + Tr.T("at night");
            else if (day && !night) where += "  -  " + Tr.T("by day");
            if (group > 1) where += "  -  " + Tr.F("groups of up to {0}", group);
            info.Found = where;
        }

        /// <summary>
        /// Each tuple is a biome flag, its localization key and the English fallback used when the
        /// key is untranslated.
        /// </summary>
        private static readonly (Heightmap.Biome, string, string)[] Biomes = new[]
        {
            (Heightmap.Biome.Meadows, "$biome_meadows", "Meadows"),
            (Heightmap.Biome.BlackForest, "$biome_blackforest", "Black Forest"),
            (Heightmap.Biome.Swamp, "$biome_swamp", "Swamp"),
            (Heightmap.Biome.Mountain, "$biome_mountain", "Mountain"),
            (Heightmap.Biome.Plains, "$biome_plains", "Plains"),
            (Heightmap.Biome.Mistlands, "$biome_mistlands", "Mistlands"),
            (Heightmap.Biome.AshLands, "$biome_ashlands", "Ashlands"),
            (Heightmap.Biome.DeepNorth, "$biome_deepnorth", "Deep North"),
            (Heightmap.Biome.Ocean, "$biome_ocean", "Ocean"),
        };

        private static void FillDrops(MonsterInfo info, GameObject go)
        {
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            if (cd?.m_drops == null) return;
            foreach (CharacterDrop.Drop d in cd.m_drops)
            {
                // Drop prefabs without an ItemDrop are skipped and add nothing to the list.
                ItemDrop item = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                Sprite icon = item.m_itemData.GetIcon();
                string name = Loc(item.m_itemData.m_shared.m_name, d.m_prefab.name);
                // A minimum of 1 and a maximum of 3 reads "x1-3", while 2 and 2 reads "x2".
                string count = d.m_amountMin == d.m_amountMax
                    ? "x" + d.m_amountMin
                    : "x" + d.m_amountMin + "-" + d.m_amountMax;
                // The chance is rounded to whole percent with a floor of 1: a chance of 0.004
                // shows "1%", 0.25 shows "25%", and 1.0 shows nothing.
                string chance = d.m_chance < 0.999f ? Mathf.Max(1, Mathf.RoundToInt(d.m_chance * 100f)) + "%" : "";
                info.Drops.Add(new DropInfo { Icon = icon, Name = name, Count = count, Chance = chance });
                // Only drops reached before the cap of eight are checked, and the first one whose
                // prefab name starts with "Trophy" wins.
                if (info.Fallback == null && d.m_prefab.name.StartsWith("Trophy")) info.Fallback = icon;
                if (info.Drops.Count >= 8) break;
            }
        }

        // ── A PORTRAIT OF THE MONSTER. One render per monster, cached: an off-screen camera aimed at a
        // stripped copy of the prefab's Visual, lit by a warm key and a cool fill light.
        private static readonly Dictionary<string, RenderTexture> Previews = new Dictionary<string, RenderTexture>();
        /// <summary>
        /// The anchor point where the copy is built; the camera and lights are then placed from its
        /// measured bounds.
        /// </summary>
        private static readonly Vector3 Far = new Vector3(9000f, 1500f, 9000f);

        /// <summary>
        /// A cached texture is reused while its GPU memory still exists. One that reports not
        /// created is rendered again, and a cached null is returned as is.
        /// </summary>
        internal static RenderTexture Preview(string prefabName)
        {
            if (Previews.TryGetValue(prefabName, out RenderTexture hit) && (hit == null || hit.IsCreated()))
                return hit;                       // null is a remembered failure; never retry it live
            RenderTexture result = null;
            try { result = Render(prefabName); }
            catch (Exception ex) { Plugin.Log.LogWarning("Monster picture for " + prefabName + ": " + ex.Message); }
            Previews[prefabName] = result;
            return result;
        }

        /// <summary>
        /// Copies the Visual under an inactive holder, strips scripts and effects, then activates
        /// it and poses the animator. It then measures the bounds, frames a camera, adds two lights
        /// and renders once. The finally block destroys every temporary object, leaving only the
        /// RenderTexture held by the Previews cache.
        /// </summary>
        private static RenderTexture Render(string prefabName)
        {
            GameObject src = PrefabOf(prefabName);
            Transform visual = src != null ? src.transform.Find("Visual") : null;
            if (visual == null) return null;      // no Visual, no picture

            GameObject holder = new GameObject("IT_PreviewHolder");
            holder.SetActive(false);              // nothing in the copy wakes before it is stripped
            holder.transform.position = Far;
            GameObject key = null, fill = null, camGo = null;
            try
            {
                GameObject model = UnityEngine.Object.Instantiate(visual.gameObject, holder.transform, false);
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                // Three passes: a behaviour another one requires can only go once that one is gone.
                for (int pass = 0; pass < 3; pass++)
                    foreach (MonoBehaviour comp in model.GetComponentsInChildren<MonoBehaviour>(true))
                        if (comp != null)
                            try { UnityEngine.Object.DestroyImmediate(comp); } catch (Exception) { }
                // Particles, lights, audio, colliders and trail or line renderers are removed so
                // only meshes remain and the copy's own lights do not alter the portrait's
                // lighting.
                foreach (Component comp in model.GetComponentsInChildren<Component>(true))
                {
                    if (comp is ParticleSystem || comp is Light || comp is AudioSource || comp is Collider
                        || comp is TrailRenderer || comp is LineRenderer)
                        try { UnityEngine.Object.DestroyImmediate(comp); } catch (Exception) { }
                }
                foreach (SkinnedMeshRenderer sm in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    sm.updateWhenOffscreen = true;   // off-screen skins would otherwise keep rest-pose bounds
                holder.SetActive(true);
                // AlwaysAnimate keeps the culling mode from skipping the update, and the 0.3 s
                // step poses the rig before its bounds are measured.
                Animator animator = model.GetComponent<Animator>();
                if (animator != null)
                    try { animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.Update(0.3f); }
                    catch (Exception) { }

                // Only enabled renderers form the bounds. The extent floor of 0.3 keeps tiny
                // models from getting a near-zero far plane.
                Renderer[] rs = model.GetComponentsInChildren<Renderer>()
                    .Where(r => r.enabled).ToArray();
                if (rs.Length == 0) return null;
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                float extent = Mathf.Max(0.3f, b.extents.magnitude);

                camGo = new GameObject("IT_PreviewCamera");
                Camera cam = camGo.AddComponent<Camera>();
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.07f, 0.06f, 0.05f, 1f);
                cam.fieldOfView = 28f;
                cam.nearClipPlane = 0.05f;
                // An extent of 2 gives a far plane at 60.
                cam.farClipPlane = extent * 20f + 20f;
                cam.allowHDR = false;

                RenderTexture portrait = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32)
                {
                    name = "IT_Portrait_" + prefabName
                };
                portrait.Create();
                cam.targetTexture = portrait;

                // Three-quarter view from the front, at the nearest distance that keeps all eight
                // corners of the bounds inside the frame.
                Vector3 dir = new Vector3(0.55f, 0.25f, 1f).normalized;
                // The camera sits along dir and looks back along -dir at the bounds centre.
                Quaternion rot = Quaternion.LookRotation(-dir);
                Quaternion toView = Quaternion.Inverse(rot);
                float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float fit = 0.3f;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 v = toView * (p - b.center);
                    // In view space a corner at depth distance + v.z fits when |x| and |y| stay
                    // within tanHalf times that depth, so it needs distance ≥ max(|x|,|y|)/tanHalf
                    // − v.z. The square texture lets one field of view serve both axes. With
                    // tanHalf ≈ 0.249, a corner at |x| = 1 and v.z = 0 needs about 4.0.
                    fit = Mathf.Max(fit, Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y)) / tanHalf - v.z);
                }
                // Adds a 4% margin plus 5 cm so the outermost corners do not touch the frame edge.
                float distance = fit * 1.04f + 0.05f;
                cam.transform.position = b.center + dir * distance;
                cam.transform.rotation = rot;

                key = new GameObject("IT_PreviewLightA");
                Light harsh = key.AddComponent<Light>();
                // Both lights reach four times the camera distance, so they cover the model from
                // positions around 0.9 to 1 times that distance.
                harsh.type = LightType.Point; harsh.range = distance * 4f;
                harsh.intensity = 1.8f;
                harsh.color = new Color(1f, 0.95f, 0.85f); harsh.shadows = LightShadows.None;
                key.transform.position = b.center + new Vector3(0.8f, 0.9f, 1f).normalized * distance * 0.9f;

                fill = new GameObject("IT_PreviewLightB");
                Light soft = fill.AddComponent<Light>();
                soft.type = LightType.Point; soft.range = distance * 4f;
                soft.intensity = 0.8f;
                soft.color = new Color(0.7f, 0.8f, 1f); soft.shadows = LightShadows.None;
                fill.transform.position = b.center + new Vector3(-0.9f, 0.3f, 0.6f).normalized * distance;

                // The camera is disabled, so this single explicit render is the only one; the
                // texture is detached before the camera is destroyed.
                cam.Render();
                cam.targetTexture = null;
                return portrait;
            }
            finally
            {
                // Runs on success and on each early return, so the holder with its model copy, the
                // lights and the camera are always scheduled for destruction.
                if (key != null) UnityEngine.Object.Destroy(key);
                if (fill != null) UnityEngine.Object.Destroy(fill);
                if (camGo != null) UnityEngine.Object.Destroy(camGo);
                UnityEngine.Object.Destroy(holder);
            }
        }
    }
}
