using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObriNia.Pack;

/// <summary>
/// The pack animals' words: the English text of every $td_juki_* token, put into the game's words in the game's
/// language, and the localised, formatted line for a token with its holes.
/// </summary>
internal static class PackText
{
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["td_juki_added"] = "{0} added to your inventory.",
        ["td_juki_alreadyout"] = "This pack animal is already out.",
        ["td_juki_another"] = "Another pack animal of yours is already out.",
        ["td_juki_bagsopen"] = "Someone has its bags open.",
        ["td_juki_carry"] = "Carry weight",
        ["td_juki_closer"] = "Come closer (within {0:0.#} m).",
        ["td_juki_died"] = "Your pack animal has died.",
        ["td_juki_dismount"] = "Dismount first.",
        ["td_juki_emptyfirst"] = "Empty its bags first.",
        ["td_juki_equipment"] = "Equipment",
        ["td_juki_follow"] = "Follow",
        ["td_juki_life"] = "Life: {0} d {1} h",
        ["td_juki_locked"] = "It stays in your inventory while its animal is out.",
        ["td_juki_mount"] = "Mount",
        ["td_juki_noitem"] = "There is no item {0}.",
        ["td_juki_noroom"] = "There is no room in your inventory.",
        ["td_juki_nowhere"] = "There is no room for it here.",
        ["td_juki_panic"] = "It is panicking!",
        ["td_juki_return"] = "Return",
        ["td_juki_saddled"] = "saddled",
        ["td_juki_slots"] = "Slots",
        ["td_juki_speed"] = "Speed",
        ["td_juki_stop"] = "Stop",
        ["td_juki_summonhint"] = "Use it to summon the pack animal; use it again to send it back.",
        ["td_juki_tooheavy"] = "Too heavy for its bags.",
        ["td_juki_unmount"] = "Dismount",
        ["td_juki_usage"] = "Usage: {0}",
        ["td_juki_wait"] = "Wait {0} s before calling it again.",
    };

    private static Localization wordsIn;
    private static string wordsFor;

    // Puts the words into the game's words; again when the game's words or language have changed since.
    internal static void Register()
    {
        Localization localization = Localization.instance;
        if (localization == null || (localization == wordsIn && localization.GetSelectedLanguage() == wordsFor)) return;
        foreach (KeyValuePair<string, string> word in English)
            localization.AddWord(word.Key, Dungeons.Host.T(word.Value));
        wordsIn = localization;
        wordsFor = localization.GetSelectedLanguage();
    }

    // The token in the game's language, its holes filled; the English when the translated holes do not fit.
    internal static string T(string token, params object[] args)
    {
        Register();
        string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
        if (args == null || args.Length == 0) return text;
        try { return string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException)
        {
            return English.TryGetValue(token.TrimStart('$'), out string english)
                ? string.Format(CultureInfo.InvariantCulture, english, args) : text;
        }
    }
}
