// Stand-in for Unity's MeshFilter/Mesh (UnityEngine.CoreModule): meshes hold their arrays; nothing is drawn.
namespace UnityEngine
{
    public partial class MeshFilter { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
}
