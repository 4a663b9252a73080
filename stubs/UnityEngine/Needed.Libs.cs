// Stand-in for UnityEngine members that the BepInEx/Jotunn stand-ins need (H5) and the engine helper has not written yet.
using System;
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class ScriptableObject { public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true); }
    public static partial class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true); }
    public static partial class Input { public static bool GetKey(KeyCode k) => false; public static bool GetKeyDown(KeyCode k) => false; public static bool GetKeyUp(KeyCode k) => false; }
    public partial class Texture2D { public Texture2D(int width, int height) { } }
    public partial class Sprite { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(); }
    public partial class Font { public Font() { } public Font(string name) { this.name = name; } }
    public partial class Canvas { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }
}
