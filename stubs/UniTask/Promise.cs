// Replacement for UniTask (Cysharp.Threading.Tasks): the completion state shared by a UniTask and whoever completes it.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    internal class UniTaskPromise
    {
        readonly object _gate = new object();
        volatile UniTaskStatus _status;
        ExceptionDispatchInfo _error;
        OperationCanceledException _canceled;
        Action _first;
        List<Action> _rest;

        public UniTaskStatus Status => _status;
        public bool IsCompleted => _status != UniTaskStatus.Pending;

        int _claimed;

        public bool TrySucceed() => Finish(UniTaskStatus.Succeeded, null, null);

        public bool TryFault(Exception e)
        {
            if (e is OperationCanceledException oce) return Finish(UniTaskStatus.Canceled, null, oce);
            return Finish(UniTaskStatus.Faulted, ExceptionDispatchInfo.Capture(e), null);
        }

        public bool TryCancel(CancellationToken token) => Finish(UniTaskStatus.Canceled, null, new OperationCanceledException(token));

        protected bool Claim() => Interlocked.CompareExchange(ref _claimed, 1, 0) == 0;

        bool Finish(UniTaskStatus status, ExceptionDispatchInfo error, OperationCanceledException canceled)
        {
            if (!Claim()) return false;
            Publish(status, error, canceled);
            return true;
        }

        protected void Publish(UniTaskStatus status, ExceptionDispatchInfo error, OperationCanceledException canceled)
        {
            Action first; List<Action> rest;
            lock (_gate)
            {
                _error = error; _canceled = canceled; _status = status;
                first = _first; rest = _rest; _first = null; _rest = null;
            }
            first?.Invoke();
            if (rest != null) foreach (var c in rest) c();
        }

        /// <summary>
        /// Any number of continuations may wait here, whereas UniTask's async-method and Delay
        /// tasks throw on a second await.
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            lock (_gate)
            {
                if (_status == UniTaskStatus.Pending)
                {
                    if (_first == null) _first = continuation;
                    else (_rest ??= new List<Action>()).Add(continuation);
                    return;
                }
            }
            continuation();
        }

        public Exception Error => _status == UniTaskStatus.Faulted ? _error.SourceException : _status == UniTaskStatus.Canceled ? _canceled : null;

        public void ThrowIfNotSucceeded()
        {
            switch (_status)
            {
                case UniTaskStatus.Succeeded: return;
                case UniTaskStatus.Faulted: _error.Throw(); return;
                case UniTaskStatus.Canceled: throw _canceled;
                default: throw new InvalidOperationException("The UniTask has not completed yet; await it instead of reading its result.");
            }
        }

        internal static UniTaskPromise Faulted(Exception e) { var p = new UniTaskPromise(); p.TryFault(e); return p; }
        internal static UniTaskPromise Canceled(CancellationToken token) { var p = new UniTaskPromise(); p.TryCancel(token); return p; }
    }

    internal class UniTaskPromise<T> : UniTaskPromise
    {
        T _result;

        public bool TrySucceed(T result)
        {
            if (!Claim()) return false;
            _result = result;
            Publish(UniTaskStatus.Succeeded, null, null);
            return true;
        }

        public T GetResult() { ThrowIfNotSucceeded(); return _result; }

        internal static new UniTaskPromise<T> Faulted(Exception e) { var p = new UniTaskPromise<T>(); p.TryFault(e); return p; }
        internal static new UniTaskPromise<T> Canceled(CancellationToken token) { var p = new UniTaskPromise<T>(); p.TryCancel(token); return p; }
    }
}
