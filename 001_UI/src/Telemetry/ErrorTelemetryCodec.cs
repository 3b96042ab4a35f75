/*
 * Converts Error Telemetry events and batches between objects and UTF-8 JSON bytes, checking them
 * strictly in both directions. Serialization validates first, then enforces byte limits, and
 * throws InvalidOperationException on failure. Deserialization runs TryParseRoot for size, strict
 * UTF-8, a single JSON object, file type, schema version and exact properties, then binds with
 * Json.NET and applies the same TryValidateEvent or TryValidateBatch rules. Schema version 2 input
 * goes to ErrorTelemetryV2Codec, whether it is a V2 event instance, a batch whose schemaVersion is
 * 2, or bytes that parse as version 2. Other newer versions return FutureSchema, and read failures
 * come back as a status plus a short reason code.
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
    /// <summary>
    /// Owns the strict Error Telemetry wire format. Deserialized data remains
    /// untrusted until the explicit validation methods below accept it.
    /// </summary>
    internal static class ErrorTelemetryCodec
    {
        /// <summary>
        /// No byte order mark on output; throwOnInvalidBytes makes invalid bytes or unpaired
        /// surrogates throw instead of being replaced, and TryParseRoot and ExceedsUtf8Bytes turn
        /// those throws into rejections.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Nulls and default values are always written, so a serialized event carries all 19
        /// properties and a batch all 5, as the exact-property check on read requires; a null runId
        /// must appear as null, not be omitted.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DefaultValueHandling = DefaultValueHandling.Include,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// Exact top-level property set of a version 1 event; HasExactProperties rejects both
        /// missing and extra names, matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> EventProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "fileType", "schemaVersion", "errorId", "occurredAtUtc", "logType",
            "fingerprint", "message", "stackTrace", "occurrenceCount",
            "firstOccurredAtUtc", "lastOccurredAtUtc", "appVersion",
            "unityVersion", "buildVariant", "isDevelopmentBuild", "runId",
            "sceneName", "modDetected", "modDetectionVersion"
        };

        private static readonly HashSet<string> BatchProperties = new HashSet<string>(StringComparer.Ordinal)
        {
            "fileType", "schemaVersion", "batchId", "createdAtUtc", "events"
        };

        /// <summary>
        /// Matched case-sensitively, so "demo" is rejected.
        /// </summary>
        private static readonly HashSet<string> BuildVariants = new HashSet<string>(StringComparer.Ordinal)
        {
            "Common", "Exhibition", "Playtest", "Demo"
        };

        internal static byte[] SerializeEvent(ErrorTelemetryEventV1 errorEvent)
        {
            // V2 instances go to their own codec before any V1 validation or serialization.
            if (errorEvent is ErrorTelemetryEventV2 v2)
                return ErrorTelemetryV2Codec.SerializeEvent(v2);
            string failure;
            // Checked against its own buildVariant, so only membership in BuildVariants matters
            // here, and the current time bounds the timestamps.
            if (!TryValidateEvent(errorEvent,
                    errorEvent?.buildVariant,
                    DateTimeOffset.UtcNow,
                    out failure))
                throw new InvalidOperationException("Invalid Error Telemetry event: " + failure);

            // Indented output with a trailing newline; the byte limit applies to these encoded
            // bytes, whitespace included.
            string json = JsonConvert.SerializeObject(errorEvent, Formatting.Indented, SerializerSettings)
                + Environment.NewLine;
            byte[] bytes = StrictUtf8.GetBytes(json);
            if (bytes.Length > ErrorTelemetrySchema.MaximumEventBytes)
                throw new InvalidOperationException("Error Telemetry event exceeds its byte limit.");
            return bytes;
        }

        internal static byte[] SerializeBatch(ErrorTelemetryBatchV1 batch)
        {
            // Batches are dispatched on the schemaVersion field, not the type; a null batch falls
            // through to V1 validation and fails as MissingBatch.
            if (batch?.schemaVersion == 2) return ErrorTelemetryV2Codec.SerializeBatch(batch);
            // Every event must share the first event's buildVariant; when the first event or its
            // variant is null, that cross-check is skipped and only membership is tested.
            string expectedBuildVariant = batch?.events?.FirstOrDefault()?.buildVariant;
            string failure;
            if (!TryValidateBatch(batch, expectedBuildVariant, DateTimeOffset.UtcNow, out failure))
                throw new InvalidOperationException("Invalid Error Telemetry batch: " + failure);

            // Compact output, unlike events, before the MaximumBatchBytes check.
            string json = JsonConvert.SerializeObject(batch, Formatting.None, SerializerSettings);
            byte[] bytes = StrictUtf8.GetBytes(json);
            if (bytes.Length > ErrorTelemetrySchema.MaximumBatchBytes)
                throw new InvalidOperationException("Error Telemetry batch exceeds its byte limit.");
            return bytes;
        }

        /// <summary>
        /// Returns Valid with the bound event, FutureSchema for versions above 1 other than 2, or
        /// Invalid with a reason; errorEvent stays null unless the result is Valid or the V2 codec
        /// fills it.
        /// </summary>
        internal static ErrorTelemetryReadStatus TryDeserializeEvent(byte[] bytes,
            string expectedBuildVariant,
            DateTimeOffset utcNow,
            out ErrorTelemetryEventV1 errorEvent,
            out string reason)
        {
            errorEvent = null;
            JObject root;
            var status = TryParseRoot(bytes,
                ErrorTelemetrySchema.MaximumEventBytes,
                ErrorTelemetrySchema.EventFileType,
                EventProperties,
                out root,
                out reason);
            // root is non-null here because TryParseRoot reports FutureSchema only after the JSON
            // object was parsed; version 2 input is parsed again from the raw bytes by the V2
            // codec.
            if (status == ErrorTelemetryReadStatus.FutureSchema && root.Value<long>("schemaVersion") == 2)
                return ErrorTelemetryV2Codec.TryDeserializeEvent(
                    bytes, expectedBuildVariant, utcNow, out errorEvent, out reason);
            if (status != ErrorTelemetryReadStatus.Valid)
                return status;

            try
            {
                // Binding failures, such as a string where a number is expected, become
                // InvalidEventShape instead of propagating.
                errorEvent = root.ToObject<ErrorTelemetryEventV1>(JsonSerializer.Create(SerializerSettings));
            }
            catch
            {
                reason = "InvalidEventShape";
                return ErrorTelemetryReadStatus.Invalid;
            }

            if (TryValidateEvent(errorEvent, expectedBuildVariant, utcNow, out reason))
                return ErrorTelemetryReadStatus.Valid;

            // Cleared so a caller never receives an event that failed validation.
            errorEvent = null;
            return ErrorTelemetryReadStatus.Invalid;
        }

        internal static ErrorTelemetryReadStatus TryDeserializeBatch(byte[] bytes,
            string expectedBuildVariant,
            DateTimeOffset utcNow,
            out ErrorTelemetryBatchV1 batch,
            out string reason)
        {
            batch = null;
            JObject root;
            var status = TryParseRoot(bytes,
                ErrorTelemetrySchema.MaximumBatchBytes,
                ErrorTelemetrySchema.BatchFileType,
                BatchProperties,
                out root,
                out reason);
            if (status == ErrorTelemetryReadStatus.FutureSchema && root.Value<long>("schemaVersion") == 2)
                return ErrorTelemetryV2Codec.TryDeserializeBatch(
                    bytes, expectedBuildVariant, utcNow, out batch, out reason);
            if (status != ErrorTelemetryReadStatus.Valid)
                return status;

            // TryParseRoot checks only top-level properties, so each element of events must be an
            // object with exactly the event properties; a missing or non-array events value is
            // rejected too.
            var events = root["events"] as JArray;
            if (events == null || events.Any(token =>
                    !(token is JObject item) || !HasExactProperties(item, EventProperties)))
            {
                reason = "InvalidBatchEventProperties";
                return ErrorTelemetryReadStatus.Invalid;
            }

            try
            {
                batch = root.ToObject<ErrorTelemetryBatchV1>(JsonSerializer.Create(SerializerSettings));
            }
            catch
            {
                reason = "InvalidBatchShape";
                return ErrorTelemetryReadStatus.Invalid;
            }

            if (TryValidateBatch(batch, expectedBuildVariant, utcNow, out reason))
                return ErrorTelemetryReadStatus.Valid;

            batch = null;
            return ErrorTelemetryReadStatus.Invalid;
        }

        /// <summary>
        /// Checks rules in a fixed order, stops at the first failure and puts its code in reason;
        /// on success reason is empty. A non-empty expectedBuildVariant must equal the event's
        /// variant.
        /// </summary>
        internal static bool TryValidateEvent(ErrorTelemetryEventV1 errorEvent,
            string expectedBuildVariant,
            DateTimeOffset utcNow,
            out string reason)
        {
            if (errorEvent is ErrorTelemetryEventV2 v2)
                return ErrorTelemetryV2Codec.TryValidateEvent(v2, expectedBuildVariant, utcNow, out reason);
            reason = string.Empty;
            if (errorEvent == null) return Fail("MissingEvent", out reason);
            if (!string.Equals(errorEvent.fileType, ErrorTelemetrySchema.EventFileType, StringComparison.Ordinal))
                return Fail("InvalidFileType", out reason);
            if (errorEvent.schemaVersion != ErrorTelemetrySchema.Version)
                return Fail("UnsupportedSchemaVersion", out reason);
            if (!IsCanonicalVersion4Uuid(errorEvent.errorId)) return Fail("InvalidErrorId", out reason);

            DateTimeOffset occurred;
            DateTimeOffset first;
            DateTimeOffset last;
            if (!TryParseCanonicalUtc(errorEvent.occurredAtUtc, out occurred)
                || !TryParseCanonicalUtc(errorEvent.firstOccurredAtUtc, out first)
                || !TryParseCanonicalUtc(errorEvent.lastOccurredAtUtc, out last))
                return Fail("InvalidTimestamp", out reason);

            // Example: with utcNow at 12:00Z the latest allowed time is 12:10Z; first 11:58,
            // occurred 11:59 and last 12:05 pass, while last at 12:11, or first later than
            // occurred, fails as InvalidTimeline.
            var maximumAllowed = utcNow.ToUniversalTime() + ErrorTelemetrySchema.FutureTimestampTolerance;
            if (occurred > maximumAllowed || first > maximumAllowed || last > maximumAllowed
                || first > occurred || occurred > last)
                return Fail("InvalidTimeline", out reason);
            if (!IsSupportedLogType(errorEvent.logType)) return Fail("InvalidLogType", out reason);
            // message and stackTrace may be empty but not null; CR, LF and tab are the only
            // control characters allowed.
            if (errorEvent.message == null
                || ExceedsUtf8Bytes(errorEvent.message, ErrorTelemetrySchema.MaximumMessageBytes)
                || HasUnsupportedControlCharacters(errorEvent.message))
                return Fail("InvalidMessage", out reason);
            if (errorEvent.stackTrace == null
                || ExceedsUtf8Bytes(errorEvent.stackTrace, ErrorTelemetrySchema.MaximumStackTraceBytes)
                || HasUnsupportedControlCharacters(errorEvent.stackTrace))
                return Fail("InvalidStackTrace", out reason);
            if (!IsLowerHexSha256(errorEvent.fingerprint)) return Fail("InvalidFingerprint", out reason);
            if (errorEvent.occurrenceCount < 1) return Fail("InvalidOccurrenceCount", out reason);
            // Versions must be non-blank and at most 64 UTF-8 bytes, so 64 ASCII characters fit
            // but only 32 two-byte characters do.
            if (!IsBounded(errorEvent.appVersion, 64) || !IsBounded(errorEvent.unityVersion, 64))
                return Fail("InvalidVersion", out reason);
            if (!BuildVariants.Contains(errorEvent.buildVariant)
                || (!string.IsNullOrEmpty(expectedBuildVariant)
                    && !string.Equals(errorEvent.buildVariant, expectedBuildVariant, StringComparison.Ordinal)))
                return Fail("InvalidBuildVariant", out reason);
            // runId is optional; when present it must be a canonical UUID of any version, unlike
            // errorId, which must be version 4.
            if (errorEvent.runId != null && !IsCanonicalUuid(errorEvent.runId))
                return Fail("InvalidRunId", out reason);
            if (errorEvent.sceneName != null
                && (!IsBounded(errorEvent.sceneName, 256) || HasUnsupportedControlCharacters(errorEvent.sceneName)))
                return Fail("InvalidSceneName", out reason);
            // Fail returns false, so this is true when the version is at least 1 and otherwise
            // false with the reason set.
            return errorEvent.modDetectionVersion >= 1 || Fail("InvalidModDetectionVersion", out reason);
        }

        internal static bool TryValidateBatch(ErrorTelemetryBatchV1 batch,
            string expectedBuildVariant,
            DateTimeOffset utcNow,
            out string reason)
        {
            // Version 2 batches skip every V1 rule below, including the event count and duplicate
            // checks.
            if (batch?.schemaVersion == 2) return ErrorTelemetryV2Codec.TryValidateBatch(batch, expectedBuildVariant, utcNow, out reason);
            reason = string.Empty;
            if (batch == null) return Fail("MissingBatch", out reason);
            if (!string.Equals(batch.fileType, ErrorTelemetrySchema.BatchFileType, StringComparison.Ordinal))
                return Fail("InvalidBatchFileType", out reason);
            if (batch.schemaVersion != ErrorTelemetrySchema.Version)
                return Fail("UnsupportedBatchSchemaVersion", out reason);
            if (!IsCanonicalVersion4Uuid(batch.batchId)) return Fail("InvalidBatchId", out reason);
            DateTimeOffset created;
            if (!TryParseCanonicalUtc(batch.createdAtUtc, out created)
                || created > utcNow.ToUniversalTime() + ErrorTelemetrySchema.FutureTimestampTolerance)
                return Fail("InvalidBatchTimestamp", out reason);
            // Allows 1 to MaximumEventsPerBatch (20) events; an empty list is invalid.
            if (batch.events == null
                || batch.events.Count < 1
                || batch.events.Count > ErrorTelemetrySchema.MaximumEventsPerBatch)
                return Fail("InvalidEventCount", out reason);

            var errorIds = new HashSet<string>(StringComparer.Ordinal);
            var fingerprints = new HashSet<string>(StringComparer.Ordinal);
            foreach (var errorEvent in batch.events)
            {
                // A failing event's own reason becomes the batch reason; a null element fails here
                // as MissingEvent before its ids are read.
                if (!TryValidateEvent(errorEvent, expectedBuildVariant, utcNow, out reason)) return false;
                // Within one batch each errorId and each fingerprint may appear only once, and the
                // first repeat ends validation.
                if (!errorIds.Add(errorEvent.errorId)) return Fail("DuplicateErrorId", out reason);
                if (!fingerprints.Add(errorEvent.fingerprint)) return Fail("DuplicateFingerprint", out reason);
            }
            return true;
        }

        /// <summary>
        /// Runs the checks shared by events and batches, in order: size, strict UTF-8 decoding,
        /// JSON syntax with duplicate names rejected, an object root, a string fileType, an integer
        /// schemaVersion, then version and exact properties. root is assigned once parsing
        /// succeeds, so later failures can leave it set.
        /// </summary>
        private static ErrorTelemetryReadStatus TryParseRoot(byte[] bytes,
            int maximumBytes,
            string expectedFileType,
            HashSet<string> expectedProperties,
            out JObject root,
            out string reason)
        {
            root = null;
            reason = string.Empty;
            // Empty input is rejected along with input over the limit, before any decoding.
            if (bytes == null || bytes.Length <= 0 || bytes.Length > maximumBytes)
            {
                reason = "InvalidFileSize";
                return ErrorTelemetryReadStatus.Invalid;
            }

            try
            {
                // DateParseHandling.None keeps timestamps as strings, so TryParseCanonicalUtc
                // later sees the exact text rather than a value Json.NET already converted.
                using (var textReader = new StringReader(StrictUtf8.GetString(bytes)))
                using (var jsonReader = new JsonTextReader(textReader)
                {
                    DateParseHandling = DateParseHandling.None
                })
                {
                    // Duplicate property names throw and end as InvalidJson; comments are skipped.
                    var document = JToken.ReadFrom(jsonReader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        LineInfoHandling = LineInfoHandling.Ignore
                    });
                    // Anything after the root value, or a root that is not an object such as an
                    // array, rejects the input.
                    if (jsonReader.Read() || !(document is JObject rootObject))
                    {
                        reason = "InvalidJsonRoot";
                        return ErrorTelemetryReadStatus.Invalid;
                    }
                    root = rootObject;
                }
            }
            catch
            {
                reason = "InvalidJson";
                return ErrorTelemetryReadStatus.Invalid;
            }
            // fileType is checked before the version, so a wrong file type is reported even for
            // newer schemas.
            if (root["fileType"]?.Type != JTokenType.String
                || !string.Equals(root["fileType"].Value<string>(), expectedFileType, StringComparison.Ordinal))
            {
                reason = "InvalidFileType";
                return ErrorTelemetryReadStatus.Invalid;
            }

            if (root["schemaVersion"]?.Type != JTokenType.Integer)
            {
                reason = "InvalidSchemaVersion";
                return ErrorTelemetryReadStatus.Invalid;
            }

            var schemaVersion = root["schemaVersion"].Value<long>();
            // Newer versions are reported before the property check, so properties added in a
            // later schema are not reported as invalid.
            if (schemaVersion > ErrorTelemetrySchema.Version)
            {
                reason = "FutureSchema";
                return ErrorTelemetryReadStatus.FutureSchema;
            }

            // Versions below 1 share the InvalidProperties reason with a property mismatch.
            if (schemaVersion != ErrorTelemetrySchema.Version || !HasExactProperties(root, expectedProperties))
            {
                reason = "InvalidProperties";
                return ErrorTelemetryReadStatus.Invalid;
            }

            return ErrorTelemetryReadStatus.Valid;
        }

        /// <summary>
        /// Duplicate names were already rejected, so equal counts plus every name being expected
        /// means the two sets are identical.
        /// </summary>
        private static bool HasExactProperties(JObject root, HashSet<string> expectedProperties)
            => root.Count == expectedProperties.Count && root.Properties().All(property => expectedProperties.Contains(property.Name));

        private static bool IsSupportedLogType(string value)
            => value == ErrorTelemetrySchema.LogTypeError
                || value == ErrorTelemetrySchema.LogTypeAssert
                || value == ErrorTelemetrySchema.LogTypeException;

        /// <summary>
        /// Index 14 is the version digit and index 19 the variant digit; only lowercase 8, 9, a or
        /// b pass, matching the lowercase form IsCanonicalUuid requires.
        /// </summary>
        private static bool IsCanonicalVersion4Uuid(string value)
            => IsCanonicalUuid(value) && value[14] == '4'
                && (value[19] == '8' || value[19] == '9' || value[19] == 'a' || value[19] == 'b');

        /// <summary>
        /// Accepts only the 36-character hyphenated form that Guid writes back identically, which
        /// excludes uppercase letters, braces and the all-zero GUID.
        /// </summary>
        private static bool IsCanonicalUuid(string value)
        {
            Guid parsed;
            return value != null && value.Length == 36 && Guid.TryParseExact(value, "D", out parsed)
                && parsed != Guid.Empty && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Exactly 64 lowercase hex characters, the text length of a SHA-256 digest; uppercase
        /// digits fail.
        /// </summary>
        private static bool IsLowerHexSha256(string value)
            => value != null && value.Length == 64 && value.All(character
                => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));

        /// <summary>
        /// Requires non-whitespace content, no disallowed control characters and a UTF-8 length
        /// within the limit.
        /// </summary>
        private static bool IsBounded(string value, int maximumBytes)
            => !string.IsNullOrWhiteSpace(value) && !HasUnsupportedControlCharacters(value)
                && !ExceedsUtf8Bytes(value, maximumBytes);

        private static bool HasUnsupportedControlCharacters(string value)
            => value.Any(character => character != '\r' && character != '\n' && character != '\t' && char.IsControl(character));

        /// <summary>
        /// Parses with the round-trip format, requires a zero offset, and accepts only text that
        /// formats back to exactly the same string, so equivalent spellings with a different offset
        /// notation or fraction precision are rejected.
        /// </summary>
        private static bool TryParseCanonicalUtc(string value, out DateTimeOffset parsed)
        {
            parsed = default(DateTimeOffset);
            if (string.IsNullOrWhiteSpace(value)
                || !DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out parsed)
                || parsed.Offset != TimeSpan.Zero)
                return false;

            return string.Equals(
                parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                value,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Unpaired surrogates make the strict encoder throw; such a value counts as exceeding the
        /// limit, so the field is rejected.
        /// </summary>
        private static bool ExceedsUtf8Bytes(string value, int maximumBytes)
        {
            try
            {
                return StrictUtf8.GetByteCount(value) > maximumBytes;
            }
            catch (EncoderFallbackException)
            {
                return true;
            }
        }

        /// <summary>
        /// Sets reason and returns false, so callers can write return Fail(...) or combine it with
        /// ||.
        /// </summary>
        private static bool Fail(string failure, out string reason)
        {
            reason = failure;
            return false;
        }
    }
}
