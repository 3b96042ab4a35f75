/*
 * Tracks which overlay content is open and groups consecutive opens into one session, so the
 * session host is entered only when going from no content to some content and is exited on close.
 * Each successful open hands out a ticket stamped with the session and content generation
 * counters. Every later open, close, abort or shutdown bumps the content counter, so a caller
 * holding an older ticket finds through IsCurrent that its open was superseded. A completion
 * source per session lets callers await the end of the session they opened. Closing, aborting and
 * shutting down all complete it.
 */
using Cysharp.Threading.Tasks;

namespace UI
{
    /// <summary>
    /// Snapshot of the coordinator counters at the moment an open succeeded; IsCurrent compares all
    /// three fields.
    /// </summary>
    public readonly struct CommonUIOverlayTicket
    {
        public CommonUIOverlayTicket(int sessionGeneration, int contentGeneration, CommonUIOverlayContent content)
        {
            SessionGeneration = sessionGeneration;
            ContentGeneration = contentGeneration;
            Content = content;
        }

        public int SessionGeneration { get; }
        public int ContentGeneration { get; }
        public CommonUIOverlayContent Content { get; }
    }

    public sealed class CommonUIOverlayCoordinator
    {
        private readonly ICommonUIOverlaySessionHost _sessionHost;
        private UniTaskCompletionSource _sessionCompletion;
        /// <summary>
        /// Incremented only when a new session is entered, so a ticket from an earlier session
        /// never matches the session WaitForSessionAsync would wait on.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// Incremented on every successful open and on every close path, so a ticket stays current
        /// only until the next change of state.
        /// </summary>
        private int _contentGeneration;

        public CommonUIOverlayCoordinator(ICommonUIOverlaySessionHost sessionHost)
        {
            _sessionHost = sessionHost ?? throw new System.ArgumentNullException(nameof(sessionHost));
        }

        public CommonUIOverlayContent CurrentContent { get; private set; }

        public CommonUIOverlayOrigin CurrentOrigin { get; private set; }

        /// <summary>
        /// None is the idle value; session state is derived from the content instead of a separate
        /// flag.
        /// </summary>
        public bool IsSessionActive => CurrentContent != CommonUIOverlayContent.None;

        /// <summary>
        /// Fails without touching state for None or for the content already shown; previousContent
        /// is reported even on failure. Example: from None, opening A enters the host, session
        /// generation goes 0 to 1, content generation 0 to 1, ticket (1,1,A); opening B then keeps
        /// session 1, content generation becomes 2, ticket (1,2,B), and (1,1,A) is no longer
        /// current.
        /// </summary>
        public bool TryBeginOpen(CommonUIOverlayContent content, CommonUIOverlayOrigin origin, bool allowDuringGameEnd, out CommonUIOverlayContent previousContent, out CommonUIOverlayTicket ticket)
        {
            previousContent = CurrentContent;
            ticket = default;
            if (content == CommonUIOverlayContent.None || content == CurrentContent)
            {
                return false;
            }

            // Only the first open of a session consults the host; if the host refuses,
            // CurrentContent stays unchanged and no ticket is issued.
            if (!IsSessionActive)
            {
                if (!_sessionHost.TryEnter(origin, allowDuringGameEnd))
                {
                    return false;
                }

                _sessionGeneration++;
                _sessionCompletion = new UniTaskCompletionSource();
                CurrentOrigin = origin;
            }

            CurrentContent = content;
            _contentGeneration++;
            ticket = new CommonUIOverlayTicket(_sessionGeneration, _contentGeneration, content);
            return true;
        }

        public bool IsCurrent(CommonUIOverlayTicket ticket)
        {
            return ticket.SessionGeneration == _sessionGeneration &&
                ticket.ContentGeneration == _contentGeneration &&
                ticket.Content == CurrentContent;
        }

        /// <summary>
        /// Stale tickets are ignored, so rejecting an open that newer content has already replaced
        /// cannot close that newer session.
        /// </summary>
        public void RejectOpen(CommonUIOverlayTicket ticket)
        {
            if (!IsCurrent(ticket))
            {
                return;
            }

            CloseSession(restoreGameplayInput: true);
        }

        /// <summary>
        /// closingContent is the content at call time and is set even when this returns false.
        /// </summary>
        public bool TryClose(CommonUIOverlayContent content, out CommonUIOverlayContent closingContent)
        {
            closingContent = CurrentContent;
            if (!IsSessionActive || content != CurrentContent)
            {
                return false;
            }

            CloseSession(restoreGameplayInput: true);
            return true;
        }

        /// <summary>
        /// Returns a completed task when the ticket's session has ended or been replaced, so
        /// awaiting an old ticket does not wait on a later session.
        /// </summary>
        public UniTask WaitForSessionAsync(CommonUIOverlayTicket ticket)
        {
            return _sessionGeneration == ticket.SessionGeneration && _sessionCompletion != null
                ? _sessionCompletion.Task
                : UniTask.CompletedTask;
        }

        /// <summary>
        /// Unlike CloseSession, exits the host without restoring gameplay input, and skips the host
        /// exit entirely when there is no session completion. Returns the content that was showing,
        /// which may be None.
        /// </summary>
        public CommonUIOverlayContent AbortForTerminalTransition()
        {
            var abandoned = CurrentContent;
            _contentGeneration++;
            CurrentContent = CommonUIOverlayContent.None;
            CurrentOrigin = CommonUIOverlayOrigin.Common;
            if (_sessionCompletion == null)
            {
                return abandoned;
            }

            _sessionHost.Exit(restoreGameplayInput: false);
            _sessionCompletion.TrySetResult();
            _sessionCompletion = null;
            return abandoned;
        }

        /// <summary>
        /// Calls the host's Shutdown instead of Exit, whether or not a session was active.
        /// </summary>
        public void Shutdown()
        {
            _contentGeneration++;
            CurrentContent = CommonUIOverlayContent.None;
            CurrentOrigin = CommonUIOverlayOrigin.Common;
            _sessionCompletion?.TrySetResult();
            _sessionCompletion = null;
            _sessionHost.Shutdown();
        }

        /// <summary>
        /// State is cleared before the completion is signalled, so anything resumed by TrySetResult
        /// already sees no active session.
        /// </summary>
        private void CloseSession(bool restoreGameplayInput)
        {
            _contentGeneration++;
            CurrentContent = CommonUIOverlayContent.None;
            CurrentOrigin = CommonUIOverlayOrigin.Common;
            _sessionHost.Exit(restoreGameplayInput);
            _sessionCompletion?.TrySetResult();
            _sessionCompletion = null;
        }
    }
}
