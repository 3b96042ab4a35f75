/*
 * Declares the JSON shapes used by the telemetry stores: the client context record shared by
 * context sidecars and outbox files, the pending outbox record and the sent receipt. Each uses
 * opt-in serialization with a fixed property order, so only attributed fields are written, and
 * equal values serialize to equal text.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Telemetry
{
    /// <summary>
    /// Required.Always makes a missing property, or one set to null, fail deserialization.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTelemetryClientContextV1
    {
        [JsonProperty("installationId", Order = 0, Required = Required.Always)]
        public string installationId;

        [JsonProperty("modDetected", Order = 1, Required = Required.Always)]
        public bool modDetected;

        [JsonProperty("modDetectionVersion", Order = 2, Required = Required.Always)]
        public int modDetectionVersion;

        [JsonProperty("buildVariant", Order = 3, Required = Required.Always)]
        public string buildVariant;

        [JsonProperty("appVersion", Order = 4, Required = Required.Always)]
        public string appVersion;

        [JsonProperty("steamAppId", Order = 5, Required = Required.Always)]
        public uint steamAppId;

        [JsonProperty("developmentBuild", Order = 6, Required = Required.Always)]
        public bool developmentBuild;

        /// <summary>
        /// steamBuildId is the only optional field. A file without it reads as 0, and the context
        /// store's finalization carries that 0 forward unchanged.
        /// </summary>
        [JsonProperty("steamBuildId", Order = 7)]
        public int steamBuildId;
    }

    /// <summary>
    /// payloadBase64 holds the projected body, and payloadSha256 holds its lowercase hex digest,
    /// which the outbox store recomputes and compares on every read.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTelemetryOutboxV1
    {
        [JsonProperty("fileType", Order = 0, Required = Required.Always)]
        public string fileType;

        [JsonProperty("schemaVersion", Order = 1, Required = Required.Always)]
        public int schemaVersion;

        [JsonProperty("runId", Order = 2, Required = Required.Always)]
        public string runId;

        [JsonProperty("payloadSha256", Order = 3, Required = Required.Always)]
        public string payloadSha256;

        [JsonProperty("createdAtUtc", Order = 4, Required = Required.Always)]
        public string createdAtUtc;

        [JsonProperty("clientContext", Order = 5, Required = Required.Always)]
        public RunTelemetryClientContextV1 clientContext;

        [JsonProperty("payloadBase64", Order = 6, Required = Required.Always)]
        public string payloadBase64;
    }

    /// <summary>
    /// Stores the hash but not the body, so a later enqueue of the same run is checked against the
    /// hash alone.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTelemetryReceiptV1
    {
        [JsonProperty("fileType", Order = 0, Required = Required.Always)]
        public string fileType;

        [JsonProperty("schemaVersion", Order = 1, Required = Required.Always)]
        public int schemaVersion;

        [JsonProperty("runId", Order = 2, Required = Required.Always)]
        public string runId;

        [JsonProperty("payloadSha256", Order = 3, Required = Required.Always)]
        public string payloadSha256;

        [JsonProperty("acceptedAtUtc", Order = 4, Required = Required.Always)]
        public string acceptedAtUtc;
    }
}
