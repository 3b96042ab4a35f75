using Newtonsoft.Json;

namespace Telemetry
{
    /// <summary>
    /// The upload state file: when the last upload attempt started.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class ErrorTelemetryUploadStateV1
    {
        [JsonProperty("fileType", Order = 0)] public string fileType;
        [JsonProperty("schemaVersion", Order = 1)] public int schemaVersion;
        [JsonProperty("lastAttemptAtUtc", Order = 2)] public string lastAttemptAtUtc;
    }
}
