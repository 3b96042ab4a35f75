// Replacement for DOTween (DG.Tweening): the shortcut tweens the game calls on Transform, Material and uGUI / sprite components.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    internal static class Lerp
    {
        public static Vector3 V3(Vector3 a, Vector3 b, float t) => Vector3.LerpUnclamped(a, b, t);
        public static Vector2 V2(Vector2 a, Vector2 b, float t) => Vector2.LerpUnclamped(a, b, t);
        public static Color C(Color a, Color b, float t) => Color.LerpUnclamped(a, b, t);
        public static float F(float a, float b, float t) => a + (b - a) * t;
        public static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;
        public static Vector2 Snap(Vector2 v, bool snapping) => snapping ? new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)) : v;
        public static float Snap(float v, bool snapping) => snapping ? Mathf.Round(v) : v;
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector3>(() => target.position, v => target.position = Lerp.Snap(v, snapping), endValue, duration, Lerp.V3, target);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => new ValueTweener<float>(() => target.position.y, v => { var p = target.position; p.y = Lerp.Snap(v, snapping); target.position = p; }, endValue, duration, Lerp.F, target);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector3>(() => target.localPosition, v => target.localPosition = Lerp.Snap(v, snapping), endValue, duration, Lerp.V3, target);

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => new ValueTweener<float>(() => target.localPosition.x, v => { var p = target.localPosition; p.x = Lerp.Snap(v, snapping); target.localPosition = p; }, endValue, duration, Lerp.F, target);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => new ValueTweener<float>(() => target.localPosition.y, v => { var p = target.localPosition; p.y = Lerp.Snap(v, snapping); target.localPosition = p; }, endValue, duration, Lerp.F, target);

        public static Tweener DOLocalMoveZ(this Transform target, float endValue, float duration, bool snapping = false)
            => new ValueTweener<float>(() => target.localPosition.z, v => { var p = target.localPosition; p.z = Lerp.Snap(v, snapping); target.localPosition = p; }, endValue, duration, Lerp.F, target);

        /// <summary>
        /// This stub has only the Vector3 form, while DOTween also has a DOScale overload that
        /// takes one float and applies it to all three axes.
        /// </summary>
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => new ValueTweener<Vector3>(() => target.localScale, v => target.localScale = v, endValue, duration, Lerp.V3, target);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
            => new ValueTweener<float>(() => target.localScale.x, v => { var s = target.localScale; s.x = v; target.localScale = s; }, endValue, duration, Lerp.F, target);

        public static Tweener DOScaleY(this Transform target, float endValue, float duration)
            => new ValueTweener<float>(() => target.localScale.y, v => { var s = target.localScale; s.y = v; target.localScale = s; }, endValue, duration, Lerp.F, target);

        /// <summary>
        /// This stub has no RotateMode argument, unlike DOTween, and always slerps between the
        /// start and end quaternions.
        /// </summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
        {
            var end = Quaternion.Euler(endValue);
            return new ValueTweener<Quaternion>(() => target.rotation, v => target.rotation = v, end, duration, Quaternion.SlerpUnclamped, target);
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            int swings = Math.Max(1, vibrato);
            float bounce = Mathf.Clamp01(elasticity);
            var tween = new OffsetTweener(() => target.localScale, v => target.localScale = v, x =>
            {
                float wave = (float)Math.Sin(x * Math.PI * swings);
                if (wave < 0f) wave *= bounce;
                return punch * (wave * (1f - x));
            }, duration, target);
            tween.ease = Ease.Linear;
            return tween;
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            int count = Math.Max(2, (int)Math.Round(Math.Max(1, vibrato) * Math.Max(duration, 0.01f)));
            var random = new System.Random();
            var points = new Vector3[count + 1];
            float angle = (float)(random.NextDouble() * 360.0);
            for (int i = 0; i < count; i++)
            {
                float magnitude = fadeOut ? strength * (1f - (float)i / count) : strength;
                angle += 180f + (float)((random.NextDouble() * 2.0 - 1.0) * Mathf.Clamp(randomness, 0f, 180f));
                float rad = angle * Mathf.Deg2Rad;
                points[i] = new Vector3((float)Math.Cos(rad) * magnitude, (float)Math.Sin(rad) * magnitude, 0f);
            }
            points[count] = Vector3.zero;
            var tween = new OffsetTweener(() => target.localPosition, v => target.localPosition = Lerp.Snap(v, snapping), x =>
            {
                float f = x * count;
                int i = Math.Min(count - 1, (int)f);
                return Vector3.LerpUnclamped(i == 0 ? Vector3.zero : points[i - 1], points[i], f - i);
            }, duration, target);
            tween.ease = Ease.Linear;
            return tween;
        }

        public static Tweener DOColor(this Material target, Color endValue, float duration)
            => new ValueTweener<Color>(() => target.color, v => target.color = v, endValue, duration, Lerp.C, target);

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }

    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
            => new ValueTweener<float>(() => target.alpha, v => target.alpha = v, endValue, duration, Lerp.F, target);

        public static Tweener DOFade(this Graphic target, float endValue, float duration)
            => new ValueTweener<float>(() => target.color.a, v => { var c = target.color; c.a = v; target.color = c; }, endValue, duration, Lerp.F, target);

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
            => new ValueTweener<Color>(() => target.color, v => target.color = v, endValue, duration, Lerp.C, target);

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
            => new ValueTweener<float>(() => target.fillAmount, v => target.fillAmount = v, Mathf.Clamp01(endValue), duration, Lerp.F, target);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector2>(() => target.anchoredPosition, v => target.anchoredPosition = Lerp.Snap(v, snapping), endValue, duration, Lerp.V2, target);

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector2>(() => target.sizeDelta, v => target.sizeDelta = Lerp.Snap(v, snapping), endValue, duration, Lerp.V2, target);

        public static Tweener DOAnchorMin(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector2>(() => target.anchorMin, v => target.anchorMin = Lerp.Snap(v, snapping), endValue, duration, Lerp.V2, target);

        public static Tweener DOAnchorMax(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => new ValueTweener<Vector2>(() => target.anchorMax, v => target.anchorMax = Lerp.Snap(v, snapping), endValue, duration, Lerp.V2, target);
    }

    public static class DOTweenModuleSprite
    {
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => new ValueTweener<float>(() => target.color.a, v => { var c = target.color; c.a = v; target.color = c; }, endValue, duration, Lerp.F, target);
    }
}
