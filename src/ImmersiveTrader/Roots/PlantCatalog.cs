/*
 * Static tables for a crop and bush set: harvest items with a model number and seed flag, and
 * numbered crop rows whose small functions give each row its input item, output item, cost, size,
 * grow time, yield and prefab id. Rows 0–3 are the sunflower and mugwort crops, and rows 4 and up
 * are bushes.
 */
namespace ImmersiveTrader.Roots;

internal sealed class PlantItem
{
    internal readonly string Id, Name;
    internal readonly int Model;
    internal readonly bool Seed;

    internal PlantItem(string id, string name, int model, bool seed)
    {
        Id = id;
        Name = name;
        Model = model;
        Seed = seed;
    }

    /// <summary>
    /// "SunflowerSeeds" gives "IT_SunflowerSeeds".
    /// </summary>
    internal string Prefab => "IT_" + Id;
}

/// <summary>
/// Harvest items and crop rows of the plant set.
/// </summary>
internal static class PlantCatalog
{
    internal static readonly PlantItem[] Items =
    {
        new("SunflowerSeeds", Tr.N("Sunflower Seeds"), 7, true),
        new("SunflowerHead", Tr.N("Sunflower Head"), 3, false),
        new("MugwortSeeds", Tr.N("Mugwort Seeds"), 15, true),
        new("Mugwort", Tr.N("Mugwort Sprigs"), 11, false),
        new("FoxgloveFlowers", Tr.N("Foxglove Flowers"), 19, false),
        new("LavenderFlowers", Tr.N("Lavender Flowers"), 27, false)
    };

    /// <summary>
    /// Indexed by row 0–7, like Heights. Rows 4–5 and 6–7 hold identical entries.
    /// </summary>
    internal static readonly string[] PlantNames =
    {
        Tr.N("Sunflower — flower crop"), Tr.N("Sunflower — seed crop"),
        Tr.N("Mugwort — herb crop"), Tr.N("Mugwort — seed crop"),
        Tr.N("Foxglove Bush"), Tr.N("Foxglove Bush"),
        Tr.N("Lavender Bush"), Tr.N("Lavender Bush")
    };

    internal static readonly float[] Heights = { 2.3f, 2.3f, 0.85f, 0.85f, 2f, 2f, 1.2f, 1.2f };
    /// <summary>
    /// Rows 5 and 7 are not listed, though the name and height tables have entries for them.
    /// </summary>
    internal static readonly int[] Rows = { 0, 1, 2, 3, 4, 6 };
    internal const float FlowerRespawnMinutes = 300f;

    /// <summary>
    /// Any id without its own text, including both seed items, falls back to the generic
    /// description.
    /// </summary>
    internal static string Description(string id) => id switch
    {
        "SunflowerHead" => Tr.T("A heavy golden head, full of oily seeds. Press it for sunflower oil."),
        "Mugwort" => Tr.T("Grey-green sprigs of mugwort. Bitter smelling, and loved by dreamers and brewers."),
        "FoxgloveFlowers" => Tr.T("Tall, speckled bells of foxglove. Beautiful, powerful and not to be eaten raw."),
        "LavenderFlowers" => Tr.T("Soft purple lavender, dried until it rustles. Calms the mind and sweetens a brew."),
        _ => Tr.T("A useful plant.")
    };

    internal static bool Bush(int row) => row >= 4;
    /// <summary>
    /// Rows 0–3 map to themselves, rows 4–5 give 4, and rows 6 and up give 5.
    /// </summary>
    internal static int Input(int row) => row < 4 ? row : row < 6 ? 4 : 5;
    /// <summary>
    /// For rows 0–3 the XOR swaps each pair: row 0 gives 1, row 1 gives 0, row 2 gives 3. For
    /// bushes the output equals the input.
    /// </summary>
    internal static int Output(int row) => row < 4 ? row ^ 1 : Input(row);
    internal static int Cost(int row) => row < 4 ? 1 : 3;
    /// <summary>
    /// Rows 0–1 give 0.28, bushes give 0.75, and rows 2–3 give 0.35. The collider radius differs
    /// only for bushes, at 0.42.
    /// </summary>
    internal static float Radius(int row) => row < 2 ? 0.28f : Bush(row) ? 0.75f : 0.35f;
    internal static float ColliderRadius(int row) => Bush(row) ? 0.42f : Radius(row);
    /// <summary>
    /// 4500 seconds is 75 minutes for bushes, and 2400 seconds is 40 minutes for the other rows.
    /// </summary>
    internal static float GrowSeconds(int row) => Bush(row) ? 4500f : 2400f;
    /// <summary>
    /// Odd rows yield 3 and even rows yield 1.
    /// </summary>
    internal static int Yield(int row) => row % 2 != 0 ? 3 : 1;

    /// <summary>
    /// Rows 2 and 3 have fixed names; every other row gets a numbered id, such as "IT_Crop4" for
    /// row 4.
    /// </summary>
    internal static string CropPrefab(int row) => row switch
    {
        3 => "IT_MugwortSeedPlant",
        2 => "IT_MugwortPlant",
        _ => "IT_Crop" + row
    };
}
