/*
 * Maps a currency kind to its base constant. DebtorResources gives CurrencyParams.BaseCommon, and
 * any other value, such as an undefined cast, throws ArgumentOutOfRangeException.
 */
using System;

namespace Items
{
    /// <summary>
    /// 通貨の基準値（CurrencyParams の基準定数）を通貨種別から引く。
    /// </summary>
    public static class CurrencyBaseValueAccess
    {
        public static int GetBaseValue(CurrencyIDs currency)
        {
            return currency switch
            {
                CurrencyIDs.DebtorResources => Unlocks.CurrencyParams.BaseCommon,
                _ => throw new ArgumentOutOfRangeException(nameof(currency), currency, null)
            };
        }
    }
}
