/*
 * Read accessors and repair routines for the saved game record. Most getters first run an Ensure
 * method that rewrites its backing field in place (null replaced, invalid or duplicate entries
 * dropped, sorted or resized) and then hand out a copy, so callers cannot change stored arrays.
 * Special-mission difficulty progress is kept as three pairs of parallel arrays (max cleared,
 * pending unlock notice, selected), which the Sanitize, TryGet, Set and Remove helpers keep
 * aligned, one entry per mission and sorted by mission value. Difficulties pass through the build
 * content policy clamp and, for special missions, a floor at Hell1. The Migrate methods expect
 * their fields to be non-null already.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BaseSystem;
using GameRule;
using GameState;
using Map;
using Unlocks;
using Unlocks.Perks;

namespace Utility.SaveData
{
    public partial record GameData
    {
        /// <summary>
        /// 특정 난이도에서 특별 미션 클리어 여부를 확인합니다.
        /// 기존 저장 데이터가 있으면 그 기록에 포함된 난이도는 같은 또는 낮은 난이도로 간주합니다.
        /// </summary>
        public bool IsSpecialMissionDifficultyCleared(SpecialMission.MissionType missionType, GameState.Difficulty difficulty)
        {
            // Checks run in order: an invalid mission type or a difficulty excluded by the build
            // policy fails before any stored data is repaired or read.
            if (!IsValidSpecialMission(missionType))
                return false;

            if (!BuildContentPolicy.IsDifficultyIncluded(difficulty))
                return false;

            // Repairs all three mission–difficulty tables so the lookup below sees unique, sorted,
            // aligned pairs.
            EnsureSpecialMissionDifficultyProgress();

            // A mission with no max-cleared entry counts as not cleared at any difficulty.
            if (!TryGetSpecialMissionMaxClearedDifficultyRaw(missionType, out GameState.Difficulty maxClearedDifficulty))
                return false;

            // Both sides are floored at Hell1 before comparing, so a request below Hell1 is
            // compared as Hell1 and clearing Hell1 satisfies it.
            if (!TryGetDifficultyIndex(SanitizeSpecialMissionDifficulty(difficulty), out int requestedIndex))
                return false;

            if (!TryGetDifficultyIndex(SanitizeSpecialMissionDifficulty(maxClearedDifficulty), out int clearedIndex))
                return false;

            // Comparison is by position in the difficulty order, not by enum value; a cleared
            // difficulty at index 4 satisfies any request whose floored index is 4 or lower.
            return clearedIndex >= requestedIndex;
        }

        /// <summary>
        /// 특별 미션 최고 난이도 클리어 보상 해금 안내가 대기 중인 미션 목록을 반환합니다.
        /// </summary>
        public SpecialMission.MissionType[] GetPendingSpecialMissionDifficultyUnlockNoticeMissions()
        {
            EnsureSpecialMissionDifficultyProgress();
            // A clone is returned so callers cannot edit the stored notice table.
            return (SpecialMission.MissionType[])_pendingSpecialMissionDifficultyUnlockNoticeMissions.Clone();
        }

        /// <summary>
        /// 대기 중인 특별 미션 해금 안내 난이도를 반환합니다.
        /// </summary>
        public bool TryGetPendingSpecialMissionDifficultyUnlockNotice(SpecialMission.MissionType missionType, out GameState.Difficulty difficulty)
        {
            EnsureSpecialMissionDifficultyProgress();

            // After repair each mission appears at most once, so the first match is the only one.
            int index = System.Array.IndexOf(_pendingSpecialMissionDifficultyUnlockNoticeMissions, missionType);
            if (index >= 0 &&
                index < _pendingSpecialMissionDifficultyUnlockNoticeDifficulties.Length)
            {
                // The stored value is floored at Hell1 again on read.
                difficulty = SanitizeSpecialMissionDifficulty(_pendingSpecialMissionDifficultyUnlockNoticeDifficulties[index]);
                return true;
            }

            // On a miss the out value is the special-mission minimum, so callers still get a
            // usable difficulty when false is returned.
            difficulty = GetSpecialMissionMinDifficulty();
            return false;
        }

        /// <summary>
        /// 선택된 후원자 목록을 반환합니다.
        /// </summary>
        public Patron[] GetSelectedPatrons()
        {
            EnsureSelectedPatrons();
            // The field is repaired first and a clone handed out; edits to the result are not
            // saved.
            return (Patron[])_selectedPatrons.Clone();
        }

        /// <summary>
        /// 해금된 후원자 목록을 반환합니다.
        /// </summary>
        public Patron[] GetUnlockedPatrons()
        {
            EnsureUnlockedPatrons();
            return (Patron[])_unlockedPatrons.Clone();
        }

        /// <summary>
        /// 빌드 타입을 반환합니다.
        /// </summary>
        public BuildDefinition.BuildType GetBuildType()
        {
            return _buildType;
        }

        /// <summary>
        /// 패밀리 모드 시간 배율 제한을 반환합니다.
        /// </summary>
        public float GetFamTimeScaleLimit()
        {
            return _famTimeScaleLimit;
        }

        /// <summary>
        /// 입장 화면 인게임 음성 플레이 횟수를 반환합니다.
        /// </summary>
        public int GetEntryInGameVoicePlayCount()
        {
            return _entryInGameVoicePlayCount;
        }

        /// <summary>
        /// 지정한 화폐의 저장된 잔고를 반환합니다.
        /// </summary>
        public int GetCurrencyBalance(int currencyID)
        {
            EnsureCurrencyBalances();
            // An ID that fails the check yields 0; otherwise the repaired array is indexed
            // directly by currency ID.
            return CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID)
                ? _currencyBalances[currencyID]
                : 0;
        }

        /// <summary>
        /// 모든 화폐의 저장된 잔고 복사본을 반환합니다.
        /// </summary>
        public int[] GetCurrencyBalances()
        {
            EnsureCurrencyBalances();
            return (int[])_currencyBalances.Clone();
        }

        /// <summary>
        /// 퍽 ID의 활성화 상태를 반환합니다. 기존 저장 데이터와 알 수 없는 ID는 비활성으로 보지 않습니다.
        /// </summary>
        public bool IsPerkEnabled(string perkID)
        {
            EnsurePerkStates();

            // Null or empty IDs are never enabled; an ID with no stored state counts as enabled,
            // so only an explicit non-Enabled state disables a perk.
            return !string.IsNullOrEmpty(perkID) &&
                (!_perkStates.TryGetValue(perkID, out PerkState state) || state == PerkState.Enabled);
        }

        /// <summary>
        /// 저장된 퍽 상태 사전의 복사본을 반환합니다.
        /// </summary>
        public Dictionary<string, PerkState> GetPerkStates()
        {
            EnsurePerkStates();
            // A new dictionary is built so callers can change it without touching saved state.
            return new Dictionary<string, PerkState>(_perkStates);
        }

        /// <summary>
        /// 사무실 입장 시 이미 안내한 전역 신규 효과 ID 목록을 반환합니다.
        /// </summary>
        public string[] GetShownOfficeEntryPerkNoticeIDs()
        {
            EnsureShownOfficeEntryPerkNoticeIDs();
            return (string[])_shownOfficeEntryPerkNoticeIDs.Clone();
        }

        /// <summary>
        /// 사무실 입장 시 이미 안내한 초기 거점 변경 예정 효과 ID 목록을 반환합니다.
        /// </summary>
        public string[] GetShownOfficeEntryPerkNextNoticeIDs()
        {
            EnsureShownOfficeEntryPerkNextNoticeIDs();
            return (string[])_shownOfficeEntryPerkNextNoticeIDs.Clone();
        }

        /// <summary>
        /// 지정한 초기 거점을 클리어한 기록이 있는지 확인합니다.
        /// </summary>
        public bool IsInitialBiomeCleared(Biome.BiomeType biome)
        {
            EnsureClearedInitialBiomes();
            // The repair keeps only values 0 to 6, so a biome outside that range always returns
            // false.
            return _clearedInitialBiomes.Contains(biome);
        }

        /// <summary>
        /// 실제 가능한 최대 가스 적재 개수를 반환합니다.
        /// </summary>
        public int GetMaxOutGehennaStake()
        {
            // Negative stored values read as 0.
            return Mathf.Max(0, _maxOutGehennaStake);
        }

        /// <summary>
        /// 인게임 안내 메세지 확인 기록을 반환합니다.
        /// </summary>
        public string[] GetShownInGameTipIDs()
        {
            EnsureShownInGameTipIDs();
            return (string[])_shownInGameTipIDs.Clone();
        }

        /// <summary>
        /// 최신 버전 엔딩 진입 안내/보상 처리 기록을 반환합니다.
        /// </summary>
        public string[] GetShownCurrentVersionEndContentNoticeIDs()
        {
            EnsureShownCurrentVersionEndContentNoticeIDs();
            return (string[])_shownCurrentVersionEndContentNoticeIDs.Clone();
        }

        /// <summary>
        /// 이전 언리쉬드 입장 해제 안내 확인 기록을 반환합니다.
        /// </summary>
        public string[] GetShownOfficeEntryModeUnlockNoticeIDs()
        {
            EnsureShownOfficeEntryModeUnlockNoticeIDs();
            return (string[])_shownOfficeEntryModeUnlockNoticeIDs.Clone();
        }

        /// <summary>
        /// 인베스트 설비 운영비 기능을 한 번 이상 확인했는지 반환합니다.
        /// </summary>
        public bool HasAcknowledgedLeaseFeature()
        {
            return _hasAcknowledgedLeaseFeature;
        }

        /// <summary>
        /// 사무실에서 선택한 초기 거점 목록을 반환합니다.
        /// </summary>
        public Biome.BiomeType[] GetOfficeInitialBiomes()
        {
            // There is no repair step here: a null field reads as an empty array but stays null in
            // the record.
            return _officeInitialBiomes == null
                ? Array.Empty<Biome.BiomeType>()
                : (Biome.BiomeType[])_officeInitialBiomes.Clone();
        }

        /// <summary>
        /// 사무실에서 선택한 초기 지점 순서를 반환합니다.
        /// </summary>
        public int GetOfficeSelectedInitialPointIndex()
        {
            return _officeSelectedInitialPointIndex;
        }

        /// <summary>
        /// 사무실 세금/관리비 효과 ID 복사본을 반환합니다.
        /// </summary>
        public string[] GetOfficeTaxEffectIDs()
        {
            // The repair keeps the two slot arrays the same length, so index i of the IDs lines up
            // with index i of the flags.
            EnsureOfficeTaxSlots();
            return (string[])_officeTaxEffectIDs.Clone();
        }

        /// <summary>
        /// 사무실 세금/관리비 슬롯 제거 여부 복사본을 반환합니다.
        /// </summary>
        public bool[] GetOfficeTaxEnabledFlags()
        {
            EnsureOfficeTaxSlots();
            return (bool[])_officeTaxEnabledFlags.Clone();
        }

        /// <summary>
        /// 읽은 ADV 에피소드 ID 목록을 반환합니다.
        /// </summary>
        public string[] GetReadAdvEpisodeIDs()
        {
            EnsureReadAdvEpisodeIDs();
            return (string[])_readAdvEpisodeIDs.Clone();
        }

        /// <summary>
        /// 해당 ADV 에피소드를 이미 읽었는지 반환합니다.
        /// </summary>
        public bool IsAdvEpisodeRead(string episodeID)
        {
            EnsureReadAdvEpisodeIDs();
            // Null or empty IDs return false without searching.
            return !string.IsNullOrEmpty(episodeID) && _readAdvEpisodeIDs.Contains(episodeID);
        }

        /// <summary>
        /// 특정 후원자의 ADV를 읽은 횟수를 반환합니다.
        /// </summary>
        public int CountReadAdvEpisodesByPatron(Patron patron)
        {
            EnsureReadAdvEpisodeIDs();
            // Concatenation uses the enum's name, so a patron named P counts IDs starting with
            // "P_"; null entries are skipped.
            var prefix = patron + "_";
            return _readAdvEpisodeIDs.Count(id => id != null && id.StartsWith(prefix));
        }

        /// <summary>
        /// ADV 시점까지의 전체 플레이 기준 후원자 패배 수를 반환합니다.
        /// </summary>
        public int GetAdvDefeatCount()
        {
            // Negative saved counts read as 0, like the other counters here.
            return Mathf.Max(0, _advDefeatCount);
        }

        /// <summary>
        /// ADV 시점까지의 가장 많이 이용한 후원자 패배 수를 반환합니다.
        /// </summary>
        public int GetAdvMostUsedPatronDefeatCount(Patron patron)
        {
            EnsureAdvMostUsedPatronDefeatCounts();

            // These counts share the currency-indexed layout, so the patron is turned into a
            // currency ID to find its slot.
            var currencyID = CurrencyRecord.ToCurrencyID(patron);
            if (!CurrencyRecord.IsValidCurrencyIDWithWarning(currencyID))
                return 0;

            return Mathf.Max(0, _advMostUsedPatronDefeatCounts[currencyID]);
        }

        /// <summary>
        /// 클리어한 특별 미션 ID 목록을 반환합니다.
        /// </summary>
        public SpecialMission.MissionType[] GetClearedSpecialMissions()
        {
            EnsureClearedSpecialMissions();
            return (SpecialMission.MissionType[])_clearedSpecialMissions.Clone();
        }

        /// <summary>
        /// 완료 처리된 특별 미션 수를 현재 공개 콘텐츠 기준으로 반환합니다.
        /// </summary>
        public int GetClearedSpecialMissionCount()
        {
            EnsureSpecialMissionDifficultyProgress();
            // Counts entries in the max-cleared table, not _clearedSpecialMissions; a legacy
            // cleared list adds to this count only after MigrateLegacyClearedSpecialMissions has
            // copied it into the table.
            return _specialMissionMaxClearedDifficultyMissions.Length;
        }

        /// <summary>
        /// 해금한 특별 미션 ID 목록을 반환합니다.
        /// </summary>
        public SpecialMission.MissionType[] GetUnlockedSpecialMissions()
        {
            EnsureUnlockedSpecialMissions();
            return (SpecialMission.MissionType[])_unlockedSpecialMissions.Clone();
        }

        /// <summary>
        /// 특별 미션의 최소 난이도 클리어 여부를 반환합니다.
        /// </summary>
        public bool IsSpecialMissionCleared(SpecialMission.MissionType missionType)
        {
            // Asks for the special-mission minimum, which the check floors at Hell1 as well.
            return IsSpecialMissionDifficultyCleared(missionType, GetSpecialMissionMinDifficulty());
        }

        /// <summary>
        /// 특별 미션 해금 여부를 반환합니다.
        /// </summary>
        public bool IsSpecialMissionUnlocked(SpecialMission.MissionType missionType)
        {
            EnsureUnlockedSpecialMissions();
            // Validity is checked in addition to membership, although the repair already removes
            // invalid types.
            return IsValidSpecialMission(missionType) && _unlockedSpecialMissions.Contains(missionType);
        }

        /// <summary>
        /// A length-9 array is left as is; otherwise a fresh array from
        /// CurrencyRecord.CreateEmptyBalances receives the overlapping prefix. E.g. a saved array
        /// of 6 keeps its 6 values with the rest from the fresh array, while saved entries past the
        /// fresh array's length are dropped.
        /// </summary>
        private void EnsureCurrencyBalances()
        {
            if (_currencyBalances != null && _currencyBalances.Length == 9)
                return;

            var balances = CurrencyRecord.CreateEmptyBalances();
            if (_currencyBalances != null)
            {
                var copyLength = Math.Min(_currencyBalances.Length, balances.Length);
                Array.Copy(_currencyBalances, balances, copyLength);
            }

            _currencyBalances = balances;
        }

        private void EnsurePerkStates()
        {
            // Only null is replaced; existing entries, including unknown IDs, are kept.
            if (_perkStates == null)
                _perkStates = new Dictionary<string, PerkState>();
        }

        private void EnsureShownOfficeEntryPerkNoticeIDs()
        {
            // Normalization is left to SanitizePerkIDs, whose result replaces the field on every
            // call.
            _shownOfficeEntryPerkNoticeIDs = SanitizePerkIDs(_shownOfficeEntryPerkNoticeIDs);
        }

        private void EnsureShownOfficeEntryPerkNextNoticeIDs()
        {
            _shownOfficeEntryPerkNextNoticeIDs = SanitizePerkIDs(_shownOfficeEntryPerkNextNoticeIDs);
        }

        /// <summary>
        /// Expects _perkStates to be non-null, as it is read with no null check; EnsurePerkStates
        /// should run first.
        /// </summary>
        private void MigrateLegacyPerkIDs()
        {
            foreach (var (legacyID, replacementID) in LEGACY_PERK_ID_MIGRATIONS)
            {
                // Legacy IDs that have no stored state are skipped.
                if (!_perkStates.TryGetValue(legacyID, out var state))
                    continue;

                // If the replacement ID already has a state, that state wins and the legacy state
                // is discarded.
                if (!_perkStates.ContainsKey(replacementID))
                    _perkStates[replacementID] = state;

                // The legacy key is removed in both cases, so no migrated legacy ID remains
                // afterward.
                _perkStates.Remove(legacyID);
            }

            // The two shown-notice ID lists are rewritten through the same table.
            _shownOfficeEntryPerkNoticeIDs = MigratePerkIDs(_shownOfficeEntryPerkNoticeIDs);
            _shownOfficeEntryPerkNextNoticeIDs = MigratePerkIDs(_shownOfficeEntryPerkNextNoticeIDs);
        }

        private static string[] MigratePerkIDs(IEnumerable<string> perkIDs)
        {
            // Null input becomes empty; IDs without a table entry pass through unchanged, and the
            // mapped list then goes through SanitizePerkIDs.
            return SanitizePerkIDs((perkIDs ?? Array.Empty<string>()).Select(perkID =>
                LEGACY_PERK_ID_MIGRATIONS.TryGetValue(perkID, out var replacementID) ? replacementID : perkID));
        }

        private void EnsureClearedInitialBiomes()
        {
            // Keeps values whose int form is 0 to 6, removes duplicates and sorts ascending; e.g.
            // 3, 3, -1, 9, 0 becomes 0, 3.
            _clearedInitialBiomes = (_clearedInitialBiomes ?? Array.Empty<Biome.BiomeType>())
                .Where(biome => (int)biome > -1 && (int)biome < 7)
                .Distinct()
                .OrderBy(biome => (int)biome)
                .ToArray();
        }

        private void EnsureShownInGameTipIDs()
        {
            _shownInGameTipIDs = SanitizePerkIDs(_shownInGameTipIDs);
        }

        private void EnsureShownCurrentVersionEndContentNoticeIDs()
        {
            _shownCurrentVersionEndContentNoticeIDs = SanitizePerkIDs(_shownCurrentVersionEndContentNoticeIDs);
        }

        private void EnsureShownOfficeEntryModeUnlockNoticeIDs()
        {
            // This list goes through CanonicalizeStableIDs rather than SanitizePerkIDs like the
            // other ID lists.
            _shownOfficeEntryModeUnlockNoticeIDs = CanonicalizeStableIDs(_shownOfficeEntryModeUnlockNoticeIDs);
        }

        private void EnsureOfficeTaxSlots()
        {
            // Null arrays become empty before the lengths are compared.
            if (_officeTaxEffectIDs == null)
                _officeTaxEffectIDs = Array.Empty<string>();
            if (_officeTaxEnabledFlags == null)
                _officeTaxEnabledFlags = Array.Empty<bool>();
            // The ID and flag arrays are parallel; on any length mismatch both are cleared rather
            // than trimmed, e.g. 3 IDs with 2 flags leaves no slots.
            if (_officeTaxEffectIDs.Length != _officeTaxEnabledFlags.Length)
            {
                _officeTaxEffectIDs = Array.Empty<string>();
                _officeTaxEnabledFlags = Array.Empty<bool>();
            }
        }

        private void EnsureUnlockedInfernoDifficulties()
        {
            // A null field becomes empty with no further filtering.
            if (_unlockedInfernoDifficulties == null)
            {
                _unlockedInfernoDifficulties = Array.Empty<GameState.Difficulty>();
                return;
            }

            // The Inferno test uses the policy-clamped value, but the element kept is the stored
            // value; duplicates are removed and the rest sorted by enum value.
            _unlockedInfernoDifficulties = _unlockedInfernoDifficulties
                .Where(difficulty => GameState.DifficultyRules.IsInferno(SanitizeDifficulty(difficulty)))
                .Distinct()
                .OrderBy(difficulty => (int)difficulty)
                .ToArray();
        }

        private void EnsureReadAdvEpisodeIDs()
        {
            _readAdvEpisodeIDs = SanitizePerkIDs(_readAdvEpisodeIDs);
        }

        private void EnsureAdvMostUsedPatronDefeatCounts()
        {
            // Same resize-and-copy repair as EnsureCurrencyBalances, with the currency-sized empty
            // array, because these counts are indexed by currency ID.
            if (_advMostUsedPatronDefeatCounts != null &&
                _advMostUsedPatronDefeatCounts.Length == 9)
                return;

            var counts = CurrencyRecord.CreateEmptyBalances();
            if (_advMostUsedPatronDefeatCounts != null)
            {
                var copyLength = Math.Min(_advMostUsedPatronDefeatCounts.Length, counts.Length);
                Array.Copy(_advMostUsedPatronDefeatCounts, counts, copyLength);
            }

            _advMostUsedPatronDefeatCounts = counts;
        }

        private void EnsureAdvClearedPatronDifficulties()
        {
            // The patron and difficulty arrays are parallel; if either is null both are reset.
            if (_advClearedDifficultyPatrons == null || _advClearedDifficulties == null)
            {
                _advClearedDifficultyPatrons = Array.Empty<Patron>();
                _advClearedDifficulties = Array.Empty<GameState.Difficulty>();
                return;
            }

            // Only the first min(length) positions form pairs; trailing entries of the longer
            // array are ignored.
            var pairCount = Math.Min(_advClearedDifficultyPatrons.Length, _advClearedDifficulties.Length);
            var maxDifficultyByPatron = new Dictionary<Patron, GameState.Difficulty>();

            for (var i = 0; i < pairCount; i++)
            {
                var patron = _advClearedDifficultyPatrons[i];
                // Patrons excluded by the build policy or without a valid currency ID are dropped.
                if (!IsValidAdvProgressPatron(patron))
                    continue;

                var difficulty = SanitizeDifficulty(_advClearedDifficulties[i]);
                // Keeps the highest difficulty per patron by order index; if either index lookup
                // fails the later entry replaces the earlier. E.g. patron P with difficulties at
                // indices 2, then 5, then 1 ends at index 5.
                if (!maxDifficultyByPatron.TryGetValue(patron, out var current) ||
                    !TryGetDifficultyIndex(current, out int currentIndex) ||
                    !TryGetDifficultyIndex(difficulty, out int difficultyIndex) ||
                    currentIndex < difficultyIndex)
                {
                    maxDifficultyByPatron[patron] = difficulty;
                }
            }

            // Output is sorted by patron value and the difficulties are rebuilt in that same
            // order, keeping one aligned entry per patron.
            _advClearedDifficultyPatrons = maxDifficultyByPatron.Keys
                .OrderBy(patron => (int)patron)
                .ToArray();
            _advClearedDifficulties = _advClearedDifficultyPatrons
                .Select(patron => maxDifficultyByPatron[patron])
                .ToArray();
        }

        private void EnsureSpecialMissionDifficultyProgress()
        {
            // Each table is made unique per mission, sorted, and floored at Hell1.
            SanitizeMissionDifficultyPairs(
                ref _specialMissionMaxClearedDifficultyMissions,
                ref _specialMissionMaxClearedDifficulties,
                SanitizeSpecialMissionDifficulty);
            SanitizeMissionDifficultyPairs(
                ref _pendingSpecialMissionDifficultyUnlockNoticeMissions,
                ref _pendingSpecialMissionDifficultyUnlockNoticeDifficulties,
                SanitizeSpecialMissionDifficulty);
            SanitizeMissionDifficultyPairs(
                ref _specialMissionSelectedDifficultyMissions,
                ref _specialMissionSelectedDifficulties,
                SanitizeSpecialMissionDifficulty);

            // After sanitizing, the selected arrays have equal length, so index i is valid in
            // both; each selection is then clamped per mission.
            for (int i = 0; i < _specialMissionSelectedDifficultyMissions.Length; i++)
            {
                _specialMissionSelectedDifficulties[i] = ClampSpecialMissionSelectableDifficulty(
                    _specialMissionSelectedDifficultyMissions[i],
                    _specialMissionSelectedDifficulties[i]);
            }
        }

        private static void SanitizeMissionDifficultyPairs(
            ref SpecialMission.MissionType[] missions,
            ref GameState.Difficulty[] difficulties,
            Func<GameState.Difficulty, GameState.Difficulty> sanitizeDifficulty)
        {
            // If either array is null both become empty, dropping any data in the other.
            if (missions == null || difficulties == null)
            {
                missions = Array.Empty<SpecialMission.MissionType>();
                difficulties = Array.Empty<GameState.Difficulty>();
                return;
            }

            int pairCount = Math.Min(missions.Length, difficulties.Length);
            var map = new Dictionary<SpecialMission.MissionType, GameState.Difficulty>();
            // Later duplicates overwrite earlier ones, so the last entry for a mission wins; e.g.
            // missions 2, 5, 2 with difficulties X, Y, Z become 2, 5 with Z, Y.
            for (int i = 0; i < pairCount; i++)
            {
                SpecialMission.MissionType missionType = missions[i];
                if (!IsValidSpecialMission(missionType))
                    continue;

                map[missionType] = sanitizeDifficulty(difficulties[i]);
            }

            // Both output arrays come from the same sorted sequence, so they stay aligned.
            var sorted = map.OrderBy(pair => (int)pair.Key).ToArray();
            missions = sorted.Select(pair => pair.Key).ToArray();
            difficulties = sorted.Select(pair => pair.Value).ToArray();
        }

        /// <summary>
        /// Reads the table as stored, without repairing or flooring the value.
        /// </summary>
        private bool TryGetSpecialMissionSelectedDifficultyRaw(
            SpecialMission.MissionType missionType,
            out GameState.Difficulty difficulty)
        {
            return TryGetMissionDifficultyPair(
                _specialMissionSelectedDifficultyMissions,
                _specialMissionSelectedDifficulties,
                missionType,
                out difficulty);
        }

        private bool TryGetSpecialMissionMaxClearedDifficultyRaw(
            SpecialMission.MissionType missionType,
            out GameState.Difficulty difficulty)
        {
            return TryGetMissionDifficultyPair(
                _specialMissionMaxClearedDifficultyMissions,
                _specialMissionMaxClearedDifficulties,
                missionType,
                out difficulty);
        }

        private static bool TryGetMissionDifficultyPair(
            SpecialMission.MissionType[] missions,
            GameState.Difficulty[] difficulties,
            SpecialMission.MissionType missionType,
            out GameState.Difficulty difficulty)
        {
            // A null array and a mission type absent from the table both give a miss.
            int index = missions == null
                ? -1
                : Array.IndexOf(missions, missionType);

            if (index >= 0 && difficulties != null && index < difficulties.Length)
            {
                difficulty = difficulties[index];
                return true;
            }

            // On a miss the out value is NewCustomer, not the special-mission minimum used by the
            // public notice getter.
            difficulty = GameState.Difficulty.NewCustomer;
            return false;
        }

        private void SetSpecialMissionSelectedDifficultyRaw(
            SpecialMission.MissionType missionType,
            GameState.Difficulty difficulty)
        {
            SetMissionDifficultyPair(
                ref _specialMissionSelectedDifficultyMissions,
                ref _specialMissionSelectedDifficulties,
                missionType,
                difficulty);
        }

        private void SetSpecialMissionMaxClearedDifficultyRaw(
            SpecialMission.MissionType missionType,
            GameState.Difficulty difficulty)
        {
            SetMissionDifficultyPair(
                ref _specialMissionMaxClearedDifficultyMissions,
                ref _specialMissionMaxClearedDifficulties,
                missionType,
                difficulty);
        }

        private void SetPendingSpecialMissionDifficultyUnlockNoticeRaw(
            SpecialMission.MissionType missionType,
            GameState.Difficulty difficulty)
        {
            SetMissionDifficultyPair(
                ref _pendingSpecialMissionDifficultyUnlockNoticeMissions,
                ref _pendingSpecialMissionDifficultyUnlockNoticeDifficulties,
                missionType,
                difficulty);
        }

        /// <summary>
        /// Updates an existing entry in place, or appends a new pair and re-sanitizes the whole
        /// table.
        /// </summary>
        private static void SetMissionDifficultyPair(
            ref SpecialMission.MissionType[] missions,
            ref GameState.Difficulty[] difficulties,
            SpecialMission.MissionType missionType,
            GameState.Difficulty difficulty)
        {
            if (missions == null)
                missions = Array.Empty<SpecialMission.MissionType>();
            if (difficulties == null)
                difficulties = Array.Empty<GameState.Difficulty>();

            int index = Array.IndexOf(missions, missionType);
            // The in-place update stores the difficulty exactly as given, with no flooring.
            if (index >= 0 && index < difficulties.Length)
            {
                difficulties[index] = difficulty;
            }
            else
            {
                // The new pair is appended, then the whole table goes through
                // SanitizeMissionDifficultyPairs, which drops invalid mission types, sorts by
                // mission and floors every difficulty at Hell1, the new one included.
                var newMissions = new SpecialMission.MissionType[missions.Length + 1];
                var newDifficulties = new GameState.Difficulty[difficulties.Length + 1];
                Array.Copy(missions, newMissions, missions.Length);
                Array.Copy(difficulties, newDifficulties, difficulties.Length);
                newMissions[newMissions.Length - 1] = missionType;
                newDifficulties[newDifficulties.Length - 1] = difficulty;
                missions = newMissions;
                difficulties = newDifficulties;
                SanitizeMissionDifficultyPairs(
                    ref missions,
                    ref difficulties,
                    SanitizeSpecialMissionDifficulty);
            }
        }

        private void RemoveSpecialMissionMaxClearedDifficultyRaw(SpecialMission.MissionType missionType)
        {
            RemoveMissionDifficultyPair(
                ref _specialMissionMaxClearedDifficultyMissions,
                ref _specialMissionMaxClearedDifficulties,
                missionType);
        }

        private void RemovePendingSpecialMissionDifficultyUnlockNoticeRaw(SpecialMission.MissionType missionType)
        {
            RemoveMissionDifficultyPair(
                ref _pendingSpecialMissionDifficultyUnlockNoticeMissions,
                ref _pendingSpecialMissionDifficultyUnlockNoticeDifficulties,
                missionType);
        }

        private static void RemoveMissionDifficultyPair(
            ref SpecialMission.MissionType[] missions,
            ref GameState.Difficulty[] difficulties,
            SpecialMission.MissionType missionType)
        {
            if (missions == null)
                missions = Array.Empty<SpecialMission.MissionType>();
            if (difficulties == null)
                difficulties = Array.Empty<GameState.Difficulty>();

            // When there are no pairs the arrays are left as they are; otherwise entries past the
            // shorter length are not carried into the rebuilt arrays.
            int pairCount = Math.Min(missions.Length, difficulties.Length);
            if (pairCount <= 0)
                return;

            var newMissions = new List<SpecialMission.MissionType>(pairCount);
            var newDifficulties = new List<GameState.Difficulty>(pairCount);
            for (int i = 0; i < pairCount; i++)
            {
                // Every entry for the mission is removed, not only the first.
                if (missions[i] != missionType)
                {
                    newMissions.Add(missions[i]);
                    newDifficulties.Add(difficulties[i]);
                }
            }

            missions = newMissions.ToArray();
            difficulties = newDifficulties.ToArray();
        }

        private void EnsureClearedSpecialMissions()
        {
            if (_clearedSpecialMissions == null)
            {
                _clearedSpecialMissions = Array.Empty<SpecialMission.MissionType>();
                return;
            }

            // Drops invalid types and duplicates and sorts by value.
            _clearedSpecialMissions = _clearedSpecialMissions
                .Where(IsValidSpecialMission)
                .Distinct()
                .OrderBy(type => (int)type)
                .ToArray();
        }

        /// <summary>
        /// Requires _clearedSpecialMissions to be non-null, so EnsureClearedSpecialMissions should
        /// run first.
        /// </summary>
        private void MigrateLegacyClearedSpecialMissions()
        {
            foreach (var missionType in _clearedSpecialMissions)
            {
                // Missions already in the max-cleared table keep their stored difficulty; others
                // get the special-mission minimum, which the setter's sanitize step floors at
                // Hell1.
                if (!TryGetSpecialMissionMaxClearedDifficultyRaw(missionType, out _))
                    SetSpecialMissionMaxClearedDifficultyRaw(missionType, GetSpecialMissionMinDifficulty());
            }
        }

        private void EnsureUnlockedSpecialMissions()
        {
            if (_unlockedSpecialMissions == null)
            {
                _unlockedSpecialMissions = Array.Empty<SpecialMission.MissionType>();
                return;
            }

            _unlockedSpecialMissions = _unlockedSpecialMissions
                .Where(IsValidSpecialMission)
                .Distinct()
                .OrderBy(type => (int)type)
                .ToArray();
        }

        private void EnsurePendingSpecialMissionUnlockNotices()
        {
            // Null becomes empty; invalid types and duplicates are removed and the rest sorted.
            _pendingSpecialMissionUnlockNoticeMissions = (_pendingSpecialMissionUnlockNoticeMissions ?? Array.Empty<SpecialMission.MissionType>())
                .Where(IsValidSpecialMission)
                .Distinct()
                .OrderBy(type => (int)type)
                .ToArray();
        }

        private static bool IsValidSpecialMission(SpecialMission.MissionType missionType)
        {
            // Both bounds are exclusive, so Undefined and Num are never stored.
            return missionType > SpecialMission.MissionType.Undefined && missionType < SpecialMission.MissionType.Num;
        }

        private static bool IsValidAdvProgressPatron(Patron patron)
        {
            // The patron's int value must also be a valid currency ID for its progress to be kept.
            return BuildContentPolicy.IsPatronIncluded(patron) && CurrencyRecord.IsValidCurrencyID((int)patron);
        }

        private static GameState.Difficulty SanitizeDifficulty(GameState.Difficulty difficulty)
        {
            // All difficulty sanitizing here goes through the build content policy clamp.
            return BuildContentPolicy.ClampDifficulty(difficulty);
        }

        private static GameState.Difficulty SanitizeSpecialMissionDifficulty(GameState.Difficulty difficulty)
        {
            // The policy clamp runs first, then any difficulty with no order index or an index
            // below Hell1's becomes Hell1; e.g. NewCustomer comes back as Hell1, while a
            // difficulty above Hell1 is returned as clamped.
            difficulty = SanitizeDifficulty(difficulty);
            bool isValidIndex = TryGetDifficultyIndex(difficulty, out int index);
            return !isValidIndex || index < GetDifficultyIndex(GameState.Difficulty.Hell1)
                ? GameState.Difficulty.Hell1
                : difficulty;
        }
    }
}
