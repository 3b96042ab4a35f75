/*
 * Runs an async action over targets in order and waits a fixed interval after each target that
 * reports completion.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Map;
using System.Threading;
using UnityEngine;

namespace Map
{
    /// <summary>
    /// 対象を順に実行し、完了した対象の後に間隔を空けるシーケンス
    /// </summary>
    public static class HarvestableSequence
    {
        public static async UniTask ExecuteAsync<T>(IReadOnlyList<T> targets,
            Func<T, CancellationToken, UniTask<bool>> execute,
            float intervalSeconds, CancellationToken token)
        {
            if (targets == null || execute == null) return;

            var index = 0;
            while (index < targets.Count)
            {
                token.ThrowIfCancellationRequested();
                // No target starts while timeScale is 0.
                await UniTask.WaitUntil(() => Time.timeScale > 0f, cancellationToken: token);

                var hasCompletedTarget = await execute(targets[index], token);
                // Example: three targets returning true, false, true with a 0.5 s interval wait
                // once, after the first target; there is no wait after a false result or after the
                // last target. The delay uses scaled time, so it also halts while the game is
                // paused.
                if (hasCompletedTarget && index < targets.Count - 1 && intervalSeconds > 0f)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(intervalSeconds), DelayType.DeltaTime,
                        cancellationToken: token);
                }

                index++;
            }
        }
    }
}
