/*
 * Demand satisfied when a recorder's count for an item or tag reaches a goal. Completion consumes
 * nothing, so it is a pure threshold check on live stock. The count is read from the recorder on
 * each query, and the target ID comes from the ValueCount's key.
 */
using Items.ValueCountSettings;

namespace Items.IDemands
{
    /// <summary>
    /// 指定ValueCountを指定アイテムが満たしているかを基準に判定
    /// </summary>
    public class StockCheckDemand : IDemand
    {
        private readonly IValueCountRecorder _targetRecorder;
        private readonly ValueCount _targetValueCount;
        private readonly string _descriptionKey;

        internal ValueCount TargetValueCount => _targetValueCount;

        public StockCheckDemand(
            IValueCountRecorder targetRecorder,
            ValueCount targetValueCount,
            string descriptionKey = "DemandStockCheck")
        {
            _targetRecorder = targetRecorder;
            _targetValueCount = targetValueCount;
            _descriptionKey = descriptionKey;
        }

        public string GetDescription()
        {
            return DemandDescriptionFormatter.FormatStockCheck(
                GetDemandedID(), GetGoalCount(), _descriptionKey);
        }

        public int GetCurrentCount()
        {
            string targetID = GetDemandedID();
            // A missing recorder or target ID reads as 0, which satisfies the demand only when the
            // goal is 0 or less.
            if (_targetRecorder == null || string.IsNullOrEmpty(targetID))
            {
                return 0;
            }
            return _targetRecorder.GetCount(targetID);
        }

        public int GetGoalCount()
        {
            // A missing ValueCount gives a goal of 0.
            return _targetValueCount?.Count ?? 0;
        }

        public void SetGoalCount(int newGoalCount)
        {
            _targetValueCount?.SetCount(newGoalCount);
        }

        public bool IsSatisfied()
        {
            return GetCurrentCount() >= GetGoalCount();
        }

        public void OnComplete()
        {
            // 基準を満たしているかの判定だけで完了させるので、何もしない
        }

        public IDemand Clone()
        {
            // The ValueCount is copied so goal edits on the clone don't reach this instance, while
            // the recorder is shared.
            return new StockCheckDemand(
                _targetRecorder,
                CloneValueCount(_targetValueCount),
                _descriptionKey);
        }

        public string GetDemandedID()
        {
            return _targetValueCount?.Key.GetID();
        }

        private static ValueCount CloneValueCount(ValueCount source)
        {
            // Only ItemCount and TagCount are copied; any other subtype clones to null, which
            // makes the clone's goal 0 and its ID null.
            return source switch
            {
                ItemCount itemCount => new ItemCount(itemCount.ItemID, itemCount.Count),
                TagCount tagCount => new TagCount(tagCount.TagID, tagCount.Count),
                _ => null
            };
        }
    }
}
