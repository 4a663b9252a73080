using System.Text;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>What a sea event holds. Den is 4: DenPart writes the literal. Package is a contract's
    /// wish only: the server makes it as pirates carrying the cargo.</summary>
    internal enum SeaKind { Monsters = 0, Wrecks = 1, Pirates = 2, Shoal = 3, Den = 4, Package = 5 }

    /// <summary>How a pirate ship fights; the values are PirateSpawner.Ram/Side/Circle.</summary>
    internal enum SeaTactic { Ram = PirateSpawner.Ram, Board = PirateSpawner.Side, Patrol = PirateSpawner.Circle }

    /// <summary>The words of a sea console command and the console that asked (null: only logged).</summary>
    internal sealed class SeaArgs
    {
        private readonly string[] words;
        internal readonly Terminal Context;
        internal SeaArgs(string[] words, Terminal context) { this.words = words ?? new string[0]; Context = context; }
        internal int Length => words.Length;
        internal string this[int i] => words[i];
    }

    /// <summary>One piece of a stamped plan. Health -1 or 0 is full health.</summary>
    internal struct StampPiece
    {
        internal string Prefab;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
        internal float Health;
        internal bool Damaged;
        internal bool Location;
    }

    /// <summary>Lets an object (harpoon spear, rope) ride with another transform.</summary>
    internal static class SeaHeld
    {
        internal static void Hold(GameObject obj, Transform follow)
        {
            if (obj == null || follow == null) return;
            var rider = obj.GetComponent<Rider>() ?? obj.AddComponent<Rider>();
            rider.Follow = follow;
            rider.LocalPos = follow.InverseTransformPoint(obj.transform.position);
            rider.LocalRot = Quaternion.Inverse(follow.rotation) * obj.transform.rotation;
        }

        internal sealed class Rider : MonoBehaviour
        {
            internal Transform Follow;
            internal Vector3 LocalPos;
            internal Quaternion LocalRot;

            private void LateUpdate()
            {
                // The object stays where it is once what it rode with is gone.
                if (Follow == null) { Destroy(this); return; }
                transform.position = Follow.TransformPoint(LocalPos);
                transform.rotation = Follow.rotation * LocalRot;
            }
        }
    }

    /// <summary>The tarred look of a pirate ship's wreck: its wood is darkened once.</summary>
    internal sealed class PirateLook : MonoBehaviour
    {
        private static readonly Color Tar = new Color(0.45f, 0.4f, 0.36f);

        private void Start()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var mat in r.materials)
                    if (mat != null) mat.color = mat.color * Tar;
        }
    }

    /// <summary>The loot of a sea chest by tier: coins in the tier's range, its spoils and fish.</summary>
    internal static class SeaLoot
    {
        internal static string Fill(Inventory inv, int tier)
        {
            var def = SeaTiers.Of(tier);
            var text = new StringBuilder();
            Put(inv, text, "Coins", Random.Range(def.CoinMin, def.CoinMax + 1));
            foreach (string spoil in def.Spoils)
            {
                // "Item:min:max"
                string[] f = spoil.Split(':');
                if (f.Length == 3 && int.TryParse(f[1], out int min) && int.TryParse(f[2], out int max))
                    Put(inv, text, f[0], Random.Range(min, max + 1));
            }
            if (def.Fish.Length > 0 && Random.value < 0.5f)
                Put(inv, text, def.Fish[Random.Range(0, def.Fish.Length)], 1);
            return text.ToString().Trim();
        }

        /// <summary>Unknown prefabs are skipped; an item is named only when it went in.</summary>
        private static void Put(Inventory inv, StringBuilder text, string prefab, int amount)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item == null || amount <= 0) return;
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = go;
            data.m_stack = Mathf.Min(amount, data.m_shared.m_maxStackSize);
            if (inv.AddItem(data)) text.Append(prefab).Append(" x").Append(data.m_stack).Append(' ');
        }
    }

    /// <summary>Fills its container once, on the owner, with the loot of its tier.</summary>
    internal sealed class SeaLootFill : MonoBehaviour
    {
        internal int Tier;

        private void Start()
        {
            var view = GetComponent<ZNetView>();
            var box = GetComponent<Container>();
            if (view == null || !view.IsValid() || !view.IsOwner() || box == null) return;
            if (view.GetZDO().GetInt(SeaNames.Key("filled"), 0) == 1) return;
            view.GetZDO().Set(SeaNames.Key("filled"), 1);
            SeaLog.Info("island: the reward chest holds " + SeaLoot.Fill(box.GetInventory(), Tier) + ".");
        }
    }
}
