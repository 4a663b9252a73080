using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ImmersiveTrader;

// COOLDOWN RESETS - an administrator clearing the two contract
// cooldowns of one player or of every player: the sea contracts'
// cooldown and the dungeon registry's per-day cooldown. Marks are
// kept in the state directory through ObriNia.StateFile.
//
// A mark records the game stamp at which the reset was granted;
// a cooldown recorded before that stamp is ended when the mark is
// applied.
//
// Only the server writes marks. Clients ask for the standing marks
// and apply each one once.

internal static class CooldownResets
{
  // The two cooldown ledgers.
  internal const string Contract = "contract";
  internal const string Dungeon = "dungeon";

  // The marks one player's cooldowns are compared against.
  internal struct Marks { internal double Contract, Dungeon; internal int DungeonDay; }

  // Zero is every player: the reset every player is cleared by.
  private const long Everybody = 0L;

  private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-cooldown-resets.txt");

  // Keys carry the world id; a lookup goes through every id the
  // world is known by.
  private static string KeyIn(string world, long playerId, string kind) { return MultiplayerPlayerState.KeyIn(world, playerId, "reset", kind); }
  private static string Key(long playerId, string kind) { return KeyIn(WorldScope.Id(), playerId, kind); }
  private static bool Find(Dictionary<string, (double, int)> all, long playerId, string kind, out (double, int) mark)
  { return WorldScopeRules.Find(WorldScope.ReadIds(), id => new KeyValuePair<bool, (double, int)>(all.TryGetValue(KeyIn(id, playerId, kind), out (double, int) a), a), out mark); }

  // key\tstamp-at-the-reset\tday. A garbled line is skipped.
  private static Dictionary<string, (double, int)> Read()
  {
    var all = new Dictionary<string, (double, int)>();
    foreach (string line in ObriNia.StateFile.ReadLines(FilePath))
    {
      string[] f = line.Split('\t');
      // Lines without exactly three fields, or with a stamp or day that does not parse, are
      // skipped.
      if (f.Length == 3
          && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double stamp)
          && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day))
      {
        // The file is append-only, so a later line for the same key replaces the earlier one and
        // the newest mark wins.
        all[f[0]] = (stamp, day);
      }
    }
    return all;
  }

  // AN ADMINISTRATOR CLEARS THESE COOLDOWNS, for one player or for
  // everybody. Server only.
  internal static void Mark(long? playerId, string kind)
  {
    MultiplayerAuthority.RequireServer("cooldown reset");
    // The read of the last mark and the append happen under one lock, so two marks for the same
    // key cannot share a stamp.
    lock (Sync)
    {
      // A null player id is stored under zero, the everybody key.
      string key = Key(playerId ?? Everybody, kind);
      // THE GAME'S OWN STAMP, kept strictly after the last mark of this
      // key so a clock that stepped back still records a newer mark.
      double now = ZNet.instance.GetTimeSeconds();
      // A clock that stepped back still yields a newer mark, so clients holding the old stamp
      // apply it. Example: last mark 500.0 and now 499.2 gives 500.001.
      if (Find(Read(), playerId ?? Everybody, kind, out (double, int) last) && now <= last.Item1) now = last.Item1 + 1e-3;
      // The day comes from the unadjusted game time, not the bumped stamp. Without an environment
      // manager, a day counts as 1800 seconds, so 3600 s gives day 2.
      int day = EnvMan.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : (int)(ZNet.instance.GetTimeSeconds() / 1800.0);
      ObriNia.StateFile.Append(FilePath, key + "\t" + now.ToString("R", CultureInfo.InvariantCulture) + "\t" + day.ToString(CultureInfo.InvariantCulture));
    }
  }

  // THE LATEST MARKS standing for this player, whether granted to
  // everybody or to the player. Only the server answers.
  internal static Marks For(long playerId)
  {
    var marks = new Marks { DungeonDay = -1 };
    // Off the server this returns zero stamps with DungeonDay -1, and Newer rejects zero stamps.
    if (ZNet.instance == null || !ZNet.instance.IsServer()) return marks;
    lock (Sync)
    {
      var all = Read();
      // Everybody's mark is read first. A player mark must be strictly greater to replace it, and
      // on a tie the everybody mark is kept.
      foreach (long who in new[] { Everybody, playerId })
      {
        if (Find(all, who, Contract, out (double, int) c) && c.Item1 > marks.Contract) marks.Contract = c.Item1;
        if (Find(all, who, Dungeon, out (double, int) d) && d.Item1 > marks.Dungeon)
        {
          marks.Dungeon = d.Item1;
          marks.DungeonDay = d.Item2;
        }
      }
    }
    return marks;
  }

  // The session asks for the standing marks once per world joined,
  // and again every ten seconds until an answer arrives.
  internal static void Tick(Player player)
  {
    if (player == null || ZNet.instance == null) return;
    // A new ZNet instance means a world was joined again, so the session asks again at once.
    if (asked != ZNet.instance) { asked = ZNet.instance; answered = false; nextAsk = 0f; }
    if (answered || Time.unscaledTime < nextAsk) return;
    // The next ask is scheduled before sending, so a lost answer is retried after ten seconds.
    nextAsk = Time.unscaledTime + 10f;
    MultiplayerNetwork.AskCooldownResets(player);
  }

  // Asks again on the next tick.
  internal static void AskAgain() { answered = false; nextAsk = 0f; }

  // WHAT THIS PLAYER HAS TAKEN from each standing mark - a stamp
  // already applied for this kind is not applied again.
  private static string Applied(string kind) { return "it.reset." + Quests.QuestProgress.Tag + "." + kind; }
  /// <summary>
  /// A zero stamp means no mark and never applies. A missing or unparsable taken value counts as
  /// newer. The negated &gt;= also treats a NaN taken value as newer.
  /// </summary>
  private static bool Newer(Player player, string kind, double stamp)
  { return stamp > 0.0 && (!player.m_customData.TryGetValue(Applied(kind), out string taken)
      || !double.TryParse(taken, NumberStyles.Float, CultureInfo.InvariantCulture, out double had) || !(had >= stamp)); }

  // THE RESETS, USED ON THE SPOT. Each newer mark ends the matching
  // cooldowns and is recorded as taken - see Newer above.
  internal static void Apply(Player player, Marks marks)
  {
    if (!player) return;
    // Any answer stops the asking, even one with nothing newer to apply.
    answered = true;
    if (Newer(player, Contract, marks.Contract))
    {
      int contracts = Quests.SeaContracts.EndCooldowns(player, marks.Contract);
      // The stamp is recorded only after the cooldowns end, so the mark is not taken a second
      // time.
      player.m_customData[Applied(Contract)] = marks.Contract.ToString("R", CultureInfo.InvariantCulture);
      Plugin.Log.LogInfo("Contract cooldowns reset by an administrator: " + contracts + " ended.");
    }
    if (Newer(player, Dungeon, marks.Dungeon))
    {
      int voyages = TraderDungeonApi.EndCooldowns(player, marks.DungeonDay);
      player.m_customData[Applied(Dungeon)] = marks.Dungeon.ToString("R", CultureInfo.InvariantCulture);
      Plugin.Log.LogInfo("Dungeon cooldowns reset by an administrator: " + voyages + " ended.");
    }
  }

  private static readonly object Sync = new();
  private static ZNet asked;
  private static float nextAsk;
  private static bool answered;
}
