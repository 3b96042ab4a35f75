namespace Telemetry
{
    /// <summary>
    /// Outcome of asking Steam for a Web API ticket. Lease is set only on Success, and the caller
    /// owns it until it is disposed.
    /// </summary>
    internal readonly struct SteamWebApiTicketAcquireResult
    {
        internal SteamWebApiTicketAcquireStatus Status { get; }
        internal ISteamWebApiTicketLease Lease { get; }

        internal SteamWebApiTicketAcquireResult(SteamWebApiTicketAcquireStatus status, ISteamWebApiTicketLease lease = null)
        {
            Status = status;
            Lease = lease;
        }
    }
}
