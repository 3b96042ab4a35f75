/*
 * Keeps one locked patron and an active flag. ApplyRandomFromCurrentPatrons rolls the patron.
 * CanChoosePact and CanChooseOrderer reject that patron while the lock is active. EndEffect
 * releases the lock but keeps the patron for display, and ResetDisplay forgets both. Each state
 * change raises NotifyDynamicTextChanged so that texts naming the patron refresh.
 */
using BaseSystem;
using Pact;
using Utility.Localization;

namespace Tax
{
    /// <summary>
    /// 現在の集客柱から 1 柱をランダムに抽選し、発動中のみ集客柱の選択ロックを担当する。
    /// </summary>
    public static class TaxPatronLockService
    {
        private static bool _isActive;
        private static Patron _lockedPatron = Patron.Undefined;

        public static Patron LockedPatron => _lockedPatron;
        public static bool HasSelectedPatron => _lockedPatron != Patron.Undefined;

        /// <summary>
        /// 現在の集客柱一覧だけから、選択可能な柱を均等に 1 柱抽選する。
        /// ギヘナは候補から除外し、候補がない場合はロックしない。
        /// </summary>
        public static Patron ApplyRandomFromCurrentPatrons()
        {
            _lockedPatron = TaxRandomPatronSelector.SelectFromCurrentPatrons();
            // When there is no candidate, the patron stays Undefined and the lock stays inactive.
            _isActive = _lockedPatron != Patron.Undefined;
            TaxTextFormatter.NotifyDynamicTextChanged();
            return _lockedPatron;
        }

        public static void EndEffect(Patron patron)
        {
            // Ignores a call for a different patron, so ending an older roll does not release the
            // current lock.
            if (!_isActive || _lockedPatron != patron) return;
            _isActive = false;
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static void ResetDisplay()
        {
            _isActive = false;
            _lockedPatron = Patron.Undefined;
            TaxTextFormatter.NotifyDynamicTextChanged();
        }

        public static bool CanChoosePact(PactBase pact)
        {
            // A null pact is always allowed.
            return pact == null || CanChooseOrderer(pact.GetPatron());
        }

        public static bool CanChooseOrderer(Patron patron)
        {
            return !_isActive || patron != _lockedPatron;
        }

        public static string GetDisplayText()
        {
            return _lockedPatron == Patron.Undefined
                ? LocalizedTextGetter.GetMessageData("RandomSponsorOnExecuteEffect")
                : LocalizedTextGetter.GetPatronName(_lockedPatron);
        }

        public static string GetTargetFamDisplayText()
        {
            if (_lockedPatron == Patron.Undefined)
                return LocalizedTextGetter.GetMessageData("ArrestedSponsorFamOnExecuteEffect");
            // A patron without an entry in Patrons.FAM shows "-".
            if (!Patrons.FAM.TryGetValue(_lockedPatron, out var famType)) return "-";
            return LocalizedTextGetter.GetFamName(famType);
        }
    }
}
