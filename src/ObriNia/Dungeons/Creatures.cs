/*
 * Builds the dungeon creatures from asset bundles at runtime and registers them with the game's
 * ZNetScene. RegisterAll first tears down whatever an earlier run registered. It then walks
 * Sources, which gives loose files beside the DLL first and then resources embedded in it, and
 * hands each loaded bundle to Build. Build validates in stages, copies a donor prefab and rewrites
 * its model, collider, stats, ragdoll, effects, drops and attack items. It then runs a final test
 * and only after that adds the copy to the scene's prefab tables; any stage with problems ends in
 * Blocked. SpawnAhead and Spawn read the shared Registered table to place finished creatures in
 * the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using static Character;
using static HitData;
using Object = UnityEngine.Object;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Creatures of the dung pipeline: each is an asset bundle holding creature.json, the
    /// attack definitions, a visual prefab and a ragdoll prefab. An existing donor prefab is
    /// copied, its parts written over (model, material, animation, stats, effects, drops,
    /// attacks), and the copy is registered at ZNetScene.
    /// A bundle that breaks the contract is logged and not registered.
    /// </summary>
    internal static class Creatures
    {
        /// <summary>
        /// Embedded resources whose names start with this prefix and end in ".bundle" are the
        /// creature bundles. Sources keeps the part after "assets." as the bundle name, so the
        /// "cr_" stays in it.
        /// </summary>
        private static string EmbeddedPrefix => "ImmersiveTrader.Dungeons.assets.cr_";

        /// <summary>Alongside the DLL: creatures\cr_name.bundle wins over the one inside it.</summary>
        internal static string ExternalDir => Host.CreaturesWhere;

        /// <summary>
        /// Makes a linear pass over every bundle Unity holds, matching names without regard to
        /// case, and returns null when none matches. Load and the embedded loader in Sources call
        /// it so that a bundle Unity already holds is reused rather than loaded a second time.
        /// </summary>
        private static AssetBundle AlreadyLoaded(string name)
        {
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                if (b != null && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        /// <summary>
        /// Loads a named bundle embedded in the DLL and caches it in embedded, so a second call
        /// with the same name returns the cached bundle without reading the resource. The whole
        /// stream is copied into memory before the loaded-bundle check, and the result is cached
        /// even when it came from AlreadyLoaded.
        /// </summary>
        internal static AssetBundle Load(string name)
        {
            // The != null test goes through Unity's object comparison, so a cached bundle that has
            // since been unloaded counts as missing and the resource is read again.
            if (embedded.TryGetValue(name, out var cached) && cached != null) return cached;
            using var stream = typeof(Creatures).Assembly.GetManifestResourceStream("ImmersiveTrader.Dungeons.assets." + name + ".bundle");
            // When there is no such resource, null is returned and nothing is cached, so a later
            // call looks again.
            if (stream == null) return null;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bundle = AlreadyLoaded(name) ?? AssetBundle.LoadFromMemory(ms.ToArray());
            embedded[name] = bundle;
            return bundle;
        }

        /// <summary>
        /// Keyed by the creature's registered ID, or by the source label when Build read data but
        /// blocked before or without one. Blocked creatures stay here with a null Prefab so that
        /// SpawnAhead can report their problems.
        /// </summary>
        internal static readonly Dictionary<string, CreatureEntry> Registered = new Dictionary<string, CreatureEntry>();
        /// <summary>
        /// Holds the bundle each source produced, keyed by source label. RegisterAll unloads the
        /// owned ones at the start of the next rebuild and then clears the table.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// A cache used only by Load; RegisterAll neither reads nor clears it.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> embedded = new Dictionary<string, AssetBundle>();

        /// <summary>
        /// The bundles this class loaded itself: only those are unloaded by a rebuild, one
        /// that Unity already had loaded is left alone.
        /// </summary>
        private static readonly HashSet<AssetBundle> owned = new HashSet<AssetBundle>();

        /// <summary>The attack items made by this class.</summary>
        internal static readonly List<GameObject> ItemPrefabs = new List<GameObject>();

        /// <summary>
        /// External bundles (alongside the DLL) win, then the ones inside it.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Func<AssetBundle>>> Sources()
        {
            // Holds the names of loose bundles, i.e. the file name without ".bundle" (such as
            // "cr_wolf"), so that an embedded bundle with the same name is skipped further down.
            var seen = new HashSet<string>();
            var external = ExternalDir;
            // A missing or unset directory just yields no loose entries; the embedded ones still
            // follow.
            if (external != null && Directory.Exists(external))
                foreach (var file in Directory.GetFiles(external, "cr_*.bundle"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // Copied into a local per iteration so that each deferred lambda loads its own
                    // file. Nothing is loaded until RegisterAll invokes the Func.
                    var source = file;
                    seen.Add(name);
                    yield return new KeyValuePair<string, Func<AssetBundle>>(
                        name + " (loose file)", () => AssetBundle.LoadFromFile(source));
                }

            var asm = typeof(Creatures).Assembly;
            foreach (var resource in asm.GetManifestResourceNames())
            {
                if (!resource.StartsWith(EmbeddedPrefix, StringComparison.Ordinal)
                    || !resource.EndsWith(".bundle", StringComparison.Ordinal)) continue;
                // Cuts off the 32-character "ImmersiveTrader.Dungeons.assets." and the 7-character
                // ".bundle". Example: "ImmersiveTrader.Dungeons.assets.cr_wolf.bundle" is 46
                // characters, so Substring(32, 46 - 32 - 7) gives "cr_wolf".
                var name = resource.Substring("ImmersiveTrader.Dungeons.assets.".Length, resource.Length - "ImmersiveTrader.Dungeons.assets.".Length - ".bundle".Length);
                // A loose file of the same name was already yielded, so the loose copy wins and
                // the embedded one is never loaded.
                if (seen.Contains(name)) continue;
                var source = resource;
                yield return new KeyValuePair<string, Func<AssetBundle>>(name + " (in the DLL)", () =>
                {
                    // Unlike Load, this loader does not store its result in embedded.
                    using var stream = asm.GetManifestResourceStream(source);
                    var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    return AlreadyLoaded(name) ?? AssetBundle.LoadFromMemory(ms.ToArray());
                });
            }
        }

        /// <summary>
        /// Built where the storage is built.
        /// Every creature is handled on its own: one that breaks is logged and not registered,
        /// the rest still come.
        /// </summary>
        internal static void RegisterAll(ZNetScene scene, GameObject storage)
        {
            // a rebuild: the creatures made before go, and the bundles loaded for them are unloaded
            foreach (var old in Registered.Values)
                if (old.Prefab != null)
                {
                    // Removing the prefab from m_prefabs before destroying it keeps the scene's
                    // list free of a destroyed prefab. Blocked entries have a null Prefab and are
                    // skipped.
                    scene.m_prefabs.Remove(old.Prefab);
                    Object.Destroy(old.Prefab);
                }

            // Cleared only after the loop above, which needs the old entries.
            Registered.Clear();
            ItemPrefabs.Clear();
            // Unload(false) drops the bundle but leaves the assets already loaded from it alive.
            // Bundles that Unity had loaded before this class asked for them are not in owned and
            // stay loaded.
            foreach (var old in bundles.Values)
                if (old != null && owned.Contains(old)) old.Unload(false);
            owned.Clear();
            bundles.Clear();

            // Counts only creatures whose Build produced a prefab. The blocked ones are counted in
            // the final log straight from Registered.
            var built = 0;
            foreach (var source in Sources())
            {
                var entry = new CreatureEntry { Source = source.Key };
                try
                {
                    // The snapshot is taken before the deferred loader runs, so a bundle that
                    // appears only after the call is known to have been loaded by this class.
                    var before = new HashSet<AssetBundle>(AssetBundle.GetAllLoadedAssetBundles());
                    // a bundle Unity already had loaded is not ours to unload
                    var bundle = source.Value();
                    // Example: an embedded loader that finds its bundle through AlreadyLoaded
                    // returns an object already in before. That bundle is not added to owned, so a
                    // rebuild will not unload it.
                    if (bundle != null && !before.Contains(bundle)) owned.Add(bundle);
                    if (bundle == null)
                    {
                        Host.Log.LogError("IT dung creatures: " + source.Key + " did not load.");
                        // A bundle that did not load is logged and skipped, and it gets no entry
                        // in Registered.
                        continue;
                    }
                    bundles[source.Key] = bundle;
                    // Build returns one of three things: null when there is no creature data
                    // (nothing is registered), a blocked entry with a null Prefab, or a finished
                    // entry.
                    entry = Build(scene, storage, bundle, source.Key);
                }
                catch (Exception e)
                {
                    // An exception from loading or building skips this source only; the other
                    // sources still run, and this one gets no entry in Registered.
                    Host.Log.LogError("IT dung creatures: " + source.Key + ": " + e);
                    continue;
                }

                if (entry != null)
                {
                    // The key is the processed ID, so when two sources declare the same ID, only
                    // the later entry remains in Registered.
                    Registered[entry.Def != null ? entry.Def.ID : source.Key] = entry;
                    if (entry.Prefab != null) built++;
                }
            }

            // Runs once after every source has been tried, whatever the outcome of each.
            Items.AddCog(ObjectDB.instance);
            Host.Log.LogInfo("IT dung creatures: " + built + " registered ("
                + string.Join(", ", Registered.Values.Where(x => x.Prefab != null).Select(x => x.Def.ID).ToArray())
                + "), " + Registered.Values.Count(x => x.Prefab == null) + " blocked by the validator.");
        }

        private static CreatureEntry Build(ZNetScene scene, GameObject storage, AssetBundle bundle, string source)
        {
            var entry = new CreatureEntry { Source = source };
            // The creature data is the text asset named "creature", and each attack is a text
            // asset whose name starts with "attack.". Their order in entry.Attacks is the order in
            // which the bundle returns them.
            var assets = bundle.LoadAllAssets<TextAsset>();
            var json = assets.FirstOrDefault(t => t.name == "creature");
            if (json == null)
            {
                Host.Log.LogError("IT dung creatures: " + source + " has no creature data.");
                return null;
            }

            var def = JsonConvert.DeserializeObject<CreatureDef>(json.text);
            // The bundle's assets are named after the ID as written in creature.json (for example
            // "<id>_Visual" and "<id>_Ragdoll"), while def.ID is replaced by Host.Id's result for
            // registration. Asset lookups below therefore use bundleId.
            var bundleId = def.ID; // what the assets in the bundle are called, whatever ID we register them under
            def.ID = Host.Id(def.ID);
            entry.Def = def;
            // Logs a digest of the parsed data. A count of -1 stands for a null array, and the raw
            // text is cut to its first 120 characters with line breaks turned into spaces.
            Host.Log.LogInfo("IT dung creatures: " + source + " data read: " + def.ID
                + ", Body " + (def.Body != null ? def.Body.Height + " x " + def.Body.Radius : "NULL")
                + ", Stats " + (def.Stats != null ? "HP " + def.Stats.Health : "NULL")
                + ", AI " + (def.AI != null ? "view " + def.AI.ViewRange : "NULL")
                + ", Visual " + (def.Visual != null ? "scale " + def.Visual.Scale : "NULL")
                + ", " + (def.Attacks != null ? def.Attacks.Length : -1) + " attack(s), "
                + (def.Drops != null ? def.Drops.Length : -1) + " drop(s). Text: "
                + json.text.Substring(0, Mathf.Min(120, json.text.Length)).Replace("\r", " ").Replace("\n", " "));
            foreach (var attackJson in assets.Where(t => t.name.StartsWith("attack.", StringComparison.Ordinal)))
                entry.Attacks.Add(JsonConvert.DeserializeObject<AttackDef>(attackJson.text));

            // ---- VALIDATION: a problem blocks the creature before anything is made ----
            var donified = def.Rig != null && def.Rig.Mode == "DonorSkeleton";
            // DonorSkeleton mode keeps the donor's skeleton and animator, so no visual prefab is
            // loaded from the bundle. The ragdoll prefab is required in both modes.
            var visual = donified ? null : bundle.LoadAllAssets<GameObject>().FirstOrDefault(g => g.name == bundleId + "_Visual");
            var problems = entry.Problems;
            // GetPrefab gives null for an unknown template, which becomes a problem below rather
            // than an exception.
            var donor = scene.GetPrefab(def.Template);
            if (visual == null && !donified) problems.Add("Missing visual prefab ('" + def.ID + "_Visual') in the bundle");
            var ragFiles = bundle.LoadAllAssets<GameObject>().FirstOrDefault(g => g.name == bundleId + "_Ragdoll");
            if (ragFiles == null) problems.Add("Missing ragdoll prefab ('" + def.ID + "_Ragdoll') in the bundle");
            if (donor == null) problems.Add("Missing donor prefab '" + def.Template + "'");
            else
            {
                // The donor must carry what the copy keeps using: Character, MonsterAI, Humanoid
                // (attacks become its default items), ZNetView, and a CapsuleCollider that is
                // resized later.
                if (donor.GetComponent<Character>() == null) problems.Add("Missing Character on the donor");
                if (donor.GetComponent<MonsterAI>() == null) problems.Add("Missing AI: the donor has no MonsterAI");
                if (donor.GetComponent<Humanoid>() == null) problems.Add("Missing Humanoid on the donor (attacks are items)");
                if (donor.GetComponent<ZNetView>() == null) problems.Add("Missing ZNetView on the donor");
                if (donor.GetComponent<CapsuleCollider>() == null) problems.Add("Missing collider on the donor");
            }
            // def.Attacks is used only for its length here; the attack data itself comes from the
            // "attack." text assets. Example: if the creature names three attacks but the bundle
            // holds two attack files, the creature is blocked.
            if (def.Attacks != null && entry.Attacks.Count != def.Attacks.Length)
                problems.Add("the bundle holds " + entry.Attacks.Count + " attack definitions, the creature names " + def.Attacks.Length);
            if (donified)
            {
                // If SkinData.Load returns null for the rig's Skin, the creature is blocked before
                // any object is made.
                if (SkinData.Load(def.Rig.Skin) == null) problems.Add("Missing skin: " + def.Rig.Skin + ".skin is not in the DLL (the model is not fitted to the donor's skeleton)");
                if (def.Animations == null || def.Animations.Source != "Donor")
                    problems.Add("Animations.Source must be Donor for a Rig of Mode DonorSkeleton");
                // Each override value must be a clip in the bundle. The keys are donor clip names,
                // and they are checked in Overridden once the donor's controller is at hand.
                foreach (var map in def.Animations != null && def.Animations.Overrides != null ? def.Animations.Overrides : new Dictionary<string, string>())
                    if (bundle.LoadAsset<AnimationClip>(map.Value) == null)
                        problems.Add("Missing animation: the bundle has no clip '" + map.Value + "' (it replaces the donor's '" + map.Key + "')");
                foreach (var attack in entry.Attacks)
                {
                    // Attacks played with a donor clip are checked after the copy exists, against
                    // the donor's controller.
                    if (attack.Source == "Donor") continue;
                    var clip = bundle.LoadAsset<AnimationClip>(attack.Clip);
                    if (clip == null) problems.Add("Missing attack animation: the bundle has no clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                    else
                    {
                        // Clips of Melee, HeavyMelee, Projectile and AOE attacks need
                        // OnAttackTrigger, and skill clips need TdSkill. The two type lists do not
                        // overlap, so no clip is asked for both events.
                        if (NeedsEvent(attack.Type) && !clip.events.Any(e => e.functionName == "OnAttackTrigger"))
                            problems.Add("Missing animation event: OnAttackTrigger in clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                        if (IsSkill(attack.Type) && !clip.events.Any(e => e.functionName == "TdSkill"))
                            problems.Add("Missing animation event: TdSkill in clip '" + attack.Clip + "' (skill " + attack.Name + ")");
                    }
                    // ClipIn is optional, but when a skill names one, that clip must load from the
                    // bundle.
                    if (IsSkill(attack.Type) && !string.IsNullOrEmpty(attack.ClipIn) && bundle.LoadAsset<AnimationClip>(attack.ClipIn) == null)
                        problems.Add("Missing attack animation: the bundle has no clip '" + attack.ClipIn + "' (skill " + attack.Name + ")");
                }
            }
            else if (entry.Attacks.Any(a => IsSkill(a.Type) && a.Type != "Ram" && a.Type != "Storm" && a.Type != "Shards"))
                problems.Add("Leap, Charge and Combo are played through a donor skeleton's states: they need a Rig of Mode DonorSkeleton (a Ram, a Storm and Shards have a state of their own)");
            // Returns before anything is instantiated, so a creature blocked here leaves no
            // objects behind.
            if (problems.Count > 0) return Blocked(entry);

            // the bundle's own model is built only to be looked through, and destroyed after
            var check = donified ? null : Object.Instantiate(visual);
            if (check != null)
                try
                {
                    // The Animator must sit on the model's root, which is the object
                    // CharacterAnimEvent is added to later and the one the final test looks at.
                    var mark = check.GetComponent<Animator>();
                    if (mark == null) problems.Add("Missing Animator");
                    else if (mark.runtimeAnimatorController == null) problems.Add("Missing Controller");
                    else
                    {
                        // Each attack's Animation must name a trigger parameter, because that
                        // string becomes the item's attack animation. Example: Animation "bite"
                        // needs a Trigger named "bite"; a Bool with that name does not count.
                        var triggers = new HashSet<string>(mark.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
                        var clips = mark.runtimeAnimatorController.animationClips;
                        // A null entry in the controller's clip list means a clip reference that
                        // did not make it into the bundle.
                        if (clips.Any(c => c == null)) problems.Add("Missing animation: the controller refers to a clip that is not in the bundle");
                        foreach (var attack in entry.Attacks)
                        {
                            if (!triggers.Contains(attack.Animation))
                                problems.Add("Missing attack animation: the Animator has no trigger '" + attack.Animation + "' (attack " + attack.Name + ")");
                            // Clips are matched by name among the controller's clips, with the
                            // null ones skipped.
                            var clip = clips.FirstOrDefault(c => c != null && c.name == attack.Clip);
                            if (clip == null) problems.Add("Missing attack animation: no clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                            else
                            {
                                if (NeedsEvent(attack.Type) && !clip.events.Any(e => e.functionName == "OnAttackTrigger"))
                                    problems.Add("Missing animation event: OnAttackTrigger in clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                                if (IsSkill(attack.Type) && !clip.events.Any(e => e.functionName == "TdSkill"))
                                    problems.Add("Missing animation event: TdSkill in clip '" + attack.Clip + "' (skill " + attack.Name + ")");
                            }
                        }
                    }
                    // Inactive children count too (the true argument), both for the skinned mesh
                    // and for the materials.
                    if (check.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0) problems.Add("Missing skinned mesh");
                    foreach (var r in check.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                            if (m == null) problems.Add("Missing material on " + r.name);
                            else if (m.mainTexture == null) problems.Add("Missing texture on " + m.name);
                }
                finally
                {
                    Object.DestroyImmediate(check);
                }
            // Problems found on the instance block the creature before the donor is copied.
            if (problems.Count > 0) return Blocked(entry);

            // ---- THE COPY: the donor, renamed; its Visual leaves and its model comes in ----
            var copy = Object.Instantiate(donor, storage.transform, false);
            copy.name = def.ID;

            // the material the model is given: a fresh one for a donified copy, the donor's
            // own (one with _MainTex) for a model of the bundle; the ragdoll gets the same
            var exemplar = (Material)null;
            DonorRig rig = null;
            if (donified)
            {
                // The texture name falls back to the rig's model name when no Texture is set.
                exemplar = BrotherLook.NewMaterial(string.IsNullOrEmpty(def.Rig.Texture) ? def.Rig.Model : def.Rig.Texture);
                // A null result is reported as a problem just below.
                rig = RigKit.Apply(copy, def.Rig.Skin, exemplar, RigKit.Owned);
                if (rig != null)
                {
                    // MotionScale takes the rig's Scale, the same factor (bigger) that sizes the
                    // capsule, the eye and the speeds below.
                    rig.MotionScale = def.Rig.Scale;
                    rig.GroundLock = true;
                }
                var donifiedMark = copy.GetComponentInChildren<Animator>(true);
                // If any of the three is missing, a problem is added; the copy is destroyed
                // further down, where the problem list is checked.
                if (rig == null || donifiedMark == null || donifiedMark.runtimeAnimatorController == null)
                    problems.Add("The model could not be put on the donor's skeleton (see the log: TestDung rig)");
                else
                {
                    var controller = donifiedMark.runtimeAnimatorController;
                    foreach (var attack in entry.Attacks)
                    {
                        if (attack.Source != "Donor") continue;
                        // A donor-sourced attack needs its clip in the donor's controller, and
                        // that clip needs a Hit or OnAttackTrigger event.
                        var clip = controller.animationClips.FirstOrDefault(c => c.name == attack.Clip);
                        if (clip == null) problems.Add("Missing attack animation: the donor's controller has no clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                        else if (!clip.events.Any(e => e.functionName == "Hit" || e.functionName == "OnAttackTrigger"))
                            problems.Add("Missing animation event: the donor's clip '" + attack.Clip + "' has no Hit / OnAttackTrigger event (attack " + attack.Name + ")");
                    }
                    // Replaces maps a donor clip name to a bundle clip. Pairs that check out are
                    // kept in entry.Clips, keyed by the bundle clip name.
                    var existing = new HashSet<string>(controller.animationClips.Select(c => c.name));
                    foreach (var attack in entry.Attacks)
                        if (attack.Replaces != null)
                            foreach (var map in attack.Replaces)
                            {
                                var sign = bundle.LoadAsset<AnimationClip>(map.Value);
                                if (!existing.Contains(map.Key)) problems.Add("Missing donor clip: '" + map.Key + "' is not in the donor's controller (skill " + attack.Name + ")");
                                else if (sign == null) problems.Add("Missing animation: the bundle has no clip '" + map.Value + "' (skill " + attack.Name + ")");
                                else entry.Clips[map.Value] = sign;
                            }
                    // Swaps in an override controller. Without Overrides an empty map is passed,
                    // which still wraps the donor's controller.
                    donifiedMark.runtimeAnimatorController = Overridden(controller, def.Animations != null && def.Animations.Overrides != null ? def.Animations.Overrides : new Dictionary<string, string>(), bundle, problems, def.ID);
                }
            }
            else
            {
                // Without a donor skeleton, the material template is the first material with
                // _MainTex on the donor's Visual, skipping particle and line renderers. The
                // exemplar == null test stops later renderers once one is found, while the break
                // only leaves the material loop. Example: for renderers [ParticleSystemRenderer,
                // SkinnedMeshRenderer with a body material], the body material is taken.
                var t = copy.transform.Find("Visual");
                if (t != null)
                    foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                        if (!(r is ParticleSystemRenderer) && !(r is LineRenderer) && exemplar == null)
                            foreach (var m in r.sharedMaterials)
                                if (m != null && m.shader != null && m.HasProperty("_MainTex")) { exemplar = m; break; }
                // DestroyImmediate rather than Destroy, so the donor's Visual and its Animator are
                // already gone for the lookups further down, which would otherwise still find them
                // this frame.
                if (t != null) Object.DestroyImmediate(t.gameObject);

                // The bundle's model takes the name Visual and sits at the copy's origin with no
                // rotation.
                var model = Object.Instantiate(visual, copy.transform, false);
                model.name = "Visual";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                // A missing Visual section or a Scale of 0 or less keeps the prefab's own scale.
                if (def.Visual != null && def.Visual.Scale > 0f) model.transform.localScale = Vector3.one * def.Visual.Scale;
                foreach (var sm in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var mats = sm.sharedMaterials;
                    // Each slot gets its own new material from GameMaterial. When no exemplar was
                    // found, the bundle's material is kept.
                    for (var i = 0; i < mats.Length; i++) mats[i] = GameMaterial(exemplar, mats[i]);
                    sm.sharedMaterials = mats;
                }
                // This is required, because the final test blocks a creature whose Animator object
                // lacks CharacterAnimEvent.
                model.AddComponent<CharacterAnimEvent>(); // its Hit and OnAttackTrigger send the creature's attacks out
                // HandFlames is added only when HandVfx lists at least one bone.
                if (def.HandVfx != null && def.HandVfx.Bones != null && def.HandVfx.Bones.Length > 0)
                    model.AddComponent<HandFlames>();
            }

            // whatever the donor was that the creature is not: a pet brings Tameable and
            // Procreation, a humanoid brings VisEquipment
            var removed = new List<string>();
            // Each listed component is destroyed if the donor had one, and its type name is
            // recorded for the log. Donors without them lose nothing.
            foreach (var extra in new System.Type[] { typeof(Procreation), typeof(Tameable), typeof(VisEquipment) })
            {
                var c = copy.GetComponent(extra);
                if (c != null) { Object.DestroyImmediate(c); removed.Add(extra.Name); }
            }

            var step = copy.GetComponent<FootStep>();
            // In DonorSkeleton mode the donor's feet belong to the kept skeleton, so FootStep is
            // left as it is.
            if (step != null && !donified)
            {
                // the donor's feet are the donor's
                step.m_feet = Array.Empty<Transform>();
                step.m_footlessFootsteps = true;
            }

            var donorCapsule = copy.GetComponent<CapsuleCollider>(); // the copied donor's own
            // A copy without its capsule is logged with the component lists of both copy and
            // donor, then destroyed and blocked.
            if (donorCapsule == null)
            {
                Host.Log.LogError("IT dung creatures: " + def.ID + ": no CapsuleCollider on the copy of " + def.Template
                    + ". Copy: " + string.Join(", ", copy.GetComponents<Component>().Select(x => x == null ? "null" : x.GetType().Name).ToArray())
                    + "; donor: " + string.Join(", ", donor.GetComponents<Component>().Select(x => x == null ? "null" : x.GetType().Name).ToArray())
                    + "; colliders in the donor's tree: " + string.Join(", ", donor.GetComponentsInChildren<Collider>(true).Select(x => x.GetType().Name + "@" + x.name).ToArray()));
                problems.Add("Missing collider on the copy of the donor");
                Object.Destroy(copy);
                return Blocked(entry);
            }

            // Colliders are sized in local units, so world sizes are divided by the copy's own Y
            // scale. That scale is floored at 0.01 so a zero scale cannot cause a division by
            // zero.
            var copyScale = Mathf.Max(0.01f, copy.transform.lossyScale.y);
            var bigger = donified ? def.Rig.Scale : 1f;
            // Body is needed for the capsule; without it the copy is destroyed and the creature
            // blocked.
            if (def.Body == null)
            {
                problems.Add("Missing Body in the creature data");
                Object.Destroy(copy);
                return Blocked(entry);
            }
            try
            {
                // Direction 1 is the Y axis, so the capsule stands upright. Example: Height 2,
                // Radius 0.5, bigger 1.5 and copyScale 1.2 give a local height of 2.5, radius
                // 0.625 and center y 1.25. In the world that is 3 m by 0.75 m with the base at the
                // origin.
                donorCapsule.direction = 1;
                donorCapsule.height = def.Body.Height * bigger / copyScale;
                donorCapsule.radius = def.Body.Radius * bigger / copyScale;
                donorCapsule.center = new Vector3(0f, def.Body.Height * bigger / copyScale / 2f, 0f);
            }
            catch (Exception e)
            {
                Host.Log.LogError("IT dung creatures: " + def.ID + ": the capsule of the copy cannot be set ("
                    + e.GetType().Name + "): collider " + donorCapsule.name + " on " + donorCapsule.gameObject.name
                    + ", enabled " + donorCapsule.enabled + ", copy active " + copy.activeInHierarchy + ", own scale " + copyScale + "\n" + e);
                problems.Add("The capsule of the copy of the donor cannot be set");
                Object.Destroy(copy);
                return Blocked(entry);
            }

            // Character is known to be present, because the donor was checked for it.
            var character = copy.GetComponent<Character>();
            character.m_name = Host.T(def.Name);
            character.m_health = def.Stats.Health;
            // Copies without a donor skeleton take WalkSpeed for both m_speed and m_walkSpeed, and
            // RunSpeed from the data. Donified copies keep the donor's speeds, scaled below.
            if (!donified)
            {
                character.m_walkSpeed = character.m_speed = def.Stats.WalkSpeed;
                character.m_runSpeed = def.Stats.RunSpeed;
            }
            else
            {
                // a bigger skeleton takes longer steps: the speeds grow by the scale to the
                // power of the rig's SpeedExponent
                var stride = Mathf.Pow(bigger, def.Rig.SpeedExponent);
                // Example: Scale 1.5 and SpeedExponent 0.5 give a stride of about 1.22, so a donor
                // jog of 5 m/s becomes about 6.1 m/s. An exponent of 0 leaves the speeds
                // unchanged.
                character.m_speed *= stride;
                character.m_walkSpeed *= stride;
                character.m_runSpeed *= stride;
                var copyEye = copy.transform.Find("EyePos");
                // EyePos moves with the body size, in the same local units as the capsule.
                if (copyEye != null) copyEye.localPosition *= bigger / copyScale;
                Host.Log.LogInfo("IT dung creatures: " + def.ID + " is " + def.Rig.Stand.ToString("0.00") + " m (the donor's body "
                    + def.Rig.DonorStand.ToString("0.00") + " m, x" + bigger.ToString("0.00") + "): capsule "
                    + (def.Body.Height * bigger).ToString("0.00") + " x " + (def.Body.Radius * bigger).ToString("0.00")
                    + " m, speeds x" + stride.ToString("0.00") + " (jog " + character.m_speed.ToString("0.0") + ", run " + character.m_runSpeed.ToString("0.0") + " m/s).");
            }
            // Faction parsing is case-sensitive. An unknown name keeps the donor's faction and
            // blocks the creature through problems.
            try { character.m_faction = (Faction)Enum.Parse(typeof(Faction), def.Stats.Faction); }
            catch { problems.Add("Faction '" + def.Stats.Faction + "' is not a faction of the game"); }
            if (def.DamageMods != null)
            {
                // Starts from a fresh DamageModifiers, so each damage type that is not named keeps
                // the struct's default rather than the donor's value.
                var mods = new DamageModifiers();
                foreach (var pair in def.DamageMods)
                {
                    DamageModifier m;
                    // Modifier values ignore case, and key names do too through the lower-casing
                    // below. Example: the pair ("FIRE", "resistant") sets m_fire to Resistant.
                    try { m = (DamageModifier)Enum.Parse(typeof(DamageModifier), pair.Value, true); }
                    catch { problems.Add("DamageMods " + pair.Key + ": '" + pair.Value + "' is not a damage modifier of the game"); continue; }
                    switch (pair.Key.ToLowerInvariant())
                    {
                        case "blunt": mods.m_blunt = m; break;
                        case "slash": mods.m_slash = m; break;
                        case "pierce": mods.m_pierce = m; break;
                        case "chop": mods.m_chop = m; break;
                        case "pickaxe": mods.m_pickaxe = m; break;
                        case "fire": mods.m_fire = m; break;
                        case "frost": mods.m_frost = m; break;
                        case "lightning": mods.m_lightning = m; break;
                        case "poison": mods.m_poison = m; break;
                        case "spirit": mods.m_spirit = m; break;
                        default: problems.Add("DamageMods: '" + pair.Key + "' is not a damage type"); break;
                    }
                }
                character.m_damageModifiers = mods;
            }
            // Boss flags are cleared whatever the donor had; a spawned boss gets its level and
            // power from Spawn.
            character.m_boss = false;
            character.m_bossEvent = "";
            character.m_defeatSetGlobalKey = "";

            // ---- THE RAGDOLL: the donor's ragdoll (or the RagdollTemplate's), emptied of
            //      its bones and parts, carries the bundle's ragdoll model ----
            var rag = (GameObject)null;
            // A null list becomes an empty one, so the ragdoll search and the rebuild below need
            // no null checks.
            var deathEffects = character.m_deathEffects != null && character.m_deathEffects.m_effectPrefabs != null
                ? character.m_deathEffects.m_effectPrefabs : new EffectList.EffectData[0];
            // The donor's ragdoll is the first death effect whose prefab has a Ragdoll component.
            var donorRag = deathEffects.FirstOrDefault(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() != null);
            var replacement = !string.IsNullOrEmpty(def.RagdollTemplate) ? scene.GetPrefab(def.RagdollTemplate) : null;
            var replacementOk = replacement != null && replacement.GetComponent<Ragdoll>() != null;
            // A named RagdollTemplate must resolve to a prefab with Ragdoll. Otherwise the
            // creature is blocked, even if the donor has a ragdoll of its own.
            if (!string.IsNullOrEmpty(def.RagdollTemplate) && !replacementOk)
            {
                problems.Add("Missing ragdoll: RagdollTemplate '" + def.RagdollTemplate + "' is not a ragdoll");
            }
            else if (!replacementOk && donorRag == null)
            {
                problems.Add("Missing ragdoll: the donor has no ragdoll among its death effects and creature.json names no RagdollTemplate");
            }
            else
            {
                // The template wins over the donor's ragdoll when both exist.
                var ragSource = replacementOk ? replacement : donorRag.m_prefab;
                var sourceMark = ragSource.GetComponentInChildren<CharacterJoint>(true);
                // The layer of the first CharacterJoint (or of the root, if there is none) is
                // given to every collider of the new model below, so its parts collide as the
                // source ragdoll's did.
                var layer = sourceMark != null ? sourceMark.gameObject.layer : ragSource.layer;
                rag = Object.Instantiate(ragSource, storage.transform, false);
                rag.name = def.ID + "_ragdoll";
                // ToList takes a snapshot of the children first, because DestroyImmediate detaches
                // each child at once and would otherwise change what is being enumerated.
                foreach (Transform bone in rag.transform.Cast<Transform>().ToList()) Object.DestroyImmediate(bone.gameObject); // the donor's bone rig was wired to the donor's own
                foreach (var extra in rag.GetComponents<Component>().ToList()) // everything but its Transform, ZNetView and Ragdoll goes
                    if (extra != null && !(extra is Transform) && !(extra is ZNetView) && !(extra is Ragdoll)) Object.DestroyImmediate(extra);
                // The bundle's ragdoll prefab, loaded earlier as ragFiles, becomes the model under
                // the emptied ragdoll.
                var model = Object.Instantiate(ragFiles, rag.transform, false);
                model.name = "Visual";
                model.transform.localPosition = Vector3.zero;
                model.transform.localRotation = Quaternion.identity;
                if (def.Visual != null && def.Visual.Scale > 0f) model.transform.localScale = Vector3.one * def.Visual.Scale;
                foreach (var part in model.GetComponentsInChildren<Collider>(true)) part.gameObject.layer = layer;
                foreach (var sm in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var slots = sm.sharedMaterials;
                    for (var i = 0; i < slots.Length; i++) slots[i] = GameMaterial(exemplar, slots[i]);
                    sm.sharedMaterials = slots;
                }
                var ragdoll = rag.GetComponent<Ragdoll>();
                // The ragdoll's main model is the first skinned mesh of the new model, inactive
                // ones included.
                ragdoll.m_mainModel = model.GetComponentInChildren<SkinnedMeshRenderer>(true);

                // the death effects: the donor's ragdoll entry is kept, copied onto our
                // ragdoll; without one of its own, or with Effects.Death, a new entry is added
                var memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
                var keepDonorEntry = donorRag != null && !replacementOk;
                // Non-ragdoll effects are kept. Ragdoll entries are cloned onto our ragdoll when
                // the donor's is kept, and dropped otherwise. Example: donor effects [sound,
                // ragdoll] with no template give [sound, clone pointing at rag]; with a template
                // they give [sound] and then a new rag entry.
                var list = deathEffects
                    .Where(e => e != null && e.m_prefab != null)
                    .Select(e =>
                    {
                        if (e.m_prefab.GetComponent<Ragdoll>() == null) return e;
                        if (!keepDonorEntry) return null;
                        var d = (EffectList.EffectData)memberwiseClone.Invoke(e, null);
                        d.m_prefab = rag;
                        d.m_enabled = true;
                        return d;
                    })
                    .Where(e => e != null)
                    .ToList();
                // Effects.Death replaces the whole list, donor sounds included, and forces a fresh
                // ragdoll entry.
                if (def.Effects != null && def.Effects.Death != null && def.Effects.Death.Length > 0)
                {
                    list = Effects(scene, def.Effects.Death, problems, "Effects.Death").m_effectPrefabs.ToList();
                    keepDonorEntry = false;
                }
                // Every path leaves at least one entry pointing at rag: either a cloned donor
                // entry or this new one.
                if (!keepDonorEntry) list.Add(new EffectList.EffectData { m_prefab = rag, m_enabled = true, m_variant = -1 });
                character.m_deathEffects = new EffectList { m_effectPrefabs = list.ToArray() };
            }

            // ---- THE AI: sight, the aggressive switches, the sounds, the noises ----
            var ai = copy.GetComponent<MonsterAI>();
            // MonsterAI is present because the donor was checked for it. The three ranges come
            // straight from the AI data, and Aggressive only changes settings when true; false
            // leaves the donor's.
            ai.m_viewRange = def.AI.ViewRange;
            ai.m_hearRange = def.AI.HearingRange;
            ai.m_alertRange = def.AI.AlertRange;
            if (def.AI.Aggressive)
            {
                ai.m_fleeIfNotAlerted = false;
                ai.m_enableHuntPlayer = true;
            }
            // Set to false on every copy, so no creature starts asleep whatever the donor's
            // setting.
            ai.m_sleeping = false;
            // Each effect list replaces the donor's only when the data names at least one prefab;
            // otherwise the donor's list is kept.
            if (def.Effects != null)
            {
                if (def.Effects.Hit != null && def.Effects.Hit.Length > 0)
                    character.m_hitEffects = Effects(scene, def.Effects.Hit, problems, "Effects.Hit");
                if (def.Effects.Alerted != null && def.Effects.Alerted.Length > 0)
                    ai.m_alertedEffects = Effects(scene, def.Effects.Alerted, problems, "Effects.Alerted");
                if (def.Effects.Idle != null && def.Effects.Idle.Length > 0)
                    ai.m_idleSound = Effects(scene, def.Effects.Idle, problems, "Effects.Idle");
            }

            // ---- THE DROPS ----
            var drop = copy.GetComponent<CharacterDrop>();
            // Donors without CharacterDrop get one. The drop list is replaced every time, so the
            // donor's drops do not carry over.
            if (drop == null) drop = copy.AddComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
            foreach (var d in def.Drops ?? new CrDrop[0])
            {
                // An unknown item blocks the creature, but the remaining drops are still checked
                // so that every problem is reported.
                var item = ItemPrefab(scene, d.Item);
                if (item == null) { problems.Add("Missing drop item '" + d.Item + "'"); continue; }
                drop.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item, m_chance = d.Chance, m_amountMin = d.Min, m_amountMax = d.Max, m_levelMultiplier = true
                });
            }

            // ---- THE ATTACKS: the definitions, written onto copies of their base items ----
            var humanoid = copy.GetComponent<Humanoid>();
            var attackItems = new List<GameObject>();
            // This is the fallback base item for attacks that name no BaseItem: the donor's first
            // default item, else its first random weapon, else none.
            var donorItem = humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0
                ? humanoid.m_defaultItems[0]
                : humanoid.m_randomWeapon != null && humanoid.m_randomWeapon.Length > 0 ? humanoid.m_randomWeapon[0] : null;
            foreach (var attackDef in entry.Attacks)
            {
                // Skills get no item; CreatureSkills plays them.
                if (IsSkill(attackDef.Type)) continue;
                var item = MakeAttack(scene, storage, def, attackDef, donorItem, problems, bigger);
                if (item != null) attackItems.Add(item);
            }
            // Only attack items that were built become default items. A failed attack has already
            // added a problem, so the creature is blocked in that case.
            humanoid.m_defaultItems = attackItems.ToArray();
            // the donor's own weapons go: a creature attacks with the ones written for it
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // ---- THE FINAL TEST, on the copy and its model ----
            if (copy.GetComponent<Character>() == null) problems.Add("Missing Character");
            // These repeat the donor checks on the finished copy, and add Rigidbody and EyePos,
            // which the donor was not checked for.
            if (copy.GetComponent<MonsterAI>() == null) problems.Add("Missing AI");
            if (copy.GetComponent<ZNetView>() == null) problems.Add("Missing ZNetView");
            if (copy.GetComponent<Rigidbody>() == null) problems.Add("Missing Rigidbody");
            if (copy.GetComponent<CapsuleCollider>() == null) problems.Add("Missing collider");
            if (copy.transform.Find("EyePos") == null) problems.Add("Missing EyePos");
            // In DonorSkeleton mode the Animator is the donor's, so CharacterAnimEvent must
            // already be on it; in the other mode it was added to the model root above.
            var animator = copy.GetComponentInChildren<Animator>(true);
            if (animator == null || animator.runtimeAnimatorController == null) problems.Add("Missing Animator or Controller");
            else if (animator.GetComponent<CharacterAnimEvent>() == null) problems.Add("Missing CharacterAnimEvent");

            if (problems.Count > 0)
            {
                // The copy was never added to the scene tables, so destroying it is enough.
                Object.Destroy(copy);
                if (rag != null) Object.Destroy(rag);
                // MakeAttack registered each attack item as it was made, so each one is taken out
                // of ItemPrefabs, m_prefabs and m_namedPrefabs before being destroyed.
                foreach (var i in attackItems)
                {
                    ItemPrefabs.Remove(i);
                    scene.m_prefabs.Remove(i);
                    ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene)).Remove(i.name.GetStableHashCode());
                    Object.Destroy(i);
                }
                return Blocked(entry);
            }

            // ---- THE SKILLS ----
            // a Leap, Charge or Combo needs the skeleton's states driven from outside: a
            // script of its own on the copy, a SkillEvents where an animation event is read
            if (entry.Attacks.Any(a => IsSkill(a.Type)))
            {
                // CreatureSkills goes on the root. SkillEvents goes on the Animator's object,
                // which is where animation events are delivered.
                copy.AddComponent<CreatureSkills>();
                var mark = copy.GetComponentInChildren<Animator>(true);
                if (mark != null) mark.gameObject.AddComponent<SkillEvents>();
            }

            // the copy is found under its ID, which is the one the drops and the spawning know it by
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // The key is the stable hash of def.ID, the same kind of key MakeAttack uses for item
            // names.
            named[def.ID.GetStableHashCode()] = copy;
            if (!scene.m_prefabs.Contains(copy)) scene.m_prefabs.Add(copy);
            // the ragdoll: nothing in the game spawns it by itself, but it must be
            // instantiable by its name
            named[rag.name.GetStableHashCode()] = rag;
            // rag is not null here: every path that leaves it null adds a problem, and the method
            // has already returned in that case.
            if (!scene.m_prefabs.Contains(rag)) scene.m_prefabs.Add(rag);
            // Setting Prefab last marks the entry as built; RegisterAll counts it and Spawn
            // accepts it.
            entry.Prefab = copy;
            Host.Log.LogInfo("IT dung creatures: " + def.ID + " donor " + def.Template
                + ": kept " + string.Join(", ", copy.GetComponents<Component>().Select(x => x.GetType().Name).Where(x => x != "Transform").ToArray())
                + "; Visual replaced by ours; removed " + (removed.Count > 0 ? string.Join(", ", removed.ToArray()) : "nothing else") + ".");
            Host.Log.LogInfo("IT dung creatures: " + def.ID + " registered from " + source + ": donor "
                + def.Template + ", " + entry.Attacks.Count + " attack(s): "
                + string.Join(", ", entry.Attacks.Select(a => a.Name + " (" + a.Type + ")").ToArray()) + ".");
            return entry;
        }

        /// <summary>
        /// Wraps the donor's controller in an AnimatorOverrideController that swaps clips by name.
        /// Each map key is a donor clip name and each value a bundle clip. GetOverrides lists every
        /// original clip, and a pair is swapped only when its key is in the map and the bundle clip
        /// loads; all other pairs keep their current override. Keys that matched nothing become
        /// problems listing the donor's clip names. Example: {"attack1": "bite"} swaps attack1 for
        /// bite, whereas a key "Attack1" matches nothing and is reported.
        /// </summary>
        private static RuntimeAnimatorController Overridden(RuntimeAnimatorController donorController,
            Dictionary<string, string> map, AssetBundle bundle, List<string> problems, string id)
        {
            var overrides = new AnimatorOverrideController(donorController) { name = "IT dung " + id };
            var baseOverrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            overrides.GetOverrides(baseOverrides);
            var all = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            var swapped = new HashSet<string>();
            // Every original pair goes into all, whether swapped or not, before the single
            // ApplyOverrides call.
            foreach (var pair in baseOverrides)
            {
                var key = pair.Key == null ? null : pair.Key.name;
                if (key != null && map.TryGetValue(key, out var wanted))
                {
                    var clip = bundle.LoadAsset<AnimationClip>(wanted);
                    if (clip != null) { all.Add(new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip)); swapped.Add(key); continue; }
                }
                all.Add(pair);
            }
            overrides.ApplyOverrides(all);
            foreach (var wanted in map.Keys)
                if (!swapped.Contains(wanted))
                    problems.Add("Missing donor clip: '" + wanted + "' is not in the donor's controller. Its clips: "
                        + string.Join(", ", baseOverrides.Select(x => x.Key != null ? x.Key.name : "-").Distinct().ToArray()));
            return overrides;
        }

        /// <summary>
        /// Logs each problem, then a final line naming the ID (or the source label when no data was
        /// read). It returns the same entry with Prefab still null, so RegisterAll stores it and
        /// counts it as blocked.
        /// </summary>
        private static CreatureEntry Blocked(CreatureEntry entry)
        {
            foreach (var problem in entry.Problems)
                Host.Log.LogError("IT dung creature " + (entry.Def != null ? entry.Def.ID : entry.Source) + ": CRITICAL: " + problem);
            Host.Log.LogError("IT dung creature " + (entry.Def != null ? entry.Def.ID : entry.Source) + " is NOT registered.");
            return entry;
        }

        /// <summary>
        /// Looks the item up in this order: ObjectDB by name, then a scan of ObjectDB's item list
        /// comparing names exactly, then any scene prefab of that name. With no ObjectDB, only the
        /// scene is searched.
        /// </summary>
        private static GameObject ItemPrefab(ZNetScene scene, string name)
        {
            var ob = ObjectDB.instance;
            var item = ob != null ? ob.GetItemPrefab(name) : null;
            if (item == null && ob != null && ob.m_items != null) item = ob.m_items.FirstOrDefault(i => i != null && i.name == name);
            return item != null ? item : scene.GetPrefab(name);
        }

        private static bool IsSkill(string type)
        {
            // the types played by CreatureSkills instead of as an attack item
            return type == "Leap" || type == "Charge" || type == "Combo" || type == "Ram" || type == "Storm" || type == "Shards";
        }

        /// <summary>
        /// Shares no type with IsSkill, so the two event checks never apply to the same attack.
        /// </summary>
        private static bool NeedsEvent(string type)
        {
            // the attack types whose clip must fire OnAttackTrigger
            return type == "Melee" || type == "HeavyMelee" || type == "Projectile" || type == "AOE";
        }

        /// <summary>
        /// The game's material for the creature's model: a copy of the template, its extra
        /// texture slots and their keywords emptied, colored white, with the creature's own
        /// texture as its main one.
        /// </summary>
        private static Material GameMaterial(Material template, Material ours)
        {
            // With no template, the bundle's material is used as it is. Otherwise each call
            // creates a new Material, even when called again for the same source material.
            if (template == null) return ours;
            var mat = new Material(template) { name = "IT dung " + (ours != null ? ours.name : "creature") };
            // Each listed slot is cleared only when the shader has it, so the template's own
            // normal, metallic, emission and body-part maps are not drawn over the creature's
            // texture.
            foreach (var slot in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_SkinBumpMap", "_ChestTex", "_LegsTex", "_ChestBumpMap", "_LegsBumpMap", "_ChestMetal", "_LegsMetal" })
                if (mat.HasProperty(slot)) mat.SetTexture(slot, null);
            // the keywords of the emptied slots go too
            foreach (var keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
                mat.DisableKeyword(keyword);
            // White, so that _Color does not tint the texture.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            // When ours has no texture, the template's main texture stays.
            if (ours != null && ours.mainTexture != null) mat.mainTexture = ours.mainTexture;
            return mat;
        }

        /// <summary>
        /// Builds an EffectList from prefab names in their given order, treating null names as an
        /// empty array. Each unknown name adds a problem tagged with what and is left out, so the
        /// list can be shorter than names or empty.
        /// </summary>
        private static EffectList Effects(ZNetScene scene, string[] names, List<string> problems, string what)
        {
            var list = new List<EffectList.EffectData>();
            foreach (var name in names ?? new string[0])
            {
                var effect = scene.GetPrefab(name);
                if (effect == null) { problems.Add("Missing effect prefab '" + name + "' (" + what + ")"); continue; }
                list.Add(new EffectList.EffectData { m_prefab = effect, m_enabled = true, m_variant = -1 });
            }
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        /// <summary>
        /// One attack = one new item: the base item (or the donor's attack item), its shared
        /// data rewritten: name, damage type, damage, attack animation, reach, stamina, angle,
        /// sound, effects, push, status, cooldown.
        /// </summary>
        private static GameObject MakeAttack(ZNetScene scene, GameObject storage, CreatureDef def, AttackDef a,
            GameObject donorItem, List<string> problems, float size = 1f)
        {
            // BaseItem names the item to copy; when it is empty, the donor's item is used.
            var baseItem = !string.IsNullOrEmpty(a.BaseItem) ? ItemPrefab(scene, a.BaseItem) : donorItem;
            // When ItemPrefab cannot find the name, the donor's item still serves if its name
            // matches.
            if (baseItem == null && donorItem != null && donorItem.name == a.BaseItem) baseItem = donorItem;
            // The base must have an ItemDrop. The message tells whether ObjectDB exists and how
            // many items it holds (-1 for a null list).
            if (baseItem == null || baseItem.GetComponent<ItemDrop>() == null)
            {
                var db = ObjectDB.instance;
                problems.Add("Missing base item for attack " + a.Name + " ('" + a.BaseItem + "'); ObjectDB "
                    + (db == null ? "not there yet" : (db.m_items != null ? db.m_items.Count : -1) + " items")
                    + ", the donor's first attack item: " + (donorItem != null ? donorItem.name : "none"));
                return null;
            }

            // The new item is named "<ID>_<attack name>", the name it is registered under below.
            var item = Object.Instantiate(baseItem, storage.transform, false);
            item.name = def.ID + "_" + a.Name;
            var drop = item.GetComponent<ItemDrop>();
            var baseDrop = baseItem.GetComponent<ItemDrop>();
            // The ItemData is cloned, then its SharedData is copied shallowly with
            // MemberwiseClone. Rewriting the shared fields, and m_attack (cloned again below),
            // therefore leaves the base item's data untouched.
            drop.m_itemData = baseDrop.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(baseDrop.m_itemData.m_shared, null);
            shared.m_name = a.Name;
            // Only one damage type is set and the rest stay zero. An unknown type adds a problem
            // and leaves every type at zero.
            var damages = new HitData.DamageTypes();
            switch (a.DamageType)
            {
                case "Slash": damages.m_slash = a.Damage; break;
                case "Pierce": damages.m_pierce = a.Damage; break;
                case "Blunt": damages.m_blunt = a.Damage; break;
                case "Chop": damages.m_chop = a.Damage; break;
                case "Pickaxe": damages.m_pickaxe = a.Damage; break;
                case "Fire": damages.m_fire = a.Damage; break;
                case "Frost": damages.m_frost = a.Damage; break;
                case "Lightning": damages.m_lightning = a.Damage; break;
                case "Poison": damages.m_poison = a.Damage; break;
                case "Spirit": damages.m_spirit = a.Damage; break;
                default: problems.Add("attack " + a.Name + ": unknown DamageType '" + a.DamageType + "'"); break;
            }
            shared.m_damages = damages;
            // Per-level damage inherited from the base item is cleared.
            shared.m_damagesPerLevel = default;
            shared.m_attackStatusEffect = null;
            shared.m_attackStatusEffectChance = 1f;
            // A StatusChance of 0 or below is read as 1.
            if (!string.IsNullOrEmpty(a.Status))
            {
                // ObjectDB.GetStatusEffect matches by StableHashCode: .Name would match nothing
                var status = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(a.Status.GetStableHashCode()) : null;
                if (status == null) problems.Add("Missing status effect '" + a.Status + "' (attack " + a.Name + ")");
                else { shared.m_attackStatusEffect = status; shared.m_attackStatusEffectChance = a.StatusChance > 0f ? a.StatusChance : 1f; }
            }
            var attack = shared.m_attack.Clone();
            attack.m_attackAnimation = a.Animation;
            // Range and height scale with size (the rig's scale factor), but the angle does not.
            // Example: Range 2 at size 1.5 gives 3.
            attack.m_attackRange = a.Range * size;
            attack.m_attackAngle = a.AttackAngle;
            attack.m_attackHeight = a.AttackHeight * size;
            attack.m_attackHeightChar1 = 0f;
            attack.m_attackHeightChar2 = 0f;
            attack.m_attackStamina = a.Stamina;
            attack.m_attackEitr = a.Eitr;
            attack.m_staggerMultiplier = a.Stagger;
            // The ray width is at least 0.3 before scaling: a base of 0.2 at size 1.5 gives 0.45.
            attack.m_attackRayWidth = Mathf.Max(attack.m_attackRayWidth, 0.3f) * size;
            attack.m_attackRandomAnimations = 0;
            attack.m_attackChainLevels = 0;
            switch (a.Type)
            {
                case "Melee": attack.m_attackType = Attack.AttackType.Horizontal; break;
                // HeavyMelee raises the force to at least 2 before Push multiplies it below.
                // Example: base force 1 with Push 1.5 gives 3.
                case "HeavyMelee": attack.m_attackType = Attack.AttackType.Vertical; attack.m_forceMultiplier = Mathf.Max(attack.m_forceMultiplier, 2f); break;
                case "Projectile":
                case "AOE":
                {
                    // The projectile name goes through Host.Id, like creature IDs, before the
                    // scene lookup.
                    var cast = scene.GetPrefab(Host.Id(a.Projectile));
                    if (cast == null)
                    {
                        problems.Add("Missing projectile/AOE prefab '" + a.Projectile + "' (attack " + a.Name + ")");
                        break;
                    }
                    if (a.Type == "Projectile")
                    {
                        attack.m_attackType = Attack.AttackType.Projectile;
                        attack.m_attackProjectile = cast;
                    }
                    else // AOE: spawned by an animation event
                    {
                        attack.m_attackType = Attack.AttackType.Area;
                        attack.m_spawnOnTrigger = cast;
                    }
                    break;
                }
                // Any other type adds a problem; skills never get here, because Build skips them.
                default: problems.Add("attack " + a.Name + ": type '" + a.Type + "' has no implementation yet"); break;
            }
            // Push multiplies the force for every type, after the HeavyMelee floor.
            attack.m_forceMultiplier *= a.Push;
            shared.m_attack = attack;
            shared.m_aiAttackInterval = a.Cooldown;
            // An AIRange of 0 or less falls back to 90% of Range, and both are scaled by size.
            // Example: Range 2 at size 1.5 with no AIRange gives an AI range of 2.7 against an
            // attack range of 3.
            shared.m_aiAttackRange = (a.AIRange > 0f ? a.AIRange : a.Range * 0.9f) * size;
            shared.m_aiAttackRangeMin = 0f;
            if (a.Effects != null && a.Effects.Length > 0)
                shared.m_triggerEffect = Effects(scene, a.Effects, problems, "Effects of " + a.Name);
            if (a.HitEffects != null && a.HitEffects.Length > 0)
                shared.m_hitEffect = Effects(scene, a.HitEffects, problems, "HitEffects of " + a.Name);
            if (!string.IsNullOrEmpty(a.Sound))
                shared.m_startEffect = Effects(scene, new[] { a.Sound }, problems, "Sound of " + a.Name);
            drop.m_itemData.m_shared = shared;
            // The item is its own drop prefab.
            drop.m_itemData.m_dropPrefab = item;
            ((Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene))[item.name.GetStableHashCode()] = item;
            // The item is registered in the scene tables and ItemPrefabs as soon as it is made,
            // before Build's final test; Build removes it again if it blocks.
            if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
            ItemPrefabs.Add(item);
            return item;
        }

        /// <summary>
        /// Spawns a registered creature 16 m ahead of the player, set on the ground; the
        /// returned text tells what happened.
        /// </summary>
        internal static string SpawnAhead(Player player, string id, int level, bool boss)
        {
            // Returns a message in every case instead of throwing: no world, an unknown ID, or a
            // blocked creature with its problems listed.
            if (player == null || ZNetScene.instance == null) return "Enter a world first.";
            if (!Registered.TryGetValue(id, out var entry)) return id + " is not a creature of the pipeline.";
            if (entry.Prefab == null) return id + " is blocked: " + string.Join("; ", entry.Problems.ToArray());
            var at = player.transform.position + player.transform.forward * 16f;
            // The ray starts 20 m above the point and reaches 60 m down, hitting the Default,
            // static_solid, terrain and piece layers; the creature stands 0.2 m above the hit. On
            // a miss it keeps the height of the point ahead of the player.
            if (Physics.Raycast(at + Vector3.up * 20f, Vector3.down, out var hit, 60f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"))) at.y = hit.point.y + 0.2f;
            // Faces back toward the player, with the level raised to at least 1.
            Spawn(id, at, Quaternion.LookRotation(-player.transform.forward), Mathf.Max(1, level), boss);
            // The text clamps a boss's level to 1..4, as Spawn does.
            return Host.T(entry.Def.Name) + (boss ? " (a boss of run level " + Mathf.Clamp(level, 1, 4) + ")" : " (level " + Mathf.Max(1, level) + ")") + " is 16 m ahead.";
        }

        /// <summary>
        /// A creature in the world: a boss gets the stars and the power of its run level
        /// (1 to 4, Difficulty), any other creature its level.
        /// </summary>
        internal static Character Spawn(string id, Vector3 at, Quaternion rotation, int level = 1, bool boss = false)
        {
            // Returns null for an unknown or blocked ID, or when there is no scene.
            if (!Registered.TryGetValue(id, out var entry) || entry.Prefab == null || ZNetScene.instance == null) return null;
            var instance = Object.Instantiate(entry.Prefab, at, rotation);
            var character = instance.GetComponent<Character>();
            if (character != null && boss)
            {
                // The run level is clamped to 1..4. SetLevel gets stars + 1 because level 1 shows
                // no stars, so 2 stars means level 3. Empower runs with BossPower for the run even
                // when stars is 0.
                var run = Mathf.Clamp(level, 1, 4);
                var stars = Difficulty.BossStars(run);
                if (stars > 0) character.SetLevel(stars + 1);
                Difficulty.Empower(character, Difficulty.BossPower(run));
            }
            else if (character != null && level > 1) character.SetLevel(level);
            return character;
        }
    }
}
