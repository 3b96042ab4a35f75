/*
 * Runs the open and close lifecycle of the post-creation review through injected delegates, so
 * this class only orders them and tracks state. A successful open shows the review and disables
 * edit actions. Close reverses that, runs the caller's closed callback, and last runs a
 * camera-close action captured at the start of Close. Abandon tears down through its own delegate
 * and never invokes the closed callback.
 */
using System;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// 作成後レビューの表示と制作操作を共有する短命 UI セッション。
    /// </summary>
    public sealed class FactoryReviewSession
    {
        private readonly Func<FactoryReviewOrigin, Transform, bool> _tryEnterPresentation;
        private readonly Action<FactoryReviewOrigin> _configureOrigin;
        private readonly Action<bool> _setVisible;
        private readonly Action<bool> _setEditActionsEnabled;
        private readonly Action _releasePresentation;
        private readonly Action _abandonPresentation;
        private readonly Func<Action> _captureCameraClose;
        private Action _onClosed;
        /// <summary>
        /// True only while Close is running its delegates, so callbacks such as onClosed cannot
        /// reopen the session mid-close.
        /// </summary>
        private bool _isClosing;

        public FactoryReviewSession(
            Func<FactoryReviewOrigin, Transform, bool> tryEnterPresentation,
            Action<FactoryReviewOrigin> configureOrigin,
            Action<bool> setVisible,
            Action<bool> setEditActionsEnabled,
            Action releasePresentation,
            Action abandonPresentation,
            Func<Action> captureCameraClose)
        {
            _tryEnterPresentation = tryEnterPresentation ?? throw new ArgumentNullException(nameof(tryEnterPresentation));
            _configureOrigin = configureOrigin ?? throw new ArgumentNullException(nameof(configureOrigin));
            _setVisible = setVisible ?? throw new ArgumentNullException(nameof(setVisible));
            _setEditActionsEnabled = setEditActionsEnabled ?? throw new ArgumentNullException(nameof(setEditActionsEnabled));
            _releasePresentation = releasePresentation ?? throw new ArgumentNullException(nameof(releasePresentation));
            _abandonPresentation = abandonPresentation ?? throw new ArgumentNullException(nameof(abandonPresentation));
            _captureCameraClose = captureCameraClose ?? throw new ArgumentNullException(nameof(captureCameraClose));
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Rejects an open when already open, while closing, or without a callback. The
        /// presentation delegate runs only after those checks pass, and its refusal also rejects.
        /// </summary>
        public bool TryOpen(FactoryReviewOrigin origin, Transform resultUIRoot, Action onClosed)
        {
            if (IsOpen || _isClosing || onClosed == null || !_tryEnterPresentation.Invoke(origin, resultUIRoot))
            {
                return false;
            }

            IsOpen = true;
            _onClosed = onClosed;
            _configureOrigin.Invoke(origin);
            _setVisible.Invoke(true);
            _setEditActionsEnabled.Invoke(false);
            return true;
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            // Captured before any teardown and invoked in the finally block, so it runs even when
            // an earlier step throws.
            var cameraCloseCallback = _captureCameraClose.Invoke();
            var closedCallback = _onClosed;
            // State is reset before any delegate runs, so a nested Close sees IsOpen false and
            // returns, and the closed callback cannot fire twice.
            _isClosing = true;
            _onClosed = null;
            IsOpen = false;
            try
            {
                _setVisible.Invoke(false);
                _releasePresentation.Invoke();
                _setEditActionsEnabled.Invoke(true);
                closedCallback?.Invoke();
            }
            finally
            {
                // The inner finally clears _isClosing even if the camera callback throws.
                try
                {
                    cameraCloseCallback?.Invoke();
                }
                finally
                {
                    _isClosing = false;
                }
            }
        }

        /// <summary>
        /// Always calls the abandon delegate, even when nothing is open, but restores visibility
        /// and edit actions only if a session was open. Any pending onClosed callback is dropped
        /// without being called.
        /// </summary>
        public void Abandon()
        {
            var wasOpen = IsOpen;
            _onClosed = null;
            IsOpen = false;
            _abandonPresentation.Invoke();
            if (wasOpen)
            {
                _setVisible.Invoke(false);
                _setEditActionsEnabled.Invoke(true);
            }
        }
    }
}
