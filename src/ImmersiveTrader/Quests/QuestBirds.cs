/*
 * Harmony postfixes on Destructible.Destroy and Character.OnDeath decide whether the object that
 * died is a bird and, if so, report a "bird" event with its position through QuestAreaNet. An
 * object counts as a bird if its prefab is named Crow or Seagull, or if its drop list contains a
 * Feathers item. QuestBirdCount.Count is the counting side. It takes a position and looks up the
 * biome there. It then raises a per-biome counter in each active quest whose current step is a
 * BirdKill objective.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests;

[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class QuestBirdDestroyPatch
{
	private static bool IsBird(Destructible d)
	{
		string prefabName = Utils.GetPrefabName(d.gameObject);
		if (prefabName == "Crow" || prefabName == "Seagull")
		{
			return true;
		}
		DropOnDestroyed component = d.GetComponent<DropOnDestroyed>();
		if (component != null && component.m_dropWhenDestroyed != null)
		{
			// Only entries with a real item are checked; a Destructible that drops things but no
			// Feathers is not a bird.
			return component.m_dropWhenDestroyed.m_drops.Any((DropTable.DropData x) => (bool)x.m_item && x.m_item.name == "Feathers");
		}
		return false;
	}

	private static void Postfix(Destructible __instance)
	{
		// The Unity bool check also skips objects that are already destroyed.
		if (!(bool)__instance || !IsBird(__instance))
		{
			return;
		}
		QuestAreaNet.Report("bird", __instance.transform.position);
	}
}

internal static class QuestBirdCount
{
	internal static void Count(Vector3 where)
	{
		string biome = WorldGenerator.instance.GetBiome(where).ToString();
		foreach (QuestDef item in QuestCatalog.All)
		{
			if (QuestProgress.GetState(item) != QuestState.Active)
			{
				continue;
			}
			int step = QuestProgress.Step(item);
			// A step at or past the objective count means the quest has no current objective;
			// counting happens only while the current step is a bird kill.
			if (step >= item.Objectives.Count || item.Objectives[step].Kind != ObjectiveKind.BirdKill)
			{
				continue;
			}
			// Skip(step) lets a later BirdKill objective for this biome match too. For example, if
			// the current step wants Meadows birds and the next wants BlackForest birds, a kill in
			// BlackForest still raises "birds.BlackForest".
			ObjectiveDef objectiveDef = item.Objectives.Skip(step).FirstOrDefault((ObjectiveDef x) => x.Kind == ObjectiveKind.BirdKill && x.Biome == biome);
			if (objectiveDef != null)
			{
				int birds = 0;
				// A missing or non-numeric value leaves birds at 0, so the first kill stores "1";
				// the value is not capped at the objective's Count here.
				int.TryParse(QuestProgress.Var(item, "birds." + biome), out birds);
				QuestProgress.SetVar(item, "birds." + biome, (birds + 1).ToString());
				Plugin.Instance.LoggerGarden("Quest " + item.Id + ": bird killed in " + biome + " (" + (birds + 1) + "/" + objectiveDef.Count + ").");
			}
		}
	}
}

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class QuestBirdPatch
{
	private static bool IsBird(Character c)
	{
		string prefabName = Utils.GetPrefabName(c.gameObject);
		if (prefabName == "Crow" || prefabName == "Seagull")
		{
			return true;
		}
		CharacterDrop component = c.GetComponent<CharacterDrop>();
		if (component != null)
		{
			// Same test as the Destructible version, but it reads the creature's CharacterDrop
			// list.
			return component.m_drops.Any((CharacterDrop.Drop d) => (bool)d.m_prefab && d.m_prefab.name == "Feathers");
		}
		return false;
	}

	private static void Postfix(Character __instance)
	{
		if (!(bool)__instance || !IsBird(__instance))
		{
			return;
		}
		QuestAreaNet.Report("bird", __instance.transform.position);
	}
}
