using BaseSystem;
using Buff.BuffManagerHelpers;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using UnityEngine;

namespace Items.Orders.OrderMasterData
{
    /// <summary>
    /// Utility class responsible for constructing <see cref="Order"/> instances
    /// from CSV-loaded <see cref="OrderTemplate"/> data at runtime.
    ///
    /// Resolves string IDs (e.g., "ID_Tag_Essence") into actual runtime instances
    /// of <see cref="IValueCountRecorder"/> or <see cref="InventoryDB"/>
    /// using <see cref="TagRecorderResolver"/> or manager singletons.
    /// </summary>
    public static class OrderBuilder
    {
        /// <summary>
        /// Resolves ID strings in the template and constructs a fully usable order instance,
        /// using provided tag and item recorders.
        /// </summary>
        /// <param name="tpl">The CSV-deserialized order template.</param>
        /// <returns>An <see cref="Order"/> ready for use in a running game instance.</returns>
        public static Order BuildOrder(
            OrderTemplate tpl,
            BuffTagsRecorder buffTagsRecorder)
        {
            // 以下cs層で参照に解決し、Order実体生成
            var tagRecorder = Items.Delivery.DeliveryDepositor.MainDepositor.GetRecorder();
            // Missing recorders are only logged here; tag IDs then fail at Resolve, and item IDs
            // pass the null recorder on.
            if (tagRecorder == null)
                Debug.LogWarning("[BuildOrder] tagRecorder is null");
            if (buffTagsRecorder == null)
                Debug.LogWarning("[BuildOrder] buffTagsRecorder is null");

            var itemRecorder = InventoryManager.playerInventory.GetDB();
            if (itemRecorder == null)
                Debug.LogWarning("[BuildOrder] itemRecorder is null");

            var demandVal = tpl.demand;
            Items.IDemands.IDemand demandObj = null;
            switch (demandVal.Key)
            {
                // A tag ID that Resolve cannot map throws, which stops the build of the whole
                // order table.
                case TagID tagID:
                    var tagDemand = new TagCount(tagID.ID, demandVal.Count);
                    demandObj = new Items.IDemands.TributeDemand(
                        TagRecorderResolver.Resolve(tagID.ID, tagRecorder, buffTagsRecorder) ??
                        throw new System.NullReferenceException("Unknown tag type"),
                        tagDemand,
                        "DemandCountTribute");
                    break;
                // Item demands and rewards always use the player inventory database, not the tag
                // recorders.
                case ItemID itemID:
                    var itemDemand = new ItemCount(itemID.ID, demandVal.Count);
                    demandObj = new Items.IDemands.TributeDemand(itemRecorder, itemDemand,
                        "DemandCountTribute");
                    break;
            }

            // A key that is neither TagID nor ItemID leaves the demand or reward null without an
            // error.
            var rewardVal = tpl.reward;
            Items.IRewards.IReward rewardObj = null;
            switch (rewardVal.Key)
            {
                case TagID tagID2:
                    var rewardCount = new TagCount(tagID2.ID, rewardVal.Count);
                    rewardObj = new Items.IRewards.AddValueCountReward(
                        TagRecorderResolver.Resolve(tagID2.ID, tagRecorder, buffTagsRecorder) ??
                        throw new System.NullReferenceException("Unknown tag type"),
                        rewardCount,
                        "Add Resources");
                    break;
                case ItemID itemID2:
                    var itemCount = new ItemCount(itemID2.ID, rewardVal.Count);
                    rewardObj = new Items.IRewards.AddValueCountReward(itemRecorder, itemCount, "Add Resources");
                    break;
            }

            // The orderer's enum name is also used as the order's name.
            return new Order(
                new Items.Orders.OrderPoolHelpers.OrderLevel(tpl.level),
                demandObj,
                rewardObj,
                tpl.orderer.ToString(),
                tpl.orderer,
                tpl.chosenRate);
        }
    }
}
