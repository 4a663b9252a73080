/*
 * Shows a trader's line as floating text above him through the game's chat, either at once or
 * after a delay. An empty line or a missing chat shows nothing.
 */
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>The trader's spoken lines, shown over his head.</summary>
    public sealed class TraderBanter : MonoBehaviour
    {
        public void Say(string line)
        {
            if (Chat.instance != null && !string.IsNullOrEmpty(line))
                Chat.instance.SetNpcText(gameObject, new Vector3(0f, 2.4f, 0f), 20f, 5f, "", line, false);
        }

        /// <summary>
        /// The wait runs as a coroutine on this object, so the line is lost if the object is
        /// deactivated or destroyed before the wait ends.
        /// </summary>
        public void SayLater(string line, float seconds) => StartCoroutine(Later(line, seconds));

        private System.Collections.IEnumerator Later(string line, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Say(line);
        }
    }
}
