/*
 * Sets up sea dens built from castle layouts and a console command that asks for one. Start
 * patches each Harmony class separately, hands four delegates (Find, Raise, Clear and KeeperDead)
 * to SeaDens, and only then turns the feature on, so Register and Release do nothing before it.
 * Register adds infinite-fuel fire prefabs to the scene's prefab tables. Find and Clear use Near,
 * which scans every "it_lev_castle" ZDO by flat distance. Raise either reuses a nearby castle or
 * creates one. A separate Harmony postfix adds an audio component to players on any process that
 * is not a dedicated server.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ObriNia.Dungeons;
using ObriNia.ItIsle;
using static ObriNia.ItIsle.LevPatches;
using static ObriNia.ItIsle.LevBridgePatches;
using static ObriNia.ItIsle.LevDrops;
using static ObriNia.ItIsle.LevSea;
using static ObriNia.ItIsle.LevMenPatches;
using static ObriNia.ItIsle.LevCastlePatches;
using static ObriNia.ItIsle.LevHard;
using static ObriNia.ItIsle.LevAshPatches;
using ObriNia.Sea;
using static ObriNia.Sea.SeaPiecePatches;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class DenPart
    {
        /// <summary>
        /// Radius of open water that GoodPlace demands around a candidate spot; 14 is passed
        /// alongside it unchanged.
        /// </summary>
        private const float Water = 110f;
        /// <summary>
        /// Find rejects a spot if any castle ZDO lies within this flat distance, and the command's
        /// reply quotes the same figure.
        /// </summary>
        private const float Apart = 300f;
        private const float ClearReach = 400f;  // the console clears to this to make another there

        /// <summary>
        /// Set only as the last step of Start, so a Register call made before Start has finished is
        /// skipped.
        /// </summary>
        private static bool on;

        internal const int MistIsland = 7;
        internal const int AshIsland = 8;
        internal static string Bonfire => Host.Id("TD_SeaIslandBonfire");

        /// <summary>
        /// Each patch class is applied on its own, so one that throws is logged and skipped while
        /// the rest still apply.
        /// </summary>
        internal static void Start(Plugin plugin, Harmony harmony)
        {
            plugin.gameObject.AddComponent<LevWatch>();
            Type[] patches =
            {
                typeof(FindOne), typeof(FindMany), typeof(FindCompiler), typeof(CompilerWakes), typeof(Cut),
                typeof(Wake), typeof(NoHand), typeof(NoKey), typeof(NoText), typeof(ChestTry),
                typeof(ChestText), typeof(BeachOnly), typeof(NoSpawns), typeof(Float), typeof(Weather),
                typeof(Where), typeof(Idle), typeof(Returning), typeof(NoDamage), typeof(NoRemove),
                typeof(NoHammer), typeof(NoBreaking), typeof(NoCollapse), typeof(NoAsh), typeof(NoCinders),
                typeof(Still)
            };
            foreach (Type cls in patches)
            {
                try { harmony.CreateClassProcessor(cls).Patch(); }
                catch (Exception e) { Plugin.Log.LogError("IT dens: patch " + cls.Name + " failed and was skipped: " + e.Message); }
            }
            // The delegates are handed over only after patching, and the on flag is set last.
            SeaDens.Find = Find;
            SeaDens.Raise = Raise;
            SeaDens.Clear = Clear;
            SeaDens.KeeperDead = KeeperDead;
            on = true;
        }

        /// <summary>
        /// The private m_namedPrefabs table is read by reflection because Fire writes lookups into
        /// it directly, as well as adding to m_prefabs.
        /// </summary>
        internal static void Register(ZNetScene scene, GameObject storage)
        {
            if (!on) return;
            LevIsland.Register(scene, storage);
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            Fire(scene, storage, named, "bonfire", Bonfire);
            Fire(scene, storage, named, "fire_pit", SeaNames.Fire);
            Fire(scene, storage, named, "piece_groundtorch_wood", SeaNames.Torch);
            Fire(scene, storage, named, "piece_groundtorch_green", SeaNames.TorchGreen);
        }

        internal static void Release()
        {
            if (on) LevIsland.Release();
        }

        /// <summary>
        /// Clones a game fireplace under storage with infinite fuel; only the bonfire also skips
        /// the cover check. If the source is missing or has no Fireplace, it warns and makes
        /// nothing.
        /// </summary>
        private static void Fire(ZNetScene scene, GameObject storage, Dictionary<int, GameObject> named, string source, string name)
        {
            var real = scene.GetPrefab(source);
            if (real == null || real.GetComponent<Fireplace>() == null) { Plugin.Log.LogWarning("IT dens: the game has no fire " + source + ": " + name + " is not made."); return; }
            var mine = UnityEngine.Object.Instantiate(real, storage.transform, false);
            mine.name = name;
            var fire = mine.GetComponent<Fireplace>();
            fire.m_infiniteFuel = true;
            if (name == Bonfire) fire.m_disableCoverCheck = true;
            var nview = mine.GetComponent<ZNetView>();
            if (nview != null) nview.m_persistent = true;
            // The clone is keyed by the stable hash of its new name, and it is added to m_prefabs
            // only once even if Register runs again.
            named[(name).GetStableHashCode()] = mine;
            if (!scene.m_prefabs.Contains(mine)) scene.m_prefabs.Add(mine);
        }

        /// <summary>
        /// Island 6 gives Shadow, 5 gives Mistvale and 2 gives Belmont; any other island, including
        /// 1, Mist and Ash, gives Castle.
        /// </summary>
        private static LevLayout Layout(int island) =>
            island == 6 ? LevLayout.Shadow : island == 5 ? LevLayout.Mistvale : island == 2 ? LevLayout.Belmont : LevLayout.Castle;

        /// <summary>
        /// Ash always gives 6. Islands below 5 map tier t under 7 to Clamp(t-1,0,4), so tier 1
        /// gives 0 and tier 4 gives 3, while tier 7 gives 6. Islands 5, 6 and Mist give 5.
        /// </summary>
        private static int Land(int island, int tier) =>
            island == AshIsland ? 6 : island < 5 ? (tier < 7 ? Mathf.Clamp(tier - 1, 0, 4) : 6) : 5;

        private static bool Find(Vector3 from, Vector3 dir, int island, int tier, out Vector3 middle)
        {
            var layout = Layout(island);
            // Swell counts only for land 3. For example, with Grow 10 and no Swell, reach is 65
            // and the middle lands 265 m ahead at sea level.
            float reach = 55f + layout.Grow + (Land(island, tier) == 3 ? layout.Swell : 0f);
            middle = from + SeaWater.Flat(dir) * (200f + reach);
            middle.y = SeaWater.Level;
            // Land 6 switches to the ash water test, and the spot must also have no castle within
            // Apart.
            return GoodPlace(middle, Land(island, tier) == 6) && Near(middle, Apart).Count == 0;
        }

        internal static bool GoodPlace(Vector3 middle, bool ashlands)
            => ashlands ? SeaAshWater.Open(middle, Water, 14f) : SeaWater.InTheTemperateSea(middle.x, middle.z) && SeaWater.OpenWater(middle, Water, 14f);

        /// <summary>
        /// The variant is 22 for Ash, 11 for Mist and 0 otherwise. With reuse, the first castle
        /// within 100 m whose layout is the same object and whose variant matches is returned
        /// instead of building a new one.
        /// </summary>
        private static ZDOID Raise(Vector3 middle, Vector3 dir, int island, int tier, bool reuse)
        {
            var layout = Layout(island);
            int variant = island == AshIsland ? 22 : (island == MistIsland ? 11 : 0);
            if (reuse)
                foreach (var z in Near(middle, 100f))
                    if (ReferenceEquals(LevLayout.Of(z), layout) && z.GetInt(LevCastle.K("variant"), 0) == variant) return z.m_uid;
            var made = LevCastle.Create(middle, dir, Land(island, tier), layout, variant);
            // A failed create yields ZDOID.None; a new castle is left with owner id 0.
            if (made == null) return ZDOID.None;
            made.SetOwner(0L);
            return made.m_uid;
        }

        /// <summary>
        /// Every castle ZDO within ClearReach is dropped through LevWatch, whatever its layout or
        /// variant.
        /// </summary>
        private static void Clear(Vector3 at)
        {
            foreach (var z in Near(at, ClearReach))
                LevWatch.Drop(z, "the console makes another there");
        }

        /// <summary>
        /// True only when the boss state is 2 and at least 3 has elapsed since keeperAt. A keeper
        /// that has no id, or whose ZDO is gone, counts as dead. A missing health value defaults to
        /// 1, which counts as alive.
        /// </summary>
        private static bool KeeperDead(ZDOID id)
        {
            var den = ZDOMan.instance.GetZDO(id);
            if (den == null || den.GetInt(LevCastle.K("boss"), 0) != 2) return false;
            if (LevCastle.Elapsed(den.GetLong(LevCastle.K("keeperAt"), 0L)) < 3f) return false;
            var keeper = den.GetZDOID(LevCastle.K("keeper"));
            var beast = keeper.IsNone() ? null : ZDOMan.instance.GetZDO(keeper);
            return beast == null || beast.GetFloat(ZDOVars.s_health, 1f) <= 0f;
        }

        /// <summary>
        /// The iterative fetch is repeated with its cursor until it reports done, capped at 200000
        /// rounds. The results are then filtered by horizontal distance, and the seen set keeps any
        /// repeated ZDO out of the list.
        /// </summary>
        private static List<ZDO> Near(Vector3 at, float reach)
        {
            var zones = new List<ZDO>();
            var cursor = 0;
            if (ZDOMan.instance != null)
                for (int guard = 0; guard < 200000; guard++)
                    if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("it_lev_castle", zones, ref cursor)) break;
            var near = new List<ZDO>();
            var seen = new HashSet<ZDOID>();
            foreach (var z in zones)
            {
                var d = z.GetPosition() - at; d.y = 0f;
                if (d.magnitude <= reach && seen.Add(z.m_uid)) near.Add(z);
            }
            return near;
        }

        /// <summary>
        /// args[at] names the island, and a missing or unknown name prints the usage. When asked is
        /// null, a coin flip picks storm or calm.
        /// </summary>
        internal static void Command(string[] args, int at, bool? asked, Terminal context)
        {
            var player = Player.m_localPlayer;
            if (player == null) { context.AddString("no player."); return; }
            string place = args.Length > at ? args[at].ToLowerInvariant() : "";
            int island = place == "island1" ? 1 : place == "island2" ? 2 : place == "island5" ? 5 : place == "island6" ? 6 : place == "island1_mist" ? MistIsland : place == "island1_ash" ? AshIsland : 0;
            if (island == 0) { context.AddString("it event [storm|calm] den island1|island2|island5|island6|island1_mist|island1_ash [tier 1-5|7] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader]"); return; }
            bool ask = asked ?? UnityEngine.Random.value < 0.5f;
            // A value of -1 means the option was not given.
            int puzzle = -1, fog = -1, drowned = -1, fader = -1, tier = 0;
            for (int i = at + 1; i < args.Length; i++)
            {
                string word = args[i].ToLowerInvariant();
                if (word == "tier") continue;
                else if (word == "discharge" || word == "discharges") puzzle = 1;
                else if (word == "normal") puzzle = 0;
                else if (word == "fog") fog = 1;
                else if (word == "nofog") fog = 0;
                else if (word == "drowned") drowned = 1;
                else if (word == "nodrowned") drowned = 0;
                else if (word == "fader") { fader = 1; drowned = 1; } // the kit rides drowned, always
                else if (word == "nofader") fader = 0;
                else if (int.TryParse(word, out int asTier)) tier = asTier >= 7 ? 7 : Mathf.Clamp(asTier, 1, 5);
                else { context.AddString("not a word of the command: " + word + ". it event [storm|calm] den island1|island2|island5|island6|island1_mist|island1_ash [tier 1-5|7] [discharge|normal] [fog|nofog] [drowned|nodrowned] [fader|nofader]"); return; }
            }
            // Ash, or island1 with tier 7, becomes Ash at tier 7. Islands 5, 6 and Mist are forced
            // to 6. Otherwise an unset tier comes from SeaProgress, clamped to 1..5, while a typed
            // tier is kept.
            if (island == AshIsland || (place == "island1" && tier == 7)) { island = AshIsland; tier = 7; }
            else if (island >= 5) tier = 6;
            else if (tier == 0) tier = Mathf.Clamp(SeaProgress.Tier(), 1, 5);
            var ship = Ship.GetLocalShip();
            // The den is placed from the local ship when there is one, else from the player's own
            // position and facing.
            var at3 = ship != null ? ship.transform.position : player.transform.position;
            var dir = SeaWater.Flat(ship != null ? ship.transform.forward : player.transform.forward);
            // The order of writes is the package layout: position, direction, ask, 4, -1, puzzle,
            // fog, drowned, fader, -1, tier, island.
            var package = new ZPackage();
            package.Write(at3); package.Write(dir);
            package.Write(ask); package.Write(4);
            package.Write(-1);
            package.Write(puzzle); package.Write(fog); package.Write(drowned); package.Write(fader);
            package.Write(-1);
            package.Write(tier); package.Write(island);
            SeaEventNet.Force(package);
            context.AddString("asked the server for a " + (ask ? "storm" : "calm") + " den (" + (island == AshIsland ? "island1_ash" : island == MistIsland ? "island1_mist" : "island" + island) + ", tier " + tier + ") ahead of you; 'it event list' shows what runs (none: no deep open water there or a Leviathan within " + Apart.ToString("0") + " m, see the server's log).");
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class ItAintFunnyLaughPatch
    {
        /// <summary>
        /// Runs after every Player Awake and adds the audio component only if the player lacks one,
        /// so a player never gets two.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (MultiplayerNetwork.IsDedicatedServer) return;
            if (__instance.GetComponent<ItAintFunnyAudio>() == null) __instance.gameObject.AddComponent<ItAintFunnyAudio>();
        }
    }
}
