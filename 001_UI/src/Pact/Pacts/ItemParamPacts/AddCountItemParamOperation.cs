/*
 * Adds a fixed amount to the count of one tag slot of an item by passing it to Item.AddTagCount; a
 * negative amount lowers the count.
 */
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// スロットの数値を加算します。
    /// </summary>
    public class AddCountItemParamOperation : IItemParamOperation
    {
        public int AddValue { get; private set; }

        public AddCountItemParamOperation(int addValue)
        {
            this.AddValue = addValue;
        }

        public void Apply(int applySlot, Item item)
        {
            item.AddTagCount(applySlot, AddValue);
        }
    }
}
