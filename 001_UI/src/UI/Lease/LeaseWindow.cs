/*
 * A lease selection window that pauses the game while open, with this window as the pause source.
 * Open builds the cells, binds each cell's action, fills them from LeaseManager and registers
 * hold-to-confirm handlers. Pressing confirm starts a hold on the selected cell; when the hold
 * completes it checks that the request, the selection and the lease are unchanged, then plays a
 * stamp animation and a fade, executes the lease, and closes. Close unregisters the handlers and
 * ends the pause before the base class closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lease;
using Animator;
using UI.Interaction;
using UI.SelectableWindow;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI.Lease
{
    public class LeaseWindow : UI.SelectableWindow.ISelectableWindows.LandPurchaseBlockingWindowWithCells, GameState.IPauseSource
    {
        readonly LeaseManager _leaseManager;
        /// <summary>
        /// Rebuilt on every Open from the base class's current cells.
        /// </summary>
        List<LeaseCellComponents> _leaseCells;

        readonly CanvasGroup _layoutCanvasGroup;
        readonly OpenButtonActivator _openButton;
        readonly LeaseUIManager _uiManager;

        bool _actionsRegistered;
        /// <summary>
        /// The cell whose hold indicator is showing, so a cancel can reset that cell's indicator.
        /// </summary>
        LeaseCellComponents _holdingCell;

        const float FadeOutDuration = 0.3f;
        const float FadeInDuration = 0.3f;

        public LeaseWindow(LeaseManager leaseManager, WindowSwitcher switcher, LayoutGroup layoutGroup, CanvasGroup layoutCanvasGroup, int cellCount, LeaseCellComponents cellTemplate, OpenButtonActivator openButton, LeaseUIManager uiManager,
            Input.PlayerAction.LandPurchaseInputManager landPurchaseInputManager)
            : base(switcher, layoutGroup, cellCount, cellTemplate, layoutGroup.transform.parent, landPurchaseInputManager)
        {
            _leaseManager = leaseManager;
            if (!layoutCanvasGroup) throw new ArgumentNullException(nameof(layoutCanvasGroup));
            _layoutCanvasGroup = layoutCanvasGroup;

            _openButton = openButton;
            _uiManager = uiManager;
        }

        public override void Open(int cellCount)
        {
            Pause(this);
            base.Open(cellCount);
            _leaseCells = GetCellComponentsList().Cast<LeaseCellComponents>().ToList();

            // ConfirmLease fades the layout to 0 before closing, so it must be reset here or a
            // reopened window would be invisible.
            _layoutCanvasGroup.alpha = 1;

            for (var i = 0; i < _leaseCells.Count; i++)
            {
                // A C# for loop shares one variable across iterations, so each lambda needs its
                // own copy of the index.
                var bufferedIndex = i;
                _leaseCells[i].AssignAction(() => HandleCellInput(bufferedIndex));
            }

            Refresh();
            RegisterActions(true);
        }

        public override void Close()
        {
            RegisterActions(false);
            ExitPause(this);
            base.Close();
        }

        public void RegisterActions(bool canInput)
        {
            if (canInput)
            {
                // The flag makes registration and unregistration safe to call repeatedly without
                // double subscription.
                if (_actionsRegistered) return;
                ConfirmActionStarted += HandleConfirmStarted;
                ConfirmActionCanceled += HandleConfirmCanceled;
                _actionsRegistered = true;
            }
            else
            {
                if (!_actionsRegistered) return;
                ConfirmActionStarted -= HandleConfirmStarted;
                ConfirmActionCanceled -= HandleConfirmCanceled;
                _actionsRegistered = false;
            }
        }

        UniTask HandleConfirmStarted(UIOperationRequest request, CancellationToken token)
        {
            // The index and lease are captured when the press starts so that they can be compared
            // again after the hold.
            var index = GetCurrentIndex();
            var cell = _leaseCells[index];
            Sounds.UISoundPlayer.Instance?.PlayWriteSE();
            _holdingCell = cell;
            return WaitAndExecuteAsync(request, token, cell, index, _leaseManager.GetChosen(index));
        }

        void HandleConfirmCanceled(UIOperationRequest request)
        {
            if (_holdingCell) _holdingCell.HoldIndicatorUI.Report(0);
            Sounds.UISoundPlayer.Instance?.StopSE();
        }

        async UniTask WaitAndExecuteAsync(
            UIOperationRequest request,
            CancellationToken token,
            LeaseCellComponents cell,
            int index,
            LeaseBase lease)
        {
            try
            {
                var completed = await Input.HoldRecognizer.WaitForHoldAsync(
                    request,
                    cell.HoldIndicatorUI.ConfirmHoldSeconds,
                    cell.HoldIndicatorUI,
                    token);
                // Executes only if the hold completed, the request is still current, the selection
                // has not moved and the lease at that index is unchanged; if the selection moves
                // from index 1 to 2 during the hold, nothing happens.
                if (!completed || !IsConfirmationCurrent(request)
                    || GetCurrentIndex() != index || lease != _leaseManager.GetChosen(index)) return;

                CompleteInputHold();
                // Handlers are removed before the animations are awaited, so no second hold can
                // start during them.
                RegisterActions(false);
                await ConfirmLease(token, index, cell, lease);
            }
            finally
            {
                // Cleared only if no newer hold has replaced this cell.
                if (_holdingCell == cell) _holdingCell = null;
                if (cell) cell.HoldIndicatorUI.Report(0);
                Sounds.UISoundPlayer.Instance?.StopSE();
            }
        }

        async UniTask ConfirmLease(CancellationToken token, int index, LeaseCellComponents cell, LeaseBase lease)
        {
            token.ThrowIfCancellationRequested();
            Sounds.UISoundPlayer.Instance?.StopSE();
            await ConfirmationStampAnimator.Animate(cell.GetStampImage(), cell.transform, token);
            await ZalraliaTweenRunner.RunAsync(_layoutCanvasGroup, token, () => _layoutCanvasGroup.DOFade(0, FadeOutDuration).SetUpdate(true));

            cell.GetStampImage().gameObject.SetActive(false);
            cell.HoldIndicatorUI.Report(0);
            // The lease is checked again after the animations, and is executed only if it is still
            // the one that was chosen.
            if (lease != _leaseManager.GetChosen(index)) return;
            _leaseManager.ExecuteLease(index);
            FinishAfterExecution();
        }

        void Refresh()
        {
            for (var i = 0; i < _leaseCells.Count; i++) {
                var lease = _leaseManager.GetChosen(i);
                // Each cell receives the lease together with its progress increase preview.
                var fineImpact = _leaseManager.GetProgressIncreasePreview(i);
                _leaseCells[i].SetLease(lease, fineImpact);
            }
        }

        /// <summary>
        /// Always registers this window as the source, whatever is passed in.
        /// </summary>
        public void Pause(GameState.IPauseSource source) => GameState.GameStateManager.Instance?.Pause(this);
        public void ExitPause(GameState.IPauseSource source) => GameState.GameStateManager.Instance?.ExitPause(this);

        /// <summary>
        /// Hides the open button and the lease UI, then Close unregisters handlers and ends the
        /// pause.
        /// </summary>
        void FinishAfterExecution()
        {
            if (_openButton) _openButton.Deactivate();
            if (_uiManager) _uiManager.gameObject.SetActive(false);
            Close();
        }
    }
}
