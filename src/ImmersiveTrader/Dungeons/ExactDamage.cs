/*
 * Applies a fixed amount of damage to a player through health alone, skipping dead or teleporting
 * players, then plays hit feedback and a shake.
 */
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // Lowers health by exactly the stated amount, never below 1, and shows the usual hit feedback.
    internal static class ExactDamage
    {
        internal static void Hit(Player player, float hp, Vector3 point)
        {
            if(player == null || player.IsDead() || player.IsTeleporting()) return;
            // Clamps at 1 so the hit never kills: 25 health taking 30 leaves 1.
            player.SetHealth(Mathf.Max(1f, player.GetHealth() - hp));
            try
            {
                // A failure here is only logged; the health change has already happened and the
                // club-hit effect and shake below still play.
                if(player.m_hitEffects != null) player.m_hitEffects.Create(point, Quaternion.identity, player.transform, 1f, -1, default(ZDOID));
                if(DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Normal, player.GetHeadPoint() + Vector3.up * 0.4f, hp, true);
            }
            catch(System.Exception e)
            {
                Host.Log.LogWarning("IT dung exact damage: " + e.Message);
            }

            Fx.Play("vfx_clubhit", point, Quaternion.identity, 2f, 1f);
            Fx.Shake(point, 15f, 0.12f);
        }
    }
}
