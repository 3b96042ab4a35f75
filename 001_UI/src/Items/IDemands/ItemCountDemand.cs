/*
 * Tracks how many of one item have been delivered to a DeliveryDepositor and completes when that
 * amount reaches the goal. The count is pushed in rather than polled. Each matching deposit event
 * overwrites the cached value with the depositor's running sum. On completion the depositor is
 * asked to consume the goal amount, and the cache is refreshed from the count it reports back.
 */
using Items.Delivery;
using Items.ValueCountSettings;
using Player;
using R3;
using UnityEngine;

namespace Items.IDemands
{
    /// <summary>
    /// DeliveryDepositorのアイテム数についてDemandの達成を判定
    /// </summary>
    public class ItemCountDemand : IProgressiveQuestDemand
    {
        private readonly DeliveryDepositor _depositor;
        private readonly ItemCount _requireItemCount;
        private readonly string _descriptionKey;
        private readonly string _portalTargetName;

        // 完了判定・バー表示用の現在値
        private int _currentCount = 0;

        public ItemCountDemand(
            DeliveryDepositor depositor,
            ItemCount requireItemCount,
            string descriptionKey = "DemandCountItem",
            string portalTargetName = null)
        {
            _depositor = depositor;
            _requireItemCount = requireItemCount;
            _descriptionKey = descriptionKey;
            _portalTargetName = portalTargetName;

            // The subscription is attached to the depositor through AddTo rather than to this
            // demand, so every instance, clones included, keeps receiving matching events while
            // the depositor lives.
            _depositor.OnItemDeposited
                .Where(ide => ide.itemID == _requireItemCount.ItemID)
                .Subscribe(OnItemDeposited)
                .AddTo(_depositor);
        }

        private void OnItemDeposited(ItemDepositedEvent ide)
        {
            // Assigns rather than adds because the event carries the depositor's total; until the
            // first matching event the cached value stays 0.
            _currentCount = ide.currentSum;
        }

        public string GetDescription()
        {
            return DemandDescriptionFormatter.FormatItemCount(
                _requireItemCount.ItemID,
                _requireItemCount.Count,
                _descriptionKey,
                _portalTargetName);
        }

        public int GetCurrentCount()
        {
            return _currentCount;
        }

        public int GetGoalCount()
        {
            return _requireItemCount.Count;
        }

        public void SetGoalCount(int newGoalCount)
        {
            _requireItemCount.SetCount(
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
            // A missing depositor or a goal of 0 or less means nothing is consumed, and false
            // tells the caller so.
            if (_depositor == null || GetGoalCount() <= 0)
            {
                return false;
            }

            if (!_depositor.TryConsumeDeliveredItemCount(
                    _requireItemCount.ItemID,
                    _requireItemCount.Count,
                    out int currentCount))
            {
                return false;
            }

            // The cache takes whatever count the depositor reports after consuming, so the bar
            // shows the depositor's post-consumption figure.
            _currentCount = currentCount;
            return true;
        }

        public IDemand Clone()
        {
            var clone = new ItemCountDemand(
                _depositor,
                new ItemCount(_requireItemCount.ItemID, _requireItemCount.Count),
                _descriptionKey,
                _portalTargetName);
            // The clone copies the cached count so it doesn't show 0 until the next deposit event
            // arrives.
            clone._currentCount = _currentCount;
            return clone;
        }

        public string GetDemandedID()
        {
            return _requireItemCount.ItemID;
        }
    }
}
