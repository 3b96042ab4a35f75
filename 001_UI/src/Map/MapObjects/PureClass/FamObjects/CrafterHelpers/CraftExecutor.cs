/*
 * Finishes one craft whose ingredients are already taken by checking the recipe and ingredient
 * state, delivering the result and then finalizing. Resource-type item results go into the
 * crafter's own result inventory and other items into the player inventory. Tag results are added
 * to whichever tag recorder TagRecorderResolver picks. Only after delivery succeeds does it record
 * stats, call CraftIngredientsManager.ConfirmCraft to commit reserved tag costs and clear the
 * consumption state, and notify the completion executor. A failed delivery therefore leaves the
 * consumed ingredients held for a later retry or return.
 */
using Buff.BuffManagerHelpers;
using Items;
using Items.ValueCountSettings;
using Items.Inventory;
using Items.Tag;
using Items.Delivery;
using Items.Craft;
using Items.Inventory.Crafting;
using Stats;

namespace Map.MapObjects.PureClass.FamObjects.CrafterHelpers
{
    public class CraftExecutor
    {
        private readonly CraftIngredientsManager _craftIngredientsManager;
        private readonly CraftInventoryManager _craftInventoryManager;
        private readonly BuffTagsRecorder _buffTagsRecorder;
        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        private readonly CrafterKind _crafterKind;
        private readonly OnCraftCompleteExecutor _onCraftCompleteExecutor;
        /// <summary>
        /// Captured once from the static InventoryManager.playerInventory at construction, so a
        /// later change to that static field is not seen here.
        /// </summary>
        private readonly InventoryManager _playerInventory;

        public CraftExecutor(
            CrafterKind crafterKind,
            OnCraftCompleteExecutor onCraftCompleteExecutor,
            BuffTagsRecorder buffTagsRecorder,
            ResourceTagsRecorder resourceTagsRecorder,
            CraftIngredientsManager craftIngredientsManager,
            CraftInventoryManager inventoryManager)
        {
            _crafterKind = crafterKind;
            _onCraftCompleteExecutor = onCraftCompleteExecutor;
            _craftIngredientsManager = craftIngredientsManager;
            _craftInventoryManager = inventoryManager;
            _buffTagsRecorder = buffTagsRecorder;
            _resourceTagsRecorder = resourceTagsRecorder;
            _playerInventory = InventoryManager.playerInventory;
        }

        /// <summary>
        /// Chooses the target for a result. A resource-type ItemCount goes to ResultInv. Everything
        /// else, tag results included, goes to the player inventory depositor, which is null when
        /// there is no player inventory.
        /// </summary>
        private InventoryDepositor GetDepositor(ValueCount resultValueCount)
        {
            if (resultValueCount is ItemCount itemCount &&
                ItemParamGetter.GetType(itemCount.ItemID) == Item.Type.Resource)
            {
                return _craftInventoryManager.ResultInv.GetDepositor();
            }

            return _playerInventory?.GetDepositor();
        }

        /// <summary>
        /// Returns true only when the result was delivered and the craft finalized. Every false
        /// return leaves the tag reservations and the consumed-ingredient record untouched.
        /// </summary>
        public bool ExecuteCraft(Recipe recipe, CraftResultInventory inv)
        {
            if (!RecipeRuntimePolicy.IsExecutable(recipe))
            {
                return false;
            }

            // Delivery waits until all three ingredient stages (items, tags, catalysts) have
            // succeeded.
            if (!_craftIngredientsManager.HasConsumedIngredients)
            {
                return false;
            }

            var result = inv.Result;
            if (result == null)
            {
                return false;
            }

            // The depositor is resolved before the result kind is checked, so a tag result also
            // returns false when GetDepositor yields null.
            InventoryDepositor depositor = GetDepositor(result);
            if (depositor == null)
            {
                return false;
            }

            bool deposited = false;

            if (result is ItemCount itemCount)
            {
                // Capacity is checked first, so a full target fails the craft without calling
                // Deposit at all.
                if (!depositor.CanDeposit(itemCount.ItemID, itemCount.Count))
                {
                    return false;
                }

                deposited = depositor.Deposit(itemCount.ItemID, itemCount.Count).Item1;
            }
            else if (result is TagCount tagCount)
            {
                var recorder = TagRecorderResolver.Resolve(tagCount.TagID, _resourceTagsRecorder, _buffTagsRecorder);
                // A resource tag result is recorded with the craft-income reason and recipe ID and
                // counts as delivered. Other recorders report success through AddRecord, and a
                // null recorder counts as not delivered.
                if (recorder is ResourceTagsRecorder resourceTagsRecorder)
                {
                    resourceTagsRecorder.AddRecord(tagCount, 1, StatsCashReason.CraftIncome, recipe.RecipeID);
                    deposited = true;
                }
                else
                {
                    deposited = recorder?.AddRecord(tagCount) == true;
                }
            }

            // A result that is neither an ItemCount nor a TagCount also ends here, because
            // deposited stays false.
            if (!deposited)
            {
                return false;
            }
            // Stats are recorded before ConfirmCraft clears the reservations, and the completion
            // callback runs last, after the ingredient state is reset.
            StatsItemFlowRecorder.RecordCraftCompleted(recipe);

            _craftIngredientsManager.ConfirmCraft(recipe);

            _onCraftCompleteExecutor.OnCompleteCraft(_crafterKind, recipe);

            return true;
        }
    }
}
