/*
 * Loads textures and sprites from PNG resources embedded in this assembly. It also patches two
 * SEMan hooks so that enhancement statuses held by the local player raise carry weight and cut
 * attack stamina. Each patch adds or removes 10 percent of the base value it receives, not of the
 * already modified value.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader;

// Creation helpers for textures and sprites loaded from embedded PNG resources.
internal static class EmbeddedAssets
{
    internal static Texture2D LoadTexture(string resource, bool mipmaps = true, FilterMode filter = FilterMode.Trilinear,
        TextureWrapMode? wrap = null, string name = null, string missing = null, bool missingIsError = false)
    {
        using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        // A missing resource returns null; the message is logged only when one is given, as an
        // error or a warning depending on missingIsError.
        if (input == null)
        {
            if (missing != null)
            {
                if (missingIsError)
                    Plugin.Log.LogError(missing);
                else
                    Plugin.Log.LogWarning(missing);
            }

            return null;
        }

        using MemoryStream png = new MemoryStream();
        input.CopyTo(png);
        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's own size; a failed
        // decode returns null.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
        if (!ImageConversion.LoadImage(texture, png.ToArray())) return null;
        texture.filterMode = filter;
        if (wrap.HasValue) texture.wrapMode = wrap.Value;
        if (name != null) texture.name = name;
        return texture;
    }

    internal static Sprite LoadSprite(string resource, string spriteName, TextureWrapMode? wrap = null,
        string missing = null, bool missingIsError = false, bool mipmaps = true, FilterMode filter = FilterMode.Trilinear)
    {
        Texture2D texture = LoadTexture(resource, mipmaps, filter, wrap, null, missing, missingIsError);
        if (texture == null) return null;

        // The sprite covers the whole texture with its pivot at the center; the texture itself
        // gets no name here.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.name = spriteName;

        return sprite;
    }
}

// Enhancement-status carry effect, applied on the SEMan carry limit hook.
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyMaxCarryWeight))]
internal static class EnhancementCarryPatch
{
    private static void Postfix(SEMan __instance, float baseLimit, ref float limit)
    {
        // Applies only to the local player's own SEMan; with burden, a base limit of 300 gains 30.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetSEMan() == __instance
            && EnhancementStatusRegistry.Has(Player.m_localPlayer, "burden"))
            limit += baseLimit * 0.1f;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttackStaminaUsage))]
internal static class EnhancementAttackStaminaPatch
{
    private static void Postfix(SEMan __instance, float baseStaminaUse, ref float staminaUse)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetSEMan() != __instance) return;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null) return;
        Skills.SkillType skill = weapon.m_shared.m_skillType;
        // Each status removes 10 percent of the base use, so a base of 20 drops by 2. Bows is not
        // in the melee list, so at most one of the two applies to a given weapon, and having no
        // weapon means no change.
        if (EnhancementStatusRegistry.Has(player, "hunter") && skill == Skills.SkillType.Bows)
            staminaUse -= baseStaminaUse * 0.1f;
        if (EnhancementStatusRegistry.Has(player, "endurance") && IsMelee(skill))
            staminaUse -= baseStaminaUse * 0.1f;
        return;
    }

    /// <summary>
    /// Seven skill types count as melee; every other type, Bows included, gets no endurance
    /// reduction.
    /// </summary>
    private static bool IsMelee(Skills.SkillType skill)
    {
        switch (skill)
        {
            case Skills.SkillType.Swords:
            case Skills.SkillType.Axes:
            case Skills.SkillType.Spears:
            case Skills.SkillType.Polearms:
            case Skills.SkillType.Clubs:
            case Skills.SkillType.Unarmed:
            case Skills.SkillType.Knives:
                return true;
            default:
                return false;
        }
    }
}
