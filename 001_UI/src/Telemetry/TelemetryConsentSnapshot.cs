using System;

namespace Telemetry
{
    /// <summary>
    /// The player's recorded choice. The default value means no decision and not enabled, so a
    /// failed read can never be taken as consent.
    /// </summary>
    internal readonly struct TelemetryConsentSnapshot
    {
        internal bool HasDecision { get; }
        internal bool IsEnabled { get; }
        /// <summary>
        /// Set only while enabled: when the current consent window began.
        /// </summary>
        internal DateTimeOffset? EnabledAtUtc { get; }

        internal TelemetryConsentSnapshot(bool hasDecision, bool isEnabled, DateTimeOffset? enabledAtUtc)
        {
            HasDecision = hasDecision;
            IsEnabled = isEnabled;
            EnabledAtUtc = enabledAtUtc;
        }
    }
}
