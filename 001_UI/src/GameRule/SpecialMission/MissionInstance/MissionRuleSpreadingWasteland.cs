/*
 * Runs the spreading-wasteland mission. Once the game starts, a background loop destroys
 * harvestable objects in waves that spread outward from grid address (0,0) in diamond-shaped
 * rings. Wave d waits until the win condition's elapsed time reaches its scheduled value. Each
 * address in that ring is then resolved to a parent grid, streamed in if it is not loaded, and its
 * harvestables are blown up one by one. The loop ends when a ring has no addresses left or the
 * game state manager's destroy token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameRule.Interface;
using Map;
using Map.MapObjects.PureClass;
using UnityEngine;

namespace GameRule.SpecialMission.MissionInstance
{
    public sealed class MissionRuleSpreadingWasteland : IMissionRule, IOnStartGame
    {
        public MissionType Type => MissionType.SpreadingWasteland;

        private const float DestroyIntervalSeconds = 0.5f;

        private readonly GameState.GameStateManager _gameStateManager;
        private readonly GridManager _gridManager;
        private readonly GridManagerHelpers.GridStreamingLoader _gridStreamingLoader;
        private readonly HarvestableDestroyService _destroyService = new HarvestableDestroyService();

        public MissionRuleSpreadingWasteland(
            GameState.GameStateManager gameStateManager,
            GridManager gridManager,
            GridManagerHelpers.GridStreamingLoader gridStreamingLoader)
        {
            _gameStateManager = gameStateManager;
            _gridManager = gridManager;
            _gridStreamingLoader = gridStreamingLoader;
        }

        public void ExecuteOnStart()
        {
            // The run is not awaited, and its lifetime is tied to the game state manager's destroy
            // token.
            RunAsync(_gameStateManager.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTask RunAsync(CancellationToken token)
        {
            // Cancellation is caught and swallowed, so stopping the rule on destroy ends quietly
            // instead of surfacing through Forget.
            try
            {
                var waveDistance = 0;

                while (!token.IsCancellationRequested)
                {
                    var executionTimeSeconds = GetExecutionTimeSeconds(waveDistance);
                    await WaitUntilElapsedAsync(executionTimeSeconds, token);

                    var addresses = GetWaveAddresses(waveDistance).ToArray();
                    if (addresses.Length == 0)
                    {
                        // Distance 11 is the first ring with no address inside the 11 by 11
                        // square, so waves 0 to 10 run and then the loop ends.
                        break;
                    }

                    await DestroyWaveAsync(addresses, token);
                    waveDistance++;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static float GetExecutionTimeSeconds(int waveDistance)
        {
            // Wave 0 is due at 300, wave 1 at 600, and wave 10, the last, at 3300. Each wave comes
            // 5 times 60 after the one before.
            return (5 + 5 * waveDistance) * 60f;
        }

        private async UniTask WaitUntilElapsedAsync(float targetElapsedSeconds, CancellationToken token)
        {
            while (_gameStateManager.GetWinCondition().GetElapsedTime() < targetElapsedSeconds)
            {
                // Checks once per Update frame, and the token cancels the wait.
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }

        private static IEnumerable<Vector2Int> GetWaveAddresses(int distance)
        {
            for (var x = -5; x <= 5; x++)
            {
                for (var y = -5; y <= 5; y++)
                {
                    // Keeps the addresses in the square from -5 to 5 whose Manhattan distance
                    // equals the given distance. Distance 0 gives only (0,0), 1 gives four
                    // neighbours, and 10 gives the four corners such as (5,5).
                    if (Mathf.Abs(x) + Mathf.Abs(y) != distance)
                    {
                        continue;
                    }

                    yield return new Vector2Int(x, y);
                }
            }
        }

        private async UniTask DestroyWaveAsync(IReadOnlyList<Vector2Int> addresses, CancellationToken token)
        {
            foreach (var globalAddress in addresses)
            {
                token.ThrowIfCancellationRequested();

                var targetGrid = _gridManager.GetParentGrid(globalAddress);
                // Unloaded grids are loaded on demand. If there is no loader, or loading still
                // gives null, the address is skipped.
                if (targetGrid == null && _gridStreamingLoader != null)
                {
                    targetGrid = await _gridStreamingLoader.LoadNowAsync(globalAddress, token);
                }

                if (targetGrid == null)
                {
                    continue;
                }

                // Drops null targets and those without a pivot. Distinct keeps an object listed
                // more than once from being destroyed twice.
                var harvestableTargets = _gridManager.GetMapObjectDictionary()
                    .GetHarvestableObjectsOnParentGrid(targetGrid)
                    .Where(target => target?.pivot != null)
                    .Distinct()
                    .ToArray();

                // Destroys the targets in order with DestroyIntervalSeconds between them.
                // FromResult wraps the synchronous destroy in the async shape that the sequence
                // expects.
                await HarvestableSequence.ExecuteAsync(
                    harvestableTargets,
                    (target, _) => UniTask.FromResult(_destroyService.DestroyWithExplosion(target, true)),
                    DestroyIntervalSeconds,
                    token);
            }
        }
    }
}
