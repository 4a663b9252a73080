using System.Collections.Generic;

namespace ObriNia.ItemKit
{
	// The shapes of an item.*.json file as Kit reads it (Newtonsoft fills them by field name).
	internal sealed class ItemFile
	{
		public List<ItemDef> Items = new List<ItemDef>();
		public List<SetDef> Sets = new List<SetDef>();
	}

	// One item: a copy of the game's Base item with its own name, icon, models, textures and stats.
	internal sealed class ItemDef
	{
		public string Id, Base, Name, Description, Icon, Set;
		// Model: the worn armour (Skinned); ModelFemale: the same for the female body; Ground: the dropped mesh (Rigid).
		public string Model, ModelFemale, Ground, Texture, Filter;
		public StatsDef Stats;
	}

	// A set of pieces sharing one set effect; a Size of 0 or less means every item naming it.
	internal sealed class SetDef
	{
		public string Id, Name, Icon;
		public int Size;
		public EffectDef Effect = new EffectDef();
	}

	// Item stats a file may change; a null field keeps the value copied from the base item.
	internal sealed class StatsDef
	{
		public float? Armor, ArmorPerLevel, Weight, Durability, DurabilityPerLevel, Move, EquipDuration, EitrRegen;
		public int? MaxQuality, Value;
		public bool? CanRepair, DestroyBroken, UseDurability, Teleportable, HideBeard, NoSet;
		public Dictionary<string, string> Resist;
	}

	// A stat effect: stamina modifiers, regen added to 1, skills by name (999 = all) and resistances by damage type.
	internal sealed class EffectDef
	{
		public string Name, Tooltip;
		public float RunStamina, JumpStamina, AttackStamina, BlockStamina, DodgeStamina, SwimStamina, SneakStamina;
		public float HealthRegen, StaminaRegen, EitrRegen, Speed, CarryWeight, Noise, Stealth;
		public Dictionary<string, float> Skills = new Dictionary<string, float>();
		public Dictionary<string, string> Resist = new Dictionary<string, string>();
	}
}
