// Tests: platform, boot and persistence jobs: storage root and process guards, boot loader, scene transitions,
// localization and startup locale, versioned saves.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BaseSystem;
using Items.Orders.OrderManagerHelpers;
using Items.Orders.OrderPoolHelpers;
using Newtonsoft.Json;
using Scene;
using Scene.Initializer;
using Steamworks;
using UnityEngine;
using Unlocks;
using Utility.Localization;
using Utility.SaveData;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Exercises the game's platform and persistence layers with xUnit facts that drive
	/// process-wide static state directly and restore it afterwards. The storage facts write a JSON
	/// descriptor under a fresh temporary operations folder, open a session from it, and check the
	/// files, locks and refusals that follow. The save facts build versioned repositories over
	/// encrypted ES3 envelopes, some written by hand, to check migration, backup restore, revision
	/// checks and refusals. The boot, scene and localization facts advance the engine with
	/// EngineLoop.Step until a task leaves Pending, and most of them reset EngineLoop and the
	/// static fields they touch in finally blocks so later facts start clean. Facts that need the
	/// storage root call StorageRoot first, and the repository facts put their files in GUID-named
	/// folders of their own.
	/// </summary>
	public class PlatformJobTests
	{
		/// <summary>
		/// This value is passed to every repository built here and to ES3.EncryptBytes in
		/// WriteEnvelope, so hand-written files decrypt with the same password the repositories
		/// read with. The progress fact also reads the accessor's own file with it, so that fact
		/// passes only if the accessor encrypts with this same value.
		/// </summary>
		private const string PlaceholderPassword = "<ENCRYPTION_PASSWORD>";

		/// <summary>
		/// Creates and returns a unique folder under the system temp path. For example, the prefix
		/// "platform-ops" gives platform-ops- followed by 32 hex digits, because the "N" format
		/// drops the hyphens of the GUID.
		/// </summary>
		private static string TempDir(string prefix)
		{
			var dir = Path.Combine(Path.GetTempPath(), prefix + "-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// The storage root resolves once a process; a fresh folder is offered in case this test resolves it first.
		private static string StorageRoot()
		{
			// Once the root has been resolved, setting the variable again changes nothing, so
			// every caller gets the folder offered by whichever call resolved it first.
			Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA_PATH", TempDir("platform-jobs"));
			// Reading the property is what forces resolution. Callers that ignore the return value
			// call this only for that side effect.
			return ApplicationStorageContext.PersistentDataRoot;
		}

		// A relative save path of this test's own, below the storage root.
		private static string OwnSavePath(string name) =>
			Path.Combine("PlatformJobTests", Guid.NewGuid().ToString("N"), name);

		// ---- Process guards & storage root ----

		private static string WriteDescriptor(string operations, string nativeRoot, Action<DiagnosticOperationRequest> change = null)
		{
			// The descriptor lives in operations/op-001/attempt-1/control. The session facts
			// expect storage, storage.lock, storage-owner.json and seed next to control under
			// attempt-1.
			var control = Path.Combine(operations, "op-001", "attempt-1", "control");
			Directory.CreateDirectory(control);
			// A new nonce per descriptor is also appended to the probe URL, so each descriptor's
			// probe address is distinct.
			var nonce = Guid.NewGuid().ToString("N");
			// These defaults form a descriptor that Open accepts: expectedRoot is exactly
			// attempt-1/storage, both fingerprints are 64 characters, and the fault mode is
			// TelemetryProbe in a Player with the network denied. Refusal cases change one field
			// through change.
			var request = new DiagnosticOperationRequest
			{
				schemaVersion = 1, operationId = "op-001", attemptId = "attempt-1", nonce = nonce,
				expectedRoot = Path.Combine(operations, "op-001", "attempt-1", "storage"),
				sourceFingerprint = new string('a', 64), buildFingerprint = new string('b', 64),
				executionKind = "Player", faultMode = "TelemetryProbe", telemetryMode = "FaultLocalOnly", networkMode = "Deny",
				networkProbeUrl = "http://127.0.0.1:9/" + nonce, requiredSinks = new[] { "Progress" },
			};
			// The callback runs after the defaults and before serialization. That lets it read
			// fields already set, as the remote-probe case does when it reuses nonce.
			change?.Invoke(request);
			var descriptor = Path.Combine(control, "descriptor.json");
			// Newtonsoft serializes the request's lower-case field names as they are declared, and
			// Open reads them back from this file.
			File.WriteAllText(descriptor, JsonConvert.SerializeObject(request));
			return descriptor;
		}

		/// <summary>
		/// Walks one attempt through its whole life. The first Open creates the storage folder plus
		/// the lock, owner and seed-applied records. Dispose alone leaves the attempt resumable,
		/// and reopening in the same process keeps the SessionId. Close ends the attempt, so every
		/// later Open of the same descriptor throws.
		/// </summary>
		[Fact]
		public void IsolatedDescriptorOpensItsAttemptStorageResumesInTheSameProcessAndStaysClosedAfterClose()
		{
			var operations = TempDir("platform-ops");
			var nativeRoot = TempDir("platform-native");
			var descriptor = WriteDescriptor(operations, nativeRoot);
			var attempt = Path.Combine(operations, "op-001", "attempt-1");

			// The third argument permits isolation. The last assertion passes false with the same
			// descriptor and expects a refusal.
			var session = ApplicationStorageSession.Open(descriptor, nativeRoot, true);
			Assert.True(session.IsIsolated);
			Assert.Equal(Path.Combine(attempt, "storage"), session.Root);
			Assert.True(Directory.Exists(session.Root));
			Assert.True(File.Exists(Path.Combine(attempt, "storage.lock")));
			Assert.True(File.Exists(Path.Combine(attempt, "storage-owner.json")));
			Assert.True(File.Exists(Path.Combine(attempt, "control", "seed-applied.json")));
			// This passes only for an open isolated session. The same call after Close and Dispose
			// throws InvalidOperationException.
			session.RequireIsolatedFaultProcess();
			var sessionId = session.SessionId;
			// Dispose without Close does not finish the attempt, and the resume below depends on
			// that.
			session.Dispose();

			// The same process may resume its attempt and keeps its session identity.
			var resumed = ApplicationStorageSession.Open(descriptor, nativeRoot, true);
			Assert.Equal(sessionId, resumed.SessionId);
			// Close, not Dispose, is what ends the attempt for good: after it, both the process
			// check and a fresh Open throw.
			resumed.Close();
			resumed.Dispose();
			Assert.Throws<InvalidOperationException>(() => resumed.RequireIsolatedFaultProcess());

			// A finished session is never opened again.
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Open(descriptor, nativeRoot, true));
			// Normal storage refuses fault injection, and release builds refuse isolation.
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Normal(nativeRoot).RequireIsolatedFaultProcess());
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Open(descriptor, nativeRoot, false));
		}

		/// <summary>
		/// Only the one descriptor flag is recognised, and its value is the next argument. With no
		/// flag the result is null. A flag with nothing after it, a flag followed by another dash
		/// argument, or a flag given twice each throws ArgumentException.
		/// </summary>
		[Fact]
		public void DescriptorFlagNeedsExactlyOneValue()
		{
			// Unrelated flags and their values are skipped, so "-screen-width 800" yields null
			// rather than an error.
			Assert.Null(ApplicationStorageContext.FindDescriptor(new[] { "game", "-screen-width", "800" }));
			Assert.Equal("/ops/a/b/control/d.json",
				ApplicationStorageContext.FindDescriptor(new[] { "game", "-zalraliaOperationDescriptor", "/ops/a/b/control/d.json" }));
			// The flag is the last argument here, so it has no value.
			Assert.Throws<ArgumentException>(() => ApplicationStorageContext.FindDescriptor(new[] { "game", "-zalraliaOperationDescriptor" }));
			Assert.Throws<ArgumentException>(() => ApplicationStorageContext.FindDescriptor(new[] { "-zalraliaOperationDescriptor", "-x" }));
			Assert.Throws<ArgumentException>(() => ApplicationStorageContext.FindDescriptor(
				new[] { "-zalraliaOperationDescriptor", "/a", "-zalraliaOperationDescriptor", "/b" }));
		}

		/// <summary>
		/// Each case writes into its own operations folder, so it differs from an accepted
		/// descriptor only in the one field it changes.
		/// </summary>
		[Fact]
		public void DescriptorIsRefusedOutsideItsOperationLayoutOrInsideNormalStorage()
		{
			var nativeRoot = TempDir("platform-native");
			// Storage elsewhere than attempt/storage.
			var elsewhere = WriteDescriptor(TempDir("platform-ops"), nativeRoot, r => r.expectedRoot = TempDir("platform-other"));
			// Faults in the descriptor's content raise InvalidDataException. The placement case at
			// the end raises InvalidOperationException instead.
			Assert.Throws<InvalidDataException>(() => ApplicationStorageSession.Open(elsewhere, nativeRoot, true));
			// A probe that is not the literal loopback address.
			var remote = WriteDescriptor(TempDir("platform-ops"), nativeRoot, r => r.networkProbeUrl = "http://localhost:9/" + r.nonce);
			Assert.Throws<InvalidDataException>(() => ApplicationStorageSession.Open(remote, nativeRoot, true));
			// A permanent stall only in a disposable Player.
			var stall = WriteDescriptor(TempDir("platform-ops"), nativeRoot, r => { r.faultMode = "PermanentWorkerStall"; r.executionKind = "Editor"; });
			Assert.Throws<InvalidDataException>(() => ApplicationStorageSession.Open(stall, nativeRoot, true));
			// Operation folders inside normal storage.
			var inside = WriteDescriptor(Path.Combine(nativeRoot, "ops"), nativeRoot);
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Open(inside, nativeRoot, true));
		}

		/// <summary>
		/// Open copies seed files from attempt-1/seed into storage. It accepts them only in fault
		/// mode UiVerification, only for the build's progress save path, and only when the listed
		/// sha256 equals HashFile of the seed bytes.
		/// </summary>
		[Fact]
		public void OnlyUiVerificationSeedsAndOnlyTheBuildsSaveFilesWithMatchingHashes()
		{
			var nativeRoot = TempDir("platform-native");
			// This relative path is used twice: as the subpath under seed and as the subpath under
			// the session root.
			var progress = BuildDefinition.GetProgressSaveDataFilePath();
			// Writes the bytes at seed/<progress> and returns the hash that Open compares against
			// the descriptor's entry.
			string SeedFile(string operations, byte[] bytes)
			{
				var seed = Path.Combine(operations, "op-001", "attempt-1", "seed", progress);
				Directory.CreateDirectory(Path.GetDirectoryName(seed));
				File.WriteAllBytes(seed, bytes);
				return ApplicationStorageSession.HashFile(seed);
			}

			var good = TempDir("platform-ops");
			var hash = SeedFile(good, new byte[] { 1, 2, 3 });
			var descriptor = WriteDescriptor(good, nativeRoot, r =>
			{
				r.faultMode = "UiVerification";
				r.seedFiles = new[] { new DiagnosticSeedFile { path = progress, sha256 = hash } };
			});
			// The using block disposes the session without Close. The fact only checks that the
			// seeded bytes arrived under Root.
			using (var session = ApplicationStorageSession.Open(descriptor, nativeRoot, true))
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(session.Root, progress)));

			// Another fault mode may not seed; a seed whose bytes differ from its hash, or a file that is no save, is refused.
			foreach (var (mode, path, sha) in new[] { ("TelemetryProbe", progress, (string)null), ("UiVerification", progress, new string('0', 64)),
				("UiVerification", "SaveData/other.es3", (string)null) })
			{
				// Every refused case gets fresh folders, so no earlier copy can satisfy the final
				// File.Exists check.
				var operations = TempDir("platform-ops");
				var seedHash = SeedFile(operations, new byte[] { 4, 5 });
				var refused = WriteDescriptor(operations, nativeRoot, r =>
				{
					r.faultMode = mode;
					// A null sha in the tuple means the correct hash. That makes the first case
					// fail on its mode and the third on its path alone, while the second lists 64
					// zeros, a well-formed hash that does not match.
					r.seedFiles = new[] { new DiagnosticSeedFile { path = path, sha256 = sha ?? seedHash } };
				});
				Assert.Throws<InvalidDataException>(() => ApplicationStorageSession.Open(refused, nativeRoot, true));
				// Open checks before it copies, so nothing is left under storage when a seed is
				// refused.
				Assert.False(File.Exists(Path.Combine(operations, "op-001", "attempt-1", "storage", progress)));
			}
		}

		/// <summary>
		/// Covers two refusals: an owner record already present for the attempt, and a storage
		/// folder that already holds files.
		/// </summary>
		[Fact]
		public void AttemptOwnedByAnotherProcessOrWithUsedStorageIsRefused()
		{
			var nativeRoot = TempDir("platform-native");
			var owned = TempDir("platform-ops");
			var descriptor = WriteDescriptor(owned, nativeRoot);
			// A handwritten owner record with pid -1 and a random sessionId does not describe this
			// process, so Open refuses the attempt as held elsewhere.
			File.WriteAllText(Path.Combine(owned, "op-001", "attempt-1", "storage-owner.json"),
				JsonConvert.SerializeObject(new { pid = -1, startedAt = "2026-01-01T00:00:00.0000000Z", descriptorHash = "x", sessionId = Guid.NewGuid().ToString("N") }));
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Open(descriptor, nativeRoot, true));

			var used = TempDir("platform-ops");
			var fresh = WriteDescriptor(used, nativeRoot);
			var storage = Path.Combine(used, "op-001", "attempt-1", "storage");
			// Storage that already exists and holds a file, with no owner record, counts as used
			// and is refused.
			Directory.CreateDirectory(storage);
			File.WriteAllText(Path.Combine(storage, "left-over.txt"), "x");
			Assert.Throws<InvalidOperationException>(() => ApplicationStorageSession.Open(fresh, nativeRoot, true));
			// The failed open released its lease: the lock file can be taken exclusively.
			new FileStream(Path.Combine(used, "op-001", "attempt-1", "storage.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}

		/// <summary>
		/// With no descriptor the context is not isolated, and the telemetry diagnostic session
		/// stays unconfigured and refuses Prepare.
		/// </summary>
		[Fact]
		public void FaultInjectionHostRefusesAProcessOnNormalStorage()
		{
			// Called only so the root is resolved in normal mode before the checks.
			StorageRoot();
			Assert.False(ApplicationStorageContext.IsIsolated);
			Assert.False(Telemetry.TelemetryDiagnosticSession.IsConfigured);
			Assert.Throws<InvalidOperationException>(() => Telemetry.TelemetryDiagnosticSession.Prepare());
		}

		/// <summary>
		/// This fact plays the part of the first process by holding a named Mutex with the same
		/// name. It then calls the private AcquireSaveRoot through reflection and expects it to
		/// mark this process as secondary and quit.
		/// </summary>
		[Fact]
		public void SecondProcessOverTheSameSaveRootQuitsBeforeTouchingSaves()
		{
			EngineLoop.Reset();
			var root = StorageRoot();
			// The name depends only on the root and the build, so it equals the name
			// AcquireSaveRoot derives for this process.
			var name = SaveDataSingleInstanceGuard.CreateMutexName(root, BuildDefinition.CurrentBuild);
			// The property is read publicly below, but the finally block needs reflection to write
			// it back.
			var secondary = typeof(SaveDataSingleInstanceGuard).GetProperty("IsSecondaryProcess", BindingFlags.Static | BindingFlags.NonPublic);
			// Another process already holds the save root.
			using var other = new Mutex(false, name);
			try
			{
				// The null target and null arguments fit a static method with no parameters.
				typeof(SaveDataSingleInstanceGuard).GetMethod("AcquireSaveRoot", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
				Assert.True(SaveDataSingleInstanceGuard.IsSecondaryProcess);
				Assert.True(EngineLoop.HasQuit);
			}
			finally
			{
				// IsSecondaryProcess is static. Without this reset, every later fact in the
				// process would see a secondary process.
				secondary.SetValue(null, false);
				EngineLoop.Reset();
			}
		}

		/// <summary>
		/// A trailing separator or an "x/.." segment gives the same name, so the root is normalised
		/// before it becomes part of the name, while the build type changes it. The suffix is 64
		/// lowercase hex digits, the length of a SHA-256 hex digest.
		/// </summary>
		[Fact]
		public void SaveRootIdentityIgnoresSpellingButSeparatesBuildTypes()
		{
			var root = TempDir("platform-root");
			var common = SaveDataSingleInstanceGuard.CreateMutexName(root, BuildDefinition.BuildType.Common);
			Assert.Equal(common, SaveDataSingleInstanceGuard.CreateMutexName(root + Path.DirectorySeparatorChar, BuildDefinition.BuildType.Common));
			Assert.Equal(common, SaveDataSingleInstanceGuard.CreateMutexName(Path.Combine(root, "x", ".."), BuildDefinition.BuildType.Common));
			Assert.NotEqual(common, SaveDataSingleInstanceGuard.CreateMutexName(root, BuildDefinition.BuildType.Demo));
			Assert.Matches("^LazyWitchFactory\\.SaveData\\.[0-9a-f]{64}$", common);
		}

		[Fact]
		public void BetaSaveFolderLockRefusesASecondHolder()
		{
			// A fresh folder per run, so no earlier holder can be present.
			var folder = TempDir("platform-beta");
			using (BetaSaveDataSession.Acquire(folder))
			{
				// The second Acquire throws IOException while the first lease is still held.
				// Dispose is reached only if that Acquire returns.
				Assert.Throws<IOException>(() => BetaSaveDataSession.Acquire(folder).Dispose());
			}
			// Released, the folder can be held again.
			BetaSaveDataSession.Acquire(folder).Dispose();
		}

		// ---- Save / load / migrate ----

		[Fact]
		public void ProgressChangedThroughTheAccessorIsInTheEncryptedProgressFile()
		{
			// Resolving the root first means the accessor's files land under the root that the
			// StartsWith check uses.
			StorageRoot();
			ZalraliaSaveDataAccessor.Initialize();
			// Kept so the finally block can put the shared progress balance back for other facts.
			var before = ZalraliaSaveDataAccessor.GetCurrencyBalance(Patron.Mammon);
			try
			{
				// Both changes go into one batch, and the file then holds 7 + 5 = 12. That shows
				// AddCurrency builds on the value Set put in the same batch.
				ZalraliaSaveDataAccessor.BatchProgressChanges(() =>
				{
					ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Mammon, 7);
					ZalraliaSaveDataAccessor.AddCurrency(Patron.Mammon, 5);
				});

				// A separate repository over the same path and password reads what the accessor
				// wrote, without using the accessor's in-memory state.
				var file = new VersionedSaveRepository<ProgressSaveDataV7>(SaveDataDomain.Progress,
					BuildDefinition.GetProgressSaveDataFilePath(), PlaceholderPassword, (int)BuildDefinition.CurrentBuild,
					() => new ProgressSaveDataV7());
				Assert.True(File.Exists(file.MainFilePath));
				Assert.StartsWith(Path.Combine(ApplicationStorageContext.PersistentDataRoot, "SaveData"), file.MainFilePath);
				var loaded = file.Load();
				// At least one save has happened; other facts writing the same shared file can
				// make the revision higher.
				Assert.True(loaded.Revision >= 1);
				Assert.Equal(12, loaded.Payload.currencyBalances[CurrencyRecord.ToCurrencyID(Patron.Mammon)]);
				// The file is encrypted: the payload is not readable as text.
				Assert.DoesNotContain("currencyBalances", File.ReadAllText(file.MainFilePath));
			}
			finally
			{
				// The restore goes through the accessor, so the shared file is written again with
				// the old balance.
				ZalraliaSaveDataAccessor.SetCurrencyBalance(Patron.Mammon, before);
			}
		}

		/// <summary>
		/// Volume goes to the user settings file through an explicit SaveUserSettingsData. The
		/// time-scale limit reaches the device settings file with no explicit save. The progress
		/// bytes are compared before and after, showing neither write touches progress.
		/// </summary>
		[Fact]
		public void SettingsAreWrittenToTheirOwnDomainFilesAndLeaveProgressAlone()
		{
			StorageRoot();
			ZalraliaSaveDataAccessor.Initialize();
			var build = (int)BuildDefinition.CurrentBuild;
			var progressFile = new VersionedSaveRepository<ProgressSaveDataV7>(SaveDataDomain.Progress,
				BuildDefinition.GetProgressSaveDataFilePath(), PlaceholderPassword, build, () => new ProgressSaveDataV7());
			// This is null when no progress file exists yet, and then the final comparison is null
			// against null.
			var progressBefore = File.Exists(progressFile.MainFilePath) ? File.ReadAllBytes(progressFile.MainFilePath) : null;
			var voice = ZalraliaSaveDataAccessor.GetVolume("VoiceVolume");
			var limit = ZalraliaSaveDataAccessor.GetFamTimeScaleLimit();
			try
			{
				ZalraliaSaveDataAccessor.SetVolume("VoiceVolume", -13f);
				ZalraliaSaveDataAccessor.SaveUserSettingsData();
				// Picks a value other than the current one, 7 unless it is already 7 and then 8,
				// so the device check proves a write happened.
				ZalraliaSaveDataAccessor.SetFamTimeScaleLimit(limit == 7f ? 8f : 7f);

				var user = new VersionedSaveRepository<UserSettingsSaveDataV3>(SaveDataDomain.UserSettings,
					BuildDefinition.GetUserSettingsSaveDataFilePath(), PlaceholderPassword, build, () => new UserSettingsSaveDataV3()).Load();
				Assert.Equal(-13f, user.Payload.userSettingsV2.voiceVolume);
				var device = new VersionedSaveRepository<DeviceSettingsSaveDataV2>(SaveDataDomain.DeviceSettings,
					BuildDefinition.GetDeviceSettingsSaveDataFilePath(), PlaceholderPassword, build, () => new DeviceSettingsSaveDataV2()).Load();
				Assert.Equal(limit == 7f ? 8f : 7f, device.Payload.famTimeScaleLimit);
				// The separator replacement lets the Local/ZalraliaDeviceSettings.es3 check pass
				// whether the build path uses '/' or the platform separator.
				Assert.Contains(Path.Combine("Local", "ZalraliaDeviceSettings.es3"), BuildDefinition.GetDeviceSettingsSaveDataFilePath().Replace('/', Path.DirectorySeparatorChar));
				Assert.Equal(progressBefore, File.Exists(progressFile.MainFilePath) ? File.ReadAllBytes(progressFile.MainFilePath) : null);
			}
			finally
			{
				ZalraliaSaveDataAccessor.SetVolume("VoiceVolume", voice);
				// Saved again explicitly, because SetVolume alone is not what wrote the user
				// settings file above.
				ZalraliaSaveDataAccessor.SaveUserSettingsData();
				ZalraliaSaveDataAccessor.SetFamTimeScaleLimit(limit);
			}
		}

		[Fact]
		public void ProgressResetClearsProgressButKeepsSettingsAndTheRunHistoryGeneration()
		{
			// The GameData is built only in memory, and nothing here touches storage.
			var current = new GameData();
			current.SetIsTutorialEnd(true);
			current.SetCurrencyBalance(CurrencyRecord.ToCurrencyID(Patron.Satan), 40);
			current.SetVoiceVolume(-9f);
			current.SetTargetFrameRate(30);
			// Captured before the reset; the reset copy must carry the same generation id.
			var generation = current.ExportProgressV7().runHistoryGeneration;

			// Returns a new GameData that holds progress defaults and the copied settings, and
			// takes the given locale code. The asserts after it show current is left unchanged.
			var reset = ZalraliaSaveDataAccessor.CreateTemporaryPlayerResetGameData(current, "ja");

			Assert.False(reset.GetIsTutorialEnd());
			Assert.Equal(0, reset.GetCurrencyBalance(CurrencyRecord.ToCurrencyID(Patron.Satan)));
			Assert.Equal(-9f, reset.GetVoiceVolume());
			Assert.Equal(30, reset.GetTargetFrameRate());
			// ExportUserSettingsV3 also takes a locale, and the copy's stored code is checked to
			// be "ja".
			Assert.Equal("ja", reset.ExportUserSettingsV3("ja").userSettingsV2.localeCode);
			Assert.Equal(generation.id, reset.ExportProgressV7().runHistoryGeneration.id);
			// The current data is left as it was.
			Assert.True(current.GetIsTutorialEnd());
		}

		/// <summary>
		/// Builds a device-settings repository whose registry holds only the V1-to-V2 step, so
		/// schema 1 files can load. Facts make a new instance over the same path to reread a file
		/// without any state from an earlier instance.
		/// </summary>
		private static VersionedSaveRepository<DeviceSettingsSaveDataV2> DeviceRepository(string path) =>
			new VersionedSaveRepository<DeviceSettingsSaveDataV2>(SaveDataDomain.DeviceSettings, path, PlaceholderPassword,
				(int)BuildDefinition.CurrentBuild, () => new DeviceSettingsSaveDataV2(), null,
				new SaveDataMigrationRegistry(new DeviceSettingsSaveDataV1ToV2Migration()), "test");

		/// <summary>
		/// Writes a save file by hand in the repository's format: the payload is ES3-serialised as
		/// plain JSON, its SHA-256 is stored as lowercase hex, and the envelope is serialised the
		/// same way and encrypted with the shared password. Facts use it for files of older or
		/// newer schemas and of other domains.
		/// </summary>
		private static void WriteEnvelope(string fullPath, SaveDataDomain domain, int schema, long revision, object payload)
		{
			// No encryption and no compression, so the hash is taken over exactly the bytes stored
			// in payload, and only the outer envelope is encrypted, once.
			var settings = new ES3Settings(false)
			{
				encryptionType = ES3.EncryptionType.None, compressionType = ES3.CompressionType.None, format = ES3.Format.JSON,
				prettyPrint = false, referenceMode = ES3.ReferenceMode.ByValue, memberReferenceMode = ES3.ReferenceMode.ByValue,
			};
			var payloadBytes = ES3.Serialize(payload, settings);
			using var sha = System.Security.Cryptography.SHA256.Create();
			var envelope = new SaveDataEnvelope
			{
				domain = SaveDataDomainNames.ToPersistentString(domain), schemaVersion = schema, buildVariant = (int)BuildDefinition.CurrentBuild,
				revision = revision, writerAppVersion = "old", savedAtUtcTicks = DateTime.UtcNow.Ticks,
				payloadSha256 = Convert.ToHexString(sha.ComputeHash(payloadBytes)).ToLowerInvariant(), payload = payloadBytes,
			};
			// The folder under the storage root may not exist yet for a fresh OwnSavePath.
			Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			File.WriteAllBytes(fullPath, ES3.EncryptBytes(ES3.Serialize(envelope, settings), PlaceholderPassword));
		}

		[Fact]
		public void OlderSchemaFileIsMigratedOnLoadAndRewrittenAtTheCurrentSchema()
		{
			StorageRoot();
			var repository = DeviceRepository(OwnSavePath("Device.es3"));
			// The file is at schema 1 and revision 3, with two V1 fields set.
			WriteEnvelope(repository.MainFilePath, SaveDataDomain.DeviceSettings, 1, 3,
				new DeviceSettingsSaveDataV1 { famTimeScaleLimit = 2.5f, screenResolutionWidth = 1280 });

			var loaded = repository.Load();
			// RequiresSave is true because the payload was migrated past the schema stored in the
			// file.
			Assert.True(loaded.RequiresSave);
			// Migration keeps the file's revision of 3 and does not bump it.
			Assert.Equal(3, loaded.Revision);
			Assert.Equal(2.5f, loaded.Payload.famTimeScaleLimit);
			Assert.Equal(1280, loaded.Payload.screenResolutionWidth);
			// The written V1 payload set neither vSyncCount nor targetFrameRate, so these values
			// of 1 and 60 come through the migration to V2.
			Assert.Equal(1, loaded.Payload.vSyncCount);
			Assert.Equal(60, loaded.Payload.targetFrameRate);

			// Save takes the revision the data was loaded at and returns the next one: 3 becomes
			// 4.
			var saved = repository.Save(loaded.Payload, loaded.Revision);
			Assert.Equal(4, saved.Revision);
			// The old file is kept as the backup; the new main reads back at the current schema.
			Assert.True(File.Exists(repository.BackupFilePath));
			// A fresh repository sees a file already at the current schema, so nothing needs
			// saving.
			var reread = DeviceRepository(repository.MainFilePath).Load();
			Assert.False(reread.RequiresSave);
			Assert.Equal(4, reread.Revision);
		}

		[Fact]
		public void MigrationChainWithAGapFailsAndEachStepAdvancesOneVersion()
		{
			StorageRoot();
			// Progress from schema 4 with the 4-to-5 step missing is not loaded half-way.
			var registry = new SaveDataMigrationRegistry(new ProgressSaveDataV5ToV6Migration(), new ProgressSaveDataV6ToV7Migration());
			var repository = new VersionedSaveRepository<ProgressSaveDataV7>(SaveDataDomain.Progress, OwnSavePath("Progress.es3"),
				PlaceholderPassword, (int)BuildDefinition.CurrentBuild, () => new ProgressSaveDataV7(), null, registry, "test");
			// Schema 4 at revision 1, one step below the first registered migration.
			WriteEnvelope(repository.MainFilePath, SaveDataDomain.Progress, 4, 1, new ProgressSaveDataV4());
			// Load throws instead of returning data that is only partly migrated.
			Assert.Throws<InvalidOperationException>(() => repository.Load());
			// Save on the same repository is refused as well, so the schema 4 file is not
			// overwritten.
			Assert.Throws<InvalidOperationException>(() => repository.Save(new ProgressSaveDataV7(), 1));

			// Registering the same step twice is rejected when the registry is built.
			Assert.Throws<InvalidOperationException>(() => new SaveDataMigrationRegistry(
				new DeviceSettingsSaveDataV1ToV2Migration(), new DeviceSettingsSaveDataV1ToV2Migration()));
		}

		[Fact]
		public void CorruptMainIsArchivedAndTheBackupRestored()
		{
			StorageRoot();
			var repository = DeviceRepository(OwnSavePath("Device.es3"));
			// With no file yet, Load gives revision 0 and creates nothing.
			var first = repository.Load();
			Assert.Equal(0, first.Revision);
			Assert.False(File.Exists(repository.MainFilePath));
			// Two saves give revisions 1 and 2; the second leaves revision 1 as the backup.
			var one = repository.Save(new DeviceSettingsSaveDataV2 { famTimeScaleLimit = 1f }, first.Revision);
			repository.Save(new DeviceSettingsSaveDataV2 { famTimeScaleLimit = 2f }, one.Revision);
			// The main file is replaced with bytes that are no valid envelope.
			File.WriteAllBytes(repository.MainFilePath, new byte[] { 1, 2, 3, 4, 5 });

			// A fresh instance, so the restore comes from the files and not from the earlier
			// instance's state.
			var restored = DeviceRepository(repository.MainFilePath).Load();

			// Revision 1 with 1f is the backup's content, not the lost revision 2.
			Assert.Equal(1, restored.Revision);
			Assert.Equal(1f, restored.Payload.famTimeScaleLimit);
			// The unreadable main is kept as exactly one file whose name contains "corrupt", in
			// the save folder.
			Assert.Single(Directory.GetFiles(Path.GetDirectoryName(repository.MainFilePath), "*corrupt*"));
			// Loading once more still yields revision 1.
			Assert.Equal(1, DeviceRepository(repository.MainFilePath).Load().Revision);
		}

		[Fact]
		public void UnreadableFilesAreNeverReplacedByDefaults()
		{
			StorageRoot();
			var repository = DeviceRepository(OwnSavePath("Device.es3"));
			Directory.CreateDirectory(Path.GetDirectoryName(repository.MainFilePath));
			// Main and backup are both unreadable, so neither can be restored from the other.
			File.WriteAllBytes(repository.MainFilePath, new byte[] { 9, 9, 9 });
			File.WriteAllBytes(repository.BackupFilePath, new byte[] { 8, 8 });

			// Load throws SaveDataLoadException rather than falling back to defaults.
			Assert.Throws<SaveDataLoadException>(() => repository.Load());
			// After the failed load, Save is refused even from revision 0, and the main keeps its
			// bytes.
			Assert.Throws<InvalidOperationException>(() => repository.Save(new DeviceSettingsSaveDataV2(), 0));
			Assert.Equal(new byte[] { 9, 9, 9 }, File.ReadAllBytes(repository.MainFilePath));
		}

		[Fact]
		public void StaleWriterAndNewerSchemaFilesAreRefused()
		{
			StorageRoot();
			var path = OwnSavePath("Device.es3");
			var writer = DeviceRepository(path);
			// From revision 0 this save makes revision 1.
			var saved = writer.Save(new DeviceSettingsSaveDataV2(), writer.Load().Revision);
			var stale = DeviceRepository(path);
			// The second instance loads revision 1.
			var staleLoad = stale.Load();
			// The first writer saves from 1, and main becomes revision 2.
			writer.Save(new DeviceSettingsSaveDataV2 { famTimeScaleLimit = 3f }, saved.Revision);
			// The second holder loaded revision 1; main is now revision 2.
			Assert.Throws<InvalidOperationException>(() => stale.Save(new DeviceSettingsSaveDataV2(), staleLoad.Revision));

			var newer = DeviceRepository(OwnSavePath("Device.es3"));
			// Schema 99 is above what the repository knows, so Load reports a future schema
			// instead of migrating.
			WriteEnvelope(newer.MainFilePath, SaveDataDomain.DeviceSettings, 99, 1, new DeviceSettingsSaveDataV2());
			Assert.Throws<SaveDataFutureSchemaException>(() => newer.Load());
			// A file of another domain under this name is not taken either.
			var wrongDomain = DeviceRepository(OwnSavePath("Device.es3"));
			// The envelope names the user-settings domain, so the device repository refuses it
			// even though it decrypts.
			WriteEnvelope(wrongDomain.MainFilePath, SaveDataDomain.UserSettings, 2, 1, new DeviceSettingsSaveDataV2());
			Assert.Throws<SaveDataLoadException>(() => wrongDomain.Load());
		}

		/// <summary>
		/// Steps the engine until done returns true or maxFrames steps have run, then returns one
		/// last check of done. The default is 2000. Because done is checked before each step, no
		/// step runs if it is already true.
		/// </summary>
		private static bool RunFrames(Func<bool> done, int maxFrames = 2000)
		{
			for (var i = 0; i < maxFrames && !done(); i++) EngineLoop.Step();
			return done();
		}

		// ---- Launch (covered by StartTests): the owned launch's language and the quit-time shutdown ----

		[Fact]
		public void OwnedLaunchKeepsTheStoreLanguageAndQuitShutsSteamDownAfterNotifyingListeners()
		{
			// The launch guard keeps Steam's state across facts, so the engine is reset before
			// starting.
			EngineLoop.Reset();
			StorageRoot();
			// Makes the launch count as owned, so TryInitializeForLaunch can succeed.
			SteamStandIn.SetOwnedForTests(true);
			var seen = new System.Collections.Generic.List<bool>();
			// The failing listener is subscribed first. The recording one then shows whether the
			// shutdown event carries on past a listener that throws.
			Action failing = () => throw new InvalidOperationException("listener fault");
			// Records IsSteamInitialized at the moment the listener runs.
			Action recording = () => seen.Add(SteamLaunchGuard.IsSteamInitialized);
			try
			{
				// A launch left over from an earlier test in this process is ended first, so this one is fresh.
				if (SteamLaunchGuard.IsSteamInitialized)
				{
					Application.Quit();
					EngineLoop.Reset();
					// Ownership is set again after the reset, before this fact's own
					// initialization.
					SteamStandIn.SetOwnedForTests(true);
				}
				Assert.True(SteamLaunchGuard.TryInitializeForLaunch());
				Assert.True(SteamLaunchGuard.IsSteamInitialized);
				Assert.True(SteamLaunchGuard.TryGetCurrentGameLanguage(out var language));
				// The guard reports the language that SteamApps gives for the current game.
				Assert.Equal(SteamApps.GetCurrentGameLanguage(), language);
				SteamLaunchGuard.SteamApiShuttingDown += failing;
				SteamLaunchGuard.SteamApiShuttingDown += recording;

				// No frames are stepped after Quit, so the shutdown and its listeners have run by
				// the time Quit returns.
				Application.Quit();

				// Listeners ran while Steam was still up, past a failing one; then Steam is down.
				Assert.Equal(new[] { true }, seen);
				Assert.False(SteamLaunchGuard.IsSteamInitialized);
				Assert.False(SteamLaunchGuard.TryGetCurrentGameLanguage(out _));
			}
			finally
			{
				// The event is static, so both listeners are removed or they would run on later
				// shutdowns.
				SteamLaunchGuard.SteamApiShuttingDown -= failing;
				SteamLaunchGuard.SteamApiShuttingDown -= recording;
				EngineLoop.Reset();
			}
		}

		// ---- Boot loader, master-data load & failure screen ----

		[Fact]
		public void StartupMastersLoadFromContentThroughTheBootSession()
		{
			// Runs the whole boot initializer against the shipped content, then checks that the
			// loaded masters fit together well enough to build a run.
			EngineLoop.Reset();
			StorageRoot();
			ZalraliaSaveDataAccessor.Initialize();
			// The boot run and the masters load once a process: their flags are put back afterwards, so tests that
			// load their own tables (or expect none loaded) are not changed by this one.
			var flags = new[] { typeof(OnBootAssetInitializer), typeof(Pact.MasterData.PactMaster), typeof(Map.GridManagerHelpers.GridCreationMaster),
					typeof(GameRule.SpecialMission.SpecialMissionMaster), typeof(Map.MapObjects.PureClass.UniqueObjects.TradeObjectMaster),
					typeof(Map.MapObjects.PureClass.UniqueObjects.TelephoneMaster), typeof(Items.Craft.RecipeDatabase),
					typeof(UI.InGameDialogue.InGameDialogueMaster), typeof(Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnTableMaster),
					typeof(Map.MapObjects.PureClass.UniqueObjects.UniqueObjectRarityTableMaster),
					typeof(Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnTypeTableMaster) }
				.Select(t => t.GetField("_isInitialized", BindingFlags.Static | BindingFlags.NonPublic)).ToArray();
			// Flag values are saved so the finally block can restore each one exactly.
			var before = flags.Select(f => f.GetValue(null)).ToArray();
			// BuildRunBuffs replaces the static player inventory, so the old one is kept here.
			var inventory = Items.Inventory.InventoryManager.playerInventory;
			try
			{
				// Only the first entry, the boot initializer's own flag, is cleared so that
				// InitializeAsync runs again.
				flags[0].SetValue(null, false);
				// Loads an earlier test left unfinished at its engine reset are dropped.
				AddressableSystems.AddressablesLoader.ClearCache();
				// The session collects step results, and BuildReport gives the text used as a
				// failure message.
				var session = new BootLoadSession();

				var load = OnBootAssetInitializer.InitializeAsync(session, CancellationToken.None);
				// Passing the report as the message shows which step hung if the load stays
				// pending.
				Assert.True(RunFrames(() => load.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending), session.BuildReport());

				var report = session.BuildReport();
				Assert.False(session.IsStopped, report);
				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Succeeded, load.Status);
				// Every listed step must appear in the report as two spaces, its name and ":
				// loaded".
				foreach (var step in new[] { "Localization", "Tags", "Items", "Recipes", "Pacts", "Grid creation", "Special missions", "Telephone", "Encyclopedia reconciliation" })
					Assert.Contains($"  {step}: loaded", report);

				// Pacts and special missions: a property for each pact the registry builds, the pools the code asks for, a mission for each type.
				var pacts = Pact.MasterData.PactMaster.GetRepository();
				var registry = Pact.PactPoolHelpers.PactEffectFactoryRegistry.CreateDefault();
				// The default registry's private _factories keys are the pact ids it can build,
				// and each must have a property in the loaded repository.
				var registered = (System.Collections.IDictionary)typeof(Pact.PactPoolHelpers.PactEffectFactoryRegistry)
					.GetField("_factories", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(registry);
				Assert.All(registered.Keys.Cast<string>(), id => Assert.True(pacts.TryGetProperty(id, out _), id));
				var missions = GameRule.SpecialMission.SpecialMissionMaster.GetAll();
				// The Main and Tutorial pools and every mission's initial pool must hold at least
				// one pact.
				Assert.All(new[] { "Main", "Tutorial" }.Concat(missions.Select(m => m.InitPactPool)), pool => Assert.NotEmpty(pacts.GetPoolContents(pool)));
				// Each pact of the Main pool builds as its deck builds it (an add-recipe pact throws when its recipe is missing).
				var context = new Pact.PactPoolHelpers.PactEffectFactoryContext(null, null, Pact.MasterData.PactPoolConfigFactory.Create(pacts, "Main"), null, null, null, null, null, null, null, null, null, null, null, null, null, null);
				// Each pact in the Main pool must be buildable through the registry with a context
				// that holds only the Main pool config.
				Assert.All(pacts.GetPoolContents("Main"), c => Assert.True(registry.TryCreate(c.PactID, context, out _), c.PactID));
				// Sorting the mission types and comparing them with 0..Num-1 proves exactly one
				// mission per type.
				Assert.Equal(Enumerable.Range(0, (int)GameRule.SpecialMission.MissionType.Num), missions.Select(m => (int)m.MissionType).OrderBy(t => t));
				// Grid creation: all 7 biomes can be generated (each has spawn rows, as the loader's validation requires).
				Assert.Equal(Enumerable.Range(0, 7).Select(i => (Map.Biome.BiomeType)i),
					Map.GridManagerHelpers.GridCreationMaster.BiomeSelections.Select(b => b.Biome).OrderBy(b => b));
				// Tags, items, orders and demand counts ship with rows: a run's buffs build on the tags (every buff the
				// creator registers has its tag, the initial buffs record), and each contactable patron has an order at
				// each level the order roll reaches, and the tutorial's fixed rewards at its level.
				Assert.NotEmpty(Items.Tag.TagDB.GetAll());
				Assert.NotEmpty(Items.ItemDB.GetAll());
				// The DemandCounts table is loaded and parsed directly, and it must have rows.
				Assert.NotEmpty(Map.MapObjects.PureClass.UniqueObjects.TradeObjectMasterCsvTable.Parse(
					Loaded(AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>("DemandCounts")).text, "DemandCounts").Rows);
				// Builds the scene pieces the buffs need and then creates every buff instance.
				var (buffDict, buffs) = BuildRunBuffs();
				// _instanceCreatedIDs is the private list of ids the creator registered, and each
				// must be exchangeable on the tag recorder.
				var buffIDs = (System.Collections.Generic.List<string>)typeof(Buff.BuffManagerHelpers.BuffDict)
					.GetField("_instanceCreatedIDs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(buffDict);
				Assert.All(buffIDs, id => Assert.True(buffs.CanExchange(id), id));
				// The roller covers every implemented contact patron, with orders from the order
				// CSV and tags from the run buffs.
				var roller = new NewOrderRoller(Patrons.IMPLEMENTED_CONTACT_PATRONS.ToList(),
					new OrderDict(buffs, Loaded(AddressableSystems.OrderCsvLoader.Load())));
				// Checks every level from 0 up to CalculateMaxLevel(int.MaxValue), including that
				// level, the highest level the roll can reach.
				foreach (var patron in Patrons.IMPLEMENTED_CONTACT_PATRONS)
					for (var level = 0; level <= OrderLevelManager.CalculateMaxLevel(int.MaxValue); level++)
						Assert.NotNull(roller.CreateRandomOrderClone(new OrderRollConfig(patron, new OrderLevel(level))));
				var tutorial = new TutorialOrderRewardLayout();
				// Slots count up from 0 until TryGetRewardID fails. Each slot's reward must appear
				// on some Lucifer level-1 order.
				for (var slot = 0; tutorial.TryGetRewardID(slot, out var reward); slot++)
					Assert.NotNull(roller.CreateRandomOrderClone(new OrderRollConfig(Patron.Lucifer, new OrderLevel(1)), order => order.Reward.GetRewardID() == reward));
				// Recipes, trades, telephone, unique objects and patron remarks ship rows the run can use.
				var recipes = Items.Craft.RecipeDatabase.GetAll();
				// Each of the five crafter kinds needs an initial recipe with a real result and at
				// least one ingredient.
				foreach (Items.Craft.CrafterKind kind in new[] { Items.Craft.CrafterKind.Crafter, Items.Craft.CrafterKind.Summoner,
						Items.Craft.CrafterKind.Smelter, Items.Craft.CrafterKind.Caretaker, Items.Craft.CrafterKind.Farmer })
					Assert.Contains(recipes, r => r.Crafter == kind && r.IsInitial && r.Result.Key != "None" && r.Ingredients.Count > 0);
				var trades = Map.MapObjects.PureClass.UniqueObjects.TradeObjectMaster.GetRepository();
				// Exactly four distinct trade types are expected in the loaded trades.
				Assert.Equal(4, trades.Properties.Select(t => t.TradeType).Distinct().Count());
				// Every trade needs a reward and at least one demand.
				Assert.All(trades.Properties, t => Assert.True(trades.HasReward(t.TradeID) && trades.GetDemands(t.TradeID).Count > 0));
				// The recipe reward of TradeRecipe1 must name a recipe that exists.
				Assert.True(trades.TryGetRecipeReward("TradeRecipe1", out var recipeReward) && Items.Craft.RecipeDatabase.TryGetDefinition(recipeReward.RecipeID, out _));
				Assert.NotEmpty(Map.MapObjects.PureClass.UniqueObjects.TelephoneMaster.GetRepository().Properties);
				// Exactly seven spawn types must have a positive weight.
				Assert.Equal(7, Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnTypeTableMaster.GetRepository().Definitions.Count(d => d.Weight > 0f));
				Assert.True(Map.MapObjects.PureClass.UniqueObjects.UniqueObjectSpawnTableMaster.GetSpawnChancePercent(0) > 0f);
				Assert.True(Map.MapObjects.PureClass.UniqueObjects.UniqueObjectRarityTableMaster.GetRepository().GetDefinition(0).Weights.Sum() > 0f);
				// Each of the seven patrons needs both random-comment usages.
				foreach (var patron in new[] { Patron.Lucifer, Patron.Beelzebub, Patron.Mammon, Patron.Asmodeus, Patron.Leviathan, Patron.Belphegor, Patron.Satan })
					Assert.True(UI.InGameDialogue.InGameDialogueMaster.TryGetByUsage("LockRandomPatronComment", patron, out _)
						&& UI.InGameDialogue.InGameDialogueMaster.TryGetByUsage("NoTagRandomPatronComment", patron, out _));
			}
			finally
			{
				// Restores each flag by index, in the same order as before.
				for (var i = 0; i < flags.Length; i++) flags[i].SetValue(null, before[i]);
				// Clearing the cache again drops what this fact loaded, so no later fact reuses
				// it.
				AddressableSystems.AddressablesLoader.ClearCache();
				Items.Inventory.InventoryManager.playerInventory = inventory;
			}
		}

		/// <summary>
		/// Steps the engine until the task leaves Pending, then GetResult returns its value or
		/// rethrows its fault. The assert fails if 2000 frames pass first.
		/// </summary>
		private static T Loaded<T>(Cysharp.Threading.Tasks.UniTask<T> task)
		{
			Assert.True(RunFrames(() => task.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending));
			return task.GetAwaiter().GetResult();
		}

		// A run's buff creator and initial buffs, with what the InGame scene has built before them: the main delivery
		// box, the game state's repayment executor, the player inventory, the grid's map objects and land purchase,
		// the order manager's completion executor, the stats and harvest recorders and the buff counter.
		private static (Buff.BuffManagerHelpers.BuffDict, Buff.BuffManagerHelpers.BuffTagsRecorder) BuildRunBuffs()
		{
			// Reflection below writes the non-public fields and the static instances that the
			// scene would normally set.
			const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
			var run = new GameObject("Run");
			// The depositor gets its three executors and is then installed as the static main
			// depositor.
			var box = run.AddComponent<Items.Delivery.DeliveryDepositor>();
			box.Initialize(new Map.MapObjects.PureClass.UniqueObjects.DeliveryDepositorExecutors(run.AddComponent<Items.Delivery.OnDepositConvertTagExecutor>(),
				run.AddComponent<Items.Delivery.OnDepositRecordExecutor>(), run.AddComponent<Items.Delivery.OnDepositLotteryExecutor>()), true);
			Items.Delivery.DeliveryDepositor.SetMainDepositor(box);
			var state = run.AddComponent<GameState.GameStateManager>();
			// The static Instance is set so that code reaching GameStateManager.Instance finds
			// this component.
			typeof(GameState.GameStateManager).GetProperty(nameof(GameState.GameStateManager.Instance)).SetValue(null, state);
			typeof(GameState.GameStateManager).GetField("_onRepaymentExecutor", instance).SetValue(state, new GameState.OnRepaymentExecutor());
			Items.Inventory.InventoryManager.playerInventory = new Items.Inventory.InventoryManager("Player", 11, 99, false);
			var grid = run.AddComponent<Map.GridManager>();
			// The grid gets its map object dictionary and land purchase manager the same way.
			typeof(Map.GridManager).GetField("_mapObjectDictionary", instance)
				.SetValue(grid, new Map.GridManagerHelpers.MapObjectDictionary(grid.GetComponent<Map.Tilemaps.TilemapManager>()));
			typeof(Map.GridManager).GetProperty(nameof(Map.GridManager.LandPurchaseManager)).SetValue(grid, new Map.Ownership.LandPurchaseManager(grid));
			var orders = run.AddComponent<Items.Orders.OrderManager>();
			typeof(Items.Orders.OrderManager).GetProperty(nameof(Items.Orders.OrderManager.OnOrderCompleteExecutor))
				.SetValue(orders, new Items.Orders.OnOrderCompleteExecutor());
			// CreateInstance installs the static stats collector before its craft executor is
			// created.
			run.AddComponent<Stats.StatsCollector>().CreateInstance();
			Stats.StatsCollector.Instance.CreateOnCompleteCraftExecutor();
			run.AddComponent<Stats.GlobalHarvestRecorder>().Initialize(grid.GetMapObjectDictionary());
			run.AddComponent<Buff.BuffManagerHelpers.UpdateBuffCounter>().CreateInstance();
			// The BuffDict receives the created instances, and the recorder reads from it, with
			// its second argument null.
			var dict = new Buff.BuffManagerHelpers.BuffDict();
			var buffs = new Buff.BuffManagerHelpers.BuffTagsRecorder(dict, null);
			run.AddComponent<Buff.BuffInstanceCreator>().CreateAllBuffInstance(dict, CancellationToken.None, buffs, grid, orders,
				run.AddComponent<Buff.OnIntervalExecutor>());
			// Initial buffs are added only after every instance exists in the dict.
			buffs.AddInitialBuffs();
			return (dict, buffs);
		}

		[Fact]
		public void FailedStartupKeepsTheLoaderForItsFailureScreenAndFaultsTheBootGate()
		{
			EngineLoop.Reset();
			// The static _tcs is cleared before and after, so this fact's gate is not one left by
			// another fact.
			var tcs = typeof(OnBootLoader).GetField("_tcs", BindingFlags.Static | BindingFlags.NonPublic);
			tcs.SetValue(null, null);
			try
			{
				var go = new GameObject("StartupInitializer");
				// The object is inactive, and the fact starts the run itself through
				// RunInitializationAsync.
				go.SetActive(false);
				var loader = go.AddComponent<OnBootLoader>();
				// The gate is read before the run starts, and the same task must end faulted.
				var gate = OnBootLoader.InitializationTask;
				var session = new BootLoadSession();
				var inputEnabled = false;

				// The third delegate throws FileNotFoundException. The fourth delegate, which sets
				// inputEnabled, must never run.
				var run = loader.RunInitializationAsync(session, CancellationToken.None, () => { },
					() => Cysharp.Threading.Tasks.UniTask.CompletedTask,
					() => throw new FileNotFoundException("ItemDB bundle missing"),
					() => inputEnabled = true);
				Assert.True(RunFrames(() => run.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 100));
				// One more step after the run leaves Pending, before the gate's status is checked.
				EngineLoop.Step();

				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Faulted, gate.Status);
				// The gate does not surface FileNotFoundException directly; it faults with
				// BootInitializationException.
				Assert.Throws<BootInitializationException>(() => gate.GetAwaiter().GetResult());
				Assert.False(inputEnabled);
				// Unity's overloaded comparison treats a destroyed object as null, so this checks
				// the loader was not destroyed.
				Assert.True(loader != null);
				Assert.True(session.IsStopped);
				// The failed step is named in the report, and the session has stopped.
				Assert.Contains("  Startup assets: failed", session.BuildReport());
			}
			finally
			{
				tcs.SetValue(null, null);
				EngineLoop.Reset();
			}
		}

		[Fact]
		public void AddressLoadsAreSharedAndAnUnknownAddressStopsTheBootSession()
		{
			EngineLoop.Reset();
			var content = TempDir("platform-content");
			Directory.CreateDirectory(Path.Combine(content, "Boot"));
			// The table is written as Boot/Table.csv and loaded by the address Boot/Table, without
			// the extension.
			File.WriteAllText(Path.Combine(content, "Boot", "Table.csv"), "id\n1\n");
			var previous = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			// GAME_CONTENT_PATH sends content loads to this folder, and the previous value is put
			// back in finally.
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
			var session = new BootLoadSession();
			// Activate makes the session observe loads; Detach in finally stops that.
			BootLoadSession.Activate(session);
			try
			{
				var first = AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>("Boot/Table");
				// Both loads start before any frame runs, so the second must join the first.
				var second = AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>("Boot/Table");
				Assert.True(RunFrames(() => first.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending && second.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 100));
				var table = first.GetAwaiter().GetResult();
				// Both tasks return the very same asset instance.
				Assert.Same(table, second.GetAwaiter().GetResult());
				Assert.Equal("id\n1\n", table.text);
				Assert.False(session.IsStopped);

				var missing = AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>("Boot/NoSuchTable");
				Assert.True(RunFrames(() => missing.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 100));
				var failure = Assert.Throws<InvalidOperationException>(() => missing.GetAwaiter().GetResult());
				Assert.Contains("Boot/NoSuchTable", failure.Message);
				// A single unknown address stops the whole session.
				Assert.True(session.IsStopped);
				// The shared address is one successful request in the report.
				Assert.Contains("Successful asset/table requests observed: 1", session.BuildReport());
				Assert.Contains("  Boot/NoSuchTable", session.BuildReport());
				// A stopped boot starts no further loads.
				Assert.Throws<BootLoadAbortedException>(() => AddressableSystems.AddressablesLoader.LoadAssetAsync<TextAsset>("Boot/Table").GetAwaiter().GetResult());
			}
			finally
			{
				// Detached before the cache is cleared, so clearing is not observed by this
				// session.
				BootLoadSession.Detach(session);
				AddressableSystems.AddressablesLoader.ClearCache();
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previous);
				EngineLoop.Reset();
			}
		}

		[Fact]
		public void ReleaseFromAnOwnerOfAClearedLoadKeepsTheNewLoadOfTheAddress()
		{
			EngineLoop.Reset();
			var released = 0;
			// The callback counts each handle released by the cache.
			var cache = new AddressableSystems.AssetLoadCache(handle => released++);
			Func<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle> start =
				() => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<TextAsset>("DemandCounts");
			Loaded(cache.LoadAsync<TextAsset>("DemandCounts", start, null));
			// Clear releases the first load's handle, so the count becomes 1.
			cache.Clear();
			Assert.Equal(1, released);
			// A second load of the same address now makes a new cached entry.
			Loaded(cache.LoadAsync<TextAsset>("DemandCounts", start, null));

			// The owner of the cleared load releases; the new load keeps its handle.
			cache.Release("DemandCounts");
			// The first Release belongs to the cleared load's owner, so the new entry stays and no
			// handle is released.
			Assert.True(cache.Contains("DemandCounts"));
			Assert.Equal(1, released);
			// The second Release belongs to the new load and drops it, so the count becomes 2.
			cache.Release("DemandCounts");
			Assert.False(cache.Contains("DemandCounts"));
			Assert.Equal(2, released);
			EngineLoop.Reset();
		}

		[Fact]
		public void FailureScreenReadsQuitCopyAndPageKeysFromDevices()
		{
			EngineLoop.Reset();
			// The layout is built for a 1920 by 1080 screen.
			var layout = new BootFailureControls.Layout(new Vector2(1920f, 1080f));
			var keyboard = UnityEngine.InputSystem.Keyboard.current;
			var gamepad = UnityEngine.InputSystem.Gamepad.current;
			// PageDown and the gamepad's south button are pressed, and one step makes them presses
			// in this frame.
			keyboard.pageDownKey.SetPressed(true);
			gamepad.buttonSouth.SetPressed(true);
			EngineLoop.Step();

			// The arguments are the layout, a screen height of 1080 and no mouse; keyboard and
			// gamepad are read.
			var read = BootFailureControls.Read(layout, 1080f, null, keyboard, gamepad);
			// Copy comes from the south button, and PageDown gives a wheel delta of one page.
			Assert.True(read.CopyRequested);
			Assert.False(read.QuitRequested);
			// One page is the visible report height.
			Assert.Equal(layout.report.height, read.WheelDelta);
			// In layout coordinates y grows downward, with the report between the title and the
			// copy button.
			Assert.True(layout.report.yMin > layout.title.yMax && layout.report.yMax < layout.copy.yMin);

			// Held keys are not presses again; Esc is.
			keyboard.escapeKey.SetPressed(true);
			EngineLoop.Step();
			// PageDown and south are still held, so they give no copy and no wheel.
			read = BootFailureControls.Read(layout, 1080f, null, keyboard, gamepad);
			Assert.True(read.QuitRequested);
			Assert.False(read.CopyRequested);
			Assert.Equal(0f, read.WheelDelta);

			// Mouse positions count from the bottom: a click on the copy button drawn near the bottom, a wheel up over the report.
			var mouse = UnityEngine.InputSystem.Mouse.current;
			// The mouse y is 1080 minus the layout y, since the layout measures from the top.
			mouse.position.SetValue(new Vector2(layout.copy.center.x, 1080f - layout.copy.center.y));
			mouse.leftButton.SetPressed(true);
			EngineLoop.Step();
			// Keyboard and gamepad are null, so only the mouse is read.
			read = BootFailureControls.Read(layout, 1080f, mouse, null, null);
			Assert.True(read.CopyRequested);
			Assert.False(read.QuitRequested);
			mouse.position.SetValue(new Vector2(layout.report.center.x, 1080f - layout.report.center.y));
			// A scroll of +120 upward, over the report.
			mouse.scroll.SetValue(new Vector2(0f, 120f));
			EngineLoop.Step();
			read = BootFailureControls.Read(layout, 1080f, mouse, null, null);
			// The wheel delta is the scroll negated: +120 becomes -120.
			Assert.Equal(-120f, read.WheelDelta);
			EngineLoop.Reset();
		}

		// ---- Scene transitions, wipes, audio hand-off ----

		private static ZalraliaSceneManager CreateSceneManager(out GameObject wipe)
		{
			// Creates a manager with the private fields it needs set through reflection. Its one
			// wipe starts inactive.
			var go = new GameObject("SceneManager");
			go.AddComponent<AudioSource>();
			var manager = go.AddComponent<ZalraliaSceneManager>();
			wipe = new GameObject("Wipe0");
			// The wipe is inactive at first, and the facts read activeSelf to see whether it
			// covers the screen.
			wipe.SetActive(false);
			void Set(string field, object value) =>
				typeof(ZalraliaSceneManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, value);
			Set("_audioMixer", new UnityEngine.Audio.AudioMixer());
			// The single loading UI entry makes this wipe number 0.
			Set("_loadingUI", new[] { wipe });
			Set("_voicePlayer", go.AddComponent<Sounds.VoicePlayer>());
			Set("_uiSoundPlayer", go.AddComponent<Sounds.UISoundPlayer>());
			return manager;
		}

		[Fact]
		public void OfficeLoadCoversTheOldScreenSwapsScenesAndWaitsForTheNewSceneToOpenTheWipe()
		{
			EngineLoop.Reset();
			StorageRoot();
			var manager = CreateSceneManager(out var wipe);
			// Title is loaded additively first, so there is an old scene to cover and unload.
			UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("Title", UnityEngine.SceneManagement.LoadSceneMode.Additive);
			Assert.True(RunFrames(() => UnityEngine.SceneManagement.SceneManager.GetSceneByName("Title").isLoaded, 10));
			Assert.True(ZalraliaSceneManager.IsReady());

			// Office is loaded with an entry reason that the office reads later.
			ZalraliaSceneManager.LoadOffice(0, OfficeEntryReason.InGameCleared);
			EngineLoop.Step();
			// After one step the wipe is on while Title is still loaded, so the screen is covered
			// before the swap.
			Assert.True(wipe.activeSelf);
			Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Title").isLoaded);
			// If the swap hangs, the message dumps the manager's private static state and the
			// active scene.
			Assert.True(RunFrames(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Office", 200),
				string.Join(",", new[] { "_wipeState", "_loadSceneState", "_loadSceneName", "_usingWipeNo" }.Select(f =>
					typeof(ZalraliaSceneManager).GetField(f, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)?.ToString()))
				+ " active=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
			// Title has been unloaded entirely, not just deactivated.
			Assert.False(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Title").IsValid());

			// The wipe stays over the new scene until its initializer asks for it to open.
			for (var i = 0; i < 60; i++) EngineLoop.Step();
			// After 60 more frames the wipe still covers the screen and the load is not done.
			Assert.True(wipe.activeSelf);
			Assert.False(manager.IsLoadSceneDone);
			// The request to open the wipe is what lets it close within 60 frames.
			ZalraliaSceneManager.ZalraliaRequestWipeOut();
			Assert.True(RunFrames(() => !wipe.activeSelf, 60));

			// The reason is read once by the office.
			Assert.Equal(OfficeEntryReason.InGameCleared, ZalraliaSceneManager.ConsumeOfficeEntryReason());
			// The second read returns Default, because the first read cleared the reason.
			Assert.Equal(OfficeEntryReason.Default, ZalraliaSceneManager.ConsumeOfficeEntryReason());
			EngineLoop.Reset();
		}

		[Fact]
		public void TransitionListenerKeepsOneListenerUntilTheNewSceneHasItsOwn()
		{
			EngineLoop.Reset();
			StorageRoot();
			var manager = CreateSceneManager(out _);
			// A listener that belongs to the old scene.
			var titleListener = new GameObject("TitleCamera").AddComponent<AudioListener>();
			EngineLoop.Step();
			// The manager has a child named TransitionAudioListener, which is disabled while
			// another listener exists.
			var transition = manager.transform.Find("TransitionAudioListener").GetComponent<AudioListener>();
			Assert.False(transition.enabled);

			ZalraliaSceneManager.LoadTitle();
			// During the transition the manager enables its own listener and disables the title
			// listener.
			Assert.True(RunFrames(() => transition.enabled, 100));
			Assert.False(titleListener.enabled);
			Assert.True(RunFrames(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Title", 100));
			// With the new scene active and no listener of its own, the transition listener stays
			// on.
			for (var i = 0; i < 5; i++) EngineLoop.Step();
			Assert.True(transition.enabled);

			// The new scene's own listener takes over and the transition listener goes quiet.
			var sceneListener = new GameObject("NewCamera").AddComponent<AudioListener>();
			// The fact disables the new listener itself; after one step the manager has turned it
			// on and the transition listener off.
			sceneListener.enabled = false;
			EngineLoop.Step();
			Assert.True(sceneListener.enabled);
			Assert.False(transition.enabled);
			// The wipe is opened before the reset so the manager is not left mid-transition.
			ZalraliaSceneManager.ZalraliaRequestWipeOut();
			EngineLoop.Reset();
		}

		[Fact]
		public void ResultReasonIsTutorialCompletedWinOrLoseOtherwiseClearedOnlyOnVictory()
		{
			// Tutorial mode with a false flag gives TutorialCompleted, normal mode with false
			// gives Completed, and only normal mode with true gives Cleared.
			Assert.Equal(OfficeEntryReason.InGameTutorialCompleted, ZalraliaSceneManager.GetResultOfficeEntryReason(GameState.GameMode.TutorialGame, false));
			Assert.Equal(OfficeEntryReason.InGameCompleted, ZalraliaSceneManager.GetResultOfficeEntryReason(GameState.GameMode.NormalGame, false));
			Assert.Equal(OfficeEntryReason.InGameCleared, ZalraliaSceneManager.GetResultOfficeEntryReason(GameState.GameMode.NormalGame, true));
		}

		// ---- Localization & locale choice ----

		[Fact]
		public void StringTablesLoadIntoTheTextGetterAndNameTheLands()
		{
			EngineLoop.Reset();
			StorageRoot();
			var content = TempDir("platform-content");
			var localization = Path.Combine(content, "Localization");
			Directory.CreateDirectory(localization);
			// locales.txt lists one locale per line, here only "en".
			File.WriteAllText(Path.Combine(localization, "locales.txt"), "en\n");
			// All twelve tables get an en.json; the next fact shows that one missing table makes
			// the whole load fail.
			foreach (var table in new[] { "MessageTable", "ItemTable", "PactTable", "CharacterTable", "TutorialTable", "TagTable", "TagDescTable",
				"MapObjectTable", "PerkTable", "AdvTitle", "SpecialMissionTable", "TaxTable" })
			{
				Directory.CreateDirectory(Path.Combine(localization, table));
				// Only MessageTable and CharacterTable have entries; every other table is an empty
				// object.
				File.WriteAllText(Path.Combine(localization, table, "en.json"), table switch
				{
					"MessageTable" => "{\"Forest\":\"Whispering Forest\",\"Hello\":\"Hello\"}",
					"CharacterTable" => "{\"P1Corp\":\"Gehenna Ltd\",\"P2Corp\":\"Lucifer Inc\",\"P202Corp\":\"Pine Works\"}",
					_ => "{}",
				});
			}
			var previous = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
			try
			{
				// After the reset the text getter reports "Not initialized" instead of a table
				// value.
				LocalizationInitializer.ResetInitialization();
				Assert.Equal("Not initialized", LocalizedTextGetter.GetMessageData("Hello"));

				var load = LocalizationInitializer.InitializeAsync(CancellationToken.None);
				Assert.True(RunFrames(() => load.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 200));
				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Succeeded, load.Status);

				Assert.Equal("Hello", LocalizedTextGetter.GetMessageData("Hello"));
				// A key missing from the loaded table returns "GetTableFailed".
				Assert.Equal("GetTableFailed", LocalizedTextGetter.GetMessageData("Missing"));
				// Patron.Gehenna's corp reads the "Gehenna Ltd" entry of CharacterTable.
				Assert.Equal("Gehenna Ltd", LocalizedTextGetter.GetPatronCorp(Patron.Gehenna));
				// Biome names come from MessageTable, keyed by the biome name.
				Assert.Equal("Whispering Forest", Map.Biome.LandNames.GetBiomeName(Map.Biome.BiomeType.Forest));
				// A random owner is drawn from the three corp entries in CharacterTable.
				Assert.Contains(Map.Biome.LandNames.GetRandomOwnerName(Map.Biome.BiomeType.Forest), new[] { "Gehenna Ltd", "Lucifer Inc", "Pine Works" });
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previous);
				LocalizationInitializer.ResetInitialization();
				EngineLoop.Reset();
			}
		}

		[Fact]
		public void MissingStringTableFailsLocalizationAndALaterCallLoadsAgain()
		{
			EngineLoop.Reset();
			StorageRoot();
			var content = TempDir("platform-content");
			var localization = Path.Combine(content, "Localization");
			// Only MessageTable exists, and all the other tables are missing.
			Directory.CreateDirectory(Path.Combine(localization, "MessageTable"));
			File.WriteAllText(Path.Combine(localization, "locales.txt"), "en\n");
			File.WriteAllText(Path.Combine(localization, "MessageTable", "en.json"), "{\"Hello\":\"Hello\"}");
			var previous = Environment.GetEnvironmentVariable("GAME_CONTENT_PATH");
			Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", content);
			try
			{
				LocalizationInitializer.ResetInitialization();
				var load = LocalizationInitializer.InitializeAsync(CancellationToken.None);
				Assert.True(RunFrames(() => load.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 200));
				// The load faults, and the getter still reports "Not initialized", so no table was
				// partly applied.
				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Faulted, load.Status);
				Assert.Equal("Not initialized", LocalizedTextGetter.GetMessageData("Hello"));

				// With the tables in place the next call loads them.
				foreach (var table in new[] { "ItemTable", "PactTable", "CharacterTable", "TutorialTable", "TagTable", "TagDescTable",
					"MapObjectTable", "PerkTable", "AdvTitle", "SpecialMissionTable", "TaxTable" })
				{
					Directory.CreateDirectory(Path.Combine(localization, table));
					// The AdvTitle table is keyed "*Ep1", while the lookup below passes "Ep1".
					File.WriteAllText(Path.Combine(localization, table, "en.json"), table == "AdvTitle" ? "{\"*Ep1\":\"First Meeting\"}" : "{}");
				}
				// This second call, after the failure and with no reset, loads the tables.
				load = LocalizationInitializer.InitializeAsync(CancellationToken.None);
				Assert.True(RunFrames(() => load.Status != Cysharp.Threading.Tasks.UniTaskStatus.Pending, 200));
				Assert.Equal(Cysharp.Threading.Tasks.UniTaskStatus.Succeeded, load.Status);
				Assert.Equal("Hello", LocalizedTextGetter.GetMessageData("Hello"));
				// Adventure titles are keyed with a leading '*' and fall back to the key.
				Assert.Equal("First Meeting", LocalizedTextGetter.GetAdvTitleData("Ep1"));
				Assert.Equal("*Ep2", LocalizedTextGetter.GetAdvTitleData("Ep2"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("GAME_CONTENT_PATH", previous);
				LocalizationInitializer.ResetInitialization();
				EngineLoop.Reset();
			}
		}

		[Fact]
		public void StartupLocaleTakesCommandLineThenStoreLanguageThenSystemThenEnglish()
		{
			// "tag" is available as a locale but may never be chosen at startup.
			var available = new[] { "en", "ja", "ko", "tag" };
			// The command line wins once trimmed and matched ignoring case; " JA " gives "ja".
			Assert.Equal("ja", StartupLocaleResolver.ResolveLocaleCode(" JA ", true, "koreana", "ko", available));
			// The store language "Koreana" maps to "ko", ignoring case, ahead of the system's
			// "ja".
			Assert.Equal("ko", StartupLocaleResolver.ResolveLocaleCode(null, true, "Koreana", "ja", available));
			// A store language present but unmapped skips the system locale.
			Assert.Equal("en", StartupLocaleResolver.ResolveLocaleCode(null, true, "french", "ja", available));
			// "fr" is unavailable, the store language is absent, so the system locale "ja" is
			// used.
			Assert.Equal("ja", StartupLocaleResolver.ResolveLocaleCode("fr", false, null, "ja", available));
			// The text-tag locale is never a startup locale.
			Assert.Equal("en", StartupLocaleResolver.ResolveLocaleCode("tag", false, null, "tag", available));
			// With "en" unavailable and nothing else matching, no locale can be chosen and
			// resolution throws.
			Assert.Throws<InvalidOperationException>(() => StartupLocaleResolver.ResolveLocaleCode(null, false, null, "fr", new[] { "ja" }));
		}
	}
}
