/*
 * Pays a Pact's fixed tag cost from a resource recorder and runs its effect, in one of two ways.
 * ExecutePact checks the cost, consumes it at once and starts the effect without waiting.
 * ExecutePactAsync reserves the cost, awaits the Pact's preparation, commits the reservation only
 * if preparation succeeded, then counts the use and awaits the effect. Every path after
 * preparation starts ends with CancelPreparedEffect, and the returned outcome reports whether the
 * cost was committed and whether an error occurred.
 */
using Cysharp.Threading.Tasks;
using Items.Delivery;
using Items.ValueCountSettings;
using System;
using System.Threading;

namespace Pact.PactPoolHelpers
{
    /// <summary>
    /// Pactのコスト消費とExecuteEffect呼び出しを担当するクラス。
    /// </summary>
    public class PactCostPayer
    {
        private readonly TagCount _cost;
        private readonly ResourceTagsRecorder _tagsRecorder;

        public PactCostPayer(TagCount cost, ResourceTagsRecorder tagsRecorder)
        {
            _cost = cost;
            _tagsRecorder = tagsRecorder;
        }

        /// <summary>
        /// コストを消費してPactの効果を実行する。
        /// </summary>
        public bool ExecutePact(PactBase pact)
        {
            // The cost is checked first, so an unaffordable Pact consumes nothing and its used
            // count is left unchanged.
            if (!IsEnoughCost()) return false;

            _tagsRecorder.TryConsume(_cost, StatsCashReason.PactCostExpense);
            // The effect is started and forgotten, so true is returned before an asynchronous
            // effect finishes.
            pact.ExecuteEffect().Forget();
            pact.AddUsedCount(1);
            return true;
        }

        /// <summary>
        /// コストを予約し、効果の準備が済んだらコミットして効果を実行する。
        /// </summary>
        internal async UniTask<PactEffectExecutionOutcome> ExecutePactAsync(
            PactBase pact,
            CancellationToken cancellationToken)
        {
            if (pact == null)
            {
                return PactEffectExecutionOutcome.NotExecuted();
            }

            ResourceTagsRecorder.TagReservation reservation = null;
            // A cost of zero or less skips reservation and leaves reservation null. Every later
            // step checks for null, so free Pacts run without touching the recorder.
            if (_cost.Count > 0)
            {
                if (!_tagsRecorder.TryReserve(new[] { _cost }, out reservation))
                {
                    return PactEffectExecutionOutcome.NotExecuted();
                }
            }

            try
            {
                await pact.PrepareEffectAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                // This branch counts as a cancel only when the caller's own token is set. An
                // OperationCanceledException from anywhere else falls to the general catch and is
                // reported as a failure. In both branches the reservation is released and the
                // preparation undone before anything is charged.
                reservation?.Rollback();
                TryCancelPreparedEffect(pact);
                return PactEffectExecutionOutcome.CanceledBeforeCommit(exception);
            }
            catch (Exception exception)
            {
                reservation?.Rollback();
                TryCancelPreparedEffect(pact);
                return PactEffectExecutionOutcome.FailedBeforeCommit(exception);
            }

            // Commit can still fail after a successful reservation. The reservation is then rolled
            // back and reported as a pre-commit failure, so the used count is not incremented.
            if (reservation != null
                && !reservation.Commit(StatsCashReason.PactCostExpense))
            {
                reservation.Rollback();
                TryCancelPreparedEffect(pact);
                return PactEffectExecutionOutcome.FailedBeforeCommit(
                    new InvalidOperationException("The reserved Pact cost could not be committed."));
            }

            PactEffectExecutionOutcome result;
            try
            {
                // From here the cost is spent. The use is counted before the effect runs, so an
                // exception from ExecuteEffect still leaves the count raised and is reported as
                // CommittedWithError.
                pact.AddUsedCount(1);
                await pact.ExecuteEffect();
                result = PactEffectExecutionOutcome.Committed();
            }
            catch (Exception exception)
            {
                result = PactEffectExecutionOutcome.CommittedWithError(exception);
            }

            // Cleanup runs after the effect whether it succeeded or threw. A cleanup error
            // replaces a clean Committed result, but an error already raised by the effect is the
            // one reported.
            Exception cancellationException = TryCancelPreparedEffect(pact);
            if (cancellationException != null
                && result.Status == PactExecutionStatus.Committed)
            {
                return PactEffectExecutionOutcome.CommittedWithError(cancellationException);
            }

            return result;
        }

        /// <summary>
        /// Returns the cleanup exception instead of throwing it, so callers can finish their
        /// rollback and choose which error to report.
        /// </summary>
        private static Exception TryCancelPreparedEffect(PactBase pact)
        {
            try
            {
                pact.CancelPreparedEffect();
                return null;
            }
            catch (Exception exception)
            {
                return exception;
            }
        }

        public TagCount GetPactCost()
        {
            return _cost;
        }

        public bool IsEnoughCost()
        {
            return _tagsRecorder.IsEnoughCount(_cost);
        }
    }
}
