/*
 * Controls the player's pause state. A pause key from PlayerMapInteractionInputRouter toggles
 * pause, while an exit request from the required ExitPlayerPauseInputNotifier can only end it.
 * Initialize must run before any input arrives: it stores the GameStateManager, wires both input
 * sources and hides the pause UI, and OnDestroy unwires them. Pausing shows the UI, forwards to
 * GameStateManager.Pause with the given source and emits Paused. Opening a pause is refused in
 * Exhibition builds or when gameplay windows may not open.
 */
using System;
using BaseSystem;
using GameState;
using Input.PlayerAction;
using R3;
using UI;
using UI.Interaction;
using UI.Tips;
using UnityEngine;
using UnityEngine.Serialization;

namespace Player
{
    [RequireComponent(typeof(ExitPlayerPauseInputNotifier))]
    public class PlayerPauseController : MonoBehaviour, IPauseSource
    {
        /// <summary>
        /// Emits only when pause is entered, never when it ends.
        /// </summary>
        private readonly Subject<Unit> _pausedSubject = new Subject<Unit>();
        public Observable<Unit> Paused => _pausedSubject;

        GameStateManager _stateManager;
        [SerializeField] GameObject _pausedUI;
        [FormerlySerializedAs("_mapInteractionInputNotifier")]
        [SerializeField] ExitPlayerPauseInputNotifier _pauseInputNotifier;
        /// <summary>
        /// May be null when Initialize is called without it; it is handed to the notifier
        /// unchanged.
        /// </summary>
        Func<bool> _isOnBirdsEyeView;
        bool _pausing;

        public void
            Initialize(GameStateManager stateManager,
                Func<bool> isOnBirdsEyeView = null
            )
        {
            _stateManager = stateManager;
            _isOnBirdsEyeView = isOnBirdsEyeView;

            RegisterActions();
            _pausedUI.SetActive(false);
        }

        void OnDestroy()
        {
            UnregisterActions();
        }

        private void RegisterActions()
        {
            // Fails fast when the serialized notifier reference is missing, before any handler is
            // attached.
            if (!_pauseInputNotifier) throw new InvalidOperationException("Player Pause notifier must be authored.");
            _pauseInputNotifier.SetIsOnBirdsEyeView(_isOnBirdsEyeView);
            _pauseInputNotifier.ExitPauseRequested += OnPauseRequested;
            // The router gets a callback rather than a value, so it reads _pausing afresh each
            // time it asks.
            PlayerMapInteractionInputRouter.Instance.SetIsPlayerPauseActive(IsPlayerPauseActive);
            PlayerMapInteractionInputRouter.Instance.PausePerformed += OnPauseKey;
        }

        private void UnregisterActions()
        {
            if (_pauseInputNotifier) _pauseInputNotifier.ExitPauseRequested -= OnPauseRequested;
            PlayerMapInteractionInputRouter.Instance.ClearIsPlayerPauseActive(IsPlayerPauseActive);
            PlayerMapInteractionInputRouter.Instance.PausePerformed -= OnPauseKey;
        }

        // PlayerMapInteractionInputRouter が root の IsMapUiInputUsable を先に評価するため notifier ではなく router 側で管理
        private bool IsPlayerPauseActive() => _pausing;

        private void OnPauseKey(UIOperationRequest ctx)
        {
            if (ShouldIgnorePauseOperation()) return;

            // With a pause already open the key closes it; otherwise it opens one. The gate
            // checked above also covers closing, so in an ignored state the key does neither.
            if (_pausing)
                ExitPause(this);
            else
                Pause(this);
        }

        private void OnPauseRequested()
        {
            // Escape is disallowed by ExitPlayerPauseInputNotifier but TipsWindow input still lives in the player InputSystem_Actions channel.
            if (TipsInputPolicy.IsBlocked) return;

            // Only exit pause via Escape. Opening pause is triggered from PlayerPauseOpener (IsInteractable entry).
            if (!_pausing) return;

            ExitPause(this);
        }

        public void Pause(IPauseSource source)
        {
            if (ShouldIgnorePauseOperation()) return;

            _pausing = true;
            _pausedUI.SetActive(true);
            _stateManager.Pause(source);
            _pausedSubject.OnNext(Unit.Default);
        }

        static bool ShouldIgnorePauseOperation()
            => BuildDefinition.CurrentBuild == BuildDefinition.BuildType.Exhibition ||
               !InGameWindowOpenPolicy.CanOpenGameplayWindow();

        /// <summary>
        /// Unlike Pause this has no gate, so ending pause works even in Exhibition builds or while
        /// windows are blocked. It also runs when no pause is active.
        /// </summary>
        public void ExitPause(IPauseSource source)
        {
            _pausing = false;
            _pausedUI.SetActive(false);
            _stateManager.ExitPause(source);
        }
    }
}
