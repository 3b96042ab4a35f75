/*
 * Converts between Patron values and currency IDs, which share the same integer value, and keeps
 * the valid ID range at 1 through 8, with 0 meaning no currency. Balance arrays are sized so a
 * currency ID indexes them directly, and BuildUniqueCurrencyIDs uses the same array-by-ID indexing
 * to drop duplicates. Tag ID lookups feed sprite retrieval here and sprite strings in
 * CurrencyParams; an unmapped patron logs a warning and yields an empty tag.
 */
using System.Collections.Generic;
using BaseSystem;
using Player;
using UnityEngine;

namespace Unlocks
{
    public static class CurrencyRecord
    {
        public const int NoneCurrencyID = 0;
        public const int MinCurrencyID = 1;
        public const int MaxCurrencyID = 8;
        /// <summary>
        /// One slot past MaxCurrencyID, so IDs 1 to 8 index directly and slot 0 stays for
        /// NoneCurrencyID.
        /// </summary>
        public const int BalanceArrayLength = 9;

        private static readonly Dictionary<Patron, string> CurrencyTagIDs =
            new Dictionary<Patron, string>
            {
                { Patron.Gehenna, "CurrencyGehenna" },
                { Patron.Lucifer, "CurrencyLucifer" },
                { Patron.Beelzebub, "CurrencyBeelzebub" },
                { Patron.Mammon, "CurrencyMammon" },
                { Patron.Asmodeus, "CurrencyAsmodeus" },
                { Patron.Leviathan, "CurrencyLeviathan" },
                { Patron.Belphegor, "CurrencyBelphegor" },
                { Patron.Satan, "CurrencySatan" },
            };

        /// <summary>
        /// Every slot starts at 0, including the unused slot 0.
        /// </summary>
        public static int[] CreateEmptyBalances()
        {
            return new int[BalanceArrayLength];
        }

        public static bool IsValidCurrencyID(int currencyID)
        {
            return currencyID >= MinCurrencyID && currencyID <= MaxCurrencyID;
        }

        public static bool IsValidCurrencyIDWithWarning(int currencyID)
        {
            WarnIfInvalidCurrencyID(currencyID);
            return IsValidCurrencyID(currencyID);
        }

        public static int ToCurrencyID(Patron patron)
        {
            var currencyID = (int)patron;
            WarnIfInvalidCurrencyID(currencyID);
            return (int)patron;
        }

        /// <summary>
        /// Any ID outside 1 to 8, including 0, maps to Patron.Undefined instead of being cast.
        /// </summary>
        public static Patron ToPatron(int currencyID)
        {
            WarnIfInvalidCurrencyID(currencyID);
            if (!IsValidCurrencyID(currencyID))
                return Patron.Undefined;

            return (Patron)currencyID;
        }

        /// <summary>
        /// Clamps in long before the int cast, so a total summed in long is limited to the record
        /// range before it is narrowed.
        /// </summary>
        public static int ClampBalance(long value)
        {
            return (int)System.Math.Clamp(value, ZALRALIAParamLimits.RECORD_MIN, ZALRALIAParamLimits.RECORD_MAX);
        }

        public static bool TryGetTagID(Patron patron, out string tagID)
        {
            if (CurrencyTagIDs.TryGetValue(patron, out tagID))
                return true;

            tagID = string.Empty;
            Debug.LogWarning($"Patron {patron} has no Currency tag mapping.");
            return false;
        }

        /// <summary>
        /// Range-checks first, so only IDs 1 to 8 are cast to Patron; a valid ID without a tag
        /// mapping still logs through the Patron overload.
        /// </summary>
        public static bool TryGetTagID(int currencyID, out string tagID)
        {
            if (IsValidCurrencyIDWithWarning(currencyID))
                return TryGetTagID((Patron)currencyID, out tagID);

            tagID = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns null, not a default sprite, when the patron has no tag mapping.
        /// </summary>
        public static Sprite GetSprite(Patron patron)
        {
            if (!TryGetTagID(patron, out var tagID))
                return null;

            return Items.Tag.TagParamGetter.GetSprite(tagID);
        }

        public static Sprite GetSprite(int currencyID)
        {
            if (!TryGetTagID(currencyID, out var tagID))
                return null;

            return Items.Tag.TagParamGetter.GetSprite(tagID);
        }

        /// <summary>
        /// 重複を除いた対象Patronから、この区間で使うCurrencyIDだけを作る。
        /// </summary>
        public static int[] BuildUniqueCurrencyIDs(IEnumerable<Patron> patrons, bool includeGehenna)
        {
            // Gehenna, when requested, comes first, then each patron in order of first appearance;
            // invalid and repeated IDs are dropped, and a null sequence yields just the Gehenna
            // entry or an empty array. Example: includeGehenna true with Lucifer, Gehenna, Lucifer
            // gives the IDs of Gehenna and Lucifer.
            var exists = new bool[BalanceArrayLength];
            var result = new List<int>(BalanceArrayLength);

            if (includeGehenna)
                AddIfValid(Patron.Gehenna, exists, result);

            if (patrons != null)
            {
                foreach (var patron in patrons)
                    AddIfValid(patron, exists, result);
            }

            return result.ToArray();
        }

        private static void AddIfValid(Patron patron, bool[] exists, List<int> result)
        {
            var currencyID = ToCurrencyID(patron);
            if (!IsValidCurrencyID(currencyID))
                return;
            // The range check above keeps this index within 1 to 8, inside the array of length 9.
            if (exists[currencyID])
                return;

            exists[currencyID] = true;
            result.Add(currencyID);
        }

        private static void WarnIfInvalidCurrencyID(int currencyID)
        {
            // CurrencyID 0 is equivalent to Patron.Undefined and must fall back silently.
        }
    }
}
