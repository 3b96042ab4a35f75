/*
 * Previews and executes the reward side of a trade, covering pact, recipe, familiar-resource and
 * tag rewards. ExecuteAsync checks session, lease, land ownership, demands and game-ending state,
 * chooses a path by trade type, and passes the demands and reward to EconomyExchange, which pays
 * and marks the trade completed in one transaction. Pact rewards use one preview pool per trade
 * and pact pair, created and initialized once and cached; concurrent callers await the same
 * initialization task, and a failed or canceled initialization drops the entry so a later call
 * retries. After any successful trade, craftables still running a demanded recipe have that recipe
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.IRewards;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using Map;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.UniqueObjects;
using Pact;
using UI.PactHistory;
using UI.SelectableWindow.Cell;

namespace UI.Trade
{
    public sealed class TradeRewardExecutionService
    {
        private readonly TradeObjectMasterRepository _repository;
        private readonly PactManager _pactManager;
        private readonly GridManager _gridManager;
        /// <summary>
        /// Keyed by the pool ID built from trade and pact IDs, so preview and execution of the same
        /// trade share one pool and its chosen pact.
        /// </summary>
        private readonly Dictionary<string, PactPreviewPoolState> _pactPreviewPoolStates = new();
        /// <summary>
        /// Loaded on the first TryGetRecipe call with a non-blank ID, then kept for the service's
        /// lifetime.
        /// </summary>
        private IReadOnlyDictionary<string, Recipe> _recipes;

        public TradeRewardExecutionService(
            TradeObjectMasterRepository repository,
            PactManager pactManager,
            GridManager gridManager)
        {
            _repository = repository;
            _pactManager = pactManager;
            _gridManager = gridManager;
        }

        /// <summary>
        /// Returns null when the trade or pact manager is missing or the trade has no pact reward;
        /// otherwise waits for the cached pool to finish initializing and snapshots its chosen
        /// pact.
        /// </summary>
        public async UniTask<PactCellSnapshot> CreatePactRewardSnapshotAsync(
            TradeObject tradeObject,
            CancellationToken token)
        {
            if (tradeObject == null || _pactManager == null)
                return null;
            if (!_repository.TryGetPactReward(tradeObject.ID, out var reward))
                return null;

            var state = await GetOrCreatePactPreviewPoolStateAsync(tradeObject.ID, reward.PactID, token);
            return state.CreateSnapshot();
        }

        private async UniTask<PactPreviewPoolState> GetOrCreatePactPreviewPoolStateAsync(
            string tradeObjectID,
            string pactID,
            CancellationToken token)
        {
            // For example, trade "T1" with pact "P9" gives "TradeObjectPreview_T1_P9".
            var poolID = "TradeObjectPreview_" + tradeObjectID + "_" + pactID;
            if (!_pactPreviewPoolStates.TryGetValue(poolID, out var state))
            {
                state = new PactPreviewPoolState(_pactManager.CreateUnregisteredTakeNPool(
                    poolID,
                    new[] { pactID },
                    1,
                    1));
                // Added before awaiting initialization, so a second caller arriving meanwhile
                // finds the entry and awaits InitializedTask instead of building a duplicate pool.
                _pactPreviewPoolStates.Add(poolID, state);
                await InitializePactPreviewPoolAsync(poolID, state, token);
            }
            else
            {
                // Ends with the same cancellation or exception that the first caller's
                // initialization ended with.
                await state.InitializedTask;
            }

            return state;
        }

        /// <summary>
        /// A missing or completed trade is Unavailable; pact and recipe trades return None without
        /// checking their demands here; familiar and tag trades are checked by
        /// EconomyExchange.Preview against the built reward, and a missing reward row gives
        /// InvalidConfiguration.
        /// </summary>
        internal EconomyFailure PreviewValueReward(TradeObject tradeObject)
        {
            if (tradeObject == null || tradeObject.IsCompleted)
                return EconomyFailure.Unavailable;

            switch (tradeObject.Property.TradeType)
            {
                case TradeObjectType.TradePact:
                case TradeObjectType.TradeRecipe:
                    return EconomyFailure.None;
            }

            if (!TryCreateValueReward(tradeObject, out var reward))
                return EconomyFailure.InvalidConfiguration;

            return EconomyExchange.Preview(tradeObject.Demands, reward);
        }

        /// <summary>
        /// Familiar trades add an item count to the player inventory database; tag trades add a tag
        /// count to the recorder TagRecorderResolver picks from the game-state and player buff
        /// recorders. Any other type, or a missing reward row, returns false with reward null.
        /// </summary>
        private bool TryCreateValueReward(
            TradeObject tradeObject,
            out AddValueCountReward reward)
        {
            reward = null;
            switch (tradeObject.Property.TradeType)
            {
                case TradeObjectType.TradeFam:
                    if (!_repository.TryGetFamReward(tradeObject.ID, out var familiarReward))
                        return false;
                    reward = new AddValueCountReward(
                        InventoryManager.playerInventory?.GetDB(),
                        new ItemCount(familiarReward.RewardID, familiarReward.Count),
                        "Add Resources");
                    return true;
                case TradeObjectType.TradeTag:
                    if (!_repository.TryGetTagReward(tradeObject.ID, out var tagReward))
                        return false;
                    reward = new AddValueCountReward(
                        TagRecorderResolver.Resolve(
                            tagReward.RewardID,
                            GameState.GameStateManager.Instance?.GetTagsRecorder(),
                            Buff.BuffManager.PlayerBuffManager?.GetBuffTagsRecorder()),
                        new TagCount(tagReward.RewardID, tagReward.Count),
                        "Add Resources");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// isCurrentSession lets the caller stop a trade whose session has moved on;
        /// capturePreCommitDemands runs just before the exchange, after the last guard check has
        /// passed.
        /// </summary>
        public async UniTask<EconomyExecutionResult> ExecuteAsync(
            TradeObject tradeObject,
            Func<bool> isCurrentSession,
            CancellationToken token,
            Action capturePreCommitDemands = null)
        {
            // Re-evaluated after every await, because cancellation, the session, the trade or the
            // game state may change while pool initialization or pact execution is pending. A
            // missing GameStateManager passes the ending-game check.
            bool Guard() =>
                !token.IsCancellationRequested &&
                isCurrentSession() &&
                tradeObject != null &&
                tradeObject.IsLeaseValid &&
                !tradeObject.IsCompleted &&
                tradeObject.IsLandOwned &&
                tradeObject.AreDemandsActivated &&
                tradeObject.Demands.Count > 0 &&
                (!GameState.GameStateManager.Instance ||
                 !GameState.GameStateManager.Instance.IsEndingGame());

            if (!Guard())
                return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);

            // Returned by every early exit caused by missing reward data or an unknown trade type.
            var result = EconomyExecutionResult.Failed(EconomyFailure.InvalidConfiguration);
            AddValueCountReward reward = null;
            Action commitRecipeReward = null;
            switch (tradeObject.Property.TradeType)
            {
                case TradeObjectType.TradePact:
                    if (_pactManager == null ||
                        !_repository.TryGetPactReward(tradeObject.ID, out var pactReward))
                        return result;
                    var state = await GetOrCreatePactPreviewPoolStateAsync(
                        tradeObject.ID,
                        pactReward.PactID,
                        token);
                    // Checked again because awaiting the pool may have spanned a cancellation or
                    // session change.
                    if (!Guard())
                        return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
                    state.Pool.ActivateChosenPact(0);
                    PactCellSnapshot snapshot = null;
                    try
                    {
                        // The callback runs inside pact execution: it re-checks the guard,
                        // snapshots the pact, then pays the demands and marks the trade completed
                        // in one exchange with a null reward, since the pact itself is the reward;
                        // its return value reports whether payment succeeded.
                        var pactResult = await state.Pool.TryExecuteTradePactAsync(
                            0,
                            () =>
                            {
                                if (!Guard())
                                    return false;
                                snapshot = state.CreateSnapshot();
                                capturePreCommitDemands?.Invoke();
                                result = EconomyExchange.TryExecute(
                                    tradeObject.Demands,
                                    null,
                                    tradeObject.MarkCompleted,
                                    () => { },
                                    StatsCashReason.OrderExpense,
                                    StatsCashReason.OrderIncome);
                                return result.Succeeded;
                            },
                            token);
                        // A cancellation before commit is an expected outcome, so its error is not
                        // logged, and it is reported as Unavailable even if the callback had
                        // already set a result.
                        if (pactResult.Error != null &&
                            pactResult.Status != PactExecutionStatus.CanceledBeforeCommit)
                            UnityEngine.Debug.LogException(pactResult.Error);
                        if (pactResult.Status == PactExecutionStatus.CanceledBeforeCommit)
                            result = EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
                        // The history entry uses the snapshot taken inside the callback before the
                        // exchange ran.
                        if (result.Succeeded)
                            PactHistoryStore.Add(
                                snapshot,
                                PactAcquisitionSource.TradeReward(tradeObject.ID));
                    }
                    catch (Exception e) when (tradeObject.IsCompleted)
                    {
                        // Only swallowed once the trade is marked completed, so the callback's
                        // result is kept; while the trade is not completed, the exception
                        // propagates to the caller.
                        UnityEngine.Debug.LogException(e);
                    }
                    break;
                case TradeObjectType.TradeRecipe:
                    // Preparation resolves the recipe, its crafter manager and its runtime recipe
                    // up front and returns an action that the exchange runs as its reward step.
                    if (!TradeRecipeRewardExecutor.TryPrepare(
                            new TradeRewardExecutionContext(
                                tradeObject,
                                _repository,
                                _pactManager,
                                _gridManager,
                                TryGetRecipe,
                                EnumerateCraftables),
                            out commitRecipeReward))
                        return result;
                    break;
                case TradeObjectType.TradeFam:
                case TradeObjectType.TradeTag:
                    if (!TryCreateValueReward(tradeObject, out reward))
                        return result;
                    break;
                default:
                    return result;
            }
            // Pact trades already ran their exchange inside the pool callback; the other paths
            // share one final guard and exchange.
            if (tradeObject.Property.TradeType != TradeObjectType.TradePact)
            {
                if (!Guard())
                    return EconomyExecutionResult.Failed(EconomyFailure.Unavailable);
                capturePreCommitDemands?.Invoke();
                // Recipe trades pass a null reward plus the commit action; familiar and tag trades
                // pass their reward with a null action, and all of them book income as Other.
                result = EconomyExchange.TryExecute(
                    tradeObject.Demands,
                    reward,
                    tradeObject.MarkCompleted,
                    commitRecipeReward,
                    StatsCashReason.OrderExpense,
                    StatsCashReason.Other);
            }

            if (result.Succeeded)
            {
                try
                {
                    // Errors here are logged rather than returned because the trade is already
                    // paid and completed.
                    ClearRemovedCraftRecipes(tradeObject);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
            return result;
        }

        /// <summary>
        /// For each recipe demand of the trade, every craftable of the demanded crafter kind whose
        /// ongoing recipe matches has its recipe set to null.
        /// </summary>
        private void ClearRemovedCraftRecipes(TradeObject tradeObject)
        {
            foreach (var demand in _repository.GetDemands(tradeObject.ID)
                         .OfType<TradeRecipeDemandDefinition>())
            {
                foreach (var craftable in EnumerateCraftables(demand.CrafterKind))
                {
                    if (craftable?.OnGoingRecipe?.RecipeID == demand.RecipeID)
                        craftable.ChangeRecipe(null);
                }
            }
        }

        /// <summary>
        /// Returns null for a blank ID or one missing from the table.
        /// </summary>
        private Recipe TryGetRecipe(string recipeID)
        {
            if (string.IsNullOrWhiteSpace(recipeID))
                return null;
            _recipes ??= RecipeDatabase.CreateRecipes();
            return _recipes.GetValueOrDefault(recipeID);
        }

        /// <summary>
        /// Settles the state's initialization task with the outcome; on failure it removes the
        /// cache entry before rethrowing, so waiting callers see the same failure and the next call
        /// builds a fresh pool.
        /// </summary>
        private async UniTask InitializePactPreviewPoolAsync(
            string poolID,
            PactPreviewPoolState state,
            CancellationToken token)
        {
            try
            {
                await state.Pool.InitializeAsync(token);
                state.SetInitialized();
            }
            catch (OperationCanceledException)
            {
                _pactPreviewPoolStates.Remove(poolID);
                state.SetCanceled(token);
                throw;
            }
            catch (Exception e)
            {
                _pactPreviewPoolStates.Remove(poolID);
                state.SetException(e);
                throw;
            }
        }

        /// <summary>
        /// Pairs a pool with its snapshot source and a completion source that is settled once
        /// initialization ends.
        /// </summary>
        private sealed class PactPreviewPoolState
        {
            private readonly TradePactSnapshotSource _snapshotSource;
            private readonly UniTaskCompletionSource _initializedSource = new();

            public PactPreviewPoolState(PactPool pool)
            {
                Pool = pool;
                _snapshotSource = new TradePactSnapshotSource(pool);
            }

            public PactPool Pool { get; }
            public UniTask InitializedTask => _initializedSource.Task;

            public PactCellSnapshot CreateSnapshot() => _snapshotSource.CreateSnapshot();

            /// <summary>
            /// The Try* calls make any outcome after the first a no-op.
            /// </summary>
            public void SetInitialized() => _initializedSource.TrySetResult();

            public void SetCanceled(CancellationToken token) =>
                _initializedSource.TrySetCanceled(token);

            public void SetException(Exception e) => _initializedSource.TrySetException(e);
        }

        /// <summary>
        /// Lazily walks the 2D parent grid array and yields craftables of the given kind; the
        /// visited set prevents yielding an object twice when it is listed on several grids. Yields
        /// nothing if the grid manager or its data is missing.
        /// </summary>
        private IEnumerable<ICraftAble> EnumerateCraftables(CrafterKind crafterKind)
        {
            var grids = _gridManager ? _gridManager.ParentGrids : null;
            var objects = _gridManager ? _gridManager.GetMapObjectDictionary() : null;
            if (grids == null || objects == null)
                yield break;

            var visited = new HashSet<ICraftAble>();
            for (int x = 0; x < grids.GetLength(0); x++)
            for (int y = 0; y < grids.GetLength(1); y++)
            {
                var grid = grids[x, y];
                if (grid == null)
                    continue;
                foreach (var mapObject in objects.GetMapObjectsOnParentGrid(grid))
                {
                    if (mapObject is ICraftAble craftable &&
                        craftable.GetKind() == crafterKind &&
                        visited.Add(craftable))
                        yield return craftable;
                }
            }
        }
    }

    /// <summary>
    /// Activates the pool's pact at index 0 before reading it, so every snapshot reflects the
    /// activated pact; the delegate constructor rejects null delegates.
    /// </summary>
    internal sealed class TradePactSnapshotSource
    {
        private readonly Action _activatePact;
        private readonly Func<PactBase> _getPact;

        internal TradePactSnapshotSource(PactPool pool)
            : this(
                () => pool.ActivateChosenPact(0),
                () => pool.GetChosenPact(0))
        {
        }

        internal TradePactSnapshotSource(Action activatePact, Func<PactBase> getPact)
        {
            _activatePact = activatePact ?? throw new ArgumentNullException(nameof(activatePact));
            _getPact = getPact ?? throw new ArgumentNullException(nameof(getPact));
        }

        internal PactCellSnapshot CreateSnapshot()
        {
            _activatePact();
            return TradePactSnapshotFactory.CreateSnapshot(_getPact());
        }
    }

    internal static class TradeRecipeRewardExecutor
    {
        /// <summary>
        /// Returns false when the reward row, recipe definition, crafter manager or runtime recipe
        /// is missing. The recipe to replace is the recipe ID of the trade's first recipe demand,
        /// or null if it has none.
        /// </summary>
        public static bool TryPrepare(
            TradeRewardExecutionContext context,
            out Action commit)
        {
            commit = null;
            if (!context.Repository.TryGetRecipeReward(
                    context.TradeObject.ID,
                    out var reward))
                return false;
            if (!RecipeDatabase.TryGetDefinition(reward.RecipeID, out var definition))
                return false;

            var crafter = definition.Crafter;
            var managers = RecipeManagers.instance;
            var manager = managers?.GetManager(crafter);
            var recipe = managers != null &&
                          managers.TryGetRuntimeRecipe(
                              crafter,
                              reward.RecipeID,
                              out var runtimeRecipe)
                ? runtimeRecipe
                : null;
            if (manager == null || recipe == null)
                return false;

            string replaceRecipeID = context.Repository
                .GetDemands(context.TradeObject.ID)
                .OfType<TradeRecipeDemandDefinition>()
                .Select(demand => demand.RecipeID)
                .FirstOrDefault();

            // If a replaceable recipe exists and the manager swaps it for the reward recipe, the
            // reward is removed from the unlock list; otherwise the reward recipe is added to its
            // crafter when missing. For example, demand "R1" with reward "R2" puts R2 in R1's
            // place.
            commit = () =>
            {
                if (!string.IsNullOrWhiteSpace(replaceRecipeID) &&
                    manager.TryReplaceRecipe(replaceRecipeID, recipe))
                {
                    managers.RemoveRecipeOnUnlock(crafter, reward.RecipeID);
                    return;
                }
                managers.TryAddRecipeIfMissing(crafter, reward.RecipeID);
            };
            return true;
        }
    }
}
