using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

// The file where a server owner sets his own prices for what the traders sell
// ("BepInEx/config/ImmersiveTrader.Prices.txt", created the first time the prices are needed).
//
// Only prices, no reputation level, amount or new items: those already have their own
// file. An item that is not in the shop cannot be bought, and a higher reputation level
// could lock a mod trader after the boss, because you advance his reputation by selling
// to him.
//
// Same sharing model as the other files: a multiplayer player takes the list from the
// server when he joins, a single player reads the file, and a change while the game is
// running is taken inside a few seconds without a restart.
internal static class CustomPrices
{
	internal const string FileName = "ImmersiveTrader.Prices.txt";

	// Above any basic material's price, low enough that a typo (two zeros too many)
	// cannot turn a trader into an infinite money source.
	private const int MaxPrice = 100_000;

	/// <summary>
	/// Set before the first read so a missing or unreadable file is tried once, not on every read
	/// of Active. Tick waits for this, so the file is only watched after its first use.
	/// </summary>
	private static bool _localLoaded;

	private static readonly IReadOnlyDictionary<string, int> None = new Dictionary<string, int>();

	// The list this game uses: the file on the server and in single player, the list the
	// server sent on a multiplayer client.
	private static IReadOnlyDictionary<string, int> _local = None;
	/// <summary>
	/// Stays None until the server sends a list. An empty list from the server is also kept as
	/// None.
	/// </summary>
	private static IReadOnlyDictionary<string, int> _synced = None;

	internal static List<string> Problems { get; private set; } = new();

	/// <summary>
	/// Last write time seen. Tick compares for equality, so any change reloads, even to an older
	/// time.
	/// </summary>
	private static DateTime _stamp;
	/// <summary>
	/// Starts at 0, so the first Tick after loading checks the file at once.
	/// </summary>
	private static float _nextCheck;

	internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, FileName);

	// The list every part of the mod reads: this game's copy while connected to a
	// server, the file otherwise.
	internal static IReadOnlyDictionary<string, int> Active
	{
		get
		{
			// A connected client never touches its own file. Without a ZNet (main menu) the file
			// is used.
			if (ZNet.instance != null && !ZNet.instance.IsServer())
			{
				return _synced;
			}

			EnsureLoaded();
			return _local;
		}
	}

	/// <summary>
	/// The file's own separator, so a key cannot be built from a name containing "|". Example:
	/// "midka" and "Honey" give "midka|Honey".
	/// </summary>
	internal static string KeyOf(string traderId, string item) => traderId + "|" + item;

	// Back to no prices from the server, for when this game returns to the menu.
	internal static void ResetSynced() => _synced = None;

	// The server's price list, handed over: what this game will sell with.
	internal static void SetSynced(Dictionary<string, int> prices)
	{
		_synced = prices.Count == 0 ? None : prices;
		Plugin.Log.LogDebug("Custom prices: the server sent " + prices.Count + " new price(s).");
	}

	private static void EnsureLoaded()
	{
		if (_localLoaded)
		{
			return;
		}

		// Set before the attempt, so a failure is only logged once. An existing file is never
		// overwritten.
		_localLoaded = true;
		try
		{
			if (!File.Exists(FilePath))
			{
				Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
				// UTF8Encoding(false) writes no byte order mark at the start of the file.
				File.WriteAllText(FilePath, Template(), new UTF8Encoding(false));
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Custom prices: could not create " + FileName + ": " + ex.Message);
		}

		Reload();
	}

	// The file as it is now, parsed. Bad lines are listed, never applied silently.
	private static void Reload()
	{
		// A new list rather than Clear, so a list handed out earlier keeps the old problems.
		Problems = new List<string>();
		Dictionary<string, int> prices = new();
		try
		{
			if (File.Exists(FilePath))
			{
				// Taken before the read. A save during the read leaves a newer time, so the next
				// check reads the file again.
				_stamp = File.GetLastWriteTimeUtc(FilePath);
				prices = Parse(File.ReadAllLines(FilePath), Problems);
			}
		}
		catch (Exception ex)
		{
			Problems.Add("The file could not be read: " + ex.Message);
		}

		foreach (string problem in Problems)
		{
			Plugin.Log.LogWarning("Custom prices: " + problem);
		}

		// A missing or unreadable file leaves no custom prices, not the previous list.
		_local = prices.Count == 0 ? None : prices;
		if (prices.Count > 0)
		{
			WorldCheck.ConfigNote("Custom prices: " + prices.Count + " new price(s) read from " + FileName + ".");
		}
	}

	// The update loop's hand on the file: reports true when the loaded list changed.
	// Only the server reads it (and sends it to the players few seconds later).
	internal static bool Tick()
	{
		if (ZNet.instance == null || !ZNet.instance.IsServer() || !_localLoaded)
		{
			return false;
		}

		if (Time.unscaledTime < _nextCheck)
		{
			return false;
		}

		// Unscaled time, so the check keeps running while the game's time scale is changed. It
		// runs at most once every 3 seconds.
		_nextCheck = Time.unscaledTime + 3f;
		try
		{
			// A deleted file keeps the last list in force. A failed check is simply tried again 3
			// seconds later.
			if (!File.Exists(FilePath) || File.GetLastWriteTimeUtc(FilePath) == _stamp)
			{
				return false;
			}
		}
		catch (Exception)
		{
			return false;
		}

		Reload();
		// The caller uses true to send the new list to the players.
		return true;
	}

	// Names compared by their letters and digits only, case ignored.
	private static string Key(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

	// The whole price list, checked against the traders' shops. Nothing is applied from
	// here: a line that cannot be used is only reported.
	internal static Dictionary<string, int> Parse(IEnumerable<string> lines, List<string> problems)
	{
		Dictionary<string, int> result = new();
		// Counts every line, comments and blanks included, so a report matches the line number in
		// an editor.
		int number = 0;
		foreach (string raw in lines)
		{
			number++;
			string line = raw.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
			{
				continue;
			}

			string where = "line " + number;
			// A trailing "|" gives an empty fourth field and the line is rejected.
			string[] fields = line.Split('|').Select(x => x.Trim()).ToArray();
			if (fields.Length != 3)
			{
				problems.Add(where + ": needs 3 fields separated by | (trader | item | price), found " + fields.Length + ": \"" + line + "\"");
				continue;
			}

			TraderDefinition trader = TraderRegistry.Traders
				.FirstOrDefault(t => Key(t.Id) == Key(fields[0]) || Key(t.Name) == Key(fields[0]));
			if (trader == null)
			{
				problems.Add(where + ": unknown trader \"" + fields[0] + "\". Use one of: " + string.Join(", ", TraderRegistry.Traders.Select(t => t.Id)) + ".");
				continue;
			}

			// Only default offers. Items added in the stock file are not found here.
			TraderOfferDefinition offer = TraderShopRegistry.BaseOffers
				.FirstOrDefault(o => o.TraderId == trader.Id && Key(o.ItemPrefab) == Key(fields[1]));
			if (offer == null)
			{
				problems.Add(where + ": " + trader.Name + " does not sell \"" + fields[1] + "\" by default (see the list at the bottom of this file). Items you added yourself get their price in " + CustomStock.FileName + ".");
				continue;
			}

			// NumberStyles.Integer takes an optional sign and surrounding blanks, but no thousands
			// separator. "1,000" is rejected, and so are 0 and negatives.
			if (!int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int price) || price < 1 || price > MaxPrice)
			{
				problems.Add(where + ": the price must be a whole number of coins from 1 to " + MaxPrice + " (found \"" + fields[2] + "\").");
				continue;
			}

			// Built from the registry's spelling, not the file's. "honey" and "Honey" land on the
			// same key, so the duplicate check below catches both.
			string key = KeyOf(trader.Id, offer.ItemPrefab);
			// The first line for an item wins; later ones are reported.
			if (result.ContainsKey(key))
			{
				problems.Add(where + ": " + trader.Name + " / " + offer.ItemPrefab + " is already listed above, this line is ignored.");
				continue;
			}

			result[key] = price;
		}

		return result;
	}

	// Written once, listing every trader's default stock with its price so the file can
	// be edited without looking anything up.
	private static string Template()
	{
		StringBuilder text = new();
		text.AppendLine("# ImmersiveTrader - your own prices for what the traders sell");
		text.AppendLine("#");
		text.AppendLine("# Changes the price of an item that a trader already sells by default.");
		text.AppendLine("# One item per line, fields separated by the | sign:");
		text.AppendLine("#");
		text.AppendLine("#     trader | item | price");
		text.AppendLine("#");
		text.AppendLine("#   trader   the trader's id or name from the list at the bottom of this file");
		text.AppendLine("#   item     the item's name exactly as it is in the list at the bottom of this file");
		text.AppendLine("#   price    coins for one purchase, 1 to " + MaxPrice);
		text.AppendLine("#");
		text.AppendLine("# Example (remove the # at the start of the line to use it):");
		text.AppendLine("#   midka | Honey | 20");
		text.AppendLine("#");
		text.AppendLine("# How it works:");
		text.AppendLine("#  - Only the price changes: the amount, the reputation level and the rest of the offer stay as they are.");
		text.AppendLine("#  - MULTIPLAYER: only the SERVER's file counts. Players do not need this file: the server sends the prices when they join,");
		text.AppendLine("#    and again to everybody a few seconds after you save a change, so no restart is needed.");
		text.AppendLine("#  - A line that cannot be used is skipped. The reason is written to BepInEx/LogOutput.log (look for \"Custom prices\")");
		text.AppendLine("#    and listed by the console command:  it stock");
		text.AppendLine("#  - Items you added yourself (" + CustomStock.FileName + ") get their price in that file.");
		text.AppendLine("#");
		text.AppendLine("# What the traders sell now (trader - item: price in coins):");
		foreach (TraderDefinition trader in TraderRegistry.Traders)
		{
			// A trader with no default offer is left out of the list.
			List<TraderOfferDefinition> offers = TraderShopRegistry.BaseOffers.Where(o => o.TraderId == trader.Id).ToList();
			if (offers.Count == 0)
			{
				continue;
			}

			text.AppendLine("#   " + trader.Id + " (" + trader.Name + ", " + trader.Biome + ")");
			foreach (TraderOfferDefinition offer in offers)
			{
				// The default price from the registry, written once. Later custom prices never
				// appear here.
				text.AppendLine("#       " + offer.ItemPrefab + ": " + offer.Price);
			}
		}

		text.AppendLine();
		return text.ToString();
	}

	// The lines the console command "it stock" prints, live while the game runs.
	internal static IEnumerable<string> Report()
	{
		yield return "Custom prices file: " + FilePath;
		// Read lazily when the enumeration gets here. It may create and load the file first.
		IReadOnlyDictionary<string, int> active = Active;
		yield return active.Count + " new price(s) in force" + (ZNet.instance != null && !ZNet.instance.IsServer() ? " (the server's list)." : ".");
		foreach (KeyValuePair<string, int> entry in active)
		{
			// "midka|Honey" is printed as "midka Honey".
			yield return "  " + entry.Key.Replace('|', ' ') + ": " + entry.Value + " coins";
		}

		foreach (string problem in Problems)
		{
			yield return "  PROBLEM " + problem;
		}
	}
}
