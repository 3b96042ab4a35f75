/*
 * Shows one tip at a time in a corner panel without blocking other input. Show cancels whatever is
 * on screen, makes the new request current and starts DisplayAsync in the background. DisplayAsync
 * prepares the content, pops the panel in, fills a timer image over unscaled time, fades out and
 * then finishes the request. _current and _displayCts are shared by Show, DisplayAsync and
 * CancelAll. A display task only changes the panel while its own request is still _current, so an
 * older task cannot hide a newer tip. Initialize must succeed first; until then each request
 * finishes as Canceled.
 */
using System;
using System.Threading;
using Animator;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sounds;
using UnityEngine.Serialization;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using StringFormatter = Utility.StringFormatter;
using TMPro;

namespace UI.Tips
{
    public sealed class TipsCorner : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private GameObject _visualRoot;
        [SerializeField] private TextMeshProUGUI _tmpHeader;
        [SerializeField] private TipsContentView _contentView;
        [SerializeField] private Image _imageFrameTimer;
        /// <summary>
        /// Seconds of unscaled time the tip stays up after popping in. At 0 the wait loop is
        /// skipped and the fade-out starts at once. FormerlySerializedAs keeps values saved under
        /// the old field name.
        /// </summary>
        [FormerlySerializedAs("_displaySeconds")]
        [SerializeField] [Min(0)] private float _autoHideSeconds = 15f;
        [SerializeField] private float _popupDuration = 0.6f;
        [SerializeField] private float _fadeDuration = 0.3f;
        [SerializeField] private float _popupOffset = 300f;
        [SerializeField] private AudioSource _notificationSource;

        /// <summary>
        /// The resting position is read once, by the first Initialize that finds _rectTransform.
        /// ResetHidden restores it only after it has been captured, so Awake leaves the position
        /// alone.
        /// </summary>
        private Vector3 _openPosition;
        private bool _positionCaptured;
        private StringFormatter.ActionTagTextBinding _headerBinding;
        private bool _acceptsRequests;
        private TipsPresentationRequest _current;
        private CancellationTokenSource _displayCts;
        public bool IsVisible => isActiveAndEnabled && _visualRoot && _visualRoot.activeInHierarchy;
        /// <summary>
        /// Turns false in OnDisable/OnDestroy, so after re-enabling, Initialize must run again
        /// before requests are accepted.
        /// </summary>
        internal bool AcceptsRequests => _acceptsRequests && isActiveAndEnabled;

        private void Awake() { ResetHidden(); }

        public void Initialize()
        {
            // Any tip already on screen is finished as Canceled before the references are checked
            // again.
            CancelAll();
            if (!_positionCaptured && _rectTransform)
            {
                _openPosition = _rectTransform.localPosition;
                _positionCaptured = true;
            }
            // Unity's bool conversion treats both unassigned and destroyed references as false, so
            // a single missing piece rejects every request.
            _acceptsRequests = _canvasGroup && _rectTransform && _visualRoot && _tmpHeader &&
                               _contentView && _contentView.HasRequiredReferences && _imageFrameTimer &&
                               _notificationSource;
            if (!_acceptsRequests)
            {
                Debug.LogError("TipsCorner has missing required references.", this);
            }
        }

        internal void Show(TipsPresentationRequest request)
        {
            // Rejected requests are still finished, so a caller awaiting Presented or Completion
            // never hangs.
            if (!AcceptsRequests || request.Token.IsCancellationRequested)
            {
                request.Finish(TipsDisplayResult.Canceled);
                return;
            }
            TipsPresentationRequest interrupted = _current;
            // A notice cut off by a request that is not a notice reports
            // InterruptedByTips; any other interruption reports Canceled.
            CancelAll(interrupted != null && interrupted.IsNotification && !request.IsNotification
                ? TipsDisplayResult.InterruptedByTips
                : TipsDisplayResult.Canceled);
            _current = request;
            // The linked token fires on the caller's cancellation or on destruction; CancelAll
            // also cancels it through _displayCts.
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(
                request.Token,
                this.GetCancellationTokenOnDestroy());
            _displayCts = cts;
            // Show returns immediately; the outcome reaches the caller only through
            // request.Finish.
            DisplayAsync(request, cts).Forget();
        }

        private async UniTask DisplayAsync(TipsPresentationRequest request, CancellationTokenSource cts)
        {
            TipsDisplayResult result = TipsDisplayResult.Canceled;
            try
            {
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, cts.Token);
                await _contentView.PrepareAsync(request.Content, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                // After every await, both the token and the identity of the current request are
                // checked. `!this` catches a destroyed component.
                if (!this || _current != request) { return; }

                SetHeader(request.Content);
                _visualRoot.SetActive(true);
                // The panel is activated fully transparent, so the fade-in starts from 0.
                _canvasGroup.alpha = 0f;
                UISoundPlayer.Instance?.PlayNotificationSE(_notificationSource);
                await ZalraliaTweenRunner.RunAsync(
                    _rectTransform,
                    cts.Token,
                    () => DOTween.Sequence().Append(UIAnimator.PopupFromRight(
                        _rectTransform,
                        _openPosition,
                        _popupDuration,
                        _popupOffset)).Join(UIAnimator.FadeIn(_canvasGroup, 0f, 1f, _fadeDuration))
                        .SetUpdate(true));
                cts.Token.ThrowIfCancellationRequested();
                if (!this || _current != request) { return; }
                // Presented turns true only once the pop-in finishes. Finish later sets it false
                // only if it was never set.
                request.Presented.TrySetResult(true);

                // Example: with 15 seconds and 0.016 s frames, the fill grows by about 0.001 per
                // frame and reaches 1 after roughly 938 frames. Unscaled time keeps the timer
                // running when timeScale is 0.
                float elapsed = 0f;
                while (elapsed < _autoHideSeconds)
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, cts.Token);
                    if (!this || _current != request) { return; }
                    elapsed += Time.unscaledDeltaTime;
                    _imageFrameTimer.fillAmount = _autoHideSeconds > 0f
                        ? Mathf.Clamp01(elapsed / _autoHideSeconds)
                        : 1f;
                }
                _imageFrameTimer.fillAmount = 1f;
                await ZalraliaTweenRunner.RunAsync(
                    _canvasGroup,
                    cts.Token,
                    () => UIAnimator.FadeOut(_canvasGroup, 1f, 0f, _fadeDuration));
                // Completed is set only after the fade-out finishes. Every early return or
                // exception leaves Canceled.
                result = TipsDisplayResult.Completed;
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the cleanup in finally is held until the end of the frame.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            }
            catch (Exception exception)
            {
                if (this) { Debug.LogException(exception, this); }
            }
            finally
            {
                // Only a task whose request is still current clears shared state. When CancelAll
                // or a newer Show has taken over, resetting here would hide the newer tip. Finish
                // uses TrySetResult, so the result CancelAll already gave (for example
                // InterruptedByTips) wins over this later Canceled.
                if (this && _current == request)
                {
                    _current = null;
                    _displayCts = null;
                    ResetHidden();
                }
                cts.Dispose();
                request.Finish(result);
            }
        }

        public void CancelAll() { CancelAll(TipsDisplayResult.Canceled); }

        private void CancelAll(TipsDisplayResult result)
        {
            // The fields are cleared before cancelling, so the cancelled DisplayAsync finds
            // _current changed and skips its own reset.
            TipsPresentationRequest current = _current;
            _current = null;
            CancellationTokenSource displayCts = _displayCts;
            _displayCts = null;
            try { displayCts?.Cancel(); }
            catch (Exception exception) { Debug.LogException(exception, this); }
            try { ResetHidden(); }
            finally { current?.Finish(result); }
        }

        private void SetHeader(TipsDisplayContent content)
        {
            // Table links in the raw header are replaced first. The callback checks _tmpHeader
            // again because it may run after the text object is gone.
            StringFormatter.ActionTagTextBinding.SetText(
                ref _headerBinding,
                this,
                StringFormatter.TableLinkReplacer.ReplaceAllLinks(content.RawHeader),
                text => { if (_tmpHeader) { _tmpHeader.text = text; } });
        }

        /// <summary>
        /// Every reference is null-checked, so this can run from Awake before Initialize. It stops
        /// the notification sound and clears the header binding and the content.
        /// </summary>
        public void ResetHidden()
        {
            _headerBinding?.Clear();
            if (_notificationSource)
            {
                _notificationSource.playOnAwake = false;
                _notificationSource.loop = false;
                _notificationSource.Stop();
            }
            if (_canvasGroup)
            {
                _canvasGroup.alpha = 0f;
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }
            if (_visualRoot) { _visualRoot.SetActive(false); }
            if (_rectTransform && _positionCaptured) { _rectTransform.localPosition = _openPosition; }
            if (_imageFrameTimer) { _imageFrameTimer.fillAmount = 0f; }
            if (_contentView) { _contentView.Clear(); }
        }

        /// <summary>
        /// The flag is cleared before CancelAll, so no new request is accepted during teardown.
        /// </summary>
        private void OnDisable() { _acceptsRequests = false; CancelAll(); }
        private void OnDestroy() { _acceptsRequests = false; CancelAll(); }
    }
}
