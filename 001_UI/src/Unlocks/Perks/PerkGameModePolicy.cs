using GameState;

namespace Unlocks.Perks
{
    /// <summary>
    /// Determines perk runtime availability based on current game mode.
    /// </summary>
    public static class PerkGameModePolicy
    {
        public static bool IsEnabledForRuntime(GameMode gameMode, bool canDisable, bool isEnabled)
        {
            if (!isEnabled)
                return false;

            // The tutorial keeps only perks that cannot be disabled, so starting bonuses that can
            // be switched off never change it.
            if (gameMode == GameMode.TutorialGame && canDisable)
                return false;

            return true;
        }
    }
}
