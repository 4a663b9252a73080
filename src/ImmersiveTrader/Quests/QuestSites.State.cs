/*
 * Declares the shared static state of the partial QuestSites class. It holds string-keyed maps of
 * game objects, positions, floats and counts, along with sets and constant name tables. Being
 * static, all of it lives as long as the loaded class and is shared by every quest.
 */
using System;
using System.Collections.Generic;
using static Pathfinding;
using UnityEngine;

#nullable enable
namespace ImmersiveTrader.Quests;

internal static partial class QuestSites
{
	private static readonly Dictionary<string, GameObject> things = new Dictionary<string, GameObject>();

	private static readonly Dictionary<long, Vector3> dryKnown = new Dictionary<long, Vector3>();

	/// <summary>
	/// Starts at -1, a value that no Unity Time.time reading can equal.
	/// </summary>
	private static float homeSince = -1f;

	/// <summary>
	/// Five fixed factors, ranging from 0.5 to 2.
	/// </summary>
	private static readonly float[] TrailNearFar = new float[5] { 0.7f, 1.3f, 0.5f, 1.6f, 2f };

	/// <summary>
	/// Internal, so code elsewhere in the assembly can read these two site ids.
	/// </summary>
	internal static readonly string[] RudySites = new string[2] { "rudy_02_broken_trail", "rudy_03_bait" };

	/// <summary>
	/// Holds a single quest-site id.
	/// </summary>
	private static readonly HashSet<string> onFloor = new HashSet<string> { "mokra_02_juicy_rumor" };

	private static readonly Dictionary<string, float> floorWait = new Dictionary<string, float>();

	private static readonly Dictionary<string, Vector3> floorless = new Dictionary<string, Vector3>();

	/// <summary>
	/// Starts at -1, like homeSince.
	/// </summary>
	private static float floorGoneSince = -1f;

	private static readonly HashSet<int> homeLit = new HashSet<int>();

	private static readonly Dictionary<string, float> traceIn = new Dictionary<string, float>();

	private static readonly Color PulseTint = new Color(1f, 0.82f, 0.45f);

	private static readonly Dictionary<string, float> rockSeen = new Dictionary<string, float>();

	private static readonly Dictionary<string, float> furnaceSeen = new Dictionary<string, float>();

	/// <summary>
	/// Three fixed lists of creature prefab names, indexed 0 to 2; only the first list has one
	/// entry.
	/// </summary>
	private static readonly string[][] BarrelWavesOf = new string[3][]
	{
		new string[1] { "Serpent" },
		new string[2] { "Serpent", "IT_SeaDragon" },
		new string[2] { "IT_Bilewyrm", "IT_SeaDragon" }
	};

	/// <summary>
	/// Starts at -100, well below any Time.time reading.
	/// </summary>
	private static float tarCacheAt = -100f;

	private static readonly Dictionary<string, float> anyShortSince = new Dictionary<string, float>();

	private static readonly Dictionary<string, float> anyNext = new Dictionary<string, float>();

	private static readonly Dictionary<string, List<GameObject>> extras = new Dictionary<string, List<GameObject>>();

	private static readonly List<KeyValuePair<float, Vector3>> walkUsed = new List<KeyValuePair<float, Vector3>>();

	/// <summary>
	/// Keyed by Pathfinding.AgentType, which is reachable without a prefix through the static
	/// using.
	/// </summary>
	private static readonly Dictionary<AgentType, List<Vector3>> attackPool = new Dictionary<AgentType, List<Vector3>>();

	private static readonly List<Vector3> attackUsed = new List<Vector3>();

	private static float notesWait = -1f;

	private static readonly Dictionary<string, float> houseSeen = new Dictionary<string, float>();

	private static readonly HashSet<string> dwarfLogged = new HashSet<string>();

	private static readonly Dictionary<string, Vector3> dwarfSpots = new Dictionary<string, Vector3>();

	/// <summary>
	/// A new GUID is made each time the class loads; the "N" format gives 32 hex digits without
	/// hyphens, so the value differs every run.
	/// </summary>
	private static readonly string sessionId = Guid.NewGuid().ToString("N");

	private static readonly Dictionary<string, Vector3> caravanSpots = new Dictionary<string, Vector3>();

	private static readonly Dictionary<string, float> caravanYaw = new Dictionary<string, float>();

	private static readonly HashSet<string> caravanSharedTold = new HashSet<string>();

	private static readonly Dictionary<string, float> ruinWait = new Dictionary<string, float>();

	private static readonly Dictionary<string, float> campSnapped = new Dictionary<string, float>();

	private static readonly Dictionary<string, int> campChecks = new Dictionary<string, int>();

	/// <summary>
	/// Only the first name goes through Tr.N; the other two are stored as literal prefab names.
	/// </summary>
	private static readonly string[] SeaWaves = new string[3]
	{
		Tr.N("Serpent"),
		"IT_SeaDragon",
		"IT_Bilewyrm"
	};

	private static readonly Dictionary<string, int> decorBuilt = new Dictionary<string, int>();
}
