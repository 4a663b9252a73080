using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Looks for the scroll and ward effects, built from the game's own particle systems, materials and meshes and
    /// hung on the local player ('testdung fx &lt;name&gt;', 'testdung fx off') or on a creature (AttachTo). Sync applies
    /// the effect names the server asks for.
    /// </summary>
    internal static class ScrollFx
    {
        // What an effect is hung on: the two hands, a point at each side at hand height, the chest, the two feet, or
        // the player's back.
        internal enum Where { None, Hands, Sides, Chest, Feet, Back }
        /// <summary>
        /// One registered effect. Command and Sync treat a def with a non-empty Note as listed
        /// only; a def with neither Build nor WeaponLook is a pure one-shot that plays but is never
        /// put in Active.
        /// </summary>
        internal sealed class Def
        {
            /// <summary>
            /// The key Find matches with exact, case-sensitive comparison. Command lower-cases what
            /// is typed first, so only lower-case names can be reached from the command.
            /// </summary>
            internal string Name = "";
            /// <summary>
            /// The label List prints after the name, and the start of Command's reply when there is
            /// no one-shot message.
            /// </summary>
            internal string Scroll = "";
            /// <summary>
            /// The description added to Command's reply, and printed by List unless Note is set.
            /// </summary>
            internal string About = "";
            // A def with nothing to build says why here instead.
            internal string Note = "";
            /// <summary>
            /// Decides which rigs BuildRigs makes. None, the default for Defs entries and for the
            /// gold-look entries, gives no rig even when Build is set.
            /// </summary>
            internal Where Place;
            /// <summary>
            /// Called once per rig by MakeRig with the rig, the owner cast to Player (null for a
            /// creature that is not a Player), and true for the left rig of a pair. None of the
            /// builders here read the Player argument.
            /// </summary>
            internal Action<FxRig, Player, bool> Build;
            // The look given to the tool in your hand (an empty string for none).
            internal string WeaponLook = "";
            // A one-shot played when the effect is turned on (testdung fx burden / vitality / endurance / focus / rested).
            internal Func<Player, string> Play;
            // Other defs that come with this one, made at the same time and taken off with it: the frost hands' glow is
            // its own def so one can be used without the other.
            internal string[] Also;
            // A part of a bigger effect that on its own looks wrong: it is not in the command's list (its own name still
            // works).
            internal bool Hidden;
        }
        /// <summary>
        /// Registration order is the order List prints and Find searches. Find returns the first
        /// match, so a later def with a repeated name could never be found.
        /// </summary>
        private static readonly List<Def> defs = new List<Def>();
        /// <summary>
        /// Names currently on for the local player, with no repeats because Activate checks before
        /// adding. Also parts are entered here too. OnJump and OnProjectile test it by name.
        /// </summary>
        internal static readonly List<string> Active = new List<string>();
        /// <summary>
        /// Null until the first Activate. The Unity bool test in Deactivate also covers a driver
        /// whose object has been destroyed.
        /// </summary>
        private static ScrollFxDriver driver;
        /// <summary>
        /// Shared by both Harmony patches, so a warning from either one silences both for the next
        /// five seconds of unscaled time.
        /// </summary>
        private static float nextWarning;

        // The effect names the server last asked for (Sync): 'driven' is what was turned on that way. 'primed' is false
        // until the first Sync, so what that first call names plays no one-shot.
        private static readonly HashSet<string> driven = new HashSet<string>();
        private static bool primed;

        // The game's ice shard (staff_iceshard_projectile), read once: its mesh, material and scale.
        private static Mesh shardMesh;
        private static Material shardMaterial;
        /// <summary>
        /// Used until ShardSource reads the prefab's own scale. ShardScale divides by its z, with a
        /// floor of 0.01.
        /// </summary>
        private static Vector3 shardScale = new Vector3(0.1f, 0.1f, 1f);
        // Where set, how many of the frost plate's shards are shown; they fade in and out in plateOrder.
        internal static Func<int> PlateCount;
        /// <summary>
        /// Maps rank to shard index. Rank 0 is shard 4, then 5, 3, 6 and so on. Because FrostPlate
        /// fans the shards by index, a growing PlateCount fills the fan from the middle outward,
        /// one side after the other.
        /// </summary>
        private static readonly int[] plateOrder = { 4, 5, 3, 6, 2, 7, 1, 8, 0, 9 };
        /// <summary>
        /// Indexed by shard, not by rank. FrostPlate fills it and PlateShard reads it. Since it is
        /// static, only the most recently built plate's holders are reported. A destroyed holder
        /// compares equal to null under Unity's check.
        /// </summary>
        private static readonly Transform[] plateHolders = new Transform[10];
        /// <summary>
        /// Values run from 0 to 1. FrostPlate sets each to 1 on build, and its tick moves them at 4
        /// per second, so a full fade in or out takes a quarter of a second.
        /// </summary>
        private static readonly float[] plateShown = new float[10];      // how far each plate's shard is shown
        /// <summary>
        /// Runs once, before any member is used, and fixes the order of defs. Also names are looked
        /// up later by Find, so a def may name a part registered after it, as frost does with
        /// frostglow and winterpaws does with shoulderspikes and rime.
        /// </summary>
        static ScrollFx()
        {
            // embers is built by Inferno, the same builder the inferno def uses, so the two differ
            // only in their label and text.
            Add("embers", "Embers (+5-10 fire per hit)", Where.Hands, Inferno,
                "burning hands: the inferno fire on both hands - a fire-coloured flame with golden sparks and a warm golden light, and ten microscopic fires that fly along the whole arm to the shoulder and back, each with a short thread of light");
            // Sides rigs turn with the player. Also brings frostglow, which hangs on the hands, so
            // one command produces rigs at two places.
            Add("frost", "Frost (+5-10 frost per hit)", Where.Sides, FrostHands,
                "the ice look: drifting dots and white squares born at your sides (one cloud on each side at hand height, fixed to you, left behind as you move) and a cyan glow that moves with your hands", "", new string[] { "frostglow" });
            // Hidden, so List skips it, but 'testdung fx frostglow' still finds it by name.
            Add("frostglow", "(a part of frost)", Where.Hands, FrostGlow,
                "the cyan glow and light of the frost hands", "", null, true);
            Add("storm", "Storm (+5-10 lightning per hit)", Where.Hands, Storm,
                "lightning hands: the Rested effect (white ribbons flying round, sparks, a soft glow) round both hands, in the blue of lightning");
            Add("venom", "Venom (+5-10 poison per hit)", Where.Hands, Venom,
                "poison hands: a green potion swirl, toxic smoke, rising bubbles, a green light; smoke, bubbles and sparks are left behind as the hand moves");
            Add("spirit", "Spirit (+5-10 spirit per hit)", Where.Hands, SpiritHands,
                "the rainbow look on both hands, and a small rainbow of thin ribbons trailing behind each hand");
            // No Build and Place None: Command still activates it because WeaponLook is set, and
            // Activate passes "gold" to WeaponVfx.Command. No rig is ever built for it.
            Add("lumberjack", "Lumberjack (+20% chopping)", Where.None, null,
                "the gold weapon look on the tool in your hand (take an axe)", "gold");
            Add("miner", "Miner (+20% pickaxe)", Where.None, null,
                "the gold weapon look on the tool in your hand (take a pickaxe)", "gold");
            Add("slashward", "Slash Ward (-10% slash damage)", Where.Chest, SlashWard,
                "a soft silver glow round the chest and thin silver blades circling it");
            Add("pierceward", "Pierce Ward (-10% pierce damage)", Where.Chest, PierceWard,
                "the slash ward in ice cyan: a soft cyan glow round the chest and thin cyan blades circling it");
            Add("bluntward", "Blunt Ward (-10% blunt damage)", Where.Chest, BluntWard,
                "a soft amber glow round the chest and two heavy glowing orbs circling it slowly");
            Add("fireward", "Fire Ward (-10% fire damage)", Where.Chest, FireWard,
                "five thin orange streaks circling the chest (they trail up to ~2 m behind a running player), a soft glow, a few sparks");
            Add("frostward", "Frost Ward (-10% frost damage)", Where.Chest, FrostWard,
                "five thin cyan streaks circling the chest (they trail up to ~2 m behind a running player), a soft glow, a few sparks");
            Add("lightningward", "Lightning Ward (-10% lightning damage)", Where.Chest, LightningWard,
                "the Rested effect round the chest in the blue of lightning: white ribbons flying round, sparks, a soft glow");
            Add("poisonward", "Poison Ward (-10% poison damage)", Where.Chest, PoisonWard,
                "five thin green streaks circling the chest (they trail up to ~2 m behind a running player), a soft glow, a few sparks");
            Add("spiritward", "Spirit Ward (-10% spirit damage)", Where.Chest, SpiritWard,
                "five thin pale white-blue streaks circling the chest (they trail up to ~2 m behind a running player), a soft glow, a few sparks");
            Add("fallward", "Fall Ward (-10% fall damage)", Where.Feet, FallWard,
                "the rainbow look made small, on both feet only");
            // The arguments are the ring colour, the light colour, the light's range and its
            // intensity. The ring and the one-shot come from Play; only the light stays
            // afterwards.
            AddUse("burden", "Burden (+10% max carry weight)", "vfx_MeadStrength",
                new Color(1f, 0.6f, 0.15f), new Color(0.96f, 0.49f, 0.0078f), 4.5f, 1.5f,
                "the strength mead's effect round you (orange ribbons, sparks, a flash), a ring of amber light on the ground, then an orange light stays on you");
            AddUse("vitality", "Vitality (+10% max HP)", "vfx_Potion_health_medium", new Color(1f, 0.2f, 0.3f), new Color(0.96f, 0.0091f, 0.092f), 4.5f, 1.5f,
                "the health potion's effect round you, a ring of red light on the ground, then a red light stays on you");
            AddUse("endurance", "Endurance (stamina)", "vfx_Potion_stamina_medium", new Color(1f, 0.85f, 0.2f), new Color(0.96f, 0.85f, 0.0078f), 4.5f, 1.5f,
                "the stamina potion's effect round you, a ring of yellow light on the ground, then a yellow light stays on you");
            AddUse("focus", "Focus (+15% max Eitr)", "vfx_Potion_eitr_minor", new Color(0.85f, 0.35f, 1f), new Color(0.93f, 0.34f, 1f), 5.5f, 1.8f,
                "the eitr potion's effect round you, a ring of violet light on the ground, then a violet light stays on you");
            AddUse("rested", "Rested (20 min)", "vfx_MeadHasty", new Color(1f, 0.9f, 0.6f), new Color(0.96f, 0.85f, 0.0078f), 4.5f, 1.5f,
                "a calm, warm white-gold effect round you, a ring of warm light on the ground, then a warm light stays on you");
            Add("wanderer", "Wanderer (-15% stamina running)", Where.Feet, Wanderer,
                "the Pathfinder look in yellow, orange and red: three ribbons spiralling up both legs, a pulsing ring on the ground, sparkles rising (no flash when you jump)");
            Add("pathfinder", "Pathfinder (-15% stamina jumping)", Where.Feet, Pathfinder,
                "sky-blue ribbons spiralling up both legs, a pulsing ring on the ground, sparkles rising - and a ring of light that spreads from your feet each time you jump");
            // Also brings hunterarrows. The streak on shots is not built here; it comes from
            // OnProjectile while "hunter" is in Active.
            Add("hunter", "Hunter (-10% stamina with a bow)", Where.Hands, Hunter,
                "both hands: a small lime-green potion swirl and a gold-green ribbon, a bright pulse; three small arrows of sparks fly close round your body (shoulders, arms, legs, head) on fast loops, leaving a line of sparks; while it is on, every arrow or bolt you shoot leaves a long streak behind it, which stays for a moment after the hit", "", new string[] { "hunterarrows" });
            Add("hunterarrows", "(a part of hunter)", Where.Chest, HunterArrows,
                "the arrows that fly round you", "", null, true);
            Add("inferno", "Inferno (a new hand fire, for trying)", Where.Hands, Inferno,
                "a fire-coloured flame rises off each hand with golden sparks and a warm golden light; ten microscopic fires fly along the whole arm to the shoulder and back, winding round it, each leaving a tiny flame, an ember and a short thread of light");
            // Hidden and built with FrostPlate like frostplate. Its Also parts, shoulderspikes,
            // rime and frostward, are turned on and off with it.
            Add("winterpaws", "Winter Paws (a weapon's own)", Where.Back, FrostPlate,
                "the frost plate for the Rimeclaw Paws: its shards are the weapon's ammunition, as many as the eitr you have",
                "", new string[] { "shoulderspikes", "rime", "frostward" }, true);
            Add("shoulderspikes", "Shoulder Spikes (for trying)", Where.Hands, ShoulderSpikes,
                "three ice shards grow out of each shoulder like spikes (up, out and back) and two more stand out from each upper arm, held away from the body, with a cold glow and light");
            Add("rime", "Rime (for trying)", Where.Hands, Rime,
                "frost grows on your hands: six ice shards form around each one, away from the glove, stay a while and melt, one by one, with cold sparks rising");
            if ("IT dung".IndexOf("TestDung", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Add("miasma", "Miasma (for trying)", Where.Chest, Miasma,
                    "ten little clouds of the game's green poison smoke fly round you on fast loops close to the body, like the hunter's arrows, each leaving a long trail of smoke");
                Add("frostplate", "Frost Plate (for trying)", Where.Back, FrostPlate,
                    "ten ice shards float behind your back, away from the body, drifting past one another and changing places, each with its own glow and a thin thread of light, and the snow of the frost ward coming from you; with it the shoulder spikes, the rime on your hands and the frost ward",
                    "", new string[] { "shoulderspikes", "rime", "frostward" });
                Add("bogveil", "Bog Veil (for trying)", Where.Feet, BogVeil,
                    "a thick low green poison smoke at the ankles that stays in the air where you walked, a long trail, with green dots drifting up in it and a dim green light");
                Add("toxicarms", "Toxic Arms (for trying)", Where.Hands, ToxicArms,
                    "a puff of green poison smoke slides slowly up and down each arm, from the hand to the shoulder, and stays in the air behind it as a trail");
                Add("heartward", "Heart Ward (for trying)", Where.Chest, HeartWard,
                    "a warm light floats in front of you, away from the armour, swaying a little and beating like a heart (two beats and a pause); with every beat a ring of golden dots spreads out and fades");
                Add("aegis", "Aegis (for trying)", Where.Chest, Aegis,
                    "a shell of 28 tiny ice shards lies round your body like scales on a ball, turning slowly, each glittering, with a faint cold glow inside; with it the frost ward's snow and sparks", "", new string[] { "frostward" });
            }
            // Listed with why no effect is made.
            Defs("craftsman", "Craftsman (-20% stamina with tools)",
                "no effect was asked for, so none is made");
        }
        /// <summary>
        /// Optional arguments leave WeaponLook empty, Also null and Hidden false. Note is never set
        /// here, so every Add def counts as buildable.
        /// </summary>
        private static void Add(string name, string scroll, Where place, Action<FxRig, Player, bool> build, string about, string weaponLook = "", string[] also = null, bool hidden = false)
        {
            defs.Add(new Def { Name = name, Scroll = scroll, Place = place, Build = build, About = about, WeaponLook = weaponLook, Also = also, Hidden = hidden });
        }
        // 'testdung fx <name>': the scroll-use effect. The game's effect played as a one-shot round the player, with a
        // ring of light under it, and a coloured light that stays until 'testdung fx off'.
        private static void AddUse(string name, string scroll, string effect, Color ring, Color light, float range, float intensity, string about)
        {
            // Both lambdas capture this call's arguments, so each use def keeps its own colours
            // and effect. Build only puts a light on the chest rig; the burst and the ground ring
            // come from Play, through Use.
            defs.Add(new Def
            {
                Name = name, Scroll = scroll, Place = Where.Chest, About = about,
                Build = (rig, player, left) => FxKit.Try(name, "light",
                    () => Px.Lamp(rig.transform, light, range, intensity, Vector3.zero, rig.Ticks, false)),
                Play = player => Use(name, effect, ring)
            });
        }
        // A command with nothing to build: listed with why, built never.
        private static void Defs(string name, string scroll, string note)
        {
            // Build stays null and Place stays None. Command returns the note before anything
            // plays, and Sync skips the def entirely.
            defs.Add(new Def { Name = name, Scroll = scroll, Note = note });
        }
        /// <summary>
        /// Linear search by exact name. A null result means the name is unknown, and every caller
        /// checks for it.
        /// </summary>
        internal static Def Find(string name)
        {
            foreach (var d in defs)
            {
                if (d.Name == name) return d;
            }
            return null;
        }

        /// <summary>
        /// 'testdung fx list' / 'fx <name>' / 'fx off [name]': the effects above on the local player.
        /// </summary>
        internal static string Command(string name, string second)
        {
            // Null becomes empty and case is folded, so "Embers " and "embers" give the same def.
            name = (name ?? "").Trim().ToLowerInvariant();
            second = (second ?? "").Trim().ToLowerInvariant();
            // Checked before Find, and "off" is checked next, so no def can be reached under the
            // names list or off.
            if (name.Length == 0 || name == "list") return List();
            if (name == "off")
            {
                // A bare off takes off every name in Active, including parts and effects Sync
                // turned on. Active is copied with ToArray first because Deactivate removes from
                // it during the loop.
                if (second.Length == 0)
                {
                    // Take them all off.
                    foreach (var active in Active.ToArray()) Deactivate(active);
                    return "Scroll effects: all off.";
                }
                // Unknown names get an error instead of a silent no-op. Deactivate also takes the
                // def's Also parts off.
                var offDef = Find(second);
                if (offDef == null) return "No effect called '" + second + "'. testdung fx list";
                Deactivate(offDef.Name);
                return "Scroll effect " + offDef.Name + ": off.";
            }
            var def = Find(name);
            if (def == null) return "No effect called '" + name + "'. testdung fx list";
            // The player check comes after Find, so a misspelt name is reported even before a
            // player exists. Off never needs a player.
            if (!Player.m_localPlayer) return "No player yet.";
            // For example, 'testdung fx craftsman' returns "Craftsman (-20% stamina with tools):
            // no effect was asked for, so none is made."
            if (def.Note.Length > 0) return def.Scroll + ": " + def.Note + ".";
            string burst = "";
            // Play runs before Activate. If it throws, the error is logged, the reply becomes a
            // failure message, and the look is still activated below.
            if (def.Play != null)
            {
                try { burst = def.Play(Player.m_localPlayer); }
                catch (Exception x) { Host.Log.LogWarning("ScrollFx " + def.Name + ": " + x); burst = def.Name + ": the burst failed, see the log."; }
            }
            // A one-shot with no look left on the player: nothing is turned on, and 'testdung fx off' has nothing to
            // take off.
            if (def.Build == null && def.WeaponLook.Length == 0) return burst;
            // Puts the def and its Also parts in Active and applies any weapon look.
            Activate(def);
            // With a one-shot, the reply is its message followed by About. Otherwise it is Scroll,
            // a colon and About. For example, storm replies "Storm (+5-10 lightning per hit):
            // lightning hands: ... (until 'testdung fx off storm')."
            return (burst.Length > 0 ? burst + " " : def.Scroll + ": ") + def.About + " (until 'testdung fx off " + def.Name + "').";
        }
        private static string List()
        {
            var sb = new System.Text.StringBuilder();
            // The header line. Each def that follows goes on its own line below it.
            sb.Append("Scroll and ward effects - testdung fx <name>; 'testdung fx off' takes them all off, 'testdung fx off <name>' one. Local player only, nothing is tied to a scroll.");
            foreach (var def in defs)
            {
                // Hidden parts are left out of the list but still work by name.
                if (def.Hidden) continue;
                // Names are padded to 13 characters so the labels line up. For example, "embers"
                // is followed by seven spaces before "Embers (+5-10 fire per hit)". A Note
                // replaces About on the line.
                sb.Append('\n').Append("  ").Append(def.Name.PadRight(13)).Append(def.Scroll).Append(" - ").Append(def.Note.Length > 0 ? def.Note : def.About);
            }
            return sb.ToString();
        }
        // Turn on what the server wants and take off what it turned on before but no longer wants; no list (or no
        // player) takes off everything it turned on.
        internal static void Sync(ICollection<string> wanted)
        {
            // With no list or no player, everything Sync turned on is taken off and primed is
            // reset, so the next list again counts as the first and plays no one-shots.
            if (wanted == null || !Player.m_localPlayer)
            {
                foreach (var name in new List<string>(driven)) Deactivate(name);
                driven.Clear();
                primed = false;
                return;
            }
            // The removal pass runs over a copy because driven is changed inside the loop. Only
            // names Sync itself turned on are considered.
            foreach (var name in new List<string>(driven))
            {
                if (!wanted.Contains(name))
                {
                    Deactivate(name);
                    driven.Remove(name);
                }
            }
            // Names already in driven are skipped, so sending the same list again does nothing.
            // Unknown names and note defs are never recorded, so they are looked up again on every
            // call.
            foreach (var name in wanted)
            {
                if (driven.Contains(name)) continue;
                var def = Find(name);
                if (def == null || def.Note.Length > 0) continue;
                // A pure one-shot is recorded too. It plays once and does not play again until the
                // server drops the name and sends it later.
                driven.Add(name);
                // Example: joining with ["vitality"] plays nothing, because primed is still false.
                // A later list that adds "burden" plays burden's one-shot, and vitality is skipped
                // as already driven.
                if (def.Play != null && primed)
                {
                    try { def.Play(Player.m_localPlayer); }
                    catch (Exception x) { Host.Log.LogWarning("ScrollFx " + def.Name + ": " + x); }
                }
                // The same rule as Command: a def with nothing left on the player is played but
                // never activated.
                if (def.Build != null || def.WeaponLook.Length > 0) Activate(def);
            }
            // Set only after the add pass, so nothing in the first list plays.
            primed = true;
        }
        /// <summary>
        /// The weapon look is sent first. The name goes into Active once, and Ensure runs before
        /// the driver is used because the driver may not exist yet. Also parts are activated
        /// recursively, so an Also chain must never lead back to its own def.
        /// </summary>
        private static void Activate(Def def)
        {
            if (def.WeaponLook.Length > 0) WeaponVfx.Command(def.WeaponLook);
            if (!Active.Contains(def.Name)) Active.Add(def.Name);
            Ensure();
            driver.Forget(def.Name);
            if (def.Also != null)
            {
                foreach (var extra in def.Also)
                {
                    var part = Find(extra);
                    if (part != null) Activate(part);
                }
            }
        }
        /// <summary>
        /// Removes the name from Active and tells any driver, even when Find knows no such def. The
        /// weapon look and Also parts are handled only for known defs.
        /// </summary>
        private static void Deactivate(string name)
        {
            var def = Find(name);
            Active.Remove(name);
            if (driver) driver.Forget(name);
            if (def == null) return;
            if (def.WeaponLook.Length > 0) WeaponVfx.Command("off");
            // Parts go off with their owner even if they were also typed on their own. For
            // example, 'fx off frost' also takes frostglow off.
            if (def.Also != null)
            {
                foreach (var extra in def.Also) Deactivate(extra);
            }
        }
        /// <summary>
        /// Creates the driver's GameObject once. DontDestroyOnLoad keeps it, and the effects it
        /// holds, across scene changes.
        /// </summary>
        private static void Ensure()
        {
            if (driver) return;
            var host = new GameObject("TD fx driver");
            UnityEngine.Object.DontDestroyOnLoad(host);
            driver = host.AddComponent<ScrollFxDriver>();
        }
        // One rig per place the def is hung on (both hands, both sides, both feet, or one on the chest or back).
        internal static List<FxRig> BuildRigs(Def def, Character player)
        {
            var rigs = new List<FxRig>();
            if (def.Build == null) return rigs;
            switch (def.Place)
            {
                case Where.Hands:
                    var vis = player.GetComponent<VisEquipment>();
                    if (vis != null)
                    {
                        if (vis.m_leftHand != null) rigs.Add(MakeRig(def, player, vis.m_leftHand, Vector3.zero, false, true));
                        if (vis.m_rightHand != null) rigs.Add(MakeRig(def, player, vis.m_rightHand, Vector3.zero, false, false));
                    }
                    break;
                case Where.Sides:
                    // Offsets are in the player's local units; MakeRig multiplies them by the
                    // owner's height scale. Both side rigs turn with the player.
                    rigs.Add(MakeRig(def, player, player.transform, new Vector3(-0.36f, 0.95f, 0.04f), true, true));
                    rigs.Add(MakeRig(def, player, player.transform, new Vector3(0.36f, 0.95f, 0.04f), true, false));
                    break;
                case Where.Feet:
                    // Feet follow the foot bones when they are found: 3 cm below the bone. Without
                    // a bone, the rig hangs on the root, 12 cm to the side and 6 cm up.
                    var leftFoot = FindBone(player, "LeftFoot");
                    var rightFoot = FindBone(player, "RightFoot");
                    rigs.Add(MakeRig(def, player, leftFoot ?? player.transform, leftFoot != null ? new Vector3(0f, -0.03f, 0f) : new Vector3(-0.12f, 0.06f, 0f), false, true));
                    rigs.Add(MakeRig(def, player, rightFoot ?? player.transform, rightFoot != null ? new Vector3(0f, -0.03f, 0f) : new Vector3(0.12f, 0.06f, 0f), false, false));
                    break;
                case Where.Chest:
                    // A single chest rig 1.25 units up, marked not-left.
                    rigs.Add(MakeRig(def, player, player.transform, new Vector3(0f, 1.25f, 0f), false, false));
                    break;
                case Where.Back:
                    // A single rig at the root that turns with the player. The back builders place
                    // their own pieces behind and above this point.
                    rigs.Add(MakeRig(def, player, player.transform, Vector3.zero, true, false));
                    break;
            }
            return rigs;
        }
        /// <summary>
        /// Searches all children, inactive ones included, and returns the first transform with an
        /// exact name match, or null. Callers then fall back to the root.
        /// </summary>
        private static Transform FindBone(Character player, string name)
        {
            foreach (var bone in player.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name == name) return bone;
            }
            return null;
        }
        /// <summary>
        /// Offsets are scaled by the owner's vertical scale, with a floor of 0.01; on a creature
        /// scaled 2, the chest offset 1.25 becomes 2.5. The host is parented to the owner's root,
        /// not to the followed transform, and placed at follow plus offset once. Follow, Offset and
        /// Yaw are stored on the rig for later use. A Build that throws is logged, and the partly
        /// built rig is still returned.
        /// </summary>
        private static FxRig MakeRig(Def def, Character player, Transform follow, Vector3 offset, bool yaw, bool left)
        {
            offset *= Mathf.Max(0.01f, player.transform.lossyScale.y);
            var host = new GameObject("TD fx " + def.Name + (left ? " (left)" : ""));
            // Parented with local values kept, then moved in world space to the followed point.
            host.transform.SetParent(player.transform, false);
            host.transform.position = follow.position + offset;
            var rig = host.AddComponent<FxRig>();
            rig.Owner = player;
            rig.Follow = follow;
            rig.Offset = offset;
            rig.Yaw = yaw;
            rig.Effect = def.Name;
            try
            {
                def.Build(rig, player as Player, left);
                Host.Log.LogInfo("ScrollFx " + def.Name + (left ? " (left or first)" : "") + ": built.");
            }
            catch (Exception x)
            {
                Host.Log.LogWarning("ScrollFx " + def.Name + ": " + x);
            }
            return rig;
        }
        private static void Embers(FxRig rig, Player p, bool left)
        {
            FxKit.Try("embers", "looks", () =>
                BladeRig.CreateVirtual(rig.transform, new string[] { "crimson", "goldtips", "goldembers", "goldribbons" }, 0.3f, 0.1f, false));
        }
        /// <summary>
        /// Only the ice dots hang on the side rigs. The cyan glow is the separate frostglow def on
        /// the hands.
        /// </summary>
        private static void FrostHands(FxRig rig, Player p, bool left)
        {
            FxKit.Try("frost", "dots", () =>
                BladeRig.CreateVirtual(rig.transform, new string[] { "icedots" }, 0.38f, 0.12f, false));
        }
        private static void FrostGlow(FxRig rig, Player p, bool left)
        {
            FxKit.Try("frost", "glow", () =>
                BladeRig.CreateVirtual(rig.transform, new string[] { "iceglow" }, 0.38f, 0.12f, false));
        }
        /// <summary>
        /// Starts from HandPotion.Rested and narrows it for a hand. The swirl follows a lagged copy
        /// of the anchor (FxKit.Lag, 0.02), while the sparks, glow and light sit on the rig itself.
        /// </summary>
        private static void Storm(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            var lag = FxKit.Lag(anchor, 0.02f);
            var spec = HandPotion.Rested;
            spec.Radius = 0.06f;
            spec.Speed0 = 0.15f;
            spec.Speed1 = 0.27f;
            spec.Life0 = 1.1f;
            spec.Life1 = 1.5f;
            spec.Width = 0.014f;
            spec.GlowSize = 0.5f;
            spec.SparkSpeed = 0.5f;
            FxKit.Try("storm", "swirl", () => HandPotion.Swirl("vfx_MeadHasty", lag, spec, new Color(0.75f, 0.9f, 1f)));
            FxKit.Try("storm", "sparks", () => HandPotion.Sparks("vfx_MeadHasty", anchor, spec, new Color(0.6f, 0.85f, 1f)));
            FxKit.Try("storm", "glow", () => HandPotion.Glow("vfx_MeadHasty", anchor, spec, new Color(0.4f, 0.75f, 1f), false));
            FxKit.Try("storm", "light", () => Px.Lamp(anchor, new Color(0.3f, 0.75f, 1f), 3f, 1.1f, Vector3.zero, rig.Ticks, false));
            FxKit.Try("storm", "wake", () =>
                FxKit.Wirek(anchor, FxKit.SoftRibbons(), FxKit.Soft(new Color(0.8f, 0.93f, 1f), 0.85f), 2, 0.05f, 0f, 6.5f, 0.4f, 0.024f, 0f, 0f));
        }
        /// <summary>
        /// The swirl uses a spec whose Rate is raised to 21 and follows a lagged anchor (0.07). The
        /// sparks and glow take HandPotion.Hand as it is.
        /// </summary>
        private static void Venom(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            var green = new Color(0.3f, 1f, 0.2f);
            var lag = FxKit.Lag(anchor, 0.07f);
            var spec = HandPotion.Hand;
            spec.Rate = 21f;
            FxKit.Try("venom", "swirl", () => HandPotion.Swirl("vfx_Potion_stamina_medium", lag, spec, green));
            FxKit.Try("venom", "sparks", () => HandPotion.Sparks("vfx_Potion_stamina_medium", anchor, HandPotion.Hand, green));
            FxKit.Try("venom", "glow", () => HandPotion.Glow("vfx_Potion_stamina_medium", anchor, HandPotion.Hand, green, false));
            // World-space smoke with radius 0.09, rate 8 and sizes 0.28 to 0.42. With no trail
            // life it gets 0.6 to 0.9 s lifetimes and at most 40 particles.
            FxKit.Try("venom", "smoke", () => ToxicSmoke(anchor, 0.09f, 8f, 0.28f, 0.42f, true, 0f, 0f, 0f));
            FxKit.Try("venom", "bubbles", () =>
                Motes(anchor, "venom bubbles", new Color(0.3f, 1f, 0.25f, 0.9f), new Color(0.75f, 1f, 0.5f, 0.9f), 0.1f, 1f, 10f, 0.45f, 0.02f, 0.05f, Vector3.zero, true));
            FxKit.Try("venom", "light", () => Px.Lamp(anchor, new Color(0.3f, 1f, 0.25f), 4f, 1.4f, Vector3.zero, rig.Ticks, false));
            FxKit.Try("venom", "wake", () =>
                FxKit.Wirek(anchor, FxKit.SoftRibbons(), FxKit.Soft(new Color(0.45f, 1f, 0.3f), 0.85f), 2, 0.07f, 0f, 6f, 0.4f, 0.032f, 0f, 0f));
        }
        // The game's poison smoke on an anchor; a trail life and a rate per metre make it linger where the anchor went.
        internal static void ToxicSmoke(Transform anchor, float radius, float rate, float size0, float size1, bool world, float trailLife0 = 0f, float trailLife1 = 0f, float perMetre = 0f)
        {
            // Clones the game's poison smoke onto the anchor. With a trail life, particles live
            // from trailLife0 to the larger of the two values and the cap rises to 200. Otherwise
            // world smoke lives 0.6 to 0.9 s and local smoke 1 to 1.5 s. For example, Miasma
            // passes 1.6, 2.4 and 6 per metre: 1.6 to 2.4 s lives, 12 per second plus 6 for each
            // metre the anchor moves.
            var smoke = HandPotion.Clone("vfx_Poison", "poison", "smoke_world", anchor);
            var main = smoke.main;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.duration = 1f;
            main.startLifetime = trailLife0 > 0f ? new ParticleSystem.MinMaxCurve(trailLife0, Mathf.Max(trailLife0, trailLife1))
                : world ? new ParticleSystem.MinMaxCurve(0.6f, 0.9f) : new ParticleSystem.MinMaxCurve(1f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.78f, 1f, 0f, 0.4f), new Color(0.475f, 0.846f, 0.056f, 0.5f));
            main.maxParticles = trailLife0 > 0f ? 200 : 40;
            var emission = smoke.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            emission.rateOverDistance = perMetre;
            // Clears the clone's bursts so only the steady rates above emit.
            emission.SetBursts(new ParticleSystem.Burst[0]);
            HandPotion.Ball(smoke, radius, 1.3f);
            Px.Drift(smoke, 0.25f);
            smoke.Play(true);
        }
        /// <summary>
        /// Uses WeaponKit.Disc, or Poof when Disc gives nothing. Lifetimes are 0.6 to 1 s in world
        /// space and 0.9 to 1.5 s in local space. 'at' is the emitter's local offset from the
        /// anchor. The started system is returned.
        /// </summary>
        internal static ParticleSystem Motes(Transform anchor, string name, Color c0, Color c1, float radius, float tall, float rate, float rise, float size0, float size1, Vector3 at, bool world = false)
        {
            var motes = Px.Emitter(anchor, name, WeaponKit.Disc() ?? WeaponKit.Poof(), ParticleSystemRenderMode.Billboard, 0.06f);
            motes.transform.localPosition = at;
            Px.Configure(motes, world, world ? 0.6f : 0.9f, world ? 1f : 1.5f, 0f, 0.1f, size0, size1, rate, 100);
            HandPotion.Ball(motes, radius, tall);
            var main = motes.main;
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            Px.Fade(motes, 0.25f, 0.5f);
            Px.Drift(motes, rise);
            motes.Play(true);
            return motes;
        }
        /// <summary>
        /// The rainbow look plus seven ribbon trails.
        /// </summary>
        private static void SpiritHands(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            FxKit.Try("spirit", "rainbow", () => BladeRig.CreateVirtual(anchor, new string[] { "rainbow" }, 0.28f, 0.1f, false));
            FxKit.Try("spirit", "ribbons", () =>
            {
                var material = FxKit.SoftRibbons();
                float[] hues = { 0f, 0.08f, 0.16f, 0.33f, 0.52f, 0.66f, 0.8f };
                for (int i = 0; i < hues.Length; i++)
                {
                    var ribbon = new GameObject("TD spirit ribbon " + i);
                    ribbon.transform.SetParent(anchor, false);
                    // Seven ribbons set 1.8 cm apart, centred on the hand: i = 0 sits at -5.4 cm
                    // and i = 6 at +5.4 cm. Their hues run from red round to violet at saturation
                    // 0.65.
                    ribbon.transform.localPosition = new Vector3((i - 3) * 0.018f, 0.02f, 0f);
                    FxKit.Trail(ribbon.transform, material, FxKit.Soft(Color.HSVToRGB(hues[i], 0.65f, 1f, true), 0.6f), 0.4f, 0.02f, true);
                }
            });
        }
        /// <summary>
        /// Folds alpha into the flare colour. The lamp uses the unfaded colour with the given range
        /// and intensity.
        /// </summary>
        private static void WardGlow(FxRig rig, string who, Color colour, float size, float alpha, float range, float intensity)
        {
            FxKit.Try(who, "glow", () =>
                Px.Flare(rig.transform, new Color(colour.r, colour.g, colour.b, alpha), size, Vector3.zero, "ward glow", rig.Ticks, false, true));
            FxKit.Try(who, "light", () =>
                Px.Lamp(rig.transform, colour, range, intensity, Vector3.zero, rig.Ticks, true));
        }
        /// <summary>
        /// Every blade ward gets the same glow size, alpha, range and intensity. The three blades
        /// share one material and gradient, so slash and pierce differ only in the two colours
        /// passed in.
        /// </summary>
        private static void BladesWard(FxRig rig, string who, Color glow, Color blade)
        {
            var anchor = rig.transform;
            WardGlow(rig, who, glow, 1.3f, 0.1f, 3.5f, 0.7f);
            FxKit.Try(who, "blades", () =>
            {
                var gradient = FxKit.Soft(blade, 0.7f);
                var material = FxKit.Ribbons();
                FxKit.Wirek(anchor, material, gradient, 1, 0.36f, -0.12f, 2.6f, 0.7f, 0.024f, 22f, 0f);
                FxKit.Wirek(anchor, material, gradient, 1, 0.38f, 0.02f, -3.1f, 0.7f, 0.024f, -18f, 0f);
                FxKit.Wirek(anchor, material, gradient, 1, 0.34f, 0.16f, 3.6f, 0.6f, 0.02f, 8f, 0f);
            });
        }
        private static void SlashWard(FxRig rig, Player p, bool left)
        {
            BladesWard(rig, "slashward", new Color(0.8f, 0.9f, 1f), new Color(0.92f, 0.96f, 1f));
        }
        private static void PierceWard(FxRig rig, Player p, bool left)
        {
            BladesWard(rig, "pierceward", new Color(0.55f, 0.95f, 1f), new Color(0.55f, 0.95f, 1f));
        }
        private static void BluntWard(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            WardGlow(rig, "bluntward", new Color(1f, 0.7f, 0.3f), 1.3f, 0.1f, 3.5f, 0.7f);
            FxKit.Try("bluntward", "orbs", () =>
            {
                // The two orbs hang on one pivot from FxKit.Pivot, so they circle together.
                var pivot = FxKit.Pivot(anchor, Vector3.zero, 0f, 1.5f);
                for (int i = 0; i < 2; i++)
                {
                    var orb = new GameObject("TD blunt orb " + i);
                    orb.transform.SetParent(pivot, false);
                    // Half a turn apart at 0.34 from the pivot: orb 0 at (0.34, 0, 0) and orb 1 at
                    // (-0.34, 0, 0).
                    orb.transform.localPosition = Quaternion.Euler(0f, i * 180f, 0f) * new Vector3(0.34f, 0f, 0f);
                    Px.Flare(orb.transform, new Color(1f, 0.7f, 0.3f, 0.5f), 0.26f, Vector3.zero, "blunt orb " + i, rig.Ticks, false, true);
                    FxKit.Trail(orb.transform, FxKit.SoftRibbons(), FxKit.Soft(new Color(1f, 0.65f, 0.25f), 0.5f), 0.6f, 0.05f, true);
                }
            });
        }
        /// <summary>
        /// Five streaks share one material and gradient. The per-streak values come from the
        /// arrays, and the radius grows by 2 cm per streak, from 0.34 to 0.42.
        /// </summary>
        private static void WardStreaks(Transform anchor, Color colour)
        {
            var material = FxKit.SoftRibbons();
            var gradient = FxKit.Soft(colour, 0.85f);
            float[] heights = { -0.2f, -0.08f, 0.04f, 0.16f, 0.28f };
            float[] speeds = { 3f, -3.4f, 2.6f, -3.8f, 3.2f };
            float[] tilts = { 14f, -16f, 8f, -10f, 18f };
            for (int i = 0; i < heights.Length; i++)
            {
                FxKit.Wirek(anchor, material, gradient, 1, 0.34f + 0.02f * i, heights[i], speeds[i], 0.32f, 0.022f, tilts[i], 0f);
            }
        }
        /// <summary>
        /// 'effect' names the game effect the sparks and glow are taken from; 'tint' is null for
        /// fire and frost and set for poison and spirit. The light always has range 4 and intensity
        /// 0.8.
        /// </summary>
        private static void ElementWard(FxRig rig, string who, string effect, Color? tint, Color light, Color streaks)
        {
            var anchor = rig.transform;
            // With the frost plate counting shards the frost ward keeps its snow but not its streaks.
            if (PlateCount == null || who != "frostward")
            {
                FxKit.Try(who, "streaks", () => WardStreaks(anchor, streaks));
            }
            FxKit.Try(who, "sparks", () => HandPotion.Sparks(effect, anchor, HandPotion.Chest, tint));
            FxKit.Try(who, "glow", () => HandPotion.Glow(effect, anchor, HandPotion.Chest, tint, true));
            FxKit.Try(who, "light", () => Px.Lamp(anchor, light, 4f, 0.8f, Vector3.zero, rig.Ticks, true));
        }
        private static void FireWard(FxRig rig, Player p, bool left)
        {
            ElementWard(rig, "fireward", "fx_Potion_fireresist", null, new Color(1f, 0.51f, 0f), new Color(1f, 0.55f, 0.12f));
        }
        private static void FrostWard(FxRig rig, Player p, bool left)
        {
            ElementWard(rig, "frostward", "fx_Potion_frostresist", null, new Color(0.69f, 0.97f, 1f), new Color(0.35f, 0.85f, 1f));
        }
        private static void PoisonWard(FxRig rig, Player p, bool left)
        {
            ElementWard(rig, "poisonward", "vfx_Potion_stamina_medium", new Color(0.3f, 1f, 0.2f), new Color(0.3f, 1f, 0.25f), new Color(0.35f, 1f, 0.25f));
        }
        private static void SpiritWard(FxRig rig, Player p, bool left)
        {
            ElementWard(rig, "spiritward", "vfx_Potion_eitr_minor", new Color(0.82f, 0.92f, 1f), new Color(0.8f, 0.9f, 1f), new Color(0.85f, 0.9f, 1f));
        }
        /// <summary>
        /// The parts Storm uses, but on the chest rig with no lagged anchor, a wider (0.2) and
        /// taller (1.25) spec, slower speeds, and true as the glow's last argument.
        /// </summary>
        private static void LightningWard(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            var spec = HandPotion.Rested;
            spec.Radius = 0.2f;
            spec.Tall = 1.25f;
            spec.SparkWorld = false;
            spec.GlowSize = 1.3f;
            spec.GlowCap = 0.28f;
            spec.Speed0 = 0.06f;
            spec.Speed1 = 0.14f;
            spec.Life0 = 1.2f;
            spec.Life1 = 1.8f;
            spec.SparkSpeed = 0.4f;
            FxKit.Try("lightningward", "swirl", () => HandPotion.Swirl("vfx_MeadHasty", anchor, spec, new Color(0.75f, 0.9f, 1f)));
            FxKit.Try("lightningward", "sparks", () => HandPotion.Sparks("vfx_MeadHasty", anchor, spec, new Color(0.6f, 0.85f, 1f)));
            FxKit.Try("lightningward", "glow", () => HandPotion.Glow("vfx_MeadHasty", anchor, spec, new Color(0.4f, 0.75f, 1f), true));
            FxKit.Try("lightningward", "light", () => Px.Lamp(anchor, new Color(0.3f, 0.8f, 1f), 4f, 0.8f, Vector3.zero, rig.Ticks, true));
        }
        private static void FallWard(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            // +1 on the left foot and -1 on the right, so the two feet's ribbons get mirrored
            // signs: 5 and -4.2 on the left, -5 and 4.2 on the right.
            float dir = left ? 1f : -1f;
            FxKit.Try("fallward", "rainbow", () => BladeRig.CreateVirtual(anchor, new string[] { "rainbow" }, 0.24f, 0.1f, true));
            FxKit.Try("fallward", "ribbons", () =>
            {
                var material = FxKit.Ribbons();
                FxKit.Wirek(anchor, material, FxKit.Soft(new Color(0.4f, 0.9f, 1f), 0.8f), 1, 0.1f, 0.06f, 5f * dir, 0.6f, 0.02f, 0f, 0f);
                FxKit.Wirek(anchor, material, FxKit.Soft(new Color(0.9f, 0.4f, 1f), 0.8f), 1, 0.11f, 0.14f, -4.2f * dir, 0.6f, 0.02f, 0f, 0f);
            });
        }
        /// <summary>
        /// One Wirek call takes a gradient per ribbon, with its sign flipped by side like
        /// FallWard's. The ring flare sits 4 cm up and the sparkles 10 cm up, in local space.
        /// </summary>
        private static void LegSpiral(FxRig rig, bool left, string who, Gradient[] ribbons, Color ring, Color spark0, Color spark1)
        {
            var anchor = rig.transform;
            float dir = left ? 1f : -1f;
            FxKit.Try(who, "ribbons", () => FxKit.Wirek(anchor, FxKit.Ribbons(), ribbons, 0.1f, 0.25f, 6f * dir, 0.6f, 0.022f, 0f, 0.22f));
            FxKit.Try(who, "ring", () => Px.Flare(anchor, ring, 0.8f, new Vector3(0f, 0.04f, 0f), who + " ring", rig.Ticks, true, false));
            FxKit.Try(who, "sparkles", () =>
                Motes(anchor, who + " sparkles", spark0, spark1, 0.12f, 1.2f, 9f, 0.5f, 0.015f, 0.03f, new Vector3(0f, 0.1f, 0f), false));
        }
        private static void Pathfinder(FxRig rig, Player p, bool left)
        {
            // The same sky gradient is used for all three ribbons. The ring that spreads on a jump
            // comes from OnJump, not from here.
            var sky = FxKit.Soft(new Color(0.6f, 0.9f, 1f), 0.8f);
            LegSpiral(rig, left, "pathfinder", new Gradient[] { sky, sky, sky }, new Color(0.6f, 0.9f, 1f, 0.2f), new Color(0.65f, 0.92f, 1f, 0.9f), new Color(1f, 1f, 1f, 0.9f));
        }
        private static void Wanderer(FxRig rig, Player p, bool left)
        {
            var ribbons = new Gradient[]
            {
                FxKit.Soft(new Color(1f, 0.85f, 0.25f), 0.8f),
                FxKit.Soft(new Color(1f, 0.5f, 0.1f), 0.8f),
                FxKit.Soft(new Color(1f, 0.22f, 0.12f), 0.8f)
            };
            // The same legs as Pathfinder, with three warm gradients and amber sparkles. OnJump
            // tests only for "pathfinder", so wanderer gets no jump ring.
            LegSpiral(rig, left, "wanderer", ribbons, new Color(1f, 0.55f, 0.15f, 0.2f), new Color(1f, 0.7f, 0.2f, 0.9f), new Color(1f, 0.95f, 0.6f, 0.9f));
        }
        // Pathfinder: a ring of light spreads from the local player's feet on each jump.
        internal static void OnJump(Player player)
        {
            // Only the local player's jumps count, and only while pathfinder is in Active.
            if (player == null || player != Player.m_localPlayer || !Active.Contains("pathfinder")) return;
            // The host is not parented to the player, so the ring stays where the jump began. It
            // is destroyed 1.5 s later even if the ring part failed.
            var host = new GameObject("TD jump ring");
            host.transform.position = player.transform.position + Vector3.up * 0.06f;
            FxKit.Try("pathfinder", "jump ring", () =>
            {
                // The game's nova ring is turned into a single short wave: no loop, 0.6 s
                // duration, 0.45 s life, size 3.2. Its on-screen size is capped at 0.6 of the
                // viewport.
                var wave = HandPotion.Clone("fx_DvergerMage_Nova_ring", "block_wave", "shockwave_plane fast", host.transform);
                var main = wave.main;
                main.loop = false;
                main.duration = 0.6f;
                main.startLifetime = 0.45f;
                main.startSize = 3.2f;
                main.startColor = new Color(0.8f, 0.95f, 1f, 0.75f);
                var renderer = wave.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.maxParticleSize = 0.6f;
                wave.Play(true);
            });
            UnityEngine.Object.Destroy(host, 1.5f);
        }
        /// <summary>
        /// Like Venom but lime, with the swirl rate cut to 6.5 and gold sparks. The circling arrows
        /// come from the hunterarrows Also part.
        /// </summary>
        private static void Hunter(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            var lime = new Color(0.6f, 1f, 0.3f);
            var lag = FxKit.Lag(anchor, 0.07f);
            var spec = HandPotion.Hand;
            spec.Rate = 6.5f;
            FxKit.Try("hunter", "swirl", () => HandPotion.Swirl("vfx_Potion_stamina_medium", lag, spec, lime));
            FxKit.Try("hunter", "sparks", () => HandPotion.Sparks("vfx_Potion_stamina_medium", anchor, HandPotion.Hand, new Color(1f, 0.9f, 0.4f)));
            FxKit.Try("hunter", "glow", () => HandPotion.Glow("vfx_Potion_stamina_medium", anchor, HandPotion.Hand, lime, false));
            FxKit.Try("hunter", "light", () => Px.Lamp(anchor, new Color(0.6f, 1f, 0.4f), 4f, 1.3f, Vector3.zero, rig.Ticks, false));
            FxKit.Try("hunter", "wake", () =>
                FxKit.Wirek(anchor, FxKit.SoftRibbons(), FxKit.Soft(new Color(0.85f, 1f, 0.45f), 0.85f), 1, 0.08f, 0f, 6.5f, 0.2f, 0.03f, 0f, 0f));
        }
        // The named effects (and the parts that come with them) built on a creature, scaled up for a big one.
        internal static List<FxRig> AttachTo(Character creature, string[] names, float scale)
        {
            // Builds rigs straight onto the creature without touching Active, driven or the
            // driver, so the caller owns the returned rigs. Also parts are followed one level deep
            // only, and the command's checks are not applied here: Note defs have no Build and add
            // nothing, while hidden defs are built.
            var rigs = new List<FxRig>();
            if (creature == null || names == null) return rigs;
            foreach (var name in names)
            {
                var def = Find(name);
                if (def == null) continue;
                if (def.Build != null) rigs.AddRange(BuildRigs(def, creature));
                if (def.Also != null)
                {
                    foreach (var extra in def.Also)
                    {
                        var part = Find(extra);
                        if (part != null && part.Build != null) rigs.AddRange(BuildRigs(part, creature));
                    }
                }
            }
            // Scales up only; 1.01 or less leaves the rigs as built. For example, 1.5 multiplies
            // sizes, radii, trail widths and light ranges by 1.5.
            if (scale > 1.01f)
            {
                foreach (var rig in rigs)
                {
                    if (rig != null) ScaleEffects(rig.gameObject, scale);
                }
            }
            return rigs;
        }
        /// <summary>
        /// Only particle systems in Local scaling mode are changed; systems in other modes are
        /// skipped. Every call multiplies again, so scaling the same rig twice compounds.
        /// </summary>
        private static void ScaleEffects(GameObject root, float scale)
        {
            foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                if (main.scalingMode != ParticleSystemScalingMode.Local) continue;
                main.startSizeMultiplier *= scale;
                var shape = system.shape;
                if (shape.enabled)
                {
                    shape.radius *= scale;
                    shape.scale *= scale;
                    shape.position *= scale;
                }
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.maxParticleSize *= scale;
                var trails = system.trails;
                if (trails.enabled) trails.widthOverTrailMultiplier *= scale;
            }
            foreach (var trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.widthMultiplier *= scale;
            }
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                light.range *= scale;
            }
        }
        private static Gradient FireRamp(Color hot, Color mid, Color cool)
        {
            // A three-key ramp used only for the inferno wisps' embers.
            return HandFlames.Ramp(0f, hot, 0.9f, 0.22f, mid, 0.8f, 1f, cool, 0f);
        }
        // The game's gradient flame (the Dyrnwyn sword's, else the torch's), emptied of its children and coloured
        // through its custom data.
        private static ParticleSystem FireLayer(Transform parent, Gradient core, Gradient edge)
        {
            // Tries the sword's flame first, then the torch's. Null when neither is found.
            var flame = Fx.CloneSystem("SwordDyrnwyn", "flameball_flipbook_gradient", "Burny vfx") ?? Fx.CloneSystem("fx_Torch_Basic", "flameball_flipbook_gradient", null);
            if (flame == null) return null;
            // Goes from the last child back to the first, because DestroyImmediate takes each
            // child out of childCount at once.
            for (int i = flame.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(flame.transform.GetChild(i).gameObject);
            }
            // Stopped and cleared so no particles from the clone are left when it is moved under
            // the new parent.
            flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            flame.transform.SetParent(parent, false);
            flame.transform.localPosition = Vector3.zero;
            flame.transform.localRotation = Quaternion.identity;
            flame.transform.localScale = Vector3.one;
            var custom = flame.customData;
            custom.enabled = true;
            custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            custom.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(core));
            custom.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
            custom.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(edge));
            return flame;
        }
        /// <summary>
        /// The core and edge ramps use channel values above 1 for a bright centre. The palm flame,
        /// two lamps, two flares and the sparks are built once per hand rig, then ten wisps.
        /// </summary>
        private static void Inferno(FxRig rig, Player p, bool left)
        {
            var hot = new Color(1f, 0.93f, 0.55f);
            var white = HandFlames.Ramp(0f, Color.white, 0.9f, 0.22f, Color.white, 0.8f, 1f, Color.white, 0f);
            var core = WeaponKit.Ramp(new Color(2f, 1.5f, 0.45f), new Color(1f, 0.3f, 0.02f));
            var edge = WeaponKit.Ramp(new Color(1.9f, 0.45f, 0.02f), new Color(0.7f, 0.07f, 0f));
            FxKit.Try("inferno", "palm flame", () =>
            {
                var flame = FireLayer(rig.transform, core, edge);
                if (flame != null)
                {
                    HandFlames.Setup(flame, 0.15f, 0.35f, 0.7f, 18f, 0.05f, 0.7f, true, white, 0f, 0.1f, 0.5f,
                        new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.2f)));
                    return;
                }
                // Logged only when neither flame source exists. The lights, glows, sparks and
                // wisps are still built.
                Host.Log.LogWarning("ScrollFx inferno: the game's gradient flame was not found.");
            });
            FxKit.Try("inferno", "light", () => Px.Lamp(rig.transform, new Color(1f, 0.5f, 0.12f), 5f, 1.7f, Vector3.zero, rig.Ticks, false));
            FxKit.Try("inferno", "gold light", () => Px.Lamp(rig.transform, new Color(1f, 0.72f, 0.22f), 3.5f, 1.2f, Vector3.zero, rig.Ticks, false));
            FxKit.Try("inferno", "glow", () =>
                Px.Flare(rig.transform, new Color(1f, 0.4f, 0.08f, 0.2f), 0.7f, Vector3.zero, "inferno glow", rig.Ticks, false, false));
            FxKit.Try("inferno", "gold glow", () =>
                Px.Flare(rig.transform, new Color(1f, 0.62f, 0.15f, 0.11f), 0.9f, Vector3.zero, "inferno gold glow", rig.Ticks, false, false));
            FxKit.Try("inferno", "gold sparks", () =>
            {
                // Gold sparks in world space from a sphere of radius 0.08, with a random start
                // rotation, fading, drifting and wandering.
                var sparks = Px.Emitter(rig.transform, "inferno gold sparks", WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.06f);
                Px.Configure(sparks, true, 0.9f, 1.7f, 0.05f, 0.3f, 0.014f, 0.03f, 16f, 100);
                var shape = sparks.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.08f;
                shape.radiusThickness = 1f;
                var main = sparks.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.12f, 1f), new Color(1f, 0.88f, 0.38f, 1f));
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                Px.Fade(sparks, 0.1f, 0.5f);
                Px.Drift(sparks, 0.4f);
                Px.Wander(sparks, 0.12f, 0.6f);
                sparks.Play(true);
            });
            // Ten small fires that travel along the arm from the hand to the shoulder and back, winding round it.
            for (int i = 0; i < 10; i++)
            {
                // A copy of the loop index, so each closure keeps its own wisp number.
                int k = i;
                FxKit.Try("inferno", "wisp " + k, () =>
                {
                    var wisp = new GameObject("TD inferno wisp " + k).transform;
                    wisp.SetParent(rig.transform, false);
                    var flame = FireLayer(wisp, core, edge);
                    if (flame != null)
                    {
                        // Flame size changes with k % 3: 0.030, 0.032 or 0.034.
                        HandFlames.Setup(flame, 0.03f + 0.002f * (k % 3), 0.2f, 0.4f, 26f, 0.004f, 0.12f, false, white, 0f, 0.02f, 0.25f,
                            new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.15f)));
                    }
                    // The embers layer and the thread below are built even if the flame could not
                    // be made.
                    var embers = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", wisp);
                    if (embers != null)
                    {
                        HandFlames.Setup(embers, 0.01f, 0.3f, 0.6f, 14f, 0.006f, 0.2f, false,
                            FireRamp(hot, new Color(1f, 0.55f, 0.1f), new Color(0.7f, 0.1f, 0.02f)), 0.02f, 0.2f, 0.5f, null);
                    }
                    FxKit.Try("inferno", "thread " + k, () =>
                        FxKit.Trail(wisp, FxKit.SoftRibbons(), FxKit.Soft(new Color(1f, 0.62f, 0.2f), 0.9f), 0.2f, 0.012f, false));
                    // k*5%4 cycles 0, 1, 2, 3, so the radii are 0.045, about 0.057, about 0.068
                    // and 0.08, then repeat from k = 4. Spin alternates sign, so wisp 0 turns at 7
                    // and wisp 1 at -7.9. Travel and phase grow with k so no two wisps move in
                    // step.
                    float radius = 0.045f + 0.035f * (k * 5 % 4) / 3f;
                    float spin = (7f + 0.9f * k) * (k % 2 == 0 ? 1f : -1f);
                    float travel = 1.6f + 0.3f * k;
                    float phase = k * 0.63f;
                    // Each tick rebuilds the arm from the followed hand: its parent is taken as
                    // the forearm and the grandparent as the upper arm. A missing bone is replaced
                    // by a point 0.25 below the hand or 0.3 above the elbow.
                    rig.Ticks.Add(t =>
                    {
                        var hand = rig.Follow;
                        if (hand == null || wisp == null) return;
                        var forearm = hand.parent;
                        var upperArm = forearm != null ? forearm.parent : null;
                        var handAt = hand.position;
                        var elbowAt = forearm != null ? forearm.position : handAt + Vector3.down * 0.25f;
                        var shoulderAt = upperArm != null ? upperArm.position : elbowAt + Vector3.up * 0.3f;
                        float lower = (elbowAt - handAt).magnitude;
                        float upper = (shoulderAt - elbowAt).magnitude;
                        // Stops when a segment has almost no length, which also keeps the division
                        // below from using zero.
                        if (lower < 0.0001f || upper < 0.0001f) return;
                        // Maps the sine to 0..1 of the whole arm length. Example: lower 0.25 and
                        // upper 0.3 with the sine at 0 gives 0.275, which is 2.5 cm past the
                        // elbow, on the upper arm.
                        float along = (0.5f + 0.5f * Mathf.Sin(t * travel + phase)) * (lower + upper);
                        Vector3 axis, at;
                        if (along <= lower)
                        {
                            axis = (elbowAt - handAt) / lower;
                            at = handAt + axis * along;
                        }
                        else
                        {
                            axis = (shoulderAt - elbowAt) / upper;
                            at = elbowAt + axis * (along - lower);
                        }
                        var side = Vector3.Cross(axis, Vector3.up);
                        // Crossing with up fails when the arm is nearly vertical: a squared length
                        // under 0.01 means within about 6 degrees. The world x axis is used then.
                        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(axis, Vector3.right);
                        side.Normalize();
                        var up = Vector3.Cross(axis, side);
                        float angle = t * spin + phase;
                        // The circle's size follows the rig's vertical scale and pulses 25% either
                        // way.
                        float reach = radius * rig.transform.lossyScale.y * (1f + 0.25f * Mathf.Sin(t * 2.1f + phase));
                        wisp.position = at + (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * reach;
                    });
                });
            }
        }
        // Three copies of the game's bronze arrow, glossed green, flying on loops round the body.
        private static void HunterArrows(FxRig rig, Player p, bool left)
        {
            // Looks for the bronze arrow under two prefab names. Without a ZNetScene no arrows are
            // made.
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab("bow_projectile_bronze") ?? scene.GetPrefab("ArrowBronze") : null;
            var meshes = new List<Mesh>();
            var materials = new List<Material[]>();
            var parts = new List<Matrix4x4>();
            if (prefab != null)
            {
                foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    var renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null || filter.sharedMesh == null) continue;
                    meshes.Add(filter.sharedMesh);
                    materials.Add(renderer.sharedMaterials);
                    // The part-to-root matrix, which does not depend on where the prefab itself
                    // sits in the world.
                    parts.Add(prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix);
                }
            }
            // With no arrow model, no arrows are made, but the hunter hands and the shot streaks
            // do not depend on this.
            if (meshes.Count == 0)
            {
                Host.Log.LogWarning("ScrollFx hunter: the game's arrow model (bow_projectile_bronze / ArrowBronze) was not found.");
                return;
            }
            // Root-space bounds over all eight corners of every part's own bounds. The bits pick
            // the sign per axis; for example, corner 5 (binary 101) is +x, -y, +z.
            var bounds = default(Bounds);
            bool first = true;
            for (int m = 0; m < meshes.Count; m++)
            {
                var box = meshes[m].bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    var point = parts[m].MultiplyPoint3x4(box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
                    if (first)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            // The longest axis is taken as the arrow's length. On ties x wins over y, and y over
            // z.
            int axis = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0 : bounds.size.y >= bounds.size.z ? 1 : 2;
            var along = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            float length = Mathf.Max(0.01f, bounds.size[axis]);
            // If measuring fails or finds no vertices near an end, the tip is assumed to be at the
            // + end.
            float tip = 1f;
            string how = "assumed";
            // The tip is the narrower end: compare how far the vertices near each end lie from the arrow's middle line.
            try
            {
                float low = bounds.min[axis];
                float high = bounds.max[axis];
                float lowSum = 0f, highSum = 0f;
                int lowCount = 0, highCount = 0;
                // The bounds centre with its part along the axis removed: the point the middle
                // line passes through.
                var middle = bounds.center - along * Vector3.Dot(bounds.center, along);
                for (int m = 0; m < meshes.Count; m++)
                {
                    // Unreadable meshes cannot give their vertices, so they are skipped.
                    if (!meshes[m].isReadable) continue;
                    foreach (var vertex in meshes[m].vertices)
                    {
                        var point = parts[m].MultiplyPoint3x4(vertex);
                        float at = Vector3.Dot(point, along);
                        float off = (point - along * at - middle).magnitude;
                        // Each end zone is 12% of the length; for an arrow 0.8 long, vertices
                        // within 0.096 of either end are counted.
                        if (at < low + length * 0.12f)
                        {
                            lowSum += off;
                            lowCount++;
                        }
                        else if (at > high - length * 0.12f)
                        {
                            highSum += off;
                            highCount++;
                        }
                    }
                }
                if (lowCount > 0 && highCount > 0)
                {
                    // The end whose vertices lie closer to the middle line on average is the tip.
                    // A tie picks the + end.
                    tip = highSum / highCount <= lowSum / lowCount ? 1f : -1f;
                    how = "measured";
                }
            }
            catch (Exception x)
            {
                Host.Log.LogWarning("ScrollFx hunter: the arrow's tip could not be measured: " + x.Message);
            }
            // Scales the model so its longest side is 0.16 m; a model 0.8 long gets size 0.2.
            float size = 0.16f / length;
            // Turns the tip onto local forward, so pointing the arrow transform along its path
            // points the tip forward.
            var turn = Quaternion.FromToRotation(along * tip, Vector3.forward);
            Host.Log.LogInfo("ScrollFx hunter: arrow model " + length.ToString("0.000") + " m long along "
                + (axis == 0 ? "x" : axis == 1 ? "y" : "z") + ", tip at the " + (tip > 0f ? "+" : "-") + " end (" + how + "), made "
                + (length * size).ToString("0.000") + " m.");
            var greens = new List<Material[]>();
            foreach (var set in materials)
            {
                var copy = new Material[set.Length];
                for (int i = 0; i < set.Length; i++)
                {
                    // Each material is copied so GreenGloss never touches the prefab's shared
                    // ones. Empty slots stay null to keep each renderer's slot count.
                    copy[i] = set[i] != null ? new Material(set[i]) : null;
                    if (copy[i] != null) GreenGloss(copy[i]);
                }
                greens.Add(copy);
            }
            // Per-arrow orbit values, indexed by arrow. Three arrows are made, one for each entry.
            float[] radius = { 0.42f, 0.5f, 0.46f };
            float[] centre = { -0.2f, -0.3f, -0.1f };
            float[] range = { 0.75f, 0.7f, 0.65f };
            float[] climb = { 1.1f, 1.55f, 0.85f };
            float[] speed = { 6.4f, -7.6f, 5.6f };
            for (int i = 0; i < radius.Length; i++)
            {
                int k = i;
                FxKit.Try("hunter", "arrow " + k, () =>
                {
                    var arrow = new GameObject("TD hunter arrow " + k).transform;
                    arrow.SetParent(rig.transform, false);
                    var model = new GameObject("TD arrow model").transform;
                    model.SetParent(arrow, false);
                    model.localRotation = turn;
                    model.localScale = Vector3.one * size;
                    // Puts the centre of the model's bounds at the arrow transform's origin, so
                    // the arrow turns about its middle.
                    model.localPosition = -(turn * (bounds.center * size));
                    for (int m = 0; m < meshes.Count; m++)
                    {
                        var part = new GameObject("TD arrow part").transform;
                        part.SetParent(model, false);
                        var matrix = parts[m];
                        // Splits each part matrix into position (column 3), rotation (forward is
                        // column 2, up is column 1) and scale (the column lengths).
                        part.localPosition = matrix.GetColumn(3);
                        part.localRotation = Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
                        part.localScale = new Vector3(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
                        part.gameObject.AddComponent<MeshFilter>().sharedMesh = meshes[m];
                        var partRenderer = (Renderer)part.gameObject.AddComponent<MeshRenderer>();
                        partRenderer.sharedMaterials = greens[m];
                        partRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        partRenderer.receiveShadows = false;
                    }
                    Px.Flare(arrow, new Color(0.6f, 1f, 0.35f, 0.25f), 0.09f, Vector3.zero, "hunter arrow glow", rig.Ticks, false, true);
                    var sparks = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", arrow);
                    if (sparks != null)
                    {
                        HandFlames.Setup(sparks, 0.011f, 0.35f, 0.7f, 70f, 0.01f, 0.1f, false,
                            HandFlames.Ramp(0f, new Color(1f, 1f, 0.7f), 1f, 0.3f, new Color(0.65f, 1f, 0.3f), 0.9f, 1f, new Color(0.2f, 0.6f, 0.1f), 0f),
                            0f, 0.1f, 0.5f, null);
                    }
                    // Spreads the three arrows' phases about a third of a turn apart.
                    float phase = k * 2.09f;
                    // Returns an offset in rig space: a circle whose reach varies by 10%, around a
                    // height that moves between centre - range and centre + range.
                    Func<float, Vector3> orbit = time =>
                    {
                        float angle = time * speed[k] + phase;
                        float reach = radius[k] * (1f + 0.1f * Mathf.Sin(time * 2.7f + phase));
                        return new Vector3(Mathf.Cos(angle) * reach, centre[k] + range[k] * Mathf.Sin(time * climb[k] + phase * 1.3f), Mathf.Sin(angle) * reach);
                    };
                    // The position follows the rig's scale. The arrow faces the point its orbit
                    // reaches 0.03 s later; when the two points coincide the old heading is kept.
                    rig.Ticks.Add(t =>
                    {
                        if (arrow == null) return;
                        float scale = rig.transform.lossyScale.y;
                        var now = orbit(t);
                        var next = orbit(t + 0.03f);
                        arrow.localPosition = now * scale;
                        var heading = next - now;
                        if (heading.sqrMagnitude > 1e-08f) arrow.localRotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
                    });
                });
            }
        }
        /// <summary>
        /// Sets only the first colour property the shader has, and only the first of the two
        /// smoothness names. _Metallic and emission are set when present. The log line lists what
        /// was set.
        /// </summary>
        private static void GreenGloss(Material m)
        {
            var set = new System.Text.StringBuilder();
            foreach (var property in new string[] { "_Color", "_BaseColor", "_TintColor" })
            {
                if (m.HasProperty(property))
                {
                    m.SetColor(property, new Color(1.1f, 2f, 0.7f, 1f));
                    set.Append(property).Append(' ');
                    break;
                }
            }
            foreach (var property in new string[] { "_Glossiness", "_Smoothness" })
            {
                if (m.HasProperty(property))
                {
                    m.SetFloat(property, 0.65f);
                    set.Append(property).Append(' ');
                    break;
                }
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0.35f);
                set.Append("_Metallic ");
            }
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", new Color(0.12f, 0.4f, 0.05f));
                set.Append("_EmissionColor ");
            }
            Host.Log.LogInfo("ScrollFx hunter: arrow material " + m.name + " (shader " + (m.shader != null ? m.shader.name : "?") + "), set: "
                + (set.Length > 0 ? set.ToString().Trim() : "nothing, the shader has none of the usual properties") + ".");
        }
        // Hunter: every arrow or bolt the local player shoots leaves a streak.
        internal static void OnProjectile(Projectile projectile, Character owner, ItemDrop.ItemData item)
        {
            // Only the local player's shots count, and only while hunter is in Active. A null item
            // or a missing shared-data block counts as no skill, so no streak is made.
            if (projectile == null || owner == null || owner != Player.m_localPlayer || !Active.Contains("hunter")) return;
            switch (item != null && item.m_shared != null ? item.m_shared.m_skillType : Skills.SkillType.None)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    FxKit.Try("hunter", "arrow streak", () =>
                    {
                        // The streak has its own host rather than hanging on the projectile. The
                        // trail time and the follower's Linger are both 1.2 s.
                        var host = new GameObject("TD arrow streak");
                        host.transform.position = projectile.transform.position;
                        var follower = host.AddComponent<TrailFollower>();
                        follower.Target = projectile.transform;
                        follower.Linger = 1.2f;
                        FxKit.Trail(host.transform, FxKit.SoftRibbons(), FxKit.Soft(new Color(0.75f, 1f, 0.4f), 0.9f), 1.2f, 0.06f, false);
                    });
                    return;
            }
        }
        private static bool ShardSource()
        {
            // Cached after the first success. A failure caches nothing, so the next call searches
            // again.
            if (shardMesh != null && shardMaterial != null) return true;
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab("staff_iceshard_projectile") : null;
            if (prefab == null) return false;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Takes the first part with a renderer, a mesh and a material, and reads that
                // part's local scale.
                if (renderer == null || filter.sharedMesh == null || renderer.sharedMaterial == null) continue;
                shardMesh = filter.sharedMesh;
                shardMaterial = renderer.sharedMaterial;
                shardScale = filter.transform.localScale;
                return true;
            }
            return false;
        }
        private static Vector3 ShardScale(float length)
        {
            // Stretches the prefab scale evenly so its z becomes 'length'. With the default (0.1,
            // 0.1, 1) and length 0.13, the result is (0.013, 0.013, 0.13).
            return shardScale * (length / Mathf.Max(0.01f, shardScale.z));
        }
        // One of the game's ice shards, the given length long; no shard is made without the game's own.
        private static Transform Shard(Transform parent, float length, string name)
        {
            // Throws rather than returning null, so the caller's build of that part stops at this
            // point.
            if (!ShardSource()) throw new InvalidOperationException("the game's ice shard (staff_iceshard_projectile) was not found");
            var shard = new GameObject(name);
            shard.transform.SetParent(parent, false);
            shard.AddComponent<MeshFilter>().sharedMesh = shardMesh;
            var renderer = (Renderer)shard.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = shardMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            shard.transform.localScale = ShardScale(length);
            return shard.transform;
        }
        // 0 to 1 over half a second, held, then back to 0 over the last 0.7 s of each period.
        private static float Cycle(float t, float phase, float period)
        {
            // With period 4.5: 0.25 s into the cycle gives 0.5, anything from 0.5 to 3.8 gives 1,
            // and 4.15 gives 0.35 / 0.7 = 0.5. Phase shifts where each shard is in its cycle.
            float at = Mathf.Repeat(t + phase, period);
            return Mathf.Clamp01(at / 0.5f) * Mathf.Clamp01((period - at) / 0.7f);
        }
        // A point along the arm, 0 at the hand and 1 at the shoulder, and the arm's direction there.
        private static bool ArmPoint(FxRig rig, float s, out Vector3 point, out Vector3 axis)
        {
            // Defaults are set first so the out values hold something even when false is returned.
            // False comes back with no followed transform or a segment of almost no length. A
            // missing forearm puts the elbow 0.25 above the hand. s is clamped to 0..1.
            point = Vector3.zero;
            axis = Vector3.up;
            var hand = rig.Follow;
            if (hand == null) return false;
            var forearm = hand.parent;
            var upperArm = forearm != null ? forearm.parent : null;
            var handAt = hand.position;
            var elbowAt = forearm != null ? forearm.position : handAt + Vector3.up * 0.25f;
            var shoulderAt = upperArm != null ? upperArm.position : elbowAt + Vector3.up * 0.3f;
            float lower = (elbowAt - handAt).magnitude;
            float upper = (shoulderAt - elbowAt).magnitude;
            if (lower < 0.0001f || upper < 0.0001f) return false;
            float along = Mathf.Clamp01(s) * (lower + upper);
            if (along <= lower)
            {
                axis = (elbowAt - handAt) / lower;
                point = handAt + axis * along;
            }
            else
            {
                axis = (shoulderAt - elbowAt) / upper;
                point = elbowAt + axis * (along - lower);
            }
            return true;
        }
        private static void Across(Vector3 axis, out Vector3 u, out Vector3 v)
        {
            // Two axes across the arm. u falls back to the world x axis when the arm is nearly
            // vertical. Because axis and u are unit length and at right angles, v comes out unit
            // length too.
            u = Vector3.Cross(axis, Vector3.up);
            if (u.sqrMagnitude < 0.01f) u = Vector3.Cross(axis, Vector3.right);
            u.Normalize();
            v = Vector3.Cross(axis, u);
        }
        private static void Miasma(FxRig rig, Player p, bool left)
        {
            // Ten puffs of trailing smoke circle the chest rig; the even-numbered ones also carry
            // dots.
            var anchor = rig.transform;
            for (int i = 0; i < 10; i++)
            {
                int k = i;
                FxKit.Try("miasma", "cloud " + k, () =>
                {
                    var puff = new GameObject("TD miasma cloud " + k).transform;
                    puff.SetParent(anchor, false);
                    ToxicSmoke(puff, 0.06f, 12f, 0.25f, 0.4f, true, 1.6f, 2.4f, 6f);
                    if (k % 2 == 0)
                    {
                        Motes(puff, "miasma dots", new Color(0.3f, 1f, 0.25f, 0.8f), new Color(0.7f, 1f, 0.5f, 0.8f), 0.08f, 1f, 6f, 0.3f, 0.015f, 0.035f, Vector3.zero, true);
                    }
                    // The per-puff values come from small modular sequences. For k = 1: radius 0.4
                    // + 0.022*7 = 0.554, centre -0.35 + 0.05*5 = -0.1, range 0.5 + 0.04*3 = 0.62,
                    // climb 0.93, speed -4.95.
                    float radius = 0.4f + 0.022f * (k * 7 % 9);
                    float centre = -0.35f + 0.05f * (k * 5 % 7);
                    float range = 0.5f + 0.04f * (k * 3 % 8);
                    float climb = 0.8f + 0.13f * k;
                    float speed = (4.6f + 0.35f * k) * (k % 2 == 0 ? 1f : -1f);
                    float phase = k * 0.628f;
                    rig.Ticks.Add(t =>
                    {
                        if (puff == null) return;
                        float angle = t * speed + phase;
                        float reach = radius * (1f + 0.1f * Mathf.Sin(t * 2.7f + phase));
                        float scale = rig.transform.lossyScale.y;
                        // The whole orbit, height included, is scaled by the rig's vertical scale.
                        puff.localPosition = new Vector3(Mathf.Cos(angle) * reach, centre + range * Mathf.Sin(t * climb + phase * 1.3f), Mathf.Sin(angle) * reach) * scale;
                    });
                });
            }
            FxKit.Try("miasma", "light", () => Px.Lamp(anchor, new Color(0.35f, 1f, 0.25f), 3.5f, 0.8f, new Vector3(0f, -0.3f, 0f), rig.Ticks, false));
        }
        // Where the frost plate's shard of the given rank is, and how far it is shown.
        internal static bool PlateShard(int rank, out Vector3 position, out float shown)
        {
            // The outs default to zero before any check. Rank is clamped, so -1 reads rank 0
            // (shard 4) and 12 reads rank 9 (shard 9). False when that holder is missing or
            // destroyed.
            position = Vector3.zero;
            shown = 0f;
            rank = Mathf.Clamp(rank, 0, 9);
            var holder = plateHolders[plateOrder[rank]];
            if (holder == null) return false;
            position = holder.position;
            shown = plateShown[plateOrder[rank]];
            return true;
        }
        internal static Transform IceShard(Transform parent, float length, string name)
        {
            // A pass-through to Shard for other code. It throws the same way when the game's shard
            // is missing.
            return Shard(parent, length, name);
        }
        private static void FrostPlate(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            // The inverse of plateOrder: rankOf[4] = 0, rankOf[5] = 1, rankOf[3] = 2, and so on.
            var rankOf = new int[10];
            for (int i = 0; i < 10; i++) rankOf[plateOrder[i]] = i;
            for (int i = 0; i < 10; i++)
            {
                int k = i;
                // Cleared before building, so a shard that fails leaves no holder from an earlier
                // build behind.
                plateHolders[k] = null;
                plateShown[k] = 1f;
                FxKit.Try("frostplate", "shard " + k, () =>
                {
                    // Lengths cycle through 0.13, about 0.147, about 0.163 and 0.18 as k*3%4 steps
                    // through 0, 3, 2, 1.
                    float length = 0.13f + 0.05f * (k * 3 % 4) / 3f;
                    var holder = new GameObject("TD frost plate " + k).transform;
                    holder.SetParent(anchor, false);
                    plateHolders[k] = holder;
                    var shard = Shard(holder, length, "TD frost plate shard " + k);
                    // Read once at build time: with a shard count in use, each glow and thread is
                    // made smaller and fainter.
                    bool quiet = PlateCount != null;
                    FxKit.Try("frostplate", "glow " + k, () =>
                        Px.Flare(holder, new Color(0.5f, 0.9f, 1f, quiet ? 0.08f : 0.2f), quiet ? 0.15f : 0.22f, Vector3.zero, "frost plate glow", rig.Ticks, false, true));
                    FxKit.Try("frostplate", "thread " + k, () =>
                        FxKit.Trail(holder, FxKit.SoftRibbons(), FxKit.Soft(new Color(0.55f, 0.92f, 1f), quiet ? 0.3f : 0.8f), quiet ? 0.1f : 0.4f, quiet ? 0.012f : 0.02f, false));
                    // A fan from -1.1 rad for shard 0 to +1.1 rad for shard 9, about 0.244 rad
                    // apart, which each shard then sways 0.55 either way.
                    float baseAngle = (k / 9f - 0.5f) * 2.2f;
                    float phase = k * 1.37f;
                    rig.Ticks.Add(t =>
                    {
                        if (holder == null) return;
                        float angle = baseAngle + 0.55f * Mathf.Sin(t * 0.45f + phase);
                        float reach = 0.58f + 0.1f * Mathf.Sin(t * 0.8f + phase * 1.7f);
                        float height = 1.38f + 0.2f * Mathf.Sin(t * 0.6f + phase * 0.7f) + 0.08f * Mathf.Cos(angle);
                        // A negative z puts the shards behind the body: angle 0 is straight back,
                        // at a reach of 0.58 plus or minus 0.1 and a height around 1.38.
                        holder.localPosition = new Vector3(Mathf.Sin(angle) * reach, height, -Mathf.Cos(angle) * reach);
                        holder.localRotation = Quaternion.LookRotation(new Vector3(Mathf.Sin(angle), 0.45f + 0.25f * Mathf.Sin(t * 0.9f + phase), -Mathf.Cos(angle)).normalized);
                        float shown = 1f;
                        if (PlateCount != null)
                        {
                            // A shard is wanted when its rank is below the count. With
                            // PlateCount() = 3, ranks 0 to 2 are wanted, which are shards 4, 5 and
                            // 3.
                            plateShown[k] = Mathf.MoveTowards(plateShown[k], rankOf[k] < PlateCount() ? 1f : 0f, Time.deltaTime * 4f);
                            shown = plateShown[k];
                            bool visible = shown > 0.02f;
                            // Below 0.02 the holder is switched off, hiding the shard with its
                            // glow and thread. This tick lives on the rig, so it keeps running and
                            // can fade the shard back in.
                            if (holder.gameObject.activeSelf != visible) holder.gameObject.SetActive(visible);
                        }
                        // A slow 6% breathing times the shown amount, with a floor of 0.001 so the
                        // scale never reaches zero.
                        shard.localScale = ShardScale(length) * (0.94f + 0.06f * Mathf.Sin(t * 1.9f + phase)) * Mathf.Max(shown, 0.001f);
                    });
                });
            }
            // Three lamps behind the back at x = -0.5, 0 and 0.5, 1.35 up.
            for (int i = 0; i < 3; i++)
            {
                int k = i;
                FxKit.Try("frostplate", "light " + k, () =>
                    Px.Lamp(anchor, new Color(0.45f, 0.85f, 1f), 3.5f, 0.8f, new Vector3((k - 1) * 0.5f, 1.35f, -0.55f), rig.Ticks, false));
            }
        }
        private static void ShoulderSpikes(FxRig rig, Player p, bool left)
        {
            // Five shards: the first three come out of the shoulder, the last two out of the upper
            // arm. Spikes that fail to build stay null and are skipped by the tick.
            var anchor = rig.transform;
            float[] length = { 0.18f, 0.13f, 0.11f, 0.12f, 0.1f };
            var spikes = new Transform[length.Length];
            for (int i = 0; i < spikes.Length; i++)
            {
                int k = i;
                FxKit.Try("shoulderspikes", "spike " + k, () => spikes[k] = Shard(anchor, length[k], "TD shoulder spike " + k));
            }
            FxKit.Try("shoulderspikes", "glow", () =>
                Px.Flare(anchor, new Color(0.5f, 0.9f, 1f, 0.14f), 0.4f, Vector3.zero, "shoulder glow", rig.Ticks, false, true));
            FxKit.Try("shoulderspikes", "light", () =>
                Px.Lamp(anchor, new Color(0.45f, 0.85f, 1f), 2.5f, 0.6f, new Vector3(0f, 0.1f, 0f), rig.Ticks, false));
            rig.Ticks.Add(t =>
            {
                var hand = rig.Follow;
                var owner = rig.Owner;
                // The shoulder is the hand's grandparent transform. Without it the tick does
                // nothing, and the spikes keep their last place.
                if (hand == null || owner == null || hand.parent == null || hand.parent.parent == null) return;
                var shoulder = hand.parent.parent.position;
                var body = owner.transform.position;
                var outward = new Vector3(shoulder.x - body.x, 0f, shoulder.z - body.z);
                // Points horizontally from the body's centre to the shoulder. When the two nearly
                // coincide, it falls back to the owner's right, flipped for the left rig.
                outward = outward.sqrMagnitude < 0.0001f ? owner.transform.right * (left ? -1f : 1f) : outward.normalized;
                var back = -owner.transform.forward;
                float scale = owner.transform.lossyScale.y;
                anchor.position = shoulder + outward * 0.1f * scale;
                var top = shoulder + (outward * 0.1f + Vector3.up * 0.06f) * scale;
                Vector3 armAt, armAxis;
                // 0.75 of the way from hand to shoulder is on the upper arm whenever the upper arm
                // is at least a third of the arm's length.
                bool onArm = ArmPoint(rig, 0.75f, out armAt, out armAxis);
                var armBase = armAt + outward * 0.12f * scale;
                Vector3[] dirs =
                {
                    (outward * 0.5f + Vector3.up).normalized,
                    (outward + Vector3.up * 0.35f).normalized,
                    (outward * 0.7f + back * 0.7f + Vector3.up * 0.2f).normalized,
                    (outward + Vector3.up * 0.3f).normalized,
                    (outward * 0.8f - Vector3.up * 0.1f + back * 0.5f).normalized
                };
                for (int s = 0; s < spikes.Length; s++)
                {
                    if (spikes[s] == null) continue;
                    // The arm spikes move only when ArmPoint succeeds.
                    if (s < 3 || onArm)
                    {
                        var from = s < 3 ? top : armBase;
                        // Each spike's centre sits half its length plus 5 cm out along its
                        // direction, so its base starts near the shoulder or arm point.
                        spikes[s].position = from + dirs[s] * (length[s] * 0.5f + 0.05f) * scale;
                        spikes[s].rotation = Quaternion.LookRotation(dirs[s]);
                        spikes[s].localScale = ShardScale(length[s]) * (0.92f + 0.08f * Mathf.Sin(t * 1.6f + s * 1.7f));
                    }
                }
            });
        }
        private static void BogVeil(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            // World-space smoke with 2.2 to 3.2 s lifetimes and 8 particles per metre walked, so a
            // long trail stays behind.
            FxKit.Try("bogveil", "smoke", () => ToxicSmoke(anchor, 0.1f, 10f, 0.35f, 0.6f, true, 2.2f, 3.2f, 8f));
            FxKit.Try("bogveil", "dots", () =>
                Motes(anchor, "bog veil dots", new Color(0.3f, 1f, 0.25f, 0.8f), new Color(0.75f, 1f, 0.5f, 0.8f), 0.12f, 1f, 6f, 0.25f, 0.015f, 0.04f, new Vector3(0f, 0.1f, 0f), true));
            FxKit.Try("bogveil", "light", () => Px.Lamp(anchor, new Color(0.35f, 1f, 0.25f), 2f, 0.5f, new Vector3(0f, 0.1f, 0f), rig.Ticks, false));
        }
        private static void ToxicArms(FxRig rig, Player p, bool left)
        {
            // A child puff that the tick moves along the arm while the rig itself stays on the
            // hand.
            var puff = new GameObject("TD toxic arm puff").transform;
            puff.SetParent(rig.transform, false);
            FxKit.Try("toxicarms", "smoke", () => ToxicSmoke(puff, 0.04f, 9f, 0.25f, 0.4f, true, 2f, 3f, 8f));
            FxKit.Try("toxicarms", "dots", () =>
                Motes(puff, "toxic arm dots", new Color(0.3f, 1f, 0.25f, 0.8f), new Color(0.75f, 1f, 0.5f, 0.8f), 0.05f, 1f, 5f, 0.2f, 0.012f, 0.03f, Vector3.zero, true));
            FxKit.Try("toxicarms", "light", () => Px.Lamp(rig.transform, new Color(0.35f, 1f, 0.25f), 2.5f, 0.6f, Vector3.zero, rig.Ticks, false));
            // The right arm starts 1.6 rad later, so the two puffs are not level.
            float phase = left ? 0f : 1.6f;
            rig.Ticks.Add(t =>
            {
                Vector3 at, axis;
                // s = 0.5 + 0.5 sin sweeps the puff from the hand (0) to the shoulder (1) and
                // back. The tick skips frames where ArmPoint fails.
                if (puff == null || !ArmPoint(rig, 0.5f + 0.5f * Mathf.Sin(t * 0.9f + phase), out at, out axis)) return;
                Vector3 u, v;
                Across(axis, out u, out v);
                float angle = t * 3f + phase;
                // Circles the arm at 6 cm times the rig's scale, at 3 rad per second.
                puff.position = at + (u * Mathf.Cos(angle) + v * Mathf.Sin(angle)) * 0.06f * rig.transform.lossyScale.y;
            });
        }
        private static void HeartWard(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            // Set inside the Try lambdas. A part that fails stays null, and the tick skips it.
            ParticleSystem glow = null;
            ParticleSystem ring = null;
            ParticleSystem heart = null;
            Light lamp = null;
            FxKit.Try("heartward", "glow", () =>
                glow = Px.Flare(anchor, new Color(1f, 0.3f, 0.4f, 0.3f), 0.45f, Vector3.zero, "heart glow", rig.Ticks, false, true));
            FxKit.Try("heartward", "light", () =>
                lamp = Px.Lamp(anchor, new Color(1f, 0.3f, 0.35f), 3.5f, 1f, Vector3.zero, rig.Ticks, true));
            FxKit.Try("heartward", "ring", () =>
            {
                ring = Px.Emitter(anchor, "heart ring", WeaponKit.Disc() ?? WeaponKit.Poof(), ParticleSystemRenderMode.Billboard, 0.05f);
                // The ring emitter is turned 90 degrees about x, and its emission is off: it emits
                // only through the Emit call in the tick.
                ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                var main = ring.main;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 0.9f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.035f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.25f, 0.35f, 0.9f), new Color(1f, 0.6f, 0.65f, 0.9f));
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 80;
                var emission = ring.emission;
                emission.enabled = false;
                var shape = ring.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.05f;
                shape.radiusThickness = 0f;
                shape.arc = 360f;
                Px.Fade(ring, 0.1f, 0.6f);
                ring.Play(true);
            });
            FxKit.Try("heartward", "heart", () =>
            {
                heart = Fx.CloneSystem("fx_boar_pet", "love", null) ?? Fx.CloneSystem("fx_creature_tamed", "love", null);
                // Throws when neither tamed-heart effect exists, so no heart is made; the glow,
                // light and ring do not depend on it.
                if (heart == null) throw new InvalidOperationException("the game's heart (fx_boar_pet / fx_creature_tamed, material love) was not found");
                heart.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                heart.transform.SetParent(anchor, false);
                heart.transform.localPosition = Vector3.zero;
                heart.transform.localRotation = Quaternion.identity;
                heart.transform.localScale = Vector3.one;
                HandFlames.Plain(heart);
                var main = heart.main;
                main.loop = false;
                main.prewarm = false;
                main.startDelay = 0f;
                main.duration = 1f;
                // One particle with a very long life, no speed and no gravity, so the heart is a
                // single still sprite that the tick places and scales.
                main.startLifetime = 100000f;
                main.maxParticles = 1;
                main.startSpeed = 0f;
                main.startRotation = 0f;
                main.startSize3D = false;
                main.startSize = 0.32f;
                main.startColor = new Color(1f, 0.15f, 0.22f, 1f);
                main.gravityModifier = 0f;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                var emission = heart.emission;
                emission.enabled = true;
                emission.rateOverTime = 0f;
                emission.rateOverDistance = 0f;
                // A single burst at time zero makes that one particle.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
                var shape = heart.shape;
                shape.enabled = false;
                var colour = heart.colorOverLifetime;
                colour.enabled = false;
                var grow = heart.sizeOverLifetime;
                grow.enabled = false;
                var velocity = heart.velocityOverLifetime;
                velocity.enabled = false;
                var noise = heart.noise;
                noise.enabled = false;
                heart.Play(false);
            });
            // Two beats and a pause every 1.7 s; a ring of dots goes out on the first beat.
            float lastBeat = -1f;
            // The pulse is two bell curves, a full one at the start of the cycle and a 0.7 one at
            // 0.32 s. For example, at 0.32 s the pulse is about 0.7. The glow grows by up to 40%,
            // the heart scales from 0.85 to about 1.4, and the lamp's intensity runs from 0.7 to
            // about 1.8.
            rig.Ticks.Add(t =>
            {
                var owner = rig.Owner;
                if (owner == null) return;
                float beat = Mathf.Repeat(t, 1.7f);
                float pulse = Mathf.Exp(-Mathf.Pow(beat / 0.1f, 2f)) + 0.7f * Mathf.Exp(-Mathf.Pow((beat - 0.32f) / 0.1f, 2f));
                // 10 cm up with a 5 cm bob, plus half a metre along the owner's forward direction
                // and up to 8 cm of sideways sway.
                var at = new Vector3(0f, 0.1f + 0.05f * Mathf.Sin(t * 1.1f), 0f) + owner.transform.forward * 0.5f + owner.transform.right * (0.08f * Mathf.Sin(t * 0.7f));
                if (glow != null)
                {
                    glow.transform.localPosition = at;
                    glow.transform.localScale = Vector3.one * (1f + 0.4f * pulse);
                }
                if (heart != null)
                {
                    heart.transform.localPosition = at;
                    heart.transform.localScale = Vector3.one * (0.85f + 0.55f * pulse);
                }
                if (lamp != null)
                {
                    lamp.transform.localPosition = at;
                    lamp.intensity = 0.7f + 1.1f * pulse;
                }
                if (ring != null)
                {
                    ring.transform.localPosition = at;
                    float count = Mathf.Floor(t / 1.7f);
                    // Emits once per 1.7 s cycle, inside the first 0.06 s. The floor count keeps a
                    // frame rate that lands twice in that window from emitting twice. lastBeat
                    // starts at -1, so the first cycle emits.
                    if (beat < 0.06f && count != lastBeat)
                    {
                        lastBeat = count;
                        ring.Emit(26);
                    }
                }
            });
        }
        private static void Aegis(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            // All 28 shards hang on one pivot 15 cm below the chest rig, so they turn together.
            var pivot = FxKit.Pivot(anchor, new Vector3(0f, -0.15f, 0f), 0f, 0.5f);
            // 28 shards spread evenly over a ball (golden-angle spiral).
            for (int i = 0; i < 28; i++)
            {
                int k = i;
                FxKit.Try("aegis", "shard " + k, () =>
                {
                    // y runs evenly from 1 - 1/28 (about 0.964) down to about -0.964, and the ring
                    // radius at each height keeps the point on a unit ball.
                    float y = 1f - 2f * (k + 0.5f) / 28f;
                    float ringRadius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                    float angle = k * 2.399963f;
                    var normal = new Vector3(Mathf.Cos(angle) * ringRadius, y, Mathf.Sin(angle) * ringRadius);
                    var tangent = Vector3.Cross(normal, Vector3.up);
                    // Near the top or bottom the cross product with up almost vanishes, so the
                    // world x axis is used instead.
                    if (tangent.sqrMagnitude < 0.01f) tangent = Vector3.right;
                    float length = 0.07f;
                    var shard = Shard(pivot, length, "TD aegis shard " + k);
                    // The ball's radius is 0.6, in the pivot's space.
                    shard.localPosition = normal * 0.6f;
                    shard.localRotation = Quaternion.LookRotation(tangent.normalized, normal);
                    rig.Ticks.Add(t =>
                    {
                        if (shard != null)
                        {
                            // Perlin noise, seeded per shard by k, makes each shard glitter
                            // between 30% and 100% of its size on its own.
                            shard.localScale = ShardScale(length) * (0.3f + 0.7f * Mathf.PerlinNoise(t * 1.8f + k * 3.1f, k * 0.7f));
                        }
                    });
                });
            }
            FxKit.Try("aegis", "glow", () =>
                Px.Flare(anchor, new Color(0.6f, 0.9f, 1f, 0.06f), 1.5f, new Vector3(0f, -0.15f, 0f), "aegis glow", rig.Ticks, false, true));
            FxKit.Try("aegis", "light", () =>
                Px.Lamp(anchor, new Color(0.55f, 0.88f, 1f), 3.5f, 0.5f, new Vector3(0f, -0.15f, 0f), rig.Ticks, true));
        }
        private static void Rime(FxRig rig, Player p, bool left)
        {
            var anchor = rig.transform;
            var shards = new Transform[6];
            var dirs = new Vector3[6];
            var lens = new float[6];
            for (int i = 0; i < 6; i++)
            {
                int k = i;
                // Six fixed directions spread round the hand and tilted a little upward. Lengths
                // cycle through 0.08, 0.105 and 0.13.
                dirs[k] = new Vector3(Mathf.Cos(k * 2.4f) * 0.8f, Mathf.Sin(k * 1.7f) * 0.6f + 0.2f, Mathf.Sin(k * 2.4f) * 0.8f).normalized;
                lens[k] = 0.08f + 0.025f * (k % 3);
                FxKit.Try("rime", "shard " + k, () => shards[k] = Shard(anchor, lens[k], "TD rime shard " + k));
            }
            FxKit.Try("rime", "sparks", () =>
            {
                var sparks = Px.Emitter(anchor, "rime sparks", WeaponKit.Cold() ?? WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.06f);
                Px.Configure(sparks, true, 0.8f, 1.4f, 0.02f, 0.12f, 0.012f, 0.025f, 10f, 60);
                var shape = sparks.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.06f;
                shape.radiusThickness = 1f;
                var main = sparks.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.9f, 1f, 1f), new Color(0.9f, 1f, 1f, 1f));
                Px.Fade(sparks, 0.1f, 0.5f);
                Px.Drift(sparks, 0.15f);
                sparks.Play(true);
            });
            FxKit.Try("rime", "light", () => Px.Lamp(anchor, new Color(0.45f, 0.85f, 1f), 2f, 0.5f, Vector3.zero, rig.Ticks, false));
            rig.Ticks.Add(t =>
            {
                var hand = rig.Follow;
                if (hand == null) return;
                for (int s = 0; s < 6; s++)
                {
                    if (shards[s] == null) continue;
                    // Positions and turns follow the hand's rotation, so the shards keep their
                    // places round the glove. Each sits 10 cm plus half its length out.
                    shards[s].position = hand.position + hand.rotation * (dirs[s] * (0.1f + lens[s] * 0.5f));
                    shards[s].rotation = hand.rotation * Quaternion.LookRotation(dirs[s]);
                    // Each shard starts its 4.5 s grow, hold and melt cycle 0.75 s after the one
                    // before, so they appear and melt one at a time.
                    shards[s].localScale = ShardScale(lens[s]) * Mathf.Max(0.001f, Cycle(t, s * 0.75f, 4.5f));
                }
            });
        }
        private static string Use(string name, string effect, Color ring)
        {
            // Returns the message Command shows as the burst. Sync ignores it.
            var player = Player.m_localPlayer;
            if (!player) return "No player yet.";
            // The game's own one-shot, parented to the player so it follows them.
            var one = Fx.Play(effect, player.transform.position + Vector3.up * 0.95f, Quaternion.identity, 6f, 1f, null);
            // The Unity null test also catches an object that was returned and then destroyed.
            if (!one) return name + ": the game's effect " + effect + " was not found.";
            // Parented keeping its world position, so it starts at chest height, 0.95 up, and then
            // moves with the player.
            one.transform.SetParent(player.transform, worldPositionStays: true);
            one.AddComponent<Timed>().Setup(3.2f, 6f);
            FxKit.Try(name, "ring", () => UseRing(player, ring));
            return name + ": the scroll-use effect plays (" + effect + " round you and a ring of light on the ground); type it again to see it again.";
        }
        // A quick ring of colour lying flat around the player's feet, fading over a second.
        private static void UseRing(Player player, Color colour)
        {
            // One flat particle, size 3.4, living 1.5 s, from a single burst, on a host 7 cm above
            // the feet. The host is destroyed after 3 s.
            var host = new GameObject("TD use ring");
            host.transform.SetParent(player.transform, false);
            host.transform.localPosition = new Vector3(0f, 0.07f, 0f);
            var mat = Fx.Borrow("fx_Torch_Basic", "light_glow");
            var em = Px.Emitter(host.transform, "use ring", mat, ParticleSystemRenderMode.HorizontalBillboard, 0.6f);
            Px.Configure(em, false, 1.5f, 1.5f, 0f, 0f, 3.4f, 3.4f, 0f, 4);
            var main = em.main;
            main.loop = false;
            main.startColor = new Color(colour.r, colour.g, colour.b, 0.55f);
            var emission = em.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            var shape = em.shape;
            shape.enabled = false;
            Px.Fade(em, 0.15f, 0.6f);
            // Growing as it fades.
            Px.Grow(em, 0.2f, 0.85f, 1.2f);
            em.Play(true);
            UnityEngine.Object.Destroy(host, 3f);
        }

        /// <summary>
        /// Runs after the game's Player.OnJump. Any exception is caught and logged here, at most
        /// once every five seconds.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnJump")]
        internal static class JumpPatch
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    OnJump(__instance);
                }
                catch (Exception x)
                {
                    if (Time.unscaledTime < nextWarning) return;
                    nextWarning = Time.unscaledTime + 5f;
                    Host.Log.LogWarning("ScrollFx jump: " + x);
                }
            }
        }

        /// <summary>
        /// Runs after Projectile.Setup. Harmony binds the owner and item arguments by their
        /// parameter names, and errors are caught and throttled the same way as for jumps.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        internal static class ProjectilePatch
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                try
                {
                    OnProjectile(__instance, owner, item);
                }
                catch (Exception x)
                {
                    if (Time.unscaledTime < nextWarning) return;
                    nextWarning = Time.unscaledTime + 5f;
                    Host.Log.LogWarning("ScrollFx projectile: " + x);
                }
            }
        }
    }
}
