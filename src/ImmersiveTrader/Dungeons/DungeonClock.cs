/*
 * Two HUD behaviours. DungeonClock polls DungeonGuard.SecondsLeft every frame, builds its overlay
 * canvas the first time it is needed and the font is available, then shows or hides it and writes
 * mm:ss. ColossusHud finds its "Name" graphic once and overwrites its colour with green after each
 * frame's updates.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Dungeons
{
    // Countdown shown top centre of the HUD while a dungeon time limit is running for the
    // living local player; it turns red in the last five minutes.
    public sealed class DungeonClock : MonoBehaviour
    {
        private static readonly Color Normal = new Color(1f, 0.93f, 0.78f, 1f);
        private static readonly Color Red = new Color(1f, 0.22f, 0.18f, 1f);

        private Text text;
        private GameObject canvas;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Below zero means no time limit. -1 is also used when there is no player or no
            // network. If left ≥ 0, player is non-null, so the IsDead call is safe from null.
            double left = player != null && ZNet.instance != null ? DungeonGuard.SecondsLeft(player) : -1d;
            bool show = left >= 0d && !player.IsDead();

            if (!show)
            {
                if (canvas != null && canvas.activeSelf) canvas.SetActive(false);
                return;
            }
            // Build fails until the font is loaded, so it is tried again each frame.
            if (canvas == null && !Build()) return;
            if (!canvas.activeSelf) canvas.SetActive(true);

            // Rounded up, so 0.2 s shows 00:01 and 125.3 s shows 02:06. Minutes aren't capped, so
            // 6000 s shows 100:00.
            int whole = (int)System.Math.Ceiling(left);
            text.text = (whole / 60).ToString("00") + ":" + (whole % 60).ToString("00");
            // Red from 05:00 down.
            text.color = whole <= 300 ? Red : Normal;
        }

        private bool Build()
        {
            Font font = Jotunn.Managers.GUIManager.Instance != null
                ? Jotunn.Managers.GUIManager.Instance.AveriaSerifBold : null;
            if (font == null) return false;

            canvas = new GameObject("IT dung clock", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            Canvas root = canvas.AddComponent<Canvas>();
            root.renderMode = RenderMode.ScreenSpaceOverlay;
            root.sortingOrder = 5;

            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height fully means the clock scales with screen height only.
            scaler.matchWidthOrHeight = 1f;

            GameObject label = new GameObject("Time", typeof(RectTransform));
            label.transform.SetParent(canvas.transform, false);
            RectTransform area = (RectTransform)label.transform;
            area.anchorMin = area.anchorMax = new Vector2(0.5f, 1f);
            area.pivot = new Vector2(0.5f, 1f);
            // 96 reference pixels below the top edge.
            area.anchoredPosition = new Vector2(0f, -96f);
            area.sizeDelta = new Vector2(240f, 48f);

            text = label.AddComponent<Text>();
            text.font = font;
            text.fontSize = 34;
            text.alignment = TextAnchor.UpperCenter;
            text.raycastTarget = false;
            text.color = Normal;

            Outline ink = label.AddComponent<Outline>();
            ink.effectColor = new Color(0f, 0f, 0f, 0.9f);
            ink.effectDistance = new Vector2(2f, -2f);

            return true;
        }
    }

    // Keeps the "Name" graphic under this object green, re-applied every frame after the
    // game's own updates have run.
    public sealed class ColossusHud : MonoBehaviour
    {
        private static readonly Color Green = new Color(0.30f, 1f, 0.38f, 1f);

        private UnityEngine.UI.Graphic nameText;

        private void Start()
        {
            // Looked up once. A "Name" child added after Start is never found.
            Transform found = transform.Find("Name");
            if (found != null) nameText = found.GetComponent<UnityEngine.UI.Graphic>();
        }

        private void LateUpdate()
        {
            // Runs after every Update, so this green replaces any colour set earlier in the frame.
            if (nameText != null) nameText.color = Green;
        }
    }
}
