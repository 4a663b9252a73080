// Stand-in for Unity's UnityEngine.EventSystems (UnityEngine.UI assembly): the event system, pointer events and the
// click handler interface the mod uses. No input is read: a test raises a click by calling the handler.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public partial class UIBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    // The first enabled EventSystem is `current`, as in Unity.
    public partial class EventSystem
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        public static EventSystem current => s_systems.Count > 0 ? s_systems[0] : null;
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
