/*
 * Shows and hides a preparation panel with DOTween fades and a slide, together with an
 * input-blocking background. EnableUI serializes animations: each call bumps a version counter,
 * cancels the running animation and waits for its completion before starting, so one tween drives
 * the panel at a time. A call that has been superseded throws OperationCanceledException.
 * InitializeHidden validates both canvas groups and sets the hidden, non-interactive state.
 * OnDisable and OnDestroy invalidate any running animation and hide the blocker.
 */
using System;
using System.Threading;
using Animator;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using Utility;

namespace UI.OfficeUI
{
    public class PatronSelectionUIManagerAnimator : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private CanvasGroup _inputBlockerCanvasGroup;

        private readonly Vector3 _openPosition = Vector3.zero;
        /// <summary>
        /// Evaluated when the component is constructed: one screen height below the origin.
        /// </summary>
        private readonly Vector3 _belowPosition = Screen.height * Vector3.down;

        /// <summary>
        /// Cancels the current animation; a new EnableUI call cancels it before starting its own.
        /// </summary>
        private CancellationTokenSource _animationCancellation;
        /// <summary>
        /// Completed in EnableUI's finally block; the next call awaits it before touching shared
        /// state.
        /// </summary>
        private UniTaskCompletionSource _animationCompletion;
        /// <summary>
        /// Compared after each await, so an older call sees a mismatch and abandons its work.
        /// </summary>
        private int _animationVersion;

        public void InitializeHidden()
        {
            if (!_canvasGroup || !_inputBlockerCanvasGroup)
            {
                throw new InvalidOperationException("Preparation body and input background must be authored.");
            }

            StopAndHideInputBackground();
            SetInputEnabled(false);
        }

        private void OnDisable()
        {
            StopAndHideInputBackground();
        }

        private void OnDestroy()
        {
            StopAndHideInputBackground();
        }

        private void StopAndHideInputBackground()
        {
            // Bumping the version makes any in-flight EnableUI fail its check after its next
            // await.
            _animationVersion++;
            _animationCancellation?.Cancel();
            HideInputBackground();
        }

        private void HideInputBackground()
        {
            if (!_inputBlockerCanvasGroup)
            {
                return;
            }

            // The blocker is fully transparent, stops taking raycasts and is deactivated.
            _inputBlockerCanvasGroup.alpha = 0f;
            _inputBlockerCanvasGroup.interactable = false;
            _inputBlockerCanvasGroup.blocksRaycasts = false;
            _inputBlockerCanvasGroup.gameObject.SetActive(false);
        }

        public void SetInputEnabled(bool enabled)
        {
            // Returns without effect when the body group is missing.
            if (!_canvasGroup)
            {
                return;
            }

            _canvasGroup.interactable = enabled;
            _canvasGroup.blocksRaycasts = enabled;
        }

        public async UniTask EnableUI(bool isEnable, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Version captured for this call; e.g. if this call holds 3 and a later call bumps the
            // counter to 4, this call's checks fail and it throws.
            var version = ++_animationVersion;
            var previousCancellation = _animationCancellation;
            var previousCompletion = _animationCompletion;
            previousCancellation?.Cancel();
            if (previousCompletion != null)
            {
                // Waits until the previous call's finally has cleared its fields, so that cleanup
                // cannot overwrite the fields set below.
                await previousCompletion.Task;
            }

            ct.ThrowIfCancellationRequested();
            // `!this` is Unity's destroyed-object check; a newer call or a stop also invalidates
            // this one.
            if (!this || version != _animationVersion)
            {
                throw new OperationCanceledException(ct);
            }

            // Linked so that either the caller's token or a later call's Cancel stops the tween;
            // it is disposed when the method exits.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var completion = new UniTaskCompletionSource();
            _animationCancellation = cancellation;
            _animationCompletion = completion;
            try
            {
                var canvasTransform = _canvasGroup.transform;
                if (isEnable)
                {
                    _canvasGroup.gameObject.SetActive(true);
                    SetInputEnabled(true);
                    // The blocker starts transparent but blocks raycasts at once, then fades in
                    // alongside the panel.
                    _inputBlockerCanvasGroup.alpha = 0f;
                    _inputBlockerCanvasGroup.interactable = false;
                    _inputBlockerCanvasGroup.blocksRaycasts = true;
                    _inputBlockerCanvasGroup.gameObject.SetActive(true);
                }
                else
                {
                    SetInputEnabled(false);
                    canvasTransform.position = _belowPosition;
                }
                await ZalraliaTweenRunner.RunAsync(this, cancellation.Token, () =>
                {
                    var sequence = isEnable
                        ? DOTween.Sequence()
                            .Append(UIAnimator.FadeIn(_canvasGroup, 0f, 1f, 0.3f))
                            .Join(UIAnimator.PopupFromBelow(canvasTransform, _openPosition))
                        : DOTween.Sequence()
                            .Append(UIAnimator.FadeOut(_canvasGroup, 1f, 0f, 0.3f));
                    // The blocker fade uses the sequence's duration so both finish together;
                    // fading out starts from the current alpha so an interrupted fade-in does not
                    // jump.
                    sequence.Join(isEnable
                        ? UIAnimator.FadeIn(_inputBlockerCanvasGroup, 0f, 1f, sequence.Duration())
                        : UIAnimator.FadeOut(_inputBlockerCanvasGroup, _inputBlockerCanvasGroup.alpha, 0f, sequence.Duration()));
                    // SetUpdate(true) runs the tween on unscaled time, and the link kills it when
                    // this object is disabled.
                    return sequence.SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDisable);
                });
                cancellation.Token.ThrowIfCancellationRequested();
                if (!this || version != _animationVersion)
                {
                    throw new OperationCanceledException(ct);
                }
                // The panel is deactivated only after a hide animation finishes without being
                // superseded.
                if (!isEnable)
                {
                    HideInputBackground();
                    _canvasGroup.gameObject.SetActive(false);
                }
            }
            catch
            {
                // Only the current call resets the visuals; a superseded call leaves them to the
                // newer call.
                if (this && version == _animationVersion)
                {
                    SetInputEnabled(false);
                    HideInputBackground();
                    _canvasGroup.gameObject.SetActive(false);
                }
                throw;
            }
            finally
            {
                // Fields are cleared only while they still refer to this call's objects.
                if (ReferenceEquals(_animationCancellation, cancellation))
                {
                    _animationCancellation = null;
                    _animationCompletion = null;
                    // If the object was disabled during the animation, the blocker is hidden so it
                    // is not left blocking input.
                    if (this && !isActiveAndEnabled)
                    {
                        HideInputBackground();
                    }
                }
                // Runs on success, failure and cancellation alike, so a waiting next call is
                // always released.
                completion.TrySetResult();
            }
        }
    }
}
