/*
 * Shows modal tips one at a time from a FIFO queue and pauses the game while one is up. Enqueue
 * adds a request and starts ProcessQueueAsync if no loop is running; the loop awaits DisplayAsync
 * for each request. Each display takes an input presentation session and pauses through the owner
 * passed to Initialize. It then pops in, fills a progress image over _acknowledgeDelaySeconds,
 * enables the acknowledge button and waits for a click. CancelAll bumps _queueVersion and
 * _inputVersion so that loops and delayed releases already running turn into no-ops. It also
 * finishes the current request and every pending request as Canceled. _ownsPause pairs each Pause
 * sent to the owner with one ExitPause.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Animator;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sounds;
using UnityEngine.Serialization;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using R3;
using StringFormatter = Utility.StringFormatter;
using TMPro;
using UnityEngine.EventSystems;

namespace UI.Tips
{
    public sealed class TipsPause : MonoBehaviour, GameState.IPauseSource
    {
        [FormerlySerializedAs("_displaySeconds")]
        [SerializeField] [Min(0)] private float _acknowledgeDelaySeconds = 3f;
        [SerializeField] private float _popupDuration = 0.6f;
        [SerializeField] private float _fadeDuration = 0.3f;
        [SerializeField] private float _popupOffset = 300f;

        [SerializeField] private UIInputView _inputView;
        /// <summary>
        /// Session id returned by BeginPresentation, passed back when the presentation is marked
        /// Visible or Hidden.
        /// </summary>
        private long _inputSession;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private GameObject _visualRoot;
        [SerializeField] private CanvasGroup _backgroundCanvasGroup;
        [SerializeField] private RectTransform _popupContent;
        [SerializeField] private GraphicRaycaster _raycaster;
        [SerializeField] private CellComponents _acknowledgeCell;
        [SerializeField] private CanvasGroup _acknowledgeCanvasGroup;
        [SerializeField] private TextMeshProUGUI _tmpHeader;
        [SerializeField] private TipsContentView _contentView;
        [SerializeField] private Image _progressToClick;
        private readonly Queue<TipsPresentationRequest> _pending = new();
        private GameState.IPauseSource _pauseOwner;
        /// <summary>
        /// True between a Pause sent to _pauseOwner and the matching ExitPause. This makes repeated
        /// calls no-ops.
        /// </summary>
        private bool _ownsPause;
        private StringFormatter.ActionTagTextBinding _headerBinding;
        private bool _acceptsRequests;
        private bool _processing;
        private bool _visible;
        private bool _canAcknowledge;
        private bool _positionCaptured;
        /// <summary>
        /// Bumped by CancelAll. A queue loop started with an older value stops at its next check.
        /// </summary>
        private int _queueVersion;
        /// <summary>
        /// Stays true for the rest of the frame after a click, so BlocksBackgroundInput still holds
        /// once the popup is hidden.
        /// </summary>
        private bool _consumingAcknowledgement;
        /// <summary>
        /// Bumped by each Acknowledge and by CancelAll, so only the newest
        /// ReleaseAcceptedInputAsync clears the flag.
        /// </summary>
        private int _inputVersion;
        private Vector3 _openPosition;
        private IDisposable _buttonSubscription;
        private CancellationTokenSource _displayCts;
        private TipsPresentationRequest _current;
        /// <summary>
        /// A new source is made for each display once the delay ends. Acknowledge completes it and
        /// the display's finally clears it.
        /// </summary>
        private UniTaskCompletionSource _acknowledgement;

        public bool IsVisible => _visible && isActiveAndEnabled && _visualRoot && _visualRoot.activeInHierarchy;
        /// <summary>
        /// True while the popup is up and during the frame of the click that closed it.
        /// </summary>
        public bool BlocksBackgroundInput => isActiveAndEnabled && (IsVisible || _consumingAcknowledgement);
        /// <summary>
        /// The owner must still be alive: a destroyed Unity object counts as gone.
        /// </summary>
        internal bool AcceptsRequests => _acceptsRequests && isActiveAndEnabled && IsOwnerAlive();

        private void Awake() { ResetHidden(); }

        private void LateUpdate()
        {
            // When the root was deactivated elsewhere or the pause owner died while shown,
            // everything is cancelled, so the pause and input session are released.
            if (_visible && (!IsVisible || !IsOwnerAlive())) { CancelAll(); }
        }

        public void Initialize(GameState.IPauseSource pauseOwner)
        {
            CancelAll();
            _pauseOwner = pauseOwner;
            if (!_positionCaptured && _popupContent)
            {
                _openPosition = _popupContent.localPosition;
                _positionCaptured = true;
            }
            _acceptsRequests = _canvasGroup && _visualRoot && _backgroundCanvasGroup && _popupContent &&
                               _raycaster && _acknowledgeCell && _acknowledgeCell.GetButton() &&
                               _acknowledgeCanvasGroup && _tmpHeader &&
                               _contentView && _contentView.HasRequiredReferences && _progressToClick;
            // The old subscription is disposed first, so repeated Initialize calls don't react to
            // one click twice.
            _buttonSubscription?.Dispose();
            _buttonSubscription = null;
            if (_acceptsRequests) { _buttonSubscription = _acknowledgeCell.GetButton().OnClickAsObservable().Subscribe(_ => Acknowledge()); }
            else { Debug.LogError("TipsPause has missing required references.", this); }
        }

        internal void Enqueue(TipsPresentationRequest request)
        {
            if (!AcceptsRequests || request.Token.IsCancellationRequested)
            {
                request.Finish(TipsDisplayResult.Canceled);
                return;
            }
            _pending.Enqueue(request);
            // The loop receives the version current at the time it starts, so a later CancelAll
            // can end it.
            if (!_processing) { ProcessQueueAsync(_queueVersion).Forget(); }
        }

        private async UniTask ProcessQueueAsync(int version)
        {
            // Example: loop v3 is awaiting a display. CancelAll raises the version to 4 and clears
            // _processing, and Enqueue starts loop v4. When v3 wakes, its while check fails, and
            // its finally sees 3 ≠ 4 and leaves v4's flag set.
            _processing = true;
            try
            {
                while (this && version == _queueVersion && AcceptsRequests && _pending.Count > 0)
                {
                    TipsPresentationRequest request = _pending.Dequeue();
                    // Requests cancelled while waiting in the queue are finished without being
                    // shown.
                    if (request.Token.IsCancellationRequested)
                    {
                        request.Finish(TipsDisplayResult.Canceled);
                        continue;
                    }
                    _current = request;
                    CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(
                        request.Token,
                        this.GetCancellationTokenOnDestroy());
                    _displayCts = cts;
                    // Awaiting here keeps displays strictly one after another.
                    await DisplayAsync(request, cts);
                }
            }
            finally { if (version == _queueVersion) { _processing = false; } }
        }

        private async UniTask DisplayAsync(TipsPresentationRequest request, CancellationTokenSource cts)
        {
            TipsDisplayResult result = TipsDisplayResult.Canceled;
            try
            {
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, cts.Token);
                await _contentView.PrepareAsync(request.Content, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (!this || _current != request) { return; }

                SetHeader(request.Content);
                _visualRoot.SetActive(true);
                _visible = true;
                if (!_inputView || _inputView.Router == null)
                { throw new InvalidOperationException("Tips input view is missing."); }
                _inputSession = _inputView.BeginPresentation();
                // Clears the current selection, so no background control keeps focus behind the
                // modal.
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
                _canvasGroup.alpha = 1f;
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;
                _raycaster.enabled = true;
                // The background starts transparent but already catches raycasts, so clicks are
                // blocked during its fade-in.
                _backgroundCanvasGroup.alpha = 0f;
                _backgroundCanvasGroup.blocksRaycasts = true;
                SetAcknowledgementAvailable(false);
                // The pause is taken before the notification, so subscribers see IsVisible true
                // together with a paused game.
                Pause(this);
                TipsInputPolicy.NotifyBlockStateChanged();
                UISoundPlayer.Instance?.PlayNotificationSE(true);
                // Both tweens run at once and use unscaled time (SetUpdate(true)), so they don't
                // depend on Time.timeScale.
                await UniTask.WhenAll(
                    ZalraliaTweenRunner.RunAsync(
                        _backgroundCanvasGroup,
                        cts.Token,
                        () => _backgroundCanvasGroup.DOFade(1f, _fadeDuration).SetUpdate(true)),
                    ZalraliaTweenRunner.RunAsync(
                        _popupContent,
                        cts.Token,
                        () => UIAnimator.PopupFromBelow(_popupContent, _openPosition, _popupDuration, _popupOffset)
                            .SetUpdate(true)));
                cts.Token.ThrowIfCancellationRequested();
                if (!this || _current != request) { return; }
                _inputView.SetPresentation(_inputSession, UIPresentationPhase.Visible);
                request.Presented.TrySetResult(true);

                // Example: with 3 seconds at 60 fps, the fill grows about 0.0056 per frame and the
                // button enables after about 180 frames.
                float elapsed = 0f;
                while (elapsed < _acknowledgeDelaySeconds)
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, cts.Token);
                    if (!this || _current != request) { return; }
                    elapsed += Time.unscaledDeltaTime;
                    _progressToClick.fillAmount = _acknowledgeDelaySeconds > 0f
                        ? Mathf.Clamp01(elapsed / _acknowledgeDelaySeconds)
                        : 1f;
                }
                _progressToClick.fillAmount = 1f;
                _acknowledgement = new UniTaskCompletionSource();
                SetAcknowledgementAvailable(true);
                // AttachExternalCancellation ends the wait with cancellation when cts fires, even
                // though the click never comes.
                await _acknowledgement.Task.AttachExternalCancellation(cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                result = TipsDisplayResult.Completed;
            }
            catch (OperationCanceledException)
            {
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            }
            catch (Exception exception)
            {
                if (this) { Debug.LogException(exception, this); }
            }
            finally
            {
                // Only a task whose request is still current clears shared state. If CancelAll
                // already ran, it has done the reset and finished the request, and the later
                // Finish here is ignored.
                if (this && _current == request)
                {
                    _current = null;
                    _displayCts = null;
                    _acknowledgement = null;
                    ResetHidden();
                }
                cts.Dispose();
                request.Finish(result);
            }
        }

        private void Acknowledge()
        {
            // Clicks before the delay ends, while hidden, or after cancellation do nothing.
            if (!_canAcknowledge || !IsVisible || _acknowledgement == null) { return; }
            UniTaskCompletionSource completion = _acknowledgement;
            // The flag is set before ResetHidden. ResetHidden then sees input still blocked and
            // skips its notification, which ReleaseAcceptedInputAsync sends at the end of the
            // frame.
            _consumingAcknowledgement = true;
            int version = ++_inputVersion;
            ReleaseAcceptedInputAsync(version).Forget();
            UISoundPlayer.Instance?.PlayConfirmSE(true);
            ResetHidden();
            // Completing last resumes DisplayAsync with result Completed. Its finally calls
            // ResetHidden again, which changes nothing visible.
            completion.TrySetResult();
        }

        private async UniTask ReleaseAcceptedInputAsync(int version)
        {
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            // A newer Acknowledge or a CancelAll in the meantime changed _inputVersion, so this
            // stale release leaves the flag alone.
            if (this && version == _inputVersion)
            {
                _consumingAcknowledgement = false;
                TipsInputPolicy.NotifyBlockStateChanged();
            }
        }

        private void SetAcknowledgementAvailable(bool available)
        {
            _canAcknowledge = available;
            if (_acknowledgeCanvasGroup)
            {
                // Unavailable means dimmed to half alpha and not clickable.
                _acknowledgeCanvasGroup.alpha = available ? 1f : 0.5f;
                _acknowledgeCanvasGroup.interactable = available;
            }
            if (_acknowledgeCell && _acknowledgeCell.GetButton())
            { _acknowledgeCell.GetButton().interactable = available; }
        }

        public void CancelAll()
        {
            _queueVersion++;
            // Cleared directly so the next Enqueue starts a fresh loop, instead of waiting for the
            // stale one to leave.
            _processing = false;
            _inputVersion++;
            _consumingAcknowledgement = false;
            TipsPresentationRequest current = _current;
            _current = null;
            CancellationTokenSource displayCts = _displayCts;
            _displayCts = null;
            _acknowledgement = null;
            try { displayCts?.Cancel(); }
            catch (Exception exception) { Debug.LogException(exception, this); }
            try { ResetHidden(); }
            finally
            {
                // The current request is finished before the drained queue. Both run in finally,
                // so ResetHidden throwing cannot leave callers waiting.
                current?.Finish(TipsDisplayResult.Canceled);
                while (_pending.Count > 0) { _pending.Dequeue().Finish(TipsDisplayResult.Canceled); }
            }
        }

        private void SetHeader(TipsDisplayContent content)
        {
            StringFormatter.ActionTagTextBinding.SetText(
                ref _headerBinding,
                this,
                StringFormatter.TableLinkReplacer.ReplaceAllLinks(content.RawHeader),
                text => { if (_tmpHeader) { _tmpHeader.text = text; } });
        }

        /// <summary>
        /// The presentation is marked Hidden before the try. The finally always releases the pause,
        /// even if a UI step throws.
        /// </summary>
        public void ResetHidden()
        {
            _headerBinding?.Clear();
            _visible = false;
            if (_inputView && _inputView.Router != null)
            {
                _inputView.SetPresentation(_inputSession, UIPresentationPhase.Hidden);
            }
            try
            {
                SetAcknowledgementAvailable(false);
                if (_canvasGroup)
                {
                    _canvasGroup.alpha = 0f;
                    _canvasGroup.interactable = false;
                    _canvasGroup.blocksRaycasts = false;
                }
                if (_raycaster) { _raycaster.enabled = false; }
                if (_visualRoot) { _visualRoot.SetActive(false); }
                if (_backgroundCanvasGroup)
                {
                    _backgroundCanvasGroup.alpha = 0f;
                    _backgroundCanvasGroup.blocksRaycasts = false;
                }
                if (_progressToClick)
                {
                    _progressToClick.raycastTarget = false;
                    _progressToClick.fillAmount = 0f;
                }
                if (_popupContent && _positionCaptured) { _popupContent.localPosition = _openPosition; }
                if (_contentView) { _contentView.Clear(); }
            }
            finally
            {
                ExitPause(this);
                // No false is sent while an acknowledgement is being consumed;
                // ReleaseAcceptedInputAsync sends it later.
                if (!BlocksBackgroundInput) { TipsInputPolicy.NotifyBlockStateChanged(); }
            }
        }

        /// <summary>
        /// Forwards a single pause to the owner, with this component as the source, until
        /// ExitPause. Without a live owner it throws, and DisplayAsync logs that.
        /// </summary>
        public void Pause(GameState.IPauseSource source)
        {
            if (_ownsPause) { return; }
            if (!IsOwnerAlive()) { throw new InvalidOperationException("TipsPause requires a live pause owner."); }
            _ownsPause = true;
            _pauseOwner.Pause(this);
        }

        public void ExitPause(GameState.IPauseSource source)
        {
            // The flag is cleared even when the owner is gone, so a later Pause can go through.
            if (!_ownsPause) { return; }
            _ownsPause = false;
            if (IsOwnerAlive()) { _pauseOwner.ExitPause(this); }
        }

        /// <summary>
        /// A non-Unity owner counts as alive when non-null; a Unity object also has to pass the
        /// destroyed-object check.
        /// </summary>
        private bool IsOwnerAlive() { return _pauseOwner != null && (_pauseOwner is not UnityEngine.Object owner || owner); }

        /// <summary>
        /// Forwards the raycast only while the popup is up and catching rays; otherwise results are
        /// left untouched.
        /// </summary>
        public void Raycast(PointerEventData data, List<RaycastResult> results)
        {
            if (IsVisible && _raycaster && _raycaster.enabled && _canvasGroup.blocksRaycasts)
            { _raycaster.Raycast(data, results); }
        }

        private void OnDisable() { _acceptsRequests = false; CancelAll(); }
        /// <summary>
        /// The click subscription is disposed only here, since Initialize can rebuild it after a
        /// disable.
        /// </summary>
        private void OnDestroy() { _acceptsRequests = false; CancelAll(); _buttonSubscription?.Dispose(); }
    }
}
