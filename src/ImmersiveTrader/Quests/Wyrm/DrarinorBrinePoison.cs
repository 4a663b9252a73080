/*
 * Poison status effect that, after the standard setup, adds 50 to its damage.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm;

internal sealed class DrarinorBrinePoison : SE_Poison
{
    public override void Setup(Character character)
    {
        base.Setup(character);
        AddDamage(50f);
    }
}
