/*
 * Provides two pause handles for the stats window: one does nothing, and the other pauses through
 * GameStateManager with itself as the pause source. A flag makes the in-game handle's Pause and
 * ExitPause safe to repeat, and calls made through IPauseSource are routed to the same methods,
 * ignoring the source argument.
 */
using GameState;
using UnityEngine;

namespace Stats
{
    internal sealed class StatsNullWindowPauseHandle : IStatsWindowPauseHandle
    {
        public static readonly StatsNullWindowPauseHandle Instance = new();

        StatsNullWindowPauseHandle()
        {
        }

        public void Pause()
        {
        }

        public void ExitPause()
        {
        }
    }

    internal sealed class StatsInGameWindowPauseHandle : IStatsWindowPauseHandle, IPauseSource
    {
        bool _isPaused;

        public void Pause()
        {
            if (_isPaused) return;
            var stateManager = GameStateManager.Instance;
            if (!stateManager) return;
            stateManager.Pause(this);
            _isPaused = true;
        }

        public void ExitPause()
        {
            if (!_isPaused) return;
            var stateManager = GameStateManager.Instance;
            // The flag is cleared even when the state manager is gone, so a later Pause can try
            // again.
            if (stateManager) stateManager.ExitPause(this);
            _isPaused = false;
        }

        void IPauseSource.Pause(IPauseSource source)
        {
            Pause();
        }

        void IPauseSource.ExitPause(IPauseSource source)
        {
            ExitPause();
        }
    }
}
