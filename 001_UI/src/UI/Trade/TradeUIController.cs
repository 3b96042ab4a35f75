/*
 * Displays one trade's demands and reward and drives the hold-to-sign prompt. ShowTrade records
 * the trade, increments a version counter and rebuilds the demand cells from the master
 * repository's definitions, paired with the trade's runtime demands. It then starts an
 * asynchronous reward fill that applies its result only if the same trade is still open under the
 * same version. Demand cells are pooled and hidden rather than destroyed, so only active cells
 * count as current demands for the empty text and the all-satisfied check. Each change to the
 * demand set re-runs UpdateSignatureInstruction, which recomputes _canAcceptHold and sets the
 * signature text and color.
 */
using Cysharp.Threading.Tasks;
using Input;
using Items;
using Items.Craft;
using Items.IDemands;
using Items.ValueCountSettings;
using Map.MapObjects.PureClass.UniqueObjects;
using R3;
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;
using Utility.ZALRALIAApp;
using Utility.Localization;
using Utility.SaveData;

namespace UI.Trade
{
    /// <summary>
    /// Gameplay 取引画面の表示だけを担当。
    /// 報酬データ処理は後で外部 Manager / Service から渡す。
    /// </summary>
    public class TradeUIController : MonoBehaviour
    {
        /// <summary>
        /// Emits only when the back button is clicked; the controller does not hide itself on that
        /// click, so a subscriber must call Close.
        /// </summary>
        public Observable<Unit> OnCloseRequested => _closeRequested;
        public HoldIndicatorUI SignatureUI => _signatureUI;
        public bool CanAcceptHold => _canAcceptHold;
        /// <summary>
        /// Set true only by ShowTrade and false only by Close; Clear leaves it unchanged.
        /// </summary>
        public bool IsVisible => _isVisible;

        const string HoldToExecuteTradeKey = "HoldToExecuteTrade";
        const string TradeNotFullfilledKey = "TradeNotFullfilled";
        const string HitGridNotOwnKey = "HitGridNotOwn";
        /// <summary>
        /// Seconds of unscaled wait after the confirm stamp in PlayExecutedAnimationAsync.
        /// </summary>
        const float ConfirmAnimDuration = 0.5f;

        /// <summary>
        /// Supplies the GenerationOwner passed to UIInputFactory.Create whenever a new demand cell
        /// has to be instantiated.
        /// </summary>
        [SerializeField] UIInputView _generationView;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Button _backToFactoryButton;

        [SerializeField] private LayoutGroup _demandLayout;
        [SerializeField] private Toggle _demandSatisfiedToggle;
        /// <summary>
        /// Hidden in Awake and used only as a clone source; without it CreateDemandView returns
        /// null and no demand cell can be added.
        /// </summary>
        [SerializeField] private CellDemandView _demandTemplate;
        [SerializeField] private TradeRewardView _rewardView;
        [SerializeField] private HoldIndicatorUI _signatureUI;
        [SerializeField] private TMP_Text _emptyDemandText;

        /// <summary>
        /// Pool of created demand cells; entries are never removed, and inactive ones are reused
        /// before any new clone is made.
        /// </summary>
        private readonly List<CellDemandView> _demandViews = new();
        private readonly Subject<Unit> _closeRequested = new();

        /// <summary>
        /// Fallback recipe table built lazily by TryGetRecipe when no runtime recipe is found.
        /// </summary>
        private IReadOnlyDictionary<string, Recipe> _recipes;
        private TradeObject _currentTradeObject;
        private TradeRewardExecutionService _rewardExecutionService;

        private bool _isVisible;
        /// <summary>
        /// Incremented by each ShowTrade and by Close of a visible window; BuildRewardViewAsync
        /// compares its captured value against this to drop stale results.
        /// </summary>
        private int _openVersion;
        /// <summary>
        /// Written only by UpdateSignatureInstruction and ShowExecutionFailure;
        /// SetSignatureProgress reads it to decide whether hold progress is shown.
        /// </summary>
        private bool _canAcceptHold;

        /// <summary>
        /// Pact 報酬 Cell を初期化する。
        /// </summary>
        public void InitializePactCell() => _rewardView?.Initialize();

        /// <summary>
        /// Hides the template so it never appears as a cell, hooks the back button, then resets to
        /// an empty, hidden state.
        /// </summary>
        private void Awake()
        {
            if (_demandTemplate)
            {
                _demandTemplate.gameObject.SetActive(false);
            }

            _backToFactoryButton?.onClick.AddListener(RequestClose);
            Clear();
            SetVisible(false);
        }

        /// <summary>
        /// Unhooks the back button and disposes the close subject together with the component.
        /// </summary>
        private void OnDestroy()
        {
            _backToFactoryButton?.onClick.RemoveListener(RequestClose);
            _closeRequested.Dispose();
        }

        /// <summary>
        /// 報酬確定実行に使う TradeRewardExecutionService を注入する。
        /// null の場合、報酬の事前確認を行わない。
        /// </summary>
        public void Initialize(TradeRewardExecutionService rewardExecutionService)
        {
            // May be null; then UpdateSignatureInstruction skips the reward preview and pact
            // trades get no reward cell.
            _rewardExecutionService = rewardExecutionService;
        }


        #region Trade

        /// <summary>
        /// 対象 Trade が持つ要求・報酬情報を表示する。
        /// 報酬の実処理は外部 Manager 側のイベントで実行する。
        /// </summary>
        public void ShowTrade(TradeObject tradeObject)
        {
            // Null or completed trades are ignored, leaving whatever is currently displayed
            // untouched.
            if (tradeObject == null || tradeObject.IsCompleted)
                return;

            _currentTradeObject = tradeObject;
            // The captured version ties the reward build to this open. A later ShowTrade or Close
            // changes _openVersion, so the pending build discards its snapshot.
            int version = ++_openVersion;
            // Hides the previous trade's cells so BuildDemandViews reuses them instead of creating
            // new clones.
            ClearViews();
            ResetSignature();

            // Cells are built before the signature is evaluated because UpdateSignatureInstruction
            // reads the active cells.
            BuildDemandViews(tradeObject);
            _isVisible = true;
            SetVisible(true);

            // Discovery calls run inside the batch scope. Non-pact reward branches contain no
            // await, so they complete synchronously inside it; a pact snapshot may arrive after
            // the scope has ended.
            using (EncyclopediaDiscoveryService.BeginBatch())
            {
                EncyclopediaDiscoveryService.Trade(tradeObject);
                // Fire-and-forget. The token comes from this component's destruction, and
                // stale-open checks happen inside the method.
                BuildRewardViewAsync(tradeObject, version, this.GetCancellationTokenOnDestroy()).Forget();

                UpdateEmptyDemandText();
                UpdateSignatureInstruction();
            }
        }

        /// <summary>
        /// 取引画面を非表示にして、表示中の内容をクリアする。
        /// </summary>
        public void Close()
        {
            // When already hidden, the window is still forced hidden and the signature reset, but
            // the current trade and its cells are left as they are.
            if (!_isVisible)
            {
                SetVisible(false);
                ResetSignature();
                return;
            }

            _isVisible = false;
            // Bumping the version invalidates any reward build still in flight for the trade just
            // closed.
            _openVersion++;
            _currentTradeObject = null;
            ClearViews();
            SetVisible(false);
            ResetSignature();
        }

        /// <summary>
        /// 表示中の Demand / 報酬 / トグルをすべて片付ける。
        /// </summary>
        public void Clear()
        {
            // Nulling the trade also makes a pending pact build fail its identity check, even
            // though _openVersion is not changed here.
            _currentTradeObject = null;

            ClearViews();
            // With every cell hidden, the empty text shows and AreAllDemandsSatisfied returns
            // false, so the prompt reads as not fulfilled; the land check is skipped because the
            // trade is null.
            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
            ResetSignature();
        }

        /// <summary>
        /// 表示中の取引状態を再読込して Demand / 署名ボタンを更新する。
        /// </summary>
        public void RefreshTradeView(TradeObject tradeObject)
        {
            // Only the trade currently shown in a visible window is refreshed; calls for any other
            // trade do nothing.
            if (!_isVisible || tradeObject == null || tradeObject != _currentTradeObject)
                return;

            // Only demand cells are hidden here; rewards stay in place, unlike in ClearViews, and
            // the toggle is reset later by UpdateSignatureInstruction.
            foreach (var view in _demandViews)
            {
                if (view)
                {
                    view.gameObject.SetActive(false);
                }
            }

            // Rebuilding from definitions reuses the hidden cells, so the pool does not grow on a
            // refresh with the same demand count.
            BuildDemandViews(tradeObject);

            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
        }

        #endregion

        #region Demand

        /// <summary>
        /// IDemand から Common Demand Cell を追加する。
        /// </summary>
        public CellDemandView AddCommonDemand(IDemand demand, string description = null)
        {
            // Null means no template is assigned; the caller must handle a missing cell.
            var view = CreateDemandView();
            if (!view)
            {
                return null;
            }

            view.SetCommon(demand, description);

            // Every add re-evaluates the prompt, so adding an unsatisfied demand immediately turns
            // hold acceptance off.
            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
            return view;
        }

        /// <summary>
        /// ValueCount から Common Demand Cell を追加する。
        /// 現在数・説明・達成状態は外部で計算してから渡す。
        /// </summary>
        public CellDemandView AddCommonDemand(
            ValueCount valueCount,
            int currentCount,
            string description,
            bool isSatisfied)
        {
            // Null when no template is assigned.
            var view = CreateDemandView();
            if (!view)
            {
                return null;
            }

            // The cell shows the values exactly as given; nothing is recalculated here.
            view.SetCommon(valueCount, currentCount, description, isSatisfied);

            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
            return view;
        }

        /// <summary>
        /// Sprite から Common Demand Cell を追加する。
        /// IDemand / ValueCount に変換できない要求目標を扱う場合に使う。
        /// </summary>
        public CellDemandView AddCommonDemand(
            Sprite sprite,
            int currentCount,
            int goalCount,
            string description,
            bool isSatisfied)
        {
            // Null when no template is assigned.
            var view = CreateDemandView();
            if (!view)
            {
                return null;
            }

            view.SetCommon(sprite, currentCount, goalCount, description, isSatisfied);

            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
            return view;
        }

        /// <summary>
        /// 製造レシピ要求から Demand Cell を追加する。
        /// Trade の作成画面展開や製造進捗の取得は Controller では行わない。
        /// </summary>
        public CellDemandView AddRecipeDemand(
            Sprite crafterSprite,
            Recipe recipe,
            bool isSatisfied)
        {
            // Null when no template is assigned.
            var view = CreateDemandView();
            if (!view)
            {
                return null;
            }

            // Satisfaction is supplied by the caller rather than derived from the recipe.
            view.SetRecipe(crafterSprite, recipe, isSatisfied);

            UpdateEmptyDemandText();
            UpdateSignatureInstruction();
            return view;
        }

        #endregion

        #region Reward

        /// <summary>
        /// ValueCount 列の報酬を設定する。
        /// Controller は表示設定だけを担当する。
        /// </summary>
        public void SetValueCountRewards(IReadOnlyList<ValueCount> rewards)
        {
            // Ignored when no reward view is assigned.
            _rewardView?.SetValueCountRewards(rewards);
        }

        /// <summary>
        /// Pact 契約を報酬 Cell に設定する。
        /// </summary>
        public void SetPactReward(PactCellSnapshot snapshot)
        {
            _rewardView?.SetPactReward(snapshot);
        }

        /// <summary>
        /// レシピ報酬を設定する。
        /// </summary>
        public void SetRecipeReward(Recipe recipe, bool needRecipeCount = true)
        {
            // A crafter sprite is looked up only for a recipe with a non-blank ID that has a
            // database definition; otherwise null is passed along with the recipe.
            Sprite crafterSprite = recipe != null
                                   && !string.IsNullOrWhiteSpace(recipe.RecipeID)
                                   && RecipeDatabase.TryGetDefinition(recipe.RecipeID, out RecipeDefinition definition)
                                    ? GetCrafterSprite(definition.Crafter)
                                    : null;

            _rewardView?.SetRecipeReward(crafterSprite, recipe, needRecipeCount);
        }

        #endregion

        #region Signature

        /// <summary>
        /// 署名ボタンの表示テキストを上書きする。
        /// </summary>
        public void SetSignatureText(string text)
        {
            // Null becomes an empty string before it reaches the indicator.
            _signatureUI?.SetActionText(text ?? string.Empty);
        }

        /// <summary>
        /// 署名ボタン進捗を外部から設定する。
        /// 取引成立不可の場合は署名ボタン判定を進めない。
        /// </summary>
        public void SetSignatureProgress(float progress)
        {
            // Progress is shown only while a hold is allowed and is above zero. For example, 0.4
            // with hold allowed is reported as 0.4; the same value with hold refused shows the
            // instruction text instead.
            if (!_canAcceptHold || progress <= 0f)
            {
                _signatureUI?.ShowManualText();
                return;
            }

            _signatureUI?.Report(progress);
        }

        /// <summary>
        /// 署名ボタン進捗をリセットする。
        /// </summary>
        public void ResetSignature()
        {
            _signatureUI?.ResetUICondition();
        }

        /// <summary>
        /// 取引対象の条件変化後に署名不可メッセージを再評価する。
        /// </summary>
        public void RefreshSignatureInstruction()
        {
            UpdateSignatureInstruction();
        }

        /// <summary>
        /// 報酬確定処理の失敗理由を署名欄に表示する。
        /// Execution失敗時も現在の Trade を表示中のままにして、プレイヤーが理由を確認できる状態にする。
        /// </summary>
        public void ShowExecutionFailure(EconomyFailure failure)
        {
            // Does nothing while hidden or when there is no failure.
            if (!_isVisible || failure == EconomyFailure.None)
                return;

            // Blocks hold progress until UpdateSignatureInstruction recomputes acceptance, for
            // example through RefreshSignatureInstruction or a demand change.
            _canAcceptHold = false;
            if (_demandSatisfiedToggle)
            {
                _demandSatisfiedToggle.isOn = false;
            }

            // InventoryFull has its own message; every other failure falls back to the
            // not-fulfilled message.
            SetSignatureText(failure == EconomyFailure.InventoryFull
                ? LocalizedTextGetter.GetMessageData("InventoryFull")
                : LocalizedTextGetter.GetMessageData(TradeNotFullfilledKey));
            _signatureUI?.SetTextColor(ZALRALIAColors.DESC_COLOR);
            _signatureUI?.ShowManualText();
        }

        /// <summary>
        /// 確定成功時のハンコ演出を再生し、短い完了待ちを行う。
        /// </summary>
        public async UniTask PlayExecutedAnimationAsync(CancellationToken token)
        {
            // A token that is already cancelled throws before the stamp plays.
            token.ThrowIfCancellationRequested();
            _signatureUI?.PlayConfirmStamp();
            // Unscaled time keeps the wait running while the time scale is zero; cancellation
            // during the wait throws OperationCanceledException.
            await UniTask.Delay(TimeSpan.FromSeconds(ConfirmAnimDuration), DelayType.UnscaledDeltaTime, cancellationToken: token);
        }

        #endregion

        #region Private

        /// <summary>
        /// Demand / トグル / 報酬の表示をクリアする。
        /// </summary>
        private void ClearViews()
        {
            // Cells are deactivated rather than destroyed so CreateDemandView can reuse them.
            foreach (var view in _demandViews)
            {
                if (view)
                {
                    view.gameObject.SetActive(false);
                }
            }

            if (_demandSatisfiedToggle)
            {
                _demandSatisfiedToggle.isOn = false;
            }

            _rewardView?.Clear();
        }

        /// <summary>
        /// 現在の Trade に紐づく要求定義をすべて Demand View へ展開する。
        /// </summary>
        private void BuildDemandViews(TradeObject tradeObject)
        {
            // Definitions come from the master data by trade ID. A runtime demand is paired by
            // index only when demands are activated and the index exists. For example, with three
            // definitions and two activated demands, index 2 gets null and becomes a display-only
            // cell.
            IReadOnlyList<TradeDemandDefinition> definitions = TradeObjectMaster.GetRepository().GetDemands(tradeObject.ID);
            for (int index = 0; index < definitions.Count; index++)
            {
                TradeDemandDefinition definition = definitions[index];
                IDemand runtimeDemand = tradeObject.AreDemandsActivated && index < tradeObject.Demands.Count
                    ? tradeObject.Demands[index]
                    : null;
                AddDemandView(definition, runtimeDemand);
            }
        }

        private void AddDemandView(TradeDemandDefinition definition, IDemand demand)
        {
            // A recipe definition always yields a recipe cell, and it is marked satisfied only if
            // a runtime demand exists and reports satisfied.
            if (definition is TradeRecipeDemandDefinition recipeDefinition)
            {
                AddRecipeDemand(
                    GetCrafterSprite(recipeDefinition.CrafterKind),
                    TryGetRecipe(recipeDefinition.RecipeID),
                    demand?.IsSatisfied() ?? false);
                return;
            }

            // Definitions of any other kind produce no cell.
            if (definition is not TradeCountsDemandDefinition valueCountDefinition)
            {
                return;
            }

            // A live demand drives the cell on its own, including its progress and satisfaction.
            if (demand != null)
            {
                AddCommonDemand(demand);
                return;
            }

            // A display-only cell with current count 0, the goal taken from the definition, and
            // never marked satisfied.
            AddCommonDemand(
                ResolveDemandSprite(valueCountDefinition),
                0,
                valueCountDefinition.Count,
                FormatDisplayOnlyDemandDescription(valueCountDefinition),
                false);
        }

        private async UniTask BuildRewardViewAsync(TradeObject tradeObject, int version, CancellationToken ct)
        {
            // Exits before touching the repository if the view was destroyed.
            ct.ThrowIfCancellationRequested();
            TradeObjectMasterRepository repository = TradeObjectMaster.GetRepository();
            switch (tradeObject.Property.TradeType)
            {
                case TradeObjectType.TradePact:
                    // Pact rewards need the execution service; without it no pact reward is shown.
                    if (_rewardExecutionService != null)
                    {
                        PactCellSnapshot snapshot = await _rewardExecutionService.CreatePactRewardSnapshotAsync(tradeObject, ct);
                        ct.ThrowIfCancellationRequested();
                        // Checks that the component still exists and that version, visibility,
                        // trade identity and lease all still match. For example, open A (version
                        // 1), close (2), reopen A (3): the build started at version 1 discards its
                        // snapshot.
                        if (this && version == _openVersion && _isVisible
                            && tradeObject == _currentTradeObject && tradeObject.IsLeaseValid)
                        {
                            SetPactReward(snapshot);
                            // Discovery is reported only when a reward view exists to show the
                            // snapshot.
                            if (_rewardView)
                                EncyclopediaDiscoveryService.PactSnapshot(snapshot);
                        }
                    }
                    break;
                case TradeObjectType.TradeRecipe:
                    // The remaining trade types resolve synchronously with no await, so they need
                    // no version check.
                    if (repository.TryGetRecipeReward(tradeObject.ID, out TradeRecipeRewardDefinition recipeReward))
                    {
                        SetRecipeReward(TryGetRecipe(recipeReward.RecipeID));
                    }

                    break;
                case TradeObjectType.TradeFam:
                    if (repository.TryGetFamReward(tradeObject.ID, out TradeValueCountRewardDefinition famReward))
                    {
                        // Fam rewards are shown as a single ItemCount; tag rewards below as a
                        // single TagCount.
                        SetValueCountRewards(new[] { new ItemCount(famReward.RewardID, famReward.Count) });
                    }

                    break;
                case TradeObjectType.TradeTag:
                    if (repository.TryGetTagReward(tradeObject.ID, out TradeValueCountRewardDefinition tagReward))
                    {
                        SetValueCountRewards(new[] { new TagCount(tagReward.RewardID, tagReward.Count) });
                    }

                    break;
            }
        }

        /// <summary>
        /// Prefers the runtime recipe held by RecipeManagers for the definition's crafter. It falls
        /// back to the lazily built database table and returns null when the ID is blank or absent
        /// there.
        /// </summary>
        private Recipe TryGetRecipe(string recipeID)
        {
            if (string.IsNullOrWhiteSpace(recipeID))
            {
                return null;
            }

            RecipeManagers managers = RecipeManagers.instance;
            if (managers != null && RecipeDatabase.TryGetDefinition(recipeID, out RecipeDefinition definition)
                                 && managers.TryGetRuntimeRecipe(definition.Crafter, recipeID, out Recipe runtimeRecipe))
            {
                return runtimeRecipe;
            }

            // The fallback table is built once per controller and then reused.
            _recipes ??= RecipeDatabase.CreateRecipes();
            return _recipes.GetValueOrDefault(recipeID);
        }

        private static Sprite GetCrafterSprite(CrafterKind crafterKind)
        {
            // Undefined and Num have no face icon and map to null.
            return crafterKind is CrafterKind.Undefined or CrafterKind.Num
                   ? null
                   : Fams.FamTypes.GetFaceIcon(Fams.FamTypes.GetFamTypeFromCrafterKind(crafterKind));
        }

        private static Sprite ResolveDemandSprite(TradeCountsDemandDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            // Tries an item sprite first, then a tag sprite when the item lookup yields null.
            return Items.ItemParamGetter.GetSprite(definition.TargetID)
                   ?? Items.Tag.TagParamGetter.GetSprite(definition.TargetID);
        }

        private static string FormatDisplayOnlyDemandDescription(TradeCountsDemandDefinition definition)
        {
            if (definition == null)
            {
                return string.Empty;
            }

            // Each demand type uses its own formatter and message key; unlisted types produce an
            // empty description.
            return definition.DemandType switch
            {
                TradeDemandType.ValueCount => DemandDescriptionFormatter.FormatTribute(definition.TargetID, definition.Count, "DemandCountTribute"),
                TradeDemandType.Delivery => DemandDescriptionFormatter.FormatDeliveryCount(definition.TargetID, definition.Count, "DemandDeliveryCount"),
                TradeDemandType.Stock => DemandDescriptionFormatter.FormatStockCheck(definition.TargetID, definition.Count, "DemandStockCheck"),
                TradeDemandType.FamStock => DemandDescriptionFormatter.FormatFamStock(definition.TargetID, definition.Count, "DemandFamStock"),
                TradeDemandType.Craft => DemandDescriptionFormatter.FormatCraftTimes(definition.TargetID, definition.Count, "DemandCraftTimes"),
                _ => string.Empty,
            };
        }

        private CellDemandView CreateDemandView()
        {
            if (!_demandTemplate)
            {
                return null;
            }

            // The first hidden, non-destroyed cell is reused; otherwise a new clone is created
            // under GetDemandParent and appended. For example, with 3 pooled cells and none
            // hidden, the new clone is named with suffix _3.
            int reusableIndex = _demandViews.FindIndex(view => view && !view.gameObject.activeSelf);
            CellDemandView view = reusableIndex >= 0
                ? _demandViews[reusableIndex]
                : UIInputFactory.Create(_generationView.GenerationOwner, _demandTemplate, GetDemandParent(), false);
            if (reusableIndex < 0)
            {
                view.name = $"{_demandTemplate.name}_{_demandViews.Count}";
                _demandViews.Add(view);
            }
            // Activation marks the cell as in use for the pool search, the empty text and the
            // satisfaction check.
            view.gameObject.SetActive(true);
            return view;
        }

        private Transform GetDemandParent()
        {
            // Parent order: layout group, then the template's parent, then this object when there
            // is no template.
            if (_demandLayout)
            {
                return _demandLayout.transform;
            }

            if (!_demandTemplate)
            {
                return transform;
            }

            return _demandTemplate.transform.parent;
        }

        private void RequestClose()
        {
            _closeRequested.OnNext(Unit.Default);
        }

        private void SetVisible(bool isVisible)
        {
            if (_canvasGroup)
            {
                // The CanvasGroup hides the screen and blocks input while the object stays active;
                // only without one is the GameObject deactivated.
                _canvasGroup.alpha = isVisible ? 1f : 0f;
                _canvasGroup.interactable = isVisible;
                _canvasGroup.blocksRaycasts = isVisible;
                return;
            }

            gameObject.SetActive(isVisible);
        }

        private void UpdateEmptyDemandText()
        {
            if (!_emptyDemandText)
            {
                return;
            }

            // Any active cell counts as a demand.
            bool hasDemand = false;
            foreach (var view in _demandViews)
            {
                if (view && view.gameObject.activeSelf)
                {
                    hasDemand = true;
                    break;
                }
            }

            _emptyDemandText.gameObject.SetActive(!hasDemand);
        }

        private void UpdateSignatureInstruction()
        {
            // The toggle mirrors demand satisfaction even when the land check below then refuses
            // the hold.
            bool allDemandsSatisfied = AreAllDemandsSatisfied();
            if (_demandSatisfiedToggle)
            {
                _demandSatisfiedToggle.isOn = allDemandsSatisfied;
            }

            // Land ownership is checked first; unowned land refuses the hold whatever the demands
            // say.
            if (_currentTradeObject != null && !_currentTradeObject.IsLandOwned)
            {
                _canAcceptHold = false;
                SetSignatureText(LocalizedTextGetter.GetMessageData(HitGridNotOwnKey));
                _signatureUI?.SetTextColor(ZALRALIAColors.DESC_COLOR);
                _signatureUI?.ShowManualText();
                return;
            }

            _canAcceptHold = allDemandsSatisfied;
            // The reward preview runs only when demands are satisfied, a trade is set and the
            // service exists; a failure is routed to ShowExecutionFailure, which also clears the
            // toggle.
            if (_canAcceptHold && _currentTradeObject != null && _rewardExecutionService != null)
            {
                EconomyFailure preflight = _rewardExecutionService.PreviewValueReward(_currentTradeObject);
                if (preflight != EconomyFailure.None)
                {
                    ShowExecutionFailure(preflight);
                    return;
                }
            }

            string instructionKey = _canAcceptHold
                                    ? HoldToExecuteTradeKey
                                    : TradeNotFullfilledKey;
            SetSignatureText(LocalizedTextGetter.GetMessageData(instructionKey));
            _signatureUI?.SetTextColor(_canAcceptHold ? ZALRALIAColors.ORANGE_COLOR : ZALRALIAColors.DESC_COLOR);
            _signatureUI?.ShowManualText();
        }

        /// <summary>
        /// Requires at least one active cell, so a trade with zero active demands is never counted
        /// as satisfied.
        /// </summary>
        private bool AreAllDemandsSatisfied()
        {
            bool hasDemand = false;
            foreach (var view in _demandViews)
            {
                if (view && view.gameObject.activeSelf)
                {
                    hasDemand = true;
                    if (!view.IsSatisfied)
                    {
                        return false;
                    }
                }
            }

            return hasDemand;
        }

        #endregion
    }
}
