/*
 * Public entry point through which other code gets an upload credential. Every operation is gated
 * on a supported build; the installation id is resolved, and a credential store is built inside
 * the branch's telemetry directory. Acquisition is delegated to a coordinator that is created
 * lazily and cached in a static field. Reads of an existing credential never contact Steam; only
 * EnsureForSendingAsync may acquire a ticket, and it turns any exception into a TemporaryFailure
 * result.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using global::Utility.SaveData;

namespace Telemetry
{
    /// <summary>
    /// The default arguments give a result with no usable credential and a default expiry, which is
    /// what the early guard returns produce.
    /// </summary>
    public readonly struct SteamInstallationCredentialResult
    {
        public SteamInstallationCredentialStatus Status { get; }
        public bool HasUsableCredential { get; }
        public DateTimeOffset ExpiresAtUtc { get; }

        internal SteamInstallationCredentialResult(
            SteamInstallationCredentialStatus status,
            bool hasUsableCredential = false,
            DateTimeOffset expiresAtUtc = default)
        {
            Status = status;
            HasUsableCredential = hasUsableCredential;
            ExpiresAtUtc = expiresAtUtc;
        }
    }

    /// <summary>
    /// Shared Steamworks Web API runtime entry point. Telemetry and Auth must use this facade rather
    /// than obtaining, retaining, copying, persisting, or submitting Steam Web API tickets independently.
    /// The ticket remains inside SteamworksWebApiTicketSource; callers receive only non-sensitive status.
    /// </summary>
    public static class SteamInstallationCredentialProvider
    {
        /// <summary>
        /// Built by the first call that gets past every guard and reused afterwards, so its store,
        /// endpoint and ticket identity come from that first call.
        /// </summary>
        private static SteamInstallationCredentialCoordinator? _runtimeCoordinator;

        public static bool IsSupportedBuild
        {
            get
            {
                // True only outside isolated storage, with a resolved production or staging upload
                // configuration, and for an allowed app id.
                return !ApplicationStorageContext.IsIsolated
                       && SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(out _)
                       && SteamCredentialProtocolValidation.IsAllowedAppId(
                           BaseSystem.BuildDefinition.GetCurrentSteamAppId());
            }
        }

        /// <summary>
        /// Reads only what is already stored and returns false with empty outputs if the build is
        /// unsupported, the installation id is unknown, the store cannot be built, or no valid
        /// credential is on disk.
        /// </summary>
        public static bool TryGetValidAuthorizationCredential(out string bearerCredential, out DateTimeOffset expiresAtUtc)
        {
            bearerCredential = string.Empty;
            expiresAtUtc = default;
            if (!IsSupportedBuild
                || !InstallationIdentityProvider.TryGetInstallationId(out string installationId)
                || !TryCreateCredentialStore(out var store)
                || !store.TryReadValid(installationId, out var credential))
            {
                return false;
            }

            bearerCredential = credential.Credential;
            expiresAtUtc = credential.ExpiresAtUtc;
            return true;
        }

        public static async UniTask<SteamInstallationCredentialResult> EnsureForSendingAsync(CancellationToken cancellationToken)
        {
            if (!IsSupportedBuild)
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.Unsupported);
            // Cancellation is checked both before and after the switch to the main thread, since
            // the switch may resume later.
            if (cancellationToken.IsCancellationRequested)
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.Cancelled);
            await UniTask.SwitchToMainThread();
            if (cancellationToken.IsCancellationRequested)
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.Cancelled);
            if (!BaseSystem.SteamLaunchGuard.IsSteamInitialized)
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.SteamUnavailable);
            if (!InstallationIdentityProvider.TryInitializeInstallationId(out string installationId))
            {
                return new SteamInstallationCredentialResult(
                    SteamInstallationCredentialStatus.InstallationIdentityUnavailable);
            }

            if (!TryCreateCredentialStore(out var store))
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.StorageFailure);

            // This succeeds only for production or staging, the two branches the resolver gives an
            // endpoint and ticket identity, which is why the null-forgiving reads below hold.
            if (!SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(out var telemetryConfiguration))
                return new SteamInstallationCredentialResult(SteamInstallationCredentialStatus.Unsupported);

            try
            {
                _runtimeCoordinator ??= new SteamInstallationCredentialCoordinator(
                    new SteamworksWebApiTicketSource(),
                    new CloudflareSteamCredentialExchangeClient(
                        new UnityWebRequestSteamCredentialExchangeTransport(
                        telemetryConfiguration.WorkerBaseUrl!)),
                    store,
                    telemetryConfiguration.TicketIdentity!);
                return await _runtimeCoordinator.EnsureAsync(
                    installationId,
                    BaseSystem.BuildDefinition.GetCurrentSteamAppId(),
                    cancellationToken);
            }
            catch
            {
                // Fail closed without exposing internal exception details or credential material.
                return new SteamInstallationCredentialResult(
                    SteamInstallationCredentialStatus.TemporaryFailure,
                    store.TryReadValid(installationId, out var existing),
                    existing.ExpiresAtUtc);
            }
        }

        /// <summary>
        /// Any exception, including one from building the store, yields false.
        /// </summary>
        public static bool TryDeleteLocalCredential()
        {
            try
            {
                return TryCreateCredentialStore(out var store) && store.TryDelete();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The credential file sits beside the installation identity file in the branch's telemetry
        /// directory, for example the production directory plus
        /// '/Staging/InstallationCredential.json' on staging; this fails while no branch is
        /// resolved.
        /// </summary>
        internal static bool TryGetCredentialRelativePath(out string credentialRelativePath)
        {
            if (!SteamBranchTelemetryEnvironmentProvider.TryGetTelemetryDirectoryPath(out string directory))
            {
                credentialRelativePath = string.Empty;
                return false;
            }

            credentialRelativePath = directory + "/InstallationCredential.json";
            return true;
        }

        /// <summary>
        /// The store is bound to the persistent data root, this path, the current build variant
        /// name and the app id; any failure, including an exception, leaves the store null and
        /// returns false.
        /// </summary>
        private static bool TryCreateCredentialStore(out InstallationCredentialStore store)
        {
            store = default!;
            try
            {
                if (!TryGetCredentialRelativePath(out string relativePath))
                    return false;
                store = new InstallationCredentialStore(
                    ApplicationStorageContext.PersistentDataRoot,
                    relativePath,
                    BaseSystem.BuildDefinition.CurrentBuild.ToString(),
                    BaseSystem.BuildDefinition.GetCurrentSteamAppId());
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
