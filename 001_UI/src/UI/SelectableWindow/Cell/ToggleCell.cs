/*
 * Wraps a Unity Toggle in a cell: every value change reaches HandleValueChanged, which refreshes
 * the toggle image, plays a confirm sound unless the change came from SetIsOn, and raises the
 * cell's own events. Presses anywhere on the cell go through a pointer component, and a left click
 * from the captured pointer flips the toggle unless the toggle itself received the press.
 * Initialize resets pending input, replaces the single listener it manages and sets the value
 * without raising events.
 */
using System;
using Sounds;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    public class ToggleCell : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        [SerializeField] private UnityEvent<bool> _onValueChanged = new();
        [SerializeField] private UnityEvent _onTurnedOn = new();
        [SerializeField] private UnityEvent _onTurnedOff = new();
        
        [SerializeField] private Toggle _toggle;
        [SerializeField] private UIPointerOperation _pointerInput;
        [SerializeField] private TextMeshProUGUI _label;
        [SerializeField] private Image _toggleImage;

        /// <summary>
        /// The one listener managed through Initialize, kept so it can be removed when replaced or
        /// on destroy.
        /// </summary>
        private UnityAction<bool> _boundListener;
        /// <summary>
        /// The toggle image's sprite when first found, restored when neither the disabled nor the
        /// pressed sprite applies.
        /// </summary>
        private Sprite _defaultToggleSprite;
        private bool _isToggleEventBound;
        /// <summary>
        /// True only during SetIsOn's assignment, which tells HandleValueChanged to skip the sound.
        /// </summary>
        private bool _isSettingValueProgrammatically;

        public bool IsOn => _toggle && _toggle.isOn;
        public Toggle Toggle => _toggle;
        public UnityEvent<bool> OnValueChanged => _onValueChanged;
        public UnityEvent OnTurnedOn => _onTurnedOn;
        public UnityEvent OnTurnedOff => _onTurnedOff;

        private void Awake()
        {
            EnsureReferences();
            BindToggleEvent();
            RefreshVisualState();
        }

        private void OnDestroy()
        {
            if (_toggle)
                _toggle.onValueChanged.RemoveListener(HandleValueChanged);

            if (_boundListener != null)
            {
                _onValueChanged.RemoveListener(_boundListener);
                _boundListener = null;
            }
        }

        public void Initialize(bool isOn, string label = "", UnityAction<bool> onValueChanged = null)
        {
            // Releases the pointer component and invalidates a pending press on an operation
            // toggle before the cell is set up again.
            _pointerInput?.Release();
            if (_toggle is UIOperationToggle operationToggle)
                operationToggle.InvalidatePress();

            EnsureReferences();
            BindToggleEvent();

            // An empty label keeps the current text, so Initialize cannot clear it.
            if (label != "")
                SetLabel(label);

            SetListener(onValueChanged);

            SetIsOnWithoutNotify(isOn);
            RefreshVisualState();
        }

        /// <summary>
        /// Listeners added directly through OnValueChanged are left alone; a null argument only
        /// removes the previous one.
        /// </summary>
        private void SetListener(UnityAction<bool> onValueChanged)
        {
            if (_boundListener != null)
                _onValueChanged.RemoveListener(_boundListener);
            
            _boundListener = onValueChanged;
            
            if (_boundListener != null)
                _onValueChanged.AddListener(_boundListener);
        }

        public void SetIsOn(bool isOn)
        {
            EnsureReferences();
            if (!_toggle)
                return;

            // The flag surrounds the assignment because setting Toggle.isOn raises onValueChanged
            // synchronously when the value changes.
            _isSettingValueProgrammatically = true;
            _toggle.isOn = isOn;
            _isSettingValueProgrammatically = false;
            RefreshVisualState();
        }

        public void SetIsOnWithoutNotify(bool isOn)
        {
            EnsureReferences();
            if (!_toggle)
                return;

            _toggle.SetIsOnWithoutNotify(isOn);
            RefreshVisualState();
        }

        private bool ToggleValue()
        {
            // A missing or non-interactable toggle is not flipped.
            if (!_toggle || !_toggle.interactable)
                return false;

            _toggle.isOn = !_toggle.isOn;
            return true;
        }

        public void SetInteractable(bool interactable)
        {
            EnsureReferences();
            if (!_toggle)
                return;

            _toggle.interactable = interactable;
            RefreshVisualState();
        }

        public void SetLabel(string text)
        {
            EnsureReferences();
            if (_label)
                _label.text = text;
        }

        public void ConfigureInput(UIInputView owner)
        {
            if (!_pointerInput)
                throw new InvalidOperationException("Toggle Cell pointer dependency is missing.");

            _pointerInput.InitializeDynamic(owner);
            if (_toggle is UIOperationToggle operationToggle)
                operationToggle.InitializeDynamic(owner);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _pointerInput?.Capture(eventData);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Whether this is the captured pointer is read before Release is called; the pointer
            // is consumed for every click, even one that does not toggle.
            bool isCapturedPointer = _pointerInput && _pointerInput.IsCurrentPointer(eventData);
            _pointerInput?.Release();
            UIInputCoordinator.Current?.ConsumePointer(eventData);

            if (!isCapturedPointer || eventData.button != PointerEventData.InputButton.Left)
                return;

            // The toggle received this press itself and handles the click, so flipping here as
            // well would toggle twice.
            if (eventData.pointerPress == _toggle.gameObject)
                return;

            ToggleValue();
        }

        private void HandleValueChanged(bool isOn)
        {
            RefreshVisualState();
            if (!_isSettingValueProgrammatically)
                UISoundPlayer.Instance?.PlayConfirmSE(true);
            _onValueChanged.Invoke(isOn);

            if (isOn)
                _onTurnedOn.Invoke();
            else
                _onTurnedOff.Invoke();
        }

        /// <summary>
        /// Fills missing references from children, inactive ones included; the image falls back
        /// from the toggle's target graphic to any child Image of the toggle.
        /// </summary>
        private void EnsureReferences()
        {
            if (!_toggle)
                _toggle = GetComponentInChildren<Toggle>(true);

            if (!_toggleImage && _toggle)
            {
                _toggleImage = _toggle.targetGraphic as Image;
                if (!_toggleImage)
                    _toggleImage = _toggle.GetComponentInChildren<Image>(true);
            }

            if (_toggleImage && !_defaultToggleSprite)
                _defaultToggleSprite = _toggleImage.sprite;

            if (!_label)
                _label = GetComponentInChildren<TextMeshProUGUI>(true);
        }

        private void BindToggleEvent()
        {
            if (!_toggle || _isToggleEventBound)
                return;

            // Removing first keeps a single subscription if the handler was already attached.
            _toggle.onValueChanged.RemoveListener(HandleValueChanged);
            _toggle.onValueChanged.AddListener(HandleValueChanged);
            _isToggleEventBound = true;
        }

        private void RefreshVisualState()
        {
            if (!_toggle || !_toggleImage)
                return;

            // Disabled wins over pressed: a non-interactable toggle that is on shows the disabled
            // sprite when one is set, and a state whose sprite is unset falls through to the next.
            var spriteState = _toggle.spriteState;
            if (!_toggle.interactable && spriteState.disabledSprite)
            {
                _toggleImage.sprite = spriteState.disabledSprite;
                return;
            }

            if (_toggle.isOn && spriteState.pressedSprite)
            {
                _toggleImage.sprite = spriteState.pressedSprite;
                return;
            }

            if (_defaultToggleSprite)
                _toggleImage.sprite = _defaultToggleSprite;
        }
    }
}
