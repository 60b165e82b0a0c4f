// Stand-in for Unity's UnityEngine.EventSystems (not Unity's code): UI behaviour base, handler
// interfaces and an EventSystem that turns taps (touch released within 10 pixels, raycast from
// Camera.main) into clicks. Host-facing: EventSystem.Click(target) clicks a UI element.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }

    public enum EventTriggerType { PointerDown = 2, PointerClick = 4 }

    /// <summary>Runs its PointerClick entries when clicked; other entry types are held but never sent.</summary>
    public class EventTrigger : MonoBehaviour, IPointerClickHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            foreach (var e in triggers.ToArray())
                if (e.eventID == EventTriggerType.PointerClick) e.callback?.Invoke(eventData);
        }
    }

    public class StandaloneInputModule : UIBehaviour
    {
        public bool forceModuleActive;
    }

    public class EventSystem : UIBehaviour
    {
        const float DragThreshold = 10;
        static EventSystem s_Current;
        bool m_Pressed, m_Moved;
        Vector2 m_PressPosition;
        GameObject m_PressTarget;

        void OnEnable() => s_Current = this;
        protected override void OnDisable() { if (s_Current == this) s_Current = null; base.OnDisable(); }

        protected virtual void Update()
        {
            bool pressed = Input.touchCount > 0;
            if (pressed)
            {
                Vector2 pos = Input.GetTouch(0).position;
                if (!m_Pressed)
                {
                    m_PressPosition = pos;
                    m_Moved = false;
                    var cam = Camera.main;
                    // The target comes from a physics raycast from Camera.main, so only objects
                    // with colliders are hit, not UI graphics as Unity's graphic raycasters find;
                    // only the first touch is read, and no down, up, enter or drag events are ever
                    // sent.
                    m_PressTarget = cam != null && Physics.Raycast(cam.ScreenPointToRay(pos), out var hit) ? hit.transform.gameObject : null;
                }
                else if ((pos - m_PressPosition).magnitude > DragThreshold) m_Moved = true;
            }
            else if (m_Pressed && !m_Moved && m_PressTarget != null)
                Send(m_PressTarget, new PointerEventData(this));
            m_Pressed = pressed;
        }

        /// <summary>Host-facing: clicks target as a tap on it would; false when nothing handles it.</summary>
        public static bool Click(GameObject target) => Send(target, new PointerEventData(s_Current));

        static bool Send(GameObject target, PointerEventData data)
        {
            for (var t = target.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<Component>().Where(c => c is IPointerClickHandler
                    && (c is Behaviour b ? b.isActiveAndEnabled : c.gameObject.activeInHierarchy)).ToList();
                if (handlers.Count == 0) continue;
                foreach (var h in handlers)
                {
                    try { ((IPointerClickHandler)h).OnPointerClick(data); }
                    catch (System.Exception e) { Debug.LogException(e, h); }
                }
                return true;
            }
            return false;
        }
    }
}
