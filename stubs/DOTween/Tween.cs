// Replacement for DOTween (DG.Tweening): Tween, Tweener and Sequence, the time model they share and the per-frame update on the engine loop.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// DOTween's LoopType also has an Incremental value, which is missing in this stub; only
    /// Restart and Yoyo exist here.
    /// </summary>
    public enum LoopType { Restart, Yoyo }

    /// <summary>
    /// This stub has only two link behaviours, while DOTween's LinkBehaviour also has pause, play,
    /// restart and complete variants for disable and enable.
    /// </summary>
    public enum LinkBehaviour { KillOnDisable, KillOnDestroy }

    /// <summary>
    /// Tween here has no id, delay or timeScale settings, unlike DOTween's Tween, so tweens can be
    /// found and killed only by their target.
    /// </summary>
    public abstract class Tween
    {
        internal object target;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.OutQuad;
        internal bool isIndependentUpdate;
        internal bool autoKill = true;
        internal bool active = true, playing = true, started, complete;
        internal float elapsed;
        internal Sequence parent;
        internal readonly int createdFrame;
        internal GameObject linkTarget;
        internal LinkBehaviour linkBehaviour;
        internal TweenCallback onComplete, onKill;
        List<Action> finishWaiters;
        bool finished;

        internal Tween()
        {
            createdFrame = Time.frameCount;
            TweenManager.Add(this);
        }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal abstract void Startup();
        internal abstract void ApplyLoopTime(float local, int loop);
        internal virtual void Rewind() { }

        // Puts the tween at `time` seconds after its start (all loops), applying values and firing callbacks.
        internal void Goto(float time)
        {
            if (!active) return;
            if (!started) { started = true; Startup(); }
            elapsed = time;
            bool reachedEnd = duration <= 0f || (loops >= 0 && time >= FullDuration);
            int loop; float local;
            if (reachedEnd) { loop = Math.Max(1, loops) - 1; local = duration; }
            else { loop = (int)Math.Floor(time / duration); local = time - loop * duration; }
            ApplyLoopTime(local, loop);
            if (reachedEnd && !complete)
            {
                complete = true;
                onComplete?.Invoke();
                NotifyFinished();
                if (autoKill && parent == null) KillCore(false);
            }
        }

        internal void KillCore(bool completeFirst)
        {
            if (!active) return;
            if (completeFirst && loops >= 0 && !complete) Goto(FullDuration);
            if (!active) return;
            active = false;
            onKill?.Invoke();
            KillChildren();
            NotifyFinished();
        }

        internal virtual void KillChildren() { }

        internal void AddFinishWaiter(Action waiter)
        {
            if (finished || !active) { waiter(); return; }
            (finishWaiters ??= new List<Action>()).Add(waiter);
        }

        void NotifyFinished()
        {
            if (finished) return;
            finished = true;
            var waiters = finishWaiters;
            finishWaiters = null;
            if (waiters != null) foreach (var w in waiters) w();
        }
    }

    public abstract class Tweener : Tween
    {
        internal abstract void Apply(float easedPosition);

        internal override void ApplyLoopTime(float local, int loop)
        {
            float t = duration > 0f ? Mathf.Clamp01(local / duration) : 1f;
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) t = 1f - t;
            Apply(Easing.Evaluate(ease, t));
        }
    }

    internal sealed class ValueTweener<T> : Tweener
    {
        readonly Func<T> getter;
        readonly Action<T> setter;
        readonly T endValue;
        readonly Func<T, T, float, T> interpolate;
        T startValue;

        public ValueTweener(Func<T> getter, Action<T> setter, T endValue, float duration, Func<T, T, float, T> interpolate, object target)
        {
            this.getter = getter; this.setter = setter; this.endValue = endValue; this.interpolate = interpolate;
            this.duration = Math.Max(0f, duration);
            this.target = target;
        }

        internal override void Startup() => startValue = getter();
        internal override void Apply(float easedPosition) => setter(interpolate(startValue, endValue, easedPosition));
    }

    // A tween whose value is an offset from the start that returns to zero (punch, shake).
    internal sealed class OffsetTweener : Tweener
    {
        readonly Func<Vector3> getter;
        readonly Action<Vector3> setter;
        readonly Func<float, Vector3> offsetAt;
        Vector3 startValue;

        public OffsetTweener(Func<Vector3> getter, Action<Vector3> setter, Func<float, Vector3> offsetAt, float duration, object target)
        {
            this.getter = getter; this.setter = setter; this.offsetAt = offsetAt;
            this.duration = Math.Max(0f, duration);
            this.target = target;
        }

        internal override void Startup() => startValue = getter();
        internal override void Apply(float easedPosition) => setter(startValue + (easedPosition >= 1f ? Vector3.zero : offsetAt(easedPosition)));
    }

    public sealed class Sequence : Tween
    {
        sealed class Item
        {
            public float Start;
            public Tween Tween;
            public TweenCallback Callback;
        }

        readonly List<Item> items = new List<Item>();
        float lastInsertStart;
        int lastLoop = -1;
        float lastTime;

        internal Sequence() { ease = Ease.Linear; }

        internal void AddTween(float start, Tween tween, bool isJoin)
        {
            if (tween == null || tween == this) return;
            if (tween.loops < 0) tween.loops = 1;
            tween.parent = this;
            tween.playing = true;
            items.Add(new Item { Start = start, Tween = tween });
            if (!isJoin) lastInsertStart = start;
            duration = Math.Max(duration, start + tween.FullDuration);
        }

        internal void AppendCore(Tween tween) => AddTween(duration, tween, false);
        internal void JoinCore(Tween tween) => AddTween(lastInsertStart, tween, true);
        internal void AppendIntervalCore(float interval) { lastInsertStart = duration; duration += Math.Max(0f, interval); }
        internal void AppendCallbackCore(TweenCallback callback)
        {
            lastInsertStart = duration;
            items.Add(new Item { Start = duration, Callback = callback });
        }

        internal override void Startup() { }

        internal override void ApplyLoopTime(float local, int loop)
        {
            bool backwards = loopType == LoopType.Yoyo && (loop & 1) == 1;
            float t = backwards ? duration - local : local;
            if (loop != lastLoop)
            {
                if (lastLoop >= 0 && !backwards && loopType == LoopType.Restart) Rewind();
                lastTime = backwards ? float.PositiveInfinity : -1f;
                lastLoop = loop;
            }
            if (!backwards)
            {
                foreach (var item in items.ToArray())
                {
                    if (!active) return;
                    if (item.Callback != null)
                    {
                        if (lastTime < item.Start && item.Start <= t) item.Callback();
                        continue;
                    }
                    var child = item.Tween;
                    if (t < item.Start || !child.active) continue;
                    float childTime = Math.Min(t - item.Start, child.FullDuration);
                    if (child.complete && childTime >= child.FullDuration) continue;
                    child.Goto(childTime);
                }
            }
            else
            {
                var all = items.ToArray();
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    if (!active) return;
                    var item = all[i];
                    if (item.Callback != null)
                    {
                        if (t <= item.Start && item.Start < lastTime) item.Callback();
                        continue;
                    }
                    var child = item.Tween;
                    if (!child.started || !child.active) continue;
                    child.complete = false;
                    child.Goto(Math.Max(0f, Math.Min(t - item.Start, child.FullDuration)));
                }
            }
            lastTime = t;
        }

        internal override void Rewind()
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var child = items[i].Tween;
                if (child == null || !child.started || !child.active) continue;
                child.complete = false;
                child.Goto(0f);
                child.Rewind();
            }
        }

        internal override void KillChildren()
        {
            foreach (var item in items) item.Tween?.KillCore(false);
        }
    }

    internal static class TweenManager
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static bool hooked;

        internal static void Add(Tween tween)
        {
            if (!hooked)
            {
                hooked = true;
                EngineLoop.Register(EngineLoop.Phase.Update, Update);
                EngineLoop.Resetting += () => tweens.Clear();
            }
            tweens.Add(tween);
        }

        internal static IEnumerable<Tween> TopLevel()
        {
            foreach (var t in tweens.ToArray()) if (t.active && t.parent == null) yield return t;
        }

        static void Update()
        {
            foreach (var tween in tweens.ToArray())
            {
                if (!tween.active || tween.parent != null) continue;
                if (!ReferenceEquals(tween.linkTarget, null))
                {
                    if (!tween.linkTarget || (tween.linkBehaviour == LinkBehaviour.KillOnDisable && !tween.linkTarget.activeInHierarchy))
                    {
                        tween.KillCore(false);
                        continue;
                    }
                }
                if (!tween.playing || tween.createdFrame == Time.frameCount) continue;
                float dt = tween.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime;
                try { tween.Goto(tween.elapsed + dt); }
                catch (Exception e)
                {
                    if (!(e is MissingReferenceException || e is NullReferenceException)) Debug.LogException(e);
                    tween.KillCore(false);
                }
            }
            tweens.RemoveAll(t => !t.active || t.parent != null);
        }
    }
}
