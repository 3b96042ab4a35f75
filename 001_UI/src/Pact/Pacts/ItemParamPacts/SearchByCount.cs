/*
 * Finds which of an item's three tag slots hold a count that satisfies a comparison against a
 * fixed target. The comparison is turned into a predicate once in the constructor, and SearchSlots
 * then applies it to slots 1 to 3.
 */
using System.Collections.Generic;
using Items;
using Utility.ZALRALIAApp;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// 検索条件に合致する数値のスロットを返します。
    /// </summary>
    public class SearchByCount : ISearchOperation
    {
        private readonly System.Func<int, bool> _predicate;
        private ComparisonType _comparisonType;

        public SearchByCount(int searchTarget, ComparisonType type)
        {
            // An unrecognised ComparisonType yields a predicate that is always false, so
            // SearchSlots returns an empty list.
            _predicate = type switch
            {
                ComparisonType.Equal => target => target == searchTarget,
                ComparisonType.NotEqual => target => target != searchTarget,
                ComparisonType.GreaterEqual => target => target >= searchTarget,
                ComparisonType.Greater => target => target > searchTarget,
                ComparisonType.LessEqual => target => target <= searchTarget,
                ComparisonType.Less => target => target < searchTarget,
                _ => _ => false
            };
        }

        public List<int> SearchSlots(Item item)
        {
            var matchSlots = new List<int>(3);
            // Slots are numbered 1 to 3. For example, target 5 with Greater and slot counts 3, 7
            // and 5 returns [2].
            for (var i = 1; i <= 3; i++)
            {
                if (_predicate(item.GetTagCount(i)))
                {
                    matchSlots.Add(i);
                }
            }

            return matchSlots;
        }
    }
}
