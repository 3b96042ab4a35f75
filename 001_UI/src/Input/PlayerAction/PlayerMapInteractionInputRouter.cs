/*
 * A lazily created singleton registers three world targets and several observed sources with a UI
 * input coordinator, and turns that coordinator's requests into typed C# events. Initialize must
 * run before GetHeldValue or MoveValue return anything but zero. The world target takes equipment
 * actions other than MainAction, the main target takes only MainAction, and the movement target
 * takes movement, pause and sleep. Dispatch routes requests by phase. Releases become cancel
 * events only for presses that were actually dispatched, which four flags record. Press events
 * first pass the pause-exit check in RequestMapInteractionExitPause. Observed sources only forward
 * raw keyboard, mouse, gamepad, pause and move activity to two R3 subjects.
 */
using System;
using System.Collections.Generic;
using UI.Interaction;
using UI.Tips;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input.PlayerAction
{
    /// <summary>
    /// マップ操作系入力を取得し、発火直後にイベントとして配布するルーター。
    /// </summary>
    public sealed class PlayerMapInteractionInputRouter
    {
        /// <summary>
        /// Created on first access through Instance and never reset.
        /// </summary>
        private static PlayerMapInteractionInputRouter _instance;
        /// <summary>
        /// Asks whether the current pause was started by the player; only the same delegate
        /// instance can clear it.
        /// </summary>
        private Func<bool> _isPlayerPauseActive;
        /// <summary>
        /// Set when an interceptor swallowed the main press, so its release goes to
        /// MainInterceptedCanceled instead of MainCanceled.
        /// </summary>
        private bool _mainPerformedIntercepted;
        /// <summary>
        /// This and the next two flags are set only after the matching press event fired; a release
        /// with its flag unset raises no cancel event, keeping press and cancel pairs balanced for
        /// listeners.
        /// </summary>
        private bool _mainPerformedDispatched;
        private bool _subPerformedDispatched;
        private bool _pasteStartedDispatched;
        private readonly R3.Subject<UI.Interaction.UIOperationRequest> _wakeInputPerformed =
            new R3.Subject<UI.Interaction.UIOperationRequest>();
        private readonly R3.Subject<UI.Interaction.UIOperationRequest> _compositeMovementPerformed =
            new R3.Subject<UI.Interaction.UIOperationRequest>();
        private readonly List<IDisposable> _observedSources = new List<IDisposable>();
        /// <summary>
        /// Identity object exposed as the main target's Context; InvalidateEquipmentContext swaps
        /// in a fresh one.
        /// </summary>
        private object _equipmentContext = new object();
        /// <summary>
        /// While above zero, movement actions are no longer candidates for the movement target.
        /// </summary>
        private int _movementOwnerCount;

        /// <summary>
        /// An action missing from this list is never a candidate for any WorldTarget.
        /// </summary>
        private static readonly GameActions[] WorldActions =
        {
            GameActions.MainAction, GameActions.SubAction, GameActions.CopyAction, GameActions.PasteAction,
            GameActions.RotateClockwiseAction, GameActions.AntiRotateClockwiseAction,
            GameActions.UpMoveAction, GameActions.DownMoveAction, GameActions.LeftMoveAction, GameActions.RightMoveAction,
            GameActions.SwitchModeAction, GameActions.ConnectToLastTransporterExitAction, GameActions.PauseAction,
            GameActions.SleepAction, GameActions.SuppressSnapAction, GameActions.SuppressConveyorDragAction,
            GameActions.StraightPlacementAction, GameActions.SwitchOverwriteAction, GameActions.ShowConveyorFlowAction
        };

        public static PlayerMapInteractionInputRouter Instance => _instance ??= new PlayerMapInteractionInputRouter();

        private UIInputCoordinator _coordinator;
        private WorldTarget _worldTarget, _mainTarget, _movementTarget;
        private IDisposable _worldRegistration, _mainRegistration, _movementRegistration;

        private PlayerMapInteractionInputRouter() { }

        public event Action<UIOperationRequest> MapInteractionPerformed;
        public event Action<UIOperationRequest> MapInteractionPerformedIgnoringUI;
        public event Func<UIOperationRequest, bool> MainPerformedInterceptor;
        public event Action<UIOperationRequest> MainInterceptedCanceled;
        public event Action<UIOperationRequest> MainPerformed;
        public event Action<UIOperationRequest> MainCanceled;
        public event Action<UIOperationRequest> SubPerformed;
        public event Action<UIOperationRequest> SubCanceled;
        public event Action<UIOperationRequest> CopyPerformed;
        public event Action<UIOperationRequest> PasteStarted;
        public event Action<UIOperationRequest> PasteCanceled;
        public event Action<UIOperationRequest> RotateClockwisePerformed;
        public event Action<UIOperationRequest> RotateAntiClockWisePerformed;
        public event Action MapInteractionsCanceledByPause;
        /// <summary>
        /// Each disposal decrements the count, clamped at zero so extra disposals cannot make it
        /// negative.
        /// </summary>
        public IDisposable AcquireMovementInputOwner()
        {
            _movementOwnerCount++;
            return R3.Disposable.Create(() => _movementOwnerCount = Math.Max(0, _movementOwnerCount - 1));
        }

        public R3.Observable<UI.Interaction.UIOperationRequest> WakeInputPerformed => _wakeInputPerformed;
        public R3.Observable<UI.Interaction.UIOperationRequest> CompositeMovementPerformed =>
            _compositeMovementPerformed;
        public event Action<UIOperationRequest> SwitchModePerformed;
        public event Action<UIOperationRequest> ConnectToLastExitPerformed;
        public event Action<UIOperationRequest> PausePerformed;
        public event Action<UIOperationRequest> SleepPerformed;
        public event Action<UIOperationRequest> OperationPerformed;

        public void InvalidateEquipmentContext() => _equipmentContext = new object();

        public void Initialize(UIInputCoordinator coordinator, IWorldOperationRenderContext worldContext)
        {
            // Passing the current coordinator makes Shutdown's guard match, so any earlier
            // registrations are torn down before new ones are made. The null argument check only
            // runs after that teardown.
            Shutdown(_coordinator);
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            _worldTarget = new WorldTarget(this, worldContext, true);
            _worldRegistration = coordinator.Router.Register(_worldTarget);
            _mainTarget = new WorldTarget(this, worldContext, true, true);
            _mainRegistration = coordinator.Router.Register(_mainTarget);
            _movementTarget = new WorldTarget(this, worldContext, false);
            _movementRegistration = coordinator.Router.Register(_movementTarget);
            var actions = PlayerActionMap.Instance;
            // Any-device and pause activity feeds WakeInputPerformed, and the composite move
            // action feeds CompositeMovementPerformed; both are kept in _observedSources for
            // Shutdown.
            foreach (var action in new[] { actions.GetAnyKeyboardAction(), actions.GetAnyMouseAction(), actions.GetAnyGamepadAction(), actions.GetPauseAction() })
                _observedSources.Add(coordinator.RegisterPerformedSource(action, new ObservedWorldTarget(this, worldContext, _wakeInputPerformed)));
            _observedSources.Add(coordinator.RegisterPerformedSource(actions.GetMoveAction(), new ObservedWorldTarget(this, worldContext, _compositeMovementPerformed)));
        }

        public void Shutdown(UIInputCoordinator coordinator)
        {
            // A caller holding a different coordinator than the one initialized is ignored, so a
            // stale shutdown cannot undo a newer Initialize.
            if (_coordinator != coordinator) return;
            // Runs before the registrations are disposed, so listeners get
            // MapInteractionsCanceledByPause for any press still in progress.
            CancelDispatchedMapInteractions();
            foreach (var source in _observedSources) source.Dispose();
            _observedSources.Clear();
            _worldRegistration?.Dispose();
            _worldRegistration = null;
            _mainRegistration?.Dispose();
            _mainRegistration = null;
            _mainTarget = null;
            _movementRegistration?.Dispose();
            _movementRegistration = null;
            _movementTarget = null;
            _worldTarget = null;
            _coordinator = null;
        }

        public float GetHeldValue(GameActions action)
        {
            // Returns zero when not initialized or when the action's input is disabled. It picks
            // the same target whose IsCandidate accepts this action.
            if (!_coordinator || _worldTarget == null || !IsAvailable(action)) return 0f;
            var target = action == GameActions.MainAction ? _mainTarget : IsEquipment(action) ? _worldTarget : _movementTarget;
            return _coordinator.GetHeldValue(target, action);
        }

        /// <summary>
        /// Example: right and left both held fully gives x = 0; only up held gives (0, 1).
        /// </summary>
        public Vector2 MoveValue => new Vector2(
            GetHeldValue(GameActions.RightMoveAction) - GetHeldValue(GameActions.LeftMoveAction),
            GetHeldValue(GameActions.UpMoveAction) - GetHeldValue(GameActions.DownMoveAction));

        public bool CanObserveWorldActivity(InputControl control) => _coordinator && _worldTarget != null &&
            !GameplayWorldInputPolicy.IsBlocked && _coordinator.CanDispatchWorldActivity(_worldTarget.Surface, control);

        private static bool IsMove(GameActions action) => action == GameActions.UpMoveAction ||
                                                          action == GameActions.DownMoveAction ||
                                                          action == GameActions.LeftMoveAction ||
                                                          action == GameActions.RightMoveAction;
        /// <summary>
        /// MainAction counts as equipment; only the four movement actions, pause and sleep do not.
        /// </summary>
        private static bool IsEquipment(GameActions action) => !IsMove(action) &&
            action != GameActions.PauseAction && action != GameActions.SleepAction;

        /// <summary>
        /// Movement actions check the composite move action and all others the action from game
        /// data; a missing action yields false.
        /// </summary>
        private static bool IsAvailable(GameActions action) =>
            (IsMove(action) ? PlayerActionMap.Instance.GetMoveAction() : Utility.SaveData.GameData.GetInputAction(action))?.enabled == true;

        private void Dispatch(in UI.Interaction.UIOperationRequest request)
        {
            // Only Main, Sub and Paste have cancel handling; releases of any other action are
            // dropped.
            if (request.Phase == UIOperationPhase.Released || request.Phase == UIOperationPhase.Aborted)
            {
                switch (request.Action)
                {
                    case GameActions.MainAction:
                        OnMainCanceled(request);
                        break;
                    case GameActions.SubAction:
                        OnSubCanceled(request);
                        break;
                    case GameActions.PasteAction:
                        OnPasteCanceled(request);
                        break;
                }

                return;
            }

            // Paste starts on the Started phase, not on Performed, and that request then stops at
            // the next check.
            if (request.Action == GameActions.PasteAction && request.Phase == UIOperationPhase.Started)
                OnPasteStarted(request);
            if (request.Phase != UIOperationPhase.Performed) return;
            // OperationPerformed fires before the pause-exit check, so it fires even when the
            // specific handler is refused. Actions without a case below, such as movement, raise
            // only this event.
            if (request.Action != GameActions.SleepAction) OperationPerformed?.Invoke(request);
            switch (request.Action)
            {
                case GameActions.MainAction:
                    OnMainPerformed(request);
                    break;
                case GameActions.SubAction:
                    OnSubPerformed(request);
                    break;
                case GameActions.CopyAction:
                    OnCopyPerformed(request);
                    break;
                case GameActions.RotateClockwiseAction:
                    OnRotateClockwisePerformed(request);
                    break;
                case GameActions.AntiRotateClockwiseAction:
                    OnRotateAntiClockWisePerformed(request);
                    break;
                case GameActions.PauseAction:
                    PausePerformed?.Invoke(request);
                    break;
                case GameActions.SleepAction:
                    SleepPerformed?.Invoke(request);
                    break;
                case GameActions.SwitchModeAction:
                    SwitchModePerformed?.Invoke(request);
                    break;
                case GameActions.ConnectToLastTransporterExitAction:
                    ConnectToLastExitPerformed?.Invoke(request);
                    break;
            }
        }

        #region PauseActionHandler

        public void SetIsPlayerPauseActive(Func<bool> isPlayerPauseActive)
        {
            _isPlayerPauseActive = isPlayerPauseActive;
        }

        /// <summary>
        /// Clears only if the caller still owns the delegate, so a newer registration survives an
        /// older owner's cleanup.
        /// </summary>
        public void ClearIsPlayerPauseActive(Func<bool> isPlayerPauseActive)
        {
            if (_isPlayerPauseActive == isPlayerPauseActive)
                _isPlayerPauseActive = null;
        }

        /// <summary>
        /// Does nothing unless some press is outstanding. The flags are cleared before the event,
        /// so releases that arrive later raise no cancel events.
        /// </summary>
        public void CancelDispatchedMapInteractions()
        {
            if (!_mainPerformedIntercepted &&
                !_mainPerformedDispatched &&
                !_subPerformedDispatched &&
                !_pasteStartedDispatched)
                return;

            _mainPerformedIntercepted = false;
            _mainPerformedDispatched = false;
            _subPerformedDispatched = false;
            _pasteStartedDispatched = false;
            MapInteractionsCanceledByPause?.Invoke();
        }

        public bool RequestMapInteractionExitPause(bool ignorePointerOverUI = false)
            => RequestMapInteractionExitPause(default, ignorePointerOverUI);

        /// <summary>
        /// Returns whether the interaction may go on. Tips input blocks it outright. If the game is
        /// not paused, the interaction event fires and the result is true. If paused, the pause
        /// must be a player pause and the save setting must allow exiting by summon actions. The
        /// event then fires, and the result is true only if its handlers ended the pause. Example:
        /// a pause not started by the player returns false with no event.
        /// </summary>
        public bool RequestMapInteractionExitPause(UIOperationRequest ctx, bool ignorePointerOverUI = false)
        {
            if (TipsInputPolicy.IsBlocked)
                return false;

            bool playerPauseActive = _isPlayerPauseActive?.Invoke() ?? false;
            if (GameState.ZALRALIATimeScale.IsPausing())
            {
                if (!playerPauseActive) return false;
                if (!Utility.SaveData.ZalraliaSaveDataAccessor.GetExitPauseBySummonActions())
                    return false;

                if (ignorePointerOverUI)
                    MapInteractionPerformedIgnoringUI?.Invoke(ctx);
                else
                    MapInteractionPerformed?.Invoke(ctx);

                return !GameState.ZALRALIATimeScale.IsPausing();
            }

            if (ignorePointerOverUI)
                MapInteractionPerformedIgnoringUI?.Invoke(ctx);
            else
                MapInteractionPerformed?.Invoke(ctx);
            return true;
        }

        /// <summary>
        /// The handler runs only after the pause check passed, which also fired the interaction
        /// event.
        /// </summary>
        private bool TryDispatchMapInteraction(UIOperationRequest ctx, Action<UIOperationRequest> handler)
        {
            if (!RequestMapInteractionExitPause(ctx))
                return false;

            handler?.Invoke(ctx);
            return true;
        }

        private void OnMainPerformed(UIOperationRequest ctx)
        {
            // Interceptors get the press first; one that returns true consumes it and
            // MainPerformed never fires.
            if (TryConsumeMainPerformed(ctx))
            {
                _mainPerformedIntercepted = true;
                _mainPerformedDispatched = false;
                return;
            }

            _mainPerformedIntercepted = false;
            if (!RequestMapInteractionExitPause(ctx))
            {
                _mainPerformedDispatched = false;
                return;
            }

            MainPerformed?.Invoke(ctx);
            _mainPerformedDispatched = true;
        }

        private bool TryConsumeMainPerformed(UIOperationRequest ctx)
        {
            if (MainPerformedInterceptor == null)
                return false;

            // Walks the invocation list and stops at the first true, because invoking the
            // multicast delegate directly would return only the last interceptor's result.
            foreach (var interceptor in MainPerformedInterceptor.GetInvocationList())
            {
                if (((Func<UIOperationRequest, bool>)interceptor).Invoke(ctx))
                    return true;
            }

            return false;
        }

        private void OnMainCanceled(UIOperationRequest ctx)
        {
            // An intercepted press gets its own cancel event and never reaches MainCanceled.
            if (_mainPerformedIntercepted)
            {
                _mainPerformedIntercepted = false;
                MainInterceptedCanceled?.Invoke(ctx);
                return;
            }

            if (!_mainPerformedDispatched)
                return;

            _mainPerformedDispatched = false;
            MainCanceled?.Invoke(ctx);
        }

        private void OnSubPerformed(UIOperationRequest ctx)
        {
            // Only a dispatched press arms the flag, so a press refused during pause produces no
            // later SubCanceled.
            if (TryDispatchMapInteraction(ctx, SubPerformed))
                _subPerformedDispatched = true;
        }

        private void OnSubCanceled(UIOperationRequest ctx)
        {
            if (!_subPerformedDispatched)
                return;

            _subPerformedDispatched = false;
            SubCanceled?.Invoke(ctx);
        }

        private void OnCopyPerformed(UIOperationRequest ctx)
        {
            // Copy and rotate have no release pairing, so no flag is kept.
            TryDispatchMapInteraction(ctx, CopyPerformed);
        }

        private void OnPasteStarted(UIOperationRequest ctx)
        {
            // Same pairing as Sub, but armed on the Started phase.
            if (TryDispatchMapInteraction(ctx, PasteStarted))
                _pasteStartedDispatched = true;
        }

        private void OnPasteCanceled(UIOperationRequest ctx)
        {
            if (!_pasteStartedDispatched)
                return;

            _pasteStartedDispatched = false;
            PasteCanceled?.Invoke(ctx);
        }

        private void OnRotateClockwisePerformed(UIOperationRequest ctx)
        {
            TryDispatchMapInteraction(ctx, RotateClockwisePerformed);
        }

        private void OnRotateAntiClockWisePerformed(UIOperationRequest ctx)
        {
            TryDispatchMapInteraction(ctx, RotateAntiClockWisePerformed);
        }

        /// <summary>
        /// Never a candidate for any action, so it only receives what the coordinator's
        /// performed-source registration sends. Execute pushes the request into its subject and
        /// reports it as executed; Cancel does nothing.
        /// </summary>
        private sealed class ObservedWorldTarget : IUIOperationTarget
        {
            private readonly PlayerMapInteractionInputRouter _owner;
            private readonly R3.Subject<UI.Interaction.UIOperationRequest> _notifications;
            public ObservedWorldTarget(PlayerMapInteractionInputRouter owner,
                IWorldOperationRenderContext context,
                R3.Subject<UI.Interaction.UIOperationRequest> notifications)
            {
                _owner = owner;
                _notifications = notifications;
                Surface = UIOperationSurface.World(context);
            }
            public UIOperationSurface Surface { get; }
            public object Context => this;
            public long Session => 1L;
            /// <summary>
            /// Presented only while the router still has a coordinator and the world surface is
            /// active.
            /// </summary>
            public bool IsPresented => _owner._coordinator && Surface.IsActive;
            public bool IsCandidate(GameActions action) => false;
            public bool CanExecute(in UIOperationRequest request) => IsPresented &&
                                                                     !GameplayWorldInputPolicy.IsBlocked;

            public UIOperationResult Execute(in UIOperationRequest request)
            {
                _notifications.OnNext(request);
                return UIOperationResult.Executed;
            }

            public void Cancel(in UIOperationRequest request) { }
            bool IUIOperationTarget.CanExecute(in UIOperationRequest request) => CanExecute(request);
            UIOperationResult IUIOperationTarget.Execute(in UIOperationRequest request) => Execute(request);
            void IUIOperationTarget.Cancel(in UIOperationRequest request) => Cancel(request);
        }

        /// <summary>
        /// One class serves all three registrations, told apart by the equipment and main flags.
        /// Execute and Cancel both go to Dispatch, which decides by the request's phase.
        /// </summary>
        private sealed class WorldTarget : IUIOperationTarget, IUIHeldOperationTarget
        {
            private readonly PlayerMapInteractionInputRouter _owner;
            private readonly bool _equipment, _main;

            public WorldTarget(PlayerMapInteractionInputRouter owner, IWorldOperationRenderContext context,
                bool equipment, bool main = false)
            {
                _owner = owner;
                _equipment = equipment;
                _main = main;
                Surface = UIOperationSurface.World(context);
            }

            public UIOperationSurface Surface { get; }
            /// <summary>
            /// The main target reports the shared equipment context, so InvalidateEquipmentContext
            /// changes it; the other targets report themselves.
            /// </summary>
            public object Context => _main ? _owner._equipmentContext : this;
            public long Session => 1;
            public bool IsPresented => _owner._coordinator != null && Surface.IsActive;
            /// <summary>
            /// The main comparison parses as (action == MainAction) == _main. Example: MainAction
            /// on the world target (equipment, not main) passes the equipment test but fails main,
            /// so only the main target takes it. UpMoveAction passes on the movement target only
            /// while no movement owner is held.
            /// </summary>
            public bool IsCandidate(GameActions action) => IsEquipment(action) == _equipment &&
                System.Array.IndexOf(WorldActions, action) >= 0 && IsAvailable(action) &&
                action == GameActions.MainAction == _main && (!IsMove(action) || _owner._movementOwnerCount == 0);
            public bool CanExecute(in UIOperationRequest request) => CanContinue(request);

            /// <summary>
            /// The same test serves both starting and continuing a held operation, so a disabled
            /// action or a newly acquired movement owner also fails continuation.
            /// </summary>
            public bool CanContinue(in UIOperationRequest request) => IsPresented &&
                IsCandidate(request.Action) && !GameplayWorldInputPolicy.IsBlocked;

            public UIOperationResult Execute(in UIOperationRequest request)
            {
                _owner.Dispatch(request);
                return UIOperationResult.Executed;
            }

            public void Cancel(in UIOperationRequest request) => _owner.Dispatch(request);
            bool IUIOperationTarget.CanExecute(in UIOperationRequest request) => CanExecute(request);
            UIOperationResult IUIOperationTarget.Execute(in UIOperationRequest request) => Execute(request);
            void IUIOperationTarget.Cancel(in UIOperationRequest request) => Cancel(request);
            bool IUIHeldOperationTarget.CanContinue(in UIOperationRequest request) => CanContinue(request);
        }
        #endregion

    }
}
