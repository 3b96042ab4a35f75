/*
 * Sets the remote telemetry policy limits: a policy is capped at 65536 bytes (64 × 1024), and a
 * worker batch at 8 runs and 524288 bytes (512 × 1024).
 */
using System;
using Newtonsoft.Json;

namespace Telemetry
{
    internal static class TelemetryRemotePolicySchema
    {
        internal const string FileType = "LazyWitchFactory.TelemetryPolicy";
        internal const int Version = 1;
        internal const int MaximumPolicyBytes = 64 * 1024;
        internal const int WorkerMaximumRunsPerBatch = 8;
        internal const int WorkerMaximumBatchPayloadBytes = 512 * 1024;
    }
}
