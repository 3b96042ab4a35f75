/*
 * Sets one tag slot's kind on an item to a string fixed at construction, through Item.SetTagKind;
 * this class leaves the slot's count alone.
 */
using Items;

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// スロットの種類を変更します。
    /// </summary>
    public class KindItemParamOperation : IItemParamOperation
    {
        private readonly string _changeKind;
        
        public KindItemParamOperation(string changeKind)
        {
            _changeKind = changeKind;
        }


        public void Apply(int applySlot, Items.Item item)
        {
            item.SetTagKind(applySlot, _changeKind);
        }
    }
}
