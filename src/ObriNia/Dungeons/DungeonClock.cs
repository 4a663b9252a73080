/*
 * Shows a countdown of the local player's remaining dungeon time near the top of the screen. Each
 * frame Update asks DungeonGuard for the seconds left, hides the display when there is no time, no
 * player or the player is dead, and otherwise builds the overlay canvas once, the first time a
 * font is available, then writes the time as minutes and seconds and turns it red in the last five
 * minutes.
 */
using Jotunn.Managers;
using UnityEngine;
using UI = UnityEngine.UI;

namespace ObriNia.Dungeons
{
    // The time left in the dungeon, shown at the top of the screen.
    public sealed class DungeonClock : MonoBehaviour
    {
        private UI.Text text;
        private GameObject canvas;
        private static readonly Color Normal = new Color(1f, 0.93f, 0.78f, 1f);
        private static readonly Color Red = new Color(1f, 0.22f, 0.18f, 1f);

        void Update()
        {
            Player player = Player.m_localPlayer;
            // A negative value, from the guard or from a missing player or network, means there is
            // no timer to show.
            double left = player != null && ZNet.instance != null ? DungeonGuard.SecondsLeft(player) : -1;
            if (!(left >= 0 && !player.IsDead()))
            {
                if (canvas != null && canvas.activeSelf) canvas.SetActive(false);
                return;
            }
            // Build fails while the font is not loaded yet, so it is tried again on the next
            // frame.
            if (canvas == null && !Build()) return;
            if (!canvas.activeSelf) canvas.SetActive(true);

            // Rounded up, so 0.2 s left shows 00:01 and 125.3 s shows 02:06; "00" pads to two
            // digits but allows more.
            int seconds = (int)System.Math.Ceiling(left);
            text.text = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
            // Red at 300 seconds, that is five minutes, or less.
            text.color = seconds <= 300 ? Red : Normal;
        }

        private bool Build()
        {
            var font = GUIManager.Instance != null ? GUIManager.Instance.AveriaSerifBold : null;
            if (font == null) return false;

            float offset = -96f;
            canvas = new GameObject("IT dung clock", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            var c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 5;
            var scaler = canvas.AddComponent<UI.CanvasScaler>();
            scaler.uiScaleMode = UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales by screen height only, so at the 1080 reference the text sits 96 units below
            // the top edge.
            scaler.matchWidthOrHeight = 1f;

            var holder = new GameObject("Time", typeof(RectTransform));
            holder.transform.SetParent(canvas.transform, false);
            var rect = (RectTransform)holder.transform;
            // Anchored and pivoted at the top centre so the offset is measured down from the top
            // of the screen.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, offset);
            rect.sizeDelta = new Vector2(240f, 48f);

            text = holder.AddComponent<UI.Text>();
            text.font = font;
            text.fontSize = 34;
            text.alignment = TextAnchor.MiddleCenter;
            text.raycastTarget = false;
            text.color = Normal;
            var outline = holder.AddComponent<UI.Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            return true;
        }
    }
}
