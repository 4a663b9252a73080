using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using ObriNia.Sea;
using UnityEngine;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// A pirate den: the castle raised at sea on its island (LevIsland on the same object). Its
    /// record ("it_lev_castle") holds the layout, land, seed and site; its owner stamps the written
    /// template's pieces once, the keeper answers at its chest, and its residents walk its floors.
    /// </summary>
    public sealed class LevCastle : MonoBehaviour
    {
        internal const string PrefabName = "it_lev_castle";
        internal const string ChestName = "ITD_LevChest";
        internal static readonly List<LevCastle> All = new List<LevCastle>();
        private static readonly Dictionary<int, LevTemplate> templates = new Dictionary<int, LevTemplate>();

        internal int Seed;
        internal LevLayout Layout;
        internal bool Mountain;
        /// <summary>The land code: 0 meadows, 1 black forest, 2 swamp, 3 mountain, 4 plains, 5 mist, 6 ash.</summary>
        internal int Biome;
        internal Heightmap.Biome Land;
        internal LevTemplate Template;
        /// <summary>How far the castle stands above the template's ground (the summit of a mountain).</summary>
        internal float Lift;
        internal LevIsland Island;
        /// <summary>How far the coast is grown past the plain island.</summary>
        internal float Far;
        internal int Site;
        internal ZDO Record;
        internal bool Editing => Record != null && Record.GetInt(K("edit")) == 1;

        private ZNetView view;
        private readonly Dictionary<int, LevGrid> grids = new Dictionary<int, LevGrid>();
        private float nextLook;
        private LevChains chains;
        private LevMoving moving;
        /// <summary>The grate's chain, from its winch 17 m up down to the grate's top (12.6 m, raised with the grate by lever 1).</summary>
        private readonly List<Transform> grateChain = new List<Transform>();
        private float wound = -1f;
        private static readonly Vector3 Grate = new Vector3(9.61f, 12.6f, 14.19f);

        internal static string K(string name) => "it_lev_" + name;

        private static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;

        /// <summary>Seconds since a stored time (network ticks).</summary>
        internal static float Elapsed(long stamp) => (float)((Now - stamp) / (double)TimeSpan.TicksPerSecond);

        internal static bool IsOf(ZDO z, int site) => z != null && z.GetInt(K("site"), -1) == site;

        /// <summary>A piece a player built: it has a player for its creator (the castle's own carry 1).</summary>
        internal static bool IsPlayersBuilding(ZDO z, GameObject prefab)
        {
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            return prefab.GetComponent<Piece>() != null && creator != 0L && creator != 1L;
        }

        internal static bool OnAshIsland(Vector3 point)
        {
            foreach (LevCastle castle in All)
                if (castle != null && castle.Biome == 6 && castle.OnLand(point)) return true;
            return false;
        }

        private static Heightmap.Biome LandOf(int code)
        {
            switch (code)
            {
                case 1: return Heightmap.Biome.BlackForest;
                case 2: return Heightmap.Biome.Swamp;
                case 3: return Heightmap.Biome.Mountain;
                case 4: return Heightmap.Biome.Plains;
                case 5: return Heightmap.Biome.Mistlands;
                case 6: return Heightmap.Biome.AshLands;
                default: return Heightmap.Biome.Meadows;
            }
        }

        /// <summary>The castle prefab (its island and itself) and the treasure chest.</summary>
        internal static void Register(ZNetScene scene, GameObject storage, Dictionary<int, GameObject> named)
        {
            All.Clear();
            var prefab = new GameObject(PrefabName);
            prefab.transform.SetParent(storage.transform, false);
            var nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_distant = true;
            nview.m_type = ZDO.ObjectType.Terrain;
            prefab.AddComponent<LevCastle>();
            prefab.AddComponent<LevIsland>();
            Add(scene, named, prefab, PrefabName);
            GameObject chest = scene.GetPrefab("piece_chest_wood");
            if (chest == null) { Host.Log.LogWarning("lev castle: the game has no piece_chest_wood: the castle has no treasure chest."); return; }
            var mine = Instantiate(chest, storage.transform, false);
            mine.name = ChestName;
            var box = mine.GetComponent<Container>();
            if (box != null) box.m_name = "Island treasure";
            Add(scene, named, mine, ChestName);
        }

        private static void Add(ZNetScene scene, Dictionary<int, GameObject> named, GameObject prefab, string name)
        {
            named[name.GetStableHashCode()] = prefab;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        /// <summary>A new castle record at a middle set a quarter metre off the grid, facing dir.</summary>
        internal static ZDO Create(Vector3 middle, Vector3 dir, int land, LevLayout layout, int variant)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNetScene.instance.GetPrefab(PrefabName) == null) return null;
            var at = new Vector3(Mathf.Floor(middle.x) + LevIsland.OffGrid, middle.y, Mathf.Floor(middle.z) + LevIsland.OffGrid);
            int hash = PrefabName.GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(at, hash);
            z.Persistent = true;
            z.Distant = true;
            z.Type = ZDO.ObjectType.Terrain;
            z.SetPrefab(hash);
            dir.y = 0f;
            z.SetRotation(Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward));
            z.Set(K("layout"), layout.Id);
            z.Set(K("variant"), variant);
            z.Set(K("biome"), land);
            z.Set(K("seed"), UnityEngine.Random.Range(1, int.MaxValue));
            z.Set(K("site"), UnityEngine.Random.Range(1, 199999));
            z.Set(K("born"), Now);
            Host.Log.LogInfo("lev castle: a " + layout.File + " den (land " + land + ", variant " + variant + ") is raised at " + at.ToString("0") + ".");
            return z;
        }

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            Record = view != null && view.IsValid() ? view.GetZDO() : null;
            Layout = LevLayout.Of(Record);
            if (Record == null) return;
            Seed = Record.GetInt(K("seed"), 1);
            Biome = Record.GetInt(K("biome"));
            Land = LandOf(Biome);
            Mountain = Biome == 3 && !Layout.Flat;
            Site = Record.GetInt(K("site"), 200000);
            Far = Layout.Grow + (Mountain ? Layout.Swell : 0f);
            if (!templates.TryGetValue(Layout.Id, out Template)) templates[Layout.Id] = Template = LevTemplate.Read(Layout);
            // On a mountain the castle stands on the summit, its floor at the summit's height.
            Lift = Mountain ? Mathf.Max(0f, new LevCastleShape(Seed, Layout, true).Height(0f, 0f) - LevCastleShape.Top) : 0f;
            Island = GetComponent<LevIsland>();
        }

        private void Start()
        {
            if (Record == null) return;
            All.Add(this);
            // The moving parts are the written castle's, in every layout but Mistvale's (whose lever solves its room).
            if (Layout != LevLayout.Mistvale)
            {
                moving = gameObject.AddComponent<LevMoving>();
                moving.Steady = true;
                moving.Init(this, Lever(0), Lever(1));
                chains = gameObject.AddComponent<LevChains>();
                chains.Init(this, 2, 4f);
                chains.Loose(grateChain, 6);
                // Each bridge half (hinged 20 m up, 6.79 m and 8.53 m along the hall) hangs from a
                // crane 4 m over its hinge, whose chain pays out to where the half's end lands.
                foreach (Vector4 half in new[] { new Vector4(-6.79f, 20.11f, 10.21f, 1f), new Vector4(8.53f, 20.08f, 8.18f, -1f) })
                {
                    Vector3 along = new Vector3(0.981f, 0f, 0.192f), hinge = along * half.x + new Vector3(-0.192f, 0f, 0.981f) * 18.9f + Vector3.up * (half.y + Lift);
                    Vector3 crane = hinge + Vector3.up * 4f, tip = crane + along * (half.w * half.z);
                    chains.Fixed(hinge, crane);
                    chains.Hang(tip, tip + Vector3.down, crane, Quaternion.identity, 3f);
                }
                gameObject.AddComponent<LevLift>().Init(this, Lift, Lift + 8f, Lift + 12f);
            }
            Levers();
            if (Layout == LevLayout.Mistvale) Passage();
        }

        /// <summary>The Mistvale passage: a portal at the template's passage mark that, once the room is
        /// solved (its lever, lever 1, pulled), moves the player to the landing mark in the hall.</summary>
        private void Passage()
        {
            int door = Template == null ? -1 : Template.Pieces.FindIndex(p => p.Prefab == K("passage"));
            int landing = Template == null ? -1 : Template.Pieces.FindIndex(p => p.Prefab == K("landing"));
            if (door < 0 || landing < 0) return;
            var portal = new GameObject("mistvale passage");
            portal.transform.SetParent(transform, false);
            portal.transform.localPosition = Template.Pieces[door].Position + Vector3.up * Lift;
            portal.transform.localRotation = Template.Pieces[door].Rotation;
            var trigger = portal.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(2f, 2.5f, 1f);
            trigger.center = Vector3.up * 1.25f;
            var glow = new GameObject("glow");
            glow.transform.SetParent(portal.transform, false);
            glow.AddComponent<Light>().color = new Color(0.5f, 0.7f, 1f);
            glow.SetActive(false);
            var passage = portal.AddComponent<MistvalePassage>();
            passage.Init(new RoomState(view), K("pulled1"), glow, transform, Template.Pieces[landing].Position + Vector3.up * Lift, Template.Pieces[landing].Rotation);
            passage.ExitTrigger = trigger;
        }

        private static bool IsLever(string prefab) => prefab.IndexOf("lever", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>The template's lever marks, in their order levers 1, 2, 3 (the grate, the bridge,
        /// the lift): each a lever of the dungeons' kind whose pull is stamped on the castle's record.</summary>
        private void Levers()
        {
            if (Template == null) return;
            int n = 0;
            foreach (StampPiece p in Template.Pieces)
            {
                if (!IsLever(p.Prefab)) continue;
                int number = ++n;
                ObriNia.Dungeons.Lever lever = ObriNia.Dungeons.Lever.Make(transform, "pull", p.Position + Vector3.up * Lift, p.Rotation * Vector3.forward, null, "lev" + number,
                    "Lever", () => PulledAt(number) == 0L ? "Pull the lever" : "", user => Pull(number));
                lever.Drive = () => PulledAt(number) != 0L ? 1f : 0f;
            }
        }

        /// <summary>A lever is pulled once: its time is kept on the castle's record.</summary>
        internal bool Pull(int lever)
        {
            if (Record == null || PulledAt(lever) != 0L) return false;
            if (!view.IsOwner()) view.ClaimOwnership();
            Record.Set(K("pulled" + lever), Now);
            return true;
        }

        private void OnDestroy() => All.Remove(this);

        /// <summary>Where the template's n-th lever stands, in the castle's own axes.</summary>
        private Vector3 Lever(int n)
        {
            if (Template == null) return Vector3.zero;
            foreach (StampPiece p in Template.Pieces)
                if (IsLever(p.Prefab) && n-- == 0) return p.Position;
            return Vector3.zero;
        }

        internal long PulledAt(int lever) => Record != null ? Record.GetLong(K("pulled" + lever), 0L) : 0L;

        private void Update()
        {
            if (Record == null || !view.IsValid()) return;
            if (grateChain.Count > 0 && moving.Progress(0) != wound)
            {
                wound = moving.Progress(0);
                chains.Reach(grateChain, Grate + Vector3.up * (Lift + LevMoving.GateRise * wound), Grate + Vector3.up * (Lift + 4.4f));
            }
            if (Time.time < nextLook) return;
            nextLook = Time.time + 2f;
            Player me = Player.m_localPlayer;
            if (me != null && Record.GetInt(K("visited")) == 0 && OnLand(me.transform.position)) Record.Set(K("visited"), 1);
            if (!view.IsOwner()) { Residents(); return; }
            if (Record.GetInt(K("built")) == 0 && Island != null && Island.Ensure()) Stamp();
            else if (Record.GetInt(K("built")) == 1 && Record.GetInt(K("manned")) == 0) Man();
            KeeperStage();
            Residents();
        }

        /// <summary>The template's pieces, once: each becomes the land's look of it, tagged with the
        /// castle's site; the bridge is marked, crops are cultivated.</summary>
        private void Stamp()
        {
            Record.Set(K("built"), 1);
            if (Template == null) { Host.Log.LogWarning("lev castle: no written " + Layout.File + ": the den stands bare."); return; }
            int made = 0, missing = 0;
            var crops = new List<StampPiece>();
            foreach (StampPiece p in Template.Pieces)
            {
                if (p.Prefab.StartsWith(K(""), StringComparison.Ordinal)) continue; // the marks: places, not pieces
                string name = LevLook.For(p.Prefab, Land, Layout.InBuilding(p.Position));
                var go = SeaPieces.Spawn(name, transform.TransformPoint(p.Position + Vector3.up * Lift), transform.rotation * p.Rotation, Site, false, p.Scale);
                if (go == null) { missing++; continue; }
                made++;
                ZDO z = go.GetComponent<ZNetView>().GetZDO();
                z.Set(K("site"), Site);
                if (name == LevBridge.Prefab) z.Set(LevBridge.Key, 1);
                if (name == ChestName) go.AddComponent<SeaLootFill>().Tier = Mathf.Clamp(Biome + 1, 1, 7); // the treasure of the den's tier
                if (p.Health > 0f && p.Health < 0.99f) SeaPieces.SetHealth(go, p.Health);
                if (LevLook.Wild(name) && Island.Ground != null) crops.Add(p);
            }
            if (crops.Count > 0) Island.CultivateRows(crops);
            Host.Log.LogInfo("lev castle: " + made + " piece(s) of " + Layout.File + " stamped, " + missing + " unknown to this game.");
        }

        /// <summary>The den's crew: walkers on its floors and posts on its ground, once floors are found.</summary>
        private void Man()
        {
            LevGrid inside = Grid(0);
            if (inside == null || inside.Count == 0) return;
            Record.Set(K("manned"), 1);
            int tier = Mathf.Clamp(Biome + 1, 1, 7);
            for (int i = 0; i < 2 + tier / 2; i++) Resident(SeaCorsairs.IdOf(tier, i % 2 == 0 ? CorsairRole.Raider : CorsairRole.Archer), inside.Any(transform.position), 1);
            LevGrid outside = Grid(1);
            if (outside != null && outside.Count > 0)
                for (int i = 0; i < 2; i++) Resident(SeaCorsairs.IdOf(tier, CorsairRole.Axeman), outside.Any(transform.position), 2);
        }

        private ZDO Resident(string id, Vector3 at, int role)
        {
            GameObject prefab = id != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
            if (prefab == null) return null;
            var go = Instantiate(prefab, at + Vector3.up * 0.2f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            if (z == null) return null;
            z.Set(K("role"), role);
            z.Set(K("home"), at);
            int n = Record.GetInt(K("mn"));
            Record.Set(K("m" + n), z.m_uid);
            Record.Set(K("mn"), n + 1);
            return z;
        }

        /// <summary>The loaded residents get their walk (role 1) or their post (role 2).</summary>
        private void Residents()
        {
            int n = Record.GetInt(K("mn"));
            for (int i = 0; i < n && i < 40; i++)
            {
                ZDOID id = Record.GetZDOID(K("m" + i));
                GameObject found = id.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
                ZNetView man = found != null ? found.GetComponent<ZNetView>() : null;
                if (man == null || !man.IsValid()) continue;
                ZDO z = man.GetZDO();
                int role = z.GetInt(K("role"));
                if (role == 1 && man.GetComponent<LevWalker>() == null)
                {
                    var walker = man.gameObject.AddComponent<LevWalker>();
                    walker.Castle = this; walker.Area = 0; walker.Home = z.GetVec3(K("home"), man.transform.position);
                }
                else if (role == 2 && man.GetComponent<LevPost>() == null)
                    man.gameObject.AddComponent<LevPost>().At = z.GetVec3(K("home"), man.transform.position);
            }
        }

        /// <summary>0: no keeper asked yet, 1: the keeper lives, 2: the chest opens.</summary>
        internal int KeeperStage()
        {
            if (Record == null) return 0;
            int boss = Record.GetInt(K("boss"));
            if (boss != 1 || Elapsed(Record.GetLong(K("keeperAt"), 0L)) < 5f) return boss;
            ZDOID id = Record.GetZDOID(K("keeper"));
            ZDO keeper = id.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(id);
            if (keeper != null && keeper.GetFloat(ZDOVars.s_health, 1f) > 0f) return 1;
            Record.Set(K("boss"), 2);
            Record.Set(K("keeperAt"), Now);
            return 2;
        }

        /// <summary>Asking at the chest calls its keeper, the den's boss, beside it.</summary>
        internal void AskSummon(Container chest)
        {
            if (Record == null || Record.GetInt(K("boss")) != 0) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            ZDO keeper = Resident(SeaCorsairs.IdOf(Mathf.Clamp(Biome + 1, 1, 7), CorsairRole.Boss),
                chest.transform.position + chest.transform.forward * 3f, 0);
            if (keeper == null) { Host.Log.LogWarning("lev castle: the keeper could not be made: the chest is free."); Record.Set(K("boss"), 2); return; }
            Record.Set(K("keeper"), keeper.m_uid);
            Record.Set(K("keeperAt"), Now);
            Record.Set(K("boss"), 1);
        }

        internal bool OnLand(Vector3 point) => Island != null && Island.Covers(point);

        /// <summary>Players build only on the beach of a den's island, unless it is being edited.</summary>
        internal bool Forbids(Vector3 point)
        {
            if (Editing || !OnLand(point)) return false;
            Vector3 local = Island.Local(point);
            return !(Island.Shape is LevCastleShape shape && shape.OnBeach(local.x, local.z));
        }

        /// <summary>The floors of an area: 0 inside the castle, 1 its ground outside. Made again
        /// while none are found, as the pieces load.</summary>
        internal LevGrid Grid(int area)
        {
            if (grids.TryGetValue(area, out LevGrid grid) && (grid.Count > 0 || Time.time - grid.Built < 10f)) return grid;
            grid = area == 0 ? LevGrid.Inside(transform, Layout, Lift + 20f)
                : area == 1 && Island != null && Island.Shape is LevCastleShape shape ? LevGrid.Outside(transform, shape, Layout) : null;
            if (grid != null) grids[area] = grid;
            return grid;
        }
    }
}
