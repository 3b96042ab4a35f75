/*
 * Decides when a daily error-telemetry upload attempt may run, by adding a fixed settle delay and
 * a per-installation jitter to a start time and then comparing the time since the last attempt
 * with an interval. The jitter comes from a SHA-256 hash of the installation id, so one
 * installation always gets the same offset while different installations spread their attempts
 * apart. The overloads without an interval or jitter bound fall back to the 24-hour interval and
 * the 1800-second cap.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telemetry
{
    internal static class ErrorTelemetryUploadSchedule
    {
        internal static readonly TimeSpan TitleStableDelay = TimeSpan.FromSeconds(30);
        internal static readonly TimeSpan DailyInterval = TimeSpan.FromHours(24);
        /// <summary>
        /// Upper bound in seconds for any jitter, whatever maximum a caller passes.
        /// </summary>
        private const uint JitterRangeSeconds = 1800u;

        internal static TimeSpan GetDeterministicJitter(string installationId)
        {
            return GetDeterministicJitter(installationId, TimeSpan.FromSeconds(JitterRangeSeconds));
        }

        /// <summary>
        /// Returns zero for a non-positive maximum; otherwise the first four hash bytes, read
        /// little-endian as an unsigned value, are reduced modulo a range of ceil(maximum seconds)
        /// clamped to 1..1800. A 24-hour maximum gives a range of 1800, so the jitter falls in
        /// 0..1799 seconds; a 10-second maximum gives 0..9 seconds.
        /// </summary>
        internal static TimeSpan GetDeterministicJitter(string installationId, TimeSpan maximumJitter)
        {
            if (maximumJitter <= TimeSpan.Zero)
                return TimeSpan.Zero;

            using (SHA256 sha = SHA256.Create())
            {
                // A null id hashes as the empty string; the strict encoder throws on an unpaired
                // surrogate instead of substituting a replacement character.
                byte[] hash = sha.ComputeHash(StrictUtf8.GetBytes(installationId ?? string.Empty));
                int raw = hash[0] | (hash[1] << 8) | (hash[2] << 16) | (hash[3] << 24);
                uint range = (uint)Math.Max(1.0, Math.Min(JitterRangeSeconds, Math.Ceiling(maximumJitter.TotalSeconds)));
                return TimeSpan.FromSeconds((uint)raw % range);
            }
        }

        internal static bool IsDailyAttemptDue(
            DateTimeOffset utcNow,
            DateTimeOffset runtimeStartedAtUtc,
            DateTimeOffset? lastAttemptAtUtc,
            string installationId)
        {
            return IsDailyAttemptDue(
                utcNow,
                runtimeStartedAtUtc,
                lastAttemptAtUtc,
                installationId,
                DailyInterval);
        }

        /// <summary>
        /// A non-positive interval never counts as due. Example: start 12:00:00 and jitter 600 s
        /// open the window at 12:10:30; from then on the attempt is due if there was no earlier
        /// attempt, or if at least the interval has passed since the last one.
        /// </summary>
        internal static bool IsDailyAttemptDue(
            DateTimeOffset utcNow,
            DateTimeOffset runtimeStartedAtUtc,
            DateTimeOffset? lastAttemptAtUtc,
            string installationId,
            TimeSpan attemptInterval)
        {
            if (attemptInterval <= TimeSpan.Zero)
                return false;

            DateTimeOffset now = utcNow.ToUniversalTime();
            DateTimeOffset windowStart = runtimeStartedAtUtc.ToUniversalTime()
                + TitleStableDelay
                + GetDeterministicJitter(installationId, attemptInterval);
            if (now < windowStart)
                return false;

            return !lastAttemptAtUtc.HasValue
                || now - lastAttemptAtUtc.Value.ToUniversalTime() >= attemptInterval;
        }

        /// <summary>
        /// Constructed with throwOnInvalidBytes set to true and no byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    }
}
