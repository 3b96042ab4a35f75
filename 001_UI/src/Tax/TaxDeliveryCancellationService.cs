/*
 * Holds one process-wide cancellation percentage, set by ApplyCentralization and set to zero by
 * either clear method, and turns it into a yes/no roll for each delivery that is not a direct
 * delivery-box sale.
 */
using UnityEngine;

namespace Tax
{
    /// <summary>
    /// 贈り物の受け渡し直前で、箱への投入を抽選キャンセルする房税効果の状態を担当する。
    /// </summary>
    public static class TaxDeliveryCancellationService
    {
        private static int _centralizationCancellationPercent;

        public static void ApplyCentralization(int percent)
        {
            _centralizationCancellationPercent = Mathf.Clamp(percent, 0, 100);
        }

        public static void ClearCentralization()
        {
            _centralizationCancellationPercent = 0;
        }

        public static void ClearAll()
        {
            _centralizationCancellationPercent = 0;
        }

        public static bool ShouldCancelDelivery(bool isDirectDeliveryBoxSale)
        {
            // At zero percent the method returns before any roll, so no random value is used while
            // the effect is off.
            if (_centralizationCancellationPercent <= 0) return false;
            if (isDirectDeliveryBoxSale) return false;
            return TaxProbabilityRoller.RollPercent(_centralizationCancellationPercent);
        }
    }
}
