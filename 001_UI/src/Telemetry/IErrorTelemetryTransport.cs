/*
 * Telemetry upload contract. A batch file is sent with the current client context and an
 * authorization credential, and the call returns an upload result. The file also defines status
 * codes for reading telemetry data and for uploads. Upload codes range from acceptance through
 * credential or permanent rejection, rate limiting and several failures, to cancellation and
 * suppression.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Telemetry
{
    /// <summary>エラーテレメトリ読み込みの結果</summary>
    internal enum ErrorTelemetryReadStatus
    {
        Valid,
        Missing,
        Invalid,
        FutureSchema,
        IoFailure
    }

    /// <summary>エラーテレメトリ送信の結果</summary>
    internal enum ErrorTelemetryUploadStatus
    {
        Accepted,
        CredentialRejected,
        PermanentlyRejected,
        RateLimited,
        ConfigurationFailure,
        TemporaryFailure,
        InvalidResponse,
        Cancelled,
        Suppressed
    }

    /// <summary>エラーテレメトリのバッチを送信する</summary>
    internal interface IErrorTelemetryTransport
    {
        UniTask<ErrorTelemetryUploadResult> UploadAsync(
            ErrorTelemetryBatchFile batchFile,
            TelemetryClientContext currentContext,
            string authorizationCredential,
            CancellationToken cancellationToken);
    }
}
