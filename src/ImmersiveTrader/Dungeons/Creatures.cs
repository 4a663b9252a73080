/*
 * Loads creature asset bundles, from loose cr_*.bundle files or from resources embedded in the
 * assembly, and turns each one into a networked creature prefab copied from a donor prefab already
 * in the game's scene. RegisterAll first tears down whatever an earlier run registered, then walks
 * Sources, loads each bundle and hands it to Build. Build checks the JSON definition, the bundle's
 * models and clips and the donor, both before and after copying it. It then either lists the copy,
 * its ragdoll and one item per attack in the scene's prefab tables, or returns the entry blocked
 * with its problems. Registered, ItemPrefabs, bundles and owned are static state kept between
 * runs, so RegisterAll must have run before Spawn or SpawnAhead can find a creature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    internal static class Creatures
    {
        /// <summary>
        /// Manifest names of embedded creature bundles start with this. Sources strips the part
        /// before "cr_" and the ".bundle" ending to get a name that can be compared with loose file
        /// names.
        /// </summary>
        private const string EmbeddedPrefix = "ImmersiveTrader.Dungeons.assets.cr_";

        /// <summary>
        /// Keyed by the creature's final ID, or by the source label when no definition was read. It
        /// holds blocked entries too, whose Prefab stays null, so SpawnAhead can still report why a
        /// creature was refused.
        /// </summary>
        internal static readonly Dictionary<string, CreatureEntry> Registered = new Dictionary<string, CreatureEntry>();
        /// <summary>
        /// Every attack item MakeAttack has cloned and listed in the scene. RegisterAll destroys
        /// and unlists these on the next run, and Build removes its own items here when it blocks a
        /// creature.
        /// </summary>
        internal static readonly List<GameObject> ItemPrefabs = new List<GameObject>();
        /// <summary>
        /// Bundles loaded by the last RegisterAll, keyed by the source label (name plus " (loose
        /// file)" or " (in the DLL)").
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// Only the bundles this class loaded itself. A bundle that was already loaded and handed
        /// back by AlreadyLoaded is never put here, so RegisterAll never unloads it.
        /// </summary>
        private static readonly HashSet<AssetBundle> owned = new HashSet<AssetBundle>();
        /// <summary>
        /// Cache for Load, keyed by bundle name. A failed load stores null, and the null check on
        /// lookup makes the next call try again.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> embedded = new Dictionary<string, AssetBundle>();

        internal static string ExternalDir => Host.CreaturesWhere;

        /// <summary>
        /// Searches every loaded bundle for one whose name matches, ignoring case. Loaders return
        /// this match instead of loading the same bundle a second time, which Unity refuses to do.
        /// </summary>
        private static AssetBundle AlreadyLoaded(string name)
        {
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                if (b != null && string.Equals(b.name, name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        /// <summary>
        /// Returns a named embedded bundle, loading it at most once. The name is the resource name
        /// without the "ImmersiveTrader.Dungeons.assets." prefix and the ".bundle" ending. It
        /// returns null without caching when no such resource exists.
        /// </summary>
        internal static AssetBundle Load(string name)
        {
            if (embedded.TryGetValue(name, out var b) && b != null) return b;
            using (var s = typeof(Creatures).Assembly.GetManifestResourceStream("ImmersiveTrader.Dungeons.assets." + name + ".bundle"))
            {
                if (s == null) return null;
                // LoadFromMemory takes a byte array, so the resource stream is first copied whole
                // into memory.
                var ms = new MemoryStream(); s.CopyTo(ms);
                b = AlreadyLoaded(name) ?? AssetBundle.LoadFromMemory(ms.ToArray());
            }
            embedded[name] = b;
            return b;
        }

        /// <summary>
        /// Every creature bundle: a loose cr_*.bundle in the external folder wins over the one
        /// of the same name embedded in the DLL.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Func<AssetBundle>>> Sources()
        {
            // Names of loose files already yielded. An embedded bundle whose stripped name is in
            // this set is skipped, and the comparison is case-sensitive.
            var loose = new HashSet<string>();
            var dir = ExternalDir;
            // A missing or null folder simply yields no loose bundles, and only the embedded ones
            // are offered.
            if (dir != null && Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, "cr_*.bundle"))
                {
                    // For example, "cr_wolf.bundle" gives the name "cr_wolf". The same name is
                    // later compared with the names of embedded resources.
                    string path = f; string name = System.IO.Path.GetFileNameWithoutExtension(path);
                    loose.Add(name);
                    // The bundle is not loaded here: the Func is called later by RegisterAll,
                    // which snapshots the loaded bundles just before calling it.
                    yield return new KeyValuePair<string, Func<AssetBundle>>(name + " (loose file)", () => AssetBundle.LoadFromFile(path));
                }
            var asm = typeof(Creatures).Assembly;
            foreach (var r in asm.GetManifestResourceNames())
                if (r.StartsWith(EmbeddedPrefix, StringComparison.Ordinal) && r.EndsWith(".bundle", StringComparison.Ordinal))
                {
                    // For example, the resource "ImmersiveTrader.Dungeons.assets.cr_wolf.bundle"
                    // becomes "cr_wolf", keeping the cr_ prefix so it matches the loose file
                    // naming.
                    string name = r.Substring("ImmersiveTrader.Dungeons.assets.".Length, r.Length - "ImmersiveTrader.Dungeons.assets.".Length - ".bundle".Length);
                    if (loose.Contains(name)) continue;
                    string res = r;
                    yield return new KeyValuePair<string, Func<AssetBundle>>(name + " (in the DLL)", () =>
                    {
                        // Like Load but without its cache: the resource is read into memory again
                        // and any bundle already loaded under the same name is reused.
                        using (var s = asm.GetManifestResourceStream(res))
                        {
                            var ms = new MemoryStream(); s.CopyTo(ms);
                            return AlreadyLoaded(name) ?? AssetBundle.LoadFromMemory(ms.ToArray());
                        }
                    });
                }
        }

        /// <summary>
        /// Rebuilds every creature from scratch and can be called again in the same session. Old
        /// prefabs, ragdolls and attack items are destroyed and unlisted, owned bundles are
        /// unloaded, then each source is loaded and built in turn. A failure in one source is
        /// logged and skipped, and the remaining sources still run.
        /// </summary>
        internal static void RegisterAll(ZNetScene scene, GameObject storage)
        {
            // Start clean: an item or a creature removed or renamed between two builds cannot haunt the game.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // Ragdolls are found through the named map under the creature name plus "_ragdoll",
            // the name Build gives them. That is why they are unlisted here even though they are
            // not kept in Registered.
            foreach (var e in Registered.Values)
                if (e.Prefab != null)
                {
                    if (named.TryGetValue((e.Prefab.name + "_ragdoll").GetStableHashCode(), out var rag) && rag != null) { Unlist(scene, rag); UnityEngine.Object.Destroy(rag); }
                    Unlist(scene, e.Prefab); UnityEngine.Object.Destroy(e.Prefab);
                }
            // Destroy on a prefab removed earlier returns a null-compared object, so such stale
            // entries are skipped.
            foreach (var i in ItemPrefabs) if (i != null) { Unlist(scene, i); UnityEngine.Object.Destroy(i); }
            Registered.Clear();
            ItemPrefabs.Clear();
            // Release the bundles loaded here, not those the game already had.
            foreach (var b in bundles.Values) if (b != null && owned.Contains(b)) b.Unload(false);
            owned.Clear();
            bundles.Clear();
            int registered = 0;
            foreach (var source in Sources())
            {
                CreatureEntry entry = new CreatureEntry { Source = source.Key };
                try
                {
                    // Snapshot of the bundles loaded before this source is loaded. If the loader
                    // returns one of them (through AlreadyLoaded), that bundle belongs to someone
                    // else and is not marked as owned.
                    var already = new HashSet<AssetBundle>(AssetBundle.GetAllLoadedAssetBundles());
                    var b = source.Value();
                    if (b != null && !already.Contains(b)) owned.Add(b);
                    // A bundle that failed to load produces no entry at all, not even a blocked
                    // one.
                    if (b == null) { Host.Log.LogError("IT dung creatures: " + source.Key + " did not load."); continue; }
                    bundles[source.Key] = b;
                    // Build returns null only when the bundle holds no "creature" text asset, and
                    // such a source is skipped without an entry.
                    entry = Build(scene, storage, b, source.Key);
                }
                catch (Exception ex) { Host.Log.LogError("IT dung creatures: " + source.Key + ": " + ex); continue; }
                if (entry == null) continue;
                // Two sources that produce the same ID overwrite each other, and the later one in
                // Sources order stays. Loose files come first, so an embedded bundle with a
                // clashing ID wins.
                Registered[entry.Def != null ? entry.Def.ID : source.Key] = entry;
                if (entry.Prefab != null) registered++;
            }
            // Runs once, after every source has been tried.
            Items.AddCog(ObjectDB.instance);
            // The summary counts entries with a prefab as registered and those without one as
            // blocked. Def is always set on the registered ones, because Build sets it before any
            // prefab exists.
            Host.Log.LogInfo("IT dung creatures: " + registered + " registered (" + string.Join(", ", Registered.Values.Where(x => x.Prefab != null).Select(x => x.Def.ID).ToArray()) + "), " + Registered.Values.Count(x => x.Prefab == null) + " blocked by the validator.");
        }

        /// <summary>
        /// Turns one bundle into a creature prefab in stages. First the JSON and the bundle
        /// contents are checked. Then, for unrigged creatures, a throwaway copy of the model is
        /// checked, and only after that is the donor copied and reshaped. Any stage that collects a
        /// problem returns the entry through Blocked, with Prefab left null, after destroying what
        /// it had built.
        /// </summary>
        private static CreatureEntry Build(ZNetScene scene, GameObject storage, AssetBundle bundle, string source)
        {
            CreatureEntry entry = new CreatureEntry { Source = source };
            // The bundle carries its data as text assets: "creature" holds the CreatureDef, and
            // each "attack.*" asset holds one AttackDef.
            TextAsset json = null; var texts = bundle.LoadAllAssets<TextAsset>();
            json = texts.FirstOrDefault(t => t.name == "creature");
            if (json == null) { Host.Log.LogError("IT dung creatures: " + source + " has no creature data."); return null; }
            // bundleId keeps the ID exactly as written in the JSON, because the prefabs inside the
            // bundle are named after it. def.ID is replaced by whatever Host.Id returns, and that
            // value becomes the prefab name and the Registered key.
            CreatureDef def = JsonConvert.DeserializeObject<CreatureDef>(json.text); string bundleId = def.ID;
            def.ID = Host.Id(def.ID); entry.Def = def;
            var problems = entry.Problems;
            Host.Log.LogInfo("IT dung creatures: " + source + " data read: " + def.ID + ", Body " + (def.Body != null ? def.Body.Height + " x " + def.Body.Radius : "NULL") + ", Stats " + (def.Stats != null ? "HP " + def.Stats.Health : "NULL") + ", AI " + (def.AI != null ? "view " + def.AI.ViewRange : "NULL") + ", Visual " + (def.Visual != null ? "scale " + def.Visual.Scale : "NULL") + ", " + (def.Attacks != null ? def.Attacks.Length : -1) + " attack(s), " + (def.Drops != null ? def.Drops.Length : -1) + " drop(s). Text: " + json.text.Substring(0, Mathf.Min(120, json.text.Length)).Replace("\r", " ").Replace("\n", " "));
            // Attack definitions are read in the order the bundle lists them. The count is
            // compared with def.Attacks further down, but their names are not.
            foreach (var text in texts.Where(t => t.name.StartsWith("attack.", StringComparison.Ordinal)))
                entry.Attacks.Add(JsonConvert.DeserializeObject<AttackDef>(text.text));

            // Rig: a Mode of DonorSkeleton puts the model on the donor's own skeleton and animations;
            // everything is judged before anything is built, like for the other pieces.
            bool rigged = def.Rig != null && def.Rig.Mode == "DonorSkeleton";
            // A rigged creature keeps the donor's own body, so it needs no "_Visual" prefab. Every
            // creature needs the "_Ragdoll" prefab.
            GameObject visualPrefab = rigged ? null : bundle.LoadAllAssets<GameObject>().FirstOrDefault(g => g.name == bundleId + "_Visual");
            if (visualPrefab == null && !rigged) problems.Add("Missing visual prefab ('" + def.ID + "_Visual') in the bundle");
            var ragdollPrefab = bundle.LoadAllAssets<GameObject>().FirstOrDefault(g => g.name == bundleId + "_Ragdoll");
            if (ragdollPrefab == null) problems.Add("Missing ragdoll prefab ('" + def.ID + "_Ragdoll') in the bundle");
            // def.Template is looked up in the scene's prefabs. The donor supplies the body, AI,
            // network view and collider, so each component the later code writes to is checked
            // here, before anything is copied.
            GameObject donor = scene.GetPrefab(def.Template);
            if (donor == null) problems.Add("Missing donor prefab '" + def.Template + "'");
            else
            {
                if (donor.GetComponent<Character>() == null) problems.Add("Missing Character on the donor");
                if (donor.GetComponent<MonsterAI>() == null) problems.Add("Missing AI: the donor has no MonsterAI");
                if (donor.GetComponent<Humanoid>() == null) problems.Add("Missing Humanoid on the donor (attacks are items)");
                if (donor.GetComponent<ZNetView>() == null) problems.Add("Missing ZNetView on the donor");
                if (donor.GetComponent<CapsuleCollider>() == null) problems.Add("Missing collider on the donor");
            }
            // For example, a definition naming three attacks in a bundle holding two attack.*
            // assets is refused here.
            if (def.Attacks != null && entry.Attacks.Count != def.Attacks.Length) problems.Add("the bundle holds " + entry.Attacks.Count + " attack definitions, the creature names " + def.Attacks.Length);
            // Rigged checks: the skin resource, the Donor animation source, every override clip,
            // and each attack clip that is not the donor's own, with the event that its attack
            // type fires.
            if (rigged)
            {
                // The whole look must hold together before the donor's body is touched at all.
                if (SkinData.Load(def.Rig.Skin) == null) problems.Add("Missing skin: " + def.Rig.Skin + ".skin is not in the DLL (the model is not fitted to the donor's skeleton)");
                if (def.Animations == null || def.Animations.Source != "Donor")
                    problems.Add("Animations.Source must be Donor for a Rig of Mode DonorSkeleton");
                foreach (var ov in def.Animations != null && def.Animations.Overrides != null ? def.Animations.Overrides : new Dictionary<string, string>())
                    if (bundle.LoadAsset<AnimationClip>(ov.Value) == null)
                        problems.Add("Missing animation: the bundle has no clip '" + ov.Value + "' (it replaces the donor's '" + ov.Key + "')");
                foreach (var a in entry.Attacks)
                {
                    // Donor-sourced attack clips live in the donor's controller, which exists only
                    // after RigKit.Apply, so they are checked further down.
                    if (a.Source == "Donor") continue; // the donor's own, checked once the body is there
                    var clip = bundle.LoadAsset<AnimationClip>(a.Clip);
                    if (clip == null) problems.Add("Missing attack animation: the bundle has no clip '" + a.Clip + "' (attack " + a.Name + ")");
                    else if (NeedsEvent(a.Type) && !clip.events.Any(e => e.functionName == "OnAttackTrigger")) problems.Add("Missing animation event: OnAttackTrigger in clip '" + a.Clip + "' (attack " + a.Name + ")");
                    else if (IsSkill(a.Type) && !clip.events.Any(e => e.functionName == "TdSkill")) problems.Add("Missing animation event: TdSkill in clip '" + a.Clip + "' (skill " + a.Name + ")");
                    // ClipIn is optional: it is checked only when a skill names one.
                    if (IsSkill(a.Type) && !string.IsNullOrEmpty(a.ClipIn) && bundle.LoadAsset<AnimationClip>(a.ClipIn) == null)
                        problems.Add("Missing attack animation: the bundle has no clip '" + a.ClipIn + "' (skill " + a.Name + ")");
                }
            }
            // Leap, Charge and Combo are listed by IsSkill and need the donor's animator states,
            // so they are refused without a rig.
            if (!rigged && entry.Attacks.Any(a => IsSkill(a.Type)))
                problems.Add("Leap and Charge are played through a donor skeleton's states: they need a Rig of Mode DonorSkeleton");

            // Nothing has been instantiated yet, so blocking here leaves nothing to clean up.
            if (problems.Count > 0) { return Blocked(entry); }

            // The model is looked at in the open before the donor's body is touched: an Animator
            // that cannot be read fails the build, not the game.
            GameObject dev = rigged ? null : UnityEngine.Object.Instantiate(visualPrefab);
            if (dev != null)
            {
                try
                {
                    var anim = dev.GetComponent<Animator>();
                    if (anim == null) problems.Add("Missing Animator"); else if (anim.runtimeAnimatorController == null) problems.Add("Missing Controller");
                    else
                    {
                        // Only trigger parameters count: each attack's Animation string must name
                        // one, because the attack item later sets m_attackAnimation to it.
                        var triggers = new HashSet<string>(anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
                        var clipsAll = anim.runtimeAnimatorController.animationClips;
                        foreach (var attack in entry.Attacks)
                        {
                            if (!triggers.Contains(attack.Animation)) problems.Add("Missing attack animation: the Animator has no trigger '" + attack.Animation + "' (attack " + attack.Name + ")");
                            var clip = clipsAll.FirstOrDefault(c => c.name == attack.Clip);
                            if (clip == null) problems.Add("Missing attack animation: no clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                            else if (NeedsEvent(attack.Type) && !clip.events.Any(e => e.functionName == "OnAttackTrigger")) problems.Add("Missing animation event: OnAttackTrigger in clip '" + attack.Clip + "' (attack " + attack.Name + ")");
                        }
                    }
                    // At least one SkinnedMeshRenderer must exist, since GameMaterial is later
                    // applied only to skinned renderers.
                    if (dev.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0) problems.Add("Missing skinned mesh");
                    foreach (var ren in dev.GetComponentsInChildren<Renderer>(true))
                        foreach (var mat in ren.sharedMaterials)
                            if (mat == null) problems.Add("Missing material on " + ren.name);
                            else if (mat.mainTexture == null) problems.Add("Missing texture on " + mat.name);
                }
                finally { UnityEngine.Object.DestroyImmediate(dev); }
            }
            if (problems.Count > 0) { return Blocked(entry); }

            // The copy is parented under storage. From here on, every blocking path destroys it.
            GameObject creature = UnityEngine.Object.Instantiate(donor, storage.transform);
            creature.name = def.ID;
            // The donor's own material - its eyes, its palette - is the base for our textures.
            Material model = null;
            if (rigged)
            {
                // Rig.Texture is used when set; otherwise Rig.Model names the material source
                // passed to BrotherLook.NewMaterial.
                model = BrotherLook.NewMaterial(string.IsNullOrEmpty(def.Rig.Texture) ? def.Rig.Model : def.Rig.Texture);
                DonorRig donorRig = RigKit.Apply(creature, def.Rig.Skin, model, RigKit.Owned);
                // MotionScale takes the rig's scale factor, the same value later used as size for
                // the capsule, speeds and attack reach.
                if (donorRig != null) { donorRig.MotionScale = def.Rig.Scale; donorRig.GroundLock = true; }
                Animator rigAnim = creature.GetComponentInChildren<Animator>(true);
                if (donorRig == null || rigAnim == null || rigAnim.runtimeAnimatorController == null)
                    problems.Add("The model could not be put on the donor's skeleton (see the log: TestDung rig)");
                else
                {
                    // The donor's own clips carry its weapon's events (Hit or OnAttackTrigger): each
                    // attack that uses one must find it, or nothing of ours would ever run. A replacement
                    // inherits the clip it replaces.
                    RuntimeAnimatorController donorController = rigAnim.runtimeAnimatorController;
                    // Each attack whose Source is Donor must find its clip in the donor's
                    // controller, and that clip must carry a Hit or OnAttackTrigger event.
                    foreach (var a in entry.Attacks)
                        if (a.Source == "Donor")
                        {
                            var clip = donorController.animationClips.FirstOrDefault(c => c.name == a.Clip);
                            if (clip == null) problems.Add("Missing attack animation: the donor's controller has no clip '" + a.Clip + "' (attack " + a.Name + ")");
                            else if (!clip.events.Any(e => e.functionName == "Hit" || e.functionName == "OnAttackTrigger")) problems.Add("Missing animation event: the donor's clip '" + a.Clip + "' has no Hit / OnAttackTrigger event (attack " + a.Name + ")");
                        }
                    // Replaces maps a donor clip name (key) to a bundle clip name (value). Valid
                    // pairs are kept in entry.Clips under the bundle clip's name.
                    var donorClips = new HashSet<string>(donorController.animationClips.Select(c => c.name));
                    foreach (var a in entry.Attacks)
                        if (a.Replaces != null) foreach (var pair in a.Replaces)
                        {
                            var clip = bundle.LoadAsset<AnimationClip>(pair.Value);
                            if (!donorClips.Contains(pair.Key)) problems.Add("Missing donor clip: '" + pair.Key + "' is not in the donor's controller (skill " + a.Name + ")");
                            else if (clip == null) problems.Add("Missing animation: the bundle has no clip '" + pair.Value + "' (skill " + a.Name + ")");
                            else entry.Clips[pair.Value] = clip;
                        }
                    // The donor's controller is wrapped, not edited, so the donor prefab itself
                    // keeps its own clips.
                    rigAnim.runtimeAnimatorController = Overridden(donorController,
                        def.Animations != null && def.Animations.Overrides != null ? def.Animations.Overrides : new Dictionary<string, string>(),
                        bundle, problems, def.ID);
                }
            }
            else
            {
            // Swap the look, not the body: the donor keeps its skeleton, colliders, feet and
            // behaviour, and the model is fitted to that skeleton at the game's own scale.
            Transform donorVisual = creature.transform.Find("Visual");
            // The donor's own material is the base for ours - but only if it belongs to the body,
            // not to an effect riding on it: a creature with a glowing eye can list that colour pass
            // first, and the flame's own ramp would paint the whole model this colour.
            if (donorVisual != null)
                foreach (var ren in donorVisual.GetComponentsInChildren<Renderer>(true))
                {
                    // The outer test on model stops the search at the first renderer that yields a
                    // material, and the break only leaves that renderer's material loop. If
                    // nothing qualifies, model stays null and GameMaterial keeps the bundle's
                    // materials as they are.
                    if (ren is ParticleSystemRenderer || ren is LineRenderer || model != null) continue;
                    foreach (var mat in ren.sharedMaterials)
                        if (mat != null && mat.shader != null && mat.HasProperty("_MainTex")) { model = mat; break; }
                }
            // The donor's visual must be gone before ours is added under the same name, or
            // Find("Visual") and the animator lookups could pick the old one.
            if (donorVisual != null) UnityEngine.Object.DestroyImmediate(donorVisual.gameObject);
            GameObject ourVisual = UnityEngine.Object.Instantiate(visualPrefab, creature.transform);
            ourVisual.name = "Visual";
            ourVisual.transform.localPosition = Vector3.zero;
            ourVisual.transform.localRotation = Quaternion.identity;
            // A Scale of zero or below, or a missing Visual block, leaves the prefab's own scale.
            if (def.Visual != null && def.Visual.Scale > 0) ourVisual.transform.localScale = Vector3.one * def.Visual.Scale;
            foreach (var smr in ourVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mats = smr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = GameMaterial(model, mats[i]);
                smr.sharedMaterials = mats;
            }
            // The last sweep looks for CharacterAnimEvent on the object holding the Animator. For
            // an unrigged creature that is this root, the same place the throwaway copy's Animator
            // was checked.
            ourVisual.AddComponent<CharacterAnimEvent>();
            }
            // Behaviours of the donor that make no sense on our creature.
            List<string> removed = new List<string>();
            // The names of the components actually removed are kept for the registration log.
            foreach (var t in new[] { typeof(Procreation), typeof(Tameable), typeof(VisEquipment) })
            {
                var c = creature.GetComponent(t);
                if (c != null) { UnityEngine.Object.DestroyImmediate(c); removed.Add(t.Name); }
            }
            // No feet on our creature: the game plays footsteps where it is told to, and a clip
            // with Step events must not trip over the old bones.
            var foot = creature.GetComponent<FootStep>();
            // Only unrigged creatures lose their feet: a rigged one still moves on the donor's
            // skeleton, where those bones still exist.
            if (foot != null && !rigged) { foot.m_feet = Array.Empty<Transform>(); foot.m_footlessFootsteps = true; }
            CapsuleCollider capsule = creature.GetComponent<CapsuleCollider>();
            // A copy that comes back broken keeps its collider missing: skip it, say why, and let the
            // scene go on without this one piece instead of aborting the whole build.
            if (capsule == null)
            {
                Host.Log.LogError("IT dung creatures: " + def.ID + ": no CapsuleCollider on the copy of " + def.Template + ". Copy: " + string.Join(", ", creature.GetComponents<Component>().Select(x => x == null ? "null" : x.GetType().Name).ToArray()) + "; donor: " + string.Join(", ", donor.GetComponents<Component>().Select(x => x == null ? "null" : x.GetType().Name).ToArray()) + "; colliders in the donor's tree: " + string.Join(", ", donor.GetComponentsInChildren<Collider>(true).Select(x => x.GetType().Name + "@" + x.name).ToArray()));
                problems.Add("Missing collider on the copy of the donor");
                UnityEngine.Object.Destroy(creature);
                return Blocked(entry);
            }
            // The capsule sits on the root, so its sizes are in local units. Dividing by the
            // root's world Y scale gives world metres, and the 0.01 floor keeps a zero scale from
            // dividing by zero.
            float scaleY = Mathf.Max(0.01f, creature.transform.lossyScale.y);
            float size = rigged ? def.Rig.Scale : 1f;
            if (def.Body == null) { problems.Add("Missing Body in the creature data"); UnityEngine.Object.Destroy(creature); return Blocked(entry); }
            try
            {
                capsule.direction = 1; // Y
                // Example: Height 2, Rig.Scale 1.5 and a root scale of 1.2 give a local height of
                // 2 × 1.5 / 1.2 = 2.5, which is 3 m in the world.
                capsule.height = def.Body.Height * size / scaleY; capsule.radius = def.Body.Radius * size / scaleY;
                // The centre is set at half the height, so the capsule's bottom sits at the root's
                // pivot.
                capsule.center = new Vector3(0, def.Body.Height * size / scaleY / 2f, 0);
            }
            catch (Exception ex)
            {
                Host.Log.LogError("IT dung creatures: " + def.ID + ": the capsule of the copy cannot be set (" + ex.GetType().Name + "): collider " + capsule.name + " on " + capsule.gameObject.name + ", enabled " + capsule.enabled + ", copy active " + creature.activeInHierarchy + ", own scale " + scaleY + "\n" + ex);
                problems.Add("The capsule of the copy of the donor cannot be set");
                UnityEngine.Object.Destroy(creature);
                return Blocked(entry);
            }
            var character = creature.GetComponent<Character>();
            // def.Name goes through Host.T before it is shown; SpawnAhead does the same.
            character.m_name = Host.T(def.Name);
            character.m_health = def.Stats.Health;
            // Without a rig the speeds come from the creature data; with one, the donor's own speeds
            // follow the creature's size, and so does its eye height.
            if (!rigged)
            {
            character.m_walkSpeed = character.m_speed = def.Stats.WalkSpeed;
            character.m_runSpeed = def.Stats.RunSpeed;
            }
            else
            {
                // Example: size 1.5 with SpeedExponent 0.5 gives a pace of about 1.22, so a donor
                // run speed of 6 becomes about 7.35 m/s.
                float pace = Mathf.Pow(size, def.Rig.SpeedExponent);
                character.m_speed *= pace;
                character.m_walkSpeed *= pace;
                character.m_runSpeed *= pace;
                Transform eye = creature.transform.Find("EyePos");
                // The eye point moves by the same factor as the capsule. For example, (0, 1.6, 0)
                // becomes (0, 2.4, 0) at size 1.5 on an unscaled root.
                if (eye != null) eye.localPosition *= size / scaleY;
                Host.Log.LogInfo("IT dung creatures: " + def.ID + " is " + def.Rig.Stand.ToString("0.00") + " m (the donor's body " + def.Rig.DonorStand.ToString("0.00") + " m, x" + size.ToString("0.00") + "): capsule " + (def.Body.Height * size).ToString("0.00") + " x " + (def.Body.Radius * size).ToString("0.00") + " m, speeds x" + pace.ToString("0.00") + " (jog " + character.m_speed.ToString("0.0") + ", run " + character.m_runSpeed.ToString("0.0") + " m/s).");
            }
            // Enum.Parse is case-sensitive here and throws on null or on an unknown name, which is
            // recorded as a problem. The creature is then refused at the last sweep.
            try { character.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), def.Stats.Faction); }
            catch { problems.Add("Faction '" + def.Stats.Faction + "' is not a faction of the game"); }
            // A creature is not a boss, even when it is copied from one.
            character.m_boss = false; character.m_bossEvent = ""; character.m_defeatSetGlobalKey = "";
            GameObject ragdollClone = null;
            // The donor's death effects are searched for a prefab carrying Ragdoll. If none is
            // found, RagdollTemplate is tried, and that prefab must carry Ragdoll too.
            var fx = character.m_deathEffects == null || character.m_deathEffects.m_effectPrefabs == null ? new EffectList.EffectData[0] : character.m_deathEffects.m_effectPrefabs;
            var ragEffect = fx.FirstOrDefault(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() != null);
            var donorRagdoll = ragEffect == null && !string.IsNullOrEmpty(def.RagdollTemplate) ? scene.GetPrefab(def.RagdollTemplate) : null;
            if (ragEffect == null && (donorRagdoll == null || donorRagdoll.GetComponent<Ragdoll>() == null))
                problems.Add("Missing ragdoll: the donor has no ragdoll among its death effects" + (string.IsNullOrEmpty(def.RagdollTemplate) ? " and creature.json names no RagdollTemplate" : ", and RagdollTemplate '" + def.RagdollTemplate + "' is not a ragdoll"));
            else
            {
                // The death body: a copy of the donor's ragdoll stripped to its Ragdoll script and
                // network view, with our ragdoll model inside on the layer the donor's joints use.
                GameObject donorRagdollPrefab = ragEffect != null ? ragEffect.m_prefab : donorRagdoll;
                CharacterJoint joint = donorRagdollPrefab.GetComponentInChildren<CharacterJoint>(true);
                // Our ragdoll colliders take the layer of the donor's first CharacterJoint,
                // falling back to the ragdoll root's layer.
                int layer = joint != null ? joint.gameObject.layer : donorRagdollPrefab.layer;
                ragdollClone = UnityEngine.Object.Instantiate(donorRagdollPrefab, storage.transform);
                ragdollClone.name = def.ID + "_ragdoll";
                // ToList takes a snapshot first, so children and components can be destroyed while
                // the loop walks them. Only the Transform, the ZNetView and the Ragdoll script
                // survive.
                foreach (Transform t in ragdollClone.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(t.gameObject);
                foreach (Component c in ragdollClone.GetComponents<Component>().ToList())
                    if (c != null && !(c is Transform) && !(c is ZNetView) && !(c is Ragdoll)) UnityEngine.Object.DestroyImmediate(c);
                GameObject ourRagdoll = UnityEngine.Object.Instantiate(ragdollPrefab, ragdollClone.transform);
                ourRagdoll.name = "Visual";
                ourRagdoll.transform.localPosition = Vector3.zero;
                ourRagdoll.transform.localRotation = Quaternion.identity;
                if (def.Visual != null && def.Visual.Scale > 0) ourRagdoll.transform.localScale = Vector3.one * def.Visual.Scale;
                foreach (var col in ourRagdoll.GetComponentsInChildren<Collider>(true)) col.gameObject.layer = layer;
                foreach (var smr in ourRagdoll.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var mats = smr.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = GameMaterial(model, mats[i]);
                    smr.sharedMaterials = mats;
                }
                // m_mainModel points at the first skinned mesh of our ragdoll model.
                ragdollClone.GetComponent<Ragdoll>().m_mainModel = ourRagdoll.GetComponentInChildren<SkinnedMeshRenderer>(true);
                // The death effects stay as they are, except that the ragdoll among them becomes ours.
                var copy = AccessTools.Method(typeof(object), "MemberwiseClone");
                // Entries with a null prefab are dropped, other effects are kept as they are, and
                // only ragdoll entries are copied and pointed at our ragdoll.
                List<EffectList.EffectData> on = fx.Where(e => e != null && e.m_prefab != null).Select(e =>
                {
                    if (e.m_prefab.GetComponent<Ragdoll>() == null) return e;
                    var kept = (EffectList.EffectData)copy.Invoke(e, null);
                    kept.m_prefab = ragdollClone;
                    return kept;
                }).ToList();
                // A ragdoll taken from RagdollTemplate was not among the death effects, so it is
                // added as a new always-enabled entry.
                if (ragEffect == null) on.Add(new EffectList.EffectData { m_prefab = ragdollClone, m_enabled = true, m_variant = -1 });
                character.m_deathEffects = new EffectList { m_effectPrefabs = on.ToArray() };
            }
            // Behaviour: an aggressive creature hunts instead of fleeing.
            var ai = creature.GetComponent<MonsterAI>();
            ai.m_viewRange = def.AI.ViewRange; ai.m_hearRange = def.AI.HearingRange; ai.m_alertRange = def.AI.AlertRange;
            // Only an aggressive creature has these two flags changed; otherwise the donor's
            // values stay.
            if (def.AI.Aggressive) { ai.m_fleeIfNotAlerted = false; ai.m_enableHuntPlayer = true; }

            // Drops.
            var drop = creature.GetComponent<CharacterDrop>();
            if (drop == null) drop = creature.AddComponent<CharacterDrop>();
            // The donor's drops are replaced outright, so a definition with no Drops drops
            // nothing.
            drop.m_drops = new List<CharacterDrop.Drop>();
            foreach (var d in def.Drops ?? new CrDrop[0])
            {
                GameObject item = ItemPrefab(scene, d.Item);
                if (item == null) { problems.Add("Missing drop item '" + d.Item + "'"); continue; }
                // m_levelMultiplier is set on every drop, so each one scales with the creature's
                // level.
                drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_chance = d.Chance, m_amountMin = d.Min, m_amountMax = d.Max, m_levelMultiplier = true });
            }

            // Attacks: each one gets its own item, copied from the donor's first item so the
            // damage fields the game reads are all there. Other attack types are refused.
            Humanoid humanoid = creature.GetComponent<Humanoid>();
            List<GameObject> items = new List<GameObject>();
            // The base item is the donor's first default item, or else its first random weapon.
            // MakeAttack copies it when an attack names no BaseItem of its own.
            GameObject donorItem = humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0 ? humanoid.m_defaultItems[0] : (humanoid.m_randomWeapon != null && humanoid.m_randomWeapon.Length > 0 ? humanoid.m_randomWeapon[0] : null);
            foreach (var a in entry.Attacks)
            {
                // Skills get no item because the animator's states run them; CreatureSkills is
                // added for them below.
                if (IsSkill(a.Type)) continue; // skills get no item: they are played through the animator's states
                GameObject made = MakeAttack(scene, storage, def, a, donorItem, problems, size);
                if (made != null) items.Add(made);
            }
            // The humanoid ends up carrying only our attack items, and every random loadout list
            // is emptied, so none of the donor's gear can appear.
            humanoid.m_defaultItems = items.ToArray();
            humanoid.m_randomWeapon = new GameObject[0]; humanoid.m_randomShield = new GameObject[0]; humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0]; humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // The last sweep: refuse to register a creature that cannot work.
            if (creature.GetComponent<Character>() == null) problems.Add("Missing Character");
            if (creature.GetComponent<MonsterAI>() == null) problems.Add("Missing AI");
            if (creature.GetComponent<ZNetView>() == null) problems.Add("Missing ZNetView");
            if (creature.GetComponent<Rigidbody>() == null) problems.Add("Missing Rigidbody");
            if (creature.GetComponent<CapsuleCollider>() == null) problems.Add("Missing collider");
            if (creature.transform.Find("EyePos") == null) problems.Add("Missing EyePos");
            var dcAnim = creature.GetComponentInChildren<Animator>(true);
            if (dcAnim == null || dcAnim.runtimeAnimatorController == null) problems.Add("Missing Animator or Controller");
            else if (dcAnim.GetComponent<CharacterAnimEvent>() == null) problems.Add("Missing CharacterAnimEvent");
            if (problems.Count > 0)
            {
                // Blocking after the prefabs were built destroys the creature copy, the ragdoll
                // copy and each attack item. The items are also taken off ItemPrefabs and the
                // scene lists, where MakeAttack had put them.
                UnityEngine.Object.Destroy(creature);
                if (ragdollClone != null) UnityEngine.Object.Destroy(ragdollClone);
                foreach (var i in items) { ItemPrefabs.Remove(i); Unlist(scene, i); UnityEngine.Object.Destroy(i); }
                return Blocked(entry);
            }
            // Skill attacks are run by CreatureSkills; their events arrive on the object that holds the animator.
            if (entry.Attacks.Any(a => IsSkill(a.Type)))
            {
                // CreatureSkills goes on the root, and SkillEvents on the object holding the
                // Animator, since that is where the clips' TdSkill events arrive.
                creature.AddComponent<CreatureSkills>();
                Animator anim = creature.GetComponentInChildren<Animator>(true);
                if (anim != null) anim.gameObject.AddComponent<SkillEvents>();
            }
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // The scene looks prefabs up by the stable hash of their name, so listing the copy
            // under def.ID is what makes it spawnable by that name.
            named[creature.name.GetStableHashCode()] = creature;
            if (!scene.m_prefabs.Contains(creature)) scene.m_prefabs.Add(creature);
            // The death body is a prefab of its own, so it can be spawned by name.
            named[ragdollClone.name.GetStableHashCode()] = ragdollClone;
            if (!scene.m_prefabs.Contains(ragdollClone)) scene.m_prefabs.Add(ragdollClone);
            entry.Prefab = creature;
            Host.Log.LogInfo("IT dung creatures: " + def.ID + " donor " + def.Template + ": kept " + string.Join(", ", creature.GetComponents<Component>().Select(x => x.GetType().Name).Where(x => x != "Transform").ToArray()) + "; Visual replaced by ours; removed " + (removed.Count > 0 ? string.Join(", ", removed.ToArray()) : "nothing else") + ".");
            Host.Log.LogInfo("IT dung creatures: " + def.ID + " registered from " + source + ": donor " + def.Template + ", " + entry.Attacks.Count + " attack(s): " + string.Join(", ", entry.Attacks.Select(a => a.Name + " (" + a.Type + ")").ToArray()) + ".");
            return entry;
        }

        /// <summary>
        /// The controller the donor drives, with this creature's clips in the slots its
        /// source controller calls by name. Anything that could not be swapped is a
        /// problem of the build, not a creature that is missing its legs at run-time.
        /// </summary>
        private static RuntimeAnimatorController Overridden(RuntimeAnimatorController donorController, Dictionary<string, string> map, AssetBundle bundle, List<string> problems, string id)
        {
            // The override controller starts as a copy of every clip binding of the donor's
            // controller.
            var overrides = new AnimatorOverrideController(donorController) { name = "IT dung " + id };
            List<KeyValuePair<AnimationClip, AnimationClip>> all = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            // GetOverrides fills the list with one pair per original clip, with the current
            // replacement as the value.
            overrides.GetOverrides(all);
            List<KeyValuePair<AnimationClip, AnimationClip>> edited = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            HashSet<string> found = new HashSet<string>();
            foreach (var pair in all)
            {
                // A pair is swapped only when its original clip's name is a key of the map and the
                // bundle has the named clip. Every other pair is copied through unchanged, so
                // ApplyOverrides receives the full list.
                if (pair.Key != null && map.TryGetValue(pair.Key.name, out var with))
                {
                    var clip = bundle.LoadAsset<AnimationClip>(with);
                    if (clip != null) { edited.Add(new KeyValuePair<AnimationClip, AnimationClip>(pair.Key, clip)); found.Add(pair.Key.name); continue; }
                }
                edited.Add(pair);
            }
            overrides.ApplyOverrides(edited);
            // Build has already checked the bundle's override clips, so a key not found here means
            // the donor's controller has no clip of that name. The message lists the clip names it
            // does have.
            foreach (var name in map.Keys)
                if (!found.Contains(name)) problems.Add("Missing donor clip: '" + name + "' is not in the donor's controller. Its clips: " + string.Join(", ", all.Select(x => x.Key != null ? x.Key.name : "-").Distinct().ToArray()));
            return overrides;
        }

        /// <summary>
        /// Logs each collected problem and returns the same entry with Prefab still null. Callers
        /// take that null Prefab as the sign that the creature was refused.
        /// </summary>
        private static CreatureEntry Blocked(CreatureEntry entry)
        {
            foreach (var problem in entry.Problems) Host.Log.LogError("IT dung creature " + (entry.Def != null ? entry.Def.ID : entry.Source) + ": CRITICAL: " + problem);
            Host.Log.LogError("IT dung creature " + (entry.Def != null ? entry.Def.ID : entry.Source) + " is NOT registered.");
            return entry;
        }

        /// <summary>
        /// Takes a prefab out of the scene's prefab list and, if it is the one listed under its
        /// name, out of the named map.
        /// </summary>
        private static void Unlist(ZNetScene scene, GameObject go)
        {
            // The map is private to ZNetScene, so it is read through Harmony's AccessTools each
            // time.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            int hash = go.name.GetStableHashCode();
            // A different prefab listed under the same name hash is left in place; only this exact
            // object is removed from the map.
            if (named.TryGetValue(hash, out var listed) && ReferenceEquals(listed, go)) named.Remove(hash);
            scene.m_prefabs.Remove(go);
        }

        /// <summary>
        /// Whatever item prefab a name points at - the game's own first, so a creature never
        /// drops a second copy of something that is already there.
        /// </summary>
        private static GameObject ItemPrefab(ZNetScene scene, string name)
        {
            // Lookup order: ObjectDB by name, then a linear scan of its item list by object name,
            // then the scene's prefabs. A null ObjectDB skips the first two.
            ObjectDB odb = ObjectDB.instance;
            GameObject item = odb != null ? odb.GetItemPrefab(name) : null;
            if (item == null && odb != null && odb.m_items != null) item = odb.m_items.FirstOrDefault(i => i != null && i.name == name);
            return item != null ? item : scene.GetPrefab(name);
        }

        /// <summary>
        /// A skill is played through the animator's own states; anything else runs as an Attack.
        /// </summary>
        private static bool IsSkill(string type) { return type == "Leap" || type == "Charge" || type == "Combo"; }

        /// <summary>
        /// Types whose own clips must carry an OnAttackTrigger event, the point where the hit or
        /// spawn is fired.
        /// </summary>
        private static bool NeedsEvent(string type) { return type == "Melee" || type == "HeavyMelee" || type == "Projectile" || type == "AOE"; }

        /// <summary>
        /// The material the model is seen through: a copy of the donor's, with our main texture
        /// and none of the donor's normal, metal or glow maps.
        /// </summary>
        private static Material GameMaterial(Material template, Material ours)
        {
            // With no donor material, the bundle's material is used unchanged.
            if (template == null) return ours;
            // new Material(template) copies the donor's shader and values. The detail maps are
            // then cleared and their keywords turned off, so only the main texture, under a white
            // tint, gives the model its colour.
            Material m = new Material(template) { name = "IT dung " + (ours != null ? ours.name : "creature") };
            foreach (var p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_SkinBumpMap", "_ChestTex", "_LegsTex", "_ChestBumpMap", "_LegsBumpMap", "_ChestMetal", "_LegsMetal" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            foreach (var k in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" }) m.DisableKeyword(k);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (ours != null && ours.mainTexture != null) m.mainTexture = ours.mainTexture;
            return m;
        }

        /// <summary>
        /// Turns prefab names into an EffectList. Names the scene does not have are recorded as
        /// problems and left out, and a null array gives an empty list.
        /// </summary>
        private static EffectList Effects(ZNetScene scene, string[] names, List<string> problems, string what)
        {
            List<EffectList.EffectData> all = new List<EffectList.EffectData>();
            foreach (string n in names ?? new string[0])
            {
                GameObject p = scene.GetPrefab(n);
                if (p == null) { problems.Add("Missing effect prefab '" + n + "' (" + what + ")"); continue; }
                all.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true, m_variant = -1 });
            }
            return new EffectList { m_effectPrefabs = all.ToArray() };
        }

        /// <summary>
        /// An item of its own for one attack: a copy of a base item with damage, range and
        /// effects overridden.
        /// </summary>
        private static GameObject MakeAttack(ZNetScene scene, GameObject storage, CreatureDef def, AttackDef a, GameObject donorItem, List<string> problems, float size = 1f)
        {
            // A named BaseItem is looked up the usual way. When that lookup fails but the donor's
            // item carries the same name, the donor's item is used instead.
            GameObject baseItem = !string.IsNullOrEmpty(a.BaseItem) ? ItemPrefab(scene, a.BaseItem) : donorItem;
            if (baseItem == null && donorItem != null && donorItem.name == a.BaseItem) baseItem = donorItem;
            if (baseItem == null || baseItem.GetComponent<ItemDrop>() == null)
            {
                ObjectDB odb = ObjectDB.instance;
                problems.Add("Missing base item for attack " + a.Name + " ('" + a.BaseItem + "'); ObjectDB " + (odb == null ? "not there yet" : (odb.m_items != null ? odb.m_items.Count : -1) + " items") + ", the donor's first attack item: " + (donorItem != null ? donorItem.name : "none"));
                return null;
            }
            GameObject item = UnityEngine.Object.Instantiate(baseItem, storage.transform);
            item.name = def.ID + "_" + a.Name;
            var itemDrop = item.GetComponent<ItemDrop>();
            var donorDrop = baseItem.GetComponent<ItemDrop>();
            // The item data and its shared data are copied before anything is changed, so the base
            // item keeps its own damage and attack. The shared data is copied shallowly, through
            // reflection.
            itemDrop.m_itemData = donorDrop.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(donorDrop.m_itemData.m_shared, null);
            shared.m_name = a.Name;
            var dmg = new HitData.DamageTypes();
            // One attack deals exactly one damage type. An unknown name leaves every damage at
            // zero and records a problem.
            switch (a.DamageType)
            {
                case "Blunt": dmg.m_blunt = a.Damage; break;
                case "Slash": dmg.m_slash = a.Damage; break;
                case "Pierce": dmg.m_pierce = a.Damage; break;
                case "Chop": dmg.m_chop = a.Damage; break;
                case "Pickaxe": dmg.m_pickaxe = a.Damage; break;
                case "Fire": dmg.m_fire = a.Damage; break;
                case "Frost": dmg.m_frost = a.Damage; break;
                case "Lightning": dmg.m_lightning = a.Damage; break;
                case "Poison": dmg.m_poison = a.Damage; break;
                case "Spirit": dmg.m_spirit = a.Damage; break;
                default: problems.Add("attack " + a.Name + ": unknown DamageType '" + a.DamageType + "'"); break;
            }
            // Per-level damage is zeroed, so the attack's own damage does not rise with the
            // creature's level.
            shared.m_damages = dmg; shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackStatusEffect = null; shared.m_attackStatusEffectChance = 1;
            if (!string.IsNullOrEmpty(a.Status))
            {
                // Status effects are looked up by the stable hash of their name. A StatusChance of
                // zero or less means the effect always applies.
                StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(a.Status.GetStableHashCode()) : null;
                if (se == null) problems.Add("Missing status effect '" + a.Status + "' (attack " + a.Name + ")");
                else { shared.m_attackStatusEffect = se; shared.m_attackStatusEffectChance = a.StatusChance > 0 ? a.StatusChance : 1; }
            }
            var attack = shared.m_attack.Clone();
            // Range and height grow with size. For example, Range 3 at size 1.5 gives 4.5.
            attack.m_attackAnimation = a.Animation; attack.m_attackRange = a.Range * size; attack.m_attackAngle = a.AttackAngle;
            attack.m_attackHeight = a.AttackHeight * size; attack.m_attackHeightChar1 = 0; attack.m_attackHeightChar2 = 0;
            attack.m_attackStamina = a.Stamina; attack.m_attackEitr = a.Eitr; attack.m_staggerMultiplier = a.Stagger;
            // The ray width keeps the base item's value when it is above 0.3, then scales with
            // size. A base of 0.2 at size 2 gives 0.6.
            attack.m_attackRayWidth = Mathf.Max(attack.m_attackRayWidth, 0.3f) * size; attack.m_attackRandomAnimations = 0; attack.m_attackChainLevels = 0;
            switch (a.Type)
            {
                case "Melee": attack.m_attackType = Attack.AttackType.Horizontal; break;
                case "HeavyMelee": attack.m_attackType = Attack.AttackType.Vertical; attack.m_forceMultiplier = Mathf.Max(attack.m_forceMultiplier, 2f); break;
                case "Projectile":
                case "AOE":
                    // The projectile or area prefab name goes through Host.Id, like the creature's
                    // ID. A missing prefab leaves the attack type as copied from the base item and
                    // records a problem.
                    GameObject p = scene.GetPrefab(Host.Id(a.Projectile));
                    if (p == null) { problems.Add("Missing projectile/AOE prefab '" + a.Projectile + "' (attack " + a.Name + ")"); break; }
                    if (a.Type == "Projectile") { attack.m_attackType = Attack.AttackType.Projectile; attack.m_attackProjectile = p; }
                    else { attack.m_attackType = Attack.AttackType.Area; attack.m_spawnOnTrigger = p; }
                    break;
                default: problems.Add("attack " + a.Name + ": type '" + a.Type + "' has no implementation yet"); break;
            }
            shared.m_attack = attack;
            shared.m_aiAttackInterval = a.Cooldown;
            // With no AIRange, the AI engages at 90% of the attack range. Range 3 at size 1.5
            // gives 3 × 0.9 × 1.5 = 4.05.
            shared.m_aiAttackRange = (a.AIRange > 0 ? a.AIRange : a.Range * 0.9f) * size; shared.m_aiAttackRangeMin = 0;
            if (a.Effects != null && a.Effects.Length > 0) shared.m_triggerEffect = Effects(scene, a.Effects, problems, "Effects of " + a.Name);
            if (a.HitEffects != null && a.HitEffects.Length > 0) shared.m_hitEffect = Effects(scene, a.HitEffects, problems, "HitEffects of " + a.Name);
            if (!string.IsNullOrEmpty(a.Sound)) shared.m_startEffect = Effects(scene, new[] { a.Sound }, problems, "Sound of " + a.Name);
            itemDrop.m_itemData.m_shared = shared;
            // The item's data names the clone itself as its drop prefab, not the base item it was
            // copied from.
            itemDrop.m_itemData.m_dropPrefab = item;
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // The item is listed by its name, def.ID plus "_" plus the attack name, in the named
            // map, the prefab list and ItemPrefabs. These are the three places the blocking and
            // teardown paths clean up.
            named[item.name.GetStableHashCode()] = item;
            if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
            ItemPrefabs.Add(item);
            return item;
        }

        /// <summary>
        /// Spawns a registered creature 16 m ahead of the player, or says why it cannot.
        /// </summary>
        internal static string SpawnAhead(Player player, string id, int level, bool boss)
        {
            // Returns a message for the player in every case; an empty world, an unknown ID and a
            // blocked creature each get their own reason.
            if (player == null || ZNetScene.instance == null) return "Enter a world first.";
            if (!Registered.TryGetValue(id, out var entry)) return id + " is not a creature of the pipeline.";
            if (entry.Prefab == null) return id + " is blocked: " + string.Join("; ", entry.Problems.ToArray());
            Vector3 at = player.transform.position + player.transform.forward * 16f;
            // The ray starts 20 m above the point 16 m ahead and reaches 60 m down, so ground up
            // to 40 m below is found. Without a hit the creature spawns at the player's own
            // height.
            if (Physics.Raycast(at + Vector3.up * 20f, Vector3.down, out var hit, 60f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                at.y = hit.point.y + 0.2f;
            // The creature is turned to face the player, and the level is at least 1.
            Spawn(id, at, Quaternion.LookRotation(-player.transform.forward), Mathf.Max(1, level), boss);
            // The message repeats the clamping Spawn does: a boss reports its tier clamped to 1–4.
            return Host.T(entry.Def.Name) + (boss ? " (a boss of run level " + Mathf.Clamp(level, 1, 4) + ")" : " (level " + Mathf.Max(1, level) + ")") + " is 16 m ahead.";
        }

        /// <summary>
        /// Instantiates a registered creature. It returns null for an unknown or blocked ID, or
        /// when no scene exists yet.
        /// </summary>
        internal static Character Spawn(string id, Vector3 at, Quaternion rotation, int level = 1, bool boss = false)
        {
            if (!Registered.TryGetValue(id, out var entry) || entry.Prefab == null || ZNetScene.instance == null) return null;
            var go = UnityEngine.Object.Instantiate(entry.Prefab, at, rotation);
            var ch = go.GetComponent<Character>();
            if (ch != null && boss)
            {
                // An encounter boss: one whole star above the run's, and stronger.
                int tier = Mathf.Clamp(level, 1, 4);
                int stars = Difficulty.BossStars(tier);
                if (stars > 0) ch.SetLevel(stars + 1);
                Difficulty.Empower(ch, Difficulty.BossPower(tier));
            }
            else if (ch != null && level > 1) ch.SetLevel(level);
            return ch;
        }
    }
}
