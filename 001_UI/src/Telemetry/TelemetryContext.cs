/*
 * Defines the JSON form of a run telemetry context record with Newtonsoft opt-in serialization, so
 * only attributed fields are written, in Order. Version 1 fields are Required.Always, so they must
 * be present and non-null when read, and version 2 adds finalizedAtUtc at order 5.
 */
using Newtonsoft.Json;

namespace Telemetry
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class RunTelemetryContextV1
    {
        [JsonProperty("fileType", Order = 0, Required = Required.Always)]
        public string fileType;

        [JsonProperty("schemaVersion", Order = 1, Required = Required.Always)]
        public int schemaVersion;

        [JsonProperty("runId", Order = 2, Required = Required.Always)]
        public string runId;

        [JsonProperty("capturedAtUtc", Order = 3, Required = Required.Always)]
        public string capturedAtUtc;

        [JsonProperty("clientContext", Order = 4, Required = Required.Always)]
        public RunTelemetryClientContextV1 clientContext;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTelemetryContextV2 : RunTelemetryContextV1
    {
        /// <summary>
        /// AllowNull means the property must appear in the JSON but may be null.
        /// </summary>
        [JsonProperty("finalizedAtUtc", Order = 5, Required = Required.AllowNull)]
        public string finalizedAtUtc;
    }
}
