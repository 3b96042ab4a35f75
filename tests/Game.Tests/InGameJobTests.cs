// Tests: in-game jobs (run state and win condition, world generation, input, placing, harvesting, crafting,
// conveyors, inventory, orders and delivery) through the game's own classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AddressableSystems;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items.Delivery;
using Items.Inventory;
using Items.Orders.OrderManagerHelpers;
using Items.Tag;
using Items.ValueCountSettings;
using R3;
using UnityEngine;
using Utility.SaveData;
using Xunit;
using static Game.Tests.TestFrames;

namespace Game.Tests
{
    public class InGameJobTests
    {
        private static void FreshRun()
        {
            EngineLoop.Reset();
            Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH",
                Path.Combine(Path.GetTempPath(), "ingame-" + Guid.NewGuid().ToString("N")));
            ZalraliaSaveDataAccessor.Initialize();
            // The run recorder's static reset that the engine runs at the start of each play session.
            typeof(RunHistory.RunRecordingRuntime).GetMethod("ResetRuntimeService",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
        }

        // The main delivery box of a run: its recorder holds the run's tags (Cash, Roller, ...).
        private static DeliveryDepositor CreateMainDeliveryBox()
        {
            Await(TagDB.InitializeAsync(CancellationToken.None));
            var box = new GameObject("DeliveryBox");
            var depositor = box.AddComponent<DeliveryDepositor>();
            depositor.Initialize(new Map.MapObjects.PureClass.UniqueObjects.DeliveryDepositorExecutors(
                box.AddComponent<OnDepositConvertTagExecutor>(),
                box.AddComponent<OnDepositRecordExecutor>(),
                box.AddComponent<OnDepositLotteryExecutor>()), true);
            DeliveryDepositor.SetMainDepositor(depositor);
            return depositor;
        }

        private sealed class OrderBoard : Items.Orders.IOrderGameEndHandler
        {
            public bool Stopped;
            public void StopAcceptingOrdersForGameEnd() => Stopped = true;
            public void HideOrderUIForResult() { }
        }

        // The in-game scene's game state object, initialized as InGameSceneInitializer does it.
        private static GameStateManager CreateGameState(OrderBoard board, GameMode mode = GameMode.NormalGame)
        {
            GameState.StaticStateHolders.CurrentGameMode.Set(mode);
            GameState.StaticStateHolders.CurrentDifficulty.Set(Difficulty.NewCustomer);
            var go = new GameObject("GameStateManager");
            var manager = go.AddComponent<GameStateManager>();
            var ui = Wire(go.GetComponent<UI.GameStateUIManager>());
            // The pact window of the scene, closed (its object inactive) until a repayment opens it.
            var pactWindow = new GameObject("PactWindow");
            pactWindow.SetActive(false);
            SetField(ui, "_pactUIManager", pactWindow.AddComponent<UI.SelectableWindow.Managers.PactUIManager>());
            var progress = new GameObject("ProgressIndicator").AddComponent<UI.ProgressIndicatorUIManager>();
            Wire(progress);
            // The indicator row holds one template image that is cloned per repayment step.
            var row = (Component)progress.GetType().GetField("_gridLayout",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(progress);
            new GameObject("Indicator").AddComponent<UnityEngine.UI.Image>().transform.SetParent(row.transform);
            SetField(manager, "_progressIndicatorUI", progress);
            var session = Await(RunHistory.RunRecordingRuntime.PrepareCurrentGameSessionAsync(CancellationToken.None));
            manager.Initialize(session, board);
            return manager;
        }

        // Rules of the repayment clock: each repayment raises the cash target, the run is won at the target
        // progress, the timer shows the time left and the time is over at the limit.
        [Fact]
        public void WinCondition_RepaymentsRaiseTheTargetUntilWon_AndTimeRunsOutAtTheLimit()
        {
            var win = new WinCondition(Difficulty.NewCustomer);
            Assert.Equal(10, win.GetTargetCount());
            Assert.Equal(("Cash", 10), win.GetTargetTagCount());
            Assert.False(win.CanProgressGame(9));
            Assert.True(win.CanProgressGame(10));

            var targets = new List<int>();
            while (!win.IsWon())
            {
                win.AddProgress();
                targets.Add(win.GetTargetCount());
            }
            Assert.Equal(5, win.CurrentProgress);
            Assert.Equal(new[] { 30, 50, 70, 90, 110 }, targets);
            Assert.Equal(WinCondition.CalcTargetCount(Difficulty.NewCustomer, 5), win.GetTargetCount());
            Assert.Empty(win.GetRemainingRequirementSprites());

            var timer = new GameState.Timer(null, win);
            Assert.Equal("30:00", timer.GetTimerText());
            win.UpdateElapsedTime(1799.5f);
            timer.UpdateElapsedTime(1800f - 125.7f);
            Assert.Equal("02:05", timer.GetTimerText());
            Assert.False(win.IsTimeOver());
            win.UpdateElapsedTime(0.5f);
            Assert.True(win.IsTimeOver());
        }

        // The run's game state. Cash delivered into the main delivery box repays the loan step by step
        // in one check; the last repayment clears the run and orders stop for the end.
        [Fact]
        public void GameState_DeliveredCashRepaysEveryStep_AndClearsTheRun()
        {
            FreshRun();
            var board = new OrderBoard();
            var manager = CreateGameState(board);
            Assert.Same(manager, GameStateManager.Instance);
            var box = CreateMainDeliveryBox();
            var recorder = box.GetRecorder();
            Assert.Same(recorder, manager.GetTagsRecorder());
            manager.StartTimer();
            Assert.True(manager.IsPlayingGame());
            var stamps = recorder.GetCount("Stamp");

            recorder.AddRecord(new TagCount("Cash", 9));
            manager.CheckWinCondition();
            Assert.Equal(0, manager.GetCurrentProgress());

            // 10 + 30 + 50 + 70 + 90 repays all five steps at once.
            recorder.AddRecord(new TagCount("Cash", 241));
            manager.CheckWinCondition();
            Assert.Equal(5, manager.GetCurrentProgress());
            Assert.Equal(0, recorder.GetCount("Cash"));
            Assert.Equal(stamps + 5, recorder.GetCount("Stamp"));
            Assert.True(manager.IsEndingGame());
            Assert.False(manager.IsPlayingGame());
            Assert.True(board.Stopped);
        }

        // World generation from the grid creation tables. The start block takes an initial-land biome and
        // only the harvestable stages active at distance 0; far blocks roll the far stage, and an expansion rule
        // that always follows the neighbour copies its biome.
        [Fact]
        public void GridPlanner_PicksBiomesAndHarvestablesByTheCreationTables()
        {
            var repository = Map.GridManagerHelpers.GridCreationMasterCsvLoader.Parse(new Dictionary<string, string>
            {
                ["BiomeHarvestableSpawnTable"] = "Biome,Stage,Slot,HarvestableType,Count,Weight\n" +
                    "Swamp,Near,1,Tree,3,1\nSwamp,Near,2,Tree,2,1\nSwamp,Far,1,IronRock,4,1\n" +
                    "Forest,Near,1,LemonTree,1,1\n",
                ["HarvestableStageActivationTable"] = "Stage,MinDistance,MaxDistance,ActivateWeight,InactivateWeight\n" +
                    "Near,0,2,1,0\nNear,3,,0,1\nFar,0,2,0,1\nFar,3,,1,0\n",
                ["BiomeSelectionTable"] = "Biome,Weight\nSwamp,1\nForest,1\n",
                ["BiomeExpansionRuleTable"] = "SelectionSource,Weight\nAdjacentBiome,1\n",
                ["InitialLandSelectionRuleTable"] = "RuleID,BasePointCount,SelectionMethod\nDefault,1,RandomWithoutReplacement\n",
                ["InitialLandCandidateTable"] = "RuleID,Biome,Weight\nDefault,Swamp,1\n",
                ["TutorialParentGridTable"] = "RuleType,AddressX,AddressY,Biome,Weight\nFallback,,,Forest,1\n",
                ["TutorialFixedObjectTable"] = "AddressX,AddressY,ObjectKind,ObjectID,Count,PlacementMode,ChildX\n",
                ["PlacementRuleTable"] = "RuleID,EdgeExclusionWidth,HarvestableExclusionRadius,CenterExclusionRadius\nDefault,0,0,0\n",
            });

            var start = Map.GridManagerHelpers.GridDataPlanner.CreateInitialPointFromInitialLandRule(repository);
            Assert.Equal(Map.Biome.BiomeType.Swamp, start.biomeType);
            Assert.Equal(new Dictionary<Harvestable.HarvestableType, int> { [Harvestable.HarvestableType.Tree] = 5 },
                start.harvestableInfo);

            var far = new Dictionary<Harvestable.HarvestableType, int> { [Harvestable.HarvestableType.Tree] = 9 };
            Map.GridManagerHelpers.GridDataPlanner.SelectHarvestableData(repository, Map.Biome.BiomeType.Swamp, far, 4);
            Assert.Equal(new Dictionary<Harvestable.HarvestableType, int> { [Harvestable.HarvestableType.IronRock] = 4 }, far);

            Assert.Equal(Map.Biome.BiomeType.Forest, Map.GridManagerHelpers.GridDataPlanner.SelectBiomeAdjacentGrid(
                new[] { Map.Biome.BiomeType.Forest }, repository));
            Assert.Throws<ArgumentException>(() => Map.GridManagerHelpers.GridDataPlanner.SelectBiomeAdjacentGrid(
                Array.Empty<Map.Biome.BiomeType>(), repository));
        }

        // The action maps. One map is active at a time; a key reaches the player map only while it is the
        // active one and no operation block holds it off.
        [Fact]
        public void ActionMaps_OnlyTheActiveUnblockedMapTakesInput()
        {
            EngineLoop.Reset();
            var player = Input.PlayerAction.PlayerActionMap.Instance;
            var menu = player.GetMenuAction();
            var mouse = UnityEngine.InputSystem.Mouse.current;
            bool Click()
            {
                mouse.rightButton.SetPressed(true);
                EngineLoop.Step();
                var pressed = menu.WasPressedThisFrame();
                mouse.rightButton.SetPressed(false);
                EngineLoop.Step();
                return pressed;
            }

            Input.ActionMapSwitcher.Instance.EnablePlayerMap();
            Assert.True(player.IsEnable());
            Assert.True(Click());

            Input.ActionMapSwitcher.Instance.EnableUIMap();
            Assert.False(player.IsEnable());
            Assert.True(Input.UIAction.UIActionMap.Instance.IsEnable());
            Assert.False(Click());

            Input.ActionMapSwitcher.Instance.EnablePlayerMap();
            Assert.False(Input.UIAction.UIActionMap.Instance.IsEnable());
            var outer = player.AcquireOperationBlock();
            var inner = player.AcquireOperationBlock();
            outer.Dispose();
            outer.Dispose();
            Assert.False(player.IsEnable());
            Assert.False(Click());
            inner.Dispose();
            Assert.True(player.IsEnable());
            Assert.True(Click());
            Input.ActionMapSwitcher.Instance.DisableAllMaps();
        }

        // The hide-UI key: the first press hides the game's canvases (except those kept), the next shows them again.
        [Fact]
        public void CanvasHider_FirstPressHidesTheCanvases_AndTheNextShowsThem()
        {
            EngineLoop.Reset();
            var hider = new GameObject("HUD").AddComponent<UI.CanvasHider>();
            var hud = hider.GetComponent<Canvas>();
            var kept = new GameObject("Kept").AddComponent<Canvas>();
            kept.transform.SetParent(hider.transform);
            SetField(hider, "_noHideCanvas", new List<Canvas> { kept });

            hider.SwitchCanvasActivation(default);
            Assert.False(hud.enabled);
            Assert.True(kept.enabled);
            hider.SwitchCanvasActivation(default);
            Assert.True(hud.enabled);
        }

        private sealed class PlacedFam : Map.MapObjects.PureClass.MapObject
        {
            public PlacedFam(GameObject pivot) : base(new Map.MapObjects.MapObjectParameters("Worker", pivot)) { }
        }

        // Vacuuming a placed fam. It leaves the map and its summon catalyst goes back into the inventory,
        // but only on the player's own land and only when the inventory has room.
        [Fact]
        public void Vacuum_ReturnsTheSummonCatalyst_OnlyFromOwnLandWithRoom()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            // The run's fam parameters, as the scene initializer builds them before the map.
            new Fams.EditIfFamAdd.FamMaster();
            new Fams.ParamModification.FamParamInstanceCreator().CreateInstance();
            var conveyors = new GameObject("Conveyors").AddComponent<Map.FieldItem.ConveyorTransportManager>();
            conveyors.Initialize(address => new Vector3(address.x, 0, address.y));
            var inventory = new InventoryManager("Player", 1, 99, false);
            inventory.GetDepositor().Deposit("Summon-Worker", 99);

            var ownLand = false;
            var pivot = new GameObject("WorkerPivot");
            var fam = new PlacedFam(pivot);
            var destroyer = pivot.AddComponent<Fams.Summon.UnSummon.FamDestroyer>();
            destroyer.famSummonPropertyKeeper = new Fams.FamSummonPropertyKeeper("Summon-Worker", new Vector2Int(3, 4), () => ownLand);
            destroyer.SetReturnToPool(fam, null);

            Assert.Equal("None", destroyer.PickUpAndGetItemID(inventory.GetDepositor(), conveyors));
            ownLand = true;
            // The one cell is full, so the fam stays.
            Assert.Equal("None", destroyer.PickUpAndGetItemID(inventory.GetDepositor(), conveyors));
            Assert.True(pivot);

            inventory.GetWithdrawer().Withdraw("Summon-Worker", 1);
            Assert.Equal("Summon-Worker", destroyer.PickUpAndGetItemID(inventory.GetDepositor(), conveyors));
            Assert.Equal(99, inventory.GetDB().GetCount("Summon-Worker"));
            Assert.False(pivot);
            Assert.Equal("None", destroyer.PickUpAndGetItemID(inventory.GetDepositor(), conveyors));
        }

        // The grid connects the objects put beside each other on its map-object dictionary, so a worker
        // facing a tree strikes it on its own and gets its drops; removing the worker disconnects the tree's side.
        [Fact]
        public void Grid_ConnectsAWorkerBesideAHarvestable_AndDisconnectsItOnRemoval()
        {
            // xunit waits for each async void begun under its context; R3's sequential SubscribeAwait (the IO
            // connection subscriptions) runs one for the grid's life, as Unity's player loop would.
            SynchronizationContext.SetSynchronizationContext(null);
            FreshRun();
            var state = CreateGameState(new OrderBoard());
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            if (Harvestable.HarvestableDB.Instance == null) new Harvestable.HarvestableDB();
            new Fams.EditIfFamAdd.FamMaster();
            new Fams.ParamModification.FamParamInstanceCreator().CreateInstance();
            new InventoryManager(new UI.SelectableWindow.ISelectableWindows.InventoryWindow(null,
                new GameObject("Cells").AddComponent<UnityEngine.UI.VerticalLayoutGroup>(), 11, (UI.SelectableWindow.Cell.CellComponents)null));
            // The InGame scene's grid objects and the serialized fields it sets.
            var switcher = new GameObject("WindowSwitcher").AddComponent<UI.SelectableWindow.WindowSwitcher>();
            switcher.Initialize();
            var inventoryUI = Wire(new GameObject("InventoryUI").AddComponent<UI.SelectableWindow.Managers.InventoryUIManager>());
            SetField(inventoryUI, "_layoutGroup", new GameObject("Cells").AddComponent<UnityEngine.UI.VerticalLayoutGroup>());
            inventoryUI.SetSwitcher(switcher);
            var gridObject = new GameObject("GridManager");
            gridObject.AddComponent<Map.Tilemaps.TilemapManager>();
            var grid = Wire(gridObject.AddComponent<Map.GridManager>());
            SetField(grid, "_previewManager", Wire(new GameObject("Preview").AddComponent<UI.Cursor.Preview.PutPreviewManager>()));
            SetField(grid, "_transporterExitRangeView", Wire(new GameObject("ExitRange").AddComponent<Map.MapObjects.Mono.Fam.CarryingRangeMono>()));
            SetField(grid, "_invUIManager", inventoryUI);
            SetField(grid, "_globalHarvestRecorder", Wire(new GameObject("Harvests").AddComponent<Stats.GlobalHarvestRecorder>()));
            // GridManager.Initialize runs; the prefab loads after it find no prefabs (editor data).
            Assert.Throws<InvalidOperationException>(() => Await(grid.InitializeAsync(CancellationToken.None, GameMode.NormalGame, state)));
            var land = Await(grid.CreateParentGrid(Vector2Int.zero, Map.Biome.BiomeType.Forest, CancellationToken.None,
                Wire(new GameObject("ChildGridCube").AddComponent<Map.MapObjects.Mono.ChildGridCubeMono>()).gameObject));

            // The prefabs' pivots: an IO effect child, and the parts the tree and the worker read.
            GameObject Pivot<T>(string name) where T : Component
            {
                var pivot = Wire(new GameObject(name).AddComponent<T>()).gameObject;
                Wire(new GameObject("IOEffect").AddComponent<Map.MapObjects.Mono.Port.IOEffectMono>()).transform.SetParent(pivot.transform);
                return pivot;
            }
            var workerPivot = Pivot<Map.MapObjects.Mono.Fam.InOutArrowMono>("Worker");
            Wire(new GameObject("Progress").AddComponent<Map.MapObjects.Mono.Fam.WorkingProgressUI>()).transform.SetParent(workerPivot.transform);
            var tree = new Harvestable.HarvestableObjectFactory(Harvestable.HarvestableType.Tree, null, grid.ConveyorTransportManager)
                .Create(Pivot<Sounds.HarvestableSEPlayer>("Tree"));
            var worker = (Map.MapObjects.PureClass.FamObjects.WorkerObject)Map.MapObjects.PureClass.FamObjects.Factories.FamFactoryRegistry
                .Create(Fams.EditIfFamAdd.FamType.Worker, workerPivot, inventoryUI, Map.Directions.Direction4.East);
            tree.MoveToGrid(land.GetChildGrid(new Vector2Int(12, 12)));
            grid.GetMapObjectDictionary().AddNew(tree);
            worker.MoveToGrid(land.GetChildGrid(new Vector2Int(11, 12)));
            grid.GetMapObjectDictionary().AddNew(worker);
            for (var frame = 0; frame < 600; frame++) EngineLoop.Step();

            Assert.True(worker.GetInventory().GetDB().GetCount("Wood") > 0);
            var connections = typeof(Map.MapObjects.PureClass.ConnectableObject).GetField("connections",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var treeWest = () => ((ValueTuple<Map.MapObjects.PureClass.ConnectableObject, Map.MapObjects.IOPort.IOType>[])connections.GetValue(tree))[0];
            Assert.Same(worker, treeWest().Item1);
            UnityEngine.Object.Destroy(worker.pivot);
            EngineLoop.Step();
            Assert.Null(treeWest().Item1);
        }

        // A harvestable hit from its output side. Damage below the toughness is stored; each full
        // toughness produces one common drop into the drop queue, and the carry-over starts the next one.
        [Fact]
        public void Harvestable_DamageAccumulatesIntoDropsOnItsOutputSide()
        {
            EngineLoop.Reset();
            var ports = new Map.MapObjects.IOPort.IOPorts { east = Map.MapObjects.IOPort.IOType.HarvestableOutput };
            var parameters = new Harvestable.HarvestableManagerHelper.HarvestableParameters(Harvestable.HarvestableType.Tree, 10, 0f,
                new Harvestable.DropTableData("Wood", 2), new Harvestable.DropTableData("GoldenWood", 1));
            var tree = new Harvestable.HarvestableManager(new GameObject("TreePivot"), ports, parameters);
            var drops = tree.GetResourceProducer().dropQueue;

            Assert.Equal((0.4f, 0), tree.GotAttack(Map.Directions.Direction4.East, 4f));
            Assert.Empty(drops);
            // 4 stored + 25 = two produces at once, 9 carried.
            var (bar, produced) = tree.GotAttack(Map.Directions.Direction4.East, 25f);
            Assert.Equal(2, produced);
            Assert.Equal(0.9f, bar, 3);
            Assert.Equal((Map.Directions.Direction4.East, "Wood", 4), Assert.Single(drops));
            Assert.Equal(1, tree.GotAttack(Map.Directions.Direction4.East, 1f).Item2);
            Assert.Equal(3, tree.GetPropertyKeeper().GetHarvestedCount());
            Assert.Equal(0, tree.GetPropertyKeeper().GetCritHarvestedCount());
        }

        // Recipes from the RecipeDefinition table. Initial recipes go to their crafter's list, the rest
        // wait until unlocked; a crafter takes a recipe ID only once, and a replacement keeps the slot.
        [Fact]
        public void Recipes_FromTheMasterTable_FillEachCraftersList()
        {
            EngineLoop.Reset();
            // Recipe keys are checked against the item and tag tables loaded at boot.
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            Await(TagDB.InitializeAsync(CancellationToken.None));
            var content = Path.Combine(Path.GetTempPath(), "ingame-recipes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "InGameJobRecipes.csv"),
                "RecipeID,Crafter,Init,ResultType,ResultKey,ResultCount,IngType0,IngKey0,IngCount0,IngType1,IngKey1,IngCount1,IngType2,IngKey2,IngCount2,IngType3,IngKey3,IngCount3,RequireTime\n" +
                "CrafterNoneTag,Crafter,x,Item,None,0,Tag,None,0,,,,,,,,,,0\n" +
                "SummonerNoneTag,Summoner,x,Item,None,0,Tag,None,0,,,,,,,,,,0\n" +
                "SmelterNoneTag,Smelter,x,Item,None,0,Tag,None,0,,,,,,,,,,0\n" +
                "CaretakerNoneTag,Caretaker,x,Item,None,0,Tag,None,0,,,,,,,,,,0\n" +
                "FarmerNoneTag,Farmer,x,Item,None,0,Tag,None,0,,,,,,,,,,0\n" +
                "SummonWorker,Summoner,x,Item,Summon-Worker,1,Item,Jade,2,,,,,,,,,,4\n" +
                "ConveyorPack,Crafter,,Item,Summon-Conveyor,2,Item,Summon-Worker,3,Tag,Cash,10,,,,,,,6.5\n");
            var previous = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
            Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
            Items.Craft.RecipeMasterRepository repository;
            try
            {
                repository = Await(Items.Craft.RecipeMasterCsvLoader.LoadAsync(CancellationToken.None, "InGameJobRecipes"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previous);
            }

            var recipes = new Items.Craft.RecipesDict(repository.GetAll(), repository.CreateRecipes());
            var summoner = new Items.Craft.CraftRecipeManager(Items.Craft.CrafterKind.Summoner, recipes);
            var crafter = new Items.Craft.CraftRecipeManager(Items.Craft.CrafterKind.Crafter, recipes);
            Assert.Equal(new[] { "SummonerNoneTag", "SummonWorker" }, summoner.GetRecipes().Select(recipe => recipe.RecipeID));
            var worker = summoner.GetRecipes()[1];
            Assert.Equal(new[] { ("Jade", 2) }, worker.GetDemandItems().Select(item => (item.ItemID, item.Count)));
            Assert.Equal(4f, worker.RequireTime);
            Assert.Equal(new[] { "CrafterNoneTag" }, crafter.GetRecipes().Select(recipe => recipe.RecipeID));

            var gear = recipes.UnavailableRecipes[Items.Craft.CrafterKind.Crafter]["ConveyorPack"];
            Assert.Equal(6.5f, gear.RequireTime);
            Assert.Equal(new[] { ("Cash", 10) }, gear.GetDemandTags().Select(tag => (tag.TagID, tag.Count)));
            Assert.True(crafter.TryAddRecipe(gear));
            Assert.False(crafter.TryAddRecipe(gear));
            Assert.True(crafter.TryReplaceRecipe("CrafterNoneTag", worker));
            Assert.Equal(new[] { "SummonWorker", "ConveyorPack" }, crafter.GetRecipes().Select(recipe => recipe.RecipeID));
            Assert.False(crafter.TryReplaceRecipe("Missing", gear));
        }

        // A worker's output side pushing the items of an inventory, one a pull.
        private sealed class InventoryOutput : Map.FieldItem.IConveyorSlotPusher
        {
            public readonly InventoryManager Inventory = new InventoryManager("Output", 1, 99, false);
            public Map.FieldItem.PushResult Push(bool isPullerEmpty, float movementAmount) =>
                Map.FieldItem.ConveyorSlotPushUtil.PushFromInventory(isPullerEmpty, Inventory);
        }

        // The scene's pool of item views on belts.
        private static void CreateSlotViewPool()
        {
            var viewPrefab = new GameObject("SlotView");
            viewPrefab.AddComponent<SpriteRenderer>();
            viewPrefab.AddComponent<Map.FieldItem.ConveyorSlotView>();
            SetField(new GameObject("SlotViewPool").AddComponent<Map.FieldItem.ConveyorSlotViewPool>(),
                "_conveyorSlotViewPreviewPrefab", viewPrefab.GetComponent<Map.FieldItem.ConveyorSlotView>());
        }

        // Two conveyor cells in a row. Items taken from the feeding output travel through both cells'
        // slots at the conveyor speed and wait at the last cell's terminal slot until something takes them.
        [Fact]
        public void Conveyors_CarryItemsCellToCellAtTheirSpeed()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            var source = new InventoryOutput();
            source.Inventory.GetDepositor().Deposit("Wood", 2);
            var first = new Map.FieldItem.ConveyorRouteCell(new Vector2Int(0, 0), Map.Directions.Direction4.East,
                Fams.EditIfFamAdd.FamType.Conveyor, Vector3.zero, null);
            var last = new Map.FieldItem.ConveyorRouteCell(new Vector2Int(1, 0), Map.Directions.Direction4.East,
                Fams.EditIfFamAdd.FamType.Conveyor, Vector3.right, null);
            CreateSlotViewPool();
            first.SetPullSource(source, Map.Directions.RelativeDirection.Back);
            last.SetPullSource(first, Map.Directions.RelativeDirection.Back);

            // 2 items a second is 0.2 slot a frame at 50 frames a second.
            var frames = 0;
            while (last.CheckTerminalItemID() != "Wood" && frames < 1000)
            {
                frames++;
                foreach (var cell in new[] { last, first })
                {
                    Assert.Equal(0.2f, cell.PrepareMovementBudget(frames, null, 2f, 0.02f), 3);
                    cell.ConsumeMovementBudget();
                }
            }
            Assert.InRange(frames, 20, 60);
            Assert.Equal(0, source.Inventory.GetDB().GetCount("Wood"));
            var delivered = last.Push(true, 1f);
            Assert.Equal(("Wood", 1), (delivered.ItemId, delivered.Count));
            Assert.Equal(0, last.Push(false, 1f).Count);
        }

        // A device at a belt end that takes each item the belt hands it while open.
        private sealed class TerminalInput : Map.FieldItem.IConveyorSlotPullerIOConnection
        {
            public bool IsOpen;
            public int Received;
            public bool[] PullDirections => null;
            public void SetPullDirections() { }
            public void Pull(Map.FieldItem.IConveyorSlotPusher pullSource, float pullDistance = 1f) =>
                Received += pullSource.Push(IsOpen, pullDistance).Count;
        }

        // A belt faster than one slot a frame moves in passes of one slot, the terminal taking an item before
        // each pass, so a full belt at 23 items a second (1.9 slots a frame) hands over two items a frame.
        [Fact]
        public void Conveyors_FastBeltHandsItsTerminalAnItemEveryPass()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            new Fams.EditIfFamAdd.FamMaster();
            new Fams.ParamModification.FamParamInstanceCreator().CreateInstance();
            Fams.ParamModification.FamParamsManager.Instance.TryGetParam(Fams.EditIfFamAdd.FamType.Conveyor2,
                Fams.ParamModification.FamParamName.TransportCountPerSec, out var speed);
            speed.ApplyPermanentAdd(15f);
            var source = new InventoryOutput();
            source.Inventory.GetDepositor().Deposit("Wood", 20);
            var cell = new Map.FieldItem.ConveyorRouteCell(new Vector2Int(0, 0), Map.Directions.Direction4.East,
                Fams.EditIfFamAdd.FamType.Conveyor2, Vector3.zero, null);
            CreateSlotViewPool();
            cell.SetPullSource(source, Map.Directions.RelativeDirection.Back);
            var terminal = new TerminalInput();
            var plan = new Map.FieldItem.ConveyorTransportPlan();
            plan.Rebuild(new[] { cell }, new Map.FieldItem.ConveyorTransportConnection[0],
                new[] { new Map.FieldItem.ConveyorTerminalConnection(cell, cell, terminal) });
            var updater = new GameObject("Conveyors").AddComponent<Map.FieldItem.ConveyorTransportUpdater>();
            updater.Initialize();
            updater.SetRoute(plan);

            // The terminal stays closed until the belt is full.
            for (var i = 0; i < 30; i++) EngineLoop.Step();
            terminal.IsOpen = true;
            EngineLoop.Step();
            EngineLoop.Step();
            Assert.Equal(4, terminal.Received);
        }

        // Rules of the run: the clock only runs out in play. Time left at zero during loading ends nothing; once the
        // timer starts, the next frame's check loses the run and orders stop.
        [Fact]
        public void GameState_TimeUpLosesTheRunOnlyOncePlayHasStarted()
        {
            FreshRun();
            var board = new OrderBoard();
            var manager = CreateGameState(board);
            Assert.True(manager.DebugSetRemainingTime(0f));
            EngineLoop.Step();
            Assert.False(manager.IsEndingGame());
            Assert.False(board.Stopped);

            manager.StartTimer();
            EngineLoop.Step();
            Assert.True(manager.IsEndingGame());
            Assert.True(board.Stopped);
            Assert.Equal(0f, manager.GetRemainingTime());
        }

        private sealed class Window : IPauseSource
        {
            public void Pause(IPauseSource source) { }
            public void ExitPause(IPauseSource source) { }
        }

        // Rules of pause and sleep: the run's clock holds while any window pauses it, and a sleep speed asked for
        // during the pause applies once the last pause lifts.
        [Fact]
        public void GameState_PausesHoldTheClock_AndSleepSpeedAppliesAfterTheLastOne()
        {
            FreshRun();
            var manager = CreateGameState(new OrderBoard());
            manager.StartTimer();
            EngineLoop.Step();
            var elapsed = manager.GetElapsedGameplaySeconds();
            Assert.True(elapsed > 0);

            var shop = new Window();
            var tips = new Window();
            manager.Pause(shop);
            manager.Pause(tips);
            manager.SetTimeScale(3f);
            for (var i = 0; i < 10; i++) EngineLoop.Step();
            Assert.Equal(elapsed, manager.GetElapsedGameplaySeconds());
            Assert.Equal(0f, manager.GetPauseAwareUnscaledDeltaTime());

            manager.ExitPause(shop);
            manager.ExitPause(shop);
            EngineLoop.Step();
            Assert.Equal(elapsed, manager.GetElapsedGameplaySeconds());

            manager.ExitPause(tips);
            EngineLoop.Step();
            Assert.Equal(elapsed + 3.0 / 60, manager.GetElapsedGameplaySeconds(), 3);
            manager.SetTimeScale(1f);
        }

        // Rules of item repayments: a mission's final step asks for an item delivered into the main box. Items
        // delivered before earlier repayments do not carry over; the step is repaid once enough arrive after it.
        [Fact]
        public void GameState_FinalItemStepCountsOnlyItemsDeliveredAfterTheLastRepayment()
        {
            FreshRun();
            var manager = CreateGameState(new OrderBoard(), GameMode.SpecialMission);
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            var box = CreateMainDeliveryBox();
            manager.GetWinCondition().SetRepaymentRequirementProvider(new FinalItemRepaymentRequirementProvider("Jade", 2));
            manager.StartTimer();

            box.Deposit(new ItemCount("Jade", 1));
            box.GetRecorder().AddRecord(new TagCount("Cash", 160));
            EngineLoop.Step();
            Assert.Equal(4, manager.GetCurrentProgress());
            Assert.False(manager.IsPlayingGame());

            // The pact window reports its pick; play resumes.
            GameStateManager.isSelectedPact = true;
            EngineLoop.Step();
            Assert.True(manager.IsPlayingGame());
            box.Deposit(new ItemCount("Jade", 1));
            EngineLoop.Step();
            Assert.Equal(4, manager.GetCurrentProgress());
            box.Deposit(new ItemCount("Jade", 1));
            EngineLoop.Step();
            Assert.Equal(5, manager.GetCurrentProgress());
            Assert.True(manager.IsEndingGame());
        }

        // Rules of the repayment requirement: a mission's final-item provider asks for cash until the last step,
        // raising the target moves the final step, and a multiplied-tag provider scales the cash target.
        [Fact]
        public void RepaymentProviders_FinalStepAsksTheItem_AndMoveWithTheTarget()
        {
            var win = new WinCondition(Difficulty.Associate);
            var changes = 0;
            win.RepaymentRequirementChanged.Subscribe(_ => changes++);
            win.SetRepaymentRequirementProvider(new FinalItemRepaymentRequirementProvider("Jade", 2));
            Assert.Equal(1, changes);
            Assert.Equal("Cash", win.GetTargetTag());
            for (var i = 0; i < 5; i++) win.AddProgress();
            Assert.Equal(5, win.CurrentProgress);
            Assert.Equal(("Jade", 2), win.GetTargetTagCount());
            Assert.Equal("None", win.GetTargetTag());

            // A lease that adds a repayment turns the item step back into cash.
            win.AddTargetProgress(1);
            Assert.Equal("Cash", win.GetTargetTag());
            Assert.Equal(WinCondition.CalcTargetCount(Difficulty.Associate, 5), win.GetTargetCount());

            win.SetRepaymentRequirementProvider(new MultipliedTagRepaymentRequirementProvider("Chemical", 10));
            Assert.Equal(("Chemical", WinCondition.CalcTargetCount(Difficulty.Associate, 5) * 10), win.GetTargetTagCount());
            Assert.True(win.HasRepaymentRequirementProvider<MultipliedTagRepaymentRequirementProvider>());
            win.SetRepaymentRequirementProvider(null);
            Assert.Equal("Cash", win.GetTargetTag());
        }

        // Rules of the repayment curve: Inferno counts as Hell3, and every fifth step from the tenth adds 500.
        [Fact]
        public void RepaymentCurve_InfernoPlaysAsHell3_AndSteppedBonusesFromTheTenth()
        {
            Assert.Equal(WinCondition.CalcTargetProgress(Difficulty.Hell3), WinCondition.CalcTargetProgress(Difficulty.Inferno1));
            Assert.Equal(WinCondition.CalcNormaStart(Difficulty.Hell3), WinCondition.CalcNormaStart(Difficulty.Inferno2));
            // Hell3 has the value 20: start 210, +220 a step, 25 repayments.
            Assert.Equal(210, WinCondition.CalcNormaStart(Difficulty.Hell3));
            Assert.Equal(25, WinCondition.CalcTargetProgress(Difficulty.Hell3));
            Assert.Equal(210 + 9 * 220, WinCondition.CalcTargetCount(Difficulty.Hell3, 9));
            Assert.Equal(210 + 10 * 220 + 500, WinCondition.CalcTargetCount(Difficulty.Hell3, 10));
            Assert.Equal(210 + 15 * 220 + 1000, WinCondition.CalcTargetCount(Difficulty.Hell3, 15));
            Assert.Throws<ArgumentOutOfRangeException>(() => WinCondition.CalcTargetCount(Difficulty.Hell3, -1));
        }

        // Rules of order rolls: the ticket walks the ChosenRate weights, a zero rate is never picked, and a list whose
        // rates are all zero is refused.
        [Fact]
        public void OrderList_PicksByChosenRate()
        {
            Items.Orders.IOrder Make(int rate) => new Items.Orders.Order(new Items.Orders.OrderPoolHelpers.OrderLevel(0),
                null, null, "Orderer", Patron.Lucifer, rate);
            var never = Make(0);
            var heavy = Make(3);
            var light = Make(1);
            var ticket = 0;
            var list = new Items.Orders.OrderList(new List<Items.Orders.IOrder> { never, heavy, light }, total =>
            {
                Assert.Equal(4, total);
                return ticket;
            });
            Assert.Same(heavy, list.GetRandomOrder());
            ticket = 2;
            Assert.Same(heavy, list.GetRandomOrder());
            ticket = 3;
            Assert.Same(light, list.GetRandomOrder());
            Assert.Null(list.GetRandomOrder(order => order == never));
            Assert.Throws<ArgumentException>(() => new Items.Orders.OrderList(new List<Items.Orders.IOrder> { Make(0) }));
        }

        // The player's inventory at the start of a run, then withdrawals from the highest cells first.
        [Fact]
        public void InitialItems_FillTheInventoryFromModeAndPatrons_AndWithdrawEmptiesCells()
        {
            FreshRun();
            ZalraliaSaveDataAccessor.ResetProgressData();
            CreateGameState(new OrderBoard());
            Unlocks.Perks.PerkGameSessionService.BeginGame(GameMode.NormalGame);
            var inventory = new InventoryManager("Player", 11, 99, false);
            new InitialItems(inventory, new[] { Patron.Lucifer, Patron.Mammon, Patron.Satan });
            var db = inventory.GetDB();

            Assert.Equal(1, db.GetCount("Wand"));
            Assert.Equal(40, db.GetCount("Summon-Conveyor"));
            // Two workers to start, and two more for Lucifer's catalyst on the same stack.
            Assert.Equal(4, db.GetCount("Summon-Worker"));
            Assert.Equal(5, db.GetCount("Summon-Transporter"));
            Assert.Equal(1, db.GetCount("Summon-Crafter"));
            Assert.Equal(new[] { "Wand", "Summon-Conveyor", "Summon-Worker", "Summon-Transporter", "Summon-Crafter" },
                Enumerable.Range(0, 5).Select(db.ItemID));

            // A second stack of workers; a withdrawal takes from the later cell first.
            Assert.Equal((true, 0), inventory.GetDepositor().Deposit("Summon-Worker", 100));
            Assert.Equal(99, db.ItemCount(2));
            Assert.Equal(5, db.ItemCount(5));
            Assert.True(inventory.GetWithdrawer().Withdraw("Summon-Worker", 6));
            Assert.Equal("None", db.ItemID(5));
            Assert.Equal(98, db.ItemCount(2));
            Assert.False(inventory.GetWithdrawer().Withdraw("Summon-Worker", 99));
            Assert.Equal(98, db.GetCount("Summon-Worker"));

            var tutorial = new InventoryManager("Tutorial", 11, 99, false);
            new InitialItems(tutorial, new[] { Patron.Lucifer }, GameMode.TutorialGame);
            Assert.Equal(new[] { 0 }, tutorial.GetDB().GetKeys().Where(cell => tutorial.GetDB().ItemCount(cell) > 0));
            Assert.Equal("Wand", tutorial.GetDB().ItemID(0));
        }

        // The BlackMonday mission zeroes the non-Cash tags of the resource items, which empties those slots.
        [Fact]
        public void BlackMonday_ZeroedTagsAreNoLongerListedOnTheItems()
        {
            FreshRun();
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            var wood = Items.ItemDB.GetItemByID("Wood");
            Assert.Contains("Construction", wood.GetItemTags());
            try
            {
                new GameRule.SpecialMission.MissionInstance.MissionRuleBlackMonday().ExecuteBeforeInitialResources();

                Assert.Equal(0, wood.GetTagCount(1));
                Assert.DoesNotContain("Construction", wood.GetItemTags());
            }
            finally
            {
                Items.ItemDB.ResetItemParams();
            }
        }

        // The SpreadingWasteland mission, started by the rule executor at game start, destroys the centre grid's
        // harvestables once the run's elapsed time passes the first wave's deadline (300 s).
        [Fact]
        public void SpreadingWasteland_StartedWithTheGame_DestroysTheCentreHarvestablesAtTheFirstDeadline()
        {
            FreshRun();
            var state = CreateGameState(new OrderBoard(), GameMode.SpecialMission);
            if (Harvestable.HarvestableDB.Instance == null) new Harvestable.HarvestableDB();
            InventoryManager.playerInventory = new InventoryManager("Player", 11, 99, false);
            var centre = new Map.ParentGrid(Vector2Int.zero, Map.Biome.BiomeType.Forest, Map.GridManager.ParentGridSize, 2, null);
            var parentGrids = new Map.ParentGrid[11, 11];
            parentGrids[Map.GridManager.ParentGridsIndexOffset, Map.GridManager.ParentGridsIndexOffset] = centre;
            var map = new Map.GridManagerHelpers.MapObjectDictionary(new GameObject("Tilemaps").AddComponent<Map.Tilemaps.TilemapManager>());
            var grid = new GameObject("GridManager").AddComponent<Map.GridManager>();
            SetField(grid, "_mapObjectDictionary", map);
            SetField(grid, "<ParentGrids>k__BackingField", parentGrids);
            // The tree prefab's pivot with its IO effect child.
            var pivot = new GameObject("Tree");
            Wire(new GameObject("IOEffect").AddComponent<Map.MapObjects.Mono.Port.IOEffectMono>()).transform.SetParent(pivot.transform);
            var tree = new Harvestable.HarvestableObjectFactory(Harvestable.HarvestableType.Tree, null, null).Create(pivot);
            tree.MoveToGrid(MapTests.CreateChildGrid(centre, new Vector2Int(1, 1)));
            map.AddNew(tree);
            var executor = new GameRule.GameRuleExecutor();
            executor.AddGameRules(new GameRule.SpecialMission.MissionRuleInstanceCreator().CreateInstance(
                GameRule.SpecialMission.MissionType.SpreadingWasteland,
                new GameRule.SpecialMission.MissionRuleContext(state, grid, null, null, null, null, null, null)));
            executor.OnStartGame();

            state.GetWinCondition().UpdateElapsedTime(299f);
            for (var frame = 0; frame < 10; frame++) EngineLoop.Step();
            Assert.Same(tree, Assert.Single(map.GetHarvestableObjectsOnParentGrid(centre)));

            state.GetWinCondition().UpdateElapsedTime(1f);
            for (var frame = 0; frame < 10; frame++) EngineLoop.Step();
            // The pivot is destroyed (engine null) and the tree has left the map.
            Assert.True(tree.pivot == null);
            Assert.Empty(map.GetHarvestableObjectsOnParentGrid(centre));
        }

        // Orders from the OrderMaster table; a slot picks one, and completing it spends the demand from
        // the inventory and pays the reward into the delivery box's tags.
        [Fact]
        public void Orders_FromTheMasterTable_CompleteOnlyWhenTheDemandIsHeld()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            var box = CreateMainDeliveryBox();
            var inventory = new InventoryManager("Player", 11, 99, false);
            InventoryManager.playerInventory = inventory;
            var errors = new List<string>();
            var templates = OrderCsvLoader.Parse(
                "Orderer,Level,Demand1Type,Demand1Key,Demand1Count,Reward1Type,Reward1Key,Reward1Count,ChosenRate\r\n" +
                "Lucifer,0,Item,Summon-Worker,3,Tag,Cash,40,100\r\n" +
                "Lucifer,0,Item,Summon-Worker,3,Tag,Cash,40,\r\n" +
                "Satan,1,Item,Summon-Crafter,1,Tag,Cash,5,10\r\n", errors.Add);
            Assert.Equal(2, templates.Count);
            Assert.Contains("line 3", Assert.Single(errors));

            var orderers = new List<Patron> { Patron.Gehenna, Patron.Lucifer };
            var roller = new NewOrderRoller(orderers, new OrderDict(null, templates));
            var slot = new OrderSlot(roller, new OrderLevelManager(), orderers, () => ("None", 0));
            var order = slot.SetNewOrder(Patron.Lucifer);
            Assert.Same(order, slot.CurrentOrder);
            Assert.Equal(Patron.Lucifer, order.Orderer);

            var completer = new OrderCompleter();
            var completed = new List<Items.Orders.IOrder>();
            completer.OnCompleteOrder.Subscribe(completed.Add);
            var cash = box.GetRecorder().GetCount("Cash");
            Assert.False(completer.CompleteOrder(order));

            inventory.GetDepositor().Deposit("Summon-Worker", 4);
            Assert.Equal(Items.Orders.OrderState.Achievable, order.UpdateStatus());
            Assert.True(completer.CompleteOrder(order));
            Assert.Equal(1, inventory.GetDB().GetCount("Summon-Worker"));
            Assert.Equal(cash + 40, box.GetRecorder().GetCount("Cash"));
            Assert.Equal(1, OrderCompleter.TotalCompletedOrders);
            Assert.Equal(new[] { order }, completed);
            // A completed order cannot be paid out twice.
            Assert.False(completer.CompleteOrder(order));
        }

        // Error path of order completion: a reward that cannot fit leaves the demand unspent.
        [Fact]
        public void Orders_WithNoRoomForTheRewardSpendNothing()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            var box = CreateMainDeliveryBox();
            var inventory = new InventoryManager("Player", 1, 5, false);
            InventoryManager.playerInventory = inventory;
            inventory.GetDepositor().Deposit("Jade", 5);
            var order = Items.Orders.OrderMasterData.OrderBuilder.BuildOrder(
                OrderCsvLoader.Parse("header\nMammon,0,Tag,Cash,5,Item,Summon-Transporter,1,1\n", null).Single(), null);
            var recorder = box.GetRecorder();
            recorder.AddRecord(new TagCount("Cash", 5));

            Assert.False(new OrderCompleter().CompleteOrder(order));
            Assert.Equal(5, recorder.GetCount("Cash"));
            Assert.Equal(Items.Orders.OrderState.Achievable, order.State);

            inventory.GetWithdrawer().Withdraw("Jade", 5);
            Assert.True(new OrderCompleter().CompleteOrder(order));
            Assert.Equal(0, recorder.GetCount("Cash"));
            Assert.Equal(1, inventory.GetDB().GetCount("Summon-Transporter"));
        }

        // Delivery on the shipped content: what the harvestables drop sells in the main box for every tag the
        // orders, land prices and win condition ask for, and the tags earned complete an order from OrderMaster.
        [Fact]
        public void Delivery_HarvestableDropsEarnEveryAskedTag_AndPayAShippedOrder()
        {
            FreshRun();
            CreateGameState(new OrderBoard());
            Await(Items.ItemDB.InitializeAsync(CancellationToken.None));
            var box = CreateMainDeliveryBox();
            InventoryManager.playerInventory = new InventoryManager("Player", 11, 99, false);
            var recorder = box.GetRecorder();
            var asked = RecordableTags.COMMON.Append("Cash").ToDictionary(tag => tag, recorder.GetCount);

            foreach (var parameters in new Harvestable.HarvestableDB().Configs.Values.Select(config => config.HarvestableParameters))
                foreach (var drop in new[] { parameters.CommonDropTable, parameters.RareDropTable }.Where(drop => drop.GetItemID != "None"))
                    box.Deposit(new ItemCount(drop.GetItemID, 1));
            Assert.All(asked, tag => Assert.True(recorder.GetCount(tag.Key) > tag.Value, tag.Key));

            var orderers = new List<Patron> { Patron.Lucifer };
            var roller = new NewOrderRoller(orderers, new OrderDict(
                new Buff.BuffManagerHelpers.BuffTagsRecorder(new Buff.BuffManagerHelpers.BuffDict(), null), Await(OrderCsvLoader.Load())));
            var order = new OrderSlot(roller, new OrderLevelManager(), orderers, () => ("None", 0)).SetNewOrder(Patron.Lucifer);
            var construction = recorder.GetCount("Construction");
            Assert.Equal(Items.Orders.OrderState.Achievable, order.UpdateStatus());
            Assert.True(new OrderCompleter().CompleteOrder(order));
            Assert.Equal(construction - 1, recorder.GetCount("Construction"));
        }

        // A footstep plays at a random pitch, and that pitch stays on the source while the one-shot plays.
        [Fact]
        public void Footstep_KeepsItsRandomPitchWhileItPlays()
        {
            EngineLoop.Reset();
            var player = new GameObject("Player");
            var source = player.AddComponent<AudioSource>();
            var footsteps = player.AddComponent<Sounds.FootstepSEPlayer>();
            SetField(footsteps, "_clips", new AudioClip[1]);
            UnityEngine.Random.InitState(3);

            footsteps.Play();

            Assert.NotEqual(1f, source.pitch);
            Assert.InRange(source.pitch, 0.8f, 1.8f);
        }
    }
}
