/*
 * Demand that reads a recorder's held amount of an item or tag and completes when that amount
 * reaches the goal. On completion it tries to spend the goal amount from the recorder. Unlike
 * ItemCountDemand, nothing is cached, and each query asks the recorder afresh.
 */
using Items.Delivery;
using Player;

namespace Items.IDemands
{
    /// <summary>
    /// ValueCountの所持数を監視していて、目標を達成したら完了する
    /// </summary>
    public class TributeDemand : IProgressiveQuestDemand
    {
        private readonly IValueCountRecorder _targetRecorder;
        private readonly string _descriptionKey;

        internal IValueCountRecorder TargetRecorder => _targetRecorder;
        public ValueCountSettings.ValueCount DemandValueCount { get; }

        public TributeDemand(
            IValueCountRecorder targetRecorder,
            ValueCountSettings.ValueCount demandValueCount,
            string descriptionKey = "DemandCountTribute")
        {
            _targetRecorder = targetRecorder;
            DemandValueCount = demandValueCount;
            _descriptionKey = descriptionKey;
        }

        public string GetDescription()
        {
            return DemandDescriptionFormatter.FormatTribute(
                DemandValueCount.Key.GetID(), DemandValueCount.Count, _descriptionKey);
        }

        public int GetCurrentCount()
        {
            // Without a recorder the held amount reads as 0.
            if(_targetRecorder == null)
            {
                return 0;
            }
            return _targetRecorder.GetCount(DemandValueCount.Key.GetID());
        }

        public int GetGoalCount()
        {
            return DemandValueCount.Count;
        }

        public void SetGoalCount(int newGoalCount)
        {
            DemandValueCount.SetCount(
                newGoalCount, 1, ZALRALIAParamLimits.RECORD_MAX);
        }
        
        public bool IsSatisfied()
        {
            return GetCurrentCount() >= GetGoalCount();
        }

        public void OnComplete()
        {
            TryConsumeCurrentGoal();
        }

        public bool TryConsumeCurrentGoal()
        {
            // Without a recorder, or with a goal of 0 or less, nothing is spent and false is
            // returned.
            if (_targetRecorder == null || GetGoalCount() <= 0)
            {
                return false;
            }

            // A tag demand against a resource-tag recorder goes through the overload that also
            // passes StatsCashReason.OrderExpense with the spend; every other combination uses the
            // plain TryConsume.
            if (_targetRecorder is ResourceTagsRecorder resourceRecorder &&
                DemandValueCount is ValueCountSettings.TagCount tagCount)
            {
                return resourceRecorder.TryConsume(
                    tagCount, StatsCashReason.OrderExpense, null);
            }

            return _targetRecorder.TryConsume(DemandValueCount);
        }

        public IDemand Clone()
        {
            // Clone copies the ValueCount, so SetGoalCount on either copy leaves the other alone.
            return new TributeDemand(_targetRecorder, DemandValueCount.Clone(), _descriptionKey);
        }

        public string GetDemandedID()
        {
            return DemandValueCount.Key.GetID();
        }
    } 
}
