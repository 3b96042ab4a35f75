/*
 * Sends the exchange request as an HTTPS POST through UnityWebRequest and converts the outcome
 * into a SteamCredentialExchangeHttpResponse. The constructor builds the endpoint once with
 * TryCreateExchangeUrl and throws ArgumentException if the base URL fails its checks.
 * PostJsonAsync reports an empty body or a failure without an HTTP status as a transport failure,
 * and cancellation as IsCancelled. Otherwise it returns whatever status code and body arrived,
 * leaving their meaning to the caller.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.Networking;

namespace Telemetry
{
    internal sealed class UnityWebRequestSteamCredentialExchangeTransport
        : ISteamCredentialExchangeTransport
    {
        private const int RequestTimeoutSeconds = 30;

        private readonly string _exchangeUrl;

        internal UnityWebRequestSteamCredentialExchangeTransport(string baseUrl)
        {
            if (!TryCreateExchangeUrl(baseUrl, out _exchangeUrl))
            {
                throw new ArgumentException(
                    "A valid HTTPS Cloudflare base URL is required.",
                    nameof(baseUrl));
            }
        }

        public async UniTask<SteamCredentialExchangeHttpResponse> PostJsonAsync(
            byte[] requestBody,
            CancellationToken cancellationToken)
        {
            // An empty or null body is reported as a transport failure without any request being
            // made.
            if (requestBody == null || requestBody.Length == 0)
            {
                return new SteamCredentialExchangeHttpResponse(
                    0,
                    Array.Empty<byte>(),
                    isTransportFailure: true);
            }

            using var request = new UnityWebRequest(_exchangeUrl, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(requestBody),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Accept", "application/json");

            try
            {
                await TelemetryUnityWebRequestSender.SendAsync(request, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return new SteamCredentialExchangeHttpResponse(
                    0,
                    Array.Empty<byte>(),
                    isTransportFailure: false,
                    isCancelled: true);
            }
            catch
            {
                // An exception with a positive responseCode falls through instead of returning. An
                // HTTP error such as 429 or 503 therefore still reaches the caller with its status
                // and body.
                if (request.responseCode <= 0L)
                {
                    return new SteamCredentialExchangeHttpResponse(
                        0,
                        Array.Empty<byte>(),
                        isTransportFailure: true);
                }
            }

            byte[] body;
            try
            {
                // The body is read before the using declaration disposes the request at method
                // exit. Any failure while reading it yields an empty body.
                body = request.downloadHandler?.data ?? Array.Empty<byte>();
            }
            catch
            {
                body = Array.Empty<byte>();
            }

            return new SteamCredentialExchangeHttpResponse(request.responseCode, body);
        }

        internal static bool TryCreateExchangeUrl(string baseUrl, out string exchangeUrl)
        {
            exchangeUrl = string.Empty;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed)
                || !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(parsed.UserInfo)
                || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment)
                || string.IsNullOrEmpty(parsed.Host))
            {
                return false;
            }

            // GetLeftPart(Path) keeps scheme, host, port and path, and trimming trailing slashes
            // means the suffix is joined with exactly one slash. A base path of /api/ becomes
            // /api/v1/installations/steam-exchange, and a bare host gets
            // /v1/installations/steam-exchange.
            var normalized = parsed.GetLeftPart(UriPartial.Path).TrimEnd('/');
            exchangeUrl = $"{normalized}/v1/installations/steam-exchange";
            return true;
        }
    }
}
