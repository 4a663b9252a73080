/*
 * Derives lowercase upgrade ids and prefab names from part, variant, level and optional biome.
 */
namespace ImmersiveTrader
{
    internal sealed record ShipUpgrade(ShipPart Part,string Variant,int Level, string Biome = "")
    {
        /// <summary>
        /// Lantern with variant "lantern" omits variant and biome, giving e.g. "lantern_2".
        /// </summary>
        internal string Id => Part == ShipPart.Lantern && Variant == "lantern" ? $"{Part}_{Level}".ToLowerInvariant() : $"{Part}_{Variant}_{Level}{(Biome.Length > 0 ? "_" + Biome : "")}".ToLowerInvariant();
        internal string Prefab => $"IT_Ship_{Id}";
    }
}
