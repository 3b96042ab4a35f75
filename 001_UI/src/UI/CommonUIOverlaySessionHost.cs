/*
 * Applies and removes the side effects of an overlay session. Entering lifts the overlay canvas
 * above parent groups, turns on the input shield, clears the UI selection, and either blocks
 * player open actions or hands input to an override owner. In-game, it also blocks world input and
 * window opening and pauses the game. TryEnter and Exit are made idempotent by the _entered flag,
 * and each acquired block is held as a disposable and released on Exit.
 */
using UI.Encyclopedia;
using GameState;
using Input.PlayerAction;
using UI.OfficeUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI
{
    internal sealed class CommonUIOverlaySessionHost : ICommonUIOverlaySessionHost, IPauseSource
    {
        private readonly CanvasGroup _backgroundCanvasGroup;
        private readonly CanvasGroup _commonUIOverlayCanvasGroup;
        private readonly Graphic _inputShield;
        private readonly EncyclopediaSceneContext _sceneContext;
        private readonly OfficeCancelSubActionRouter _officeCancelRouter;
        private readonly IOfficeCancelSubActionTarget _officeCancelTarget;
        private readonly IGameMenuInputOverrideOwner _inputOverrideOwner;
        /// <summary>
        /// These lease fields are null outside a session; Exit disposes and clears them.
        /// </summary>
        private System.IDisposable _openActionBlock;
        private System.IDisposable _gameplayWorldInputBlock;
        private System.IDisposable _gameplayWindowOpenBlock;
        private bool _entered;
        /// <summary>
        /// Records whether TryEnter actually paused, so Exit releases only a pause this host took.
        /// </summary>
        private bool _isPaused;

        public CommonUIOverlaySessionHost(CanvasGroup backgroundCanvasGroup, CanvasGroup commonUIOverlayCanvasGroup, Graphic inputShield, EncyclopediaSceneContext sceneContext, OfficeCancelSubActionRouter officeCancelRouter, IOfficeCancelSubActionTarget officeCancelTarget, IGameMenuInputOverrideOwner inputOverrideOwner)
        {
            _backgroundCanvasGroup = backgroundCanvasGroup;
            _commonUIOverlayCanvasGroup = commonUIOverlayCanvasGroup;
            _inputShield = inputShield;
            _sceneContext = sceneContext;
            _officeCancelRouter = officeCancelRouter;
            _officeCancelTarget = officeCancelTarget;
            _inputOverrideOwner = inputOverrideOwner;
        }

        /// <summary>
        /// Returns true with no side effects if already entered. Fails when any required UI
        /// reference is missing or destroyed, or when the game is ending and allowDuringGameEnd is
        /// false.
        /// </summary>
        public bool TryEnter(CommonUIOverlayOrigin origin, bool allowDuringGameEnd)
        {
            if (_entered)
            {
                return true;
            }

            if (!_backgroundCanvasGroup || !_commonUIOverlayCanvasGroup || !_inputShield)
            {
                return false;
            }

            var gameStateManager = GameStateManager.Instance;
            if (!allowDuringGameEnd && gameStateManager && gameStateManager.IsEndingGame())
            {
                return false;
            }

            _entered = true;
            _commonUIOverlayCanvasGroup.ignoreParentGroups = true;
            _inputShield.raycastTarget = true;
            // Clears the current selection so a background control does not keep focus while the
            // overlay is up.
            EventSystem.current?.SetSelectedGameObject(null);

            // Open actions are blocked directly only in-game and only when there is no override
            // owner; with an owner, BeginGameMenuInputOverride is used instead.
            _openActionBlock = _sceneContext == EncyclopediaSceneContext.InGame && _inputOverrideOwner == null
                ? PlayerActionMap.Instance?.AcquireOpenActionBlock()
                : null;
            _inputOverrideOwner?.BeginGameMenuInputOverride();
            if (_sceneContext == EncyclopediaSceneContext.InGame)
            {
                // Only the in-game context blocks world input and window opening and pauses; the
                // pause is skipped when no GameStateManager exists.
                _gameplayWorldInputBlock = GameplayWorldInputPolicy.AcquireBlock();
                _gameplayWindowOpenBlock = InGameWindowOpenPolicy.AcquireGameplayWindowOpenBlock();
                if (gameStateManager)
                {
                    gameStateManager.Pause(this);
                    _isPaused = true;
                }
            }

            return true;
        }

        public void Exit(bool restoreGameplayInput)
        {
            if (!_entered)
            {
                return;
            }

            _entered = false;
            _inputShield.raycastTarget = false;

            // restoreGameplayInput reaches only the override owner; the other blocks are released
            // either way.
            _inputOverrideOwner?.EndGameMenuInputOverride(restoreGameplayInput);
            _openActionBlock?.Dispose();
            _openActionBlock = null;
            _gameplayWorldInputBlock?.Dispose();
            _gameplayWorldInputBlock = null;
            _gameplayWindowOpenBlock?.Dispose();
            _gameplayWindowOpenBlock = null;

            // _isPaused is cleared even when the manager no longer exists, so the next session
            // starts from a clean state.
            if (_isPaused && GameStateManager.Instance)
            {
                GameStateManager.Instance.ExitPause(this);
            }
            _isPaused = false;
        }

        /// <summary>
        /// Shutdown is an exit that never restores gameplay input.
        /// </summary>
        public void Shutdown()
        {
            Exit(restoreGameplayInput: false);
        }

        /// <summary>
        /// The explicit IPauseSource members forward to the game state manager with this host as
        /// the source and ignore the passed source.
        /// </summary>
        void IPauseSource.Pause(IPauseSource source)
        {
            GameStateManager.Instance?.Pause(this);
        }

        void IPauseSource.ExitPause(IPauseSource source)
        {
            GameStateManager.Instance?.ExitPause(this);
        }
    }
}
