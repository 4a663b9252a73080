using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Dungeons;

/// <summary>The boss HUD's colours: a dungeon boss's health bar carries the
/// colours of his difficulty (Difficulty), and his name is drawn larger.</summary>
public sealed class BossHud : MonoBehaviour
{
	internal Character Boss;
	private GradientBar gradient;

	internal const string HostName = "HC_BossHud";

	private void Start()
	{
		var colors = Difficulty.NameColours(Boss);
		var root = transform.parent;
		// With fewer than two colours no gradient can be drawn, so the HUD is left unchanged.
		if (colors == null || colors.Length < 2 || root == null)
		{
			return;
		}

		var name = root.Find("Name");
		if (name != null)
		{
			name.localScale = Vector3.one * 1.2f;
		}

		var health = root.Find("Health/health_fast");
		var bar = health != null ? health.GetComponent<GuiBar>() : null;
		// The gradient needs the bar's fill image; without it the HUD is left unchanged.
		if (bar == null || bar.m_bar == null || bar.m_bar.GetComponent<Image>() == null)
		{
			return;
		}

		// The bar's fill carries the gradient
		gradient = bar.m_bar.GetComponent<GradientBar>();
		// An existing GradientBar is reused, so no duplicate is added.
		if (gradient == null)
		{
			gradient = bar.m_bar.gameObject.AddComponent<GradientBar>();
		}
		gradient.Colours = colors;
		gradient.Bar = bar;
	}

	private void LateUpdate()
	{
		// The bar's colour carries the difficulty pulse
		if (gradient != null)
		{
			gradient.Pulse = Difficulty.Pulse();
		}
	}
}
