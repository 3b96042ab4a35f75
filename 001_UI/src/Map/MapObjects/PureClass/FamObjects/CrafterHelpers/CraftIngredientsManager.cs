/*
 * Takes a recipe's ingredients from three sources before a craft can finish, and holds them until
 * the craft is confirmed or cancelled. Item ingredients are withdrawn from the demand inventories
 * handed over by CraftInventoryManager. Tag costs are reserved in the resource and buff tag
 * recorders, and summon catalysts are withdrawn from the player inventory. Each source has its own
 * flag and is all-or-nothing, retried on every TryConsumeIngredients call until it succeeds;
 * HasConsumedIngredients is true only when all three flags are. ConfirmCraft commits the
 * reservations and forgets what was taken, while ReturnIngredients gives everything back, and both
 * reset the flags.
 */
using System.Collections.Generic;
using Items;
using Items.ValueCountSettings;
using UnityEngine;
using Items.Tag;
using Items.Delivery;
using Buff.BuffManagerHelpers;
using Items.Craft;
using Items.Inventory.Crafting;
using Items.Inventory;
using Stats;

namespace Map.MapObjects.PureClass.FamObjects.CrafterHelpers
{
    public class CraftIngredientsManager
    {
        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        private readonly BuffTagsRecorder _buffTagsRecorder;
        private readonly InventoryManager _playerInventory;

        private bool _hasConsumedItems;
        /// <summary>
        /// Must be set through SetDemandItemInventories before the first TryConsumeIngredients
        /// call, because the item stage iterates this list directly.
        /// </summary>
        private List<DemandItemInventory> _demandItemInventories;
        /// <summary>
        /// Records what was withdrawn and from which demand inventory, so ReturnItems can put each
        /// amount back where it came from.
        /// </summary>
        private List<ConsumedItem> _consumedItems;

        private bool _hasConsumedTags;
        /// <summary>
        /// Tag costs split by the recorder kind that owns each tag. They are cleared after every
        /// confirm, return or failed reservation.
        /// </summary>
        private readonly List<TagCount> _resourceTagCosts = new();
        private readonly List<TagCount> _buffTagCosts = new();
        /// <summary>
        /// Each reservation holds tag amounts until ConfirmCraft commits it or ReturnTags rolls it
        /// back. It is null while that kind has no pending cost.
        /// </summary>
        private ResourceTagsRecorder.TagReservation _resourceTagReservation;
        private BuffTagsRecorder.BuffTagReservation _buffTagReservation;

        private bool _hasConsumedCatalysts;
        /// <summary>
        /// Catalysts are taken from, and returned to, the player inventory rather than a demand
        /// inventory.
        /// </summary>
        private List<ItemCount> _consumedCatalysts;

        public void SetDemandItemInventories(List<DemandItemInventory> demandItemInventories)
        {
            _demandItemInventories = demandItemInventories;
        }

        public bool HasConsumedIngredients => _hasConsumedItems && _hasConsumedTags && _hasConsumedCatalysts;

        public CraftIngredientsManager(ResourceTagsRecorder resourceTagsRecorder,
                                       BuffTagsRecorder buffTagsRecorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            _buffTagsRecorder = buffTagsRecorder;
            _playerInventory = InventoryManager.playerInventory;
        }

        /// <summary>
        /// 合成が成功した直後に呼び出す。
        /// 予約済みのタグを確定し、消費済みのアイテム・触媒の記録を掃除する。
        /// </summary>
        public void ConfirmCraft(Recipe recipe)
        {
            // Set only on the failure path below. Once set, it makes the buff reservation roll
            // back too.
            bool resourceCommitSucceeded = false;

            if (_resourceTagReservation != null)
            {
                // Commits the resource tag costs with the craft-expense reason. If the commit
                // fails, the reservation is rolled back instead of being left pending.
                if (!_resourceTagReservation.Commit(StatsCashReason.CraftExpense, recipe?.RecipeID))
                {
                    Debug.LogError($"Failed to commit reserved craft resource costs. RecipeID={recipe?.RecipeID}");
                    _resourceTagReservation.Rollback();
                    resourceCommitSucceeded = true;
                }
            }

            // After a failed resource commit, the buff reservation is rolled back rather than
            // committed, so neither kind of tag cost is taken.
            if (resourceCommitSucceeded)
            {
                _buffTagReservation?.Rollback();
            }
            else if (_buffTagReservation != null && !_buffTagReservation.Commit())
            {
                Debug.LogError($"Failed to commit reserved craft Buff costs. RecipeID={recipe?.RecipeID}");
                _buffTagReservation.Rollback();
            }

            // Clearing the item and catalyst records without returning them makes those
            // withdrawals final. All three flags go back to false, so the next craft starts
            // consuming from scratch.
            _resourceTagReservation = null;
            _buffTagReservation = null;
            _resourceTagCosts.Clear();
            _buffTagCosts.Clear();
            _consumedItems?.Clear();
            _consumedCatalysts?.Clear();
            _hasConsumedItems = false;
            _hasConsumedTags = false;
            _hasConsumedCatalysts = false;
        }

        /// <summary>
        /// ゲームロジックのticksごとに呼ばれるので
        /// ロジックで重い計算はしないでください
        /// </summary>
        public void TryConsumeIngredients(Recipe onGoingRecipe)
        {
            if (onGoingRecipe == null)
            {
                return;
            }

            // The three stages run independently on each call. For example, if items succeed but
            // tags fall short, the items stay withdrawn and only the tag stage and any unfinished
            // stage are retried on later calls.
            ConsumeDemandItemFromInventories();
            ConsumeDemandTagFromGlobalRecord(onGoingRecipe);
            ConsumeSummonCatalystFromPlayerInventory(onGoingRecipe);
        }

        /// <summary>
        /// 消費済みのアイテム・タグ・触媒をすべて元へ戻す。
        /// 合成キャンセル・レシピ変更・クラフター破棄時に呼び出す。
        /// </summary>
        public void ReturnIngredients()
        {
            ReturnItems();
            ReturnTags();
            ReturnCatalysts();
        }

        // ---- 消費（内部） ----

        void ConsumeDemandItemFromInventories()
        {
            if (_hasConsumedItems)
            {
                return;
            }

            // Every demand is checked before anything is withdrawn, so a shortage leaves all
            // inventories unchanged. With an empty list both loops do nothing and the stage counts
            // as done.
            foreach (var ingredient in _demandItemInventories)
            {
                var withdrawer = ingredient.GetWithdrawer();
                var requiredItem = ingredient.DemandItem;
                if (!withdrawer.CheckStock(requiredItem.ItemID, requiredItem.Count))
                {
                    return; // 素材不足
                }
            }

            // A fresh list replaces the earlier record, which ConfirmCraft or ReturnItems has
            // already emptied.
            _consumedItems = new List<ConsumedItem>();

            foreach (var ingredient in _demandItemInventories)
            {
                var withdrawer = ingredient.GetWithdrawer();
                var requiredItem = ingredient.DemandItem;
                withdrawer.Withdraw(requiredItem.ItemID, requiredItem.Count);
                _consumedItems.Add(new ConsumedItem(ingredient, requiredItem.ItemID, requiredItem.Count));
            }

            _hasConsumedItems = true;
        }

        void ConsumeDemandTagFromGlobalRecord(Recipe onGoingRecipe)
        {
            if (_hasConsumedTags)
            {
                return;
            }


            // A pre-check only: TryReserve below can still refuse, and that path is handled
            // separately.
            if (!IsEnoughTags(onGoingRecipe))
            {
                return;
            }

            _resourceTagCosts.Clear();
            _buffTagCosts.Clear();

            foreach (var ingredient in onGoingRecipe.Ingredients)
            {
                // Only positive counts are collected. A tag that resolves to a recorder of neither
                // type goes into neither list and is not reserved.
                if (ingredient is TagCount { Count: > 0 } tagCount)
                {
                    var recorder = ResolveTagRecorder(tagCount.TagID);
                    if (recorder is ResourceTagsRecorder)
                    {
                        _resourceTagCosts.Add(new TagCount(tagCount.TagID, tagCount.Count));
                    }
                    else if (recorder is BuffTagsRecorder)
                    {
                        _buffTagCosts.Add(new TagCount(tagCount.TagID, tagCount.Count));
                    }
                }
            }

            // Resource costs are reserved first. On failure the stage ends with nothing held and
            // is retried on a later call.
            if (_resourceTagCosts.Count > 0 &&
                !_resourceTagsRecorder.TryReserve(_resourceTagCosts, out _resourceTagReservation))
            {
                _resourceTagCosts.Clear();
                return;
            }

            // If the buff reservation fails, the resource reservation made just above is rolled
            // back, so a failed stage never keeps a partial reservation.
            if (_buffTagCosts.Count > 0 &&
                !_buffTagsRecorder.TryReserve(_buffTagCosts, out _buffTagReservation))
            {
                _resourceTagReservation?.Rollback();
                _resourceTagReservation = null;
                _resourceTagCosts.Clear();
                _buffTagCosts.Clear();
                return;
            }

            // Also reached when the recipe has no positive tag costs; in that case both
            // reservations stay null.
            _hasConsumedTags = true;
        }

        // ---- 返還（内部） ----

        void ReturnItems()
        {
            if (_consumedItems != null)
            {
                foreach (var consumed in _consumedItems)
                {
                    // Each amount goes back to the demand inventory it came from. An entry with no
                    // ReturnTo is skipped.
                    consumed.ReturnTo?.GetDepositor().Deposit(consumed.ItemID, consumed.Count);
                }

                _consumedItems.Clear();
            }

            _hasConsumedItems = false;
        }

        void ReturnTags()
        {
            // Rolls back whatever reservation exists. When none exists, only the flag and lists
            // are reset.
            _resourceTagReservation?.Rollback();
            _buffTagReservation?.Rollback();
            _resourceTagReservation = null;
            _buffTagReservation = null;
            _resourceTagCosts.Clear();
            _buffTagCosts.Clear();


            _hasConsumedTags = false;
        }

        IValueCountRecorder ResolveTagRecorder(string tagID)
        {
            return TagRecorderResolver.Resolve(tagID, _resourceTagsRecorder, _buffTagsRecorder);
        }

        /// <summary>
        /// Only summon-catalyst item ingredients are checked; every other ingredient passes.
        /// </summary>
        public bool IsEnoughCatalysts(Recipe recipe)
        {
            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient is ItemCount itemCount &&
                    ItemParamGetter.GetType(itemCount.ItemID) == Item.Type.SummonCatalyst &&
                    !IsEnoughCatalyst(itemCount))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsEnoughTags(Recipe recipe)
        {
            if (recipe == null)
            {
                return false;
            }

            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient is TagCount tagCount && !IsEnoughTag(tagCount))
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsEnoughTag(TagCount tagCount)
        {
            if (tagCount == null)
            {
                return false;
            }

            // A zero or negative cost needs nothing, which matches the consumption stage skipping
            // such counts.
            if (tagCount.Count <= 0)
            {
                return true;
            }

            var recorder = ResolveTagRecorder(tagCount.TagID);
            // A tag with no resolvable recorder counts as not enough.
            return recorder != null && recorder.GetCount(tagCount.TagID) >= tagCount.Count;
        }

        public bool IsEnoughCatalyst(ItemCount itemCount)
        {
            // Items that are not summon catalysts are not this check's concern and report as
            // enough.
            if (itemCount == null || ItemParamGetter.GetType(itemCount.ItemID) != Item.Type.SummonCatalyst)
            {
                return true;
            }

            var withdrawer = _playerInventory?.GetWithdrawer();
            return withdrawer != null && withdrawer.CheckStock(itemCount.ItemID, itemCount.Count);
        }

        void ConsumeSummonCatalystFromPlayerInventory(Recipe recipe)
        {
            if (_hasConsumedCatalysts)
            {
                return;
            }

            // Collects the catalyst ingredients first, so stock is checked for all of them before
            // any are withdrawn.
            var ingredients = new List<ItemCount>();
            foreach (var ingredient in recipe.Ingredients)
            {
                if (ingredient is ItemCount itemCount &&
                    ItemParamGetter.GetType(itemCount.ItemID) == Item.Type.SummonCatalyst)
                {
                    ingredients.Add(itemCount);
                }
            }

            InventoryWithdrawer withdrawer = _playerInventory?.GetWithdrawer();
            foreach (var ingredient in ingredients)
            {
                // The withdrawer is tested only inside the loop. A recipe without catalysts
                // therefore completes this stage even with no player inventory, while a missing
                // inventory or any shortage leaves nothing withdrawn.
                if (withdrawer == null || !withdrawer.CheckStock(ingredient.ItemID, ingredient.Count))
                {
                    return;
                }
            }

            _consumedCatalysts = new List<ItemCount>();
            foreach (var ingredient in ingredients)
            {
                withdrawer.Withdraw(ingredient.ItemID, ingredient.Count);
                // Stores new ItemCount instances holding the withdrawn amounts, for
                // ReturnCatalysts.
                _consumedCatalysts.Add(new ItemCount(ingredient.ItemID, ingredient.Count));
            }

            _hasConsumedCatalysts = true;
        }

        void ReturnCatalysts()
        {
            if (_consumedCatalysts != null)
            {
                // With no player inventory nothing is deposited, yet the record is still cleared
                // and the flag reset.
                InventoryDepositor depositor = _playerInventory?.GetDepositor();
                foreach (var consumed in _consumedCatalysts)
                {
                    depositor?.Deposit(consumed.ItemID, consumed.Count);
                }

                _consumedCatalysts.Clear();
            }

            _hasConsumedCatalysts = false;
        }

        /// <summary>
        /// Pairs a withdrawn amount with the demand inventory it came from.
        /// </summary>
        readonly struct ConsumedItem
        {
            public ConsumedItem(DemandItemInventory returnTo, string itemID, int count)
            {
                ReturnTo = returnTo;
                ItemID = itemID;
                Count = count;
            }

            public DemandItemInventory ReturnTo { get; }
            public string ItemID { get; }
            public int Count { get; }
        }
    }
}
