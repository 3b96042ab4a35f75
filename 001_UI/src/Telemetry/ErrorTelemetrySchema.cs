/*
 * Holds the version 1 Error Telemetry constants: file type names, accepted log types, and the
 * size, count and time limits used by the telemetry code.
 */
using System;

namespace Telemetry
{
    /// <summary>
    /// Process-scoped Error Telemetry constants.
    /// </summary>
    internal static class ErrorTelemetrySchema
    {
        internal const string EventFileType = "LazyWitchFactory.Error";
        internal const string BatchFileType = "LazyWitchFactory.ErrorBatch";
        /// <summary>
        /// The codec reports inputs that declare a higher version as FutureSchema, not as invalid.
        /// </summary>
        internal const int Version = 1;

        internal const string LogTypeError = "Error";
        internal const string LogTypeAssert = "Assert";
        internal const string LogTypeException = "Exception";

        internal const int MaximumMessageBytes = 4096;
        internal const int MaximumStackTraceBytes = 16384;
        /// <summary>
        /// Limits are in UTF-8 bytes: 32 KiB per event and 128 KiB per batch.
        /// </summary>
        internal const int MaximumEventBytes = 32768;
        internal const int MaximumBatchBytes = 131072;
        internal const int MaximumEventsPerBatch = 20;
        internal const int MaximumPendingEvents = 200;
        internal const long MaximumPendingBytes = 5242880;
        /// <summary>
        /// Timestamps up to ten minutes ahead of the validating clock are tolerated.
        /// </summary>
        internal static readonly TimeSpan FutureTimestampTolerance = TimeSpan.FromMinutes(10);
    }
}
