/*
 * Connects the game's configured input actions to a Utage ADV engine while a meeting scenario
 * plays. Initialize must run first: it binds the advance, skip and backlog actions on the action
 * target and subscribes to UI status changes. BeginPlayback then stores a nonzero playback id and
 * opens a presentation session. The bound actions run only while that id is set and the UI is in
 * Default status. EndPlayback, called with the same id or from OnDisable/OnDestroy, turns off
 * force-skip, drops the backlog cancel registration, hides the session and leaves backlog status.
 */
using System;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Events;
using Utage;

namespace Adventure.Engine
{
    public sealed class MeetingInputAdapter : MonoBehaviour
    {
        [SerializeField] private UIInputView _inputView;
        [SerializeField] private UIActionTarget _meetingTarget;
        private AdvEngine _engine;
        private AdvUguiManager _ui;
        private UIInputView _backlogView;
        /// <summary>
        /// Registration returned by RegisterCancel for the backlog view; it is disposed whenever
        /// the backlog is refreshed or playback ends.
        /// </summary>
        private IDisposable _backlogCancel;
        /// <summary>
        /// Zero means no active playback; any other value is the id passed to BeginPlayback, and
        /// EndPlayback only acts when given this same id.
        /// </summary>
        private long _playback;
        /// <summary>
        /// Token from BeginPresentation, handed back to SetPresentation to show or hide this
        /// playback's presentation.
        /// </summary>
        private long _session;

        public void Initialize(UIShortcutRouter router, AdvEngine engine, UIInputView backlogView)
        {
            if (!_inputView || !_meetingTarget || !engine || !backlogView)
                throw new InvalidOperationException("Meeting input dependencies must be explicitly assigned.");

            // Ends any running playback and drops the old status listener so that a second
            // Initialize call does not leave a duplicate subscription.
            EndPlayback(_playback);
            if (_ui)
                _ui.OnChangeStatus.RemoveListener(RefreshBacklog);

            _engine = engine;
            _ui = engine.UiManager as AdvUguiManager ??
                  throw new InvalidOperationException(
                      "Meeting requires the configured Utage UI manager.");
            _backlogView = backlogView;
            _inputView.Initialize(router);
            // Removes earlier bindings so that re-initializing does not stack a second set of
            // handlers on each action.
            _meetingTarget.ClearCommands();
            _meetingTarget.Initialize(
                router,
                this,
                () => _playback != 0 &&
                      _ui.Status == AdvUiManager.UiStatus.Default);
            _meetingTarget.Bind(
                Input.GameActions.MeetingAdvanceAction,
                UIOperationPhase.Performed,
                _ => {
                    // Advances only when the message window is showing and no selection is waiting
                    // for input, but still reports Executed so the input counts as handled.
                    if (_ui.IsShowingMessageWindow && !_engine.SelectionManager.IsWaitInput)
                        _engine.Page.InputSendMessage();
                    return UIOperationResult.Executed;
                });
            _meetingTarget.Bind(
                Input.GameActions.MeetingSkipAction,
                UIOperationPhase.Started,
                _ => {
                    // Skip is held: Started turns force-skip on and the cancel callback turns it
                    // off again.
                    _engine.Config.ConfiguredForceSkip = true;
                    return UIOperationResult.Executed;
                },
                cancel: _ => {
                    StopSkip();
                });
            _meetingTarget.Bind(
                Input.GameActions.MeetingBacklogAction,
                UIOperationPhase.Performed,
                _ => {
                    StopSkip();
                    // Changing the status raises OnChangeStatus, which runs RefreshBacklog and
                    // registers the backlog cancel.
                    _ui.Status = AdvUiManager.UiStatus.Backlog;
                    return UIOperationResult.Executed;
                });
            _ui.OnChangeStatus.AddListener(RefreshBacklog);
        }

        public void BeginPlayback(long playback)
        {
            if (_engine == null || playback == 0)
                throw new InvalidOperationException("Meeting must be initialized before playback.");
            EndPlayback(_playback);
            _playback = playback;
            // Each playback gets a fresh context object, distinct from the one used by any earlier
            // playback.
            _meetingTarget.SetOperationContext(new object());
            _session = _inputView.BeginPresentation();
            _inputView.SetPresentation(_session, UIPresentationPhase.Visible);
            _meetingTarget.SetPresentation(_session, true);
            RefreshBacklog();
        }

        public void EndPlayback(long playback)
        {
            // Stale or zero ids are ignored, so EndPlayback(5) while playback 6 is active changes
            // nothing.
            if (_playback == 0 || _playback != playback)
                return;

            _playback = 0;
            StopSkip();
            _backlogCancel?.Dispose();
            _backlogCancel = null;
            if (_inputView.Router != null)
                _inputView.SetPresentation(_session, UIPresentationPhase.Hidden);
            _meetingTarget.SetPresentation(_session, false);
            // Returns the UI to Default so it is not left stuck in the backlog after playback
            // ends.
            if (_ui && _ui.Status == AdvUiManager.UiStatus.Backlog)
                _ui.Status = AdvUiManager.UiStatus.Default;
        }

        /// <summary>
        /// Runs at playback start and on every UI status change. It always drops the previous
        /// cancel registration and stops skipping. It registers a new cancel, wired to the
        /// backlog's OnTapBack, only while a playback is active and the status is Backlog.
        /// </summary>
        private void RefreshBacklog()
        {
            _backlogCancel?.Dispose();
            _backlogCancel = null;
            StopSkip();
            if (_playback == 0 || !_ui || _ui.Status != AdvUiManager.UiStatus.Backlog)
                return;
            _backlogCancel = _backlogView.RegisterCancel(
                _ui.CurrentBacklog.OnTapBack,
                () => _playback != 0 && _ui.Status == AdvUiManager.UiStatus.Backlog);
        }

        private void StopSkip()
        {
            if (_engine)
                _engine.Config.ConfiguredForceSkip = false;
        }

        private void OnDisable()
        {
            EndPlayback(_playback);
        }

        private void OnDestroy()
        {
            EndPlayback(_playback);
            if (_ui)
                _ui.OnChangeStatus.RemoveListener(RefreshBacklog);
        }
    }
}
