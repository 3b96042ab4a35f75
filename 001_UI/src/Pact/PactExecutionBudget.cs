/*
 * Counts how many pact executions a pool may still perform and links that count to how each
 * execution turns out. TryConsume takes one use up front. The use is given back if the effect
 * throws, or if the prepared flow stops before its commit point. Once committed, the use stays
 * spent even when the effect later fails or is canceled.
 */
using Cysharp.Threading.Tasks;
using System;

namespace Pact
{
    internal sealed class PactExecutionBudget
    {
        public PactExecutionBudget(int initialCount)
        {
            // Negative starting counts are clamped to zero, so HasRemaining starts false instead
            // of the counter going below zero.
            RemainingCount = Math.Max(0, initialCount);
        }

        public int RemainingCount { get; private set; }

        public bool HasRemaining => RemainingCount > 0;

        public bool TryConsume()
        {
            if (!HasRemaining)
            {
                return false;
            }

            RemainingCount--;
            return true;
        }

        public async UniTask<bool> TryExecuteAsync(PactBase pact)
        {
            if (pact is null || !TryConsume())
            {
                return false;
            }

            try
            {
                await pact.ExecuteEffect();
                return true;
            }
            catch
            {
                // The use was taken before the await, so it is returned here so that a thrown
                // effect costs nothing, and the exception still reaches the caller.
                RemainingCount++;
                throw;
            }
        }

        internal async UniTask<PactEffectExecutionOutcome> TryExecutePreparedAsync(
            PactBase pact,
            Func<bool> tryCommit,
            System.Threading.CancellationToken token)
        {
            if (pact is null || tryCommit is null || !TryConsume())
                return PactEffectExecutionOutcome.NotExecuted();

            bool committed = false;
            try
            {
                // Cancellation is checked before and after preparation, so a cancel during
                // PrepareEffectAsync ends the flow before tryCommit runs.
                token.ThrowIfCancellationRequested();
                await pact.PrepareEffectAsync(token);
                token.ThrowIfCancellationRequested();
                // A false commit callback reports NotExecuted, and the finally block then returns
                // the use.
                if (!tryCommit())
                    return PactEffectExecutionOutcome.NotExecuted();

                // From here the pact counts as used: later errors become CommittedWithError and
                // the use is not refunded.
                committed = true;
                pact.AddUsedCount(1);
                await pact.ExecuteEffect();
                return PactEffectExecutionOutcome.Committed();
            }
            catch (OperationCanceledException exception)
            {
                return committed
                    ? PactEffectExecutionOutcome.CommittedWithError(exception)
                    : PactEffectExecutionOutcome.CanceledBeforeCommit(exception);
            }
            catch (Exception exception)
            {
                return committed
                    ? PactEffectExecutionOutcome.CommittedWithError(exception)
                    : PactEffectExecutionOutcome.FailedBeforeCommit(exception);
            }
            finally
            {
                if (!committed)
                {
                    RemainingCount++;
                }

                // The prepared effect is released on every path, and a failure while releasing is
                // only logged so it cannot replace the outcome being returned.
                try
                {
                    pact.CancelPreparedEffect();
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }
        }
    }
}
