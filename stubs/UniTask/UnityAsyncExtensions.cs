// Replacement for UniTask (Cysharp.Threading.Tasks): Unity integration — GetCancellationTokenOnDestroy, awaiting AsyncOperation (GetAwaiter, ToUniTask) and UnityWebRequestAsyncOperation.
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour monoBehaviour) => monoBehaviour.destroyCancellationToken;

        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
        {
            if (component is MonoBehaviour mb) return mb.destroyCancellationToken;
            if (!component) return new CancellationToken(true);
            return GetCancellationTokenOnDestroy(component.gameObject);
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            if (!gameObject) return new CancellationToken(true);
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>();
            if (!trigger) trigger = gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.destroyCancellationToken;
        }

        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => ToUniTask(asyncOperation).GetAwaiter();

        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (asyncOperation == null) throw new ArgumentNullException(nameof(asyncOperation));
            if (cancellationToken.IsCancellationRequested) return UniTask.Canceled(cancellationToken);
            if (asyncOperation.isDone) return UniTask.CompletedTask;
            var p = new UniTaskPromise();
            Watch(asyncOperation, progress, timing, cancellationToken, () => p.TrySucceed(), () => p.TryCancel(cancellationToken));
            return new UniTask(p);
        }

        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (asyncOperation == null) throw new ArgumentNullException(nameof(asyncOperation));
            if (cancellationToken.IsCancellationRequested) return new UniTask<UnityWebRequest>(UniTaskPromise<UnityWebRequest>.Canceled(cancellationToken));
            var p = new UniTaskPromise<UnityWebRequest>();
            void Settle()
            {
                var request = asyncOperation.webRequest;
                if (request.result == UnityWebRequest.Result.Success) p.TrySucceed(request);
                else p.TryFault(new UnityWebRequestException(request));
            }
            if (asyncOperation.isDone) Settle();
            else Watch(asyncOperation, progress, timing, cancellationToken, Settle, () =>
            {
                asyncOperation.webRequest.Abort();
                p.TryCancel(cancellationToken);
            });
            return new UniTask<UnityWebRequest>(p);
        }

        static void Watch(AsyncOperation op, IProgress<float> progress, PlayerLoopTiming timing, CancellationToken token, Action done, Action canceled)
        {
            bool finished = false;
            op.completed += _ => { if (!finished) { finished = true; done(); } };
            if (progress == null && !token.CanBeCanceled) return;
            PlayerLoopHelper.AddAction(timing, new Poll(() =>
            {
                if (finished) return false;
                if (token.IsCancellationRequested) { finished = true; canceled(); return false; }
                progress?.Report(op.progress);
                return true;
            }));
        }

        sealed class Poll : IPlayerLoopItem
        {
            readonly Func<bool> step;
            public Poll(Func<bool> step) { this.step = step; }
            public bool MoveNext() => step();
        }

        /// <summary>
        /// This exception is a private nested class that carries only a message, so callers cannot
        /// catch it by type or read the request; UniTask's UnityWebRequestException is public and
        /// exposes the request, error, text and response code.
        /// </summary>
        sealed class UnityWebRequestException : Exception
        {
            public UnityWebRequestException(UnityWebRequest request)
                : base($"{request.error} ({request.result}, {request.responseCode})") { }
        }
    }

    [DisallowMultipleComponent]
    internal sealed class AsyncDestroyTrigger : MonoBehaviour
    {
    }
}
