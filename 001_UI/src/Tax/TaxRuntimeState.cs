/*
 * Returns the tax services' process-wide state to neutral values. It clears the craft-time,
 * record-cut, delivery-cancellation and harvest services and resets the two patron displays.
 */
using Items.Tag;

namespace Tax
{
    public static class TaxRuntimeState
    {
        public static void ResetForOffice()
        {
            TaxRecipeCraftTimeService.Clear();
            TaxResourceRecordCutService.ClearAll();
            TaxDeliveryCancellationService.ClearAll();
            TaxHarvestPenaltyService.ClearAll();
            TaxPatronLockService.ResetDisplay();
            TaxPatronResourceCutService.ResetDisplay();
        }

        /// <summary>
        /// Runs the same calls, in the same order, as ResetForOffice.
        /// </summary>
        public static void ResetForNewGame()
        {
            TaxRecipeCraftTimeService.Clear();
            TaxResourceRecordCutService.ClearAll();
            TaxDeliveryCancellationService.ClearAll();
            TaxHarvestPenaltyService.ClearAll();
            TaxPatronLockService.ResetDisplay();
            TaxPatronResourceCutService.ResetDisplay();
        }
    }
}
