/*
 * Tracks main-pool pact offers from start to resolution and publishes them as two static event
 * streams. BeginMainOffer snapshots the pool's filled choice cells and its optional always pact,
 * gives the offer the next offer order, marks that order active and emits OfferStarted with a
 * handle. ResolveSelected or ResolveRerolled later consume the handle and emit OfferResolved. The
 * active set and the generation counter are shared static state, and Reset moves to a new
 * generation and clears the set, so handles issued before it no longer resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pact.PactIgnoredBonus;
using R3;
using UnityEngine;

namespace Pact
{
    public enum PactOfferResolution
    {
        Selected = 0,
        Skipped = 1,
        Rerolled = 2,
    }

    public sealed class PactOfferBonusSnapshot
    {
        public PactOfferBonusSnapshot(PactIgnoredBonusType bonusType, string rewardKind, string rewardID, int offeredCount)
        {
            BonusType = bonusType;
            RewardKind = rewardKind;
            RewardID = rewardID;
            OfferedCount = offeredCount;
        }

        public PactIgnoredBonusType BonusType { get; }

        public string RewardKind { get; }

        public string RewardID { get; }

        public int OfferedCount { get; }
    }

    public sealed class PactOfferOptionSnapshot
    {
        public PactOfferOptionSnapshot(
            int sourceCellIndex,
            string pactID,
            bool isAlways,
            IEnumerable<PactOfferBonusSnapshot> offeredBonuses)
        {
            SourceCellIndex = sourceCellIndex;
            PactID = pactID;
            IsAlways = isAlways;
            OfferedBonuses = offeredBonuses?.ToArray() ?? Array.Empty<PactOfferBonusSnapshot>();
        }

        public int SourceCellIndex { get; }

        public string PactID { get; }

        public bool IsAlways { get; }

        public PactOfferBonusSnapshot[] OfferedBonuses { get; }
    }

    public sealed class PactOfferSnapshot
    {
        public PactOfferSnapshot(IEnumerable<PactOfferOptionSnapshot> options)
        {
            Options = options?.ToArray() ?? Array.Empty<PactOfferOptionSnapshot>();
        }

        public PactOfferOptionSnapshot[] Options { get; }
    }

    /// <summary>
    /// Identifies one offer within one generation. Generation and Snapshot are internal, so outside
    /// code can read only OfferOrder and IsValid.
    /// </summary>
    public readonly struct PactOfferHandle
    {
        internal PactOfferHandle(long generation, int offerOrder, PactOfferSnapshot snapshot)
        {
            Generation = generation;
            OfferOrder = offerOrder;
            Snapshot = snapshot;
        }

        internal long Generation { get; }

        public int OfferOrder { get; }

        internal PactOfferSnapshot Snapshot { get; }

        /// <summary>
        /// A default handle has generation 0 and is invalid; BeginMainOffer returns one when it
        /// starts no offer.
        /// </summary>
        public bool IsValid => Generation > 0 && OfferOrder > 0 && Snapshot != null;
    }

    public readonly struct PactOfferStartedEvent
    {
        internal PactOfferStartedEvent(PactOfferHandle handle)
        {
            Handle = handle;
        }

        public PactOfferHandle Handle { get; }

        public int OfferOrder => Handle.OfferOrder;

        public PactOfferSnapshot Snapshot => Handle.Snapshot;
    }

    public readonly struct PactOfferResolvedEvent
    {
        /// <summary>
        /// The results are copied, so a later change to the caller's sequence does not reach
        /// subscribers. A null sequence becomes an empty array.
        /// </summary>
        internal PactOfferResolvedEvent(
            int offerOrder,
            PactOfferResolution resolution,
            int? selectedOptionIndex,
            IEnumerable<PactIgnoredBonusGrantResult> bonusGrantResults)
        {
            OfferOrder = offerOrder;
            Resolution = resolution;
            SelectedOptionIndex = selectedOptionIndex;
            BonusGrantResults = bonusGrantResults?.ToArray() ?? Array.Empty<PactIgnoredBonusGrantResult>();
        }

        public int OfferOrder { get; }

        public PactOfferResolution Resolution { get; }

        public int? SelectedOptionIndex { get; }

        public PactIgnoredBonusGrantResult[] BonusGrantResults { get; }
    }

    public static class PactOfferTelemetry
    {
        private static readonly Subject<PactOfferStartedEvent> OfferStartedSubject = new();
        private static readonly Subject<PactOfferResolvedEvent> OfferResolvedSubject = new();
        /// <summary>
        /// Offer orders that have started but not yet resolved in the current generation. Removing
        /// an order here is what stops a handle from resolving twice.
        /// </summary>
        private static readonly HashSet<int> ActiveOfferOrders = new();
        private static long _generation;
        private static int _nextOfferOrder;

        public static Observable<PactOfferStartedEvent> OfferStarted => OfferStartedSubject;

        public static Observable<PactOfferResolvedEvent> OfferResolved => OfferResolvedSubject;

        public static void Reset()
        {
            // Wraps from long.MaxValue back to 1 instead of overflowing, so the generation stays
            // positive and IsValid keeps working. Offer orders restart at 1 after each reset.
            _generation = _generation == long.MaxValue ? 1L : _generation + 1L;
            _nextOfferOrder = 0;
            ActiveOfferOrders.Clear();
        }

        public static PactOfferHandle BeginMainOffer(PactPool pool)
        {
            if (pool == null) throw new ArgumentNullException(nameof(pool));
            // Pools other than the main pool are not tracked and get the invalid default handle.
            if (!pool.IsMainPool) return default;
            // The first call after startup finds generation 0 and runs Reset, so the first real
            // generation is 1.
            if (_generation <= 0) Reset();

            List<PactOfferOptionSnapshot> options = new();
            for (int cellIndex = 0; cellIndex < pool.ChoiceCount; cellIndex++)
            {
                PactBase pact = pool.GetChosenPact(cellIndex);
                // Empty cells are skipped, so option positions and cell indices can differ: with
                // only cells 0 and 2 filled, Options holds cell 0 at position 0 and cell 2 at
                // position 1.
                if (pact == null)
                {
                    continue;
                }

                options.Add(new PactOfferOptionSnapshot(
                    cellIndex,
                    pact.GetPactID(),
                    isAlways: false,
                    CreateBonusSnapshots(pool.GetIgnoredBonuses(cellIndex))));
            }

            if (pool.CanChooseAlwaysPact && pool.AlwaysPact != null)
            {
                // The always pact is stored under cell index ChoiceCount, one past the last choice
                // cell, so with three choice cells it gets index 3. It carries no bonuses.
                options.Add(new PactOfferOptionSnapshot(
                    pool.ChoiceCount,
                    pool.AlwaysPact.GetPactID(),
                    isAlways: true,
                    Array.Empty<PactOfferBonusSnapshot>()));
            }

            // With no filled cells and no always pact there is no offer: nothing is emitted and no
            // order is used up.
            if (options.Count <= 0) return default;

            // Orders count up from 1 within a generation. The checked increment throws
            // OverflowException instead of wrapping to a negative order.
            int offerOrder = _nextOfferOrder = checked(_nextOfferOrder + 1);
            PactOfferHandle handle = new(_generation, offerOrder, new PactOfferSnapshot(options));
            ActiveOfferOrders.Add(offerOrder);
            OfferStartedSubject.OnNext(new PactOfferStartedEvent(handle));
            return handle;
        }

        public static bool ResolveSelected(
            PactOfferHandle handle,
            int sourceCellIndex,
            PactOfferResolution resolution,
            IEnumerable<PactIgnoredBonusGrantResult> bonusGrantResults)
        {
            // Only Selected and Skipped are accepted here, and rerolls go through ResolveRerolled.
            // This check runs before the handle is looked at, so a wrong resolution throws even
            // for a stale handle.
            if (resolution != PactOfferResolution.Selected &&
                resolution != PactOfferResolution.Skipped)
            {
                throw new ArgumentOutOfRangeException(nameof(resolution));
            }
            // Stale, invalid or already resolved handles return false without emitting anything.
            if (!TryTakeActive(handle)) return false;

            // Turns the cell index into a position in the snapshot's Options, which is what the
            // event reports; in the example above, cell 2 becomes option 1. The handle has already
            // left the active set at this point, so after a throw here, later calls with it return
            // false.
            int selectedOptionIndex = Array.FindIndex(
                handle.Snapshot.Options,
                option => option.SourceCellIndex == sourceCellIndex);
            if (selectedOptionIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceCellIndex));
            }

            OfferResolvedSubject.OnNext(new PactOfferResolvedEvent(
                handle.OfferOrder,
                resolution,
                selectedOptionIndex,
                bonusGrantResults));
            return true;
        }

        public static bool ResolveRerolled(PactOfferHandle handle)
        {
            if (!TryTakeActive(handle)) return false;

            OfferResolvedSubject.OnNext(new PactOfferResolvedEvent(
                handle.OfferOrder,
                PactOfferResolution.Rerolled,
                null,
                Array.Empty<PactIgnoredBonusGrantResult>()));
            return true;
        }

        /// <summary>
        /// All three conditions must hold: a valid handle, the current generation, and an order
        /// still in the active set. Remove comes last, so a handle is consumed only after it passes
        /// the first two checks.
        /// </summary>
        private static bool TryTakeActive(PactOfferHandle handle)
        {
            return handle.IsValid &&
                   handle.Generation == _generation &&
                   ActiveOfferOrders.Remove(handle.OfferOrder);
        }

        private static PactOfferBonusSnapshot[] CreateBonusSnapshots(
            IEnumerable<PactIgnoredBonusReward> rewards)
        {
            // Keeps only rewards whose value count is above zero, labels ItemCount values as Item
            // and all others as Tag, and sorts by bonus type, then kind, then ID using ordinal
            // string order. The same bonuses therefore always give the same array order. A null
            // sequence gives an empty array.
            return rewards?
                .Where(reward => reward?.ValueCount != null && reward.ValueCount.Count > 0)
                .Select(reward => new PactOfferBonusSnapshot(
                    reward.Type,
                    reward.ValueCount is Items.ValueCountSettings.ItemCount ? "Item" : "Tag",
                    reward.ValueCount.Key.GetID(),
                    reward.ValueCount.Count))
                .OrderBy(reward => reward.BonusType)
                .ThenBy(reward => reward.RewardKind, StringComparer.Ordinal)
                .ThenBy(reward => reward.RewardID, StringComparer.Ordinal)
                .ToArray()
                ?? Array.Empty<PactOfferBonusSnapshot>();
        }
    }
}
