/*
 * On a normal-game win, records the cleared difficulty and checks whether that clear raised the
 * highest unlocked difficulty. If it did, it saves a pending unlock notice and makes the new
 * difficulty the selected one. The context (mode, difficulty, and max unlocked index before the
 * clear) is captured once, and each write then has its own flag. Calling OnWinCore again on the
 * same instance therefore skips finished steps and resumes at the first unfinished one. The static
 * helpers map between selectable indices and difficulties through DIFFICULTY_ORDER.
 */
using System;
using System.Linq;
using GameState;
using Utility.SaveData;

namespace Unlocks
{
    public class DifficultyUnlockManager : IOnWin
    {
        /// <summary>
        /// Difficulties are sorted by underlying enum value, and a difficulty's selectable index is
        /// its position here. An index read from the save accessor becomes a difficulty by indexing
        /// this array.
        /// </summary>
        private static readonly Difficulty[] DIFFICULTY_ORDER =
            Enum.GetValues(typeof(Difficulty)).Cast<Difficulty>().OrderBy(d => (int)d).ToArray();

        private bool _hasCapturedContext;
        private bool _isApplicable;
        private Difficulty _clearedDifficulty;
        private int _beforeMaxSelectableIndex;
        private bool _hasAppliedClear;
        private bool _hasEvaluatedUnlock;
        private bool _hasDifficultyUnlock;
        private Difficulty _unlockedDifficulty;
        private bool _hasSavedUnlockNotice;
        private bool _hasSavedSelectedDifficulty;

        public void OnWin()
        {
            // 契約成功処理全体を1回の保存境界にまとめ、中断時の中間状態を残さない。
            ZalraliaSaveDataAccessor.BatchProgressChanges(OnWinCore);
        }

        private void OnWinCore()
        {
            CaptureContext();
            // The win was outside the normal game, so nothing is written.
            if (!_isApplicable)
            {
                return;
            }

            if (!_hasAppliedClear)
            {
                ZalraliaSaveDataAccessor.AddClearedNormalGameDifficulty(_clearedDifficulty);
                _hasAppliedClear = true;
            }

            if (!_hasEvaluatedUnlock)
            {
                var afterMaxUnlocked = ZalraliaSaveDataAccessor.GetMaxUnlockedDifficultyIndex();
                // Comparing the index read before and after the clear is recorded isolates unlocks
                // caused by this win. For example, before 2 and after 3 selects
                // DIFFICULTY_ORDER[3], while an unchanged index means no unlock and the method
                // stops below.
                _hasDifficultyUnlock = afterMaxUnlocked > _beforeMaxSelectableIndex;
                if (_hasDifficultyUnlock)
                {
                    _unlockedDifficulty = DIFFICULTY_ORDER[afterMaxUnlocked];
                }
                _hasEvaluatedUnlock = true;
            }

            if (!_hasDifficultyUnlock)
            {
                return;
            }

            if (!_hasSavedUnlockNotice)
            {
                ZalraliaSaveDataAccessor.SetPendingDifficultyUnlockNotice(_unlockedDifficulty);
                _hasSavedUnlockNotice = true;
            }

            if (_hasSavedSelectedDifficulty)
            {
                return;
            }

            // 恒久解放を保存してから、新規解放難易度を初期選択難易度に反映する。
            ZalraliaSaveDataAccessor.SetDifficultyNormalGame(_unlockedDifficulty);
            _hasSavedSelectedDifficulty = true;
        }

        private void CaptureContext()
        {
            if (_hasCapturedContext)
            {
                return;
            }

            // 契約途中の配布で現在難易度の所属が変わるため、開始時点で可否を固定する。
            if (StaticStateHolders.CurrentGameMode.Get != GameMode.NormalGame)
            {
                // A non-normal game still counts as captured, and _isApplicable stays false, so
                // every later call returns before any write.
                _hasCapturedContext = true;
                return;
            }

            var clearedDifficulty = StaticStateHolders.CurrentDifficulty.Get;
            // This check and the index read happen before any field is set. If the check throws,
            // the context stays uncaptured and the next call captures again.
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(clearedDifficulty);
            var beforeMaxUnlocked = ZalraliaSaveDataAccessor.GetMaxUnlockedDifficultyIndex();

            _clearedDifficulty = clearedDifficulty;
            _beforeMaxSelectableIndex = beforeMaxUnlocked;
            _isApplicable = true;
            _hasCapturedContext = true;
        }

        /// <summary>
        /// 通常契約で現在到達できる最大の難易度Indexを返す。
        /// </summary>
        public static int GetMaxSelectableIndex(Difficulty? additionalInfernoUnlock = null)
        {
            return ClampSelectableIndex(ZalraliaSaveDataAccessor.GetMaxUnlockedDifficultyIndex(additionalInfernoUnlock));
        }

        /// <summary>
        /// 通常契約の難易度Indexから難易度を取得する。
        /// </summary>
        public static bool TryGetDifficultyBySelectableIndex(int index, out Difficulty difficulty)
        {
            if (index >= 0
                && index < DIFFICULTY_ORDER.Length
                && BaseSystem.BuildContentPolicy.IsDifficultyIncluded(DIFFICULTY_ORDER[index]))
            {
                difficulty = DIFFICULTY_ORDER[index];
                return true;
            }

            // On failure the out value is NewCustomer, so callers must rely on the false return
            // rather than the difficulty.
            difficulty = Difficulty.NewCustomer;
            return false;
        }

        private static int ClampSelectableIndex(int index)
        {
            var maxIndex = Array.IndexOf(DIFFICULTY_ORDER, Difficulty.Inferno3);
            // Example: if Inferno3 sits at position 5, an index of 7 becomes 5 and -1 becomes 0.
            return Math.Clamp(index, 0, maxIndex);
        }
    }
}
