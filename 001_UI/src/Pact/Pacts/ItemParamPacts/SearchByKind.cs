/*
 * Returns, in ascending order, the numbers of the tag slots among 1 to 3 whose kind string equals
 * a fixed target; an item with no matching slot yields an empty list.
 */
using System.Collections.Generic;
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// 検索条件に合致する種類のスロットを返します。
    /// </summary>
    public class SearchByKind : ISearchOperation
    {
        private readonly string _searchTarget;

        public SearchByKind(string searchTarget)
        {
            _searchTarget = searchTarget;
        }

        public List<int> SearchSlots(Item item)
        {
            var matchSlots = new List<int>();
            for (var i = 1; i <= 3; i++)
            {
                if (item.GetTagKind(i) == _searchTarget)
                {
                    matchSlots.Add(i);
                }
            }

            return matchSlots;
        }
    }
}
