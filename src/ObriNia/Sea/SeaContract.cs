/*
 * Carries a sea contract request between peers as a ZPackage and spawns the floating cargo a
 * contract leaves behind. Write and Read must keep the same field order, since the package has no
 * field tags. Cargo spawning relies on SeaHost hooks to choose the item, prepare it and stamp it.
 * Without a cargo hook or the named prefab, it only warns.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
	// A contract request, sent between peers as a package.
	internal sealed class SeaContractWish
	{
		internal string Key = "";
		internal long Owner;
		internal Vector3 Target, From;
		internal SeaKind Kind;
		internal bool Storm, Discharges, Fog, Drowned, Fader, Barrel;
		internal int Tier = 1;
		internal int[] Ships = new int[0];
		internal int Island;

		internal ZPackage Write()
		{
			var p = new ZPackage();
			p.Write(Key); p.Write(Owner); p.Write(Target); p.Write(From); p.Write((int)Kind);
			p.Write(Storm); p.Write(Discharges); p.Write(Fog); p.Write(Drowned); p.Write(Fader); p.Write(Barrel); p.Write(Tier);
			// The ship list is written with its count first, so Read knows how many integers
			// follow before Island.
			p.Write(Ships.Length); foreach (var z in Ships) p.Write(z);
			p.Write(Island);
			return p;
		}

		internal static SeaContractWish Read(ZPackage p)
		{
			var w = new SeaContractWish { Key = p.ReadString(), Owner = p.ReadLong(), Target = p.ReadVector3(), From = p.ReadVector3(), Kind = (SeaKind)p.ReadInt() };
			w.Storm = p.ReadBool(); w.Discharges = p.ReadBool(); w.Fog = p.ReadBool(); w.Drowned = p.ReadBool(); w.Fader = p.ReadBool(); w.Barrel = p.ReadBool(); w.Tier = p.ReadInt();
			// The count read is held between 0 and 2, so at most two ship entries are taken.
			var n = Mathf.Clamp(p.ReadInt(), 0, 2);
			w.Ships = new int[n];
			for (var i = 0; i < n; i++) w.Ships[i] = p.ReadInt();
			w.Island = p.ReadInt();
			return w;
		}
	}

	// The floating cargo a contract drops.
	internal static class SeaContractCargo
	{
		internal static void Drop(Vector3 at, string key, long owner, bool barrel)
		{
			var item = SeaHost.ContractCargo != null ? SeaHost.ContractCargo(barrel) : null;
			var prefab = item != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item) : null;
			if (prefab == null) { SeaLog.Warn("contract: no cargo item for " + key + "."); return; }
			// The cargo is placed 0.8 above the water level at the given x and z, facing a random
			// direction around the vertical axis.
			var o = UnityEngine.Object.Instantiate(prefab, new Vector3(at.x, SeaWater.Level + 0.8f, at.z), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
			var v = o.GetComponent<ZNetView>();
			// Without a valid network view there is no ZDO to mark, so the object is left unmarked
			// and unlogged.
			if (v == null || !v.IsValid()) return;
			Mark(v.GetZDO(), key, owner);
			var drop = o.GetComponent<ItemDrop>();
			if (drop != null && SeaHost.CargoItem != null) SeaHost.CargoItem(drop);
			SeaLog.Info("contract: the cargo of " + key + " floats up at " + at.ToString("0") + ".");
		}

		internal static void Mark(ZDO zdo, string key, long owner)
		{
			// Writes the contract key and owner into the object's network data, and then lets the
			// host add its own stamp if it has one.
			zdo.Set(SeaKeys.Contract, key); zdo.Set(SeaKeys.ContractOwner, owner);
			if (SeaHost.StampCargo != null) SeaHost.StampCargo(zdo, owner);
		}
	}
}
