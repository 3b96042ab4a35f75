/*
 * Shows a crafter's recipe list and the recipe it is currently making, and sends the player's
 * recipe choice back to that crafter. Refer attaches a crafter: it loads that crafter kind's
 * recipes, resizes the cell index, starts the crafter's display and registers this window.
 * DetachReferring undoes all of that, and both Close and UnSelect run it. Open fills the cells,
 * swaps a 'None' recipe for an empty-recipe cell, and binds each cell to choose its recipe. A
 * per-frame batched subscription keeps the rate displays in step with the crafter's work speed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Fams.ParamModification;
using GameState;
using Input.PlayerAction;
using Items;
using Items.Craft;
using Items.Delivery;
using Map.MapObjects.PureClass;
using ObservableCollections;
using R3;
using TMPro;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Managers.Craft;
using UI.Interaction;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UI.SelectableWindow.ISelectableWindows
{
    public class CraftWindow : WindowWithCells
    {
        // 制作者の制作リストのレシピ達
        private ObservableList<Recipe> _recipies;

        // 現在制作に入ってるレシピ
        private Recipe _onGoingRecipe;

        // 制作者のインスタンス
        private ICraftAble _referring;

        // 制作インベントリ
        private ResourceTagsRecorder _resourceTagsRecorder;

        // 制作に入ってるレシピのView
        private CraftRecipeView _onGoingCraftRecipeView;

        // 現在制作に入ってるレシピのUIマネージャー
        private readonly RecipeUIManager _onGoingRecipeUIManager;

        // 制作リストの空レシピのセルのコンポーネント
        private readonly CellComponents _cellRecipeEmpty;

        // 作成者のための説明を担当するUIマネージャー
        private readonly CrafterDescUIManager _crafterDescUIManager;

        // 現在表示しているレシピセル群のUIマネージャー（空セル以外）
        private readonly List<RecipeUIManager> _recipeListUIManagers = new List<RecipeUIManager>();

        // アタッチしているレシピ一覧と材料状態表示の購読（デタッチ時に破棄）
        private CompositeDisposable _rateDisplaySubscriptions;

        private readonly OwnTagView _ownTagView;

        public CraftWindow(WindowSwitcher switcher, LayoutGroup recipeListGroup, int recipeCount,
            CellComponents cellRecipeEmpty, CellComponents recipeListCell, RecipeUIManager onGoingRecipeUIManager,
            ObservableList<Recipe> recipies, Transform uiParent, CrafterDescUIManager crafterDescUIManager,
            OwnTagView ownTagView)
            : base(switcher, recipeListGroup, recipeCount, recipeListCell, uiParent)
        {
            _recipies = recipies;
            _cellRecipeEmpty = cellRecipeEmpty;
            _onGoingRecipeUIManager = onGoingRecipeUIManager;
            _crafterDescUIManager = crafterDescUIManager;
            // The ongoing-recipe area starts cleared, before any crafter is attached.
            SetEmptyOnGoingRecipe();

            CancelActionPerformed += OnCancelPerformed;
            ConfirmActionStarted += OnConfirm;

            // When the GameStateManager is destroyed, the handlers are removed and any attached
            // crafter is detached; AddTo ties this subscription to that manager's lifetime.
            GameStateManager.Instance.OnDestroyed.Subscribe(_ =>
            {
                CancelActionPerformed -= OnCancelPerformed;
                ConfirmActionStarted -= OnConfirm;
                DetachReferring();
            }).AddTo(GameStateManager.Instance);

            _ownTagView = ownTagView;
        }

        // 配置をセットする
        public override void Open(int cellCount)
        {
            base.Open(cellCount);

            // Refer must have set _referring before Open, since GetKind is called on it without a
            // null check.
            _crafterDescUIManager.SetCrafter(_referring.GetKind());

            // RefreshRecipes can replace entries in the cell list, so it runs before the actions
            // below are assigned.
            RefreshRecipes(_recipies, OnCloseToken);
            SetOnGoingRecipe(_referring.OnGoingRecipe, OnCloseToken);
            BindRateDisplayUpdates();

            _onGoingRecipeUIManager.SetFillAmount(0);

            // Choosing the empty cell clears the recipe as a player action, so it goes through the
            // pause request and CommandRecipe.
            _cellRecipeEmpty.AssignAction(() => { SetOnGoingRecipe(null, OnCloseToken, true); });

            var cellComponentsList = GetCellComponentsList();
            for (var i = 0; i < cellCount; i++)
            {
                var comp = cellComponentsList[i];

                var i1 = i;
                // The index is copied per iteration, and _recipies is read at click time, so a
                // cell picks whatever recipe sits at its position when pressed.
                comp.AssignAction(() => { SetOnGoingRecipe(_recipies[i1], OnCloseToken, true); });
            }
        }

        public override void UnSelect()
        {
            // Losing selection closes the window, which also detaches the crafter.
            base.UnSelect();
            Close();
        }

        // --- キャンセル時処理 ---
        private void OnCancelPerformed()
        {
            Close();
        }

        private UniTask OnConfirm(UIOperationRequest request, CancellationToken token)
        {
            // The current cell index is used directly as an index into _recipies; Refer sizes the
            // CellIndex from the recipe count to keep the two in step.
            var currentCell = GetCellIndex().GetCurrent();
            var selectedRecipe = _recipies[currentCell];
            SetOnGoingRecipe(selectedRecipe, token, true);

            return UniTask.CompletedTask;
        }

        // --- 現在作っているレシピを空にする ---
        private void SetEmptyOnGoingRecipe()
        {
            // With no UI manager nothing is cleared, and that includes _onGoingRecipe.
            if (!_onGoingRecipeUIManager) return;

            _onGoingRecipe = null;
            _onGoingRecipeUIManager.ClearView(_onGoingCraftRecipeView, ItemParamGetter.GetSprite("None"));
            _onGoingCraftRecipeView = null;
        }

        public void ResetView()
        {
            if (!_onGoingRecipeUIManager) return;

            _onGoingRecipeUIManager.ResetView(_onGoingCraftRecipeView);
        }

        // --- 現在作っているレシピをセットする ---
        private void SetOnGoingRecipe(Recipe recipe, CancellationToken a, bool isUserOperation = false)
        {
            // A player action goes ahead only if the map-interaction pause request succeeds; if it
            // is refused, neither the view nor the crafter changes.
            if (isUserOperation &&
                !PlayerMapInteractionInputRouter.Instance.RequestMapInteractionExitPause(true))
            {
                return;
            }

            PresentOnGoingRecipe(recipe);

            // Player actions use CommandRecipe and programmatic ones use ChangeRecipe; in both
            // cases the view is updated first.
            if (isUserOperation)
            {
                _referring?.CommandRecipe(recipe);
            }
            else
            {
                _referring?.ChangeRecipe(recipe);
            }

            BindRateDisplayUpdates();
        }

        public void SyncOnGoingRecipe(Recipe recipe)
        {
            // Normalizing before the reference check makes inputs that normalize to the same
            // object a no-op. Unlike SetOnGoingRecipe, this never calls CommandRecipe or
            // ChangeRecipe.
            recipe = RecipeRuntimePolicy.NormalizeForRuntime(recipe);
            if (ReferenceEquals(_onGoingRecipe, recipe)) return;

            PresentOnGoingRecipe(recipe);
            BindRateDisplayUpdates();
        }

        private void PresentOnGoingRecipe(Recipe recipe)
        {
            // A recipe that normalizes to null clears the area, the same as passing null.
            recipe = RecipeRuntimePolicy.NormalizeForRuntime(recipe);

            if (recipe == null)
            {
                SetEmptyOnGoingRecipe();
                return;
            }

            // The old view is reset before the new recipe is stored and its view created.
            ResetView();
            _onGoingRecipe = recipe;

            if (!_onGoingRecipeUIManager) return;

            _onGoingCraftRecipeView = _onGoingRecipeUIManager.CreateView(recipe, false);
            _onGoingRecipeUIManager.RefreshCrafterRateDisplay(_referring?.GetWorkSpeedPerSec() ?? 0f);
        }

        // --- レシピの列を更新（切り替え時に使う） ---
        public void Refer(ICraftAble referring)
        {
            // Null detaches the current crafter; the crafter already attached is ignored, so its
            // display is not restarted.
            if (referring == null)
            {
                DetachReferring();
                return;
            }

            if (ReferenceEquals(_referring, referring)) return;

            DetachReferring();
            _referring = referring;
            var kind = referring.GetKind();

            _recipies = RecipeManagers.instance.GetManager(kind).GetRecipes();
            var newCellCount = _recipies.Count;

            SetIndex(new CellIndex(newCellCount));

            // StartDisplay is not awaited; Forget discards its task.
            referring.StartDisplay(_onGoingRecipeUIManager).Forget();
            // Passed without isUserOperation, so no pause is requested and the crafter receives
            // ChangeRecipe with its own recipe.
            SetOnGoingRecipe(_referring.OnGoingRecipe, OnCloseToken);

            _resourceTagsRecorder = _referring.getResourceTagsRecorder;

            UpdateCount();

            _referring.SetWindow(this);
        }

        // --- レシピの列の更新 ---
        private void RefreshRecipes(
            ObservableCollections.ObservableList<Recipe> recipes, CancellationToken a)
        {
            _recipies = recipes;
            var count = recipes.Count;

            var cells = GetCellComponentsList();

            // Cleared first, so only managers of cells built on this pass receive rate refreshes.
            _recipeListUIManagers.Clear();

            // Cells are indexed by recipe position, so the cell list must hold at least
            // recipes.Count cells.
            for (var i = 0; i < count; i++)
            {
                var cell = cells[i];
                var recipe = recipes[i];

                // For a recipe whose result ID is 'None', an empty-recipe cell is created under
                // the same parent. The old cell is destroyed, the list slot is replaced, and the
                // new cell moves to the first sibling position.
                if (recipe.Result.Key.GetID() == "None")
                {
                    var index = i;
                    var newCell = CellCreator.CreateSelectableCell(
                        InputView,
                        _cellRecipeEmpty,
                        cell.transform.parent,
                        index,
                        () => IsInputSelected,
                        _ => HandleCellInput(index),
                        created => BindCellConfirmation(created, index));
                    Object.Destroy(cell.gameObject);

                    cells[i] = newCell;

                    newCell.transform.SetSiblingIndex(0);
                    newCell.gameObject.SetActive(true);
                }
                else
                {
                    cell.TryGetComponent(out UI.SelectableWindow.Managers.Craft.RecipeUIManager manager);
                    manager.CreateView(recipe, true);
                    manager.RefreshCrafterRateDisplay(_referring?.GetWorkSpeedPerSec() ?? 0f);
                    _recipeListUIManagers.Add(manager);
                }
            }
        }

        private void BindRateDisplayUpdates()
        {
            // Earlier bindings are disposed first, so calling this again replaces subscriptions
            // instead of adding to them.
            _rateDisplaySubscriptions?.Dispose();
            _rateDisplaySubscriptions = null;

            if (_referring == null) return;

            var subscriptions = new CompositeDisposable();
            _rateDisplaySubscriptions = subscriptions;

            // Captured so the filters compare against the crafter attached at bind time.
            var referring = _referring;
            var rateDisplayDirty = new Subject<Unit>().AddTo(subscriptions);

            // ChunkFrame(1) merges all notifications within one frame, so several changes in a
            // frame cause a single refresh.
            rateDisplayDirty
                .ChunkFrame(1)
                .Subscribe(_ => RefreshCrafterRateDisplays())
                .AddTo(subscriptions);

            // Global changes count only for the work-speed parameter of this crafter's fam type.
            FamRuntimeParam.OnAnyChanged
                .Where(param =>
                    param.ParamName == FamParamName.WorkSpeed &&
                    param.ManagingFamType == referring.GetFamType())
                .Subscribe(_ => rateDisplayDirty.OnNext(Unit.Default))
                .AddTo(subscriptions);

            if (referring is FamObject referringFamObject)
            {
                FamObject.OnAnyLocalParamChanged
                    .Where(change =>
                        change.ParamName == FamParamName.WorkSpeed &&
                        ReferenceEquals(change.FamObject, referringFamObject))
                    .Subscribe(_ => rateDisplayDirty.OnNext(Unit.Default))
                    .AddTo(subscriptions);
            }

            // The set makes each recipe subscribed once, even if it repeats in the list or is also
            // the ongoing recipe.
            var observedRecipes = new HashSet<Recipe>();
            if (_recipies != null)
            {
                foreach (var recipe in _recipies)
                {
                    if (recipe != null && observedRecipes.Add(recipe))
                    {
                        recipe.OnChanged
                            .Subscribe(_ => rateDisplayDirty.OnNext(Unit.Default))
                            .AddTo(subscriptions);
                    }
                }
            }

            if (_onGoingRecipe != null && observedRecipes.Add(_onGoingRecipe))
            {
                _onGoingRecipe.OnChanged
                    .Subscribe(_ => rateDisplayDirty.OnNext(Unit.Default))
                    .AddTo(subscriptions);
            }
        }

        private void RefreshCrafterRateDisplays()
        {
            if (_referring == null) return;

            // Work speed is read once and the same value goes to the ongoing view and every list
            // view.
            var workSpeedPerSec = _referring.GetWorkSpeedPerSec();
            _onGoingRecipeUIManager?.RefreshCrafterRateDisplay(workSpeedPerSec);

            foreach (var manager in _recipeListUIManagers)
            {
                manager?.RefreshCrafterRateDisplay(workSpeedPerSec);
            }
        }

        // カウントを更新する
        public void UpdateCount()
        {
            _ownTagView?.UpdateCount(_resourceTagsRecorder);
        }

        private void DetachReferring()
        {
            // Subscriptions are disposed even with no crafter attached.
            _rateDisplaySubscriptions?.Dispose();
            _rateDisplaySubscriptions = null;

            if (_referring == null) return;

            // The crafter's display is stopped and this window unregistered before the references
            // are cleared.
            _referring.StopDisplay();
            _referring.SetWindow(null);
            _referring = null;
            _resourceTagsRecorder = null;
        }

        public override void Close()
        {
            DetachReferring();
            base.Close();
        }
    }
}
