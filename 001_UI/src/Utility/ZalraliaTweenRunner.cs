/*
 * Extension method that runs a DOTween tween as an awaitable, tied both to the caller's token and
 * to a Component's lifetime. It checks its inputs before creating the tween, links the two
 * cancellation sources, and awaits the tween. If the await is cancelled, it kills the tween if it
 * is still active and rethrows OperationCanceledException.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public static class ZalraliaTweenRunner
    {
        public static async UniTask RunAsync(
            this Component lifetimeOwner,
            CancellationToken cancellationToken,
            Func<Tween> createTween)
        {
            // CancellationToken.None is rejected because it can never be cancelled.
            if (!cancellationToken.CanBeCanceled)
            {
                throw new ArgumentException(
                    $"{nameof(ZalraliaTweenRunner)} requires a cancellable token.",
                    nameof(cancellationToken));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Unity's bool conversion is false for a destroyed component, so a destroyed owner is
            // reported as a cancellation rather than as a null error.
            if (!lifetimeOwner)
            {
                throw new OperationCanceledException(
                    "The Tween lifetime owner has already been destroyed.",
                    cancellationToken);
            }

            if (createTween == null)
            {
                throw new ArgumentNullException(nameof(createTween));
            }

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                lifetimeOwner.GetCancellationTokenOnDestroy());
            var linkedToken = linkedCts.Token;
            linkedToken.ThrowIfCancellationRequested();

            var tween = createTween();
            if (tween == null)
            {
                throw new InvalidOperationException("The Tween factory returned null.");
            }

            try
            {
                // CancelAwait ends only the await when the token is cancelled and leaves the tween
                // running, which is why the catch block kills it itself.
                await tween.ToUniTask(
                    TweenCancelBehaviour.CancelAwait,
                    linkedToken);
            }
            catch (OperationCanceledException)
            {
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                if (tween.IsActive())
                {
                    tween.Kill();
                }

                throw;
            }

            // A cancellation or owner destruction that happens during this final yield still
            // surfaces as OperationCanceledException.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            linkedToken.ThrowIfCancellationRequested();
        }
    }
}
