/*
 * Static DOTween helpers for UI motion: position shake, punch scale, fades, and slide-in,
 * slide-out and ping-pong moves. Slides and ping-pong first kill the transform's tweens, place it
 * at the start position and then tween it. They use anchoredPosition for a RectTransform,
 * localPosition when useLocal is set, and world position otherwise. Slides, fades and ping-pong
 * run on unscaled time and return the Tween so callers can chain or kill it. Each tween is linked
 * to its GameObject.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Animator
{
    public class UIAnimator : MonoBehaviour
    {
        private const float Duration = 0.2f; // 秒
        private const float Strength = 0.02f; // 移動距離
        /// <summary>
        /// Used when Shake is called with isStronger; five times the normal 0.02.
        /// </summary>
        private const float StrongerStrength = 0.1f; // 移動距離
        /// <summary>
        /// Passed as the vibrato argument of DOShakePosition.
        /// </summary>
        private const int ShakeCount = 20; // 往復回数
        private const float Randomness = 1.0f; // ランダムを行う度合い
        private const bool Fadeout = false; // 揺れが終わった後にフェードアウトするかどうか

        // ============================================================================
        // ボタン押下演出セット
        // ============================================================================
        private static readonly Vector3 PUNCH_POWER = new Vector3(0.5f, 0.5f, 0.5f);
        private const float PunchDuration = 0.2f; //秒（往復2倍）
        private const int PunchCount = 1; //往復回数

        public static void Shake(Transform transform, bool isStronger)
        {
            // Completing the running tween first means a repeated shake starts from that tween's
            // end value, not from an offset in the middle of a shake.
            transform.transform.DOKill(true);
            float strength = isStronger ? StrongerStrength : Strength;
            transform
                .DOShakePosition(Duration, strength, ShakeCount, Randomness, false, false)
                .SetLink(transform.gameObject);
        }

        public static void Punch(Transform transform)
        {
            // DOKill(true) snaps any running punch to its end scale, so rapid presses do not add
            // up in the scale.
            transform.transform.DOKill(true);
            transform.transform.DOPunchScale(PUNCH_POWER, PunchDuration, PunchCount, 1f)
                .SetLink(transform.gameObject);
        }

        private static Tween SlideWithBounce(
            Transform transform, Vector3 startPos, Vector3 endPos,
            float duration, bool useLocal, Ease ease, Action onComplete = null)
        {
            // Returns null for a destroyed transform, so callers that chain on the result need to
            // check for it.
            if (!transform) return null;

            // DOKill without complete leaves the transform where the old tween stopped. The start
            // position is set right after, which overrides that position.
            transform.DOKill();

            Tween tween;
            // A RectTransform takes this path whatever useLocal says, and the Vector3 positions
            // convert to Vector2, dropping z.
            if (transform is RectTransform rect)
            {
                rect.anchoredPosition = startPos;
                tween = rect.DOAnchorPos(endPos, duration);
            }
            else if (useLocal)
            {
                transform.localPosition = startPos;
                tween = transform.DOLocalMove(endPos, duration);
            }
            else
            {
                transform.position = startPos;
                tween = transform.DOMove(endPos, duration);
            }

            // Unscaled update lets the slide run while the game is paused. KillOnDisable stops it
            // when the object is disabled, and a killed tween does not call onComplete.
            tween.SetEase(ease)
                .SetUpdate(true)
                .SetLink(transform.gameObject, LinkBehaviour.KillOnDisable)
                .OnComplete(() => onComplete?.Invoke());

            return tween;
        }

        private static Tween Fade(CanvasGroup canvasGroup, float inValue, float outValue, float duration,
            Action onComplete = null)
        {
            // The alpha jumps to the start value at once, before the fade's first update.
            canvasGroup.alpha = inValue;
            return DOTweenModuleUI.DOFade(canvasGroup, outValue, duration).SetUpdate(true).SetLink(canvasGroup.gameObject)
                .OnComplete(() => onComplete?.Invoke());
        }

        /// <summary>
        /// FadeIn and FadeOut are the same Fade call and differ only in their default values, so
        /// passing the values in reverse order fades the other way.
        /// </summary>
        public static Tween FadeOut(CanvasGroup canvasGroup, float inValue = 1.0f, float outValue = 0.0f,
            float duration = 0.3f, Action onComplete = null)
        {
            return Fade(canvasGroup, inValue, outValue, duration, onComplete: onComplete);
        }

        public static Tween FadeIn(CanvasGroup canvasGroup, float inValue = 0.0f, float outValue = 1.0f,
            float duration = 0.3f, Action onComplete = null)
        {
            return Fade(canvasGroup, inValue, outValue, duration, onComplete: onComplete);
        }

        // ---- 出現演出 ----
        public static Tween PopupFromBelow(Transform transform, Vector3 endPos,
            float duration = 0.6f, float offsetY = 300f, bool useLocal = false, Action onComplete = null)
        {
            // e.g. endPos (0, 0, 0) with offsetY 300 starts at (0, -300, 0) and rises into place;
            // OutBack overshoots the end slightly before it settles.
            Vector3 startPos = endPos + Vector3.down * offsetY;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.OutBack, onComplete);
        }

        public static Tween PopupFromAbove(Transform transform, Vector3 endPos,
            float duration = 0.6f, float offsetY = 300f, bool useLocal = false, Action onComplete = null)
        {
            Vector3 startPos = endPos + Vector3.up * offsetY;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.OutBack, onComplete);
        }

        public static Tween PopupFromRight(Transform transform, Vector3 endPos,
            float duration = 0.6f, float offset = 300, bool useLocal = false, Action onComplete = null)
        {
            Vector3 startPos = endPos + Vector3.right * offset;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.OutBack, onComplete);
        }

        public static Tween PopupFromLeft(Transform transform, Vector3 endPos,
            float duration = 0.6f, float offset = 300, bool useLocal = false, Action onComplete = null)
        {
            Vector3 startPos = endPos + Vector3.left * offset;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.OutBack, onComplete);
        }

        // ---- 退場演出 ----
        public static Tween VanishToBelow(Transform transform, Vector3 startPos,
            float duration = 0.6f, float offsetY = 300f, bool useLocal = false, Action onComplete = null)
        {
            // InBack first pulls slightly the other way and then speeds away, e.g. from (0, 0, 0)
            // it ends at (0, -300, 0).
            Vector3 endPos = startPos + Vector3.down * offsetY;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.InBack, onComplete);
        }

        public static Tween VanishToAbove(Transform transform, Vector3 startPos,
            float duration = 0.6f, float offsetY = 300f, bool useLocal = false, Action onComplete = null)
        {
            Vector3 endPos = startPos + Vector3.up * offsetY;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.InBack, onComplete);
        }

        public static Tween VanishToRight(Transform transform, Vector3 startPos,
            float duration = 0.6f, float offsetX = 300f, bool useLocal = false, Action onComplete = null)
        {
            Vector3 endPos = startPos + Vector3.right * offsetX;
            Debug.Log(startPos.ToString() + "to " + endPos.ToString());
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.InBack, onComplete);
        }

        public static Tween VanishToLeft(Transform transform, Vector3 startPos,
            float duration = 0.6f, float offsetY = 300f, bool useLocal = false, Action onComplete = null)
        {
            // Despite its name, offsetY here is the horizontal distance, applied along
            // Vector3.left.
            Vector3 endPos = startPos + Vector3.left * offsetY;
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.InBack, onComplete);
        }

        // ---- 退場演出（すっと加速して退場するパターン）
        public static Tween SlipToRight(
            Transform transform, Vector3 startPos,
            float duration = 0.6f, float offsetX = 300f,
            bool useLocal = false, Action onComplete = null)
        {
            Vector3 endPos = startPos + Vector3.right * offsetX;
            // Same slide as VanishToRight but with OutCubic easing, so there is no pull-back at
            // the start.
            return SlideWithBounce(transform, startPos, endPos, duration, useLocal, Ease.OutCubic, onComplete);
        }

        public static Tween PingPongRight(
            Transform transform, Vector3 startPos,
            float duration = 1.0f, float offsetX = 20f,
            bool useLocal = false)
        {
            Vector3 endPos = startPos + Vector3.right * offsetX;
            // With the defaults it moves 20 units right and back, 1 s each way, until it is killed
            // or the object is disabled.
            return PingPong(transform, startPos, endPos, duration, useLocal);
        }

        private static Tween PingPong(Transform transform, Vector3 startPos, Vector3 endPos,
            float duration, bool useLocal)
        {
            if (!transform) return null;

            // Killing earlier tweens keeps a second call from stacking loops on the same
            // transform.
            transform.DOKill();

            Tween tween;
            if (transform is RectTransform rect)
            {
                rect.anchoredPosition = startPos;
                tween = rect.DOAnchorPos(endPos, duration);
            }
            else if (useLocal)
            {
                transform.localPosition = startPos;
                tween = transform.DOLocalMove(endPos, duration);
            }
            else
            {
                transform.position = startPos;
                tween = transform.DOMove(endPos, duration);
            }

            // -1 loops with Yoyo reverses direction every cycle, and OutQuad applies on each leg.
            tween.SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(transform.gameObject, LinkBehaviour.KillOnDisable)
                .SetLoops(-1, LoopType.Yoyo);

            return tween;
        }
    }
}
