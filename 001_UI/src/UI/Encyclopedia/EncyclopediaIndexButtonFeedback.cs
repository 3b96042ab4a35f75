/*
 * Scales a button's target on hover and left-button press while the button is interactable, easing
 * between states with a DOTween tween on unscaled time. Pointer callbacks only update two flags
 * and call TransitionToPointerState, which picks a multiplier and passes the resulting scale to
 * StartScaleTransition. Each transition owns a cancellation source linked to the destroy token,
 * and a new target cancels the running one. Enabling or disabling drops pointer state and restores
 * the scale captured in Initialize immediately.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Scales an Index button on pointer hover and press while it is interactable.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EncyclopediaIndexButtonFeedback : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private const float MIN_TRANSITION_DURATION = 0.001f;

        [SerializeField] private Button _button;
        [SerializeField] private RectTransform _scaleTarget;
        /// <summary>
        /// The Min and Range attributes limit these only in the Inspector; AnimateScaleAsync clamps
        /// the duration again.
        /// </summary>
        [SerializeField, Min(1f)] private float _hoverScaleMultiplier = 1.025f;
        [SerializeField, Range(0f, 1f)] private float _pressedScaleMultiplier = 0.975f;
        [SerializeField, Min(0.001f)] private float _transitionDuration = 0.05f;

        /// <summary>
        /// Captured once in Initialize; every target is this times 1, the hover factor or the
        /// pressed factor.
        /// </summary>
        private Vector3 _authoredScale;
        /// <summary>
        /// Latest scale asked for, used to skip redundant transitions and as the value a finishing
        /// transition snaps to.
        /// </summary>
        private Vector3 _requestedScale;
        private bool _isInitialized;
        private bool _pointerInside;
        private bool _pointerDown;
        private CancellationTokenSource _transitionCancellation;

        private void Awake()
        {
            Initialize();
        }

        private void OnEnable()
        {
            if (!_isInitialized) Initialize();
            ResetPointerStateAndScale();
        }

        private void OnDisable()
        {
            ResetPointerStateAndScale();
        }

        private void OnDestroy()
        {
            CancelCurrentTransition();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Entering a non-interactable button still clears both flags, so any leftover hover or
            // press scale eases back.
            if (!CanShowPointerFeedback())
            {
                _pointerInside = false;
                _pointerDown = false;
                TransitionToPointerState();
                return;
            }

            _pointerInside = true;
            TransitionToPointerState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _pointerInside = false;
            _pointerDown = false;
            TransitionToPointerState();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Presses from other mouse buttons, or while the button is not interactable, change
            // nothing.
            if (!IsLeftButton(eventData) || !CanShowPointerFeedback())
                return;

            _pointerInside = true;
            _pointerDown = true;
            TransitionToPointerState();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!IsLeftButton(eventData))
                return;

            _pointerDown = false;
            if (!CanShowPointerFeedback()) _pointerInside = false;
            TransitionToPointerState();
        }

        private void Initialize()
        {
            if (!_button || !_scaleTarget)
                throw new InvalidOperationException("EncyclopediaIndexButtonFeedback dependencies are not assigned.");

            _authoredScale = _scaleTarget.localScale;
            _requestedScale = _authoredScale;
            _isInitialized = true;
        }

        private bool CanShowPointerFeedback()
        {
            return isActiveAndEnabled && _button && _button.IsInteractable();
        }

        private static bool IsLeftButton(PointerEventData eventData)
        {
            return eventData == null || eventData.button == PointerEventData.InputButton.Left;
        }

        private void TransitionToPointerState()
        {
            if (!_isInitialized || !_scaleTarget) return;

            var multiplier = 1f;
            // Pressed wins over hover. With the defaults and an authored scale of (1,1,1), hover
            // gives 1.025 on each axis and press gives 0.975.
            if (CanShowPointerFeedback())
            {
                if (_pointerDown) multiplier = _pressedScaleMultiplier;
                else if (_pointerInside) multiplier = _hoverScaleMultiplier;
            }

            StartScaleTransition(_authoredScale * multiplier);
        }

        private void StartScaleTransition(Vector3 targetScale)
        {
            // A live transition already heading to this scale keeps running, and an idle target
            // already at it needs no tween.
            if (_transitionCancellation != null &&
                !_transitionCancellation.IsCancellationRequested &&
                _requestedScale == targetScale) return;
            if (_transitionCancellation == null && _requestedScale == targetScale &&
                _scaleTarget.localScale == targetScale) return;

            _requestedScale = targetScale;
            CancelCurrentTransition();
            var transitionCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
            _transitionCancellation = transitionCancellation;
            AnimateScaleAsync(targetScale, transitionCancellation).Forget();
        }

        private async UniTask AnimateScaleAsync(
            Vector3 targetScale,
            CancellationTokenSource transitionCancellation)
        {
            try
            {
                // The duration is floored at 0.001 s, and the tween ignores Unity's time scale, so
                // it still plays while time is paused.
                await Utility.ZalraliaTweenRunner.RunAsync(_scaleTarget,
                    transitionCancellation.Token,
                    () => _scaleTarget
                        .DOScale(targetScale, Mathf.Max(_transitionDuration, MIN_TRANSITION_DURATION))
                        .SetEase(DG.Tweening.Ease.OutQuad)
                        .SetUpdate(isIndependentUpdate: true));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // Only the transition still recorded as current clears the field and snaps to the
                // latest requested scale. One already replaced leaves the newer transition
                // untouched and just disposes its own source.
                if (_transitionCancellation == transitionCancellation)
                {
                    _transitionCancellation = null;
                    if (this && _scaleTarget) _scaleTarget.localScale = _requestedScale;
                }
                transitionCancellation.Dispose();
            }
        }

        private void ResetPointerStateAndScale()
        {
            _pointerInside = false;
            _pointerDown = false;
            if (!_isInitialized || !_scaleTarget) return;

            // The requested scale is set before cancelling, so the cancelled transition's finally
            // block snaps to the authored scale rather than an old target.
            _requestedScale = _authoredScale;
            CancelCurrentTransition();
            _scaleTarget.localScale = _authoredScale;
        }

        private void CancelCurrentTransition()
        {
            // Only cancels; the transition's own finally block clears the field.
            if (_transitionCancellation == null || _transitionCancellation.IsCancellationRequested) return;
            _transitionCancellation.Cancel();
        }
    }
}
