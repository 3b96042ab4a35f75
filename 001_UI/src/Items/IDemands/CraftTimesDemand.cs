/*
 * Tracks a goal of crafting a given result ID a set number of times. Progress comes from an
 * injected progress counter when one is given; otherwise the constructor subscribes to
 * craft-completion events and counts those whose recipe result ID matches the target. That
 * subscription is tied to the game state manager's lifetime. Descriptions come from
 * DemandDescriptionFormatter. Clone copies the target, goal and key, and either clones the counter
 * or subscribes again from zero.
 */
using GameState;
using Items.Craft;
using R3;
using Stats;
using UnityEngine;

namespace Items.IDemands
{
    public class CraftTimesDemand : IDemand
    {
        private readonly string _targetResultID;

        private readonly string _descriptionKey;
        private readonly IDemandProgressCounter _progressCounter;
        /// <summary>
        /// Not readonly because SetGoalCount can change the goal after construction.
        /// </summary>
        private int _goalCount;
        /// <summary>
        /// Raised only by the craft-completion subscription, and ignored whenever a progress
        /// counter is present.
        /// </summary>
        private int _currentCount;

        public CraftTimesDemand(string targetResultID, int goalCount,
            string descriptionKey = DemandDescriptionFormatter.CraftTimesKey)
            : this(targetResultID, goalCount, null, descriptionKey)
        {
        }

        public CraftTimesDemand(string targetResultID, int goalCount, IDemandProgressCounter progressCounter,
            string descriptionKey = DemandDescriptionFormatter.CraftTimesKey)
        {
            _targetResultID = targetResultID;
            _goalCount = goalCount;
            _descriptionKey = descriptionKey;
            _progressCounter = progressCounter;

            //Stubを使うならば集計不要
            if (_progressCounter != null) return;

            // If either singleton is missing, no subscription is made and the count stays at 0.
            var stateManager = GameStateManager.Instance;
            var onCraftCompleteExecutor = StatsCollector.Instance?.OnCraftCompleteExecutor;
            if (stateManager == null || onCraftCompleteExecutor == null) return;

            // The subscription is disposed along with the state manager, not with this demand, so
            // it keeps counting for as long as the manager lives.
            onCraftCompleteExecutor.OnCraftCompleted
                .Where(IsTargetRecipeResult)
                .Subscribe(_ => { _currentCount++; })
                .AddTo(stateManager);
        }

        public string GetDescription() => DemandDescriptionFormatter.FormatCraftTimes(
            _targetResultID,
            _goalCount,
            _descriptionKey);

        /// <summary>
        /// An injected counter takes precedence over the locally accumulated count.
        /// </summary>
        public int GetCurrentCount() => _progressCounter?.GetCurrentCount() ?? _currentCount;

        public int GetGoalCount() => _goalCount;

        public void SetGoalCount(int newGoalCount) => _goalCount = newGoalCount;

        /// <summary>
        /// For example, goal 3 with 3 matching crafts counts as satisfied, and so does any count
        /// above 3.
        /// </summary>
        public bool IsSatisfied() => GetCurrentCount() >= GetGoalCount();

        public void OnComplete()
        {
        }

        public IDemand Clone()
        {
            if (_progressCounter != null)
                return new CraftTimesDemand(_targetResultID, _goalCount, _progressCounter.Clone(), _descriptionKey);

            // A clone without a counter makes its own subscription and starts at 0; the original's
            // progress is not carried over.
            return new CraftTimesDemand(_targetResultID, _goalCount, _descriptionKey);
        }

        public string GetDemandedID() => _targetResultID;

        private bool IsTargetRecipeResult((CrafterKind Kind, Recipe Recipe) craftResult)
        {
            // A missing recipe or result yields null, which matches only when the target ID is
            // itself null.
            return craftResult.Recipe?.Result?.Key.GetID() == _targetResultID;
        }
    }
}
