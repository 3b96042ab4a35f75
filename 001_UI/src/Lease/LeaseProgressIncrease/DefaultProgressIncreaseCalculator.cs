/*
 * Computes the target progress a lease adds: its base increase plus the number of leases already
 * executed, plus 4 when the difficulty's integer value is 10 or more. The instance method reads
 * the current difficulty from the game state.
 */
namespace Lease.LeaseProgressIncrease
{
    public class DefaultProgressIncreaseCalculator : IProgressIncreaseCalculator
    {
        public int Calculate(int baseIncrease, int executedLeaseCount)
        {
            return CalculateForDifficulty(
                baseIncrease,
                executedLeaseCount,
                GameState.StaticStateHolders.CurrentDifficulty.Get);
        }

        /// <summary>
        /// 施策上限までのリース実行を基礎増加量1、Hell3難易度で計算したときの増加量の合計を返す。
        /// </summary>
        public static int GetMaximumConfiguredTotalIncrease()
        {
            int max = 0;
            // The loop runs only for i = 0, so the result is the single value
            // CalculateForDifficulty(1, 0, Hell3).
            for (int i = 0; i < 1; i++)
            {
                max += CalculateForDifficulty(1, i, GameState.Difficulty.Hell3);
            }
            return max;
        }

        public static int CalculateForDifficulty(
            int baseIncrease,
            int executedLeaseCount,
            GameState.Difficulty difficulty)
        {
            int difficultyBonus = (int)difficulty >= 10 ? 4 : 0;
            // Example: base 1 with no leases executed gives 1 + 0 + 4 = 5 at a difficulty valued
            // 10, and 1 below 10.
            return baseIncrease + executedLeaseCount + difficultyBonus;
        }
    }
}
