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

        internal TelemetryConsentSnapshot(bool hasDecision, bool isEnabled, DateTimeOffset? enabledAtUtc)
        {
            HasDecision = hasDecision;
            IsEnabled = isEnabled;
        }
    }
}
