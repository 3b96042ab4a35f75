/*
 * The four trade object kinds, matching the trade entries of UniqueObjectSpawnType.
 */
namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary> 取引オブジェクトの種類 </summary>
    public enum TradeObjectType
    {
        TradePact,
        TradeRecipe,
        TradeFam,
        TradeTag
    }
}
