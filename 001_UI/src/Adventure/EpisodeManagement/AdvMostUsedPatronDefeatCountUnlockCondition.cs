using BaseSystem;
using Utility.SaveData;

namespace Adventure.EpisodeManagement
{
    /// <summary>
    /// Satisfied once the player has lost the required number of runs in which the patron was the
    /// most used one. Like the total defeat count it has no display text.
    /// </summary>
    public sealed class AdvMostUsedPatronDefeatCountUnlockCondition : IAdvUnlockCondition
    {
        private readonly Patron _patron;
        private readonly int _requiredCount;

        public AdvMostUsedPatronDefeatCountUnlockCondition(Patron patron, int requiredCount)
        {
            _patron = patron;
            _requiredCount = requiredCount;
        }

        public bool IsSatisfied()
        {
            return ZalraliaSaveDataAccessor.GetAdvMostUsedPatronDefeatCount(_patron) >= _requiredCount;
        }

        public string GetDisplayText() => string.Empty;
    }
}
