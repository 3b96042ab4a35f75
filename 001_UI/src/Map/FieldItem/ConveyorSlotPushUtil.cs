/*
 * Produces PushResult values that hand one item at a time to a waiting conveyor slot. The item
 * comes either from an inventory or a craft result inventory, one unit at a time, or from a
 * conveyor's Terminal slot. Items taken from an inventory get a fresh pooled view showing their
 * sprite, while a Terminal hand-over passes on the slot's existing view and its leftover progress.
 */
using System;
using Items;
using Items.Inventory;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using UnityEngine;

namespace Map.FieldItem {
    public static class ConveyorSlotPushUtil {
        public static PushResult PushFromInventory(bool isPullerEmpty, InventoryManager inv)
        {
            // Nothing is withdrawn unless the receiving slot is empty, so stock stays put while it
            // has nowhere to go.
            if (!isPullerEmpty)
                return PushResult.None;

            var itemDb = inv.GetDB();
            (bool contains, int index) result = itemDb.GetAnyContainsIndex();

            if (!result.contains)
                return PushResult.None;

            ItemCount targetItem = itemDb.StoragedItems[result.index];

            return Withdraw(itemDb, result.index, targetItem);
        }

        private static PushResult Withdraw(InventoryDB db, int cellID, ItemCount item)
        {
            string itemID = item.ItemID;
            const int withdrawCount = 1;

            // Removes one unit; when the cell runs out it is reset to the "None" id with count 0.
            int after = item.Count - withdrawCount;
            db.SetCellItem(
                cellID,
                after <= 0 ? "None" : itemID,
                Math.Max(after, 0));

            // Progress 0 places the item at the very beginning of the receiving slot.
            return new PushResult(itemID, withdrawCount, 0, GetView(itemID));
        }

        private static PushResult WithdrawFromCraftInventory(InventoryDB db, int cellID, ItemCount item)
        {
            string itemID = item.ItemID;
            const int withdrawCount = 1;

            db.SetCellItem(
                cellID,
                itemID,
                item.Count - withdrawCount);

            return new PushResult(itemID, withdrawCount, 0, GetView(itemID));
        }
        
        private static ConveyorSlotView GetView(string itemID)
        {
            // Requires ConveyorSlotViewPool.Instance to exist; a null sprite leaves the view
            // hidden.
            var view = ConveyorSlotViewPool.Instance.GetObject();
            view.SetItemSprite(ItemParamGetter.GetSprite(itemID));
            return view;
        }

        public static PushResult PushFromTerminalSlot(
            float[] slotTransportProgress,
            ConveyorSlotLogic slotTerminal,
            bool isPullerEmpty,
            float movementAmount) {
            float progressTerminal = slotTransportProgress[(int)ConveyorSlotParams.SlotId.Terminal];
            if (slotTerminal.Count <= 0)
                return PushResult.None;

            // With the receiver full, the move is clamped so progress ends at ProgressOnStuck,
            // e.g. 0.8 + 0.3 becomes 0.8 + 0.19 = 0.99. Once progress is past 0.99 the item does
            // not move at all.
            if (!isPullerEmpty) {
                if (progressTerminal + movementAmount > ConveyorSlotParams.SlotDistance) {
                    movementAmount = progressTerminal > ConveyorSlotParams.ProgressOnStuck
                        ? 0
                        : Math.Clamp(movementAmount, 0, ConveyorSlotParams.ProgressOnStuck - progressTerminal);
                }
            }

            // Crossing the slot distance hands the item over with the excess as its new progress,
            // e.g. 0.8 + 0.3 gives 0.1. The Terminal slot is cleared, but its view travels with
            // the result. A sum of exactly 1.0 does not yet cross.
            if (progressTerminal + movementAmount > ConveyorSlotParams.SlotDistance) {
                float newProgress = progressTerminal + movementAmount - ConveyorSlotParams.SlotDistance;

                string itemID = slotTerminal.ItemID;
                int count = slotTerminal.Count;
                var view = slotTerminal.View;

                slotTerminal.Clear();

                return new PushResult(itemID, count, newProgress, view);
            }

            ConveyorSlotMathUtil.AddProgress(slotTransportProgress, (int)ConveyorSlotParams.SlotId.Terminal, movementAmount);
            return PushResult.None;
        }

        public static PushResult PushFromCraftResultInv(CraftResultInventory resultInv, bool hasAnyResult, bool isPullerEmpty) {
            if (!isPullerEmpty)
                return PushResult.None;
            if (!hasAnyResult)
                return PushResult.None;
            
            var itemDb = resultInv.GetDB();
            // Only cell 0 of the result inventory is examined, and only Resource items are pushed.
            ItemCount targetItem = itemDb.StoragedItems[0];
            
            if(ItemParamGetter.GetType(targetItem.ItemID) != Item.Type.Resource)
                return PushResult.None;

            const int cellID = 0;

            return WithdrawFromCraftInventory(itemDb, cellID, targetItem);
        }
    }
}
