/*
 * Defines the version-1 error event record, the batch that groups events, and a value that pairs a
 * batch with its file path and raw bytes. Both records use opt-in JSON with explicit Order values,
 * so their fields serialize in a fixed sequence. Batch cloning calls each event's virtual Clone,
 * so any version-2 events in the list get their deep-copying override.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;

namespace Telemetry
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class ErrorTelemetryEventV1
    {
        [JsonProperty("fileType", Order = 0)] public string fileType;
        [JsonProperty("schemaVersion", Order = 1)] public int schemaVersion;
        [JsonProperty("errorId", Order = 2)] public string errorId;
        [JsonProperty("occurredAtUtc", Order = 3)] public string occurredAtUtc;
        [JsonProperty("logType", Order = 4)] public string logType;
        [JsonProperty("fingerprint", Order = 5)] public string fingerprint;
        [JsonProperty("message", Order = 6)] public string message;
        [JsonProperty("stackTrace", Order = 7)] public string stackTrace;
        [JsonProperty("occurrenceCount", Order = 8)] public int occurrenceCount;
        [JsonProperty("firstOccurredAtUtc", Order = 9)] public string firstOccurredAtUtc;
        [JsonProperty("lastOccurredAtUtc", Order = 10)] public string lastOccurredAtUtc;
        [JsonProperty("appVersion", Order = 11)] public string appVersion;
        [JsonProperty("unityVersion", Order = 12)] public string unityVersion;
        [JsonProperty("buildVariant", Order = 13)] public string buildVariant;
        [JsonProperty("isDevelopmentBuild", Order = 14)] public bool isDevelopmentBuild;
        [JsonProperty("runId", Order = 15)] public string runId;
        [JsonProperty("sceneName", Order = 16)] public string sceneName;
        [JsonProperty("modDetected", Order = 17)] public bool modDetected;
        [JsonProperty("modDetectionVersion", Order = 18)] public int modDetectionVersion;

        /// <summary>
        /// A shallow copy is complete here because every field is a string, int or bool, and
        /// strings are immutable. Subclasses that add reference-type sections override this method.
        /// </summary>
        internal virtual ErrorTelemetryEventV1 Clone() { return (ErrorTelemetryEventV1)MemberwiseClone(); }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class ErrorTelemetryBatchV1
    {
        [JsonProperty("fileType", Order = 0)] public string fileType;
        [JsonProperty("schemaVersion", Order = 1)] public int schemaVersion;
        [JsonProperty("batchId", Order = 2)] public string batchId;
        [JsonProperty("createdAtUtc", Order = 3)] public string createdAtUtc;

        /// <summary>
        /// The list is typed to the base class, so it can also hold version-2 events. The
        /// initializer makes a new batch start with an empty list rather than null.
        /// </summary>
        [JsonProperty("events", Order = 4)] public List<ErrorTelemetryEventV1> events = new List<ErrorTelemetryEventV1>();

        internal ErrorTelemetryBatchV1 Clone()
        {
            ErrorTelemetryBatchV1 copy = (ErrorTelemetryBatchV1)MemberwiseClone();
            // A new list is assigned before the null check, so the copy's events is never null,
            // even when the source's is.
            copy.events = new List<ErrorTelemetryEventV1>();
            if (events == null)
                return copy;
            foreach (ErrorTelemetryEventV1 telemetryEvent in events)
                copy.events.Add(telemetryEvent != null ? telemetryEvent.Clone() : null);
            return copy;
        }
    }

    /// <summary>
    /// Holds references only: BodyBytes and Batch are not copied, so changes made through them are
    /// seen by every holder of this value.
    /// </summary>
    internal readonly struct ErrorTelemetryBatchFile
    {
        internal string FilePath { get; }
        internal byte[] BodyBytes { get; }
        internal ErrorTelemetryBatchV1 Batch { get; }

        internal ErrorTelemetryBatchFile(string filePath, byte[] bodyBytes, ErrorTelemetryBatchV1 batch)
        {
            FilePath = filePath;
            BodyBytes = bodyBytes;
            Batch = batch;
        }
    }
}
