/*
 * Turns the saved MaxOutGehenna stake into a count of starting conveyor summons and zeroes the
 * saved stake so it is spent once. BeginGame must run before GetMaxOutGehennaInitialItemCount,
 * which reads the count kept in a static field.
 */
using GameState;
using Utility.SaveData;

namespace Unlocks.Perks
{
    /// <summary>
    /// Applies per-run operations and rewards related to perks over game start.
    /// </summary>
    public static class PerkGameSessionService
    {
        public const int MaxOutGehennaInitialRewardCount = 10;

        public const int MaxOutGehennaCurrencyPerIncrement = 2000;
        public const int MaxOutGehennaRewardIncrement = 10;
        public const int MaxOutGehennaMaxRewardCount = 100;

        private static int _maxOutGehennaInitialConveyorCount;

        public static void BeginGame(GameMode gameMode)
        {
            // Reset first so a tutorial run or a disabled perk yields zero instead of the previous
            // game's count.
            _maxOutGehennaInitialConveyorCount = 0;

            if (gameMode == GameMode.TutorialGame)
                return;

            if (!PerkEffectService.IsPerkEnabled("MaxOutGehenna"))
                return;

            int balanceStake = ZalraliaSaveDataAccessor.GetMaxOutGehennaStake();
            _maxOutGehennaInitialConveyorCount = CalculateMaxOutGehennaRewardCount(balanceStake);
            ZalraliaSaveDataAccessor.SetMaxOutGehennaStake(0);
        }

        public static int GetMaxOutGehennaInitialItemCount(string itemID)
        {
            if (itemID != "Summon-Conveyor")
                return 0;

            return _maxOutGehennaInitialConveyorCount;
        }

        public static int CalculateMaxOutGehennaRewardCount(int stake)
        {
            // Negative stakes clamp to zero. For example, a stake of 5000 gives 2 increments and
            // 10 + 2 × 10 = 30, and the count caps at 100 from a stake of 18000 up.
            int safeStake = System.Math.Max(0, stake);
            int increments = safeStake / MaxOutGehennaCurrencyPerIncrement;
            return System.Math.Min(
                MaxOutGehennaMaxRewardCount,
                MaxOutGehennaInitialRewardCount + increments * MaxOutGehennaRewardIncrement);
        }
    }
}
