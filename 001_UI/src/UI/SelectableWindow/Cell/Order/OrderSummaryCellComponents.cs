/*
 * Fills one order row from an IOrder. SetOrder sets the orderer logo, a localized title, the
 * demand and reward cells with their hover info panels, and the completion click handler, and
 * hides the stamp. While an order is set, Update checks its state every frame so the button and
 * toggle follow whether it is achievable. Spawn and FadeOut animate the row's CanvasGroup alpha
 * over half a second in unscaled time, for the caller to await.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Items.IDemands;
using Items.IRewards;
using Items.Orders;
using Sounds;
using System;
using System.Collections.Generic;
using System.Threading;
using UI.Information;
using UI.Information.Hover;
using UI.PatronCorpLogo;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;
using Utility.Localization;

namespace UI.SelectableWindow.Cell.Order
{
    /// <summary>
    /// 依頼概要表示セルのコンポーネントを管理するクラス
    /// </summary>
    public class OrderSummaryCellComponents
        : CellComponents
    {
        [SerializeField]
        private CanvasGroup _canvasGroup;

        [SerializeField]
        private Toggle _completeToggle;

        [SerializeField]
        private DemandCellComponents _demandCell;
        private List<DemandCellComponents> _demandCells;

        [SerializeField]
        private InfoPrefabController _demandInfoPrefab;

        [SerializeField]
        private RewardCellComponents _rewardCell;

        [SerializeField]
        private InfoPrefabController _rewardInfoPrefab;

        [SerializeField]
        private Image _stampImage;

        [SerializeField]
        private PatronCorpLogoImageBase _corpLogoImage;

        [SerializeField]
        private Transform _moverTransform;

        // 依頼情報
        IOrder _order = null;

        // 決定ボタンに登録した処理
        private UnityAction _tryCompleteListener;


        /// <summary>
        /// 対象者セルのコンポーネント
        /// </summary>
        private DemandCellComponents DemandCell => _demandCell;


        /// <summary>
        /// 依頼が果たされた場合に表示するスタンプ
        /// </summary>
        public Image StampImage => _stampImage;


        /// <summary>
        /// 報酬セルのコンポーネント
        /// </summary>
        private RewardCellComponents RewardCell => _rewardCell;


        /// <summary>
        /// 依頼情報を設定する処理
        /// </summary>
        /// <param name="order">依頼情報</param>
        public void SetOrder(IOrder order, Action tryCompleteOrder)
        {
            // A null order leaves the cell unchanged, including any earlier order and listener.
            if (order == null)
                return;


            if (_corpLogoImage)
                _corpLogoImage.SetPatron(order.Orderer);
            else
                Debug.LogError("Order corp logo image is not assigned.", this);

            // Exposed through StampImage for other code to show; it is hidden here for every new
            // order.
            _stampImage.gameObject.SetActive(false);


            // OrderName is passed in as the parameter named ordererName.
            SetText(CreateOrderTitle(order.OrderName));

            _order = order;


            _demandCells = new List<DemandCellComponents>();
            IDemand demand = order.Demand;
            DemandCell.SetIDemand(demand);
            string demandInfoID = demand.GetDemandedID();
            // Each info panel is loaded with the demanded or reward ID and then hidden, so it
            // appears only through the hover set up next.
            _demandInfoPrefab.SetInfo(demandInfoID, InfoDisplayContext.Runtime);
            _demandInfoPrefab.gameObject.SetActive(false);
            EnableInfoHoverWithoutBlockingParentClick(DemandCell, _demandInfoPrefab, demandInfoID);


            IReward reward = order.Reward;
            RewardCell.SetIReward(reward);
            string rewardInfoID = reward.GetRewardID();
            _rewardInfoPrefab.SetInfo(rewardInfoID, InfoDisplayContext.Runtime);
            _rewardInfoPrefab.gameObject.SetActive(false);
            EnableInfoHoverWithoutBlockingParentClick(RewardCell, _rewardInfoPrefab, rewardInfoID);


            // 決定ボタン設定
            if (_tryCompleteListener != null)
                GetButton().onClick.RemoveListener(_tryCompleteListener);
            // The wrapper is kept in a field so that a later SetOrder can remove exactly this
            // listener before adding its own, leaving one completion handler on the button.
            _tryCompleteListener = () =>
            {
                tryCompleteOrder();
            };
            GetButton().onClick.AddListener(_tryCompleteListener);
        }


        private static string CreateOrderTitle(string ordererName)
        {
            // The format comes from localized message data under the key OrderTitleFormat and
            // receives the name as {0}.
            string titleFormat = LocalizedTextGetter.GetMessageData("OrderTitleFormat");

            // A missing or empty format gives the bare name, and a null name becomes an empty
            // string in every branch.
            if (string.IsNullOrEmpty(titleFormat))
                return ordererName ?? string.Empty;

            try
            {
                return string.Format(titleFormat, ordererName ?? string.Empty);
            }
            catch (FormatException exception)
            {
                // A format that refers to a missing argument, such as {1}, throws here; the
                // warning is logged and the bare name is used.
                Debug.LogWarning($"OrderTitleFormat is invalid: {exception.Message}");
                return ordererName ?? string.Empty;
            }
        }

        private void EnableInfoHoverWithoutBlockingParentClick(CellComponents cell, InfoPrefabController infoPrefab, string infoID)
        {
            var hoverImage = cell?.GetImage();

            // Returns when the cell has no image or the info panel is missing; a null cell also
            // ends here through the null-conditional call.
            if (!hoverImage || !infoPrefab)
                return;

            PointerHoverInfoActivator.Configure(
                hoverImage.gameObject,
                infoPrefab.gameObject,
                InfoDisplayContext.Runtime,
                GetButton(),
                cell.GetGameObject(),
                true,
                infoID
            );
        }


        private void Update()
        {
            if (_order == null)
                return;

            // Checked every frame rather than on a state-change event, so both controls follow the
            // order within a frame of its state changing.
            UpdateButtonState();
            UpdateToggleState();
        }
        private void UpdateButtonState()
        {
            Button button = GetButton();
            if (!button) return;

            // The button can be pressed only while the order's state is Achievable.
            button.interactable =
                _order.State == OrderState.Achievable;
        }
        private void UpdateToggleState()
        {
            if (!_completeToggle)
                return;

            _completeToggle.isOn =
                _order.State == OrderState.Achievable;
        }



        public async UniTask FadeOut(CancellationToken token, float transparentTo = 0f)
        {
            // A token that is already cancelled throws before anything changes; without a
            // CanvasGroup, the task completes with no fade.
            token.ThrowIfCancellationRequested();

            if (!_canvasGroup)
                return;

            // SetUpdate(true) runs the half-second fade on unscaled time, so it also plays while
            // the time scale is zero.
            await ZalraliaTweenRunner.RunAsync(
                _canvasGroup,
                token,
                () => _canvasGroup.DOFade(transparentTo, 0.5f).SetUpdate(true)
            );
        }

        /// <summary>
        /// 依頼セルを生成する関数
        /// </summary>
        /// <param name="token">キャンセル通知用トークン</param>
        /// <returns>非同期用メソッド</returns>
        public async UniTask Spawn(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (!_canvasGroup)
                return;

            CanvasGroup targetCanvas = _canvasGroup;

            try
            {
                token.ThrowIfCancellationRequested();

                // 初期状態では非表示にしておく
                targetCanvas.alpha = 0f;
                // The sound starts together with the fade, after alpha has been set to 0.
                UISoundPlayer.Instance?.PlayRotateSE(true);

                await ZalraliaTweenRunner.RunAsync(
                  targetCanvas,
                  token,
                  () => targetCanvas.DOFade(1f, 0.5f).SetUpdate(true)
              );
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is written to the console and rethrown, so the awaiting caller
                // still sees it.
                Console.WriteLine(e);
                throw;
            }
            finally
            {
                // Whether the fade finished, was cancelled or threw, the row ends fully visible,
                // unless the CanvasGroup was destroyed in the meantime.
                if (targetCanvas)
                    targetCanvas.alpha = 1f;
            }
        }
    }
}
