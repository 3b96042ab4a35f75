/*
 * On each repayment, deposits the reward item into the player's inventory depositor in a quantity
 * equal to the current buff count. The ItemCount is created once with the reward item ID, and only
 * its count changes on each call.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using GameState;
using Items.Inventory;
using Items.ValueCountSettings;

namespace Buff.Relics
{
    /// <summary>
    /// 返済レリック：返済完了時に指定のアイテムカタログを報酬で付与する
    /// </summary>
    public class RelicRepaymentBonusItem : BuffOverZeroActivateBase,IRelic, IOnRepayment
    {
        /// <summary>
        /// プレイヤーデポジター
        /// </summary>
        readonly InventoryDepositor _playerDepositor;
        /// <summary>
        /// 報酬アイテムカタログ
        /// </summary>
        readonly ItemCount _rewardItemCount;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="playerDepositor">プレイヤーデポジター</param>
        /// <param name="executor">返済時イベント</param>
        /// <param name="rewardItemID">記録数のアイテムカタログID</param>
        /// <param name="tagID">バフタグID</param>
        /// <param name="recorder">バフ状態管理者</param>
        public RelicRepaymentBonusItem(InventoryDepositor playerDepositor, OnRepaymentExecutor executor, string rewardItemID,string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _playerDepositor = playerDepositor;
            executor.RegisterBuff(this);
            _rewardItemCount = new ItemCount(rewardItemID,default);
        }

        public void Execute()
        {
            // The count is read at repayment time, not at construction. For example, a buff count
            // of 4 deposits 4 of the reward item.
            _rewardItemCount.SetCount(GetCurrentBuffCount());
            _playerDepositor.Deposit(_rewardItemCount);
        }
    }
}
