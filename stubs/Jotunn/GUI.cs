// Stand-in for Jotunn.Managers.GUIManager (Jotunn.dll): the custom GUI canvases, the game's fonts and sprites, input blocking.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        public static GUIManager Instance => instance ??= new GUIManager();

        private static GameObject front, back;
        public static GameObject CustomGUIFront => front ? front : front = Canvas("CustomGUIFront", 2);
        public static GameObject CustomGUIBack => back ? back : back = Canvas("CustomGUIBack", 1);

        // Not a dedicated server: windows can be built and used.
        public static bool IsHeadless() => false;

        public static bool InputBlocked { get; private set; }
        /// <summary>
        /// This stub only stores the flag, unlike Jotunn, whose BlockInput also keeps the game from
        /// acting on player input while it is set.
        /// </summary>
        public static void BlockInput(bool state) { InputBlocked = state; }

        private Font norseBold, averiaSerif, averiaSerifBold;
        private TMP_FontAsset averiaSansLibre;
        public Font NorseBold => norseBold ? norseBold : norseBold = GameFont("Norsebold");
        public Font AveriaSerif => averiaSerif ? averiaSerif : averiaSerif = GameFont("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => averiaSerifBold ? averiaSerifBold : averiaSerifBold = GameFont("AveriaSerifLibre-Bold");
        public TMP_FontAsset TMP_AveriaSansLibre
        {
            get
            {
                if (averiaSansLibre) return averiaSansLibre;
                const string name = "Valheim-AveriaSansLibre";
                averiaSansLibre = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f && f.name == name);
                if (!averiaSansLibre) { averiaSansLibre = ScriptableObject.CreateInstance<TMP_FontAsset>(); averiaSansLibre.name = name; }
                return averiaSansLibre;
            }
        }

        // A loaded sprite of that name, else a blank one (art is not on this machine).
        public Sprite GetSprite(string spriteName)
        {
            var found = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s && s.name == spriteName);
            if (found) return found;
            var blank = BlankSprite();
            blank.name = spriteName;
            return blank;
        }

        internal static Sprite BlankSprite()
        {
            var texture = new Texture2D(1, 1);
            return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        }

        private static Font GameFont(string name)
        {
            var font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f && f.name == name);
            if (font) return font;
            return new Font(name) { name = name };
        }

        private static GameObject Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.Canvas), typeof(GraphicRaycaster));
            go.transform.SetParent(Main.RootObject.transform, false);
            var canvas = go.GetComponent<UnityEngine.Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            return go;
        }
    }
}
