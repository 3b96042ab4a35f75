/*
 * Decides whether a failed file replace may be retried and how long to wait first: only Windows
 * IOExceptions with one of three lock-related HResults qualify, and callers take delays by index
 * from zero up to RetryCount minus one.
 */
using System;
using System.IO;

namespace RunHistory
{
    internal static class RunLifecycleReplaceRetry
    {
        private static readonly int[] DELAY_MILLISECONDS = { 10, 25 };

        internal static int RetryCount => DELAY_MILLISECONDS.Length;

        internal static int GetDelayMilliseconds(int retryIndex)
        {
            // Index 0 gives 10 ms and index 1 gives 25 ms; any other index throws
            // IndexOutOfRangeException.
            return DELAY_MILLISECONDS[retryIndex];
        }

        internal static bool IsRetryable(Exception exception, bool isWindows)
        {
            if (!isWindows || exception is not IOException ioException)
            {
                return false;
            }

            const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
            const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);
            const int ERROR_UNABLE_TO_REMOVE_REPLACED = unchecked((int)0x80070497);
            int errorCode = ioException.HResult;
            return errorCode == ERROR_SHARING_VIOLATION
                || errorCode == ERROR_LOCK_VIOLATION
                || errorCode == ERROR_UNABLE_TO_REMOVE_REPLACED;
        }
    }
}
