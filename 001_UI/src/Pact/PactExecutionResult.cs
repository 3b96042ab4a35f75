/*
 * Immutable summary of one pact execution attempt: its status, whether a slot was redrawn or all
 * pacts rerolled, any ignored-bonus grants, and an error carried with the outcome. The boolean
 * constructor maps true to Committed and false to NotExecuted.
 */
using Pact.PactIgnoredBonus;
using System;

namespace Pact
{
    public readonly struct PactExecutionResult
    {
        public PactExecutionResult(
            bool hasExecuted,
            bool hasRolled,
            PactIgnoredBonusGrantResult[] bonusGrantResults = null)
            : this(
                hasExecuted ? PactExecutionStatus.Committed : PactExecutionStatus.NotExecuted,
                hasRolled,
                false,
                bonusGrantResults,
                null)
        {
        }
        public PactExecutionResult(
            PactExecutionStatus status,
            bool hasRolled = false,
            bool hasRolledAll = false,
            PactIgnoredBonusGrantResult[] bonusGrantResults = null,
            Exception error = null)
        {
            Status = status;
            HasRolled = hasRolled;
            HasRolledAll = hasRolledAll;
            // A missing array becomes an empty one, so BonusGrantResults is never null.
            BonusGrantResults = bonusGrantResults ?? Array.Empty<PactIgnoredBonusGrantResult>();
            Error = error;
        }

        public PactExecutionStatus Status { get; }
        /// <summary>
        /// Both committed statuses count as executed, so a pact whose effect failed after commit
        /// still reports HasExecuted true.
        /// </summary>
        public bool HasExecuted => Status is PactExecutionStatus.Committed
            or PactExecutionStatus.CommittedWithError;
        public bool HasRolled { get; }
        public bool HasRolledAll { get; }
        public PactIgnoredBonusGrantResult[] BonusGrantResults { get; }
        public Exception Error { get; }

        /// <summary>
        /// Supports var (executed, rolled) = result; the status detail and the error are not part
        /// of the deconstruction.
        /// </summary>
        public void Deconstruct(out bool hasExecuted, out bool hasRolled)
        {
            hasExecuted = HasExecuted;
            hasRolled = HasRolled;
        }
    }
}
