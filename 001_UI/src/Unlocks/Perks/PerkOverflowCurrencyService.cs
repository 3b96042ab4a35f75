/*
 * Caps currency balances for patrons whose max-out perk is unlocked, run as one batched save-data
 * change at an office transition. Surplus above each common max-out's cost moves into Gehenna
 * currency. Then, if MaxOutGehenna is unlocked, Gehenna's surplus above that perk's cost moves
 * into a separate stake value.
 */
using BaseSystem;
using Utility.SaveData;

namespace Unlocks.Perks
{
    public static class PerkOverflowCurrencyService
    {
        static readonly string[] CommonMaxOutPerkIds =
        {
            "MaxOut2",
            "MaxOut4",
            "MaxOut6",
            "MaxOut7",
            "MaxOut8",
        };

        public static void ProcessOfficeTransition()
        {
            ZalraliaSaveDataAccessor.BatchProgressChanges(ProcessOfficeTransitionCore);
        }

        /// <summary>
        /// Common patrons are handled before Gehenna, so any surplus they pass to Gehenna is
        /// counted in the Gehenna step of the same call.
        /// </summary>
        static void ProcessOfficeTransitionCore()
        {
            var repository = new PerkRepository();

            // Common MaxOuts use a fixed threshold.
            foreach(var perkId in CommonMaxOutPerkIds)
            {
                if(repository.TryGet(perkId, out var perk) && perk.IsUnlocked)
                {
                    ConvertCommonOverflow(perk);
                }
            }

            if(repository.TryGet("MaxOutGehenna", out var gehennaPerk) && gehennaPerk.IsUnlocked)
            {
                StoreGehennaOverflow(gehennaPerk.RequiredCurrencyAmount);
            }
        }

        static void ConvertCommonOverflow(PerkProperty perk)
        {
            // For example, 140000 Lucifer currency against the 133332 cost leaves 6668: Lucifer is
            // reset to 133332 and Gehenna gains 6668. At or below the cost, nothing changes.
            int overflow = ZalraliaSaveDataAccessor.GetCurrencyBalance(perk.Patron) - perk.RequiredCurrencyAmount;
            if(overflow <= 0)
            {
                return;
            }

            ZalraliaSaveDataAccessor.SetCurrencyBalance(perk.Patron, perk.RequiredCurrencyAmount);
            ZalraliaSaveDataAccessor.AddCurrency(Patron.Gehenna, overflow);
        }

        static void StoreGehennaOverflow(int threshold)
        {
            int overflow = ZalraliaSaveDataAccessor.GetCurrencyBalance(Patron.Gehenna) - threshold;
            if(overflow <= 0)
            {
                return;
            }

            ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, threshold);
            int currentStored = ZalraliaSaveDataAccessor.GetMaxOutGehennaStake();
            // Summed as a long and clamped, so the stake stops at int.MaxValue instead of wrapping
            // negative.
            long stored = (long)currentStored + overflow;
            ZalraliaSaveDataAccessor.SetMaxOutGehennaStake(
                stored > int.MaxValue ? int.MaxValue : (int)stored);
        }
    }
}
