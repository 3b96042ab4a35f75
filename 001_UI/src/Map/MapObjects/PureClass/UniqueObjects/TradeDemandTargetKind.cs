/*
 * What a trade counts: items, tags or fams.
 */
using Items.Craft;
using Items.Orders;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    public enum TradeDemandTargetKind
    {
        Item,
        Tag,
        Fam
    }
}
