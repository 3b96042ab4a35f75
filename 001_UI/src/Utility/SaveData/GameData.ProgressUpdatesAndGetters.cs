/*
 * Applies in-place updates to save data held in a GameData record: currency balances, perk states,
 * shown-notice and tip ID sets, office setup, ADV episode progress and special mission unlocks. It
 * also repairs loaded state and exposes getters. The ID collections are stored as arrays, and each
 * adder keeps them sorted and free of duplicates by merging and re-sorting on every change. Most
 * mutators first call the matching Ensure method so the backing field is ready before it is read.
 * ValidateAndRepair runs progress, user-setting and device-setting repair in that order, and
 * several getters re-sanitize their field and store the result back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseSystem;
using GameRule.SpecialMission;
using GameState;
using Map.Biome;
using UI;
using Unlocks;
using Unlocks.Perks;
using UnityEngine;

namespace Utility.SaveData
{
    public partial record GameData
    {
        /// <summary>
        /// Adds a signed amount to one balance and ignores invalid IDs. The current value is
        /// widened to long before the add, so a sum past int range is handed to ClampBalance
        /// instead of wrapping first. Negative amounts are allowed, so this can also lower a
        /// balance.
        /// </summary>
        public void AddCurrencyBalance(int currencyID, int amount)
        {
            EnsureCurrencyBalances();
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
            {
                return;
            }

            _currencyBalances[currencyID] = CurrencyRecord.ClampBalance(
                (long)_currencyBalances[currencyID] + amount);
        }

        /// <summary>
        /// Applies the same amount to every listed currency. Invalid IDs are skipped one by one, so
        /// a bad entry does not stop the rest of the array. A null array changes nothing.
        /// </summary>
        public void AddCurrencyBalances(int[] currencyIDs, int amount)
        {
            EnsureCurrencyBalances();
            if (currencyIDs == null)
            {
                return;
            }

            foreach (var currencyID in currencyIDs)
            {
                if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
                {
                    continue;
                }

                _currencyBalances[currencyID] = CurrencyRecord.ClampBalance(
                    (long)_currencyBalances[currencyID] + amount);
            }
        }

        /// <summary>
        /// Deducts only when the whole amount is available and returns whether it did. Negative
        /// amounts are refused, so this cannot be used to add funds. An amount of zero always
        /// succeeds on a valid ID. For example, a balance of 30 with amount 50 returns false and
        /// stays 30, while amount 30 leaves 0.
        /// </summary>
        public bool TrySpendCurrency(int currencyID, int amount)
        {
            EnsureCurrencyBalances();
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
            {
                return false;
            }

            if (amount < 0)
            {
                return false;
            }

            if (_currencyBalances[currencyID] < amount)
            {
                return false;
            }

            _currencyBalances[currencyID] = CurrencyRecord.ClampBalance(
                (long)_currencyBalances[currencyID] - amount);
            return true;
        }

        public void SetPerkEnabled(string perkID, bool enabled)
        {
            EnsurePerkStates();
            if (string.IsNullOrEmpty(perkID))
            {
                return;
            }

            // Disabling stores Disabled instead of removing the key, so the perk still has an
            // explicit entry.
            _perkStates[perkID] = enabled ? PerkState.Enabled : PerkState.Disabled;
        }

        /// <summary>
        /// Replaces the whole set with the result of SanitizePerkIDs, unlike the adder below, which
        /// merges.
        /// </summary>
        public void SetShownOfficeEntryPerkNoticeIDs(string[] perkIDs)
        {
            _shownOfficeEntryPerkNoticeIDs = SanitizePerkIDs(perkIDs);
        }

        /// <summary>
        /// Merges new IDs into the existing set. The HashSet drops duplicates and the result is
        /// re-sorted, so the stored array stays sorted and unique. For example, stored ["b"] plus
        /// ["a", "", "b"] becomes ["a", "b"]. Null or empty IDs are skipped.
        /// </summary>
        public void AddShownOfficeEntryPerkNoticeIDs(IEnumerable<string> perkIDs)
        {
            EnsureShownOfficeEntryPerkNoticeIDs();
            if (perkIDs == null)
            {
                return;
            }

            var merged = new HashSet<string>(_shownOfficeEntryPerkNoticeIDs);
            foreach (var perkID in perkIDs)
            {
                if (string.IsNullOrEmpty(perkID))
                {
                    continue;
                }

                merged.Add(perkID);
            }

            _shownOfficeEntryPerkNoticeIDs = merged.OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Works the same way as the merge above but on the separate "next" notice set, so the two
        /// sets are tracked independently.
        /// </summary>
        public void AddShownOfficeEntryPerkNextNoticeIDs(IEnumerable<string> perkIDs)
        {
            EnsureShownOfficeEntryPerkNextNoticeIDs();
            if (perkIDs == null)
            {
                return;
            }

            var merged = new HashSet<string>(_shownOfficeEntryPerkNextNoticeIDs);
            foreach (var perkID in perkIDs)
            {
                if (string.IsNullOrEmpty(perkID))
                {
                    continue;
                }

                merged.Add(perkID);
            }

            _shownOfficeEntryPerkNextNoticeIDs = merged.OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Only enum values 0 through 6 are accepted. It returns true only when the biome was newly
        /// added, and the array is kept ordered by numeric enum value.
        /// </summary>
        public bool AddClearedInitialBiome(BiomeType biome)
        {
            EnsureClearedInitialBiomes();
            if ((int)biome < 0 || (int)biome >= 7)
            {
                return false;
            }

            if (_clearedInitialBiomes.Contains(biome))
            {
                return false;
            }

            _clearedInitialBiomes = _clearedInitialBiomes
                .Append(biome)
                .OrderBy(value => (int)value)
                .ToArray();
            return true;
        }

        /// <summary>
        /// Negative stakes are stored as 0.
        /// </summary>
        public void SetMaxOutGehennaStake(int amount)
        {
            _maxOutGehennaStake = Mathf.Max(0, amount);
        }

        /// <summary>
        /// Null or empty IDs report false without searching the set.
        /// </summary>
        public bool HasShownInGameTipID(string tipID)
        {
            EnsureShownInGameTipIDs();
            return !string.IsNullOrEmpty(tipID) && _shownInGameTipIDs.Contains(tipID);
        }

        /// <summary>
        /// Returns true only when the tip was not already recorded. The set is rebuilt sorted after
        /// the insert.
        /// </summary>
        public bool AddShownInGameTipID(string tipID)
        {
            EnsureShownInGameTipIDs();
            if (string.IsNullOrEmpty(tipID))
            {
                return false;
            }

            if (_shownInGameTipIDs.Contains(tipID))
            {
                return false;
            }

            var merged = new HashSet<string>(_shownInGameTipIDs)
            {
                tipID
            };
            _shownInGameTipIDs = merged.OrderBy(id => id).ToArray();
            return true;
        }

        public bool HasShownCurrentVersionEndContentNoticeID(string milestoneID)
        {
            EnsureShownCurrentVersionEndContentNoticeIDs();
            return !string.IsNullOrEmpty(milestoneID) &&
                   _shownCurrentVersionEndContentNoticeIDs.Contains(milestoneID);
        }

        /// <summary>
        /// The Contains check guards against duplicates, so a plain Append followed by a sort is
        /// enough here without a HashSet.
        /// </summary>
        public bool AddShownCurrentVersionEndContentNoticeID(string milestoneID)
        {
            EnsureShownCurrentVersionEndContentNoticeIDs();
            if (string.IsNullOrEmpty(milestoneID) ||
                _shownCurrentVersionEndContentNoticeIDs.Contains(milestoneID))
            {
                return false;
            }

            _shownCurrentVersionEndContentNoticeIDs = _shownCurrentVersionEndContentNoticeIDs
                .Append(milestoneID)
                .OrderBy(id => id)
                .ToArray();
            return true;
        }

        /// <summary>
        /// Membership uses ordinal comparison, matching the check in the adder below.
        /// </summary>
        public bool HasShownOfficeEntryModeUnlockNoticeID(string noticeID)
        {
            EnsureShownOfficeEntryModeUnlockNoticeIDs();
            return !string.IsNullOrEmpty(noticeID) &&
                   _shownOfficeEntryModeUnlockNoticeIDs.Contains(noticeID, StringComparer.Ordinal);
        }

        public bool AddShownOfficeEntryModeUnlockNoticeID(string noticeID)
        {
            EnsureShownOfficeEntryModeUnlockNoticeIDs();
            if (string.IsNullOrEmpty(noticeID) ||
                _shownOfficeEntryModeUnlockNoticeIDs.Contains(noticeID, StringComparer.Ordinal))
            {
                return false;
            }

            // The new ID is appended and then the whole array is passed through
            // CanonicalizeStableIDs, instead of being sorted inline as the other notice sets are.
            _shownOfficeEntryModeUnlockNoticeIDs = CanonicalizeStableIDs(
                _shownOfficeEntryModeUnlockNoticeIDs.Append(noticeID));
            return true;
        }

        /// <summary>
        /// A one-way flag: only the first call returns true, and nothing here clears it again.
        /// </summary>
        public bool AcknowledgeLeaseFeature()
        {
            if (_hasAcknowledgedLeaseFeature)
            {
                return false;
            }

            _hasAcknowledgedLeaseFeature = true;
            return true;
        }

        public void SetOfficeInitialBiomes(BiomeType[] biomes)
        {
            // The caller's array is cloned, so later edits to it do not change the stored field.
            // Null becomes an empty array.
            _officeInitialBiomes = biomes != null ? (BiomeType[])biomes.Clone() : Array.Empty<BiomeType>();
        }

        public void SetOfficeSelectedInitialPointIndex(int index)
        {
            // Only the lower bound is enforced. The index is not checked against the length of the
            // stored biome array.
            _officeSelectedInitialPointIndex = Mathf.Max(0, index);
        }

        public void ResetOfficeInitialPoints()
        {
            _officeInitialBiomes = Array.Empty<BiomeType>();
            _officeSelectedInitialPointIndex = 0;
        }

        public void SetOfficeTaxSlots(string[] effectIDs, bool[] enabledFlags)
        {
            _officeTaxEffectIDs = effectIDs != null ? (string[])effectIDs.Clone() : Array.Empty<string>();
            _officeTaxEnabledFlags = enabledFlags != null ? (bool[])enabledFlags.Clone() : Array.Empty<bool>();
            // EnsureOfficeTaxSlots runs after both cloned arrays are assigned, so it works on the
            // new values rather than the old ones.
            EnsureOfficeTaxSlots();
        }

        /// <summary>
        /// Unlike SetOfficeTaxSlots, this does not call EnsureOfficeTaxSlots after emptying the
        /// arrays.
        /// </summary>
        public void ResetOfficeTaxSlots()
        {
            _officeTaxEffectIDs = Array.Empty<string>();
            _officeTaxEnabledFlags = Array.Empty<bool>();
        }

        /// <summary>
        /// Marks or unmarks an episode and returns true only when the stored state actually
        /// changed. Marking an episode that is already read, or unmarking one that is unread,
        /// returns false.
        /// </summary>
        public bool SetAdvEpisodeRead(string episodeID, bool read)
        {
            EnsureReadAdvEpisodeIDs();
            if (string.IsNullOrEmpty(episodeID))
            {
                return false;
            }

            var alreadyRead = _readAdvEpisodeIDs.Contains(episodeID);
            if (read)
            {
                if (alreadyRead)
                {
                    return false;
                }

                var merged = new HashSet<string>(_readAdvEpisodeIDs)
                {
                    episodeID
                };
                _readAdvEpisodeIDs = merged.OrderBy(id => id).ToArray();
                return true;
            }

            if (!alreadyRead)
            {
                return false;
            }

            // Removal filters with string equality, so every matching entry is dropped.
            _readAdvEpisodeIDs = _readAdvEpisodeIDs.Where(id => id != episodeID).ToArray();
            return true;
        }

        public int IncrementAdvDefeatCount()
        {
            // A stored negative count is treated as 0 before the increment, so -3 becomes 1.
            _advDefeatCount = Mathf.Max(0, _advDefeatCount) + 1;
            return _advDefeatCount;
        }

        /// <summary>
        /// Raises the count to at least the target and never lowers it. For example, 2 with target
        /// 5 gives 5, and 7 with target 5 stays 7. Negative targets throw before any state is
        /// touched.
        /// </summary>
        public int EnsureAdvDefeatCountAtLeast(int targetCount)
        {
            if (targetCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetCount));
            }

            _advDefeatCount = Mathf.Max(GetAdvDefeatCount(), targetCount);
            return _advDefeatCount;
        }

        public int IncrementAdvMostUsedPatronDefeatCount(Patron patron)
        {
            EnsureAdvMostUsedPatronDefeatCounts();
            // Patron counts share the currency ID space, so the same ID validity check guards the
            // array index. An invalid patron returns 0 and changes nothing.
            var currencyID = CurrencyRecord.ToCurrencyID(patron);
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
            {
                return 0;
            }

            _advMostUsedPatronDefeatCounts[currencyID] =
                Mathf.Max(0, _advMostUsedPatronDefeatCounts[currencyID]) + 1;
            return _advMostUsedPatronDefeatCounts[currencyID];
        }

        /// <summary>
        /// The argument check comes before the Ensure call, so a negative target throws without
        /// initializing the array.
        /// </summary>
        public int EnsureAdvMostUsedPatronDefeatCountAtLeast(Patron patron, int targetCount)
        {
            if (targetCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetCount));
            }

            EnsureAdvMostUsedPatronDefeatCounts();
            var currencyID = CurrencyRecord.ToCurrencyID(patron);
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
            {
                return 0;
            }

            // Uses the getter's view of the current count rather than the raw slot, then keeps the
            // larger of the two values.
            _advMostUsedPatronDefeatCounts[currencyID] =
                Mathf.Max(GetAdvMostUsedPatronDefeatCount(patron), targetCount);
            return _advMostUsedPatronDefeatCounts[currencyID];
        }

        /// <summary>
        /// Also clears the Reckoning clear flag and its max difficulty, so
        /// IsReckoningDifficultyCleared returns false after this call. The ADV patron and
        /// difficulty arrays are emptied together because they are read as parallel arrays by
        /// index.
        /// </summary>
        public void ResetAdvEpisodeProgress()
        {
            _readAdvEpisodeIDs = Array.Empty<string>();
            _advDefeatCount = 0;
            _advMostUsedPatronDefeatCounts = CurrencyRecord.CreateEmptyBalances();
            _hasClearedReckoning = false;
            _maxClearedReckoningDifficulty = Difficulty.NewCustomer;
            _advClearedDifficultyPatrons = Array.Empty<Patron>();
            _advClearedDifficulties = Array.Empty<Difficulty>();
        }

        public bool AddClearedSpecialMission(MissionType missionType)
        {
            // Records the clear at the special mission minimum difficulty, Hell1.
            return AddClearedSpecialMissionDifficulty(
                missionType,
                GetSpecialMissionMinDifficulty());
        }

        /// <summary>
        /// Works like SetAdvEpisodeRead. It returns true only on an actual change, and the unlocked
        /// list is kept sorted by enum value.
        /// </summary>
        public bool SetSpecialMissionUnlocked(MissionType missionType, bool unlocked)
        {
            EnsureUnlockedSpecialMissions();
            if (!IsValidSpecialMission(missionType))
            {
                return false;
            }

            var alreadyUnlocked = _unlockedSpecialMissions.Contains(missionType);
            if (unlocked)
            {
                if (alreadyUnlocked)
                {
                    return false;
                }

                _unlockedSpecialMissions = _unlockedSpecialMissions
                    .Append(missionType)
                    .OrderBy(type => (int)type)
                    .ToArray();
                return true;
            }

            if (!alreadyUnlocked)
            {
                return false;
            }

            _unlockedSpecialMissions = _unlockedSpecialMissions
                .Where(type => type != missionType)
                .ToArray();
            return true;
        }

        /// <summary>
        /// Each category repair can also be called on its own through the internal methods below.
        /// </summary>
        public void ValidateAndRepair()
        {
            ValidateAndRepairProgress();
            ValidateAndRepairUserSettings();
            ValidateAndRepairDeviceSettings();
        }

        #region Category validation and schema

        internal void ValidateAndRepairProgress()
        {
            // Legacy difficulty fields are migrated before any sanitizing, so migrated values pass
            // through the same checks.
            MigrateLegacyDifficultyFieldsIfNeeded();
            _difficultyNormalGame = SanitizeDifficulty(_difficultyNormalGame);
            _difficultySpecialMission = SanitizeDifficulty(_difficultySpecialMission);
            EnsureUnlockedInfernoDifficulties();
            // When no clear is recorded, the stored max is reset to NewCustomer so a stale value
            // cannot linger behind a false flag.
            if (_hasClearedDifficulty)
            {
                _maxClearedDifficulty = SanitizeDifficulty(_maxClearedDifficulty);
            }
            else
            {
                _maxClearedDifficulty = Difficulty.NewCustomer;
            }

            if (_hasPendingDifficultyUnlockNotice)
            {
                _pendingDifficultyUnlockNotice = SanitizeDifficulty(_pendingDifficultyUnlockNotice);
            }
            else
            {
                _pendingDifficultyUnlockNotice = Difficulty.NewCustomer;
            }
            // SyncLegacyDifficultyFields runs after every difficulty field is repaired, so it sees
            // the final values.
            _difficultyReckoning = ClampReckoningSelectableDifficulty(_difficultyReckoning);
            SyncLegacyDifficultyFields();

            _entryInGameVoicePlayCount = Mathf.Max(0, _entryInGameVoicePlayCount);
            _advDefeatCount = Mathf.Max(0, _advDefeatCount);
            _maxClearedReckoningDifficulty =
                _hasClearedReckoning
                    ? SanitizeDifficulty(_maxClearedReckoningDifficulty)
                    : Difficulty.NewCustomer;
            // The all-taxes Inferno record is kept only when its flag is set, the difficulty is
            // included in this build, and the difficulty is an Inferno level. Otherwise it falls
            // back to NewCustomer. The flag is then recomputed from the stored value, so the flag
            // and the value cannot disagree.
            _maxClearedInfernoWithAllTaxes =
                _hasClearedInfernoWithAllTaxes &&
                BuildContentPolicy.IsDifficultyIncluded(_maxClearedInfernoWithAllTaxes) &&
                DifficultyRules.IsInferno(_maxClearedInfernoWithAllTaxes)
                    ? _maxClearedInfernoWithAllTaxes
                    : Difficulty.NewCustomer;
            _hasClearedInfernoWithAllTaxes =
                DifficultyRules.IsInferno(_maxClearedInfernoWithAllTaxes);
            _maxOutGehennaStake = Mathf.Max(0, _maxOutGehennaStake);
            _officeSelectedInitialPointIndex = Mathf.Max(0, _officeSelectedInitialPointIndex);
            EnsureSelectedPatrons();
            EnsureCurrencyBalances();
            EnsurePerkStates();
            EnsureShownOfficeEntryPerkNoticeIDs();
            EnsureShownOfficeEntryPerkNextNoticeIDs();
            // Perk ID migration runs after the perk state and perk notice collections have been
            // ensured.
            MigrateLegacyPerkIDs();
            EnsureClearedInitialBiomes();
            EnsureShownInGameTipIDs();
            EnsureShownCurrentVersionEndContentNoticeIDs();
            EnsureShownOfficeEntryModeUnlockNoticeIDs();
            EnsureOfficeTaxSlots();
            EnsureReadAdvEpisodeIDs();
            EnsureAdvMostUsedPatronDefeatCounts();
            EnsureAdvClearedPatronDifficulties();
            EnsureUnlockedSpecialMissions();
            EnsureClearedSpecialMissions();
            EnsurePendingSpecialMissionUnlockNotices();
            EnsureSpecialMissionDifficultyProgress();
            // Legacy special mission clears are migrated after the unlocked, cleared,
            // pending-notice and difficulty-progress collections have been ensured.
            MigrateLegacyClearedSpecialMissions();
            _encyclopedia = EncyclopediaSaveDataV1.Canonicalize(_encyclopedia);
            ValidateRunProgressState();
        }
        /// <summary>
        /// A null field is replaced by a fresh default instance before Clone is called, so Clone
        /// never runs on null.
        /// </summary>
        internal EncyclopediaSaveDataV1 GetEncyclopediaSnapshot() =>
            (_encyclopedia ?? new EncyclopediaSaveDataV1()).Clone();
        internal void MergeEncyclopedia(EncyclopediaSaveDataV1 discoveries) =>
            _encyclopedia = EncyclopediaSaveDataV1.Merge(_encyclopedia, discoveries);

        internal void ReplaceEncyclopedia(EncyclopediaSaveDataV1 value) =>
            _encyclopedia = EncyclopediaSaveDataV1.Canonicalize(value);

        /// <summary>
        /// Reduces the stored discoveries to those present in the active catalog.
        /// </summary>
        internal void ReconcileEncyclopedia(EncyclopediaSaveDataV1 activeCatalog) =>
            _encyclopedia = EncyclopediaSaveDataV1.Intersect(_encyclopedia, activeCatalog);

        internal void ValidateAndRepairUserSettings()
        {
            _userCreatedCompanyNamePreference = SanitizeUserCreatedCompanyNamePreference(_userCreatedCompanyNamePreference);
            _pactHistoryDisplayMode = SanitizePactHistoryDisplayMode(_pactHistoryDisplayMode);
            // Key configs are repaired separately for each input mode.
            EnsureKeyConfigs(KeyConfigMode.Keyboard);
            EnsureKeyConfigs(KeyConfigMode.Gamepad);
        }

        internal void ValidateAndRepairDeviceSettings()
        {
            // The time-scale limit is kept within 1 to 50, so 0 becomes 1 and 80 becomes 50.
            _famTimeScaleLimit = Mathf.Clamp(_famTimeScaleLimit, 1f, 50f);
            _screenMode = ScreenModeSettings.Sanitize(_screenMode);
            _usingDisplayIndex = ScreenDisplaySettings.SanitizeIndex(_usingDisplayIndex);
            // The resolution is rebuilt from the current native flag and stored size and routed
            // through SetScreenResolution, so repair goes through the same path as a normal
            // setting change.
            SetScreenResolution(_useNativeResolution
                ? ScreenResolutionSettings.CreateNativeValue()
                : ScreenResolutionSettings.CreateFixedValue(_screenResolutionWidth, _screenResolutionHeight));
            _screenAspectRatio = ScreenAspectRatioSettings.Sanitize(_screenAspectRatio);
            _vSyncCount = FrameRateSettings.SanitizeVSyncCount(_vSyncCount);
            _targetFrameRate = FrameRateSettings.SanitizeTargetFrameRate(_targetFrameRate);
        }

        private void ValidateRunProgressState()
        {
            // Builds a standalone progress object from clones of the run history fields and
            // validates that object. Nothing from it is assigned back to this record's fields
            // afterwards.
            var progressForRunStatistics = new ProgressSaveDataV3
            {
                runHistoryGeneration = _runHistoryGeneration?.Clone(),
                runStatistics = _runStatistics?
                    .Select(statistic => statistic?.Clone())
                    .ToArray(),
                appliedRunIds = _appliedRunIds == null
                    ? null
                    : (string[])_appliedRunIds.Clone()
            };
            RunProgressStatistics.Validate(progressForRunStatistics);
        }

        #endregion

        #region Category getters

        public string GetVersion()
        {
            return _saveDataVersion;
        }

        public bool GetIsTutorialEnd()
        {
            return _isTutorialEnd;
        }

        internal bool GetModApplied()
        {
            return _modApplied;
        }

        public float GetMasterVolume()
        {
            return _masterVolume;
        }

        public float GetSEVolume()
        {
            return _seVolume;
        }

        public float GetUIVolume()
        {
            return _uiVolume;
        }

        public float GetMapObjectsVolume()
        {
            return _mapObjectsVolume;
        }

        public float GetPlayerVolume()
        {
            return _playerVolume;
        }

        public float GetBGMVolume()
        {
            return _bgmVolume;
        }

        public float GetVoiceVolume()
        {
            return _voiceVolume;
        }

        public bool GetExitPauseBySummonActions()
        {
            return _exitPauseBySummonActions;
        }

        public bool GetExitPauseByMovement()
        {
            return _exitPauseByMovement;
        }

        public bool GetAllowOverwriteOnDefault()
        {
            return _allowOverwriteOnDefault;
        }

        public UserCreatedCompanyNamePreference GetUserCreatedCompanyNamePreference()
        {
            return _userCreatedCompanyNamePreference;
        }

        /// <summary>
        /// Sanitizes only the returned value and leaves the stored field unchanged, unlike the
        /// screen getters below, which write the repaired value back.
        /// </summary>
        public PactHistoryDisplayMode GetPactHistoryDisplayMode()
        {
            return SanitizePactHistoryDisplayMode(_pactHistoryDisplayMode);
        }

        /// <summary>
        /// Reading repairs the stored field as a side effect.
        /// </summary>
        public FullScreenMode GetScreenMode()
        {
            _screenMode = ScreenModeSettings.Sanitize(_screenMode);
            return _screenMode;
        }

        public int GetUsingDisplayIndex()
        {
            _usingDisplayIndex = ScreenDisplaySettings.SanitizeIndex(_usingDisplayIndex);
            return _usingDisplayIndex;
        }

        /// <summary>
        /// Rebuilds the value and passes it through SetScreenResolution, then builds it again from
        /// the fields that call left behind. The returned value therefore reflects what was
        /// actually stored.
        /// </summary>
        public ScreenResolutionValue GetScreenResolution()
        {
            var resolution = _useNativeResolution
                ? ScreenResolutionSettings.CreateNativeValue()
                : ScreenResolutionSettings.CreateFixedValue(_screenResolutionWidth, _screenResolutionHeight);
            SetScreenResolution(resolution);
            return _useNativeResolution
                ? ScreenResolutionSettings.CreateNativeValue()
                : ScreenResolutionSettings.CreateFixedValue(_screenResolutionWidth, _screenResolutionHeight);
        }

        public ScreenAspectRatioMode GetScreenAspectRatio()
        {
            _screenAspectRatio = ScreenAspectRatioSettings.Sanitize(_screenAspectRatio);
            return _screenAspectRatio;
        }

        public int GetVSyncCount()
        {
            _vSyncCount = FrameRateSettings.SanitizeVSyncCount(_vSyncCount);
            return _vSyncCount;
        }

        public int GetTargetFrameRate()
        {
            _targetFrameRate = FrameRateSettings.SanitizeTargetFrameRate(_targetFrameRate);
            return _targetFrameRate;
        }

        public Difficulty GetDifficultyNormalGame()
        {
            _difficultyNormalGame = SanitizeDifficulty(_difficultyNormalGame);
            return _difficultyNormalGame;
        }

        public Difficulty GetDifficultySpecialMission()
        {
            _difficultySpecialMission = SanitizeDifficulty(_difficultySpecialMission);
            return _difficultySpecialMission;
        }

        /// <summary>
        /// The selection is clamped to what Reckoning currently allows and written back.
        /// </summary>
        public Difficulty GetDifficultyReckoning()
        {
            _difficultyReckoning = ClampReckoningSelectableDifficulty(_difficultyReckoning);
            return _difficultyReckoning;
        }

        /// <summary>
        /// Invalid missions and missions with no stored selection both fall back to Hell1. The
        /// result is then clamped to the mission's selectable range and written back, so later raw
        /// reads match.
        /// </summary>
        public Difficulty GetDifficultySpecialMission(MissionType missionType)
        {
            if (!IsValidSpecialMission(missionType))
            {
                return GetSpecialMissionMinDifficulty();
            }

            EnsureSpecialMissionDifficultyProgress();
            var selectedDifficulty = TryGetSpecialMissionSelectedDifficultyRaw(
                missionType,
                out var raw)
                    ? raw
                    : GetSpecialMissionMinDifficulty();
            selectedDifficulty = ClampSpecialMissionSelectableDifficulty(
                missionType,
                selectedDifficulty);
            SetSpecialMissionSelectedDifficultyRaw(missionType, selectedDifficulty);
            return selectedDifficulty;
        }

        public int GetMaxUnlockedDifficultyIndex(Difficulty? additionalInfernoUnlock = null)
        {
            return CalculateMaxUnlockedDifficultyIndex(additionalInfernoUnlock);
        }

        public Difficulty GetMaxUnlockedDifficulty()
        {
            // Converts the computed index into a difficulty through DifficultyOrder.
            return DifficultyOrder[CalculateMaxUnlockedDifficultyIndex()];
        }

        /// <summary>
        /// Returns the stored max without sanitizing it. Without a clear it reports NewCustomer and
        /// false.
        /// </summary>
        public bool TryGetMaxClearedNormalGameDifficulty(out Difficulty difficulty)
        {
            if (_hasClearedDifficulty)
            {
                difficulty = _maxClearedDifficulty;
                return true;
            }

            difficulty = Difficulty.NewCustomer;
            return false;
        }

        /// <summary>
        /// Compares positions in the difficulty order. For example, a max cleared at index 5
        /// satisfies a query at index 3 but not one at index 6. Difficulties excluded from the
        /// build, or missing from the order, report false.
        /// </summary>
        public bool IsNormalGameDifficultyCleared(Difficulty difficulty)
        {
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }

            if (!_hasClearedDifficulty)
            {
                return false;
            }

            if (!TryGetDifficultyIndex(SanitizeDifficulty(difficulty), out var targetIndex))
            {
                return false;
            }

            if (!TryGetDifficultyIndex(_maxClearedDifficulty, out var clearedIndex))
            {
                return false;
            }

            return clearedIndex >= targetIndex;
        }

        /// <summary>
        /// True only for an Inferno difficulty that is included in the build and present in the
        /// unlocked set.
        /// </summary>
        public bool IsInfernoDifficultyUnlocked(Difficulty difficulty)
        {
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }

            difficulty = SanitizeDifficulty(difficulty);
            if (!DifficultyRules.IsInferno(difficulty))
            {
                return false;
            }

            EnsureUnlockedInfernoDifficulties();
            return _unlockedInfernoDifficulties.Contains(difficulty);
        }

        public bool IsReckoningUnlocked()
        {
            return _isReckoningUnlocked;
        }

        public bool HasClearedReckoning()
        {
            return _hasClearedReckoning;
        }

        /// <summary>
        /// Uses the same index comparison as the normal-game check, but against the Reckoning max.
        /// </summary>
        public bool IsReckoningDifficultyCleared(Difficulty difficulty)
        {
            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }

            if (!_hasClearedReckoning)
            {
                return false;
            }

            if (!TryGetDifficultyIndex(SanitizeDifficulty(difficulty), out var targetIndex))
            {
                return false;
            }

            if (!TryGetDifficultyIndex(_maxClearedReckoningDifficulty, out var clearedIndex))
            {
                return false;
            }

            return clearedIndex >= targetIndex;
        }

        /// <summary>
        /// Checks the normal game first, then Reckoning, then every special mission that has a
        /// max-cleared record, and stops at the first match.
        /// </summary>
        public bool IsDifficultyClearedInAnyGameMode(Difficulty difficulty)
        {
            if (IsNormalGameDifficultyCleared(difficulty) ||
                IsReckoningDifficultyCleared(difficulty))
            {
                return true;
            }

            EnsureSpecialMissionDifficultyProgress();
            return _specialMissionMaxClearedDifficultyMissions
                .Any(missionType => IsSpecialMissionDifficultyCleared(
                         missionType,
                         difficulty));
        }

        /// <summary>
        /// 指定パトロンで指定難易度以上のADVクリア記録があるかを返します。
        /// </summary>
        public bool IsAdvPatronDifficultyCleared(Patron patron, Difficulty difficulty)
        {
            if (!IsValidAdvProgressPatron(patron))
            {
                return false;
            }

            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
            {
                return false;
            }

            EnsureAdvClearedPatronDifficulties();
            // The patron and difficulty arrays are parallel. The first index of the patron selects
            // its cleared difficulty, and a patron with no entry reports false.
            var patronIndex = Array.IndexOf(_advClearedDifficultyPatrons, patron);
            if (patronIndex < 0)
            {
                return false;
            }

            if (!TryGetDifficultyIndex(SanitizeDifficulty(difficulty), out var targetIndex))
            {
                return false;
            }

            if (!TryGetDifficultyIndex(_advClearedDifficulties[patronIndex], out var clearedIndex))
            {
                return false;
            }

            return clearedIndex >= targetIndex;
        }

        /// <summary>
        /// Returns -1 when no notice is pending, otherwise the difficulty's position in the order.
        /// </summary>
        public int GetPendingDifficultyUnlockNoticeIndex()
        {
            if (!TryGetPendingDifficultyUnlockNotice(out var difficulty))
            {
                return -1;
            }

            return GetDifficultyIndex(difficulty);
        }

        public bool TryGetPendingDifficultyUnlockNotice(out Difficulty difficulty)
        {
            if (_hasPendingDifficultyUnlockNotice)
            {
                difficulty = _pendingDifficultyUnlockNotice;
                return true;
            }

            difficulty = Difficulty.NewCustomer;
            return false;
        }

        /// <summary>
        /// Hell1 is the floor for special missions, both as a difficulty and as an index.
        /// </summary>
        public int GetSpecialMissionMinDifficultyIndex()
        {
            return GetDifficultyIndex(Difficulty.Hell1);
        }

        public Difficulty GetSpecialMissionMinDifficulty()
        {
            return Difficulty.Hell1;
        }

        public int GetMaxUnlockedSpecialMissionDifficultyIndex(
            MissionType missionType,
            Difficulty? additionalInfernoUnlock = null)
        {
            // Invalid missions report the minimum index instead of throwing.
            if (!IsValidSpecialMission(missionType))
            {
                return GetSpecialMissionMinDifficultyIndex();
            }

            EnsureSpecialMissionDifficultyProgress();
            return CalculateMaxUnlockedSpecialMissionDifficultyIndex(
                missionType,
                additionalInfernoUnlock);
        }

        /// <summary>
        /// This method does not check mission validity itself. A found record is sanitized before
        /// it is returned. Otherwise the result is Hell1 with false.
        /// </summary>
        public bool TryGetMaxClearedSpecialMissionDifficulty(
            MissionType missionType,
            out Difficulty difficulty)
        {
            EnsureSpecialMissionDifficultyProgress();
            if (TryGetSpecialMissionMaxClearedDifficultyRaw(
                    missionType,
                    out difficulty))
            {
                difficulty = SanitizeSpecialMissionDifficulty(difficulty);
                return true;
            }

            difficulty = GetSpecialMissionMinDifficulty();
            return false;
        }

        #endregion
    }
}
