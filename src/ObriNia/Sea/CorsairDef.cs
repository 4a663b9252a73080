/*
 * Plain data for one enemy definition: gear and loot names, tier, coins, combat stats and role;
 * Scale defaults to 1.
 */
namespace ObriNia.Sea {
internal sealed class CorsairDef {
	internal string Id, Name;
	internal string[] Weapons, Shields, Loot;
	internal int Tier, Coins;
	internal float Health, Damage, Speed, Scale = 1f, LootChance;
	internal CorsairRole Role;
	internal string Variant = "", Core, WeaponSource;
	internal string Chest, Legs, Helmet, Cape, Shield;
}
}
