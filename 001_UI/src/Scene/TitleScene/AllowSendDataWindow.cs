/*
 * Shows a telemetry consent prompt with allow and decline buttons. A click stores the choice
 * through TelemetryConsentProvider, hides the window, waits for that button's sound to stop, and
 * then completes the one task that every WaitUntilClosedAsync caller awaits. The _isSelecting flag
 * ignores further clicks while a choice is in progress. A failed save logs the error and shows the
 * window again so the player can retry.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Telemetry;
using UnityEngine;
using UnityEngine.UI;

namespace Scene.TitleScene
{
    public sealed class AllowSendDataWindow : TitleStartupWindow
    {
        [SerializeField] private Button _allowButton;
        [SerializeField] private Button _declineButton;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private AudioSource _allowAudioSource;
        [SerializeField] private AudioSource _declineAudioSource;

        /// <summary>
        /// Completed at most once, so every caller of WaitUntilClosedAsync awaits the same result.
        /// </summary>
        private readonly UniTaskCompletionSource _completionSource = new();
        private bool _isSelecting;

        private void Awake()
        {
            _allowButton.onClick.AddListener(Allow);
            _declineButton.onClick.AddListener(Decline);
            SetVisible(true);
        }

        public override UniTask WaitUntilClosedAsync(CancellationToken cancellationToken)
        {
            // Cancelling this token ends only that caller's wait; the shared completion source
            // stays pending.
            return _completionSource.Task.AttachExternalCancellation(cancellationToken);
        }

        private void Allow()
        {
            SelectAsync(true, _allowAudioSource, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private void Decline()
        {
            SelectAsync(false, _declineAudioSource, this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTask SelectAsync(
            bool allowSendData,
            AudioSource audioSource,
            CancellationToken cancellationToken)
        {
            // A second click during a selection is dropped; the flag is cleared again only on the
            // failure path.
            if (_isSelecting)
            {
                return;
            }

            _isSelecting = true;
            SetInteractable(false);

            try
            {
                if (!TelemetryConsentProvider.TrySetEnabled(allowSendData))
                {
                    throw new System.InvalidOperationException(
                        "The telemetry consent could not be saved.");
                }

                // Hiding before the waits makes the window vanish at once, even if the click sound
                // is still playing.
                SetVisible(false);
                await UniTask.Yield(cancellationToken);

                if (audioSource && audioSource.isPlaying)
                {
                    // The condition re-checks the source for truthiness because it may be
                    // destroyed during the wait.
                    await UniTask.WaitWhile(
                        () => audioSource && audioSource.isPlaying,
                        PlayerLoopTiming.Update,
                        cancellationToken);
                }

                _completionSource.TrySetResult();
            }
            catch (System.OperationCanceledException ex)
            {
                // After cancellation _isSelecting stays true and the window stays hidden, so no
                // further choice can be made.
                _completionSource.TrySetCanceled(ex.CancellationToken);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to save the telemetry consent.\n{ex}");
                _isSelecting = false;
                // Also makes the buttons interactable again, because SetVisible passes its flag on
                // to SetInteractable.
                SetVisible(true);
            }
        }

        private void SetVisible(bool visible)
        {
            SetInputPresented(visible);
            // Alpha 0 with raycasts off hides the window while its GameObject stays active.
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            SetInteractable(visible);
        }

        private void SetInteractable(bool interactable)
        {
            _canvasGroup.interactable = interactable;
            _allowButton.interactable = interactable;
            _declineButton.interactable = interactable;
        }

        private void OnDestroy()
        {
            _allowButton.onClick.RemoveListener(Allow);
            _declineButton.onClick.RemoveListener(Decline);
        }
    }
}
