/*
 * Holds the repayment goal for one run: how many repayments (progress steps) are needed, what the
 * next one requires, and the run's time limit. The requirement is rebuilt through the current
 * IRepaymentRequirementProvider whenever progress, target progress or the provider changes. The
 * base cash count grows by CalcTargetCountIncrease after each repayment. The run is won once
 * CurrentProgress reaches TargetProgress, and a separate elapsed clock is checked against the
 * fixed limit.
 */
using R3;
using System;
using Items.ValueCountSettings;
using UnityEngine;

namespace GameState
{
    public class WinCondition : IDisposable
    {
        // 全難易度・全モード共通で使用する初期持ち時間
        internal const float InitialTimeLimit = 1800f;
        /// <summary>
        /// Fallback key ID for GetTargetTagCount when the requirement has no key.
        /// </summary>
        private string _targetTag;
        /// <summary>
        /// Base count fed to the provider; it grows once per repayment and is used directly when no
        /// requirement exists.
        /// </summary>
        private int _targetCount;
        private ValueCount _targetRequirement;
        /// <summary>
        /// Starts as the cash-only default, and SetRepaymentRequirementProvider maps null back to
        /// it, so this is never null.
        /// </summary>
        private IRepaymentRequirementProvider _repaymentRequirementProvider = DefaultRepaymentRequirementProvider.Instance;
        private readonly Subject<Unit> _repaymentRequirementChanged = new();
        private float _timeLimit;
        private float _elapsedTime;
        private Difficulty _difficulty;

        public Observable<Unit> RepaymentRequirementChanged => _repaymentRequirementChanged;

        public int GetTargetCount()
        {
            // The provider's count takes precedence, so a provider multiplying by 2 turns base 30
            // into 60.
            return _targetRequirement?.Count ?? _targetCount;
        }

        public int CurrentProgress { get; private set; }

        public int TargetProgress { get; private set; }

        public WinCondition(Difficulty difficulty)
        {
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(difficulty);
            SetWinCondition(difficulty);
        }

        private void SetWinCondition(Difficulty difficulty)
        {
            _difficulty = difficulty;
            _targetTag = "Cash";
            _targetCount = CalcNormaStart(difficulty);
            CurrentProgress = 0;
            TargetProgress = CalcTargetProgress(difficulty);
            _timeLimit = InitialTimeLimit;
            _elapsedTime = 0f;
            RefreshTargetRequirement();
        }

        public static int CalcNormaStart(Difficulty difficulty)
        {
            difficulty = DifficultyRules.GetGameProgressDifficulty(difficulty);
            // For example, a game-progress difficulty with enum value 2 starts at (2 + 1) * 10 =
            // 30.
            return ((int)difficulty + 1) * 10;
        }

        public static int CalcTargetProgress(Difficulty difficulty)
        {
            difficulty = DifficultyRules.GetGameProgressDifficulty(difficulty);
            return CalcTargetProgressFromGameProgressDifficulty(difficulty);
        }

        public static int GetMaximumConfiguredTargetProgress()
        {
            return CalcTargetProgressFromGameProgressDifficulty(Difficulty.Hell3);
        }

        private static int CalcTargetProgressFromGameProgressDifficulty(Difficulty difficulty)
        {
            // Repayments needed equal the game-progress enum value plus five; for example, value 2
            // needs 7.
            return (int)difficulty + 5;
        }

        /// <summary>
        /// Recomputes the base count after currentProgress repayments without instance state by
        /// summing the same per-step increases that AddProgress applies. With factor 1, progress 2
        /// gives 10 + 20 + 20 = 50, and progress 0 returns the start value.
        /// </summary>
        public static int CalcTargetCount(Difficulty difficulty, int currentProgress)
        {
            if (currentProgress < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(currentProgress), currentProgress, null);
            }

            var normaStart = CalcNormaStart(difficulty);
            for (var progress = 1; progress <= currentProgress; progress++)
            {
                normaStart += CalcTargetCountIncrease(difficulty, progress);
            }

            return normaStart;
        }

        /// <summary>
        /// Each step adds factor * 10 + 10, where factor is the game-progress enum value plus one.
        /// Steps 10, 15, 20 and so on add 500 more, so factor 1 adds 20 normally and 520 at step
        /// 10.
        /// </summary>
        private static int CalcTargetCountIncrease(Difficulty difficulty, int currentProgress)
        {
            var progressDifficultyFactor = (int)DifficultyRules.GetGameProgressDifficulty(difficulty) + 1;
            const int missionFactor = 10;
            var curve = progressDifficultyFactor * missionFactor + 10;

            if (currentProgress % 5 == 0 && currentProgress >= 10)
            {
                curve += 500;
            }

            return curve;
        }

        public bool IsWon()
        {
            return IsWinByProgress();
        }

        public void AddTargetProgress(int amount)
        {
            TargetProgress += amount;
            // A new target changes which step is last, so the requirement is rebuilt, for example
            // for the final-item provider.
            RefreshTargetRequirement();
        }

        public void AddProgress()
        {
            // Progress never passes TargetProgress; a call at the target does nothing.
            if (TargetProgress > CurrentProgress)
            {
                CurrentProgress++;
                // The base count grows first, using the new progress, and then the provider builds
                // the next requirement from it.
                RefreshTargetCount();
                RefreshTargetRequirement();
            }
        }

        private void RefreshTargetCount()
        {
            _targetCount += CalcTargetCountIncrease(_difficulty, CurrentProgress);
        }

        public bool CanProgressGame(int count)
        {
            return count >= GetTargetCount();
        }

        private bool IsWinByProgress()
        {
            return CurrentProgress >= TargetProgress;
        }

        public string GetTargetTag()
        {
            // Returns "None" when the requirement is not a TagCount, such as an ItemCount from the
            // final-item provider.
            return _targetRequirement is TagCount tagCount
                ? tagCount.TagID
                : "None";
        }

        public (string tag, int count) GetTargetTagCount()
        {
            return (_targetRequirement?.Key?.GetID() ?? _targetTag, GetTargetCount());
        }

        public ValueCount GetTargetValueCount()
        {
            return _targetRequirement;
        }

        public Sprite[] GetRemainingRequirementSprites()
        {
            // There is one sprite for each repayment still due, from the current step to
            // TargetProgress - 1. All of them are built from the current base count, and an entry
            // stays null if the provider returns null.
            var remainingCount = Math.Max(0, TargetProgress - CurrentProgress);
            var sprites = new Sprite[remainingCount];

            for (var i = 0; i < remainingCount; i++)
            {
                var requirementProgress = CurrentProgress + i;
                sprites[i] = _repaymentRequirementProvider
                    .CreateRequirement(requirementProgress, TargetProgress, _targetCount)?
                    .GetSprite();
            }

            return sprites;
        }

        public void SetRepaymentRequirementProvider(IRepaymentRequirementProvider provider)
        {
            _repaymentRequirementProvider = provider ?? DefaultRepaymentRequirementProvider.Instance;
            RefreshTargetRequirement();
            // Subscribers are notified only after the new requirement is built, so they read the
            // updated value.
            _repaymentRequirementChanged.OnNext(Unit.Default);
        }

        public bool HasRepaymentRequirementProvider<T>() where T : IRepaymentRequirementProvider
        {
            return _repaymentRequirementProvider is T;
        }

        private void RefreshTargetRequirement()
        {
            _targetRequirement = _repaymentRequirementProvider.CreateRequirement(CurrentProgress, TargetProgress, _targetCount);
        }

        public void UpdateElapsedTime(float deltaTime)
        {
            // This clock is separate from Timer's ElapsedGameTime, and IsTimeOver reads only this
            // one.
            _elapsedTime += deltaTime;
        }

        public bool IsTimeOver()
        {
            // Time runs out once elapsed reaches the limit, inclusive.
            return _elapsedTime >= _timeLimit;
        }

        public float GetElapsedTime()
        {
            return _elapsedTime;
        }

        public float GetTimeLimit()
        {
            return _timeLimit;
        }

        public void SetRemainingTime(float remainingTime)
        {
            if (remainingTime < 0f)
            {
                remainingTime = 0f;
            }
            else if (remainingTime > _timeLimit)
            {
                remainingTime = _timeLimit;
            }

            // For example, 300 remaining with an 1800 limit sets elapsed to 1500.
            _elapsedTime = _timeLimit - remainingTime;
        }

        public void Dispose()
        {
            _repaymentRequirementChanged?.Dispose();
        }
    }
}
