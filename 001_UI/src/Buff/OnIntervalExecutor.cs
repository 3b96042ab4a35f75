/*
 * Drives time-based buffs. Registered IOnInterval buffs gather frame delta time. When one reports
 * ready, it executes inside a stats scope marked as buff/relic income and then resets its time.
 * StartTimer starts an async loop that ticks once per Update, and StopRuntime ends the loop and
 * clears the list.
 */
using Buff.Interface;
using Cysharp.Threading.Tasks;
using Items.Delivery;
using System.Threading;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace Buff
{
    public class OnIntervalExecutor : MonoBehaviour
    {
        private bool _isRunning = false;
        /// <summary>
        /// Incremented on each start. A loop left over from an earlier start sees a different id
        /// and exits, even if a stop and a start happen before it resumes.
        /// </summary>
        private int _runId = 0;

        public void StartTimer()
        {
            if (_isRunning) { return; }

            _isRunning = true;
            _runId++;
            ExecuteLoopAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }
        private void OnDestroy()
        {
            StopRuntime();
        }
        public void StopRuntime()
        {
            _isRunning = false;
            _buffs.Clear();
        }

        public void AddBuff(IOnInterval buff) { _buffs.Add(buff); }
        public void RemoveBuff(IOnInterval buff) { _buffs.Remove(buff); }

        private readonly System.Collections.Generic.List<IOnInterval> _buffs = new System.Collections.Generic.List<IOnInterval>();
        private async UniTaskVoid ExecuteLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                int runId = _runId;
                while (_isRunning && runId == _runId)
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                    if (!_isRunning || runId != _runId) { break; }
                    Tick(Time.deltaTime);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        private void Tick(float deltaTime)
        {
            // Iterates by index and re-reads Count on every pass. Null and inactive buffs are
            // skipped and receive no time.
            for (int i = 0; i < _buffs.Count; i++)
            {
                var buff = _buffs[i];
                if (buff == null || !buff.IsActive())
                {
                    continue;
                }

                buff.AddTime(deltaTime);
                // Repeats while the buff stays ready, so how many times a buff runs in one frame
                // depends on how its IsReady and ResetTime treat the leftover time.
                while (buff.IsReady())
                {
                    using (ResourceTagsRecorder.BeginStatsReason(StatsCashReason.BuffRelicIncome, buff.GetTagID()))
                    {
                        buff.OnExecute();
                        buff.ResetTime();
                    }
                }
            }
        }
    }
}
