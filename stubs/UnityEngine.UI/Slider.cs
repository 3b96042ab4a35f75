// Stand-in for Unity's UI package (uGUI): Slider and Scrollbar (values clamped, change events).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        [System.Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        // Held as the UnityEvent base type: Instantiate gives a copy a fresh event, as runtime listeners are not serialized.
        [SerializeField] private UnityEvent<float> m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged { get => (SliderEvent)m_OnValueChanged; set => m_OnValueChanged = value; }
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { if (m_WholeNumbers == value) return; m_WholeNumbers = value; Set(m_Value, true); } }

        public virtual float value { get => ClampValue(m_Value); set => Set(value, true); }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            return v;
        }

        private void Set(float input, bool sendCallback)
        {
            float v = ClampValue(input);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) m_OnValueChanged.Invoke(v);
        }

        private float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        // Left-to-right: the pointer's place across the slider's rect sets the value.
        private void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            var width = rt.rect.width;
            if (width <= 0f) return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, cam, out var local))
                normalizedValue = Mathf.Clamp01((local.x - rt.rect.xMin) / width);
        }

        private bool MayDrag(PointerEventData eventData) =>
            IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, BottomToTop = 2 }

        /// <summary>
        /// The handle rect and direction are stored but never used, and this Scrollbar has no drag
        /// handlers, so it neither moves a handle nor follows the pointer, unlike Unity's
        /// Scrollbar.
        /// </summary>
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_Size = 0.2f;
        /// <summary>
        /// Only code in this assembly, such as ScrollRect, can listen here; Unity's Scrollbar
        /// raises a public onValueChanged UnityEvent instead.
        /// </summary>
        internal event System.Action<float> valueChanged;

        public RectTransform handleRect { get => m_HandleRect; set => m_HandleRect = value; }
        public Direction direction { get => m_Direction; set => m_Direction = value; }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }

        public float value
        {
            get => Mathf.Clamp01(m_Value);
            set => SetValue(value, true);
        }

        internal void SetValue(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) valueChanged?.Invoke(v);
        }
    }
}
