/*
 * Turns stat definitions from item files into changes on the game's shared item data. Mods parses
 * resistance names into damage-modifier pairs. Copy clones shared data so an item can be changed
 * without touching its source. Apply then writes only the fields a definition sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ObriNia.ItemKit
{
	internal static class Stats
	{
		internal static List<HitData.DamageModPair> Mods(Dictionary<string, string> names)
		{
			var list = new List<HitData.DamageModPair>();
			// Both the damage type and the modifier parse case-insensitively. A pair where either
			// fails is warned about and dropped, and the rest are kept.
			foreach (var pair in names)
				if (!Enum.TryParse(pair.Key, true, out HitData.DamageType type) || !Enum.TryParse(pair.Value, true, out HitData.DamageModifier modifier))
					Kit.Warn("unknown resistance " + pair.Key + ": " + pair.Value);
				else list.Add(new HitData.DamageModPair { m_type = type, m_modifier = modifier });
			return list;
		}

		// A shallow copy of every field; the resistance list gets its own copy.
		internal static ItemDrop.ItemData.SharedData Copy(ItemDrop.ItemData.SharedData source)
		{
			// MemberwiseClone is protected, so it is called through reflection. All reference
			// fields stay shared with the source except the resistance list.
			var shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
				BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
			// A null source list becomes an empty list, so the copy always has one.
			shared.m_damageModifiers = new List<HitData.DamageModPair>(source.m_damageModifiers ?? new List<HitData.DamageModPair>());
			return shared;
		}

		// Only what a file names is changed: the piece keeps the stats it was built with.
		internal static void Apply(ItemDrop.ItemData.SharedData s, StatsDef d)
		{
			if (d == null) return;
			if (d.Armor != null) s.m_armor = d.Armor.Value;
			if (d.ArmorPerLevel != null) s.m_armorPerLevel = d.ArmorPerLevel.Value;
			if (d.Weight != null) s.m_weight = d.Weight.Value;
			if (d.Durability != null) s.m_maxDurability = d.Durability.Value;
			if (d.DurabilityPerLevel != null) s.m_durabilityPerLevel = d.DurabilityPerLevel.Value;
			if (d.Move != null) s.m_movementModifier = d.Move.Value;
			if (d.EquipDuration != null) s.m_equipDuration = d.EquipDuration.Value;
			if (d.EitrRegen != null) s.m_eitrRegenModifier = d.EitrRegen.Value;
			if (d.MaxQuality != null) s.m_maxQuality = d.MaxQuality.Value;
			if (d.Value != null) s.m_value = d.Value.Value;
			if (d.CanRepair != null) s.m_canBeReparied = d.CanRepair.Value;
			if (d.DestroyBroken != null) s.m_destroyBroken = d.DestroyBroken.Value;
			if (d.UseDurability != null) s.m_useDurability = d.UseDurability.Value;
			if (d.Teleportable != null) s.m_teleportable = d.Teleportable.Value;
			// Resistances from a definition replace the whole list rather than being merged into
			// it.
			if (d.Resist != null) s.m_damageModifiers = Mods(d.Resist);
			if (d.HideBeard != null) s.m_helmetHideBeard = d.HideBeard.Value ? ItemDrop.ItemData.HelmetHairType.Hidden : ItemDrop.ItemData.HelmetHairType.Default;
			// Only an explicit true clears the set. Null or false leave any set data as it is.
			if (d.NoSet == true) { s.m_setName = ""; s.m_setSize = 0; s.m_setStatusEffect = null; }
		}
	}
}
