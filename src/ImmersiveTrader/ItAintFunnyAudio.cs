using ObriNia.ItIsle;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>On a player: when the keeper of the den he stands on answers its chest, the
    /// keeper's laugh is heard at him (the game's laugh sound, where the game has it).</summary>
    internal sealed class ItAintFunnyAudio : MonoBehaviour
    {
        private const string Laugh = "sfx_haldor_laugh";
        private int heard;
        private float next;

        private void Update()
        {
            if (Time.time < next || Player.m_localPlayer == null || Player.m_localPlayer.gameObject != gameObject) return;
            next = Time.time + 0.5f;
            int stage = 0;
            foreach (LevCastle castle in LevCastle.All)
                if (castle != null && castle.OnLand(transform.position)) { stage = castle.KeeperStage(); break; }
            // Heard once, as the keeper comes; his death or leaving the island resets it.
            if (stage == 1 && heard != 1)
            {
                GameObject sound = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Laugh) : null;
                if (sound != null) Instantiate(sound, transform.position, Quaternion.identity);
            }
            heard = stage;
        }
    }
}
