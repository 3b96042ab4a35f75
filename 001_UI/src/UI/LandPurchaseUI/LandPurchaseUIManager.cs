/*
 * Drives the land purchase panel for the grid cell under the cursor. It fades the panel in for
 * purchasable parent grids, fills in the price, toggles purchase input, and plays a stamp
 * animation after a purchase. Setup must run first; it wires the input manager and subscribes to
 * grid moves, each of which goes through GridOnMove. While a stamp plays, moves and price updates
 * are ignored and purchased-view changes are deferred, and at its end RefreshCurrentGrid reapplies
 * the current cell. Fades are serialised: each new fade cancels the previous one and waits for it
 * to finish before tweening.
 */
using Cysharp.Threading.Tasks;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Items.ValueCountSettings;
using Input.PlayerAction;
using Input;
using System.Threading;
using Map.Ownership;
using Map;
using R3;
using DG.Tweening;
using GameState;
using Items.Delivery;
using System;
using Utility;
using Utility.Localization;
using Items.Tag;
using Utility.StringFormatter;

namespace UI.LandPurchaseUI
{
    public class LandPurchaseUIManager : MonoBehaviour
    {
        [SerializeField] private CellComponents _priceComponents;
        [SerializeField] private TagChangeView _tagChangeView;
        [SerializeField] private Image _stamp;
        [SerializeField] private HoldIndicatorUI _signature;
        [SerializeField] private Transform _stampTarget;
        [SerializeField] private CanvasGroup _canvasPurchaseView;

        private LandPurchaseManager _landPurchaseManager;
        [SerializeField] private LandPurchaseInputManager _landPurchaseInputManager;

        private bool _isSetup;
        private bool _isHideUI;
        /// <summary>
        /// Blocks grid updates, price changes and new stamps until the stamp presentation's finally
        /// block clears it.
        /// </summary>
        private bool _isStamping;
        /// <summary>
        /// Set when SetPurchasedView is called during a stamp; RefreshCurrentGrid consumes it.
        /// </summary>
        private bool _hasDeferredPurchasedView;
        private CancellationTokenSource _purchasePresentationCts;
        private CancellationTokenSource _fadeCts;
        /// <summary>
        /// Completes when the latest fade task ends, including after cancellation; the stamp and
        /// the next fade await it.
        /// </summary>
        private UniTaskCompletionSource _fadeCompletion;
        private GridManager _gridManager;
        private GridIndex _gridIndex;

        public HoldIndicatorUI Signature => _signature;

        /// <summary>
        /// Changing the hide flag re-runs the grid handler right away. Otherwise the view would
        /// keep its previous state until the cursor next moved.
        /// </summary>
        public void SetHideUI(bool isHide)
        {
            _isHideUI = isHide;
            if (_gridManager is not null && _gridIndex != null)
            {
                GridOnMove(_gridIndex.GetCurrent(), _gridManager);
            }
        }

        /// <summary>
        /// Throws if the input manager is unassigned, after the earlier fields are already set. The
        /// grid subscription is disposed with this component through AddTo.
        /// </summary>
        public void Setup(GridManager gridManager, GridIndex gridIndex, LandPurchaseManager landPurchaseManager)
        {
            _landPurchaseManager = landPurchaseManager;
            _canvasPurchaseView.blocksRaycasts = false;
            _gridManager = gridManager;
            _gridIndex = gridIndex;

            _signature?.SetActionText(LocalizedTextGetter.GetMessageData("HoldToLand"));

            if (!_landPurchaseInputManager) throw new InvalidOperationException("Land purchase input must be assigned.");
            _landPurchaseInputManager.Setup(gridIndex, _landPurchaseManager);

            gridIndex.OnMove.Subscribe((x) => GridOnMove(x, _gridManager)).AddTo(this);

            _canvasPurchaseView.alpha = 0; _canvasPurchaseView.blocksRaycasts = false;
            _isSetup = true;
        }

        private void GridOnMove(Vector2Int movedGrid, GridManager gridManager)
        {
            // Alpha and purchase input follow one rule: alpha 1 and input on only when the cell
            // has a parent grid that CanPurchase and the UI is not hidden. Example: a cell with no
            // parent grid gives alpha 0 and RegisterActions(false).
            if (_isStamping || !isActiveAndEnabled) return;
            var parentGrid = gridManager.GetParentGrid(movedGrid);
            float alpha = 0f;

            if (parentGrid != null) alpha = parentGrid.CanPurchase ? 1 : 0;
            if (_isHideUI) alpha = 0f;

            FadeCanvasAlpha(alpha);
            _landPurchaseInputManager.SetPresentedGrid(movedGrid);

            bool canPurchase = false;
            if (parentGrid != null) canPurchase = parentGrid.CanPurchase;
            if (_isHideUI) canPurchase = false;

            _landPurchaseInputManager.RegisterActions(canPurchase);
        }

        public void SetPrice(ParentGrid parentGrid)
        {
            // Skips owned grids, calls before Setup, and calls during a stamp.
            if (_isStamping || !_isSetup || _landPurchaseManager == null || parentGrid == null) return;
            if (parentGrid.IsOwn) return;
            var recorder = GameStateManager.Instance.GetTagsRecorder();

            var isFree = _landPurchaseManager.IsPriceFree;    
            var tagCount = _landPurchaseManager.GetPrice(parentGrid.Biome);

            _priceComponents.SetImageSprite(TagParamGetter.GetSprite(tagCount.TagID));
            // The text comes from PriceWithoutFree plus the free flag, so the formatter decides
            // how a free price reads.
            _priceComponents.SetText(CostTextFormatter.Format(_landPurchaseManager.PriceWithoutFree, isFree));

            TagChangeView.UpdateIcon(_tagChangeView, tagCount);
            TagChangeView.UpdateCount(recorder, _tagChangeView, tagCount);
        }

        public void Stamp()
        {
            // Repeated calls during a stamp are ignored. Purchase input goes off before the
            // presentation starts and comes back only through RefreshCurrentGrid at its end.
            if (_isStamping || !isActiveAndEnabled) return;

            _isStamping = true;
            _landPurchaseInputManager.RegisterActions(false);
            var cts = new CancellationTokenSource();
            _purchasePresentationCts = cts;
            PlayPurchasePresentationAsync(cts).Forget();
        }

        private async UniTask PlayPurchasePresentationAsync(CancellationTokenSource cts)
        {
            var token = cts.Token;
            // The scales are captured before any await so that finally can restore them.
            var stampScale = _stamp.transform.localScale;
            var targetScale = _stampTarget.localScale;
            try
            {
                // Cancels any running fade and waits for it to settle, so the stamp never overlaps
                // a fade tween.
                _fadeCts?.Cancel();
                if (_fadeCompletion != null) await _fadeCompletion.Task;
                token.ThrowIfCancellationRequested();
                if (!this || !_stamp || !_stampTarget) return;

                // If the stamp sequence returns false, the panel is not faded out.
                if (!await global::Animator.ConfirmationStampAnimator.AnimateSequenceAsync(
                        _stamp, _stampTarget, token)) return;
                token.ThrowIfCancellationRequested();
                await FadeCanvasAlphaAsync(0f, token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on completion, cancellation or early return: it restores the scales, hides
                // the stamp, reports 0 to the signature, clears the stamping flag and, if still
                // active, reapplies the current cell.
                if (_stamp)
                {
                    _stamp.transform.localScale = stampScale;
                    _stamp.gameObject.SetActive(false);
                }
                if (_stampTarget) _stampTarget.localScale = targetScale;
                if (_signature) _signature.Report(0f);
                // The field is cleared before Dispose, so a later OnDisable finds nothing to
                // cancel.
                _purchasePresentationCts = null;
                cts.Dispose();
                _isStamping = false;
                if (this && isActiveAndEnabled) RefreshCurrentGrid();
            }
        }

        private void RefreshCurrentGrid()
        {
            // Reapplies price, any deferred raycast state and visibility for the current cell.
            if (!_isSetup || _isStamping || !_gridManager || _gridIndex == null) return;
            var current = _gridIndex.GetCurrent();
            var parentGrid = _gridManager.GetParentGrid(current);
            SetPrice(parentGrid);
            if (_hasDeferredPurchasedView && _canvasPurchaseView)
            {
                // The deferred raycast state comes from ownership, not from the value last passed
                // to SetPurchasedView.
                _canvasPurchaseView.blocksRaycasts = parentGrid != null && !parentGrid.IsOwn;
                _hasDeferredPurchasedView = false;
            }
            GridOnMove(current, _gridManager);
        }

        /// <summary>
        /// Before Setup, RefreshCurrentGrid's _isSetup check makes this a no-op.
        /// </summary>
        private void OnEnable() => RefreshCurrentGrid();

        private void OnDisable()
        {
            // Cancelling lets the stamp and fade finally blocks restore the stamp and complete the
            // fade. Because the component is inactive, no refresh follows.
            _purchasePresentationCts?.Cancel();
            _fadeCts?.Cancel();
            if (_landPurchaseInputManager) _landPurchaseInputManager.RegisterActions(false);
        }

        public void SetPurchasedView(bool purchased)
        {
            if (_isStamping)
            {
                // Only the fact of the call is recorded, not the value.
                _hasDeferredPurchasedView = true;
                return;
            }
            if (!isActiveAndEnabled || !_canvasPurchaseView) return;
            if (!purchased) _stamp.gameObject.SetActive(false);
            float alpha = purchased ? 0f : 1f;
            if (_isHideUI) alpha = 0f;
            FadeCanvasAlpha(alpha);
            _canvasPurchaseView.blocksRaycasts = !purchased;
        }

        /// <summary>
        /// Each call supersedes the previous fade. The new tween starts only after the old task
        /// completes, so two tweens never drive alpha at once.
        /// </summary>
        private void FadeCanvasAlpha(float targetAlpha)
        {
            if (!_canvasPurchaseView || !isActiveAndEnabled) return;

            var previousFade = _fadeCompletion?.Task ?? UniTask.CompletedTask;
            _fadeCts?.Cancel();
            var cts = new CancellationTokenSource();
            _fadeCts = cts;
            var completion = new UniTaskCompletionSource();
            _fadeCompletion = completion;
            ReplaceFadeAsync(targetAlpha, previousFade, cts, completion).Forget();
        }

        private async UniTask ReplaceFadeAsync(
            float targetAlpha,
            UniTask previousFade,
            CancellationTokenSource cts,
            UniTaskCompletionSource completion)
        {
            try
            {
                await previousFade;
                cts.Token.ThrowIfCancellationRequested();
                await FadeCanvasAlphaAsync(targetAlpha, cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Clears the field only if no newer fade has replaced it.
                if (_fadeCts == cts) _fadeCts = null;
                cts.Dispose();
                // Completes even on cancellation, so anything awaiting it is released.
                completion.TrySetResult();
            }
        }

        private async UniTask FadeCanvasAlphaAsync(float targetAlpha, CancellationToken token)
        {
            if (!_canvasPurchaseView) return;
            // Tweens alpha over 0.2 seconds with InCubic easing, ignoring Time.timeScale via
            // SetUpdate(true), and links the tween to this GameObject.
            await ZalraliaTweenRunner.RunAsync(_canvasPurchaseView, token, () => _canvasPurchaseView
                .DOFade(targetAlpha, 0.2f)
                .SetEase(Ease.InCubic)
                .SetUpdate(true)
                .SetLink(gameObject));
            // The component or canvas may be destroyed during the await.
            if (!this || !_canvasPurchaseView) return;
            if (_stamp) _stamp.gameObject.SetActive(false);
            // After any fade the stamp is hidden; fading to 0 also reports 0 to the signature.
            if (targetAlpha == 0f && _signature) _signature.Report(0f);
        }
    }
}
