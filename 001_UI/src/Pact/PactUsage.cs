/*
 * Mutable record tracking one pact's usage: a used count, an unlocked flag and an on-start apply
 * count, which default to 0, unlocked and 0. All setters are public, and record equality compares
 * the three values.
 */
namespace Pact
{
    public record PactUsage
    {
        private int _usedCount;
        private bool _isUnlocked;
        private int _onStartApplyCount;

        public PactUsage(int UsedCount = 0, bool IsUnlocked = true, int OnStartApplyCount = 0)
        {
            _usedCount = UsedCount;
            _isUnlocked = IsUnlocked;
            _onStartApplyCount = OnStartApplyCount;
        }

        public int UsedCount { get => _usedCount; set => _usedCount = value; }
        public bool IsUnlocked { get => _isUnlocked; set => _isUnlocked = value; }
        public int OnStartApplyCount { get => _onStartApplyCount; set => _onStartApplyCount = value; }

        public void Deconstruct(out int UsedCount, out bool IsUnlocked, out int OnStartApplyCount)
        {
            UsedCount = this.UsedCount;
            IsUnlocked = this.IsUnlocked;
            OnStartApplyCount = this.OnStartApplyCount;
        }
    }
}
