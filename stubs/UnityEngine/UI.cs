// Stand-in for Unity's UnityEngine.UI (not Unity's code), with UnityEngine's Canvas, CanvasRenderer and
// RectTransformUtility: the components hold their state; nothing is drawn, raycast or laid out.
// Host-facing: InputField.Type(s) types s through onValidateInput; InputField.EndEdit() raises onEndEdit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] Camera m_WorldCamera;
        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Camera worldCamera { get => m_WorldCamera; set => m_WorldCamera = value; }
        /// <summary>
        /// Does nothing in this stub, whereas Unity's ForceUpdateCanvases runs pending canvas and
        /// layout updates at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasRenderer : Component
    {
        /// <summary>
        /// The color is dropped here, whereas Unity's CanvasRenderer stores it for drawing.
        /// </summary>
        public void SetColor(Color color) { }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>Without a camera the screen point lies on the rect's plane (overlay canvas); with one,
        /// the camera's ray through it meets that plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var world = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            if (cam != null)
            {
                var ray = cam.ScreenPointToRay(screenPoint);
                float facing = Vector3.Dot(ray.direction, rect.forward);
                if (Mathf.Abs(facing) < 1e-6f) return false;
                float distance = Vector3.Dot(rect.position - ray.origin, rect.forward) / facing;
                if (distance < 0) return false;
                world = ray.GetPoint(distance);
            }
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        /// <summary>
        /// Empty here, whereas Unity's VertexHelper.Clear empties its vertex and index lists.
        /// </summary>
        public void Clear() { }
    }

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;

        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => m_CanvasRenderer != null ? m_CanvasRenderer
            : m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Unity's Graphic fills the mesh with a quad over its rect here, but this stub only clears
        /// it.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
        protected virtual void UpdateMaterial() { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour { }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value); }
        public ToggleGroup group
        {
            get => m_Group;
            set { m_Group?.Unregister(this); m_Group = value; if (isActiveAndEnabled) Join(); }
        }

        void OnEnable() => Join();
        protected override void OnDisable() { m_Group?.Unregister(this); base.OnDisable(); }

        void Join()
        {
            if (m_Group == null) return;
            m_Group.Register(this);
            if (m_IsOn) m_Group.NotifyToggleOn(this);
        }

        // Raises onValueChanged only when the value really changes; the group's other toggles go off first.
        void Set(bool value)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && isActiveAndEnabled)
            {
                if (m_IsOn) m_Group.NotifyToggleOn(this);
                else if (!m_Group.allowSwitchOff && !m_Group.AnyTogglesOn()) { m_IsOn = true; return; }
            }
            onValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // The button in eventData is not checked here, whereas Unity's Toggle switches only on
            // left-button clicks and only while interactable.
            if (isActiveAndEnabled) isOn = !isOn;
        }
    }

    /// <summary>Active, enabled toggles whose group is this one register here.</summary>
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff => m_AllowSwitchOff;
        internal void Register(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        internal void Unregister(Toggle toggle) => m_Toggles.Remove(toggle);
        internal bool AnyTogglesOn() => m_Toggles.Any(t => t.isOn);
        internal void NotifyToggleOn(Toggle toggle)
        {
            foreach (var t in m_Toggles.ToArray()) if (t != toggle) t.isOn = false;
        }

        public void SetAllTogglesOff()
        {
            bool old = m_AllowSwitchOff;
            m_AllowSwitchOff = true;
            try { foreach (var t in m_Toggles.ToArray()) t.isOn = false; }
            finally { m_AllowSwitchOff = old; }
        }
    }

    public class InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = "";
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public string text { get => m_Text; set => m_Text = value ?? ""; }

        public void Type(string s)
        {
            foreach (var c in s)
            {
                // The char index passed is always the text's length, since characters are only
                // appended, whereas Unity passes the caret position.
                char kept = onValidateInput != null ? onValidateInput(m_Text, m_Text.Length, c) : c;
                if (kept != '\0') m_Text += kept;
            }
        }
        public void EndEdit() => onEndEdit.Invoke(m_Text);
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;
        public RectTransform content { get => m_Content; set => m_Content = value; }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        /// <summary>
        /// Empty here, whereas Unity's ContentSizeFitter can set the rect's height from its
        /// content.
        /// </summary>
        public virtual void SetLayoutVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { FitInParent = 3 }
        [SerializeField] AspectMode m_AspectMode;
        [SerializeField] float m_AspectRatio = 1;
        public AspectMode aspectMode { get => m_AspectMode; set => m_AspectMode = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both are empty in this stub, whereas Unity marks the layout for rebuilding or rebuilds
        /// it at once.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
