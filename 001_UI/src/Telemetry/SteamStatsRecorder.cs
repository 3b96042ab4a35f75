/*
 * Collects gameplay stat increments and global stat snapshots for Steam. SteamStatsRecorder is the
 * static entry point: Add drops non-positive deltas and forwards the rest to SteamStatsClient, and
 * each client call is wrapped so that a failure becomes a logged warning instead of an exception.
 * SteamStatsBatchState moves increments through pending, prepared, applied and in-flight stages:
 * Add queues them, Prepare moves chosen stats with target values, MarkPreparedTargetsApplied and
 * TryBeginStoreRequest start a store, and the Complete and Reconcile methods end it. Snapshots
 * reach subscribers through GlobalStatsReceived and offer saturating history sums and ratio
 * helpers.
 */
using R3;
using UnityEngine;

namespace Telemetry
{
    public static class SteamStatNames
    {
        public const string MomokoFalls = "momoko_falls_v1";
        public const string DefeatJingles = "defeat_jingles_v1";
        public const string EarlyLeaveWorkers = "early_leave_workers_v1";
        public const string SlimePlanSmelters = "slime_plan_smelters_v1";
        public const string TornSlimeBrains = "torn_slime_brains_v1";
        public const string CarefulOrders = "careful_orders_v1";
        public const string LandScamCashHundreds = "land_scam_cash_hundreds_v1";
        public const string Shift24RemainingSeconds = "shift24_remaining_seconds_v1";
        public const string GehennaLeases = "gehenna_leases_v1";

        /// <summary>
        /// Lists the same nine names as the constants; a new constant left out here is missing from
        /// All.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> CreateAll()
        {
            return new System.Collections.Generic.List<string>
            {
                MomokoFalls,
                DefeatJingles,
                EarlyLeaveWorkers,
                SlimePlanSmelters,
                TornSlimeBrains,
                CarefulOrders,
                LandScamCashHundreds,
                Shift24RemainingSeconds,
                GehennaLeases
            }.AsReadOnly();
        }

        public static readonly System.Collections.Generic.IReadOnlyList<string> All = CreateAll();
    }

    public sealed class SteamGlobalStatsSnapshot
    {
        public System.Collections.Generic.IReadOnlyDictionary<string, long> LifetimeTotals { get; }
        /// <summary>
        /// One value array per stat; TryGetHistoryTotal sums from index 0 onward.
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, long[]> DailyHistory { get; }

        internal SteamGlobalStatsSnapshot(
            System.Collections.Generic.IReadOnlyDictionary<string, long> lifetimeTotals,
            System.Collections.Generic.IReadOnlyDictionary<string, long[]> dailyHistory)
        {
            LifetimeTotals = lifetimeTotals;
            DailyHistory = dailyHistory;
        }

        /// <summary>
        /// False when either total is missing or the denominator is zero or negative; totals of 30
        /// and 12 give 2.5.
        /// </summary>
        public bool TryGetLifetimeAverage(string numeratorStatName, string denominatorStatName, out double average)
        {
            average = 0.0;
            return LifetimeTotals.TryGetValue(numeratorStatName, out var numerator) &&
                   LifetimeTotals.TryGetValue(denominatorStatName, out var denominator) &&
                   TryDivide(numerator, denominator, out average);
        }

        /// <summary>
        /// Sums the first dayCount entries, or all of them if there are fewer. A dayCount of 7 over
        /// a three-entry array sums three values and returns true; an empty array returns false
        /// with a total of 0.
        /// </summary>
        public bool TryGetHistoryTotal(string statName, int dayCount, out long total)
        {
            total = 0L;
            if (dayCount <= 0 || !DailyHistory.TryGetValue(statName, out var values)) return false;

            var days = System.Math.Min(dayCount, values.Length);
            for (var index = 0; index < days; index++)
            {
                var value = values[index];
                // Clamps at long.MaxValue or long.MinValue instead of wrapping; the limit is
                // checked before adding, so the addition itself never overflows.
                total = value > 0L && total > long.MaxValue - value ? long.MaxValue :
                    value < 0L && total < long.MinValue - value ? long.MinValue : total + value;
            }
            return days > 0;
        }

        /// <summary>
        /// Both stats use the same day window, so the ratio compares matching periods.
        /// </summary>
        public bool TryGetHistoryAverage(string numeratorStatName, string denominatorStatName, int dayCount, out double average)
        {
            average = 0.0;
            return TryGetHistoryTotal(numeratorStatName, dayCount, out var numerator) &&
                   TryGetHistoryTotal(denominatorStatName, dayCount, out var denominator) &&
                   TryDivide(numerator, denominator, out average);
        }

        private static bool TryDivide(long numerator, long denominator, out double result)
        {
            result = 0.0;
            if (denominator <= 0L) return false;
            result = (double)numerator / denominator;
            return true;
        }
    }

    internal sealed class SteamStatsBatchState
    {
        /// <summary>
        /// Deltas accumulated since the last Prepare, keyed by stat name.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> _pending =
            new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
        /// <summary>
        /// Deltas in the current batch, moved here from _pending by Prepare.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> _prepared =
            new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
        /// <summary>
        /// Absolute values requested for the batch's stats; ReconcileRejectedTargets compares them
        /// with the values actually stored.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> _preparedTargets =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        internal System.Collections.Generic.IReadOnlyDictionary<string, long> Pending => _pending;
        internal System.Collections.Generic.IReadOnlyDictionary<string, long> Prepared => _prepared;
        internal System.Collections.Generic.IReadOnlyDictionary<string, int> PreparedTargets => _preparedTargets;
        internal bool PreparedTargetsApplied { get; private set; }
        internal bool StoreRequestInFlight { get; private set; }
        internal bool HasPending => _pending.Count > 0;
        internal bool HasPrepared => _prepared.Count > 0;

        /// <summary>
        /// Ignores empty names and non-positive deltas; repeated adds for one stat sum and clamp at
        /// long.MaxValue.
        /// </summary>
        internal void Add(string statName, long delta)
        {
            if (string.IsNullOrEmpty(statName) || delta <= 0L)
            {
                return;
            }

            _pending.TryGetValue(statName, out var existing);
            _pending[statName] = SaturatingAdd(existing, delta);
        }

        /// <summary>
        /// Throws while a batch exists or a request is in flight, so only one batch exists at a
        /// time. Only stats with both a pending delta and a target move; the rest stay pending. A
        /// name listed twice is skipped the second time because it has already left _pending.
        /// </summary>
        internal void Prepare(
            System.Collections.Generic.IEnumerable<string> statNames,
            System.Collections.Generic.IReadOnlyDictionary<string, int> targetValues)
        {
            if (StoreRequestInFlight || HasPrepared)
            {
                throw new System.InvalidOperationException("A Steam Stats batch is already prepared.");
            }

            foreach (var statName in statNames)
            {
                if (!_pending.TryGetValue(statName, out var delta) ||
                    !targetValues.TryGetValue(statName, out var targetValue))
                {
                    continue;
                }

                _prepared.Add(statName, delta);
                _preparedTargets.Add(statName, targetValue);
                _pending.Remove(statName);
            }
        }

        /// <summary>
        /// Needs a prepared batch whose targets were marked applied and no request already running;
        /// otherwise it returns false and changes nothing.
        /// </summary>
        internal bool TryBeginStoreRequest()
        {
            if (StoreRequestInFlight || !HasPrepared || !PreparedTargetsApplied)
            {
                return false;
            }

            StoreRequestInFlight = true;
            return true;
        }

        internal void MarkPreparedTargetsApplied()
        {
            if (StoreRequestInFlight || !HasPrepared)
            {
                throw new System.InvalidOperationException("No idle Steam Stats batch is ready for SetStat completion.");
            }
            PreparedTargetsApplied = true;
        }

        /// <summary>
        /// Reverses TryBeginStoreRequest when the request never went out; the batch and the applied
        /// flag are kept, so it can start again.
        /// </summary>
        internal void StoreRequestDidNotStart()
        {
            StoreRequestInFlight = false;
        }

        /// <summary>
        /// The batch is dropped only here, after a confirmed store; returns false if no request was
        /// running.
        /// </summary>
        internal bool CompleteStoreSuccess()
        {
            if (!StoreRequestInFlight)
            {
                return false;
            }

            StoreRequestInFlight = false;
            _prepared.Clear();
            _preparedTargets.Clear();
            PreparedTargetsApplied = false;
            return true;
        }

        /// <summary>
        /// Keeps the batch and the applied flag, so TryBeginStoreRequest can retry the same batch
        /// without preparing it again.
        /// </summary>
        internal bool CompleteStoreFailure()
        {
            if (!StoreRequestInFlight)
            {
                return false;
            }
            StoreRequestInFlight = false;
            return true;
        }

        /// <summary>
        /// Forces MarkPreparedTargetsApplied to run again before the next store can begin.
        /// </summary>
        internal void InvalidatePreparedTargetApplication()
        {
            if (StoreRequestInFlight)
            {
                throw new System.InvalidOperationException("Cannot invalidate an active Steam Stats request.");
            }
            PreparedTargetsApplied = false;
        }

        /// <summary>
        /// For each prepared stat that has a current value, the unmet part goes back to pending and
        /// the stat leaves the batch. A target of 15 against a current 12 re-queues 3; a target at
        /// or below current re-queues 0, which Add ignores. Stats missing from currentValues stay
        /// prepared.
        /// </summary>
        internal void ReconcileRejectedTargets(System.Collections.Generic.IReadOnlyDictionary<string, int> currentValues)
        {
            if (StoreRequestInFlight)
            {
                throw new System.InvalidOperationException("Cannot reconcile an active Steam Stats request.");
            }

            // Names are collected first because removing from _preparedTargets while enumerating
            // it throws.
            var statNames = new System.Collections.Generic.List<string>();
            foreach (var targetPair in _preparedTargets)
            {
                if (!currentValues.TryGetValue(targetPair.Key, out var currentValue)) continue;
                var requestedExcess = System.Math.Max(0L, (long)targetPair.Value - currentValue);
                Add(targetPair.Key, requestedExcess);
                statNames.Add(targetPair.Key);
            }
            foreach (var statName in statNames)
            {
                _prepared.Remove(statName);
                _preparedTargets.Remove(statName);
            }
            PreparedTargetsApplied = false;
        }

        /// <summary>
        /// Unlike DiscardQueuedValues, this also ends the in-flight state.
        /// </summary>
        internal void Clear()
        {
            DiscardQueuedValues();
            StoreRequestInFlight = false;
        }

        internal void DiscardQueuedValues()
        {
            _pending.Clear();
            _prepared.Clear();
            _preparedTargets.Clear();
            PreparedTargetsApplied = false;
        }

        /// <summary>
        /// Current 10 with delta 5 gives 15; a non-positive delta keeps the current value; a
        /// negative current value clamps to 0.
        /// </summary>
        internal static long CalculateRequestedValue(int currentValue, long delta)
        {
            if (delta <= 0L)
            {
                return System.Math.Max(0L, currentValue);
            }
            return System.Math.Max(0L, SaturatingAdd(currentValue, delta));
        }

        /// <summary>
        /// Clamps at long.MaxValue; every call here passes a positive right, which the comparison
        /// relies on.
        /// </summary>
        private static long SaturatingAdd(long left, long right)
        {
            return left <= long.MaxValue - right
                ? left + right
                : long.MaxValue;
        }
    }

    public static class SteamStatsRecorder
    {
        /// <summary>
        /// Shared by every subscriber of GlobalStatsReceived.
        /// </summary>
        private static readonly Subject<SteamGlobalStatsSnapshot> GlobalStatsSubject =
            new Subject<SteamGlobalStatsSnapshot>();
        /// <summary>
        /// Per-session flag gating TornSlimeBrains; BeginGameplaySession must run before
        /// MarkTornRecipeEnabled, or the reset undoes the mark.
        /// </summary>
        private static bool _tornRecipeEnabled;

        public static Observable<SteamGlobalStatsSnapshot> GlobalStatsReceived => GlobalStatsSubject;

        public static void BeginGameplaySession()
        {
            _tornRecipeEnabled = false;
        }

        public static void MarkTornRecipeEnabled()
        {
            _tornRecipeEnabled = true;
        }

        /// <summary>
        /// Counts only after MarkTornRecipeEnabled in the current session, and only when both ids
        /// match exactly by ordinal comparison.
        /// </summary>
        public static void RecordCraftCompleted(string recipeId, string tornRecipeId)
        {
            if (!_tornRecipeEnabled ||
                !string.Equals(recipeId, tornRecipeId, System.StringComparison.Ordinal))
            {
                return;
            }
            Add(SteamStatNames.TornSlimeBrains, 1L);
        }

        public static void RecordMomokoFall()
        {
            Add(SteamStatNames.MomokoFalls, 1L);
        }

        public static void RecordDefeatJingle()
        {
            Add(SteamStatNames.DefeatJingles, 1L);
        }

        /// <summary>
        /// Zero or negative counts are dropped by Add.
        /// </summary>
        public static void RecordEarlyLeaveWorkers(int count)
        {
            Add(SteamStatNames.EarlyLeaveWorkers, count);
        }

        public static void RecordSlimePlanSmelters(int count)
        {
            Add(SteamStatNames.SlimePlanSmelters, count);
        }

        public static void RecordCarefulOrder()
        {
            Add(SteamStatNames.CarefulOrders, 1L);
        }

        /// <summary>
        /// Records whole hundreds only: 250 records 2, while 99 gives 0, which Add drops.
        /// </summary>
        public static void RecordLandScamCash(int cash)
        {
            if (cash <= 0)
            {
                return;
            }
            Add(SteamStatNames.LandScamCashHundreds, cash / 100);
        }

        public static void RecordShift24RemainingSeconds(int seconds)
        {
            Add(SteamStatNames.Shift24RemainingSeconds, seconds);
        }

        public static void RecordLeaseExecution()
        {
            Add(SteamStatNames.GehennaLeases, 1L);
        }

        public static void Flush()
        {
            try
            {
                SteamStatsClient.Flush();
            }
            catch (System.Exception exception)
            {
                LogFailure("flush", exception);
            }
        }

        /// <summary>
        /// Returns false on an exception, otherwise whatever the client returns.
        /// </summary>
        public static bool RequestGlobalSnapshot(int historyDays = 30)
        {
            try
            {
                return SteamStatsClient.RequestGlobalSnapshot(historyDays);
            }
            catch (System.Exception exception)
            {
                LogFailure("global stats request", exception);
                return false;
            }
        }

        /// <summary>
        /// Any exception raised during OnNext, including one from a subscriber, is logged instead
        /// of propagating.
        /// </summary>
        internal static void PublishGlobalSnapshot(SteamGlobalStatsSnapshot snapshot)
        {
            try
            {
                GlobalStatsSubject.OnNext(snapshot);
            }
            catch (System.Exception exception)
            {
                LogFailure("global stats publication", exception);
            }
        }

        internal static void InitializeSteamRuntime()
        {
            try
            {
                SteamStatsClient.Initialize();
            }
            catch (System.Exception exception)
            {
                LogFailure("initialization", exception);
            }
        }

        /// <summary>
        /// Every Record method passes through here, so a non-positive delta never reaches the
        /// client.
        /// </summary>
        private static void Add(string statName, long delta)
        {
            if (delta <= 0L)
            {
                return;
            }

            try
            {
                SteamStatsClient.Add(statName, delta);
            }
            catch (System.Exception exception)
            {
                LogFailure("recording", exception);
            }
        }

        /// <summary>
        /// Logs only the operation and the exception's type name, with no message or stack trace.
        /// </summary>
        private static void LogFailure(string operation, System.Exception exception)
        {
            Debug.LogWarning("Steam Stats " + operation + " failed: " + exception.GetType().Name);
        }
    }
}
