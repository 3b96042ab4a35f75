/*
 * Unlock condition for one patron and one difficulty. The save data decides whether it holds. Its
 * display text passes the localized patron and difficulty names to the shared formatter as the
 * subject.
 */
using BaseSystem;
using GameState;
using Utility.SaveData;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// Satisfied once a run with the patron has been cleared at the difficulty or above.
    /// </summary>
    public sealed class AdvPatronDifficultyClearUnlockCondition : IAdvUnlockCondition
    {
        private readonly Patron _patron;
        private readonly Difficulty _difficulty;

        public AdvPatronDifficultyClearUnlockCondition(Patron patron, Difficulty difficulty)
        {
            _patron = patron;
            _difficulty = difficulty;
        }

        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.IsAdvPatronDifficultyCleared(_patron, _difficulty);
        }

        public string GetDisplayText()
        {
            // The subject is the two localized names joined by " / ". Format then puts it in
            // brackets after the ClearPatronDifficulty message.
            var subject = new System.Text.StringBuilder()
                .Append(Utility.Localization.LocalizedTextGetter.GetPatronName(_patron))
                .Append(" / ")
                .Append(Utility.Localization.LocalizedTextGetter.GetDifficultyName(_difficulty))
                .ToString();
            return AdvUnlockConditionFormatter.Format("ClearPatronDifficulty", subject);
        }
    }
}
