/*
 * Unique-object kinds for debug instant fill: the four trade kinds plus portal, safe and
 * telephone.
 */
using UnityEngine;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// デバッグ即時フィルで生成するユニークオブジェクトの種類。
    /// </summary>
    public enum DebugUniqueObjectFillKind
    {
        Portal,
        Safe,
        Telephone,
        TradePact,
        TradeRecipe,
        TradeFam,
        TradeTag
    }
}
