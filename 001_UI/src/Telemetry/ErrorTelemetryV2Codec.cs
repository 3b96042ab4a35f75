/*
 * Turns version-2 error telemetry events and batches into compact UTF-8 JSON under hard byte
 * limits, and checks and reads such JSON back into objects. Every write goes through a size-capped
 * stream. The result is parsed again with duplicate keys rejected and depth limited to 16. Each
 * block is then checked for its exact key set, its integer ranges and its fixed-length arrays. The
 * shared core fields are also copied into a schema-1 object and passed to ErrorTelemetryCodec, so
 * the version-1 rules still apply. Outcome records (recordKind 1) use a smaller 1024-byte shape,
 * and batches store each distinct environment once and point to it by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    internal static class ErrorTelemetryV2Codec
    {
        /// <summary>
        /// The 19 fields shared with schema 1. Version-2 roots must carry exactly these keys plus
        /// recordKind, environment, context, operation and detail. They are also the keys copied
        /// into the schema-1 objects handed to ErrorTelemetryCodec.
        /// </summary>
        internal const string CoreKeys = "fileType,schemaVersion,errorId,occurredAtUtc,logType,fingerprint,message,stackTrace,occurrenceCount,firstOccurredAtUtc,lastOccurredAtUtc,appVersion,unityVersion,buildVariant,isDevelopmentBuild,runId,sceneName,modDetected,modDetectionVersion";
        /// <summary>
        /// Each key list gives the exact property set that Exact accepts for one block. Order is
        /// not enforced; only the count and the presence of each name are checked.
        /// </summary>
        private const string EnvironmentKeys = "collector,steamBuildId,manifestId,platform,osStatus,osMajor,osMinor,osBuild,architecture,backend,ramBand,graphicsMemoryBand,graphicsStatus,graphicsApi,featureLevel,vendorId,deviceId,deviceEpoch,driverStatus,driverSource,driverVersion";
        private const string ContextKeys = "launchId,firstSequence,lastSequence,uptimeMs,observedMs,phase,locale,focus,pause,screen,audio,video,memory,font,memoryObservedMs,coverage,dropped,markers";
        private const string OperationKeys = "domain,kind,stage,id,parentId,generation,attempt,threadRole,resourceId,flags,count,status,causes";
        private const string DetailKeys = "markers,parserVersion,nativeKind,nativeValues,probeId,probeStatus,probeValues";
        /// <summary>
        /// The only properties an outcome record may have. launchId, sequence and uptimeMs are
        /// lifted out of the context to the top level, and environment and detail are left out.
        /// </summary>
        private const string OutcomeKeys = "fileType,schemaVersion,errorId,occurredAtUtc,appVersion,unityVersion,buildVariant,isDevelopmentBuild,modDetected,modDetectionVersion,recordKind,launchId,sequence,uptimeMs,operation";
        /// <summary>
        /// 2^53 - 1 = 9007199254740991, the largest integer a double holds exactly. It is the upper
        /// bound for counters, times and IDs.
        /// </summary>
        private const long MaximumSafeInteger = (1L << 53) - 1L;
        /// <summary>
        /// A new serializer is built on every access. DateParseHandling.None keeps timestamp
        /// strings as strings, nulls are written out so exact key sets survive, and MaxDepth
        /// matches Parse.
        /// </summary>
        private static JsonSerializer Serializer
        {
            get
            {
                return JsonSerializer.Create(new JsonSerializerSettings
                {
                    Culture = CultureInfo.InvariantCulture,
                    DateParseHandling = DateParseHandling.None,
                    NullValueHandling = NullValueHandling.Include,
                    MaxDepth = 16
                });
            }
        }

        /// <summary>
        /// Uses the event's own buildVariant as the expected variant and the current time. A null
        /// event serializes as JSON null, which Parse rejects because it is not an object.
        /// </summary>
        internal static byte[] SerializeEvent(ErrorTelemetryEventV2 value)
        {
            return SerializeEvent(value, value != null ? value.buildVariant : null, DateTimeOffset.UtcNow);
        }

        private static byte[] SerializeEvent(ErrorTelemetryEventV2 value, string variant, DateTimeOffset now)
        {
            if (value != null && value.recordKind == 1)
            {
                // Projects the outcome shape in OutcomeKeys order, capped at 1024 bytes. A null
                // context gives a null launchId and a sequence of 0, which ValidateOutcome then
                // rejects (it needs a UUID and a sequence of at least 1).
                var outcome = WriteBounded(writer => Serializer.Serialize(writer, new
                {
                    value.fileType,
                    value.schemaVersion,
                    value.errorId,
                    value.occurredAtUtc,
                    value.appVersion,
                    value.unityVersion,
                    value.buildVariant,
                    value.isDevelopmentBuild,
                    value.modDetected,
                    value.modDetectionVersion,
                    value.recordKind,
                    launchId = value.context != null ? value.context.launchId : null,
                    sequence = value.context != null ? value.context.firstSequence : 0L,
                    uptimeMs = value.context != null ? value.context.uptimeMs : 0L,
                    operation = value.operation
                }), 1024);
                // The outcome shape carries no occurrenceCount or detail, so the object must
                // already have the values the reader will rebuild: a count of 1 and no detail.
                Require(value.occurrenceCount == 1 && value.detail == null);
                ValidateOutcome(Parse(outcome, 1024), variant, now);
                return outcome;
            }

            // The whole object is written. ValidateEventRoot then demands exactly the 24 expected
            // root keys, so any extra or missing serialized property fails here.
            var bytes = WriteBounded(writer => Serializer.Serialize(writer, value), 32768);
            ValidateEventRoot(Parse(bytes, 32768), variant, now);
            return bytes;
        }

        internal static byte[] SerializeBatch(ErrorTelemetryBatchV1 batch)
        {
            // The first event's buildVariant becomes the expected variant for the whole batch. A
            // null or empty batch passes null, and the Require in the overload then throws.
            return SerializeBatch(batch, batch != null && batch.events != null && batch.events.Count > 0 ? batch.events.FirstOrDefault()?.buildVariant : null, DateTimeOffset.UtcNow);
        }

        private static byte[] SerializeBatch(ErrorTelemetryBatchV1 batch, string variant, DateTimeOffset now)
        {
            // A batch must hold 1 to 20 events and declare schemaVersion 2.
            Require(batch != null && batch.schemaVersion == 2 && batch.events != null && batch.events.Count >= 1 && batch.events.Count <= 20);
            // environments holds each distinct serialized environment once. byBytes maps its JSON
            // text to its index. ordinals gives each event's index, or -1 for an outcome, which
            // has no environment.
            var environments = new List<byte[]>();
            var byBytes = new Dictionary<string, int>(StringComparer.Ordinal);
            var ordinals = new int[batch.events.Count];
            var errorIds = new HashSet<string>(StringComparer.Ordinal);
            var cursor = 0;
            foreach (var item in batch.events)
            {
                var error = item as ErrorTelemetryEventV2;
                // An element that is not a version-2 event is reported with its own message rather
                // than the generic shape error.
                if (error == null) throw new InvalidDataException("MixedSchema");

                // errorIds must be unique within the batch, compared ordinally.
                Require(errorIds.Add(error.errorId));
                if (error.recordKind == 1)
                {
                    ordinals[cursor++] = -1;
                    continue;
                }

                // Two environments are shared only if their compact JSON is identical. Example:
                // events A, B, C where A and C serialize the same give environments [A, B] and
                // ordinals [0, 1, 0].
                var bytes = WriteBounded(writer => Serializer.Serialize(writer, error.environment), 1024);
                var key = UTF8.GetString(bytes);
                int ordinal;
                if (!byBytes.TryGetValue(key, out ordinal))
                {
                    ordinal = environments.Count;
                    byBytes.Add(key, ordinal);
                    environments.Add(bytes);
                }
                ordinals[cursor++] = ordinal;
            }

            return WriteBounded(writer =>
            {
                writer.WriteStartObject();
                writer.WritePropertyName("fileType"); writer.WriteValue(batch.fileType);
                writer.WritePropertyName("schemaVersion"); writer.WriteValue(2);
                writer.WritePropertyName("batchId"); writer.WriteValue(batch.batchId);
                writer.WritePropertyName("createdAtUtc"); writer.WriteValue(batch.createdAtUtc);
                writer.WritePropertyName("environments"); writer.WriteStartArray();
                // The stored environment text is written raw. Each environment is checked when its
                // event goes through SerializeEvent below.
                foreach (var bytes in environments) writer.WriteRawValue(UTF8.GetString(bytes));
                writer.WriteEndArray();
                writer.WritePropertyName("events"); writer.WriteStartArray();
                for (var i = 0; i < batch.events.Count; i++)
                {
                    // Each event is serialized and validated on its own, so each keeps its
                    // 32768-byte cap (1024 for outcomes). Parse then turns it into an editable
                    // object.
                    var eventBytes = SerializeEvent((ErrorTelemetryEventV2)batch.events[i], variant, now);
                    var eventObject = Parse(eventBytes, 32768);
                    // The event's core is checked against this batch's header by the schema-1
                    // batch rules. Outcomes first get their missing core fields filled in by
                    // OutcomeCore.
                    ValidateEnvelope(batch.fileType, batch.batchId, batch.createdAtUtc, ordinals[i] < 0 ? OutcomeCore(eventObject) : eventObject, variant, now);
                    if (ordinals[i] >= 0)
                        eventObject.Property("environment").Replace(new JProperty("environmentRef", ordinals[i]));
                    eventObject.WriteTo(writer);
                }
                writer.WriteEndArray(); writer.WriteEndObject();
            }, 131072);
        }

        /// <summary>
        /// The out value is typed as ErrorTelemetryEventV1 but holds an ErrorTelemetryEventV2. Any
        /// exception, including parse, cast and binding errors, becomes Invalid with a fixed
        /// reason.
        /// </summary>
        internal static ErrorTelemetryReadStatus TryDeserializeEvent(byte[] bytes, string variant, DateTimeOffset now, out ErrorTelemetryEventV1 value, out string reason)
        {
            value = null;
            try
            {
                var root = Parse(bytes, 32768);
                ValidateEventRoot(root, variant, now);
                // An outcome has no full body to bind, so ReadOutcome rebuilds one. Other events
                // bind directly.
                value = root.Value<int>("recordKind") == 1 ? ReadOutcome(root) : root.ToObject<ErrorTelemetryEventV2>(Serializer);
                reason = string.Empty; return ErrorTelemetryReadStatus.Valid;
            }
            catch { reason = "InvalidV2Event"; return ErrorTelemetryReadStatus.Invalid; }
        }

        internal static ErrorTelemetryReadStatus TryDeserializeBatch(byte[] bytes, string variant, DateTimeOffset now, out ErrorTelemetryBatchV1 value, out string reason)
        {
            value = null;
            try
            {
                // The whole batch is validated before any event is built, so a batch is either
                // fully read or reported Invalid with a null value.
                var root = Parse(bytes, 131072);
                ValidateBatchRoot(root, variant, now);
                value = new ErrorTelemetryBatchV1
                {
                    fileType = root.Value<string>("fileType"), schemaVersion = 2,
                    batchId = root.Value<string>("batchId"), createdAtUtc = root.Value<string>("createdAtUtc")
                };
                foreach (JObject wire in (JArray)root["events"])
                    value.events.Add(wire.Value<int>("recordKind") == 1 ? (ErrorTelemetryEventV1)ReadOutcome(wire) : Expand(wire, (JArray)root["environments"]).ToObject<ErrorTelemetryEventV2>(Serializer));
                reason = string.Empty; return ErrorTelemetryReadStatus.Valid;
            }
            catch { reason = "InvalidV2Batch"; return ErrorTelemetryReadStatus.Invalid; }
        }

        /// <summary>
        /// Runs the full serialization and throws away the bytes. True means SerializeEvent would
        /// succeed for this variant and time.
        /// </summary>
        internal static bool TryValidateEvent(ErrorTelemetryEventV2 value, string variant, DateTimeOffset now, out string reason)
        {
            try { SerializeEvent(value, variant, now); reason = string.Empty; return true; } catch { reason = "InvalidV2Event"; return false; }
        }

        internal static bool TryValidateBatch(ErrorTelemetryBatchV1 value, string variant, DateTimeOffset now, out string reason)
        {
            try { SerializeBatch(value, variant, now); reason = string.Empty; return true; } catch { reason = "InvalidV2Batch"; return false; }
        }

        /// <summary>
        /// Repairs a new capture block by block so each block passes its own validator. A bad
        /// environment is replaced by defaults with failed statuses. A bad context is first retried
        /// with its markers cleared, and only then replaced by an empty one. A bad operation or
        /// detail is dropped. Core fields are not touched.
        /// </summary>
        internal static void PrepareNewCapture(ErrorTelemetryEventV2 value, string launchId, DiagnosticCapture capture)
        {
            var substituted = false;
            if (!ValidBlock(value.environment, Environment, 1024))
            {
                value.environment = new DiagnosticEnvironment
                {
                    osStatus = DiagnosticProviderStatus.Failed,
                    graphicsStatus = DiagnosticProviderStatus.Failed,
                    driverStatus = DiagnosticProviderStatus.Failed
                };
                substituted = true;
            }
            if (!ValidBlock(value.context, Context, 1024))
            {
                // Clearing the markers keeps the rest of the context when the markers alone broke
                // it, for example more than 8 markers or the 1024-byte cap.
                if (value.context != null) { value.context.markers = Array.Empty<long[]>(); }
                if (!ValidBlock(value.context, Context, 1024))
                {
                    // A null context also lands here, because ValidBlock fails on JSON null. The
                    // fresh context is pinned to the capture's sequence and uptime.
                    value.context = ErrorDiagnosticCollector.EmptyContext(launchId);
                    value.context.firstSequence = value.context.lastSequence = capture.sequence;
                    value.context.uptimeMs = capture.uptimeMs;
                }
                substituted = true;
            }
            // A null operation or detail is allowed; only a non-null block that fails is dropped.
            if (value.operation != null && !ValidBlock(value.operation, Operation, 1024))
            {
                value.operation = null;
                substituted = true;
            }
            if (value.detail != null && !ValidBlock(value.detail, Detail, 4096))
            {
                value.detail = null;
                substituted = true;
            }
            // Coverage bit value 4 marks that at least one block was substituted or dropped.
            if (substituted) value.context.coverage |= 4;
        }

        /// <summary>
        /// Serializes one block on its own under the cap, parses it (it must be an object) and runs
        /// the validator. Any exception counts as invalid.
        /// </summary>
        private static bool ValidBlock(object value, Action<JToken> validate, int maximum)
        {
            try
            {
                var bytes = WriteBounded(writer => Serializer.Serialize(writer, value), maximum);
                validate(Parse(bytes, maximum));
                return true;
            }
            catch { return false; }
        }

        private static void ValidateEventRoot(JObject root, string variant, DateTimeOffset now)
        {
            // Outcome records have a different shape and are checked only by ValidateOutcome.
            if (root.Value<int>("recordKind") == 1) { ValidateOutcome(root, variant, now); return; }
            Exact(root, CoreKeys + ",recordKind,environment,context,operation,detail");
            // Integers are required for schemaVersion, occurrenceCount and modDetectionVersion.
            // Booleans are required for isDevelopmentBuild and modDetected. Every other core key
            // must be a string. runId and sceneName are skipped here because they must be null.
            foreach (var key in CoreKeys.Split(','))
                if (key != "runId" && key != "sceneName")
                    Require(root[key].Type == (key == "schemaVersion" || key == "occurrenceCount" || key == "modDetectionVersion" ? JTokenType.Integer : key == "isDevelopmentBuild" || key == "modDetected" ? JTokenType.Boolean : JTokenType.String));
            Require(root.Value<int>("schemaVersion") == 2 && root["schemaVersion"].Type == JTokenType.Integer);
            {
                // The core fields are cloned with schemaVersion set to 1 and read by the schema-1
                // codec with the same variant and time, so all version-1 field rules also bind
                // version-2 events.
                var standard = new JObject();
                foreach (var key in CoreKeys.Split(',')) standard[key] = root[key].DeepClone();
                standard["schemaVersion"] = 1;
                ErrorTelemetryEventV1 ignored; string ignoredReason;
                Require(ErrorTelemetryCodec.TryDeserializeEvent(Bytes(standard, 32768), variant, now, out ignored, out ignoredReason) == ErrorTelemetryReadStatus.Valid);
            }
            // Version 2 requires runId and sceneName to be null.
            Require(root["runId"].Type == JTokenType.Null && root["sceneName"].Type == JTokenType.Null);
            Integer(root["recordKind"], 0, 1); Environment(root["environment"]); Context(root["context"]);
            if (root["operation"].Type != JTokenType.Null) Operation(root["operation"]);
            if (root["detail"].Type != JTokenType.Null) Detail(root["detail"]);
            if (root.Value<int>("recordKind") == 1)
            {
                Require(root["operation"].Type == JTokenType.Object && root.Value<int>("occurrenceCount") == 1);
                Require(root["detail"].Type == JTokenType.Null);
            }
            // A batch event reaches this check with its environment inlined, so the 32768-byte cap
            // is measured after expansion.
            Bytes(root, 32768);
        }

        private static void ValidateBatchRoot(JObject root, string variant, DateTimeOffset now)
        {
            // On the wire a batch is exactly these six keys. The environments array may hold 0 to
            // 20 entries, but never more than there are events.
            Exact(root, "fileType,schemaVersion,batchId,createdAtUtc,environments,events");
            Require(root["schemaVersion"].Type == JTokenType.Integer && root.Value<int>("schemaVersion") == 2);
            var environments = root["environments"] as JArray; var events = root["events"] as JArray;
            Require(environments != null && environments.Count <= 20 && events != null && events.Count >= 1 && events.Count <= 20 && environments.Count <= events.Count);
            foreach (var environment in environments) Environment(environment);
            // errorIds catches duplicates across both outcomes and full events. used collects
            // every referenced environment index.
            var errorIds = new HashSet<string>(StringComparer.Ordinal); var used = new HashSet<int>();
            foreach (JObject wire in events)
            {
                // The foreach cast throws for a non-object element, and TryDeserializeBatch
                // catches it like any other shape failure.
                if (wire.Value<int>("recordKind") == 1)
                {
                    ValidateOutcome(wire, variant, now);
                    Require(errorIds.Add(wire.Value<string>("errorId")));
                    ValidateEnvelope(root.Value<string>("fileType"), root.Value<string>("batchId"), root.Value<string>("createdAtUtc"), OutcomeCore(wire), variant, now);
                    continue;
                }
                // The wire form of a full event is the root key set with environment replaced by
                // environmentRef.
                Exact(wire, "fileType,schemaVersion,errorId,occurredAtUtc,logType,fingerprint,message,stackTrace,occurrenceCount,firstOccurredAtUtc,lastOccurredAtUtc,appVersion,unityVersion,buildVariant,isDevelopmentBuild,runId,sceneName,modDetected,modDetectionVersion,recordKind,environmentRef,context,operation,detail");
                // The index must fall in 0..Count-1. With no environments the upper bound is -1,
                // so a batch of outcomes only can have no full events.
                var ordinal = (int)Integer(wire["environmentRef"], 0, environments.Count - 1); used.Add(ordinal);
                var expanded = Expand(wire, environments);
                ValidateEventRoot(expanded, variant, now); Require(errorIds.Add(expanded.Value<string>("errorId")));
                ValidateEnvelope(root.Value<string>("fileType"), root.Value<string>("batchId"), root.Value<string>("createdAtUtc"), expanded, variant, now);
            }
            // Every stored environment must be referenced by at least one event, so unused entries
            // are rejected.
            Require(used.Count == environments.Count);
        }

        private static void ValidateOutcome(JObject root, string variant, DateTimeOffset now)
        {
            Exact(root, OutcomeKeys);
            // Integers are required for schemaVersion, modDetectionVersion, recordKind, sequence
            // and uptimeMs, booleans for the two flags, and strings for the rest. operation is
            // checked separately by Operation.
            foreach (var key in OutcomeKeys.Split(','))
                if (key != "operation")
                    Require(root[key].Type == (key == "schemaVersion" || key == "modDetectionVersion" || key == "recordKind" || key == "sequence" || key == "uptimeMs" ? JTokenType.Integer : key == "isDevelopmentBuild" || key == "modDetected" ? JTokenType.Boolean : JTokenType.String));
            Integer(root["schemaVersion"], 2, 2); Integer(root["recordKind"], 1, 1);
            Require(root["launchId"].Type == JTokenType.String && IsUuid(root.Value<string>("launchId")));
            // Outcomes are stricter than the general rules: sequence must be at least 1 (context
            // allows 0) and operation.id must be at least 1 (Operation allows 0).
            Integer(root["sequence"], 1, MaximumSafeInteger); Integer(root["uptimeMs"], 0, MaximumSafeInteger); Operation(root["operation"]); Integer(root["operation"]["id"], 1, MaximumSafeInteger);
            ErrorTelemetryEventV1 ignored; string ignoredReason;
            // The core rebuilt by OutcomeCore must pass the schema-1 reader. The record itself
            // must stay within 1024 bytes.
            Require(ErrorTelemetryCodec.TryDeserializeEvent(Bytes(OutcomeCore(root), 32768), variant, now, out ignored, out ignoredReason) == ErrorTelemetryReadStatus.Valid);
            Bytes(root, 1024);
        }

        /// <summary>
        /// Builds a 19-key schema-1 core. Keys that are present are cloned, and missing ones get
        /// fixed values: logType "Error", 64 zero characters as fingerprint, a fixed message, an
        /// empty stack trace, count 1, and both first and last times copied from occurredAtUtc.
        /// runId and sceneName become null.
        /// </summary>
        private static JObject OutcomeCore(JObject root)
        {
            var core = new JObject();
            foreach (var key in CoreKeys.Split(','))
            {
                JToken copied;
                core[key] = root.TryGetValue(key, out copied)
                    ? copied.DeepClone()
                    : key == "logType" ? new JValue("Error") :
                    key == "fingerprint" ? new JValue(new string('0', 64)) :
                    key == "message" ? new JValue("Diagnostic operation outcome.") :
                    key == "stackTrace" ? new JValue(string.Empty) :
                    key == "occurrenceCount" ? new JValue(1L) :
                    key == "firstOccurredAtUtc" || key == "lastOccurredAtUtc" ? root["occurredAtUtc"].DeepClone() :
                    (JToken)JValue.CreateNull();
            }
            core["schemaVersion"] = 1;
            return core;
        }

        /// <summary>
        /// Turns an outcome back into a full event. The core fields include OutcomeCore's
        /// synthesized values, and the context is an empty one whose first and last sequence both
        /// equal the wire sequence. Environment and detail are not set from the JSON.
        /// </summary>
        private static ErrorTelemetryEventV2 ReadOutcome(JObject root)
        {
            var value = OutcomeCore(root).ToObject<ErrorTelemetryEventV2>(Serializer);
            value.schemaVersion = 2; value.recordKind = 1;
            value.context = ErrorDiagnosticCollector.EmptyContext(root.Value<string>("launchId"));
            value.context.firstSequence = value.context.lastSequence = root.Value<long>("sequence"); value.context.uptimeMs = root.Value<long>("uptimeMs");
            value.operation = root["operation"].ToObject<DiagnosticOperation>(Serializer);
            return value;
        }

        /// <summary>
        /// Wraps one event's core in a single-event schema-1 batch carrying this batch's header, so
        /// the version-1 batch rules for fileType, batchId and createdAtUtc, and for each event
        /// against them, also apply.
        /// </summary>
        private static void ValidateEnvelope(string fileType, string batchId, string createdAtUtc, JObject expanded, string variant, DateTimeOffset now)
        {
            var core = new JObject();
            foreach (var key in CoreKeys.Split(',')) { core[key] = expanded[key].DeepClone(); }
            core["schemaVersion"] = 1;
            ErrorTelemetryBatchV1 ignored; string reason;
            Require(ErrorTelemetryCodec.TryDeserializeBatch(Bytes(new JObject
            {
                ["fileType"] = fileType,
                ["schemaVersion"] = 1,
                ["batchId"] = batchId,
                ["createdAtUtc"] = createdAtUtc,
                ["events"] = new JArray(core)
            }, 131072), variant, now, out ignored, out reason) == ErrorTelemetryReadStatus.Valid);
        }

        private static JObject Expand(JObject wire, JArray environments)
        {
            // Works on a clone so the wire object is left unchanged. The environment is inlined at
            // the position environmentRef held.
            var expanded = (JObject)wire.DeepClone();
            var ordinal = (int)Integer(expanded["environmentRef"], 0, environments.Count - 1);
            expanded.Property("environmentRef").Replace(new JProperty("environment", environments[ordinal].DeepClone()));
            return expanded;
        }

        private static void Environment(JToken value)
        {
            Exact(value, EnvironmentKeys);
            // collector must be exactly 1. manifestId is either null or exactly 32 lowercase hex
            // characters.
            Integer(value["collector"], 1, 1); Integer(value["steamBuildId"], 0, int.MaxValue);
            var manifest = value["manifestId"]; Require(manifest.Type == JTokenType.Null || (manifest.Type == JTokenType.String && manifest.Value<string>().Length == 32 && manifest.Value<string>().All(IsLowerHex)));
            Integer(value["platform"], 0, 4); Integer(value["architecture"], 0, 4); Integer(value["backend"], 0, 2);
            // The OS numbers, the memory bands and the vendor, device and feature-level values
            // each accept -1 as well as their normal range.
            foreach (var key in new[] { "osMajor", "osMinor", "osBuild" }) Integer(value[key], -1, int.MaxValue);
            foreach (var key in new[] { "osStatus", "graphicsStatus", "driverStatus" }) Integer(value[key], 0, 6);
            foreach (var key in new[] { "ramBand", "graphicsMemoryBand" }) Integer(value[key], -1, 32);
            foreach (var key in new[] { "vendorId", "deviceId", "featureLevel" }) Integer(value[key], -1, 65535);
            Integer(value["graphicsApi"], 0, 6); Integer(value["deviceEpoch"], 0, int.MaxValue); Integer(value["driverSource"], 0, 1);
            // driverVersion is null or four integers, each 0..65535.
            if (value["driverVersion"].Type != JTokenType.Null) { Vector(value["driverVersion"], 4, 0, 65535); }
            // A driverStatus of 1 requires a driverVersion array, a driverSource of 1 and a
            // graphicsStatus of 1.
            if (value.Value<int>("driverStatus") == 1)
            {
                Require(value["driverVersion"].Type == JTokenType.Array && value.Value<int>("driverSource") == 1
                        && value.Value<int>("graphicsStatus") == 1);
            }
            Bytes(value, 1024);
        }

        private static void Context(JToken value)
        {
            Exact(value, ContextKeys);
            Require(value["launchId"].Type == JTokenType.String && IsUuid(value.Value<string>("launchId")));
            foreach (var key in new[] { "firstSequence", "lastSequence", "uptimeMs", "observedMs", "memoryObservedMs" }) Integer(value[key], 0, MaximumSafeInteger);
            // Order rules: firstSequence ≤ lastSequence, and both observedMs and memoryObservedMs
            // ≤ uptimeMs. For example, uptimeMs 5000 with observedMs 6000 fails.
            Require(value.Value<long>("firstSequence") <= value.Value<long>("lastSequence") && value.Value<long>("observedMs") <= value.Value<long>("uptimeMs")
                    && value.Value<long>("memoryObservedMs") <= value.Value<long>("uptimeMs"));
            Integer(value["phase"], 0, 8); Integer(value["locale"], 0, 32);
            Integer(value["focus"], 0, 2); Integer(value["pause"], 0, 2);
            Integer(value["coverage"], 0, int.MaxValue); Integer(value["dropped"], 0, int.MaxValue);
            // Fixed-length vectors are first checked against a broad range, then indices are
            // tightened one by one. Indices left unlisted keep only the broad range: screen[8],
            // audio[4], video[2], memory[3] and font[9].
            var screen = value["screen"]; Vector(screen, 9, -1, int.MaxValue);
            Integer(screen[0], -1, 3); Integer(screen[3], -1, 3);
            foreach (var index in new[] { 1, 2, 4, 5 }) Integer(screen[index], -1, 65536);
            Integer(screen[6], -1, 32); Integer(screen[7], -1, 15); Integer(screen[8], 0, int.MaxValue);
            var audio = value["audio"]; Vector(audio, 5, 0, int.MaxValue);
            Integer(audio[0], 0, 6); Integer(audio[1], 0, 768000); Integer(audio[2], 0, 8); Integer(audio[3], 0, 65536);
            var video = value["video"]; Vector(video, 4, 0, int.MaxValue); Integer(video[0], 0, 6); Integer(video[1], 0, 33); Integer(video[3], 0, 32);
            var memory = value["memory"]; Vector(memory, 4, -1, int.MaxValue); Integer(memory[0], 0, 6); Integer(memory[1], -1, 32); Integer(memory[2], -1, 32); Integer(memory[3], 0, int.MaxValue);
            var font = value["font"]; Vector(font, 10, 0, int.MaxValue); Integer(font[0], 0, 6); Integer(font[1], 0, 19); Integer(font[2], 0, 2);
            foreach (var index in new[] { 3, 4, 8 }) Integer(font[index], 0, 33);
            foreach (var index in new[] { 5, 6, 7 }) Integer(font[index], 0, 19);
            // At most 8 markers are allowed, and the whole context must fit in 1024 bytes.
            Markers(value["markers"], 8); Bytes(value, 1024);
        }

        private static void Operation(JToken value)
        {
            Exact(value, OperationKeys);
            Integer(value["domain"], 0, 7); Integer(value["kind"], 0, 17); Integer(value["stage"], 0, 32); Integer(value["id"], 0, MaximumSafeInteger); Integer(value["parentId"], 0, MaximumSafeInteger);
            foreach (var key in new[] { "generation", "attempt", "resourceId", "flags" }) Integer(value[key], 0, int.MaxValue);
            // count and status allow -1. threadRole is limited to 0..2.
            Integer(value["threadRole"], 0, 2); Integer(value["count"], -1, int.MaxValue); Integer(value["status"], -1, int.MaxValue);
            // causes is null or up to 4 pairs. Each pair holds two 32-bit integers, and the first
            // is limited to 0..9.
            if (value["causes"].Type != JTokenType.Null)
            {
                var causes = value["causes"] as JArray; Require(causes != null && causes.Count <= 4);
                foreach (JToken cause in (JArray)value["causes"]) { Vector(cause, 2, int.MinValue, int.MaxValue); Integer(cause[0], 0, 9); }
            }
            Bytes(value, 1024);
        }

        private static void Detail(JToken value)
        {
            Exact(value, DetailKeys);
            // Detail allows up to 32 markers, four times as many as context, and a 4096-byte cap.
            Markers(value["markers"], 32); Integer(value["parserVersion"], 0, 1);
            Integer(value["nativeKind"], 0, 6); Integer(value["probeId"], 0, 3); Integer(value["probeStatus"], 0, 6);
            foreach (var key in new[] { "nativeValues", "probeValues" })
            {
                // nativeValues and probeValues are each null or up to 16 integers between
                // int.MinValue and 2^53 - 1.
                if (value[key].Type != JTokenType.Null)
                {
                    var values = value[key] as JArray;
                    Require(values != null && values.Count <= 16);
                    foreach (JToken item in (JArray)value[key]) Integer(item, int.MinValue, MaximumSafeInteger);
                }
            }
            ValidateIncidentProbe(value); Bytes(value, 4096);
        }

        /// <summary>
        /// Applies only when probeId is 3. probeStatus 5 is then rejected and probeValues must be a
        /// non-empty array. Its first value, limited to 1..3, is cast to DiagnosticIncidentKind and
        /// sets the exact length and the ranges of the remaining values.
        /// </summary>
        private static void ValidateIncidentProbe(JToken value)
        {
            if (value.Value<int>("probeId") != 3) return;
            Require(value.Value<int>("probeStatus") != 5);
            Require(value["probeValues"] is JArray);
            var values = (JArray)value["probeValues"];
            Require(values.Count > 0);
            switch ((DiagnosticIncidentKind)(int)Integer(values[0], 1, 3))
            {
                case DiagnosticIncidentKind.ContentCorrelation:
                    Require(values.Count == 3);
                    Integer(values[1], 0, 64);
                    Integer(values[2], 0, 3);
                    break;
                case DiagnosticIncidentKind.AudioTransition:
                    Require(values.Count == 5);
                    Integer(values[1], 0, 2); Integer(values[2], -1, MaximumSafeInteger); Integer(values[3], 0, MaximumSafeInteger); Integer(values[4], 0, int.MaxValue);
                    break;
                case DiagnosticIncidentKind.GraphicsFault:
                    Require(values.Count == 8);
                    // Here values[3] may go up to uint.MaxValue (4294967295), wider than the int
                    // limit used elsewhere.
                    Integer(values[1], 0, int.MaxValue); Integer(values[2], 0, int.MaxValue); Integer(values[3], 0, uint.MaxValue); Integer(values[4], 0, 6);
                    foreach (var index in new[] { 5, 6, 7 }) Integer(values[index], -1, 32);
                    break;
            }
        }

        /// <summary>
        /// Each marker is four non-negative safe integers. Index 1 is limited to 0..7 and index 2
        /// to 0..32.
        /// </summary>
        private static void Markers(JToken value, int maximum)
        {
            var array = value as JArray; Require(array != null && array.Count <= maximum);
            foreach (JToken marker in (JArray)value)
            {
                Vector(marker, 4, 0, MaximumSafeInteger); Integer(marker[1], 0, 7); Integer(marker[2], 0, 32);
            }
        }

        /// <summary>
        /// The token must be an array of exactly the given length, and every element must be an
        /// integer within min..max.
        /// </summary>
        private static void Vector(JToken value, int length, long min, long max)
        {
            var array = value as JArray; Require(array != null && array.Count == length);
            foreach (JToken item in (JArray)value) Integer(item, min, max);
        }

        /// <summary>
        /// The token must be a JSON integer, so 1.0, "1" and null are rejected. The checked value
        /// is returned for callers that use it as an index or kind.
        /// </summary>
        private static long Integer(JToken value, long min, long max)
        {
            Require(value != null && value.Type == JTokenType.Integer);
            var result = value.Value<long>();
            Require(result >= min && result <= max);
            return result;
        }

        /// <summary>
        /// An equal count plus the presence of every name means no key is missing or extra.
        /// Duplicate keys were already rejected in Parse.
        /// </summary>
        private static void Exact(JToken value, string names)
        {
            Require(value is JObject);
            var expected = names.Split(',');
            Require(((JObject)value).Count == expected.Length && expected.All(key => ((JObject)value).ContainsKey(key)));
        }

        /// <summary>
        /// Writes the token compactly under the cap. This serves both as a size check and to
        /// produce the bytes given to the schema-1 codec.
        /// </summary>
        private static byte[] Bytes(JToken root, int maximum)
        {
            return WriteBounded(writer => root.WriteTo(writer), maximum);
        }

        private static byte[] WriteBounded(Action<JsonWriter> write, int maximum)
        {
            using (var budget = new BoundedStream(maximum))
            {
                // The StreamWriter leaves the stream open and CloseOutput is false, so the bounded
                // stream outlives both writers. ToArray is read only after they are disposed, so
                // all buffered text has reached it. An overflow throws partway through the write.
                using (var writer = new StreamWriter(budget, UTF8, 1024, true))
                using (var json = new JsonTextWriter(writer))
                {
                    json.CloseOutput = false; json.Formatting = Formatting.None; json.Culture = CultureInfo.InvariantCulture;
                    write(json);
                    json.Flush();
                }
                return budget.ToArray();
            }
        }

        private static JObject Parse(byte[] bytes, int maximum)
        {
            // Empty or oversized input is rejected before decoding. The strict UTF8 encoding
            // throws on invalid byte sequences.
            Require(bytes != null && bytes.Length != 0 && bytes.Length <= maximum);
            using (var text = new StringReader(UTF8.GetString(bytes)))
            using (var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None, MaxDepth = 16 })
            {
                // Duplicate property names are an error rather than last-one-wins. Timestamps stay
                // strings, and nesting deeper than 16 fails.
                var value = JToken.ReadFrom(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // A further successful Read would mean content after the root value, which is
                // refused.
                Require(!reader.Read() && value is JObject); return (JObject)value;
            }
        }

        private static bool IsUuid(string value)
        {
            Guid parsed;
            // Accepts only a non-empty lowercase hyphenated UUID whose text round-trips through
            // Guid. It must have version 4 at index 14 and a variant character of 8, 9, a or b at
            // index 19.
            return value != null && value.Length == 36 && Guid.TryParseExact(value, "D", out parsed) && parsed != Guid.Empty && parsed.ToString("D") == value && value[14] == '4' && "89ab".Contains(value[19]);
        }

        /// <summary>
        /// Uppercase hex is rejected, which matches the lowercase-only manifestId rule.
        /// </summary>
        private static bool IsLowerHex(char value) { return (value >= '0' && value <= '9') || (value >= 'a' && value <= 'f'); }

        private static void Require(bool condition)
        {
            // Every shape failure has the same type and message, so callers cannot tell which rule
            // broke.
            if (!condition) throw new InvalidDataException("InvalidDiagnosticShape");
        }

        /// <summary>
        /// No byte-order mark is written, and decoding throws on invalid bytes instead of
        /// substituting characters.
        /// </summary>
        private static readonly UTF8Encoding UTF8 = new UTF8Encoding(false, true);

        /// <summary>
        /// A MemoryStream that refuses any write that would push its length past the maximum. For
        /// example, with a maximum of 1024 and 1000 bytes written, a 30-byte write throws because
        /// only 24 bytes remain.
        /// </summary>
        private sealed class BoundedStream : MemoryStream
        {
            private readonly int _maximum;
            /// <summary>
            /// The initial capacity is capped at 4096 so the larger limits do not allocate their
            /// full size up front.
            /// </summary>
            internal BoundedStream(int maximum) : base(Math.Min(maximum, 4096)) { _maximum = maximum; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                Require(count <= _maximum - Length);
                base.Write(buffer, offset, count);
            }
            public override void WriteByte(byte value)
            {
                Require(Length < _maximum);
                base.WriteByte(value);
            }
        }
    }
}
