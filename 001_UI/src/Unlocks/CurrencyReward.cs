/*
 * Immutable record of one currency payout that keeps each input factor alongside the final Amount,
 * computed once in the constructor as their product rounded to an integer and floored at 0.
 */
using BaseSystem;
using UnityEngine;

namespace Unlocks
{
    public readonly struct CurrencyReward
    {
        public readonly Patron Patron;
        public readonly int CurrencyID;
        public readonly int BaseAmount;
        public readonly float DifficultyMultiplier;
        public readonly float ProgressMultiplier;
        public readonly float PatronMultiplier;
        public readonly int Amount;

        public CurrencyReward(
            Patron patron,
            int currencyID,
            int baseAmount,
            float difficultyMultiplier,
            float progressMultiplier,
            float patronMultiplier = 1f)
        {
            Patron = patron;
            CurrencyID = currencyID;
            BaseAmount = baseAmount;
            DifficultyMultiplier = difficultyMultiplier;
            ProgressMultiplier = progressMultiplier;
            PatronMultiplier = patronMultiplier;
            // Example: 20 × 1.2 × 0.5 × 1.5 = 18. Mathf.RoundToInt sends exact halves to the even
            // integer, so 2.5 becomes 2.
            Amount = Mathf.Max(0, Mathf.RoundToInt(
                baseAmount * difficultyMultiplier * progressMultiplier * patronMultiplier));
        }

        public static CurrencyReward FixedAmount(Patron patron, int currencyID, int amount)
        {
            return new CurrencyReward(patron, currencyID, amount, 1f, 1f);
        }
    }
}
