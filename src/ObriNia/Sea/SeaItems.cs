/*
 * Makes renamed copies of existing game items and tracks them in Prefabs so they can be added to
 * ObjectDB and later taken out again. Weapon clones the source prefab under the storage object,
 * gives the copy its own item data, shared data and attacks, applies the caller's edit, then
 * registers the copy by stable name hash and in the scene's prefab list. AddToDatabase adds only
 * copies not yet present and refreshes the registers only if something was added. Release takes
 * them back out and empties the list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea {
internal static class SeaItems {
	internal static readonly List<GameObject> Prefabs = new List<GameObject>();

	/// <summary>
	/// Copy a game item under a new name, give the copy its own shared data and attacks,
	/// and let the caller edit that shared data.
	/// </summary>
	internal static GameObject Weapon(ZNetScene scene, GameObject storage, Dictionary<int, GameObject> named, string source, string name, Action<ItemDrop.ItemData.SharedData> edit) {
		GameObject weapon = scene.GetPrefab(Host.ItemId(source));
		if (weapon == null || weapon.GetComponent<ItemDrop>() == null) {
			SeaLog.Warn("the item " + source + " is not in the game; " + name + " is not made.");
			return null;
		}
		GameObject copy = UnityEngine.Object.Instantiate(weapon, storage.transform, false);
		copy.name = name;
		ItemDrop drop = copy.GetComponent<ItemDrop>();
		ItemDrop model = weapon.GetComponent<ItemDrop>();
		drop.m_itemData = model.m_itemData.Clone();
		// MemberwiseClone is a shallow copy, so the attacks are cloned next so that edits to them
		// leave the source item unchanged.
		ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData) Memberwise.Invoke(model.m_itemData.m_shared, null);
		shared.m_attack = shared.m_attack.Clone();
		shared.m_secondaryAttack = shared.m_secondaryAttack == null ? null : shared.m_secondaryAttack.Clone();
		edit(shared);
		// Until this line, the cloned item data still points at the source item's shared data.
		drop.m_itemData.m_shared = shared;
		drop.m_itemData.m_dropPrefab = copy;
		// A second item with the same name replaces the earlier entry.
		named[name.GetStableHashCode()] = copy;
		if (!scene.m_prefabs.Contains(copy)) scene.m_prefabs.Add(copy);
		Prefabs.Add(copy);
		return copy;
	}

	/// <summary>Adds the copies to ObjectDB.m_items and refreshes its registers when anything was added.</summary>
	internal static void AddToDatabase(ObjectDB db) {
		if (db == null || db.m_items == null) return;
		bool added = false;
		foreach (GameObject item in Prefabs) {
			if (item == null || db.m_items.Contains(item)) continue;
			db.m_items.Add(item);
			added = true;
		}
		if (!added) return;
		try {
			// UpdateRegisters is called through reflection, and a failure is only logged.
			AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
		} catch (Exception ex) {
			SeaLog.Error("ObjectDB.UpdateRegisters failed: " + ex.Message);
		}
	}

	internal static void Release() {
		ObjectDB db = ObjectDB.instance;
		// The list is emptied even when no ObjectDB exists to remove the items from.
		if (db != null && db.m_items != null) foreach (GameObject item in Prefabs) db.m_items.Remove(item);
		Prefabs.Clear();
	}

	static readonly System.Reflection.MethodInfo Memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");
}
}
