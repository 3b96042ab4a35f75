/*
 * Spawn kinds for unique objects, with None as the default value. The trade entries line up with
 * TradeObjectType, and the rest add portal, safe, telephone, better harvestables and buff zones.
 */
using BaseSystem;
using System;
using Items.Craft;
using Items.IDemands;
using Items.IRewards;
using Items.Orders;
using Cysharp.Threading.Tasks;
using Random = System.Random;

namespace Map.MapObjects.PureClass.UniqueObjects
{
    /// <summary>
    /// ユニークオブジェクトの生成種別を表す。
    /// </summary>
    public enum UniqueObjectSpawnType
    {
        None, // 通常値
        Portal,
        Safe,
        TradePact,
        TradeRecipe,
        TradeFam,
        TradeTag,
        Telephone,
        BetterHarvestable,
        BuffZone
    }
}
