/*
 * Limits each patron's perks to those the player can already afford, plus every perk at the single
 * next price above the current balance. Example: prices 100, 200, 200 and 300 with a balance of
 * 150 give 100, 200 and 200. GetAllCurrencyVisiblePerks applies this to every Patron value except
 * Undefined. It sorts the result by patron, price and ID so the order is stable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;

namespace Unlocks.Perks
{
    public static class PerkVisibilityService
    {
        private static readonly PerkRepository Repository;

        static PerkVisibilityService()
        {
            Repository = new PerkRepository();
        }

        public static IReadOnlyList<PerkProperty> GetCurrencyVisiblePerks(Patron patron)
        {
            IReadOnlyList<PerkProperty> perks = Repository.GetByPatron(patron);
            if (perks.Count == 0)
            {
                return Array.Empty<PerkProperty>();
            }

            int balance = Utility.SaveData.ZalraliaSaveDataAccessor.GetCurrencyBalance(patron);
            // When nothing costs more than the balance, the default int.MaxValue leaves the second
            // test irrelevant, since every perk already passes the first.
            int nextAmount = perks
                .Where(perk => perk.RequiredCurrencyAmount > balance)
                .Select(perk => perk.RequiredCurrencyAmount)
                .DefaultIfEmpty(int.MaxValue)
                .Min();

            return perks
                .Where(perk =>
                    perk.RequiredCurrencyAmount <= balance ||
                    perk.RequiredCurrencyAmount == nextAmount)
                .ToArray();
        }

        public static IReadOnlyList<PerkProperty> GetAllCurrencyVisiblePerks()
        {
            return Enum.GetValues(typeof(Patron))
                .Cast<Patron>()
                .Where(patron => patron != Patron.Undefined)
                .SelectMany(GetCurrencyVisiblePerks)
                .OrderBy(perk => perk.Patron)
                .ThenBy(perk => perk.RequiredCurrencyAmount)
                .ThenBy(perk => perk.PerkID)
                .ToArray();
        }
    }
}
