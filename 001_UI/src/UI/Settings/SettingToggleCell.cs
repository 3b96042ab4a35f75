/*
 * Two-choice setting row that shows the off state on the left and the on state on the right. A
 * left click that this row captured flips the state and plays a confirm sound. Listeners on
 * OnValueChanged hear only real changes. Each frame, the description under the hovered label is
 * shown only when the row is visible and interactable through its parent canvas groups. It must
 * also pass the hover occlusion policy for a raycast at the pointer. The canvas, canvas groups and
 * hover scopes are cached on Awake and on every enable, so they reflect the hierarchy at that
 * time.
 */
using Sounds;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace UI.Settings
{
    public sealed class SettingToggleCell : MonoBehaviour, IPointerClickHandler, IPointerDownHandler
    {
        [SerializeField] private UnityEngine.Events.UnityEvent<bool> _onValueChanged = new UnityEngine.Events.UnityEvent<bool>();
        [SerializeField] private UIPointerOperation _pointerInput;
        [SerializeField] private GameObject _toggleLeft;
        [SerializeField] private GameObject _toggleRight;
        [SerializeField] private TextMeshProUGUI _leftText;
        [SerializeField] private TextMeshProUGUI _rightText;
        [SerializeField] private GameObject _leftDescription;
        [SerializeField] private GameObject _rightDescription;

        /// <summary>
        /// Listener added by Initialize, kept so it can be replaced or removed later.
        /// </summary>
        private UnityAction<bool> _boundListener;
        private Canvas _rootCanvas;
        /// <summary>
        /// Canvas groups from this object up through its ancestors, including inactive ones. They
        /// decide whether descriptions may be shown.
        /// </summary>
        private CanvasGroup[] _parentCanvasGroups;
        private bool _isOn;
        private UIHoverRaycastScope _leftHoverScope;
        private UIHoverRaycastScope _rightHoverScope;
        private readonly UIPointerRaycastQuery _pointerQuery = new UIPointerRaycastQuery();
        /// <summary>
        /// Alpha for the label of the active side; the other label uses InactiveTextAlpha.
        /// </summary>
        private const float ActiveTextAlpha = 1.0f;
        private const float InactiveTextAlpha = 0.5f;
        public bool IsOn => _isOn;
        public UnityEngine.Events.UnityEvent<bool> OnValueChanged => _onValueChanged;

        private void Awake()
        {
            CachePointerContext();
            HideDescriptions();
            RefreshVisualState();
        }

        private void OnEnable()
        {
            // Caches again on each enable, because the row may have moved under a different canvas
            // or parent groups.
            CachePointerContext();
            HideDescriptions();
            RefreshVisualState();
        }

        private void Update()
        {
            // Hover is polled every frame rather than through pointer enter and exit events.
            RefreshDescriptionVisibility();
        }

        private void OnDisable()
        {
            // Descriptions are hidden on disable, so none stay visible while the row is inactive.
            HideDescriptions();
        }

        private void OnDestroy()
        {
            if (_boundListener == null)
                return;

            _onValueChanged.RemoveListener(_boundListener);
            _boundListener = null;
        }

        public void Initialize(bool isOn, UnityAction<bool> onValueChanged = null)
        {
            // Drops any pointer capture left from before reinitialization, so a stale press cannot
            // toggle the row.
            _pointerInput?.Release();
            SetListener(onValueChanged);
            // Applies the initial state without raising OnValueChanged, so setting up the row does
            // not trigger the listener just bound.
            SetIsOnWithoutNotify(isOn);
        }

        public void SetIsOn(bool isOn)
        {
            // Setting the current value again refreshes the visuals but raises no event.
            if (_isOn == isOn)
            {
                RefreshVisualState();
                return;
            }

            _isOn = isOn;
            RefreshVisualState();
            _onValueChanged.Invoke(_isOn);
        }

        public void SetIsOnWithoutNotify(bool isOn)
        {
            _isOn = isOn;
            RefreshVisualState();
        }

        /// <summary>Captures the pointer so the following click is handled by this row.</summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _pointerInput?.Capture(eventData);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // The click counts only if this row captured the same pointer on pointer down.
            bool wasCaptor = _pointerInput && _pointerInput.IsCurrentPointer(eventData);
            _pointerInput?.Release();
            // Capture is released and the pointer consumed even when the click is ignored, so no
            // capture outlives the click.
            UIInputCoordinator.Current?.ConsumePointer(eventData);
            // Only a left-button click that was captured here toggles the row.
            if (!wasCaptor || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            SetIsOn(!_isOn);
            UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        private void SetListener(UnityAction<bool> onValueChanged)
        {
            // Replaces rather than adds, so repeated Initialize calls leave at most one bound
            // listener.
            if (_boundListener != null)
            {
                _onValueChanged.RemoveListener(_boundListener);
            }

            _boundListener = onValueChanged;

            if (_boundListener != null)
            {
                _onValueChanged.AddListener(_boundListener);
            }
        }

        private void RefreshVisualState()
        {
            if (_toggleLeft)
            {
                // Off shows the left object and on shows the right one. Missing references are
                // skipped.
                _toggleLeft.SetActive(!_isOn);
            }

            if (_toggleRight)
            {
                _toggleRight.SetActive(_isOn);
            }

            // Off makes the left label fully opaque and dims the right one to 0.5; on does the
            // reverse.
            SetTextAlpha(_leftText, _isOn ? InactiveTextAlpha : ActiveTextAlpha);
            SetTextAlpha(_rightText, _isOn ? ActiveTextAlpha : InactiveTextAlpha);
        }

        private static void SetTextAlpha(TextMeshProUGUI text, float alpha)
        {
            if (!text)
            {
                return;
            }

            Color color = text.color;
            color.a = alpha;
            text.color = color;
        }

        private void RefreshDescriptionVisibility()
        {
            // Descriptions are hidden when the row cannot show them or when no pointer device is
            // present.
            if (!CanShowDescriptions() ||
                Pointer.current == null)
            {
                HideDescriptions();
                return;
            }

            Pointer pointer = Pointer.current;
            Vector2 screenPoint = pointer.position.ReadValue();
            Camera eventCamera = GetEventCamera();
            // Fast rectangle tests on the two labels decide whether the costlier raycast query
            // below is needed at all.
            bool isPointerOverLeft =
                _leftText &&
                RectTransformUtility.RectangleContainsScreenPoint(
                    _leftText.rectTransform,
                    screenPoint,
                    eventCamera);
            bool isPointerOverRight =
                _rightText &&
                RectTransformUtility.RectangleContainsScreenPoint(
                    _rightText.rectTransform,
                    screenPoint,
                    eventCamera);
            if (!isPointerOverLeft && !isPointerOverRight)
            {
                HideDescriptions();
                return;
            }

            // Built only when the pointer is over a label. The occlusion policy then checks
            // whether other UI covers that label at the pointer position.
            UIPointerSample sample = new UIPointerSample(
                screenPoint,
                pointer.deviceId,
                pointer.displayIndex.ReadValue());
            UIPointerSnapshot snapshot = _pointerQuery.Capture(in sample);
            // Each side's description is shown only while the pointer is over that label and the
            // policy allows hovering it.
            SetActiveIfChanged(
                _leftDescription,
                isPointerOverLeft &&
                UIHoverOcclusionPolicy.Evaluate(in snapshot, _leftHoverScope) ==
                    UIHoverDecision.Allowed);
            SetActiveIfChanged(
                _rightDescription,
                isPointerOverRight &&
                UIHoverOcclusionPolicy.Evaluate(in snapshot, _rightHoverScope) ==
                    UIHoverDecision.Allowed);
        }

        private bool CanShowDescriptions()
        {
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            {
                return false;
            }

            bool canCheckInteractable = true;
            // Goes through the cached groups in the order GetComponentsInParent returned them.
            // Disabled or destroyed groups are skipped.
            for (int i = 0; i < _parentCanvasGroups.Length; i++)
            {
                CanvasGroup canvasGroup = _parentCanvasGroups[i];
                if (!canvasGroup || !canvasGroup.enabled)
                {
                    continue;
                }

                // Any enabled group with near-zero alpha hides descriptions, even one above an
                // ignoreParentGroups boundary.
                if (canvasGroup.alpha <= 0.001f)
                {
                    return false;
                }

                if (!canCheckInteractable)
                {
                    continue;
                }

                if (!canvasGroup.interactable)
                {
                    return false;
                }

                // Above a group that ignores parent groups, the interactable flags of ancestors no
                // longer matter, just as for Unity canvas groups. Their alpha is still checked.
                // For example, a non-interactable ancestor above such a group does not block
                // descriptions.
                if (canvasGroup.ignoreParentGroups)
                {
                    canCheckInteractable = false;
                }
            }

            return true;
        }

        private Camera GetEventCamera()
        {
            // Screen-space overlay canvases use a null camera for screen point tests, and so does
            // a missing canvas.
            if (!_rootCanvas || _rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            // Other render modes use the canvas camera, or Camera.main when none is assigned.
            return _rootCanvas.worldCamera ? _rootCanvas.worldCamera : Camera.main;
        }

        private void CachePointerContext()
        {
            Canvas canvas = GetComponentInParent<Canvas>(true);
            _rootCanvas = canvas ? canvas.rootCanvas : null;
            _parentCanvasGroups = GetComponentsInParent<CanvasGroup>(true);
            // A scope is built only for labels that exist; a null scope goes to the occlusion
            // policy for a missing label.
            _leftHoverScope = _leftText
                ? UIHoverRaycastScope.ForGraphic(_leftText)
                : null;
            _rightHoverScope = _rightText
                ? UIHoverRaycastScope.ForGraphic(_rightText)
                : null;
        }

        private void HideDescriptions()
        {
            SetActiveIfChanged(_leftDescription, false);
            SetActiveIfChanged(_rightDescription, false);
        }

        private static void SetActiveIfChanged(GameObject target, bool active)
        {
            // Calls SetActive only on a real change, because this runs every frame from Update.
            if (target && target.activeSelf != active)
            {
                target.SetActive(active);
            }
        }
    }
}
