/*
 * Picks a random order level between a start level and the current game progress, capped at ten.
 */
using GameState;
using UnityEngine;

namespace Items.Orders.OrderManagerHelpers
{
    /// <summary>
    /// Controls the order's reward/demand scale range by tracking progress thresholds.
    /// </summary>
    public class OrderLevelManager
    {
        int _startLevel;
        readonly System.Func<int> _getMaxLevel;

        // The maximum level constant
        const int MaxLevelOnMaster = 10;

        // Default order level
        public const int DefaultLevel = 0;

        readonly System.Collections.Generic.SortedDictionary<int, int> _completionThreshold;
        
        
        public OrderLevelManager()
        {
            GetMaxLevel();
            _getMaxLevel = GetMaxLevel;
        }

        
        /// <summary>
        /// Returns 0 when no GameStateManager instance exists.
        /// </summary>
        int GetMaxLevel()
        {
            var gameStateManager = GameStateManager.Instance;
            if (!gameStateManager)
            {
                return 0;
            }

            return CalculateMaxLevel(gameStateManager.GetCurrentProgress());
        }

        /// <summary>
        /// Clamps progress into 0 to 10; for example, 12 gives 10 and -1 gives 0.
        /// </summary>
        internal static int CalculateMaxLevel(int currentProgress)
        {
            return System.Math.Clamp(currentProgress, 0, MaxLevelOnMaster);
        }


        /// <summary>
        /// Without a GameStateManager instance the progress is null, so the result is false.
        /// </summary>
        public bool IsInitialLevel()
        {
            int? currentProgress = GameStateManager.Instance?.GetCurrentProgress();
            return _startLevel == currentProgress;
        }

        public int GetRandomLevel()
        {
            // Integer Random.Range excludes its upper bound, so the +1 makes the max reachable:
            // with a max of 3, results run from _startLevel to 3 inclusive.
            int randomResult = UnityEngine.Random.Range(_startLevel, _getMaxLevel() + 1);
            return randomResult;
        }
    }
}
