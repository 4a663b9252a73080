using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia.Dungeons;

/// <summary>What the dungeon code asks of its host mod: names, ids, the
/// packed room templates, the log and the fixed settings.</summary>
internal static class Host
{
	internal const string SeaName = "IT";

	internal const string RowanPrefix = "itsea_";

	/// <summary>The dungeon's name - the start of its log lines.</summary>
	internal const string Name = "IT dung";

	internal const string AssetPrefix = "ImmersiveTrader.Dungeons.assets.";

	internal const string GateLocked = "itd_locked";

	internal const string GateKey = "itd_key";

	internal const string KeyPrefix = "itdung_";

	internal const bool RegisterMarkers = false;

	private const string Resources = "ImmersiveTrader.Dungeons.templates.";

	internal const bool HammerGates = false;

	internal static bool SeaIslands => false;

	/// <summary>An item id as the trader knows it: the old TD armour ids are
	/// renamed, and TD, Nomad Mage and Violet Raven ids go through the
	/// armour prefab names.</summary>
	internal static string ItemId(string id)
	{
		// The six old TD armour ids are renamed first, so their IT names are what reach the prefix
		// test below.
		id = Replaced(id);
		// Only TD, NomadMage and VioletRaven ids go through the armour prefab lookup; any other
		// id, and null, comes back as Replaced left it.
		return id == null || (!id.StartsWith("TD", System.StringComparison.Ordinal)
			&& !id.StartsWith("NomadMage", System.StringComparison.Ordinal)
			&& !id.StartsWith("VioletRaven", System.StringComparison.Ordinal))
			? id
			: ImmersiveTrader.Armor.ArmorIds.Prefab(id);
	}

	private static string Replaced(string id) => id switch
	{
		"TD_PlainsStuddedHelm" => "IT_HornedFrostguardHelmet",
		"TD_PlainsStuddedJerkin" => "IT_HornedFrostguardChest",
		"TD_PlainsStuddedLegs" => "IT_HornedFrostguardLegs",
		"TD_MistlandsScaleHelm" => "IT_AmethystShadowplateHelmet",
		"TD_MistlandsScaleJerkin" => "IT_AmethystShadowplateChest",
		"TD_MistlandsScaleLegs" => "IT_AmethystShadowplateLegs",
		_ => id,
	};

	/// <summary>The sea command words and the IT event words they become.</summary>
	private static readonly string[][] SeaWords =
	{
		new[] { "sea events", "it event list" },
		new[] { "sea event ", "it event " },
		new[] { "sea pirates", "it event ship" },
		new[] { "sea pirate ", "it event ship " },
		new[] { "sea ", "it event " },
	};

	/// <summary>A sea command line in its IT event form.</summary>
	internal static string SeaLine(string line)
	{
		if (line == null)
		{
			return line;
		}
		// This one command is replaced by a fixed line rather than rewritten word for word.
		if (line.StartsWith("sea shoal here", System.StringComparison.Ordinal))
		{
			return "it event calm shoal              - a shoal of fish now";
		}
		// Order matters: each entry is tried in turn and the first prefix wins, so "sea events"
		// must come before "sea event " and the catch-all "sea " must come last. For example, "sea
		// pirate 3" becomes "it event ship 3".
		foreach (string[] words in SeaWords)
		{
			if (line.StartsWith(words[0], System.StringComparison.Ordinal))
			{
				// Whatever follows the matched prefix is kept as it is.
				return words[1] + line.Substring(words[0].Length);
			}
		}
		return line;
	}

	/// <summary>The prefab room names.</summary>
	internal static readonly string[] RoomPrefabs =
	{
		"testdung_room", "itdung_room",
	};

	/// <summary>The room templates are packed in the assembly.</summary>
	internal static string TemplatesWhere => "ImmersiveTrader.dll";

	/// <summary>The TD_ ids in a template line: the bosses and their trophies
	/// have their own IT ids (Named), every other one becomes ITD_.</summary>
	private static readonly Regex TestDungNames = new(
		@"(?<![A-Za-z0-9_])TD_[A-Za-z0-9_]*", RegexOptions.Compiled);

	/// <summary>
	/// Bosses and trophies with their own IT names; any TD_ id not listed here becomes ITD_ plus
	/// whatever follows "TD_".
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, string> Named = new()
	{
		["TD_CryptWarden"] = "ITD_meadowsboss",
		["TD_CryptWarden_Warrior"] = "ITD_bfboss",
		["TD_CryptWarden_Mire"] = "ITD_swampboss",
		["TD_FrostGuardian"] = "ITD_mountainboss",
		["TD_TrophyFrostGuardian"] = "ITD_TrophyIsvard",
		["TD_TrophyWarrior"] = "ITD_TrophyDraugmar",
		["TD_TrophyMire"] = "ITD_TrophyColossus",
	};

	/// <summary>A template line with its TD_ ids put into IT's.</summary>
	internal static string Id(string id) => id == null ? null
		: TestDungNames.Replace(id, m =>
			Named.TryGetValue(m.Value, out var named) ? named : "ITD_" + m.Value.Substring(3));

	internal static string CreaturesWhere => null;

	/// <summary>The packed room templates, by name, with their ids put right.</summary>
	internal static System.Collections.Generic.IEnumerable<
		System.Collections.Generic.KeyValuePair<string, string[]>> Templates()
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		foreach (string resource in assembly.GetManifestResourceNames())
		{
			// Only resources under the template prefix that end in .blueprint, in any case, count
			// as templates; everything else is skipped.
			if (!resource.StartsWith(Resources, System.StringComparison.Ordinal)
				|| !resource.EndsWith(".blueprint",
					System.StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			// The template name is what lies between the prefix and ".blueprint". For example,
			// "ImmersiveTrader.Dungeons.templates.hall.blueprint" gives "hall".
			string name = resource.Substring(Resources.Length,
				resource.Length - Resources.Length - ".blueprint".Length);
			var lines = new System.Collections.Generic.List<string>();
			using (var stream = ImmersiveTrader.Packed.Open(assembly, resource))
			using (var reader = new StreamReader(stream))
			{
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
				{
					// Every line has its ids rewritten as it is read, so parsers only ever see IT
					// ids.
					lines.Add(Id(line));
				}
			}
			// The result is lazy: each template is read only when the enumeration reaches it.
			yield return new System.Collections.Generic.KeyValuePair<string, string[]>(
				name, lines.ToArray());
		}
	}

	internal sealed class Fixed<T>
	{
		internal readonly T Value;
		internal Fixed(T value) => Value = value;
	}

	internal static readonly DungLog Log = new();

	/// <summary>The dungeon's log lines, into the plugin's log.</summary>
	internal sealed class DungLog
	{
		private static bool told;

		/// <summary>The set-up chatter (prefabs, trophies, creatures, rigs)
		/// goes to the Debug level, so the always-on log stays about the
		/// game.</summary>
		private static readonly System.Text.RegularExpressions.Regex Setup =
			new(@"^IT dung( creatures| rig| pieces| registered|:)",
				System.Text.RegularExpressions.RegexOptions.Compiled);

		internal void LogInfo(object data)
		{
			string text = data as string ?? data?.ToString() ?? string.Empty;
			// Set-up lines go to Debug, except those about removals or bosses that stayed in the
			// crypt, which stay at Info.
			if (Setup.IsMatch(text) && !text.Contains("removed")
				&& !text.Contains("stayed in the crypt"))
			{
				// The note saying where the set-up lines went is written only once per session.
				if (!told)
				{
					told = true;
					ImmersiveTrader.Plugin.Log.LogDebug(
						"IT dung: the set-up messages (prefabs, trophies, creatures, rigs) are logged at the Debug level; the BepInEx.cfg log levels show them.");
				}
				ImmersiveTrader.Plugin.Log.LogDebug(text);
			}
			else
			{
				ImmersiveTrader.Plugin.Log.LogInfo(text);
			}
		}

		internal void LogWarning(object data)
		{
			ImmersiveTrader.Plugin.Log.LogWarning(data);
		}

		internal void LogError(object data)
		{
			ImmersiveTrader.Plugin.Log.LogError(data);
		}

		internal void LogDebug(object data)
		{
			ImmersiveTrader.Plugin.Log.LogDebug(data);
		}
	}

	internal static string T(string english) => ImmersiveTrader.Tr.T(english);
	internal static string F(string english, params object[] args) => ImmersiveTrader.Tr.F(english, args);
	internal static string N(string english) => ImmersiveTrader.Tr.N(english);

	/// <summary>A failed run gives the dungeon's cooldown back.</summary>
	internal static void RunFailed(Player player, string template)
	{
		// Only templates that map to a dungeon id have a cooldown to give back.
		string id = ImmersiveTrader.Dungeons.Module.DungeonIdOf(template);
		if (id != null) ImmersiveTrader.TraderDungeonApi.ResetCooldown(player, id);
	}

	internal static string[] Sidecar(string template)
	{
		var a = Assembly.GetExecutingAssembly();
		// A template's gates are an optional .gates resource beside it; null means that template
		// has none.
		using var stream = a.GetManifestResourceStream(Resources + template + ".gates");
		if (stream == null) return null;
		var lines = new System.Collections.Generic.List<string>();
		using var reader = new StreamReader(stream);
		for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
			lines.Add(line);
		return lines.ToArray();
	}

	// The fixed settings.
	internal static readonly Fixed<int> MinRooms = new(6);
	internal static readonly Fixed<int> MaxRooms = new(10);
	internal static readonly Fixed<bool> Ceiling = new(true);
	internal static readonly Fixed<string> ChestPrefab = new("TreasureChest_forestcrypt");
	internal static readonly Fixed<string> SpawnerPrefab = new("Spawner_Skeleton");
	internal static readonly Fixed<float> SpawnerChance = new(0.5f);
	internal static readonly Fixed<float> FillSpeed = new(0.6f);
	internal static readonly Fixed<string> WaterLook = new("crypt");
	internal static readonly Fixed<string> WaterStyleName = new("Game");

	[HarmonyLib.HarmonyPatch(typeof(ObjectDB), "UpdateRegisters")]
	internal static class OldTrophyIds
	{
		private static readonly string[][] Old =
		{
			new[] { "ITD_TrophyMire", "ITD_TrophyColossus" },
			new[] { "ITD Trophy Colossus", "ITD_TrophyColossus" },
			new[] { "ITD_Trophy_Colossus", "ITD_TrophyColossus" },
			new[] { "ITD_TrophyFrostGuardian", "ITD_TrophyIsvard" },
			new[] { "ITD Trophy Isvard", "ITD_TrophyIsvard" },
			new[] { "ITD_Trophy_Isvard", "ITD_TrophyIsvard" },
			new[] { "ITD_TrophyWarrior", "ITD_TrophyDraugmar" },
			new[] { "ITD Trophy Draugmar", "ITD_TrophyDraugmar" },
			new[] { "ITD_Trophy_Draugmar", "ITD_TrophyDraugmar" },
		};
		private static readonly System.Reflection.FieldInfo byHash =
			HarmonyLib.AccessTools.Field(typeof(ObjectDB), "m_itemByHash");

		/// <summary>Old worlds may carry the trophies under their earlier
		/// names: point each earlier name's hash at the current prefab.</summary>
		private static void Postfix(ObjectDB __instance)
		{
			// If the private field is absent or has another type, no old ids are mapped.
			if (byHash?.GetValue(__instance) is not System.Collections.Generic.Dictionary<int, GameObject> map)
			{
				return;
			}
			foreach (string[] pair in Old)
			{
				// An alias is added only when the current trophy prefab is registered, so an old
				// id never points at nothing.
				if (map.TryGetValue(pair[1].GetStableHashCode(), out var prefab))
				{
					// The old name's hash now resolves to the current prefab, which lets saved
					// items under old names load.
					map[pair[0].GetStableHashCode()] = prefab;
				}
			}
		}
	}
}

/// <summary>A pulsing beam of light and a halo over a found item, with a
/// point light that pulses along.</summary>
public sealed class ItemBeacon : MonoBehaviour
{
	private static Texture2D haloTex, beamTex;

	/// <summary>Puts the beam, the halo and the light on an object.</summary>
	internal static void Add(GameObject root,
		Color color, float height, float range, float strength)
	{
		// Both textures are built once and shared by every beacon; the check is on haloTex alone
		// because both are made together.
		if (haloTex == null)
		{
			haloTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
			haloTex.wrapMode = TextureWrapMode.Clamp;
			haloTex.name = "IT dung halo";
			for (int y = 0; y < 64; y++)
			{
				for (int x = 0; x < 64; x++)
				{
					// The distance from the centre is normalised so the alpha falls from 1 at the
					// middle to 0 at the rim, squared for a soft edge.
					float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
					haloTex.SetPixel(x, y, new Color(1f, 1f, 1f,
						Mathf.Pow(Mathf.Clamp01(1f - d), 2f)));
				}
			}
			haloTex.Apply();
			// The beam: vertical, fading upward and to its edges, with a
			// short fade-in at its foot.
			beamTex = new Texture2D(16, 128, TextureFormat.RGBA32, false);
			beamTex.wrapMode = TextureWrapMode.Clamp;
			beamTex.name = "IT dung beam";
			for (int y = 0; y < 128; y++)
			{
				float along = y / 127f;
				for (int x = 0; x < 16; x++)
				{
					// side runs 0 at the centre column to 1 at either edge. Below 4% of the height
					// the alpha ramps up from 0 at the foot.
					float side = Mathf.Abs(x / 15f * 2f - 1f);
					beamTex.SetPixel(x, y, new Color(1f, 1f, 1f,
						Mathf.Pow(Mathf.Clamp01(1f - side), 1.6f)
						* Mathf.Pow(1f - along, 1.2f)
						* (along < 0.04f ? along / 0.04f : 1f)));
				}
			}
			beamTex.Apply();
		}

		// If neither shader is found, no beacon is added at all.
		Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
		if (shader == null)
		{
			return;
		}

		var beacon = root.AddComponent<ItemBeacon>();
		// A random phase keeps beacons that are close together out of step.
		beacon.Phase = Random.value * 6f;

		// Two crossed planes of light make the beam.
		for (int i = 0; i < 2; i++)
		{
			beacon.Quad(shader, beamTex, color,
				new Vector3(0f, height * 0.5f, 0f),
				new Vector3(0f, i * 90f, 0f),
				new Vector3(1.1f, height, 1f), 0.55f * strength);
		}
		// A ball around the item, seen from every side.
		for (int j = 0; j < 3; j++)
		{
			beacon.Quad(shader, haloTex, color, new Vector3(0f, 0.55f, 0f),
				new Vector3(j == 2 ? 90f : 0f, j == 1 ? 90f : 0f, 0f),
				new Vector3(2.4f, 2.4f, 1f), 0.7f * strength);
		}

		var lampObject = new GameObject("beacon light");
		lampObject.transform.SetParent(root.transform, false);
		lampObject.transform.localPosition = new Vector3(0f, 0.9f, 0f);
		var lamp = lampObject.AddComponent<Light>();
		lamp.type = LightType.Point;
		lamp.color = color;
		lamp.range = range;
		lamp.intensity = 2.2f * strength;
		lamp.shadows = LightShadows.None;
		// Base holds the peak intensity that Update scales by the pulse.
		beacon.Base = 2.2f * strength;
		// The light rides the pulse
		beacon.Lamp = lamp;
	}

	/// <summary>A plane of light - drawn with Sprites/Default, which ignores
	/// scene lights, so it shows in the dark as well - alpha-pulsed with the
	/// rest.</summary>
	private void Quad(Shader shader, Texture2D tex, Color color,
		Vector3 at, Vector3 euler, Vector3 scale, float alpha)
	{
		GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
		// The collider is removed so the glow never blocks the player or takes hits.
		DestroyImmediate(quad.GetComponent<Collider>());
		// Start finds the quads by this name, so a change here must be matched there.
		quad.name = "IT dung glow quad";
		quad.transform.SetParent(transform, false);
		quad.transform.localPosition = at;
		quad.transform.localEulerAngles = euler;
		quad.transform.localScale = scale;

		var material = new Material(shader)
		{
			mainTexture = tex,
			color = new Color(color.r, color.g, color.b, alpha),
		};
		// The material is shared here, and Start later takes per-renderer copies of it.
		quad.GetComponent<Renderer>().sharedMaterial = material;
	}

	private readonly List<Material> materials = new();
	private readonly List<Color> colors = new();
	public float Phase;
	/// <summary>The light's intensity at the top of the pulse.</summary>
	public float Base = 1f;
	public Light Lamp;

	private void Start()
	{
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
		{
			if (renderer.name != "IT dung glow quad")
			{
				continue;
			}
			// renderer.material makes an instance for each renderer; OnDestroy destroys these
			// copies.
			Material material = renderer.material;
			materials.Add(material);
			// The starting colour is kept, so the pulse scales the original alpha and does not
			// compound from frame to frame.
			colors.Add(material.color);
		}
	}

	private void OnDestroy()
	{
		foreach (Material material in materials)
		{
			if (material != null)
			{
				Destroy(material);
			}
		}
	}

	private void Update()
	{
		// The pulse swings between 0.5 and 1.0.
		float beat = 0.75f + 0.25f * Mathf.Sin(Time.time * 2f + Phase);
		for (int i = 0; i < materials.Count; i++)
		{
			if (materials[i] == null)
			{
				continue;
			}
			Color basic = colors[i];
			materials[i].color = new Color(basic.r, basic.g, basic.b, basic.a * beat);
		}
		if (Lamp != null)
		{
			Lamp.intensity = Base * beat;
		}
	}
}
