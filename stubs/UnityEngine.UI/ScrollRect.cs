// Stand-in for Unity's UI package (uGUI): ScrollRect (content offset, normalized position, drag and wheel scrolling).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHideAndExpandViewport = 2 }

        [System.Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        /// <summary>
        /// Elastic is only the default value here: SetContentAnchoredPosition clamps for Clamped
        /// alone and LateUpdate never pulls the content back, so Elastic acts like Unrestricted,
        /// unlike Unity, where an elastic ScrollRect springs back to its edges after a drag.
        /// </summary>
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        /// <summary>
        /// Both visibility values and both spacings are stored but never read, so no scrollbar is
        /// hidden and the viewport is never resized, unlike Unity's AutoHideAndExpandViewport,
        /// which hides the scrollbar when the content fits and widens the viewport.
        /// </summary>
        [SerializeField] private ScrollbarVisibility m_HorizontalScrollbarVisibility;
        [SerializeField] private ScrollbarVisibility m_VerticalScrollbarVisibility;
        [SerializeField] private float m_HorizontalScrollbarSpacing;
        [SerializeField] private float m_VerticalScrollbarSpacing;
        // Held as the UnityEvent base type: Instantiate gives a copy a fresh event, as runtime listeners are not serialized.
        [SerializeField] private UnityEvent<Vector2> m_OnValueChanged = new ScrollRectEvent();

        [System.NonSerialized] private Vector2 m_Velocity;
        [System.NonSerialized] private bool m_Dragging;
        [System.NonSerialized] private Vector2 m_PointerStartLocalCursor;
        [System.NonSerialized] private Vector2 m_ContentStartPosition;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public bool inertia { get => m_Inertia; set => m_Inertia = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get => m_HorizontalScrollbarVisibility; set => m_HorizontalScrollbarVisibility = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get => m_VerticalScrollbarVisibility; set => m_VerticalScrollbarVisibility = value; }
        public float horizontalScrollbarSpacing { get => m_HorizontalScrollbarSpacing; set => m_HorizontalScrollbarSpacing = value; }
        public float verticalScrollbarSpacing { get => m_VerticalScrollbarSpacing; set => m_VerticalScrollbarSpacing = value; }
        public ScrollRectEvent onValueChanged { get => (ScrollRectEvent)m_OnValueChanged; set => m_OnValueChanged = value; }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.valueChanged -= SetVerticalNormalizedPosition;
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar != null)
                {
                    m_VerticalScrollbar.valueChanged += SetVerticalNormalizedPosition;
                    SyncScrollbar();
                }
            }
        }

        private RectTransform viewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // How far the content's top edge sits above the view's top edge, and how much content is hidden.
        private float VerticalOffset() => VerticalOffsetAt(m_Content.anchoredPosition);
        private float VerticalOffsetAt(Vector2 position)
        {
            float h = viewRect != null ? viewRect.rect.height : 0f;
            float pivotInView = Mathf.Lerp(m_Content.anchorMin.y, m_Content.anchorMax.y, m_Content.pivot.y) * h + position.y;
            return pivotInView + (1f - m_Content.pivot.y) * m_Content.rect.height - h;
        }
        // How far the content's left edge sits left of the view's left edge.
        private float HorizontalOffsetAt(Vector2 position)
        {
            float w = viewRect != null ? viewRect.rect.width : 0f;
            float pivotInView = Mathf.Lerp(m_Content.anchorMin.x, m_Content.anchorMax.x, m_Content.pivot.x) * w + position.x;
            return -(pivotInView - m_Content.pivot.x * m_Content.rect.width);
        }
        private float HiddenWidth() => m_Content.rect.width - (viewRect != null ? viewRect.rect.width : 0f);
        private float HiddenHeight() => m_Content.rect.height - (viewRect != null ? viewRect.rect.height : 0f);

        // 1 at the top, 0 at the bottom.
        public float verticalNormalizedPosition
        {
            get
            {
                if (m_Content == null) return 0f;
                float hidden = HiddenHeight();
                float offset = VerticalOffset();
                if (hidden <= 0f) return offset > 0f ? 0f : 1f;
                return 1f - offset / hidden;
            }
            set => SetVerticalNormalizedPosition(value);
        }

        /// <summary>
        /// This property is private and read-only, and there is no horizontal scrollbar field,
        /// whereas Unity's ScrollRect has a public, settable horizontalNormalizedPosition and a
        /// horizontalScrollbar.
        /// </summary>
        private float horizontalNormalizedPosition
        {
            get
            {
                if (m_Content == null) return 0f;
                float hidden = HiddenWidth();
                float offset = HorizontalOffsetAt(m_Content.anchoredPosition);
                if (hidden <= 0f) return offset > 0f ? 1f : 0f;
                return offset / hidden;
            }
        }

        private Vector2 normalizedPosition => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);

        private void SetVerticalNormalizedPosition(float value)
        {
            if (m_Content == null) return;
            float hidden = Mathf.Max(0f, HiddenHeight());
            float target = (1f - value) * hidden;
            MoveContentBy(new Vector2(0f, target - VerticalOffset()));
        }

        private void MoveContentBy(Vector2 delta)
        {
            if (delta == Vector2.zero) return;
            SetContentAnchoredPosition(m_Content.anchoredPosition + delta);
        }

        private void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (m_MovementType == MovementType.Clamped)
            {
                float offset = VerticalOffsetAt(position);
                position.y -= offset - Mathf.Clamp(offset, 0f, Mathf.Max(0f, HiddenHeight()));
                float offsetX = HorizontalOffsetAt(position);
                position.x += offsetX - Mathf.Clamp(offsetX, 0f, Mathf.Max(0f, HiddenWidth()));
            }
            if (position == m_Content.anchoredPosition) return;
            m_Content.anchoredPosition = position;
            SyncScrollbar();
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        private void SyncScrollbar()
        {
            if (m_VerticalScrollbar == null || m_Content == null) return;
            float contentHeight = m_Content.rect.height;
            m_VerticalScrollbar.size = contentHeight > 0f ? Mathf.Clamp01(viewRect.rect.height / contentHeight) : 1f;
            m_VerticalScrollbar.SetValue(verticalNormalizedPosition, false);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_VerticalScrollbar != null)
            {
                m_VerticalScrollbar.valueChanged -= SetVerticalNormalizedPosition;
                m_VerticalScrollbar.valueChanged += SetVerticalNormalizedPosition;
            }
        }

        protected override void OnDisable()
        {
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.valueChanged -= SetVerticalNormalizedPosition;
            m_Dragging = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public virtual void StopMovement() { m_Velocity = Vector2.zero; }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            var delta = data.scrollDelta;
            delta.y *= -1f;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            MoveContentBy(new Vector2(-delta.x, delta.y) * m_ScrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
            var previous = m_Content.anchoredPosition;
            SetContentAnchoredPosition(m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor));
            float dt = Time.unscaledDeltaTime;
            if (dt > 0f) m_Velocity = (m_Content.anchoredPosition - previous) / dt;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        // Inertia: the content keeps moving after a drag and slows down.
        protected virtual void LateUpdate()
        {
            if (m_Content == null || m_Dragging || m_Velocity == Vector2.zero) return;
            if (!m_Inertia) { m_Velocity = Vector2.zero; return; }
            float dt = Time.unscaledDeltaTime;
            var before = m_Content.anchoredPosition;
            SetContentAnchoredPosition(before + m_Velocity * dt);
            // The decay rate is fixed at 0.135 per second, which is Unity's default
            // decelerationRate; there is no property for changing it here.
            m_Velocity *= Mathf.Pow(0.135f, dt);
            if (m_Velocity.magnitude < 1f || m_Content.anchoredPosition == before) m_Velocity = Vector2.zero;
        }
    }
}
