/*
 * Polls the map's harvestable objects once per second of game time, sums their harvested and
 * critical-harvested counts, and forwards only the growth since the last forward to an
 * OnHarvestExecutor component that Initialize adds to this GameObject. RecordMinedItems works
 * separately: it sends counts straight to the executor and also writes them into a
 * RecentMinedItemCounter of 60 one-second buckets, keyed by whole seconds of Time.time, which
 * reports how many items were mined in the last minute. Until Initialize runs, mined-item calls do
 * nothing and the recent count reads 0. Initialize and OnDestroy share one CancellationTokenSource
 * that stops the polling loop.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Map;
using Map.GridManagerHelpers;
using UnityEngine;

namespace Stats
{
    /// <summary>
    /// Tracks harvestable mining progress and forwards harvest deltas to the harvest executor.
    /// </summary>
    public class GlobalHarvestRecorder : MonoBehaviour, IRecentMinedItemCountProvider
    {
        public const int RecentMinedItemWindowSeconds = 60;

        /// <summary>
        /// Sum of plain harvests already forwarded, compared each second against the current map
        /// total.
        /// </summary>
        int _total;
        /// <summary>
        /// Sum of critical harvests already forwarded, tracked apart from the plain sum so each
        /// kind gets its own delta.
        /// </summary>
        int _totalCrit;
        CancellationTokenSource _ctx;
        MapObjectDictionary _mapObjectDictionary;
        Items.Delivery.ResourceTagsRecorder _resourceTagsRecorder;
        RecentMinedItemCounter _recentMinedItemCounter;

        public static GlobalHarvestRecorder Instance { get; private set; }
        public Pact.OnHarvestExecutor OnHarvestExecutor { get; private set; }

        /// <summary>
        /// Zero or negative counts are ignored. A positive count goes into the one-minute window
        /// and is sent to the executor directly, without waiting for the polling loop.
        /// </summary>
        public void RecordMinedItems(int itemCount)
        {
            if (itemCount <= 0) return;
            _recentMinedItemCounter?.Record(itemCount);
            OnHarvestExecutor?.ExecuteMinedItems(itemCount);
        }

        public int GetRecentMinedItemCount()
        {
            // Reads 0 before Initialize has created the counter.
            return _recentMinedItemCounter?.GetRecentCount() ?? 0;
        }

        /// <summary>
        /// Resets the running totals to 0, so the first loop tick forwards every harvest already
        /// stored on the map as one delta. Each call adds another OnHarvestExecutor component and
        /// restarts the loop, cancelling the previous one.
        /// </summary>
        public void Initialize(MapObjectDictionary mapObjectDictionary)
        {
            Instance = this;
            _total = 0;
            _totalCrit = 0;
            OnHarvestExecutor = gameObject.AddComponent<Pact.OnHarvestExecutor>();
            _mapObjectDictionary = mapObjectDictionary;
            // The counter is built once and kept when Initialize runs again; only its buckets are
            // cleared.
            if (_recentMinedItemCounter == null)
            {
                _recentMinedItemCounter = new RecentMinedItemCounter(RecentMinedItemWindowSeconds, GetCurrentGameSecond);
            }
            _recentMinedItemCounter.Reset();
            // The old token is cancelled before a new one is made, which stops the earlier loop so
            // two loops don't both forward the same growth.
            _ctx?.Cancel();
            _ctx?.Dispose();
            _ctx = new CancellationTokenSource();
            LoopCount(_ctx.Token).Forget();
        }

        void OnDestroy()
        {
            _ctx?.Cancel();
            _ctx?.Dispose();
            _ctx = null;
        }

        /// <summary>
        /// Whole seconds of scaled game time; the window counter uses this value both as the bucket
        /// key and as the reference for age. Example: Time.time 125.9 gives 125.
        /// </summary>
        static int GetCurrentGameSecond()
        {
            return Mathf.FloorToInt(Time.time);
        }

        /// <summary>
        /// The result is negative if the map sum has fallen. The loop ignores a negative result and
        /// keeps _total, so with _total 10 and a sum that drops to 7, nothing is sent until the sum
        /// passes 10.
        /// </summary>
        int CountDelta()
        {
            var total = CountTotalAmount();
            var delta = total - _total;
            return delta;
        }

        int CountCritDelta()
        {
            var total = CountTotalCritAmount();
            var delta = total - _totalCrit;
            return delta;
        }

        int CountTotalAmount()
        {
            var count = 0;
            // Every entry of HarvestableDic is read on each call, so the cost grows with the
            // number of harvestables; the point key is not used.
            foreach (var (point, obj) in _mapObjectDictionary.HarvestableDic)
            {
                var harvested = obj.GetHarvestableManager().GetPropertyKeeper().GetHarvestedCount();
                count += harvested;
            }

            return count;
        }

        int CountTotalCritAmount()
        {
            var count = 0;
            foreach (var (point, obj) in _mapObjectDictionary.HarvestableDic)
            {
                var harvested = obj.GetHarvestableManager().GetPropertyKeeper().GetCritHarvestedCount();
                count += harvested;
            }

            return count;
        }

        /// <summary>
        /// Each tick waits one second of scaled frame time on the Update loop, then forwards plain
        /// and critical growth in separate ExecuteHarvestOnce calls, flagged false and true.
        /// </summary>
        async UniTask LoopCount(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested || GameState.GameStateManager.Instance)
            {
                // The token is passed to the delay, so cancelling it ends the wait.
                await UniTask.Delay(TimeSpan.FromSeconds(1f), DelayType.DeltaTime, PlayerLoopTiming.Update, ct);
                var delta = CountDelta();
                if (delta > 0)
                {
                    OnHarvestExecutor.ExecuteHarvestOnce(delta, false);
                    // The baseline moves up by exactly the amount forwarded, so the next tick does
                    // not send it again.
                    _total += delta;
                }

                var critDelta = CountCritDelta();
                if (critDelta > 0)
                {
                    OnHarvestExecutor.ExecuteHarvestOnce(critDelta, true);
                    _totalCrit += critDelta;
                }
            }
        }
    }

    /// <summary>
    /// Counts mined item units recorded during a fixed game-second window.
    /// </summary>
    public sealed class RecentMinedItemCounter
    {
        /// <summary>
        /// Ring of per-second sums with one slot per window second; Record picks the slot as the
        /// second modulo the window length.
        /// </summary>
        readonly int[] _counts;
        /// <summary>
        /// The second each slot currently belongs to; int.MinValue marks a slot that has not been
        /// written since Reset.
        /// </summary>
        readonly int[] _bucketSeconds;
        readonly Func<int> _getCurrentSecond;

        public RecentMinedItemCounter(int windowSeconds, Func<int> getCurrentSecond)
        {
            // A zero-length window would make the modulo in Record divide by zero.
            if (windowSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(windowSeconds));
            _getCurrentSecond = getCurrentSecond ?? throw new ArgumentNullException(nameof(getCurrentSecond));
            _counts = new int[windowSeconds];
            _bucketSeconds = new int[windowSeconds];
            Reset();
        }

        public void Record(int count)
        {
            if (count <= 0) return;
            var second = _getCurrentSecond();
            var bucketIndex = second % _counts.Length;
            // A slot that still holds an older second is stale. With a 60-second window, second
            // 125 lands in slot 5, and if slot 5 held second 65, its count is zeroed before the
            // new count is added.
            if (_bucketSeconds[bucketIndex] != second)
            {
                _bucketSeconds[bucketIndex] = second;
                _counts[bucketIndex] = 0;
            }
            // The addition is done in long, so the sum cannot overflow int before it reaches
            // ClampInt with bounds 0 and int.MaxValue.
            _counts[bucketIndex] = Player.ZALRALIAParamLimits.ClampInt((long)_counts[bucketIndex] + count, 0, int.MaxValue);
        }

        public int GetRecentCount()
        {
            var currentSecond = _getCurrentSecond();
            var total = 0L;
            for (var i = 0; i < _counts.Length; i++)
            {
                // Unused slots are skipped before the subtraction, because currentSecond minus
                // int.MinValue would overflow.
                if (_bucketSeconds[i] == int.MinValue) continue;
                var age = currentSecond - _bucketSeconds[i];
                // At second 130 with a 60-second window, a slot from second 71 (age 59) counts and
                // a slot from second 70 (age 60) doesn't. A negative age, from a slot newer than
                // the current second, is also skipped.
                if (age < 0 || age >= _counts.Length) continue;
                total += _counts[i];
            }
            return Player.ZALRALIAParamLimits.ClampInt(total, 0, int.MaxValue);
        }

        public void Reset()
        {
            for (var i = 0; i < _counts.Length; i++)
            {
                _counts[i] = 0;
                _bucketSeconds[i] = int.MinValue;
            }
        }
    }
}
