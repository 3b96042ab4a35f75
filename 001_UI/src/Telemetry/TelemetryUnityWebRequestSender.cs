/*
 * Sends a UnityWebRequest and awaits it as a UniTask, running
 * TelemetryNetworkPolicy.BeforeDispatch first and aborting the request if the token is cancelled
 * in flight. Once cancellation has been requested, any resulting failure surfaces as
 * OperationCanceledException.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine.Networking;

namespace Telemetry;

internal static class TelemetryUnityWebRequestSender {
    internal static UniTask SendAsync(
        UnityWebRequest request,
        CancellationToken cancellationToken) {
        return SendCoreAsync(request, cancellationToken, false);
    }

    private static async UniTask SendCoreAsync(
        UnityWebRequest request,
        CancellationToken cancellationToken,
        bool loopbackTest) {
        if (request == null) {
            throw new ArgumentNullException(nameof(request));
        }

        // An already cancelled token throws before the policy hook runs or anything is sent.
        cancellationToken.ThrowIfCancellationRequested();
        if (!loopbackTest) {
            TelemetryNetworkPolicy.BeforeDispatch();
        }

        // The registration aborts the request on cancellation and is disposed on exit, so a later
        // cancellation cannot reach it.
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();
        using CancellationTokenRegistration registration = cancellationToken.RegisterWithoutCaptureExecutionContext(
            static state => ((UnityWebRequest)state).Abort(),
            request);
        try {
            await operation.ToUniTask();
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested) {
            throw new OperationCanceledException(cancellationToken);
        }
    }
}
