// Replacement for UniTask (Cysharp.Threading.Tasks): UniTask's static factory (CompletedTask, FromResult, Yield, Delay, WaitUntil, WhenAll, thread switches ...).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Builds UniTask's static factories on promises that are settled later. Yield queues one
    /// continuation. DelayFrame, Delay, WaitUntil and WaitWhile go through FromLoop, which
    /// registers a LoopItem that the player loop calls each tick until its check passes, the token
    /// cancels or the check throws. Frame delays skip the frame they start on. Scaled and unscaled
    /// delays sum the per-frame delta from the next frame, so a 0.5 s delay at 60 fps ends after
    /// about 30 frames, while Realtime compares against a stopwatch. WhenAll faults on the first
    /// failure and succeeds when a shared counter reaches zero; WhenAny settles with the first task
    /// to finish.
    /// </summary>
    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        internal static UniTask Canceled(CancellationToken token) => new UniTask(UniTaskPromise.Canceled(token));

        public static UniTask Yield() => Yield(PlayerLoopTiming.Update, CancellationToken.None);
        public static UniTask Yield(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing) => Yield(timing, CancellationToken.None);

        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            var p = new UniTaskPromise();
            PlayerLoopHelper.AddContinuation(timing, () =>
            {
                if (cancellationToken.IsCancellationRequested) p.TryCancel(cancellationToken);
                else p.TrySucceed();
            });
            return new UniTask(p);
        }

        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayFrameCount < 0) throw new ArgumentOutOfRangeException(nameof(delayFrameCount));
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            int startFrame = Time.frameCount, passed = 0;
            return FromLoop(delayTiming, cancellationToken, () =>
            {
                if (delayFrameCount == 0) return true;
                if (Time.frameCount == startFrame) return false;
                return ++passed >= delayFrameCount;
            });
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayTimeSpan < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delayTimeSpan), "Delay must not be negative.");
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            double seconds = delayTimeSpan.TotalSeconds, elapsed = 0;
            int startFrame = Time.frameCount;
            if (delayType == DelayType.Realtime)
            {
                var watch = Stopwatch.StartNew();
                return FromLoop(delayTiming, cancellationToken, () => watch.Elapsed.TotalSeconds >= seconds);
            }
            return FromLoop(delayTiming, cancellationToken, () =>
            {
                if (elapsed == 0 && Time.frameCount == startFrame) return seconds <= 0;
                elapsed += delayType == DelayType.UnscaledDeltaTime ? Time.unscaledDeltaTime : Time.deltaTime;
                return elapsed >= seconds;
            });
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            return FromLoop(timing, cancellationToken, predicate);
        }

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            return FromLoop(timing, cancellationToken, () => !predicate());
        }

        static UniTask FromLoop(PlayerLoopTiming timing, CancellationToken token, Func<bool> done)
        {
            var item = new LoopItem(done, token);
            PlayerLoopHelper.AddAction(timing, item);
            return new UniTask(item.Promise);
        }

        sealed class LoopItem : IPlayerLoopItem
        {
            public readonly UniTaskPromise Promise = new UniTaskPromise();
            readonly Func<bool> done;
            readonly CancellationToken token;
            public LoopItem(Func<bool> done, CancellationToken token) { this.done = done; this.token = token; }

            public bool MoveNext()
            {
                if (Promise.IsCompleted) return false;
                if (token.IsCancellationRequested) { Promise.TryCancel(token); return false; }
                bool finished;
                try { finished = done(); }
                catch (Exception e) { Promise.TryFault(e); return false; }
                if (finished) { Promise.TrySucceed(); return false; }
                return true;
            }
        }

        /// <summary>
        /// Returns a plain UniTask here; UniTask itself returns a SwitchToMainThreadAwaitable.
        /// </summary>
        public static UniTask SwitchToMainThread(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return Canceled(cancellationToken);
            if (PlayerLoopHelper.IsMainThread) return CompletedTask;
            return Yield(PlayerLoopTiming.Update, cancellationToken);
        }

        /// <summary>
        /// Returns a plain UniTask whose promise is settled from a pool thread; UniTask itself
        /// returns a SwitchToThreadPoolAwaitable.
        /// </summary>
        public static UniTask SwitchToThreadPool()
        {
            var p = new UniTaskPromise();
            ThreadPool.UnsafeQueueUserWorkItem(_ => p.TrySucceed(), null);
            return new UniTask(p);
        }

        public static UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return new UniTask<T>(UniTaskPromise<T>.Canceled(cancellationToken));
            var p = new UniTaskPromise<T>();
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                Action settle;
                try
                {
                    T value = func();
                    settle = () => { if (cancellationToken.IsCancellationRequested) p.TryCancel(cancellationToken); else p.TrySucceed(value); };
                }
                catch (Exception e) { settle = () => p.TryFault(e); }
                if (configureAwait) PlayerLoopHelper.AddContinuation(PlayerLoopTiming.Update, settle);
                else settle();
            }, null);
            return new UniTask<T>(p);
        }

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        public static UniTask WhenAll(IEnumerable<UniTask> tasks)
        {
            var list = tasks.ToArray();
            var p = new UniTaskPromise();
            int remaining = list.Length;
            if (remaining == 0) return CompletedTask;
            foreach (var t in list)
            {
                var awaiter = t.GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { awaiter.GetResult(); }
                    catch (Exception e) { p.TryFault(e); return; }
                    if (Interlocked.Decrement(ref remaining) == 0) p.TrySucceed();
                });
            }
            return new UniTask(p);
        }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks)
        {
            var list = tasks.ToArray();
            var results = new T[list.Length];
            if (list.Length == 0) return new UniTask<T[]>(results);
            var p = new UniTaskPromise<T[]>();
            int remaining = list.Length;
            for (int i = 0; i < list.Length; i++)
            {
                int index = i;
                var awaiter = list[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { results[index] = awaiter.GetResult(); }
                    catch (Exception e) { p.TryFault(e); return; }
                    if (Interlocked.Decrement(ref remaining) == 0) p.TrySucceed(results);
                });
            }
            return new UniTask<T[]>(p);
        }

        public static UniTask<int> WhenAny(params UniTask[] tasks)
        {
            if (tasks.Length == 0) throw new ArgumentException("WhenAny needs at least one task.", nameof(tasks));
            var p = new UniTaskPromise<int>();
            for (int i = 0; i < tasks.Length; i++)
            {
                int index = i;
                var awaiter = tasks[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { awaiter.GetResult(); }
                    catch (Exception e) { p.TryFault(e); return; }
                    p.TrySucceed(index);
                });
            }
            return new UniTask<int>(p);
        }
    }
}
