/*
 * A prefix on Destructible.Destroy reports a "nest" event when a GreydwarfNest prefab is destroyed
 * by a hit from a player. Count then adds one to the "nests" var of each active quest whose
 * current step is DestroyNests.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class QuestNestPatch
{
	private static void Prefix(Destructible __instance, HitData hit)
	{
		// A null instance yields an empty name and fails the check; destruction with no hit, or by
		// a non-player, is ignored.
		if (!(__instance ? Utils.GetPrefabName(__instance.gameObject) : "").Contains("GreydwarfNest") || hit == null || !(hit.GetAttacker() is Player))
		{
			return;
		}
		QuestAreaNet.Report("nest", __instance.transform.position);
	}
}

internal static class QuestNestCount
{
	internal static void Count()
	{
		foreach (QuestDef item in QuestCatalog.All)
		{
			if (QuestProgress.GetState(item) != QuestState.Active)
			{
				continue;
			}
			int step = QuestProgress.Step(item);
			if (step >= item.Objectives.Count || item.Objectives[step].Kind != ObjectiveKind.DestroyNests)
			{
				continue;
			}
			int nests = 0;
			// A missing or non-numeric value leaves nests at 0, so the first nest stores "1".
			int.TryParse(QuestProgress.Var(item, "nests"), out nests);
			QuestProgress.SetVar(item, "nests", (nests + 1).ToString());
		}
	}
}
