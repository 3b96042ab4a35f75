/*
 * A base window that keeps selected and open state as reactive properties and registers itself
 * with a WindowSwitcher while open. It also routes main, roll, cancel and hold-to-confirm input
 * from a UIInputView into events that callers subscribe to. InitializeInput must run before Open,
 * which starts a presentation session on the view. Close and UnSubscribeAllActions change the
 * view's presentation only while that session is still the view's current one. A cancellation
 * token is reset on each Open and cancelled on Close, and every rotate task and confirmation run
 * hangs off it.
 */
using System;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Input;
using R3;
using Sounds;
using UI.Interaction;
using UnityEngine;

namespace UI.SelectableWindow.ISelectableWindows
{
    public class WindowBase : ISelectableWindow, ICancelableWindow, IDisposable
    {
        public event Action MainActionPerformed;

        protected CancellationToken OnCloseCancellationToken => _cancellationUtility.Token;
        protected CancellationToken OnCloseToken => _cancellationUtility.Token;
        protected UIInputView InputView { get; private set; }
        /// <summary>
        /// True only while not disposed, selected and open; the input bindings check this, so an
        /// unfocused window ignores input.
        /// </summary>
        protected bool IsInputSelected => !_isDisposed && _isSelected.CurrentValue && isOpen.CurrentValue;
        protected bool HasConfirmation => ConfirmActionStarted is not null;
        public R3.Observable<bool> IsSelected => _isSelected;
        public R3.Observable<bool> IsOpen => isOpen;

        public event Func<CancellationToken, UniTask> RotateActionPerformed;

        public event Func<UIOperationRequest, CancellationToken, UniTask> ConfirmActionStarted;

        public event Action<UIOperationRequest> ConfirmActionCanceled;

        public event Action CancelActionPerformed;
        public bool CanCloseByCancelAction => CancelActionPerformed is not null;
        /// <summary>
        /// This base class returns null; subclasses can supply a root transform.
        /// </summary>
        protected virtual Transform CancelRoot => null;

        private readonly ReactiveProperty<bool> _isSelected = new(false);
        protected readonly ReactiveProperty<bool> isOpen = new(false);
        private readonly CancellationUtility _cancellationUtility = new CancellationUtility();
        
        private readonly WindowSwitcher _windowSwitcher;
        private bool _isClosing;
        private bool _isDisposed;
        /// <summary>
        /// Session ID from BeginPresentation, compared with InputView.Session so this window never
        /// hides or clears a presentation that a later opener of the same view started.
        /// </summary>
        private long _inputSession;
        /// <summary>
        /// Non-null while a confirmation is running; it is linked to the close token.
        /// </summary>
        private CancellationTokenSource _confirmationCancellation;
        /// <summary>
        /// Tells whether the current press may still cancel the running confirmation;
        /// CompleteInputHold clears it.
        /// </summary>
        private bool _confirmationOwnsPress;

        protected WindowBase(WindowSwitcher switcher)
        {
            _windowSwitcher = switcher;
            // Disposal is tied to the GameStateManager's OnDestroyed, and the subscription is
            // attached to that manager. GameStateManager.Instance is therefore used during
            // construction.
            GameStateManager.Instance.OnDestroyed
                .Subscribe(_ => Dispose())
                .AddTo(GameStateManager.Instance);
        }

        public virtual void InitializeInput(UIInputView view)
        {
            // Calling again with the same view returns early, so commands are not bound twice.
            if (InputView == view)
            {
                return;
            }

            if (!view || view.Router is null || !view.SelectionTarget)
            {
                throw new ArgumentException("Window requires an initialized view and an explicit selection surface.",
                    nameof(view));
            }

            InputView = view;
            UIActionTarget target = view.SelectionTarget;
            // Earlier commands are cleared first, so a reused target does not keep handlers from
            // another window.
            target.ClearCommands();
            if (target.UsesGeneratedSurface)
            {
                target.InitializeGenerated(view.Router, this, () => IsInputSelected);
            }
            else
            {
                target.Initialize(view.Router, this, () => IsInputSelected);
            }
            target.Bind(
                GameActions.MainAction,
                UIOperationPhase.Performed,
                _ =>
                {
                    MainActionPerformed?.Invoke();
                    return UIOperationResult.Executed;
                });
            // MainAction is offered as a candidate only when something listens to
            // MainActionPerformed; every other action stays a candidate.
            target.SetActionCandidate(action =>
                action != GameActions.MainAction || MainActionPerformed is not null);

            if (view.RollTarget)
            {
                view.RollTarget.ClearCommands();
                view.RollTarget.Initialize(view.Router, this, () => IsInputSelected);
                view.RollTarget.SetActionCandidate(_ => RotateActionPerformed is not null);
                view.RollTarget.Bind(
                    GameActions.RollAction,
                    UIOperationPhase.Performed,
                    _ =>
                    {
                        // The rotate handler is started without awaiting and gets the close token,
                        // so closing the window cancels it.
                        RotateActionPerformed?.Invoke(OnCloseCancellationToken).Forget();
                        return UIOperationResult.Executed;
                    });
            }

            if (view.CancelTarget)
            {
                // The cancel target takes a plain callback and is active only while the window is
                // open and CancelActionPerformed has a subscriber.
                view.CancelTarget.Initialize(
                    view.Router,
                    () => CancelActionPerformed?.Invoke(),
                    () => isOpen.CurrentValue && CanCloseByCancelAction);
            }
        }

        /// <summary>
        /// Binds ConfirmAction on press start, and routes a cancelled press to CancelConfirmation.
        /// The action applies only when the given selected predicate holds and a
        /// ConfirmActionStarted handler exists.
        /// </summary>
        protected void BindConfirmation(UIActionTarget target, Func<bool> selected)
        {
            target.Bind(
                GameActions.ConfirmAction,
                UIOperationPhase.Started,
                request =>
                {
                    RunConfirmationAsync(request).Forget();
                    return UIOperationResult.Executed;
                },
                _ => selected() && ConfirmActionStarted is not null,
                CancelConfirmation);
        }

        private async UniTask RunConfirmationAsync(UIOperationRequest request)
        {
            // A new press while a confirmation is already running is ignored.
            if (_confirmationCancellation is not null)
            {
                return;
            }

            // Linked to the close token, so closing the window also cancels the confirmation.
            CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(OnCloseCancellationToken);
            _confirmationCancellation = cancellation;
            _confirmationOwnsPress = true;

            try
            {
                // Cancellation from this run's own source is swallowed; any other exception
                // propagates to the caller.
                if (ConfirmActionStarted is not null)
                {
                    await ConfirmActionStarted.Invoke(request, cancellation.Token);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            finally
            {
                // Shared state is cleared only if it still belongs to this run; the source is
                // always disposed.
                if (ReferenceEquals(_confirmationCancellation, cancellation))
                {
                    _confirmationCancellation = null;
                    _confirmationOwnsPress = false;
                }

                cancellation.Dispose();
            }
        }

        private void CancelConfirmation(UIOperationRequest request)
        {
            // Returns early once the press no longer owns the confirmation, for example after
            // CompleteInputHold. In that case a release neither cancels nor raises
            // ConfirmActionCanceled.
            if (!_confirmationOwnsPress)
            {
                return;
            }

            _confirmationOwnsPress = false;
            _confirmationCancellation?.Cancel();
            ConfirmActionCanceled?.Invoke(request);
        }

        /// <summary>
        /// Called by subclasses when a hold completes, so the following release is not treated as a
        /// cancel.
        /// </summary>
        protected void CompleteInputHold()
        {
            _confirmationOwnsPress = false;
        }

        /// <summary>
        /// A request counts as current only while this window holds input and the active
        /// UIInputCoordinator still reports it current.
        /// </summary>
        protected bool IsConfirmationCurrent(UIOperationRequest request)
        {
            return IsInputSelected &&
                   UIInputCoordinator.Current &&
                   UIInputCoordinator.Current.IsRequestCurrent(request);
        }

        public virtual void Select()
        {
            if (_isSelected.Value)
            {
                return;
            }

            _isSelected.Value = true;
        }

        public virtual void UnSelect()
        {
            _isSelected.Value = false;

            // Losing selection mid-hold cancels the confirmation token but does not raise
            // ConfirmActionCanceled.
            if (_confirmationOwnsPress)
            {
                _confirmationCancellation?.Cancel();
            }
        }

        public void UnSubscribeAllActions()
        {
            if (!InputView)
            {
                return;
            }

            // Only targets whose context is still this window are cleared, since another window
            // may have taken them over.
            if (InputView.SelectionTarget.Context == this)
            {
                InputView.SelectionTarget.ClearCommands();
                InputView.SelectionTarget.SetPresentation(_inputSession, false);
            }

            if (InputView.RollTarget && InputView.RollTarget.Context == this)
            {
                InputView.RollTarget.ClearCommands();
                InputView.RollTarget.SetPresentation(_inputSession, false);
            }

            if (InputView.Session == _inputSession)
            {
                InputView.SetPresentation(_inputSession, UIPresentationPhase.Hidden);
            }
        }

        /// <summary>
        /// Opening an already open window does nothing, and opening without an InputView throws.
        /// The order is: start the session, mark open, reset the token, register (which plays the
        /// confirm sound), select, then show.
        /// </summary>
        public virtual void Open(int cellCount)
        {
            if (isOpen.Value)
            {
                return;
            }
            
            if (!InputView)
            {
                throw new InvalidOperationException("Window input must be connected before Open.");
            }

            _inputSession = InputView.BeginPresentation();
            isOpen.Value = true;
            _cancellationUtility.Init();
            RegisterWindow();
            Select();
            InputView.SetPresentation(_inputSession, UIPresentationPhase.Visible);
        }

        public virtual void Close()
        {
            // Guards against re-entry, for example from a subclass whose UnSelect calls Close.
            if (_isClosing)
            {
                return;
            }

            _isClosing = true;

            try
            {
                if (InputView && InputView.Session == _inputSession)
                {
                    InputView.SetPresentation(_inputSession, UIPresentationPhase.Closing);
                }

                // The token is cancelled before unselecting, so running rotate and confirmation
                // tasks stop first.
                _cancellationUtility.Cancel();

                if (_isSelected.CurrentValue)
                {
                    UnSelect();
                }

                UnRegisterWindow();
                isOpen.Value = false;

                if (InputView && InputView.Session == _inputSession)
                {
                    InputView.SetPresentation(_inputSession, UIPresentationPhase.Hidden);
                }
            }
            finally
            {
                _isClosing = false;
            }
        }

        private void RegisterWindow()
        {
            _windowSwitcher.RegisterWindow(this);

            UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        protected void UnRegisterWindow()
        {
            _windowSwitcher.UnregisterWindow(this, true);
            
            UISoundPlayer.Instance?.PlayConfirmSE(false);
        }

        /// <summary>
        /// Runs once. It passes false as UnregisterWindow's second argument, unlike
        /// UnRegisterWindow, and plays no sound.
        /// </summary>
        public virtual void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _isSelected.Value = false;

            if (_confirmationOwnsPress)
            {
                _confirmationCancellation?.Cancel();
            }

            UnSubscribeAllActions();

            if (isOpen.CurrentValue)
            {
                _windowSwitcher?.UnregisterWindow(this, false);
                isOpen.Value = false;
            }

            // The reactive properties and token are disposed last, after every step above has read
            // them.
            _isSelected.Dispose();
            isOpen.Dispose();
            _cancellationUtility.Dispose();
        }
    }
}
