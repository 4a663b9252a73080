/*
 * Puts quest markers on world objects: a visual effect plus, usually, a Wishbone beacon, keyed by
 * a scenery look name or by an item prefab name. Interact spots, the old-home sign, root spots and
 * dropped quest items each have their own entry method. Each resolves a Spec from one of the two
 * lookup tables and hands it to Put, which adds a QuestMarker component once per object. The
 * shared All list drives the 1.5-unit proximity checks that suppress duplicate markers and stop
 * them later. Dropped items also get the local player's ID stamped into their network data, and a
 * console command places test scenery built from the same look table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNia.Dungeons;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    internal static class QuestMarkers
    {
        /// <summary>
        /// The range given to every Beacon that Put adds.
        /// </summary>
        internal const float WishboneRange = 40f;
        /// <summary>
        /// ZDO key that holds the stamping player's ID; 0 means the object has no owner yet.
        /// </summary>
        private const string OwnerKey = "it_owner";

        // What the marker table knows a prefab by, if the table knows it at all.
        internal static string ItemKey(string prefab)
        {
            // The null test must come first, because Dictionary.ContainsKey throws on a null key.
            if (prefab == null || !Items.ContainsKey(prefab)) return null;
            return prefab;
        }

        // A spot that already has a marker close by gets no second one.
        private static bool Taken(Vector3 at)
        {
            // Compares squared distances against 1.5² = 2.25, so no square root is needed: a
            // marker 1.4 units away counts, one at 1.6 does not. Entries whose objects are
            // destroyed fail the `m` test and are skipped.
            foreach (QuestMarker m in All)
                if (m && (m.transform.position - at).sqrMagnitude < 1.5f * 1.5f) return true;
            return false;
        }

        /// <summary>
        /// Does nothing on a destroyed object or one that already has a QuestMarker, so repeated
        /// calls never stack markers. The effect and the beacon each sit in their own try, so a
        /// failed effect still allows the beacon, and the reverse. `who` only labels the log line.
        /// </summary>
        private static void Put(GameObject go, Spec spec, string who, bool beacon = true)
        {
            if (!go || go.GetComponent<QuestMarker>()) return;
            var m = go.AddComponent<QuestMarker>();
            try { m.Vfx = ObjectFx.Attach(go.transform, spec.Kind, spec.Colour, spec.Size, Vector3.zero); }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest marker " + who + ": vfx failed: " + e.Message); }
            // Callers that pass beacon = false get the effect alone.
            if (!beacon) return;
            try
            {
                var beam = go.AddComponent<Beacon>();
                beam.m_range = WishboneRange;
                // Wish is set only after AddComponent succeeds, so it stays unassigned if adding
                // the beacon throws.
                m.Wish = beam;
            }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest marker " + who + ": Wishbone beacon failed: " + e.Message); }
        }

        // The sign at the old home gets the effect but no Wishbone beacon.
        internal static void ForSign(GameObject go)
        {
            // The sign uses the "home" spec, not the "sign" entry of the table, and skips the
            // Taken check that ForInteract makes.
            if (go && Looks.TryGetValue("home", out Spec s)) Put(go, s, "sign of the old home", false);
        }

        // The look comes from the spot's scenery component, or else from its name.
        internal static void ForInteract(QuestInteract it)
        {
            if (!it) return;
            GameObject go = it.gameObject;
            // The scenery component's Look takes priority; the name checks below apply only when
            // it is missing or empty.
            string look = go.GetComponent<QuestScenery>()?.Look;
            // Example: an object named "IT quest dwarf talk" with no QuestScenery gets the "dwarf"
            // look, a Spiral with centre 0.
            if (string.IsNullOrEmpty(look) && go.name == "IT quest dwarf talk") look = "dwarf";
            if (string.IsNullOrEmpty(look))
                switch (go.name)
                {
                    case "IT quest furnace": look = "stove"; break;
                    case "IT quest tar book": look = "tarbook"; break;
                    case "IT quest root spot": look = "root"; break;
                }

            Spec spec;
            // A look with no entry in Looks, or no look at all, leaves the spot unmarked.
            if (string.IsNullOrEmpty(look) || !Looks.TryGetValue(look, out spec)) return;
            // Skips the spot if any marker already lies within 1.5 units of it, for instance one
            // that ForRoot placed at the same position.
            if (Taken(go.transform.position)) return;
            Put(go, spec, look);
        }

        /// <summary>
        /// Maps each root object to the separate marker object made for it, so each root gets one
        /// marker and ReleaseRoot can find it.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> rootMarks =
            new Dictionary<GameObject, GameObject>();

        internal static void ForRoot(GameObject root)
        {
            Spec spec;
            // A root that is already in the map returns here, so calling ForRoot twice makes no
            // second object.
            if (!root || !Looks.TryGetValue("root", out spec) || rootMarks.ContainsKey(root)) return;
            // Its own marker object at the root's position.
            var go = new GameObject("IT quest root spot");
            // The marker object only copies the root's position at this moment; it does not follow
            // the root afterwards.
            go.transform.position = root.transform.position;
            // The entry is stored before Put runs, so even if Put throws, ReleaseRoot can still
            // find and destroy the object.
            rootMarks[root] = go;
            try { Put(go, spec, "root"); }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest root marker failed: " + e.Message); }
        }

        internal static void ReleaseRoot(GameObject root)
        {
            // Removes the map entry first, then destroys the marker object only if it still
            // exists.
            if (root == null || !rootMarks.TryGetValue(root, out GameObject go)) return;
            rootMarks.Remove(root);
            if (go) UnityEngine.Object.Destroy(go);
        }

        // Stops the markers on the spot once its objective moves on.
        internal static void Released(QuestInteract it)
        {
            if (!it) return;
            // Uses the same 1.5-unit radius as Taken, so this stops each marker that Taken would
            // have counted at this spot.
            Vector3 at = it.transform.position;
            // Loops over a snapshot, so the loop is not disturbed if the list changes while
            // markers stop.
            foreach (QuestMarker m in All.ToArray())
                if (m && (m.transform.position - at).sqrMagnitude < 1.5f * 1.5f) m.Stop();
        }

        // The player stamped on the item; 0 if there is none or it cannot be read.
        internal static long OwnerOf(GameObject go)
        {
            // A null object, a missing ZNetView or an invalid view all produce 0, the same value
            // as an unstamped item.
            ZNetView nv = go ? go.GetComponent<ZNetView>() : null;
            return (nv && nv.IsValid()) ? nv.GetZDO().GetLong(OwnerKey, 0L) : 0L;
        }

        // The owner of the object stamps the local player on it, once.
        internal static void Stamp(GameObject go)
        {
            Player me = Player.m_localPlayer;
            ZNetView nv = go ? go.GetComponent<ZNetView>() : null;
            // Only the client that owns the ZDO writes to it; every other client returns without
            // changes.
            if (!me || !nv || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO zdo = nv.GetZDO();
            // Writes only while the value is still 0, so the first stamp wins and later calls keep
            // it.
            if (zdo.GetLong(OwnerKey, 0L) == 0L) zdo.Set(OwnerKey, me.GetPlayerID());
        }

        // Sea finds borrow the look of another quest item, picked steadily from the object's id.
        private static Spec AnyQuestEffect(ItemDrop drop, Spec own)
        {
            ZNetView nv = drop.GetComponent<ZNetView>();
            // Without a valid network object there is no id to seed from, so the item keeps its
            // own spec.
            if (!nv || !nv.IsValid()) return own;
            var uid = nv.GetZDO().m_uid;
            // Leaves out the two sea finds so they never borrow each other's look. Sorting by
            // ordinal key makes the list order independent of dictionary order, which leaves 41
            // candidates.
            var keys = Items
                .Where(p => p.Key != "IT_SeaPackage" && p.Key != "IT_SeaBarrel")
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Value)
                .ToList();
            // The seed comes from the object's id alone, so the same object gets the same seed and
            // therefore the same pick each time it is marked.
            Spec s = keys[new System.Random((int)(uid.ID * 397U) ^ uid.UserID.GetHashCode()).Next(keys.Count)];
            // Takes the kind and colour from the pick but keeps the sea find's own size of 0.60.
            // Example: borrowing IT_KelpBarrel gives Hunter, colour (0.45, 0.90, 0.55), size 0.60
            // and the package's centre of 0.50; a Spiral pick sets the centre to 0.
            return new Spec(s.Kind, s.Colour.r, s.Colour.g, s.Colour.b, own.Size,
                s.Kind == ObjectFx.Kind.Spiral ? 0f : own.Centre);
        }

        internal static void ForItem(ItemDrop drop)
        {
            if (!drop) return;
            string key = ItemKey(Utils.GetPrefabName(drop.gameObject));
            // Prefabs missing from Items get nothing: no stamp, glow or marker.
            if (key == null) return;
            // Stamps the owner before any visuals, so the ID is recorded even if a later step
            // throws.
            Stamp(drop.gameObject);
            Spec spec = Items[key];
            if (key == "IT_SeaPackage" || key == "IT_SeaBarrel") spec = AnyQuestEffect(drop, spec);
            // Objects that carry a QuestBeacon get no glow. The last argument is the centre,
            // raised to at least 0.15: IT_MikiLetter's 0 becomes 0.15, and IT_FishermanBook's 0.20
            // stays 0.20.
            if (!drop.GetComponent<QuestBeacon>())
                try { QuestVisuals.ItemGlow(drop.gameObject, spec.Colour, Mathf.Max(0.15f, spec.Centre)); }
                catch (Exception e) { Plugin.Instance.LoggerGarden("Quest marker " + key + ": glow failed: " + e.Message); }
            // Items always get the beacon as well, because Put's default is used.
            Put(drop.gameObject, spec, key);
            // Each helper component is added only if it is missing, so a second ForItem call on
            // the same drop adds no duplicates.
            if (!drop.GetComponent<QuestItemRest>()) drop.gameObject.AddComponent<QuestItemRest>();
            // Only these four prefabs get QuestItemTake.
            if (key == "IT_FishermanBook" || key == "IT_KelpBarrel" ||
                key == "IT_MidkaSupplies" || key == "IT_MikiLetter")
                if (!drop.GetComponent<QuestItemTake>()) drop.gameObject.AddComponent<QuestItemTake>();
        }

        /// <summary>
        /// Shared by Taken and Released; entries can refer to destroyed markers, which both loops
        /// check with `m`.
        /// </summary>
        internal static readonly List<QuestMarker> All = new List<QuestMarker>();

        /// <summary>
        /// Scenery looks. Each Spec gives the effect kind, colour r, g, b, then size and centre.
        /// Keys that contain spaces are written without them on the console, through LookOf and
        /// NameOf.
        /// </summary>
        private static readonly Dictionary<string, Spec> Looks = new Dictionary<string, Spec>
        {
            { "satchel",          new Spec(ObjectFx.Kind.Hunter,  0.85f, 0.58f, 0.30f, 0.35f, 0.2f) },
            { "sign",             new Spec(ObjectFx.Kind.Blades,  0.62f, 0.34f, 1.00f, 0.55f, 0.35f) },
            { "hide",             new Spec(ObjectFx.Kind.Blades,  0.45f, 0.70f, 1.00f, 0.55f, 0.30f) },
            { "toy",              new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.82f, 0.45f, 0.40f, 0f) },
            { "home",             new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.85f, 0.50f, 0.55f, 0f) },
            { "figurine",         new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.82f, 0.45f, 0.35f, 0.35f) },
            { "deer",             new Spec(ObjectFx.Kind.Swirl,   1.00f, 0.40f, 0.30f, 0.70f, 0.40f) },
            { "bait spot",        new Spec(ObjectFx.Kind.Blades,  1.00f, 0.30f, 0.18f, 0.70f, 1.20f) },
            { "tombstone",        new Spec(ObjectFx.Kind.Swirl,   0.55f, 0.90f, 0.75f, 0.70f, 0.60f) },
            { "banner",           new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.45f, 0.12f, 0.60f, 0f) },
            { "tyrronbanner",     new Spec(ObjectFx.Kind.Blades,  1.00f, 0.62f, 0.12f, 0.70f, 1.10f) },
            { "tablet",           new Spec(ObjectFx.Kind.Swirl,   0.50f, 1.00f, 0.60f, 1.00f, 1.10f) },
            { "inscription",      new Spec(ObjectFx.Kind.Swirl,   0.45f, 1.00f, 0.55f, 0.45f, 1.00f) },
            { "stash",            new Spec(ObjectFx.Kind.Hunter,  0.60f, 0.95f, 0.40f, 0.45f, 0.40f) },
            { "note",             new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.90f, 0.55f, 0.30f, 0f) },
            { "refuse",           new Spec(ObjectFx.Kind.Spiral,  0.50f, 1.00f, 0.30f, 0.60f, 0f) },
            { "diarystone",       new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.88f, 0.55f, 0.35f, 0.30f) },
            { "cultivator",      new Spec(ObjectFx.Kind.Blades,  0.90f, 0.62f, 0.35f, 0.60f, 0.60f) },
            { "tarbook",          new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.75f, 0.40f, 0.35f, 0f) },
            { "blackfur",         new Spec(ObjectFx.Kind.Spiral,  0.75f, 0.82f, 1.00f, 0.40f, 0.25f) },
            { "library",          new Spec(ObjectFx.Kind.Blades,  0.55f, 0.80f, 1.00f, 0.90f, 1.10f) },
            { "nest",             new Spec(ObjectFx.Kind.Spiral,  0.55f, 0.95f, 1.00f, 0.80f, 0f) },
            { "woodstack",        new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.78f, 0.45f, 0.60f, 0.50f) },
            { "moonshine",        new Spec(ObjectFx.Kind.Spiral,  0.70f, 0.85f, 1.00f, 0.35f, 1.05f) },
            { "moonshine bottle", new Spec(ObjectFx.Kind.Spiral,  0.70f, 0.85f, 1.00f, 0.35f, 0.20f) },
            { "runetablet",       new Spec(ObjectFx.Kind.Swirl,   0.50f, 0.75f, 1.00f, 0.90f, 0.80f) },
            { "stove",            new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.50f, 0.15f, 0.80f, 0f) },
            { "beacon",           new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.70f, 0.30f, 0.50f, 0.40f) },
            { "root",             new Spec(ObjectFx.Kind.Swirl,   0.50f, 0.90f, 0.50f, 0.60f, 0.40f) },
            { "dwarf",            new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.85f, 0.45f, 0.60f, 0f) },
        };

        /// <summary>
        /// Item prefab names; a name is treated as a quest item only if it appears here, since
        /// ItemKey checks this table. Different keys may share identical specs.
        /// </summary>
        private static readonly Dictionary<string, Spec> Items = new Dictionary<string, Spec>
        {
            { "IT_MidkaSupplies",         new Spec(ObjectFx.Kind.Blades,  0.90f, 0.40f, 0.32f, 0.40f, 0.25f) },
            { "IT_ZenekSupplies",         new Spec(ObjectFx.Kind.Blades,  0.90f, 0.40f, 0.32f, 0.40f, 0.25f) },
            { "IT_MikiLetter",            new Spec(ObjectFx.Kind.Spiral,  0.95f, 0.50f, 0.40f, 0.25f, 0f) },
            { "IT_GrelkaGrandfatherLetter", new Spec(ObjectFx.Kind.Spiral, 1.00f, 0.45f, 0.35f, 0.25f, 0f) },
            { "IT_FishermanBook",         new Spec(ObjectFx.Kind.Blades,  0.92f, 0.76f, 0.50f, 0.30f, 0.20f) },
            { "IT_RagnarBook",            new Spec(ObjectFx.Kind.Spiral,  0.90f, 0.68f, 0.40f, 0.30f, 0f) },
            { "IT_KelpBarrel",            new Spec(ObjectFx.Kind.Hunter,  0.45f, 0.90f, 0.55f, 0.45f, 0.40f) },
            { "IT_BjarkiBarrel",          new Spec(ObjectFx.Kind.Hunter,  0.45f, 0.90f, 0.55f, 0.45f, 0.40f) },
            { "IT_Satchel",               new Spec(ObjectFx.Kind.Hunter,  0.80f, 0.55f, 0.28f, 0.30f, 0.15f) },
            { "IT_ClanSign",              new Spec(ObjectFx.Kind.Blades,  0.62f, 0.34f, 1.00f, 0.40f, 0.20f) },
            { "IT_WarBanner",             new Spec(ObjectFx.Kind.Blades,  0.62f, 0.34f, 1.00f, 0.40f, 0.20f) },
            { "IT_TyrronBanner",          new Spec(ObjectFx.Kind.Spiral,  0.62f, 0.34f, 1.00f, 0.40f, 0f) },
            { "IT_TornHide",              new Spec(ObjectFx.Kind.Blades,  0.45f, 0.70f, 1.00f, 0.40f, 0.15f) },
            { "IT_JackieToy",             new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.82f, 0.45f, 0.30f, 0f) },
            { "IT_Figurine",              new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.82f, 0.45f, 0.30f, 0.20f) },
            { "IT_BaitFly",               new Spec(ObjectFx.Kind.Hunter,  0.95f, 0.75f, 0.30f, 0.20f, 0.10f) },
            { "IT_GarviniaNotes",            new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.65f, 0.25f, 0.25f, 0f) },
            { "IT_TroldadRecipe",         new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.62f, 0.25f, 0.25f, 0f) },
            { "IT_GarviniaOrder",            new Spec(ObjectFx.Kind.Spiral,  0.70f, 0.80f, 1.00f, 0.25f, 0f) },
            { "IT_MokraSalve",            new Spec(ObjectFx.Kind.Blades,  0.55f, 0.90f, 0.35f, 0.25f, 0.12f) },
            { "IT_YlvaObsidian",          new Spec(ObjectFx.Kind.Blades,  0.60f, 0.50f, 1.00f, 0.25f, 0.12f) },
            { "IT_StolenPlans",           new Spec(ObjectFx.Kind.Spiral,  0.60f, 0.80f, 1.00f, 0.25f, 0f) },
            { "IT_CalmingRecipe",         new Spec(ObjectFx.Kind.Spiral,  0.90f, 0.85f, 0.60f, 0.25f, 0f) },
            { "IT_HrothgarEgg",           new Spec(ObjectFx.Kind.Blades,  0.50f, 0.90f, 1.00f, 0.45f, 0.25f) },
            { "IT_YlvaFrostMead",         new Spec(ObjectFx.Kind.Hunter,  0.60f, 0.85f, 1.00f, 0.25f, 0.15f) },
            { "IT_RagnarMoonshine",       new Spec(ObjectFx.Kind.Spiral,  0.70f, 0.85f, 1.00f, 0.25f, 0.15f) },
            { "IT_RiteHerbs",             new Spec(ObjectFx.Kind.Hunter,  0.60f, 1.00f, 0.50f, 0.25f, 0.12f) },
            { "IT_BjarkiHerbs",           new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.90f, 0.50f, 0.25f, 0.12f) },
            { "IT_RottenLetter",          new Spec(ObjectFx.Kind.Spiral,  0.50f, 0.90f, 0.25f, 0.25f, 0f) },
            { "IT_SmugglerLetters",       new Spec(ObjectFx.Kind.Spiral,  0.40f, 0.65f, 1.00f, 0.25f, 0f) },
            { "IT_GossipDiary",           new Spec(ObjectFx.Kind.Spiral,  0.30f, 0.85f, 0.75f, 0.25f, 0f) },
            { "IT_StinkAmulet",           new Spec(ObjectFx.Kind.Spiral,  0.50f, 0.90f, 0.30f, 0.25f, 0.12f) },
            { "IT_MokraFlyTrap",          new Spec(ObjectFx.Kind.Hunter,  0.75f, 0.92f, 0.50f, 0.35f, 0.20f) },
            { "IT_BjarkiCultivator",      new Spec(ObjectFx.Kind.Blades,  0.70f, 0.50f, 0.30f, 0.50f, 0.20f) },
            { "IT_TyrronLetter",          new Spec(ObjectFx.Kind.Spiral,  0.60f, 0.85f, 1.00f, 0.25f, 0f) },
            { "IT_RagnarLetter",          new Spec(ObjectFx.Kind.Spiral,  1.00f, 0.60f, 0.72f, 0.25f, 0f) },
            { "IT_DragonRepellent",       new Spec(ObjectFx.Kind.Blades,  1.00f, 0.55f, 0.30f, 0.25f, 0.12f) },
            { "IT_MeasuringCylinder",     new Spec(ObjectFx.Kind.Spiral,  0.60f, 0.85f, 1.00f, 0.25f, 0.15f) },
            { "IT_GrelkaSapCollector",    new Spec(ObjectFx.Kind.Spiral,  0.60f, 0.90f, 0.40f, 0.30f, 0.15f) },
            { "IT_GrelkaMistCore",        new Spec(ObjectFx.Kind.Hunter,  0.40f, 0.90f, 1.00f, 0.20f, 0.12f) },
            { "IT_GrelkaFirebug",         new Spec(ObjectFx.Kind.Blades,  1.00f, 0.55f, 0.20f, 0.25f, 0.12f) },
            // Sea finds; their look is borrowed from another quest item.
            { "IT_SeaPackage",            new Spec(ObjectFx.Kind.Hunter,  1.00f, 0.82f, 0.45f, 0.60f, 0.50f) },
            { "IT_SeaBarrel",             new Spec(ObjectFx.Kind.Swirl,   0.45f, 0.90f, 0.75f, 0.60f, 0.50f) },
        };

        /// <summary>
        /// Test objects from the console command, kept so that 'clear' can remove them; it can hold
        /// destroyed entries until the next placement prunes it.
        /// </summary>
        private static readonly List<GameObject> Spawned = new List<GameObject>();

        /// <summary>
        /// A struct, so every Spec handed out is a copy and changing it never alters the tables.
        /// </summary>
        private struct Spec
        {
            internal ObjectFx.Kind Kind;
            internal Color Colour;
            internal float Size, Centre;
            internal Spec(ObjectFx.Kind kind, float r, float g, float b, float size, float centre)
            {
                // Color(r, g, b) sets alpha to 1.
                Kind = kind; Colour = new Color(r, g, b); Size = size; Centre = centre;
            }
        }

        // Console names have no spaces; these map them to the scenery keys and back.
        private static string LookOf(string name) =>
            name == "baitspot" ? "bait spot" : name == "bottle" ? "moonshine bottle" : name;
        /// <summary>
        /// Reverses LookOf, so each key survives a round trip: "bait spot" becomes "baitspot" and
        /// back.
        /// </summary>
        private static string NameOf(string look) =>
            look == "bait spot" ? "baitspot" : look == "moonshine bottle" ? "bottle" : look;

        /// <summary>
        /// The list shows console names rather than table keys, sorted for display.
        /// </summary>
        internal static string[] SceneryNames()
        {
            var names = new List<string>();
            foreach (string key in Looks.Keys) names.Add(NameOf(key));
            names.Sort();
            return names.ToArray();
        }

        // 'it scenery list' names what can be put down; 'it scenery <name>' stands
        // one up in front of whoever asks; 'it scenery clear' takes them all away
        // again. Each one is itself, fixed in place; the quest does not begin.
        internal static void Command(string[] args, Terminal c)
        {
            // With no argument the command behaves like 'list'; lowercasing makes names
            // case-insensitive.
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "list";
            if (sub == "list")
            {
                c.AddString("it scenery <name> puts the object in front of you (a local copy, [E] only says it is a test); it scenery clear removes them. Names: " + string.Join(", ", SceneryNames()));
                return;
            }
            if (sub == "clear")
            {
                // Destroys from a copy, then empties the list, so references to destroyed objects
                // do not remain.
                foreach (GameObject g in Spawned.ToArray()) if (g) UnityEngine.Object.Destroy(g);
                Spawned.Clear();
                c.AddString("Test scenery removed.");
                return;
            }

            Player me = Player.m_localPlayer;
            // ZoneSystem is needed below to read the ground height.
            if (!me || ZoneSystem.instance == null) { c.AddString("No player yet."); return; }
            string look = LookOf(sub);
            // The lookup uses the translated key, but messages echo what the user typed.
            if (!Looks.ContainsKey(look)) { c.AddString("No scenery called '" + sub + "'. it scenery list"); return; }

            // Prunes destroyed objects first, so the slot below counts only live test objects.
            Spawned.RemoveAll(g => !g);
            // Three units ahead, with the sideways offset cycling through five slots: count 0
            // gives -4.4, count 2 gives 0 and count 4 gives +4.4, and count 5 wraps back to -4.4.
            Vector3 at = me.transform.position + me.transform.forward * 3f + me.transform.right * ((Spawned.Count % 5) - 2) * 2.2f;
            // Snaps the point to the ground height under it.
            at.y = ZoneSystem.instance.GetGroundHeight(at);

            GameObject go;
            // These two looks get a bare object that carries only a QuestScenery look; every other
            // look gets a built model from QuestVisuals.
            if (look == "inscription" || look == "root")
            {
                go = new GameObject(look == "root" ? "IT quest root spot" : "IT quest spot");
                go.transform.position = at;
                go.AddComponent<QuestScenery>().Look = look;
            }
            else go = QuestVisuals.Build(look, at);
            // The 2.2 × 1.4 × 2.2 box is raised by half its height, so it sits on the ground
            // rather than sinking into it.
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(2.2f, 1.4f, 2.2f);
            col.center = new Vector3(0f, 0.7f, 0f);
            var it = go.AddComponent<QuestInteract>();
            it.Title = "Test: " + sub;
            it.Prompt = "Test";
            // The action only shows a message and returns true; it changes no quest state.
            it.Action = p =>
            {
                p.Message(MessageHud.MessageType.Center,
                    "Test object " + sub + ": the effect and the Wishbone beacon stay until 'it scenery clear'.");
                return true;
            };
            // Recorded so that 'clear' can find it; it also shifts the slot chosen for the next
            // object.
            Spawned.Add(go);
            c.AddString("Scenery '" + sub + "' stands in front of you; the effect appears in a moment. 'it scenery clear' removes it.");
        }
    }
}
