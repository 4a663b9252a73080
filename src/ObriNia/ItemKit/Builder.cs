using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ObriNia.ItemKit
{
	// Makes one item of a file: a copy of its base item with the file's text, icon, stats, set, models and texture.
	internal static class Builder
	{
		internal static bool Build(ItemDef def, ItemFile file)
		{
			try
			{
				var source = string.IsNullOrEmpty(def.Base) ? null : PrefabManager.Instance.GetPrefab(def.Base);
				if (source == null || source.GetComponent<ItemDrop>() == null) { Kit.Warn(def.Id + ": the base item '" + def.Base + "' does not exist"); return false; }
				if (PrefabManager.Instance.GetPrefab(def.Id) != null) { Kit.Warn(def.Id + " already exists"); return false; }
				var prefab = PrefabManager.Instance.CreateClonedPrefab(def.Id, source);
				var drop = prefab.GetComponent<ItemDrop>();
				// The item data and its shared data are copied, so the base item keeps its own.
				drop.m_itemData = drop.m_itemData.Clone();
				var shared = drop.m_itemData.m_shared = Stats.Copy(drop.m_itemData.m_shared);
				drop.m_itemData.m_dropPrefab = prefab;
				if (!string.IsNullOrEmpty(def.Name)) shared.m_name = Kit.Translate(def.Name);
				if (!string.IsNullOrEmpty(def.Description)) shared.m_description = Kit.Translate(def.Description);
				var icon = Textures.Icon(def.Icon);
				if (icon != null) shared.m_icons = new[] { icon };
				// A file's set replaces the base item's; NoSet in the stats then clears it again.
				shared.m_setName = ""; shared.m_setSize = 0; shared.m_setStatusEffect = null;
				if (!string.IsNullOrEmpty(def.Set)) Kit.JoinSet(shared, def.Set, file);
				Stats.Apply(shared, def.Stats);
				var texture = Textures.Get(def.Texture, false, def.Filter);
				Worn(prefab, def, texture);
				Ground(prefab, def, texture);
				if (Kit.Extras.TryGetValue(def.Id, out var extra)) extra(prefab, def);
				ItemManager.Instance.AddItem(new CustomItem(prefab, false));
				return true;
			}
			catch (Exception e) { Kit.Warn(def.Id + " failed: " + e.Message); return false; }
		}

		// The worn model replaces the base's "attach_skin"; a female model goes beside it for GenderSwitch.
		private static void Worn(GameObject prefab, ItemDef def, Texture2D texture)
		{
			if (string.IsNullOrEmpty(def.Model)) return;
			if (!Skinned.Body()) throw new InvalidOperationException("the player's body is not there yet");
			var old = prefab.transform.Find("attach_skin");
			var material = old != null ? old.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null) : null;
			if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
			var holder = new GameObject("attach_skin");
			holder.transform.SetParent(prefab.transform, false);
			Skin(holder, GenderSwitch.Male, def.Model, def.Id, material, texture);
			if (!string.IsNullOrEmpty(def.ModelFemale)) Skin(holder, GenderSwitch.Female, def.ModelFemale, def.Id + " female", material, texture);
		}

		private static void Skin(GameObject holder, string name, string file, string meshName, Material material, Texture2D texture)
		{
			var data = Skinned.Read(file) ?? throw new InvalidOperationException("the model " + file + " is not in the mod");
			var child = new GameObject(name);
			child.transform.SetParent(holder.transform, false);
			var smr = child.AddComponent<SkinnedMeshRenderer>();
			smr.sharedMesh = Skinned.MakeMesh(data, true, meshName);
			smr.sharedMaterial = Textured(material, texture);
			smr.updateWhenOffscreen = true;
		}

		// The dropped item shows the Ground mesh on its first mesh filter.
		private static void Ground(GameObject prefab, ItemDef def, Texture2D texture)
		{
			var mesh = string.IsNullOrEmpty(def.Ground) ? null : Rigid.Read(def.Ground);
			var filter = prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault();
			if (mesh != null && filter != null) filter.sharedMesh = mesh;
			if (texture == null || filter == null) return;
			var renderer = filter.GetComponent<MeshRenderer>();
			if (renderer != null) renderer.sharedMaterial = Textured(renderer.sharedMaterial, texture);
		}

		private static Material Textured(Material source, Texture2D texture)
		{
			if (texture == null) return source;
			var material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
			material.mainTexture = texture;
			return material;
		}
	}

	// An item with a female model shows the child matching the wearer's body (model 0 male, 1 female).
	[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
	internal static class GenderSwitch
	{
		internal const string Male = "male", Female = "female";

		private static void Postfix(VisEquipment __instance, System.Collections.Generic.List<GameObject> __result)
		{
			if (__result == null) return;
			var female = __instance.GetModelIndex() != 0;
			foreach (var worn in __result)
			{
				if (worn == null) continue;
				var m = worn.name.StartsWith(Male) ? worn : null;
				var f = worn.name.StartsWith(Female) ? worn : null;
				// Both variants present: one is shown.
				if (m != null && __result.Any(o => o != null && o.name.StartsWith(Female))) m.SetActive(!female);
				if (f != null) f.SetActive(female);
			}
		}
	}
}
