/*
 * Tracks one rolled patron, the tag linked to it in Patrons.TAG, and a cut percentage. While
 * active, positive additions of that tag are cancelled with that chance. It follows the same
 * apply/end/reset cycle as TaxPatronLockService.
 * TaxResourceRecordCutService.ShouldCancelResourceAdd consults it first.
 */
using System;
using BaseSystem;
using UnityEngine;
using Utility.Localization;

namespace Tax
{
    /// <summary>
    /// 房税で対象となった集客柱に紐づくタグ資源の増加を抽選でカットする。
    /// </summary>
    public static class TaxPatronResourceCutService
    {
        private const string RandomTargetResourceMessageKey = "RandomSponsorResourceOnExecuteEffect";
        private const string SelectedTargetResourceFormatMessageKey = "SelectedSponsorResourceFormat";

        private static Patron _targetPatron = Patron.Undefined;
        private static string _targetTagID = "None";
        private static int _cutPercent;
        private static bool _isActive;

        public static Patron TargetPatron => _targetPatron;
        public static bool HasSelectedPatron => _targetPatron != Patron.Undefined;

        /// <summary>
        /// 現在の集客柱一覧だけから、選択可能な柱を均等に 1 柱抽選する。
        /// ギヘナは候補から除外し、候補がない場合はカットしない。
        /// </summary>
        public static Patron ApplyRandomFromCurrentPatrons(int percent)
        {
            _targetPatron = TaxRandomPatronSelector.SelectFromCurrentPatrons();
            _cutPercent = Mathf.Clamp(percent, 0, 100);
            // The cut is active only if a patron was rolled, the percent is above 0 and the patron
            // has a tag. Short-circuiting can leave an old tag, and a failed lookup writes null
            // into _targetTagID. The next line resets both cases to "None".
            _isActive = _targetPatron != Patron.Undefined
                && _cutPercent > 0
                && Patrons.TAG.TryGetValue(_targetPatron, out _targetTagID);
            if (!_isActive) _targetTagID = "None";

            TaxTextFormatter.NotifyDynamicTextChanged();
            return _targetPatron;
        }

        public static void EndEffect(Patron patron)
        {
            // Keeps the patron and tag so the display still names them; only the flag and the
            // percent are dropped.
            if (!_isActive || _targetPatron != patron) return;

            _isActive = false;
            _cutPercent = 0;
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static void ResetDisplay()
        {
            _isActive = false;
            _targetPatron = Patron.Undefined;
            _targetTagID = "None";
            _cutPercent = 0;
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static bool ShouldCancelResourceAdd(string tagID, int actualDelta)
        {
            // Only positive deltas on exactly the target tag, compared ordinally, are rolled.
            if (!_isActive || actualDelta <= 0) return false;
            if (!string.Equals(tagID, _targetTagID, StringComparison.Ordinal)) return false;
            return TaxProbabilityRoller.RollPercent(_cutPercent);
        }

        public static string GetDisplayText()
        {
            return _targetPatron == Patron.Undefined
                ? LocalizedTextGetter.GetMessageData("RandomSponsorOnExecuteEffect")
                : LocalizedTextGetter.GetPatronName(_targetPatron);
        }

        public static string GetTargetResourceDisplayText()
        {
            // Falls back to the generic message until a patron with a tag is set. Otherwise the
            // format's <target_sponsor> and <target_tag> tokens are filled in.
            if (_targetPatron == Patron.Undefined || _targetTagID == "None")
                return LocalizedTextGetter.GetMessageData(RandomTargetResourceMessageKey);

            return LocalizedTextGetter.GetMessageData(SelectedTargetResourceFormatMessageKey)
                .Replace("<target_sponsor>", LocalizedTextGetter.GetPatronName(_targetPatron))
                .Replace("<target_tag>", Items.Tag.TagParamGetter.GetName(_targetTagID));
        }
    }
}
