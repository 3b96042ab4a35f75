// Replacement for UniTask (Cysharp.Threading.Tasks): UniTaskCompletionSource and UniTaskCompletionSource<T>.
using System;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Each source wraps one promise; the generic one lacks TrySetCanceled, which UniTask's version
    /// has.
    /// </summary>
    public class UniTaskCompletionSource
    {
        readonly UniTaskPromise promise = new UniTaskPromise();

        public UniTask Task => new UniTask(promise);

        public bool TrySetResult() => promise.TrySucceed();
        public bool TrySetException(Exception exception) => promise.TryFault(exception ?? throw new ArgumentNullException(nameof(exception)));
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => promise.TryCancel(cancellationToken);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly UniTaskPromise<T> promise = new UniTaskPromise<T>();

        public UniTask<T> Task => new UniTask<T>(promise);

        public bool TrySetResult(T result) => promise.TrySucceed(result);
        public bool TrySetException(Exception exception) => promise.TryFault(exception ?? throw new ArgumentNullException(nameof(exception)));
    }
}
