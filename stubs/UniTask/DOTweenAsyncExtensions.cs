// Replacement for UniTask's DOTween integration (Cysharp.Threading.Tasks): awaiting tweens (GetAwaiter, ToUniTask with TweenCancelBehaviour).
using System;
using System.Threading;
using DG.Tweening;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Settles a promise when the tween finishes or the token cancels; only two of UniTask's cancel
    /// behaviours exist here, so there are no Complete options.
    /// </summary>
    public enum TweenCancelBehaviour { Kill, CancelAwait }

    public static class DOTweenAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this Tween tween) => ToUniTask(tween).GetAwaiter();

        public static UniTask ToUniTask(this Tween tween, TweenCancelBehaviour tweenCancelBehaviour = TweenCancelBehaviour.Kill, CancellationToken cancellationToken = default)
        {
            if (tween == null) throw new ArgumentNullException(nameof(tween));
            if (!tween.IsActive()) return UniTask.CompletedTask;
            if (cancellationToken.IsCancellationRequested)
            {
                if (tweenCancelBehaviour == TweenCancelBehaviour.Kill) tween.Kill();
                return UniTask.Canceled(cancellationToken);
            }
            var p = new UniTaskPromise();
            CancellationTokenRegistration registration = default;
            if (cancellationToken.CanBeCanceled)
            {
                registration = cancellationToken.Register(() =>
                {
                    if (!p.TryCancel(cancellationToken)) return;
                    if (tweenCancelBehaviour == TweenCancelBehaviour.Kill) tween.Kill();
                });
            }
            tween.AddFinishWaiter(() =>
            {
                registration.Dispose();
                p.TrySucceed();
            });
            return new UniTask(p);
        }
    }
}
