using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
}
