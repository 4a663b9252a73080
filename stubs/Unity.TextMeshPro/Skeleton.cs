// Stand-in for TextMesh Pro (Unity.TextMeshPro): the type skeleton.
// Every type here is partial; the UI helper fills the members in the other files of this folder.
namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public partial class TMP_InputField : UnityEngine.UI.Selectable { }
    public partial class TMP_Dropdown : UnityEngine.UI.Selectable { }
}
