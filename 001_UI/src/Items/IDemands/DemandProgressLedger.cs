/*
 * Keeps session-wide running totals of repayment deposits per item ID and of completed crafts per
 * result ID. Two subscriptions made in the constructor feed these totals and are held until
 * Dispose. Readers can query the totals directly, or obtain IDemandProgressCounter objects that
 * hold a closure over the live total plus a baseline. Each counter therefore reports progress
 * since its baseline instead of storing a count of its own. The start mode picks that baseline:
 * zero, the total at creation, or a value the caller supplies.
 */
using System;
using System.Collections.Generic;
using GameState;
using Items.Craft;
using Items.Delivery;
using ObservableCollections;
using R3;

namespace Items.IDemands
{
    /// <summary>
    /// GameState から受け取ったアイテム増減とクラフト完成を、
    /// ゲームセッション全体の累積数として購読して保持します。
    /// </summary>
    public sealed class DemandProgressLedger : IDisposable
    {
        /// <summary>
        /// Maps item ID to total delivered amount; ordinal comparison makes IDs case-sensitive, so
        /// "Ore" and "ore" are counted separately.
        /// </summary>
        private readonly Dictionary<string, int> _deliveredCounts = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps result ID to number of completed crafts, with the same ordinal keying.
        /// </summary>
        private readonly Dictionary<string, int> _craftTimes = new(StringComparer.Ordinal);
        /// <summary>
        /// Owns both constructor subscriptions; once disposed the totals stop changing but can
        /// still be read, since the getters don't check the disposed flag.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new();
        private bool _isDisposed;

        public DemandProgressLedger(GameStateManager gameStateManager, OnCraftCompleteExecutor onCraftCompleteExecutor)
        {
            if (gameStateManager == null)
            {
                throw new ArgumentNullException(nameof(gameStateManager));
            }
            if (onCraftCompleteExecutor == null)
            {
                throw new ArgumentNullException(nameof(onCraftCompleteExecutor));
            }

            // Each deposit adds its delta, which may be negative; AddCount skips zero deltas and
            // blank IDs and never lets a total drop below zero.
            gameStateManager.RepaymentItemDeposited
                .Subscribe(item => AddCount(_deliveredCounts, item.itemID, item.delta))
                .AddTo(_subscriptions);
            // Only the recipe, the second tuple element, is used, and each completion adds exactly
            // one to its result's total.
            onCraftCompleteExecutor.OnCraftCompleted
                .Subscribe(craftResult => RecordCraft(craftResult.Item2))
                .AddTo(_subscriptions);
        }

        public int GetDeliveredCount(string itemID)
        {
            return GetCount(_deliveredCounts, itemID);
        }

        public int GetCraftTimes(string resultID)
        {
            return GetCount(_craftTimes, resultID);
        }

        public IDemandProgressCounter CreateDeliveryCounter(
            string itemID,
            DemandProgressStartMode startMode,
            int? explicitBaseline = null)
        {
            ValidateTargetID(itemID, nameof(itemID));
            ThrowIfDisposed();
            // The counter captures a closure over this ledger and keeps reading live totals while
            // it exists; the disposed check happens only at creation.
            return CreateCounter(() => GetDeliveredCount(itemID), startMode, explicitBaseline);
        }

        public IDemandProgressCounter CreateCraftCounter(
            string resultID,
            DemandProgressStartMode startMode,
            int? explicitBaseline = null)
        {
            ValidateTargetID(resultID, nameof(resultID));
            ThrowIfDisposed();
            return CreateCounter(() => GetCraftTimes(resultID), startMode, explicitBaseline);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _subscriptions.Dispose();
        }

        private void RecordCraft(Recipe recipe)
        {
            // A null recipe or result makes resultID null, which AddCount then ignores, so such
            // completions are not counted.
            string resultID = recipe?.Result?.Key.GetID();
            AddCount(_craftTimes, resultID, 1);
        }

        private static IDemandProgressCounter CreateCounter(
            Func<int> getSessionCount,
            DemandProgressStartMode startMode,
            int? explicitBaseline)
        {
            // Rejects a baseline passed with any other mode, so a supplied value is never silently
            // dropped.
            if (startMode != DemandProgressStartMode.ExplicitBaseline && explicitBaseline != null)
            {
                throw new ArgumentException(
                    $"{nameof(explicitBaseline)} can only be set for {DemandProgressStartMode.ExplicitBaseline}.",
                    nameof(explicitBaseline));
            }

            // Example with 7 items delivered so far: SessionStart gives baseline 0 (counter reads
            // 7), OnActivation gives 7 (reads 0 until more arrive), ExplicitBaseline 5 gives 5
            // (reads 2).
            int baseline = startMode switch
            {
                DemandProgressStartMode.SessionStart => 0,
                DemandProgressStartMode.OnActivation => getSessionCount(),
                DemandProgressStartMode.ExplicitBaseline when explicitBaseline != null =>
                    ValidateBaseline(explicitBaseline.Value),
                DemandProgressStartMode.ExplicitBaseline => throw new ArgumentException(
                    $"{nameof(explicitBaseline)} is required for {DemandProgressStartMode.ExplicitBaseline}.",
                    nameof(explicitBaseline)),
                _ => throw new ArgumentOutOfRangeException(nameof(startMode), startMode, null)
            };
            return new LedgerDemandProgressCounter(getSessionCount, startMode, baseline);
        }

        private static int GetCount(IReadOnlyDictionary<string, int> counts, string targetID)
        {
            // Blank IDs and IDs never recorded both read as 0, so a query for an unknown target
            // never throws.
            if (string.IsNullOrWhiteSpace(targetID) || !counts.TryGetValue(targetID, out int count))
            {
                return 0;
            }
            return count;
        }

        private static void AddCount(IDictionary<string, int> counts, string targetID, int delta)
        {
            if (string.IsNullOrWhiteSpace(targetID) || delta == 0)
            {
                return;
            }

            int current = counts.TryGetValue(targetID, out int value) ? value : 0;
            // Summing in long before clamping avoids int overflow: 2,147,483,000 plus 1,000
            // saturates at int.MaxValue, and 3 plus -5 stays at 0 instead of going negative.
            counts[targetID] = (int)Math.Clamp((long)current + delta, 0L, int.MaxValue);
        }

        private static void ValidateTargetID(string targetID, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(targetID))
            {
                throw new ArgumentException("Demand progress Target ID is empty.", parameterName);
            }
        }

        private static int ValidateBaseline(int baseline)
        {
            if (baseline < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(baseline), baseline, null);
            }
            return baseline;
        }

        private void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(DemandProgressLedger));
            }
        }

        /// <summary>
        /// Counter that reports the ledger's live total minus a fixed baseline.
        /// </summary>
        private sealed class LedgerDemandProgressCounter : IDemandProgressCounter
        {
            private readonly Func<int> _getSessionCount;
            private readonly DemandProgressStartMode _startMode;
            private readonly int _baseline;

            public LedgerDemandProgressCounter(
                Func<int> getSessionCount,
                DemandProgressStartMode startMode,
                int baseline)
            {
                _getSessionCount = getSessionCount ?? throw new ArgumentNullException(nameof(getSessionCount));
                _startMode = startMode;
                _baseline = baseline;
            }

            public int GetCurrentCount()
            {
                // The long arithmetic and Max(0) keep the result non-negative when the total falls
                // below the baseline after negative deltas, e.g. total 4 with baseline 6 reads 0.
                return (int)Math.Max(0L, (long)_getSessionCount() - _baseline);
            }

            public IDemandProgressCounter Clone()
            {
                // A SessionStart clone re-bases to the current total and so counts from the moment
                // of cloning, while other modes keep the original baseline; e.g. at total 10 the
                // clone reads 0 while the source reads 10.
                int cloneBaseline = _startMode == DemandProgressStartMode.SessionStart ? _getSessionCount() : _baseline;
                return new LedgerDemandProgressCounter(_getSessionCount, _startMode, cloneBaseline);
            }
        }
    }
}
