/*
 * Routes tip requests to a corner or pause presenter, keeps a history of tips that were actually
 * shown, and guards one-time in-game tips. Every entry point goes through Submit, which checks
 * availability, creates a request, starts an observer that awaits its Presented result, and hands
 * the request to the corner or to the pause queue. InitializeAsync must run before any request is
 * accepted, and each call bumps _generation so observers from an earlier session leave history and
 * reservations alone. _pendingSaveIds reserves a one-time tip while it is in flight; the
 * reservation ends on rejection or when the observer finishes. Disabling or destroying the
 * component stops requests and cancels what is showing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameState;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.Tips
{
    public sealed class TipsUIController : MonoBehaviour
    {
        [SerializeField] private TipsCorner _corner;
        [SerializeField] private TipsPause _pause;

        private readonly List<TipsDisplayContent> _displayedTips = new();
        /// <summary>
        /// These keys deduplicate the history list; see RegisterHistory for how a key is built.
        /// </summary>
        private readonly HashSet<string> _displayedTipKeys = new();
        /// <summary>
        /// Save ids of one-time tips that are submitted but not yet finished, so the same tip is
        /// not queued twice.
        /// </summary>
        private readonly HashSet<string> _pendingSaveIds = new();

        private bool _acceptsRequests;
        /// <summary>
        /// Compared against the value captured at submit time to tell current requests from ones
        /// that outlived a re-initialize.
        /// </summary>
        private int _generation;

        public static TipsUIController Instance { get; private set; }

        public IReadOnlyList<TipsDisplayContent> DisplayedTips => _displayedTips;
        public bool BlocksBackgroundInput => _acceptsRequests && isActiveAndEnabled && _pause && _pause.BlocksBackgroundInput;

        private void Awake()
        {
            if (_corner) _corner.ResetHidden();
            if (_pause) _pause.ResetHidden();
        }

        /// <summary>
        /// Outstanding requests are cancelled first, and the reservation set is cleared because
        /// stale observers will skip removing their ids. Instance is set only when both presenters
        /// exist.
        /// </summary>
        public UniTask InitializeAsync(CancellationToken token, IPauseSource pauseOwner = null)
        {
            token.ThrowIfCancellationRequested();
            Hide();
            _generation++;
            _pendingSaveIds.Clear();

            _acceptsRequests = _corner && _pause;
            if (!_acceptsRequests)
            {
                Debug.LogError("TipsUIController requires both TipsCorner and TipsPause.", this);
                return UniTask.CompletedTask;
            }

            _corner.Initialize();
            _pause.Initialize(pauseOwner);
            Instance = this;
            return UniTask.CompletedTask;
        }

        public void Show(TipsCallInfo callInfo, TipsPresentation presentation)
        {
            if (callInfo == null)
            {
                Debug.LogWarning("TipsCallInfo is null.", this);
                return;
            }
            Show(callInfo.GetDisplayContent(), presentation).Forget();
        }

        public void ShowById(string id, TipsPresentation presentation, string imageAddress = null)
            => Show(new TipsCallInfo(id, imageAddress), presentation);

        public void ShowText(
            string id,
            string header,
            string body,
            TipsPresentation presentation,
            string imageAddress = null)
            => Show(new TipsDisplayContent(id, header, body, imageAddress), presentation).Forget();

        public async UniTask Show(TipsDisplayContent content, TipsPresentation presentation)
        {
            await Submit(content, presentation, CancellationToken.None, notification: false).Completion.Task;
        }

        public async UniTask<TipsDisplayResult> ShowNotificationAsync(
            TipsDisplayContent content,
            TipsPresentation presentation,
            CancellationToken token)
        {
            var request = Submit(content, presentation, token, notification: true);
            try
            {
                // Cancelling the caller's token throws here; the filter turns only that case into
                // Canceled, and other cancellations propagate.
                return await request.Completion.Task.AttachExternalCancellation(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return TipsDisplayResult.Canceled;
            }
        }

        public bool TryShowOnce(InGameTipRequest request, TipsPresentation presentation)
        {
            // Add acts as check-and-reserve, so a second call for a save id already in flight
            // returns false.
            if (!request.IsValid || !CanSubmit(presentation)
                || InGameTipNotifier.HasShown(request.SaveId) || !_pendingSaveIds.Add(request.SaveId))
            {
                return false;
            }
            try
            {
                Submit(request.CreateContent(), presentation, CancellationToken.None, notification: true, saveId: request.SaveId);
                return true;
            }
            catch { _pendingSaveIds.Remove(request.SaveId); throw; }
        }

        private bool CanSubmit(TipsPresentation presentation)
        {
            if (!_acceptsRequests || !isActiveAndEnabled) return false;
            return presentation switch
            {
                TipsPresentation.Corner => _corner && _corner.AcceptsRequests,
                TipsPresentation.Pause => _pause && _pause.AcceptsRequests,
                _ => false
            };
        }

        private TipsPresentationRequest Submit(
            TipsDisplayContent content,
            TipsPresentation presentation,
            CancellationToken token,
            bool notification,
            string saveId = null)
        {
            var request = new TipsPresentationRequest(content, token, notification);
            // A rejected request is finished as Canceled at once, so anyone awaiting Completion
            // does not wait forever.
            if (!CanSubmit(presentation) || token.IsCancellationRequested)
            {
                if (saveId != null) _pendingSaveIds.Remove(saveId);
                request.Finish(TipsDisplayResult.Canceled);
                return request;
            }
            // Plain corner tips enter history right away; others enter only once presented.
            // Recording both ways is harmless because RegisterHistory deduplicates.
            if (presentation == TipsPresentation.Corner && !notification) RegisterHistory(content);
            ObservePresentationAsync(request, presentation, saveId, _generation).Forget();
            if (presentation == TipsPresentation.Corner) _corner.Show(request);
            else _pause.Enqueue(request);
            return request;
        }

        private async UniTask ObservePresentationAsync(
            TipsPresentationRequest request, TipsPresentation presentation, string saveId, int generation)
        {
            try
            {
                // History and the shown mark are updated only if the tip was presented, the
                // component still exists and no re-initialize happened since submit.
                if (await request.Presented.Task && this && generation == _generation)
                {
                    RegisterHistory(request.Content);
                    if (saveId != null) InGameTipNotifier.TryMarkShown(saveId);
                }
            }
            finally
            {
                // The reservation is released whether or not the tip was shown; a stale generation
                // skips this because InitializeAsync already cleared the set.
                if (generation == _generation && saveId != null) _pendingSaveIds.Remove(saveId);
            }
        }

        private void RegisterHistory(TipsDisplayContent content)
        {
            // With no id, the key joins header, body and image address with newlines, so two
            // id-less tips with identical text are recorded once.
            string key = string.IsNullOrEmpty(content.Id)
                ? content.RawHeader + "\n" + content.RawBody + "\n" + content.ImageAddress
                : content.Id;
            if (_displayedTipKeys.Add(key)) _displayedTips.Add(content);
        }

        public void Hide()
        {
            // The finally still cancels the pause presenter if cancelling the corner throws.
            try { if (_corner) _corner.CancelAll(); }
            finally { if (_pause) _pause.CancelAll(); }
        }

        public void Raycast(PointerEventData data, List<RaycastResult> results)
        { if (_pause) _pause.Raycast(data, results); }

        private void OnDisable()
        {
            // Requests are refused first, so nothing new is submitted while the presenters are
            // cleared.
            _acceptsRequests = false;
            Hide();
        }

        private void OnDestroy()
        {
            _acceptsRequests = false;
            Hide();
            // The static instance is cleared only if it still points to this component, so another
            // live controller keeps its registration.
            if (Instance == this) Instance = null;
        }
    }
}
