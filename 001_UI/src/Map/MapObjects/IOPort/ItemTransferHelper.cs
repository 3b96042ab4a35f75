/*
 * Moves items out of an InventoryManager into a port or another inventory, and polls output-side
 * neighbours for ingredients after a delay. Every transfer checks stock first, then offers the
 * items to the receiver, and withdraws only after the receiver accepts. A refusal therefore leaves
 * the source inventory untouched. TryTransferItem takes one unit from the first occupied slot.
 * TryOutputByID offers an item's entire stock in one go.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Map.MapObjects;
using Map.MapObjects.IOPort;
using Map.MapObjects.IOPort.Interfaces;
using Map.MapObjects.PureClass;
using Items.Inventory;
using Items.ValueCountSettings;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.Mono.Port;

namespace Map.MapObjects.IOPort
{
    public static class ItemTransferHelper
    {
        public static bool TryOutputAny(InventoryManager inventory, IIoPortIn outPutTo)
        {
            // Offers exactly one unit of whatever item TryTransferItem picks to the port.
            return TryTransferItem(inventory, (itemID) => outPutTo.TryReceive(new ItemCount(itemID, 1)));
        }

        public static bool TryOutputAny(InventoryManager inventoryFrom, InventoryManager inventoryTo)
        {
            // The Item1 success flag of the target's Deposit decides whether the source slot is
            // debited.
            return TryTransferItem(inventoryFrom, (itemID) => inventoryTo.GetDepositor().Deposit(itemID, 1).Item1);
        }

        // 共通処理を抽出したヘルパー関数
        private static bool TryTransferItem(InventoryManager inventory, System.Func<string, bool> depositAction, int depositCount = 1)
        {
            // Null inventory or missing DB yields false. GetAnyContainsIndex returns a found flag
            // plus the slot index, and that index is reused for the stock check and the
            // withdrawal. Both public callers leave depositCount at its default of 1, matching the
            // single unit their lambdas hand over.
            var db = inventory?.GetDB();
            if (db == null) return false;

            var (foundItem, index) = db.GetAnyContainsIndex();
            if (!foundItem) return false;

            string itemID = db.StoragedItems[index].ItemID;
            var withdrawer = inventory.GetWithdrawer();
            // The stock is checked before depositAction runs, so the receiver is never credited
            // with a unit the slot cannot give up.
            if (!withdrawer.CheckStockSingleBox(depositCount, index)) return false;

            if (!depositAction(itemID)) return false;

            // The result now depends only on the withdrawal, because the receiver has already
            // accepted the unit.
            return withdrawer.WithdrawSingleBox(depositCount, index);
        }

        /// <summary>
        /// All or nothing: with a stock of 5, one ItemCount of 5 is offered. If TryReceive refuses
        /// it, nothing is withdrawn and the result is false.
        /// </summary>
        public static bool TryOutputByID(InventoryManager inventory, IIoPortIn outPutTo, string itemID)
        {
            var db = inventory?.GetDB();
            if (db == null) return false;

            int stock = db.GetCount(itemID);
            if(stock <= 0) return false;

            var withdrawer = inventory.GetWithdrawer();
            if (!withdrawer.CheckStock(itemID, stock)) return false;

            var itemCount = new ItemCount(itemID, stock);
            if (!outPutTo.TryReceive(itemCount)) return false;

            withdrawer.Withdraw(itemID, stock);

            return true;
        }

        /// <summary>
        /// Only the success flag of Deposit is returned; any second tuple value is dropped.
        /// </summary>
        public static bool TryReceive(InventoryManager inventory, ItemCount itemCount)
        {
            return inventory.GetDepositor().Deposit(itemCount).Item1;
        }

        /// <summary>
        /// Waits delaySeconds, then calls the function for each connection whose recorded IO is
        /// Output and whose object is an IIoPortOut. It keeps calling after a success, so every
        /// output neighbour gets a turn. A cancelled token ends the delay with an
        /// OperationCanceledException before any neighbour is polled.
        /// </summary>
        public static async UniTask<bool> HasGathered(float delaySeconds, CancellationToken token, (ConnectableObject obj, IOType io)[] connectableDict, System.Func<IIoPortOut, bool> tryReceiveAnyIngredientFunc)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken: token);

            bool gathered = false;
            foreach (var (obj, io) in connectableDict)
            {
                if (io != IOType.Output) continue;
                if (obj is IIoPortOut portOut && tryReceiveAnyIngredientFunc(portOut))
                {
                    gathered = true;
                }
            }

            return gathered;
        }
    }
}
