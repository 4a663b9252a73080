/*
 * Tracks KillTally objectives, which are per-creature kill counts and perfect-block counts for the
 * current step of active quests. The kill and parry name sets are built lazily from the catalog
 * and answer WantsKill and WantsParry. Counts live in quest vars "tl<step>.<tally index>" and are
 * capped at each tally's Count. Lines renders the progress, Clear erases it, and Tick advances the
 * quest once every tally is full. When tallies are still short inside a dungeon, Tick instead tops
 * up missing creatures. QuestParryPatch decides in its Prefix whether a block is a timed parry by
 * the local player and reports it in its Postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

internal static class QuestTally
{
	private static HashSet<string> kills;

	private static HashSet<string> parries;

	private static float nextLook;

	/// <summary>
	/// For example, step 2 and tally 1 give "tl2.1".
	/// </summary>
	private static string Key(int step, int t)
	{
		return "tl" + step + "." + t;
	}

	private static int Int(QuestDef q, string key)
	{
		if (!int.TryParse(QuestProgress.Var(q, key), out var result))
		{
			return 0;
		}
		return result;
	}

	private static void Known()
	{
		// A null kills set marks the sets as unbuilt; both sets are filled together on the first
		// call and never rebuilt.
		if (kills != null)
		{
			return;
		}
		kills = new HashSet<string>();
		parries = new HashSet<string>();
		foreach (QuestDef item in QuestCatalog.All)
		{
			foreach (ObjectiveDef objective in item.Objectives)
			{
				if (objective.Kind != ObjectiveKind.KillTally)
				{
					continue;
				}
				// Parry tallies go into parries and all others into kills, so the same creature
				// can sit in both sets.
				foreach (TallyDef tally in objective.Tallies)
				{
					(tally.Parry ? parries : kills).Add(tally.Creature);
				}
			}
		}
	}

	internal static bool WantsKill(string prefab)
	{
		Known();
		return kills.Contains(prefab);
	}

	internal static bool WantsParry(string prefab)
	{
		Known();
		return parries.Contains(prefab);
	}

	internal static string SkillOf(HitData hit)
	{
		if (hit == null)
		{
			return "None";
		}
		Character attacker = hit.GetAttacker();
		// A tamed non-player attacker whose prefab name contains Friendly or Summon, in any case,
		// is reported as BloodMagic; every other hit reports its skill enum name.
		if ((bool)attacker && !(attacker is Player) && attacker.IsTamed())
		{
			string prefabName = Utils.GetPrefabName(attacker.gameObject);
			if (prefabName.IndexOf("Friendly", StringComparison.OrdinalIgnoreCase) >= 0 || prefabName.IndexOf("Summon", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return "BloodMagic";
			}
		}
		return hit.m_skill.ToString();
	}

	private static List<(QuestDef, int, ObjectiveDef)> Current()
	{
		// Collects (quest, step, objective) for each active quest whose current step is a
		// KillTally.
		List<(QuestDef, int, ObjectiveDef)> list = new List<(QuestDef, int, ObjectiveDef)>();
		foreach (QuestDef item in QuestCatalog.All)
		{
			if (QuestProgress.GetState(item) != QuestState.Active)
			{
				continue;
			}
			int step = QuestProgress.Step(item);
			if (step < item.Objectives.Count && item.Objectives[step].Kind == ObjectiveKind.KillTally)
			{
				list.Add((item, step, item.Objectives[step]));
			}
		}
		return list;
	}

	private static bool InQuestDungeon(QuestDef q, Vector3 at)
	{
		Vector2? vector = QuestProgress.Vec(q, "t");
		// A height above 3000 is treated as inside a dungeon; the quest var "t" holds the
		// dungeon's x/z, which is compared by zone.
		if (vector.HasValue && at.y > 3000f)
		{
			return QuestObjectives.SameZone(at, new Vector3(vector.Value.x, 0f, vector.Value.y));
		}
		return false;
	}

	internal static void Kill(string prefab, string skill, Vector3 at)
	{
		foreach (var (questDef, step, objectiveDef) in Current())
		{
			// Skips objectives with no non-parry tally for this creature, and dungeon-only
			// objectives when the kill was outside the quest's dungeon.
			if (!objectiveDef.Tallies.Any((TallyDef t) => !t.Parry && t.Creature == prefab) || (objectiveDef.InDungeon && !InQuestDungeon(questDef, at)))
			{
				continue;
			}
			// A kill with a banned skill is refused for this objective with a message, but other
			// quests are still checked.
			if (objectiveDef.NoSkills != null && objectiveDef.NoSkills.Contains(skill))
			{
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Tr.T("That kill does not count: no bow and no magic."));
				Plugin.Instance.LoggerGarden("Quest " + questDef.Id + ": " + prefab + " killed with " + skill + ", not counted.");
				continue;
			}
			// Every tally is scanned, so two kill tallies naming the same creature both advance.
			for (int i = 0; i < objectiveDef.Tallies.Count; i++)
			{
				TallyDef tallyDef = objectiveDef.Tallies[i];
				if (!tallyDef.Parry && !(tallyDef.Creature != prefab))
				{
					int count = Int(questDef, Key(step, i));
					if (count < tallyDef.Count)
					{
						QuestProgress.SetVar(questDef, Key(step, i), (count + 1).ToString());
						Plugin.Instance.LoggerGarden("Quest " + questDef.Id + ": " + prefab + " killed with " + skill + " (" + (count + 1) + "/" + tallyDef.Count + ").");
					}
				}
			}
		}
	}

	internal static void Parry(string prefab)
	{
		Player player = Player.m_localPlayer;
		if (!(bool)player)
		{
			return;
		}
		foreach (var (questDef, step, objectiveDef) in Current())
		{
			// Dungeon-only parries are judged by the player's position, not the attacker's.
			if (objectiveDef.InDungeon && !QuestObjectives.InTargetDungeon(player, questDef, 120f))
			{
				continue;
			}
			for (int i = 0; i < objectiveDef.Tallies.Count; i++)
			{
				TallyDef tallyDef = objectiveDef.Tallies[i];
				if (!tallyDef.Parry || !(tallyDef.Creature == prefab))
				{
					continue;
				}
				int count = Int(questDef, Key(step, i));
				if (count < tallyDef.Count)
				{
					QuestProgress.SetVar(questDef, Key(step, i), (count + 1).ToString());
					player.Message(MessageHud.MessageType.TopLeft, Tr.F("Perfect block {0}/{1}", count + 1, tallyDef.Count));
					Plugin.Instance.LoggerGarden("Quest " + questDef.Id + ": perfect block against " + prefab + " (" + (count + 1) + "/" + tallyDef.Count + ").");
				}
			}
		}
	}

	internal static IEnumerable<(string, bool)> Lines(QuestDef q, int i)
	{
		// Counts are clamped for display: a stored 7 with Count 5 yields "Label 5/5" and done is
		// true.
		ObjectiveDef o = q.Objectives[i];
		for (int t = 0; t < o.Tallies.Count; t++)
		{
			int count = Mathf.Min(Int(q, Key(i, t)), o.Tallies[t].Count);
			yield return (o.Tallies[t].Label + " " + count + "/" + o.Tallies[t].Count, count >= o.Tallies[t].Count);
		}
	}

	internal static void Clear(QuestDef q, int step)
	{
		// Out-of-range steps are ignored.
		if (step < 0 || step >= q.Objectives.Count)
		{
			return;
		}
		ObjectiveDef objectiveDef = q.Objectives[step];
		for (int i = 0; i < objectiveDef.Tallies.Count; i++)
		{
			// Only this step's tally keys are written; the "tu" spawn records stay.
			QuestProgress.SetVar(q, Key(step, i), null);
		}
	}

	internal static void Tick(Player player, QuestDef q, int step, ObjectiveDef o)
	{
		// An objective with no tallies leaves allDone true and advances at once.
		bool allDone = true;
		for (int i = 0; i < o.Tallies.Count; i++)
		{
			if (Int(q, Key(step, i)) < o.Tallies[i].Count)
			{
				allDone = false;
			}
		}
		if (allDone)
		{
			QuestProgress.Advance(q);
		}
		else if (o.TopUp && o.InDungeon)
		{
			// Topping up runs only when some tally is still short and the objective sets both
			// TopUp and InDungeon.
			TopUp(player, q, step, o);
		}
	}

	/// <summary>
	/// Maps "questId|creature" to the time that creature was first found absent from the dungeon.
	/// </summary>
	private static readonly Dictionary<string, float> emptySince = new Dictionary<string, float>();

	private static void TopUp(Player player, QuestDef q, int step, ObjectiveDef o)
	{
		// nextLook is shared by all quests, so the scan runs at most once every 2 seconds overall.
		if (Time.time < nextLook)
		{
			return;
		}
		nextLook = Time.time + 2f;
		if (!QuestObjectives.InTargetDungeon(player, q, 120f) || !QuestDungeon.Settled(player))
		{
			// Leaving the dungeon or being unsettled clears every timer, so the 15 second wait
			// restarts on return.
			emptySince.Clear();
			return;
		}
		Vector3 pos = player.transform.position;
		for (int i = 0; i < o.Tallies.Count; i++)
		{
			TallyDef tally = o.Tallies[i];
			if (tally.Parry)
			{
				continue;
			}
			int missing = tally.Count - Int(q, Key(step, i));
			if (missing <= 0)
			{
				continue;
			}
			string key = q.Id + "|" + tally.Creature;
			// Any live, untamed creature of this prefab in the quest dungeon within 150 m (22500
			// is 150 squared) cancels the wait.
			if (Character.GetAllCharacters().Any((Character c) => (bool)c && !c.IsDead() && !c.IsTamed() && Utils.GetPrefabName(c.gameObject) == tally.Creature && InQuestDungeon(q, c.transform.position) && (c.transform.position - pos).sqrMagnitude < 22500f))
			{
				emptySince.Remove(key);
				continue;
			}
			// The first empty scan only starts the timer.
			if (!emptySince.TryGetValue(key, out var since))
			{
				emptySince[key] = Time.time;
				continue;
			}
			if (Time.time - since < 15f)
			{
				continue;
			}
			// Restarting the timer keeps later top-ups at least 15 seconds apart, even if no spawn
			// follows.
			emptySince[key] = Time.time;
			GameObject prefab = (ZNetScene.instance ? ZNetScene.instance.GetPrefab(tally.Creature) : null);
			if (!prefab)
			{
				continue;
			}
			// Room spots are tried first, then level spots with 4 as the argument.
			List<Vector3> spots = QuestDungeon.RoomSpots(player);
			if (spots.Count == 0)
			{
				spots = QuestDungeon.LevelSpots(player, 4);
			}
			if (spots.Count == 0 || !QuestObjectives.AllowRespawn(q, "tally." + tally.Creature, 6))
			{
				continue;
			}
			// For example, with 6 missing and 5 spots, 4 spawn at spots 0, 1, 2 and 0 again.
			int spawns = Mathf.Min(missing, 4);
			int spotCount = Mathf.Min(spots.Count, 3);
			for (int j = 0; j < spawns; j++)
			{
				// Each spawn is jittered up to 1 m sideways and 0.3 m up, with a random facing.
				Vector3 spot = spots[j % spotCount] + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0.3f, UnityEngine.Random.Range(-1f, 1f));
				ZDO zdo = UnityEngine.Object.Instantiate<GameObject>(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<ZNetView>()?.GetZDO();
				int index = Int(q, "tu.n");
				if (zdo != null)
				{
					// Each spawned object's ZDO id is kept as "tu<n>" = "UserID;ID", and "tu.n"
					// counts the records.
					QuestProgress.SetVar(q, "tu" + index, zdo.m_uid.UserID + ";" + zdo.m_uid.ID);
					QuestProgress.SetVar(q, "tu.n", (index + 1).ToString());
				}
			}
			player.Message(MessageHud.MessageType.Center, Tr.T("Something stirs deeper in the mine."));
			Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no " + tally.Creature + " left alive in the dungeon for 15 s, " + spawns + " more in the farthest rooms (" + missing + " still wanted).");
		}
	}
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class QuestParryPatch
{
	/// <summary>
	/// Reads the private block timer and the current blocker method through Harmony reflection
	/// helpers.
	/// </summary>
	private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

	private static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

	private static void Prefix(Humanoid __instance, HitData hit, Character attacker, out bool __state)
	{
		// Harmony passes __state from this Prefix to the Postfix of the same call.
		__state = false;
		try
		{
			// Only the local player counts, against a wanted attacker. The hit direction must not
			// point along the player's facing (dot at or below 0), and a blocker item must be in
			// use.
			if (!(__instance != Player.m_localPlayer) && hit != null && (bool)attacker && QuestTally.WantsParry(Utils.GetPrefabName(attacker.gameObject)) && !(Vector3.Dot(hit.m_dir, __instance.transform.forward) > 0f) && Blocker?.Invoke(__instance, null) is ItemDrop.ItemData { m_shared: var m_shared })
			{
				float timer = BlockTimer(__instance);
				// It is a parry when the blocker has a timed-block bonus above 1 and the block
				// timer is set (not -1) and below 0.25 s.
				__state = m_shared.m_timedBlockBonus > 1f && timer != -1f && timer < 0.25f;
			}
		}
		catch (Exception)
		{
			// Any failure in the reflection calls counts as no parry.
			__state = false;
		}
	}

	private static void Postfix(Humanoid __instance, Character attacker, bool __state)
	{
		// A parry counts only if the player still has stamina after the block and is not fully
		// staggered.
		if (__state && (bool)attacker && __instance.HaveStamina() && !(__instance.GetStaggerPercentage() >= 1f))
		{
			QuestTally.Parry(Utils.GetPrefabName(attacker.gameObject));
		}
	}
}
