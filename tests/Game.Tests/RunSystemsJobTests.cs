// Tests: in-game run systems: pacts, buffs, land purchase, leases, unique objects, dialogue/tips, stats, encyclopedia, common menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseSystem;
using Buff.BuffManagerHelpers;
using Buff.Buffs;
using Cysharp.Threading.Tasks;
using GameState;
using GameState.StaticStateHolders;
using Items.Delivery;
using Items.Inventory;
using Items.Tag;
using Items.ValueCountSettings;
using Lease;
using Lease.LeasePoolHelpers;
using Lease.LeaseProgressIncrease;
using Lease.LeaseSelector;
using Map;
using Map.Biome;
using Map.GridManagerHelpers;
using Map.MapObjects.PureClass.UniqueObjects;
using Map.Ownership;
using Map.PlacerHelpers;
using Map.Tilemaps;
using R3;
using UI;
using UI.Encyclopedia;
using UI.InGameDialogue;
using UnityEngine;
using UnityEngine.UI;
using Utility.SaveData;
using Xunit;
using static Game.Tests.TestFrames;

namespace Game.Tests
{
	public class RunSystemsJobTests : IDisposable
	{
		// The run's objects (and the game state manager registered as Instance) go with the test.
		public void Dispose() => EngineLoop.Reset();

		// The tags these runs pay with or grant, as the "Tag" asset label would list them.
		private static readonly (string ID, ItemTag.Type Type)[] RunTags =
		{
			("None", ItemTag.Type.None), ("Cash", ItemTag.Type.Resource), ("Construction", ItemTag.Type.Resource),
			("Roller", ItemTag.Type.Roller), ("Stamp", ItemTag.Type.Stamp),
			("FreeLand", ItemTag.Type.Buff), ("OnPurchaseTag1", ItemTag.Type.Buff),
		};

		private static void EnsureTags()
		{
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
			var dictionaryField = typeof(TagDB).GetField("_scriptableDictionary", flags);
			// The content's tags load first, as at boot; tags it lacks are added beside them.
			if (dictionaryField.GetValue(null) == null) Await(TagDB.InitializeAsync(CancellationToken.None));
			var dictionary = (Dictionary<string, ItemTag>)dictionaryField.GetValue(null);
			foreach (var (id, type) in RunTags)
			{
				if (dictionary.TryGetValue(id, out var existing) && existing) continue;
				var tag = ScriptableObject.CreateInstance<ItemTag>();
				tag.tagID = id;
				tag.type = type;
				TagDB.GetAll().RemoveAll(old => old.tagID == id);
				TagDB.GetAll().Add(tag);
				TagDB.GetAllID().Add(id);
				dictionary[id] = tag;
			}
			typeof(TagDB).GetField("_isInitialized", flags).SetValue(null, true);
		}

		private sealed class RunFixture
		{
			public GameStateManager State;
			public DeliveryDepositor Depositor;
			public ResourceTagsRecorder Resources => Depositor.GetRecorder();
		}

		// A run as the InGame scene wires it: the game state manager, then the main delivery box whose recorder holds the run's tags.
		private static RunFixture StartRun(Difficulty difficulty)
		{
			EngineLoop.Reset();
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH",
				Path.Combine(Path.GetTempPath(), "run-systems-" + Guid.NewGuid().ToString("N")));
			ZalraliaSaveDataAccessor.Initialize();
			EnsureTags();
			if (Harvestable.HarvestableDB.Instance == null) new Harvestable.HarvestableDB();
			CurrentDifficulty.Set(difficulty);
			var state = new GameObject("GameStateManager").AddComponent<GameStateManager>();
			typeof(GameStateManager).GetProperty(nameof(GameStateManager.Instance)).SetValue(null, state);
			var depositor = new GameObject("DeliveryBox").AddComponent<DeliveryDepositor>();
			depositor.Initialize(default, true);
			DeliveryDepositor.SetMainDepositor(depositor);
			return new RunFixture { State = state, Depositor = depositor };
		}

		private static int Count(ResourceTagsRecorder recorder, string tagID) => recorder.GetCount(tagID);

		// A lease raises the goal once, grants its reward and leaves the offer.
		[Fact]
		public void LeaseRunsOnceRaisingTheGoalGrantingItsRewardAndRerollsWithoutIt()
		{
			var run = StartRun(Difficulty.Hell1);
			var inventory = new InventoryDB(10, 999);
			var buffs = new BuffTagsRecorder(new BuffDict(), null);
			var creator = new LeaseInstanceCreator(inventory, buffs, run.Resources);
			var pool = new LeasePool(creator.CreateInstances(new[] { Patron.Lucifer, Patron.Gehenna }),
				new LeasePoolConfig(new[] { Patron.Lucifer }, 3), new DefaultLeaseSelector());
			var goal = new WinCondition(Difficulty.Hell1);
			var leases = new LeaseManager(pool, goal, new DefaultProgressIncreaseCalculator());
			var executions = new List<LeaseExecution>();
			leases.OnExecuted.Subscribe(executions.Add);

			var slot = Enumerable.Range(0, leases.ChoiceCount).Single(i => leases.GetChosen(i)?.GetLeaseID() == LeaseIDs.Worker);
			var target = goal.TargetProgress;
			// Base 1, no earlier lease, Hell difficulties add 4.
			Assert.Equal(5, leases.GetProgressIncreasePreview(slot));
			leases.ExecuteLease(slot);

			Assert.Equal(target + 5, goal.TargetProgress);
			Assert.Equal(20, inventory.GetCount("Summon-Worker"));
			Assert.Equal(new LeaseExecution(LeaseIDs.Worker, 1, 5), Assert.Single(executions));
			var offered = Enumerable.Range(0, leases.ChoiceCount).Select(leases.GetChosen).Where(lease => lease != null).ToList();
			Assert.Equal(new[] { LeaseIDs.Conveyor, "FreeLand" }, offered.Select(lease => lease.GetLeaseID()).OrderBy(id => id == "FreeLand"));

			// Only one lease a run: the FreeLand lease offered now does nothing.
			leases.ExecuteLease(Enumerable.Range(0, leases.ChoiceCount).First(i => leases.GetChosen(i)?.GetLeaseID() == "FreeLand"));
			Assert.Equal(target + 5, goal.TargetProgress);
			Assert.Equal(0, buffs.GetCount("FreeLand"));
			Assert.Single(executions);
		}

		private sealed class LandFixture
		{
			public GridManager Grid;
			public LandPurchaseManager Purchase;
			public BuffTagsRecorder Buffs;
			public BuffDict BuffDict;
		}

		// The grid manager's land table and map-object dictionary, and the land purchase manager GridManager.Initialize builds over them.
		private static LandFixture CreateLand(params (Vector2Int Address, BiomeType Biome)[] lands)
		{
			var grid = new GameObject("GridManager").AddComponent<GridManager>();
			typeof(GridManager).GetProperty(nameof(GridManager.ParentGrids))
				.SetValue(grid, new ParentGrid[GridManager.GridWidth, GridManager.GridWidth]);
			typeof(GridManager).GetField("_mapObjectDictionary", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(grid, new MapObjectDictionary(grid.gameObject.AddComponent<TilemapManager>()));
			// A placer past its initialization; these lands have no neighbours, so owning one places nothing.
			var placer = new UniqueObjectPlacerOnGame(null, grid, null, default);
			typeof(UniqueObjectPlacerOnGame).GetField("_isInitialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(placer, true);
			foreach (var (address, biome) in lands)
			{
				var land = new ParentGrid(address, biome, GridManager.ParentGridSize, 0, placer);
				land.RegisterChildGrid(new ChildGrid[0, 0]);
				grid.SetParentGrid(address, land);
			}
			var buffDict = new BuffDict();
			return new LandFixture
			{
				Grid = grid,
				Purchase = new LandPurchaseManager(grid),
				BuffDict = buffDict,
				Buffs = new BuffTagsRecorder(buffDict, null),
			};
		}

		// Land is paid in the biome's tag, each paid purchase multiplies the price, and a FreeLand buff makes one purchase free.
		[Fact]
		public void LandIsPaidInTheBiomeTagAndGetsDearer_AFreeLandBuffPaysForOne()
		{
			var run = StartRun(Difficulty.Associate);
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest), (new Vector2Int(2, 0), BiomeType.Forest),
				(new Vector2Int(3, 0), BiomeType.Volcano));
			land.BuffDict.AddInstance("FreeLand", new BuffFreePurchase(land.Purchase.OnLandPurchaseExecutor, "FreeLand", land.Buffs));
			// Whatever the start perks gave, exactly 200 Construction.
			run.Resources.TryConsume(new TagCount("Construction", Count(run.Resources, "Construction")), StatsCashReason.Other);
			run.Resources.AddRecord(new TagCount("Construction", 200));
			var purchased = new List<ParentGrid>();
			land.Purchase.OnPurchased.Subscribe(purchased.Add);

			var price = land.Purchase.GetPrice(BiomeType.Forest);
			Assert.Equal(("Construction", 50), (price.TagID, price.Count));
			Assert.Equal("Fuel", land.Purchase.GetPrice(BiomeType.Volcano).TagID);
			Assert.True(land.Purchase.CanPurchase(new Vector2Int(1, 0)));
			land.Purchase.PurchaseGrid(new Vector2Int(1, 0));
			Assert.True(land.Purchase.IsOwn(new Vector2Int(1, 0)));
			Assert.Equal(150, Count(run.Resources, "Construction"));
			// Associate multiplies by 3.
			Assert.Equal(150, land.Purchase.PriceWithoutFree);

			// One short of the 150 price: no purchase and nothing spent.
			run.Resources.TryConsume(new TagCount("Construction", 1), StatsCashReason.Other);
			Assert.False(land.Purchase.CanPurchase(new Vector2Int(2, 0)));
			land.Purchase.PurchaseGrid(new Vector2Int(2, 0));
			Assert.False(land.Purchase.IsOwn(new Vector2Int(2, 0)));
			Assert.Equal(149, Count(run.Resources, "Construction"));

			// A FreeLand stack makes the price 0, is spent by the purchase and leaves the price where it was.
			land.Buffs.AddRecord(new TagCount("FreeLand", 1));
			Assert.True(land.Purchase.IsPriceFree);
			Assert.Equal(0, land.Purchase.GetPrice(BiomeType.Forest).Count);
			land.Purchase.PurchaseGrid(new Vector2Int(2, 0));
			Assert.True(land.Purchase.IsOwn(new Vector2Int(2, 0)));
			Assert.Equal(149, Count(run.Resources, "Construction"));
			Assert.Equal(0, land.Buffs.GetCount("FreeLand"));
			Assert.False(land.Purchase.IsPriceFree);
			Assert.Equal(150, land.Purchase.PriceWithoutFree);
			Assert.Equal(3, land.Purchase.OwnCount);
			Assert.Equal(new[] { new Vector2Int(1, 0), new Vector2Int(2, 0) }, purchased.Select(grid => grid.Address));
		}

		// A land-purchase buff is switched on by its stacks, pays a share of the price per purchase and spends one stack each time.
		[Fact]
		public void LandPurchaseBonusBuffPaysAShareOfThePricePerStack()
		{
			var run = StartRun(Difficulty.Takeover);
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest), (new Vector2Int(2, 0), BiomeType.Forest),
				(new Vector2Int(3, 0), BiomeType.Forest));
			var bonus = new BuffLandPurchaseBonusTag(run.Resources, land.Purchase.OnLandPurchaseExecutor, "Cash",
				BuffLandPurchaseBonusTag.OnPurchaseTag1Rate, "OnPurchaseTag1", land.Buffs);
			land.BuffDict.AddInstance("OnPurchaseTag1", bonus);
			run.Resources.AddRecord(new TagCount("Construction", 1000));
			var construction = Count(run.Resources, "Construction");
			var cashEvents = new List<TagRecordedEvent>();
			run.Resources.OnTagRecorded.Where(e => e.tagID == "Cash").Subscribe(cashEvents.Add);
			var cashBefore = Count(run.Resources, "Cash");

			land.Buffs.AddRecord(new TagCount("OnPurchaseTag1", 1));
			Assert.True(bonus.IsActive());
			// 20% of 50.
			land.Purchase.PurchaseGrid(new Vector2Int(1, 0));
			Assert.Equal(cashBefore + 10, Count(run.Resources, "Cash"));
			Assert.Equal(0, land.Buffs.GetCount("OnPurchaseTag1"));
			Assert.False(bonus.IsActive());
			var income = Assert.Single(cashEvents);
			Assert.Equal((StatsCashReason.BuffRelicIncome, "OnPurchaseTag1"), (income.statsCashReason, income.statsSourceID));

			// With no stack left the next purchase (250 at Takeover) pays nothing back.
			land.Purchase.PurchaseGrid(new Vector2Int(2, 0));
			Assert.Equal(cashBefore + 10, Count(run.Resources, "Cash"));
			Assert.Equal(construction - 50 - 250, Count(run.Resources, "Construction"));
		}

		// The crime land relic takes the land's price out of Cash on each purchase while a stack is held.
		[Fact]
		public void CrimeLandRelicTakesThePriceOutOfCashOnAPurchase()
		{
			var run = StartRun(Difficulty.Takeover);
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest));
			var crime = new Buff.Debuffs.DebuffRelicCrimeLand(run.Resources, land.Purchase.OnLandPurchaseExecutor, "Cash", land.Buffs);
			land.BuffDict.AddInstance("CrimeLand", crime);
			run.Resources.AddRecord(new TagCount("Construction", 1000));
			run.Resources.AddRecord(new TagCount("Cash", 100));
			var cashBefore = Count(run.Resources, "Cash");

			land.Buffs.AddRecord(new TagCount("CrimeLand", 1));
			Assert.True(crime.IsActive());
			land.Purchase.PurchaseGrid(new Vector2Int(1, 0));
			Assert.True(land.Purchase.IsOwn(new Vector2Int(1, 0)));
			Assert.Equal(cashBefore - 50, Count(run.Resources, "Cash"));
		}

		// A repayment relic grows by a tenth of its count and records the count it held before that as the reward.
		[Fact]
		public void RepaymentRelicRecordsTheCountHeldBeforeItGrows()
		{
			var run = StartRun(Difficulty.Associate);
			var buffs = new BuffTagsRecorder(new BuffDict(), null);
			var relic = new Buff.Relics.RelicRepaymentBonusTag(run.Resources, "Luxury", "RelicRepaymentTag4", buffs);
			buffs.AddRecord(new TagCount("RelicRepaymentTag4", 20));
			var luxuryBefore = Count(run.Resources, "Luxury");

			relic.Execute();
			Assert.Equal(22, buffs.GetCount("RelicRepaymentTag4"));
			Assert.Equal(luxuryBefore + 20, Count(run.Resources, "Luxury"));
		}

		// The stats window counts the run's cash by reason and source, and stops counting once the final snapshot is taken.
		[Fact]
		public void StatsWindowGroupsCashFlowsAndFreezesAtTheFinalSnapshot()
		{
			var run = StartRun(Difficulty.Associate);
			var buffs = new BuffTagsRecorder(new BuffDict(), null);
			var stats = new GameObject("Stats").AddComponent<global::Stats.StatsWindowController>();
			stats.SetRuntimeSources(run.Depositor, buffs);

			buffs.AddRecord(new TagCount("OnPurchaseTag1", 2));
			ResourceGrant.Grant(run.Resources, "Cash", 10, "OnPurchaseTag1");
			run.Resources.AddRecord(new TagCount("Cash", 7), 1, StatsCashReason.SaleIncome, "Iron");
			run.Resources.AddRecord(new TagCount("Cash", 3), 1, StatsCashReason.SaleIncome, "Iron");
			run.Resources.AddRecord(new TagCount("Cash", 5), 1, StatsCashReason.CraftIncome, "Smelter");
			run.Resources.TryConsume(new TagCount("Cash", 4), StatsCashReason.RerollExpense);

			string Flows() => string.Join(" | ", stats.CaptureRunCashFlows()
				.Select(flow => $"{flow.kind}:{flow.sourceId}:{flow.totalAmount}x{flow.recordCount}:{flow.sourceCumulativeCount}"));
			var expected = "IncomeSale:Iron:10x2: | IncomeBuffRelic:OnPurchaseTag1:10x1:2 | IncomeOther::5x1: | ExpenseOther::4x1:";
			Assert.Equal(expected, Flows());

			// Without a map the snapshot is refused, but the run's statistics are frozen all the same.
			Assert.Throws<InvalidOperationException>(() => stats.CaptureFinalRunSnapshot(60));
			run.Resources.AddRecord(new TagCount("Cash", 9), 1, StatsCashReason.SaleIncome, "Iron");
			Assert.Equal(expected, Flows());
		}

		// A telephone charges its rising cash price for the reward and refuses a call it cannot be paid for.
		[Fact]
		public void TelephoneChargesARisingCashPriceAndRefusesAnUnpaidCall()
		{
			var run = StartRun(Difficulty.Associate);
			var property = new TelephonePropertyDefinition("TelephoneTest", "Construction", Rarity.Common, Patron.Gehenna, 5, 10, 3);
			var rewards = new TelephoneRewardExecutor(property);
			var cost = new TelephoneCostManager(property.CostInitial, property.CostMultiplier);
			// Exactly 25 cash, whatever the start perks gave.
			run.Resources.TryConsume(new TagCount("Cash", Count(run.Resources, "Cash")), StatsCashReason.Other);
			run.Resources.AddRecord(new TagCount("Cash", 25));
			var cashBefore = Count(run.Resources, "Cash");
			var constructionBefore = Count(run.Resources, "Construction");
			var committed = 0;

			Assert.True(rewards.TryCreateReward(out var reward));
			Assert.Equal(Items.EconomyFailure.None, cost.Preview(reward));
			Assert.True(cost.TryExecuteReward(reward, () => committed++).Succeeded);
			Assert.Equal(cashBefore - 10, Count(run.Resources, "Cash"));
			Assert.Equal(constructionBefore + 5, Count(run.Resources, "Construction"));
			Assert.Equal((1, 30), (committed, cost.CurrentCostCount));

			// 15 cash left against a price of 30: refused, nothing taken, price unchanged.
			Assert.True(rewards.TryCreateReward(out reward));
			Assert.NotEqual(Items.EconomyFailure.None, cost.Preview(reward));
			Assert.False(cost.TryExecuteReward(reward, () => committed++).Succeeded);
			Assert.Equal(cashBefore - 10, Count(run.Resources, "Cash"));
			Assert.Equal(constructionBefore + 5, Count(run.Resources, "Construction"));
			Assert.Equal((1, 30), (committed, cost.CurrentCostCount));
		}

		// A dialogue row read from its CSV is found by usage and patron and published with the patron's face icon.
		[Fact]
		public void DialogueRowIsFoundByUsageAndPatronAndPublished()
		{
			var content = Path.Combine(Path.GetTempPath(), "dialogue-content-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(content);
			File.WriteAllText(Path.Combine(content, "DialogueTest.csv"),
				"DialogueID,UsageID,Patron,IconExpression,LocalizationTable,LocalizedKey,DisplaySeconds\n" +
				"Hello01,LandPurchased,Lucifer,Smile,Message,Dialogue_Hello01,2.5\n" +
				"Hello02,LandPurchased,Mammon,Angry,Message,Dialogue_Hello02,4\n");
			File.WriteAllText(Path.Combine(content, "DialogueBadPatron.csv"),
				"DialogueID,UsageID,Patron,IconExpression,LocalizationTable,LocalizedKey,DisplaySeconds\n" +
				"Hello03,LandPurchased,3,Smile,Message,Dialogue_Hello03,2\n");
			var previousContent = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
			var repositoryField = typeof(InGameDialogueMaster).GetField("_repository", flags);
			var initializedField = typeof(InGameDialogueMaster).GetField("_isInitialized", flags);
			var previousRepository = repositoryField.GetValue(null);
			var previousInitialized = initializedField.GetValue(null);
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
			try
			{
				EngineLoop.Reset();
				var repository = Await(InGameDialogueMasterCsvLoader.LoadAsync("DialogueTest"));
				// A patron given as a number is refused rather than read as an enum value.
				Assert.Throws<InvalidOperationException>(() => Await(InGameDialogueMasterCsvLoader.LoadAsync("DialogueBadPatron")));

				repositoryField.SetValue(null, repository);
				initializedField.SetValue(null, true);
				var requests = new List<InGameDialogueRequest>();
				using (InGameDialogueService.Requested.Subscribe(requests.Add))
				{
					Assert.True(InGameDialogueService.ShowByUsage("LandPurchased", Patron.Mammon));
				}
				var request = Assert.Single(requests);
				Assert.Equal("pic_patron_Mammon_Angry", request.UtageIconName);
				Assert.Equal(4f, request.DisplaySeconds);
			}
			finally
			{
				repositoryField.SetValue(null, previousRepository);
				initializedField.SetValue(null, previousInitialized);
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previousContent);
			}
		}

		// Discoveries made in play (a buff granted, land owned) are recorded once, and only for entries of the active catalog.
		[Fact]
		public void EncyclopediaRecordsPlayDiscoveriesOfTheActiveCatalogOnce()
		{
			StartRun(Difficulty.Associate);
			ZalraliaSaveDataAccessor.ReconcileEncyclopediaData(new EncyclopediaSaveDataV1());
			ZalraliaSaveDataAccessor.ReconcileEncyclopediaData(new EncyclopediaSaveDataV1
			{
				buffTagIDs = new[] { "FreeLand", "OnPurchaseTag1" },
				biomeIDs = new[] { BiomeType.Forest.ToString() },
			});
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest), (new Vector2Int(2, 0), BiomeType.Volcano));

			land.Buffs.AddRecord(new TagCount("FreeLand", 1));
			land.Buffs.AddRecord(new TagCount("FreeLand", 1));
			land.Purchase.OwnGridWithoutPurchaseEffects(land.Grid.GetParentGrid(new Vector2Int(1, 0)));
			land.Purchase.OwnGridWithoutPurchaseEffects(land.Grid.GetParentGrid(new Vector2Int(2, 0)));

			var discovered = ZalraliaSaveDataAccessor.GetEncyclopediaData();
			Assert.Equal(new[] { "FreeLand" }, discovered.buffTagIDs);
			Assert.Equal(new[] { "Forest" }, discovered.biomeIDs);
			Assert.Empty(discovered.pactIDs);
		}

		private sealed class MenuInputOwner : IGameMenuInputOverrideOwner
		{
			public List<string> Calls = new();
			public void BeginGameMenuInputOverride() => Calls.Add("begin");
			public void EndGameMenuInputOverride(bool restoreGameplayInput) => Calls.Add("end:" + restoreGameplayInput);
		}

		// The common menu pauses the run while open, switches pages within one session and resumes on close; stale tickets lose.
		[Fact]
		public void CommonMenuPausesTheRunForOneSessionAcrossPagesAndResumesOnClose()
		{
			var run = StartRun(Difficulty.Associate);
			CanvasGroup Group(string name) => new GameObject(name).AddComponent<CanvasGroup>();
			var host = new CommonUIOverlaySessionHost(Group("Background"), Group("Overlay"),
				new GameObject("Shield").AddComponent<Image>(), EncyclopediaSceneContext.InGame, null, null, null);
			var menu = new CommonUIOverlayCoordinator(host);

			Assert.True(menu.TryBeginOpen(CommonUIOverlayContent.GameMenu, CommonUIOverlayOrigin.Common, false, out _, out var menuTicket));
			Assert.True(ZALRALIATimeScale.IsPausing());
			Assert.True(global::Input.PlayerAction.GameplayWorldInputPolicy.IsBlocked);
			var session = menu.WaitForSessionAsync(menuTicket);
			Assert.False(menu.TryBeginOpen(CommonUIOverlayContent.GameMenu, CommonUIOverlayOrigin.Common, false, out _, out _));

			Assert.True(menu.TryBeginOpen(CommonUIOverlayContent.Stats, CommonUIOverlayOrigin.Common, false, out var previous, out var statsTicket));
			Assert.Equal(CommonUIOverlayContent.GameMenu, previous);
			Assert.False(menu.IsCurrent(menuTicket));
			menu.RejectOpen(menuTicket);
			Assert.True(menu.IsSessionActive);
			Assert.False(menu.TryClose(CommonUIOverlayContent.GameMenu, out _));
			Assert.Equal(UniTaskStatus.Pending, session.Status);

			Assert.True(menu.TryClose(CommonUIOverlayContent.Stats, out _));
			Assert.False(menu.IsSessionActive);
			Assert.False(menu.IsCurrent(statsTicket));
			Assert.Equal(UniTaskStatus.Succeeded, session.Status);
			Assert.False(ZALRALIATimeScale.IsPausing());
			Assert.False(global::Input.PlayerAction.GameplayWorldInputPolicy.IsBlocked);
		}

		// While the common menu is open its input shield takes the clicks, so the run behind it gets none.
		[Fact]
		public void CommonMenuShieldTakesTheClicksOnlyWhileTheMenuIsOpen()
		{
			StartRun(Difficulty.Associate);
			CanvasGroup Group(string name) => new GameObject(name).AddComponent<CanvasGroup>();
			var shield = new GameObject("Shield").AddComponent<Image>();
			var menu = new CommonUIOverlayCoordinator(new CommonUIOverlaySessionHost(Group("Background"), Group("Overlay"),
				shield, EncyclopediaSceneContext.InGame, null, null, null));

			Assert.True(menu.TryBeginOpen(CommonUIOverlayContent.GameMenu, CommonUIOverlayOrigin.Common, false, out _, out _));
			var shieldedWhileOpen = shield.raycastTarget;
			Assert.True(menu.TryClose(CommonUIOverlayContent.GameMenu, out _));
			Assert.True(shieldedWhileOpen);
			Assert.False(shield.raycastTarget);
		}

		private static void StepSeconds(float seconds)
		{
			for (var elapsed = 0f; elapsed < seconds; elapsed += EngineLoop.FrameSeconds) EngineLoop.Step();
		}

		private static int SlotOf(Pact.PactPool pool, string pactID) =>
			Enumerable.Range(0, pool.ChoiceCount).Single(i => pool.GetChosenPact(i)?.GetPactID() == pactID);

		// A main-pool pact is paid with a Stamp, runs its effect and leaves every pool; a take-N pool runs free within its budget.
		[Fact]
		public void PactIsPaidRunsItsEffectAndLeavesEveryPool_TakeNPoolsRunWithinTheirBudget()
		{
			var run = StartRun(Difficulty.Associate);
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest));
			run.State.SetGridManager(land.Grid);
			var buffManager = new GameObject("BuffManager").AddComponent<Buff.BuffManager>();
			buffManager.CreatePlayerBuffManagerInstance();
			var buffs = buffManager.GetBuffTagsRecorder();
			var repository = new Pact.MasterData.PactMasterRepository(
				new[]
				{
					new Pact.MasterData.PactPropertyDefinition("BuffFreeLandPact", "BuffFreeLandPact", "BuffFreeLandPactF", false, Patron.Gehenna, "pact_freeland", Rarity.Common),
					new Pact.MasterData.PactPropertyDefinition("OnPurchaseTag1Pact", "OnPurchaseTag1Pact", "OnPurchaseTag1PactF", false, Patron.Gehenna, "pact_purchase", Rarity.Common),
				},
				new[]
				{
					new Pact.MasterData.PactPoolSettingDefinition("Main", "Main", true, 2, true, Pact.PactPoolHelpers.PactPoolExecuteType.Common, 0),
					new Pact.MasterData.PactPoolSettingDefinition("Mission", "Mission", false, 2, false, Pact.PactPoolHelpers.PactPoolExecuteType.TakeN, 1),
				},
				new[]
				{
					new Pact.MasterData.PactPoolContentDefinition("Main", "BuffFreeLandPact", null, 0),
					new Pact.MasterData.PactPoolContentDefinition("Main", "OnPurchaseTag1Pact", null, 1),
					new Pact.MasterData.PactPoolContentDefinition("Mission", "OnPurchaseTag1Pact", null, 0),
					new Pact.MasterData.PactPoolContentDefinition("Mission", "BuffFreeLandPact", null, 1),
				});
			var pacts = new Pact.PactManager(new[] { Patron.Lucifer }, null, repository);
			var main = pacts.GetPactPool();
			var mission = pacts.CreatePoolFromMaster("Mission");
			Await(main.InitializeAsync(CancellationToken.None));
			Await(mission.InitializeAsync(CancellationToken.None));
			// Exactly one Stamp, whatever the start perks gave.
			run.Resources.TryConsume(new TagCount("Stamp", Count(run.Resources, "Stamp")), StatsCashReason.Other);
			run.Resources.AddRecord(new TagCount("Stamp", 1));
			var (missionFreeLand, missionPurchase) = (SlotOf(mission, "BuffFreeLandPact"), SlotOf(mission, "OnPurchaseTag1Pact"));

			StepSeconds(0.25f);
			var taken = Await(main.TryExecutePactAsync(SlotOf(main, "BuffFreeLandPact")));
			Assert.True(taken.HasExecuted);
			Assert.Equal(3, buffs.GetCount("FreeLand"));
			Assert.Equal(0, Count(run.Resources, "Stamp"));
			// A taken pact that is not reusable is gone from the mission pool's hand too.
			Assert.Null(mission.GetChosenPact(missionFreeLand));
			Assert.Equal(Patron.Gehenna, pacts.PatronUsageTracker.MostUsedPatron);

			// No Stamp left: the main pool refuses.
			StepSeconds(0.25f);
			Assert.False(Await(main.TryExecutePactAsync(SlotOf(main, "OnPurchaseTag1Pact"))).HasExecuted);
			Assert.Equal(0, buffs.GetCount("OnPurchaseTag1"));

			// The mission pool takes one pact free of cost, then its budget is spent.
			StepSeconds(0.25f);
			Assert.True(Await(mission.TryExecutePactAsync(missionPurchase)).HasExecuted);
			Assert.Equal(1, buffs.GetCount("OnPurchaseTag1"));
			Assert.False(mission.IsEnoughCost());
			Assert.Equal(0, Count(run.Resources, "Stamp"));
		}

		// Both pacts in every pool; the main pool shows two, the others one (the first).
		private static Pact.MasterData.PactMasterRepository TwoPactRepository(params (string PoolID, Pact.PactPoolHelpers.PactPoolExecuteType Type, int Arg)[] pools)
		{
			var pactIDs = new[] { "BuffFreeLandPact", "OnPurchaseTag1Pact" };
			return new Pact.MasterData.PactMasterRepository(
				pactIDs.Select(id => new Pact.MasterData.PactPropertyDefinition(id, id, id + "F", false, Patron.Gehenna, id, Rarity.Common)),
				pools.Select(pool => new Pact.MasterData.PactPoolSettingDefinition(pool.PoolID, pool.PoolID, pool.PoolID == "Main", pool.PoolID == "Main" ? 2 : 1, false, pool.Type, pool.Arg)),
				pools.SelectMany(pool => pactIDs.Select((id, order) => new Pact.MasterData.PactPoolContentDefinition(pool.PoolID, id, null, order))));
		}

		private static Pact.PactManager StartPactRun(Pact.MasterData.PactMasterRepository repository, out BuffTagsRecorder buffs)
		{
			var run = StartRun(Difficulty.Associate);
			run.State.SetGridManager(CreateLand().Grid);
			var buffManager = new GameObject("BuffManager").AddComponent<Buff.BuffManager>();
			buffManager.CreatePlayerBuffManagerInstance();
			buffs = buffManager.GetBuffTagsRecorder();
			return new Pact.PactManager(new[] { Patron.Lucifer }, null, repository);
		}

		// Excluded pacts leave the registered pools, a take-N pool registered as local keeps its picks to itself, and a shared pool's pick leaves every pool.
		[Fact]
		public void ExcludedPactsLeaveThePools_AndOnlySharedPoolsSpreadTheirPicks()
		{
			var pacts = StartPactRun(TwoPactRepository(("Main", Pact.PactPoolHelpers.PactPoolExecuteType.Common, 0),
				("Mission", Pact.PactPoolHelpers.PactPoolExecuteType.TakeN, 1)), out var buffs);
			var main = pacts.GetPactPool();
			var mission = pacts.CreatePoolFromMaster("Mission");
			var local = pacts.CreateTakeNPool("Local", new[] { "BuffFreeLandPact" }, 1, 1, false);
			pacts.ExcludePactsFromAllPools(new[] { "OnPurchaseTag1Pact", " " });
			Await(main.InitializeAsync(CancellationToken.None));
			Await(mission.InitializeAsync(CancellationToken.None));
			Await(local.InitializeAsync(CancellationToken.None));
			string[] MainHand() => new[] { main.GetChosenPact(0)?.GetPactID(), main.GetChosenPact(1)?.GetPactID() };

			Assert.Equal(new[] { "BuffFreeLandPact", null }, MainHand().OrderBy(id => id == null));

			// A pick in the local pool stays there.
			StepSeconds(0.25f);
			Assert.True(Await(local.TryExecutePactAsync(0)).HasExecuted);
			Assert.Equal(3, buffs.GetCount("FreeLand"));
			Assert.Equal("BuffFreeLandPact", mission.GetChosenPact(0)?.GetPactID());
			Assert.Contains("BuffFreeLandPact", MainHand());

			// A pick in a shared pool takes the pact out of the other pools.
			StepSeconds(0.25f);
			Assert.True(Await(mission.TryExecutePactAsync(0)).HasExecuted);
			Assert.Equal(6, buffs.GetCount("FreeLand"));
			Assert.Equal(new string[] { null, null }, MainHand());
		}

		// A pool other than Main built from the master is rolled from its deck, not dealt in sheet order.
		[Fact]
		public void PoolFromTheMasterOtherThanMainIsRolledFromItsDeck()
		{
			var pacts = StartPactRun(TwoPactRepository(("Main", Pact.PactPoolHelpers.PactPoolExecuteType.Common, 0),
				("Bonus", Pact.PactPoolHelpers.PactPoolExecuteType.TakeN, 1)), out _);
			var bonus = pacts.CreatePoolFromMaster("Bonus");
			UnityEngine.Random.InitState(3);
			Await(bonus.InitializeAsync(CancellationToken.None));

			// The sheet lists BuffFreeLandPact first; this seed's roll draws the other pact.
			Assert.Equal("OnPurchaseTag1Pact", bonus.GetChosenPact(0)?.GetPactID());
		}

		// A reserved buff stack switches its buff off until the hold is rolled back; a committed hold spends it.
		[Fact]
		public void ReservedBuffStackIsOffUntilRolledBackAndSpentOnCommit()
		{
			StartRun(Difficulty.Associate);
			var land = CreateLand();
			var freeLand = new BuffFreePurchase(land.Purchase.OnLandPurchaseExecutor, "FreeLand", land.Buffs);
			land.BuffDict.AddInstance("FreeLand", freeLand);
			land.Buffs.AddRecord(new TagCount("FreeLand", 1));
			Assert.True(land.Purchase.IsPriceFree);

			Assert.True(land.Buffs.TryReserve(new[] { new TagCount("FreeLand", 1) }, out var hold));
			Assert.False(land.Purchase.IsPriceFree);
			Assert.False(land.Buffs.TryReserve(new TagCount("FreeLand", 1), out _));
			hold.Rollback();
			Assert.True(land.Purchase.IsPriceFree);
			Assert.False(hold.Commit());

			// Two costs on one tag are merged and must both be covered.
			Assert.False(land.Buffs.TryReserve(new[] { new TagCount("FreeLand", 1), new TagCount("FreeLand", 1) }, out _));
			Assert.True(land.Buffs.TryReserve(new TagCount("FreeLand", 1), out hold));
			Assert.True(hold.Commit());
			Assert.Equal(0, land.Buffs.GetCount("FreeLand"));
			Assert.False(land.Purchase.IsPriceFree);
			hold.Rollback();
			Assert.Equal(0, land.Buffs.GetCount("FreeLand"));
		}

		// The menu will not open once the run is ending unless the caller allows it, and a terminal abort releases it without handing input back.
		[Fact]
		public void MenuIsRefusedWhileTheRunEnds_AndATerminalAbortReleasesItWithoutRestoringInput()
		{
			var run = StartRun(Difficulty.Associate);
			CanvasGroup Group(string name) => new GameObject(name).AddComponent<CanvasGroup>();
			var owner = new MenuInputOwner();
			var menu = new CommonUIOverlayCoordinator(new CommonUIOverlaySessionHost(Group("Background"), Group("Overlay"),
				new GameObject("Shield").AddComponent<Image>(), EncyclopediaSceneContext.InGame, null, null, owner));
			typeof(GameStateManager).GetField("_gameSequence", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(run.State, GameStateManager.GameSequence.Finalizing);

			Assert.False(menu.TryBeginOpen(CommonUIOverlayContent.Encyclopedia, CommonUIOverlayOrigin.Result, false, out _, out _));
			Assert.False(menu.IsSessionActive);
			Assert.Empty(owner.Calls);

			Assert.True(menu.TryBeginOpen(CommonUIOverlayContent.Encyclopedia, CommonUIOverlayOrigin.Result, true, out _, out var ticket));
			Assert.Equal(CommonUIOverlayOrigin.Result, menu.CurrentOrigin);
			Assert.True(ZALRALIATimeScale.IsPausing());
			var session = menu.WaitForSessionAsync(ticket);

			Assert.Equal(CommonUIOverlayContent.Encyclopedia, menu.AbortForTerminalTransition());
			Assert.Equal(new[] { "begin", "end:False" }, owner.Calls);
			Assert.Equal(UniTaskStatus.Succeeded, session.Status);
			Assert.False(menu.IsCurrent(ticket));
			Assert.False(ZALRALIATimeScale.IsPausing());
			Assert.False(global::Input.PlayerAction.GameplayWorldInputPolicy.IsBlocked);
		}

		// Hiding the land purchase view (as the tutorial does) fades it out at once and takes the purchase action away,
		// without waiting for the cursor to move.
		[Fact]
		public void HiddenLandPurchaseViewFadesOutAndStopsOfferingThePurchaseAtOnce()
		{
			StartRun(Difficulty.Associate);
			var land = CreateLand((new Vector2Int(1, 0), BiomeType.Forest));
			typeof(ParentGrid).GetProperty(nameof(ParentGrid.CanPurchase))
				.SetValue(land.Grid.GetParentGrid(new Vector2Int(1, 0)), true);
			var view = Wire(new GameObject("LandPurchaseUI").AddComponent<UI.LandPurchaseUI.LandPurchaseUIManager>());
			var input = new GameObject("LandPurchaseInput").AddComponent<global::Input.PlayerAction.LandPurchaseInputManager>();
			SetField(view, "_landPurchaseInputManager", input);
			SetField(view, "_gridManager", land.Grid);
			SetField(view, "_gridIndex", new GridIndex(new Vector2Int(1, 0), land.Grid));
			bool Offered() => (bool)typeof(global::Input.PlayerAction.LandPurchaseInputManager)
				.GetField("_actionsRegistered", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(input);
			var canvas = (CanvasGroup)typeof(UI.LandPurchaseUI.LandPurchaseUIManager)
				.GetField("_canvasPurchaseView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);

			view.SetHideUI(false);
			StepSeconds(1f);
			Assert.Equal(1f, canvas.alpha);
			Assert.True(Offered());

			view.SetHideUI(true);
			StepSeconds(1f);
			Assert.Equal(0f, canvas.alpha);
			Assert.False(Offered());
		}
	}
}
