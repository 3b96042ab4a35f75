/*
 * The default probe observer, which turns each file existence check into a storage diagnostic
 * operation. Begin opens and marks the operation, Succeeded completes it, and Failed records the
 * exception against it.
 */
using System;
using Telemetry;

namespace Utility.SaveData
{
    internal sealed class SaveDataLoadProbeDiagnostics : ISaveDataLoadProbeObserver
    {
        internal const int MainFlag = 1;
        internal const int BackupFlag = 2;
        internal const int AttributesFlag = 4;

        public DiagnosticOperationToken Begin(
            SaveDataDomain domain,
            SaveDataLoadFileRole role)
        {
            // Main gives 5, and any other role gives 6; both set the attributes bit.
            int flags = AttributesFlag
                | (role == SaveDataLoadFileRole.Main ? MainFlag : BackupFlag);
            DiagnosticOperationToken token = ErrorDiagnostics.Begin(
                DiagnosticDomain.Storage,
                DiagnosticOperationKind.Boot,
                0L,
                0,
                34 + (int)domain);
            token = token.At(DiagnosticStage.Load, flags);
            // The operation starts marked at attempt 1; Succeeded and Failed replace this with the
            // attempt count the probe reports.
            DiagnosticOperationToken marked = token.WithAttempt(1);
            ErrorDiagnostics.Mark(marked);
            return marked;
        }

        public void Succeeded(
            DiagnosticOperationToken operation,
            int attempt,
            Exception firstFailure)
        {
            // A token with id 0, such as the default one the probe uses when Begin throws, is not
            // completed.
            if (operation.id == 0L)
            {
                return;
            }

            operation = operation.WithAttempt(attempt);
            if (firstFailure == null)
            {
                ErrorDiagnostics.Complete(
                    operation,
                    DiagnosticStage.Complete);
                return;
            }

            // A success that needed retries still reports the first failure, then completes at the
            // Recover stage instead of Complete.
            ErrorTelemetryRuntime.CapturePersistenceFailure(
                "save load attributes (recovered)",
                firstFailure,
                operation);
            ErrorDiagnostics.Complete(operation, DiagnosticStage.Recover);
        }

        public void Failed(
            DiagnosticOperationToken operation,
            int attempt,
            Exception exception)
        {
            // Unlike Succeeded, this makes no id check, so default tokens are recorded too.
            ErrorDiagnostics.RememberException(
                operation.WithAttempt(attempt),
                exception);
        }
    }
}
