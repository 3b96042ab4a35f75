/*
 * Gathers the constants and status enums for run telemetry upload. These cover the file type tags
 * and versions of the context, outbox, receipt and rejection documents, and the byte caps on
 * payloads and envelopes. They also cover the result codes for uploading, Steam ticket
 * acquisition, credential exchange and installation credentials, the Steam branch kinds and the
 * cloud environment choice.
 */
using System;
using Newtonsoft.Json;

namespace Telemetry
{
    internal static class RunTelemetryContextSchema
    {
        internal const string FileType = "LazyWitchFactory.RunTelemetryContext";

        /// <summary>
        /// The earlier context schema version is kept as its own constant next to the current
        /// version 2.
        /// </summary>
        internal const int VersionV1 = 1;
        internal const int Version = 2;
    }

    internal static class RunTelemetryOutboxSchema
    {
        internal const string FileType = "LazyWitchFactory.RunTelemetryOutbox";
        internal const string ReceiptFileType = "LazyWitchFactory.RunTelemetryReceipt";
        internal const string RejectionFileType = "LazyWitchFactory.RunTelemetryRejection";
        internal const int Version = 1;
        /// <summary>
        /// 262144 bytes is 256 × 1024, exactly half of the envelope cap below.
        /// </summary>
        internal const int MaximumPayloadBytes = 262144;
        /// <summary>
        /// 524288 bytes is 512 × 1024, the same value as the worker batch payload cap in the remote
        /// policy schema.
        /// </summary>
        internal const int MaximumEnvelopeBytes = 524288;
    }

    internal enum RunTelemetryUploadStatus
    {
        Accepted,
        CredentialRejected,
        PermanentlyRejected,
        RateLimited,
        ConfigurationFailure,
        TemporaryFailure,
        InvalidResponse,
        Cancelled
    }

    internal enum SteamBranchKind
    {
        Default,
        Development,
        DevelopmentReview,
        Staging,
        Unrecognized
    }

    internal enum SteamCredentialExchangeStatus
    {
        Success,
        InvalidRequest,
        Rejected,
        RateLimited,
        TemporaryFailure,
        InvalidResponse,
        Cancelled
    }

    public enum SteamInstallationCredentialStatus
    {
        Available,
        Acquired,
        Refreshed,
        Unsupported,
        InstallationIdentityUnavailable,
        SteamUnavailable,
        Busy,
        TicketRejected,
        TicketInvalidResponse,
        TicketTimeout,
        ExchangeRejected,
        ExchangeRateLimited,
        TemporaryFailure,
        InvalidResponse,
        StorageFailure,
        Cancelled
    }

    internal enum SteamWebApiTicketAcquireStatus
    {
        Success,
        Unsupported,
        SteamUnavailable,
        Busy,
        Rejected,
        InvalidResponse,
        Timeout,
        Cancelled
    }

    internal enum TelemetryCloudEnvironment
    {
        /// <summary>
        /// Disabled is the zero value, so default(TelemetryCloudEnvironment) and any unset field of
        /// this type read as Disabled.
        /// </summary>
        Disabled,
        Production,
        Staging
    }
}
