/*
 * A postfix on Character.OnDeath skips players and tamed creatures. For any other death, it
 * reports "kill:<prefab>" when any quest objective names that creature. It reports
 * "tally:<prefab>|<skill>" when QuestTally wants the creature, taking the skill from the last hit.
 * One death can send both reports. QuestKillCount.Count handles a kill for the current step of
 * each active quest. KillGroup objectives count kills near a stored site, while KillCount
 * objectives count a named creature, optionally only in one biome. Both keep their tally in the
 * quest var "kills<step>".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class QuestKillCountPatch
{
	/// <summary>
	/// Built on the first call from the whole catalog and never rebuilt afterwards.
	/// </summary>
	private static HashSet<string> wanted;

	private static bool Wanted(string prefab)
	{
		if (wanted == null)
		{
			wanted = new HashSet<string>();
			foreach (QuestDef item in QuestCatalog.All)
			{
				foreach (ObjectiveDef objective in item.Objectives)
				{
					if (objective.Kind == ObjectiveKind.KillCount && !string.IsNullOrEmpty(objective.Creature))
					{
						wanted.Add(objective.Creature);
					}
					// AnyKills is added from every objective, whatever its kind.
					foreach (string anyKill in objective.AnyKills)
					{
						wanted.Add(anyKill);
					}
				}
			}
		}
		return wanted.Contains(prefab);
	}

	private static void Postfix(Character __instance, HitData ___m_lastHit)
	{
		// The Unity bool test also covers destroyed characters; tamed kills never count.
		if (!__instance || __instance.IsPlayer() || __instance.IsTamed())
		{
			return;
		}
		string prefabName = Utils.GetPrefabName(__instance.gameObject);
		if (Wanted(prefabName))
		{
			QuestAreaNet.Report("kill:" + prefabName, __instance.transform.position);
		}
		if (QuestTally.WantsKill(prefabName))
		{
			QuestAreaNet.Report("tally:" + prefabName + "|" + QuestTally.SkillOf(___m_lastHit), __instance.transform.position);
		}
	}
}

internal static class QuestKillCount
{
	internal static void Count(string prefab, Vector3 at)
	{
		foreach (QuestDef item in QuestCatalog.All)
		{
			if (QuestProgress.GetState(item) != QuestState.Active)
			{
				continue;
			}
			int step = QuestProgress.Step(item);
			if (step >= item.Objectives.Count)
			{
				continue;
			}
			ObjectiveDef objectiveDef = item.Objectives[step];
			if (objectiveDef.Kind == ObjectiveKind.KillGroup && objectiveDef.AnyKills.Contains(prefab))
			{
				// The site is stored as an x/z pair, so the kill position is compared in the
				// ground plane only.
				Vector2? site = QuestProgress.Vec(item, objectiveDef.SiteKey);
				// A kill counts at 80 m or less. A site at (150, 50) and a kill at x 100, z 50 are
				// 50 m apart, so it counts; this branch has no upper cap.
				if (site.HasValue && !(Vector2.Distance(site.Value, new Vector2(at.x, at.z)) > 80f))
				{
					int kills = Int(item, "kills" + step);
					QuestProgress.SetVar(item, "kills" + step, (kills + 1).ToString());
					Plugin.Instance.LoggerGarden("Quest " + item.Id + ": " + prefab + " killed at the site (" + (kills + 1) + ").");
				}
			}
			else if (objectiveDef.Kind == ObjectiveKind.KillCount && !(objectiveDef.Creature != prefab) && (string.IsNullOrEmpty(objectiveDef.Biome) || WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(at).ToString() == objectiveDef.Biome))
			{
				// This branch is reached only when the creature matches and either no biome is
				// set, no world generator exists, or the biome at the kill matches.
				int kills = Int(item, "kills" + step);
				// Kills stop counting once the stored count reaches the objective's Count.
				if (kills < objectiveDef.Count)
				{
					QuestProgress.SetVar(item, "kills" + step, (kills + 1).ToString());
					Plugin.Instance.LoggerGarden("Quest " + item.Id + ": " + prefab + " killed (" + (kills + 1) + "/" + objectiveDef.Count + ").");
				}
			}
		}
	}

	private static int Int(QuestDef q, string key)
	{
		// A missing or non-numeric var reads as 0.
		if (!int.TryParse(QuestProgress.Var(q, key), out var result))
		{
			return 0;
		}
		return result;
	}
}
