/*
 * Turns the packed room templates into lists of placed objects and caches them by name, loading
 * them on the first Find or All call. Reload builds a fresh case-insensitive table from
 * Host.Templates and parses each template's Pieces section into position, rotation, info text and
 * optional scale. Revision counts how many reloads have run.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ObriNia.Dungeons;

// One object in a room template.
internal sealed class TemplateObject
{
	internal string Prefab;
	internal Vector3 Position;
	internal Quaternion Rotation = Quaternion.identity;
	/// <summary>
	/// Scale stays one when a line has no valid scale; Info stays empty without a tenth field.
	/// </summary>
	internal Vector3 Scale = Vector3.one;
	internal string Info = "";
}

// One room template - the "# Pieces" format:
// Prefab;Group;X;Y;Z;RX;RY;RZ;RW;Info, optionally followed by the scale.
internal sealed class RoomTemplateFile
{
	internal string Name;
	internal string Path;
	internal readonly List<TemplateObject> Objects = new();
}

// The room templates the dungeons are built from, read from the packed
// templates (Host.Templates).
internal static class Blueprints
{
	internal static string Folder => Host.TemplatesWhere;

	private static float Number(string text)
	{
		// Throws on text that isn't an invariant-culture number; Reload catches the exception and
		// drops that whole template with a warning.
		return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	private static System.Collections.Generic.Dictionary<string, RoomTemplateFile> templates;

	internal static int Revision;

	internal static void Reload()
	{
		// A later template with the same name in any letter case replaces the earlier one.
		templates = new System.Collections.Generic.Dictionary<string, RoomTemplateFile>(
			System.StringComparer.OrdinalIgnoreCase);
		Revision++;
		foreach (var pair in Host.Templates())
		{
			try
			{
				var entry = Parse(pair.Key, pair.Value);
				templates[entry.Name] = entry;
			}
			catch (System.Exception ex)
			{
				Host.Log.LogWarning("IT dung template " + pair.Key + ": " + ex.Message);
			}
		}
		// The text starts with "IT dung:", so Host.Log sends it to the Debug level.
		Host.Log.LogInfo("IT dung: " + templates.Count + " room template(s) in " + Folder + ".");
	}

	internal static RoomTemplateFile Find(string name)
	{
		if (templates == null)
		{
			Reload();
		}
		// A null name throws from the dictionary lookup; an unknown name gives null.
		return templates.TryGetValue(name, out RoomTemplateFile entry) ? entry : null;
	}

	internal static System.Collections.Generic.IEnumerable<RoomTemplateFile> All()
	{
		if (templates == null)
		{
			Reload();
		}
		return templates.Values;
	}

	private static RoomTemplateFile Parse(string name, string[] lines)
	{
		var entry = new RoomTemplateFile { Name = name, Path = name };
		bool inPieces = false;
		foreach (string raw in lines)
		{
			string line = raw.Trim();
			if (line.Length == 0)
			{
				continue;
			}
			if (line.StartsWith("#", System.StringComparison.Ordinal))
			{
				// Any # line ends the current section, and only a line starting with #Pieces, in
				// any letter case, opens one, so objects are read only between such a header and
				// the next # line.
				inPieces = line.StartsWith("#Pieces", System.StringComparison.OrdinalIgnoreCase);
				continue;
			}
			if (!inPieces)
			{
				continue;
			}
			// The second field, the group, is not read; lines with fewer than nine fields are
			// skipped.
			string[] f = line.Split(';');
			if (f.Length < 9)
			{
				continue;
			}
			var obj = new TemplateObject
			{
				Prefab = f[0],
				Position = new Vector3(Number(f[2]), Number(f[3]), Number(f[4])),
				Rotation = new Quaternion(Number(f[5]), Number(f[6]), Number(f[7]), Number(f[8])),
				Info = f.Length > 9 ? f[9] : "",
			};
			// Example: "stone;0;1;2;3;0;0;0;1;;2;2;2" gives position (1, 2, 3), identity rotation,
			// empty Info and scale (2, 2, 2); if any scale field fails to parse, the scale stays
			// one, whereas a bad position throws.
			if (f.Length >= 13
				&& float.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float sx)
				&& float.TryParse(f[11], NumberStyles.Float, CultureInfo.InvariantCulture, out float sy)
				&& float.TryParse(f[12], NumberStyles.Float, CultureInfo.InvariantCulture, out float sz))
			{
				obj.Scale = new Vector3(sx, sy, sz);
			}
			entry.Objects.Add(obj);
		}
		return entry;
	}
}
