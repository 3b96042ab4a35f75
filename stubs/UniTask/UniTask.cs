// Replacement for UniTask (Cysharp.Threading.Tasks): the UniTask / UniTask<T> / UniTaskVoid awaitables.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly UniTaskPromise promise;

        internal UniTask(UniTaskPromise promise) { this.promise = promise; }

        public UniTaskStatus Status => promise == null ? UniTaskStatus.Succeeded : promise.Status;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public UniTask<bool> SuppressCancellationThrow()
        {
            var p = promise;
            if (p == null || p.Status == UniTaskStatus.Succeeded) return new UniTask<bool>(false);
            if (p.Status == UniTaskStatus.Canceled) return new UniTask<bool>(true);
            var result = new UniTaskPromise<bool>();
            p.OnCompleted(() =>
            {
                if (p.Status == UniTaskStatus.Succeeded) result.TrySucceed(false);
                else if (p.Status == UniTaskStatus.Canceled) result.TrySucceed(true);
                else result.TryFault(p.Error);
            });
            return new UniTask<bool>(result);
        }

        public override string ToString() => $"UniTask({Status})";

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask task;
            public Awaiter(in UniTask task) { this.task = task; }
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            /// <summary>
            /// GetResult can be called any number of times here because the promise is never
            /// returned to a pool; a UniTask from a real async UniTask method gives back its pooled
            /// source on the first GetResult, so a second await throws.
            /// </summary>
            public void GetResult() => task.promise?.ThrowIfNotSucceeded();
            public void OnCompleted(Action continuation)
            {
                if (task.promise == null) continuation();
                else task.promise.OnCompleted(continuation);
            }
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly UniTaskPromise<T> promise;
        readonly T result;

        public UniTask(T result) { this.result = result; promise = null; }
        internal UniTask(UniTaskPromise<T> promise) { this.promise = promise; result = default; }

        public UniTaskStatus Status => promise == null ? UniTaskStatus.Succeeded : promise.Status;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public static implicit operator UniTask(UniTask<T> self) => self.promise == null ? UniTask.CompletedTask : new UniTask(self.promise);

        public override string ToString() => promise == null ? $"UniTask({result})" : $"UniTask({Status})";

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> task;
            public Awaiter(in UniTask<T> task) { this.task = task; }
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            public T GetResult() => task.promise == null ? task.result : task.promise.GetResult();
            public void OnCompleted(Action continuation)
            {
                if (task.promise == null) continuation();
                else task.promise.OnCompleted(continuation);
            }
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    internal static class UnobservedErrors
    {
        public static void Publish(Exception e)
        {
            if (e == null || e is OperationCanceledException) return;
            try { UnityEngine.Debug.LogException(e); }
            catch { Console.Error.WriteLine(e); }
        }
    }
}
