/*
 * A debug button that grants a large stock of every catalyst except one, plus every resource tag
 * except Cash. Catalysts go into the player inventory and resources go to the delivery depositor's
 * recorder. The result message gives the counts and any catalysts that did not fit.
 */
using System.Linq;
using Fams;
using Items;
using Items.Delivery;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;

namespace ObbeVo
{
    public sealed class DebugUIGiveDebugSetUnit : DebugUISyncExecutionUnit
    {
        // 最大値をinjectしたいので、Debugのコードですがビルド時に残しておく
        private const int CatalystAddAmount = 99999;
        /// <summary>
        /// Resources get a far larger amount than catalysts: 9999999 against 99999.
        /// </summary>
        private const int ResourceAddAmount = 9999999;

        /// <summary>
        /// May be null. ResolveDeliveryDepositor then falls back to MainDepositor.
        /// </summary>
        private readonly DeliveryDepositor _deliveryDepositor;

        public DebugUIGiveDebugSetUnit(DeliveryDepositor deliveryDepositor)
        {
            _deliveryDepositor = deliveryDepositor;
        }

        public override string ButtonText => "GiveDebugSet";

        protected override DebugUIExecutionResult Execute()
        {
            // The player inventory is checked first, so a missing inventory returns before any
            // resource is added.
            var playerInventory = InventoryManager.playerInventory;
            if (playerInventory == null)
            {
                return new DebugUIExecutionResult("PlayerInventory is missing.");
            }

            var deliveryDepositor = ResolveDeliveryDepositor();
            if (!deliveryDepositor)
            {
                return new DebugUIExecutionResult("DeliveryDepositor is missing.");
            }

            var inventoryDepositor = playerInventory.GetDepositor();
            var catalystCounts = 0;
            var remainingCatalystCount = 0;
            // Skips "Summon-TransporterExit" and walks the IDs in sorted order, so the deposits
            // happen in a repeatable order.
            foreach (var itemID in FamTypes.CATALYST_FAM.Keys.Where(itemID => itemID != "Summon-TransporterExit").OrderBy(itemID => itemID))
            {
                // DepositWithoutConvert reports how many items did not fit. These are summed over
                // all catalysts for the message.
                var (_, remainingCount) = inventoryDepositor.DepositWithoutConvert(new ItemCount(itemID, CatalystAddAmount));
                // Counts catalyst types handled, not items added.
                catalystCounts++;
                remainingCatalystCount += remainingCount;
            }

            var recorder = deliveryDepositor.GetRecorder();
            var resourceCount = 0;
            // Keeps only live tag objects of type Resource and excludes "Cash", in tag-ID order.
            foreach (var tag in TagDB.GetAll().Where(tag => tag
                                                         && tag.type == ItemTag.Type.Resource
                                                         && tag.tagID != "Cash").OrderBy(tag => tag.tagID))
            {
                // Each matching tag gets one record of ResourceAddAmount.
                recorder.AddRecord(new TagCount(tag.tagID, ResourceAddAmount), addTimes: 1, StatsCashReason.Other);
                resourceCount++;
            }

            var message =
                $"Added catalysts x{CatalystAddAmount}: {catalystCounts}, resources x{ResourceAddAmount}: {resourceCount}.";
            // The leftover count is added to the message only when some catalysts did not fit.
            if (remainingCatalystCount > 0)
            {
                message += $" Catalyst remaining: {remainingCatalystCount}.";
            }

            return new DebugUIExecutionResult(message);
        }

        /// <summary>
        /// Unlike DebugUIAddResourceUnit, this does not search the scene. It returns null when
        /// neither the field nor MainDepositor is set.
        /// </summary>
        private DeliveryDepositor ResolveDeliveryDepositor()
        {
            if (_deliveryDepositor)
            {
                return _deliveryDepositor;
            }

            return DeliveryDepositor.MainDepositor ? DeliveryDepositor.MainDepositor : null;
        }
    }
}
