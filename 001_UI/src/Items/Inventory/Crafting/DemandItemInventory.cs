/*
 * A single-cell crafting inventory that holds one required ingredient. It can move leftover stock
 * into another inventory for the same ingredient, limited by the destination's capacity. It can
 * also check whether a cell holds at least the demanded amount.
 */
using System;
using System.Collections.Generic;
using Items.ValueCountSettings;
using Player;

namespace Items.Inventory.Crafting
{
    /// <summary>
    /// クラフト作成中に要求素材を保管する作業机在庫ラッパー。
    /// </summary>
    public class DemandItemInventory : CraftInventoryBase
    {
        /// <summary>
        /// The DB's StoragedItems as read at construction, keyed by cell index; this class only
        /// uses cell 0.
        /// </summary>
        private readonly Dictionary<int, ItemCount> _storagedItemsCache;

        public ItemCount DemandItem { get; }

        public DemandItemInventory(ItemCount ingredient)
            : base(ingredient.Key.ToString())
        {
            DemandItem = ingredient;
            _storagedItemsCache = GetDB().StoragedItems;
        }

        /// <summary>
        /// 作業机の素材在庫に残った分を、次のクラフト用の別インベントリへ移す。
        /// </summary>
        internal int MoveRecipeCarryoverTo(DemandItemInventory destination)
        {
            // Moving to null or to itself is a no-op that returns 0.
            if (destination == null || ReferenceEquals(this, destination))
                return 0;

            var itemID = DemandItem.ItemID;
            // A "None" ingredient has nothing to carry over, and both inventories must demand the
            // same item.
            if (itemID == "None" || destination.DemandItem.ItemID != itemID)
                return 0;

            var source = _storagedItemsCache[0];
            var dest = destination._storagedItemsCache[0];
            // The source must hold the item in a positive amount.
            if (source.ItemID != itemID || source.Count <= 0 || dest.Count < 0)
                return 0;

            // The destination cell must be empty ("None") or already hold the same item.
            if (dest.ItemID != "None" && dest.ItemID != itemID)
                return 0;

            // For example, with capacity 99, a destination holding 90 and a source holding 20, 9
            // are moved and the source keeps 11.
            var capacity = Math.Min(destination.GetDB().GetCellCapacity, ZALRALIAParamLimits.RECORD_MAX);
            if (dest.Count >= capacity) return 0;
            var moveCount = Math.Min(source.Count, capacity - dest.Count);
            dest.SetItemID(itemID);
            dest.SetCount(dest.Count + moveCount);

            source.SetCount(source.Count - moveCount);
            // An emptied source cell has its ID and count reset so that it reads as empty.
            if (source.Count == 0)
            {
                //空にする
                source.ClearIDAndCount();
            }

            return moveCount;
        }
        

        public bool CheckIsEnough(string storagedItemID)
        {
            // A zero demand is always met, whatever is stored.
            if (DemandItem.Count == 0) return true;
            if (storagedItemID != DemandItem.ItemID) return false;

            // Needs a single cell that holds the full amount; counts across cells are not added
            // up.
            foreach (var kv in _storagedItemsCache)
            {
                if (kv.Value.ItemID == storagedItemID && kv.Value.Count >= DemandItem.Count)
                    return true;
            }

            return false;
        }

    }
}
