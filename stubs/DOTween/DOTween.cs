// Replacement for DOTween (DG.Tweening): the DOTween entry points (Sequence, To, Kill), TweenExtensions (control) and TweenSettingsExtensions (settings, sequencing).
using System;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    using DG.Tweening.Core;

    public static class DOTween
    {
        public static Sequence Sequence() => new Sequence();

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new ValueTweener<float>(() => getter(), v => setter(v), endValue, duration, Lerp.F, null);

        public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => new ValueTweener<int>(() => getter(), v => setter(v), endValue, duration, (a, b, t) => (int)Math.Round(a + (b - a) * (double)t), null);

        /// <summary>
        /// In this stub only each tween's target is compared, while DOTween also kills tweens whose
        /// id matches the given object.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            if (targetOrId == null) return 0;
            int count = 0;
            foreach (var t in TweenManager.TopLevel())
            {
                if (!SameTarget(t.target, targetOrId)) continue;
                t.KillCore(complete);
                count++;
            }
            return count;
        }

        static bool SameTarget(object a, object b)
            => ReferenceEquals(a, b) || (!(a is UnityEngine.Object) && !(b is UnityEngine.Object) && Equals(a, b));

        /// <summary>
        /// This does nothing in this stub, unlike DOTween, which grows its tweener and sequence
        /// pools to the given capacities.
        /// </summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity) { }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t?.KillCore(complete);

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null && t.active) t.playing = true;
            return t;
        }

        public static bool IsActive(this Tween t) => t != null && t.active;
        public static float Duration(this Tween t, bool includeLoops = true)
            => t == null ? 0f : includeLoops ? (t.loops < 0 ? float.PositiveInfinity : t.duration * t.loops) : t.duration;
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null) t.ease = ease;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            if (t == null || t.started) return t;
            t.loops = loops < 0 ? -1 : Math.Max(1, loops);
            t.loopType = loopType;
            if (t.parent != null && t.loops < 0) t.loops = 1;
            return t;
        }

        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            if (t != null) t.isIndependentUpdate = isIndependentUpdate;
            return t;
        }

        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour = LinkBehaviour.KillOnDestroy) where T : Tween
        {
            if (t == null) return t;
            t.linkTarget = gameObject;
            t.linkBehaviour = behaviour;
            return t;
        }

        public static T SetTarget<T>(this T t, object target) where T : Tween
        {
            if (t != null) t.target = target;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onKill = action;
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (CanAdd(s, t)) s.AppendCore(t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            if (CanAdd(s, t)) s.JoinCore(t);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s != null && s.active && !s.started) s.AppendIntervalCore(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s != null && s.active && !s.started && callback != null) s.AppendCallbackCore(callback);
            return s;
        }

        static bool CanAdd(Sequence s, Tween t)
            => s != null && s.active && !s.started && t != null && t.active && t.parent == null && !t.started;
    }
}
