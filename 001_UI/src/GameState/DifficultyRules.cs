/*
 * Shared difficulty bounds and range tests that rely on the integer order of the Difficulty enum,
 * where Hell tiers come before Inferno1.
 */
namespace GameState
{
    /// <summary>
    /// 難易度状態を見る側共通のルール。
    /// 自動開放・インフェルノ入場・Runデータ参照の境界を集約する。
    /// </summary>
    public static class DifficultyRules
    {
        /// <summary>
        /// Automatic unlocking and game progress both stop at Hell3, so no Inferno tier is reached
        /// by either.
        /// </summary>
        public const Difficulty MaxAutomaticUnlockDifficulty = Difficulty.Hell3;
        public const Difficulty MinInfernoDifficulty = Difficulty.Inferno1;
        public const Difficulty MaximumGameProgressDifficulty = Difficulty.Hell3;

        /// <summary>Hell1〜Hell3（GameAchievementManager.UnlockedHellDifficultyHighest の単調拡張対象）</summary>
        public static bool IsHell(Difficulty difficulty) =>
            (int)difficulty >= (int)Difficulty.Hell1 && (int)difficulty < (int)Difficulty.Inferno1;

        /// <summary>Inferno1〜Inferno6（手動選択対象、自動昇格しない）</summary>
        public static bool IsInferno(Difficulty difficulty) => (int)difficulty >= (int)Difficulty.Inferno1;

        /// <summary>
        /// Folds every Inferno tier onto Hell3 and leaves other tiers unchanged, for example
        /// Inferno2 becomes Hell3 while Hell1 stays Hell1.
        /// </summary>
        public static Difficulty GetGameProgressDifficulty(Difficulty difficulty)
        {
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(difficulty);
            return IsInferno(difficulty) ? Difficulty.Hell3 : difficulty;
        }
    }
}
