/*
 * Tracks a goal of delivering a target item in a given quantity. Progress comes from an injected
 * counter, or else from a constructor subscription to the state manager's repayment-deposit events
 * filtered by item ID. The goal lives inside an ItemCount that SetGoalCount edits. Clone builds a
 * fresh ItemCount so that goal edits on the copy stay separate from the original.
 */
using GameState;
using Items.Delivery;
using Items.ValueCountSettings;
using R3;
using System;

namespace Items.IDemands
{
    /// <summary>
    /// 対象の Item を指定数だけ納品する事
    /// </summary>
    public class DeliveryCountDemand : IDemand
    {

        /// <summary>
        /// Holds both the item ID and the goal count; SetGoalCount writes into this object.
        /// </summary>
        private readonly ItemCount                    _targetItemCount;

        private readonly string _descriptionKey;
        private readonly IDemandProgressCounter _progressCounter;

        /// <summary>
        /// The running sum of deposit deltas for the target item, used only when no counter is
        /// injected.
        /// </summary>
        private int _currentCount;

        public DeliveryCountDemand(
            ItemCount targetItemCount,
            string descriptionKey = DemandDescriptionFormatter.DeliveryCountKey)
            : this(targetItemCount, null, descriptionKey)
        {
        }

        public DeliveryCountDemand(
            ItemCount targetItemCount,
            IDemandProgressCounter progressCounter,
            string descriptionKey = DemandDescriptionFormatter.DeliveryCountKey)
        {
            _targetItemCount = targetItemCount;
            _descriptionKey = descriptionKey;
            _progressCounter = progressCounter;
            //Stubを使うならば集計不要
            if (_progressCounter != null) return;

            var stateManager = GameStateManager.Instance;
            // With no state manager, no subscription is made and progress stays at 0.
            if (stateManager == null) return;

            // Each event's delta is added exactly as given, so deposits of 5 and then 2 leave the
            // count at 7.
            stateManager.RepaymentItemDeposited
                .Where(item => item.itemID == _targetItemCount.ItemID)
                .Subscribe(item => { _currentCount += item.delta; })
                .AddTo(stateManager);
        }
        

        public String GetDescription() => DemandDescriptionFormatter.FormatDeliveryCount(
            _targetItemCount.ItemID,
            _targetItemCount.Count,
            _descriptionKey
            );

        /// <summary>
        /// The injected counter wins over the local sum.
        /// </summary>
        public int GetCurrentCount() => _progressCounter?.GetCurrentCount() ?? _currentCount;

        public int GetGoalCount() => _targetItemCount.Count;

        public void SetGoalCount(int newGoalCount) => _targetItemCount.SetCount(newGoalCount);

        public bool IsSatisfied() => GetCurrentCount() >= GetGoalCount();

        public void OnComplete()
        {
        }

        public IDemand Clone()
        {
            if (_progressCounter != null)
                return new DeliveryCountDemand(
                    new ItemCount(_targetItemCount.ItemID, _targetItemCount.Count),
                    _progressCounter.Clone(),
                    _descriptionKey
                );

            // The new ItemCount lets a goal change on the clone leave the original alone; progress
            // starts again from 0 through a new subscription.
            return new DeliveryCountDemand(
                new ItemCount(_targetItemCount.ItemID, _targetItemCount.Count),
                _descriptionKey
            );
        }

        public string GetDemandedID() => _targetItemCount.ItemID;
    }

}
