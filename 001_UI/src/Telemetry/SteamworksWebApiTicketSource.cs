/*
 * Acquires a Web API ticket in steps: argument and Steam checks, an atomic busy flag, a hop to the
 * main thread, a callback filtered by ticket handle, then a poll each Update frame until the
 * response arrives or cancellation, timeout or Steam shutdown ends the wait. A good response is
 * checked for length and turned into lowercase hex inside a Lease. Failure paths after the request
 * go through Fail, which cancels the ticket. The finally block always disposes the callback and
 * clears the busy flag.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using BaseSystem;
using Cysharp.Threading.Tasks;
using Steamworks;

namespace Telemetry
{
    /// <summary>
    /// Gets a Steam Web API ticket for one identity through Steamworks. The ticket bytes stay in
    /// the lease, which cancels the ticket with Steam when it is disposed. One request at a time;
    /// a second caller gets Busy.
    /// </summary>
    internal sealed class SteamworksWebApiTicketSource : ISteamWebApiTicketSource
    {
        /// <summary>
        /// 0 when idle and 1 while an acquire runs; compare-exchange lets only one caller through,
        /// and the finally block resets it.
        /// </summary>
        private int _isAcquiring;

        public async UniTask<SteamWebApiTicketAcquireResult> AcquireAsync(
            string identity,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.Cancelled);
            if (string.IsNullOrWhiteSpace(identity) || timeout <= TimeSpan.Zero)
                return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.Unsupported);
            if (!SteamLaunchGuard.IsSteamInitialized)
                return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.SteamUnavailable);
            // Every earlier return happens before the flag is taken, so none of them needs to
            // release it.
            if (Interlocked.CompareExchange(ref _isAcquiring, 1, 0) != 0)
                return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.Busy);

            GetTicketForWebApiResponse_t? response = null;
            HAuthTicket handle = HAuthTicket.Invalid;
            Callback<GetTicketForWebApiResponse_t> callback = null;
            try
            {
                // Steamworks must be called on the main thread, where its callbacks are pumped.
                await UniTask.SwitchToMainThread();
                // The lambda captures handle, so the filter uses the value assigned once
                // GetAuthTicketForWebApi returns; responses for other tickets are ignored.
                callback = Callback<GetTicketForWebApiResponse_t>.Create(value =>
                {
                    if (value.m_hAuthTicket == handle) response = value;
                });
                handle = SteamUser.GetAuthTicketForWebApi(identity);
                if (handle == HAuthTicket.Invalid)
                    return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.SteamUnavailable);

                // The timeout counts from the ticket request, not from the call.
                Stopwatch clock = Stopwatch.StartNew();
                while (response == null)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return Fail(handle, SteamWebApiTicketAcquireStatus.Cancelled);
                    if (clock.Elapsed >= timeout)
                        return Fail(handle, SteamWebApiTicketAcquireStatus.Timeout);
                    if (!SteamLaunchGuard.IsSteamInitialized)
                        return new SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus.SteamUnavailable);
                    await UniTask.Yield(PlayerLoopTiming.Update);
                }

                GetTicketForWebApiResponse_t ticket = response.Value;
                if (ticket.m_eResult != EResult.k_EResultOK)
                    return Fail(handle, SteamWebApiTicketAcquireStatus.Rejected);
                // The byte count must fit the returned buffer, and twice the count must fit the
                // hex limit: for example, 600 bytes become 1200 hex characters.
                if (ticket.m_rgubTicket == null || ticket.m_cubTicket <= 0 ||
                    ticket.m_cubTicket > ticket.m_rgubTicket.Length ||
                    ticket.m_cubTicket * 2 > SteamCredentialProtocolValidation.MaximumTicketHexLength)
                    return Fail(handle, SteamWebApiTicketAcquireStatus.InvalidResponse);
                // The exchange accepts lowercase hex only.
                var hex = new StringBuilder(ticket.m_cubTicket * 2);
                // Each byte becomes two lowercase digits; for example, 0x0A becomes "0a".
                for (int index = 0; index < ticket.m_cubTicket; index++)
                    hex.Append(ticket.m_rgubTicket[index].ToString("x2"));
                return new SteamWebApiTicketAcquireResult(
                    SteamWebApiTicketAcquireStatus.Success,
                    new Lease(handle, hex.ToString()));
            }
            catch
            {
                // Any exception, including one from the thread switch, is reported as
                // SteamUnavailable, and the ticket is cancelled if a handle was issued.
                return Fail(handle, SteamWebApiTicketAcquireStatus.SteamUnavailable);
            }
            finally
            {
                callback?.Dispose();
                // The volatile write makes the cleared flag visible to the next caller's
                // compare-exchange on another thread.
                Volatile.Write(ref _isAcquiring, 0);
            }
        }

        private static SteamWebApiTicketAcquireResult Fail(HAuthTicket handle, SteamWebApiTicketAcquireStatus status)
        {
            CancelTicket(handle);
            return new SteamWebApiTicketAcquireResult(status);
        }

        private static void CancelTicket(HAuthTicket handle)
        {
            // An invalid handle has nothing to cancel, and Steam is not called once it is down;
            // errors are swallowed so that failure paths and Dispose still complete.
            if (handle == HAuthTicket.Invalid || !SteamLaunchGuard.IsSteamInitialized)
                return;
            try { SteamUser.CancelAuthTicket(handle); }
            catch { }
        }

        private sealed class Lease : ISteamWebApiTicketLease
        {
            private HAuthTicket _handle;

            public string TicketHex { get; private set; }

            internal Lease(HAuthTicket handle, string ticketHex)
            {
                _handle = handle;
                TicketHex = ticketHex;
            }

            /// <summary>
            /// The fields are cleared before cancelling, so a second Dispose sees an invalid handle
            /// and does nothing.
            /// </summary>
            public void Dispose()
            {
                HAuthTicket handle = _handle;
                _handle = HAuthTicket.Invalid;
                TicketHex = null;
                CancelTicket(handle);
            }
        }
    }
}
