/*
 * Exchanges an installation id, app id and hex ticket for a time-limited credential. ExchangeAsync
 * validates the inputs with SteamCredentialProtocolValidation, serializes a
 * SteamCredentialExchangeRequestV1 to strict UTF-8 JSON and posts the bytes through the injected
 * ISteamCredentialExchangeTransport. The returned SteamCredentialExchangeHttpResponse is mapped to
 * a SteamCredentialExchangeStatus, and only a 200 or 201 goes on to ParseSuccess, which checks
 * every response field before building a Success result. Input, transport and parsing problems
 * come back as Failure results rather than exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry
{
    /// <summary>
    /// The constructor is private, so results come only from Success or Failure. A Failure leaves
    /// CredentialVersion at 0, InstallationId and Credential null, and ExpiresAtUtc at its default.
    /// </summary>
    internal readonly struct SteamCredentialExchangeResult
    {
        internal SteamCredentialExchangeStatus Status { get; }
        internal int CredentialVersion { get; }
        internal string InstallationId { get; }
        internal DateTimeOffset ExpiresAtUtc { get; }
        internal string Credential { get; }

        private SteamCredentialExchangeResult(
            SteamCredentialExchangeStatus status,
            int credentialVersion = 0,
            string installationId = null,
            DateTimeOffset expiresAtUtc = default,
            string credential = null)
        {
            Status = status;
            CredentialVersion = credentialVersion;
            InstallationId = installationId;
            ExpiresAtUtc = expiresAtUtc;
            Credential = credential;
        }

        internal static SteamCredentialExchangeResult Success(
            int credentialVersion,
            string installationId,
            DateTimeOffset expiresAtUtc,
            string credential)
        {
            return new SteamCredentialExchangeResult(
                SteamCredentialExchangeStatus.Success,
                credentialVersion,
                installationId,
                expiresAtUtc,
                credential);
        }

        internal static SteamCredentialExchangeResult Failure(SteamCredentialExchangeStatus status)
        {
            return new SteamCredentialExchangeResult(status);
        }
    }

    /// <summary>
    /// Body is never null, because a null argument becomes an empty array.
    /// UnityWebRequestSteamCredentialExchangeTransport uses status 0 together with IsCancelled or
    /// IsTransportFailure when it has no HTTP status to report.
    /// </summary>
    internal readonly struct SteamCredentialExchangeHttpResponse
    {
        internal long StatusCode { get; }
        internal byte[] Body { get; }
        internal bool IsTransportFailure { get; }
        internal bool IsCancelled { get; }

        internal SteamCredentialExchangeHttpResponse(
            long statusCode,
            byte[] body,
            bool isTransportFailure = false,
            bool isCancelled = false)
        {
            StatusCode = statusCode;
            Body = body ?? Array.Empty<byte>();
            IsTransportFailure = isTransportFailure;
            IsCancelled = isCancelled;
        }
    }

    internal sealed class CloudflareSteamCredentialExchangeClient
    {
        /// <summary>
        /// ProtocolVersion goes into every request, and CredentialVersion is the only
        /// credentialVersion value ParseSuccess accepts. Both byte limits are 16 × 1024 = 16384.
        /// </summary>
        internal const int ProtocolVersion = 1;
        internal const int CredentialVersion = 1;
        internal const int MaximumRequestBytes = 16 * 1024;
        internal const int MaximumResponseBytes = 16 * 1024;

        /// <summary>
        /// This encoding writes no byte-order mark and sets throwOnInvalidBytes. GetBytes throws on
        /// an unpaired surrogate and GetString throws on malformed bytes, and the surrounding catch
        /// blocks turn these into InvalidRequest or InvalidResponse.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Compact invariant-culture output. With the Order attributes on the request type, this
        /// gives the same field order every time.
        /// </summary>
        private static readonly JsonSerializerSettings SERIALIZER_SETTINGS = new JsonSerializerSettings
        {
            Culture = CultureInfo.InvariantCulture,
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Include
        };

        private readonly ISteamCredentialExchangeTransport _transport;
        private readonly Func<DateTimeOffset> _getUtcNow;

        internal CloudflareSteamCredentialExchangeClient(
            ISteamCredentialExchangeTransport transport,
            Func<DateTimeOffset> getUtcNow = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _getUtcNow = getUtcNow ?? (() => DateTimeOffset.UtcNow);
        }

        internal async UniTask<SteamCredentialExchangeResult> ExchangeAsync(
            string installationId,
            uint appId,
            string ticketHex,
            CancellationToken cancellationToken)
        {
            if (!SteamCredentialProtocolValidation.IsCanonicalVersion4Uuid(installationId)
                || !SteamCredentialProtocolValidation.IsAllowedAppId(appId)
                || !SteamCredentialProtocolValidation.IsLowercaseTicketHex(ticketHex))
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidRequest);
            }

            byte[] requestBody;
            try
            {
                var request = new SteamCredentialExchangeRequestV1
                {
                    protocolVersion = ProtocolVersion,
                    installationId = installationId,
                    appId = appId,
                    ticket = ticketHex
                };
                requestBody = STRICT_UTF8.GetBytes(
                    JsonConvert.SerializeObject(request, SERIALIZER_SETTINGS));
            }
            catch
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidRequest);
            }

            // The limit applies to encoded bytes. A maximal 5120-character ticket plus a
            // 36-character id and the JSON framing comes to a little over 5200 bytes, far below
            // 16384.
            if (requestBody.Length > MaximumRequestBytes)
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidRequest);
            }

            SteamCredentialExchangeHttpResponse response;
            try
            {
                // Cancellation can arrive in two ways: as a thrown OperationCanceledException or
                // as a response flagged IsCancelled. Any other exception counts as a temporary
                // failure.
                response = await _transport.PostJsonAsync(requestBody, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.Cancelled);
            }
            catch
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.TemporaryFailure);
            }

            // IsCancelled is checked first, so a response with both flags set is reported as
            // Cancelled.
            if (response.IsCancelled)
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.Cancelled);
            }

            if (response.IsTransportFailure)
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.TemporaryFailure);
            }

            // Some examples of the mapping: 201 parses the body, 413 gives Rejected, 429 gives
            // RateLimited and 503 gives TemporaryFailure. A 404, a redirect such as 302, or a
            // status of 0 falls through to InvalidResponse.
            switch (response.StatusCode)
            {
                case 200L:
                case 201L:
                    return ParseSuccess(response.Body, installationId);
                case 400L:
                case 401L:
                case 403L:
                case 409L:
                case 413L:
                case 415L:
                    return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.Rejected);
                case 429L:
                    return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.RateLimited);
                default:
                    if (response.StatusCode >= 500L && response.StatusCode <= 599L)
                    {
                        return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.TemporaryFailure);
                    }

                    return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
            }
        }

        /// <summary>
        /// The body is accepted only as a single strictly UTF-8 JSON object whose fields all pass
        /// the checks below. Every failure returns InvalidResponse, including exceptions thrown
        /// while reading or converting tokens.
        /// </summary>
        private SteamCredentialExchangeResult ParseSuccess(
            byte[] body,
            string expectedInstallationId)
        {
            // A body of 16384 bytes passes and one of 16385 fails. An empty body fails even when
            // the status was 200 or 201.
            if (body == null || body.Length == 0 || body.Length > MaximumResponseBytes)
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
            }

            string json;
            try
            {
                json = STRICT_UTF8.GetString(body);
            }
            catch
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
            }

            JObject document;
            try
            {
                using var reader = new StringReader(json);
                // DateParseHandling.None keeps expiresAtUtc as a String token. With date parsing
                // on, the reader would produce a Date token, and the type check below would reject
                // it.
                using var textReader = new JsonTextReader(reader)
                {
                    DateParseHandling = DateParseHandling.None
                };
                // A duplicate property name throws instead of letting the last value win, so one
                // field cannot carry two values. Comments are skipped.
                var token = JToken.ReadFrom(textReader, new JsonLoadSettings
                {
                    CommentHandling = CommentHandling.Ignore,
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    LineInfoHandling = LineInfoHandling.Ignore
                });
                // ReadFrom consumes one value. Any content after it either makes Read return true
                // or throws into the catch, and both outcomes give InvalidResponse.
                if (textReader.Read())
                {
                    return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
                }

                // A top-level array or scalar leaves document null. The null-conditional lookups
                // then return null, and the first check fails.
                document = token as JObject;
            }
            catch
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
            }

            try
            {
                var accepted = document?["accepted"];
                var credentialVersionToken = document?["credentialVersion"];
                var installationIdToken = document?["installationId"];
                var expiresAtToken = document?["expiresAtUtc"];
                var credentialToken = document?["credential"];
                // All five fields are required with exact JSON types. accepted must be true and
                // credentialVersion must be the integer 1; 1.0 is a Float token and fails.
                // installationId must match the sent id ordinally, expiresAtUtc must be a
                // zero-offset timestamp strictly after the clock's current time, and credential
                // must pass IsOpaqueCredential.
                if (accepted == null
                    || accepted.Type != JTokenType.Boolean
                    || !accepted.Value<bool>()
                    || credentialVersionToken == null
                    || credentialVersionToken.Type != JTokenType.Integer
                    || credentialVersionToken.Value<long>() != CredentialVersion
                    || installationIdToken == null
                    || installationIdToken.Type != JTokenType.String
                    || !string.Equals(installationIdToken.Value<string>(), expectedInstallationId, StringComparison.Ordinal)
                    || expiresAtToken == null
                    || expiresAtToken.Type != JTokenType.String
                    || !SteamCredentialProtocolValidation.TryParseUtcTimestamp(
                        expiresAtToken.Value<string>(),
                        out var expiresAtUtc)
                    || expiresAtUtc <= _getUtcNow().ToUniversalTime()
                    || credentialToken == null
                    || credentialToken.Type != JTokenType.String
                    || !SteamCredentialProtocolValidation.IsOpaqueCredential(credentialToken.Value<string>()))
                {
                    return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
                }

                return SteamCredentialExchangeResult.Success(
                    CredentialVersion,
                    expectedInstallationId,
                    expiresAtUtc,
                    credentialToken.Value<string>());
            }
            catch
            {
                return SteamCredentialExchangeResult.Failure(SteamCredentialExchangeStatus.InvalidResponse);
            }
        }
    }

    internal static class SteamCredentialProtocolValidation
    {
        internal const int MaximumTicketHexLength = 5120;
        internal const int MaximumCredentialLength = 8192;

        private const uint PrimaryAppId = 0U;
        private const uint SecondaryAppId = 0U;

        /// <summary>
        /// Accepts only hyphenated version-4 UUIDs in lowercase. Index 14 must be '4', index 19
        /// must be 8, 9, a or b, and the value must survive a parse and ToString("D") round trip,
        /// which lowercases, so any uppercase letter fails. For example,
        /// 123e4567-e89b-42d3-a456-426614174000 has '4' at 14 and 'a' at 19, so it passes.
        /// </summary>
        internal static bool IsCanonicalVersion4Uuid(string value)
        {
            if (value == null || value.Length != 36 || value[14] != '4')
            {
                return false;
            }

            var variant = value[19];
            if (variant != '8' && variant != '9' && variant != 'a' && variant != 'b')
            {
                return false;
            }

            if (!Guid.TryParseExact(value, "D", out var parsed))
            {
                return false;
            }

            return parsed != Guid.Empty
                && string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);
        }

        internal static bool IsAllowedAppId(uint appId)
        {
            return appId == PrimaryAppId || appId == SecondaryAppId;
        }

        /// <summary>
        /// Requires a non-empty string of even length, at most 5120 characters (2560 bytes), using
        /// only 0-9 and a-f. "0aF1" fails on the F, and "abc" fails on its odd length.
        /// </summary>
        internal static bool IsLowercaseTicketHex(string value)
        {
            if (string.IsNullOrEmpty(value)
                || value.Length > MaximumTicketHexLength
                || value.Length % 2 != 0)
            {
                return false;
            }

            foreach (var character in value)
            {
                var isLowercaseHex = character is >= '0' and <= '9'
                    || character is >= 'a' and <= 'f';
                if (!isLowercaseHex)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Allows only '!' (0x21) through '~' (0x7E), so spaces, control characters and non-ASCII
        /// characters fail. Length must be 1 to 8192.
        /// </summary>
        internal static bool IsOpaqueCredential(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > MaximumCredentialLength)
            {
                return false;
            }

            foreach (var character in value)
            {
                if (character < '!' || character > '~')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses with the invariant culture and allows surrounding whitespace, then keeps the
        /// result only if the offset is zero. A trailing Z or +00:00 passes and +09:00 fails. A
        /// value with no offset is read as local time, so it passes only where the local offset is
        /// zero.
        /// </summary>
        internal static bool TryParseUtcTimestamp(
            string value,
            out DateTimeOffset timestamp)
        {
            timestamp = default;
            return !string.IsNullOrEmpty(value)
                && DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out timestamp)
                && timestamp.Offset == TimeSpan.Zero;
        }
    }

    /// <summary>
    /// OptIn serializes only the marked fields, and Order fixes them as protocolVersion,
    /// installationId, appId, ticket. The lowercase field names become the JSON property names.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class SteamCredentialExchangeRequestV1
    {
        [JsonProperty(Order = 0)]
        public int protocolVersion;
        [JsonProperty(Order = 1)]
        public string installationId;
        [JsonProperty(Order = 2)]
        public uint appId;
        [JsonProperty(Order = 3)]
        public string ticket;
    }
}
