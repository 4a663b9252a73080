/*
 * Builds one stat status effect for each object name from an effect definition and registers it
 * with Jotunn's item manager, so each later request for the same name gets the same instance back.
 * Names and tooltips go through Kit.Translate, and resistances are parsed by Stats.Mods. Skills
 * fill the two slots SE_Stats offers and then spill into the effect's own ExtraSkills list.
 * Kit.JoinSet calls this for set bonuses with the name "SetEffect_" plus the set Id.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.ItemKit
{
	internal static class Effects
	{
		/// <summary>
		/// Keyed by object name only, so a second call with a different definition or icon still
		/// returns the effect from the first call.
		/// </summary>
		private static readonly Dictionary<string, SE_DataEffect> made = new Dictionary<string, SE_DataEffect>();

		// An effect is made once per name and registered with Jotunn.
		internal static SE_DataEffect Get(string objectName, EffectDef def, Sprite icon)
		{
			if (made.TryGetValue(objectName, out var existing)) return existing;
			var se = ScriptableObject.CreateInstance<SE_DataEffect>();
			se.name = objectName;
			se.m_name = Kit.Translate(string.IsNullOrEmpty(def.Name) ? objectName : def.Name);
			if (!string.IsNullOrEmpty(def.Tooltip)) se.m_tooltip = Kit.Translate(def.Tooltip);
			if (icon != null) se.m_icon = icon;
			se.m_runStaminaDrainModifier = def.RunStamina;
			se.m_jumpStaminaUseModifier = def.JumpStamina;
			se.m_attackStaminaUseModifier = def.AttackStamina;
			se.m_blockStaminaUseModifier = def.BlockStamina;
			se.m_dodgeStaminaUseModifier = def.DodgeStamina;
			se.m_swimStaminaUseModifier = def.SwimStamina;
			se.m_sneakStaminaUseModifier = def.SneakStamina;
			// Definitions give regeneration as an addition to the game's multiplier: a HealthRegen
			// of 0.25 becomes a multiplier of 1.25, and 0 leaves regeneration unchanged.
			se.m_healthRegenMultiplier = 1f + def.HealthRegen;
			se.m_staminaRegenMultiplier = 1f + def.StaminaRegen;
			se.m_eitrRegenMultiplier = 1f + def.EitrRegen;
			se.m_speedModifier = def.Speed;
			se.m_addMaxCarryWeight = def.CarryWeight;
			se.m_noiseModifier = def.Noise;
			se.m_stealthModifier = def.Stealth;
			if (def.Resist != null && def.Resist.Count > 0) se.m_mods = Stats.Mods(def.Resist);
			// Counts skills that parsed, so an unknown skill takes no slot. For example, Swords,
			// an unknown name, Axes and then Bows, in the order the dictionary gives them, put
			// Swords in slot one, Axes in slot two and Bows in ExtraSkills.
			var skillSlot = 0;
			if (def.Skills != null)
				foreach (var pair in def.Skills)
				{
					if (!Enum.TryParse(pair.Key, true, out Skills.SkillType skill)) { Kit.Warn(objectName + ": unknown skill " + pair.Key); continue; }
					if (skillSlot == 0) { se.m_skillLevel = skill; se.m_skillLevelModifier = pair.Value; }
					else if (skillSlot == 1) { se.m_skillLevel2 = skill; se.m_skillLevelModifier2 = pair.Value; }
					else se.ExtraSkills.Add(new KeyValuePair<Skills.SkillType, float>(skill, pair.Value));
					skillSlot++;
				}
			// Registration happens before the effect is cached, so it runs only on the first call
			// for a name.
			ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
			made[objectName] = se;
			return se;
		}
	}
}
