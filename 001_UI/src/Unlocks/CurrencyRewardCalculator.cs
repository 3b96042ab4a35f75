/*
 * Computes patron currency rewards: gameplay rewards for each distinct currency of the selected
 * patrons, and fixed achievement rewards. The difficulty and progress multipliers are computed
 * once and shared by every gameplay entry. Each patron's base amount starts from a flat value and
 * grows with each unlocked, disableable perk of that patron that is left off for the current run.
 */
using System.Collections.Generic;
using BaseSystem;
using GameState;
using UnityEngine;
using Unlocks.Perks;

namespace Unlocks
{
    /// <summary>
    /// パトロン通貨の付与計算を行う
    /// </summary>
    public static class CurrencyRewardCalculator
    {
        public static CurrencyReward[] CalculateGameplayRewards(IEnumerable<Patron> selectedPatrons,
            Difficulty difficulty, int currentProgress, int targetProgress, Patron mostPactPatron = Patron.Undefined)
        {
            var currencyIDs = CurrencyRecord.BuildUniqueCurrencyIDs(selectedPatrons, true);
            var rewards = new List<CurrencyReward>(currencyIDs.Length);

            var difficultyMultiplier = CurrencyParams.GetDifficultyMultiplier(difficulty);
            var progressMultiplier =
                CurrencyParams.GetProgressMultiplier(currentProgress, targetProgress);

            foreach (var currencyID in currencyIDs)
            {
                var patron = CurrencyRecord.ToPatron(currencyID);
                // Currency IDs that map back to no patron produce no reward entry, so the result
                // can be shorter than the ID list.
                if (patron == Patron.Undefined)
                {
                    continue;
                }

                // Undefined IDs are skipped above, so the default mostPactPatron of Undefined
                // never matches and no entry gets the 1.5 bonus.
                var bonus = patron == mostPactPatron ? 1.5f : 1f;
                rewards.Add(new CurrencyReward(patron, currencyID, GetBaseAmount(patron),
                    difficultyMultiplier, progressMultiplier, bonus));
            }

            return rewards.ToArray();
        }

        public static CurrencyReward CalculateAchievementReward(int currencyID, int amount)
        {
            // Negative amounts are clamped to 0. The patron overload below converts the patron to
            // its currency ID, and this call maps it back with ToPatron.
            return CurrencyReward.FixedAmount(CurrencyRecord.ToPatron(currencyID), currencyID,
                Mathf.Max(0, amount));
        }

        public static CurrencyReward CalculateAchievementReward(Patron patron, int amount)
        {
            return CalculateAchievementReward(CurrencyRecord.ToCurrencyID(patron), amount);
        }

        private static int GetBaseAmount(Patron patron)
        {
            // Example: a non-Gehenna patron with three unlocked, disableable perks turned off for
            // this run gets 20 + 3 × 2 = 26.
            var baseAmount = patron == Patron.Gehenna ? 10 : 20;

            // パーク無効ボーナスの適用（無効化可能パーク全てが対象）
            var perks = PerkMaster.GetAll();
            foreach (var perk in perks)
            {
                if (perk.Patron != patron) continue;
                if (!perk.CanDisable) continue;
                if (!perk.IsUnlocked) continue;
                if (PerkEffectService.IsPerkEnabledForCurrentRun(perk)) continue;

                baseAmount += 2;
            }

            return baseAmount;
        }
    }
}
