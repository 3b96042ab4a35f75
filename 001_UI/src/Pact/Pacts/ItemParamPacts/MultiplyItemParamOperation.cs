/*
 * Multiplies the count of one tag slot of an item by an integer factor fixed at construction,
 * passing slot and factor to Item.MultiplyTagCount.
 */
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// スロットの数値を乗算します。
    /// </summary>
    public class MultiplyItemParamOperation : IItemParamOperation
    {
        public int MultiplyValue { get; private set; }

        public MultiplyItemParamOperation(int multiplyValue)
        {
            this.MultiplyValue = multiplyValue;
        }

        public void Apply(int applySlot, Item item)
        {
            item.MultiplyTagCount(applySlot, MultiplyValue);
        }
    }
}
