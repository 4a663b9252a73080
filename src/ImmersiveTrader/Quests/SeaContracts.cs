/*
 * Sells, tracks and pays out trader sea contracts, keeping each one as a pipe-separated string in
 * the player's custom data under a slot per world, trader and job, with a sibling ".last" entry
 * that drives the cooldown. Take checks Refusal, picks an open-water target with Place, rolls
 * weather and extras, charges coins and saves. Tick, called repeatedly, expires old contracts,
 * advances steps on arrival or cargo, asks the sea event side to spawn the event when near, sweeps
 * stray cargo and keeps map pins in step. Complete and Cancel both end in Remove, which clears the
 * slot, tells the event side and takes back tagged cargo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using ObriNia.Sea;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>Traders offer sea jobs for coins: a limited number held at once,
    /// from a minimum reputation level, out on open water.
    /// Lifetime and cooldown in Valheim days.</summary>
    internal static class SeaContracts
    {
        /// <summary>
        /// Coins taken on Take; Refusal checks for the same amount first, so removal is only
        /// attempted when that many are carried.
        /// </summary>
        internal const int Price = 200;
        /// <summary>
        /// Stack size of the biome shard handed over by Pay.
        /// </summary>
        internal const int Reward = 3;
        /// <summary>
        /// Counted across all traders and jobs through Held, not per trader.
        /// </summary>
        internal const int MaxHeld = 2;
        /// <summary>
        /// Compared with TraderReputation.GetLevel: level 1 is refused, 2 and up pass.
        /// </summary>
        internal const int MinReputation = 2;
        /// <summary>One Valheim day in seconds.</summary>
        internal const double DaySeconds = 1800.0;
        /// <summary>
        /// Setting in days times 1800: a setting of 3 gives 5400 seconds, compared in Tick with Now
        /// minus Taken.
        /// </summary>
        internal static double Lifetime => ActivitySettings.SeaContractLifetime.Value * DaySeconds;
        /// <summary>
        /// A zero setting makes DaysToWait return 0 at once.
        /// </summary>
        internal static double Cooldown => ActivitySettings.SeaContractCooldown.Value * DaySeconds;

        // Nearest 1000, then rings of 2000
        private const float Nearest = 1000f;
        /// <summary>
        /// Also the ring width for later rings: ring n spans 2000n to 2000(n+1) m, so ring 3
        /// reaches 8000 m.
        /// </summary>
        private const float Farthest = 2000f;
        /// <summary>
        /// Horizontal distance that counts as reaching the target and moves a contract from step 0
        /// to 1.
        /// </summary>
        private const float Arrive = 100f;
        /// <summary>
        /// Radius within which Tick sends spawn requests; also the size of the map pin circle.
        /// </summary>
        private const float Ask = 300f;
        private const float Circle = 150f;
        /// <summary>
        /// Custom data key on items that marks them as contract cargo; its value is the contract
        /// key.
        /// </summary>
        private const string ItemTag = "it_sea";

        /// <summary>
        /// Time.time before which Tick sends no new spawn request, holding requests to one every
        /// five seconds.
        /// </summary>
        private static float nextAsk;
        /// <summary>
        /// Minimap the stored pins were added to; when the instance changes, the stored pins are
        /// forgotten without removal.
        /// </summary>
        private static Minimap pinOwner;

        /// <summary>
        /// The world tag is part of the prefix, so contracts of other worlds share the custom data
        /// but are not read by Get, Held or EndCooldowns.
        /// </summary>
        private static string Prefix { get { return "it.sea." + QuestProgress.Tag + "."; } }
        /// <summary>
        /// Trader "smith", job value 1 in world tag "w" gives "it.sea.w.smith.1"; WorldOf splits
        /// such keys back into exactly five dot parts.
        /// </summary>
        private static string Slot(string trader, SeaJob job)
        {
            return Prefix + trader + "." + ((int)job).ToString();
        }

        private static double Now
        {
            // Without a ZNet instance every time reads as 0 seconds.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        /// <summary>
        /// BiomeTier 0 gives tier 1, and 6 or more gives 7; tier 7 makes Take search Ashlands spots
        /// for dens and lets Island pick 8.
        /// </summary>
        internal static int Tier(TraderDefinition t) { return Mathf.Clamp(t.BiomeTier + 1, 1, 7); }
        internal static string ShardOf(TraderDefinition t) { return ShardReward.PrefabOf(t.Biome); }

        /// <summary>
        /// Only Den depends on the trader: it needs a non-null one, every other job returns true.
        /// </summary>
        internal static bool Offers(TraderDefinition t, SeaJob job) { return job != SeaJob.Den || t != null; }

        internal static IEnumerable<TraderDefinition> Traders
        {
            // Legendary traders are left out, so Held never reads contracts stored under their
            // ids.
            get { return TraderRegistry.Traders.Where(t => !t.IsLegendary); }
        }

        internal static TraderDefinition Trader(string id)
        {
            return TraderRegistry.Traders.FirstOrDefault(t => t.Id == id);
        }

        internal static string TraderName(string id)
        {
            var t = Trader(id);
            // Falls back to the raw id when no trader has it, so texts still show something.
            return t != null ? Tr.T(t.Name) : id;
        }

        internal static SeaOrder Get(Player player, string trader, SeaJob job)
        {
            string raw;
            // A null player or a missing slot both mean no contract.
            if (player == null || !player.m_customData.TryGetValue(Slot(trader, job), out raw)) return null;
            var p = raw.Split('|');
            // Fewer than twelve fields counts as no contract; extra fields are ignored.
            if (p.Length < 12) return null;
            try
            {
                var inv = CultureInfo.InvariantCulture;
                // Height is not stored: every read target gets y 30 whatever water level Place
                // set, and callers flatten y before measuring.
                return new SeaOrder
                {
                    TraderId = trader,
                    Job = job,
                    Step = int.Parse(p[0], inv),
                    Target = new Vector3(float.Parse(p[1], inv), 30f, float.Parse(p[2], inv)),
                    Taken = double.Parse(p[3], inv),
                    Storm = p[4] == "1",
                    Discharges = p[5] == "1",
                    Fog = p[6] == "1",
                    Drowned = p[7] == "1",
                    Fader = p[8] == "1",
                    Barrel = p[9] == "1",
                    Ships = p[10].Length == 0 ? new int[0]
                        : p[10].Split(',').Select(x => int.Parse(x, inv)).ToArray(),
                    Opening = int.Parse(p[11], inv)
                };
            }
            catch (Exception e)
            {
                // A bad number format lands here; the contract then counts as not held, though its
                // string stays in custom data.
                Plugin.Log.LogWarning("Sea contract of " + trader + " could not be read: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the twelve fields in the order Get reads them, with invariant culture; x and z
        /// keep one decimal and Taken is rounded to whole seconds, which Take has already floored.
        /// An empty Ships array gives an empty field, read back as empty.
        /// </summary>
        private static void Save(Player player, SeaOrder o)
        {
            var inv = CultureInfo.InvariantCulture;
            string B(bool b) { return b ? "1" : "0"; }
            player.m_customData[Slot(o.TraderId, o.Job)] = string.Join("|", new[]
            {
                o.Step.ToString(inv),
                o.Target.x.ToString("0.0", inv),
                o.Target.z.ToString("0.0", inv),
                o.Taken.ToString("0", inv),
                B(o.Storm), B(o.Discharges), B(o.Fog), B(o.Drowned), B(o.Fader), B(o.Barrel),
                string.Join(",", o.Ships.Select(x => x.ToString(inv))),
                o.Opening.ToString(inv)
            });
        }

        // === Running contracts ===

        /// <summary>Whether the player holds the contract behind a key in the current world.</summary>
        internal static bool Holds(Player player, string key)
        {
            // Compares with each held contract's Key, so contracts of other worlds or legendary
            // traders never match.
            return player != null && !string.IsNullOrEmpty(key) && Held(player).Any(o => o.Key(player) == key);
        }

        /// <summary>The world a contract key belongs to: the current one for a held contract,
        /// otherwise the world whose stored contract makes that key; null when none does.</summary>
        internal static string WorldOf(Player player, string key)
        {
            if (player == null || string.IsNullOrEmpty(key)) return null;
            if (Holds(player, key)) return QuestProgress.Tag;
            var inv = CultureInfo.InvariantCulture;
            var id = player.GetPlayerID().ToString(inv);
            // Scans raw entries of every world: a key needs exactly five dot parts (it, sea,
            // world, trader, job), which also skips ".last" entries, and its value twelve fields
            // with a readable Taken.
            foreach (var entry in player.m_customData)
            {
                if (!entry.Key.StartsWith("it.sea.", StringComparison.Ordinal)) continue;
                var parts = entry.Key.Split('.');
                if (parts.Length != 5) continue;
                var fields = (entry.Value ?? "").Split('|');
                double taken;
                if (fields.Length < 12 || !double.TryParse(fields[3], NumberStyles.Float, inv, out taken)) continue;
                // Rebuilds "it:<player id>:<trader>:<job>:<taken>" and returns the world part on a
                // match; player 7, trader smith, job 1, taken 5400 gives "it:7:smith:1:5400".
                if ("it:" + id + ":" + parts[3] + ":" + parts[4] + ":" + ((long)taken).ToString(inv) == key)
                    return parts[2];
            }
            return null;
        }

        /// <summary>Every contract the player holds in the current world.</summary>
        internal static List<SeaOrder> Held(Player player)
        {
            var list = new List<SeaOrder>();
            if (player == null) return list;
            foreach (var t in Traders)
                foreach (SeaJob job in Enum.GetValues(typeof(SeaJob)).Cast<SeaJob>().Distinct())
                {
                    var o = Get(player, t.Id, job);
                    if (o != null) list.Add(o);
                }
            return list;
        }

        /// <summary>Valheim days until this contract can be taken again; 0 when ready.</summary>
        internal static int DaysToWait(Player player, string trader, SeaJob job)
        {
            // A zero cooldown or no player means ready now.
            if (Cooldown == 0 || player == null) return 0;
            string raw;
            double last;
            // A missing or unreadable ".last" entry means no wait.
            if (!player.m_customData.TryGetValue(Slot(trader, job) + ".last", out raw)
                || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out last))
                return 0;
            var left = Cooldown - (Now - last);
            // Rounds up: cooldown 3600, last 1000, now 2000 leaves 2600 seconds, shown as 2 days;
            // any remaining second counts as a full day.
            return left <= 0 ? 0 : (int)Math.Ceiling(left / DaySeconds);
        }

        /// <summary>Ends every sea contract cooldown on this character that was started
        /// at or before the given moment, or cannot be read, and returns how many were ended.</summary>
        internal static int EndCooldowns(Player player, double upto)
        {
            int n = 0;
            // Only this world's ".last" entries; the key list is copied because entries are
            // removed inside the loop.
            foreach (var key in player.m_customData.Keys
                .Where(k => k.StartsWith(Prefix, StringComparison.Ordinal) && k.EndsWith(".last", StringComparison.Ordinal)).ToList())
            {
                double reading;
                // Unreadable values and times at or before upto are removed; the negated
                // comparison also ends NaN readings.
                if (!double.TryParse(player.m_customData[key], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out reading) || !(reading > upto))
                {
                    player.m_customData.Remove(key);
                    n++;
                }
            }
            return n;
        }

        internal static string Title(string trader, SeaJob job)
        {
            return SeaContractTexts.Name(trader, job);
        }

        internal static string About(string trader, SeaJob job)
        {
            return SeaContractTexts.Lore(trader, job);
        }

        /// <summary>
        /// Maps a step index to text per job: Package names steps 0 to 2 and returns for any later
        /// step, Monsters and Den name 0 and 1, and every step past the named ones gets the report
        /// text.
        /// </summary>
        internal static string StepText(SeaOrder o, int step)
        {
            var name = TraderName(o.TraderId);
            if (o.Job == SeaJob.Package)
            {
                switch (step)
                {
                    case 0:
                        return Tr.T("Sail to destination and find a package");
                    case 1:
                        return Tr.T("It's a trap! Fight or die!");
                    case 2:
                        return Tr.T("Grab a package");
                    default:
                        return Tr.F("Return package to {0}", new object[] { name });
                }
            }
            if (o.Job == SeaJob.Monsters)
            {
                switch (step)
                {
                    case 0:
                        return Tr.T("Sail to destination");
                    case 1:
                        return Tr.T("Kill all the beasts!");
                    default:
                        return Tr.F("Report to {0}", new object[] { name });
                }
            }
            if (o.Job == SeaJob.Den)
            {
                switch (step)
                {
                    case 0:
                        return Tr.T("Sail to destination");
                    case 1:
                        return Tr.T("Take the pirate den and kill the keeper of its treasure");
                    default:
                        return Tr.F("Report to {0}", new object[] { name });
                }
            }
            // Any job not matched above lands here; Opening, rolled 0 to 2 in Take, picks the
            // first line.
            if (step == 0)
            {
                if (o.Opening == 0) return Tr.T("Sail to escort a caravan");
                if (o.Opening == 1) return Tr.T("Sail and find traders' ships");
                return Tr.T("Assist friendly ships in adventure");
            }
            if (step == 1) return Tr.T("Oh no! The sea got to them first. Look for the remains of supplies.");
            return Tr.F("Report sad news to {0}", new object[] { name });
        }

        /// <summary>Jobs whose cargo must be carried back to the trader.</summary>
        private static bool Brings(SeaJob job)
        {
            // For these two, finishing needs the tagged cargo item in the inventory, and Cleared
            // skips them.
            return job == SeaJob.Package || job == SeaJob.Wrecks;
        }

        /// <summary>The island a pirate den is placed on, stable for a key.</summary>
        private static int Island(string key, int tier)
        {
            // Masking the sign bit keeps the hash non-negative, so the modulo below stays in 0 to
            // 2.
            int hash = key.GetStableHashCode() & int.MaxValue;
            // Tier 6: hash % 3 picks 5, 6 or 7, so hash 10 gives 6. Other tiers: an odd hash gives
            // 2, an even one 1, or 8 at tier 7. A key always yields the same island, so repeated
            // spawn requests agree.
            if (tier == 6)
            {
                switch (hash % 3)
                {
                    case 0: return 5;
                    case 1: return 6;
                    default: return 7;
                }
            }
            if ((hash & 1) != 0) return 2;
            return tier < 7 ? 1 : 8;
        }

        private static string ReputationRefusal(string trader)
        {
            return Tr.F("Needs reputation level {0} with {1}.", new object[] { MinReputation, TraderName(trader) });
        }

        internal static bool ShutByReputation(Player player, string trader, SeaJob job)
        {
            // Compares message text, so it is true only when reputation is the first check that
            // fails; an earlier refusal such as a cooldown makes it false.
            return Refusal(player, trader, job) == ReputationRefusal(trader);
        }

        /// <summary>The reason a contract cannot be taken, or null.</summary>
        internal static string Refusal(Player player, string trader, SeaJob job)
        {
            // Checks run in a fixed order and the first failure wins: unknown trader or unoffered
            // job, already held, progression gate, cooldown, reputation, the cap on held
            // contracts, then coins.
            var t = Trader(trader);
            if (player == null || t == null || !Offers(t, job)) return Tr.T("Not available.");
            if (Get(player, trader, job) != null) return Tr.T("You hold this contract");
            if (!ProgressionGate.CanAccessTrader(player, t)) return Tr.T("Not available.");
            int days = DaysToWait(player, trader, job);
            // Singular "day" only for exactly 1.
            if (days > 0) return Tr.F("Available in {0} Valheim day{1}", new object[] { days, days == 1 ? "" : "s" });
            if (TraderReputation.GetLevel(player, trader) < MinReputation) return ReputationRefusal(trader);
            if (Held(player).Count >= MaxHeld) return Tr.F("You already hold {0} sea contracts.", new object[] { MaxHeld });
            if (player.GetInventory().CountItems("$item_coins", -1, true) < Price)
                return Tr.F("It costs {0} coins.", new object[] { Price });
            return null;
        }

        internal static void Take(Player player, string trader, SeaJob job)
        {
            // Re-runs Refusal, so callers need not check first; a refusal is only shown as a
            // centre message.
            var refusal = Refusal(player, trader, job);
            if (refusal != null)
            {
                if (player != null) player.Message(MessageHud.MessageType.Center, refusal);
                return;
            }
            Vector3 from;
            // Falls back to the player's position when the trader's position is unknown.
            if (!TraderQuestApi.TryGetTraderPosition(trader, out from)) from = player.transform.position;
            Vector3 at;
            // Dens search DenPart spots, the Ashlands variant from tier 7; nothing is charged when
            // no spot is found.
            if (!Place(from, job == SeaJob.Den, job == SeaJob.Den && Tier(Trader(trader)) >= 7, out at))
            {
                player.Message(MessageHud.MessageType.Center, Tr.T("No open sea can be found for this contract."));
                return;
            }
            // Rolls are chained: storm 50% when storms are enabled; a storm always brings drowned
            // ones, otherwise 50%; discharges only in a storm, fog only without one, fader only
            // with drowned ones; barrel 40%; Opening one of 0, 1 or 2.
            bool storm = SeaSettings.Storms && UnityEngine.Random.value < 0.5f;
            bool drowned = storm || UnityEngine.Random.value < 0.5f;
            var o = new SeaOrder
            {
                TraderId = trader,
                Job = job,
                Target = at,
                Taken = Math.Floor(Now),
                Storm = storm,
                Discharges = storm && UnityEngine.Random.value < 0.5f,
                Fog = !storm && UnityEngine.Random.value < 0.5f,
                Drowned = drowned,
                Fader = drowned && UnityEngine.Random.value < 0.5f,
                Barrel = UnityEngine.Random.value < 0.4f,
                Opening = UnityEngine.Random.Range(0, 3)
            };
            // Package contracts get one or two ships, each of kind 0, 1 or 2; repeats are allowed.
            if (job == SeaJob.Package)
            {
                var kinds = new[] { 0, 1, 2 };
                o.Ships = new int[UnityEngine.Random.value < 0.5f ? 1 : 2];
                for (int i = 0; i < o.Ships.Length; i++)
                    o.Ships[i] = kinds[UnityEngine.Random.Range(0, kinds.Length)];
            }
            // Coins go only after a spot is found. The ".last" stamp equals Taken, so the cooldown
            // runs from taking, not from completion, and Remove leaves it in place.
            player.GetInventory().RemoveItem("$item_coins", Price, -1, true);
            player.m_customData[Slot(trader, job) + ".last"] = o.Taken.ToString("0", CultureInfo.InvariantCulture);
            Save(player, o);
            player.Message(MessageHud.MessageType.Center, Tr.F("Contract taken: {0}", new object[] { Title(trader, job) }));
            Plugin.Log.LogInfo("Sea contract " + o.Key(player) + " taken: tier " + Tier(Trader(trader)).ToString()
                + ", at " + at.ToString("0") + (storm ? ", storm" : ", calm") + ".");
        }

        /// <summary>Looks for a free spot in widening rings around the trader.</summary>
        private static bool Place(Vector3 from, bool den, bool ashlands, out Vector3 at)
        {
            // Leviathan and occupied-spot lists are read once and reused for all up to 1200 tries.
            var leviathans = SeaEventServer.Leviathans();
            var occupied = WaterSpots.Occupied(Player.m_localPlayer, null);
            // Four rings of 300 random tries: 1000-2000, 2000-4000, 4000-6000 and 6000-8000 m from
            // the start; the first passing spot wins, so nearer rings come first.
            for (int ring = 0; ring < 4; ring++)
            {
                float min = ring == 0 ? Nearest : Farthest * ring;
                float max = ring == 0 ? Farthest : Farthest * (ring + 1);
                for (int attempt = 0; attempt < 300; attempt++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float distance = UnityEngine.Random.Range(min, max);
                    at = from + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    at.y = SeaWater.Level;
                    bool good = den
                        ? DenPart.GoodPlace(at, ashlands)
                        : SeaWater.InTheTemperateSea(at.x, at.z) && SeaWater.OpenWater(at, 90f, 14f);
                    // A spot must also be clear of leviathans and more than 600 m from occupied
                    // spots.
                    if (good && !SeaEventServer.NearLeviathan(leviathans, at) && !WaterSpots.Near(occupied, at, 600f))
                        return true;
                }
            }
            // After every try fails, at is zero and false is returned.
            at = Vector3.zero;
            return false;
        }

        private static ItemDrop.ItemData Carried(Player player, string key)
        {
            return player.GetInventory().GetAllItems().FirstOrDefault(x =>
            {
                string tag;
                return x.m_customData != null && x.m_customData.TryGetValue(ItemTag, out tag) && tag == key;
            });
        }

        internal static bool Ready(Player player, SeaOrder o)
        {
            // Done once the step has reached Last and, for cargo jobs, while the cargo item is
            // carried.
            return o != null && o.Step >= o.Last && (!Brings(o.Job) || Carried(player, o.Key(player)) != null);
        }

        internal static void Complete(Player player, string trader, SeaJob job)
        {
            var o = Get(player, trader, job);
            // A missing or unfinished contract returns silently.
            if (!Ready(player, o)) return;
            var key = o.Key(player);
            if (Brings(o.Job))
            {
                // The cargo is looked up again and removed before payment.
                var cargo = Carried(player, key);
                if (cargo == null) return;
                player.GetInventory().RemoveItem(cargo);
            }
            // The shard prefab comes from the trader's biome; if it is missing, Pay logs and gives
            // nothing, yet the contract still ends.
            Pay(player, ShardOf(Trader(trader)));
            // Extra level progress only while that system is active.
            if (PovXp.Active) PovXp.Pay(Plugin.SeaContractLevelPercent.Value, false, Title(trader, job));
            Remove(player, o);
            TraderTally.Add(player, "newcontract", trader);
            player.Message(MessageHud.MessageType.Center, Tr.F("Contract completed: {0}", new object[] { Title(trader, job) }));
            Plugin.Log.LogInfo("Sea contract " + key + " completed.");
        }

        private static void Pay(Player player, string shard)
        {
            // Clones the prefab's item data so the prefab stays unchanged, then sets the stack to
            // Reward.
            var prefab = ObjectDB.instance.GetItemPrefab(shard);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogError("Sea contract reward: the item " + shard + " is missing.");
                return;
            }
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Reward;
            if (player.GetInventory().AddItem(item))
            {
                player.ShowPickupMessage(item, Reward);
                return;
            }
            // With a full inventory the stack drops one metre ahead of and above the player.
            ItemDrop.DropItem(item, Reward, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        }

        internal static void Cancel(Player player, string trader, SeaJob job)
        {
            var o = Get(player, trader, job);
            if (o == null) return;
            // Giving up refunds nothing and keeps the cooldown, since Remove leaves ".last".
            Plugin.Log.LogInfo("Sea contract " + o.Key(player) + " given up.");
            Remove(player, o);
        }

        private static void Remove(Player player, SeaOrder o)
        {
            // Deletes only the contract slot, tells the event side by key, then takes every item
            // tagged with that key; the item list is copied because removal changes the inventory.
            string key = o.Key(player);
            player.m_customData.Remove(Slot(o.TraderId, o.Job));
            SeaEventNet.ContractEnd(key);
            foreach (var item in player.GetInventory().GetAllItems().Where(x =>
            {
                string tag;
                return x.m_customData != null && x.m_customData.TryGetValue(ItemTag, out tag) && tag == key;
            }).ToList())
            {
                player.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>The sea event behind a key was cleared; a contract without cargo moves to its last step.</summary>
        internal static void Cleared(string key)
        {
            // Works on the local player only; cargo jobs are skipped since they finish by carrying
            // the item.
            var player = Player.m_localPlayer;
            if (player == null) return;
            var o = Held(player).FirstOrDefault(x => !Brings(x.Job) && x.Key(player) == key);
            // At or past Last nothing happens, so repeated clear notices change nothing.
            if (o == null || o.Step >= o.Last) return;
            Advance(player, o, o.Last);
        }

        private static void Advance(Player player, SeaOrder o, int step)
        {
            // Saved at once so the step survives a reload; the log counts steps from 1.
            o.Step = step;
            Save(player, o);
            QuestRunner.QuestUiSound();
            Plugin.Log.LogInfo("Sea contract " + o.Key(player) + ": step " + (step + 1).ToString() + ".");
        }

        internal static void Tick(Player player)
        {
            // Without a player or network only the pins are cleared.
            if (player == null || ZNet.instance == null)
            {
                ClearPins();
                return;
            }
            var held = Held(player);
            // ask is true at most once per five seconds of game time, and that one flag covers
            // every contract this tick.
            bool ask = Time.time >= nextAsk;
            if (ask) nextAsk = Time.time + 5f;
            foreach (var o in held.ToList())
            {
                // Expiry counts from Taken in world seconds at any step; expired contracts also
                // leave held, so the cargo sweep and pins below drop them.
                if (Now - o.Taken >= Lifetime)
                {
                    player.Message(MessageHud.MessageType.Center, Tr.F("Contract expired: {0}", new object[] { Title(o.TraderId, o.Job) }));
                    Plugin.Log.LogInfo("Sea contract " + o.Key(player) + " ran out.");
                    Remove(player, o);
                    held.Remove(o);
                    continue;
                }
                var key = o.Key(player);
                var offset = player.transform.position - o.Target;
                offset.y = 0f;
                float distance = offset.magnitude;
                // Heights above 3000 count as indoors: no arrival and no requests there.
                bool indoors = player.transform.position.y > 3000f;
                // Priority: carrying the cargo jumps to Last; else a Package whose cargo lies out
                // jumps to step 2; else arrival and spawn requests.
                if (Brings(o.Job) && o.Step < o.Last && Carried(player, key) != null)
                {
                    Advance(player, o, o.Last);
                }
                else if (o.Job == SeaJob.Package && o.Step < 2 && SeaCargo.Lies(key))
                {
                    Advance(player, o, 2);
                }
                else
                {
                    // Reaching 100 m at step 0 moves to step 1 in the same tick, before the
                    // request check.
                    if (o.Step == 0 && !indoors && distance <= Arrive) Advance(player, o, 1);
                    // Package stops asking from step 2, once its package lies out; other jobs ask
                    // until finished.
                    bool open = o.Job == SeaJob.Package ? o.Step < 2 : o.Step < o.Last;
                    if (ask && open && !indoors && distance <= Ask)
                    {
                        // The request carries the contract's rolls, its tier and, for dens, the
                        // stable island; it repeats every five seconds while in range.
                        SeaEventNet.Contract(new SeaContractWish
                        {
                            Key = key,
                            Owner = player.GetPlayerID(),
                            Target = o.Target,
                            From = player.transform.position,
                            Kind = o.Job == SeaJob.Package ? SeaKind.Package
                                : o.Job == SeaJob.Monsters ? SeaKind.Monsters
                                : o.Job == SeaJob.Den ? SeaKind.Den
                                : SeaKind.Wrecks,
                            Island = o.Job == SeaJob.Den ? Island(key, Tier(Trader(o.TraderId))) : 0,
                            Storm = o.Storm,
                            Discharges = o.Discharges,
                            Fog = o.Fog,
                            Drowned = o.Drowned,
                            Fader = o.Fader,
                            Barrel = o.Barrel,
                            Tier = Tier(Trader(o.TraderId)),
                            Ships = o.Ships
                        });
                    }
                }
            }
            // Cargo sweep: items tagged with a key no held contract has are removed, unless
            // OrderStash marks them as cargo of another world, so expired or dropped contracts
            // leave no cargo.
            var keys = new HashSet<string>(held.Select(x => x.Key(player)));
            foreach (var item in player.GetInventory().GetAllItems().Where(x =>
            {
                string tag;
                return x.m_customData != null && x.m_customData.TryGetValue(ItemTag, out tag)
                    && !keys.Contains(tag) && !OrderStash.SeaCargoOfAnotherWorld(player, x);
            }).ToList())
            {
                player.GetInventory().RemoveItem(item);
            }
            Pins(held);
        }

        private static void Pins(List<SeaOrder> held)
        {
            var map = Minimap.instance;
            if (map == null)
            {
                // With no map, pins are forgotten without RemovePin.
                pins.Clear();
                pinOwner = null;
                return;
            }
            // A new map instance: pins stored for the old one are forgotten.
            if (pinOwner != map)
            {
                pins.Clear();
                pinOwner = map;
            }
            // Pin key is trader, job value and whole Taken seconds, such as "smith.1.5400";
            // finished contracts want no pin.
            var wanted = held.Where(o => o.Step < o.Last).ToDictionary(
                o => o.TraderId + "." + ((int)o.Job).ToString() + "." + ((long)o.Taken).ToString(),
                o => o.Target);
            // Pins whose contract ended or finished are taken off the map.
            foreach (var k in pins.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            {
                map.RemovePin(pins[k]);
                pins.Remove(k);
            }
            // The map's private pin list is read by reflection, so a stored pin removed from the
            // map elsewhere is found and added again; if it can't be read, stored pins are kept as
            // they are.
            var present = AccessTools.Field(typeof(Minimap), "m_pins").GetValue(map) as List<Minimap.PinData>;
            foreach (var w in wanted)
            {
                Minimap.PinData pin;
                if (!pins.TryGetValue(w.Key, out pin) || (present != null && !present.Contains(pin)))
                {
                    pin = map.AddPin(w.Value, Minimap.PinType.EventArea, Tr.T("Destination"), false, false);
                    // The 300 m circle matches the request radius.
                    pin.m_worldSize = Ask;
                    pins[w.Key] = pin;
                }
            }
        }

        private static void ClearPins()
        {
            if (pins.Count == 0) return;
            // Pins are removed from the map only when it is the one they were added to; the store
            // is emptied either way.
            if (Minimap.instance != null && pinOwner == Minimap.instance)
            {
                foreach (var pin in pins.Values) Minimap.instance.RemovePin(pin);
            }
            pins.Clear();
        }

        /// <summary>One heads-up entry per held contract: trader id and the rich text to show.</summary>
        internal static List<(string, string)> HudEntries(Player player, Vector3? at)
        {
            var list = new List<(string, string)>();
            foreach (var o in Held(player))
            {
                // Contracts the player hid are skipped.
                if (QuestHud.Hidden(player, o.Key(player))) continue;
                var sb = new StringBuilder();
                sb.Append("<size=19><b><color=#").Append(QuestUi.Hex(QuestUi.HudGold)).Append('>')
                  .Append(Title(o.TraderId, o.Job)).Append("</color></b></size>\n");
                // Earlier steps are listed in green, then the current step; its distance, measured
                // flat, is added only while unfinished and a position is given.
                for (int step = 0; step < o.Step; step++)
                {
                    sb.Append("<size=14><color=#").Append(QuestUi.Hex(QuestUi.HudGreen)).Append(">- ")
                      .Append(StepText(o, step)).Append("</color></size>\n");
                }
                sb.Append("- ").Append(StepText(o, o.Step));
                if (o.Step < o.Last && at.HasValue)
                {
                    var offset = o.Target - at.Value;
                    offset.y = 0f;
                    sb.Append("  <color=#").Append(QuestUi.Hex(QuestUi.HudGrey)).Append(">(")
                      .Append(Mathf.RoundToInt(offset.magnitude)).Append(" m)</color>");
                }
                sb.Append('\n');
                list.Add((o.TraderId, sb.ToString()));
            }
            return list;
        }

        private static readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>();
    }

}
