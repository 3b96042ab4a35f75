using System;
using System.Globalization;
using System.Net;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace Telemetry
{
    /// <summary>
    /// Posts one stored error batch, byte for byte, to the ingest worker and maps the reply to an
    /// upload status the same way RunTelemetryTransport does for single runs. Anything that does
    /// not match the expected reply shape is InvalidResponse, never Accepted.
    /// </summary>
    internal sealed class ErrorTelemetryTransport : IErrorTelemetryTransport
    {
        private const int RequestTimeoutSeconds = 30;
        private const int MaximumResponseBytes = 16 * 1024;

        /// <summary>
        /// Null when the base URL failed validation; every upload then reports a configuration
        /// failure instead of sending.
        /// </summary>
        private readonly string _basePath;

        internal ErrorTelemetryTransport(string baseUrl)
        {
            _basePath = TryCreateValidatedBaseUrl(baseUrl, out string basePath) ? basePath : null;
        }

        public async UniTask<ErrorTelemetryUploadResult> UploadAsync(
            ErrorTelemetryBatchFile batchFile,
            TelemetryClientContext currentContext,
            string authorizationCredential,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.Cancelled);
            if (_basePath == null)
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.ConfigurationFailure, "invalid_base_url");
            ErrorTelemetryBatchV1 batch = batchFile.Batch;
            byte[] body = batchFile.BodyBytes;
            if (currentContext == null || batch == null || string.IsNullOrWhiteSpace(batch.batchId) ||
                body == null || body.Length == 0 || string.IsNullOrWhiteSpace(authorizationCredential))
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.ConfigurationFailure, "missing_client_state");
            // A batch over the size limit can never be accepted, so it is settled as rejected
            // instead of blocking the outbox.
            if (body.Length > ErrorTelemetrySchema.MaximumBatchBytes)
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.PermanentlyRejected, "payload_too_large");
            // Each batch schema version has its own endpoint, like the run payloads.
            string requestUrl = _basePath + "/v" + batch.schemaVersion.ToString(CultureInfo.InvariantCulture) + "/errors/batch";

            var request = new UnityWebRequest(requestUrl, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(body),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };
            try
            {
                request.SetRequestHeader("Authorization", "Bearer " + authorizationCredential);
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Accept", "application/json");
                request.SetRequestHeader("X-ZALRALIA-Installation-ID", currentContext.InstallationId ?? string.Empty);
                request.SetRequestHeader("X-ZALRALIA-Mod-Detected", currentContext.ModDetected ? "true" : "false");
                request.SetRequestHeader("X-ZALRALIA-Mod-Detection-Version",
                    currentContext.ModDetectionVersion.ToString(CultureInfo.InvariantCulture));
                request.SetRequestHeader("X-ZALRALIA-Build-Variant", currentContext.BuildVariant ?? string.Empty);
                request.SetRequestHeader("X-ZALRALIA-App-Version", currentContext.WriterAppVersion ?? string.Empty);
                request.SetRequestHeader("X-ZALRALIA-Steam-App-ID",
                    currentContext.SteamAppId.ToString(CultureInfo.InvariantCulture));
                request.SetRequestHeader("X-ZALRALIA-Development-Build", currentContext.IsDevelopmentBuild ? "true" : "false");
                // Left out when the build id is unknown.
                if (currentContext.SteamBuildId > 0)
                    request.SetRequestHeader("X-ZALRALIA-Steam-Build-ID",
                        currentContext.SteamBuildId.ToString(CultureInfo.InvariantCulture));

                try
                {
                    await TelemetryUnityWebRequestSender.SendAsync(request, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.Cancelled);
                }
                catch
                {
                    // No HTTP reply at all is retryable; a reply with a status is classified
                    // below like any other.
                    if (request.responseCode <= 0)
                        return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.TemporaryFailure);
                }

                byte[] responseBody;
                try { responseBody = request.downloadHandler?.data ?? Array.Empty<byte>(); }
                catch { responseBody = Array.Empty<byte>(); }
                return ClassifyResponse(
                    request.responseCode,
                    responseBody,
                    batch.batchId,
                    RunTelemetryTransport.TryParseRetryAfter(request.GetResponseHeader("Retry-After")));
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// Accepted needs accepted true, a boolean duplicate and the batch id echoed exactly; 201
        /// means a new batch and 200 a duplicate, and any other pairing is invalid.
        /// </summary>
        private static ErrorTelemetryUploadResult ClassifyResponse(
            long statusCode, byte[] responseBody, string expectedBatchId, TimeSpan? retryAfter)
        {
            if (responseBody.Length > MaximumResponseBytes)
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.InvalidResponse);
            JObject response;
            bool parsed = RunTelemetryTransport.TryParseObject(responseBody, out response);
            if (statusCode == 200 || statusCode == 201)
            {
                if (parsed &&
                    response["accepted"]?.Type == JTokenType.Boolean && response.Value<bool>("accepted") &&
                    response["duplicate"]?.Type == JTokenType.Boolean &&
                    response["batchId"]?.Type == JTokenType.String &&
                    string.Equals(response.Value<string>("batchId"), expectedBatchId, StringComparison.Ordinal) &&
                    response.Value<bool>("duplicate") == (statusCode == 200))
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.Accepted);
                return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.InvalidResponse);
            }

            // The body's error code is used only when it is a short safe code; otherwise the
            // status stands in, for example "http_503".
            string error = RunTelemetryTransport.TryReadSafeError(responseBody, out string safeError)
                ? safeError
                : "http_" + statusCode.ToString(CultureInfo.InvariantCulture);
            switch (statusCode)
            {
                case 400: case 409: case 413: case 415: case 422:
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.PermanentlyRejected, error);
                case 401:
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.CredentialRejected, error);
                case 403: case 404: case 405:
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.ConfigurationFailure, error);
                case 429:
                    return new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.RateLimited, error, retryAfter);
            }
            return statusCode >= 500 && statusCode <= 599
                ? new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.TemporaryFailure, error)
                : new ErrorTelemetryUploadResult(ErrorTelemetryUploadStatus.InvalidResponse, error);
        }

        /// <summary>
        /// HTTPS with a host and no user info, query or fragment; plain HTTP only to a loopback
        /// address, where nothing leaves the machine. Trailing slashes are trimmed.
        /// </summary>
        private static bool TryCreateValidatedBaseUrl(string baseUrl, out string basePath)
        {
            basePath = null;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri uri) ||
                string.IsNullOrEmpty(uri.Host) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
                return false;
            bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool loopbackHttp = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                IPAddress.TryParse(uri.Host.Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address);
            if (!https && !loopbackHttp)
                return false;
            basePath = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            return true;
        }
    }
}
