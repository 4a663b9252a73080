/*
 * Turns a finished quest into feedback: tally entries and a shard reward, a centre "Task
 * completed" message with optional reward text, then a spoken line from the nearest trader NPC
 * with the given id. Contracts draw from one pool of lines, while cargo deliveries pick a pool by
 * route distance and may add a second line about the goods. Lines are stored through Tr.N and
 * passed through Tr.T only when picked or spoken. The spoken part is skipped when no matching NPC
 * stands within 40 metres or it has no banter component.
 */
using System.Linq;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

/// <summary>
/// What a trader says when something is given to them. Short lines everywhere;
/// the length of the road settles the cargo line.
/// </summary>
internal static class TraderReactions
{
    /// <summary>
    /// Entries must stay plain literals, since Pick runs each through Tr.T at the moment it is
    /// chosen.
    /// </summary>
    private static readonly string[] ContractLines =
    [
        Tr.N("You did it!"),
        Tr.N("Well done. The beasts will think twice now."),
        Tr.N("That's the work I was hoping for."),
        Tr.N("Clean job. I'll spread the word."),
        Tr.N("I knew I could count on you."),
        Tr.N("Ha! They won't trouble us again soon."),
        Tr.N("Good hunting. Come back for more."),
    ];

    /// <summary>
    /// Chosen when the route is under 1000 metres, which includes the 0 returned for an unknown
    /// source position.
    /// </summary>
    private static readonly string[] ShortRoad =
    [
        Tr.N("Barely broke a sweat, did you? A stroll for someone like you."),
        Tr.N("That was a short walk. Still, thank you."),
        Tr.N("Back already? Quick feet."),
    ];

    /// <summary>
    /// Chosen from 1000 up to, but not including, 3000 metres.
    /// </summary>
    private static readonly string[] MediumRoad =
    [
        Tr.N("A fair road. Thank you for bringing it safely."),
        Tr.N("Not the shortest trip. You made good time."),
        Tr.N("Delivered in one piece. Good work."),
    ];

    /// <summary>
    /// Chosen from 3000 metres upward.
    /// </summary>
    private static readonly string[] LongRoad =
    [
        Tr.N("You have come a long way. You must be exhausted."),
        Tr.N("Many miles behind you. Sit and rest a moment."),
        Tr.N("That was a long road. I owe you for this one."),
    ];

    /// <summary>Kill quest done. Announcement first, then a voiced line.</summary>
    internal static void ContractCompleted(
        Player player,
        string traderId,
        string rewardText,
        string contractId = "")
    {
        // The per-trader count is always added; the per-contract entry needs a non-empty id, so
        // the default adds nothing.
        TraderTally.Add(player, "contract", traderId);
        if (!string.IsNullOrEmpty(contractId))
        {
            TraderTally.Add(player, "contractdone", contractId);
        }

        // The reward and announcement come before the NPC lookup, so they still happen when no
        // trader is near.
        ShardReward.Give(player, traderId, "a contract");
        Announce(player, rewardText);
        React(player, traderId, Pick(ContractLines));
    }

    /// <summary>Cargo quest done. The comment names the goods and the road.</summary>
    internal static void CargoDelivered(
        Player player,
        TraderDefinition target,
        string treasureId,
        float routeMetres,
        string rewardText)
    {
        ShardReward.Give(player, target.Id, "a cargo");
        Announce(player, rewardText);

        // Such a trader gets one fixed line and skips both the road line and the goods line.
        if (target.LiesAboutRewards)
        {
            React(player, target.Id, Tr.T("Oh... this. Yes. I was expecting it. I think."));
            return;
        }

        float distance = routeMetres;
        // Example: 2500 metres fails the 1000 check and passes the 3000 check, so a MediumRoad
        // line is used.
        string road = distance < 1000f ? Pick(ShortRoad) :
            distance < 3000f ? Pick(MediumRoad) :
            Pick(LongRoad);

        string? follow = GoodsLine(treasureId);
        React(player, target.Id, road, follow);
    }

    /// <summary>Direct metres from where the package was filled to where it lands.</summary>
    internal static float RouteMetres(ItemDrop.ItemData shipment, Vector3 deliveredAt)
    {
        // Without a stored source position the route counts as 0 metres.
        if (!TreasureMetadata.TryGetSourcePosition(shipment, out float sx, out float sz))
        {
            return 0f;
        }

        // Only x and z are compared, so height differences and the path actually walked do not
        // change the result.
        return Vector2.Distance(
            new Vector2(sx, sz),
            new Vector2(deliveredAt.x, deliveredAt.z));
    }

    private static void Announce(Player player, string rewardText)
    {
        player.Message(MessageHud.MessageType.Center, Tr.T("Task completed"));
        // The reward text is shown only when non-empty.
        if (!string.IsNullOrEmpty(rewardText))
        {
            player.Message(MessageHud.MessageType.TopLeft, rewardText);
        }
    }

    /// <summary>Reacts to what the goods are, not to the keyword that matched.</summary>
    private static string? GoodsLine(string treasureId)
    {
        TreasureDefinition? goods = TreasureRegistry.Treasures.FirstOrDefault(x => x.Id == treasureId);
        // Falls back to the raw id when the registry has no match, lower-cased so it matches the
        // lower-case keywords.
        string name = (goods?.DisplayName ?? treasureId).ToLowerInvariant();

        // Plain substring matching, so "berr" matches any name containing it, such as one with
        // "berries".
        bool has(params string[] words) => words.Any(w => name.Contains(w));

        // Categories are checked in order and the first hit wins; a name with both "meat" and
        // "iron" gets the food line.
        if (has("medicine", "bandage", "herb", "resin", "healing", "remed", "fire resistance", "frost resistance"))
        {
            return Tr.T("I have been waiting so long for this medicine.");
        }

        if (has("meat", "sausage", "provision", "barley", "flour", "onion", "berr", "honey", "spiced"))
        {
            return Tr.T("Finally, food for the hungry mouths around here.");
        }

        if (has("copper", "tin", "iron", "silver", "black metal", "flametal", "scrap", "grausten", "obsidian", "marble"))
        {
            return Tr.T("Good metal and stone. The forge will sing tonight.");
        }

        if (has("wood", "timber", "bark", "root"))
        {
            return Tr.T("Fine timber. Just what we needed for repairs.");
        }

        if (has("coin"))
        {
            return Tr.T("Careful with that crate. Every coin is counted.");
        }

        if (has("hide", "pelt"))
        {
            return Tr.T("Good hides. Winter won't catch us unprepared.");
        }

        if (has("arrow", "chain", "smoke", "fortification"))
        {
            return Tr.T("Supplies for the fight ahead. Much appreciated.");
        }

        if (has("amber", "rub", "crystal", "jelly", "eitr", "sap", "puff", "magecap", "tissue", "core", "guck", "bloodbag", "entrail", "thistle", "seed", "flax", "cloudberr"))
        {
            return Tr.T("Rare goods, and not a scratch on them.");
        }

        // With no keyword hit there is no follow-up, and only the road line is spoken.
        return null;
    }

    private static void React(Player player, string traderId, string line, string? followUp = null)
    {
        // When several NPCs share the id, the one closest to the player is taken.
        TraderNpc? npc = Object.FindObjectsByType<TraderNpc>(UnityEngine.FindObjectsSortMode.None)
            .Where(x => x != null && x.TraderId == traderId)
            .OrderBy(x => (x.transform.position - player.transform.position).sqrMagnitude)
            .FirstOrDefault();

        // Squared distances are compared, so 40f * 40f means a 40 metre radius.
        if (npc == null || (npc.transform.position - player.transform.position).sqrMagnitude > 40f * 40f)
        {
            return;
        }

        // The voice plays even when the NPC turns out to have no banter component.
        PlayVoice(npc.gameObject, traderId);

        TraderBanter? banter = npc.GetComponent<TraderBanter>();
        if (banter == null)
        {
            return;
        }

        banter.Say(line);
        if (followUp != null)
        {
            // The goods line follows 4.5 seconds after the road line.
            banter.SayLater(followUp, 4.5f);
        }
    }

    /// <summary>Plays the talk effect of the trader prefab this trader's voice is taken from.</summary>
    private static void PlayVoice(GameObject npc, string traderId)
    {
        string template = NativeTraderWindow.VoiceTemplate(traderId);
        // If the scene, prefab or Trader component is missing, source stays null and no sound is
        // made.
        Trader? source = ZNetScene.instance?.GetPrefab(template)?.GetComponent<Trader>();

        try
        {
            source?.m_randomTalkFX?.Create(npc.transform.position, npc.transform.rotation, null, 1f);
        }
        catch (System.Exception ex)
        {
            // One bad clip must not take the reaction line with it.
            Plugin.Log.LogWarning($"Trader voice for {traderId} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The int overload of Random.Range excludes its upper bound, so the index stays within the
    /// array.
    /// </summary>
    private static string Pick(string[] lines) => Tr.T(lines[Random.Range(0, lines.Length)]);
}
