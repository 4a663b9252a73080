// Stand-in for Unity's UnityEngine.EventSystems (UnityEngine.UI assembly): the event system, pointer events and the
// handler interfaces the mod and the game use. No input is read: a test raises a click by calling the handler.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public partial class UIBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    // The first enabled EventSystem is `current`, as in Unity.
    public partial class EventSystem
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            set { s_systems.Remove(value); if (value != null) s_systems.Insert(0, value); }
        }
        GameObject m_selected;
        public GameObject currentSelectedGameObject => m_selected ? m_selected : null;
        public void SetSelectedGameObject(GameObject selected) { m_selected = selected; }
        protected virtual void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected virtual void OnDisable() { s_systems.Remove(this); }
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public partial class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }
}
