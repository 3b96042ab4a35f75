/*
 * Builds the in-game scene in two phases on top of ZalraliaSceneInitializerBase.
 * SceneInitializeAsync wires up the inventory, UI windows, grid, tilemap, buffs, orders, portals,
 * pacts, leases and game rules while player movement, the action map and the EventSystem are held
 * off. DoAfterWipeAsync then plays the entry animation, starts background grid streaming, begins
 * run recording, releases input and starts the timers. Most services are created here and passed
 * to each other, so call order matters: the grid must be initialized before equip handling and
 * tile rendering, and buffs before orders. Game mode, mission type and the UnlockLease perk decide
 * which branches run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Animator.Spine.Momoko;
using Buff;
using Buff.BuffManagerHelpers;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using GameRule;
using GameRule.Interface;
using GameRule.SpecialMission;
using GameState;
using Harvestable;
using DG.Tweening;
using Input;
using Input.PlayerAction;
using Items;
using Items.Craft;
using Items.Delivery;
using Items.Equip;
using UI.Tips;
using Items.IDemands;
using Items.Inventory;
using Items.Orders;
using Items.Orders.OrderManagerHelpers;
using Items.Quests;
using Items.Tag;
using Items.ValueCountSettings;
using Lease;
using Lease.LeasePoolHelpers;
using Lease.LeaseProgressIncrease;
using Lease.LeaseSelector;
using Map;
using Map.GridManagerHelpers;
using Map.Initializer;
using Map.Tilemaps;
using Pact;
using Pact.MasterData;
using RunHistory;
using Player;
using R3;
using Scene.Initializer;
using Sounds;
using Stats;
using Telemetry;
using Tax;
using UI;
using UI.Cursor;
using UI.Encyclopedia;
using UI.InGameDialogue;
using UI.Interaction;
using UI.LandPurchaseUI;
using UI.Lease;
using UI.OfficeUI.Cell;
using UI.PactHistory;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.ISelectableWindows;
using UI.SelectableWindow.Managers;
using UI.Trade;
using Unlocks.Perks;
using Utility.SaveData;
using Utility;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Tutorial.InGameTutorial;
using Component = UnityEngine.Component;

namespace Scene.Initializer
{
    public class InGameSceneInitializer : ZalraliaSceneInitializerBase
    {
        [SerializeField] UI.Interaction.UIInputView _patronSummaryGenerationView = null!;
        [SerializeField] private TaxWindowController _taxWindowController = null!;
        [SerializeField] private TaxInGameButtonController _taxButtonController = null!;
        /// <summary>
        /// Created once the grid is ready and disposed in OnDestroy; it stays null if
        /// initialization stops before the grid step.
        /// </summary>
        EquipActionHandler? _equipActionHandler;
        MapObjectVacuumer? _mapObjectVacuumer;
        [SerializeField] CursorViewSwitcher _cursorViewSwitcher = null!;
        [SerializeField] private ClickActionManager _clickActionManager = null!;
        InventoryManager _playerInventory = null!;
        InventoryDB _inventoryDB = null!;
        [SerializeField] private PlayerInventoryCellComponents _inventoryComponents = null!;
        [SerializeField] UI.Interaction.UIInputView _inventoryInputView = null!;
        [SerializeField] BirdsEyeViewButton _birdsEyeViewButton = null!;
        [SerializeField] private LayoutGroup _playerInventoryLayout = null!;
        InventoryWindow _inventoryWindow = null!;
        [SerializeField] private OrderManager _orderManager = null!;
        [SerializeField] BuffManager _buffManager = null!;
        [SerializeField] UpdateBuffCounter _updateBuffCounter = null!;
        [SerializeField] private UISoundPlayer _uiSoundPlayer = null!;
        [SerializeField] PactUIManager _pactUIManager = null!;
        [SerializeField] PactHistoryUIController _pactHistoryUIController = null!;
        [SerializeField] private InventoryUIManager _inventoryUIManager = null!;
        [SerializeField] private LeaseUIManager _leaseUIManager = null!;
        /// <summary>
        /// Only created when the lease feature is enabled and not yet acknowledged; OnDestroy
        /// disposes it when present.
        /// </summary>
        LeaseDepletionGuideRuntime? _leaseDepletionGuideRuntime;
        [SerializeField] private Input.PlayerAction.LandPurchaseInputManager _landPurchaseInputManager = null!;
        [SerializeField] GameStateManager _gameStateManager = null!;
        [SerializeField] private GridManager _gridManager = null!;
        [SerializeField] private SleepController _sleepController = null!;
        [SerializeField] private PlayerPauseController _pauseController = null!;
        [SerializeField] private UI.CommonUIController _commonUIController = null!;
        [SerializeField] private CanvasGroup? _commonUIBackgroundCanvasGroup;
        [SerializeField] private StatsWindowController _statsWindowController = null!;
        [SerializeField] private WindowSwitcher _windowSwitcher = null!;
        /// <summary>
        /// Added as a component during initialization; StartTimer calls StartRuntime on it only if
        /// it exists.
        /// </summary>
        TaxRuntimeController? _taxRuntimeController;
        [SerializeField] private Items.Delivery.OwnTagUIManager _ownTagUIManager = null!;
        [SerializeField] private ClickEffectManager _clickEffectManager = null!;
        [SerializeField] UI.ManualUI.ManualUIManager _manualUIManager = null!;
        [SerializeField] private OverlayPutExitMode _overlayPutExitMode = null!;
        [SerializeField] PatronSummaryCell _patronSummaryCell = null!;
        [SerializeField] private InGameDialogueController _inGameDialogueController = null!;
        /// <summary>
        /// FormerlySerializedAs lets Unity load values saved under the old field name, so renaming
        /// the field keeps existing scene references.
        /// </summary>
        [SerializeField, FormerlySerializedAs("_harvestableSummaryCreator")] private MapObjectSummaryCreator _mapObjectSummaryCreator = null!;
        [SerializeField] private UpperLeftTabController _upperLeftTabController = null!;
        [SerializeField] RollCountView _rollCountView = null!;
        [SerializeField] private QuestManager _questManager = null!;
        [SerializeField] InGameTutorialManager _inGameTutorialManager = null!;
        [SerializeField] TutorialWelcomeUIController _welcomeUIController = null!;
        /// <summary>
        /// Per-frame time budget, in seconds, used for both the initial tile render and the
        /// streaming loader. Min keeps it at or above 0.001 in the inspector.
        /// </summary>
        [SerializeField, Min(0.001f)] private float _tileRenderFrameBudgetSeconds = 0.012f;
        /// <summary>
        /// Block chunk size passed with the frame budget to the same two tile-rendering paths; Min
        /// keeps it at least 1.
        /// </summary>
        [SerializeField, Min(1)] private int _tileRenderBlockChunkSize = 64;
        /// <summary>
        /// Holds the EventSystem that was active when input was gated off, so DoAfterWipeAsync can
        /// re-enable that same instance; it is cleared afterwards.
        /// </summary>
        UnityEngine.EventSystems.EventSystem? _eventSystem;
        [SerializeField] private PlayerDropAnimation _entryAnimation = null!;
        [SerializeField] PlayerInput _playerInput = null!;
        [SerializeField] private PlayerMover _playerMover = null!;
        /// <summary>
        /// Token that keeps player movement blocked during startup. Disposing it releases the
        /// block, and ReleaseStartupMovementBlock nulls it so a second release does nothing.
        /// </summary>
        IDisposable? _startupMovementBlock;
        GameRuleExecutor? _gameRuleExecutor;
        [SerializeField] private SpecialMissionInGameUIController _specialMissionInGameUIController = null!;
        /// <summary>
        /// Radius handed to GridInitializer for the grids loaded before the scene opens; grids it
        /// defers are streamed later by _streamingLoader.
        /// </summary>
        const int InitialGridLoadRadius = 3;
        /// <summary>
        /// Built near the end of SceneInitializeAsync. DoAfterWipeAsync starts it once and then
        /// clears the field, so it cannot be started twice.
        /// </summary>
        GridStreamingLoader? _streamingLoader;
        IDisposable? _wandSkillTipSubscription;
        /// <summary>
        /// Session prepared at the start of SceneInitializeAsync and later passed to
        /// BeginPreparedGameAsync in DoAfterWipeAsync; both phases must use the same value.
        /// </summary>
        RunRecordingSession _runRecordingSession = default;
        [SerializeField, FormerlySerializedAs("_openButtonActivator")] private UI.Lease.OpenButtonActivator _leaseButton = null!;
        [SerializeField] private OrderTimer _orderTimer = null!;
        /// <summary>
        /// First startup phase. It runs strictly in sequence, except for two WhenAll batches, and
        /// checks the token at a few points so a cancelled load stops before later services are
        /// built.
        /// </summary>
        protected override async UniTask SceneInitializeAsync(CancellationToken ct)
        {
            _birdsEyeViewButton.Initialize();
            SteamStatsRecorder.BeginGameplaySession();
            ct.ThrowIfCancellationRequested();
            // The null check means a repeated call does not acquire a second block. The block is
            // released in DoAfterWipeAsync or, if startup is aborted, in OnDestroy.
            if (_startupMovementBlock == null)
            {
                _startupMovementBlock = _playerInput.AcquireMovementBlock();
            }
            // Player actions stay disabled until DoAfterWipeAsync re-enables them after the entry
            // animation.
            PlayerActionMap.Instance.Disable();
            _orderManager.PrepareForSceneStart();
            // Awaited before anything depends on recording, and stored so the second phase can
            // begin this exact session.
            var runRecordingSession = await RunRecordingRuntime.PrepareCurrentGameSessionAsync(ct);
            _runRecordingSession = runRecordingSession;
            ct.ThrowIfCancellationRequested();
            ResetInitializationTimeLog();
            var gameMode = GetCurrentGameMode();

            // Patrons are refreshed before being read, then checked together with game mode and
            // difficulty; an unavailable combination throws here, before any scene service is
            // built.
            StaticStateHolders.CurrentPatrons.RefreshInGame();
            Patron[] patrons = StaticStateHolders.CurrentPatrons.Get(gameMode);
            BuildContentPolicy.ThrowIfGameStartUnavailable(gameMode, StaticStateHolders.CurrentDifficulty.Get, patrons);

            // UI sounds are muted while controllers initialize and unmuted after the common UI and
            // tax and stats windows are set up, so setup does not play their sounds.
            UISoundPlayer.Instance?.Mute();
            _playerMover.Initialize();
            _gameStateManager.Initialize(_runRecordingSession, _orderManager);
            _specialMissionInGameUIController?.Initialize();
            _inGameDialogueController.Initialize();
            PerkGameSessionService.BeginGame(gameMode);

            HarvestableDB.Instance.InitializeConfigs();

            // StatsCollector is added to the GameStateManager object, and its craft-completion
            // executor is shared with the demand ledger here and with the tutorial subscriptions
            // at the end.
            var statsCollector = _gameStateManager.gameObject.AddComponent<StatsCollector>();
            statsCollector.CreateInstance();
            var onCompleteCraftExecutor = statsCollector.CreateOnCompleteCraftExecutor();
            // AddTo ties the ledger's disposal to the GameStateManager component's lifetime.
            var demandProgressLedger = new DemandProgressLedger(_gameStateManager, onCompleteCraftExecutor)
                .AddTo(_gameStateManager);

            _eventSystem = UnityEngine.EventSystems.EventSystem.current;
            // Turns UI event handling off for the whole load; the captured instance is turned back
            // on in DoAfterWipeAsync.
            EventSystemInputGate.SetRequestedEnabled(_eventSystem, false);

            // The instance is not kept; only its construction matters here, and it happens before
            // the fam parameter factory runs.
            new FamMaster();
            var factory = new FamParamInstanceCreator();
            var fams = factory.CreateInstance();

            var recipeManagers = new RecipeManagers();
            // Perk effects are applied to the fams and recipe managers before the tax controller
            // receives them, so tax setup sees the modified values.
            PerkRuntimeEffectApplier.Apply(fams, recipeManagers);
            _taxRuntimeController = _gameStateManager.gameObject.AddComponent<TaxRuntimeController>();
            _taxRuntimeController.Initialize(recipeManagers, fams);
            // Every item in ItemDB has its tags reset at the start of each game.
            foreach (var item in ItemDB.GetAll())
            {
                item.ResetTags();
            }

            _windowSwitcher.Initialize();

            // Each UI manager receives the switcher only after the switcher itself is initialized.
            foreach (var manager in _windowSwitcher.UIManagers)
            {
                manager.SetSwitcher(_windowSwitcher);
            }

            // The window is created first, the InventoryManager wraps it, and the animation
            // subscription needs that manager, so these three steps must stay in this order.
            _inventoryWindow = CreateInventoryWindow(_windowSwitcher, _playerInventoryLayout, _inventoryComponents);
            _playerInventory = new InventoryManager(_inventoryWindow, "PlayerInventory");
            _inventoryWindow.SubscribeAnimation(_playerInventory);

            // FindObjectsInactive.Include also finds a trade controller that is currently
            // inactive. The result can be null, which the null-conditional calls below allow for.
            var tradeManager = FindFirstObjectByType<TradeUIController>(FindObjectsInactive.Include);
            _pactUIManager.Initialize();
            tradeManager?.InitializePactCell();
            _pactHistoryUIController.Initialize(
                ZalraliaSaveDataAccessor.GetPactHistoryDisplayMode(),
                mode => ZalraliaSaveDataAccessor.SetPactHistoryDisplayMode(mode));

            // The runtime trade manager is reused if already on the trade object, otherwise added;
            // with no trade controller it stays null and its later Initialize is skipped.
            TradeUIManager? tradeRuntimeManager = null;
            if (tradeManager != null)
            {
                tradeRuntimeManager = tradeManager.GetComponent<TradeUIManager>();
                if (tradeRuntimeManager == null)
                {
                    tradeRuntimeManager = tradeManager.gameObject.AddComponent<TradeUIManager>();
                }
            }

            // The back-to-office button is hidden only in the tutorial mode; the GameStateManager
            // owns the tips pause.
            await _commonUIController.InitializeAsync(
                ct,
                _windowSwitcher,
                showBackToOfficeButton: GetCurrentGameMode() != GameMode.TutorialGame,
                encyclopediaSceneContext: EncyclopediaSceneContext.InGame,
                tipsPauseOwner: _gameStateManager,
                navigationScope: CommonUINavigationScope.Full,
                backgroundCanvasGroup: _commonUIBackgroundCanvasGroup);
            _gameStateManager.SetCommonUIOverlayTerminalHandler(_commonUIController);
            var taxWindowController = TaxSceneBootstrap.InitializeInGame(_taxWindowController, _taxButtonController);
            _gameStateManager.SetResultTaxWindowController(taxWindowController);
            var statsWindowController = StatsSceneBootstrap.InitializeInGame(
                _commonUIController,
                _gridManager,
                _statsWindowController);
            // Pact reference and history navigation are linked in both directions: common UI to
            // pact UI and history, and pact UI to history.
            _commonUIController.SetPactReferenceNavigation(_pactUIManager);
            _pactHistoryUIController.InitializeNavigation(_windowSwitcher);
            _pactUIManager.InitializeHistoryNavigation(_pactHistoryUIController);
            _commonUIController.SetPactHistoryNavigation(_pactHistoryUIController);
            _inventoryDB = _playerInventory.GetDB();
            _ownTagUIManager.Initialize();
            UISoundPlayer.Instance?.UnMute();

            _sleepController.Initialize();
            // The predicate first checks that the grid manager still exists, using Unity's object
            // truthiness, before reading IsOnBirdsEyeView.
            _pauseController.Initialize(_gameStateManager, () => _gridManager && _gridManager.IsOnBirdsEyeView);
            var gridManager = _gridManager;
            // These three initializers do not depend on each other and run concurrently. The
            // grid's PutPreviewManager, ConveyorTransportManager and tilemap are used only after
            // this batch completes.
            await UniTask.WhenAll(new List<UniTask>
            {
                _inGameTutorialManager.InitializeAsync(GetCurrentGameMode(), ct),
                _clickEffectManager.InitializeAsync(ct),
                gridManager.InitializeAsync(ct, GetCurrentGameMode(), _gameStateManager)
            });
            LogInitializationStep("Independent initializers");

            if (gridManager == null) throw new NullReferenceException("_gridManager");

            // The grid manager is registered on the shared GameStateManager instance before
            // grid-dependent handlers are created.
            GameStateManager.Instance.SetGridManager(gridManager);
            _equipActionHandler = new EquipActionHandler(
                gridManager.PutPreviewManager,
                _cursorViewSwitcher,
                _playerInventory,
                gridManager,
                _inventoryUIManager,
                _manualUIManager,
                _sleepController,
                _overlayPutExitMode);
            // The vacuumer reuses the equip handler's cursor hit checker, so it must be built
            // after the equip handler.
            _mapObjectVacuumer = new MapObjectVacuumer(
                gridManager.ConveyorTransportManager,
                _equipActionHandler.GetCursorHitChecker());
            var mapInitializer = new GridInitializer(gridManager);
            // Second concurrent batch; all three depend on the initialized grid. The
            // GridInitializer also loads grids within InitialGridLoadRadius and records the rest
            // as deferred.
            await UniTask.WhenAll(new List<UniTask>
            {
                _equipActionHandler.InitializeAsync(ct),
                mapInitializer.InitializeAsync(ct, GetCurrentGameMode(), InitialGridLoadRadius),
                _mapObjectVacuumer.InitializeAsync(ct)
            });
            LogInitializationStep("After GridManager initializers");
            _clickActionManager.SetEquipAction(_equipActionHandler, _mapObjectVacuumer);

            // set default selected UI
            _inventoryWindow.Select();

            // If the tilemap manager or grid is missing, initialization ends here. Tile rendering,
            // orders, buffs, portals, pacts, leases and rules are then never set up.
            if (_gridManager == null || _gridManager.TilemapManager == null || _gridManager.TilemapGrid == null)
            {
                return;
            }

            var loadedParentGrids = _gridManager.ParentGrids;
            // Placer instances are sized from the ParentGrids array dimensions; for example, a 5
            // by 5 array gives 5 rows and 5 columns of placers.
            _gridManager.TilemapManager.InitializePlacerInstances(loadedParentGrids.GetLength(0), loadedParentGrids.GetLength(1));
            // Rendering is spread across frames using the frame budget and chunk size fields; the
            // default values are 0.012 seconds and 64.
            await _gridManager.TilemapManager.RenderTilesAsync(loadedParentGrids, _gridManager.TilemapGrid.transform, ct, _tileRenderFrameBudgetSeconds, _tileRenderBlockChunkSize);
            LogInitializationStep("Tilemap render");

            var zDepthManager = new ZDepthManager(_gridManager.TilemapManager.PlacerInstances);
            // The loader reuses the same render budget and chunk size. It is given the deferred
            // grids now but only starts running in DoAfterWipeAsync.
            _streamingLoader = new GridStreamingLoader(
                gridManager,
                mapInitializer,
                gridManager.TilemapManager,
                gridManager.LandPurchaseManager,
                zDepthManager,
                _tileRenderFrameBudgetSeconds,
                _tileRenderBlockChunkSize);
            _streamingLoader.Enqueue(mapInitializer.GetDeferredGrids());

            // Map object placement is flushed and awaited before orders and buffs are set up.
            var mapObjectPlacementFlushTasks = new List<UniTask>();
            mapObjectPlacementFlushTasks.Add(_gridManager.MapObjectPlacer.FlushAsync(ct));

            // Sets the player transform on the audio distance controller before placement
            // finishes.
            AudioDistanceController.Instance.SetPlayer(_playerMover.transform);
            await UniTask.WhenAll(mapObjectPlacementFlushTasks);
            LogInitializationStep("MapObject placement flush");

            // The tutorial draws the Tutorial pick type instead of NormalGame orders.
            var birthdayPickType = GetCurrentGameMode() == GameMode.TutorialGame
                ? OrderPickType.Tutorial
                : OrderPickType.NormalGame;
            // 特殊ミッションのマスタを反映する
            if (GetCurrentGameMode() == GameMode.SpecialMission)
            {
                var missionType = GameStateManager.GetMissionType();

                switch (missionType)
                {
                    // Each listed mission changes the win condition or orders before orders are
                    // initialized. Mission types not listed fall through with no change.
                    case MissionType.CulturePlant:
                    {
                        _gameStateManager.GetWinCondition()
                            .SetRepaymentRequirementProvider(new MultipliedTagRepaymentRequirementProvider("Chemical", 10));
                        break;
                    }

                    case MissionType.DeliverOrichalcum:
                    {
                        _gameStateManager.GetWinCondition()
                            .SetRepaymentRequirementProvider(
                                new FinalItemRepaymentRequirementProvider("Orichalcum", 1));
                        break;
                    }

                    case MissionType.SoManyFams:
                    {
                        _orderManager.DisableOrders();
                        break;
                    }
                }
            }
            // Runs after the mission switch so that DisableOrders for SoManyFams is already
            // applied when orders initialize.
            _orderManager.Initialize(GetCurrentGameMode(), birthdayPickType);

            // The buff counter and player buff manager are created before buff instances, and buff
            // instances before orders, because order creation takes the buff manager.
            _updateBuffCounter.CreateInstance();
            _buffManager.CreatePlayerBuffManagerInstance();
            await _buffManager.CreateBuffInstance(gridManager, _orderManager);
            await _orderManager.CreateOrdersFromMasterAsync(ct, _buffManager, _gameStateManager.getCurrentTargetTagCount);
            LogInitializationStep("Buff and order initialization");
            // One BuffTagsRecorder from the buff manager is shared by the gem tracker, wand skill
            // executor, portals, tax, stats, mission rules, initial resources and leases.
            var buffGemTracker = new BuffGemTracker(_buffManager.GetBuffTagsRecorder());
            _gameStateManager.SetBuffGemTracker(buffGemTracker);
            _gameStateManager.SetPactEffectQueue(new Pact.PactEffectQueue(_gameStateManager.GetCancellationTokenOnDestroy()));
            _gridManager.WandSkillExecutor.SetSkillReduceBuffRecorder(_buffManager.GetBuffTagsRecorder());
            // Portal placers get the patrons list, difficulty, quest manager and demand ledger.
            // They use this component's destroy token rather than ct, so they are tied to the
            // scene's lifetime.
            await gridManager.UniqueObjectPlacers.OnGame.InitializeAsync(_questManager, patrons.ToList(),
                StaticStateHolders.CurrentDifficulty.Get, _buffManager.GetBuffTagsRecorder(),
                gridManager.ConveyorTransportManager, demandProgressLedger, this.GetCancellationTokenOnDestroy());
            LogInitializationStep("Portal initialization");

            // Fixed objects on loaded grids are placed only in special missions; the tutorial
            // instead places its initial portals.
            if (GetCurrentGameMode() == GameMode.SpecialMission)
            {
                await mapInitializer.PlaceFixedObjectsOnLoadedGridsAsync(ct);
            }

            if (GetCurrentGameMode() == GameMode.TutorialGame)
            {
                TutorialGridDataPlanner.PlaceInitialPortals(gridManager);
            }

            // The parent grid at (0, 0) is owned from the start, and the map object summary below
            // is refreshed for that same grid.
            gridManager.GetParentGrid(new Vector2Int(0, 0)).Own(gridManager.GetMapObjectDictionary());

            // show Patron belongings summary
            _patronSummaryCell.gameObject.SetActive(true);
            // The template cell itself shows Gehenna. Each patron then gets a copy created from
            // the template under the template's parent.
            _patronSummaryCell.SetPatron(Patron.Gehenna);
            var patronSummaryCellList = _patronSummaryCell.transform.parent;
            foreach (var patron in patrons)
            {
                var createPatronSummeryCell = UIInputFactory.Create(
                    _patronSummaryGenerationView.GenerationOwner,
                    _patronSummaryCell,
                    patronSummaryCellList,
                    false);
                createPatronSummeryCell.SetPatron(patron);
            }

            // Only construction is needed; the instance is not kept. It gives the starting items
            // for these patrons and mode to the player inventory.
            new InitialItems(_playerInventory, patrons, GetCurrentGameMode());
            _mapObjectSummaryCreator.Initialize(_gridManager.GetMapObjectDictionary());
            _mapObjectSummaryCreator.RefreshView(_gridManager.GetParentGrid(Vector2Int.zero));

            _upperLeftTabController.Initialize();
            var pactMasterRepository = PactMaster.GetRepository();
            // The pact manager is given the streaming loader. The main pact pool is read here but
            // initialized only after the rule executor has supplied any mission pact settings.
            var pactManager = new PactManager(patrons, _questManager, pactMasterRepository, _streamingLoader);
            var pactPool = pactManager.GetPactPool("Main");

            tradeRuntimeManager?.Initialize(
                _landPurchaseInputManager,
                pactManager,
                gridManager);
            _gameStateManager.SetPactPatronUsageTracker(pactManager.PatronUsageTracker);
            _taxRuntimeController.SetRuntimeDependencies(
                DeliveryDepositor.MainDepositor.GetRecorder(),
                _buffManager.GetBuffTagsRecorder(),
                _gridManager.LandPurchaseManager,
                _gridManager.GetMapObjectDictionary(),
                _orderManager,
                pactManager);
            // Stats wiring is skipped when the bootstrap returns no controller. In that case no
            // final-run snapshot provider is set on the GameStateManager.
            if (statsWindowController != null)
            {
                // The focus tag is the win condition's target tag only if the target is a TagCount
                // with an entry in TAG_SPRITE; otherwise it is "Cash". For example, a TagCount
                // target whose tag is missing from TAG_SPRITE falls back to "Cash".
                var focusTag = _gameStateManager.GetWinCondition().GetTargetValueCount() is TagCount targetCount
                               && RecordableTags.TAG_SPRITE.ContainsKey(targetCount.TagID)
                    ? targetCount.TagID
                    : "Cash";
                statsWindowController.SetRuntimeSources(
                    DeliveryDepositor.MainDepositor,
                    _buffManager.GetBuffTagsRecorder(),
                    recipeManagers,
                    focusTag);
                _gameStateManager.SetRunFinalStatsSnapshotProvider(
                    statsWindowController.CaptureFinalRunSnapshot);
            }

            // The executor is created in every mode. Mission rules, pact settings and resource
            // settings are added only in special missions, while GiveInitialResources runs for all
            // modes.
            _gameRuleExecutor = new GameRuleExecutor();
            if (GetCurrentGameMode() == GameMode.SpecialMission)
            {
                var missionType = GameStateManager.GetMissionType();
                var ruleInstanceCreator = new MissionRuleInstanceCreator();
                var missionRule = ruleInstanceCreator.CreateInstance(
                    missionType,
                    new MissionRuleContext(
                        _gameStateManager,
                        _gridManager,
                        _streamingLoader,
                        _orderManager,
                        pactManager,
                        _questManager,
                        recipeManagers,
                        _buffManager.GetBuffTagsRecorder()));
                _gameRuleExecutor.AddGameRules(missionRule);

                var (initResourcesSetting, initPactSetting) =
                    SpecialMissionMaster.CreateMissionSettings(missionType);
                if (initPactSetting != null)
                {
                    // Pact settings are set only when the mission master returns them, and they
                    // are read back just below through GetInitPactSettings.
                    _gameRuleExecutor.SetPactSetting(_pactUIManager, initPactSetting);
                }

                _gameRuleExecutor.AddInitResourcesSettings(initResourcesSetting);
            }

            _gameRuleExecutor.GiveInitialResources(
                _buffManager.GetBuffTagsRecorder(),
                _playerInventory,
                DeliveryDepositor.MainDepositor.GetRecorder());
            _gameStateManager.SetRuleExecutor(_gameRuleExecutor);

            var initPactSettings = _gameRuleExecutor?.GetInitPactSettings();
            await pactPool.InitializeAsync(ct);

            // With mission pact settings, an extra pool is created either from the master by
            // PoolID or as a take-N pool built from the listed pact names, choice count and take
            // count. It is initialized only if creation returned a pool.
            if (initPactSettings != null)
            {
                var specialMissionPactPool = initPactSettings.UseMasterPool
                    ? pactManager.CreatePoolFromMaster(initPactSettings.PoolID)
                    : pactManager.CreateTakeNPool(
                        initPactSettings.PoolID,
                        initPactSettings.GetPactNamesList(),
                        initPactSettings.ChoiceCount,
                        initPactSettings.TakeCount,
                        true);

                if (specialMissionPactPool != null)
                {
                    await specialMissionPactPool.InitializeAsync(ct);
                }
            }
            LogInitializationStep("Pact pool initialization");

            _pactUIManager.SetPactManager(pactManager);
            // The roll count view follows the main pool, not the special mission pool.
            _rollCountView.SetRollCountManager(pactPool.GetRollCountManager());

            // The lease system is built only when the UnlockLease perk feature is on; otherwise
            // the lease button is deactivated.
            if (PerkEffectService.IsFeatureEnabled("UnlockLease"))
            {
                // Lease instances are created for the run's patrons plus Gehenna, while the pool
                // config receives only the run's patrons.
                var patronsWithGehenna = patrons.Append(Patron.Gehenna).ToArray();
                var poolInstanceCreator = new LeaseInstanceCreator(
                    _inventoryDB,
                    _buffManager.GetBuffTagsRecorder(),
                    DeliveryDepositor.MainDepositor.GetRecorder());
                var pool = new LeasePool(
                    poolInstanceCreator.CreateInstances(patronsWithGehenna),
                    new LeasePoolConfig(patrons, 3),
                    new DefaultLeaseSelector());
                var leaseManager = new LeaseManager(
                    pool,
                    _gameStateManager.GetWinCondition(),
                    new DefaultProgressIncreaseCalculator());
                // Both subscriptions are bound to the GameStateManager's lifetime; one forwards
                // execution to game state and the other records a stat.
                leaseManager.OnExecuted
                    .Subscribe(_gameStateManager.OnLeaseExecuted)
                    .AddTo(_gameStateManager);
                leaseManager.OnExecuted
                    .Subscribe(_ => SteamStatsRecorder.RecordLeaseExecution())
                    .AddTo(_gameStateManager);
                _leaseUIManager.Initialize(leaseManager, _windowSwitcher, _landPurchaseInputManager);
                bool hadAcknowledgedLease = ZalraliaSaveDataAccessor.HasAcknowledgedLeaseFeature();
                // For a player who has not acknowledged leases, the first time the lease UI opens
                // records the acknowledgement (Take(1)), and the depletion guide is created. When
                // leases were already acknowledged, neither is set up.
                if (!hadAcknowledgedLease)
                {
                    _leaseUIManager.OnOpened
                        .Take(1)
                        .Subscribe(_ => ZalraliaSaveDataAccessor.AcknowledgeLeaseFeature())
                        .AddTo(this);

                    _leaseDepletionGuideRuntime = new LeaseDepletionGuideRuntime(
                        _inventoryDB,
                        _gameStateManager,
                        _leaseUIManager,
                        hadAcknowledgedLease,
                        this.GetCancellationTokenOnDestroy());
                }

                _leaseButton.Initialize();
            }
            else
            {
                _leaseButton.Deactivate();
            }

            // Sets DOTween capacity to 1250 tweeners and 625 sequences.
            DOTween.SetTweensCapacity(10 * 125, 5 * 125);
            // The copy-paste manager is added to the click action manager's object. It needs the
            // equip handler, inventory index, inventory window and the placer's put direction, so
            // it comes after all of those.
            var copyPasteInputManager = _clickActionManager.gameObject.AddComponent<CopyPasteInputManager>();
            copyPasteInputManager.Initialize(
                _equipActionHandler.GetCursorHitChecker(),
                gridManager.GetMapObjectDictionary(),
                _equipActionHandler,
                _playerInventory.GetDB(),
                _playerInventory.GetIndex().GetCellIndex(),
                _inventoryWindow,
                PlayerAnimationController.Instance,
                _gridManager.MapObjectPlacer.PutDirection);
            _manualUIManager.Initialize();

            // Tip hooks are installed only for tips not yet shown, using the grid's placer and
            // wand skill executor.
            SetupInGameTipEvents(gridManager);

            if (GetCurrentGameMode() == GameMode.TutorialGame)
            {
                // In the tutorial, the tutorial is started and then subscribed to the events of
                // most gameplay services built above, including the copy-paste manager created
                // just before.
                _inGameTutorialManager.TutorialStart();
                _inGameTutorialManager.SubscribeEvents(
                    _sleepController,
                    _pauseController,
                    _mapObjectVacuumer,
                    _gridManager,
                    DeliveryDepositor.MainDepositor,
                    _gridManager.LandPurchaseManager,
                    _orderManager,
                    _questManager,
                    onCompleteCraftExecutor,
                    copyPasteInputManager
                );
            }

            LogInitializationStep("SceneInitializeAsync complete");
        }

        /// <summary>
        /// Second startup phase. Input stays blocked through the entry animation, timer display and
        /// run recording start, and is released just before the welcome UI and timers.
        /// </summary>
        protected override async UniTask DoAfterWipeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            SteamStatsRecorder.RecordMomokoFall();
            await _entryAnimation.PlayAnimationAsync(ct);
            if (_streamingLoader != null)
            {
                // Streaming runs in the background with the destroy token rather than ct, so it
                // keeps going after this method returns. Clearing the field prevents a second
                // start.
                _streamingLoader.RunAsync(this.GetCancellationTokenOnDestroy()).Forget();
            }
            _streamingLoader = null;

            // In the tutorial, except in Exhibition builds, the timer and lease display is
            // replaced by a one-second wait. RequestTimerInitializeAnim can run it later.
            if (ShouldDeferTutorialTimerAndProgress())
            {
                await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: ct);
            }
            else
            {
                await TimerInitializeAnim(ct);
            }

            await _entryAnimation.ExitFromHole(ct);
            // Begins the session prepared in the first phase; the token is checked again before
            // input is released.
            await RunRecordingRuntime.BeginPreparedGameAsync(_runRecordingSession, ct);
            ct.ThrowIfCancellationRequested();
            ReleaseStartupMovementBlock();
            PlayerActionMap.Instance.Enable();
            // Re-enables the EventSystem captured when input was gated off, then drops the
            // reference.
            EventSystemInputGate.SetRequestedEnabled(_eventSystem, true);
            _eventSystem = null;
            if (GetCurrentGameMode() == GameMode.TutorialGame)
            {
                await _welcomeUIController.StartDisplay(ct);
            }
            else
            {
                // Outside the tutorial, the welcome UI component is destroyed instead of shown.
                // Either way, StartTimer runs last.
                Destroy(_welcomeUIController);
            }

            StartTimer();
        }
        /// <summary>
        /// Creates the player inventory window and binds input to it before opening it.
        /// </summary>
        UI.SelectableWindow.ISelectableWindows.InventoryWindow CreateInventoryWindow(
            WindowSwitcher switcher,
            LayoutGroup layoutGroup,
            PlayerInventoryCellComponents cellComponents)
        {
            // The window is built and opened with the fixed cell count from ZALRALIAParamLimits, so
            // every slot exists from the start.
            var inventoryCount = Player.ZALRALIAParamLimits.INVENTORY_CELL_COUNT;
            var window = new UI.SelectableWindow.ISelectableWindows.InventoryWindow(
                switcher,
                layoutGroup,
                inventoryCount,
                cellComponents);
            window.InitializeInput(_inventoryInputView);
            window.Open(inventoryCount);
            return window;
        }

        /// <summary>
        /// Shows the timer text and then the norma count text. The lease button is activated only
        /// outside the tutorial and only when UnlockLease is enabled.
        /// </summary>
        async UniTask TimerInitializeAnim(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // show timer
            await _gameStateManager.SetTimerTextAsync(ct);
            await _gameStateManager.SetNormaCountTextAsync(ct);

            // 解放済み: チュートリアル以外はペイメントを表示
            if (GetCurrentGameMode() != GameMode.TutorialGame
                && PerkEffectService.IsFeatureEnabled("UnlockLease"))
            {
                await _leaseButton.Activate(ct);
            }
        }

        /// <summary>
        /// True only in the tutorial mode on a build that is not Exhibition; DoAfterWipeAsync uses
        /// it to defer the timer display.
        /// </summary>
        bool ShouldDeferTutorialTimerAndProgress()
        {
            return GetCurrentGameMode() == GameMode.TutorialGame
                && BuildDefinition.CurrentBuild != BuildDefinition.BuildType.Exhibition;
        }


        /// <summary>
        /// Runs the timer display with this component's destroy token and returns true once it
        /// completes; cancellation surfaces as an exception instead.
        /// </summary>
        public async UniTask<bool> RequestTimerInitializeAnim()
        {
            var ct = this.GetCancellationTokenOnDestroy();
            await TimerInitializeAnim(ct);
            return true;
        }

        /// <summary>
        /// Starts the game state, tax, buff and order timers, then notifies the rule executor. The
        /// tax controller and executor are skipped if they were never created.
        /// </summary>
        public void StartTimer()
        {
            _gameStateManager.StartTimer();
            _taxRuntimeController?.StartRuntime();
            _buffManager.StartTimer();
            _orderTimer.StartTimer(_gameStateManager);
            _gameRuleExecutor?.OnStartGame();
        }

        void SetupInGameTipEvents(GridManager gridManager)
        {
            if (!InGameTipNotifier.HasShown("ExitShare"))
            {
                // The share-available callback tries to show the ExitShare tip once each time it
                // fires.
                gridManager.MapObjectPlacer.TransporterSummonProcessor.SetOnShareAvailable(() =>
                {
                    InGameTipNotifier.TryShowOnce(
                        InGameTipRequest.FromTipsId("ExitShare", null, "TipsExitShare"),
                        TipsPresentation.Pause);
                });
            }

            if (!InGameTipNotifier.HasShown("WandSkill"))
            {
                // The subscription stays active until the WandSkill tip has been shown.
                _wandSkillTipSubscription = gridManager.WandSkillExecutor.OnSetSkill
                    .Subscribe(_ =>
                    {
                        // The subscription is removed when the tip shows now or was already shown.
                        // If TryShowOnce returns false and the tip is still unshown, the
                        // subscription stays so a later skill set can try again.
                        var canRemoveSubscription = InGameTipNotifier.TryShowOnce(
                                InGameTipRequest.FromTipsId("WandSkill", null, "Wand"),
                                TipsPresentation.Pause)
                            || InGameTipNotifier.HasShown("WandSkill");
                        if (!canRemoveSubscription)
                        {
                            return;
                        }

                        _wandSkillTipSubscription?.Dispose();
                        _wandSkillTipSubscription = null;
                    });
            }
        }

        GameMode GetCurrentGameMode()
        {
            return StaticStateHolders.CurrentGameMode.Get;
        }

        void ResetInitializationTimeLog()
        {
        }

        void LogInitializationStep(string stepName)
        {
        }

        /// <summary>
        /// Releases the movement block if startup never reached DoAfterWipeAsync. It also disposes
        /// the lease guide, equip handler and wand tip subscription; each is nulled so nothing is
        /// disposed twice.
        /// </summary>
        void OnDestroy()
        {
            ReleaseStartupMovementBlock();
            _leaseDepletionGuideRuntime?.Dispose();
            _leaseDepletionGuideRuntime = null;
            _equipActionHandler?.Dispose();
            _equipActionHandler = null;
            _wandSkillTipSubscription?.Dispose();
            _wandSkillTipSubscription = null;
        }

        /// <summary>
        /// Safe to call repeatedly, because the token is nulled after its first dispose.
        /// </summary>
        void ReleaseStartupMovementBlock()
        {
            _startupMovementBlock?.Dispose();
            _startupMovementBlock = null;
        }
    }
}
