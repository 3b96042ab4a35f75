/*
 * Holds the chosen difficulty process-wide, rejecting through BuildContentPolicy any difficulty
 * this build does not offer.
 */
namespace GameState.StaticStateHolders
{
    public static class CurrentDifficulty
    {
        public static Difficulty Get { get; private set; }

        public static void Set(Difficulty @new)
        {
            BaseSystem.BuildContentPolicy.ThrowIfDifficultyUnavailable(@new);
            Get = @new;
        }
    }
}
