/*
 * Steam Web API ticket handling. A source acquires a ticket for an identity within a timeout, and
 * the resulting lease exposes the ticket as hex and releases it when disposed.
 */
using System;
using System.Threading;

namespace Telemetry
{
    /// <summary>Steam Web APIチケットの取得元</summary>
    internal interface ISteamWebApiTicketSource
    {
        Cysharp.Threading.Tasks.UniTask<SteamWebApiTicketAcquireResult> AcquireAsync(
            string identity,
            TimeSpan timeout,
            CancellationToken cancellationToken);
    }

    /// <summary>発行済みチケットの保持ハンドル。破棄時に解放する</summary>
    internal interface ISteamWebApiTicketLease : IDisposable
    {
        string TicketHex { get; }
    }
}
