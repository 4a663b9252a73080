// Stand-in for UnityEngine members that the BepInEx/Jotunn stand-ins need (H5) and the engine helper has not written yet.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public partial class Canvas { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }
}
