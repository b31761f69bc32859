// Stand-in for the Unity engine: UnityEngine.UI.Slider, Scrollbar and ScrollRect.
// Values are clamped (and rounded for whole numbers) and raise onValueChanged when they change; a scroll rect moves its
// content by drags and normalised positions. Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// This stub keeps only the value. It has no fill or handle rects, no direction and no pointer
    /// or drag handlers, so only code changes the value. Unity's Slider also moves the value from
    /// clicks and drags.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue = 0f;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers = false;
        [SerializeField] protected float m_Value;
        [NonSerialized] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue { get { return m_MinValue; } set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value, true); } } }
        public float maxValue { get { return m_MaxValue; } set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value, true); } } }
        public bool wholeNumbers { get { return m_WholeNumbers; } set { if (m_WholeNumbers != value) { m_WholeNumbers = value; Set(m_Value, true); } } }
        public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        public virtual float value
        {
            get { return wholeNumbers ? Mathf.Round(m_Value) : m_Value; }
            set { Set(value, true); }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private float ClampValue(float input)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers)
                newValue = Mathf.Round(newValue);
            return newValue;
        }

        /// <summary>Keeps the value inside min..max (whole when wholeNumbers); onValueChanged runs when it changes.</summary>
        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            if (sendCallback)
                m_OnValueChanged.Invoke(newValue);
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private float m_Value;
        [NonSerialized] private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public ScrollEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        /// <summary>0..1; onValueChanged runs when it changes.</summary>
        public float value
        {
            get { return m_Value; }
            set
            {
                float newValue = Mathf.Clamp01(value);
                if (m_Value == newValue)
                    return;
                m_Value = newValue;
                m_OnValueChanged.Invoke(m_Value);
            }
        }
    }

    /// <summary>
    /// Unlike Unity's ScrollRect, this stub has no elastic or unrestricted movement, no inertia, no
    /// scroll-wheel handling and no linked scrollbars, and a drag is always clamped to the content.
    /// </summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private RectTransform m_Viewport;
        [NonSerialized] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        private bool m_Dragging;

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }
        public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        private RectTransform viewRect
        {
            get { return m_Viewport != null ? m_Viewport : transform as RectTransform; }
        }

        /// <summary>How far the content can move on an axis: content size less view size (0 when it fits).</summary>
        private float HiddenLength(int axis)
        {
            if (m_Content == null || viewRect == null)
                return 0f;
            float contentSize = axis == 0 ? m_Content.rect.width : m_Content.rect.height;
            float viewSize = axis == 0 ? viewRect.rect.width : viewRect.rect.height;
            return Mathf.Max(0f, contentSize - viewSize);
        }

        /// <summary>
        /// 0 at the left/bottom, 1 at the right/top. Horizontally the content moves left as it scrolls right;
        /// vertically it moves up from the top (1) as it scrolls down.
        /// </summary>
        private float GetNormalizedPosition(int axis)
        {
            float hidden = HiddenLength(axis);
            if (m_Content == null || hidden <= 0f)
                return 0f;
            float offset = m_Content.anchoredPosition[axis];
            return axis == 0 ? Mathf.Clamp01(-offset / hidden) : Mathf.Clamp01(1f - offset / hidden);
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
                return;
            float hidden = HiddenLength(axis);
            var position = m_Content.anchoredPosition;
            float newOffset = axis == 0 ? -value * hidden : (1f - value) * hidden;
            if (Mathf.Abs(position[axis] - newOffset) < 0.01f)
                return;
            position[axis] = newOffset;
            m_Content.anchoredPosition = position;
            m_OnValueChanged.Invoke(new Vector2(GetNormalizedPosition(0), GetNormalizedPosition(1)));
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive())
                return;
            m_Dragging = true;
        }

        /// <summary>Moves the content with the pointer on the axes the rect scrolls, kept inside the content.</summary>
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
                return;
            // This stub adds the raw screen delta to the anchored position and clamps each axis by
            // its hidden length. Unity instead maps the pointer into the view's local space and
            // offsets the content from where the drag began.
            var delta = eventData.delta;
            if (!m_Horizontal) delta.x = 0f;
            if (!m_Vertical) delta.y = 0f;
            var position = m_Content.anchoredPosition + delta;
            position.x = Mathf.Clamp(position.x, -HiddenLength(0), 0f);
            position.y = Mathf.Clamp(position.y, 0f, HiddenLength(1));
            if (position == m_Content.anchoredPosition)
                return;
            m_Content.anchoredPosition = position;
            m_OnValueChanged.Invoke(new Vector2(GetNormalizedPosition(0), GetNormalizedPosition(1)));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            m_Dragging = false;
        }
    }
}
