/*
 * The cumulative measure a trade's demand or reward is built on: value counts, deliveries, stock,
 * fam stock or crafting.
 */
using GameState;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// 取引契約の要求・報酬がどの累積概念から成るかを表す。
    /// </summary>
    public enum TradeDemandType
    {
        ValueCount,
        Delivery,
        Stock,
        FamStock,
        Craft
    }
}
