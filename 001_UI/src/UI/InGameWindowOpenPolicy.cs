/*
 * Decides whether in-game windows may open: gameplay windows are refused while any lease from
 * AcquireGameplayWindowOpenBlock is undisposed, while TipsInputPolicy blocks, or while the game
 * state manager reports the game is ending. Result-overlay windows skip these checks.
 */
using System;
using UI.Tips;
using UnityEngine;

namespace UI
{
    public static class InGameWindowOpenPolicy
    {
        static int _gameplayWindowOpenBlockCount;
        internal static bool IsGameplayWindowOpenBlocked =>
            _gameplayWindowOpenBlockCount > 0 || TipsInputPolicy.IsBlocked;

        public static IDisposable AcquireGameplayWindowOpenBlock()
        {
            _gameplayWindowOpenBlockCount++;
            return new GameplayWindowOpenBlockLease();
        }

        private sealed class GameplayWindowOpenBlockLease : IDisposable
        {
            private bool _isDisposed;

            public void Dispose()
            {
                if (_isDisposed) return;
                _isDisposed = true;
                // A second Dispose does nothing, and the count never drops below zero.
                _gameplayWindowOpenBlockCount = Math.Max(0, _gameplayWindowOpenBlockCount - 1);
            }
        }

        public static bool CanOpenGameplayWindow()
        {
            var gameState = GameState.GameStateManager.Instance;
            return !IsGameplayWindowOpenBlocked && (!gameState || !gameState.IsEndingGame());
        }

        public static bool CanOpen(InGameWindowPresentationContext context)
        {
            return context == InGameWindowPresentationContext.ResultOverlay || CanOpenGameplayWindow();
        }
    }
}
