/*
 * Immutable value describing one diagnostic operation at one stage. New stages and attempts are
 * made by copying: At replaces the stage and resets flags, count and status to its arguments,
 * while WithAttempt changes only the attempt number. ToContract turns the token into a
 * DiagnosticOperation object, and an id of 0 means there is nothing to report.
 */
namespace Telemetry
{
    internal readonly struct DiagnosticOperationToken
    {
        internal readonly long id;
        internal readonly long parentId;
        internal readonly DiagnosticDomain domain;
        internal readonly DiagnosticOperationKind kind;
        internal readonly DiagnosticStage stage;
        internal readonly int generation;
        internal readonly int attempt;
        internal readonly int threadRole;
        internal readonly int resourceId;
        internal readonly int flags;
        internal readonly int count;
        internal readonly int status;

        /// <summary>
        /// count and status default to -1, here and in At. Every other number defaults to 0, and
        /// the stage defaults to Begin.
        /// </summary>
        internal DiagnosticOperationToken(
            long id,
            DiagnosticDomain domain,
            DiagnosticOperationKind kind,
            DiagnosticStage stage = DiagnosticStage.Begin,
            long parentId = 0L,
            int generation = 0,
            int attempt = 0,
            int threadRole = 0,
            int resourceId = 0,
            int flags = 0,
            int count = -1,
            int status = -1)
        {
            this.id = id;
            this.domain = domain;
            this.kind = kind;
            this.stage = stage;
            this.parentId = parentId;
            this.generation = generation;
            this.attempt = attempt;
            this.threadRole = threadRole;
            this.resourceId = resourceId;
            this.flags = flags;
            this.count = count;
            this.status = status;
        }

        /// <summary>
        /// Flags, count and status are not carried over. Calling At(stage) alone leaves flags at 0
        /// and count and status at -1, whatever the token held before. Id, parent, generation,
        /// attempt, thread role and resource are kept.
        /// </summary>
        internal DiagnosticOperationToken At(
            DiagnosticStage next,
            int newFlags = 0,
            int newCount = -1,
            int newStatus = -1)
        {
            return new DiagnosticOperationToken(
                id,
                domain,
                kind,
                next,
                parentId,
                generation,
                attempt,
                threadRole,
                resourceId,
                newFlags,
                newCount,
                newStatus);
        }

        internal DiagnosticOperationToken WithAttempt(int value)
        {
            return new DiagnosticOperationToken(
                id,
                domain,
                kind,
                stage,
                parentId,
                generation,
                value,
                threadRole,
                resourceId,
                flags,
                count,
                status);
        }

        /// <summary>
        /// A token with id 0, such as default(DiagnosticOperationToken), yields null instead of an
        /// object. Any other id, including a negative one, is copied field by field.
        /// </summary>
        internal DiagnosticOperation ToContract()
        {
            if (id == 0L)
            {
                return null;
            }

            return new DiagnosticOperation
            {
                id = id,
                domain = domain,
                kind = kind,
                stage = stage,
                parentId = parentId,
                generation = generation,
                attempt = attempt,
                threadRole = threadRole,
                resourceId = resourceId,
                flags = flags,
                count = count,
                status = status
            };
        }
    }
}
