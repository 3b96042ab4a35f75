/*
 * Defines the values that describe one run of a pact effect: a four-way result enum, an outcome
 * struct that pairs a PactExecutionStatus with an optional exception, and an event struct naming
 * the pool, the pact ID and the pact instance. Outcomes can be built only through the static
 * factories, and these fix which statuses carry an error. The two before-commit failures and
 * CommittedWithError take one, while NotExecuted and Committed leave it null.
 */
using System;
using Cysharp.Threading.Tasks;
using GameState;
using Items;
using Items.Delivery;
using R3;

namespace Pact
{
    internal enum PactEffectExecutionResult
    {
        CommittedAndContinue,
        CommittedAndChoicesComplete,
        Stopped,
        FaultedAndStopped
    }

    internal readonly struct PactEffectExecutionOutcome
    {
        private PactEffectExecutionOutcome(
            PactExecutionStatus status,
            Exception error = null)
        {
            Status = status;
            Error = error;
        }

        internal PactExecutionStatus Status { get; }

        internal Exception Error { get; }

        /// <summary>
        /// True for both committed statuses, so a caller can tell that an effect already changed
        /// state even when it also reported an error. NotExecuted and the two before-commit
        /// statuses give false.
        /// </summary>
        internal bool HasCommitted =>
            Status == PactExecutionStatus.Committed ||
            Status == PactExecutionStatus.CommittedWithError;

        internal static PactEffectExecutionOutcome NotExecuted() =>
            new(PactExecutionStatus.NotExecuted);

        internal static PactEffectExecutionOutcome CanceledBeforeCommit(Exception error) =>
            new(PactExecutionStatus.CanceledBeforeCommit, error);

        internal static PactEffectExecutionOutcome FailedBeforeCommit(Exception error) =>
            new(PactExecutionStatus.FailedBeforeCommit, error);

        internal static PactEffectExecutionOutcome Committed() =>
            new(PactExecutionStatus.Committed);

        internal static PactEffectExecutionOutcome CommittedWithError(Exception error) =>
            new(PactExecutionStatus.CommittedWithError, error);
    }

    public readonly struct PactPoolExecuteEvent
    {
        public PactPoolExecuteEvent(
            string poolID,
            string pactID,
            PactBase pact)
        {
            PoolID = poolID;
            PactID = pactID;
            Pact = pact;
        }

        public string PoolID { get; }

        public string PactID { get; }

        public PactBase Pact { get; }
    }
}
