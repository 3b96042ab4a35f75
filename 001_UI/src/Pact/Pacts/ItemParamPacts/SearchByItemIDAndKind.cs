/*
 * Returns the tag slots of an item whose kind equals a target kind, but only when the item's ID
 * equals a target ID; otherwise the result is an empty list.
 */
#nullable enable

using System.Collections.Generic;
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// アイテムIDが一致し、かつ指定された種類を持つスロットを返します。
    /// </summary>
    public sealed class SearchByItemIDAndKind : ISearchOperation
    {
        private readonly string _targetItemID;
        private readonly string _targetKind;

        public SearchByItemIDAndKind(string targetItemID, string targetKind)
        {
            _targetItemID = targetItemID;
            _targetKind = targetKind;
        }

        public List<int> SearchSlots(Item item)
        {
            var matchSlots = new List<int>(3);

            // An ID mismatch returns the still-empty list at once, so no slot kinds are read.
            if (item.GetItemID() != _targetItemID)
            {
                return matchSlots;
            }

            // Slots 1 to 3 are compared with ordinal string equality.
            for (var i = 1; i <= 3; i++)
            {
                if (item.GetTagKind(i) == _targetKind)
                {
                    matchSlots.Add(i);
                }
            }

            return matchSlots;
        }
    }
}
