/*
 * Finds item definition files among the assembly's embedded resources and in an optional loose
 * development folder, and builds their items once the game's prefabs are available. Start hooks
 * Make onto Jotunn's event and patches the gender switch. Make reads each file, checks its sets,
 * and hands each item with a usable Id to Builder.Build. Raw is the single source of bytes for
 * every asset reader in the kit. Log must be assigned before any warning or info is written,
 * because Warn and Info call it directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace ObriNia.ItemKit
{
	// Reads every item.*.json among the mod's assets and builds the items inside it.
	// A mod sets Name and AssetPrefix before its Start.

	internal static class Kit
	{
		internal static string Name = "Mod";
		internal static string AssetPrefix = "";
		internal static System.Func<string, string> Translator = s => s;
		internal static BepInEx.Logging.ManualLogSource Log;
		internal static string DevFolder;
		internal static string Translate(string english) => string.IsNullOrEmpty(english) ? english : Translator(english);
		internal static void Warn(string text) => Log.LogWarning(Name + ": " + text);
		internal static void Info(string text) => Log.LogInfo(Name + ": " + text);
		private static readonly List<ItemFile> files = new List<ItemFile>();
		internal static readonly Dictionary<string, Action<GameObject, ItemDef>> Extras = new Dictionary<string, Action<GameObject, ItemDef>>();

		internal static void Start()
		{
			// Make unhooks itself when it runs, so the items are built on the first time the event
			// fires only.
			Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Make;
			try
			{
				// A failed patch is logged and Start returns normally, so items are still built
				// without the gender switch.
				new HarmonyLib.Harmony("obrinia.itemkit." + Name).CreateClassProcessor(typeof(GenderSwitch)).Patch();
			}
			catch (Exception e)
			{
				Log.LogError(Name + ": the gender switch of the item kit failed to patch: " + e.Message);
			}
		}

		// files can be left loose in a folder while being worked on, and are taken when found there.
		internal static byte[] Raw(string file)
		{
			if (!string.IsNullOrEmpty(DevFolder))
			{
				var loose = Path.Combine(DevFolder, file);
				if (File.Exists(loose)) return File.ReadAllBytes(loose);
			}
			// Resource names carry AssetPrefix and callers pass only the bare file name. If the
			// resource is missing, this returns null and the caller decides what that means.
			using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(AssetPrefix + file))
			{
				if (s == null) return null;
				using var m = new MemoryStream();
				s.CopyTo(m);
				return m.ToArray();
			}
		}

		private static IEnumerable<string> Manifests()
		{
			// The ordinal sorted set gives a fixed build order and merges a file that exists both
			// embedded and loose, so it is read only once, through Raw, which prefers the loose
			// copy.
			var files = new SortedSet<string>(StringComparer.Ordinal);
			foreach (var n in Assembly.GetExecutingAssembly().GetManifestResourceNames())
				if (n.StartsWith(AssetPrefix + "item.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
					files.Add(n.Substring(AssetPrefix.Length));
			if (!string.IsNullOrEmpty(DevFolder) && Directory.Exists(DevFolder))
				foreach (var f in Directory.GetFiles(DevFolder, "item.*.json"))
					files.Add(Path.GetFileName(f));
			return files;
		}

		private static void Make()
		{
			Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Make;
			int made = 0, failed = 0;
			foreach (var name in Manifests())
			{
				ItemFile file;
				// Any failure to read or parse skips the whole file with a warning. A file that
				// parses to null is skipped silently.
				try { file = JsonConvert.DeserializeObject<ItemFile>(Encoding.UTF8.GetString(Raw(name))); }
				catch (Exception e) { Warn(name + " cannot be read: " + e.Message); continue; }
				if (file == null) continue;
				files.Add(file);
				Check(name, file);
				foreach (var def in file.Items)
				{
					if (string.IsNullOrEmpty(def.Id) || def.Id.IndexOfAny(new[] { ' ', '(', ')' }) >= 0)
					{
						Warn(name + ": an item has no usable Id (no spaces or brackets: the game cuts a prefab name there): '" + def.Id + "'");
						failed++;
						continue;
					}
					if (Builder.Build(def, file)) made++; else failed++;
				}
			}
			Info(made + " items made" + (failed > 0 ? ", " + failed + " failed (see the warnings)" : "") + ".");
		}

		// A set the game ignores leaves its pieces quietly plain: name what was wrong, here.
		private static void Check(string name, ItemFile file)
		{
			foreach (var set in file.Sets)
			{
				var found = file.Items.Count(i => i.Set == set.Id);
				// A Size of 0 or below means the set is as large as the number of items naming it.
				// With Size 0 and three such items, the size is 3. With Size 4 and three items,
				// the set can never be completed.
				var size = set.Size > 0 ? set.Size : found;
				if (string.IsNullOrEmpty(set.Id) || set.Id.IndexOf(' ') >= 0) Warn(name + ": a set has no usable Id: '" + set.Id + "'");
				if (size <= 1) Warn(name + ": the set " + set.Id + " has " + size + " piece(s): the game ignores a set of 1.");
				else if (found < size) Warn(name + ": the set " + set.Id + " needs " + size + " pieces but " + found + " items name it: it can never be completed.");
			}
			// Check only warns. It changes nothing, and the items are still built.
			foreach (var def in file.Items.Where(i => !string.IsNullOrEmpty(i.Set) && file.Sets.All(s => s.Id != i.Set)))
				Warn(name + ": " + def.Id + " names the set " + def.Set + " which is not defined.");
		}

		internal static void JoinSet(ItemDrop.ItemData.SharedData shared, string setId, ItemFile file)
		{
			var set = file.Sets.FirstOrDefault(s => s.Id == setId);
			if (set == null) return;
			var pieces = file.Items.Count(i => i.Set == setId);
			// This writes the set's name into its effect definition, so the effect Effects.Get
			// builds, and every later join, uses that name.
			if (string.IsNullOrEmpty(set.Effect.Name)) set.Effect.Name = set.Name;
			// The set's own icon wins. Otherwise the icon comes from the first item in the set
			// that has one, and with none at all the effect keeps no icon.
			var icon = !string.IsNullOrEmpty(set.Icon) ? set.Icon : file.Items.Where(i => i.Set == setId && !string.IsNullOrEmpty(i.Icon)).Select(i => i.Icon).FirstOrDefault();
			shared.m_setName = set.Id; // the game compares this and the size of the worn shelf to say which set a piece belongs to.
			// Uses the same size rule as Check, so the warnings there match what the game is
			// given.
			shared.m_setSize = set.Size > 0 ? set.Size : pieces;
			shared.m_setStatusEffect = Effects.Get("SetEffect_" + set.Id, set.Effect, Textures.Icon(icon));
		}
	}
}
