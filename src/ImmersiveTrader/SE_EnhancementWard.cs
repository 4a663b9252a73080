#define JSON_NET
#define TRADER_MOD
#define HAVE_LOCALIZATION
#define HAVE_SAVELOAD

using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
#if HAVE_LOCALIZATION
using Jotunn.Managers;
#endif
using Jotunn.Utils;
using System;
using System.Security.Cryptography.X509Certificates;

using UnityEngine;
using UnityEngine.Networking;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine.UI;

using static Player;
using static Terminal;
using JetBrains.Annotations;
using Object = UnityEngine.Object;
using TMPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ImmersiveTrader;

internal sealed class SE_EnhancementWard : StatusEffect
{
    internal WardScrolls.Kind WardKind;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        base.OnDamaged(hit, attacker);
        float factor = 0.9f;
        switch (WardKind)
        {
            case WardScrolls.Kind.Slash:
                hit.m_damage.m_slash *= factor;
                return;
            case WardScrolls.Kind.Pierce:
                hit.m_damage.m_pierce *= factor;
                return;
            case WardScrolls.Kind.Blunt:
                hit.m_damage.m_blunt *= factor;
                return;
            case WardScrolls.Kind.Fire:
                hit.m_damage.m_fire *= factor;
                return;
            case WardScrolls.Kind.Frost:
                hit.m_damage.m_frost *= factor;
                return;
            case WardScrolls.Kind.Lightning:
                hit.m_damage.m_lightning *= factor;
                return;
            case WardScrolls.Kind.Poison:
                hit.m_damage.m_poison *= factor;
                return;
            case WardScrolls.Kind.Spirit:
                hit.m_damage.m_spirit *= factor;
                return;
            case WardScrolls.Kind.Fall:
                if (hit.m_hitType == HitData.HitType.Fall)
                {
                    hit.m_damage.m_damage *= factor;
                }
                return;
            default:
                return;
        }
    }
}
