/*
 * Fills one recipe panel of the craft window: the result cell, one ingredient cell per ingredient,
 * the required time, a progress bar, a status text and an owner icon. There are two build paths.
 * CreateView takes a live Recipe and stores it in _recipe, which the refresh, availability,
 * stock-sync and shortage methods need; each of them returns early while _recipe is null.
 * CreatePresentationView takes a RecipeDisplayPresentation, clears _recipe and keeps a copy in
 * _displayPresentation, which only TryHitTestPresentation reads. Both paths first remove the
 * ingredient cells of the previous build and remember the new CraftRecipeView. The later methods
 * walk its cells by index in step with the recipe's ingredients, stopping at the shorter of the
 * two lists.
 */
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using R3;

namespace UI.SelectableWindow.Managers.Craft
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using System.Collections.Generic;
    using System.Linq;
    using Items.ValueCountSettings;
    using Items.Craft;
    using Items.Inventory.Crafting;
    using Utility.StringFormatter;
    using Utility.Localization;
    using UI.Information.Hover;
    using UI.SelectableWindow.ISelectableWindows;
    using Pact;

    public class RecipeUIManager : ViewWithCellsUIManager, IUIInputGeneratedOwner
    {
        [SerializeField] UIInputView _generationView;
        UIInputOwner _generatedOwner;
        /// <summary>
        /// An owner injected through InitializeGenerationOwner takes priority; otherwise the owner
        /// of the serialized input view is used.
        /// </summary>
        UIInputOwner GenerationOwner => _generatedOwner ?? _generationView.GenerationOwner;

        public void InitializeGenerationOwner(UIInputOwner owner)
        {
            // A null owner is rejected, and if Validate throws, the assignment is never reached,
            // so the previous owner stays in use.
            if (owner == null) throw new System.ArgumentNullException(nameof(owner));
            owner.Validate();
            _generatedOwner = owner;
        }

        [SerializeField] ItemViewCellComponents _ingredientCellComponents;
        [SerializeField] ItemViewCellComponents _resultCellComponents;
        public ItemViewCellComponents IngredientCellComponents => _ingredientCellComponents;
        public ItemViewCellComponents ResultCellComponents => _resultCellComponents;
        public Recipe Recipe => _recipe;
        Recipe _recipe;
        RecipeDisplayPresentation _displayPresentation;
        /// <summary>
        /// Remembered from the last CreateView or CreatePresentationView call so that the later
        /// refresh and availability methods apply the same counting mode.
        /// </summary>
        bool _needRecipeCount;
        /// <summary>
        /// The view produced by the last build; ClearPresentationView destroys its cells, and the
        /// per-ingredient methods index into its cell list.
        /// </summary>
        ViewWithCellsBase _recipeView;
        [SerializeField] TextMeshProUGUI _requireTimeTMP;
        [SerializeField] Image _progressBar;
        [SerializeField] TextMeshProUGUI _craftStatusTMP;
        [SerializeField] GameObject _recipeOwnerRoot;
        [SerializeField] Image _recipeOwnerIcon;

        /// <summary>
        /// クラフト窓で表示するレシピ持ち主（クレーン等）の代表Spriteを設定する。
        /// </summary>
        public void SetRecipeOwnerSprite(Sprite sprite)
        {
            if (_recipeOwnerIcon)
            {
                _recipeOwnerIcon.sprite = sprite;
                _recipeOwnerIcon.preserveAspect = true;
                _recipeOwnerIcon.raycastTarget = false;
            }

            // When a root object is assigned, only the root's visibility follows the sprite and
            // the icon's own GameObject is left alone; without a root, the icon itself is hidden
            // for a null sprite.
            if (_recipeOwnerRoot)
            {
                _recipeOwnerRoot.SetActive(sprite != null);
                return;
            }

            if (_recipeOwnerIcon)
            {
                _recipeOwnerIcon.gameObject.SetActive(sprite != null);
            }
        }

        public void SetFillAmount(float fillAmount)
        {
            if (!_progressBar) return;
            // Out-of-range values are pinned, e.g. 1.3 fills the bar completely and -0.2 empties
            // it.
            fillAmount = Mathf.Clamp(fillAmount, 0f, 1f);
            _progressBar.fillAmount = fillAmount;
        }

        /// <summary>
        /// Destroys every cell GameObject that the given view reports, then clears any ingredient
        /// cells still left in the layout. A null view only does the layout clearing.
        /// </summary>
        public void ResetView(ViewWithCellsBase craftRecipeView)
        {
            if (craftRecipeView != null)
            {
                var cellComponentsList = craftRecipeView.GetCellComponentsList();
                if (cellComponentsList != null)
                {
                    foreach (var cellComponents in cellComponentsList)
                    {
                        if (cellComponents && cellComponents.gameObject)
                        {
                            // Destroy is deferred and meant for play mode; in the editor outside
                            // play mode, objects must be removed with DestroyImmediate.
                            if (Application.isPlaying)
                            {
                                Destroy(cellComponents.gameObject);
                            }
                            else
                            {
                                DestroyImmediate(cellComponents.gameObject);
                            }
                        }
                    }
                }
            }

            ClearIngredientLayoutChildren();
        }

        public void ClearView(ViewWithCellsBase craftRecipeView, Sprite emptyResultSprite)
        {
            // Unlike ClearPresentationView, this shows the given placeholder sprite in the result
            // cell and leaves the owner icon untouched.
            ResetView(craftRecipeView);
            _recipe = null;
            _displayPresentation = null;
            _recipeView = null;

            if (_requireTimeTMP)
            {
                _requireTimeTMP.text = string.Empty;
            }

            _resultCellComponents?.ClearItem(emptyResultSprite);
            SetCraftStatus(null, null);
            SetFillAmount(0f);
        }

        public void ClearPresentationView()
        {
            // Uses the view remembered from the last build instead of one passed in by the caller.
            ResetView(_recipeView);
            _recipe = null;
            _displayPresentation = null;
            _recipeView = null;

            if (_requireTimeTMP)
            {
                _requireTimeTMP.text = string.Empty;
            }

            _resultCellComponents?.ClearItem(null);
            SetRecipeOwnerSprite(null);
            SetCraftStatus(null, null);
            SetFillAmount(0f);
        }

        public CraftRecipeView CreatePresentationView(
            RecipeDisplayPresentation recipe,
            bool needRecipeCount,
            Button clickForwardButton = null,
            GameObject raycastPassthroughRoot = null)
        {
            return CreatePresentationViewInternal(
                recipe,
                needRecipeCount,
                enableLocalInteraction: true,
                clickForwardButton,
                raycastPassthroughRoot);
        }

        public CraftRecipeView CreatePresentationView(
            RecipeDisplayPresentation recipe,
            bool needRecipeCount,
            PactDescriptionInteractionContext interaction)
        {
            // Hover and click forwarding are enabled only in LocalPactCell mode; in any other mode
            // the button and passthrough root are dropped, so the cells get no local interaction.
            bool enableLocalInteraction = interaction.Mode == PactDescriptionInteractionMode.LocalPactCell;
            return CreatePresentationViewInternal(
                recipe,
                needRecipeCount,
                enableLocalInteraction,
                enableLocalInteraction ? interaction.ClickForwardButton : null,
                enableLocalInteraction ? interaction.RaycastPassthroughRoot : null);
        }

        CraftRecipeView CreatePresentationViewInternal(
            RecipeDisplayPresentation recipe,
            bool needRecipeCount,
            bool enableLocalInteraction,
            Button clickForwardButton,
            GameObject raycastPassthroughRoot)
        {
            // A null presentation resets the whole panel and yields no view.
            if (recipe == null)
            {
                ClearPresentationView();
                return null;
            }

            // Removes the previous build's cloned cells and hides the template before new cells
            // are made.
            ClearIngredientLayoutChildren();

            if (_requireTimeTMP)
            {
                // The custom format pads and keeps two decimals with a literal trailing "s", e.g.
                // 3.5 becomes "03.50s".
                _requireTimeTMP.text = recipe.RequireTime.ToString("00.00s");
            }

            var result = recipe.Result;
            // The presentation value is turned into an item-ID key or a tag key by
            // CreateDisplayKey, and that key is used both to fill the cell and to compute its rate
            // text.
            IItemKey resultKey = CreateDisplayKey(result);

            if (_resultCellComponents)
            {
                // A missing result is shown with count 0.
                _resultCellComponents.SetItem(resultKey, result?.Count ?? 0, enableLocalInteraction);
                if (needRecipeCount && result != null)
                {
                    _resultCellComponents.SetCount(result.Count);
                }
                _resultCellComponents.SetCraftPerSec(RecipeParam.GetCountPerSecText(resultKey, result?.Count ?? 0, resultKey, recipe.RequireTime));
                if (enableLocalInteraction)
                {
                    _resultCellComponents.EnableInfoHoverWithoutBlockingParentClick(
                        clickForwardButton,
                        raycastPassthroughRoot);
                }
            }

            // This check runs after the result cell has already been filled, so a missing template
            // leaves the result showing while no ingredient cells are built.
            if (_ingredientCellComponents == null)
            {
                throw new System.NullReferenceException("null IngredientCellComponents");
            }

            // The view is given the ingredient count and the template, and its ingredient cell
            // list is then read back and indexed in step with recipe.Ingredients.
            var recipeView = new CraftRecipeView(GenerationOwner, _layoutGroup, recipe.Ingredients.Count, _ingredientCellComponents);
            var ingredientCells = recipeView.GetIngredientCellComponentsList();

            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                var ingredient = recipe.Ingredients[i];
                var cell = ingredientCells[i];
                // A missing or destroyed cell is skipped so that the remaining ingredients are
                // still filled.
                if (!cell || !cell.gameObject) continue;

                IItemKey ingredientKey = CreateDisplayKey(ingredient);
                cell.SetItem(ingredientKey, ingredient.Count, enableLocalInteraction);
                // A presentation has no stock data, so every ingredient is shown as available.
                cell.SetAvailability(true);
                cell.SetCraftPerSec(RecipeParam.GetCountPerSecText(
                    ingredientKey,
                    ingredient.Count,
                    resultKey,
                    recipe.RequireTime));
                cell.SetText(NumberFormatter.Format(ingredient.Count));
                if (enableLocalInteraction)
                {
                    cell.EnableInfoHoverWithoutBlockingParentClick(
                        clickForwardButton,
                        raycastPassthroughRoot);
                }
            }

            // Clearing _recipe makes the live-recipe methods do nothing for a presentation, while
            // the DeepCopy result is what TryHitTestPresentation later reads.
            _recipe = null;
            _displayPresentation = recipe.DeepCopy();
            _recipeView = recipeView;
            _needRecipeCount = needRecipeCount;
            return recipeView;
        }

        /// <summary>
        /// クラフト表示中のPactCell item iconを走査して参照を解決する。参照はデータへ残さない。
        /// </summary>
        public bool TryHitTestPresentation(
            PactDescriptionPointerQuery query,
            PactDescriptionDisplaySession session,
            out PactDescriptionPointerHit hit,
            out int graphicDepth)
        {
            // The depth starts at int.MinValue, so the first visible image always passes the depth
            // check.
            hit = default;
            graphicDepth = int.MinValue;
            if (_displayPresentation == null || session == null) return false;

            // The result is tested first, then each ingredient. Each hit raises graphicDepth, so a
            // later cell replaces the hit only if its image depth is equal or greater. For
            // example, with the result at depth 5, an ingredient at depth 7 wins, while one at
            // depth 3 is rejected.
            bool found = TryHitRecipeValue(_resultCellComponents, _displayPresentation.Result, query, session,
                ref hit, ref graphicDepth);
            var recipeView = _recipeView as CraftRecipeView;
            if (recipeView == null) return found;

            var ingredientCells = recipeView.GetIngredientCellComponentsList();
            // Bounded by both lists, so a mismatch between built cells and stored ingredients
            // cannot index past either list.
            for (int i = 0;
                i < ingredientCells.Count && i < _displayPresentation.Ingredients.Count;
                i++)
            {
                if (TryHitRecipeValue(
                    ingredientCells[i],
                    _displayPresentation.Ingredients[i],
                    query,
                    session,
                    ref hit,
                    ref graphicDepth)) found = true;
            }
            return found;
        }

        static bool TryHitRecipeValue(
            ItemViewCellComponents cell,
            RecipeDisplayValuePresentation value,
            PactDescriptionPointerQuery query,
            PactDescriptionDisplaySession session,
            ref PactDescriptionPointerHit hit,
            ref int graphicDepth)
        {
            // The image must exist, lie at least as deep as the best hit so far, and be visible
            // under the pointer. A reference candidate must also be built and then resolved by the
            // session. Only after all of that are the depth and the hit overwritten, so a failed
            // check leaves the previous best intact.
            Image image = cell ? cell.GetImage() : null;
            if (!image || image.depth < graphicDepth) return false;
            if (!PactDescriptionHitTestUtility.IsPointerVisible(image.rectTransform, query)) return false;

            if (!Pact.PactInfoReferenceResolver.TryCreateRecipeValueReference(
                    value,
                    sourceIndex: 0,
                    out var candidate)) return false;
            if (!session.TryGetReference(candidate, out var reference)) return false;

            graphicDepth = image.depth;
            hit = PactDescriptionPointerHit.ForReference(reference);
            return true;
        }

        public CraftRecipeView CreateView(Recipe recipe, bool needRecipeCount)
        {
            // Dropping the presentation makes TryHitTestPresentation return false while a live
            // recipe is shown.
            _displayPresentation = null;
            ClearIngredientLayoutChildren();
            // Clicks on the hover area are forwarded to the button of a CellComponents on this
            // same GameObject, if one exists.
            var clickForwardButton = GetComponent<CellComponents>()?.GetButton();

            if (_requireTimeTMP)
            {
                _requireTimeTMP.text = recipe.RequireTime.ToString("00.00s");
            }
            ValueCount result = recipe.Result;
            Sprite resultSprite = result?.Key.GetSprite();

            if (_resultCellComponents)
            {
                // The sprite is replaced only when one exists, so a result without a sprite keeps
                // whatever image the cell already had.
                if (resultSprite)
                {
                    _resultCellComponents.SetImageSprite(resultSprite);
                }

                // The cell is filled with a count of 1; the real result count is shown only
                // through SetCount when needRecipeCount is set.
                _resultCellComponents.SetItem(result?.Key, 1);
                if (needRecipeCount && result != null)
                {
                    _resultCellComponents.SetCount(result.Count);
                }
                _resultCellComponents.SetCraftPerSec(RecipeParam.GetCountPerSecText(result, recipe));
                _resultCellComponents.EnableInfoHoverWithoutBlockingParentClick(clickForwardButton);
            }

            List<ValueCount> ingredients = recipe.Ingredients;
            int ingredientNumber = ingredients.Count;

            if (_ingredientCellComponents == null)
            {
                throw new System.NullReferenceException("null IngredientCellComponents");
            }

            var recipeView = new CraftRecipeView(GenerationOwner, _layoutGroup, ingredientNumber, _ingredientCellComponents);
            var ingredientCells = recipeView.GetIngredientCellComponentsList();

            for (int i = 0; i < ingredientNumber; i++)
            {
                var ingredient = ingredients[i];
                var cell = ingredientCells[i];
                if (!cell || !cell.gameObject) continue;

                cell.SetItem(ingredient.Key, ingredient.Count);
                // Without needRecipeCount, availability is left for SetIngredientAvailability to
                // decide from stock.
                if (needRecipeCount)
                {
                    cell.SetAvailability(true);
                }
                cell.SetCraftPerSec(RecipeParam.GetCountPerSecText(ingredient, recipe));
                cell.EnableInfoHoverWithoutBlockingParentClick(clickForwardButton);
                cell.SetText(NumberFormatter.Format(ingredient.Count));
            }

            // Storing the recipe enables RefreshCrafterRateDisplay, SetIngredientAvailability,
            // SyncInventoryCounts and SetIngredientInsufficient.
            _recipe = recipe;
            _recipeView = recipeView;
            _needRecipeCount = needRecipeCount;
            return recipeView;
        }

        /// <summary>
        /// 稼働クレーン数が変わったとき、所要時間と1秒あたり表示だけを更新する。
        /// </summary>
        public void RefreshCrafterRateDisplay(float workSpeed)
        {
            // Only a live recipe has rates to refresh; for a presentation, or after a clear, this
            // does nothing.
            if (_recipe == null) return;

            if (_requireTimeTMP)
            {
                // Zero, negative, NaN or infinite speeds show "-" instead of a time; a speed of 2
                // shows the effective time from GetEffectiveCraftTime in the same "00.00s" format.
                bool hasWorkingCrafter = workSpeed > 0f && !float.IsNaN(workSpeed) && !float.IsInfinity(workSpeed);
                _requireTimeTMP.text = hasWorkingCrafter
                    ? RecipeParam.GetEffectiveCraftTime(_recipe, workSpeed).ToString("00.00s")
                    : "-";
            }

            var result = _recipe.Result;
            if (_resultCellComponents)
            {
                if (_needRecipeCount && result != null)
                {
                    _resultCellComponents.SetCount(result.Count);
                }
                _resultCellComponents.SetCraftPerSec(RecipeParam.GetCrafterCountPerSecText(result, _recipe, workSpeed));
            }

            var recipeView = _recipeView as CraftRecipeView;
            if (recipeView == null) return;
            var ingredientCells = recipeView.GetIngredientCellComponentsList();

            for (int i = 0; i < ingredientCells.Count && i < _recipe.Ingredients.Count; i++)
            {
                var ingredient = _recipe.Ingredients[i];
                var cell = ingredientCells[i];
                if (!cell || ingredient == null) continue;

                // In needRecipeCount mode every cell is marked available and shows its required
                // count. Otherwise only the demand count is set, and the count text is rewritten
                // just for ingredients that are not ItemCount or whose item type is
                // SummonCatalyst.
                if (_needRecipeCount)
                {
                    cell.SetDemandCount(ingredient.Count);
                    cell.SetAvailability(true);
                    cell.SetText(NumberFormatter.Format(ingredient.Count));
                }
                else
                {
                    cell.SetDemandCount(ingredient.Count);
                    // 召喚競技メダル(TypeがSummonCatalyst)は不足数を文字で表現しない
                    if (!(ingredient is Items.ValueCountSettings.ItemCount ic)
                        || Items.ItemParamGetter.GetType(ic.ItemID) == Items.Item.Type.SummonCatalyst)
                    {
                        cell.SetText(NumberFormatter.Format(ingredient.Count));
                    }
                }

                cell.SetCraftPerSec(RecipeParam.GetCrafterCountPerSecText(ingredient, _recipe, workSpeed));
            }
        }

        /// <summary>
        /// 現在庫の合計でクラフト可能な素材欄の丸表示を更新する。赤系Imageと赤字文言は使わない。
        /// </summary>
        public void SetIngredientAvailability(IReadOnlyList<IItemKey> insufficientIngredients)
        {
            // Requires a live recipe shown through a CraftRecipeView.
            if (_recipe == null || !(_recipeView is CraftRecipeView recipeView)) return;
            var ingredientCells = recipeView.GetIngredientCellComponentsList();

            for (int i = 0; i < ingredientCells.Count && i < _recipe.Ingredients.Count; i++)
            {
                var ingredient = _recipe.Ingredients[i];
                // In needRecipeCount mode every cell counts as available. Otherwise a cell is
                // unavailable only when its key's ID appears in the list; e.g. with the list {B},
                // ingredients A, B, C give available, unavailable, available.
                bool isCraftable = _needRecipeCount || !ContainsIngredient(insufficientIngredients, ingredient.Key);
                ingredientCells[i]?.SetAvailability(isCraftable);
            }
        }

        /// <summary>クラフト表示中の完成品と素材の現在庫数を再計算して表示する。</summary>
        public void SyncInventoryCounts(
            CraftResultInventory resultInventory,
            IReadOnlyList<DemandItemInventory> demandInventories)
        {
            // The result's stock is updated even when no recipe is shown, and a null inventory
            // shows 0.
            _resultCellComponents?.SetCurrentCount(resultInventory?.CurrentContainCount ?? 0);
            if (_recipe == null || !(_recipeView is CraftRecipeView recipeView)) return;

            var ingredientCells = recipeView.GetIngredientCellComponentsList();
            for (int i = 0; i < ingredientCells.Count && i < _recipe.Ingredients.Count; i++)
            {
                // Only plain item ingredients that are not SummonCatalyst get a stock count; all
                // other cells keep their current value.
                if (!(_recipe.Ingredients[i] is Items.ValueCountSettings.ItemCount itemIngredient)) continue;
                if (Items.ItemParamGetter.GetType(itemIngredient.ItemID) == Items.Item.Type.SummonCatalyst) continue;

                int currentCount = 0;
                if (demandInventories != null)
                {
                    // The first inventory whose demand item ID matches is used; when none matches,
                    // or the list is null, the stock shown is 0.
                    foreach (var inventory in demandInventories)
                    {
                        if (inventory?.DemandItem.ItemID != itemIngredient.ItemID) continue;
                        currentCount = inventory.CurrentContainCount;
                        break;
                    }
                }
                ingredientCells[i]?.SetCurrentCount(currentCount);
            }
        }

        /// <summary>不足素材だけに赤系Imageと赤字個数を表示し、残りの表示を戻す。</summary>
        public void SetIngredientInsufficient(IReadOnlyList<IItemKey> insufficientIngredients)
        {
            if (_recipe == null || !(_recipeView is CraftRecipeView recipeView)) return;
            var ingredientCells = recipeView.GetIngredientCellComponentsList();

            for (int i = 0; i < ingredientCells.Count && i < _recipe.Ingredients.Count; i++)
            {
                var ingredient = _recipe.Ingredients[i];
                // Mirrors SetIngredientAvailability: in needRecipeCount mode no cell is ever
                // marked insufficient.
                bool isInsufficient = !_needRecipeCount && ContainsIngredient(insufficientIngredients, ingredient.Key);
                ingredientCells[i]?.SetInsufficient(isInsufficient);
            }
        }

        /// <summary>
        /// Keys are compared by GetID, so distinct key objects with the same ID match; a null list
        /// or a null target never matches.
        /// </summary>
        static bool ContainsIngredient(IReadOnlyList<IItemKey> ingredients, IItemKey target)
        {
            if (ingredients == null || target == null) return false;
            for (int i = 0; i < ingredients.Count; i++)
            {
                if (ingredients[i]?.GetID() == target.GetID()) return true;
            }
            return false;
        }

        static IItemKey CreateDisplayKey(RecipeDisplayValuePresentation value)
        {
            if (value == null) return null;

            // Item values become item-ID keys and Tag values become tag keys; any other type
            // throws.
            return value.Type switch
            {
                RecipeValueType.Item => Items.ItemParamGetter.GetItemIDKey(value.Key),
                RecipeValueType.Tag => new Items.ValueCountSettings.TagID(value.Key),
                _ => throw new System.ArgumentOutOfRangeException(
                    nameof(value.Type),
                    value.Type,
                    "Unknown recipe value type.")
            };
        }

        /// <summary>
        /// Builds up to two lines, joined by a newline. The first is a no-transport message
        /// whenever the result is not an ItemCount of type Resource. The second is an insufficient
        /// message whose placeholder is replaced by the shortage names joined with " / ", e.g. "A /
        /// B". When neither applies, the text becomes empty.
        /// </summary>
        public void SetCraftStatus(Recipe recipe, IReadOnlyList<IItemKey> insufficientIngredients)
        {
            if (!_craftStatusTMP) return;

            if (ShouldHideCraftStatus(recipe))
            {
                _craftStatusTMP.text = string.Empty;
                return;
            }

            var lines = new List<string>();
            if (!(recipe.Result is Items.ValueCountSettings.ItemCount resultItem)
                || Items.ItemParamGetter.GetType(resultItem.ItemID) != Items.Item.Type.Resource)
            {
                lines.Add(LocalizedTextGetter.GetMessageData("CraftStatusNoTransport"));
            }

            if (insufficientIngredients != null && insufficientIngredients.Count > 0)
            {
                var names = string.Join(" / ", insufficientIngredients.Select(key => key.GetName()));
                lines.Add(LocalizedTextGetter.GetMessageData("CraftStatusInsufficient")
                    .Replace("<insufficient_ingredients>", names));
            }

            _craftStatusTMP.text = string.Join("\n", lines);
        }

        /// <summary>
        /// The template cell sits in the same layout, so it is cleared and hidden rather than
        /// destroyed and can be cloned again. Any other child holding ItemViewCellComponents is
        /// destroyed, and children without it are left in place.
        /// </summary>
        void ClearIngredientLayoutChildren()
        {
            if (!_layoutGroup) return;

            var layoutTransform = _layoutGroup.transform;
            var ingredientCellTransform = _ingredientCellComponents ? _ingredientCellComponents.transform : null;

            for (int i = layoutTransform.childCount - 1; i >= 0; i--)
            {
                var child = layoutTransform.GetChild(i);
                if (ingredientCellTransform && child == ingredientCellTransform)
                {
                    _ingredientCellComponents.ClearItem();
                    _ingredientCellComponents.gameObject.SetActive(false);
                    continue;
                }

                if (child.TryGetComponent<ItemViewCellComponents>(out _))
                {
                    Destroy(child.gameObject);
                }
            }

        }

        static bool ShouldHideCraftStatus(Recipe recipe)
        {
            // The status is hidden when there is no recipe, no result key, or the result's ID is
            // "None".
            return recipe == null || recipe.Result?.Key == null || recipe.Result.Key.GetID() == "None";
        }
    }
}
