/*
 * Checks whether a save file exists, retrying I/O and access errors with short sleeps, and reports
 * the outcome to an observer. The attribute reader, the delay and the observer can be injected,
 * defaulting to File.GetAttributes, Thread.Sleep and SaveDataLoadProbeDiagnostics. Every observer
 * call is wrapped, so a failing observer never changes the probe's result or exception.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Telemetry;

namespace Utility.SaveData
{
    internal sealed class SaveDataLoadFileProbe
    {
        /// <summary>
        /// The delays before the second and third attempts; this array's length sets
        /// MaximumAttempts to 3.
        /// </summary>
        private static readonly int[] RETRY_DELAY_MILLISECONDS = { 10, 25 };

        private readonly Func<string, FileAttributes> _getAttributes;
        private readonly Action<int> _delay;
        private readonly ISaveDataLoadProbeObserver _observer;

        internal static int MaximumAttempts { get; } = RETRY_DELAY_MILLISECONDS.Length + 1;

        internal SaveDataLoadFileProbe(
            Func<string, FileAttributes> getAttributes = null,
            Action<int> delay = null,
            ISaveDataLoadProbeObserver observer = null)
        {
            _getAttributes = getAttributes ?? File.GetAttributes;
            _delay = delay ?? Thread.Sleep;
            _observer = observer ?? new SaveDataLoadProbeDiagnostics();
        }

        internal bool FileExistsOrThrow(
            string path,
            SaveDataDomain domain,
            SaveDataLoadFileRole role)
        {
            var operation = BeginObservation(domain, role);
            Exception firstFailure = null;
            ExceptionDispatchInfo lastAbsentFailure = null;
            var attempt = 1;
            try
            {
                while (true)
                {
                    bool exists;
                    try
                    {
                        exists = SaveDataPersistenceFailure.FileExistsOrThrow(
                            path,
                            _getAttributes);
                    }
                    catch (Exception exception)
                        when (attempt < MaximumAttempts && IsRetryCandidate(exception))
                    {
                        // The filter lets the last attempt's exception, and any exception that is
                        // not a retry candidate, escape to the outer catch. Because attempt stays
                        // below MaximumAttempts here, the delay index is 0 or 1: attempt 1 waits
                        // 10 ms and attempt 2 waits 25 ms.
                        firstFailure ??= exception;
                        lastAbsentFailure = ExceptionDispatchInfo.Capture(exception);
                        _delay(RETRY_DELAY_MILLISECONDS[attempt - 1]);
                        attempt++;
                        continue;
                    }

                    // If the file is reported missing after an earlier error, that error is
                    // rethrown with its original stack, so a transient failure is not read as an
                    // absent file. An existing file after an error counts as a recovery.
                    if (!exists && lastAbsentFailure != null)
                    {
                        lastAbsentFailure.Throw();
                    }

                    // attempt is the number of tries used, and firstFailure is non-null only when
                    // a retry was needed.
                    ObserveSuccess(operation, attempt, firstFailure);
                    return exists;
                }
            }
            catch (Exception exception)
            {
                // Every escaping exception, including the one rethrown above, is reported with the
                // attempt it happened on and then rethrown unchanged.
                ObserveFailure(operation, attempt, exception);
                throw;
            }
        }

        /// <summary>
        /// PathTooLongException derives from IOException, so it has to be excluded explicitly;
        /// retrying cannot change a path's length.
        /// </summary>
        private static bool IsRetryCandidate(Exception exception)
        {
            if (exception is InvalidDataException || exception is PathTooLongException)
            {
                return false;
            }

            return exception is IOException || exception is UnauthorizedAccessException;
        }

        private DiagnosticOperationToken BeginObservation(
            SaveDataDomain domain,
            SaveDataLoadFileRole role)
        {
            try
            {
                return _observer.Begin(domain, role);
            }
            catch
            {
                // Falls back to the default token so that an observation failure never stops the
                // probe.
                return default;
            }
        }

        private void ObserveSuccess(
            DiagnosticOperationToken operation,
            int attempt,
            Exception firstFailure)
        {
            try
            {
                _observer.Succeeded(operation, attempt, firstFailure);
            }
            catch
            {
            }
        }

        private void ObserveFailure(
            DiagnosticOperationToken operation,
            int attempt,
            Exception exception)
        {
            try
            {
                _observer.Failed(operation, attempt, exception);
            }
            catch
            {
            }
        }
    }
}
