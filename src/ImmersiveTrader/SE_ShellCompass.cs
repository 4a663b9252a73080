/*
 * Turns a consumed shell into a one-off centre-screen message pointing at the active legend. Setup
 * checks that the holder is the local player and asks LegendaryMietegSchedule for the current
 * target. It then builds a reading whose detail grows with InfoTier: Compass gives an eight-point
 * heading, Biome names the land at the target, and DistanceBand turns flat distance into words.
 */
using UnityEngine;

namespace ImmersiveTrader;

// The shell's compass — readable at travelling scale: the shell says which
// way, and depending on its tier what lies there and roughly how far — not
// coordinates. Self-destructs on apply (m_ttl 0.1).
internal sealed class SE_ShellCompass : StatusEffect
{
    /// <summary>
    /// Decides how much the reading reveals; any value other than Reef or Deep gets the full
    /// reading with the distance band.
    /// </summary>
    internal ShellItems.Tier InfoTier;

    public override void Setup(Character character)
    {
        base.Setup(character);
        // Other characters and remote players get nothing, so the message appears only for whoever
        // consumed the shell.
        if (character is not Player player || player != Player.m_localPlayer)
            return;

        if (!LegendaryMietegSchedule.TryGetActive(out LegendaryMietegSchedule.State state))
        {
            player.Message(MessageHud.MessageType.Center,
                           Tr.T("The shell falls silent. The sea has no tale to tell just now."));
            return;
        }

        Vector3 to = state.Position - player.transform.position;
        // Height is dropped so only the flat offset counts: a target far below the player neither
        // raises the distance band nor skews the heading.
        to.y = 0f;
        string sea = Compass(to);
        string reading = InfoTier switch
        {
            ShellItems.Tier.Reef => Tr.F("Sail {0}; the sea holds something extraordinary there.", sea),
            ShellItems.Tier.Deep => Tr.F("Sail {0} towards the {1}; something extraordinary waits there.", sea, Biome(state.Position)),
            _ => Tr.F("Sail {0} towards the {1}. Something extraordinary is {2}.",
                      sea, Biome(state.Position), DistanceBand(to.magnitude))
        };
        player.Message(MessageHud.MessageType.Center, reading);
    }

    /// <summary>
    /// Each arm is a strict lower bound, so exactly 5000 m falls through to "far away".
    /// </summary>
    private static string DistanceBand(float metres) => metres switch
    {
        > 7000f => Tr.T("very, very far away"),
        > 5000f => Tr.T("very far away"),
        > 3500f => Tr.T("far away"),
        > 2000f => Tr.T("some distance away"),
        > 1000f => "nearby",
        _ => Tr.T("very close")
    };

    private static string Compass(Vector3 to)
    {
        if (to.sqrMagnitude < 25f)
            return Tr.T("right where you stand");
        float angle = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg; // 0 = +Z = north
        if (angle < 0f) angle += 360f;
        string[] names = { "north", "north-east", "east", "south-east",
                           "south", "south-west", "west", "north-west" };
        // Rounds to the nearest 45° sector and wraps: 350° gives 7.78, rounds to 8, and 8 % 8 is
        // north; an offset of (3, 0, 4) gives 36.9°, then 0.82, then index 1, north-east.
        int index = Mathf.RoundToInt(angle / 45f) % 8;
        return names[index];
    }

    private static string Biome(Vector3 position)
    {
        // With no world generator the biome is None, which reads as "unknown lands".
        Heightmap.Biome biome = WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.None;
        return biome switch
        {
            Heightmap.Biome.Meadows => Tr.T("Meadows"),
            Heightmap.Biome.BlackForest => Tr.T("Black Forest"),
            Heightmap.Biome.Swamp => Tr.T("Swamp"),
            Heightmap.Biome.Mountain => Tr.T("Mountains"),
            Heightmap.Biome.Plains => Tr.T("Plains"),
            Heightmap.Biome.Mistlands => Tr.T("Mistlands"),
            Heightmap.Biome.AshLands => Tr.T("Ashlands"),
            Heightmap.Biome.DeepNorth => Tr.T("Deep North"),
            Heightmap.Biome.Ocean => Tr.T("Ocean"),
            _ => Tr.T("unknown lands")
        };
    }
}
