// Stand-in for Unity's UIVertex (UnityEngine.CoreModule): the fields the mod's mesh effect uses.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }
}
