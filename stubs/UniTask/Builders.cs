// Replacement for UniTask (Cysharp.Threading.Tasks.CompilerServices): async method builders for UniTask, UniTask<T>, UniTaskVoid.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    /// <summary>
    /// Async method builders that run the state machine synchronously in Start and create a promise
    /// only at the first await that suspends. Until then, the generic SetResult keeps the value and
    /// SetException creates a faulted promise, so Task can reflect a synchronous finish. Runner
    /// sets _promise and _run before copying the state machine into the box, so the boxed copy's
    /// builder already holds both and later awaits reuse them. The void builder keeps no promise
    /// and publishes exceptions to UnobservedErrors.
    /// </summary>
    internal sealed class StateMachineBox<TStateMachine> where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine StateMachine;
        public readonly Action Run;
        public StateMachineBox() { Run = MoveNext; }
        void MoveNext() => StateMachine.MoveNext();
    }

    public struct AsyncUniTaskMethodBuilder
    {
        UniTaskPromise _promise;
        Action _run;

        public static AsyncUniTaskMethodBuilder Create() => default;

        public UniTask Task => _promise == null ? UniTask.CompletedTask : new UniTask(_promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult() => _promise?.TrySucceed();

        public void SetException(Exception exception)
        {
            if (_promise == null) _promise = UniTaskPromise.Faulted(exception);
            else _promise.TryFault(exception);
        }

        Action Runner<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (_run != null) return _run;
            _promise ??= new UniTaskPromise();
            var box = new StateMachineBox<TStateMachine>();
            _run = box.Run;
            box.StateMachine = stateMachine;
            return _run;
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(Runner(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(Runner(ref stateMachine));
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        UniTaskPromise<T> _promise;
        Action _run;
        T _result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;

        public UniTask<T> Task => _promise == null ? new UniTask<T>(_result) : new UniTask<T>(_promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }

        public void SetResult(T result)
        {
            if (_promise == null) _result = result;
            else _promise.TrySucceed(result);
        }

        public void SetException(Exception exception)
        {
            if (_promise == null) _promise = UniTaskPromise<T>.Faulted(exception);
            else _promise.TryFault(exception);
        }

        Action Runner<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (_run != null) return _run;
            _promise ??= new UniTaskPromise<T>();
            var box = new StateMachineBox<TStateMachine>();
            _run = box.Run;
            box.StateMachine = stateMachine;
            return _run;
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(Runner(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(Runner(ref stateMachine));
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        Action _run;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => UnobservedErrors.Publish(exception);

        Action Runner<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (_run != null) return _run;
            var box = new StateMachineBox<TStateMachine>();
            _run = box.Run;
            box.StateMachine = stateMachine;
            return _run;
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(Runner(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(Runner(ref stateMachine));
    }
}
