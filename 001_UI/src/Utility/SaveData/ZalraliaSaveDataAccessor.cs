/*
 * Keeps one in-memory GameData and persists it to three versioned save repositories (progress,
 * user settings and device settings). Each repository has its own lock, revision, last-persisted
 * snapshot and dirty flag. Setters wrap a GameData change in InvokeSave, InvokeUserSettingsSave or
 * InvokeDeviceSettingsSave, which serialize the current export and the persisted snapshot, compare
 * the bytes, and write only when they differ. Recoverable storage failures are reported, logged
 * once per streak and handed to SaveDataRetryRuntime. Encyclopedia discoveries live in a separate
 * index with a version counter, so batches and the background writer can defer and coalesce
 * progress saves. Initialize must succeed before any save path runs, because
 * EnsureInitializedForSave throws until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UI;
using BaseSystem;
using GameState;
using Map.Biome;
using GameRule.SpecialMission;
using Unlocks;
using Input;
using Telemetry;
using Utility.Localization;
using Utility.StringFormatter;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using R3;

namespace Utility.SaveData
{
    /// <summary>
    /// セーブデータへアクセスする手法を提供する
    /// </summary>
    public static class ZalraliaSaveDataAccessor
    {
        /// <summary>
        /// Outer lock for whole progress write operations, including the background writer's
        /// serialization and repository write, which run outside ProgressWriteLock. Every path that
        /// takes both progress locks takes this one first and ProgressWriteLock second. Keeping
        /// that order is what prevents two threads from deadlocking on the pair.
        /// </summary>
        private static readonly object PROGRESS_PERSISTENCE_LOCK = new();
        /// <summary>
        /// Wraps each TryDiscover call, so discovery cost shows up under its own profiler sample.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker DISCOVERY_MARKER =
            new("Encyclopedia.Discover");
        /// <summary>
        /// Wraps only the comparison and repository write done by PersistProgressInBackground, not
        /// the snapshot capture under the short lock.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker PROGRESS_WRITE_MARKER =
            new("SaveData.Progress.BackgroundWrite");
        /// <summary>
        /// Emits the KeyConfigMode after SetKeyConfig or ResetKeyConfig has saved and rebuilt the
        /// action tag mappings. It is published to callers through OnKeyConfigChanged.
        /// </summary>
        private static readonly R3.Subject<UI.KeyConfigMode> KEY_CONFIG_CHANGED = new();
        /// <summary>
        /// Guards the progress side of _gameData and everything derived from it: discovery index
        /// and version, both batch depths, revision, persisted snapshot and dirty flag. The
        /// background writer holds it only briefly, so discoveries are not blocked by file I/O.
        /// </summary>
        private static readonly object ProgressWriteLock = new();
        /// <summary>
        /// Guards the user settings revision, snapshot and dirty flag. It is separate from the
        /// progress locks, so a settings save never waits on a progress write.
        /// </summary>
        private static readonly object UserSettingsWriteLock = new();
        /// <summary>
        /// Device settings counterpart of UserSettingsWriteLock, with the same scope and the same
        /// independence from the progress locks.
        /// </summary>
        private static readonly object DeviceSettingsWriteLock = new();
        /// <summary>
        /// Serializes the ES3.Serialize calls in ArePayloadsEquivalent. The progress, user settings
        /// and device settings paths hold different locks and can otherwise compare payloads on
        /// different threads at the same time.
        /// </summary>
        private static readonly object PayloadComparisonLock = new();
        /// <summary>
        /// Settings used only for equality checks: no encryption or compression, compact JSON, and
        /// by-value references. The bytes compared in ArePayloadsEquivalent therefore reflect
        /// member values rather than object references.
        /// </summary>
        private static readonly ES3Settings PayloadComparisonSettings = new(false)
        {
            encryptionType = ES3.EncryptionType.None,
            compressionType = ES3.CompressionType.None,
            format = ES3.Format.JSON,
            prettyPrint = false,
            referenceMode = ES3.ReferenceMode.ByValue,
            memberReferenceMode = ES3.ReferenceMode.ByValue,
        };
        /// <summary>
        /// Clone of the catalog last passed to ReconcileEncyclopediaData. While it is null,
        /// ResetDiscoveryIndex keeps the current index instead of rebuilding it. The catalog can't
        /// be set before initialization, so the index stays null until the first reconcile.
        /// </summary>
        private static EncyclopediaSaveDataV1 _discoveryCatalog;
        /// <summary>
        /// Live set of discoveries. ExportCurrentProgress overlays its snapshot on the exported
        /// progress, so discoveries reach disk through each progress save without first being
        /// copied into GameData.
        /// </summary>
        private static EncyclopediaDiscoveryIndex _discoveryIndex;
        /// <summary>
        /// Bumped on every discovery change and every index rebuild. DiscoveryBatch and
        /// PersistProgressInBackground capture it and compare it later, to learn whether
        /// discoveries arrived in the meantime.
        /// </summary>
        private static long _discoveryVersion;
        /// <summary>
        /// Nesting depth of open DiscoveryBatch scopes. While it is above zero, DiscoveryChanged
        /// only marks progress dirty and the outermost Dispose requests the save.
        /// </summary>
        private static int _discoveryBatchDepth;
        /// <summary>
        /// The sole in-memory model read by every getter. Initialize and both reset methods replace
        /// it with a whole new instance rather than mutating it.
        /// </summary>
        private static GameData _gameData;
        /// <summary>
        /// Its Identifier.Code is what every user settings export writes as the locale. It is
        /// resolved at Initialize, filled lazily by GetLocale and the settings save paths when
        /// null, and replaced by SetLocale.
        /// </summary>
        private static Locale _locale;
        /// <summary>
        /// Set only at the very end of Initialize, after loading, runtime apply and any write-back
        /// have all succeeded. EnsureInitializedForSave and the flush methods key off it.
        /// </summary>
        private static bool _isInitialized;
        /// <summary>
        /// Built in CreateRepositories; the three repositories share one migration registry.
        /// </summary>
        private static VersionedSaveRepository<ProgressSaveDataV7> _progressRepository;
        private static VersionedSaveRepository<UserSettingsSaveDataV3> _userSettingsRepository;
        private static VersionedSaveRepository<DeviceSettingsSaveDataV2> _deviceSettingsRepository;
        /// <summary>
        /// Revision from the last successful load or save of progress. It is passed into each Save
        /// call and replaced by the revision that call returns.
        /// </summary>
        private static long _progressRevision;
        private static long _userSettingsRevision;
        private static long _deviceSettingsRevision;
        /// <summary>
        /// Payload the repository returned from the last successful progress load or save. When
        /// null, ArePayloadsEquivalent reports a difference against any non-null export, so the
        /// next save path writes.
        /// </summary>
        private static ProgressSaveDataV7 _persistedProgressSnapshot;
        private static UserSettingsSaveDataV3 _persistedUserSettingsSnapshot;
        private static DeviceSettingsSaveDataV2 _persistedDeviceSettingsSnapshot;
        /// <summary>
        /// Set by RefreshProgressDirtyState and DiscoveryChanged and cleared by a successful write.
        /// TryPersistProgressData returns at once while it is false.
        /// </summary>
        private static bool _isProgressDirty;
        private static bool _isUserSettingsDirty;
        private static bool _isDeviceSettingsDirty;
        /// <summary>
        /// Set on the first recoverable failure of a domain and cleared on its next success, so the
        /// warning is logged once per run of failures instead of on every retry.
        /// </summary>
        private static bool _hasLoggedProgressPersistenceFailure;
        private static bool _hasLoggedUserSettingsPersistenceFailure;
        private static bool _hasLoggedDeviceSettingsPersistenceFailure;
        /// <summary>
        /// Depth of nested BatchProgressChanges scopes. While it is above zero, InvokeSave and
        /// DiscoveryChanged skip persistence and leave it to the outermost scope's finally block.
        /// </summary>
        private static int _progressSaveBatchDepth;
        /// <summary>
        /// True once the mod-applied flag has been saved and sealed to backup in this session.
        /// Initialize and both reset methods clear it, so TryMarkModApplied seals again after
        /// progress is replaced.
        /// </summary>
        private static bool _isModAppliedRecoverySealed;
        /// <summary>
        /// Passed to each of the three repositories in CreateRepositories.
        /// </summary>
        private const string EncryptionPassword = "<ENCRYPTION_PASSWORD>";
        /// <summary>
        /// True only while ApplyScreenSettings is inside its try block issuing window and
        /// resolution calls.
        /// </summary>
        private static bool _isApplyingScreenSettings;
        /// <summary>
        /// Realtime stamp one second after the latest screen apply request.
        /// IsApplyingScreenSettings stays true until it passes, even though
        /// _isApplyingScreenSettings has already been cleared.
        /// </summary>
        private static float _suppressScreenRefreshUntilRealtime;
        /// <summary>
        /// Needs both initialization and a built index. Because the index is only built once a
        /// catalog exists, this stays false until ReconcileEncyclopediaData has run.
        /// </summary>
        internal static bool IsEncyclopediaReady
            => _isInitialized && _discoveryIndex != null;

        /// <summary>
        /// Stamped onto GameData by Initialize, ResetAllSaveData and
        /// CreateTemporaryPlayerResetGameData before ValidateAndRepair runs.
        /// </summary>
        internal const string LegacyGameDataVersion = "1.0.3";

        /// <summary>
        /// Returns false when save data isn't initialized, no index exists, or TryAdd rejects the
        /// entry. Otherwise it bumps the discovery version and may request a save. It never writes
        /// to disk itself.
        /// </summary>
        internal static bool TryDiscover(EncyclopediaCategory category, string id)
        {
            using var marker = DISCOVERY_MARKER.Auto();
            // Takes only ProgressWriteLock, not the persistence lock, so a discovery during
            // gameplay doesn't wait for a background write's serialization and file I/O.
            lock (ProgressWriteLock)
            {
                if (!_isInitialized
                    || _discoveryIndex == null
                    || !_discoveryIndex.TryAdd(category, id))
                {
                    return false;
                }
                DiscoveryChanged();
                return true;
            }
        }

        /// <summary>
        /// Callers must hold ProgressWriteLock. The save request is deferred while either a
        /// discovery batch or a progress batch is open. The progress batch persists at its end, and
        /// the discovery batch requests on its outermost Dispose.
        /// </summary>
        private static void DiscoveryChanged()
        {
            _discoveryVersion++;
            _isProgressDirty = true;
            if (_discoveryBatchDepth == 0 && _progressSaveBatchDepth == 0)
            {
                SaveDataRetryRuntime.RequestProgressSave();
            }
        }

        /// <summary>
        /// Use the returned value in a using statement. For example, the version is 10 at begin,
        /// three TryDiscover calls raise it to 13, and Dispose sees 13 != 10 and requests one save
        /// instead of three.
        /// </summary>
        internal static DiscoveryBatch BeginDiscoveryBatch()
        {
            lock (ProgressWriteLock)
            {
                _discoveryBatchDepth++;
                return new DiscoveryBatch(_discoveryVersion);
            }
        }

        /// <summary>
        /// Records only the version at BeginDiscoveryBatch. The depth counter it decrements is the
        /// shared static field.
        /// </summary>
        internal readonly struct DiscoveryBatch : IDisposable
        {
            private readonly long _version;

            internal DiscoveryBatch(long version)
            {
                _version = version;
            }

            /// <summary>
            /// Requests a save only when the outermost discovery batch closes, no progress batch is
            /// open, and the version moved since this batch began. A batch in which nothing was
            /// discovered requests nothing.
            /// </summary>
            public void Dispose()
            {
                lock (ProgressWriteLock)
                {
                    _discoveryBatchDepth--;
                    if (_discoveryBatchDepth == 0
                        && _progressSaveBatchDepth == 0
                        && _version != _discoveryVersion)
                    {
                        SaveDataRetryRuntime.RequestProgressSave();
                    }
                }
            }
        }


        /// <summary>
        /// Callers hold ProgressWriteLock, so the index snapshot and the GameData export describe
        /// the same moment.
        /// </summary>
        private static ProgressSaveDataV7 ExportCurrentProgress()
        {
            var progress = _gameData.ExportProgressV7();
            if (_discoveryIndex != null) progress.encyclopedia = _discoveryIndex.Snapshot();
            return progress;
        }

        /// <summary>
        /// Rebuilds the index from the current catalog and the encyclopedia in _gameData, so call
        /// it after _gameData is replaced. The version is bumped even when no catalog exists, so
        /// batches and a background write in flight see a change.
        /// </summary>
        private static void ResetDiscoveryIndex()
        {
            if (_discoveryCatalog != null)
                _discoveryIndex = new EncyclopediaDiscoveryIndex(
                    _discoveryCatalog,
                    _gameData.GetEncyclopediaSnapshot());
            _discoveryVersion++;
        }

        /// <summary>
        /// Works in three phases: capture a candidate under ProgressWriteLock, compare and write
        /// with only the persistence lock, then commit under ProgressWriteLock. It returns true
        /// when there is nothing to do, when it defers, or when it succeeds. It returns false only
        /// for a recoverable failure; other exceptions propagate.
        /// </summary>
        internal static bool PersistProgressInBackground()
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            {
                ProgressSaveDataV7 candidate;
                ProgressSaveDataV7 persisted;
                long version;
                long revision;
                lock (ProgressWriteLock)
                {
                    // Not dirty, or not initialized yet, counts as success, so the retry runtime
                    // stops asking.
                    if (!_isInitialized || !_isProgressDirty) return true;
                    // A discovery batch is mid-flight. Writing now would persist half of it, so
                    // the save is re-requested instead.
                    if (_discoveryBatchDepth > 0)
                    {
                        SaveDataRetryRuntime.RequestProgressSave();
                        return true;
                    }
                    // The candidate, snapshot, version and revision are captured together under
                    // the lock. The comparison and write below then run on values that can't shift
                    // underneath them.
                    candidate = ExportCurrentProgress();
                    persisted = _persistedProgressSnapshot;
                    version = _discoveryVersion;
                    revision = _progressRevision;
                }
                try
                {
                    using var marker = PROGRESS_WRITE_MARKER.Auto();
                    // The serialization comparison runs outside ProgressWriteLock. When the
                    // candidate equals the persisted snapshot, Save is skipped and result stays
                    // default, unused.
                    bool hasPendingChanges = !ArePayloadsEquivalent(persisted, candidate);
                    var result = hasPendingChanges
                        ? _progressRepository.Save(candidate, revision)
                        : default;
                    lock (ProgressWriteLock)
                    {
                        if (hasPendingChanges)
                        {
                            // The snapshot becomes the repository's returned payload, not the
                            // candidate, so later comparisons are made against what the repository
                            // reports as saved.
                            _progressRevision = result.Revision;
                            _persistedProgressSnapshot = result.Payload;
                        }
                        // Dirty stays set if discoveries arrived during the write, because they
                        // are not in the written candidate. Example: version 5 is captured,
                        // TryDiscover raises it to 6 during Save, and 6 != 5 requests another
                        // save. Other progress changes can't slip in, since InvokeSave also takes
                        // PROGRESS_PERSISTENCE_LOCK.
                        _isProgressDirty = version != _discoveryVersion;
                        _hasLoggedProgressPersistenceFailure = false;
                        // Either asks for another pass or tells the retry runtime that the pending
                        // progress save is complete.
                        if (_isProgressDirty) SaveDataRetryRuntime.RequestProgressSave();
                        else SaveDataRetryRuntime.AcknowledgeProgressSave();
                    }
                    return true;
                }
                catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
                {
                    ErrorTelemetryRuntime.CapturePersistenceFailure(
                        "Progress save", exception);
                    return false;
                }
            }
        }
        
        // キーコンフィグが変更された時の通知
        public static Observable<KeyConfigMode> OnKeyConfigChanged 
            => KEY_CONFIG_CHANGED;

        /// <summary>
        /// Raised after saves that change ADV-relevant data: clears, unlocks, currency, defeat
        /// counts, read state and resets. It is invoked after the save locks are released.
        /// </summary>
        public static event Action AdvConditionSourceChanged;

        /// <summary>
        /// Raised by NotifyAdvReadStateChanged and NotifyProgressReset. AdvConditionSourceChanged
        /// is always raised right after it.
        /// </summary>
        public static event Action AdvReadStateChanged;

        /// <summary>
        /// Raised when SetSpecialMissionUnlocked reports a change and on either progress reset.
        /// </summary>
        public static event Action SpecialMissionUnlockChanged;

        /// <summary>
        /// Raised when SetReckoningUnlocked reports a change and on either progress reset.
        /// </summary>
        public static event Action ReckoningUnlockChanged;

        /// <summary>
        /// 画面モード・解像度の再生成中か判定する
        /// </summary>
        public static bool IsApplyingScreenSettings =>
            _isApplyingScreenSettings ||
            UnityEngine.Time.realtimeSinceStartup < _suppressScreenRefreshUntilRealtime;

        static void NotifyAdvConditionSourceChanged()
        { AdvConditionSourceChanged?.Invoke(); }

        /// <summary>
        /// Read state also counts as a condition source. Read-state subscribers are notified first,
        /// then condition subscribers.
        /// </summary>
        static void NotifyAdvReadStateChanged()
        {
            AdvReadStateChanged?.Invoke();
            NotifyAdvConditionSourceChanged();
        }

        /// <summary>
        /// Holds both progress locks across the change and the save. It throws
        /// InvalidOperationException before running the action when not initialized. Inside a
        /// BatchProgressChanges scope it only runs the action, because C# lock is reentrant for the
        /// same thread and the batch persists at its end.
        /// </summary>
        private static void InvokeSave(Action action)
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
            EnsureInitializedForSave();
            action();
            // A call that leaves the exported progress byte-identical finds nothing dirty and
            // performs no write.
            if (_progressSaveBatchDepth == 0)
            {
                RefreshProgressDirtyState();
                TryPersistProgressData();
            }
            }
        }

        /// <summary>
        /// Same flow as the Action overload, but returns the function's result. A recoverable save
        /// failure is routed to the retry runtime and does not change the returned value. An
        /// exception from func propagates and skips the save.
        /// </summary>
        private static T InvokeSave<T>(Func<T> func)
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
            EnsureInitializedForSave();
            T result = func();
            if (_progressSaveBatchDepth == 0)
            {
                RefreshProgressDirtyState();
                TryPersistProgressData();
            }
            return result;
            }
        }

        /// <summary>
        /// User settings analogue of InvokeSave, with no batching: each call compares the export
        /// with the snapshot and writes when it differs.
        /// </summary>
        private static void InvokeUserSettingsSave(Action action)
        {
            lock (UserSettingsWriteLock)
            {
                EnsureInitializedForSave();
                action();
                RefreshUserSettingsDirtyState();
                TryPersistUserSettingsData();
            }
        }

        /// <summary>
        /// Device settings analogue of InvokeUserSettingsSave, taking DeviceSettingsWriteLock and
        /// comparing against the device settings snapshot.
        /// </summary>
        private static void InvokeDeviceSettingsSave(Action action)
        {
            lock (DeviceSettingsWriteLock)
            {
                EnsureInitializedForSave();
                action();
                RefreshDeviceSettingsDirtyState();
                TryPersistDeviceSettingsData();
            }
        }

        /// <summary>
        /// 複数のProgress設定変更を1回の保存へまとめる
        /// </summary>
        public static void BatchProgressChanges(Action action)
        {
            // Rejected before any lock is taken, so a null action leaves the batch depth
            // unchanged.
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Both locks are held for the whole action. The background writer and other threads'
            // saves wait until the batch ends, while nested saves on this thread re-enter.
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
            EnsureInitializedForSave();
            // Incremented only after the initialization check, so a throw from
            // EnsureInitializedForSave can't leave the depth raised.
            _progressSaveBatchDepth++;
            try
            {
                action();
            }
            finally
            {
                // Runs even if the action throws, so changes made before the exception are still
                // compared and persisted before the exception continues upward. Only the outermost
                // scope reaches depth zero and saves.
                _progressSaveBatchDepth--;
                if (_progressSaveBatchDepth == 0)
                {
                    RefreshProgressDirtyState();
                    TryPersistProgressData();
                }
            }
            }
        }

        /// <summary>
        /// Loads, migrates, repairs and applies the three save domains, then writes back any domain
        /// the repository marked as needing a save. It throws on recoverable load or write failures
        /// and on runtime-apply failure, and leaves _isInitialized false in each case.
        /// </summary>
        public static void Initialize()
        {
            // Runs before the already-initialized check, so every call, not just the first,
            // ensures the session is acquired.
            BetaSaveDataSession.EnsureAcquired();
            if (_isInitialized) return;
            // A secondary process is refused before any repository is created or any file is read.
            if (SaveDataSingleInstanceGuard.IsSecondaryProcess)
            {
                throw new InvalidOperationException(
                    "The secondary process must not access the shared save-data directory.");
            }

            CreateRepositories();
            VersionedSaveLoadResult<ProgressSaveDataV7> progressResult;
            VersionedSaveLoadResult<UserSettingsSaveDataV3> userSettingsResult;
            VersionedSaveLoadResult<DeviceSettingsSaveDataV2> deviceSettingsResult;
            try
            {
                // All three domains are loaded before any state is assigned. A failure here leaves
                // the static fields as they were.
                progressResult = _progressRepository.Load();
                userSettingsResult = _userSettingsRepository.Load();
                deviceSettingsResult = _deviceSettingsRepository.Load();
            }
            catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure(
                    "save initialization load", exception);
                throw;
            }

            // A fresh GameData is filled from the three payloads and repaired before being
            // published to _gameData, so getters never see a half-built instance.
            GameData loadedGameData = new GameData();
            loadedGameData.ApplyProgressV7(progressResult.Payload);
            loadedGameData.ApplyUserSettingsV3(userSettingsResult.Payload);
            loadedGameData.ApplyDeviceSettingsV2(deviceSettingsResult.Payload);
            loadedGameData.SetVersion(LegacyGameDataVersion);
            loadedGameData.SetBuildType(BuildDefinition.CurrentBuild);
            loadedGameData.ValidateAndRepair();

            _gameData = loadedGameData;
            // An unknown or empty stored code falls back through ResolveLocale to the selected,
            // project or first available locale.
            _locale = ResolveLocale(userSettingsResult.Payload.userSettingsV2.localeCode);
            _progressRevision = progressResult.Revision;
            _userSettingsRevision = userSettingsResult.Revision;
            _deviceSettingsRevision = deviceSettingsResult.Revision;
            // Candidate载荷不会被马上写回时不得当作已经持久化的内容保留。
            _persistedProgressSnapshot = progressResult.RequiresSave
                ? null
                : progressResult.Payload;
            // Same rule for user and device settings: a null snapshot makes the first comparison
            // differ, so the pending write is not skipped.
            _persistedUserSettingsSnapshot = userSettingsResult.RequiresSave
                ? null
                : userSettingsResult.Payload;
            _persistedDeviceSettingsSnapshot = deviceSettingsResult.RequiresSave
                ? null
                : deviceSettingsResult.Payload;
            _isModAppliedRecoverySealed = false;
            // The catalog is still null here, because ReconcileEncyclopediaData can't run before
            // initialization. The index therefore stays null and the version is only bumped.
            ResetDiscoveryIndex();
            // Runtime state is applied before any write-back. A failure throws with no file
            // written in this method.
            if (!TryApplyRuntimeState())
            {
                throw new InvalidOperationException(
                    "Failed to apply save data runtime state. Existing save files were left untouched.");
            }
            try
            {
                // Only domains flagged RequiresSave are written, in the order progress, user
                // settings, device settings. If a later one fails, earlier writes remain on disk
                // while _isInitialized stays false.
                if (progressResult.RequiresSave) PersistProgressDataOrThrow();
                if (userSettingsResult.RequiresSave) PersistUserSettingsDataOrThrow();
                if (deviceSettingsResult.RequiresSave) PersistDeviceSettingsDataOrThrow();
            }
            catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure(
                    "save initialization", exception);
                throw;
            }
            _isInitialized = true;
            // Hands the notice state delegates backed by this accessor, so its reads and writes go
            // through GameData and InvokeSave.
            OfficeEntryModeUnlockNoticeState.Configure(
                HasShownOfficeEntryModeUnlockNoticeID,
                noticeID => AddShownOfficeEntryModeUnlockNoticeID(noticeID));
            // The mod flag is marked when the saved data already carries it or detection reports a
            // mod. A marking failure is logged inside TryMarkModApplied and does not fail
            // Initialize.
            if (_gameData.GetModApplied() || ModDetectionService.GetSnapshot().ModDetected)
            {
                TryMarkModApplied();
            }
        }

        /// <summary>
        /// All repositories share one migration registry holding both progress and settings
        /// migrations. Each repository receives its domain, file path, the password, build number,
        /// a default-payload factory, a canonicalizer, the registry and the current version.
        /// </summary>
        private static void CreateRepositories()
        {
            int currentBuild = (int)BuildDefinition.CurrentBuild;
            string currentVersion = BuildDefinition.GetCurrentVersion();
            var migrationRegistry = new SaveDataMigrationRegistry(new ISaveDataMigration[]
            {
                new ProgressSaveDataV1ToV2Migration(),
                new ProgressSaveDataV2ToV3Migration(),
                new ProgressSaveDataV3ToV4Migration(),
                new ProgressSaveDataV4ToV5Migration(),
                new ProgressSaveDataV5ToV6Migration(),
                new ProgressSaveDataV6ToV7Migration(),
                new UserSettingsSaveDataV1ToV2Migration(),
                new UserSettingsSaveDataV2ToV3Migration(),
                new DeviceSettingsSaveDataV1ToV2Migration(),
            });
            // The factory exports a brand-new GameData, giving the default progress payload for
            // this repository.
            _progressRepository = new VersionedSaveRepository<ProgressSaveDataV7>(
                SaveDataDomain.Progress,
                BuildDefinition.GetProgressSaveDataFilePath(),
                EncryptionPassword,
                currentBuild,
                () => new GameData().ExportProgressV7(),
                CanonicalizeProgressPayload,
                migrationRegistry,
                currentVersion,
                null);
            // Default user settings take their locale code from StartupLocaleResolver rather than
            // from _locale.
            _userSettingsRepository = new VersionedSaveRepository<UserSettingsSaveDataV3>(
                SaveDataDomain.UserSettings,
                BuildDefinition.GetUserSettingsSaveDataFilePath(),
                EncryptionPassword,
                currentBuild,
                () => new GameData().ExportUserSettingsV3(
                    StartupLocaleResolver.ResolveInitialLocaleCode()),
                CanonicalizeUserSettingsPayload,
                migrationRegistry,
                currentVersion,
                null);
            _deviceSettingsRepository = new VersionedSaveRepository<DeviceSettingsSaveDataV2>(
                SaveDataDomain.DeviceSettings,
                BuildDefinition.GetDeviceSettingsSaveDataFilePath(),
                EncryptionPassword,
                currentBuild,
                () => new GameData().ExportDeviceSettingsV2(),
                CanonicalizeDeviceSettingsPayload,
                migrationRegistry,
                currentVersion,
                null);
        }

        /// <summary>
        /// Validates run statistics, which may throw. It then round-trips the payload through a
        /// fresh GameData, repairing only progress, and exports it again, so the repository
        /// receives the repaired, normalized form.
        /// </summary>
        private static ProgressSaveDataV7 CanonicalizeProgressPayload(ProgressSaveDataV7 payload)
        {
            RunProgressStatistics.Validate(payload);
            GameData validatedGameData = new GameData();
            validatedGameData.ApplyProgressV7(payload);
            validatedGameData.ValidateAndRepairProgress();
            return validatedGameData.ExportProgressV7();
        }

        /// <summary>
        /// Produces default progress except for clones of the run history generation and the
        /// applied run IDs, so a reset doesn't drop them. Both the input and the result are
        /// validated, and an invalid one throws.
        /// </summary>
        internal static ProgressSaveDataV7 CreateTemporaryResetProgressPayload(
            ProgressSaveDataV7 currentProgress)
        {
            RunProgressStatistics.Validate(currentProgress);
            ProgressSaveDataV7 resetProgress = new GameData().ExportProgressV7();
            resetProgress.runHistoryGeneration = currentProgress.runHistoryGeneration.Clone();
            resetProgress.appliedRunIds = (string[])currentProgress.appliedRunIds.Clone();
            RunProgressStatistics.Validate(resetProgress);
            return resetProgress;
        }

        /// <summary>
        /// V6 form of the V7 overload: defaults plus cloned run history generation and applied run
        /// IDs, validated before and after.
        /// </summary>
        internal static ProgressSaveDataV6 CreateTemporaryResetProgressPayload(
            ProgressSaveDataV6 currentProgress)
        {
            RunProgressStatistics.Validate(currentProgress);
            ProgressSaveDataV6 resetProgress = new GameData().ExportProgressV6();
            resetProgress.runHistoryGeneration = currentProgress.runHistoryGeneration.Clone();
            resetProgress.appliedRunIds = (string[])currentProgress.appliedRunIds.Clone();
            RunProgressStatistics.Validate(resetProgress);
            return resetProgress;
        }

        /// <summary>
        /// Resets only progress and copies the current user and device settings across, exporting
        /// user settings with the given locale code. The result gets the version and build stamps
        /// and is repaired like a freshly loaded GameData.
        /// </summary>
        internal static GameData CreateTemporaryPlayerResetGameData(
            GameData currentGameData,
            string localeCode)
        {
            if (currentGameData == null)
            {
                throw new ArgumentNullException(nameof(currentGameData));
            }

            var resetGameData = new GameData();
            resetGameData.ApplyProgressV7(CreateTemporaryResetProgressPayload(
                currentGameData.ExportProgressV7()));
            resetGameData.ApplyUserSettingsV3(
                currentGameData.ExportUserSettingsV3(localeCode));
            resetGameData.ApplyDeviceSettingsV2(currentGameData.ExportDeviceSettingsV2());
            resetGameData.SetVersion(LegacyGameDataVersion);
            resetGameData.SetBuildType(BuildDefinition.CurrentBuild);
            resetGameData.ValidateAndRepair();
            return resetGameData;
        }

        /// <summary>
        /// The stored locale code is replaced by the code of the locale ResolveLocale picks.
        /// Example: a stored "JA" matches an available "ja" case-insensitively and is exported as
        /// "ja". If no locale resolves at all, null is exported.
        /// </summary>
        private static UserSettingsSaveDataV3 CanonicalizeUserSettingsPayload(
            UserSettingsSaveDataV3 payload)
        {
            GameData validatedGameData = new GameData();
            validatedGameData.ApplyUserSettingsV3(payload);
            validatedGameData.ValidateAndRepairUserSettings();
            Locale locale = ResolveLocale(payload.userSettingsV2.localeCode);
            return validatedGameData.ExportUserSettingsV3(locale?.Identifier.Code);
        }

        /// <summary>
        /// Round-trips through a fresh GameData and repairs only device settings.
        /// </summary>
        private static DeviceSettingsSaveDataV2 CanonicalizeDeviceSettingsPayload(
            DeviceSettingsSaveDataV2 payload)
        {
            GameData validatedGameData = new GameData();
            validatedGameData.ApplyDeviceSettingsV2(payload);
            validatedGameData.ValidateAndRepairDeviceSettings();
            return validatedGameData.ExportDeviceSettingsV2();
        }

        /// <summary>
        /// Tries an ordinal, case-insensitive match on the code among available locales, skipping
        /// null entries. Otherwise it falls back to the selected locale, then the project locale,
        /// then the first available one, and returns null when none exists. A null or empty code
        /// goes straight to the fallbacks.
        /// </summary>
        private static Locale ResolveLocale(string localeCode)
        {
            var availableLocales = LocalizationSettings.AvailableLocales?.Locales;
            if (!string.IsNullOrEmpty(localeCode) && availableLocales != null)
            {
                foreach (Locale candidate in availableLocales)
                {
                    if (candidate == null)
                    {
                        continue;
                    }

                    if (string.Equals(
                            candidate.Identifier.Code,
                            localeCode,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            if (LocalizationSettings.SelectedLocale != null)
            {
                return LocalizationSettings.SelectedLocale;
            }

            if (LocalizationSettings.ProjectLocale != null)
            {
                return LocalizationSettings.ProjectLocale;
            }

            return availableLocales != null && availableLocales.Count > 0
                ? availableLocales[0]
                : null;
        }

        /// <summary>
        /// Used by ResetAllSaveData. Unlike ResolveLocale's fallback, it prefers the project locale
        /// over the selected one, and uses the selected locale only when no locales are available.
        /// </summary>
        private static Locale ResolveDefaultLocale()
        {
            if (LocalizationSettings.ProjectLocale != null)
            {
                return LocalizationSettings.ProjectLocale;
            }

            var availableLocales = LocalizationSettings.AvailableLocales?.Locales;
            return availableLocales != null && availableLocales.Count > 0
                ? availableLocales[0]
                : LocalizationSettings.SelectedLocale;
        }

        /// <summary>
        /// Catches every exception, not just recoverable ones, and returns false. Steps that
        /// finished before the exception stay applied, for example key config applied but screen
        /// settings not.
        /// </summary>
        private static bool TryApplyRuntimeState()
        {
            try
            {
                _gameData.ValidateAndRepair();
                _gameData.ApplyKeyConfig();
                ApplyScreenSettings(
                    _gameData.GetScreenMode(),
                    _gameData.GetUsingDisplayIndex(),
                    _gameData.GetScreenResolution(),
                    _gameData.GetScreenAspectRatio());
                ApplyFrameRateSettings(
                    _gameData.GetVSyncCount(),
                    _gameData.GetTargetFrameRate());
                ActionTagReplacer.RemakeActionTagMappings();
                BaseSystem.Patrons.SetCanContactPatrons(_gameData.GetUnlockedPatrons());
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(
                    $"Failed to apply save data runtime state. Save files will not be changed.\n{exception}");
                return false;
            }
        }

        /// <summary>
        /// Each input is sanitized, then a target size is resolved for the display. An invalid
        /// target returns early without touching the window or the suppression flags.
        /// </summary>
        private static void ApplyScreenSettings(
            UnityEngine.FullScreenMode mode,
            int displayIndex,
            ScreenResolutionValue resolution,
            ScreenAspectRatioMode aspectRatio)
        {
            UnityEngine.FullScreenMode sanitizedMode =
                ScreenModeSettings.Sanitize(mode);
            int sanitizedDisplayIndex =
                ScreenDisplaySettings.SanitizeIndex(displayIndex);
            ScreenResolutionValue sanitizedResolution =
                ScreenResolutionSettings.Sanitize(resolution);
            ScreenAspectRatioMode sanitizedAspectRatio =
                ScreenAspectRatioSettings.Sanitize(aspectRatio);

            ScreenResolutionSize targetResolution =
                ScreenResolutionSettings.ResolveTargetResolution(
                    sanitizedResolution,
                    sanitizedMode,
                    sanitizedDisplayIndex);
            if (!targetResolution.IsValid)
            {
                return;
            }

            // The one-second suppression window outlives the finally block below, so refresh logic
            // reading IsApplyingScreenSettings keeps holding off while the window system settles.
            _isApplyingScreenSettings = true;
            _suppressScreenRefreshUntilRealtime =
                UnityEngine.Time.realtimeSinceStartup + 1f;
            try
            {
                ErrorDiagnostics.ScreenRequested(
                    (int)sanitizedMode,
                    targetResolution.Width,
                    targetResolution.Height);
                // The window is moved to the chosen display before the resolution is set.
                ScreenDisplaySettings.MoveMainWindowToDisplay(
                    sanitizedDisplayIndex);
                UnityEngine.Screen.SetResolution(
                    targetResolution.Width,
                    targetResolution.Height,
                    sanitizedMode);
                ScreenViewportController.Apply(sanitizedAspectRatio);
            }
            finally
            {
                _isApplyingScreenSettings = false;
            }
        }

        /// <summary>
        /// Both values are sanitized before being written to QualitySettings and Application.
        /// Callers pass the stored counterpart for the value they didn't change.
        /// </summary>
        private static void ApplyFrameRateSettings(
            int vSyncCount,
            int targetFrameRate)
        {
            int sanitizedVSyncCount =
                FrameRateSettings.SanitizeVSyncCount(vSyncCount);
            int sanitizedFrameRate =
                FrameRateSettings.SanitizeTargetFrameRate(targetFrameRate);

            UnityEngine.QualitySettings.vSyncCount = sanitizedVSyncCount;
            UnityEngine.Application.targetFrameRate = sanitizedFrameRate;
        }

        /// <summary>
        /// The guard every save entry point calls before touching state.
        /// </summary>
        private static void EnsureInitializedForSave()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "Save data has not been initialized.");
            }
        }

        /// <summary>
        /// Callers hold ProgressWriteLock. Dirty means the current export, including the discovery
        /// snapshot, serializes differently from the last persisted payload.
        /// </summary>
        private static void RefreshProgressDirtyState()
        {
            _isProgressDirty = !ArePayloadsEquivalent(
                _persistedProgressSnapshot,
                ExportCurrentProgress());
        }

        /// <summary>
        /// Resolving a null locale first means the compared export carries the same code that
        /// PersistUserSettingsDataOrThrow would write.
        /// </summary>
        private static void RefreshUserSettingsDirtyState()
        {
            _locale ??= ResolveLocale(null);
            _isUserSettingsDirty = !ArePayloadsEquivalent(
                _persistedUserSettingsSnapshot,
                _gameData.ExportUserSettingsV3(_locale?.Identifier.Code));
        }

        private static void RefreshDeviceSettingsDirtyState()
        {
            _isDeviceSettingsDirty = !ArePayloadsEquivalent(
                _persistedDeviceSettingsSnapshot,
                _gameData.ExportDeviceSettingsV2());
        }

        /// <summary>
        /// If either side is null, they are equal only when both are. Otherwise both are serialized
        /// with the comparison settings and compared byte by byte. Example: lengths 120 and 121
        /// return false before the loop runs.
        /// </summary>
        private static bool ArePayloadsEquivalent<T>(T left, T right)
        {
            if (left is null || right is null)
            {
                return ReferenceEquals(left, right);
            }

            lock (PayloadComparisonLock)
            {
                byte[] leftBytes = ES3.Serialize(left, PayloadComparisonSettings);
                byte[] rightBytes = ES3.Serialize(right, PayloadComparisonSettings);
                // Covers the case where serialization returned null for both sides.
                if (ReferenceEquals(leftBytes, rightBytes))
                {
                    return true;
                }

                if (leftBytes == null || rightBytes == null
                    || leftBytes.Length != rightBytes.Length)
                {
                    return false;
                }

                for (int index = 0; index < leftBytes.Length; index++)
                {
                    if (leftBytes[index] != rightBytes[index])
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Exceptions propagate to the caller. The revision, snapshot and flags change only after
        /// Save returns, so a failed write leaves them describing the previous successful save.
        /// </summary>
        private static void PersistProgressDataOrThrow()
        {
            var result = _progressRepository.Save(
                ExportCurrentProgress(),
                _progressRevision);
            _progressRevision = result.Revision;
            _persistedProgressSnapshot = result.Payload;
            _isProgressDirty = false;
            _hasLoggedProgressPersistenceFailure = false;
        }

        /// <summary>
        /// Fills a null _locale first, so the written locale code matches the one
        /// RefreshUserSettingsDirtyState compares.
        /// </summary>
        private static void PersistUserSettingsDataOrThrow()
        {
            _locale ??= ResolveLocale(null);
            var result = _userSettingsRepository.Save(
                _gameData.ExportUserSettingsV3(_locale?.Identifier.Code),
                _userSettingsRevision);
            _userSettingsRevision = result.Revision;
            _persistedUserSettingsSnapshot = result.Payload;
            _isUserSettingsDirty = false;
            _hasLoggedUserSettingsPersistenceFailure = false;
        }

        /// <summary>
        /// Device settings counterpart of PersistProgressDataOrThrow, updating state only after
        /// Save returns.
        /// </summary>
        private static void PersistDeviceSettingsDataOrThrow()
        {
            var result = _deviceSettingsRepository.Save(
                _gameData.ExportDeviceSettingsV2(),
                _deviceSettingsRevision);
            _deviceSettingsRevision = result.Revision;
            _persistedDeviceSettingsSnapshot = result.Payload;
            _isDeviceSettingsDirty = false;
            _hasLoggedDeviceSettingsPersistenceFailure = false;
        }

        /// <summary>
        /// Returns true when clean or saved, and false after a recoverable failure that has been
        /// reported and queued for retry. Any other exception propagates.
        /// </summary>
        private static bool TryPersistProgressData()
        {
            if (!_isProgressDirty)
            {
                return true;
            }

            try
            {
                PersistProgressDataOrThrow();
                return true;
            }
            catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure("Progress save", exception);
                if (!_hasLoggedProgressPersistenceFailure)
                {
                    _hasLoggedProgressPersistenceFailure = true;
                    UnityEngine.Debug.LogWarning(
                        "Progress save is pending after a temporary storage failure. " +
                        "Gameplay will continue and the save will be retried.\n" + exception);
                }
                SaveDataRetryRuntime.RequestRetry();
                return false;
            }
        }

        /// <summary>
        /// User settings version of TryPersistProgressData, with its own once-per-streak warning
        /// flag.
        /// </summary>
        private static bool TryPersistUserSettingsData()
        {
            if (!_isUserSettingsDirty)
            {
                return true;
            }

            try
            {
                PersistUserSettingsDataOrThrow();
                return true;
            }
            catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure(
                    "User Settings save", exception);
                if (!_hasLoggedUserSettingsPersistenceFailure)
                {
                    _hasLoggedUserSettingsPersistenceFailure = true;
                    UnityEngine.Debug.LogWarning(
                        "User settings save is pending after a temporary storage failure. " +
                        "Gameplay will continue and the save will be retried.\n" + exception);
                }
                SaveDataRetryRuntime.RequestRetry();
                return false;
            }
        }

        /// <summary>
        /// Device settings version of TryPersistProgressData, with its own once-per-streak warning
        /// flag.
        /// </summary>
        private static bool TryPersistDeviceSettingsData()
        {
            if (!_isDeviceSettingsDirty)
            {
                return true;
            }

            try
            {
                PersistDeviceSettingsDataOrThrow();
                return true;
            }
            catch (Exception exception)
                when (SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                ErrorTelemetryRuntime.CapturePersistenceFailure(
                    "Device Settings save", exception);
                if (!_hasLoggedDeviceSettingsPersistenceFailure)
                {
                    _hasLoggedDeviceSettingsPersistenceFailure = true;
                    UnityEngine.Debug.LogWarning(
                        "Device settings save is pending after a temporary storage failure. " +
                        "Gameplay will continue and the save will be retried.\n" + exception);
                }
                SaveDataRetryRuntime.RequestRetry();
                return false;
            }
        }

        /// <summary>
        /// Writes only what is already flagged dirty and does not recompute dirtiness. Settings are
        /// attempted even if progress failed, and the result is true only when all three domains
        /// are clean or saved. Before initialization it reports true.
        /// </summary>
        internal static bool TryFlushPendingSaveData()
        {
            if (!_isInitialized)
            {
                return true;
            }

            bool progressSaved;
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                progressSaved = TryPersistProgressData();
            }
            return TryFlushPendingSettings() && progressSaved;
        }

        /// <summary>
        /// Each settings domain is flushed under its own lock. Device settings are still attempted
        /// after a user settings failure.
        /// </summary>
        internal static bool TryFlushPendingSettings()
        {
            if (!_isInitialized)
            {
                return true;
            }

            bool userSettingsSaved;
            lock (UserSettingsWriteLock)
            {
                userSettingsSaved = TryPersistUserSettingsData();
            }

            bool deviceSettingsSaved;
            lock (DeviceSettingsWriteLock)
            {
                deviceSettingsSaved = TryPersistDeviceSettingsData();
            }

            return userSettingsSaved && deviceSettingsSaved;
        }

        /// <summary>
        /// 攻略データを保存する
        /// </summary>
        public static void SaveProgressData()
        {
            // Recomputes dirtiness, then tries one write. A recoverable failure is queued for
            // retry instead of thrown.
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
            EnsureInitializedForSave();
            RefreshProgressDirtyState();
            TryPersistProgressData();
            }
        }

        /// <summary>
        /// Validation throws on inconsistent run statistics. The clone keeps callers from mutating
        /// state that later exports read.
        /// </summary>
        internal static RunHistoryGenerationSaveDataV2 GetRunHistoryGenerationSnapshot()
        {
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                ProgressSaveDataV7 progress = ExportCurrentProgress();
                RunProgressStatistics.Validate(progress);
                return progress.runHistoryGeneration.Clone();
            }
        }

        /// <summary>
        /// Computed from a fresh export under ProgressWriteLock, so the count matches the current
        /// state including pending changes.
        /// </summary>
        internal static long GetRunAttemptNumberAtStart(
            string difficultyId,
            string gameModeId,
            string specialMissionId)
        {
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                return RunProgressStatistics.GetAttemptNumberAtStart(
                    ExportCurrentProgress(),
                    new RunStatisticKeySaveDataV2(
                        difficultyId,
                        gameModeId,
                        specialMissionId));
            }
        }

        /// <summary>
        /// Passes RunProgressStatistics four callbacks: export, save, commit and seal. Save records
        /// the new revision in a local, and commit applies the saved payload to GameData, rebuilds
        /// the discovery index and then adopts that revision. Seal uses _progressRevision as it
        /// stands when seal is called.
        /// </summary>
        internal static RunStatisticApplyResult ApplyRunStatistic(
            RunStatisticApplyRequest request)
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                // Starts at the current revision, so if commit ran without a save callback first,
                // _progressRevision would be left unchanged.
                long savedRevision = _progressRevision;
                return RunProgressStatistics.ApplySaveSealAndCommit(
                    ExportCurrentProgress,
                    request,
                    candidate =>
                    {
                        var result = _progressRepository.Save(
                            candidate,
                            _progressRevision);
                        savedRevision = result.Revision;
                        return result.Payload;
                    },
                    savedPayload =>
                    {
                        _gameData.ApplyProgressV7(savedPayload);
                        ResetDiscoveryIndex();
                        _progressRevision = savedRevision;
                        _persistedProgressSnapshot = savedPayload;
                        _isProgressDirty = false;
                        _hasLoggedProgressPersistenceFailure = false;
                    },
                    () => _progressRepository.SealMainToBackup(_progressRevision));
            }
        }

        /// <summary>
        /// 全般設定セーブデータを保存する
        /// </summary>
        public static void SaveUserSettingsData()
        {
            // Same refresh-then-try flow as SaveProgressData, under UserSettingsWriteLock only.
            lock (UserSettingsWriteLock)
            {
            EnsureInitializedForSave();
            RefreshUserSettingsDirtyState();
            TryPersistUserSettingsData();
            }
        }

        /// <summary>
        /// デバイス設定セーブデータを保存する
        /// </summary>
        public static void SaveDeviceSettingsData()
        {
            lock (DeviceSettingsWriteLock)
            {
                // Device settings counterpart of SaveUserSettingsData.
                EnsureInitializedForSave();
                RefreshDeviceSettingsDirtyState();
                TryPersistDeviceSettingsData();
            }
        }

        /// <summary>
        /// 全てのセーブデータを保存する
        /// </summary>
        public static void SaveAllData()
        {
            // Checked once before any lock. Each domain is then refreshed and saved under its own
            // lock, and a recoverable failure in one doesn't stop the others.
            EnsureInitializedForSave();
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                RefreshProgressDirtyState();
                TryPersistProgressData();
            }
            lock (UserSettingsWriteLock)
            {
                RefreshUserSettingsDirtyState();
                TryPersistUserSettingsData();
            }
            lock (DeviceSettingsWriteLock)
            {
                RefreshDeviceSettingsDirtyState();
                TryPersistDeviceSettingsData();
            }
        }

        /// <summary>
        /// Throws on the first failure, so domains later in the order progress, user settings,
        /// device settings are not written.
        /// </summary>
        private static void PersistAllDataOrThrow()
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                PersistProgressDataOrThrow();
            }
            lock (UserSettingsWriteLock)
            {
                PersistUserSettingsDataOrThrow();
            }
            lock (DeviceSettingsWriteLock)
            {
                PersistDeviceSettingsDataOrThrow();
            }
        }

        /// <summary>
        /// 攻略データを初期化する
        /// </summary>
        public static void ResetProgressData()
        {
            // Swaps in a GameData with reset progress and the current settings, clears the seal
            // flag, rebuilds the index and applies runtime state. On an apply failure it throws
            // before writing, though _gameData already holds the reset data.
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                var resetGameData = CreateTemporaryPlayerResetGameData(
                    _gameData,
                    _locale?.Identifier.Code);
                _gameData = resetGameData;
                _isModAppliedRecoverySealed = false;
                ResetDiscoveryIndex();
                if (!TryApplyRuntimeState())
                {
                    throw new InvalidOperationException(
                        "Failed to apply reset progress data. Existing save files were left untouched.");
                }
                PersistProgressDataOrThrow();
                PersistProgressDataOrThrow();
            }
            // Events fire after the locks are released, so handlers can call back into this
            // accessor.
            NotifyProgressReset();
        }

        /// <summary>
        /// 全てのセーブデータを初期化する
        /// </summary>
        public static void ResetAllSaveData()
        {
            // Keeps only the run history generation and the applied run IDs. User and device
            // settings start from a fresh GameData's defaults, and the locale comes from
            // ResolveDefaultLocale. All three domains are then written, and write failures throw.
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                ProgressSaveDataV7 resetProgress =
                    CreateTemporaryResetProgressPayload(ExportCurrentProgress());
                GameData resetGameData = new GameData();
                resetGameData.ApplyProgressV7(resetProgress);
                _gameData = resetGameData;
                _isModAppliedRecoverySealed = false;
                ResetDiscoveryIndex();
                _locale = ResolveDefaultLocale();
                _gameData.SetVersion(LegacyGameDataVersion);
                _gameData.SetBuildType(BuildDefinition.CurrentBuild);
                _gameData.ValidateAndRepair();
                if (!TryApplyRuntimeState())
                {
                    throw new InvalidOperationException(
                        "Failed to apply reset save data. Existing save files were left untouched.");
                }
                PersistAllDataOrThrow();
                PersistAllDataOrThrow();
            }
            NotifyProgressReset();
        }

        /// <summary>
        /// Order: read state, special mission unlocks, reckoning unlocks, then ADV conditions.
        /// </summary>
        private static void NotifyProgressReset()
        {
            AdvReadStateChanged?.Invoke();
            SpecialMissionUnlockChanged?.Invoke();
            ReckoningUnlockChanged?.Invoke();
            NotifyAdvConditionSourceChanged();
        }

        /// <summary>
        /// An unrecognized group name returns 0.
        /// </summary>
        public static float GetVolume(string groupName)
        {
            float volume = 0.0f;

            switch (groupName)
            {
                case "MasterVolume":
                    volume = _gameData.GetMasterVolume();
                    break;
                case "SEVolume":
                    volume = _gameData.GetSEVolume();
                    break;
                case "UIVolume":
                    volume = _gameData.GetUIVolume();
                    break;
                case "MapObjectsVolume":
                    volume = _gameData.GetMapObjectsVolume();
                    break;
                case "PlayerVolume":
                    volume = _gameData.GetPlayerVolume();
                    break;
                case "BGMVolume":
                    volume = _gameData.GetBGMVolume();
                    break;
                case "VoiceVolume":
                    volume = _gameData.GetVoiceVolume();
                    break;
            }

            return volume;
        }

        /// <summary>
        /// An unrecognized group name changes nothing. This method only updates GameData and starts
        /// no save itself.
        /// </summary>
        public static void SetVolume(string groupName, float inVol)
        {
            switch (groupName)
            {
                case "MasterVolume":
                    _gameData.SetMasterVolume(inVol);
                    break;

                case "SEVolume":
                    _gameData.SetSEVolume(inVol);
                    break;

                case "UIVolume":
                    _gameData.SetUIVolume(inVol);
                    break;

                case "MapObjectsVolume":
                    _gameData.SetMapObjectsVolume(inVol);
                    break;

                case "PlayerVolume":
                    _gameData.SetPlayerVolume(inVol);
                    break;

                case "BGMVolume":
                    _gameData.SetBGMVolume(inVol);
                    break;

                case "VoiceVolume":
                    _gameData.SetVoiceVolume(inVol);
                    break;
            }
        }

        public static bool GetExitPauseBySummonActions()
        {
            return _gameData.GetExitPauseBySummonActions();
        }

        public static void SetExitPauseBySummonActions(bool value)
        {
            // Settings toggles like this go through the user settings domain, so they don't touch
            // the progress locks.
            InvokeUserSettingsSave(() =>
            {
                _gameData.SetExitPauseBySummonActions(value);
            });
        }

        public static bool GetExitPauseByMovement()
        {
            return _gameData.GetExitPauseByMovement();
        }

        public static void SetExitPauseByMovement(bool value)
        {
            InvokeUserSettingsSave(() =>
            {
                _gameData.SetExitPauseByMovement(value);
            });
        }

        public static bool GetAllowOverwriteOnDefault()
        {
            return _gameData.GetAllowOverwriteOnDefault();
        }

        public static void SetAllowOverwriteOnDefault(bool value)
        {
            InvokeUserSettingsSave(() =>
            {
                _gameData.SetAllowOverwriteOnDefault(value);
            });
        }

        /// <summary>
        /// An explicit Allow or Prohibit wins. Any other preference defers to the locale. Example:
        /// locale "ja-JP" gives true, "en" gives false.
        /// </summary>
        public static bool GetAllowUserCreatedCompanyNames()
        {
            return GetUserCreatedCompanyNamePreference()
                switch
            {
                UserCreatedCompanyNamePreference.Prohibit => false,
                UserCreatedCompanyNamePreference.Allow => true,
                _ => IsJapaneseLocale(GetLocale()),
            };
        }

        public static UserCreatedCompanyNamePreference GetUserCreatedCompanyNamePreference()
        {
            return _gameData.GetUserCreatedCompanyNamePreference();
        }

        public static void SetAllowUserCreatedCompanyNames(bool value)
        {
            // Stores an explicit preference, after which the locale no longer affects the answer.
            InvokeUserSettingsSave(() =>
            {
                _gameData.SetUserCreatedCompanyNamePreference(value
                    ? UserCreatedCompanyNamePreference.Allow
                    : UserCreatedCompanyNamePreference.Prohibit);
            });
        }

        public static PactHistoryDisplayMode GetPactHistoryDisplayMode()
        {
            return _gameData.GetPactHistoryDisplayMode();
        }

        /// <summary>
        /// The lambda runs synchronously inside InvokeUserSettingsSave, so changed is set before it
        /// is returned.
        /// </summary>
        public static bool SetPactHistoryDisplayMode(PactHistoryDisplayMode value)
        {
            bool changed = false;
            InvokeUserSettingsSave(() =>
            {
                changed = _gameData.SetPactHistoryDisplayMode(value);
            });
            return changed;
        }

        /// <summary>
        /// Matches "ja" exactly, or a code starting with "ja-" or "ja_", all case-insensitively.
        /// Example: "JA_jp" is true, while "jam" and null are false.
        /// </summary>
        private static bool IsJapaneseLocale(Locale locale)
        {
            string localeCode = locale?.Identifier.Code;
            return string.Equals(localeCode, "ja", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(localeCode)
                    && (localeCode.StartsWith("ja-", StringComparison.OrdinalIgnoreCase)
                        || localeCode.StartsWith("ja_", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// 画面モード設定を取得する
        /// </summary>
        public static UnityEngine.FullScreenMode GetScreenMode()
        {
            return _gameData.GetScreenMode();
        }

        /// <summary>
        /// 画面モード設定を変更して保存する
        /// </summary>
        public static void SetScreenMode(UnityEngine.FullScreenMode value)
        {
            // Sanitized before saving, so the stored value and the applied value are the same. The
            // screen is reapplied after the settings lock is released.
            UnityEngine.FullScreenMode sanitizedValue =
                ScreenModeSettings.Sanitize(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetScreenMode(sanitizedValue);
            });
            ApplyScreenSettings(
                sanitizedValue,
                _gameData.GetUsingDisplayIndex(),
                _gameData.GetScreenResolution(),
                _gameData.GetScreenAspectRatio());
        }

        /// <summary>
        /// Goes through SetScreenMode, so the shortcut result is saved as well as applied.
        /// </summary>
        public static void ToggleScreenModeByShortcut()
        {
            SetScreenMode(
                ScreenModeSettings.GetNextShortcutMode(
                    _gameData.GetScreenMode()));
        }

        /// <summary>
        /// 画面解像度設定を取得する
        /// </summary>
        public static ScreenResolutionValue GetScreenResolution()
        {
            return _gameData.GetScreenResolution();
        }

        /// <summary>
        /// 画面解像度設定を変更して保存する
        /// </summary>
        public static void SetScreenResolution(ScreenResolutionValue value)
        {
            // Same save-then-apply order as SetScreenMode, combining the new resolution with the
            // stored mode, display and aspect ratio.
            ScreenResolutionValue sanitizedValue =
                ScreenResolutionSettings.Sanitize(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetScreenResolution(sanitizedValue);
            });
            ApplyScreenSettings(
                _gameData.GetScreenMode(),
                _gameData.GetUsingDisplayIndex(),
                sanitizedValue,
                _gameData.GetScreenAspectRatio());
        }

        public static int GetUsingDisplayIndex()
        {
            return _gameData.GetUsingDisplayIndex();
        }

        public static void SetUsingDisplayIndex(int value)
        {
            // Sanitized before saving so that the stored index and the display the window moves to
            // agree.
            int sanitizedValue = ScreenDisplaySettings.SanitizeIndex(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetUsingDisplayIndex(sanitizedValue);
            });
            ApplyScreenSettings(
                _gameData.GetScreenMode(),
                sanitizedValue,
                _gameData.GetScreenResolution(),
                _gameData.GetScreenAspectRatio());
        }

        public static ScreenAspectRatioMode GetScreenAspectRatio()
        {
            return _gameData.GetScreenAspectRatio();
        }

        public static void SetScreenAspectRatio(ScreenAspectRatioMode value)
        {
            // Same save-then-apply order; only the aspect ratio comes from the argument.
            ScreenAspectRatioMode sanitizedValue =
                ScreenAspectRatioSettings.Sanitize(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetScreenAspectRatio(sanitizedValue);
            });
            ApplyScreenSettings(
                _gameData.GetScreenMode(),
                _gameData.GetUsingDisplayIndex(),
                _gameData.GetScreenResolution(),
                sanitizedValue);
        }

        /// <summary>
        /// Returns false, with modApplied false, until save data is initialized.
        /// </summary>
        public static bool TryGetModApplied(out bool modApplied)
        {
            lock (ProgressWriteLock)
            {
                modApplied = false;
                if (!_isInitialized || _gameData == null)
                {
                    return false;
                }

                modApplied = _gameData.GetModApplied();
                return true;
            }
        }

        /// <summary>
        /// Three outcomes: already flagged and sealed this session means done. Flagged with a saved
        /// revision above zero means seal to backup only. Otherwise save progress with the flag
        /// set, commit it and seal. Failures are reported and logged and return false instead of
        /// throwing.
        /// </summary>
        public static bool TryMarkModApplied()
        {
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                if (!_isInitialized || _gameData == null)
                {
                    return false;
                }
                if (_gameData.GetModApplied() && _isModAppliedRecoverySealed)
                {
                    return true;
                }
                // A flagged payload with revision 0 falls through to the full save below rather
                // than sealing.
                if (_gameData.GetModApplied() && _progressRevision > 0)
                {
                    if (!TrySealModAppliedRecovery(
                            () => _progressRepository.SealMainToBackup(_progressRevision),
                            out Exception sealException))
                    {
                        if (sealException != null)
                        {
                            ErrorTelemetryRuntime.CapturePersistenceFailure(
                                "Mod-applied recovery seal",
                                sealException);
                        }
                        UnityEngine.Debug.LogWarning(
                            "Failed to seal the Mod-applied telemetry exclusion flag: "
                            + sealException?.Message);
                        return false;
                    }

                    _isModAppliedRecoverySealed = true;
                    return true;
                }
                // The save callback updates _progressRevision right away, so the seal that follows
                // the commit uses the revision just written.
                if (!TrySaveSealAndCommitModApplied(
                        ExportCurrentProgress,
                        candidate =>
                        {
                            var result = _progressRepository.Save(
                                candidate, _progressRevision);
                            _progressRevision = result.Revision;
                            return result.Payload;
                        },
                        seal: () => _progressRepository.SealMainToBackup(_progressRevision),
                        savedPayload =>
                        {
                            // The committed payload replaces GameData's progress, and the index is
                            // rebuilt from it before the snapshot is stored.
                            _gameData.ApplyProgressV7(savedPayload);
                            ResetDiscoveryIndex();
                            _persistedProgressSnapshot = savedPayload;
                            _isProgressDirty = false;
                            _hasLoggedProgressPersistenceFailure = false;
                        },
                        out Exception exception))
                {
                    if (exception != null)
                    {
                        ErrorTelemetryRuntime.CapturePersistenceFailure(
                            "Mod-applied Progress save", exception);
                    }
                    UnityEngine.Debug.LogWarning(
                        "Failed to persist the Mod-applied telemetry exclusion flag: "
                        + exception?.Message);
                    return false;
                }

                _isModAppliedRecoverySealed = true;
                return true;
            }
        }

        /// <summary>
        /// Argument checks sit inside the try, so null delegates come back as a failure rather than
        /// a throw. Any exception is captured. If the seal fails after the commit, the in-memory
        /// state is already committed when false is returned.
        /// </summary>
        internal static bool TrySaveSealAndCommitModApplied(
            Func<ProgressSaveDataV7> createCandidate,
            Func<ProgressSaveDataV7, ProgressSaveDataV7> save,
            Action seal,
            Action<ProgressSaveDataV7> commit,
            out Exception failure)
        {
            failure = null;

            try
            {
                if (createCandidate == null)
                {
                    throw new ArgumentNullException(nameof(createCandidate));
                }

                if (save == null)
                {
                    throw new ArgumentNullException(nameof(save));
                }

                if (seal == null)
                {
                    throw new ArgumentNullException(nameof(seal));
                }

                if (commit == null)
                {
                    throw new ArgumentNullException(nameof(commit));
                }

                ProgressSaveDataV7 candidate = createCandidate();
                if (candidate == null)
                {
                    throw new InvalidDataException(
                        "Progress V7 Mod-applied candidate is null.");
                }

                RunProgressStatistics.Validate(candidate);
                // The flag is set on the candidate only after validation, and the save must return
                // a payload that still carries it.
                candidate.modApplied = true;
                ProgressSaveDataV7 savedPayload = save(candidate);
                if (savedPayload == null || !savedPayload.modApplied)
                {
                    throw new InvalidDataException(
                        "Saved Progress V7 did not retain the Mod-applied exclusion flag.");
                }

                RunProgressStatistics.Validate(savedPayload);

                commit(savedPayload);
                seal();

                return true;
            }
            catch (Exception exception)
            {
                failure = exception;
                return false;
            }
        }

        /// <summary>
        /// 図鑑発見済みデータを取得する
        /// </summary>
        public static EncyclopediaSaveDataV1 GetEncyclopediaData()
        {
            // Prefers the live index. When no catalog has built one yet, it falls back to the
            // encyclopedia stored in GameData.
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                return _discoveryIndex?.Snapshot()
                    ?? _gameData.GetEncyclopediaSnapshot();
            }
        }

        /// <summary>
        /// 図鑑発見済みデータを現在データと統合して保存する
        /// </summary>
        public static bool TryMergeEncyclopediaData(
            EncyclopediaSaveDataV1 discoveries)
        {
            // Returns false when no index exists or Add reports false. A true result only marks
            // progress dirty and may request a save through DiscoveryChanged.
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                if (_discoveryIndex == null
                    || !_discoveryIndex.Add(discoveries))
                {
                    return false;
                }
                DiscoveryChanged();
                return true;
            }
        }

        public static void ReconcileEncyclopediaData(
            EncyclopediaSaveDataV1 activeCatalog)
        {
            // Checked before any lock is taken.
            if (activeCatalog == null)
                throw new ArgumentNullException(nameof(activeCatalog));
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                // Discoveries from the index are folded into GameData first, so reconciliation
                // against the catalog sees them.
                if (_discoveryIndex != null)
                    _gameData.ReplaceEncyclopedia(
                        _discoveryIndex.Snapshot());
                _gameData.ReconcileEncyclopedia(activeCatalog);
                // A clone is kept so later changes to the caller's catalog don't alter future
                // index rebuilds.
                _discoveryCatalog = activeCatalog.Clone();
                ResetDiscoveryIndex();
                RefreshProgressDirtyState();
                TryPersistProgressData();
            }
        }

        internal static void DebugReplaceEncyclopediaData(
            EncyclopediaSaveDataV1 value)
        {
            // Refused before any lock is taken when debug commands are off.
            if (!BuildDefinition.IsDebugCommandEnabled())
                throw new InvalidOperationException(
                    "Debug commands are disabled in this build.");
            lock (PROGRESS_PERSISTENCE_LOCK)
            lock (ProgressWriteLock)
            {
                EnsureInitializedForSave();
                _gameData.ReplaceEncyclopedia(value);
                ResetDiscoveryIndex();
                PersistProgressDataOrThrow();
                PersistProgressDataOrThrow();
            }
        }

        /// <summary>
        /// V6 form of the V7 TrySaveSealAndCommitModApplied, with the same order: validate, set the
        /// flag, save, check the flag survived, validate, commit, seal.
        /// </summary>
        internal static bool TrySaveSealAndCommitModApplied(
            Func<ProgressSaveDataV6> createCandidate,
            Func<ProgressSaveDataV6, ProgressSaveDataV6> save,
            Action seal,
            Action<ProgressSaveDataV6> commit,
            out Exception failure)
        {
            failure = null;

            try
            {
                if (createCandidate == null)
                {
                    throw new ArgumentNullException(nameof(createCandidate));
                }

                if (save == null)
                {
                    throw new ArgumentNullException(nameof(save));
                }

                if (seal == null)
                {
                    throw new ArgumentNullException(nameof(seal));
                }

                if (commit == null)
                {
                    throw new ArgumentNullException(nameof(commit));
                }

                ProgressSaveDataV6 candidate = createCandidate();
                if (candidate == null)
                {
                    throw new InvalidDataException(
                        "Progress V6 Mod-applied candidate is null.");
                }

                RunProgressStatistics.Validate(candidate);
                candidate.modApplied = true;
                ProgressSaveDataV6 savedPayload = save(candidate);
                if (savedPayload == null || !savedPayload.modApplied)
                {
                    throw new InvalidDataException(
                        "Saved Progress V6 did not retain the Mod-applied exclusion flag.");
                }

                RunProgressStatistics.Validate(savedPayload);

                commit(savedPayload);
                seal();

                return true;
            }
            catch (Exception exception)
            {
                failure = exception;
                return false;
            }
        }

        /// <summary>
        /// V4 form of the same sequence; any exception, including null delegates, is returned
        /// through failure.
        /// </summary>
        internal static bool TrySaveSealAndCommitModApplied(
            Func<ProgressSaveDataV4> createCandidate,
            Func<ProgressSaveDataV4, ProgressSaveDataV4> save,
            Action seal,
            Action<ProgressSaveDataV4> commit,
            out Exception failure)
        {
            failure = null;

            try
            {
                if (createCandidate == null)
                {
                    throw new ArgumentNullException(nameof(createCandidate));
                }

                if (save == null)
                {
                    throw new ArgumentNullException(nameof(save));
                }

                if (seal == null)
                {
                    throw new ArgumentNullException(nameof(seal));
                }

                if (commit == null)
                {
                    throw new ArgumentNullException(nameof(commit));
                }

                ProgressSaveDataV4 candidate = createCandidate();
                if (candidate == null)
                {
                    throw new InvalidDataException(
                        "Progress V4 Mod-applied candidate is null.");
                }

                RunProgressStatistics.Validate(candidate);
                candidate.modApplied = true;
                ProgressSaveDataV4 savedPayload = save(candidate);
                if (savedPayload == null || !savedPayload.modApplied)
                {
                    throw new InvalidDataException(
                        "Saved Progress V4 did not retain the Mod-applied exclusion flag.");
                }

                RunProgressStatistics.Validate(savedPayload);

                commit(savedPayload);
                seal();

                return true;
            }
            catch (Exception exception)
            {
                failure = exception;
                return false;
            }
        }

        /// <summary>
        /// Wraps the seal call so that a null delegate or a thrown exception comes back as false
        /// with the exception, instead of propagating.
        /// </summary>
        internal static bool TrySealModAppliedRecovery(
            Action seal,
            out Exception failure)
        {
            failure = null;

            try
            {
                if (seal == null)
                {
                    throw new ArgumentNullException(nameof(seal));
                }

                seal();
                return true;
            }
            catch (Exception exception)
            {
                failure = exception;
                return false;
            }
        }

        public static int GetVSyncCount()
        {
            return _gameData.GetVSyncCount();
        }

        public static void SetVSyncCount(int value)
        {
            // Sanitized before saving, then applied together with the stored target frame rate.
            int sanitizedValue = FrameRateSettings.SanitizeVSyncCount(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetVSyncCount(sanitizedValue);
            });
            ApplyFrameRateSettings(
                sanitizedValue,
                _gameData.GetTargetFrameRate());
        }

        public static int GetTargetFrameRate()
        {
            return _gameData.GetTargetFrameRate();
        }

        public static void SetTargetFrameRate(int value)
        {
            // Sanitized before saving, then applied together with the stored vSync count.
            int sanitizedValue =
                FrameRateSettings.SanitizeTargetFrameRate(value);
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetTargetFrameRate(sanitizedValue);
            });
            ApplyFrameRateSettings(
                _gameData.GetVSyncCount(),
                sanitizedValue);
        }

        /// <summary>
        /// Reapplies the stored screen settings without saving, for example after the display setup
        /// changes.
        /// </summary>
        public static void RefreshScreenResolutionForCurrentDisplay()
        {
            ApplyScreenSettings(
                _gameData.GetScreenMode(),
                _gameData.GetUsingDisplayIndex(),
                _gameData.GetScreenResolution(),
                _gameData.GetScreenAspectRatio());
        }

        /// <summary>
        /// 抗争に勝てそうな任侠団体をセットする
        /// </summary>
        /// <param name="patrons">Patrons.</param>
        public static void SetPatrons(BaseSystem.Patron[] patrons)
        {
            // Patron selection is part of progress, so this goes through InvokeSave and its two
            // locks.
            InvokeSave(() =>
            {
                _gameData.SetSelectedPatrons(patrons);
            });
        }

        /// <summary>
        /// 出向先の担当情報と開始地点を1度の保存でセットする
        /// </summary>
        /// <param name="patrons">担当.</param>
        /// <param name="initialPointIndex">開始地点. id.</param>
        public static void SetOfficePreparationSelection(
            BaseSystem.Patron[] patrons,
            int initialPointIndex)
        {
            // Both values change inside one InvokeSave, so they are compared and written in a
            // single save.
            InvokeSave(() =>
            {
                _gameData.SetSelectedPatrons(patrons);
                _gameData.SetOfficeSelectedInitialPointIndex(initialPointIndex);
            });
        }

        /// <summary>
        /// 抗争に勝てそうな任侠団体を取得する
        /// </summary>
        public static BaseSystem.Patron[] GetPatrons()
        {
            return _gameData.GetSelectedPatrons();
        }

        /// <summary>
        /// 抗争に勝てそうな任侠団体を取得する
        /// 
        /// 実際に選択されている担当を取得するメソッドは
        /// GetPatronsです。
        /// </summary>
        public static BaseSystem.Patron[] GetUnlockedPatrons()
        {
            return _gameData.GetUnlockedPatrons();
        }

        /// <summary>
        /// 抗争に勝てそうな任侠団体を設定する
        /// </summary>
        public static void SetUnlockedPatrons(BaseSystem.Patron[] patrons)
        {
            InvokeSave(() =>
            {
                _gameData.SetUnlockedPatrons(patrons);
            });
        }

        /// <summary>
        /// 抗争に勝てそうな任侠団体を追加する
        /// </summary>
        /// <param name="patron">Patron.</param>
        public static bool AddUnlockedPatron(BaseSystem.Patron patron)
        {
            // Returns GameData's result. The save runs either way, but writes only if the export
            // changed.
            return InvokeSave(() =>
            {
                return _gameData.AddUnlockedPatron(patron);
            });
        }

        /// <summary>
        /// キーコンフィグを更新して保存する。
        /// 変更されたものは、保存後にActionTagReplacer.RemakeActionTagMappings()
        /// を呼ぶ
        /// </summary>
        public static void SetKeyConfig(GameActions gameAction, string newKeyName, string newPath, KeyConfigMode mode)
        {
            // After the save, key config is applied and action tag mappings are rebuilt before the
            // mode is emitted, so subscribers see the updated bindings. These steps run after the
            // settings lock is released.
            InvokeUserSettingsSave(() =>
            {
                _gameData.SetKeyConfig(gameAction, newKeyName, newPath, mode);
            });
            _gameData.ApplyKeyConfig();
            ActionTagReplacer.RemakeActionTagMappings();
            KEY_CONFIG_CHANGED.OnNext(mode);
        }

        /// <summary>
        /// キーコンフィグ名を取得する
        /// </summary>
        /// <param name="gameAction">Game action.</param>
        /// <param name="mode">モード</param>
        /// <returns>キー名.</returns>
        public static string GetKeyConfigName(GameActions gameAction, KeyConfigMode mode)
        {
            return _gameData.GetKeyConfigName(gameAction, mode);
        }

        /// <summary>
        /// Non-keyboard modes return the stored key name as is. Keyboard bindings are formatted
        /// from path and name with false as the final argument, whereas GetActionName passes true.
        /// </summary>
        public static string GetKeyConfigDisplayName(GameActions gameAction, KeyConfigMode mode)
        {
            GameData.KeyConfigData keyConfig = _gameData.GetKeyConfigData(gameAction, mode);
            return mode != KeyConfigMode.Keyboard
                ? keyConfig.keyName
                : BindingDisplayFormatter.Format(keyConfig.keyPath, keyConfig.keyName, false);
        }

        /// <summary>
        /// キーコンフィグを初期化する
        /// 保存後にActionTagReplacer.RemakeActionTagMappings()を呼ぶ
        /// </summary>
        public static void ResetKeyConfig(KeyConfigMode mode)
        {
            // Mappings are rebuilt and the mode emitted after the reset is saved.
            InvokeUserSettingsSave(() =>
            {
                _gameData.ResetKeyConfig(mode);
            });
            ActionTagReplacer.RemakeActionTagMappings();
            KEY_CONFIG_CHANGED.OnNext(mode);
        }

        /// <summary>
        /// キーコンフィグのパスを取得する
        /// </summary>
        /// <param name="gameAction">Game action.</param>
        /// <param name="mode">モード</param>
        /// <returns>The key config path.</returns>
        public static string GetKeyConfigPath(GameActions gameAction, KeyConfigMode mode)
        {
            return _gameData.GetKeyConfigPath(gameAction, mode);
        }

        /// <summary>
        /// Resolves from the fallbacks on first use when nothing has set it yet.
        /// </summary>
        public static Locale GetLocale()
        {
            _locale ??= ResolveLocale(null);
            return _locale;
        }

        /// <summary>
        /// localeを設定する
        /// </summary>
        public static void SetLocale(Locale inLocale)
        {
            // Only _locale changes. The user settings export reads its code, so the dirty check
            // sees the change. A null argument is replaced by a resolved fallback during the save.
            InvokeUserSettingsSave(() =>
            {
                _locale = inLocale;
            });
        }

        public static bool GetIsTutorialEnd()
        {
            return _gameData.GetIsTutorialEnd();
        }

        public static void SetIsTutorialEnd(bool isTutorialEnd)
        {
            // Stored in progress, so it goes through InvokeSave.
            InvokeSave(() =>
            {
                _gameData.SetIsTutorialEnd(isTutorialEnd);
            });
        }

        /// <summary>
        /// 通常ゲームモードの難易度設定を更新する
        /// </summary>
        /// <param name="difficulty">Difficulty.</param>
        public static void SetDifficultyNormalGame(Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetDifficultyNormalGame(difficulty);
            });
        }

        /// <summary>
        /// 特殊任務ゲームモードの難易度設定を更新する
        /// </summary>
        /// <param name="difficulty">Difficulty.</param>
        public static void SetDifficultySpecialMission(Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetDifficultySpecialMission(difficulty);
            });
        }

        /// <summary>
        /// 特殊任務ゲームモードの指定任務難易度設定を更新する
        /// </summary>
        /// <param name="missionType">Mission type.</param>
        /// <param name="difficulty">Difficulty.</param>
        public static void SetDifficultySpecialMission(MissionType missionType, Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetDifficultySpecialMission(missionType, difficulty);
            });
        }

        public static void SetDifficultyReckoning(Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetDifficultyReckoning(difficulty);
            });
        }

        /// <summary>
        /// 通常ゲームモードの難易度設定を取得する
        /// </summary>
        public static Difficulty GetDifficultyNormalGame()
        {
            return _gameData.GetDifficultyNormalGame();
        }

        /// <summary>
        /// 特殊任務ゲームモードの難易度設定を取得する
        /// </summary>
        public static Difficulty GetDifficultySpecialMission()
        {
            return _gameData.GetDifficultySpecialMission();
        }

        /// <summary>
        /// 特殊任務ゲームモードの指定任務難易度設定を取得する
        /// </summary>
        /// <param name="missionType">Mission type.</param>
        public static Difficulty GetDifficultySpecialMission(MissionType missionType)
        {
            return _gameData.GetDifficultySpecialMission(missionType);
        }

        public static Difficulty GetDifficultyReckoning()
        {
            return _gameData.GetDifficultyReckoning();
        }

        /// <summary>
        /// 解放済み最高難易度を表すインデックスを返す
        /// </summary>
        public static int GetMaxUnlockedDifficultyIndex(Difficulty? additionalInfernoUnlock = null)
        {
            // The optional difficulty is passed straight through to GameData.
            return _gameData.GetMaxUnlockedDifficultyIndex(additionalInfernoUnlock);
        }

        /// <summary>
        /// 解放済み最高難易度を返す
        /// </summary>
        public static Difficulty GetMaxUnlockedDifficulty()
        {
            return _gameData.GetMaxUnlockedDifficulty();
        }

        /// <summary>
        /// 解放済み最高難易度を設定し、進行条件変化を通知する
        /// </summary>
        public static void SetMaxUnlockedDifficultyIndex(int index)
        {
            // The condition event fires even when the index was already at this value.
            InvokeSave(() =>
            {
                _gameData.SetMaxUnlockedDifficultyIndex(index);
            });
            NotifyAdvConditionSourceChanged();
        }

        /// <summary>
        /// ノーマルゲームを指定難易度でクリアしたことを記録する
        /// </summary>
        /// <returns>新規クリアだった場合はtrue</returns>
        public static bool AddClearedNormalGameDifficulty(Difficulty difficulty)
        {
            // The condition event fires only when this difficulty was newly added.
            bool added = InvokeSave(() =>
                _gameData.AddClearedNormalGameDifficulty(difficulty));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }
            return added;
        }

        /// <summary>
        /// 指定難易度のInferno解放状態を設定する<br/>
        /// 変更された場合は進行条件変化を通知する
        /// </summary>
        public static bool SetInfernoDifficultyUnlocked(Difficulty difficulty, bool unlocked)
        {
            // Returns GameData's change result, and the condition event fires only on a real
            // change.
            bool changed = InvokeSave(() =>
                _gameData.SetInfernoDifficultyUnlocked(difficulty, unlocked));
            if (changed)
            {
                NotifyAdvConditionSourceChanged();
            }
            return changed;
        }

        /// <summary>
        /// Inferno解放済みセットに指定難易度が含まれているか
        /// </summary>
        public static bool IsInfernoDifficultyUnlocked(Difficulty difficulty)
        {
            return _gameData.IsInfernoDifficultyUnlocked(difficulty);
        }

        /// <summary>
        /// リコニングの解放済みを設定する。変更された場合は進行条件変化を通知する
        /// </summary>
        /// <returns>変更された場合はtrue</returns>
        public static bool SetReckoningUnlocked(bool unlocked)
        {
            // The reckoning event fires before the general condition event, and both fire only on
            // a real change.
            bool changed = InvokeSave(() => _gameData.SetReckoningUnlocked(unlocked));
            if (changed)
            {
                ReckoningUnlockChanged?.Invoke();
                NotifyAdvConditionSourceChanged();
            }
            return changed;
        }

        /// <summary>
        /// リコニングを指定難易度でクリアしたことを記録する
        /// </summary>
        /// <returns>新規クリアだった場合はtrue</returns>
        public static bool AddClearedReckoningDifficulty(Difficulty difficulty)
        {
            // Notifies only for a newly recorded clear.
            bool added = InvokeSave(() =>
                _gameData.AddClearedReckoningDifficulty(difficulty));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }
            return added;
        }

        public static bool IsReckoningUnlocked()
        {
            return _gameData.IsReckoningUnlocked();
        }

        /// <summary>
        /// リコニングを何らかの難易度でクリアしているか
        /// </summary>
        public static bool HasClearedReckoning()
        {
            return _gameData.HasClearedReckoning();
        }

        public static bool IsReckoningDifficultyCleared(Difficulty difficulty)
        {
            return _gameData.IsReckoningDifficultyCleared(difficulty);
        }

        public static bool AddClearedAdvPatronDifficulty(
            BaseSystem.Patron patron,
            Difficulty difficulty)
        {
            // Notifies only when this patron and difficulty pair was newly added.
            bool added = InvokeSave(() =>
                _gameData.AddClearedAdvPatronDifficulty(patron, difficulty));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }
            return added;
        }

        public static bool IsAdvPatronDifficultyCleared(
            BaseSystem.Patron patron,
            Difficulty difficulty)
        {
            return _gameData.IsAdvPatronDifficultyCleared(patron, difficulty);
        }

        public static bool TryGetMaxClearedNormalGameDifficulty(
            out Difficulty difficulty)
        {
            return _gameData.TryGetMaxClearedNormalGameDifficulty(out difficulty);
        }

        /// <summary>
        /// ノーマルゲームを指定難易度でクリア済みか判定する
        /// </summary>
        public static bool IsNormalGameDifficultyCleared(Difficulty difficulty)
        {
            return _gameData.IsNormalGameDifficultyCleared(difficulty);
        }

        public static bool IsDifficultyClearedInAnyGameMode(Difficulty difficulty)
        {
            return _gameData.IsDifficultyClearedInAnyGameMode(difficulty);
        }

        /// <summary>
        /// 現在のバージョンでエンドコンテンツ通知を表示済みか判定する
        /// </summary>
        public static bool HasShownCurrentVersionEndContentNoticeID(string milestoneID)
        {
            return _gameData.HasShownCurrentVersionEndContentNoticeID(milestoneID);
        }

        /// <summary>
        /// 現在のバージョンでエンドコンテンツ通知を表示済みとして記録する
        /// </summary>
        public static bool AddShownCurrentVersionEndContentNoticeID(string milestoneID)
        {
            // Returns GameData's result. The save attempt writes nothing when the ID was already
            // recorded, since the export is unchanged.
            return InvokeSave(() => _gameData.AddShownCurrentVersionEndContentNoticeID(milestoneID));
        }

        public static bool HasShownOfficeEntryModeUnlockNoticeID(
            string noticeID)
        {
            return _gameData.HasShownOfficeEntryModeUnlockNoticeID(noticeID);
        }

        public static bool AddShownOfficeEntryModeUnlockNoticeID(
            string noticeID)
        {
            // Also handed to OfficeEntryModeUnlockNoticeState by Initialize, so notice marks from
            // there are saved the same way.
            return InvokeSave(() =>
                _gameData.AddShownOfficeEntryModeUnlockNoticeID(
                    noticeID));
        }

        public static bool HasAcknowledgedLeaseFeature()
        {
            return _gameData.HasAcknowledgedLeaseFeature();
        }

        public static bool AcknowledgeLeaseFeature()
        {
            // Returns GameData's result, saving only if the export changed.
            return InvokeSave(() =>
                _gameData.AcknowledgeLeaseFeature());
        }

        public static int GetPendingDifficultyUnlockNoticeIndex()
        {
            return _gameData.GetPendingDifficultyUnlockNoticeIndex();
        }

        public static void SetPendingDifficultyUnlockNoticeIndex(int index)
        {
            // Part of progress, so pending notice changes take both progress locks.
            InvokeSave(() =>
            {
                _gameData.SetPendingDifficultyUnlockNoticeIndex(index);
            });
        }

        public static bool TryGetPendingDifficultyUnlockNotice(out Difficulty difficulty)
        {
            return _gameData.TryGetPendingDifficultyUnlockNotice(out difficulty);
        }

        public static void SetPendingDifficultyUnlockNotice(Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetPendingDifficultyUnlockNotice(difficulty);
            });
        }

        public static void ClearPendingDifficultyUnlockNotice()
        {
            InvokeSave(() =>
            {
                _gameData.ClearPendingDifficultyUnlockNotice();
            });
        }

        public static int GetSpecialMissionMinDifficultyIndex()
        {
            return _gameData.GetSpecialMissionMinDifficultyIndex();
        }

        public static Difficulty GetSpecialMissionMinDifficulty()
        {
            return _gameData.GetSpecialMissionMinDifficulty();
        }

        public static int GetMaxUnlockedSpecialMissionDifficultyIndex(
            MissionType missionType,
            Difficulty? additionalInfernoUnlock = null)
        {
            // Passes the mission and the optional difficulty through to GameData.
            return _gameData.GetMaxUnlockedSpecialMissionDifficultyIndex(
                missionType,
                additionalInfernoUnlock);
        }

        public static void SetMaxUnlockedSpecialMissionDifficultyIndex(
            MissionType missionType,
            int index)
        {
            InvokeSave(() =>
            {
                // The condition event fires even when the stored index didn't change.
                _gameData.SetMaxUnlockedSpecialMissionDifficultyIndex(missionType, index);
            });
            NotifyAdvConditionSourceChanged();
        }

        public static bool AddClearedSpecialMissionDifficulty(
            MissionType missionType,
            Difficulty difficulty)
        {
            // Notifies only when the clear was newly recorded for this mission.
            bool added = InvokeSave(() =>
                _gameData.AddClearedSpecialMissionDifficulty(missionType, difficulty));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }
            return added;
        }

        public static bool TryGetMaxClearedSpecialMissionDifficulty(
            MissionType missionType,
            out Difficulty difficulty)
        {
            return _gameData.TryGetMaxClearedSpecialMissionDifficulty(
                missionType,
                out difficulty);
        }

        public static bool IsSpecialMissionDifficultyCleared(
            MissionType missionType,
            Difficulty difficulty)
        {
            return _gameData.IsSpecialMissionDifficultyCleared(
                missionType,
                difficulty);
        }

        public static MissionType[] GetPendingSpecialMissionDifficultyUnlockNoticeMissions()
        {
            return _gameData.GetPendingSpecialMissionDifficultyUnlockNoticeMissions();
        }

        public static bool TryGetPendingSpecialMissionDifficultyUnlockNotice(
            MissionType missionType,
            out Difficulty difficulty)
        {
            return _gameData.TryGetPendingSpecialMissionDifficultyUnlockNotice(
                missionType,
                out difficulty);
        }

        public static void SetPendingSpecialMissionDifficultyUnlockNotice(
            MissionType missionType,
            Difficulty difficulty)
        {
            InvokeSave(() =>
            {
                _gameData.SetPendingSpecialMissionDifficultyUnlockNotice(
                    missionType,
                    difficulty);
            });
        }

        public static void ClearPendingSpecialMissionDifficultyUnlockNotice(
            MissionType missionType)
        {
            InvokeSave(() =>
            {
                _gameData.ClearPendingSpecialMissionDifficultyUnlockNotice(
                    missionType);
            });
        }

        public static MissionType[] GetPendingSpecialMissionUnlockNoticeMissions()
        {
            return _gameData.GetPendingSpecialMissionUnlockNoticeMissions();
        }

        public static bool AddPendingSpecialMissionUnlockNotice(MissionType missionType)
        {
            // Returns GameData's result. An unchanged export means no write.
            return InvokeSave(() => _gameData.AddPendingSpecialMissionUnlockNotice(missionType));
        }

        public static bool ClearPendingSpecialMissionUnlockNotice(MissionType missionType)
        {
            return InvokeSave(() => _gameData.ClearPendingSpecialMissionUnlockNotice(missionType));
        }

        /// <summary>
        /// ファム時間キューブの加速上限値を取得する
        /// </summary>
        public static float GetFamTimeScaleLimit()
        {
            return _gameData.GetFamTimeScaleLimit();
        }

        // ファム時間キューブの加速上限値を設定する
        public static void SetFamTimeScaleLimit(float value)
        {
            // Stored in device settings rather than progress, and passed to GameData without
            // sanitizing here.
            InvokeDeviceSettingsSave(() =>
            {
                _gameData.SetFamTimeScaleLimit(value);
            });
        }

        /// <summary>
        /// ゲーム内効果音を聴いた回数を取得する
        /// </summary>
        public static int GetEntryInGameVoicePlayCount()
        {
            return _gameData.GetEntryInGameVoicePlayCount();
        }

        /// <summary>
        /// ゲーム内効果音を聴いた回数を加算する
        /// </summary>
        public static void IncrementEntryInGameVoicePlayCount()
        {
            // Read and write happen inside one InvokeSave under the progress locks, so concurrent
            // increments can't lose a count. Example: 4 becomes 5.
            InvokeSave(() =>
            {
                _gameData.SetEntryInGameVoicePlayCount(
                    _gameData.GetEntryInGameVoicePlayCount() + 1
                );
            });
        }

        /// <summary>
        /// ゲーム内効果音を聴いた回数をリセットする
        /// </summary>
        public static void ResetEntryInGameVoicePlayCount()
        {
            InvokeSave(() =>
            {
                _gameData.SetEntryInGameVoicePlayCount(0);
            });
        }

        /// <summary>
        /// 指定任侠団体のコイン残高を取得する
        /// </summary>
        /// <param name="patron">Patron.</param>
        /// <returns>The currency balance.</returns>
        public static int GetCurrencyBalance(BaseSystem.Patron patron)
        {
            // The patron is mapped to a currency ID first, so this reads the same balance as the
            // int overload.
            return _gameData.GetCurrencyBalance(CurrencyRecord.ToCurrencyID(patron));
        }

        public static int GetCurrencyBalance(int currencyID)
        {
            return _gameData.GetCurrencyBalance(currencyID);
        }

        /// <summary>
        /// コイン残高配列を取得する
        /// </summary>
        /// <returns>The currency balances.</returns>
        public static int[] GetCurrencyBalances()
        {
            return _gameData.GetCurrencyBalances();
        }

        /// <summary>
        /// 指定任侠団体のコイン残高を設定する
        /// </summary>
        /// <param name="patron">Patron.</param>
        /// <param name="amount">Amount.</param>
        public static void SetCurrencyBalance(BaseSystem.Patron patron, int amount)
        {
            // Notifies unconditionally after the save, even when the balance didn't change.
            InvokeSave(() =>
            {
                _gameData.SetCurrencyBalance(CurrencyRecord.ToCurrencyID(patron), amount);
            });
            NotifyAdvConditionSourceChanged();
        }

        /// <summary>
        /// 指定任侠団体のコインを加算する
        /// </summary>
        /// <param name="patron">Patron.</param>
        /// <param name="amount">Amount.</param>
        public static void AddCurrency(BaseSystem.Patron patron, int amount)
        {
            InvokeSave(() =>
            {
                _gameData.AddCurrencyBalance(CurrencyRecord.ToCurrencyID(patron), amount);
            });
            NotifyAdvConditionSourceChanged();
        }

        public static void AddCurrency(int currencyID, int amount)
        {
            InvokeSave(() =>
            {
                _gameData.AddCurrencyBalance(currencyID, amount);
            });
            NotifyAdvConditionSourceChanged();
        }

        public static void AddCurrencies(int[] currencyIDs, int amount)
        {
            InvokeSave(() =>
            {
                // The same amount is applied to each listed currency ID in one save.
                _gameData.AddCurrencyBalances(currencyIDs, amount);
            });
            NotifyAdvConditionSourceChanged();
        }

        public static void AddCurrenciesByPatrons(
            BaseSystem.Patron[] patrons,
            int amount,
            bool includeGehenna)
        {
            InvokeSave(() =>
            {
                // Currency IDs are deduplicated from the patrons before the amount is added.
                // includeGehenna is passed through as given.
                _gameData.AddCurrencyBalances(
                    CurrencyRecord.BuildUniqueCurrencyIDs(patrons, includeGehenna),
                    amount);
            });
            NotifyAdvConditionSourceChanged();
        }

        /// <summary>
        /// 指定任侠団体のコインを消費する
        /// </summary>
        /// <param name="patron">Patron.</param>
        /// <param name="amount">Amount.</param>
        public static bool TrySpendCurrency(BaseSystem.Patron patron, int amount)
        {
            return TrySpendCurrency(
                CurrencyRecord.ToCurrencyID(patron),
                amount);
        }

        public static bool TrySpendCurrency(int currencyID, int amount)
        {
            // A failed spend still runs the save path, but the export is unchanged so nothing is
            // written. Only a successful spend notifies.
            bool result = InvokeSave(() =>
            {
                return _gameData.TrySpendCurrency(currencyID, amount);
            });

            if (result)
            {
                NotifyAdvConditionSourceChanged();
            }

            return result;
        }

        public static bool IsPerkEnabled(string perkID)
        {
            return _gameData.IsPerkEnabled(perkID);
        }

        public static void SetPerkEnabled(string perkID, bool enabled)
        {
            // Perk state is part of progress and goes through InvokeSave.
            InvokeSave(() =>
            {
                _gameData.SetPerkEnabled(perkID, enabled);
            });
        }

        /// <summary>
        /// 表示済みパーク通知IDを取得する
        /// </summary>
        public static string[] GetShownOfficeEntryPerkNoticeIDs()
        {
            return _gameData.GetShownOfficeEntryPerkNoticeIDs();
        }

        /// <summary>
        /// 表示済みパーク通知IDを設定する
        /// </summary>
        public static void SetShownOfficeEntryPerkNoticeIDs(
            string[] perkIDs)
        {
            InvokeSave(() =>
            {
                _gameData.SetShownOfficeEntryPerkNoticeIDs(perkIDs);
            });
        }

        /// <summary>
        /// 表示済みパーク通知IDを追加する
        /// </summary>
        public static void AddShownOfficeEntryPerkNoticeIDs(
            IEnumerable<string> perkIDs)
        {
            // Additions are made in one InvokeSave, so the whole set is written at most once.
            InvokeSave(() =>
            {
                _gameData.AddShownOfficeEntryPerkNoticeIDs(perkIDs);
            });
        }

        /// <summary>
        /// 次回出向予告済みパークIDを取得する
        /// </summary>
        public static string[] GetShownOfficeEntryPerkNextNoticeIDs()
        {
            return _gameData.GetShownOfficeEntryPerkNextNoticeIDs();
        }

        /// <summary>
        /// 次回出向予告済みパークIDを追加する
        /// </summary>
        public static void AddShownOfficeEntryPerkNextNoticeIDs(
            IEnumerable<string> perkIDs)
        {
            InvokeSave(() =>
            {
                _gameData.AddShownOfficeEntryPerkNextNoticeIDs(perkIDs);
            });
        }

        /// <summary>
        /// 指定出発地点を通常ゲームでクリア済みかを記録する
        /// </summary>
        public static bool AddClearedInitialBiome(BiomeType biome)
        {
            // Notifies only when the biome was newly recorded.
            bool added = InvokeSave(() => _gameData.AddClearedInitialBiome(biome));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }
            return added;
        }

        /// <summary>
        /// 指定出発地点を通常ゲームでクリア済みか判定する
        /// </summary>
        public static bool IsInitialBiomeCleared(BiomeType biome)
        {
            return _gameData.IsInitialBiomeCleared(biome);
        }

        /// <summary>
        /// 外嵌め枠の最大上限（償還で参照）
        /// </summary>
        /// <returns>amount.</returns>
        public static int GetMaxOutGehennaStake()
        {
            return _gameData.GetMaxOutGehennaStake();
        }

        /// <summary>
        /// 外嵌め枠の最大数を設定する
        /// </summary>
        /// <param name="amount">Amount.</param>
        public static void SetMaxOutGehennaStake(int amount)
        {
            InvokeSave(() =>
            {
                _gameData.SetMaxOutGehennaStake(amount);
            });
        }

        /// <summary>
        /// 表示済み在柵中ヒントIDを取得する
        /// </summary>
        public static string[] GetShownInGameTipIDs()
        {
            return _gameData.GetShownInGameTipIDs();
        }

        /// <summary>
        /// 表示済み在柵中ヒントかどうか判定する
        /// </summary>
        public static bool HasShownInGameTipID(string tipID)
        {
            return _gameData.HasShownInGameTipID(tipID);
        }

        /// <summary>
        /// 表示済み在柵中ヒントとして記録する
        /// </summary>
        public static bool AddShownInGameTipID(string tipID)
        {
            // Returns GameData's result; the save writes only if the set changed.
            return InvokeSave(() => _gameData.AddShownInGameTipID(tipID));
        }

        /// <summary>
        /// 出向先で有効なゲーム開始拠点群を取得する
        /// </summary>
        public static BiomeType[] GetOfficeInitialBiomes()
        {
            return _gameData.GetOfficeInitialBiomes();
        }

        /// <summary>
        /// 出向先で有効なゲーム開始拠点群を設定する
        /// </summary>
        public static void SetOfficeInitialBiomes(BiomeType[] biomes)
        {
            InvokeSave(() =>
            {
                _gameData.SetOfficeInitialBiomes(biomes);
            });
        }

        /// <summary>
        /// 出向受付で選択した開始地点インデックスを取得する
        /// </summary>
        public static int GetOfficeSelectedInitialPointIndex()
        {
            return _gameData.GetOfficeSelectedInitialPointIndex();
        }

        /// <summary>
        /// 出向受付で選択した開始地点インデックスを設定する
        /// </summary>
        public static void SetOfficeSelectedInitialPointIndex(int index)
        {
            InvokeSave(() =>
            {
                _gameData.SetOfficeSelectedInitialPointIndex(index);
            });
        }

        /// <summary>
        /// 出向先の開始地点をリセットする
        /// </summary>
        public static void ResetOfficeInitialPoints()
        {
            InvokeSave(() =>
            {
                _gameData.ResetOfficeInitialPoints();
            });
        }

        /// <summary>
        /// 出向先で装着中の税効果IDスロットを取得する
        /// </summary>
        public static string[] GetOfficeTaxEffectIDs()
        {
            return _gameData.GetOfficeTaxEffectIDs();
        }

        /// <summary>
        /// 出向先で装着中の税効果の有効状態を取得する
        /// </summary>
        public static bool[] GetOfficeTaxEnabledFlags()
        {
            return _gameData.GetOfficeTaxEnabledFlags();
        }

        /// <summary>
        /// 出向先で装着中の税効果スロットを設定する
        /// </summary>
        public static void SetOfficeTaxSlots(
            string[] effectIDs,
            bool[] enabledFlags)
        {
            // Effect IDs and enabled flags are set together, so both are saved in one write.
            InvokeSave(() =>
            {
                _gameData.SetOfficeTaxSlots(effectIDs, enabledFlags);
            });
        }

        /// <summary>
        /// 出向先の税効果スロットを初期化する
        /// </summary>
        public static void ResetOfficeTaxSlots()
        {
            InvokeSave(() =>
            {
                _gameData.ResetOfficeTaxSlots();
            });
        }

        /// <summary>
        /// 読了済みの完結本ADV話数IDを取得する
        /// </summary>
        public static string[] GetReadAdvEpisodeIDs()
        {
            return _gameData.GetReadAdvEpisodeIDs();
        }

        /// <summary>
        /// 指定ADV話数を読了済みか判定する
        /// </summary>
        public static bool IsAdvEpisodeRead(string episodeID)
        {
            return _gameData.IsAdvEpisodeRead(episodeID);
        }

        /// <summary>
        /// 指定ADV話数の読了状態を設定する
        /// </summary>
        public static bool SetAdvEpisodeRead(string episodeID, bool read)
        {
            // Read-state events fire only when GameData reports a change.
            bool changed = InvokeSave(() =>
                _gameData.SetAdvEpisodeRead(episodeID, read));
            if (changed)
            {
                NotifyAdvReadStateChanged();
            }
            return changed;
        }

        /// <summary>
        /// 指定任侠の読了済みADV話数を数える
        /// </summary>
        public static int CountReadAdvEpisodesByPatron(BaseSystem.Patron patron)
        {
            return _gameData.CountReadAdvEpisodesByPatron(patron);
        }

        /// <summary>
        /// ADV戦闘勝利数を取得する
        /// </summary>
        public static int GetAdvDefeatCount()
        {
            return _gameData.GetAdvDefeatCount();
        }

        /// <summary>
        /// ADV戦闘勝利数を1加算する
        /// </summary>
        public static int IncrementAdvDefeatCount()
        {
            // Returns the count GameData reports after incrementing. The condition event fires on
            // every call.
            int count = InvokeSave(() =>
                _gameData.IncrementAdvDefeatCount());
            NotifyAdvConditionSourceChanged();
            return count;
        }

        /// <summary>
        /// ADV戦闘勝利数を既に報告済みの件数以上へ引き上げる
        /// 既に目標値以上なら変更せず、保存もしない
        /// </summary>
        public static int EnsureAdvDefeatCountAtLeast(int targetCount)
        {
            // When the count is already at or above the target, the export is unchanged and no
            // write occurs. The condition event still fires.
            int count = InvokeSave(() =>
                _gameData.EnsureAdvDefeatCountAtLeast(targetCount));
            NotifyAdvConditionSourceChanged();
            return count;
        }

        /// <summary>
        /// ADV戦闘で選択された任侠ごとの勝利数を取得する
        /// </summary>
        public static int GetAdvMostUsedPatronDefeatCount(BaseSystem.Patron patron)
        {
            return _gameData.GetAdvMostUsedPatronDefeatCount(patron);
        }

        /// <summary>
        /// ADV戦闘で選択された任侠ごとの勝利数を1加算する
        /// </summary>
        public static int IncrementAdvMostUsedPatronDefeatCount(BaseSystem.Patron patron)
        {
            int count = InvokeSave(() =>
                _gameData.IncrementAdvMostUsedPatronDefeatCount(patron));
            NotifyAdvConditionSourceChanged();
            return count;
        }

        /// <summary>
        /// ADV戦闘で選択された任侠ごとの勝利数を既報告済みの件数以上へ引き上げる
        /// </summary>
        public static int EnsureAdvMostUsedPatronDefeatCountAtLeast(
            BaseSystem.Patron patron,
            int targetCount)
        {
            // Same behaviour as EnsureAdvDefeatCountAtLeast, for one patron's count.
            int count = InvokeSave(() =>
                _gameData.EnsureAdvMostUsedPatronDefeatCountAtLeast(
                    patron,
                    targetCount));
            NotifyAdvConditionSourceChanged();
            return count;
        }

        /// <summary>
        /// ADV話数進捗を初期化する（初期契約・初期対抗団体は維持）
        /// </summary>
        public static void ResetAdvEpisodeProgress()
        {
            // Read-state and condition events fire on every call, whether or not anything was
            // reset.
            InvokeSave(() =>
            {
                _gameData.ResetAdvEpisodeProgress();
            });
            NotifyAdvReadStateChanged();
        }

        /// <summary>
        /// 特殊任務をクリア済みか判定する
        /// </summary>
        public static bool IsSpecialMissionCleared(MissionType missionType)
        {
            return _gameData.IsSpecialMissionCleared(missionType);
        }

        /// <summary>
        /// 特殊任務クリア済み数を取得する
        /// </summary>
        public static int GetClearedSpecialMissionCount()
        {
            return _gameData.GetClearedSpecialMissionCount();
        }

        /// <summary>
        /// 解放済み特殊任務を取得する
        /// </summary>
        public static MissionType[] GetUnlockedSpecialMissions()
        {
            return _gameData.GetUnlockedSpecialMissions();
        }

        /// <summary>
        /// 指定特殊任務を解放済みか判定する
        /// </summary>
        public static bool IsSpecialMissionUnlocked(MissionType missionType)
        {
            return _gameData.IsSpecialMissionUnlocked(missionType);
        }

        /// <summary>
        /// 指定特殊任務の解放状態を更新する
        /// </summary>
        public static bool SetSpecialMissionUnlocked(MissionType missionType, bool unlocked)
        {
            // Unlock and condition events fire only when GameData reports a change.
            bool changed = InvokeSave(() => _gameData.SetSpecialMissionUnlocked(missionType, unlocked));
            if (changed)
            {
                SpecialMissionUnlockChanged?.Invoke();
                NotifyAdvConditionSourceChanged();
            }

            return changed;
        }

        /// <summary>
        /// 指定特殊任務をクリア済みにする
        /// </summary>
        public static bool AddClearedSpecialMission(MissionType missionType)
        {
            bool added = InvokeSave(() => _gameData.AddClearedSpecialMission(missionType));
            if (added)
            {
                NotifyAdvConditionSourceChanged();
            }

            return added;
        }

        /// <summary>
        /// 指定操作のキー名を取得する
        /// </summary>
        public static string GetActionName(GameActions gameAction)
        {
            // Uses the keyboard binding only, formatted from its path and name.
            GameData.KeyConfigData keyConfig = _gameData.GetKeyConfigData(
                gameAction,
                KeyConfigMode.Keyboard);
            return BindingDisplayFormatter.Format(keyConfig.keyPath, keyConfig.keyName, true);
        }

        /// <summary>
        /// 拡大モードでの移動操作キー名の取得する
        /// </summary>
        public static string GetMoveActionName()
        {
            // Keys are joined with no separator when every name is one character, and with " / "
            // otherwise. Example: W, A, S, D becomes "WASD", while Up, Left, Down, Right becomes
            // "Up / Left / Down / Right".
            string[] keys =
            {
                GetActionName(GameActions.UpMoveAction),
                GetActionName(GameActions.LeftMoveAction),
                GetActionName(GameActions.DownMoveAction),
                GetActionName(GameActions.RightMoveAction)
            };
            return string.Join(Array.TrueForAll(keys, name => name.Length == 1) ? "" : " / ", keys);
        }

        /// <summary>
        /// 拡大モードでの選択操作キー名の取得する
        /// </summary>
        public static string GetSelectComboName()
        {
            // Back action first, then next action, always separated by " / ".
            return GetActionName(GameActions.SelectBackAction) + " / " + GetActionName(GameActions.SelectNextAction);
        }
    }
}
