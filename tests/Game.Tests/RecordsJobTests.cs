// Tests: records, telemetry, platform services and presentation runtime jobs: run history and its observations,
// run analytics queue, error telemetry, installation identity/credential/policy, local error log, Steam stats, audio,
// Spine execution budgets.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using RunHistory;
using Steamworks;
using Telemetry;
using UnityEngine;
using Utility.SaveData;
using Xunit;
using static Game.Tests.TestFrames;
using SpawnType = Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnType;

namespace Game.Tests
{
	public class RecordsJobTests : IDisposable
	{
		// A Steam session a test opened is closed (as on quit) and the engine reset, so later tests start from a plain launch.
		public void Dispose()
		{
			if (SteamLaunchGuard.IsSteamInitialized) Application.Quit();
			GameErrorHandlerHooks.Remove();
			EngineLoop.Reset();
		}

		// The engine's part of a launch with the app owned: the subsystem-registration hooks (as the start runs them), then the game's Steam guard.
		static void LaunchOwned(Action beforeLaunch = null)
		{
			// A guard an earlier test left open is closed the way the game closes it: on quit.
			if (SteamLaunchGuard.IsSteamInitialized) Application.Quit();
			EngineLoop.Reset();
			UsePersistentFolder();
			foreach (var hook in typeof(SteamLaunchGuard).Assembly.GetTypes()
				         .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				         .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration))
				hook.Invoke(null, null);
			// The player declined telemetry: everything is kept locally and nothing is sent.
			Assert.True(new TelemetryConsentStore(ApplicationStorageContext.PersistentDataRoot,
				BuildDefinition.GetTelemetryDirectoryPath() + "/TelemetryConsent.json",
				BuildDefinition.CurrentBuild.ToString()).TrySetEnabled(false, out _));
			beforeLaunch?.Invoke();
			SteamStandIn.SetOwnedForTests(true);
			Assert.True(SteamLaunchGuard.TryInitializeForLaunch());
		}

		static string TelemetryDirectory =>
			Path.Combine(ApplicationStorageContext.PersistentDataRoot, BuildDefinition.GetTelemetryDirectoryPath());

		// The storage root resolves once a process; a test run alone gets a fresh temp folder for it.
		static string UsePersistentFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "records-tests-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", dir);
			return dir;
		}

		static T Run<T>(UniTask<T> task)
		{
			for (int i = 0; i < 600 && task.Status == UniTaskStatus.Pending; i++) { EngineLoop.Step(); Thread.Sleep(1); }
			return task.GetAwaiter().GetResult();
		}

		sealed class FixedClock : IRunHistoryClock
		{
			public DateTimeOffset UtcNow { get; set; } = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
		}

		sealed class NewGuidRunIds : IRunIdGenerator
		{
			public Guid NewRunId() => Guid.NewGuid();
		}

		// The run history service as RunRecordingRuntime builds it (canonical Local/RunHistory layout, the progress
		// generation and attempt numbers from the save data), over a folder of the test's own.
		static RunRecordingService CreateRecordingService(string localDirectory, IRunHistoryClock clock)
		{
			ZalraliaSaveDataAccessor.Initialize();
			RunHistoryGenerationSaveDataV2 generation = ZalraliaSaveDataAccessor.GetRunHistoryGenerationSnapshot();
			var store = new RunHistoryFileStore(Path.Combine(localDirectory, "RunHistory"),
				Path.Combine(localDirectory, "RunHistoryReset.intent.json"));
			return new RunRecordingService(store, clock, new NewGuidRunIds(),
				new RunHistoryGenerationV1 { number = generation.number, id = generation.id },
				BuildDefinition.CurrentBuild.ToString(), new RunProgressSaveDataAdapter());
		}

		static RunStartContext NormalRunContext() => new RunStartContext(
			BuildDefinition.GetCurrentVersion(), BuildDefinition.CurrentBuild.ToString(),
			"NormalGame", "Hell1", null, null, new[] { "Mammon" }, null, true);

		// A run is begun, ended and settled into one completed record; the progress statistics count it,
		// so the next run of that mode and difficulty starts with the next attempt number.
		[Fact]
		public void RunHistoryRecordsAFinishedRunAndCountsItForTheNextAttempt()
		{
			EngineLoop.Reset();
			UsePersistentFolder();
			string local = Path.Combine(Path.GetTempPath(), "run-history-" + Guid.NewGuid().ToString("N"), "Local");
			var clock = new FixedClock();
			RunRecordingService service = CreateRecordingService(local, clock);

			RunStartReceipt first = Run(service.BeginRunAsync(NormalRunContext(), CancellationToken.None));
			Assert.True(service.HasActiveRun);
			Assert.True(File.Exists(Path.Combine(local, "RunHistory", "CurrentRun.json")));
			RunRecordV1 current = RunHistoryJsonCodec.ReadRun(Path.Combine(local, "RunHistory", "CurrentRun.json")).Value;
			long firstAttempt = current.attemptNumberAtStart.Value;

			clock.UtcNow = clock.UtcNow.AddMinutes(42);
			var end = new GameEndContext(GameEndReason.Cleared, 2520.0, null, clock.UtcNow);
			service.AnchorRunEnd(end);
			RunFinalizeReceipt receipt = Run(service.FinalizeRunAsync(end, CancellationToken.None));

			Assert.False(service.HasActiveRun);
			Assert.Equal(first.RunId, receipt.RunId);
			Assert.Equal("Counted", receipt.ProgressDisposition);
			Assert.False(File.Exists(Path.Combine(local, "RunHistory", "CurrentRun.json")));
			string completedPath = Path.Combine(local, "RunHistory", "Completed", receipt.CompletedFileName);
			Assert.StartsWith(first.LocalSequenceNumber.ToString("D10") + "_" + first.RunId, receipt.CompletedFileName);
			RunHistoryFileReadResult<RunRecordV1> completed = RunHistoryJsonCodec.ReadCompletedRun(completedPath);
			Assert.Equal(RunHistoryFileReadStatus.ValidSupported, completed.Status);
			Assert.Equal(receipt.CompletedSha256, completed.FileSha256);
			Assert.Equal("Finalized", completed.Value.status);
			Assert.Equal("Victory", completed.Value.result);
			Assert.Equal(2520.0, completed.Value.elapsedGameplaySeconds);

			RunStartReceipt second = Run(service.BeginRunAsync(NormalRunContext(), CancellationToken.None));
			Assert.Equal(first.LocalSequenceNumber + 1, second.LocalSequenceNumber);
			current = RunHistoryJsonCodec.ReadRun(Path.Combine(local, "RunHistory", "CurrentRun.json")).Value;
			Assert.Equal(firstAttempt + 1, current.attemptNumberAtStart);
		}

		// A run finalized through the game's recording runtime is projected to the analytics payload and
		// queued in the telemetry outbox (one pending file for that run).
		[Fact]
		public void FinalizedRunIsQueuedForRunAnalyticsUpload()
		{
			LaunchOwned();
			ZalraliaSaveDataAccessor.Initialize();
			GameState.StaticStateHolders.CurrentGameMode.Set(GameState.GameMode.NormalGame);
			GameState.StaticStateHolders.CurrentDifficulty.Set(GameState.Difficulty.Hell1);

			RunRecordingSession session = Run(RunRecordingRuntime.PrepareCurrentGameSessionAsync(CancellationToken.None));
			RunStartReceipt? start = Run(RunRecordingRuntime.BeginPreparedGameAsync(session, CancellationToken.None));
			Assert.True(start.HasValue);
			Assert.True(RunRecordingRuntime.HasActiveRun);
			RunRecordingRuntime.FinalizeRequest end = RunRecordingRuntime.RequestFinalizeActiveRun(GameEndReason.DefeatTimeUp, 900.0);
			Assert.True(end.IsFirstRequest);
			RunFinalizeReceipt? receipt = Run(end.Completion);

			Assert.Equal(start.Value.RunId, receipt?.RunId);
			string[] pending = Directory.GetFiles(Path.Combine(TelemetryDirectory, "RunOutbox", "Pending"), "*.run.analytics.outbox.json");
			string queued = File.ReadAllText(Assert.Single(pending, path => File.ReadAllText(path).Contains(start.Value.RunId)));
			var item = Newtonsoft.Json.Linq.JObject.Parse(queued);
			byte[] payloadBytes = Convert.FromBase64String((string)item["payloadBase64"]);
			Assert.Equal(RunAnalyticsPayloadV2Codec.CalculateSha256(payloadBytes), (string)item["payloadSha256"]);
			Assert.True(RunAnalyticsPayloadV5Codec.TryRead(payloadBytes, out RunAnalyticsPayloadV5 payload));
			Assert.Equal(start.Value.RunId, payload.runId);
			Assert.Equal(900L, payload.durationSeconds);
			Assert.Equal("Defeat", payload.result);
			Assert.Equal("DefeatTimeUp", payload.endReason);
			Assert.Equal("Hell1", payload.difficultyId);
			// A second end request shares the first one's completion and queues nothing more.
			RunRecordingRuntime.FinalizeRequest again = RunRecordingRuntime.RequestFinalizeActiveRun(GameEndReason.Cleared, 1.0);
			Assert.False(again.IsFirstRequest);
			Assert.Equal(GameEndReason.DefeatTimeUp, again.AcceptedReason);
			Assert.Equal(pending.Length, Directory.GetFiles(Path.Combine(TelemetryDirectory, "RunOutbox", "Pending")).Length);

			// Once the upload is acknowledged (receipt written), the run leaves the outbox and is never queued again.
			var outbox = new RunTelemetryOutboxStore(ApplicationStorageContext.PersistentDataRoot, BuildDefinition.GetTelemetryDirectoryPath());
			RunTelemetryOutboxItem pendingItem = Assert.Single(outbox.ReadPending(), i => i.RunId == start.Value.RunId);
			Assert.Equal(5, pendingItem.PayloadSchemaVersion);
			Assert.Equal(payloadBytes, pendingItem.BodyBytes);
			Assert.True(outbox.TryMarkSent(pendingItem, DateTimeOffset.UtcNow));
			RunTelemetryCoordinator.TryQueueFinalizedRun(receipt.Value, false);
			Assert.DoesNotContain(outbox.ReadPending(), i => i.RunId == start.Value.RunId);
			Assert.True(outbox.Contains(start.Value.RunId));
		}

		// Batch reply: each run in an uploaded batch is settled by its own result (accepted or duplicate, rejected,
		// temporary); a reply that leaves a run out or names another batch is invalid; refusals of the whole batch map to
		// credential, rate-limit (with its wait) and retry statuses.
		[Fact]
		public void RunBatchReplySettlesEachRunByItsOwnResult()
		{
			var context = new TelemetryClientContext("6f1c2a4e-8b3d-4c5e-9f70-a1b2c3d4e5f6", false, 1, "Common", "Ver.0.29.3", 3971650u, false, 0);
			RunTelemetryBatchUploadItem Item(char hash) => new RunTelemetryBatchUploadItem(
				new RunTelemetryOutboxItem("p", Guid.NewGuid().ToString("D"), new string(hash, 64), DateTimeOffset.UtcNow, context, 5, new byte[] { 1 }), 1, 1000);
			var items = new[] { Item('a'), Item('b'), Item('c'), Item('d') };
			string batchId = Guid.NewGuid().ToString("D");
			string Result(RunTelemetryBatchUploadItem item, string status, string tail) =>
				"{\"payloadSha256\":\"" + item.Item.PayloadSha256 + "\",\"status\":\"" + status + "\"," + tail + "}";
			string Reply(string id, params string[] results) =>
				"{\"accepted\":true,\"batchId\":\"" + id + "\",\"results\":[" + string.Join(",", results) + "]}";
			byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);
			string[] all =
			{
				Result(items[0], "accepted", "\"runId\":\"" + items[0].Item.RunId.ToUpperInvariant() + "\""),
				Result(items[1], "duplicate", "\"runId\":\"" + items[1].Item.RunId + "\""),
				Result(items[2], "rejected", "\"error\":\"schema_invalid\""),
				Result(items[3], "temporary_failure", "\"error\":\"busy\"")
			};

			RunTelemetryBatchUploadResult settled = RunTelemetryTransport.ClassifyBatchResponse(200, Bytes(Reply(batchId, all)), batchId, items);
			Assert.Equal(RunTelemetryUploadStatus.Accepted, settled.Status);
			Assert.Equal(new[] { RunTelemetryUploadStatus.Accepted, RunTelemetryUploadStatus.Accepted,
					RunTelemetryUploadStatus.PermanentlyRejected, RunTelemetryUploadStatus.TemporaryFailure },
				settled.ItemResults.Select(r => r.Status));
			Assert.Equal("schema_invalid", settled.ItemResults[2].Error);

			Assert.Equal(RunTelemetryUploadStatus.InvalidResponse, RunTelemetryTransport.ClassifyBatchResponse(
				200, Bytes(Reply(batchId, all.Take(3).ToArray())), batchId, items).Status);
			Assert.Equal(RunTelemetryUploadStatus.InvalidResponse, RunTelemetryTransport.ClassifyBatchResponse(
				200, Bytes(Reply(Guid.NewGuid().ToString("D"), all)), batchId, items).Status);
			Assert.Equal(RunTelemetryUploadStatus.CredentialRejected,
				RunTelemetryTransport.ClassifyBatchResponse(401, Array.Empty<byte>(), batchId, items).Status);
			RunTelemetryBatchUploadResult limited = RunTelemetryTransport.ClassifyBatchResponse(429, Array.Empty<byte>(), batchId, items, TimeSpan.FromMinutes(5));
			Assert.Equal(RunTelemetryUploadStatus.RateLimited, limited.Status);
			Assert.Equal(TimeSpan.FromMinutes(5), limited.RetryAfter);
			RunTelemetryBatchUploadResult unavailable = RunTelemetryTransport.ClassifyBatchResponse(503, Array.Empty<byte>(), batchId, items);
			Assert.Equal(RunTelemetryUploadStatus.TemporaryFailure, unavailable.Status);
			Assert.Equal("http_503", unavailable.Error);
		}

		// An engine error logged after launch is captured with its diagnostics and stored in the error outbox.
		[Fact]
		public void LoggedErrorIsCapturedIntoTheErrorOutbox()
		{
			LaunchOwned();
			string marker = "records-error-" + Guid.NewGuid().ToString("N");

			Debug.LogError(marker);
			for (int i = 0; i < 10; i++) EngineLoop.Step();

			string[] stored = Directory.GetFiles(Path.Combine(TelemetryDirectory, "ErrorOutboxV2", "Pending"), "*.error.json")
				.Where(path => File.ReadAllText(path).Contains(marker)).ToArray();
			string json = File.ReadAllText(Assert.Single(stored));
			Assert.Contains("\"logType\":\"Error\"", json);
			Assert.Contains("\"buildVariant\":\"" + BuildDefinition.CurrentBuild + "\"", json);
		}

		// Upload side: the stored errors are gathered into one batch (as the uploader asks the outbox for it),
		// the same batch is handed out again until it is acknowledged, the acknowledgement removes the sent events, and a
		// refused batch is set aside.
		[Fact]
		public void StoredErrorsAreBatchedForUploadAndRemovedOnceAcknowledged()
		{
			LaunchOwned();
			string marker = "records-batch-" + Guid.NewGuid().ToString("N");
			Debug.LogError(marker + "-a");
			Debug.LogError(marker + "-b");
			for (int i = 0; i < 10; i++) EngineLoop.Step();
			// The outbox as ErrorTelemetryRuntime opens it for its host and uploader.
			var outbox = new ErrorTelemetryOutbox(ApplicationStorageContext.PersistentDataRoot,
				Path.Combine(BuildDefinition.GetTelemetryDirectoryPath(), "ErrorOutboxV2"),
				BuildDefinition.CurrentBuild.ToString(), 200, 5242880L, 2, false);

			ErrorTelemetryBatchFile? batch = null;
			// Earlier tests' stored errors may come first; batches are taken until this test's events are in one.
			for (int i = 0; i < 20 && batch?.Batch.events.Any(e => e.message.StartsWith(marker)) != true; i++)
			{
				if (batch.HasValue) Assert.True(outbox.TryMarkBatchSucceeded(batch.Value.Batch.batchId));
				Assert.True(outbox.TryGetOrCreateBatch(out batch));
				Assert.True(batch.HasValue);
			}

			Assert.Equal(2, batch.Value.Batch.events.Count(e => e.message.StartsWith(marker)));
			Assert.True(outbox.TryGetOrCreateBatch(out ErrorTelemetryBatchFile? again));
			Assert.Equal(batch.Value.Batch.batchId, again.Value.Batch.batchId);
			Assert.Equal(batch.Value.BodyBytes, again.Value.BodyBytes);
			Assert.True(outbox.TryMarkBatchSucceeded(batch.Value.Batch.batchId));
			Assert.DoesNotContain(Directory.GetFiles(Path.Combine(TelemetryDirectory, "ErrorOutboxV2", "Pending")),
				path => File.ReadAllText(path).Contains(marker));

			// A batch the server refuses for good is kept aside under Rejected and its events are never batched again.
			Debug.LogError(marker + "-c");
			for (int i = 0; i < 10; i++) EngineLoop.Step();
			Assert.True(outbox.TryGetOrCreateBatch(out ErrorTelemetryBatchFile? refused));
			Assert.Contains(refused.Value.Batch.events, e => e.message == marker + "-c");
			Assert.True(outbox.TryMarkBatchRejected(refused.Value.Batch.batchId, "schema_invalid"));
			Assert.True(File.Exists(Path.Combine(TelemetryDirectory, "ErrorOutboxV2", "Rejected",
				refused.Value.Batch.batchId + ".schema_invalid.error-batch.json")));
			Assert.True(outbox.TryGetOrCreateBatch(out ErrorTelemetryBatchFile? after));
			Assert.False(after.HasValue && after.Value.Batch.events.Any(e => e.message.StartsWith(marker)));
		}

		// The installation gets one random v4 id, saved once and read back the same on every later call.
		[Fact]
		public void InstallationIdentityIsCreatedOnceAndKept()
		{
			LaunchOwned();
			Assert.True(InstallationIdentityProvider.TryInitializeInstallationId(out string id));
			Assert.True(Guid.TryParseExact(id, "D", out _));
			Assert.Equal('4', id[14]);
			Assert.True(InstallationIdentityProvider.TryInitializeInstallationId(out string again));
			Assert.Equal(id, again);
			Assert.True(InstallationIdentityProvider.TryGetInstallationId(out string read));
			Assert.Equal(id, read);
			Assert.Contains(id, File.ReadAllText(Path.Combine(TelemetryDirectory, "InstallationIdentity.json")));
		}

		// Stats recorded during play are written to Steam and stored at the flush; nothing is stored twice.
		[Fact]
		public void SteamStatsRecordedInPlayAreStoredAtFlush()
		{
			LaunchOwned();
			SteamStatsRecorder.BeginGameplaySession();
			SteamStatsRecorder.RecordMomokoFall();
			SteamStatsRecorder.RecordMomokoFall();
			SteamStatsRecorder.RecordLandScamCash(250);
			SteamStatsRecorder.RecordLandScamCash(99);
			SteamStatsRecorder.RecordEarlyLeaveWorkers(-3);
			SteamStatsRecorder.RecordCraftCompleted("TornSlimeBrain", "TornSlimeBrain");   // not enabled this session
			SteamStatsRecorder.MarkTornRecipeEnabled();
			SteamStatsRecorder.RecordCraftCompleted("TornSlimeBrain", "TornSlimeBrain");

			SteamStatsRecorder.Flush();
			for (int i = 0; i < 3; i++) EngineLoop.Step();

			Assert.True(SteamUserStats.GetStat(SteamStatNames.MomokoFalls, out int falls));
			Assert.Equal(2, falls);
			SteamUserStats.GetStat(SteamStatNames.LandScamCashHundreds, out int hundreds);
			Assert.Equal(2, hundreds);
			SteamUserStats.GetStat(SteamStatNames.EarlyLeaveWorkers, out int leavers);
			Assert.Equal(0, leavers);
			SteamUserStats.GetStat(SteamStatNames.TornSlimeBrains, out int brains);
			Assert.Equal(1, brains);

			// The stored batch is settled: a later flush adds only what was recorded since.
			SteamStatsRecorder.RecordMomokoFall();
			SteamStatsRecorder.Flush();
			for (int i = 0; i < 3; i++) EngineLoop.Step();
			SteamUserStats.GetStat(SteamStatNames.MomokoFalls, out falls);
			Assert.Equal(3, falls);
		}

		// An error seen at run time is written to error_log.txt; at the next start the display shows it,
		// copies it on request and deletes it on close.
		[Fact]
		public void ErrorLogIsWrittenThenShownAndDeletedOnClose()
		{
			EngineLoop.Reset();
			UsePersistentFolder();
			typeof(ObbeVo.GlobalErrorHandler).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			// A handling left waiting on a scene load that an earlier test's engine reset dropped is released.
			typeof(ObbeVo.GlobalErrorHandler).GetField("_isHandlingError", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
			ObbeVo.GlobalErrorHandler.ClearErrorLog();
			string marker = "records-log-" + Guid.NewGuid().ToString("N");

			Debug.LogError(marker);
			for (int i = 0; i < 300 && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Title"; i++)
			{
				EngineLoop.Step();
				Thread.Sleep(1);
			}

			string log = ObbeVo.GlobalErrorHandler.LoadErrorLog();
			Assert.NotNull(log);
			Assert.Contains("[Exception] " + marker, log);
			Assert.True(File.Exists(Path.Combine(ApplicationStorageContext.PersistentDataRoot, "error_log.txt")));
			// The handler went back to the title scene after recording the error.
			Assert.Equal("Title", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);

			var go = new GameObject("ErrorLogDisplay");
			var view = new GameObject("View");
			var toast = new GameObject("Toast");
			var close = new GameObject("Close").AddComponent<UnityEngine.UI.Button>();
			var copy = new GameObject("Copy").AddComponent<UnityEngine.UI.Button>();
			var message = new GameObject("Message").AddComponent<TMPro.TextMeshProUGUI>();
			var display = go.AddComponent<ErrorLogDisplay>();
			SetField(display, "_errorView", view);
			SetField(display, "_headerText", new GameObject("Header").AddComponent<TMPro.TextMeshProUGUI>());
			SetField(display, "_messageText", message);
			SetField(display, "_closeButton", close);
			SetField(display, "_copyLogButton", copy);
			SetField(display, "_toastMessage", toast);
			EngineLoop.Step();

			Assert.True(view.activeSelf);
			Assert.Equal(log, message.text);
			Assert.False(toast.activeSelf);
			copy.onClick.Invoke();
			Assert.Equal(log, GUIUtility.systemCopyBuffer);
			Assert.True(toast.activeSelf);
			for (int i = 0; i < 150; i++) EngineLoop.Step();
			Assert.False(toast.activeSelf);
			close.onClick.Invoke();
			Assert.False(view.activeSelf);
			Assert.Null(ObbeVo.GlobalErrorHandler.LoadErrorLog());
		}

		// A voice id is played from its Addressable address (lazyNNN); a newer request replaces an older one,
		// and the end of the clip is published as stopped.
		[Fact]
		public void VoicePlayerPlaysTheAddressedClipAndReportsItsEnd()
		{
			EngineLoop.Reset();
			// Added the way ZalraliaSceneManager adds it: the player brings its own AudioSource.
			var go = new GameObject("Voice");
			var player = go.AddComponent<Sounds.VoicePlayer>();
			var started = new System.Collections.Generic.List<string>();
			int stopped = 0;
			player.VoiceStarted += started.Add;
			player.VoiceStopped += () => stopped++;

			player.Play(7);
			player.Play(12);
			for (int i = 0; i < 5 && started.Count == 0; i++) EngineLoop.Step();

			Assert.Equal(new[] { "lazy012" }, started);
			Sounds.VoicePlaybackSnapshot playing = player.CurrentPlayback;
			Assert.Equal("lazy012", playing.VoiceId);
			Assert.Equal(1, playing.Session);
			int stoppedBefore = stopped;
			for (int i = 0; i < 5; i++) EngineLoop.Step();
			Assert.False(player.CurrentPlayback.IsPlaying);
			Assert.True(stopped > stoppedBefore);
		}

		// Crash recovery: a run whose end was anchored before the process died is settled with that end;
		// a run left without an end is settled as Interrupted, both by the next session's recovery.
		[Fact]
		public void RunHistoryRecoveryKeepsAnAnchoredEndAndInterruptsAnUnendedRun()
		{
			EngineLoop.Reset();
			UsePersistentFolder();
			string local = Path.Combine(Path.GetTempPath(), "run-history-" + Guid.NewGuid().ToString("N"), "Local");
			var clock = new FixedClock();

			RunRecordingService crashed = CreateRecordingService(local, clock);
			RunStartReceipt anchored = Run(crashed.BeginRunAsync(NormalRunContext(), CancellationToken.None));
			crashed.AnchorRunEnd(new GameEndContext(GameEndReason.Cleared, 1800.0, null, clock.UtcNow.AddMinutes(30)));
			RunFinalizeReceipt? recovered = Run(CreateRecordingService(local, clock).RecoverPendingRunAsync(CancellationToken.None));
			Assert.Equal(anchored.RunId, recovered?.RunId);
			RunRecordV1 record = RunHistoryJsonCodec.ReadCompletedRun(
				Path.Combine(local, "RunHistory", "Completed", recovered.Value.CompletedFileName)).Value;
			Assert.Equal("Victory", record.result);
			Assert.Equal(1800.0, record.elapsedGameplaySeconds);

			crashed = CreateRecordingService(local, clock);
			RunStartReceipt unended = Run(crashed.BeginRunAsync(NormalRunContext(), CancellationToken.None));
			RunRecordingService next = CreateRecordingService(local, clock);
			recovered = Run(next.RecoverPendingRunAsync(CancellationToken.None));
			Assert.Equal(unended.RunId, recovered?.RunId);
			Assert.Equal("Interrupted", recovered.Value.EndReason);
			record = RunHistoryJsonCodec.ReadCompletedRun(
				Path.Combine(local, "RunHistory", "Completed", recovered.Value.CompletedFileName)).Value;
			Assert.Equal("Defeat", record.result);
			// A further recovery only confirms the settled run; no second record is written.
			Assert.Equal(unended.RunId, Run(next.RecoverPendingRunAsync(CancellationToken.None))?.RunId);
			Assert.Equal(2, Directory.GetFiles(Path.Combine(local, "RunHistory", "Completed"), "*.run.json").Length);
		}

		// A pending history reset blocks a new run before any file is written.
		[Fact]
		public void RunHistoryRefusesToStartWhileAResetIsPending()
		{
			EngineLoop.Reset();
			UsePersistentFolder();
			string local = Path.Combine(Path.GetTempPath(), "run-history-" + Guid.NewGuid().ToString("N"), "Local");
			Directory.CreateDirectory(local);
			File.WriteAllText(Path.Combine(local, "RunHistoryReset.intent.json"), "{}");
			RunRecordingService service = CreateRecordingService(local, new FixedClock());

			var refused = Assert.Throws<RunHistoryStartException>(() =>
				Run(service.BeginRunAsync(NormalRunContext(), CancellationToken.None)));

			Assert.Equal(RunHistoryStartFailure.ResetInProgress, refused.Failure);
			Assert.False(service.HasActiveRun);
			Assert.False(File.Exists(Path.Combine(local, "RunHistory", "CurrentRun.json")));
			Assert.False(File.Exists(Path.Combine(local, "RunHistory", "RunLifecycle.json")));
		}

		// A run that does not count for statistics (difficulty below Hell1) is recorded but never queued for upload.
		[Fact]
		public void RunThatDoesNotCountIsNotQueuedForAnalytics()
		{
			LaunchOwned();
			ZalraliaSaveDataAccessor.Initialize();
			GameState.StaticStateHolders.CurrentGameMode.Set(GameState.GameMode.NormalGame);
			GameState.StaticStateHolders.CurrentDifficulty.Set(GameState.Difficulty.Associate);

			RunRecordingSession session = Run(RunRecordingRuntime.PrepareCurrentGameSessionAsync(CancellationToken.None));
			RunStartReceipt? start = Run(RunRecordingRuntime.BeginPreparedGameAsync(session, CancellationToken.None));
			RunFinalizeReceipt? receipt = Run(RunRecordingRuntime.RequestFinalizeActiveRun(GameEndReason.Cleared, 60.0).Completion);

			Assert.Equal(start?.RunId, receipt?.RunId);
			Assert.Equal("NotEligible", receipt.Value.ProgressDisposition);
			string pending = Path.Combine(TelemetryDirectory, "RunOutbox", "Pending");
			Assert.DoesNotContain(Directory.Exists(pending) ? Directory.GetFiles(pending) : Array.Empty<string>(),
				path => File.ReadAllText(path).Contains(start.Value.RunId));
		}

		// A damaged identity file is neither trusted nor replaced.
		[Fact]
		public void DamagedInstallationIdentityIsLeftUntouched()
		{
			LaunchOwned();
			string path = Path.Combine(TelemetryDirectory, "InstallationIdentity.json");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "{\"fileType\":\"LazyWitchFactory.InstallationIdentity\",\"schemaVersion\":1,\"installationId\":\"not-a-uuid\"}");
			byte[] before = File.ReadAllBytes(path);

			Assert.False(InstallationIdentityProvider.TryInitializeInstallationId(out string id));
			Assert.Equal(string.Empty, id);
			Assert.False(InstallationIdentityProvider.TryGetInstallationId(out _));
			Assert.Equal(before, File.ReadAllBytes(path));
			File.Delete(path);
		}

		// Retention keeps the newest 100 completed runs; the oldest record goes once the 101st is settled.
		[Fact]
		public void RunHistoryKeepsTheNewestHundredCompletedRuns()
		{
			EngineLoop.Reset();
			UsePersistentFolder();
			string local = Path.Combine(Path.GetTempPath(), "run-history-" + Guid.NewGuid().ToString("N"), "Local");
			RunRecordingService service = CreateRecordingService(local, new FixedClock());
			var uncounted = new RunStartContext(BuildDefinition.GetCurrentVersion(), BuildDefinition.CurrentBuild.ToString(),
				"NormalGame", "Associate", null, null, null, null, false);
			var end = new GameEndContext(GameEndReason.ReturnedToTitle, 10.0, null);
			Run(service.BeginRunAsync(uncounted, CancellationToken.None));
			string firstFile = Run(service.FinalizeRunAsync(end, CancellationToken.None)).CompletedFileName;
			// Earlier runs 2..100 as the store publishes them (same record, own id and sequence), written directly for speed.
			string completed = Path.Combine(local, "RunHistory", "Completed");
			RunRecordV1 record = RunHistoryJsonCodec.ReadCompletedRun(Path.Combine(completed, firstFile)).Value;
			for (long sequence = 2; sequence <= RunHistoryFileStore.CompletedRunRetentionLimit; sequence++)
			{
				record.runId = Guid.NewGuid().ToString("D");
				record.localSequenceNumber = sequence;
				File.WriteAllBytes(Path.Combine(completed, sequence.ToString("D10") + "_" + record.runId + ".run.json"),
					RunHistoryJsonCodec.Serialize(record));
			}
			Assert.Equal(100, Directory.GetFiles(completed, "*.run.json").Length);

			Run(service.BeginRunAsync(uncounted, CancellationToken.None));
			string lastFile = Run(service.FinalizeRunAsync(end, CancellationToken.None)).CompletedFileName;

			string[] kept = Directory.GetFiles(completed, "*.run.json");
			Assert.Equal(100, kept.Length);
			Assert.StartsWith("0000000101_", lastFile);
			Assert.DoesNotContain(kept, path => Path.GetFileName(path) == firstFile);
		}

		sealed class RepliedTransport : ISteamCredentialExchangeTransport
		{
			public long Status;
			public string Reply;
			public byte[] Sent;
			public int Posts;

			public UniTask<SteamCredentialExchangeHttpResponse> PostJsonAsync(byte[] requestBody, CancellationToken cancellationToken)
			{
				Sent = requestBody;
				Posts++;
				return UniTask.FromResult(new SteamCredentialExchangeHttpResponse(Status, System.Text.Encoding.UTF8.GetBytes(Reply ?? "")));
			}
		}

		// The Steam ticket exchange sends the installation's request and accepts only a reply that names the same
		// installation and a future expiry; refusals, rate limits and server errors map to their own statuses.
		[Fact]
		public void CredentialExchangeAcceptsOnlyAMatchingUnexpiredCredential()
		{
			string installationId = "6f1c2a4e-8b3d-4c5e-9f70-a1b2c3d4e5f6";
			var now = new DateTimeOffset(2026, 9, 1, 12, 0, 0, TimeSpan.Zero);
			var transport = new RepliedTransport { Status = 200 };
			var client = new CloudflareSteamCredentialExchangeClient(transport, () => now);
			string Reply(string id, string expires) =>
				"{\"accepted\":true,\"credentialVersion\":1,\"installationId\":\"" + id + "\",\"expiresAtUtc\":\"" + expires + "\",\"credential\":\"tok-123\"}";
			SteamCredentialExchangeResult Exchange() =>
				Run(client.ExchangeAsync(installationId, 0u, "0a1b2c", CancellationToken.None));

			transport.Reply = Reply(installationId, "2026-09-02T12:00:00Z");
			SteamCredentialExchangeResult accepted = Exchange();
			Assert.Equal(SteamCredentialExchangeStatus.Success, accepted.Status);
			Assert.Equal("tok-123", accepted.Credential);
			Assert.Equal(now.AddDays(1), accepted.ExpiresAtUtc);
			var sent = Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(transport.Sent));
			Assert.Equal(installationId, (string)sent["installationId"]);
			Assert.Equal("0a1b2c", (string)sent["ticket"]);

			transport.Reply = Reply("00000000-0000-4000-8000-000000000000", "2026-09-02T12:00:00Z");
			Assert.Equal(SteamCredentialExchangeStatus.InvalidResponse, Exchange().Status);
			transport.Reply = Reply(installationId, "2026-09-01T11:59:59Z");
			Assert.Equal(SteamCredentialExchangeStatus.InvalidResponse, Exchange().Status);
			transport.Status = 403;
			Assert.Equal(SteamCredentialExchangeStatus.Rejected, Exchange().Status);
			transport.Status = 429;
			Assert.Equal(SteamCredentialExchangeStatus.RateLimited, Exchange().Status);
			transport.Status = 503;
			Assert.Equal(SteamCredentialExchangeStatus.TemporaryFailure, Exchange().Status);
			// A malformed ticket is refused before anything is sent.
			transport.Sent = null;
			Assert.Equal(SteamCredentialExchangeStatus.InvalidRequest,
				Run(client.ExchangeAsync(installationId, 0u, "0A1B", CancellationToken.None)).Status);
			Assert.Null(transport.Sent);
		}

		// The remote policy cached by an earlier refresh is read at launch; its kill switches and sampling apply
		// once it is in effect, and the built-in policy applies before that.
		[Fact]
		public void CachedRemotePolicyTurnsUploadsOffOnceInEffect()
		{
			DateTimeOffset now = DateTimeOffset.UtcNow;
			string Utc(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
			LaunchOwned(() =>
			{
				Directory.CreateDirectory(TelemetryDirectory);
				File.WriteAllText(Path.Combine(TelemetryDirectory, "TelemetryPolicyCache.json"),
					"{\"fileType\":\"LazyWitchFactory.TelemetryPolicy\",\"schemaVersion\":1,\"policyVersion\":7," +
					"\"effectiveFromUtc\":\"" + Utc(now.AddDays(-1)) + "\",\"expiresAtUtc\":\"" + Utc(now.AddDays(30)) + "\"," +
					"\"runUploadEnabled\":false,\"runSampleSeed\":\"panel-b\",\"runSamplePermille\":0,\"maxRunsPerBatch\":4," +
					"\"maxBatchPayloadBytes\":65536,\"policyRefreshHours\":24,\"errorUploadEnabled\":false," +
					"\"errorHotFromUtc\":\"" + Utc(now.AddDays(-1)) + "\",\"errorHotUntilUtc\":\"" + Utc(now.AddDays(1)) + "\"," +
					"\"errorHotIntervalMinutes\":10,\"errorNormalIntervalMinutes\":1440}");
			});

			RunTelemetrySamplingDecision decision = TelemetryRemotePolicyProvider.GetRunSamplingDecision(
				"6f1c2a4e-8b3d-4c5e-9f70-a1b2c3d4e5f6", now);
			Assert.Equal(7, decision.PolicyVersion);
			Assert.False(decision.UploadEnabled);
			Assert.False(decision.IsSelected);
			Assert.Equal(4, decision.MaximumRunsPerBatch);
			Assert.False(TelemetryRemotePolicyProvider.IsErrorUploadEnabled(now));
			Assert.Equal(TimeSpan.FromMinutes(10), TelemetryRemotePolicyProvider.GetErrorUploadInterval(now));

			RunTelemetrySamplingDecision before = TelemetryRemotePolicyProvider.GetRunSamplingDecision(
				"6f1c2a4e-8b3d-4c5e-9f70-a1b2c3d4e5f6", now.AddDays(-2));
			Assert.Equal(1, before.PolicyVersion);
			Assert.True(before.UploadEnabled);
			Assert.True(before.IsSelected);
			File.Delete(Path.Combine(TelemetryDirectory, "TelemetryPolicyCache.json"));
		}

		sealed class SoundingObject : Sounds.IAudioDistanceTarget
		{
			public int AudioPriority { get; set; }
			public int AudioDirection { get; set; }
			public Vector2Int GridAddress { get; set; }
			public bool? Enabled;
			public void SetAudioEnabled(bool enabled) => Enabled = enabled;
		}

		// Distance attenuation: only the nearest sounding objects (Manhattan distance on the grid, ties by
		// priority) may play, up to the limit; the rest are switched off, and an object that moves away loses its slot.
		[Fact]
		public void OnlyTheNearestSoundingObjectsMayPlay()
		{
			EngineLoop.Reset();
			var controller = new GameObject("AudioDistance").AddComponent<Sounds.AudioDistanceController>();
			SetField(controller, "_maxPlayCount", 2);
			var near = new SoundingObject { GridAddress = new Vector2Int(1, 1) };
			var portal = new SoundingObject { GridAddress = new Vector2Int(0, 3), AudioPriority = (int)Sounds.AudioPlayPriority.Portal };
			var standard = new SoundingObject { GridAddress = new Vector2Int(3, 0), AudioPriority = (int)Sounds.AudioPlayPriority.Standard };
			var far = new SoundingObject { GridAddress = new Vector2Int(9, 9) };
			foreach (var target in new[] { far, standard, portal, near, near }) controller.Register(target);

			controller.Refresh(Vector2Int.zero);

			Assert.True(near.Enabled);
			Assert.True(portal.Enabled);
			Assert.False(standard.Enabled);
			Assert.False(far.Enabled);

			near.GridAddress = new Vector2Int(20, 20);
			controller.Refresh(Vector2Int.zero);
			Assert.False(near.Enabled);
			Assert.True(standard.Enabled);
		}

		// Scene BGM: a scene's track loops at its own volume; another clip plays at the default volume and
		// PlayBGM() without a clip goes back to the scene's track; an unknown scene changes nothing.
		[Fact]
		public void SceneBgmPlaysItsTrackAndIsResumedAfterAnotherClip()
		{
			EngineLoop.Reset();
			var go = new GameObject("BGMManager");
			var manager = go.AddComponent<Sounds.BGMManager>();
			var titleTrack = (AudioClip)ContentStore.LoadAsset("bgm_title", typeof(AudioClip));
			var otherTrack = (AudioClip)ContentStore.LoadAsset("bgm_other", typeof(AudioClip));
			Type entryType = typeof(Sounds.BGMManager).GetNestedType("SceneBgmEntry", BindingFlags.NonPublic);
			object entry = Activator.CreateInstance(entryType, true);
			entryType.GetField("sceneName").SetValue(entry, "Title");
			entryType.GetField("bgm").SetValue(entry, titleTrack);
			entryType.GetField("volume").SetValue(entry, 0.8f);
			Array entries = Array.CreateInstance(entryType, 1);
			entries.SetValue(entry, 0);
			SetField(manager, "_sceneBgms", entries);
			AudioSource source = go.GetComponentInChildren<AudioSource>();

			manager.PlaySceneBGM("Title");
			Assert.Same(titleTrack, source.clip);
			Assert.Equal(0.8f, source.volume);
			Assert.True(source.loop);
			Assert.True(manager.IsBGMPlaying());

			manager.PlaySceneBGM("NoSuchScene");
			Assert.Same(titleTrack, source.clip);
			manager.PlayBGM(otherTrack);
			Assert.Same(otherTrack, source.clip);
			Assert.Equal(0.35f, source.volume);
			manager.PlayBGM();
			Assert.Same(titleTrack, source.clip);
			Assert.Equal(0.8f, source.volume);
		}

		// The same error seen again in one launch is counted on the stored event instead of stored twice;
		// warnings are never captured; local paths are scrubbed before storing.
		[Fact]
		public void StoredErrorsAreCountedOnRepeatScrubbedOfLocalPathsAndSkipWarnings()
		{
			LaunchOwned();
			string marker = "records-repeat-" + Guid.NewGuid().ToString("N");

			for (int i = 0; i < 3; i++) Debug.LogError(marker);
			Debug.LogWarning(marker + "-warning");
			Debug.LogError(marker + "-path " + Path.Combine(ApplicationStorageContext.PersistentDataRoot, "SaveData", "x.es3"));
			for (int i = 0; i < 10; i++) EngineLoop.Step();

			string[] stored = Directory.GetFiles(Path.Combine(TelemetryDirectory, "ErrorOutboxV2", "Pending"), "*.error.json")
				.Select(File.ReadAllText).Where(json => json.Contains(marker)).ToArray();
			Assert.Equal(2, stored.Length);
			Assert.Contains(stored, json => json.Contains("\"message\":\"" + marker + "\"") && json.Contains("\"occurrenceCount\":3"));
			Assert.DoesNotContain(stored, json => json.Contains("-warning"));
			// The machine's own data path is scrubbed from what is stored.
			string withPath = Assert.Single(stored, json => json.Contains(marker + "-path"));
			Assert.Contains("<local-path>", withPath);
			Assert.DoesNotContain(ApplicationStorageContext.PersistentDataRoot, withPath);
		}

		// The credential coordinator gets a Steam Web API ticket through Steamworks, exchanges it once and keeps
		// the credential; while it is far from expiry, the next request uses the stored one without a new exchange.
		// (The exchange's own transport accepts only https hosts, so the reply comes from a local seam.)
		[Fact]
		public void CredentialIsExchangedOnceFromASteamTicketAndThenReusedFromStorage()
		{
			LaunchOwned();
			Assert.True(InstallationIdentityProvider.TryInitializeInstallationId(out string installationId));
			var transport = new RepliedTransport
			{
				Status = 201,
				Reply = "{\"accepted\":true,\"credentialVersion\":1,\"installationId\":\"" + installationId +
				        "\",\"expiresAtUtc\":\"" + DateTimeOffset.UtcNow.AddDays(90).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) +
				        "\",\"credential\":\"bearer-abc\"}"
			};
			var store = new InstallationCredentialStore(ApplicationStorageContext.PersistentDataRoot,
				BuildDefinition.GetTelemetryDirectoryPath() + "/InstallationCredential.json", BuildDefinition.CurrentBuild.ToString(), 0u);
			store.TryDelete();
			var coordinator = new SteamInstallationCredentialCoordinator(new SteamworksWebApiTicketSource(),
				new CloudflareSteamCredentialExchangeClient(transport), store, SteamBranchTelemetryEnvironmentResolver.ProductionTicketIdentity);

			SteamInstallationCredentialResult first = Run(coordinator.EnsureAsync(installationId, 0u, CancellationToken.None));

			Assert.Equal(SteamInstallationCredentialStatus.Acquired, first.Status);
			Assert.True(first.HasUsableCredential);
			Assert.Equal(1, transport.Posts);
			string ticket = (string)Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(transport.Sent))["ticket"];
			Assert.Matches("^([0-9a-f]{2})+$", ticket);
			Assert.True(store.TryReadValid(installationId, out var stored));
			Assert.Equal("bearer-abc", stored.Credential);

			SteamInstallationCredentialResult second = Run(coordinator.EnsureAsync(installationId, 0u, CancellationToken.None));
			Assert.Equal(SteamInstallationCredentialStatus.Available, second.Status);
			Assert.Equal(1, transport.Posts);
			store.TryDelete();
		}

		// Budgets: a Spine execution budget caps elements and new bytes for its scope (nested scopes restore the
		// outer one), a refused allocation charges nothing, and the graph's ledger is charged only for growth.
		[Fact]
		public void SpineExecutionBudgetCapsItsScopeAndChargesTheLedgerForGrowthOnly()
		{
			long before = Spine.SpineAllocationLedger.TotalReservedBytes;
			using (var ledger = new Spine.SpineAllocationLedger(0, 10_000, long.MaxValue))
			{
				int[] array = new int[10];
				using (new Spine.SpineExecutionBudget(100, 1000, ledger))
				{
					Spine.SpineExecutionBudget.Resize(ref array, 20);
					Assert.Equal(20, array.Length);
					Assert.Equal(before + 10 * sizeof(int), Spine.SpineAllocationLedger.TotalReservedBytes);

					Assert.Throws<InvalidOperationException>(() => Spine.SpineExecutionBudget.CheckCount(101));
					// 30 x 32 bytes is more than the 920 bytes left after the resize's 80.
					Assert.Throws<InvalidOperationException>(() => Spine.SpineExecutionBudget.CheckAllocation(30, 32));
					Assert.Equal(before + 10 * sizeof(int), Spine.SpineAllocationLedger.TotalReservedBytes);
					Assert.True(Spine.SpineExecutionBudget.TryCheckAllocationBytes(920));
					Assert.False(Spine.SpineExecutionBudget.TryCheckAllocationBytes(1));

					using (new Spine.SpineExecutionBudget(5, 10))
						Assert.False(Spine.SpineExecutionBudget.CanAllocateCount(6));
					Assert.True(Spine.SpineExecutionBudget.CanAllocateCount(100));
					Assert.False(Spine.SpineExecutionBudget.CanAllocateCount(101));
				}
				Assert.True(Spine.SpineExecutionBudget.CanAllocateCount(int.MaxValue));
			}
			Assert.Equal(before, Spine.SpineAllocationLedger.TotalReservedBytes);
		}

		// Observations: unique objects are recorded once per spawn, a trade completes once, portal cycles are
		// numbered, resolutions of unspawned objects or with the wrong event are dropped, and recorded times never go back.
		[Fact]
		public void RunObservationsRecordSpawnsAndResolutionsInOrder()
		{
			double clock = 10.0;
			var collector = new RunUniqueObjectObservationCollector(() => true, () => true, () => clock,
				() => Array.Empty<RunRepaymentMilestoneV1>());
			var demands = new[] { new UniqueObjectDemandTelemetrySnapshot("Tag", "Cash", 0, 100) };
			var rewards = new[] { new UniqueObjectRewardTelemetrySnapshot("Pact", "PactA", 1) };
			UniqueObjectTelemetrySnapshot Spawn(SpawnType type, string id) =>
				new UniqueObjectTelemetrySnapshot(type, id, BaseSystem.Rarity.Rare, BaseSystem.Patron.Mammon, demands, rewards);
			UniqueObjectResolutionTelemetrySnapshot Resolve(SpawnType type, string id, string eventType) =>
				new UniqueObjectResolutionTelemetrySnapshot(type, id, eventType, demands, rewards);

			collector.RecordSpawn(Spawn(SpawnType.TradePact, "trade-1"));
			collector.RecordSpawn(Spawn(SpawnType.Portal, "portal-1"));
			collector.RecordSpawn(Spawn(SpawnType.TradePact, "trade-1"));
			clock = 5.0;
			collector.RecordResolution(Resolve(SpawnType.TradePact, "trade-1", "TradeCompleted"));
			collector.RecordResolution(Resolve(SpawnType.TradePact, "trade-1", "TradeCompleted"));
			collector.RecordResolution(Resolve(SpawnType.Portal, "portal-1", "TradeCompleted"));
			collector.RecordResolution(Resolve(SpawnType.Telephone, "phone-1", "TelephoneUsed"));
			clock = 20.0;
			collector.RecordResolution(Resolve(SpawnType.Portal, "portal-1", "PortalCycleCompleted"));
			collector.RecordResolution(Resolve(SpawnType.Portal, "portal-1", "PortalCycleCompleted"));

			Assert.Equal(new[] { 1, 2 }, collector.Instances.Select(i => i.spawnOrder));
			Assert.Equal(new[] { ("trade-1", 1), ("portal-1", 1), ("portal-1", 2) },
				collector.Events.Select(e => (e.objectId, e.cycleOrder)));
			Assert.Equal(10.0, collector.Events[0].occurredAtElapsedGameplaySeconds);
			Assert.Equal(20.0, collector.Events[2].occurredAtElapsedGameplaySeconds);
			Assert.Equal("trade-1", Assert.Single(collector.CompletedTrades).tradeId);
			Assert.Equal(20.0, collector.NormalizeEndElapsedGameplaySeconds(3.0));
		}
	}
}
