/*
 * Picks the error telemetry transport: a local-only one when storage is isolated, otherwise a
 * networked one built from baseUrl.
 */
using Utility.SaveData;

namespace Telemetry;

internal static class ErrorTelemetryTransportFactory {
    internal static IErrorTelemetryTransport Create(string baseUrl) {
        return ApplicationStorageContext.IsIsolated
            ? new LocalOnlyErrorTelemetryTransport()
            : new ErrorTelemetryTransport(baseUrl);
    }
}
