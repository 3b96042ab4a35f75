/*
 * On a special-mission win, records the cleared difficulty for the mission and queues notices for
 * dependent missions this clear unlocked. If the clear raised the mission's highest unlocked
 * difficulty, it also saves a pending notice and makes that difficulty the mission's selected one.
 * CaptureContext snapshots the mission, difficulty, dependent missions and prior max index before
 * anything is written. Each later step is guarded by a flag or, for dependent notices, a resume
 * index, so a repeated OnWinCore on the same instance continues from the first unfinished step.
 * The static members pass selectable indices through from the save accessor.
 */
using System;
using System.Linq;
using BaseSystem;
using GameRule.SpecialMission;
using GameState;
using Utility.SaveData;

namespace Unlocks
{
    public class SpecialMissionDifficultyUnlockManager : IOnWin
    {
        private bool _hasCapturedContext;
        private bool _isApplicable;
        private MissionType _missionType;
        private Difficulty _clearedDifficulty;
        private MissionType[] _dependentMissions = Array.Empty<MissionType>();
        private bool _shouldNotifyDependentMissions;
        private int _beforeMaxSelectableIndex;
        private bool _hasAppliedClear;
        /// <summary>
        /// Position of the next dependent mission to check. It only grows, so a repeated call never
        /// queues the same notice twice.
        /// </summary>
        private int _nextDependentMissionIndex;
        private bool _hasEvaluatedDifficultyUnlock;
        private bool _hasDifficultyUnlock;
        private Difficulty _unlockedDifficulty;
        private bool _hasSavedDifficultyUnlockNotice;
        private bool _hasSavedSelectedDifficulty;

        public static Difficulty MinPlayableDifficulty => ZalraliaSaveDataAccessor.GetSpecialMissionMinDifficulty();

        public void OnWin()
        {
            // 契約成功処理全体を1回の保存境界にまとめ、中断時の中間状態を残さない。
            ZalraliaSaveDataAccessor.BatchProgressChanges(OnWinCore);
        }

        private void OnWinCore()
        {
            CaptureContext();
            if (!_isApplicable)
            {
                return;
            }

            if (!_hasAppliedClear)
            {
                ZalraliaSaveDataAccessor.AddClearedSpecialMissionDifficulty(_missionType, _clearedDifficulty);
                _hasAppliedClear = true;
            }

            // Placed after the clear is recorded, so the IsUnlocked checks inside read save state
            // that already contains this clear.
            SaveDependentMissionNotices();

            if (!_hasEvaluatedDifficultyUnlock)
            {
                var afterMaxUnlocked = ZalraliaSaveDataAccessor.GetMaxUnlockedSpecialMissionDifficultyIndex(_missionType);
                // Both conditions must hold: the index rose past the value captured before the
                // clear, and it maps to a difficulty included in this build. Because of
                // short-circuiting, _unlockedDifficulty is assigned only when the index rose.
                // Example: before 1, after 2, with DIFFICULTY_ORDER[2] included, gives an unlock
                // of that difficulty.
                _hasDifficultyUnlock = afterMaxUnlocked > _beforeMaxSelectableIndex
                    && DifficultyUnlockManager.TryGetDifficultyBySelectableIndex(afterMaxUnlocked, out _unlockedDifficulty);
                _hasEvaluatedDifficultyUnlock = true;
            }

            if (!_hasDifficultyUnlock)
            {
                return;
            }

            if (!_hasSavedDifficultyUnlockNotice)
            {
                ZalraliaSaveDataAccessor.SetPendingSpecialMissionDifficultyUnlockNotice(_missionType, _unlockedDifficulty);
                _hasSavedDifficultyUnlockNotice = true;
            }

            if (_hasSavedSelectedDifficulty)
            {
                return;
            }

            // 恒久解放を保存してから、新規解放難易度を初期選択難易度に反映する。
            ZalraliaSaveDataAccessor.SetDifficultySpecialMission(_missionType, _unlockedDifficulty);
            _hasSavedSelectedDifficulty = true;
        }

        private void CaptureContext()
        {
            if (_hasCapturedContext)
            {
                return;
            }

            // 特別ミッションの成功はクリア済み難易度と解放条件の判定だけを行う。
            // 契約同様に難易度を確定クリアより前に固定する。
            if (StaticStateHolders.CurrentGameMode.Get != GameMode.SpecialMission)
            {
                _hasCapturedContext = true;
                return;
            }

            // These checks and reads come before any field is assigned. If one throws, the context
            // stays uncaptured and a later call starts over.
            BaseSystem.BuildContentPolicy.ThrowIfSpecialMissionUnavailable();
            var clearedDifficulty = StaticStateHolders.CurrentDifficulty.Get;
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(clearedDifficulty);
            var missionType = GameState.GameStateManager.GetMissionType();
            // Missions outside the SpreadingWasteland to LineMaster range are marked captured but not applicable, so
            // the win records nothing for them.
            if (missionType < MissionType.SpreadingWasteland || missionType > MissionType.LineMaster)
            {
                _hasCapturedContext = true;
                return;
            }

            // Only missions that name this one as their requirement and are still locked at
            // capture time are candidates. Because the list is taken before the clear is recorded,
            // it holds the missions this win could newly unlock.
            var dependentMissions = SpecialMissionMaster.GetAll()
                .Where(definition => definition.UnlockRequiredMission == missionType)
                .Where(definition => !SpecialMissionMaster.IsUnlocked(definition.MissionType))
                .Select(definition => definition.MissionType)
                .ToArray();
            // Notices are queued only for the first clear of this mission at this difficulty; a
            // repeat clear captures false here.
            var shouldNotifyDependentMissions =
                !ZalraliaSaveDataAccessor.IsSpecialMissionDifficultyCleared(missionType, clearedDifficulty);
            var beforeMaxUnlocked =
                ZalraliaSaveDataAccessor.GetMaxUnlockedSpecialMissionDifficultyIndex(missionType);

            _missionType = missionType;
            _clearedDifficulty = clearedDifficulty;
            _dependentMissions = dependentMissions;
            _shouldNotifyDependentMissions = shouldNotifyDependentMissions;
            _beforeMaxSelectableIndex = beforeMaxUnlocked;
            _isApplicable = true;
            _hasCapturedContext = true;
        }

        private void SaveDependentMissionNotices()
        {
            if (!_shouldNotifyDependentMissions)
            {
                // Skipping still moves the index to the end, which marks the step done.
                _nextDependentMissionIndex = _dependentMissions.Length;
                return;
            }

            while (_nextDependentMissionIndex < _dependentMissions.Length)
            {
                var missionType = _dependentMissions[_nextDependentMissionIndex];
                // A candidate that is still locked after the clear gets no notice, but the index
                // still moves past it.
                if (SpecialMissionMaster.IsUnlocked(missionType))
                {
                    ZalraliaSaveDataAccessor.AddPendingSpecialMissionUnlockNotice(missionType);
                }
                _nextDependentMissionIndex++;
            }
        }

        public static int GetMinSelectableIndex()
        {
            return ZalraliaSaveDataAccessor.GetSpecialMissionMinDifficultyIndex();
        }

        public static int GetMaxSelectableIndex(MissionType missionType, Difficulty? additionalInfernoUnlock = null)
        {
            return ZalraliaSaveDataAccessor.GetMaxUnlockedSpecialMissionDifficultyIndex(
                missionType, additionalInfernoUnlock);
        }
    }
}
