using System;

namespace Telemetry
{
    /// <summary>
    /// One projected payload: its exact bytes, their SHA-256 and the client context it is sent
    /// with. The bytes are copied in and out, so the hash always describes BodyBytes.
    /// </summary>
    internal sealed class RunAnalyticsProjectionResult
    {
        private readonly byte[] _bodyBytes;

        internal byte[] BodyBytes => (byte[])_bodyBytes.Clone();
        internal string BodySha256 { get; }
        internal TelemetryClientContext ClientContext { get; }

        internal RunAnalyticsProjectionResult(byte[] bodyBytes, string bodySha256, TelemetryClientContext clientContext)
        {
            _bodyBytes = (byte[])(bodyBytes ?? throw new ArgumentNullException(nameof(bodyBytes))).Clone();
            BodySha256 = bodySha256 ?? throw new ArgumentNullException(nameof(bodySha256));
            ClientContext = clientContext ?? throw new ArgumentNullException(nameof(clientContext));
        }
    }
}
