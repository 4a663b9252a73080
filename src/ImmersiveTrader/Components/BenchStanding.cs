using System;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Quests;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using static ImmersiveTrader.Tr;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// A reputation band under the crafting station level, shown only at a trader's bench where the
    /// player is trusted.
    /// </summary>
    public sealed class BenchStanding : MonoBehaviour
    {
        private const float Width = 120f;
        private const float Height = 33f;
        private const float Every = 2f;         //seconds between reads

        private InventoryGui _gui;
        private RectTransform _panel;           //only while the bench belongs to a trader at all
        private RectTransform _fill;            //the standing bar's fill
        private Text _level;
        private Text _points;
        private float _next;
        private bool _narrowed;
        private string _trader = string.Empty;

        //LateUpdate, after the game has sized the station's strip, so the row can start where
        //that bar ends instead of guessing where the game left it.
        private void LateUpdate()
        {
            if (_gui == null) return;

            var player = Player.m_localPlayer;
            string trader = player == null ? string.Empty : TraderTable.TraderHere(player);

            bool trusted = false;
            if (trader.Length > 0) TraderTable.StandingWith(player, trader, out trusted);
            // This stays hidden while the station's level strip is hidden, since the band is
            // placed beside it.
            bool shown = trader.Length > 0 && trusted
                && _gui.m_craftingStationLevelRoot.gameObject.activeInHierarchy;

            // Built only the first time it is needed, so benches without a trader cost nothing.
            if (shown && _panel == null) Build();
            if (_panel == null) return;

            // Resetting _next when visibility changes forces a fresh read straight away.
            if (_panel.gameObject.activeSelf != shown)
            { _panel.gameObject.SetActive(shown); _next = 0f; }

            MakeRoom(shown);

            // Changing trader skips the two-second wait.
            if (!shown || Time.unscaledTime < _next && trader == _trader) return;
            _next = Time.unscaledTime + Every;
            _trader = trader;

            int points = TraderReputation.Get(player, trader);
            int level = TraderReputation.LevelOf(points);
            int next = TraderReputation.NextLevelAt(points);

            Fit(_level, F("Reputation {0}  -  {1}", level, TraderReputation.NameOf(level)), 12);
            Fit(_points, points + " / " + next, 11);

            // This assumes next is above zero; at half the points the fill is 59 wide, the track
            // less a 1-unit inset on each side.
            _fill.sizeDelta = new Vector2((Width - 2f) * Mathf.Clamp01(points / (float)next), 4f);
        }

        //Shrinks the font until the words fit the band's width.
        private static void Fit(Text text, string words, int size)
        {
            text.text = words;
            // The font never drops below 8, so very long text overflows rather than vanishing.
            text.fontSize = size;
            while (text.fontSize > 8 && text.preferredWidth > Width) text.fontSize--;
        }

        private void Build()
        {
            var root = _gui.m_craftingStationLevelRoot;
            Vector2 at = root.anchoredPosition + new Vector2((1f - root.pivot.x) * root.rect.width,
                -root.pivot.y * root.rect.height - 1f);      //the station band's own right edge, one blank line below it

            _panel = QuestUi.Rect("Panel", transform, root.anchorMax, new Vector2(1f, 1f), at,
                new Vector2(Width, Height));

            Vector2 right = new Vector2(1f, 1f);
            _level = QuestUi.Label("Standing", _panel, right, right, Vector2.zero, new Vector2(Width, 14f),
                12, QuestUi.HudBeige, TextAnchor.MiddleRight, true, true);
            _points = QuestUi.Label("StandingPoints", _panel, right, right, new Vector2(0f, -14f),
                new Vector2(Width, 13f), 11, QuestUi.Grey, TextAnchor.MiddleRight, true, false);
            foreach (var text in new[] { _level, _points })
            { text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Overflow; }

            Vector2 top = new Vector2(0f, 1f);  //the bar under the second line
            Graphic track = QuestUi.Box("StandingBar", _panel, top, top, new Vector2(0f, -27f),
                new Vector2(Width, 6f), new Color(0f, 0f, 0f, .6f));
            track.raycastTarget = false;
            Image fill = QuestUi.Box("StandingFill", _panel, top, top, new Vector2(1f, -28f),
                new Vector2(0f, 4f), new Color(.77f, .50f, .18f, 1f));
            fill.raycastTarget = false;
            _fill = fill.rectTransform;

            _panel.gameObject.SetActive(false);    //nobody sees it until the first read says the bench has a trader at it
        }

        //The search box, where there is one, is narrowed so its right edge ends where this band begins,
        //and given its width back once the band hides.
        private void MakeRoom(bool show)
        {
            var box = _gui.m_crafting;
            var search = box.Find("SBQ_Search") as RectTransform;
            if (ReferenceEquals(search, null)) return;

            float width = box.rect.width;
            float left = search.anchoredPosition.x;
            if (show)
            {
                // The panel is anchored top-right, so its x is counted back from the box's right
                // edge.
                float rightEdge = width + _panel.anchoredPosition.x - Width - 4f;      //the band's left edge, less a small gap
                // The search box is never made narrower than 60.
                float allowed = Mathf.Max(60f, rightEdge - left);
                if (search.sizeDelta.x > allowed)
                { search.sizeDelta = new Vector2(allowed, search.sizeDelta.y); _narrowed = true; }
            }
            else if (_narrowed)
            { search.sizeDelta = new Vector2(width - 10f - left, search.sizeDelta.y); _narrowed = false; }
        }

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        internal static class AttachPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                try
                {
                    // Without these anchors the band has nowhere to sit, so none is made.
                    if (__instance.m_crafting == null || __instance.m_craftingStationLevelRoot == null) return;

                    var host = new GameObject("IT_BenchStanding", typeof(RectTransform));
                    host.transform.SetParent(__instance.m_crafting, false);

                    var rect = (RectTransform)host.transform;
                    rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                    rect.offsetMin = rect.offsetMax = Vector2.zero;

                    var standing = host.AddComponent<BenchStanding>();
                    standing._gui = __instance;
                }
                catch (Exception ex) { Plugin.Log.LogWarning("The bench's standing could not be set up: " + ex.Message); }
            }
        }
    }
}
