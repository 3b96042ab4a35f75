/*
 * Holds the chosen game mode process-wide, rejecting through BuildContentPolicy any mode this
 * build does not offer.
 */
namespace GameState.StaticStateHolders
{
    public static class CurrentGameMode
    {
        public static GameMode Get { get; private set; }

        public static void Set(GameMode newGameMode)
        {
            BaseSystem.BuildContentPolicy.ThrowIfGameModeUnavailable(newGameMode);
            Get = newGameMode;
        }
    }
}
