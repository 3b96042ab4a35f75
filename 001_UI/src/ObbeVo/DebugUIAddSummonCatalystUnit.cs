/*
 * A debug button that deposits a fixed amount of one item into the player inventory. It reports
 * the item count before and after the deposit, and how much was left over when the deposit did not
 * fully succeed.
 */
using Items.Inventory;
using Items.ValueCountSettings;

namespace ObbeVo
{
    public sealed class DebugUIAddSummonCatalystUnit : DebugUISyncExecutionUnit
    {
        private readonly string _itemID;
        private readonly int _amount;

        public DebugUIAddSummonCatalystUnit(string itemID, int amount)
        {
            _itemID = itemID;
            _amount = amount;
        }

        public override string ButtonText => $"{_itemID} x {_amount}";

        protected override DebugUIExecutionResult Execute()
        {
            var playerInventory = InventoryManager.playerInventory;
            // With no player inventory there is nowhere to deposit, so the button reports that and
            // stops.
            if (playerInventory == null)
            {
                return new DebugUIExecutionResult("PlayerInventory is missing.");
            }

            var depositor = playerInventory.GetDepositor();
            var beforeCount = playerInventory.GetDB().GetCount(_itemID);
            // Deposit returns whether it succeeded and how many items it could not place. The
            // counts read around this call show how many actually went in.
            var (succeeded, remainingCount) = depositor.Deposit(_itemID, _amount);
            var afterCount = playerInventory.GetDB().GetCount(_itemID);
            var message = $"{_itemID}:{beforeCount} to {afterCount}";
            // The leftover count is appended only on failure, e.g. "X:5 to 10 / remaining 95".
            if (!succeeded)
            {
                message += $" / remaining {remainingCount}";
            }

            return new DebugUIExecutionResult(message);
        }
    }
}
