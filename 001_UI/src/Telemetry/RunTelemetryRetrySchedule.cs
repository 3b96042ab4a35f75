using System;
using System.Security.Cryptography;
using System.Text;

namespace Telemetry
{
    /// <summary>
    /// Calculates bounded device-specific retry skew without changing the upload
    /// body, sampling identity, or the persistent outbox payload.
    /// </summary>
    internal static class RunTelemetryRetrySchedule
    {
        static readonly UTF8Encoding UTF8 = new UTF8Encoding(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        /// <summary>
        /// Returns stable bounded jitter for this installation and consecutive failure
        /// number. If the installation identity is unavailable, retry without jitter
        /// rather than deriving skew from an unstable device or user attribute.
        /// </summary>
        internal static TimeSpan GetJitter(
            string installationId,
            int failureNumber,
            TimeSpan maximumJitter)
        {
            // Blank identity or a non-positive maximum gives zero jitter, not an error.
            if (string.IsNullOrWhiteSpace(installationId) ||
                maximumJitter <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            // The newline separates identity from failure number, so for example "a1" with failure
            // 2 and "a" with failure 12 hash different inputs.
            byte[] input = UTF8.GetBytes(
                installationId + "\n" + failureNumber.ToString());
            using (var hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(input);
                // Little-endian read of the first four digest bytes.
                uint firstWord =
                    (uint)digest[0] |
                    ((uint)digest[1] << 8) |
                    ((uint)digest[2] << 16) |
                    ((uint)digest[3] << 24);

                // Adding 1 makes the maximum itself reachable: 30 s gives a window of 30001, so
                // jitter ranges over 0 to 30000 ms.
                ulong windowMilliseconds =
                    (ulong)Math.Floor(maximumJitter.TotalMilliseconds) + 1UL;
                long jitterMilliseconds =
                    (long)(firstWord % windowMilliseconds);
                return TimeSpan.FromMilliseconds(jitterMilliseconds);
            }
        }
    }
}
