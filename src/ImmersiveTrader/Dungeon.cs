using System;
using System.IO.Compression;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmersiveTrader
{
}
