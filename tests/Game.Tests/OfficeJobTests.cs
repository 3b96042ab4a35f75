// Job tests of the title scene and the office scene through the game's own classes.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using GameState;
using ObbeVo;
using Scene;
using Scene.TitleScene;
using Sounds;
using Telemetry;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utility.SaveData;
using Xunit;
using static Game.Tests.TestFrames;
using GameActions = Input.GameActions;
using KeyConfigMode = UI.KeyConfigMode;
using StaticStateHolders = GameState.StaticStateHolders;

namespace Game.Tests
{
	public class OfficeJobTests
	{
		// ---- shared set-up -------------------------------------------------------------------

		static void FreshProgress()
		{
			EngineLoop.Reset();
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH",
				Path.Combine(Path.GetTempPath(), "office-jobs-" + Guid.NewGuid().ToString("N")));
			ZalraliaSaveDataAccessor.Initialize();
			ZalraliaSaveDataAccessor.ResetProgressData();
		}

		static T AddInactive<T>(string name, out GameObject go) where T : Component
		{
			go = new GameObject(name);
			go.SetActive(false);
			return go.AddComponent<T>();
		}

		static bool StepUntil(Func<bool> done, int maxFrames = 600)
		{
			for (var i = 0; i < maxFrames; i++)
			{
				if (done()) return true;
				EngineLoop.Step();
			}
			return done();
		}

		// The "SceneManager" scene's manager: wipe overlay, UI sounds, voice player (the scene's wiring).
		static ZalraliaSceneManager CreateSceneManager(UnityEngine.Audio.AudioMixer mixer = null)
		{
			var go = new GameObject("ZalraliaSceneManager");
			go.SetActive(false);
			go.AddComponent<AudioSource>();
			go.AddComponent<VoicePlayer>();
			var sounds = go.AddComponent<UISoundPlayer>();
			var manager = go.AddComponent<ZalraliaSceneManager>();
			SetField(manager, "_loadingUI", new[] { new GameObject("Wipe0") });
			SetField(manager, "_uiSoundPlayer", sounds);
			SetField(manager, "_audioMixer", mixer ?? new UnityEngine.Audio.AudioMixer());
			go.SetActive(true);
			EngineLoop.Step();
			return manager;
		}

		// Lets a requested transition finish (the new scene's initializer asks for the wipe-out), so no
		// overlay is left up for the next test.
		static void FinishTransition()
		{
			StepUntil(() =>
			{
				ZalraliaSceneManager.ZalraliaRequestWipeOut();
				return !ZalraliaSceneManager.IsWipeAppear;
			});
		}

		// ---- B. Title scene ------------------------------------------------------------------

		// Start goes to the tutorial setup scene until the tutorial is done, then to the office.
		[Fact]
		public void TitleStartLoadsTutorialSetupUntilTheTutorialIsDoneThenTheOffice()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetIsTutorialEnd(false);
			CreateSceneManager();
			var startButton = new GameObject("ButtonStart").AddComponent<Button>();
			var start = AddInactive<TitleGameStartButton>("TitleGameStartButton", out var go);
			SetField(start, "_startButton", startButton);
			go.SetActive(true);

			start.Initialize();
			startButton.onClick.Invoke();
			Assert.False(startButton.interactable);
			Assert.True(StepUntil(() => SceneManager.GetActiveScene().name == "InGameTutorialSetup"));

			ZalraliaSaveDataAccessor.SetIsTutorialEnd(true);
			start.Initialize();
			startButton.onClick.Invoke();
			Assert.True(StepUntil(() => SceneManager.GetActiveScene().name == "Office"));
			Assert.False(SceneManager.GetSceneByName("InGameTutorialSetup").isLoaded);
			FinishTransition();
		}

		// Rules: Exit locks the button and quits only after the 2 s quit-voice window (the run
		// telemetry flush shares that budget); a second click starts nothing more.
		[Fact]
		public void TitleExitQuitsAfterTheTwoSecondVoiceWindow()
		{
			EngineLoop.Reset();
			var title = AddInactive<Scene.Initializer.TitleSceneInitializer>("TitleSceneInitializer", out _);
			var exit = new GameObject("ButtonExit").AddComponent<Button>();
			SetField(title, "_exitGameButton", exit);
			// SceneInitializeAsync wires the exit button to this handler.
			var quitGame = typeof(Scene.Initializer.TitleSceneInitializer).GetMethod("QuitGame", BindingFlags.Instance | BindingFlags.NonPublic);
			exit.onClick.AddListener(() => quitGame.Invoke(title, null));

			exit.onClick.Invoke();
			exit.onClick.Invoke();

			Assert.False(exit.interactable);
			StepUntil(() => Time.unscaledTime >= 1.9f);
			Assert.False(EngineLoop.HasQuit);
			Assert.True(StepUntil(() => EngineLoop.HasQuit, 30));
			Assert.Equal(0, EngineLoop.ExitCode);
		}

		// The consent window saves the player's choice and closes.
		[Fact]
		public void ConsentWindowDeclineIsSavedAndClosesTheWindow()
		{
			FreshProgress();
			Assert.True(TelemetryConsentProvider.TrySetEnabled(true));
			var allow = new GameObject("Allow").AddComponent<Button>();
			var decline = new GameObject("Decline").AddComponent<Button>();
			var window = AddInactive<AllowSendDataWindow>("AllowSendDataWindow", out var go);
			var group = go.AddComponent<CanvasGroup>();
			SetField(window, "_allowButton", allow);
			SetField(window, "_declineButton", decline);
			SetField(window, "_canvasGroup", group);
			go.SetActive(true);
			var closed = window.WaitUntilClosedAsync(CancellationToken.None);
			Assert.Equal(1f, group.alpha);

			decline.onClick.Invoke();
			Assert.True(StepUntil(() => closed.Status != UniTaskStatus.Pending, 10));

			Assert.Equal(UniTaskStatus.Succeeded, closed.Status);
			Assert.False(TelemetryConsentProvider.IsEnabled);
			Assert.False(TelemetryConsentProvider.RequiresDecision);
			Assert.Equal(0f, group.alpha);
			Assert.False(allow.interactable);
		}

		// Key rebinding is saved; a binding the rules refuse falls back to the default; reset restores it.
		[Fact]
		public void KeyRebindingIsSavedAndAnInvalidBindingFallsBackToTheDefault()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.ResetKeyConfig(KeyConfigMode.Keyboard);
			var defaultPath = ZalraliaSaveDataAccessor.GetKeyConfigPath(GameActions.UpMoveAction, KeyConfigMode.Keyboard);

			ZalraliaSaveDataAccessor.SetKeyConfig(GameActions.UpMoveAction, "I", "<Keyboard>/i", KeyConfigMode.Keyboard);
			Assert.Equal("<Keyboard>/i", ZalraliaSaveDataAccessor.GetKeyConfigPath(GameActions.UpMoveAction, KeyConfigMode.Keyboard));
			Assert.NotEqual("<Keyboard>/i", defaultPath);

			// Only modifiers may follow the primary key.
			ZalraliaSaveDataAccessor.SetKeyConfig(GameActions.UpMoveAction, "I+J", "<Keyboard>/i,<Keyboard>/j", KeyConfigMode.Keyboard);
			Assert.Equal(defaultPath, ZalraliaSaveDataAccessor.GetKeyConfigPath(GameActions.UpMoveAction, KeyConfigMode.Keyboard));

			ZalraliaSaveDataAccessor.SetKeyConfig(GameActions.UpMoveAction, "I", "<Keyboard>/i", KeyConfigMode.Keyboard);
			ZalraliaSaveDataAccessor.ResetKeyConfig(KeyConfigMode.Keyboard);
			Assert.Equal(defaultPath, ZalraliaSaveDataAccessor.GetKeyConfigPath(GameActions.UpMoveAction, KeyConfigMode.Keyboard));
		}

		// Rules: the graphics page's frame cap and vsync accept only the listed values (others fall back
		// to 60 FPS / vsync on) and are applied to the engine as they are saved.
		[Fact]
		public void FrameRateAndVSyncTakeOnlyListedValuesAndAreApplied()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetTargetFrameRate(30);
			ZalraliaSaveDataAccessor.SetVSyncCount(0);
			Assert.Equal(30, Application.targetFrameRate);
			Assert.Equal(0, QualitySettings.vSyncCount);

			ZalraliaSaveDataAccessor.SetTargetFrameRate(45);
			ZalraliaSaveDataAccessor.SetVSyncCount(2);

			Assert.Equal(60, ZalraliaSaveDataAccessor.GetTargetFrameRate());
			Assert.Equal(60, Application.targetFrameRate);
			Assert.Equal(1, ZalraliaSaveDataAccessor.GetVSyncCount());
			Assert.Equal(1, QualitySettings.vSyncCount);
			ZalraliaSaveDataAccessor.SetTargetFrameRate(Utility.FrameRateSettings.UnlimitedTargetFrameRate);
			Assert.Equal(-1, Application.targetFrameRate);
		}

		// The credits page lists special thanks and library names from its data, in order.
		[Fact]
		public void CreditsListSpecialThanksAndLibraryNamesFromTheirData()
		{
			EngineLoop.Reset();
			var credits = AddInactive<CreditsViewContentsController>("Credits", out var go);
			TMPro.TMP_Text Template(string name)
			{
				var child = new GameObject(name);
				child.transform.SetParent(go.transform, false);
				return child.AddComponent<TMPro.TextMeshProUGUI>();
			}
			SetField(credits, "_ordererNameTemplate", Template("Orderer"));
			SetField(credits, "_landownerNameTemplate", Template("Landowner"));
			SetField(credits, "_thirdPartyLibraryNameTemplate", Template("Library"));
			SetField(credits, "_specialThanksNameTemplate", Template("Thanks"));
			SetField(credits, "_crowdfundingCreditsData", new TextAsset(
				"{\"schemaVersion\":1,\"entries\":[" +
				"{\"order\":1,\"orderFeatureName\":\"A\",\"ordererCreditName\":\"Orderer One\",\"landownerFeatureName\":\"L\",\"landownerCreditName\":\"Owner One\"}," +
				"{\"order\":2,\"orderFeatureName\":\"B\",\"ordererCreditName\":\" Orderer One \",\"landownerFeatureName\":\"M\",\"landownerCreditName\":\"Owner Two\"}]}"));
			SetField(credits, "_specialThanksData", new TextAsset("order,SpecialThanks\n1,Alice\n\n2,\"Bob, Jr.\"\n"));
			SetField(credits, "_thirdPartyLibraryNames", new[] { "R3", " R3", "", "UniTask" });

			go.SetActive(true);

			string[] Shown(string prefix) => go.GetComponentsInChildren<TMPro.TMP_Text>(false)
				.Where(text => text.gameObject.name.StartsWith(prefix + "_")).Select(text => text.text).ToArray();
			Assert.Equal(new[] { "Alice", "Bob, Jr." }, Shown("SpecialThanksName"));
			Assert.Equal(new[] { "R3", "UniTask" }, Shown("ThirdPartyLibraryName"));
			Assert.Equal(new[] { "Orderer One" }, Shown("OrdererBackerName"));
			Assert.Equal(new[] { "Owner One", "Owner Two" }, Shown("LandownerBackerName"));

			// Orders that skip a number are refused as a whole.
			Assert.False(SpecialThanksCatalog.TryParse("order,SpecialThanks\n1,Alice\n3,Carol\n", out var refused, out var error));
			Assert.Empty(refused.Names);
			Assert.Contains("Expected: 2", error);
		}

		// This build (Common) keeps the debug menus off: the template hides itself and no menu is built.
		[Fact]
		public void DebugMenuIsNotBuiltOutsideExhibitionAndPlaytestBuilds()
		{
			EngineLoop.Reset();
			Assert.False(BuildDefinition.IsDebugCommandEnabled());
			var root = new GameObject("DebugUI");
			root.SetActive(false);
			var title = new GameObject("TMP");
			title.transform.SetParent(root.transform, false);
			var titleText = title.AddComponent<TMPro.TextMeshProUGUI>();
			var template = root.AddComponent<DebugUITemplateController>();
			root.AddComponent<CanvasGroup>();
			root.AddComponent<DebugUITitleSceneController>();
			root.SetActive(true);

			for (var i = 0; i < 5; i++) EngineLoop.Step();

			Assert.False(template.enabled);
			Assert.NotEqual("TITLE DEBUG", titleText.text);
		}

		// ---- C. Office scene -----------------------------------------------------------------

		// A cleared run enters the office with its reason, read once; the end-of-version notice
		// is pending once Inferno 1 is cleared and stays shown after it is confirmed.
		[Fact]
		public void ClearedRunEntersTheOfficeWithTheEndOfVersionNoticeShownOnce()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(Difficulty.Inferno1);
			CreateSceneManager();

			ZalraliaSceneManager.LoadOffice(0, ZalraliaSceneManager.GetResultOfficeEntryReason(GameMode.NormalGame, true));
			Assert.True(StepUntil(() => SceneManager.GetActiveScene().name == "Office"));
			var reason = ZalraliaSceneManager.ConsumeOfficeEntryReason();
			FinishTransition();

			Assert.Equal(OfficeEntryReason.InGameCleared, reason);
			Assert.Equal(OfficeEntryReason.Default, ZalraliaSceneManager.ConsumeOfficeEntryReason());
			// A lost run never brings the notice; a cleared one does until it is confirmed.
			Assert.False(UI.OfficeUI.CurrentVersionEndContentNoticePolicy.TryGetPending(false, out _));
			Assert.True(UI.OfficeUI.CurrentVersionEndContentNoticePolicy.TryGetPending(
				reason == OfficeEntryReason.InGameCleared, out var milestone));
			Assert.Equal(Difficulty.Inferno1, milestone.Difficulty);
			ZalraliaSaveDataAccessor.AddShownCurrentVersionEndContentNoticeID(milestone.ID);
			Assert.False(UI.OfficeUI.CurrentVersionEndContentNoticePolicy.TryGetPending(true, out _));
			// A tutorial game enters with the tutorial-completed reason whether won or lost.
			Assert.Equal(OfficeEntryReason.InGameTutorialCompleted,
				ZalraliaSceneManager.GetResultOfficeEntryReason(GameMode.TutorialGame, false));
		}

		// The difficulty panel's picker stays within the unlocked range, and Start commits the
		// choice and loads the run with that mode, difficulty and the saved patrons.
		[Fact]
		public void DifficultyPanelStartLoadsTheRunWithThePickedDifficultyAndSavedPatrons()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(Difficulty.NewCustomer);
			ZalraliaSaveDataAccessor.SetDifficultyNormalGame(Difficulty.Hell1);
			ZalraliaSaveDataAccessor.SetOfficePreparationSelection(new[] { Patron.Satan, Patron.Gehenna, Patron.Lucifer }, 1);
			StaticStateHolders.CurrentGameMode.Set(GameMode.TutorialGame);
			CreateSceneManager();
			var panel = AddInactive<UI.OfficeUI.DifficultySelectionUIManager>("DifficultySelection", out var go);
			T Child<T>(string name, Transform parent) where T : Component
			{
				var child = new GameObject(name);
				child.transform.SetParent(parent, false);
				return child.AddComponent<T>();
			}
			var startButton = Child<Button>("ButtonStart", go.transform);
			var setter = Child<DifficultySetter>("DifficultySetter", go.transform);
			var right = Child<Button>("Right", setter.transform);
			var left = Child<Button>("Left", setter.transform);
			SetField(setter, "_rightButton", right);
			SetField(setter, "_leftButton", left);
			SetField(setter, "_difficultyText", Child<TMPro.TextMeshProUGUI>("Name", setter.transform));
			SetField(setter, "_descriptionText", Child<TMPro.TextMeshProUGUI>("Description", setter.transform));
			SetField(setter, "_tmpSeparatedNTimes", Child<TMPro.TextMeshProUGUI>("Times", setter.transform));
			SetField(setter, "_tmpFirstNorma", Child<TMPro.TextMeshProUGUI>("Norma", setter.transform));
			go.SetActive(true);
			panel.Initialize(GameMode.NormalGame, null);

			// The saved Hell 1 is above what is unlocked, so the picker starts at Associate, its top.
			Assert.Equal(Difficulty.Associate, setter.ToSetDifficulty);
			Assert.False(right.interactable);
			right.onClick.Invoke();
			Assert.Equal(Difficulty.Associate, setter.ToSetDifficulty);
			left.onClick.Invoke();
			Assert.Equal(Difficulty.NewCustomer, setter.ToSetDifficulty);
			Assert.False(left.interactable);
			right.onClick.Invoke();

			startButton.onClick.Invoke();

			Assert.True(StepUntil(() => SceneManager.GetActiveScene().name == "InGame"));
			FinishTransition();
			Assert.Equal(GameMode.NormalGame, StaticStateHolders.CurrentGameMode.Get);
			Assert.Equal(Difficulty.Associate, StaticStateHolders.CurrentDifficulty.Get);
			Assert.Equal(Difficulty.Associate, ZalraliaSaveDataAccessor.GetDifficultyNormalGame());
			Assert.Equal(new[] { Patron.Satan, Patron.Gehenna, Patron.Lucifer }, ZalraliaSaveDataAccessor.GetPatrons());
			Assert.Equal(1, ZalraliaSaveDataAccessor.GetOfficeSelectedInitialPointIndex());
		}

		// Rules: a saved selection that breaks the rules is replaced whole by the default trio, so a
		// start never sees it; a start with an unknown mode or difficulty is refused and changes nothing.
		[Fact]
		public void GameStartRefusesUnknownModesAndDifficultiesAndNeverSeesABrokenPatronSelection()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetPatrons(new[] { Patron.Satan, Patron.Satan, Patron.Lucifer });
			Assert.Equal(new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan }, ZalraliaSaveDataAccessor.GetPatrons());
			ZalraliaSaveDataAccessor.SetPatrons(new[] { Patron.Satan, Patron.Beelzebub, Patron.Lucifer });
			Assert.Equal(new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan }, ZalraliaSaveDataAccessor.GetPatrons());

			CreateSceneManager();
			FinishTransition();
			StaticStateHolders.CurrentGameMode.Set(GameMode.SpecialMission);
			StaticStateHolders.CurrentDifficulty.Set(Difficulty.Hell1);
			Assert.Throws<InvalidOperationException>(() => ZalraliaSceneManager.LoadInGame(GameMode.NormalGame, (Difficulty)99));
			Assert.Throws<InvalidOperationException>(() => ZalraliaSceneManager.LoadInGame((GameMode)42, Difficulty.NewCustomer));
			Assert.Equal(GameMode.SpecialMission, StaticStateHolders.CurrentGameMode.Get);
			Assert.Equal(Difficulty.Hell1, StaticStateHolders.CurrentDifficulty.Get);
			Assert.False(ZalraliaSceneManager.IsWipeAppear);
			Assert.Throws<InvalidOperationException>(() =>
				BuildContentPolicy.ThrowIfPatronSelectionUnavailable(new[] { Patron.Satan, Patron.Lucifer }));
		}

		// Rules: the office's initial points take the perks' fixed biomes first (cheapest level) and
		// fill the rest from the candidates, all distinct.
		[Fact]
		public void InitialPointsTakeFixedBiomesFirstAndFillTheRestWithoutRepeats()
		{
			EngineLoop.Reset();
			var candidates = new[]
			{
				new Map.GridManagerHelpers.WeightedBiomeDefinition(Map.Biome.BiomeType.Forest, 1),
				new Map.GridManagerHelpers.WeightedBiomeDefinition(Map.Biome.BiomeType.Swamp, 1),
				new Map.GridManagerHelpers.WeightedBiomeDefinition(Map.Biome.BiomeType.Taiga, 1),
				new Map.GridManagerHelpers.WeightedBiomeDefinition(Map.Biome.BiomeType.Cliff, 1),
			};
			var fixedRequests = new[]
			{
				new Unlocks.Perks.FixedInitialBiomeRequest("PerkB", Map.Biome.BiomeType.Taiga, 200),
				new Unlocks.Perks.FixedInitialBiomeRequest("PerkA", Map.Biome.BiomeType.Cliff, 100),
				new Unlocks.Perks.FixedInitialBiomeRequest("PerkC", Map.Biome.BiomeType.Volcano, 50),
			};

			var picked = Scene.Initializer.OfficeInitialBiomeSelector.Select(2, candidates, fixedRequests, count => 0);

			Assert.Equal(new[] { Map.Biome.BiomeType.Cliff, Map.Biome.BiomeType.Taiga }.OrderBy(b => b), picked);
			var three = Scene.Initializer.OfficeInitialBiomeSelector.Select(3, candidates, fixedRequests, count => 0);
			Assert.Equal(3, three.Distinct().Count());
			Assert.Contains(Map.Biome.BiomeType.Cliff, three);
			Assert.True(Scene.Initializer.OfficeInitialBiomeSelector.IsValidSavedSelection(three, 3,
				candidates.Select(c => c.Biome).ToArray()));
			Assert.False(Scene.Initializer.OfficeInitialBiomeSelector.IsValidSavedSelection(
				new[] { Map.Biome.BiomeType.Forest, Map.Biome.BiomeType.Forest, Map.Biome.BiomeType.Swamp }, 3,
				candidates.Select(c => c.Biome).ToArray()));
			Assert.Throws<ArgumentOutOfRangeException>(() =>
				Scene.Initializer.OfficeInitialBiomeSelector.Select(5, candidates, fixedRequests));
		}

		// The run-end subscribers as GameStateManager.Initialize registers them for a mode.
		static WinLoseNotifier RunEndNotifier(GameMode mode, IOnWin tutorial = null)
		{
			var notifier = new WinLoseNotifier();
			var adv = new Adventure.AdvGameProgressRecorder();
			notifier.RegisterOnWin(adv);
			notifier.RegisterOnLose(adv);
			var points = new OfficeInitialPointRerollScheduler();
			notifier.RegisterOnWin(points);
			notifier.RegisterOnLose(points);
			var taxes = new Tax.OfficeTaxRerollScheduler();
			notifier.RegisterOnWin(taxes);
			notifier.RegisterOnLose(taxes);
			if (mode is GameMode.NormalGame or GameMode.TutorialGame) notifier.RegisterOnWin(new Unlocks.DifficultyUnlockManager());
			if (mode == GameMode.SpecialMission) notifier.RegisterOnWin(new Unlocks.SpecialMissionDifficultyUnlockManager());
			if (tutorial != null) notifier.RegisterOnWin(tutorial);
			return notifier;
		}

		// A lost run counts one defeat (however often it is reported), which opens the hidden
		// "failed" meeting; tutorial losses do not count.
		[Fact]
		public void LostRunCountsOneDefeatAndOpensTheFailedMeeting()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.ResetAdvEpisodeProgress();
			StaticStateHolders.CurrentGameMode.Set(GameMode.NormalGame);
			using var context = Adventure.OfficeAdvContext.CreateAdvContext();
			var failed = new Adventure.EpisodeManagement.EpisodeId(Patron.Gehenna, "failed");
			Assert.True(context.RuntimeService.TryGetState(failed, out var state) && !state.IsUnlocked);

			var recorder = new Adventure.AdvGameProgressRecorder();
			recorder.OnLose();
			recorder.OnLose();

			Assert.Equal(1, ZalraliaSaveDataAccessor.GetAdvDefeatCount());
			Assert.True(context.RuntimeService.TryGetState(failed, out state) && state.IsUnlocked);
			new Adventure.AdvGameProgressRecorder().OnLose();
			Assert.Equal(2, ZalraliaSaveDataAccessor.GetAdvDefeatCount());
			StaticStateHolders.CurrentGameMode.Set(GameMode.TutorialGame);
			new Adventure.AdvGameProgressRecorder().OnLose();
			Assert.Equal(2, ZalraliaSaveDataAccessor.GetAdvDefeatCount());
		}

		// A perk unlocks when its patron's balance reaches its cost and turns its feature on; the
		// player may switch a disableable perk off, which turns the feature off and raises the run-end
		// currency base for that patron by 2.
		[Fact]
		public void PerkUnlocksAtItsCostAndSwitchingItOffRaisesTheRunReward()
		{
			FreshProgress();
			StaticStateHolders.CurrentGameMode.Set(GameMode.NormalGame);
			var patrons = new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan };
			int GehennaBase() => Unlocks.CurrencyRewardCalculator
				.CalculateGameplayRewards(patrons, Difficulty.NewCustomer, 10, 10)
				.Single(reward => reward.Patron == Patron.Gehenna).BaseAmount;

			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 19);
			Assert.False(Unlocks.Perks.PerkEffectService.IsPerkUnlocked("UnlockLease"));
			Assert.False(Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockLease"));
			var baseWhileLocked = GehennaBase();

			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 20);
			Assert.True(Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockLease"));
			Assert.Equal(baseWhileLocked, GehennaBase());

			ZalraliaSaveDataAccessor.SetPerkEnabled("UnlockLease", false);
			Assert.False(Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockLease"));
			Assert.Equal(baseWhileLocked + 2, GehennaBase());

			// The tutorial run ignores disableable perks even when they are on.
			ZalraliaSaveDataAccessor.SetPerkEnabled("UnlockLease", true);
			StaticStateHolders.CurrentGameMode.Set(GameMode.TutorialGame);
			Assert.False(Unlocks.Perks.PerkEffectService.IsFeatureEnabled("UnlockLease"));
		}

		// Each test's tables get their own addresses: the game caches a loaded address for the process.
		static UniTask<GameRule.SpecialMission.SpecialMissionMasterRepository> LoadMissions(string property, string biomes)
		{
			var dir = Path.Combine(Path.GetTempPath(), "mission-content-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var prefix = "Mission" + Guid.NewGuid().ToString("N");
			File.WriteAllText(Path.Combine(dir, prefix + "Property.csv"),
				"MissionType,HostPatron,HostFaceExpression,OtherPatron0,OtherPatron1,Order,InitPactPool,UnlockRequiredMission\n" + property);
			File.WriteAllText(Path.Combine(dir, prefix + "Biome.csv"), "MissionType,Biome,AddressX,AddressY\n" + biomes);
			File.WriteAllText(Path.Combine(dir, prefix + "Resources.csv"), "MissionType,Type,Key,Count\n");
			File.WriteAllText(Path.Combine(dir, prefix + "Fixed.csv"),
				"MissionType,TargetGridX,TargetGridY,ObjectKind,ObjectID,SpawnCount,PlacePointType\n");
			var previous = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", dir);
			try
			{
				var load = GameRule.SpecialMission.SpecialMissionMasterCsvLoader.LoadAsync(
					prefix + "Property", prefix + "Resources", prefix + "Biome", prefix + "Fixed");
				StepUntil(() => load.Status != UniTaskStatus.Pending, 100);
				return load;
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previous);
			}
		}

		// The mission tables load into missions in play order, with their patrons, biomes and the
		// missions each host offers once unlocked.
		[Fact]
		public void SpecialMissionTablesLoadIntoOrderedMissionsWithPatronsAndBiomes()
		{
			EngineLoop.Reset();
			var load = LoadMissions(
				"BlackMonday,Lucifer,Smile,Satan,,2,,SlowTransport\n" +
				"SlowTransport,Lucifer,Angry,,Leviathan,1,,\n" +
				"LineMaster,Satan,Smile,,,3,,\n",
				"BlackMonday,Forest,0,0\nSlowTransport,Swamp,0,0\nSlowTransport,Taiga,1,0\nLineMaster,Volcano,0,0\n");


			Assert.Equal(UniTaskStatus.Succeeded, load.Status);
			var missions = load.GetAwaiter().GetResult();
			Assert.Equal(new[] { GameRule.SpecialMission.MissionType.SlowTransport, GameRule.SpecialMission.MissionType.BlackMonday,
				GameRule.SpecialMission.MissionType.LineMaster }, missions.GetAll().Select(m => m.MissionType));
			Assert.Equal(new[] { Patron.Lucifer, Patron.Leviathan }, missions.GetMissionPatrons(GameRule.SpecialMission.MissionType.SlowTransport));
			Assert.True(missions.TryGetBiome(GameRule.SpecialMission.MissionType.SlowTransport, new Vector2Int(1, 0), out var biome));
			Assert.Equal(Map.Biome.BiomeType.Taiga, biome);
			Assert.Equal(new[] { GameRule.SpecialMission.MissionType.SlowTransport, GameRule.SpecialMission.MissionType.BlackMonday },
				missions.GetUnlockedMissions(Patron.Lucifer, new[] {
					GameRule.SpecialMission.MissionType.BlackMonday, GameRule.SpecialMission.MissionType.SlowTransport,
					GameRule.SpecialMission.MissionType.LineMaster }));
			var settings = missions.CreateMissionSettings(GameRule.SpecialMission.MissionType.BlackMonday);
			Assert.Null(settings.InitPact);
			Assert.Throws<ArgumentOutOfRangeException>(() => missions.CreateMissionSettings(GameRule.SpecialMission.MissionType.SoManyFams));
		}

		// Rules: tables whose unlock chain loops, or a mission without a start biome at (0,0), are refused.
		[Fact]
		public void SpecialMissionTablesWithAnUnlockCycleOrNoStartBiomeAreRefused()
		{
			EngineLoop.Reset();
			var cycle = LoadMissions(
				"BlackMonday,Lucifer,Smile,,,2,,SlowTransport\nSlowTransport,Lucifer,Angry,,,1,,BlackMonday\n",
				"BlackMonday,Forest,0,0\nSlowTransport,Swamp,0,0\n");
			Assert.Equal(UniTaskStatus.Faulted, cycle.Status);
			Assert.Contains("cycle", Assert.Throws<InvalidOperationException>(() => cycle.GetAwaiter().GetResult()).Message);

			var noStart = LoadMissions("LineMaster,Satan,Smile,,,1,,\n", "LineMaster,Volcano,1,0\n");
			Assert.Equal(UniTaskStatus.Faulted, noStart.Status);
			Assert.Contains("(0,0) is missing", Assert.Throws<InvalidOperationException>(() => noStart.GetAwaiter().GetResult()).Message);
		}

		// Rules: a mission's reward marker lists its unclaimed perk until the mission is cleared; the
		// mission menu falls back to the first host with an unlocked mission.
		[Fact]
		public void MissionRewardsStayListedUntilTheMissionIsCleared()
		{
			FreshProgress();
			var catalog = new UI.OfficeUI.SpecialMissionRewardCatalog();
			var before = catalog.CreateSnapshot(GameRule.SpecialMission.MissionType.SlowTransport);
			Assert.Contains(before.UnacquiredRewards, reward => reward.Kind == UI.OfficeUI.SpecialMissionRewardKind.Perk);

			ZalraliaSaveDataAccessor.AddClearedSpecialMission(GameRule.SpecialMission.MissionType.SlowTransport);

			Assert.False(catalog.CreateSnapshot(GameRule.SpecialMission.MissionType.SlowTransport).HasUnacquiredRewards);
			Assert.True(catalog.CreateSnapshot(GameRule.SpecialMission.MissionType.LineMaster).HasUnacquiredRewards);
			Assert.True(UI.OfficeUI.SpecialMissionPatronSelectionPolicy.TryResolve(Patron.Gehenna, new[] { Patron.Satan, Patron.Lucifer }, out var host));
			Assert.Equal(Patron.Satan, host);
			Assert.False(UI.OfficeUI.SpecialMissionPatronSelectionPolicy.TryResolve(Patron.Satan, Array.Empty<Patron>(), out _));
		}

		// Office tax slots are drawn once Inferno 1 is unlocked (three distinct effects, kept), can be
		// rearranged in the office, and in a run a slot that has started can no longer move.
		[Fact]
		public void TaxSlotsAreDrawnOnceUnlockedAndStartedSlotsCannotMove()
		{
			FreshProgress();
			Assert.Empty(Tax.TaxSlotService.GetOrCreateSlots());
			Assert.Empty(ZalraliaSaveDataAccessor.GetOfficeTaxEffectIDs() ?? Array.Empty<string>());

			ZalraliaSaveDataAccessor.SetInfernoDifficultyUnlocked(Difficulty.Inferno1, true);
			var drawn = Tax.TaxSlotService.GetOrCreateSlots().Select(slot => slot.EffectID).ToArray();
			Assert.Equal(3, drawn.Distinct().Count());
			Assert.All(drawn, id => Assert.True(Tax.TaxEffectRegistry.IsKnownEffectID(id)));
			Assert.Equal(drawn, Tax.TaxSlotService.GetOrCreateSlots().Select(slot => slot.EffectID));

			Assert.True(Tax.TaxSlotService.TryMove(0, 2));
			Assert.Equal(new[] { drawn[1], drawn[2], drawn[0] }, ZalraliaSaveDataAccessor.GetOfficeTaxEffectIDs());
			Assert.False(Tax.TaxSlotService.TryMove(2, 1 + 1));

			// 1000 s left: slot 0 (1500-900) is running, so it is fixed; slots 1 and 2 still swap.
			Assert.Equal(0, Tax.TaxSlotConstants.GetActiveSlotIndex(1000f));
			Assert.False(Tax.TaxSlotService.TryInsert(0, 1, 1000f));
			Assert.True(Tax.TaxSlotService.TryInsert(2, 1, 1000f));
			Assert.Equal(new[] { drawn[1], drawn[0], drawn[2] }, ZalraliaSaveDataAccessor.GetOfficeTaxEffectIDs());

			Assert.True(Tax.TaxUnlockPolicy.CanShowWindow(GameMode.NormalGame, Difficulty.Inferno1));
			Assert.False(Tax.TaxUnlockPolicy.CanShowWindow(GameMode.NormalGame, Difficulty.Hell3));
			Assert.False(Tax.TaxUnlockPolicy.CanShowWindow(GameMode.TutorialGame, Difficulty.Inferno1));
		}

		// Winning the tutorial game records the tutorial as done (and nothing of a normal run), so the
		// title's Start now goes to the office; the exhibition build always starts the tutorial.
		[Fact]
		public void WinningTheTutorialMarksItDoneAndTheNextStartSkipsIt()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetIsTutorialEnd(false);
			ZalraliaSaveDataAccessor.SetOfficeSelectedInitialPointIndex(2);
			StaticStateHolders.CurrentGameMode.Set(GameMode.TutorialGame);
			StaticStateHolders.CurrentDifficulty.Set(Difficulty.NewCustomer);
			var tutorial = new GameObject("InGameTutorialManager").AddComponent<Tutorial.InGameTutorial.InGameTutorialManager>();
			var notifier = RunEndNotifier(GameMode.TutorialGame, tutorial);

			ZalraliaSaveDataAccessor.BatchProgressChanges(notifier.OnWin);

			Assert.True(ZalraliaSaveDataAccessor.GetIsTutorialEnd());
			Assert.False(ZalraliaSaveDataAccessor.IsNormalGameDifficultyCleared(Difficulty.NewCustomer));
			Assert.Equal(2, ZalraliaSaveDataAccessor.GetOfficeSelectedInitialPointIndex());
			Assert.False(TitleGameStartButton.ShouldStartTutorial(BuildDefinition.CurrentBuild, ZalraliaSaveDataAccessor.GetIsTutorialEnd()));
			Assert.True(TitleGameStartButton.ShouldStartTutorial(BuildDefinition.BuildType.Exhibition, true));
			Assert.Equal(OfficeEntryReason.InGameTutorialCompleted,
				ZalraliaSceneManager.GetResultOfficeEntryReason(StaticStateHolders.CurrentGameMode.Get, true));
		}

		// Rules: the office's "play the tutorial once more" button goes back to the tutorial setup
		// scene even after the tutorial is done.
		[Fact]
		public void OfficeHowToPlayReplaysTheTutorialSetup()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetIsTutorialEnd(true);
			CreateSceneManager();
			var howToPlay = AddInactive<UI.OfficeUI.OfficeHowToPlayUIController>("PanelTutorial", out var go);
			Button Make(string name, string field)
			{
				var button = new GameObject(name).AddComponent<Button>();
				SetField(howToPlay, field, button);
				return button;
			}
			Make("Open", "_buttonOpenHowToPlay");
			Make("Close", "_buttonCloseHowToPlay");
			Make("Background", "_buttonBgHowToPlay");
			var replay = Make("PlayTutorialOnceMore", "_buttonPlayTutorialOnceMore");
			go.SetActive(true);
			EngineLoop.Step();

			replay.onClick.Invoke();

			Assert.True(StepUntil(() => SceneManager.GetActiveScene().name == "InGameTutorialSetup"));
			FinishTransition();
			Assert.True(ZalraliaSaveDataAccessor.GetIsTutorialEnd());
		}

		// A won normal run clears its difficulty, unlocks and preselects the next one with a notice,
		// clears the start biome and the patrons' ADV difficulty, and rerolls office points and taxes.
		[Fact]
		public void WonNormalRunUnlocksTheNextDifficultyAndRerollsTheOffice()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetOfficePreparationSelection(new[] { Patron.Lucifer, Patron.Leviathan, Patron.Satan }, 2);
			StaticStateHolders.CurrentPatrons.RefreshInGame();
			StaticStateHolders.CurrentGameMode.Set(GameMode.NormalGame);
			StaticStateHolders.CurrentDifficulty.Set(Difficulty.NewCustomer);
			StaticStateHolders.CurrentInitialPointData.SetInGame(new Map.Initializer.InitialPointData { biomeType = Map.Biome.BiomeType.Cliff });
			ZalraliaSaveDataAccessor.SetOfficeTaxSlots(Tax.TaxEffectRegistry.EffectIDs.Take(3).ToArray(), new[] { true, true, true });
			var notifier = RunEndNotifier(GameMode.NormalGame);

			ZalraliaSaveDataAccessor.BatchProgressChanges(notifier.OnWin);

			Assert.True(ZalraliaSaveDataAccessor.IsNormalGameDifficultyCleared(Difficulty.NewCustomer));
			Assert.True(ZalraliaSaveDataAccessor.TryGetPendingDifficultyUnlockNotice(out var unlocked));
			Assert.Equal(Difficulty.Associate, unlocked);
			Assert.Equal(Difficulty.Associate, ZalraliaSaveDataAccessor.GetDifficultyNormalGame());
			Assert.True(ZalraliaSaveDataAccessor.IsInitialBiomeCleared(Map.Biome.BiomeType.Cliff));
			Assert.True(ZalraliaSaveDataAccessor.IsAdvPatronDifficultyCleared(Patron.Leviathan, Difficulty.NewCustomer));
			Assert.False(ZalraliaSaveDataAccessor.IsAdvPatronDifficultyCleared(Patron.Gehenna, Difficulty.NewCustomer));
			Assert.NotEqual(2, ZalraliaSaveDataAccessor.GetOfficeSelectedInitialPointIndex());
			Assert.Empty(Tax.TaxSlotService.GetSavedSlots());

			// Clearing the same difficulty again unlocks nothing new.
			ZalraliaSaveDataAccessor.ClearPendingDifficultyUnlockNotice();
			ZalraliaSaveDataAccessor.BatchProgressChanges(RunEndNotifier(GameMode.NormalGame).OnWin);
			Assert.False(ZalraliaSaveDataAccessor.TryGetPendingDifficultyUnlockNotice(out _));
		}

		// Rules: the mode-unlock notice follows the perks (special missions after ProceedRepayment1),
		// is offered until marked shown, the special-mission notice wins over Inferno 1, and only a notice
		// tied to a difficulty fills the difficulty name.
		[Fact]
		public void ModeUnlockNoticeFollowsItsPerkAndIsOfferedUntilMarkedShown()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 200);
			Assert.False(UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.TryGetPending(out _));

			ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(Difficulty.Hell1);
			Assert.True(UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.TryGetPending(out var notice));
			Assert.Equal(UI.OfficeUI.OfficeEntryModeUnlockDestination.SpecialMissionLucifer, notice.Destination);
			Assert.True(Unlocks.OfficeEntryModeUnlockNoticeState.TryMarkShown(notice.ID));
			Assert.False(UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.TryGetPending(out _));

			Assert.True(UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.TrySelect(_ => true, _ => false, true, true, out var first));
			Assert.Equal(notice.ID, first.ID);
			Assert.True(UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.TrySelect(_ => true, id => id == notice.ID, true, true, out var second));
			Assert.Equal(Difficulty.Inferno1, second.DifficultyName);
			Func<string, string> message = key => "Now <difficulty_name>!";
			Assert.Equal("Now Inferno 1!", UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.BuildContent(second, message, d => "Inferno 1").Body);
			Assert.Equal("Now <difficulty_name>!", UI.OfficeUI.OfficeEntryModeUnlockNoticePolicy.BuildContent(first, message, d => "Inferno 1").Body);
		}

		// Rules: entering the office turns enabled patron perks into lasting patron unlocks (Mammon
		// after UnlockPatron4), which stay even when the balance later falls; update-only perks stay locked.
		[Fact]
		public void OfficeEntrySynchronizesPatronPerksIntoLastingUnlocks()
		{
			FreshProgress();
			try
			{
				Assert.DoesNotContain(Patron.Mammon, ZalraliaSaveDataAccessor.GetUnlockedPatrons());
				ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 310);
				ZalraliaSaveDataAccessor.AddClearedInitialBiome(Map.Biome.BiomeType.Cliff);
				ZalraliaSaveDataAccessor.AddClearedInitialBiome(Map.Biome.BiomeType.Resort);

				Unlocks.Perks.PerkProgressionService.SynchronizePersistentUnlocks();

				Assert.Contains(Patron.Mammon, ZalraliaSaveDataAccessor.GetUnlockedPatrons());
				Assert.Contains(Patron.Mammon, Patrons.CAN_CONTACT_PATRONS);
				Assert.False(Unlocks.Perks.PerkEffectService.IsPerkUnlocked("UnlockPatron3"));
				Assert.DoesNotContain(Patron.Beelzebub, ZalraliaSaveDataAccessor.GetUnlockedPatrons());

				ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 0);
				Unlocks.Perks.PerkProgressionService.SynchronizePersistentUnlocks();
				Assert.False(Unlocks.Perks.PerkEffectService.IsPerkUnlocked("UnlockPatron4"));
				Assert.Contains(Patron.Mammon, Patrons.CAN_CONTACT_PATRONS);
			}
			finally
			{
				ZalraliaSaveDataAccessor.ResetProgressData();
				Patrons.SetCanContactPatrons(ZalraliaSaveDataAccessor.GetUnlockedPatrons());
			}
		}

		// Rules: volumes are kept in decibels and shown as 0-1; the scene manager applies the saved
		// values to the mixer's groups and routes voices to the Voice group; unknown groups are ignored.
		[Fact]
		public void SavedVolumesAreAppliedToTheMixerAndShownAsLinearValues()
		{
			FreshProgress();
			ZalraliaSceneManager.SetSoundDB("BGMVolume", -20f);
			ZalraliaSceneManager.SetSoundDB("VoiceVolume", -6f);
			ZalraliaSceneManager.SetSoundDB("NoSuchVolume", -3f);
			Assert.Equal(0.1f, ZalraliaSceneManager.GetSoundVolume("BGMVolume"), 3);
			Assert.Equal(0f, ZalraliaSceneManager.GetSoundDB("NoSuchVolume"));
			var mixer = new UnityEngine.Audio.AudioMixer("Master/BGM", "Master/Voice");

			var manager = CreateSceneManager(mixer);

			Assert.True(mixer.GetFloat("BGMVolume", out var bgm));
			Assert.Equal(-20f, bgm);
			Assert.True(mixer.GetFloat("VoiceVolume", out var voice));
			Assert.Equal(-6f, voice);
			Assert.False(mixer.GetFloat("NoSuchVolume", out _));
			Assert.Same(mixer, Sounds.Scene.AudioMixerRegistry.GetAudioMixer());
			Assert.Equal("Voice", manager.GetComponent<AudioSource>().outputAudioMixerGroup.name);
		}

		// Rules: clears alone unlock no further than Hell 3; Inferno 1 opens only through the
		// ProceedRepayment3 perk, synchronized on office entry, and then becomes selectable.
		[Fact]
		public void ClearsStopAtHell3AndInfernoOpensOnlyThroughItsPerk()
		{
			FreshProgress();
			ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(Difficulty.Hell2);
			Assert.Equal(Difficulty.Hell3, ZalraliaSaveDataAccessor.GetMaxUnlockedDifficulty());
			StaticStateHolders.CurrentGameMode.Set(GameMode.NormalGame);
			StaticStateHolders.CurrentDifficulty.Set(Difficulty.Hell3);

			ZalraliaSaveDataAccessor.BatchProgressChanges(RunEndNotifier(GameMode.NormalGame).OnWin);

			Assert.True(ZalraliaSaveDataAccessor.IsNormalGameDifficultyCleared(Difficulty.Hell3));
			Assert.False(ZalraliaSaveDataAccessor.TryGetPendingDifficultyUnlockNotice(out _));
			Assert.Equal(Difficulty.Hell3, ZalraliaSaveDataAccessor.GetMaxUnlockedDifficulty());

			ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Gehenna, 666);
			foreach (var mission in new[] { GameRule.SpecialMission.MissionType.SpreadingWasteland, GameRule.SpecialMission.MissionType.DeliverOrichalcum,
				GameRule.SpecialMission.MissionType.HardResources, GameRule.SpecialMission.MissionType.CulturePlant })
				ZalraliaSaveDataAccessor.AddClearedSpecialMission(mission);
			Unlocks.Perks.PerkProgressionService.SynchronizePersistentUnlocks();
			Assert.False(ZalraliaSaveDataAccessor.IsInfernoDifficultyUnlocked(Difficulty.Inferno1));

			ZalraliaSaveDataAccessor.AddClearedSpecialMission(GameRule.SpecialMission.MissionType.SoManyOrders);
			Unlocks.Perks.PerkProgressionService.SynchronizePersistentUnlocks();
			Assert.True(ZalraliaSaveDataAccessor.IsInfernoDifficultyUnlocked(Difficulty.Inferno1));
			Assert.Equal(Difficulty.Inferno1, ZalraliaSaveDataAccessor.GetMaxUnlockedDifficulty());
			Assert.True(Unlocks.DifficultyUnlockManager.TryGetDifficultyBySelectableIndex(
				Unlocks.DifficultyUnlockManager.GetMaxSelectableIndex(), out var selectable));
			Assert.Equal(Difficulty.Inferno1, selectable);
		}

		// The Inferno tiers, harder than Hell3, get Hell3's difficulty multiplier, not the first tier's.
		[Fact]
		public void InfernoTiersGetTheDifficultyMultiplierOfHell3()
		{
			var hell3 = DifficultyMultiplierGetter.GetDifficultyMultiplier(Difficulty.Hell3);
			foreach (var inferno in new[] { Difficulty.Inferno1, Difficulty.Inferno2, Difficulty.Inferno3 })
				Assert.Equal(hell3, DifficultyMultiplierGetter.GetDifficultyMultiplier(inferno));
		}
	}
}
