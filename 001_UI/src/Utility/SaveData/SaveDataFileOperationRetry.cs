/*
 * Runs a file operation and, when it fails with a transient access error, retries it up to two
 * more times, waiting 10 ms and then 25 ms. The void overload wraps the action as a function
 * returning true and hands it to the generic overload. The generic overload can run a check before
 * each retry and can take a replacement for the delay.
 */
#nullable enable
using System;
using System.Threading;

namespace Utility.SaveData
{
    internal static class SaveDataFileOperationRetry
    {
        private static readonly int[] RetryDelayMilliseconds = { 10, 25 };

        internal static void Execute(
            Action operation,
            Action? validateBeforeRetry = null,
            Action<int>? delay = null)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            Execute(() =>
            {
                operation();
                return true;
            }, validateBeforeRetry, delay);
        }

        internal static T Execute<T>(
            Func<T> operation,
            Action? validateBeforeRetry = null,
            Action<int>? delay = null)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            delay ??= Thread.Sleep;

            // Example trace: a failure on attempt 0 waits 10 ms and a failure on attempt 1 waits
            // 25 ms. A failure on attempt 2 fails the filter because 2 is not less than 2, so it
            // propagates to the caller.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        // This runs inside the try, so a transient exception thrown by the check
                        // also uses up a retry, the same as a failed operation.
                        validateBeforeRetry?.Invoke();
                    }
                    return operation();
                }
                catch (Exception exception) when (
                    attempt < RetryDelayMilliseconds.Length &&
                    SaveDataPersistenceFailure.IsTransientFileAccessFailure(exception))
                {
                    delay(RetryDelayMilliseconds[attempt]);
                }
            }
        }
    }
}
