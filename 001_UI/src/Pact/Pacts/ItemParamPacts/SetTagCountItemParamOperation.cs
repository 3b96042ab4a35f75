/*
 * Overwrites both the kind and the count of one tag slot of an item with values fixed at
 * construction, setting the kind first and then the count.
 */
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// スロットの種類と数値を変更します。
    /// </summary>
    public class SetTagCountItemParamOperation : IItemParamOperation
    {
        private readonly string _setKind;
        private readonly int _setCount;

        public SetTagCountItemParamOperation(string setKind, int setCount)
        {
            _setKind = setKind;
            _setCount = setCount;
        }

        public void Apply(int applySlot, Item item)
        {
            item.SetTagKind(applySlot, _setKind);
            item.SetTagCount(applySlot, _setCount);
        }
    }
}
