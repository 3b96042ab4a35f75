/*
 * Drives input for the bird's-eye camera through a small state machine that each transition
 * consults before it touches any registration. Setup binds OpenMap and DropMomoko on the selection
 * target and picks between them when both start together. It also subscribes three sources that
 * refresh the drop view. Entering the view registers cancel, movement ownership and grid
 * navigation, and every return path removes them. A drop runs in steps: starting it stores a
 * pending request, and a later commit accepts only that same request with a matching target,
 * session and context, while a rollback restores selection input. Completing a drop return leaves
 * a hole state, which ends on the next command input or when permission is lost; ending it calls
 * the callback supplied for that drop. RecoverCameraReturn and OnDestroy release everything that
 * is held.
 */
using System;
using Cysharp.Threading.Tasks;
using Map.Ownership;
using GameState;
using R3;
using UI.LandPurchaseUI;
using UI.Interaction;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Input.PlayerAction
{
    public class BirdsEyeViewInputManager : MonoBehaviour
    {
        [SerializeField]
        private UIInputView _inputView;
        /// <summary>
        /// Each Try* transition below is gated by this state machine, so a call made in the wrong
        /// phase returns false and leaves the input registrations unchanged.
        /// </summary>
        private readonly DropMomokoInputStateMachine _stateMachine = new();
        private IDisposable _movementInputOwner;
        private IDisposable _navigationSource;
        private GridIndex _gridIndex;
        private bool _isSetup;
        private bool _birdsEyeActionsRegistered;
        private IDisposable _cancelTarget;
        private BirdsEyeCameraManagerMono _uiManagerMono;
        private GameStateManager _gameStateManager;
        /// <summary>
        /// Set only when a drop return starts, and cleared on commit, rollback, recovery and
        /// destroy. Commit and rollback use reference identity with this field to prove that a
        /// request belongs to the current drop.
        /// </summary>
        private DropMomokoRequest _pendingDropRequest;
        private IDisposable _availabilitySubscription;
        private IDisposable _gameStatePermissionSubscription;
        private IDisposable _worldInputBlockSubscription;
        private IDisposable _holeExitActionSubscription;
        /// <summary>
        /// Supplied by CompleteCameraReturn for a drop. ExitHoleState clears it before invoking it,
        /// so it runs at most once for each hole.
        /// </summary>
        private Action _holeExitRequested;

        public void Setup(GridIndex gridIndex, BirdsEyeCameraManagerMono uiManagerMono, GameStateManager gameStateManager)
        {
            _gridIndex = gridIndex;
            _uiManagerMono = uiManagerMono;
            if (!gameStateManager)
            {
                throw new ArgumentNullException(nameof(gameStateManager));
            }
            _gameStateManager = gameStateManager;
            if (!_inputView || _inputView.Router == null || !_inputView.SelectionTarget)
            {
                throw new InvalidOperationException("BirdsEye input view must be authored and initialized.");
            }

            var target = _inputView.SelectionTarget;
            target.ClearCommands();
            // The target reports itself usable only after setup and while the bird's-eye actions
            // are registered, which is from entering the view until any return begins.
            target.Initialize(_inputView.Router, this, () => _isSetup && _birdsEyeActionsRegistered);
            target.Bind(GameActions.OpenMapAction, UIOperationPhase.Started, request =>
            {
                OnOpenMapStarted(request);
                return UIOperationResult.Executed;
            });
            target.Bind(GameActions.DropMomokoAction, UIOperationPhase.Started, request =>
            {
                OnDropMomokoStarted(request);
                return UIOperationResult.Executed;
            });
            // Decides which action runs when OpenMap and DropMomoko start in the same input; see
            // ResolveStartedConflict.
            target.SetStartedConflictResolver(ResolveStartedConflict);
            _isSetup = true;
            // Old subscriptions are disposed before new ones are created, so calling Setup again
            // leaves one subscription of each kind rather than duplicate refresh handlers.
            _gameStatePermissionSubscription?.Dispose();
            _worldInputBlockSubscription?.Dispose();
            _availabilitySubscription?.Dispose();
            // The view is refreshed only while selecting, so availability changes during a return
            // or a hole state do not redraw it.
            _availabilitySubscription = UIInputCoordinator.Current.OperationAvailabilityUpdated.Subscribe(_ =>
            {
                if (_stateMachine.IsBirdsEyeSelecting)
                {
                    _uiManagerMono.RefreshDropMomokoView();
                }
            });
            // Game-state permission and the world input block both lead to
            // OnDropPermissionChanged, which can also end a hole state.
            _gameStatePermissionSubscription = gameStateManager.CanStartDropMomokoChanged
                .Subscribe(_ => OnDropPermissionChanged());
            _worldInputBlockSubscription = GameplayWorldInputPolicy.BlockStateChanged
                .Subscribe(_ => OnDropPermissionChanged());
        }

        public bool TryEnterBirdsEyeView()
        {
            // Registrations happen only after the state machine has accepted the transition;
            // before Setup this always returns false.
            if (!_isSetup || !_stateMachine.TryEnterBirdsEyeView())
            {
                return false;
            }

            RegisterBirdsEyeActions(true);
            _uiManagerMono.RefreshDropMomokoView();
            return true;
        }

        public bool TryBeginNormalCameraReturn()
        {
            if (!_stateMachine.TryBeginNormalReturn())
            {
                return false;
            }

            // Leaving selection drops cancel, movement and navigation and hides the presentation
            // before the camera moves back.
            RegisterBirdsEyeActions(false);
            _uiManagerMono.RefreshDropMomokoView();
            return true;
        }

        internal bool TryBeginDropCameraReturn(Map.ParentGrid target, bool dropAnimationIsReady, out DropMomokoRequest request)
        {
            request = null;
            // CanStart receives the current state, whether the target is owned, animation
            // readiness and the surface-blocked check. The state machine is advanced only if
            // CanStart accepts.
            var permission = CurrentDropPermission;
            if (!_isSetup || target == null
                || !permission.CanStart(_stateMachine.State, target.IsOwn, dropAnimationIsReady,
                    IsDropOperationBlocked))
            {
                return false;
            }
            // The request is built only after the state machine accepts the drop return, so a
            // refused transition leaves no pending request.
            if (!_stateMachine.TryBeginDropReturn(true))
            {
                return false;
            }
            // Session and context are captured now so that commit can detect a selection target
            // that was re-presented or given a new context in the meantime.
            request = _pendingDropRequest = new DropMomokoRequest(target, _inputView.Session,
                _inputView.SelectionTarget.Context);
            _uiManagerMono.RefreshDropMomokoView();
            return true;
        }

        internal bool TryCommitDropMomoko(DropMomokoRequest request, Map.ParentGrid currentTarget, bool dropAnimationIsReady)
        {
            // A request is current only if it is the pending object, targets the same grid, and
            // still matches the session and context. For example, a request captured before
            // RegisterBirdsEyeActions installed a new context object fails the last check even
            // when the grid is unchanged.
            var requestIsCurrent = _isSetup && _inputView && _inputView.SelectionTarget && request != null
                                   && ReferenceEquals(request, _pendingDropRequest)
                                   && ReferenceEquals(request.Target, currentTarget)
                                   && request.Session == _inputView.Session
                                   && request.Context == _inputView.SelectionTarget.Context;
            var permission = CurrentDropPermission;
            // A null target counts as not owned instead of throwing. Whether the request is stale
            // is passed into CanCommit, which makes the decision.
            if (!permission.CanCommit(_stateMachine.State, requestIsCurrent, currentTarget?.IsOwn ?? false,
                    dropAnimationIsReady, IsDropOperationBlocked))
            {
                return false;
            }
            // The pending request is cleared only on success. After a failure the caller still
            // holds a request that RollbackDropCameraReturn will accept.
            _pendingDropRequest = null;
            RegisterBirdsEyeActions(false);
            return true;
        }

        internal void RollbackDropCameraReturn(DropMomokoRequest request)
        {
            // Stale or foreign requests are ignored, as is any rollback the state machine refuses,
            // so only the drop that actually began can restore selection input.
            if (request == null || !ReferenceEquals(request, _pendingDropRequest)
                                || !_stateMachine.TryRollbackDropReturn())
            {
                return;
            }
            _pendingDropRequest = null;
            // Registering again gives the selection target a fresh operation context, which makes
            // any request built from the old context stale.
            RegisterBirdsEyeActions(true);
            _uiManagerMono.RefreshDropMomokoView();
        }

        public bool CompleteCameraReturn(bool isDrop, Action holeExitRequested = null)
        {
            if (!_stateMachine.TryCompleteCameraReturn(isDrop))
            {
                return false;
            }

            if (isDrop)
            {
                // A drop completion must provide the hole-exit callback. The exit input is
                // subscribed before the permission check, so the hole is already exitable when
                // that check runs.
                _holeExitRequested = holeExitRequested ?? throw new ArgumentNullException(nameof(holeExitRequested));
                RegisterHoleExitActions(true);
                // When permission already forbids keeping the hole, the hole is exited at once,
                // and the callback runs inside this call.
                if (!CurrentDropPermission.CanKeepHoleReady)
                {
                    ExitHoleState();
                }
            }

            _uiManagerMono.RefreshDropMomokoView();
            return true;
        }

        public void RecoverCameraReturn()
        {
            // Everything is reset regardless of which phase failed. Both Register calls do nothing
            // when their inputs are already off.
            RegisterBirdsEyeActions(false);
            RegisterHoleExitActions(false);
            _holeExitRequested = null;
            _pendingDropRequest = null;
            _stateMachine.RecoverCameraReturn();
            _uiManagerMono.RefreshDropMomokoView();
        }

        public bool CanDisplayDropMomoko(bool targetIsOwned, bool dropAnimationIsReady)
        {
            // The drop option is shown under the same CanStart conditions that
            // TryBeginDropCameraReturn checks, apart from that method's null-target test.
            return CanStartDropMomoko(targetIsOwned, dropAnimationIsReady);
        }

        private bool CanStartDropMomoko(bool targetIsOwned, bool dropAnimationIsReady)
        {
            return _isSetup && CurrentDropPermission.CanStart(_stateMachine.State, targetIsOwned, dropAnimationIsReady, IsDropOperationBlocked);
        }

        /// <summary>
        /// Recomputed on every read. A missing or false-converting game state manager counts as
        /// drop not allowed.
        /// </summary>
        private DropMomokoInputPermission CurrentDropPermission =>
            new((bool)_gameStateManager && _gameStateManager.CanStartDropMomoko,
                GameplayWorldInputPolicy.IsBlocked);

        /// <summary>
        /// Blocked when the view or its selection target is gone, when the target is not presented,
        /// or when the router blocks its surface.
        /// </summary>
        private bool IsDropOperationBlocked => !_inputView || !_inputView.SelectionTarget ||
                                               !_inputView.SelectionTarget.IsPresented ||
                                               _inputView.Router.IsBlocked(_inputView.SelectionTarget.Surface);

        private void OnDestroy()
        {
            RegisterBirdsEyeActions(false);
            RegisterHoleExitActions(false);
            _gameStatePermissionSubscription?.Dispose();
            _worldInputBlockSubscription?.Dispose();
            _holeExitRequested = null;
            _availabilitySubscription?.Dispose();
            _pendingDropRequest = null;
            _stateMachine.Dispose();
        }

        /// <summary>
        /// Idempotent through _birdsEyeActionsRegistered: registering twice or unregistering twice
        /// does nothing.
        /// </summary>
        private void RegisterBirdsEyeActions(bool canInput)
        {
            var videoInput = PlayerActionMap.Instance;
            if (canInput)
            {
                if (_birdsEyeActionsRegistered)
                {
                    return;
                }
                // Cancel acts only while selecting and asks the camera manager to close, using a
                // token that is cancelled when this component is destroyed.
                _cancelTarget = videoInput.CancelInput.Register(transform,
                    () => _isSetup && _stateMachine.IsBirdsEyeSelecting,
                    () => _uiManagerMono.RequestClose(this.GetCancellationTokenOnDestroy()),
                    CancelTargetLayer.World);
                _movementInputOwner = PlayerMapInteractionInputRouter.Instance.AcquireMovementInputOwner();
                _navigationSource = UIInputCoordinator.Current.RegisterNavigationSource(
                    videoInput.GetMoveAction(), new NavigationTarget(this));
                // A new object is used as the context on each registration; commit compares this
                // identity to reject requests from an earlier registration.
                _inputView.SelectionTarget.SetOperationContext(new object(), null);
                _birdsEyeActionsRegistered = true;
            }
            else
            {
                if (!_birdsEyeActionsRegistered)
                {
                    return;
                }
                _navigationSource?.Dispose();
                _navigationSource = null;
                _movementInputOwner?.Dispose();
                _movementInputOwner = null;
                _inputView?.SetPresentation(_inputView.Session, UIPresentationPhase.Hidden);
                _cancelTarget?.Dispose();
                _cancelTarget = null;
                _birdsEyeActionsRegistered = false;
            }
        }

        private void RegisterHoleExitActions(bool canInput)
        {
            if (canInput)
            {
                // The ??= keeps a single subscription however often this is called. Any
                // CommandStarted value counts as a request to leave the hole.
                _holeExitActionSubscription ??= PlayerActionMap.Instance.CommandStarted.Subscribe(_ =>
                    OnHoleExitActionStarted(default));
            }
            else
            {
                _holeExitActionSubscription?.Dispose();
                _holeExitActionSubscription = null;
            }
        }

        private void OnMoveStarted(UIOperationRequest ctx)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            if (!_isSetup || !_stateMachine.IsBirdsEyeSelecting) return;
            var value = ctx.Value;

            // Snaps the stick to its dominant axis, and ties go to vertical. For example, (0.6,
            // -0.8) becomes (0, -1), (0.7, 0.7) becomes (0, 1), and (0, 0) returns without moving.
            if (Mathf.Abs(value.y) >= Mathf.Abs(value.x) && !Mathf.Approximately(value.y, 0))
            {
                value = new Vector2(0, Mathf.Sign(value.y));
            }
            else if (!Mathf.Approximately(value.x, 0))
            {
                value = new Vector2(Mathf.Sign(value.x), 0);
            }
            else return;

            _gridIndex.Move(Vector2Int.RoundToInt(value));
        }

        internal GameActions? ResolveStartedConflict(UIOperationRequest first, UIOperationRequest second)
        {
            // Only the OpenMap and DropMomoko pair, in either order, is resolved; any other pair
            // returns null.
            var hasOpenMap = first.Action == GameActions.OpenMapAction && second.Action == GameActions.DropMomokoAction
                             || first.Action == GameActions.DropMomokoAction && second.Action == GameActions.OpenMapAction;
            if (!hasOpenMap)
            {
                return null;
            }

            // Drop wins whenever the camera manager reports that a drop can be requested;
            // otherwise OpenMap closes the view.
            return _uiManagerMono.CanRequestDropMomoko()
                ? GameActions.DropMomokoAction
                : GameActions.OpenMapAction;
        }

        private void OnOpenMapStarted(UIOperationRequest a)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            if (!_isSetup || !_stateMachine.IsBirdsEyeSelecting) return;
            // Uses the same close request as the cancel input.
            _uiManagerMono.RequestClose(this.GetCancellationTokenOnDestroy());
        }

        private void OnDropMomokoStarted(UIOperationRequest a)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            if (!_isSetup || !_stateMachine.IsBirdsEyeSelecting) return;
            // Fire-and-forget; cancellation caused by destroy is swallowed in DropMomokoAsync.
            DropMomokoAsync().Forget();
        }

        /// <summary>
        /// Exposes the manager to the coordinator as a navigation target for the move action. It
        /// counts as presented only while selection input is live, and only the Started phase moves
        /// the grid.
        /// </summary>
        private sealed class NavigationTarget : IUIOperationTarget, IUIHeldOperationTarget
        {
            private readonly BirdsEyeViewInputManager _owner;

            public NavigationTarget(BirdsEyeViewInputManager owner) => _owner = owner;
            public UIOperationSurface Surface => _owner._inputView.SelectionTarget.Surface;
            public object Context => _owner._inputView.SelectionTarget.Context;
            public long Session => _owner._inputView.Session;

            /// <summary>
            /// The owner check comes first, so a destroyed owner reports not presented before any
            /// of its fields are read.
            /// </summary>
            public bool IsPresented => _owner && _owner._inputView.SelectionTarget.IsPresented
                                     && _owner._isSetup && _owner._birdsEyeActionsRegistered
                                     && _owner._stateMachine.IsBirdsEyeSelecting;

            public bool IsCandidate(GameActions action) => false;

            public bool CanContinue(in UIOperationRequest request) => IsPresented;

            public bool CanExecute(in UIOperationRequest request) => CanContinue(request);

            public UIOperationResult Execute(in UIOperationRequest request)
            {
                // Held and released phases are accepted without moving, so each press steps the
                // grid once.
                if (request.Phase == UIOperationPhase.Started) _owner.OnMoveStarted(request);
                return UIOperationResult.Executed;
            }

            public void Cancel(in UIOperationRequest request) { }
            bool IUIOperationTarget.CanExecute(in UIOperationRequest request) => CanExecute(request);
            UIOperationResult IUIOperationTarget.Execute(in UIOperationRequest request) => Execute(request);
            void IUIOperationTarget.Cancel(in UIOperationRequest request) => Cancel(request);
            bool IUIHeldOperationTarget.CanContinue(in UIOperationRequest request) => CanContinue(request);
        }


        private async UniTask DropMomokoAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();
            try
            {
                await _uiManagerMono.DropMomoko(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }


        private void OnHoleExitActionStarted(UIOperationRequest a)
        {
            if (UI.Tips.TipsInputPolicy.IsBlocked)
            {
                return;
            }

            ExitHoleState();
        }

        private bool ExitHoleState()
        {
            // The state machine decides whether a hole is active. Outside one, this returns false
            // and keeps the callback.
            if (!_stateMachine.TryExitHole())
            {
                return false;
            }

            // The exit subscription is removed first, and the field is cleared before invoking, so
            // the callback runs at most once even if it re-enters.
            RegisterHoleExitActions(false);
            var callback = _holeExitRequested;
            _holeExitRequested = null;
            callback?.Invoke();
            _uiManagerMono.RefreshDropMomokoView();
            return true;
        }

        private void OnDropPermissionChanged()
        {
            // Ignored until Setup has stored the camera manager.
            if (!_isSetup)
            {
                return;
            }

            _uiManagerMono.RefreshDropMomokoView();
            // Losing permission while in the hole ends it immediately, just as in
            // CompleteCameraReturn.
            if (!CurrentDropPermission.CanKeepHoleReady)
            {
                ExitHoleState();
            }
        }
    }
}
