/*
 * Sets up the tax window for the office and in-game scenes. InitializeOffice resets tax state, the
 * result store and the presenter, keeps the office window, initializes it without a pause handle
 * and hides it before giving it to the thumbnail. InitializeInGame gives the window a pause handle
 * that pauses the game, hides it and gives it to the button. Both throw when a reference is
 * missing.
 */
using System;
using GameState;
using UI.OfficeUI;
using UnityEngine;

namespace Tax
{
    public static class TaxSceneBootstrap
    {
        public static TaxWindowController OfficeWindowController { get; private set; }

        public static void InitializeOffice(
            TaxWindowController window,
            TaxOfficeThumbnailController thumbnail,
            OfficeCancelSubActionRouter cancelSubActionRouter)
        {
            if (!window || !thumbnail)
            {
                throw new InvalidOperationException("Office Tax references must be authored.");
            }

            TaxRuntimeState.ResetForOffice();
            TaxResultStatementStore.Clear();
            TaxResultStatementPresenter.Clear();
            OfficeWindowController = window;
            window.Initialize(TaxWindowContext.Office, null, cancelSubActionRouter);
            window.gameObject.SetActive(false);
            thumbnail.Initialize(window);
        }

        public static TaxWindowController InitializeInGame(
            TaxWindowController window,
            TaxInGameButtonController button)
        {
            if (!window || !button)
            {
                throw new InvalidOperationException("InGame Tax references must be authored.");
            }

            window.Initialize(TaxWindowContext.InGame, new TaxInGameWindowPauseHandle(), null);
            window.gameObject.SetActive(false);
            button.Initialize(window);
            return window;
        }
    }

    internal sealed class TaxNullWindowPauseHandle : ITaxWindowPauseHandle
    {
        private TaxNullWindowPauseHandle()
        {
        }

        /// <summary>
        /// A shared handle whose Pause and ExitPause do nothing.
        /// </summary>
        public static readonly TaxNullWindowPauseHandle Instance = new();
        public void Pause() { }
        public void ExitPause() { }
    }

    /// <summary>
    /// Pauses GameStateManager with itself as the source. _isPaused makes a repeated Pause or
    /// ExitPause do nothing. Without a manager, Pause leaves it unpaused, while ExitPause still
    /// clears the flag.
    /// </summary>
    internal sealed class TaxInGameWindowPauseHandle : ITaxWindowPauseHandle, IPauseSource
    {
        private bool _isPaused;

        public void Pause()
        {
            if (_isPaused)
            {
                return;
            }

            GameStateManager gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                return;
            }

            gameStateManager.Pause(this);
            _isPaused = true;
        }

        public void ExitPause()
        {
            if (!_isPaused)
            {
                return;
            }

            GameStateManager gameStateManager = GameStateManager.Instance;
            if (gameStateManager)
            {
                gameStateManager.ExitPause(this);
            }

            _isPaused = false;
        }

        /// <summary>
        /// The explicit IPauseSource members ignore their argument and forward to the public
        /// methods.
        /// </summary>
        void IPauseSource.Pause(IPauseSource source) => Pause();
        void IPauseSource.ExitPause(IPauseSource source) => ExitPause();
    }
}
