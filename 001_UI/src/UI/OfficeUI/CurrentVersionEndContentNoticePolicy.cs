/*
 * Decides whether the one-time notice for reaching the end of the current build's content should
 * be shown. The decision rests on a single fixed milestone that pairs a save-data ID with a
 * difficulty. TryGetPending always outputs that milestone, but returns true only when all of its
 * conditions hold.
 */
using BaseSystem;
using GameState;
using Utility.SaveData;

namespace UI.OfficeUI
{
    /// <summary>
    /// 現行バージョン末尾に到達した通知の対象となる報酬解放節目。
    /// </summary>
    internal readonly struct CurrentVersionEndContentMilestone
    {
        internal CurrentVersionEndContentMilestone(
            string id,
            Difficulty difficulty)
        {
            ID = id;
            Difficulty = difficulty;
        }

        internal string ID { get; }
        internal Difficulty Difficulty { get; }
    }

    /// <summary>
    /// 現行バージョン末尾到達通知を出してよいかを判定する。
    /// </summary>
    internal static class CurrentVersionEndContentNoticePolicy
    {
        // Inferno 1 は、現行ビルド内で最初に全難易度の解放条件が揃う節目。
        private const string Inferno1MilestoneID = "CurrentVersionEndsHere_Inferno1";

        /// <summary>
        /// Built once from the Inferno1 ID and difficulty, and returned by every call.
        /// </summary>
        private static readonly CurrentVersionEndContentMilestone CurrentMilestone =
            new(Inferno1MilestoneID, Difficulty.Inferno1);

        /// <summary>
        /// 開始時に一度だけ出す通知を解決する。
        /// </summary>
        /// <param name="milestone">表示対象の節目。</param>
        internal static bool TryGetPending(
            bool isFromClearedGame,
            out CurrentVersionEndContentMilestone milestone)
        {
            milestone = CurrentMilestone;
            // All four conditions must be true: the caller came from a cleared game, the build
            // includes the difficulty, the ID is not yet recorded as shown, and the difficulty was
            // cleared in some mode. When isFromClearedGame is false, no save data is read.
            return isFromClearedGame &&
                   BuildContentPolicy.IsDifficultyIncluded(milestone.Difficulty) &&
                   !ZalraliaSaveDataAccessor.HasShownCurrentVersionEndContentNoticeID(milestone.ID) &&
                   ZalraliaSaveDataAccessor.IsDifficultyClearedInAnyGameMode(milestone.Difficulty);
        }
    }
}
