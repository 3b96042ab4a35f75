/*
 * Computes a one-time cash-loss penalty equal to the current land count times a per-slot rate,
 * which the base class then records. Slot indices outside the rate table clamp to its ends.
 */
using UnityEngine;

namespace Tax
{
    public sealed class LandCountPenaltyTaxEffect : RepaymentLoseCashPenaltyTaxEffectBase
    {
        public override string EffectID => "LandCountPenalty";

        public static int GetPenaltyValue(int slotIndex)
        {
            var values = TaxEffectParameters.LAND_COUNT_PENALTIES_PER_LAND;
            return values[Mathf.Clamp(slotIndex, 0, values.Length - 1)];
        }

        protected override int GetPenaltyAmount(TaxEffectContext context, int slotIndex)
        {
            // When context is null, null is passed to the query. For example, 4 lands at a rate of
            // 25 give 100.
            return TaxEffectRuntimeQueries.GetCurrentLandCount(context?.LandPurchaseManager) * GetPenaltyValue(slotIndex);
        }

        protected override int GetSlotPenaltyValue(int slotIndex)
        {
            return GetPenaltyValue(slotIndex);
        }
    }
}
