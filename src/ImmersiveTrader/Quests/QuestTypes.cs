using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Quests.Wyrm;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>Kind of a quest step (ObjectiveDef.Kind).</summary>
    internal enum ObjectiveKind
    {
        GoToZone, Marker, Near, NearSite, ReachNear, ReachAtNight, HideNear, Trail, GoToTrader,
        Gather, Collect, Pickup, Deliver, TurnIn, ReadLetter, TarBook, AskDwarf, PlaceAtRoots, PlaceBait, Stoke, LightBeacons,
        Inspect,
        KillGroup, KillCount, KillTally, KillTracked, KillBoss, BirdKill,
        DestroyNests, DestroySite,
        EnterDungeon, WaitInside, LeaveDungeon,
        EnterByBoat, Encounter, EncounterWait, EncounterKill, SeaGauntlet,
        RevealCaravan
    }

    /// <summary>A quest's state for the player (QuestProgress.GetState); a locked quest is the one a trader's page hides.</summary>
    internal enum QuestState { Locked, Available, Active, Done, Hidden = Locked }

    /// <summary>Sea contract kind, in the order of its titles and stories (SeaContractTexts); its number is part of the
    /// saved slot key. Pirates names the package job, taken back from pirates, that every trader offers.</summary>
    internal enum SeaJob { Package, Monsters, Wrecks, Den, Pirates = Package }

    /// <summary>One held sea contract, as SeaContracts reads and writes it.</summary>
    internal sealed class SeaOrder
    {
        internal string TraderId;
        internal SeaJob Job;
        internal int Step;
        internal Vector3 Target;
        internal double Taken;
        internal bool Storm, Discharges, Fog, Drowned, Fader, Barrel;
        internal int[] Ships = new int[0];
        internal int Opening;

        /// <summary>The final step: a package is found, grabbed and returned; the other jobs end on the report.</summary>
        internal int Last => Job == SeaJob.Package ? 3 : 2;

        /// <summary>The contract's key, in the form SeaContracts.WorldOf rebuilds from a slot.</summary>
        internal string Key(Player player)
        {
            var inv = CultureInfo.InvariantCulture;
            return "it:" + (player != null ? player.GetPlayerID() : 0L).ToString(inv) + ":" + TraderId + ":" + ((int)Job).ToString(inv) + ":" + ((long)Taken).ToString(inv);
        }
    }

    /// <summary>Water spots already held by quests or sea contracts.</summary>
    internal static class WaterSpots
    {
        private static readonly ObjectiveKind[] Sea = { ObjectiveKind.EnterByBoat, ObjectiveKind.Encounter, ObjectiveKind.EncounterWait, ObjectiveKind.EncounterKill, ObjectiveKind.SeaGauntlet };
        private static readonly string[] Keys = { "t", "bt0", "bt1", "bt2" };

        internal static List<Vector3> Occupied(Player player, string exceptQuestId)
        {
            var list = new List<Vector3>();
            foreach (var q in QuestCatalog.All)
            {
                if (q.Id == exceptQuestId || QuestProgress.GetState(q) != QuestState.Active) continue;
                if (!q.Objectives.Any(o => Sea.Contains(o.Kind)) && q.Id != "bjarki_03_kelp_barrels") continue;
                foreach (var k in Keys)
                {
                    Vector2? v = QuestProgress.Vec(q, k);
                    if (v.HasValue) list.Add(new Vector3(v.Value.x, 0f, v.Value.y));
                }
            }
            if (player != null) list.AddRange(SeaContracts.Held(player).Select(o => o.Target));
            return list;
        }

        internal static bool Near(List<Vector3> spots, Vector3 at, float distance)
        {
            return spots != null && spots.Any(s => new Vector2(s.x - at.x, s.z - at.z).magnitude < distance);
        }
    }

    /// <summary>Per-quest state of a sea encounter, driven by SeaEncounterRunner.</summary>
    internal sealed class EncounterSite
    {
        // The order matters: the runner compares stages with >=.
        internal enum Stage { Waiting, Gathering, Boiling, Fight, Done }

        internal Vector3 Center;
        internal QuestDef Quest;
        internal Stage State;
        internal bool Preview, Restored, KeepSurvivors, Missed;
        internal int Step, Key, Expected, Replaced;
        // 15 m is the test encounter's ('it encounter' says so); a quest's site sets its own every frame.
        internal float TriggerRadius = 15f, Timer;
        internal Shoal Fish;
        internal Boil Bubbles;
        internal readonly List<Character> Monsters = new List<Character>();
        internal readonly List<ZDOID> MonsterIds = new List<ZDOID>();
        internal readonly List<GameObject> Prefabs = new List<GameObject>();
        internal readonly List<Vector3> Offsets = new List<Vector3>();
        internal readonly List<float> LastDistance = new List<float>(), GoneAt = new List<float>();
        internal readonly List<bool> Judged = new List<bool>();

        internal float WaterLevel() => Floating.GetLiquidLevel(Center, 1f, LiquidType.All);
    }

    /// <summary>Marks a quest item drop that is taken by its pick-up (QuestMarkers adds it to the letters, books and supplies).</summary>
    internal sealed class QuestItemTake : MonoBehaviour { }
}
