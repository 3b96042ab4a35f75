// Tests: in-game taxes, one-time in-game tips, the title scene's startup window presenter and key-config page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using Items.Delivery;
using R3;
using UnityEngine;
using Utility.SaveData;
using Xunit;
using static Game.Tests.TestFrames;

namespace Game.Tests
{
	public class TaxTipsAndTitleJobTests : IDisposable
	{
		public void Dispose() => EngineLoop.Reset();

		private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		private static void FreshProgress(string name)
		{
			EngineLoop.Reset();
			GameErrorHandlerHooks.Remove();
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH",
				Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N")));
			ZalraliaSaveDataAccessor.Initialize();
			ZalraliaSaveDataAccessor.ResetProgressData();
		}

		private sealed class OrderBoard : Items.Orders.IOrderGameEndHandler
		{
			public void StopAcceptingOrdersForGameEnd() { }
			public void HideOrderUIForResult() { }
		}

		// The in-game scene's game state object at an Inferno difficulty, initialized as InGameSceneInitializer does it.
		private static GameStateManager CreateGameState(Difficulty difficulty, GameMode mode = GameMode.NormalGame)
		{
			typeof(RunHistory.RunRecordingRuntime).GetMethod("ResetRuntimeService", BindingFlags.Static | BindingFlags.NonPublic)
				.Invoke(null, null);
			// The harvestable table is loaded at boot, before any run.
			if (Harvestable.HarvestableDB.Instance == null) new Harvestable.HarvestableDB();
			GameState.StaticStateHolders.CurrentGameMode.Set(mode);
			GameState.StaticStateHolders.CurrentDifficulty.Set(difficulty);
			var go = new GameObject("GameStateManager");
			var manager = go.AddComponent<GameStateManager>();
			Wire(go.GetComponent<UI.GameStateUIManager>());
			var pactWindow = new GameObject("PactWindow");
			pactWindow.SetActive(false);
			SetField(go.GetComponent<UI.GameStateUIManager>(), "_pactUIManager",
				pactWindow.AddComponent<UI.SelectableWindow.Managers.PactUIManager>());
			var progress = Wire(new GameObject("ProgressIndicator").AddComponent<UI.ProgressIndicatorUIManager>());
			var row = (Component)typeof(UI.ProgressIndicatorUIManager).GetField("_gridLayout", Instance).GetValue(progress);
			new GameObject("Indicator").AddComponent<UnityEngine.UI.Image>().transform.SetParent(row.transform);
			SetField(manager, "_progressIndicatorUI", progress);
			var session = Await(RunHistory.RunRecordingRuntime.PrepareCurrentGameSessionAsync(CancellationToken.None));
			manager.Initialize(session, new OrderBoard());
			return manager;
		}

		// An Inferno run as InGameSceneInitializer joins the tax runtime: the controller on the game state object,
		// initialized with the run's fam parameters, given the run's recorders, started with the timer.
		private static (GameStateManager State, Tax.TaxRuntimeController Tax) StartTaxRun(
			Difficulty difficulty, GameMode mode, params string[] slots)
		{
			FreshProgress("tax-runtime");
			ZalraliaSaveDataAccessor.SetInfernoDifficultyUnlocked(Difficulty.Inferno1, true);
			ZalraliaSaveDataAccessor.SetOfficeTaxSlots(slots, new[] { true, true, true });
			var state = CreateGameState(difficulty, mode);
			new Fams.EditIfFamAdd.FamMaster();
			var fams = new Fams.ParamModification.FamParamInstanceCreator().CreateInstance();
			var tax = state.gameObject.AddComponent<Tax.TaxRuntimeController>();
			tax.Initialize(null, fams);
			Await(Items.Tag.TagDB.InitializeAsync(CancellationToken.None));
			var box = new GameObject("DeliveryBox").AddComponent<DeliveryDepositor>();
			box.Initialize(default, true);
			DeliveryDepositor.SetMainDepositor(box);
			tax.SetRuntimeDependencies(box.GetRecorder(), null, null, null, null, null);
			state.StartTimer();
			tax.StartRuntime();
			EngineLoop.Step();
			return (state, tax);
		}

		private static void StepAt(GameStateManager state, float remainingTime)
		{
			state.DebugSetRemainingTime(remainingTime);
			EngineLoop.Step();
		}

		private static int Rock() => Tax.TaxHarvestPenaltyService.GetEffectiveToughness(Harvestable.HarvestableType.IronRock, 10);
		private static int Tree() => Tax.TaxHarvestPenaltyService.GetEffectiveToughness(Harvestable.HarvestableType.Tree, 10);
		private static bool[] Executed() => Tax.TaxResultStatementStore.GetSnapshot().Select(slot => slot.WasExecuted).ToArray();

		// In-game taxes: in an Inferno run each office slot's effect is on only inside its time window
		// (1500-900 s, 900-300 s, 300-0 s left); the result statement keeps the schedule and marks the slots that
		// ran, and the run's end takes every effect off.
		[Fact]
		public void TaxSlotsApplyInsideTheirTimeWindowsAndComeOffAtTheEnd()
		{
			var (state, _) = StartTaxRun(Difficulty.Inferno1, GameMode.NormalGame,
				"HarvestRockPenalty", "HarvestTreePenalty", "SlowConveyor");
			Assert.Equal(new[] { "HarvestRockPenalty", "HarvestTreePenalty", "SlowConveyor" },
				Tax.TaxResultStatementStore.GetSnapshot().Select(slot => slot.EffectID));
			Assert.Equal(new[] { false, false, false }, Executed());
			Assert.Equal((10, 10), (Rock(), Tree()));

			StepAt(state, 1500.5f);
			Assert.Equal((20, 10), (Rock(), Tree()));
			Assert.Equal(new[] { true, false, false }, Executed());

			StepAt(state, 899.5f);
			Assert.Equal((10, 50), (Rock(), Tree()));
			Assert.Equal(new[] { true, true, false }, Executed());

			// Time runs out: the run ends and the running effect comes off.
			StepAt(state, 0f);
			EngineLoop.Step();
			Assert.True(state.IsEndingGame());
			Assert.Equal((10, 10), (Rock(), Tree()));
			Assert.Equal(new[] { true, true, false }, Executed());
		}

		// Rules: in Reckoning every slot lasts until time runs out, so started slots stack; below Inferno
		// the runtime stays off and keeps no statement.
		[Fact]
		public void ReckoningStacksStartedTaxSlots_AndRunsBelowInfernoHaveNoTaxes()
		{
			var (state, _) = StartTaxRun(Difficulty.Inferno1, GameMode.Reckoning,
				"HarvestRockPenalty", "HarvestTreePenalty", "SlowConveyor");
			StepAt(state, 1500.5f);
			Assert.Equal((20, 10), (Rock(), Tree()));
			StepAt(state, 899.5f);
			Assert.Equal((20, 50), (Rock(), Tree()));
			Assert.Equal(new[] { true, true, false }, Executed());

			var (hell, _) = StartTaxRun(Difficulty.Hell3, GameMode.NormalGame,
				"HarvestRockPenalty", "HarvestTreePenalty", "SlowConveyor");
			Assert.Equal((10, 10), (Rock(), Tree()));
			StepAt(hell, 1500.5f);
			Assert.Equal((10, 10), (Rock(), Tree()));
			Assert.Empty(Tax.TaxResultStatementStore.GetSnapshot());
		}

		// The in-game centre message panel with its references wired, as the InGame scene holds it.
		private static UI.CenterMessageUI CreateCenterMessageUI()
		{
			var go = new GameObject("CenterMessageUI", typeof(RectTransform));
			go.SetActive(false);
			var ui = Wire(go.AddComponent<UI.CenterMessageUI>());
			foreach (var name in new[] { "_tmpHeader", "_tmpBody" })
			{
				var text = new GameObject(name, typeof(RectTransform));
				text.transform.SetParent(go.transform);
				SetField(ui, name, text.AddComponent<TMPro.TextMeshProUGUI>());
			}
			go.SetActive(true);
			return ui;
		}

		// Notices: one "soon" notice in the minute before a slot starts and one "executed" notice once it
		// runs; a "soon" window that has already passed is skipped.
		[Fact]
		public void TaxNoticesComeOncePerSlotAndPassedSoonNoticesAreSkipped()
		{
			var (state, _) = StartTaxRun(Difficulty.Inferno1, GameMode.NormalGame,
				"HarvestRockPenalty", "HarvestTreePenalty", "SlowConveyor");
			var messages = CreateCenterMessageUI();
			var events = new List<UI.CenterMessageDisplayEvent>();
			messages.DisplayEvents.Subscribe(events.Add);
			int Requests(UI.CenterMessageCategory category) =>
				events.Where(e => e.Category == category).Select(e => e.RequestId).Distinct().Count();

			StepAt(state, 1550.5f);
			StepAt(state, 1530.5f);
			StepAt(state, 1500.5f);
			StepAt(state, 1490.5f);
			StepAt(state, 850.5f);
			// Every accepted notice reports once it is readable or replaced.
			StepUntil(() => events.Select(e => e.RequestId).Distinct().Count() >= 3, 900);

			Assert.Equal(1, Requests(UI.CenterMessageCategory.TaxSoon));
			Assert.Equal(2, Requests(UI.CenterMessageCategory.TaxExecuted));
		}

		// A view on its own canvas, as the scene holds it, and the scene's UI input coordinator that holds it;
		// the coordinator is initialized as the scene initializer's Awake does it.
		private static UI.Interaction.UIInputView CreateInputView(string name)
		{
			var view = CreateSceneView(name, null);
			var coordinator = new GameObject("UIInputCoordinator").AddComponent<UI.Interaction.UIInputCoordinator>();
			SetField(coordinator, "_sceneViews", new[] { view });
			coordinator.Initialize(true);
			return view;
		}

		private static UI.Interaction.UIInputView CreateSceneView(string name, Transform parent)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent);
			var view = go.AddComponent<UI.Interaction.UIInputView>();
			SetField(view, "_canvas", go.AddComponent<Canvas>());
			SetField(view, "_raycaster", go.AddComponent<UnityEngine.UI.GraphicRaycaster>());
			return view;
		}

		private static T AddWired<T>(Transform parent, string name) where T : Component
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent);
			return Wire(go.AddComponent<T>());
		}

		private static bool StepUntil(Func<bool> condition, int frames = 600)
		{
			for (var i = 0; i < frames && !condition(); i++) EngineLoop.Step();
			return condition();
		}

		// The in-game tips controller as its scene holds it: corner and pause views, the pause view's acknowledgement.
		private static (UI.Tips.TipsUIController Tips, UI.SelectableWindow.Cell.CellComponents Acknowledge) CreateTips(string progress)
		{
			FreshProgress(progress);
			var state = CreateGameState(Difficulty.NewCustomer);
			state.StartTimer();
			var tips = new GameObject("Tips").AddComponent<UI.Tips.TipsUIController>();
			var corner = AddWired<UI.Tips.TipsCorner>(tips.transform, "Corner");
			var pause = AddWired<UI.Tips.TipsPause>(tips.transform, "Pause");
			SetField(corner, "_contentView", AddWired<UI.Tips.TipsContentView>(corner.transform, "Content"));
			SetField(pause, "_contentView", AddWired<UI.Tips.TipsContentView>(pause.transform, "Content"));
			var acknowledge = AddWired<UI.SelectableWindow.Cell.CellComponents>(pause.transform, "Acknowledge");
			SetField(pause, "_acknowledgeCell", acknowledge);
			SetField(pause, "_inputView", CreateInputView("TipsInput"));
			SetField(tips, "_corner", corner);
			SetField(tips, "_pause", pause);
			Await(tips.InitializeAsync(CancellationToken.None, state));
			return (tips, acknowledge);
		}

		// A one-time tip pauses the run in the tips popup, is saved as shown once presented and is never
		// offered again; a tip taken down before it was presented stays unshown and can be offered later.
		[Fact]
		public void OneTimeTipPausesTheRunIsSavedAsShownAndIsNotOfferedAgain()
		{
			var (tips, acknowledge) = CreateTips("tips");
			var wand = UI.Tips.InGameTipRequest.FromTipsId(UI.Tips.InGameTipIDs.WandSkill);

			Assert.True(UI.Tips.InGameTipNotifier.TryShowOnce(wand, UI.Tips.TipsPresentation.Pause));
			Assert.False(UI.Tips.InGameTipNotifier.TryShowOnce(wand, UI.Tips.TipsPresentation.Pause));
			Assert.True(StepUntil(() => UI.Tips.InGameTipNotifier.HasShown(UI.Tips.InGameTipIDs.WandSkill)));
			Assert.Equal(0f, Time.timeScale);
			Assert.True(tips.BlocksBackgroundInput);
			Assert.Equal(UI.Tips.InGameTipIDs.WandSkill, Assert.Single(tips.DisplayedTips).Id);

			// The acknowledgement opens after its delay; the click closes the popup and the run goes on.
			Assert.True(StepUntil(() => acknowledge.GetButton().interactable));
			acknowledge.GetButton().onClick.Invoke();
			EngineLoop.Step();
			Assert.False(tips.BlocksBackgroundInput);
			Assert.Equal(1f, Time.timeScale);
			Assert.False(UI.Tips.InGameTipNotifier.TryShowOnce(wand, UI.Tips.TipsPresentation.Pause));

			var sleep = UI.Tips.InGameTipRequest.FromTipsId(UI.Tips.InGameTipIDs.SleepFastTravel);
			Assert.True(UI.Tips.InGameTipNotifier.TryShowOnce(sleep, UI.Tips.TipsPresentation.Pause));
			tips.Hide();
			EngineLoop.Step();
			EngineLoop.Step();
			Assert.False(UI.Tips.InGameTipNotifier.HasShown(UI.Tips.InGameTipIDs.SleepFastTravel));
			Assert.Equal(1f, Time.timeScale);
			Assert.True(UI.Tips.InGameTipNotifier.TryShowOnce(sleep, UI.Tips.TipsPresentation.Pause));
		}

		// A one-time tip shown in the corner is saved as shown and, once presented, is in the tips history too.
		[Fact]
		public void OneTimeCornerTipIsRecordedInTheTipsHistoryOncePresented()
		{
			var (tips, _) = CreateTips("tips-corner");
			var wand = UI.Tips.InGameTipRequest.FromTipsId(UI.Tips.InGameTipIDs.WandSkill);

			Assert.True(UI.Tips.InGameTipNotifier.TryShowOnce(wand, UI.Tips.TipsPresentation.Corner));
			Assert.True(StepUntil(() => UI.Tips.InGameTipNotifier.HasShown(UI.Tips.InGameTipIDs.WandSkill)));
			Assert.Equal(UI.Tips.InGameTipIDs.WandSkill, Assert.Single(tips.DisplayedTips).Id);
		}

		// Title start and key config, through the Title scene as it holds its objects: the initializer
		// with its input gate and UI input coordinator, which initializes the scene's views. With the consent undecided
		// the presenter loads the consent window prefab; that prefab is not written, so the game's failure path runs:
		// the error is logged, nothing is left under the parent, the decision is still pending and the title goes on.
		// The key-config page shows the rows of its mode, and a row rebinds its action to the next key pressed.
		[Fact]
		public void TitleSceneLogsTheMissingConsentWindowAndAKeyConfigRowRebindsAKey()
		{
			FreshProgress("startup-window");
			var consentFile = Path.Combine(ApplicationStorageContext.PersistentDataRoot,
				BuildDefinition.GetTelemetryDirectoryPath(), "TelemetryConsent.json");
			if (File.Exists(consentFile)) File.Delete(consentFile);
			Assert.True(Telemetry.TelemetryConsentProvider.RequiresDecision);
			// The title scene loads once the boot, behind the Steam launch guard, is done; the boot's load waits for the
			// SceneManager scene, which is not written, so its done flag stands in for it.
			Steamworks.SteamStandIn.SetOwnedForTests(true);
			Assert.True(SteamLaunchGuard.TryInitializeForLaunch());
			var booted = typeof(Scene.Initializer.OnBootLoader).GetField("_isInitialized", BindingFlags.Static | BindingFlags.NonPublic);
			var wasBooted = booted.GetValue(null);
			booted.SetValue(null, true);

			var scene = new GameObject("Title");
			scene.SetActive(false);
			var eventSystem = scene.AddComponent<UnityEngine.EventSystems.EventSystem>();
			var module = scene.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
			module.actionsAsset = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
			var gate = scene.AddComponent<Input.SceneUIInputGate>();
			SetField(gate, "_eventSystem", eventSystem);
			SetField(gate, "_inputModule", module);
			var startupView = CreateSceneView("StartupInputView", scene.transform);
			// The settings window's view holds the key-config page's view as its child.
			var settingsView = CreateSceneView("SettingsWindow", scene.transform);
			var settings = settingsView.gameObject.AddComponent<UI.Settings.SettingsView>();
			var open = new GameObject("Open").AddComponent<UnityEngine.UI.Button>();
			SetField(settings, "_openButton", open);
			SetField(settings, "_tabButtons", new[] { AddWired<UI.Settings.SettingsTabButton>(settings.transform, "Tab") });
			var cancel = AddWired<UI.Interaction.UICancelTarget>(settings.transform, "Cancel");
			SetField(cancel.Surface, "_graphic", cancel.gameObject.AddComponent<UnityEngine.UI.Image>());
			SetField(settingsView, "_cancelTarget", cancel);
			var keyConfigView = new GameObject("KeyConfigView").AddComponent<UI.Interaction.UIInputView>();
			keyConfigView.transform.SetParent(settings.transform);
			SetField(settingsView, "_children", new[] { keyConfigView });
			var keyConfig = new GameObject("KeyConfigPage").AddComponent<Scene.TitleScene.KeyConfigViewUIController>();
			keyConfig.transform.SetParent(keyConfigView.transform);
			var page = new UI.Settings.SettingsPageEntry { root = keyConfig.gameObject };
			SetField(page, "_pageController", keyConfig);
			SetField(settings, "_pageEntries", new[] { page });
			Wire(settings);
			SetField(keyConfig, "_inputView", keyConfigView);
			var rowTemplate = new GameObject("KeyConfigItem").AddComponent<UI.KeyConfigItem>();
			rowTemplate.transform.SetParent(keyConfig.transform);
			var rowButton = new GameObject("Button").AddComponent<UI.Interaction.UIOperationButton>();
			rowButton.transform.SetParent(rowTemplate.transform);
			rowButton.targetGraphic = rowButton.gameObject.AddComponent<UnityEngine.UI.Image>();
			SetField(rowTemplate, "_button", rowButton);
			SetField(keyConfig, "_targetKeyConfigItemPrefab", Wire(rowTemplate));
			var keyboardRows = new GameObject("KeyboardScrollView").transform;
			keyboardRows.SetParent(keyConfig.transform);
			SetField(keyConfig, "_keyboardScrollView", keyboardRows.gameObject);
			SetField(keyConfig, "_keyboardItemsRoot", keyboardRows);
			Wire(keyConfig);
			var coordinator = scene.AddComponent<UI.Interaction.UIInputCoordinator>();
			SetField(coordinator, "_eventSystem", eventSystem);
			SetField(coordinator, "_sceneViews", new[] { startupView, settingsView });
			var parent = new GameObject("StartupWindowParent").transform;
			var title = scene.AddComponent<Scene.Initializer.TitleSceneInitializer>();
			SetField(title, "_sceneUIInputGate", gate);
			SetField(title, "_uiInputCoordinator", coordinator);
			SetField(title, "_startupWindowParent", parent);
			SetField(title, "_startupInputView", startupView);
			SetField(title, "_settingsView", settings);
			SetField(title, "_titleGameStartButton", AddWired<Scene.TitleScene.TitleGameStartButton>(scene.transform, "Start"));
			SetField(title, "_creditsViewUIController", AddWired<Scene.TitleScene.CreditsViewUIController>(scene.transform, "Credits"));
			Wire(title);
			var errors = new List<string>();
			Application.LogCallback log = (message, _, type) => { if (type == LogType.Error) errors.Add(message); };
			Application.logMessageReceived += log;
			try
			{
				scene.SetActive(true);
				// The loader reports the unknown key as Addressables does, then the presenter logs its own failure.
				Assert.True(StepUntil(() => errors.Any(message => message.StartsWith("Failed to show a title startup window. Address=Title/AllowSendDataWindow")), 200));
				Assert.Contains(errors, message => message.StartsWith("InvalidKeyException"));
				EngineLoop.Step();
				Assert.Equal(0, parent.childCount);
				Assert.True(Telemetry.TelemetryConsentProvider.RequiresDecision);

				// The settings window opens on the key-config page: the 49 keyboard rows show, and a click on the
				// first row (MainAction) takes the next key pressed as its binding.
				open.onClick.Invoke();
				var rows = keyboardRows.GetComponentsInChildren<UI.KeyConfigItem>(false);
				Assert.Equal(49, rows.Length);
				var button = rows[0].GetComponentInChildren<UI.Interaction.UIOperationButton>();
				var click = new UnityEngine.EventSystems.PointerEventData(eventSystem);
				button.OnPointerDown(click);
				button.OnPointerClick(click);
				Assert.True(rows[0].IsSettingInput);
				EngineLoop.Step();
				UnityEngine.InputSystem.Keyboard.current.cKey.SetPressed(true);
				EngineLoop.Step();
				UnityEngine.InputSystem.Keyboard.current.cKey.SetPressed(false);
				Assert.True(StepUntil(() => !rows[0].IsSettingInput, 10));
				Assert.Equal("<Keyboard>/c", ZalraliaSaveDataAccessor.GetKeyConfigPath(Input.GameActions.MainAction, UI.KeyConfigMode.Keyboard));
			}
			finally
			{
				Application.logMessageReceived -= log;
				booted.SetValue(null, wasBooted);
				// Quitting shuts Steam down as the game does on exit, so no later test sees it initialized.
				Application.Quit();
				// The page's mode view limited the player's devices to the keyboard (closing the page lifts that), and
				// the new binding is applied to the game's actions: both are put back.
				Input.PlayerAction.PlayerActionMap.Instance.SetAllDevicesEnabled();
				ZalraliaSaveDataAccessor.ResetKeyConfig(UI.KeyConfigMode.Keyboard);
			}
		}

		// The two-page text reveal with its blinking "next" prompt: when its object goes (the scene is left)
		// while a page is still showing, the reveal and the blink stop quietly; no exception reaches the log,
		// where the game's error handler would take it for a failure.
		[Fact]
		public void TextPagesStopQuietlyWhenTheirObjectIsDestroyedMidPage()
		{
			EngineLoop.Reset();
			GameErrorHandlerHooks.Remove();
			var go = new GameObject("Pages");
			go.SetActive(false);
			var pages = go.AddComponent<ObbeVo.TMPScroller>();
			TMPro.TextMeshProUGUI Text(string field, string text)
			{
				var child = new GameObject(field);
				child.transform.SetParent(go.transform);
				var tmp = child.AddComponent<TMPro.TextMeshProUGUI>();
				tmp.text = text;
				SetField(pages, field, tmp);
				return tmp;
			}
			Text("_text", "ab");
			Text("_textEn", "abcdef");
			Text("_text2", "cd");
			Text("_text2En", "ghijkl");
			var next = new GameObject("_next");
			next.transform.SetParent(go.transform);
			next.AddComponent<TMPro.TextMeshProUGUI>();
			SetField(pages, "_next", next.AddComponent<ObbeVo.NextSymbolBlinker>());
			Wire(pages);
			var exceptions = new List<string>();
			Application.LogCallback log = (message, _, type) => { if (type == LogType.Exception) exceptions.Add(message); };
			Application.logMessageReceived += log;
			try
			{
				go.SetActive(true);
				// The first page is revealed and the prompt blinks while the page waits to turn.
				Assert.True(StepUntil(() => next.activeSelf, 60));
				UnityEngine.Object.Destroy(go);
				for (var i = 0; i < 300; i++) EngineLoop.Step();
				Assert.Empty(exceptions);
			}
			finally
			{
				Application.logMessageReceived -= log;
			}
		}

		// The flow layout resizes the item holding the layout controller, so the controller's layout request
		// comes while the rebuild runs: it is kept for the next LateUpdate, and the layout runs again on the
		// following frame (here picking up a first-line inset set after the first layout).
		[Fact]
		public void LayoutRequestDuringRebuildRunsTheLayoutAfterTheNextLateUpdate()
		{
			EngineLoop.Reset();
			var root = new GameObject("Flow", typeof(RectTransform));
			((RectTransform)root.transform).sizeDelta = new Vector2(200f, 100f);
			var flow = root.AddComponent<UI.ManualUI.ManualFlowLayoutGroup>();
			var item = new GameObject("Item", typeof(RectTransform));
			item.transform.SetParent(root.transform);
			SetField(item.AddComponent<UI.ManualUI.ManualLayoutController>(), "_root", root.transform);
			EngineLoop.Step();
			Assert.Equal(0f, ((RectTransform)item.transform).anchoredPosition.x);
			flow.SetFirstLine(30f, 0f);
			EngineLoop.Step();
			Assert.Equal(30f, ((RectTransform)item.transform).anchoredPosition.x);
		}
	}
}
