/*
 * Keeps a crafter's progress indicator in step with game state, and also the recipe window's
 * counts and ingredient status while that window is open. SetRecipe updates the result sprite,
 * tells the craft window the ongoing recipe, rebinds subscriptions and redraws. StartDisplay and
 * StopDisplay bracket an open window. Only between them do subscriptions exist to the result,
 * demand and player inventories, the tag and buff counts, and the recipe. Each of their events
 * funnels into SyncCurrentView, which pushes inventory counts, works out which ingredients are
 * short and updates the craft status.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Items.Craft;
using Items.Delivery;
using Items.Inventory;
using Items.Inventory.Crafting;
using Items.ValueCountSettings;
using Items;
using Buff.BuffManagerHelpers;
using Map.MapObjects.Mono.Fam;
using R3;
using UI.SelectableWindow.ISelectableWindows;
using UI.SelectableWindow.Managers.Craft;

namespace Map.MapObjects.PureClass.FamObjects.CrafterHelpers
{
    public class CraftUISyncHandler
    {
        readonly WorkingProgressUI _workingProgressUI;
        RecipeUIManager _recipeUIManager;
        CompositeDisposable _displaySubscriptions;

        readonly CraftInventoryManager _inv;
        readonly CraftIngredientsManager _ingredientsManager;
        readonly ResourceTagsRecorder _resourceTagsRecorder;
        readonly BuffTagsRecorder _buffTagsRecorder;
        bool _isBuffCountSubscribed;
        /// <summary>
        /// True only between StartDisplay and StopDisplay; every view sync and subscription is
        /// skipped while false.
        /// </summary>
        bool _isWindowOpen;

        CraftWindow _craftWindow;
        Recipe _recipe;
        /// <summary>
        /// When false, shortages still feed SetIngredientAvailability, but
        /// SetIngredientInsufficient and SetCraftStatus get null.
        /// </summary>
        bool _showIngredientShortageFeedback;

        public void SetWindow(CraftWindow craftWindow)
        {
            _craftWindow = craftWindow;
        }

        public void CloseWindow()
        {
            if (_craftWindow != null)
            {
                _craftWindow.Close();
            }
        }

        /// <summary>
        /// Reused buffer returned by GetInsufficientIngredients; its contents are replaced on every
        /// sync, so callers must not keep it.
        /// </summary>
        readonly List<IItemKey> _insufficientIngredients = new(4);

        public CraftUISyncHandler(WorkingProgressUI workingProgressUI, CraftInventoryManager inv, CraftIngredientsManager ingredientsManager, ResourceTagsRecorder resourceTagsRecorder, BuffTagsRecorder buffTagsRecorder)
        {
            _workingProgressUI = workingProgressUI;
            _inv = inv;
            _ingredientsManager = ingredientsManager;
            _resourceTagsRecorder = resourceTagsRecorder;
            _buffTagsRecorder = buffTagsRecorder;
        }

        public void RefreshWorkingProgress(float progress)
        {
            // The progress UI is updated even with the window closed; the window fill is updated
            // only while it is open.
            _workingProgressUI?.SetProgress(progress);
            if (!_isWindowOpen)
            {
                return;
            }

            _recipeUIManager?.SetFillAmount(progress);
        }

        public void SetRecipe(Recipe recipe = null)
        {
            bool recipeChanged = !ReferenceEquals(_recipe, recipe);
            _recipe = recipe;

            // 레시피가 바뀌면 부족 강조는 초기화하고, 같은 레시피면 유지한다.
            if (recipeChanged)
            {
                _showIngredientShortageFeedback = false;
            }

            // No recipe, no result key, or a result whose ID is "None" all hide the sprite.
            if (recipe?.Result?.Key == null || recipe.Result.Key.GetID() == "None")
            {
                _workingProgressUI?.HideSprite();
            }
            else
            {
                _workingProgressUI?.SetSprite(recipe.Result.Key.GetSprite());
                _workingProgressUI?.ShowSprite();
            }

            _craftWindow?.SyncOnGoingRecipe(recipe);
            // Rebinding is needed here because the recipe's OnChanged subscription belongs to the
            // old recipe.
            RebindDisplaySubscriptions();
            SyncCurrentView();
        }

        public void SetIngredientShortageFeedback(bool show)
        {
            if (_showIngredientShortageFeedback == show)
            {
                return;
            }

            _showIngredientShortageFeedback = show;
            SyncCurrentView();
        }

        public UniTask StartDisplay(RecipeUIManager uiManager)
        {
            _isWindowOpen = true;
            _recipeUIManager = uiManager;
            RebindDisplaySubscriptions();
            SyncCurrentView();
            // Completes at once; the work is synchronous.
            return UniTask.CompletedTask;
        }

        public void StopDisplay()
        {
            _isWindowOpen = false;
            _recipeUIManager = null;
            _displaySubscriptions?.Dispose();
            _displaySubscriptions = null;
            // The buff handler is a plain C# event, not part of the CompositeDisposable, so it is
            // removed separately.
            UnsubscribeBuffCountChanged();
        }

        void RebindDisplaySubscriptions()
        {
            // Old subscriptions are always dropped first so repeated rebinds never stack handlers;
            // with the window closed nothing new is bound.
            _displaySubscriptions?.Dispose();
            _displaySubscriptions = null;
            UnsubscribeBuffCountChanged();
            if (!_isWindowOpen)
            {
                return;
            }

            CompositeDisposable subscriptions = new();
            _displaySubscriptions = subscriptions;

            // Null inventories and null demand entries are skipped by SubscribeInventory.
            SubscribeInventory(_inv.ResultInv?.GetDB(), subscriptions);

            if (_inv.DemandInvList != null)
            {
                foreach (DemandItemInventory demandInv in _inv.DemandInvList)
                {
                    SubscribeInventory(demandInv?.GetDB(), subscriptions);
                }
            }

            SubscribeInventory(InventoryManager.playerInventory?.GetDB(), subscriptions);

            ResourceTagsRecorder resourceTagsRecorder = _resourceTagsRecorder;
            resourceTagsRecorder?.OnCountChanged.Subscribe(_ => SyncCurrentView()).AddTo(subscriptions);

            if (_buffTagsRecorder != null)
            {
                // Recorded so UnsubscribeBuffCountChanged removes the handler only once and only
                // if it was added.
                _buffTagsRecorder.OnCountChanged += OnBuffCountChanged;
                _isBuffCountSubscribed = true;
            }

            Recipe recipe = _recipe;
            recipe?.OnChanged.Subscribe(_ => SyncCurrentView()).AddTo(subscriptions);
        }

        void OnBuffCountChanged(string tagID, int newValue, int oldValue)
        {
            SyncCurrentView();
        }

        void UnsubscribeBuffCountChanged()
        {
            if (!_isBuffCountSubscribed || _buffTagsRecorder == null)
            {
                return;
            }

            _buffTagsRecorder.OnCountChanged -= OnBuffCountChanged;
            _isBuffCountSubscribed = false;
        }

        void SubscribeInventory(InventoryDB inventoryDB, CompositeDisposable subscriptions)
        {
            if (inventoryDB == null)
            {
                return;
            }

            inventoryDB.OnCellChanged.Subscribe(_ => SyncCurrentView()).AddTo(subscriptions);
        }

        void SyncCurrentView()
        {
            // Needs both the result inventory and the demand list; without them the view is left
            // as it is.
            if (!_isWindowOpen || _inv.ResultInv == null || _inv.DemandInvList == null)
            {
                return;
            }
            SyncViewCounts(_inv.ResultInv, _inv.DemandInvList);
        }

        void SyncViewCounts(CraftResultInventory resultInv, List<DemandItemInventory> demandInvList)
        {
            if (!_isWindowOpen)
            {
                return;
            }

            _recipeUIManager?.SyncInventoryCounts(resultInv, demandInvList);
            SyncCraftStatus(demandInvList);
            _craftWindow?.UpdateCount();
        }

        void SyncCraftStatus(List<DemandItemInventory> demandInvList)
        {
            // Status is worked out for the recipe the UI manager holds, not for _recipe; no
            // manager or no recipe means no status update.
            Recipe recipe = _recipeUIManager ? _recipeUIManager.Recipe : null;
            if (recipe == null)
            {
                return;
            }

            List<IItemKey> insufficientIngredients = GetInsufficientIngredients(recipe, demandInvList);
            _recipeUIManager.SetIngredientAvailability(insufficientIngredients);
            // Availability always gets the short list; the insufficient mark and craft status get
            // null unless shortage feedback is on.
            List<IItemKey> shortageFeedback = _showIngredientShortageFeedback ? insufficientIngredients : null;
            _recipeUIManager.SetIngredientInsufficient(shortageFeedback);
            _recipeUIManager.SetCraftStatus(recipe, shortageFeedback);
        }

        List<IItemKey> GetInsufficientIngredients(Recipe recipe, List<DemandItemInventory> demandInvList)
        {
            _insufficientIngredients.Clear();
            // Example: for a recipe of item A x2 and tag T x1, where A's demand inventory is not
            // enough and T is enough, the result is [A's key]. Ingredients of any other ValueCount
            // kind never appear.
            foreach (ValueCount ingredient in recipe.Ingredients)
            {
                switch (ingredient)
                {
                    case ItemCount itemCount:
                        // Summon catalysts are checked through the ingredients manager, not
                        // through a demand inventory; with no manager they count as short.
                        if (ItemParamGetter.GetType(itemCount.ItemID) == Item.Type.SummonCatalyst)
                        {
                            if (_ingredientsManager != null && _ingredientsManager.IsEnoughCatalyst(itemCount))
                            {
                                break;
                            }

                            _insufficientIngredients.Add(ingredient.Key);
                            break;
                        }

                        string ingredientItemID = itemCount.ItemID;
                        DemandItemInventory demandInv = null;
                        if (demandInvList != null)
                        {
                            // The first demand inventory whose demanded item ID matches is used;
                            // no match counts as short.
                            foreach (DemandItemInventory candidateDemandInv in demandInvList)
                            {
                                if (candidateDemandInv?.DemandItem.ItemID != ingredientItemID)
                                {
                                    continue;
                                }

                                demandInv = candidateDemandInv;
                                break;
                            }
                        }

                        if (demandInv != null && demandInv.CheckIsEnough(ingredientItemID))
                        {
                            break;
                        }

                        _insufficientIngredients.Add(ingredient.Key);
                        break;
                    case TagCount tagCount:
                        // Tags are checked only through the ingredients manager; a null manager
                        // marks every tag short.
                        if (_ingredientsManager == null || !_ingredientsManager.IsEnoughTag(tagCount))
                        {
                            _insufficientIngredients.Add(ingredient.Key);
                        }

                        break;
                }
            }

            return _insufficientIngredients;
        }
    }
}
