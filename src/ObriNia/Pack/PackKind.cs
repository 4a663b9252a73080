/*
 * Describes each companion kind in a fixed table and maps an inventory item back to its kind. An
 * item's prefab name is the prefix plus the kind's key: Item builds that name, and Of strips the
 * prefix and looks the key up with Find. A null from Of is how the other code tells a companion
 * item from any other item. The constants hold tuning values shared by all kinds.
 */
using System;
using UnityEngine;

using Host = ObriNia.Dungeons.Host;

namespace ObriNia.Pack
{
    // One kind of pack companion and its item.
    internal sealed class PackKind
    {
        internal readonly string Key;       // the name after the prefix inside the item's prefab name
        internal readonly string Prefab;    // the companion prefab's own name
        internal readonly string Donor;     // the game's creature whose trophy and look are used
        internal readonly float Health;     // full health
        internal readonly float Capacity;   // carrying capacity
        /// <summary>
        /// Columns and rows of the slot grid; their product is the slot count in the item
        /// description.
        /// </summary>
        internal readonly int Width;
        internal readonly int Height;
        internal readonly bool Saddle;      // the saddled kind
        internal readonly bool Cart;

        /// <summary>
        /// Item prefab names start with this text, and Of matches it case-sensitively.
        /// </summary>
        private const string ItemPrefix = "TD_JukiItem_";
        internal const float LifeDays = 7;      // a companion's life, in days
        internal const float FoodDays = 0.5f;
        internal const float FleeSeconds = 10;
        internal const float FleeRange = 40;
        internal const float ComeBack = 4;
        internal const float HideSeconds = 2;
        internal const double Cooldown = 20;
        internal const float BagReach = 2;          // metres
        internal const float FleeBelow = 0.8f;
        internal const float LeashRange = 50;
        internal const float HurtSeconds = 45;

        private PackKind(string key, string prefab, string donor, float health, int width, int height,
            float capacity, bool saddle, bool cart)
        {
            Key = key;
            Prefab = prefab;
            Donor = donor;
            Health = health;
            Width = width;
            Height = height;
            Capacity = capacity;
            Saddle = saddle;
            Cart = cart;
        }

        /// <summary>
        /// For the key lox_siodlo this is TD_JukiItem_lox_siodlo.
        /// </summary>
        internal string Item => ItemPrefix + Key;
        internal const string CartPrefab = "TD_Juki_Cart";
        internal float Stride => Donor == "Lox" ? 3.2f : Donor == "Asksvin" ? 2.4f : 1.2f;
        /// <summary>
        /// The donor's name in lower case, for example lox.
        /// </summary>
        internal string Head => Donor.ToLowerInvariant();
        // The creature's localised name, marked when saddled.
        internal string Title => "$enemy_" + Donor.ToLowerInvariant() + (Saddle ? " ($td_juki_saddled)" : "");
        internal float Reach => Donor == "Lox" ? 4 : 2;
        internal float FollowStop => Donor == "Lox" ? 4 : 0;

        /// <summary>
        /// A linear search by exact key that returns null for an unknown key.
        /// </summary>
        internal static PackKind Find(string key)
        {
            foreach (PackKind kind in All)
                if (kind.Key == key)
                    return kind;
            return null;
        }

        /// <summary>
        /// Returns null for a null item, an item without a drop prefab, a name without the prefix,
        /// or an unknown key.
        /// </summary>
        internal static PackKind Of(ItemDrop.ItemData item)
        {
            GameObject prefab = item != null ? item.m_dropPrefab : null;
            if (prefab == null || !prefab.name.StartsWith(ItemPrefix, StringComparison.Ordinal))
                return null;
            return Find(prefab.name.Substring(ItemPrefix.Length));
        }

        // Key, prefab, donor, health, grid width and height, capacity, saddled, cart.
        internal static readonly PackKind[] All = new[]
        {
            new PackKind("boar", "TD_Juki_Boar", "Boar", 50, 2, 2, 200, false, false),
            new PackKind("wolf", "TD_Juki_Wolf", "Wolf", 250, 3, 2, 300, false, true),
            new PackKind("lox", "TD_Juki_Lox", "Lox", 1500, 6, 4, 800, false, false),
            new PackKind("lox_siodlo", "TD_Juki_LoxSiodlo", "Lox", 1500, 6, 4, 550, true, false),
            new PackKind("asksvin", "TD_Juki_Asksvin", "Asksvin", 1200, 6, 3, 700, false, false),
            new PackKind("asksvin_siodlo", "TD_Juki_AsksvinSiodlo", "Asksvin", 1200, 6, 3, 550, true, false)
        };
    }
}
