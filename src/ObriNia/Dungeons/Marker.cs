using UnityEngine;

namespace ObriNia.Dungeons;

// The designer's placement props, drawn as solid coloured boxes so they show
// in the world.  A marker answers the hover with its kind.
public sealed class Marker : MonoBehaviour, Hoverable
{
	/// <summary>
	/// PrefabName("lever") gives "testdung_mark_lever".
	/// </summary>
	internal const string Prefix = "testdung_mark_";

	/// <summary>The prefab a marker kind is placed as: the name its template lines carry.</summary>
	internal static string PrefabName(string kind) => Prefix + kind;

	/// <summary>The marker kinds.</summary>
	internal static readonly string[] Kinds =
	{
		"water", "fall", "plate", "lever", "door", "chest", "spawner",
		"light", "entry", "mover", "torch", "boulder", "boulder_stop",
		"trip", "spikes", "catapult", "target", "pile", "ballista", "rope",
		"ram", "wall", "item", "switch", "lock", "axe", "mobs", "lift",
		"exit", "plever", "env", "fire", "waterface", "runes", "tp",
		"tpspot", "ironwall", "abyss", "lava", "trapplate", "trap", "kill",
		"barrier", "grate", "rain", "number", "halo", "vent", "gate",
		"stalactite", "slide", "runeboard", "circuit", "tablet",
	};

	/// <summary>
	/// Kind is read only during this call, so it must be set before Start runs; changing it later
	/// alters the hover text but not the boxes.
	/// </summary>
	private void Start()
	{
		try
		{
			Draw();
		}
		catch (System.Exception ex)
		{
			// A failure while drawing is logged and not rethrown, so boxes made before it stay and
			// the marker still answers hovers.
			Host.Log.LogError("IT dung marker: " + ex);
		}
	}

	private void Part(string name, Vector3 at, Vector3 size, Color color)
	{
		var box = Scenery.Box(name, transform, at, size,
			"piece_nonsolid", solid: true);
		var renderer = box.GetComponent<MeshRenderer>();
		// Without a renderer or a material the box keeps its prefab look; otherwise a copy is
		// assigned, so recolouring leaves the shared material untouched.
		if (renderer != null && renderer.sharedMaterial != null)
		{
			// Own the material, so the colour is this marker's own to set
			var material = new Material(renderer.sharedMaterial);
			// Material.color writes _Color, so a shader without that property keeps its own
			// colour, though the copy is still assigned.
			if (material.HasProperty("_Color"))
			{
				material.color = color;
			}
			renderer.sharedMaterial = material;
		}
	}

	/// <summary>
	/// Points along local +Z: a one-metre shaft centred at z = 0.5 runs from 0 to 1, and a 0.3 m
	/// crossbar at z = 1.05 caps it, so the marker's facing shows.
	/// </summary>
	private void Arrow(Color color, float y)
	{
		Part("Arrow", new Vector3(0f, y, 0.5f), new Vector3(0.08f, 0.08f, 1f), color);
		Part("Head", new Vector3(0f, y, 1.05f), new Vector3(0.3f, 0.08f, 0.1f), color);
	}

	private void Draw()
	{
		string kind = Kind;
		int i;
		Color edge;
		float[] heights;
		switch (kind)
		{
			// A wireframe unit cube: the first loop draws four edges at y = 0 and at y = 1, and
			// the second adds upright posts at the corners x = ±0.5, z = ±0.5, centred at y = 0.5;
			// the transform's scale stretches it to the block's size.
			case "water":
				edge = new Color(0.2f, 0.5f, 1f);
				heights = new[] { 0f, 1f };
				for (i = 0; i < heights.Length; i++)
				{
					float height = heights[i];
					Part("Edge", new Vector3(0f, height, -0.5f), new Vector3(1f, 0.03f, 0.03f), edge);
					Part("Edge", new Vector3(0f, height, 0.5f), new Vector3(1f, 0.03f, 0.03f), edge);
					Part("Edge", new Vector3(-0.5f, height, 0f), new Vector3(0.03f, 0.03f, 1f), edge);
					Part("Edge", new Vector3(0.5f, height, 0f), new Vector3(0.03f, 0.03f, 1f), edge);
				}
				heights = new[] { -0.5f, 0.5f };
				for (i = 0; i < heights.Length; i++)
				{
					float height = heights[i];
					float[] bottoms = { -0.5f, 0.5f };
					foreach (float bottom in bottoms)
					{
						Part("Edge", new Vector3(height, 0.5f, bottom), new Vector3(0.03f, 1f, 0.03f), edge);
					}
				}
				break;
			// A frame 4 m wide and 2 m high, with posts at x = ±2 and a lintel on top, plus the
			// facing arrow near the floor.
			case "door":
				var open = new Color(0.2f, 0.9f, 0.3f);
				Part("Left", new Vector3(-2f, 1f, 0f), new Vector3(0.1f, 2f, 0.1f), open);
				Part("Right", new Vector3(2f, 1f, 0f), new Vector3(0.1f, 2f, 0.1f), open);
				Part("Top", new Vector3(0f, 2f, 0f), new Vector3(4f, 0.1f, 0.1f), open);
				Arrow(open, 0.1f);
				break;
			case "fall":
				var fall = new Color(1f, 0.55f, 0.1f);
				Part("Mark", Vector3.zero, new Vector3(0.4f, 0.15f, 0.3f), fall);
				Arrow(fall, 0f);
				break;
			case "plate":
				Part("Mark", new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f), new Color(1f, 0.9f, 0.2f));
				break;
			case "lever":
				var lever = new Color(0.9f, 0.2f, 0.2f);
				Part("Mark", Vector3.zero, new Vector3(0.3f, 0.6f, 0.15f), lever);
				Arrow(lever, 0f);
				break;
			case "chest":
				var chest = new Color(0.9f, 0.7f, 0.2f);
				Part("Mark", new Vector3(0f, 0.25f, 0f), new Vector3(0.8f, 0.5f, 0.5f), chest);
				Arrow(chest, 0.1f);
				break;
			case "spawner":
				Part("Mark", new Vector3(0f, 0.25f, 0f), new Vector3(0.5f, 0.5f, 0.5f), new Color(0.6f, 0.2f, 0.9f));
				break;
			case "light":
				Part("Mark", Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), new Color(1f, 0.85f, 0.5f));
				break;
			case "entry":
				var entry = new Color(0.9f, 0.9f, 0.9f);
				Part("Mark", new Vector3(0f, 0.9f, 0f), new Vector3(0.5f, 1.8f, 0.5f), entry);
				Arrow(entry, 0.1f);
				break;
			// Every other kind, such as torch or rope, and the empty default Kind land here.
			default:
				var other = new Color(1f, 0.5f, 0.1f);
				Part("Mark", new Vector3(0f, 0.25f, 0f), new Vector3(0.5f, 0.5f, 0.5f), other);
				Arrow(other, 0.25f);
				break;
		}
	}
	/// <summary>The hover line - a water block's with its size.</summary>
	public string GetHoverText()
	{
		// Scale (4, 1.5, 2) reads " (4 x 2 m, 1.5 m deep)": width is x, length is z, depth is y,
		// each shown with at most one decimal.
		string size = Kind == "water"
			? $" ({transform.localScale.x:0.#} x {transform.localScale.z:0.#} m, {transform.localScale.y:0.#} m deep)"
			: "";
		return $"IT dung marker: {Kind}{size}";
	}

	public string GetHoverName() => "IT dung " + Kind;

	public float GetHoverOffset() => 0f;

	public string Kind = "";
}
