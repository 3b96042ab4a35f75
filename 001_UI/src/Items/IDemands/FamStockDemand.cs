/*
 * Demand satisfied when the stock of the fam type mapped from a summon-catalyst ID reaches a goal
 * count. The catalyst ID is translated to its fam type once, in the constructor. Progress is
 * computed on every query by FamStockCounter from the placement counter and a freshly obtained
 * stock recorder, so nothing is cached here.
 */
using System;
using Fams;
using Items.ValueCountSettings;

namespace Items.IDemands
{
    /// <summary>
    /// FamStock Demand の状態と判定を担当する。
    /// </summary>
    public sealed class FamStockDemand : IDemand
    {
        private readonly IFamPlacementCounter _placementCounter;
        private readonly Func<IValueCountRecorder> _stockRecorderProvider;
        private readonly EditIfFamAdd.FamType _targetFamType;
        private readonly ItemCount _targetItemCount;
        private readonly string _descriptionKey;

        public FamStockDemand(
            string targetCatalystID,
            int goalCount,
            IFamPlacementCounter placementCounter,
            Func<IValueCountRecorder> stockRecorderProvider,
            string descriptionKey = "DemandFamStock")
        {
            // An ID absent from the catalyst map is rejected at construction, so any constructed
            // instance holds a mapped fam type.
            if (!FamTypes.CATALYST_FAM.TryGetValue(targetCatalystID, out _targetFamType))
            {
                throw new ArgumentException(
                    "FamStock target is not a mapped SummonCatalyst: " + targetCatalystID,
                    nameof(targetCatalystID));
            }
            _targetItemCount = new ItemCount(targetCatalystID, goalCount);
            _placementCounter = placementCounter;
            _stockRecorderProvider = stockRecorderProvider;
            _descriptionKey = descriptionKey;
        }

        public string GetDescription()
        {
            return DemandDescriptionFormatter.FormatFamStock(
                GetDemandedID(), GetGoalCount(), _descriptionKey);
        }

        public int GetCurrentCount()
        {
            // The provider is re-invoked on every read, and a null provider passes a null recorder
            // on.
            return FamStockCounter.GetCurrentCount(
                _targetFamType, _placementCounter, _stockRecorderProvider?.Invoke());
        }

        public int GetGoalCount()
        {
            return _targetItemCount.Count;
        }

        public void SetGoalCount(int newGoalCount)
        {
            _targetItemCount.SetCount(newGoalCount);
        }

        public bool IsSatisfied()
        {
            return GetCurrentCount() >= GetGoalCount();
        }

        /// <summary>
        /// Completion consumes nothing; reaching the count is enough.
        /// </summary>
        public void OnComplete()
        {
        }

        public IDemand Clone()
        {
            // The clone reruns the constructor with the current goal, which gives it its own
            // ItemCount while it shares the counter and the provider.
            return new FamStockDemand(
                GetDemandedID(), GetGoalCount(), _placementCounter, _stockRecorderProvider, _descriptionKey);
        }

        public string GetDemandedID()
        {
            return _targetItemCount.ItemID;
        }
    }
}
