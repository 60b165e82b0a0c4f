/*
 * Turns each EventSystem pointer, drag, drop, scroll and submit callback on this GameObject into a
 * public C# event. Each handler logs the GameObject's name and invokes its event only when
 * something is subscribed, so callbacks nobody listens to do nothing. The methods are virtual, so
 * a subclass can override them.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class PointerHandlerBahavior : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, IPointerDownHandler,
    IPointerExitHandler, IPointerUpHandler, IDragHandler, IBeginDragHandler, IEndDragHandler, ISubmitHandler,
    IDropHandler, IScrollHandler {
    /// <summary>
    /// Field-like events, so CollectionHelper.ClearEventInvocations can find each one by name and
    /// drop its subscribers.
    /// </summary>
    public event Action<PointerEventData> OnPointerEnter_Event;
    public event Action<PointerEventData> OnPointerClick_Event;
    public event Action<PointerEventData> OnPointerDown_Event;
    public event Action<PointerEventData> OnPointerExit_Event;
    public event Action<PointerEventData> OnPointerUp_Event;
    public event Action<PointerEventData> OnDrag_Event;
    public event Action<PointerEventData> OnBeginDrag_Event;
    public event Action<PointerEventData> OnEndDrag_Event;
    public event Action<PointerEventData> OnDrop_Event;
    public event Action<PointerEventData> OnScroll_Event;
    /// <summary>
    /// Submit is sent by the input module to the selected object and carries BaseEventData, not
    /// pointer data.
    /// </summary>
    public event Action<BaseEventData> OnSubmit_Event;

    /// <summary>
    /// With no subscribers the log is skipped too; an exception in a subscriber propagates to the
    /// EventSystem that called this.
    /// </summary>
    public virtual void OnPointerEnter(PointerEventData eventData) {
        if (OnPointerEnter_Event != null) {
            Debug.Log(gameObject.name + ",OnPointerEnter:");
            OnPointerEnter_Event.Invoke(eventData);
        }
    }

    /// <summary>
    /// A click arrives after down and up on the same object.
    /// </summary>
    public virtual void OnPointerClick(PointerEventData eventData) {
        if (OnPointerClick_Event != null) {
            Debug.Log(gameObject.name + ",OnPointerClick:");
            OnPointerClick_Event.Invoke(eventData);
        }
    }

    public virtual void OnPointerDown(PointerEventData eventData) {
        if (OnPointerDown_Event != null) {
            Debug.Log(gameObject.name + ",OnPointerDown:");
            OnPointerDown_Event.Invoke(eventData);
        }
    }

    public virtual void OnPointerExit(PointerEventData eventData) {
        if (OnPointerExit_Event != null) {
            Debug.Log(gameObject.name + ",OnPointeExit:");
            OnPointerExit_Event.Invoke(eventData);
        }
    }

    public virtual void OnPointerUp(PointerEventData eventData) {
        if (OnPointerUp_Event != null) {
            Debug.Log(gameObject.name + ",OnPointerUp:");
            OnPointerUp_Event.Invoke(eventData);
        }
    }

    /// <summary>
    /// OnDrag runs for each pointer move during a drag, so this log line appears many times per
    /// drag.
    /// </summary>
    public virtual void OnDrag(PointerEventData eventData) {
        if (OnDrag_Event != null) {
            Debug.Log(gameObject.name + ",OnDragUp:");
            OnDrag_Event.Invoke(eventData);
        }
    }

    public virtual void OnBeginDrag(PointerEventData eventData) {
        if (OnBeginDrag_Event != null) {
            Debug.Log(gameObject.name + ",OnBeginDrag:");
            OnBeginDrag_Event.Invoke(eventData);
        }
    }

    public virtual void OnEndDrag(PointerEventData eventData) {
        if (OnEndDrag_Event != null) {
            Debug.Log(gameObject.name + ",OnEndDrag:");
            OnEndDrag_Event.Invoke(eventData);
        }
    }

    public virtual void OnSubmit(BaseEventData eventData) {
        if (OnSubmit_Event != null) {
            Debug.Log(gameObject.name + ",OnSubmit:");
            OnSubmit_Event.Invoke(eventData);
        }
    }

    public virtual void OnDrop(PointerEventData eventData) {
        if (OnDrop_Event != null) {
            Debug.Log(gameObject.name + ",OnDrop:");
            OnDrop_Event.Invoke(eventData);
        }
    }

    /// <summary>
    /// The scroll amount is in eventData.scrollDelta.
    /// </summary>
    public virtual void OnScroll(PointerEventData eventData) {
        if (OnScroll_Event != null) {
            Debug.Log(gameObject.name + ",OnScroll:");
            OnScroll_Event.Invoke(eventData);
        }
    }
}
