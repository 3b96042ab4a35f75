// Stand-in for Unity's UI package (uGUI): Toggle and ToggleGroup (isOn, onValueChanged, group exclusivity).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [System.Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private ToggleGroup m_Group;
        [SerializeField] private bool m_IsOn;
        // Held as the UnityEvent base type: Instantiate gives a copy a fresh event, as runtime listeners are not serialized.
        [SerializeField] private UnityEvent<bool> m_OnValueChanged = new ToggleEvent();
        public ToggleEvent onValueChanged { get => (ToggleEvent)m_OnValueChanged; set => m_OnValueChanged = value; }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group != null) m_Group.UnregisterToggle(this);
                m_Group = value;
                if (m_Group != null && IsActive()) m_Group.RegisterToggle(this);
                if (value != null && m_IsOn && IsActive()) value.NotifyToggleOn(this, true);
            }
        }

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                // In a group that may not be left empty, the toggle that is on stays on.
                if (!value && !m_Group.allowSwitchOff && !m_Group.AnyOtherOn(this)) return;
                m_IsOn = value;
                if (value) m_Group.NotifyToggleOn(this, sendCallback);
            }
            else m_IsOn = value;
            if (sendCallback) m_OnValueChanged.Invoke(m_IsOn);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group != null)
            {
                m_Group.RegisterToggle(this);
                if (m_IsOn) m_Group.NotifyToggleOn(this, true);
            }
        }

        protected override void OnDisable()
        {
            if (m_Group != null) m_Group.UnregisterToggle(this);
            base.OnDisable();
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) { InternalToggle(); }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;
        [System.NonSerialized] private readonly List<Toggle> m_Toggles = new List<Toggle>();

        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        internal void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        internal void UnregisterToggle(Toggle toggle) { m_Toggles.Remove(toggle); }

        internal bool AnyOtherOn(Toggle except)
        {
            foreach (var t in m_Toggles) if (t != except && t != null && t.isOn) return true;
            return false;
        }

        // Turns every other toggle of the group off.
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            // This stub does not check that the toggle belongs to the group, unlike Unity's
            // ToggleGroup, which throws an ArgumentException for a toggle it does not hold.
            foreach (var t in m_Toggles.ToArray())
            {
                if (t == toggle || t == null || !t.isOn) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }

        // A group that may not be empty turns its first toggle on when none is.
        protected override void Start()
        {
            base.Start();
            m_Toggles.RemoveAll(t => t == null);
            if (!m_AllowSwitchOff && m_Toggles.Count > 0 && !AnyOtherOn(null)) m_Toggles[0].isOn = true;
        }
    }
}
