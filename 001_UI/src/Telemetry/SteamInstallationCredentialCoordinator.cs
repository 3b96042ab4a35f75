/*
 * Obtains or renews the installation's upload credential. A stored credential that is valid and
 * not due for renewal is returned as is; otherwise a Steam Web API ticket is acquired, exchanged
 * with the server for a new credential, and written to the credential store. An int flag lets only
 * one EnsureAsync run at a time, and a concurrent call returns Busy at once. Every failure path
 * reports whether a valid credential is still stored, so callers can keep using an older one, and
 * ticket and exchange statuses are translated into a single status enum.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Telemetry
{
    internal sealed class SteamInstallationCredentialCoordinator
    {
        internal static readonly TimeSpan TicketTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Handed to the store's renewal check; a valid credential that check finds not yet due is
        /// returned without contacting Steam.
        /// </summary>
        internal static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);

        private readonly ISteamWebApiTicketSource _ticketSource;
        private readonly CloudflareSteamCredentialExchangeClient _exchangeClient;
        private readonly InstallationCredentialStore _credentialStore;
        private readonly string _ticketIdentity;
        /// <summary>
        /// 0 when idle and 1 while an EnsureAsync call is in progress; it is claimed by
        /// compare-exchange and cleared in the outer finally.
        /// </summary>
        private int _isRunning;

        internal SteamInstallationCredentialCoordinator(
            ISteamWebApiTicketSource ticketSource,
            CloudflareSteamCredentialExchangeClient exchangeClient,
            InstallationCredentialStore credentialStore,
            string ticketIdentity)
        {
            _ticketSource = ticketSource ?? throw new ArgumentNullException(nameof(ticketSource));
            _exchangeClient = exchangeClient ?? throw new ArgumentNullException(nameof(exchangeClient));
            _credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
            if (string.IsNullOrWhiteSpace(ticketIdentity))
                throw new ArgumentException("A Steam ticket identity is required.", nameof(ticketIdentity));
            _ticketIdentity = ticketIdentity;
        }

        internal async UniTask<SteamInstallationCredentialResult> EnsureAsync(
            string installationId,
            uint appId,
            CancellationToken cancellationToken)
        {
            // Malformed installation ids or disallowed app ids fail before the flag is taken, so
            // they never block a valid call.
            if (!SteamCredentialProtocolValidation.IsCanonicalVersion4Uuid(installationId)
                || !SteamCredentialProtocolValidation.IsAllowedAppId(appId))
            {
                return new SteamInstallationCredentialResult(
                    SteamInstallationCredentialStatus.Unsupported);
            }
            // A second caller gets Busy without waiting, together with whatever valid credential
            // is stored. This return sits before the try, so it does not clear the flag held by
            // the running call.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
                return BuildResultWithExisting(SteamInstallationCredentialStatus.Busy, installationId);

            try
            {
                bool hadExistingCredential = _credentialStore.TryReadValid(installationId, out var existing);
                if (hadExistingCredential && !_credentialStore.IsRenewalDue(existing, RenewalWindow))
                {
                    return new SteamInstallationCredentialResult(
                        SteamInstallationCredentialStatus.Available,
                        hasUsableCredential: true,
                        existing.ExpiresAtUtc);
                }
                // Checked before acquiring a ticket, so a cancelled caller never requests one.
                if (cancellationToken.IsCancellationRequested)
                    return BuildResultWithExisting(SteamInstallationCredentialStatus.Cancelled, installationId);

                var ticketResult = await _ticketSource.AcquireAsync(
                    _ticketIdentity,
                    TicketTimeout,
                    cancellationToken);
                // A success status without a lease also counts as failure; MapTicketFailure then
                // turns Success into TemporaryFailure through its default arm.
                if (ticketResult.Status != SteamWebApiTicketAcquireStatus.Success || ticketResult.Lease == null)
                    return BuildResultWithExisting(MapTicketFailure(ticketResult.Status), installationId);

                SteamCredentialExchangeResult exchangeResult;
                // The finally releases the lease whether the exchange succeeds, fails or throws,
                // and an exception still propagates afterwards.
                try
                {
                    exchangeResult = await _exchangeClient.ExchangeAsync(
                        installationId,
                        appId,
                        ticketResult.Lease.TicketHex,
                        cancellationToken);
                }
                finally
                {
                    // The exchange may resume off the main thread; release the native ticket on the main thread.
                    await UniTask.SwitchToMainThread();
                    ticketResult.Lease.Dispose();
                }

                if (exchangeResult.Status != SteamCredentialExchangeStatus.Success)
                    return BuildResultWithExisting(MapExchangeFailure(exchangeResult.Status), installationId);
                // If a successful exchange cannot be written, the result is StorageFailure and the
                // new credential is not reported as usable.
                if (!_credentialStore.TryWrite(installationId, exchangeResult))
                {
                    return BuildResultWithExisting(
                        SteamInstallationCredentialStatus.StorageFailure,
                        installationId);
                }

                // Refreshed when a valid but renewal-due credential existed before, Acquired when
                // none did.
                return new SteamInstallationCredentialResult(
                    hadExistingCredential
                        ? SteamInstallationCredentialStatus.Refreshed
                        : SteamInstallationCredentialStatus.Acquired,
                    hasUsableCredential: true,
                    exchangeResult.ExpiresAtUtc);
            }
            finally
            {
                // The volatile write publishes the release, so the next compare-exchange sees 0.
                Volatile.Write(ref _isRunning, 0);
            }
        }

        /// <summary>
        /// Failure results still carry whether a valid credential is stored and the expiry from
        /// that read, which lets callers fall back to an older credential.
        /// </summary>
        private SteamInstallationCredentialResult BuildResultWithExisting(
            SteamInstallationCredentialStatus status,
            string installationId)
        {
            bool hasUsableCredential = _credentialStore.TryReadValid(installationId, out var existing);
            return new SteamInstallationCredentialResult(
                status,
                hasUsableCredential,
                existing.ExpiresAtUtc);
        }

        /// <summary>
        /// Statuses not listed, Success included, map to TemporaryFailure.
        /// </summary>
        private static SteamInstallationCredentialStatus MapTicketFailure(
            SteamWebApiTicketAcquireStatus status)
        {
            return status switch
            {
                SteamWebApiTicketAcquireStatus.Unsupported => SteamInstallationCredentialStatus.Unsupported,
                SteamWebApiTicketAcquireStatus.SteamUnavailable =>
                    SteamInstallationCredentialStatus.SteamUnavailable,
                SteamWebApiTicketAcquireStatus.Busy => SteamInstallationCredentialStatus.Busy,
                SteamWebApiTicketAcquireStatus.Rejected =>
                    SteamInstallationCredentialStatus.TicketRejected,
                SteamWebApiTicketAcquireStatus.InvalidResponse =>
                    SteamInstallationCredentialStatus.TicketInvalidResponse,
                SteamWebApiTicketAcquireStatus.Timeout => SteamInstallationCredentialStatus.TicketTimeout,
                SteamWebApiTicketAcquireStatus.Cancelled => SteamInstallationCredentialStatus.Cancelled,
                _ => SteamInstallationCredentialStatus.TemporaryFailure
            };
        }

        private static SteamInstallationCredentialStatus MapExchangeFailure(
            SteamCredentialExchangeStatus status)
        {
            // Both an invalid request and an invalid response surface as InvalidResponse, and
            // anything unlisted becomes TemporaryFailure.
            return status switch
            {
                SteamCredentialExchangeStatus.InvalidRequest =>
                    SteamInstallationCredentialStatus.InvalidResponse,
                SteamCredentialExchangeStatus.Rejected => SteamInstallationCredentialStatus.ExchangeRejected,
                SteamCredentialExchangeStatus.RateLimited =>
                    SteamInstallationCredentialStatus.ExchangeRateLimited,
                SteamCredentialExchangeStatus.TemporaryFailure =>
                    SteamInstallationCredentialStatus.TemporaryFailure,
                SteamCredentialExchangeStatus.InvalidResponse =>
                    SteamInstallationCredentialStatus.InvalidResponse,
                SteamCredentialExchangeStatus.Cancelled => SteamInstallationCredentialStatus.Cancelled,
                _ => SteamInstallationCredentialStatus.TemporaryFailure
            };
        }
    }
}
