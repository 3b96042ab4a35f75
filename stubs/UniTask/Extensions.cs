// Replacement for UniTask (Cysharp.Threading.Tasks): UniTaskExtensions (Forget, AttachExternalCancellation), CancellationTokenExtensions, Progress.
using System;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Forget observes a task once it finishes and publishes any exception to UnobservedErrors.
    /// AttachExternalCancellation returns the source unchanged if the token cannot cancel or the
    /// task is no longer pending; otherwise it races a new promise between a token registration and
    /// the source's completion. The token extension uses UnsafeRegister, and Progress.Create wraps
    /// an action.
    /// </summary>
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            var awaiter = task.GetAwaiter();
            if (awaiter.IsCompleted) { Observe(awaiter); return; }
            awaiter.OnCompleted(() => Observe(awaiter));
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            var awaiter = task.GetAwaiter();
            if (awaiter.IsCompleted) { Observe(awaiter); return; }
            awaiter.OnCompleted(() => Observe(awaiter));
        }

        static void Observe(UniTask.Awaiter awaiter)
        {
            try { awaiter.GetResult(); }
            catch (Exception e) { UnobservedErrors.Publish(e); }
        }

        static void Observe<T>(UniTask<T>.Awaiter awaiter)
        {
            try { awaiter.GetResult(); }
            catch (Exception e) { UnobservedErrors.Publish(e); }
        }

        public static UniTask AttachExternalCancellation(this UniTask source, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || source.Status != UniTaskStatus.Pending) return source;
            if (cancellationToken.IsCancellationRequested) return UniTask.Canceled(cancellationToken);
            var p = new UniTaskPromise();
            var registration = cancellationToken.Register(() => p.TryCancel(cancellationToken));
            var awaiter = source.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                registration.Dispose();
                try { awaiter.GetResult(); p.TrySucceed(); }
                catch (Exception e) { p.TryFault(e); }
            });
            return new UniTask(p);
        }

        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> source, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || source.Status != UniTaskStatus.Pending) return source;
            if (cancellationToken.IsCancellationRequested) return new UniTask<T>(UniTaskPromise<T>.Canceled(cancellationToken));
            var p = new UniTaskPromise<T>();
            var registration = cancellationToken.Register(() => p.TryCancel(cancellationToken));
            var awaiter = source.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                registration.Dispose();
                try { p.TrySucceed(awaiter.GetResult()); }
                catch (Exception e) { p.TryFault(e); }
            });
            return new UniTask<T>(p);
        }
    }

    public static class CancellationTokenExtensions
    {
        public static CancellationTokenRegistration RegisterWithoutCaptureExecutionContext(this CancellationToken cancellationToken, Action<object> callback, object state)
            => cancellationToken.UnsafeRegister(callback, state);
    }

    public static class Progress
    {
        public static IProgress<T> Create<T>(Action<T> handler) => new ActionProgress<T>(handler);

        sealed class ActionProgress<T> : IProgress<T>
        {
            readonly Action<T> handler;
            public ActionProgress(Action<T> handler) { this.handler = handler; }
            public void Report(T value) => handler?.Invoke(value);
        }
    }
}
