// Stand-in for Unity's UI assembly (UnityEngine.UI with UnityEngine.EventSystems): the type skeleton.
// UI elements stand on a RectTransform, as in the engine. Every type here is partial; the UI helper fills the members in the other files of this folder.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
    public partial class EventSystem : UIBehaviour { }
    public partial class BaseEventData { }
    public partial class PointerEventData : BaseEventData { }
}
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))] public partial class Graphic : EventSystems.UIBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class RawImage : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    [RequireComponent(typeof(RectTransform))] public partial class Selectable : EventSystems.UIBehaviour { }
    public partial class Button : Selectable { }
    public partial class Toggle : Selectable { }
    public partial class Slider : Selectable { }
    public partial class Scrollbar : Selectable { }
    [RequireComponent(typeof(RectTransform))] public partial class ScrollRect : EventSystems.UIBehaviour { }
    [RequireComponent(typeof(RectTransform))] public partial class LayoutGroup : EventSystems.UIBehaviour { }
    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class GridLayoutGroup : LayoutGroup { }
    [RequireComponent(typeof(RectTransform))] public partial class LayoutElement : EventSystems.UIBehaviour { }
    [RequireComponent(typeof(RectTransform))] public partial class ContentSizeFitter : EventSystems.UIBehaviour { }
    [RequireComponent(typeof(RectTransform))] public partial class Mask : EventSystems.UIBehaviour { }
    [RequireComponent(typeof(RectTransform))] public partial class RectMask2D : EventSystems.UIBehaviour { }
    public partial class BaseMeshEffect : EventSystems.UIBehaviour { }
    public partial class Shadow : BaseMeshEffect { }
    public partial class Outline : Shadow { }
    public partial class GraphicRaycaster : EventSystems.UIBehaviour { }
    public partial class CanvasScaler : EventSystems.UIBehaviour { }
    public partial class VertexHelper { }
}
