using System;
using System.Collections.Generic;
using BaseSystem;
using Steamworks;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// Talks to Steam user stats for SteamStatsRecorder. Deltas collect in one batch; Flush turns
    /// them into absolute targets, sets them and stores once, and the stored callback settles the
    /// batch. Global snapshots are requested on demand and published through the recorder.
    /// </summary>
    internal static class SteamStatsClient
    {
        /// <summary>
        /// Steam keeps at most 60 days of global history.
        /// </summary>
        private const int MaximumHistoryDays = 60;

        private static readonly SteamStatsBatchState BATCH = new SteamStatsBatchState();
        private static Callback<UserStatsStored_t> _statsStored;
        private static CallResult<GlobalStatsReceived_t> _globalStatsReceived;
        private static int _requestedHistoryDays;
        private static bool _initialized;

        /// <summary>
        /// Clears the batch and callbacks at subsystem registration, so nothing from an earlier
        /// play session with domain reload off is stored again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Release();
            BATCH.Clear();
        }

        /// <summary>
        /// Runs once Steam is up and the app is owned; deltas recorded before this are kept and
        /// stored by the first flush.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized || !SteamLaunchGuard.IsSteamInitialized)
                return;
            _statsStored = Callback<UserStatsStored_t>.Create(OnStatsStored);
            _globalStatsReceived = CallResult<GlobalStatsReceived_t>.Create(OnGlobalStatsReceived);
            SteamLaunchGuard.SteamApiShuttingDown += OnSteamApiShuttingDown;
            _initialized = true;
        }

        internal static void Add(string statName, long delta)
        {
            BATCH.Add(statName, delta);
        }

        /// <summary>
        /// Does nothing while a store is in flight; the deltas wait in pending for the next flush.
        /// </summary>
        internal static void Flush()
        {
            if (!_initialized || !SteamLaunchGuard.IsSteamInitialized || BATCH.StoreRequestInFlight)
                return;
            if (!BATCH.HasPrepared)
            {
                if (!BATCH.HasPending)
                    return;
                var targets = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var pending in BATCH.Pending)
                {
                    // A stat Steam cannot read stays pending and is tried again later.
                    if (!SteamUserStats.GetStat(pending.Key, out int current))
                        continue;
                    targets[pending.Key] = (int)Math.Min(
                        int.MaxValue,
                        SteamStatsBatchState.CalculateRequestedValue(current, pending.Value));
                }
                BATCH.Prepare(SteamStatNames.All, targets);
                if (!BATCH.HasPrepared)
                    return;
            }
            if (!BATCH.PreparedTargetsApplied)
            {
                foreach (var target in BATCH.PreparedTargets)
                {
                    if (!SteamUserStats.SetStat(target.Key, target.Value))
                        return;
                }
                BATCH.MarkPreparedTargetsApplied();
            }
            if (BATCH.TryBeginStoreRequest() && !SteamUserStats.StoreStats())
                BATCH.StoreRequestDidNotStart();
        }

        /// <summary>
        /// Returns false when Steam is unavailable or the request could not be made; a request
        /// already in flight counts as made.
        /// </summary>
        internal static bool RequestGlobalSnapshot(int historyDays)
        {
            if (!_initialized || !SteamLaunchGuard.IsSteamInitialized)
                return false;
            if (_globalStatsReceived.IsActive())
                return true;
            _requestedHistoryDays = Math.Clamp(historyDays, 0, MaximumHistoryDays);
            SteamAPICall_t call = SteamUserStats.RequestGlobalStats(_requestedHistoryDays);
            if (call == SteamAPICall_t.Invalid)
                return false;
            _globalStatsReceived.Set(call);
            return true;
        }

        private static void OnStatsStored(UserStatsStored_t result)
        {
            if (result.m_eResult == EResult.k_EResultOK)
            {
                BATCH.CompleteStoreSuccess();
                return;
            }
            if (!BATCH.CompleteStoreFailure())
                return;
            // An invalid parameter means Steam rejected some targets and reverted them; whatever
            // it did not take goes back to pending. Other failures keep the batch for a retry.
            if (result.m_eResult == EResult.k_EResultInvalidParam)
            {
                var current = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var target in BATCH.PreparedTargets)
                {
                    if (SteamUserStats.GetStat(target.Key, out int value))
                        current[target.Key] = value;
                }
                BATCH.ReconcileRejectedTargets(current);
            }
            else
            {
                BATCH.InvalidatePreparedTargetApplication();
            }
        }

        private static void OnGlobalStatsReceived(GlobalStatsReceived_t result, bool ioFailure)
        {
            if (ioFailure || result.m_eResult != EResult.k_EResultOK)
                return;
            var totals = new Dictionary<string, long>(StringComparer.Ordinal);
            var history = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (string statName in SteamStatNames.All)
            {
                if (SteamUserStats.GetGlobalStat(statName, out long total))
                    totals[statName] = total;
                if (_requestedHistoryDays <= 0)
                    continue;
                var days = new long[_requestedHistoryDays];
                int count = SteamUserStats.GetGlobalStatHistory(statName, days, (uint)(days.Length * sizeof(long)));
                if (count > 0)
                {
                    Array.Resize(ref days, Math.Min(count, days.Length));
                    history[statName] = days;
                }
            }
            SteamStatsRecorder.PublishGlobalSnapshot(new SteamGlobalStatsSnapshot(totals, history));
        }

        /// <summary>
        /// Makes a last store attempt while the API is still up, then lets go of the callbacks.
        /// </summary>
        private static void OnSteamApiShuttingDown()
        {
            try { Flush(); }
            finally { Release(); }
        }

        private static void Release()
        {
            if (_initialized)
                SteamLaunchGuard.SteamApiShuttingDown -= OnSteamApiShuttingDown;
            _statsStored?.Dispose();
            _statsStored = null;
            _globalStatsReceived?.Dispose();
            _globalStatsReceived = null;
            _initialized = false;
            // A store in flight will never report back once the callbacks are gone.
            BATCH.StoreRequestDidNotStart();
        }
    }
}
