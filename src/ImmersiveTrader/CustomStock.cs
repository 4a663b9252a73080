using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

// The file where a server owner adds his own items to the traders' shops
// ("BepInEx/config/ImmersiveTrader.CustomStock.txt", created the first time the stock is needed).
//
// - It runs on the server: single player reads it so everything behaves as on a server.
// - Multiplayer: the player who hosts the game is the server for everybody, so he is the
//   one who reads the file, and the players who join take his list from there,
//   including any change made while the game is running.
// - Every line is checked when the file is read, never trusted: an unknown trader, an
//   item the game does not have or a value out of range is reported and skipped, with
//   the reason written to BepInEx/LogOutput.log and listed by the console command
//   "it stock".
//
// The game's items are only known once the game data has loaded, so the offers are
// checked against them (Clean) at the first use after that.
internal static class CustomStock
{
	internal const string FileName = "ImmersiveTrader.CustomStock.txt";

	// A file with this many offers of its own is a mistake or an attempt to lag every
	// player's checks; the rest is listed as a problem and skipped.
	private const int MaxLines = 300;
	// The most a coin purchase can cost, above every basic material, low enough that a
	// typo in the file (two zeros too many) cannot turn a trader into an infinite money
	// source.
	private const int MaxPrice = 100_000;

	// The file as read from disk, parsed (items not checked yet, the game data is not
	// loaded in the main menu).
	private static bool _localLoaded;
	/// <summary>
	/// Clean needs the game's items, so this stays false until GameReady. Until then Active returns
	/// the parsed list unchecked.
	/// </summary>
	private static bool _localClean;

	private static List<TraderOfferDefinition> _local = new();
	private static List<TraderOfferDefinition> _synced = new();
	/// <summary>
	/// Set back to false by SetSynced, so a new server list is checked on the next read of Active.
	/// </summary>
	private static bool _syncedClean;

	internal static List<string> Problems { get; private set; } = new();

	private static DateTime _stamp;
	private static float _nextCheck;

	internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, FileName);

	// Every extra offer of this game, with items the game knows and amounts that fit.
	internal static IReadOnlyList<TraderOfferDefinition> Active
	{
		get
		{
			if (ZNet.instance != null && !ZNet.instance.IsServer())
			{
				// The server's list is checked here too, but its problems are only logged. They
				// belong to the server's file, not to this machine's Problems.
				if (!_syncedClean && GameReady())
				{
					_synced = Clean(_synced, "the server's custom stock", false);
					_syncedClean = true;
				}

				return _synced;
			}

			EnsureLoaded();
			if (!_localClean && GameReady())
			{
				_local = Clean(_local, FileName, true);
				_localClean = true;
			}

			return _local;
		}
	}

	/// <summary>
	/// An ObjectDB alone is not enough: it only counts as ready once it returns the Coins item.
	/// </summary>
	private static bool GameReady() => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("Coins") != null;

	// Back to no stock from the server, for when this game returns to the menu.
	internal static void ResetSynced()
	{
		_synced = new List<TraderOfferDefinition>();
		// An empty list has nothing to check, so it is marked clean.
		_syncedClean = true;
	}

	// The server's offer list, handed over: what this game will sell with.
	internal static void SetSynced(List<TraderOfferDefinition> offers)
	{
		// Clean builds a new list, so the list handed over here is never changed by it.
		_synced = offers;
		_syncedClean = false;
		Plugin.Log.LogDebug("Custom stock: the server sent " + offers.Count + " extra trader offer(s).");
	}

	private static void EnsureLoaded()
	{
		if (_localLoaded)
		{
			return;
		}

		_localLoaded = true;
		EnsureFile();
		Reload();
	}

	// The commented file the server owner edits, created once with the examples.
	internal static void EnsureFile()
	{
		try
		{
			if (File.Exists(FilePath))
			{
				return;
			}

			Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
			File.WriteAllText(FilePath, Template(), new UTF8Encoding(false));
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Custom stock: could not create " + FileName + ": " + ex.Message);
		}
	}

	// The file as it is now, parsed. Bad lines are listed, never applied silently.
	private static void Reload()
	{
		Problems = new List<string>();
		List<TraderOfferDefinition> offers = new();
		try
		{
			if (File.Exists(FilePath))
			{
				_stamp = File.GetLastWriteTimeUtc(FilePath);
				offers = Parse(File.ReadAllLines(FilePath), Problems);
			}
		}
		catch (Exception ex)
		{
			Problems.Add("The file could not be read: " + ex.Message);
		}

		foreach (string problem in Problems)
		{
			Plugin.Log.LogWarning("Custom stock: " + problem);
		}

		_local = offers;
		// A reloaded list is checked against the game items again. Its item problems are then
		// added to the new Problems.
		_localClean = false;
		if (offers.Count > 0)
		{
			WorldCheck.ConfigNote("Custom stock: " + offers.Count + " extra trader offer(s) read from " + FileName + ".");
		}
	}

	// The update loop's hand on the file: reports true when the loaded list changed,
	// so the caller can send the new list to the players. Only the server reads it.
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

		_nextCheck = Time.unscaledTime + 3f;
		try
		{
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
		return true;
	}

	// Names compared by their letters and digits only, case ignored.
	private static string Key(string text) => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

	// The whole file, checked against the traders and their own shops: traders that do
	// not exist and values out of range are only reported, never applied.
	internal static List<TraderOfferDefinition> Parse(IEnumerable<string> lines, List<string> problems)
	{
		List<TraderOfferDefinition> offers = new();
		HashSet<string> baseOffers = new(TraderShopRegistry.BaseOffers.Select(x => x.TraderId + "|" + x.ItemPrefab));
		HashSet<string> added = new();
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
			// Counts accepted offers, not lines; comments and rejected lines do not count. The
			// first line past 300 is reported and the rest of the file is not read, not even to
			// report.
			if (offers.Count >= MaxLines)
			{
				problems.Add(where + ": skipped, at most " + MaxLines + " extra offers are read.");
				break;
			}

			string[] fields = line.Split('|').Select(x => x.Trim()).ToArray();
			// The name is optional. A name containing "|" adds a field and the line is rejected.
			if (fields.Length < 5 || fields.Length > 6)
			{
				problems.Add(where + ": needs 5 or 6 fields separated by | (trader | item | price | amount | reputation level | name), found " + fields.Length + ": \"" + line + "\"");
				continue;
			}

			TraderDefinition trader = TraderRegistry.Traders
				.FirstOrDefault(t => Key(t.Id) == Key(fields[0]) || Key(t.Name) == Key(fields[0]));
			if (trader == null)
			{
				problems.Add(where + ": unknown trader \"" + fields[0] + "\". Use one of: " + string.Join(", ", TraderRegistry.Traders.Select(t => t.Id)) + ".");
				continue;
			}

			string itemPrefab = fields[1];
			// Kept as typed. Whether the item exists is only known in Clean, once the game data is
			// loaded.
			if (itemPrefab.Length == 0 || itemPrefab.Any(char.IsWhiteSpace))
			{
				problems.Add(where + ": the item must be the game's item name without spaces, e.g. Coal or SilverOre (found \"" + itemPrefab + "\").");
				continue;
			}

			if (!int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int price) || price < 1 || price > MaxPrice)
			{
				problems.Add(where + ": the price must be a whole number of coins from 1 to " + MaxPrice + " (found \"" + fields[2] + "\").");
				continue;
			}

			// 999 is only the outer limit. Clean later cuts the amount down to the item's stack
			// size.
			if (!int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount < 1 || amount > 999)
			{
				problems.Add(where + ": the amount must be a whole number from 1 to 999 (found \"" + fields[3] + "\").");
				continue;
			}

			if (!int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int reputation) || reputation < 1 || reputation > 5)
			{
				problems.Add(where + ": the reputation level must be 1, 2, 3, 4 or 5 (found \"" + fields[4] + "\").");
				continue;
			}

			string key = trader.Id + "|" + itemPrefab;
			// A trader's default items cannot be added a second time. An item already listed
			// higher in this file is ignored too.
			if (baseOffers.Contains(key))
			{
				problems.Add(where + ": " + trader.Name + " already sells " + itemPrefab + " by default, it cannot be added again.");
				continue;
			}

			if (!added.Add(key))
			{
				problems.Add(where + ": " + trader.Name + " / " + itemPrefab + " is already listed above, this line is ignored.");
				continue;
			}

			// Left empty when not given. Clean then fills in the item's own localized name.
			string label = fields.Length == 6 ? fields[5] : string.Empty;
			// The fifth value comes from the trader, not the file: 0 for a legendary trader,
			// otherwise his BiomeTier.
			offers.Add(new TraderOfferDefinition(
				trader.Id, itemPrefab, price, amount,
				trader.IsLegendary ? 0 : trader.BiomeTier,
				label, reputation));
		}

		return offers;
	}

	// Checks against the game data, when the item truly exists: the stack limit and the
	// name the shop shows.
	private static List<TraderOfferDefinition> Clean(List<TraderOfferDefinition> offers, string source, bool report)
	{
		List<TraderOfferDefinition> clean = new();
		foreach (TraderOfferDefinition offer in offers)
		{
			GameObject prefab = ObjectDB.instance.GetItemPrefab(offer.ItemPrefab);
			ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
			// An unknown item is dropped, not kept unchecked. Items from a mod this game lacks end
			// up here.
			if (prefab == null || drop == null)
			{
				string line = offer.TraderId + " / " + offer.ItemPrefab + ": no such item in this game (check the name, or the mod it comes from is missing).";
				if (report)
				{
					Problems.Add(line);
				}

				Plugin.Log.LogWarning("Custom stock (" + source + "): " + line);
				continue;
			}

			// Math.Max(1, ...) keeps a stack size of 0 or less from pushing the amount below 1.
			// Example: amount 50 with a stack size of 30 gives 30; a stack size of 0 gives 1.
			int stack = Math.Min(offer.Stack, Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
			if (stack != offer.Stack)
			{
				string line = offer.TraderId + " / " + offer.ItemPrefab + ": the amount " + offer.Stack + " is more than fits in a stack, it is now " + stack + ".";
				if (report)
				{
					Problems.Add(line);
				}

				Plugin.Log.LogWarning("Custom stock (" + source + "): " + line);
			}

			string label = string.IsNullOrWhiteSpace(offer.Label)
				? GameText.Localize(drop.m_itemData.m_shared.m_name)
				: offer.Label;
			// The with expression copies the offer. The parsed offer itself is left as it was.
			clean.Add(offer with { Stack = stack, Label = label });
		}

		return clean;
	}

	// Written once, with the columns, the rules and the traders, so the file can be
	// edited without leaving it.
	private static string Template()
	{
		StringBuilder text = new();
		text.AppendLine("# ImmersiveTrader - your own trader stock");
		text.AppendLine("#");
		text.AppendLine("# Add items that a trader sells on top of his normal stock.");
		text.AppendLine("# One item per line, fields separated by the | sign:");
		text.AppendLine("#");
		text.AppendLine("#     trader | item | price | amount | reputation level | name");
		text.AppendLine("#");
		text.AppendLine("#   trader            the trader's id or name from the list at the bottom of this file");
		text.AppendLine("#   item              the game's name of the item, without spaces: Coal, Flint, Resin, SilverOre, Honey ...");
		text.AppendLine("#   price             coins for one purchase, 1 to " + MaxPrice);
		text.AppendLine("#   amount            how many pieces that purchase gives, 1 up to the item's stack size");
		text.AppendLine("#   reputation level  the trader's reputation level (1 to 5) at which the item appears in his shop");
		text.AppendLine("#   name              what the shop shows (optional; by default the item's own name)");
		text.AppendLine("#");
		text.AppendLine("# Examples (remove the # at the start of a line to use it):");
		text.AppendLine("#   midka | Coal | 40 | 1 | 2");
		text.AppendLine("#   grimvald | Flint | 15 | 10 | 1 | Flint for the camp");
		text.AppendLine("#");
		text.AppendLine("# How it works:");
		text.AppendLine("#  - The item is sold like the trader's other materials: any number of times, no waiting time.");
		text.AppendLine("#  - A player sees it once he has the reputation level you chose AND the boss before the trader's land is defeated.");
		text.AppendLine("#  - MULTIPLAYER: only the SERVER's file counts. Players do not need this file: the server sends the list when they join,");
		text.AppendLine("#    and again to everybody a few seconds after you save a change, so no restart is needed.");
		text.AppendLine("#  - Items from other mods work when the players have that mod as well.");
		text.AppendLine("#  - A line that cannot be used is skipped. The reason is written to BepInEx/LogOutput.log (look for \"Custom stock\")");
		text.AppendLine("#    and listed by the console command:  it stock");
		text.AppendLine("#  - An item that a trader already sells by default cannot be added to him again.");
		text.AppendLine("#");
		text.AppendLine("# Traders (id - name, land):");
		foreach (TraderDefinition trader in TraderRegistry.Traders)
		{
			text.AppendLine("#   " + trader.Id + " - " + trader.Name + ", " + trader.Biome);
		}

		text.AppendLine();
		return text.ToString();
	}

	// The lines the console command "it stock" prints, live while the game runs.
	internal static IEnumerable<string> Report()
	{
		yield return "Custom stock file: " + FilePath;
		yield return ZNet.instance != null && !ZNet.instance.IsServer()
			? "Connected to a server: the server's list is used, this machine's file is ignored."
			: "This machine is the server (or single player): the file is used and sent to players.";
		// Read when the enumeration gets here. Loading and checking may add to Problems before
		// they are printed below.
		IReadOnlyList<TraderOfferDefinition> active = Active;
		yield return active.Count + " extra offer(s) in force.";
		foreach (TraderOfferDefinition offer in active)
		{
			yield return "  " + offer.TraderId + ": " + offer.Stack + "x " + offer.Label + " (" + offer.ItemPrefab + ") for " + offer.Price + " coins, reputation " + offer.RequiredReputationLevel;
		}

		foreach (string problem in Problems)
		{
			yield return "  PROBLEM " + problem;
		}
	}
}
