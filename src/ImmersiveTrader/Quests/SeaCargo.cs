/*
 * Builds two carryable sea contract cargo items and tracks where they lie in the world, and
 * supplies each trader's contract titles and stories. Register makes both items once vanilla
 * prefabs are available. Each item is a clone of Wood that shows another prefab's meshes. Whenever
 * one of these drops wakes, its contract key is copied from its ZDO into the item's custom data,
 * and the drop is added to a shared list. Lies asks that list whether cargo for a given key is
 * still lying somewhere. SeaContractTexts looks up a title or story by trader and job, falling
 * back when there is no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia.ItemKit;
using ObriNia.Sea;
using ImmersiveTrader;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// Cargo that belongs to a sea contract. It is meant to be taken back to
    /// the notice board.
    internal static class SeaCargo
    {
        /// <summary>
        /// Prefab names of the two cargo kinds; the Awake postfix compares each waking drop's
        /// prefab name against exactly these two.
        /// </summary>
        internal const string Package = "IT_SeaPackage";
        internal const string Barrel = "IT_SeaBarrel";

        /// <summary>
        /// Runs as a handler of OnVanillaPrefabsAvailable and unsubscribes first, so a later raise
        /// of the event does not register the items twice.
        /// </summary>
        internal static void Register()
        {
            // Unsubscribing comes before the try, so a failed registration is logged and not
            // retried.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // The last argument picks the inventory sprite through
                // CargoPresentation.ContainerSprite; the scale shrinks the borrowed look, here to
                // 70 percent.
                Make(Package, Tr.T("Sea Package"), "CargoCrate", 0.7f, 0);
                // Both calls share one try, so if the package throws, the barrel is never made.
                Make(Barrel, Tr.T("Sea Barrel"), "barrell", 0.8f, 1);
            }
            catch (Exception e) { Plugin.Log.LogError("Sea contract cargo could not be made: " + e); }
        }

        // A clone of Wood that keeps its own item behaviour and takes the look
        // of another prefab. Both prefabs must exist.
        private static void Make(string id, string name, string look, float scale, int icon)
        {
            // Wood supplies the item behaviour and the look prefab supplies the meshes; a missing
            // one throws, and Register catches and logs it.
            GameObject original = PrefabManager.Instance.GetPrefab("Wood");
            GameObject body = PrefabManager.Instance.GetPrefab(look);
            if (original == null || body == null)
                throw new InvalidOperationException("the game has no Wood or no " + look);
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(id, original);
            // Wood's shared data goes through Stats.Copy before any field below is changed.
            ItemDrop.ItemData.SharedData d = ObriNia.ItemKit.Stats.Copy(
                original.GetComponent<ItemDrop>().m_itemData.m_shared);
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // A fresh ItemData wraps that shared data, and its drop prefab is the clone, so
            // dropping the item spawns cargo rather than Wood.
            drop.m_itemData = new ItemDrop.ItemData { m_shared = d, m_dropPrefab = prefab };
            // Automatic cleanup is turned off so the cargo is not removed on its own while it lies
            // in the world.
            drop.m_autoDestroy = false;
            d.m_name = name;
            d.m_description = Tr.T("The cargo of a sea contract. Take it back to the notice board.");
            d.m_itemType = ItemDrop.ItemData.ItemType.Material;
            // A stack size of 1 keeps every crate or barrel as its own item, each carrying its own
            // contract key in custom data.
            d.m_maxStackSize = 1;
            d.m_weight = 10f;
            d.m_value = 0;
            ItemKit.Apply(d, id, ItemRole.Quest);
            // When no sprite comes back, the icons taken from Wood's shared data stay in place.
            Sprite icons = CargoPresentation.ContainerSprite(icon);
            if (icons != null) d.m_icons = new[] { icons };

            // The clone's own renderers are hidden; the look's meshes are drawn instead.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            // One child holds all copied meshes and carries the uniform scale. It shares the
            // prefab's layer so it is treated like the rest of the drop.
            GameObject look2 = new GameObject("cargo");
            look2.layer = prefab.layer;
            look2.transform.SetParent(prefab.transform, false);
            look2.transform.localScale = Vector3.one * scale;
            // With a LODGroup only the first LOD's renderers are copied.
            LODGroup g = body != null ? body.GetComponent<LODGroup>() : null;
            List<MeshRenderer> parts = g != null
                ? g.GetLODs()[0].renderers.OfType<MeshRenderer>().ToList()
                : body.GetComponentsInChildren<MeshRenderer>(true).ToList();
            // Each source renderer becomes a new child with just a MeshFilter and MeshRenderer, so
            // no other components of the look prefab come along.
            foreach (MeshRenderer r in parts)
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                // Renderers with no filter or no mesh have nothing to copy.
                if (f == null || f.sharedMesh == null) continue;
                GameObject part = new GameObject(r.name);
                part.layer = prefab.layer;
                part.transform.SetParent(look2.transform, false);
                // Placed relative to the look's root, so its posture is kept.
                part.transform.localPosition = body.transform.InverseTransformPoint(r.transform.position);
                // The root's rotation is removed so each part keeps the same angle to its own root
                // as it had in the source.
                part.transform.localRotation =
                    Quaternion.Inverse(body.transform.rotation) * r.transform.rotation;
                // The world scale of the source part becomes the local scale, so the child's 0.7
                // or 0.8 factor is applied on top of it.
                part.transform.localScale = r.transform.lossyScale;
                // The mesh and materials are shared references, not copies.
                part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            // The clone's own colliders go.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            // One box that fits the cargo.
            BoxCollider ground = prefab.AddComponent<BoxCollider>();
            // The centre height of 0.3 is half of the 0.6 height, so the box spans y 0 to 0.6 and
            // the cargo rests with its base on the ground.
            ground.center = new Vector3(0f, 0.3f, 0f);
            ground.size = new Vector3(0.8f, 0.6f, 0.8f);

            // A rejected registration throws, so Register logs it like any other failure.
            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
                throw new InvalidOperationException("Registration rejected: " + id);
        }

        // The cargo drops seen this session. Destroyed drops leave the list on
        // the next look.
        private static readonly List<ItemDrop> lying = new List<ItemDrop>();

        // Every cargo drop that wakes up gets its contract key copied from its
        // ZDO into the item's custom data.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        internal static class Awake
        {
            /// <summary>
            /// Runs after every ItemDrop wakes, so cheap filtering by prefab name comes first. A
            /// thrown exception is only logged as a warning, so the drop's own Awake is not
            /// disturbed.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                try
                {
                    string prefab = Utils.GetPrefabName(__instance.gameObject);
                    if (prefab != Package && prefab != Barrel) return;
                    Name(__instance);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Sea contract cargo: " + e.Message); }
            }
        }

        /// <summary>
        /// True when any tracked cargo drop carries the given contract key in its "it_sea" custom
        /// data.
        /// </summary>
        internal static bool Lies(string key)
        {
            // Unity's overloaded null check is true for destroyed objects, so drops that were
            // picked up or removed leave the list here.
            lying.RemoveAll(d => d == null);
            return lying.Any(
                d => d.m_itemData.m_customData.TryGetValue("it_sea", out string v) && v == key);
        }

        /// <summary>
        /// Copies the contract key from the drop's networked ZDO into the item and starts tracking
        /// the drop. It is also callable from outside the patch for a drop that already exists.
        /// </summary>
        internal static void Name(ItemDrop drop)
        {
            var nv = drop != null ? drop.GetComponent<ZNetView>() : null;
            // Without a valid net view there is no ZDO to read, so nothing is copied or tracked.
            if (nv == null || !nv.IsValid() || drop.m_itemData == null) return;
            string key = nv.GetZDO().GetString(SeaNames.Key("contract"));
            // An empty string means the ZDO holds no contract key, so the drop stays untracked.
            if (key.Length == 0) return;
            drop.m_itemData.m_customData["it_sea"] = key;
            // The check stops the same drop from being listed twice if Name runs on it again.
            if (!lying.Contains(drop)) lying.Add(drop);
        }
    }

    /// Sea contract titles and stories, per trader and contract kind.
    internal static class SeaContractTexts
    {
        /// <summary>
        /// Each trader maps to four title and story pairs. The pair for a job sits at indexes job*2
        /// and job*2+1, so the order of the pairs must follow SeaJob's numeric values. Text is
        /// passed through Tr.T only when it is looked up.
        /// </summary>
        private static readonly Dictionary<string, string[]> texts = new Dictionary<string, string[]> {
            { "midka", new[] {
                Tr.N("Bandages for Ransom"), Tr.N("Raiders took my medicines and now sell them back by the spoonful. I do not pay for what is mine. Neither will you."),
                Tr.N("Blood in the Water"), Tr.N("Three fishermen came to me with bites no wolf could leave. Make sure there is no fourth."),
                Tr.N("The Healer's Convoy"), Tr.N("Friends of mine are bringing herbs across the water. They asked for one more blade beside them."),
                Tr.N("The Sickbay Raiders"), Tr.N("Those raiders keep a den out on the water, and every cut they give lands on my table. Take the den and let their keeper trouble nobody again.") } },
            { "troldad", new[] {
                Tr.N("They Stole My Other Sock"), Tr.N("Pirates have something of mine. Maybe it is socks. Maybe it is treasure. Since the stroke, who can tell?"),
                Tr.N("The Thing That Winked"), Tr.N("Something big winked at me from the sea. I did not like it. Go and wink it dead."),
                Tr.N("Cousin's Little Trip"), Tr.N("My cousin sails with the traders today. He swears it is safe, so take your best weapon."),
                Tr.N("The Island of Lost Socks"), Tr.N("I saw an island that was not there yesterday. Pirates sit on it, probably on my other things too. Take it and bonk the one who holds the keys.") } },
            { "grimvald", new[] {
                Tr.N("Unpaid Supplies"), Tr.N("A load from my stores never reached the quay. The men who have it fly no banner. Take it back."),
                Tr.N("Teeth Under the Keel"), Tr.N("My timber barges will not leave harbour while something gnaws at their keels. Clear the lane."),
                Tr.N("The Quartermaster's Run"), Tr.N("A supply run is under way and I count every crate twice. Go and see that it arrives."),
                Tr.N("Clear the Anchorage"), Tr.N("Pirates have made a den where my barges used to ride out the night. Storm it and put down the one who guards their chest.") } },
            { "rudy_warg", new[] {
                Tr.N("A Cold Trail"), Tr.N("I tracked the thieves to the shore. Water keeps no footprints, so you finish the hunt."),
                Tr.N("The Old Hunger"), Tr.N("The forest has its wargs and the sea has worse. One pack is circling our fishing grounds."),
                Tr.N("Lanterns at Sea"), Tr.N("Some good people signal with lanterns on their way home. Find them before something else does."),
                Tr.N("The Den on the Water"), Tr.N("Every pack has a lair, and these two-legged ones keep theirs on an island. Go in and bring down the one who guards the hoard.") } },
            { "mokra_dzika", new[] {
                Tr.N("Poisoned Profit"), Tr.N("Those fools stole my roots and think they are spice. Get them back before someone tastes them."),
                Tr.N("Rot Beneath the Waves"), Tr.N("The tide smells like the bog after rain. Something foul is feeding out there."),
                Tr.N("Herbs on the Tide"), Tr.N("Traders carry seeds I have waited a whole year for. Sail out and keep them company."),
                Tr.N("Pull the Weed"), Tr.N("A nest of pirates grows on an island out there, and weeds go out by the root. Their keeper is the root.") } },
            { "garvinia", new[] {
                Tr.N("No Second Run"), Tr.N("Boss fight on water: pirates, loot, no save point. Bring back the drop."),
                Tr.N("Wave Clear"), Tr.N("A whole spawn has gathered at sea. Clear the wave, all of it, no stragglers."),
                Tr.N("Escort Mission"), Tr.N("I know, everyone hates these. Friendly ships are waiting and they cannot fight."),
                Tr.N("Raid Boss Island"), Tr.N("A whole island, adds on every floor and a boss on the chest. Clear it and drop the keeper.") } },
            { "hrothgar", new[] {
                Tr.N("Sea Wolves"), Tr.N("Wolves of the peaks take only what they eat. The wolves of the sea took my silver. Hunt them."),
                Tr.N("The Greater Prey"), Tr.N("I have hung every kind of pelt on my wall. Bring me the tale of a beast with scales."),
                Tr.N("Furs for the Far Shore"), Tr.N("A ship loaded with my furs travels with friends. Another hunter on watch would do no harm."),
                Tr.N("Hunt the Lair"), Tr.N("A beast in its lair fights hardest, and pirates are no different. Take their island and kill the one who keeps their gold.") } },
            { "ylva_frost", new[] {
                Tr.N("The Frozen Parcel"), Tr.N("What the pirates carry off must stay cold. If it thaws in their hands, we all regret it."),
                Tr.N("Still Waters"), Tr.N("The sea has gone too quiet, and the birds have left. Wake what hides there and end it."),
                Tr.N("Herbs of the High Snow"), Tr.N("My herbs are sailing south with kind people. Go and greet them on the way."),
                Tr.N("Smoke on the Island"), Tr.N("Fires burn on an island where nobody should live. End their keeper before those pirates settle in for the winter.") } },
            { "bjarki_goldtooth", new[] {
                Tr.N("The Golden Toll"), Tr.N("Nobody collects a toll on my routes but me. Teach them, and bring my cargo home."),
                Tr.N("Bad for Business"), Tr.N("Every beast out there costs me a gold tooth a day. I am running out of teeth."),
                Tr.N("Goldtooth's Caravan"), Tr.N("My finest caravan has taken to the water. Join it and look important."),
                Tr.N("Hostile Takeover"), Tr.N("Some pirates run a rival business from an island. Close it. Their treasurer will not agree, so close him first.") } },
            { "ragnar_turnipson", new[] {
                Tr.N("Hands Off My Spices"), Tr.N("Pirates took the only spice that makes turnips worth eating. This is war."),
                Tr.N("Too Big for the Pot"), Tr.N("Something out there eats my fish before I catch them. I want it gone, not cooked."),
                Tr.N("Seeds for Spring"), Tr.N("Friends are bringing me seed grain by sea. A farmer cannot sow worries, so go to them."),
                Tr.N("Raid Their Pantry"), Tr.N("Pirates hoard on an island while honest cooks go short. Take the place and deal with the brute sitting on the chest.") } },
            { "cmok", new[] {
                Tr.N("Plunder of the Deep Vaults"), Tr.N("I risked my neck for that relic and pirates lifted it off the dock. Get it back."),
                Tr.N("A Dungeon Without Walls"), Tr.N("The sea is one great dungeon and its guardians are awake. Cut them down."),
                Tr.N("The Silent Expedition"), Tr.N("Fellow delvers sail toward an old ruin. They asked for a sword they can trust."),
                Tr.N("The Keeper of the Hoard"), Tr.N("An island keep, a locked chest and a keeper who answers when it is touched. My kind of place. Take it.") } },
            { "grelka", new[] {
                Tr.N("Spores in Wrong Hands"), Tr.N("My glowing caps are in a pirate hold. They should not be shaken. Please hurry."),
                Tr.N("Shapes in the Mist"), Tr.N("The dwarves will not row past the shapes in the mist. Make the shapes go away."),
                Tr.N("The Dwarven Ferry"), Tr.N("Dvergr friends are carrying my baskets across the sea. They would feel better with you there."),
                Tr.N("The Lair in the Mist"), Tr.N("Pirates hide in a keep where the mist lies thick. The dwarves will not go near, so you take it and end its keeper.") } },
            { "spalony_zenek", new[] {
                Tr.N("Finders Keepers"), Tr.N("I found it first, they stole it second, you take it third. That makes it mine again."),
                Tr.N("Boiling Appetite"), Tr.N("Things from the hot waters have wandered out looking for supper. Do not be supper."),
                Tr.N("Scrap Fleet"), Tr.N("The scrap boys are out collecting. Share their wind for a while."),
                Tr.N("The Burnt Keep"), Tr.N("They built a den under the ash and filled it with things I very nearly owned. Take it, and tell their keeper he is out of business.") } },
            { "skjold_cinderborn", new[] {
                Tr.N("Stolen Steel"), Tr.N("Those ingots were meant for shields that save lives. Take them from the thieves."),
                Tr.N("Shields Up"), Tr.N("No hull of mine survives what swims out there. Raise your shield and clear the water."),
                Tr.N("The Iron Escort"), Tr.N("My ore ships sail in company today. Add your shield to the wall."),
                Tr.N("The Cinder Den"), Tr.N("Raiders arm themselves in a den where the ash falls on the water. Break it, and bring their keeper down before they sharpen another blade.") } },
        };

        /// <summary>
        /// Even index of the pair. For example, a job with value 2 reads index 4, and with no entry
        /// the title falls back to the job's enum name.
        /// </summary>
        internal static string Name(string trader, SeaJob job)
            => Of(trader, (int)job * 2, job.ToString());

        /// <summary>
        /// Odd index of the pair; with no entry the story is an empty string.
        /// </summary>
        internal static string Lore(string trader, SeaJob job)
            => Of(trader, (int)job * 2 + 1, "");

        private static string Of(string trader, int at, string otherwise)
        {
            string[] t;
            // A null trader, an unknown trader, or an index past the array's end all return the
            // fallback instead of throwing.
            return trader != null && texts.TryGetValue(trader, out t) && at < t.Length
                ? Tr.T(t[at]) : otherwise;
        }
    }
}
