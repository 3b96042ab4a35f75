/*
 * Records a RepaymentLoseCash tag for each order completed while the effect is active, each record
 * carrying the per-slot amount. Apply subscribes to the order manager's completion stream and
 * keeps the context for the handler. Remove disposes the subscription and drops the context, so
 * later completions add nothing.
 */
using GameState;
using Items.ValueCountSettings;
using R3;
using System;
using UnityEngine;

namespace Tax
{
    public sealed class OrderExecutePenaltyTaxEffect : ITaxEffect
    {
        /// <summary>
        /// The same TagCount instance is passed on every completion, and its count is set once per
        /// Apply.
        /// </summary>
        private readonly TagCount _penaltyTagCount = new TagCount("RepaymentLoseCash", 0);
        private IDisposable _subscription;
        private TaxEffectContext _context;

        public string EffectID => "OrderExecutePenalty";

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            // Disposing the earlier subscription first stops a repeated Apply from recording two
            // penalties per order.
            Remove(context);
            _context = context;
            _penaltyTagCount.SetCount(GetPenaltyValue(slotIndex));
            // With no context or no order manager the subscription stays null, and no order
            // records a penalty.
            _subscription = context?.OrderManager?.OnCompleteOrder.Subscribe(_ => AddPenalty());
        }

        public void Remove(TaxEffectContext context)
        {
            _subscription?.Dispose();
            _subscription = null;
            _context = null;
        }

        public string GetValueText(int slotIndex)
        {
            return GetPenaltyValue(slotIndex).ToString("N0");
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode, null);
        }

        private void AddPenalty()
        {
            // A per-slot value of zero or below records nothing.
            if (_penaltyTagCount.Count <= 0)
                return;

            _context?.BuffTagsRecorder?.AddRecord(_penaltyTagCount);
        }

        private static int GetPenaltyValue(int slotIndex)
        {
            var values = TaxEffectParameters.ORDER_EXECUTE_PENALTIES_PER_ORDER;
            return values[Mathf.Clamp(slotIndex, 0, values.Length - 1)];
        }
    }
}
