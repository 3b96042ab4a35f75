/*
 * Computes a one-time cash-loss penalty equal to the current character fam count times a per-slot
 * rate, which the base class then records. Slot indices outside the rate table clamp to its ends.
 */
using UnityEngine;

namespace Tax
{
    public sealed class FamCountPenaltyTaxEffect : RepaymentLoseCashPenaltyTaxEffectBase
    {
        public override string EffectID => "FamCountPenalty";

        public static int GetPenaltyValue(int slotIndex)
        {
            var values = TaxEffectParameters.FAM_COUNT_PENALTIES_PER_FAM;
            return values[Mathf.Clamp(slotIndex, 0, values.Length - 1)];
        }

        protected override int GetPenaltyAmount(TaxEffectContext context, int slotIndex)
        {
            // When context is null, null is passed to the query. For example, 3 fams at a rate of
            // 50 give 150.
            return TaxEffectRuntimeQueries.GetCurrentCharacterFamCount(context?.MapObjectDictionary) * GetPenaltyValue(slotIndex);
        }

        protected override int GetSlotPenaltyValue(int slotIndex)
        {
            return GetPenaltyValue(slotIndex);
        }
    }
}
