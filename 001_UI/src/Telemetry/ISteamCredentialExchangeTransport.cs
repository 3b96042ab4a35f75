/*
 * Posts a JSON request body, given as bytes, for credential exchange and returns the HTTP
 * response; the token can cancel it.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;

namespace Telemetry
{
    /// <summary>認証情報交換リクエストの送信</summary>
    internal interface ISteamCredentialExchangeTransport
    {
        UniTask<SteamCredentialExchangeHttpResponse> PostJsonAsync(byte[] requestBody, CancellationToken cancellationToken);
    }
}
