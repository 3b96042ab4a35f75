// Stand-in for Unity Addressables (UnityEngine.ResourceManagement.AsyncOperations): operation handles and their status.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The shared state behind a handle: result, status, reference count and completion callbacks.
    internal sealed class AddressablesOperation
    {
        internal readonly string DebugName;
        internal object Result;
        internal AsyncOperationStatus Status;
        internal Exception Exception;
        internal bool IsDone;
        internal int ReferenceCount = 1;
        internal int Version;
        internal Func<AddressablesOperation, object> Work;
        internal Action<AddressablesOperation> OnReleased;
        internal Action<AddressablesOperation> Callbacks;
        private TaskCompletionSource<object> _tcs;

        internal AddressablesOperation(string debugName) { DebugName = debugName; }

        internal Task<object> Task
        {
            get
            {
                if (_tcs == null)
                {
                    _tcs = new TaskCompletionSource<object>();
                    if (IsDone) _tcs.TrySetResult(Result);
                }
                return _tcs.Task;
            }
        }

        // Runs the work now if it has not run yet (WaitForCompletion, or the frame loop's turn).
        internal void RunNow()
        {
            if (IsDone) return;
            var work = Work;
            Work = null;
            if (work == null) return;
            try
            {
                Complete(work(this), AsyncOperationStatus.Succeeded, null);
            }
            catch (Exception e)
            {
                Complete(null, AsyncOperationStatus.Failed, e);
            }
        }

        internal void Complete(object result, AsyncOperationStatus status, Exception exception)
        {
            if (IsDone) return;
            Result = result;
            Status = status;
            Exception = exception;
            IsDone = true;
            Work = null;
            if (exception != null) Debug.LogError($"{exception.GetType().Name} : {exception.Message}");
            // A task's awaiters get the result even on failure, as Addressables does (the handle carries the status).
            _tcs?.TrySetResult(result);
            var callbacks = Callbacks;
            Callbacks = null;
            if (callbacks == null) return;
            foreach (Action<AddressablesOperation> callback in callbacks.GetInvocationList())
            {
                try { callback(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void AddCallback(Action<AddressablesOperation> callback)
        {
            if (IsDone) callback(this);
            else Callbacks += callback;
        }

        internal void RemoveCallback(Action<AddressablesOperation> callback) => Callbacks -= callback;

        internal void Release()
        {
            if (ReferenceCount <= 0) return;
            ReferenceCount--;
            if (ReferenceCount > 0) return;
            Version++;
            OnReleased?.Invoke(this);
        }
    }

    public struct AsyncOperationHandle
    {
        internal readonly AddressablesOperation Op;
        internal readonly int Version;
        // Completed subscribers, so that a removal finds the wrapper made for the same delegate.
        private static readonly Dictionary<(AddressablesOperation, Action<AsyncOperationHandle>), Action<AddressablesOperation>> s_wrappers = new();
        internal AsyncOperationHandle(AddressablesOperation op, int version) { Op = op; Version = version; }

        public bool IsValid() => Op != null && Op.Version == Version && Op.ReferenceCount > 0;

        internal AddressablesOperation Checked
        {
            get
            {
                if (!IsValid()) throw new Exception("Attempting to use an invalid operation handle");
                return Op;
            }
        }

        public bool IsDone => !IsValid() || Op.IsDone;
        public AsyncOperationStatus Status => Checked.Status;
        public object Result => Checked.Result;
        public Exception OperationException => Checked.Exception;

        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                var op = Checked;
                var handler = value;
                var version = Version;
                Action<AddressablesOperation> wrapper = o => { s_wrappers.Remove((op, handler)); handler(new AsyncOperationHandle(o, version)); };
                s_wrappers[(op, value)] = wrapper;
                op.AddCallback(wrapper);
            }
            remove
            {
                if (Op != null && s_wrappers.Remove((Op, value), out var wrapper)) Op.RemoveCallback(wrapper);
            }
        }

        public object WaitForCompletion()
        {
            if (!IsValid()) return null;
            Op.RunNow();
            return Op.Result;
        }

        public override int GetHashCode() => Op == null ? 0 : Op.GetHashCode() * 17 + Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle h && h.Op == Op && h.Version == Version;
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly AddressablesOperation Op;
        internal readonly int Version;

        internal AsyncOperationHandle(AddressablesOperation op) { Op = op; Version = op?.Version ?? 0; }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.Op, handle.Version);

        public bool IsValid() => Op != null && Op.Version == Version && Op.ReferenceCount > 0;

        private AddressablesOperation Checked
        {
            get
            {
                if (!IsValid()) throw new Exception("Attempting to use an invalid operation handle");
                return Op;
            }
        }

        public bool IsDone => !IsValid() || Op.IsDone;
        public AsyncOperationStatus Status => Checked.Status;
        public TObject Result => Checked.Result is TObject t ? t : default;
        public Exception OperationException => Checked.Exception;

        public Task<TObject> Task
        {
            get
            {
                var task = Checked.Task;
                return task.IsCompleted ? System.Threading.Tasks.Task.FromResult(task.Result is TObject t ? t : default) : Convert(task);
            }
        }

        private static async Task<TObject> Convert(Task<object> task)
        {
            var result = await task.ConfigureAwait(false);
            return result is TObject t ? t : default;
        }

        public override int GetHashCode() => Op == null ? 0 : Op.GetHashCode() * 17 + Version;
        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> h && h.Op == Op && h.Version == Version;
    }
}
