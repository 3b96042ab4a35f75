/*
 * Turns a held confirm input into a land purchase for the current grid. Setup binds the confirm
 * action on the input view's selection target and opens a presentation session. Registration then
 * combines three things: the caller's wish set through RegisterActions, the count of outstanding
 * BlockActions leases, and whether the component is active. ApplyActionRegistration shows or hides
 * the prompt to match, and it cancels any hold in progress when input is lost. A confirm press
 * checks blocking, cost and the hold indicator, and only one hold wait runs at a time. When the
 * hold completes, the grid and affordability are checked again before it purchases, unregisters
 * input and stamps the UI.
 */
using Cysharp.Threading.Tasks;
using Map.Ownership;
using Sounds;
using System;
using System.Threading;
using UI.Interaction;
using UI.LandPurchaseUI;
using UnityEngine;

namespace Input.PlayerAction
{
    [RequireComponent(typeof(LandPurchaseUIManager))]
    public class LandPurchaseInputManager : MonoBehaviour
    {
        /// <summary>
        /// Lease returned by BlockActions. Disposing it releases exactly one block, and later
        /// disposes do nothing.
        /// </summary>
        private sealed class ActionBlock : System.IDisposable
        {
            private readonly LandPurchaseInputManager _owner;
            private bool _isDisposed;

            public ActionBlock(LandPurchaseInputManager owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                _owner.ReleaseActionBlock();
            }
        }

        /// <summary>
        /// Recreated on each enable and cancelled on destroy. Hold tokens are linked to it, so
        /// destroying the component ends a pending hold.
        /// </summary>
        private CancellationTokenSource _disposeCts;
        [SerializeField] private LandPurchaseUIManager _landPurchaseUIManager;
        [SerializeField] private UIInputView _inputView;
        private GridIndex _gridIndex;
        private LandPurchaseManager _landPurchaseManager;
        private bool _isSetup;
        private bool _actionsRegistered;
        /// <summary>
        /// Holds the caller's request; _actionsRegistered is the effective state derived from it.
        /// </summary>
        private bool _wantsActionsRegistered;
        private int _actionBlockCount;

        public void Setup(GridIndex gridIndex, LandPurchaseManager landPurchaseManager)
        {
            _gridIndex = gridIndex;
            _landPurchaseManager = landPurchaseManager;
            _isSetup = true;

            // Setup throws if the serialized references, or the view's target or router, are
            // missing.
            if (_landPurchaseUIManager == null || _inputView == null
                || _inputView.SelectionTarget == null || _inputView.Router == null)
            {
                throw new InvalidOperationException(
                    "Land purchase input dependencies must be authored and initialized.");
            }

            var target = _inputView.SelectionTarget;
            target.ClearCommands();
            // The gate lambda reads live fields, so later changes to registration take effect
            // without calling Setup again.
            target.Initialize(_inputView.Router, new object(), () => _isSetup && _actionsRegistered);
            target.Bind(
                GameActions.ConfirmAction,
                UIOperationPhase.Started,
                request =>
                {
                    HandleConfirmStarted(request);
                    // Reports Executed even when the handler exits early on one of its checks.
                    return UIOperationResult.Executed;
                },
                cancel: HandleConfirmCanceled);
            // The session id is kept so that every later SetPresentation call addresses this
            // presentation.
            _inputSession = _inputView.BeginPresentation();
            ApplyActionRegistration();
        }
        void OnEnable()
        {
            // Cancels tokens from any earlier enable before the source is replaced.
            _disposeCts?.Cancel();
            _disposeCts?.Dispose();
            _disposeCts = new CancellationTokenSource();
            RegisterActions(true);
        }

        void OnDisable()
        {
            RegisterActions(false);
        }

        void OnDestroy()
        {
            RegisterActions(false);
            _disposeCts?.Cancel();
            _disposeCts?.Dispose();
            _disposeCts = null;
        }

        public void RegisterActions(bool canInput)
        {
            _wantsActionsRegistered = canInput;
            ApplyActionRegistration();
        }

        public IDisposable BlockActions()
        {
            // Blocks stack. Registration returns only after every lease is disposed and
            // registration is still wanted.
            _actionBlockCount++;
            ApplyActionRegistration();
            return new ActionBlock(this);
        }

        private void ReleaseActionBlock()
        {
            if (_actionBlockCount <= 0)
            {
                return;
            }

            _actionBlockCount--;
            ApplyActionRegistration();
        }

        public void SetPresentedGrid(Vector2Int address)
        {
            // The same address returns early, so a hold already running continues.
            if (_presentedGrid.HasValue && _presentedGrid.Value == address)
            {
                return;
            }

            _presentedGrid = address;
            // A new grid cancels any hold started on the previous one.
            _holdCancellation?.Cancel();
            if (_isSetup)
            {
                // 生成済みの常設ハンドラが次の枠を指すようにする。
                _inputView.SelectionTarget.SetOperationContext(new object());
            }
        }

        private void ApplyActionRegistration()
        {
            // For example, wanted=true with one block held gives false. An inactive component also
            // gives false, even when it is wanted and unblocked.
            _actionsRegistered = _wantsActionsRegistered
                && _actionBlockCount <= 0
                && isActiveAndEnabled;

            if (!_actionsRegistered)
            {
                // Losing registration aborts a pending hold, and that hold's finally block resets
                // the indicator.
                _holdCancellation?.Cancel();
            }

            if (_isSetup && _inputView != null)
            {
                _inputView.SetPresentation(
                    _inputSession,
                    _actionsRegistered
                        ? UIPresentationPhase.Visible
                        : UIPresentationPhase.Hidden);
            }
        }

        void HandleConfirmStarted(UIOperationRequest ctx)
        {
            if (GameplayWorldInputPolicy.IsBlocked)
            {
                return;
            }

            // Besides returning false, HaveEnoughCost shows the failure message for unowned land
            // that cannot be bought.
            if (!HaveEnoughCost())
            {
                return;
            }
            var signature = _landPurchaseUIManager ? _landPurchaseUIManager.Signature : null;
            if (signature == null) return;

            // The sound plays on each press that passes the checks, even when a hold is already
            // running and the press goes no further.
            UISoundPlayer.Instance.PlayWriteSE();
            if (_holdCancellation is not null)
            {
                return;
            }

            // Linked so that either a hold cancel or the component's teardown ends the wait.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _disposeCts.Token);
            _holdCancellation = cancellation;
            WaitAndPurchaseAsync(
                ctx,
                cancellation,
                signature,
                _gridIndex.GetCurrent()).Forget();
        }

        bool HaveEnoughCost()
        {
            // Before Setup there is no grid index, so nothing can be bought.
            if (_gridIndex == null)
            {
                return false;
            }
            Vector2Int gridAddress = _gridIndex.GetCurrent();
            if (_landPurchaseManager.CanPurchase(gridAddress))
            {
                return true;
            }
            // Owned land fails without a message; only unowned land that cannot be bought shows
            // it.
            if (!_landPurchaseManager.IsOwn(gridAddress))
            {
                BaseSystem.MessageSpawner.Instance?.SpawnFailed("NotEnoughDelivered");
            }
            return false;
        }

        void HandleConfirmCanceled(UIOperationRequest ctx)
        {
            UISoundPlayer.Instance?.StopSE();
            var signature = _landPurchaseUIManager ? _landPurchaseUIManager.Signature : null;
            // Resets the hold indicator to zero when the press is released.
            if (signature) signature.Report(0);
        }

        async UniTask WaitAndPurchaseAsync(
            UIOperationRequest request,
            CancellationTokenSource cancellation,
            HoldIndicatorUI signature,
            Vector2Int startedGridAddress)
        {
            var token = cancellation.Token;
            try
            {
                // Every condition is checked again after the wait, because the UI, the selected
                // grid or the funds may have changed during it.
                if (!await HoldRecognizer.WaitForHoldAsync(
                        request,
                        signature.ConfirmHoldSeconds,
                        signature,
                        token)
                    || !_landPurchaseUIManager
                    || !signature
                    || _gridIndex == null
                    || _gridIndex.GetCurrent() != startedGridAddress
                    || !_landPurchaseManager.CanPurchase(startedGridAddress))
                {
                    return;
                }

                // Cleared before RegisterActions(false) so that call does not cancel this
                // finishing hold.
                _holdCancellation = null;
                _landPurchaseManager.PurchaseGrid(startedGridAddress);
                // Input stays off after a purchase until RegisterActions(true) or the next enable.
                RegisterActions(false);
                UISoundPlayer.Instance?.StopSE();
                _landPurchaseUIManager.Stamp();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // 遮断やdisposeで中断した購入開始は、購入済みにしません。
            }
            finally
            {
                // Clears the field only if no newer hold has replaced it.
                if (ReferenceEquals(_holdCancellation, cancellation))
                {
                    _holdCancellation = null;
                }
                if (signature)
                {
                    signature.Report(0);
                }
                UISoundPlayer.Instance?.StopSE();
                // This call owns the source and disposes it on success, failure and cancel alike.
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Non-null while a hold wait is running; HandleConfirmStarted uses it to refuse a second
        /// wait.
        /// </summary>
        private CancellationTokenSource _holdCancellation;
        private long _inputSession;
        /// <summary>
        /// Null until the first SetPresentedGrid call, so the first address is always applied.
        /// </summary>
        private Vector2Int? _presentedGrid;
    }
}
