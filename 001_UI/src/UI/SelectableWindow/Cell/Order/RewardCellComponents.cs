/*
 * Shows a reward in the cell. For an AddValueCountReward, it writes the count through
 * NumberFormatter and shows its key's sprite. Any other reward type is stored, and the text and
 * image are left as they were.
 */
using Items;
using Items.IRewards;
using Items.Orders;
using Utility;
using ValueCountSettings = Items.ValueCountSettings;
using StringFormatter = Utility.StringFormatter;

namespace UI.SelectableWindow.Cell.Order
{
    /// <summary>
    /// 報酬セルのコンポーネントを管理するクラス
    /// </summary>
    public class RewardCellComponents
        : CellComponents
    {
        // 報酬情報
        IReward _reward;

        /// <summary>
        /// 報酬情報を設定する処理
        /// </summary>
        /// <param name="reward">報酬情報</param>
        public void SetIReward(IReward reward)
        {
            // Stored before the type check, so even an unhandled reward type replaces the previous
            // one.
            _reward = reward;

            // 使用するValueCount
            ValueCountSettings.ValueCount valueCount;

            switch (reward)
            {
                case AddValueCountReward addValueCountReward:
                    valueCount = addValueCountReward.RewardValueCount;
                    SetText(StringFormatter.NumberFormatter.Format(valueCount.Count));
                    SetImageSprite(valueCount.Key.GetSprite());
                    break;
            }
        }
    }
}
