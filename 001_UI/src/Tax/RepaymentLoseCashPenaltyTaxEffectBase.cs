/*
 * Base for penalties that record a RepaymentLoseCash tag once, with an amount each subclass
 * derives from game state and a per-slot rate. Apply computes and records the amount only on its
 * first call. Remove does nothing, so a recorded penalty stays. The stored amount appears in the
 * result snapshot as an extra expected_count entry.
 */
using GameState;
using Items.ValueCountSettings;
using System.Collections.Generic;

namespace Tax
{
    public abstract class RepaymentLoseCashPenaltyTaxEffectBase : ITaxEffect
    {
        private readonly TagCount _penaltyTagCount = new TagCount("RepaymentLoseCash", 0);
        /// <summary>
        /// Set on the first Apply and never cleared in this class, so later Apply calls on the same
        /// instance return at once.
        /// </summary>
        private bool _hasApplied;
        private int _appliedAmount;

        public abstract string EffectID { get; }
        protected abstract int GetPenaltyAmount(TaxEffectContext context, int slotIndex);
        protected abstract int GetSlotPenaltyValue(int slotIndex);

        public void Apply(TaxEffectContext context, int slotIndex)
        {
            if (_hasApplied)
                return;

            _hasApplied = true;
            _appliedAmount = GetPenaltyAmount(context, slotIndex);

            // The amount is kept even when it is zero or less, so the snapshot still shows it, but
            // no tag is recorded.
            if (_appliedAmount <= 0)
                return;

            _penaltyTagCount.SetCount(_appliedAmount);
            context?.BuffTagsRecorder?.AddRecord(_penaltyTagCount);
        }

        public void Remove(TaxEffectContext context)
        {
        }

        public string GetValueText(int slotIndex)
        {
            return GetSlotPenaltyValue(slotIndex).ToString("N0");
        }

        public TaxEffectResultSnapshot CaptureResultSnapshot(int slotIndex, GameMode gameMode)
        {
            // Before any Apply, no extra entry is passed.
            KeyValuePair<string, string>[] extra = _hasApplied
                ? new[] { new KeyValuePair<string, string>("expected_count", _appliedAmount.ToString("N0")) }
                : null;

            return TaxTextFormatter.CaptureResultSnapshot(this, slotIndex, gameMode, extra);
        }
    }
}
