/*
 * Holds the percentages for two record-time cuts: a local-tag cut on sales and a cash cut on
 * buff-relic income. The CutLocalTag and CutBuffCash effects set them, and their Remove methods or
 * ClearAll reset them. Callers ask ShouldCancelSaleTag or ShouldCancelResourceAdd just before
 * recording, and each call may use a random roll.
 */
using Items.Delivery;
using UnityEngine;

namespace Tax
{
    /// <summary>
    /// 記録処理直前で資源を抽選カットする房税効果の状態を担当する。
    /// </summary>
    public static class TaxResourceRecordCutService
    {
        private static string _localTagTargetID = "None";
        private static int _localTagCutPercent;
        private static int _buffCashCutPercent;

        public static void ApplyLocalTagCut(string targetTagID, int percent)
        {
            // A null or empty target falls back to "None".
            _localTagTargetID = string.IsNullOrEmpty(targetTagID)
                ? "None"
                : targetTagID;
            _localTagCutPercent = Mathf.Clamp(percent, 0, 100);
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static void ClearLocalTagCut()
        {
            _localTagTargetID = "None";
            _localTagCutPercent = 0;
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static void ApplyBuffCashCut(int percent)
        {
            _buffCashCutPercent = Mathf.Clamp(percent, 0, 100);
        }

        public static void ClearBuffCashCut()
        {
            _buffCashCutPercent = 0;
        }

        public static void ClearAll()
        {
            _localTagTargetID = "None";
            _localTagCutPercent = 0;
            _buffCashCutPercent = 0;
        }

        public static bool ShouldCancelSaleTag(string tagID)
        {
            // Only the configured tag, compared ordinally, is rolled.
            if (_localTagCutPercent <= 0) return false;
            if (!string.Equals(tagID, _localTagTargetID, System.StringComparison.Ordinal)) return false;
            return TaxProbabilityRoller.RollPercent(_localTagCutPercent);
        }

        public static bool ShouldCancelResourceAdd(
            string tagID,
            int actualDelta,
            StatsCashReason statsCashReason)
        {
            // The patron resource cut is checked first and applies to any tag. Only when it does
            // not cancel does the buff-cash cut get its own roll, and only for positive Cash from
            // BuffRelicIncome.
            if (TaxPatronResourceCutService.ShouldCancelResourceAdd(tagID, actualDelta)) return true;
            if (actualDelta <= 0) return false;
            if (tagID != "Cash") return false;

            var shouldCancelBuffCash = _buffCashCutPercent > 0 &&
                statsCashReason == StatsCashReason.BuffRelicIncome &&
                TaxProbabilityRoller.RollPercent(_buffCashCutPercent);
            return shouldCancelBuffCash;
        }
    }
}
