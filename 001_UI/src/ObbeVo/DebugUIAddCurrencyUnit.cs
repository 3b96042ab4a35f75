/*
 * Debug unit that adds a fixed amount to one currency in the save data and reports the balance
 * before and after the add. Both balances are read through ZalraliaSaveDataAccessor around the
 * AddCurrency call. The balance view and the perk UI are then refreshed so on-screen values match
 * the save data. Either of them may be unassigned or destroyed and is then skipped.
 */
using UI.OfficeUI;
using UI.Perks;
using Unlocks;
using Utility.SaveData;

namespace ObbeVo
{
    // 通貨ID別の加算Debugボタン。
    public sealed class DebugUIAddCurrencyUnit : DebugUISyncExecutionUnit
    {
        private readonly int _currencyID;
        private readonly int _amount;
        private readonly CurrencyBalanceView _currencyBalanceView;
        private readonly PerkUIManager _perkUIManager;

        public DebugUIAddCurrencyUnit(
            int currencyID,
            int amount,
            CurrencyBalanceView currencyBalanceView,
            PerkUIManager perkUIManager)
        {
            _currencyID = currencyID;
            _amount = amount;
            _currencyBalanceView = currencyBalanceView;
            _perkUIManager = perkUIManager;
        }

        public override string ButtonText => $"Add Currency {CurrencyParams.GetSpriteString(_currencyID)} x {_amount}";

        protected override DebugUIExecutionResult Execute()
        {
            // Read before the add and read again after it, so the result message shows the stored
            // balance change, whatever AddCurrency did with the amount.
            var beforeValue = ZalraliaSaveDataAccessor.GetCurrencyBalance(_currencyID);

            ZalraliaSaveDataAccessor.AddCurrency(_currencyID, _amount);

            var afterValue = ZalraliaSaveDataAccessor.GetCurrencyBalance(_currencyID);

            // Unity's null check: a view that was never passed in, or was destroyed, is skipped
            // instead of throwing.
            if (_currencyBalanceView)
            {
                _currencyBalanceView.RefreshBalances();
            }

            if (_perkUIManager)
            {
                _perkUIManager.Refresh();
            }

            return new DebugUIExecutionResult(
                "Currency" + CurrencyParams.GetSpriteString(_currencyID) + ":" + beforeValue + " to " + afterValue);
        }
    }
}
