/*
 * Splits finding item param slots from acting on them. A search returns the indices of matching
 * slots, and an operation then applies to one given slot of an item.
 */
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// 指定方法に依らず、Itemの1つのparamを操作するインターフェース
    /// </summary>
    public interface IItemParamOperation
    {
        void Apply(int applySlot, Item item);
    }

    public interface ISearchOperation
    {
        /// <summary>
        /// マッチするparamのスロットのリストを返す
        /// </summary>
        /// <param name="item">条件に合致しているかを調べる元となるItem</param>
        System.Collections.Generic.List<int> SearchSlots(Item item);
    }
}
