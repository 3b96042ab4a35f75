/*
 * Shows short notifications in one central panel, one at a time. RequestDisplay gives each request
 * an increasing id and puts it into one of two single-entry slots. A request whose priority is at
 * least that of the queued or active one goes to the replacement slot and cancels the running
 * display. A lower-priority request goes to the pending slot. ProcessRequestsAsync drains the
 * replacement slot before the pending one and runs each display under its own cancellation source
 * linked to the object's destruction. DisplayEvents publishes ReadableHalfway for shown requests
 * and Canceled for any request that is displaced from a slot or whose display does not finish.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using R3;
using Sounds;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.ZALRALIAApp;

namespace UI
{
    /// <summary>
    /// ゲーム中央に短い通知を表示するUI。
    /// ポータル取得、税金予告、税金発生、チュートリアル完了の通知を一つの表示枠に直列で処理する。
    /// </summary>
    public class CenterMessageUI : MonoBehaviour
    {
        /// <summary>
        /// Returned when a request is refused; real ids start at 1 because _nextRequestId is
        /// pre-incremented from 0, so this value never names a real request.
        /// </summary>
        public const long InvalidRequestId = 0L;
        /// <summary>
        /// Fraction of the timer at which ReadableHalfway is sent; with a 5 second _displayDuration
        /// it fires once 2.5 seconds of readable time have passed.
        /// </summary>
        private const float ReadableHalfwayProgress = 0.5f;

        /// <summary>
        /// 現在有効な CenterMessageUI。
        /// </summary>
        public static CenterMessageUI Instance { get; private set; }

        /// <summary>
        /// 通知表示の可読到達・キャンセルを伝えるイベント。
        /// </summary>
        public Observable<CenterMessageDisplayEvent> DisplayEvents => _displayEvents;

        /// <summary>
        /// Every reference below is checked by ValidateReferences in Awake; if any is missing the
        /// object is deactivated and never initialized.
        /// </summary>
        [Header("References")]
        [SerializeField] private RectTransform _rootRectTransform;
        [SerializeField] private Image _background;
        [SerializeField] private CanvasGroup _rootCanvasGroup;
        [SerializeField] private TMP_Text _tmpHeader;
        [SerializeField] private CanvasGroup _headerCanvasGroup;
        [SerializeField] private TMP_Text _tmpBody;
        [SerializeField] private CanvasGroup _bodyCanvasGroup;
        [SerializeField] private Image _imageTimer;
        [SerializeField] private Image _warningIcon;
        [SerializeField] private RectTransform _compactAnchor;

        /// <summary>
        /// Each duration is clamped to zero or more where it is used, and every tween and delay
        /// here runs on unscaled time.
        /// </summary>
        [Header("Animation Durations (Temporary tuning values)")]
        [SerializeField, Min(0f)] private float _panelExpandDuration = 0.3f;
        [SerializeField, Min(0f)] private float _textRevealDuration = 0.2f;
        [SerializeField, Min(0f)] private float _bodyRevealDelay = 0.5f;
        [SerializeField, Min(0f)] private float _compactDelay = 1f;
        [SerializeField, Min(0f)] private float _compactDuration = 0.5f;
        [SerializeField, Min(0f)] private float _displayDuration = 5f;
        [SerializeField, Min(0f)] private float _hideDuration = 0.5f;
        /// <summary>
        /// Total time for all blinks; PlayWarningPrefixAsync splits it into an on and an off phase
        /// per blink.
        /// </summary>
        [SerializeField, Min(0f)] private float _warningBlinkDuration = 0.4f;
        [SerializeField, Min(0f)] private float _warningPostBlinkDelay = 0.5f;
        [SerializeField, Min(1)] private int _warningBlinkCount = 2;
        /// <summary>
        /// Vertical start offset that ResetVisualState applies to the header and body, so
        /// RevealTextAsync slides them back to their default positions; -5 starts them 5 units
        /// below.
        /// </summary>
        [SerializeField] private float _textRevealOffsetY = -5f;

        /// <summary>
        /// Completed in OnDestroy, so subscribers see the stream end when the UI is destroyed.
        /// </summary>
        private readonly Subject<CenterMessageDisplayEvent> _displayEvents = new();

        /// <summary>
        /// Parent of the panel, needed by CompactAsync to turn the compact anchor's world position
        /// into the parent's local space.
        /// </summary>
        private RectTransform _rootParentRectTransform;
        /// <summary>
        /// The default layout fields below are captured once in Awake and restored by
        /// ResetVisualState after every display.
        /// </summary>
        private Vector2 _defaultRootAnchorMin;
        private Vector2 _defaultRootAnchorMax;
        private Vector2 _defaultRootAnchoredPosition;
        private Vector2 _defaultRootSizeDelta;
        private Vector3 _defaultRootScale;
        private Vector2 _defaultHeaderPosition;
        private Vector2 _defaultBodyPosition;
        private Color _defaultHeaderColor;
        private Color _defaultBodyColor;
        private CancellationToken _destroyToken;
        /// <summary>
        /// Source for the display now running; RequestDisplay and OnDestroy cancel it through
        /// CancelActiveDisplay.
        /// </summary>
        private CancellationTokenSource _activeDisplayCts;
        /// <summary>
        /// Set only while a display runs; RequestDisplay compares against it when no replacement is
        /// queued.
        /// </summary>
        private CenterMessageRequest? _activeRequest;
        /// <summary>
        /// Taken first by TryTakeNextRequest; holds the latest request that won the priority check.
        /// </summary>
        private CenterMessageRequest? _replacementRequest;
        /// <summary>
        /// Waits until the current display ends; a newer lower-priority request overwrites it and
        /// the older one is reported as Canceled.
        /// </summary>
        private CenterMessageRequest? _pendingRequest;
        private bool _isInitialized;
        /// <summary>
        /// Set synchronously when ProcessRequestsAsync starts, so only one processing loop runs at
        /// a time.
        /// </summary>
        private bool _isProcessing;
        private long _nextRequestId;

        /// <summary>
        /// Immutable snapshot of one request, stored in the slots and handed to the display steps.
        /// </summary>
        private readonly struct CenterMessageRequest
        {
            public CenterMessageRequest(
                long requestId,
                CenterMessageCategory category,
                string header,
                string body)
            {
                RequestId = requestId;
                Category = category;
                Header = header;
                Body = body;
            }

            public long RequestId { get; }
            public CenterMessageCategory Category { get; }
            public string Header { get; }
            public string Body { get; }
        }

        /// <summary>
        /// Warning adds the blink prefix, red text and a hidden background before the panel
        /// expands.
        /// </summary>
        private enum VisualStyle
        {
            Reward,
            Warning,
        }

        /// <summary>
        /// Runs its steps in a fixed order: registers the instance, validates references, checks
        /// the parent, captures the default layout, then marks the UI initialized and hides it.
        /// </summary>
        private void Awake()
        {
            // A second instance replaces the first, with only a warning.
            if (Instance && Instance != this)
            {
                Debug.LogWarning("CenterMessageUI の Instance が上書きされました。", this);
            }
            Instance = this;
            _destroyToken = this.GetCancellationTokenOnDestroy();

            // On failure _isInitialized stays false, so RequestDisplay returns InvalidRequestId
            // from then on.
            if (!ValidateReferences())
            {
                gameObject.SetActive(false);
                return;
            }

            ConfigureTimerImage();

            _rootParentRectTransform = _rootRectTransform.parent as RectTransform;
            if (!_rootParentRectTransform)
            {
                Debug.LogError("CenterMessageUI の親には RectTransform が必要です。", this);
                gameObject.SetActive(false);
                return;
            }

            _defaultRootAnchorMin = _rootRectTransform.anchorMin;
            _defaultRootAnchorMax = _rootRectTransform.anchorMax;
            _defaultRootAnchoredPosition = _rootRectTransform.anchoredPosition;
            _defaultRootSizeDelta = _rootRectTransform.sizeDelta;
            _defaultRootScale = _rootRectTransform.localScale;
            _defaultHeaderPosition = _tmpHeader.rectTransform.anchoredPosition;
            _defaultBodyPosition = _tmpBody.rectTransform.anchoredPosition;
            _defaultHeaderColor = _tmpHeader.color;
            _defaultBodyColor = _tmpBody.color;
            // Must be set before ResetVisualState, which returns early while this is false.
            _isInitialized = true;
            ResetVisualState();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Each queued request gets a Canceled event before the active display is cancelled and
            // the event stream completes.
            CancelQueuedRequest(ref _replacementRequest);
            CancelQueuedRequest(ref _pendingRequest);
            CancelActiveDisplay();
            _displayEvents.OnCompleted();
        }

        /// <summary>
        /// 通知要求をキューへ登録する。
        /// 実行中の要求や空キュー中に同時登録された要求とも優先度順に衝突解決する。
        /// </summary>
        public long RequestDisplay(
            CenterMessageCategory category,
            string header,
            string body)
        {
            // Refuses requests before Awake has finished or after destruction, returning
            // InvalidRequestId.
            if (!_isInitialized || _destroyToken.IsCancellationRequested)
            {
                Debug.LogWarning("CenterMessageUI が初期化されていないため表示できません。", this);
                return InvalidRequestId;
            }

            CenterMessageRequest request = new(++_nextRequestId, category, header, body);
            // With no loop running the request takes the replacement slot. The loop is then
            // started, and it sets _isProcessing before its first await, so later calls in the
            // same frame take the priority branch.
            if (!_isProcessing)
            {
                ReplaceQueuedRequest(ref _replacementRequest, request);
                ProcessRequestsAsync().Forget();
                return request.RequestId;
            }

            // Compares against the queued replacement if there is one, otherwise against the
            // active request. Example: TaxExecuted (2) arriving while Portal (0) shows replaces it
            // and cancels the display; Portal arriving during TaxExecuted goes to the pending
            // slot.
            CenterMessageRequest? evaluationTarget = _replacementRequest ?? _activeRequest;
            if (!evaluationTarget.HasValue
                || GetPriority(category) >= GetPriority(evaluationTarget.Value.Category))
            {
                ReplaceQueuedRequest(ref _replacementRequest, request);
                // Does nothing if no display has started yet, for example while the loop is still
                // in its first yield.
                CancelActiveDisplay();
            }
            else
            {
                ReplaceQueuedRequest(ref _pendingRequest, request);
            }

            return request.RequestId;
        }

        private async UniTask ProcessRequestsAsync()
        {
            if (_isProcessing)
            {
                return;
            }

            _isProcessing = true;
            try
            {
                // 同一フレーム中に複数登録された最新要求を最初に採用する。
                await UniTask.Yield(PlayerLoopTiming.Update, _destroyToken);

                // Stops when the object is destroyed or both slots are empty; each pass shows one
                // request to completion or cancellation.
                while (!_destroyToken.IsCancellationRequested && TryTakeNextRequest(out CenterMessageRequest request))
                {
                    _activeRequest = request;
                    using CancellationTokenSource displayCts = new();
                    // Exposed so that cancellation from RequestDisplay or OnDestroy reaches only
                    // this display.
                    _activeDisplayCts = displayCts;
                    using CancellationTokenSource linkedCts =
                        CancellationTokenSource.CreateLinkedTokenSource(displayCts.Token, _destroyToken);

                    // Stays false on cancellation or error, so the finally block reports the
                    // request as Canceled.
                    bool completed = false;
                    try
                    {
                        await DisplayAsync(request, linkedCts.Token);
                        completed = true;
                    }
                    catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
                    {
                        // After a cancellation, waits until the end of the frame before visuals
                        // are reset and the next request is taken; no token is passed, so this
                        // wait cannot itself be cancelled.
                        await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                    }
                    catch (Exception exception)
                    {
                        if (this)
                        {
                            Debug.LogException(exception, this);
                        }
                    }
                    finally
                    {
                        if (!completed)
                        {
                            PublishDisplayEvent(request, CenterMessageDisplayEventType.Canceled);
                        }

                        // Cleared only if the field still refers to this display's source, which
                        // the using statement disposes at the end of the iteration.
                        if (_activeDisplayCts == displayCts)
                        {
                            _activeDisplayCts = null;
                        }
                        _activeRequest = null;

                        // Skips the reset if the component has already been destroyed.
                        if (this)
                        {
                            ResetVisualState();
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_destroyToken.IsCancellationRequested)
            {
            }
            finally
            {
                _isProcessing = false;

                // If a request is still queued when this loop ends, a new loop is started so the
                // request is not left waiting with nothing to process it.
                if (this && !_destroyToken.IsCancellationRequested && HasQueuedRequest())
                {
                    ProcessRequestsAsync().Forget();
                }
            }
        }

        /// <summary>
        /// Resets and fills the panel, adds the warning prefix for tax categories, then runs the
        /// shared show, compact, wait and hide sequence.
        /// </summary>
        private async UniTask DisplayAsync(
            CenterMessageRequest request,
            CancellationToken cancellationToken)
        {
            PrepareVisualState(request);

            if (GetVisualStyle(request.Category) == VisualStyle.Warning)
            {
                await PlayWarningPrefixAsync(cancellationToken);
            }

            await PlayCommonDisplayAsync(request, cancellationToken);
        }

        /// <summary>
        /// Plays the notification sound, blinks the warning icon, shows it, then collapses the
        /// panel's X scale to zero so the shared expansion can reopen it with the background
        /// switched on.
        /// </summary>
        private async UniTask PlayWarningPrefixAsync(CancellationToken cancellationToken)
        {
            PlayNotificationSe();
            // Example: 0.4 seconds and 2 blinks give 0.4 / (2 * 2) = 0.1 seconds per on or off
            // phase; the count is treated as at least 1.
            float blinkPhaseDuration = Mathf.Max(0f, _warningBlinkDuration)
                                       / (Mathf.Max(1, _warningBlinkCount) * 2f);

            for (int blink = 0; blink < Mathf.Max(1, _warningBlinkCount); blink++)
            {
                ThrowIfUnavailable(_warningIcon, cancellationToken);
                _warningIcon.gameObject.SetActive(true);
                await DelayUnscaledAsync(blinkPhaseDuration, cancellationToken); // ゲーム快速の場合を考えて、非スケール扱いにする。
                ThrowIfUnavailable(_warningIcon, cancellationToken);
                _warningIcon.gameObject.SetActive(false);
                await DelayUnscaledAsync(blinkPhaseDuration, cancellationToken);
            }

            await DelayUnscaledAsync(_warningPostBlinkDelay, cancellationToken); // ゲーム快速の場合を考えて、非スケール扱いにする。
            ThrowIfUnavailable(_warningIcon, cancellationToken);
            _warningIcon.gameObject.SetActive(true);

            // The panel starts at full width for warnings, so this tween shrinks it to zero on
            // unscaled time.
            await _rootRectTransform.RunAsync(
                cancellationToken,
                () => _rootRectTransform.DOScaleX(0f, Mathf.Max(0f, _panelExpandDuration))
                    .SetEase(Ease.InQuad)
                    .SetUpdate(true));

            ThrowIfUnavailable(_warningIcon, cancellationToken);
            _warningIcon.gameObject.SetActive(false);
            _background.enabled = true;
        }

        /// <summary>
        /// Expands the panel to its default X scale, reveals the header, waits, reveals the body,
        /// waits, compacts, runs the timer and fades the whole panel out. The fade leaves alpha at
        /// 0 until ResetVisualState restores it.
        /// </summary>
        private async UniTask PlayCommonDisplayAsync(
            CenterMessageRequest request,
            CancellationToken cancellationToken)
        {
            await _rootRectTransform.RunAsync(
                cancellationToken,
                () => _rootRectTransform.DOScaleX(_defaultRootScale.x, Mathf.Max(0f, _panelExpandDuration))
                    .SetEase(Ease.InQuad)
                    .SetUpdate(true));

            PlaySwishLowSe();
            await RevealTextAsync(_tmpHeader, _headerCanvasGroup, _defaultHeaderPosition, cancellationToken);

            await DelayUnscaledAsync(_bodyRevealDelay, cancellationToken);
            PlaySwishLowSe();
            await RevealTextAsync(_tmpBody, _bodyCanvasGroup, _defaultBodyPosition, cancellationToken);
            await DelayUnscaledAsync(_compactDelay, cancellationToken);

            await CompactAsync(cancellationToken);
            await WaitForDisplayDurationAsync(request, cancellationToken);

            await _rootCanvasGroup.RunAsync(
                cancellationToken,
                () => _rootCanvasGroup.DOFade(0f, Mathf.Max(0f, _hideDuration))
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true));
        }

        /// <summary>
        /// Moves the text from its offset start to targetPosition while fading its group to fully
        /// visible; both tweens run together and ignore time scale.
        /// </summary>
        private UniTask RevealTextAsync(
            TMP_Text tmp,
            CanvasGroup canvasGroup,
            Vector2 targetPosition,
            CancellationToken cancellationToken)
        {
            return tmp.RunAsync(
                cancellationToken,
                () => DOTween.Sequence()
                    .Append(tmp.rectTransform.DOAnchorPos(
                        targetPosition,
                        Mathf.Max(0f, _textRevealDuration),
                        false).SetEase(Ease.InQuad))
                    .Join(canvasGroup.DOFade(1f, Mathf.Max(0f, _textRevealDuration)).SetEase(Ease.InQuad))
                    .SetUpdate(true));
        }

        /// <summary>
        /// Target values are computed once, before the tween starts. Both anchors move to the
        /// parent's centre, so sizeDelta becomes the panel's actual size and it ends with the
        /// compact anchor's rect size.
        /// </summary>
        private UniTask CompactAsync(CancellationToken cancellationToken)
        {
            ThrowIfUnavailable(_compactAnchor, cancellationToken);
            ThrowIfUnavailable(_rootRectTransform, cancellationToken);
            ThrowIfUnavailable(_rootParentRectTransform, cancellationToken);

            Vector3 compactPosition = _rootParentRectTransform.InverseTransformPoint(_compactAnchor.position);
            Vector2 targetAnchoredPosition = new(compactPosition.x, compactPosition.y);
            Vector2 targetSize = _compactAnchor.rect.size;
            float duration = Mathf.Max(0f, _compactDuration);

            return _rootRectTransform.RunAsync(
                cancellationToken,
                () => DOTween.Sequence()
                    .Append(_rootRectTransform.DOAnchorMin(new Vector2(0.5f, 0.5f), duration, false))
                    .Join(_rootRectTransform.DOAnchorMax(new Vector2(0.5f, 0.5f), duration, false))
                    .Join(_rootRectTransform.DOAnchorPos(targetAnchoredPosition, duration, false))
                    .Join(_rootRectTransform.DOSizeDelta(targetSize, duration, false))
                    .SetEase(Ease.OutCubic)
                    .SetUpdate(true));
        }

        /// <summary>
        /// Fills the timer image from 0 to 1 over _displayDuration of readable time and publishes
        /// ReadableHalfway exactly once. A duration of zero fills it at once and still publishes
        /// the event.
        /// </summary>
        private async UniTask WaitForDisplayDurationAsync(
            CenterMessageRequest request,
            CancellationToken cancellationToken)
        {
            ThrowIfUnavailable(_imageTimer, cancellationToken);
            _imageTimer.fillAmount = 0f;
            float duration = Mathf.Max(0f, _displayDuration);
            if (duration <= 0f)
            {
                _imageTimer.fillAmount = 1f;
                PublishDisplayEvent(request, CenterMessageDisplayEventType.ReadableHalfway);
                return;
            }

            float elapsed = 0f;
            bool halfwayPublished = false;
            while (elapsed < duration)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                ThrowIfUnavailable(_imageTimer, cancellationToken);
                // Clamping keeps the fill at or below 1 and ends the loop exactly at the duration.
                elapsed = Mathf.Min(duration, elapsed + GetReadableDeltaTime());
                _imageTimer.fillAmount = elapsed / duration;

                // Example: duration 5 publishes on the first frame where elapsed reaches 2.5 or
                // more.
                if (!halfwayPublished && elapsed >= duration * ReadableHalfwayProgress)
                {
                    halfwayPublished = true;
                    PublishDisplayEvent(request, CenterMessageDisplayEventType.ReadableHalfway);
                }
            }
        }

        /// <summary>
        /// Makes fillAmount drive a left-to-right fill, so the timer grows from 0 to 1 as the
        /// display runs.
        /// </summary>
        private void ConfigureTimerImage()
        {
            _imageTimer.type = Image.Type.Filled;
            _imageTimer.fillMethod = Image.FillMethod.Horizontal;
            _imageTimer.fillOrigin = (int)Image.OriginHorizontal.Left;
        }

        /// <summary>
        /// Uses GameStateManager's pause-aware unscaled delta when a manager exists, and
        /// Time.unscaledDeltaTime otherwise.
        /// </summary>
        private static float GetReadableDeltaTime()
        {
            GameStateManager gameStateManager = GameStateManager.Instance;
            return gameStateManager
                ? gameStateManager.GetPauseAwareUnscaledDeltaTime()
                : Time.unscaledDeltaTime;
        }

        /// <summary>
        /// The previous occupant of the slot is reported as Canceled before it is overwritten, so a
        /// displaced request is always announced.
        /// </summary>
        private void ReplaceQueuedRequest(
            ref CenterMessageRequest? destination,
            CenterMessageRequest request)
        {
            CancelQueuedRequest(ref destination);
            destination = request;
        }

        private void CancelQueuedRequest(ref CenterMessageRequest? request)
        {
            if (!request.HasValue)
            {
                return;
            }

            PublishDisplayEvent(request.Value, CenterMessageDisplayEventType.Canceled);
            request = null;
        }

        private void PublishDisplayEvent(
            CenterMessageRequest request,
            CenterMessageDisplayEventType eventType)
        {
            _displayEvents.OnNext(new CenterMessageDisplayEvent(
                request.RequestId,
                request.Category,
                eventType));
        }

        /// <summary>
        /// Starts from a full reset and then applies the request's text. Warnings get red text,
        /// full-width scale and no background; reward styles start at zero X scale for the
        /// expansion. The object is then activated.
        /// </summary>
        private void PrepareVisualState(CenterMessageRequest request)
        {
            ResetVisualState();
            _tmpHeader.text = request.Header;
            _tmpBody.text = request.Body;
            Color headerColor = GetVisualStyle(request.Category) == VisualStyle.Warning
                ? ZALRALIAColors.RED_COLOR
                : _defaultHeaderColor;
            _tmpHeader.color = headerColor;
            _tmpBody.color = GetVisualStyle(request.Category) == VisualStyle.Warning
                ? ZALRALIAColors.RED_COLOR
                : _defaultBodyColor;
            Vector3 initialScale = _defaultRootScale;
            initialScale.x = GetVisualStyle(request.Category) == VisualStyle.Warning
                ? _defaultRootScale.x
                : 0f;
            _rootRectTransform.localScale = initialScale;
            _background.enabled = GetVisualStyle(request.Category) != VisualStyle.Warning;
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Does nothing before Awake has captured the defaults. Otherwise it deactivates the
        /// object, restores the captured layout, hides both text groups at their offset start
        /// positions, empties the timer and hides the warning icon.
        /// </summary>
        private void ResetVisualState()
        {
            if (!_isInitialized)
            {
                return;
            }

            gameObject.SetActive(false);
            _rootRectTransform.anchorMin = _defaultRootAnchorMin;
            _rootRectTransform.anchorMax = _defaultRootAnchorMax;
            _rootRectTransform.anchoredPosition = _defaultRootAnchoredPosition;
            _rootRectTransform.sizeDelta = _defaultRootSizeDelta;
            _rootRectTransform.localScale = _defaultRootScale;
            _rootCanvasGroup.alpha = 1f;
            _headerCanvasGroup.alpha = 0f;
            _bodyCanvasGroup.alpha = 0f;
            _tmpHeader.rectTransform.anchoredPosition = _defaultHeaderPosition + new Vector2(0f, _textRevealOffsetY);
            _tmpBody.rectTransform.anchoredPosition = _defaultBodyPosition + new Vector2(0f, _textRevealOffsetY);
            _tmpHeader.color = _defaultHeaderColor;
            _tmpBody.color = _defaultBodyColor;
            _imageTimer.fillAmount = 0f;
            _background.enabled = true;
            _warningIcon.gameObject.SetActive(false);
        }

        /// <summary>
        /// The replacement slot always takes precedence over the pending one, and a taken slot is
        /// cleared.
        /// </summary>
        private bool TryTakeNextRequest(out CenterMessageRequest request)
        {
            if (_replacementRequest.HasValue)
            {
                request = _replacementRequest.Value;
                _replacementRequest = null;
                return true;
            }

            if (_pendingRequest.HasValue)
            {
                request = _pendingRequest.Value;
                _pendingRequest = null;
                return true;
            }

            request = default;
            return false;
        }

        private bool HasQueuedRequest()
        {
            return _replacementRequest.HasValue || _pendingRequest.HasValue;
        }

        /// <summary>
        /// Does nothing when there is no active source or it is already cancelled.
        /// </summary>
        private void CancelActiveDisplay()
        {
            if (_activeDisplayCts == null || _activeDisplayCts.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _activeDisplayCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // 表示完了と破棄が同時に進んだ場合
            }
            catch (AggregateException exception)
            {
                if (this)
                {
                    Debug.LogException(exception, this);
                }
            }
        }

        private bool ValidateReferences()
        {
            bool isValid = _rootRectTransform
                           && _background
                           && _rootCanvasGroup
                           && _tmpHeader
                           && _headerCanvasGroup
                           && _tmpBody
                           && _bodyCanvasGroup
                           && _imageTimer
                           && _warningIcon
                           && _compactAnchor;

            if (!isValid)
            {
                Debug.LogError("CenterMessageUI の SerializeField 参照が不足しています。", this);
            }

            return isValid;
        }

        /// <summary>
        /// A higher number wins. A new request ties or beats a queued or active one when its value
        /// is greater or equal. Unknown categories throw.
        /// </summary>
        private static int GetPriority(CenterMessageCategory category)
        {
            return category switch
            {
                CenterMessageCategory.Portal => 0,
                CenterMessageCategory.TaxSoon => 1,
                CenterMessageCategory.TaxExecuted => 2,
                CenterMessageCategory.TutorialComplete => 3,
                _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
            };
        }

        /// <summary>
        /// Both tax categories use the warning style; portal and tutorial use the reward style.
        /// </summary>
        private static VisualStyle GetVisualStyle(CenterMessageCategory category)
        {
            return category switch
            {
                CenterMessageCategory.Portal => VisualStyle.Reward,
                CenterMessageCategory.TaxSoon => VisualStyle.Warning,
                CenterMessageCategory.TaxExecuted => VisualStyle.Warning,
                CenterMessageCategory.TutorialComplete => VisualStyle.Reward,
                _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
            };
        }

        /// <summary>
        /// Throws if already cancelled even when the duration is zero or negative; otherwise waits
        /// in unscaled time.
        /// </summary>
        private static UniTask DelayUnscaledAsync(float duration, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (duration <= 0f)
            {
                return UniTask.CompletedTask;
            }

            return UniTask.Delay(
                TimeSpan.FromSeconds(duration),
                ignoreTimeScale: true,
                PlayerLoopTiming.Update,
                cancellationToken);
        }

        /// <summary>
        /// A destroyed component raises OperationCanceledException carrying the token, even if the
        /// token itself has not been cancelled.
        /// </summary>
        private static void ThrowIfUnavailable(Component component, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!component)
            {
                throw new OperationCanceledException("UI target was destroyed.", cancellationToken);
            }
        }

        /// <summary>
        /// Plays nothing when there is no UISoundPlayer instance.
        /// </summary>
        private static void PlaySwishLowSe()
        {
            if (UISoundPlayer.Instance)
            {
                UISoundPlayer.Instance.PlaySwishLowSE(true);
            }
        }

        private static void PlayNotificationSe()
        {
            if (UISoundPlayer.Instance)
            {
                UISoundPlayer.Instance.PlayNotificationSE(true);
            }
        }
    }
}
