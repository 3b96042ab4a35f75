/*
 * Returns the tag slots among 1 to 3 whose kind equals a target and whose count passes a
 * comparison against a target number. BuildPredicate turns the comparison into a predicate once,
 * at construction.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Items;
using Utility.ZALRALIAApp;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// 指定された種類と比較条件の両方に合致するスロットを返します。
    /// </summary>
    public sealed class SearchByKindAndCount : ISearchOperation
    {
        private readonly string _targetKind;
        private readonly Func<int, bool> _countPredicate;

        public SearchByKindAndCount(string targetKind, int countTarget, ComparisonType comparisonType)
        {
            _targetKind = targetKind;
            _countPredicate = BuildPredicate(countTarget, comparisonType);
        }

        public List<int> SearchSlots(Item item)
        {
            var matchSlots = new List<int>(3);

            for (var i = 1; i <= 3; i++)
            {
                // The kind check comes first and short-circuits, so a slot's count is read only
                // when its kind matches. For example, kind "A", target 2 and GreaterEqual, with
                // slots (A,1), (A,2) and (B,5), returns [2].
                if (item.GetTagKind(i) != _targetKind || !_countPredicate(item.GetTagCount(i)))
                {
                    continue;
                }

                matchSlots.Add(i);
            }

            return matchSlots;
        }

        private static Func<int, bool> BuildPredicate(int target, ComparisonType type)
        {
            // Unknown comparison types map to an always-false predicate, so no slot matches.
            return type switch
            {
                ComparisonType.Equal => value => value == target,
                ComparisonType.NotEqual => value => value != target,
                ComparisonType.GreaterEqual => value => value >= target,
                ComparisonType.Greater => value => value > target,
                ComparisonType.LessEqual => value => value <= target,
                ComparisonType.Less => value => value < target,
                _ => _ => false
            };
        }
    }
}
