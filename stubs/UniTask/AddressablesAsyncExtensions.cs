// Replacement for UniTask's Addressables integration (Cysharp.Threading.Tasks): awaiting AsyncOperationHandle (GetAwaiter, ToUniTask).
using System;
using System.Threading;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Turns Addressables handles into promises. A handle that is already done settles the promise
    /// at once; otherwise the handle's Completed event settles it. A player-loop poll is added only
    /// when a progress sink or a cancelable token is given, and it exists to report progress and to
    /// cancel. That poll reports only 0 or 1.
    /// </summary>
    public static class AddressablesAsyncExtensions
    {

        public static UniTask<T>.Awaiter GetAwaiter<T>(this AsyncOperationHandle<T> handle) => ToUniTask(handle).GetAwaiter();

        public static UniTask ToUniTask(this AsyncOperationHandle handle, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return UniTask.Canceled(cancellationToken);
            if (!handle.IsValid()) return UniTask.CompletedTask;
            var p = new UniTaskPromise();
            Await(handle, progress, timing, cancellationToken,
                h => { if (h.Status == AsyncOperationStatus.Succeeded) p.TrySucceed(); else p.TryFault(h.OperationException ?? new Exception("Addressables operation failed.")); },
                () => p.TryCancel(cancellationToken));
            return new UniTask(p);
        }

        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return new UniTask<T>(UniTaskPromise<T>.Canceled(cancellationToken));
            if (!handle.IsValid()) return new UniTask<T>(UniTaskPromise<T>.Faulted(new InvalidOperationException("Attempting to use an invalid operation handle.")));
            var p = new UniTaskPromise<T>();
            Await(handle, progress, timing, cancellationToken,
                h => { if (h.Status == AsyncOperationStatus.Succeeded) p.TrySucceed(handle.Result); else p.TryFault(h.OperationException ?? new Exception("Addressables operation failed.")); },
                () => p.TryCancel(cancellationToken));
            return new UniTask<T>(p);
        }

        static void Await(AsyncOperationHandle handle, IProgress<float> progress, PlayerLoopTiming timing, CancellationToken token, Action<AsyncOperationHandle> done, Action canceled)
        {
            if (handle.IsDone) { done(handle); return; }
            bool finished = false;
            handle.Completed += h => { if (!finished) { finished = true; done(h); } };
            if (progress == null && !token.CanBeCanceled) return;
            PlayerLoopHelper.AddAction(timing, new Poll(() =>
            {
                if (finished) return false;
                if (token.IsCancellationRequested) { finished = true; canceled(); return false; }
                progress?.Report(handle.IsDone ? 1f : 0f);
                return true;
            }));
        }

        sealed class Poll : IPlayerLoopItem
        {
            readonly Func<bool> step;
            public Poll(Func<bool> step) { this.step = step; }
            public bool MoveNext() => step();
        }
    }
}
