using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    /// <summary>
    /// Owns the run analytics wire format: payloads are validated before they are written, and
    /// bytes read back are untrusted until file type, schema version, shape and the version's
    /// validator all accept them. The V3 to V5 codecs reuse the same write and read pipeline.
    /// </summary>
    internal static class RunAnalyticsPayloadV2Codec
    {
        /// <summary>
        /// No byte order mark, and invalid sequences throw, so bytes and hashes stay stable and
        /// malformed text is never silently repaired.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Unknown members are errors on read, so a body written for another schema cannot be
        /// taken for this one; Required attributes on the payload classes reject missing keys.
        /// </summary>
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Include
        };

        internal static byte[] Serialize(RunAnalyticsPayloadV2 value)
        {
            return SerializeValidated(value, RunAnalyticsPayloadV2Validation.Validate(value));
        }

        internal static RunAnalyticsPayloadV2ReadResult Read(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            RunAnalyticsPayloadV2ReadStatus status = ReadCore(
                bytes,
                RunAnalyticsPayloadV2Schema.Version,
                RunAnalyticsPayloadV2Validation.Validate,
                out RunAnalyticsPayloadV2 value,
                out long? foundSchemaVersion,
                out string failureReason);
            return new RunAnalyticsPayloadV2ReadResult(status, value, bytes, foundSchemaVersion, failureReason);
        }

        /// <summary>
        /// Lowercase hexadecimal SHA-256 of exactly the given bytes.
        /// </summary>
        internal static string CalculateSha256(byte[] bytes)
        {
            return RunHistory.RunHistoryJsonCodec.CalculateSha256(bytes);
        }

        /// <summary>
        /// A payload that fails its version's validator is never written; the reason code
        /// reaches the projector's caller through the projection exception.
        /// </summary>
        internal static byte[] SerializeValidated(RunAnalyticsPayloadV2 value, string validationError)
        {
            if (validationError != null)
                throw new RunAnalyticsProjectionException("InvalidPayload:" + validationError);
            return STRICT_UTF8.GetBytes(JsonConvert.SerializeObject(value, SERIALIZER_SETTINGS));
        }

        internal static bool TryRead<T>(byte[] bytes, int supportedSchemaVersion, Func<T, string> validate, out T value)
            where T : RunAnalyticsPayloadV2
        {
            if (bytes == null)
            {
                value = null;
                return false;
            }
            return ReadCore(bytes, supportedSchemaVersion, validate, out value, out _, out _) ==
                RunAnalyticsPayloadV2ReadStatus.ValidSupported;
        }

        private static RunAnalyticsPayloadV2ReadStatus ReadCore<T>(
            byte[] bytes,
            int supportedSchemaVersion,
            Func<T, string> validate,
            out T value,
            out long? foundSchemaVersion,
            out string failureReason)
            where T : RunAnalyticsPayloadV2
        {
            value = null;
            foundSchemaVersion = null;
            failureReason = null;
            if (bytes.Length == 0)
            {
                failureReason = "EmptyBody";
                return RunAnalyticsPayloadV2ReadStatus.InvalidJson;
            }

            JObject root;
            try
            {
                using (var textReader = new StringReader(STRICT_UTF8.GetString(bytes)))
                using (var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None })
                {
                    JToken token = JToken.ReadFrom(reader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    // Anything after the single root value makes the body invalid.
                    if (reader.Read())
                    {
                        failureReason = "TrailingJsonContent";
                        return RunAnalyticsPayloadV2ReadStatus.InvalidJson;
                    }
                    root = token as JObject;
                }
            }
            catch (DecoderFallbackException)
            {
                failureReason = "InvalidUtf8";
                return RunAnalyticsPayloadV2ReadStatus.InvalidJson;
            }
            catch (JsonException)
            {
                failureReason = "MalformedJson";
                return RunAnalyticsPayloadV2ReadStatus.InvalidJson;
            }
            if (root == null)
            {
                failureReason = "RootMustBeObject";
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }

            // V2 to V5 share one file type, so the schema version decides which codec owns the
            // body.
            JToken fileType = root["fileType"];
            if (fileType == null || fileType.Type != JTokenType.String ||
                !string.Equals(fileType.Value<string>(), RunAnalyticsPayloadV2Schema.FileType, StringComparison.Ordinal))
            {
                failureReason = "UnexpectedFileType";
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }
            JToken schemaToken = root["schemaVersion"];
            if (schemaToken == null || schemaToken.Type != JTokenType.Integer)
            {
                failureReason = "MissingOrInvalidSchemaVersion";
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }
            if (!long.TryParse(schemaToken.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long schemaVersion))
            {
                failureReason = "FutureSchemaOutOfRange";
                return RunAnalyticsPayloadV2ReadStatus.UnsupportedFuture;
            }
            foundSchemaVersion = schemaVersion;
            if (schemaVersion > supportedSchemaVersion)
            {
                failureReason = "FutureSchema";
                return RunAnalyticsPayloadV2ReadStatus.UnsupportedFuture;
            }
            if (schemaVersion != supportedSchemaVersion)
            {
                failureReason = "UnsupportedPastSchema";
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }

            T candidate;
            try
            {
                candidate = root.ToObject<T>(JsonSerializer.Create(SERIALIZER_SETTINGS));
            }
            catch (JsonException)
            {
                failureReason = "JsonValueTypeMismatch";
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }
            string validationError;
            try
            {
                validationError = validate(candidate);
            }
            catch (Exception)
            {
                validationError = "UnexpectedValidationFailure";
            }
            if (validationError != null)
            {
                failureReason = validationError;
                return RunAnalyticsPayloadV2ReadStatus.SemanticInvalid;
            }
            value = candidate;
            return RunAnalyticsPayloadV2ReadStatus.ValidSupported;
        }
    }
}
