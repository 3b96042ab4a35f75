/*
 * Waits, once unlocked, for the player to move into a different land that is not owned. Unlock
 * records the starting land, and ObservePlayerLand compares each report with the previous one. It
 * latches HasEnteredUnownedLand, which only Reset clears.
 */
using UnityEngine;

namespace Tutorial.InGameTutorial
{
    //解説ポップアップを出し終えた後の、別地分割への移動を待つ状態
    public sealed class TutorialFeatureTipState
    {
        public bool IsUnlocked { get; private set; }
        public bool HasEnteredUnownedLand { get; private set; }
        private Vector2Int? _lastPlayerLand;

        public void Reset()
        {
            IsUnlocked = false;
            HasEnteredUnownedLand = false;
            _lastPlayerLand = null;
        }

        public void Unlock(Vector2Int? currentPlayerLand)
        {
            if (IsUnlocked) return;
            IsUnlocked = true;
            _lastPlayerLand = currentPlayerLand;
        }

        public void ObservePlayerLand(Vector2Int? playerLand, bool isOwned)
        {
            if (!IsUnlocked || HasEnteredUnownedLand) return;

            // A null land never counts as a move, but it still replaces the last land.
            var hasMovedToAnotherLand = playerLand.HasValue && playerLand != _lastPlayerLand;
            _lastPlayerLand = playerLand;
            if (hasMovedToAnotherLand && !isOwned) HasEnteredUnownedLand = true;
        }
    }
}
