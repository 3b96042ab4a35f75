/*
 * Defines the outcomes of reading telemetry consent as missing, valid, invalid or I/O failure,
 * plus the consent file type tag and version 1.
 */
using System;
using Newtonsoft.Json;

namespace Telemetry
{
    internal enum TelemetryConsentReadStatus
    {
        Missing,
        Valid,
        Invalid,
        IoFailure
    }

    internal static class TelemetryConsentSchema
    {
        internal const string FileType = "LazyWitchFactory.TelemetryConsent";
        internal const int Version = 1;
    }
}
