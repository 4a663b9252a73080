/*
 * Holds one sea tier's settings: its key, biome, gear, fish and coin range; Hp, Dmg, Coin, Speed,
 * Ram and Storm values that default to 1; one Serpent wave entry; at most two ships; and no
 * spoils.
 */
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    internal sealed class TierDef
    {
        internal int Tier;
        internal string Key;
        internal string Biome;
        internal string Gear;
        internal string[] Fish;
        internal int CoinMin, CoinMax;
        internal bool HasKit;
        internal float Hp = 1f, Dmg = 1f, Coin = 1f;
        internal string[] Wave = { "Serpent" };
        internal int ShipsMax = 2;
        internal string[] Spoils = new string[0];
        internal string Hull = "like";
        internal float Speed = 1f;
        internal float Ram = 1f;
        internal float Storm = 1f;
    }
}
