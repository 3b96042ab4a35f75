/*
 * Sends queued Run payloads to a telemetry endpoint over HTTPS and turns each HTTP response into a
 * RunTelemetryUploadStatus. The constructor derives one URL per payload schema from 2 to 5 plus a
 * batch URL from a validated base, and throws if any is invalid. UploadAsync posts one raw body to
 * its schema's URL with client context in headers. UploadBatchAsync wraps up to eight bodies as
 * base64 in one JSON envelope with a fresh batch ID. Responses are parsed strictly, and any
 * response that does not match the expected shape becomes InvalidResponse rather than success.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace Telemetry
{
    internal sealed class RunTelemetryTransport
    {
        /// <summary>
        /// UnityWebRequest timeout in seconds, used for both single and batch requests.
        /// </summary>
        private const int RequestTimeoutSeconds = 30;
        /// <summary>
        /// Response bodies above these limits are classified InvalidResponse without being parsed.
        /// </summary>
        private const int MaximumResponseBytes = 16 * 1024;
        private const int MaximumBatchResponseBytes = 64 * 1024;
        /// <summary>
        /// Cap on the serialized envelope. Raw bodies are capped at 524288 bytes, which base64
        /// grows to about 699052, leaving roughly 87 KiB of the 786432 bytes for keys and client
        /// context.
        /// </summary>
        private const int MaximumBatchRequestBytes = 768 * 1024;
        /// <summary>
        /// Writes no byte order mark, and throws on invalid byte sequences instead of replacing
        /// them, so malformed responses fail to parse.
        /// </summary>
        private static readonly UTF8Encoding STRICT_UTF8 = new(false, true);
        /// <summary>
        /// Culture-independent, compact output; DateParseHandling.None keeps date-like strings as
        /// strings.
        /// </summary>
        private static readonly JsonSerializerSettings BATCH_SERIALIZER_SETTINGS = new()
        {
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            DefaultValueHandling = DefaultValueHandling.Include,
            Formatting = Formatting.None,
            MissingMemberHandling = MissingMemberHandling.Error,
            NullValueHandling = NullValueHandling.Include
        };

        /// <summary>
        /// OptIn writes only members marked JsonProperty, and Order fixes the key order in the
        /// JSON.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class RunBatchRequestV1
        {
            [JsonProperty("protocolVersion", Order = 0)] public int ProtocolVersion;
            [JsonProperty("batchId", Order = 1)] public string BatchId;
            [JsonProperty("items", Order = 2)] public System.Collections.Generic.List<RunBatchRequestItemV1> Items;
        }

        /// <summary>
        /// One Run in the batch: the hash, schema and sampling values travel beside the body, which
        /// is base64 of the stored bytes.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class RunBatchRequestItemV1
        {
            [JsonProperty("payloadSchemaVersion", Order = 0)] public int PayloadSchemaVersion;
            [JsonProperty("payloadSha256", Order = 1)] public string PayloadSha256;
            [JsonProperty("samplingPolicyVersion", Order = 2)] public int SamplingPolicyVersion;
            [JsonProperty("runSamplePermille", Order = 3)] public int RunSamplePermille;
            [JsonProperty("qaFixture", Order = 4)] public bool QaFixture;
            [JsonProperty("clientContext", Order = 5)] public RunBatchClientContextV1 ClientContext;
            [JsonProperty("payloadBase64", Order = 6)] public string PayloadBase64;
        }

        /// <summary>
        /// The same client context that UploadAsync sends as headers, carried here in the JSON
        /// body.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class RunBatchClientContextV1
        {
            [JsonProperty("installationId", Order = 0)] public string InstallationId;
            [JsonProperty("modDetected", Order = 1)] public bool ModDetected;
            [JsonProperty("modDetectionVersion", Order = 2)] public int ModDetectionVersion;
            [JsonProperty("buildVariant", Order = 3)] public string BuildVariant;
            [JsonProperty("appVersion", Order = 4)] public string AppVersion;
            [JsonProperty("steamAppId", Order = 5)] public uint SteamAppId;
            [JsonProperty("developmentBuild", Order = 6)] public bool DevelopmentBuild;
            [JsonProperty("steamBuildId", Order = 7)] public int SteamBuildId;
        }

        private readonly string _runIngestV2Url;
        private readonly string _runIngestV3Url;
        private readonly string _runIngestV4Url;
        private readonly string _runIngestV5Url;
        private readonly string _runBatchUrl;

        internal RunTelemetryTransport(string baseUrl)
        {
            // Every URL goes through TryCreateValidatedBaseUrl, so one bad base fails them all and
            // the constructor throws.
            if (!TryCreateRunIngestUrl(baseUrl, 2, out _runIngestV2Url)
                || !TryCreateRunIngestUrl(baseUrl, 3, out _runIngestV3Url)
                || !TryCreateRunIngestUrl(baseUrl, 4, out _runIngestV4Url)
                || !TryCreateRunIngestUrl(baseUrl, 5, out _runIngestV5Url)
                || !TryCreateBatchUrl(baseUrl, out _runBatchUrl))
                throw new ArgumentException(
                    "A valid HTTPS Cloudflare base URL is required.",
                    nameof(baseUrl));
        }

        internal async UniTask<RunTelemetryUploadResult> UploadAsync(
            RunTelemetryOutboxItem item,
            string authorizationCredential,
            System.Threading.CancellationToken cancellationToken)
        {
            // Returned rather than thrown, so the caller handles missing input like any other
            // status.
            if (item == null || string.IsNullOrWhiteSpace(authorizationCredential))
                return new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.ConfigurationFailure,
                    "missing_client_state",
                    null);

            TelemetryClientContext context = item.ClientContext;
            // The schema version picks the endpoint; any other version is refused before a request
            // is built.
            string requestUrl = item.PayloadSchemaVersion switch
            {
                2 => _runIngestV2Url,
                3 => _runIngestV3Url,
                4 => _runIngestV4Url,
                5 => _runIngestV5Url,
                _ => null
            };
            if (requestUrl == null)
                return new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.ConfigurationFailure,
                    "unsupported_payload_schema",
                    null);
            // The body is sent as the stored bytes, without re-encoding.
            var request = new UnityWebRequest(
                requestUrl,
                UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(item.BodyBytes),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };
            // The finally disposes the request on every return path.
            try
            {
                request.SetRequestHeader(
                    "Authorization",
                    "Bearer " + authorizationCredential);
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader(
                    "X-ZALRALIA-Installation-ID",
                    context.InstallationId);
                request.SetRequestHeader(
                    "X-ZALRALIA-Mod-Detected",
                    ToLowerBoolean(context.ModDetected));
                request.SetRequestHeader(
                    "X-ZALRALIA-Mod-Detection-Version",
                    context.ModDetectionVersion.ToString(
                        CultureInfo.InvariantCulture));
                request.SetRequestHeader(
                    "X-ZALRALIA-Build-Variant",
                    context.BuildVariant);
                request.SetRequestHeader(
                    "X-ZALRALIA-App-Version",
                    context.WriterAppVersion);
                request.SetRequestHeader(
                    "X-ZALRALIA-Steam-App-ID",
                    context.SteamAppId.ToString(CultureInfo.InvariantCulture));
                request.SetRequestHeader(
                    "X-ZALRALIA-Development-Build",
                    ToLowerBoolean(context.IsDevelopmentBuild));
                // Only positive build IDs are sent; zero or a negative value omits the header.
                if (context.SteamBuildId > 0)
                    request.SetRequestHeader(
                        "X-ZALRALIA-Steam-Build-ID",
                        context.SteamBuildId.ToString(CultureInfo.InvariantCulture));

                try
                {
                    await TelemetryUnityWebRequestSender.SendAsync(
                        request,
                        cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is returned as a status rather than rethrown.
                    return new RunTelemetryUploadResult(
                        RunTelemetryUploadStatus.Cancelled,
                        null,
                        null);
                }
                catch
                {
                    // No status code means no response arrived, so it counts as temporary. With a
                    // code, the response is still classified below.
                    if (request.responseCode <= 0)
                        return new RunTelemetryUploadResult(
                            RunTelemetryUploadStatus.TemporaryFailure,
                            null,
                            null);
                }

                byte[] responseBody;
                try
                {
                    // Reading the buffer can throw; an empty body is then used, and classification
                    // relies on the status code.
                    responseBody = request.downloadHandler?.data ?? Array.Empty<byte>();
                }
                catch
                {
                    responseBody = Array.Empty<byte>();
                }
                // Parsed for every response, but ClassifyResponse passes it on only for 429.
                TimeSpan? retryAfter = TryParseRetryAfter(
                    request.GetResponseHeader("Retry-After"));
                return ClassifyResponse(
                    request.responseCode,
                    responseBody,
                    item.RunId,
                    retryAfter);
            }
            finally
            {
                request?.Dispose();
            }
        }

        internal async UniTask<RunTelemetryBatchUploadResult> UploadBatchAsync(
            System.Collections.Generic.IReadOnlyList<RunTelemetryBatchUploadItem> items,
            string authorizationCredential,
            System.Threading.CancellationToken cancellationToken)
        {
            // Enforced here whatever the caller's policy: 1 to 8 items and a non-blank credential.
            if (items == null || items.Count < 1 || items.Count > 8 || string.IsNullOrWhiteSpace(authorizationCredential))
                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, "missing_client_state", null);

            // A new GUID for each call; the server must echo it exactly for the response to count
            // as accepted.
            string batchId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            var requestItems = new System.Collections.Generic.List<RunBatchRequestItemV1>(items.Count);
            var hashes = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            int totalPayloadBytes = 0;
            foreach (RunTelemetryBatchUploadItem batchItem in items)
            {
                RunTelemetryOutboxItem item = batchItem.Item;
                byte[] bodyBytes = item?.BodyBytes;
                // The whole batch is refused if any item has no body, a negative policy version, a
                // sample rate outside 1–1000 per mille, or a payload hash already seen here. The
                // hash is the key that matches results later.
                if (item == null || bodyBytes == null || bodyBytes.Length == 0 || batchItem.SamplingPolicyVersion < 0 || batchItem.RunSamplePermille is < 1 or > 1000 || !hashes.Add(item.PayloadSha256))
                    return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, "invalid_batch_item", null);
                totalPayloadBytes += bodyBytes.Length;
                // Running total of raw body bytes; the check fails as soon as 512 KiB is crossed.
                if (totalPayloadBytes > 512 * 1024)
                    return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, "payload_too_large", null);
                TelemetryClientContext context = item.ClientContext;
                requestItems.Add(new RunBatchRequestItemV1
                {
                    PayloadSchemaVersion = item.PayloadSchemaVersion,
                    PayloadSha256 = item.PayloadSha256,
                    SamplingPolicyVersion = batchItem.SamplingPolicyVersion,
                    RunSamplePermille = batchItem.RunSamplePermille,
                    QaFixture = batchItem.QaFixture,
                    ClientContext = new RunBatchClientContextV1
                    {
                        InstallationId = context.InstallationId,
                        ModDetected = context.ModDetected,
                        ModDetectionVersion = context.ModDetectionVersion,
                        BuildVariant = context.BuildVariant,
                        AppVersion = context.WriterAppVersion,
                        SteamAppId = context.SteamAppId,
                        DevelopmentBuild = context.IsDevelopmentBuild,
                        SteamBuildId = context.SteamBuildId
                    },
                    PayloadBase64 = Convert.ToBase64String(bodyBytes)
                });
            }
            byte[] requestBytes;
            try
            {
                // ProtocolVersion is always 1 here; a serialization error becomes a status instead
                // of an exception.
                requestBytes = STRICT_UTF8.GetBytes(JsonConvert.SerializeObject(new RunBatchRequestV1 { ProtocolVersion = 1, BatchId = batchId, Items = requestItems }, BATCH_SERIALIZER_SETTINGS));
            }
            catch
            {
                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, "batch_serialization_failed", null);
            }
            // Checked after encoding, because base64 and JSON overhead make the sent size larger
            // than the raw total.
            if (requestBytes.Length > MaximumBatchRequestBytes)
                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, "batch_request_too_large", null);
            var request = new UnityWebRequest(_runBatchUrl, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(requestBytes),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };
            try
            {
                request.SetRequestHeader("Authorization", "Bearer " + authorizationCredential);
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Accept", "application/json");
                try { await TelemetryUnityWebRequestSender.SendAsync(request, cancellationToken); }
                catch (OperationCanceledException) { return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.Cancelled, null, null); }
                catch { if (request.responseCode <= 0) return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.TemporaryFailure, null, null); }
                byte[] responseBody;
                try { responseBody = request.downloadHandler?.data ?? Array.Empty<byte>(); }
                catch { responseBody = Array.Empty<byte>(); }
                return ClassifyBatchResponse(request.responseCode, responseBody, batchId, items, TryParseRetryAfter(request.GetResponseHeader("Retry-After")));
            }
            finally { request?.Dispose(); }
        }

        internal static RunTelemetryBatchUploadResult ClassifyBatchResponse(long statusCode, byte[] responseBody, string expectedBatchId, System.Collections.Generic.IReadOnlyList<RunTelemetryBatchUploadItem> expectedItems, TimeSpan? retryAfter = null)
        {
            // A null body is treated as empty, which fails parsing and falls through to the
            // status-code mapping.
            responseBody ??= Array.Empty<byte>();
            if (responseBody.Length > MaximumBatchResponseBytes)
                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
            // Success needs HTTP 200, exactly the keys accepted, batchId and results, accepted
            // true, this batch's ID, and one result per sent item.
            if (statusCode == 200
                && expectedItems != null
                && TryParseObject(responseBody, out JObject root)
                && HasExactKeys(root, "accepted", "batchId", "results")
                && root["accepted"]?.Type == JTokenType.Boolean
                && root.Value<bool>("accepted")
                && root["batchId"]?.Type == JTokenType.String
                && string.Equals(root.Value<string>("batchId"), expectedBatchId, StringComparison.Ordinal)
                && root["results"] is JArray results
                && results.Count == expectedItems.Count)
            {
                // Maps payload hash to the sent item. Each result must remove one entry, so an
                // unknown or repeated hash fails the whole response.
                var remaining = new System.Collections.Generic.Dictionary<string, RunTelemetryOutboxItem>(StringComparer.Ordinal);
                foreach (RunTelemetryBatchUploadItem batchItem in expectedItems)
                    if (batchItem.Item == null || !remaining.TryAdd(batchItem.Item.PayloadSha256, batchItem.Item))
                        return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                var itemResults = new System.Collections.Generic.List<RunTelemetryBatchItemResult>(results.Count);
                foreach (JToken token in results)
                {
                    // Each result must be an object whose payloadSha256 and status are strings.
                    if (token is not JObject result || result["payloadSha256"]?.Type != JTokenType.String || result["status"]?.Type != JTokenType.String)
                        return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                    string hash = result.Value<string>("payloadSha256");
                    if (!remaining.Remove(hash, out RunTelemetryOutboxItem expectedItem))
                        return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                    switch (result.Value<string>("status"))
                    {
                        case "accepted":
                        case "duplicate":
                            // For accepted and duplicate, exactly payloadSha256, runId and status
                            // must be present, and runId must equal the item's RunId ignoring
                            // case; both map to Accepted.
                            if (!HasExactKeys(result, "payloadSha256", "runId", "status") || result["runId"]?.Type != JTokenType.String || !string.Equals(result.Value<string>("runId"), expectedItem.RunId, StringComparison.OrdinalIgnoreCase))
                                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                            itemResults.Add(new RunTelemetryBatchItemResult(expectedItem, RunTelemetryUploadStatus.Accepted, null));
                            break;
                        case "rejected":
                        case "temporary_failure":
                            // For rejected and temporary_failure, exactly payloadSha256, status
                            // and error must be present, with an error that passes the safe-value
                            // rule; rejected maps to PermanentlyRejected.
                            if (!HasExactKeys(result, "payloadSha256", "status", "error") || result["error"]?.Type != JTokenType.String || !TryReadSafeErrorValue(result.Value<string>("error"), out string itemError))
                                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                            itemResults.Add(new RunTelemetryBatchItemResult(expectedItem, result.Value<string>("status") == "rejected" ? RunTelemetryUploadStatus.PermanentlyRejected : RunTelemetryUploadStatus.TemporaryFailure, itemError));
                            break;
                        default:
                            // Any other status string invalidates the whole response.
                            return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                    }
                }
                // Confirms that every sent item received a result.
                if (remaining.Count != 0)
                    return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null);
                // Item results are in server order, not send order.
                return new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.Accepted, null, null, itemResults);
            }
            // The error comes from a safe {"error": ...} body when there is one, otherwise it is
            // http_ plus the status, for example http_503.
            string error = TryReadSafeError(responseBody, out string parsedError)
                ? parsedError
                : "http_" + statusCode.ToString(CultureInfo.InvariantCulture);
            // A 200 reaching this switch failed the shape checks. Unlike ClassifyResponse, the
            // batch maps 400, 409, 413, 415 and 422 to ConfigurationFailure, which the runtime
            // retries instead of retiring items.
            return statusCode switch
            {
                200 => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, null, null),
                401 => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.CredentialRejected, error, null),
                429 => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.RateLimited, error, retryAfter),
                >= 500 and <= 599 => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.TemporaryFailure, error, null),
                400 or 403 or 404 or 405 or 409 or 413 or 415 or 422 => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.ConfigurationFailure, error, null),
                _ => new RunTelemetryBatchUploadResult(RunTelemetryUploadStatus.InvalidResponse, error, null)
            };
        }

        internal static RunTelemetryUploadResult ClassifyResponse(
            long statusCode,
            byte[] responseBody,
            string expectedRunId,
            TimeSpan? retryAfter = null)
        {
            responseBody ??= Array.Empty<byte>();
            if (responseBody.Length > MaximumResponseBytes)
                return new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.InvalidResponse,
                    null,
                    null);

            // Both success codes share one shape check: accepted true, a boolean duplicate, and a
            // runId equal to expectedRunId ignoring case.
            if (statusCode == 201
                    || statusCode == 200)
            {
                if (TryParseObject(responseBody, out JObject response)
                        && response["accepted"]?.Type == JTokenType.Boolean
                        && response.Value<bool>("accepted")
                        && response["duplicate"]?.Type == JTokenType.Boolean
                        && response["runId"]?.Type == JTokenType.String
                        && string.Equals(
                            response.Value<string>("runId"),
                            expectedRunId,
                            StringComparison.OrdinalIgnoreCase))
                {
                    bool duplicate = response.Value<bool>("duplicate");
                    // The code and the flag must agree: 201 with duplicate false, or 200 with
                    // duplicate true. A 201 reporting a duplicate, or a 200 reporting a new Run,
                    // is InvalidResponse.
                    if ((statusCode == 200 && duplicate)
                            || (statusCode == 201
                                && !duplicate))
                    {
                        return new RunTelemetryUploadResult(
                            RunTelemetryUploadStatus.Accepted,
                            null,
                            null);
                    }
                }
                return new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.InvalidResponse,
                    null,
                    null);
            }

            string error = TryReadSafeError(responseBody, out string parsedError)
                ? parsedError
                : "http_" + statusCode.ToString(CultureInfo.InvariantCulture);

            // Single uploads treat 400, 409, 413, 415 and 422 as permanent rejection of that Run
            // and 401 as a credential problem; unlisted codes such as 302 or 418 become
            // InvalidResponse.
            return statusCode switch
            {
                400 or 409 or 413 or 415 or 422 => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.PermanentlyRejected,
                    error,
                    null),
                401 => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.CredentialRejected,
                    error,
                    null),
                403 or 404 or 405 => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.ConfigurationFailure,
                    error,
                    null),
                429 => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.RateLimited,
                    error,
                    retryAfter),
                >= 500 and <= 599 => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.TemporaryFailure,
                    error,
                    null),
                _ => new RunTelemetryUploadResult(
                    RunTelemetryUploadStatus.InvalidResponse,
                    error,
                    null)
            };
        }

        /// <summary>
        /// Public overload fixed to schema 5.
        /// </summary>
        internal static bool TryCreateRunIngestUrl(string baseUrl, out string runIngestUrl)
        {
            return TryCreateRunIngestUrl(
                baseUrl,
                5,
                out runIngestUrl);
        }

        internal static bool TryCreateBatchUrl(string baseUrl, out string runBatchUrl)
        {
            runBatchUrl = string.Empty;
            if (!TryCreateValidatedBaseUrl(baseUrl, out string basePath))
                return false;
            // Example: a base whose path is /api/ gives /api/v1/runs/batch, because the trailing
            // slash is trimmed first.
            runBatchUrl = basePath + "/v1/runs/batch";
            return true;
        }

        private static bool TryCreateRunIngestUrl(
            string baseUrl,
            int payloadSchemaVersion,
            out string runIngestUrl)
        {
            runIngestUrl = string.Empty;
            if (!TryCreateValidatedBaseUrl(baseUrl, out string basePath))
                return false;

            // Example: schema 3 on a base with path /api gives /api/v3/runs.
            runIngestUrl = basePath
                + "/v"
                + payloadSchemaVersion.ToString(CultureInfo.InvariantCulture)
                + "/runs";
            return true;
        }

        private static bool TryCreateValidatedBaseUrl(string baseUrl, out string basePath)
        {
            basePath = string.Empty;
            // Requires an absolute HTTPS URL with a host and no user info, query or fragment.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri baseUri)
                    || !string.Equals(
                        baseUri.Scheme,
                        Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrEmpty(baseUri.UserInfo)
                    || !string.IsNullOrEmpty(baseUri.Query)
                    || !string.IsNullOrEmpty(baseUri.Fragment)
                    || string.IsNullOrEmpty(baseUri.Host))
            {
                return false;
            }

            // GetLeftPart(Path) keeps the scheme, host, port and path; trimming '/' prevents
            // doubled slashes when segments are appended.
            basePath = baseUri.GetLeftPart(UriPartial.Path)
                .TrimEnd('/');
            return true;
        }

        private static string ToLowerBoolean(bool value)
        {
            // Lowercase literals, unlike bool.ToString(), which gives True and False.
            return value ? "true" : "false";
        }

        internal static TimeSpan? TryParseRetryAfter(string value)
        {
            // NumberStyles.None accepts digits only, so HTTP dates, signs and whitespace give
            // null. Examples: "120" gives 120 s, "0" gives null, and "99999" is capped at 3600 s.
            if (!long.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long seconds)
                    || seconds < 1)
                return null;
            return TimeSpan.FromSeconds(Math.Min(seconds, 3600));
        }

        internal static bool TryReadSafeError(byte[] body, out string error)
        {
            error = null;
            // Only a top-level object with a string error field counts.
            if (!TryParseObject(body, out JObject value)
                    || value["error"]?.Type != JTokenType.String)
                return false;
            return TryReadSafeErrorValue(value.Value<string>("error"), out error);
        }

        private static bool TryReadSafeErrorValue(string candidate, out string error)
        {
            error = null;
            // Allowed values are 1 to 64 characters, each a–z, 0–9 or underscore; anything else
            // returns false, and callers fall back to an http_ code.
            if (string.IsNullOrWhiteSpace(candidate) || candidate.Length > 64)
                return false;
            foreach (char character in candidate)
            {
                bool isSafe = character is (>= 'a' and <= 'z')
                    or (>= '0' and <= '9')
                    or '_';
                if (!isSafe)
                    return false;
            }
            error = candidate;
            return true;
        }

        private static bool HasExactKeys(JObject value, params string[] expectedKeys)
        {
            // Equal counts plus membership mean the key sets are equal; names are compared
            // ordinally, so case matters.
            if (value.Count != expectedKeys.Length)
                return false;
            var unseen = new System.Collections.Generic.HashSet<string>(
                expectedKeys,
                StringComparer.Ordinal);
            foreach (JProperty property in value.Properties())
                if (!unseen.Remove(property.Name))
                    return false;
            return unseen.Count == 0;
        }

        internal static bool TryParseObject(byte[] body, out JObject root)
        {
            root = null;
            // An empty body is not treated as JSON.
            if (body.Length == 0)
                return false;
            try
            {
                // Strict decoding throws on invalid UTF-8, and the catch turns that into false.
                using var reader = new StringReader(STRICT_UTF8.GetString(body));
                using var json = new JsonTextReader(reader)
                {
                    DateParseHandling = DateParseHandling.None
                };
                // Duplicate keys throw, so a body cannot carry two values for one field.
                JToken parsed = JToken.ReadFrom(
                    json,
                    new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        DuplicatePropertyNameHandling =
                            DuplicatePropertyNameHandling.Error
                    });
                // Any token after the first value counts as trailing content and is rejected.
                if (json.Read())
                    return false;
                // Top-level arrays and primitives are rejected.
                root = parsed as JObject;
                return root != null;
            }
            catch
            {
                root = null;
                return false;
            }
        }
    }
}
