/*
 * Plays a stamp effect: the stamp image starts at twice its scale, fades in to full alpha while
 * shrinking back to its saved scale, a stamp sound plays, and a second transform gets a small
 * inward punch. The tweens ignore Time.timeScale through SetUpdate(true) and are linked to
 * GameObjects so they are killed along with them. The fire-and-forget Animate ties cancellation to
 * the stamp's destruction and runs AnimateSequenceAsync. The awaitable Animate overload runs the
 * same steps as separate tweens, one after another.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sounds;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace Animator
{
    public class ConfirmationStampAnimator : MonoBehaviour
    {
        private const float FadeTargetAlpha = 1.0f;
        private const float PunchDuration = 0.1f;
        private const float PunchScaleAdd = -0.05f;
        private const float StampScaleStart = 2.0f;

        /// <summary>
        /// フェードインと、スタンプを押す擬音をタイミングを調整して再生する
        /// </summary>
        public static void Animate(
            Image stamp,
            Transform pushTarget,
            Action onComplete = null)
        {
            // Fire-and-forget: the returned completion flag is discarded, and the token ends the
            // run when the stamp's GameObject is destroyed.
            AnimateSequenceAsync(
                    stamp,
                    pushTarget,
                    stamp.GetCancellationTokenOnDestroy(),
                    onComplete)
                .Forget();
        }

        /// <summary>
        /// フェードインから擬音再生までのシーケンスを実行する（完了/キャンセルを判定）。
        /// <para>
        /// onCompleteはSequenceの完了後に呼ばれる。
        /// </para>
        /// </summary>
        /// <param name="stamp">対象のスタンプ画像</param>
        /// <param name="pushTarget">DOPunchScaleを適用するTransform</param>
        /// <param name="token">キャンセルトークン</param>
        /// <param name="onComplete">完了時に呼ばれるアクション</param>
        /// <returns>完了した場合はtrue、キャンセルされた場合はfalse</returns>
        public static async UniTask<bool> AnimateSequenceAsync(
            Image stamp,
            Transform pushTarget,
            CancellationToken token,
            Action onComplete = null)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                // The current scale is saved before being doubled so the tween can return to it;
                // for example, a scale of 1 is set to 2 and tweened back to 1.
                var scale = stamp.transform.localScale;
                var completed = false;
                stamp.transform.localScale *= StampScaleStart;
                stamp.gameObject.SetActive(true);

                // Completion is judged only by the OnComplete flag below. A sequence that is
                // killed or cancelled leaves completed false, so onComplete is not called.
                await ZalraliaTweenRunner.RunAsync(stamp, token, () =>
                {
                    var sequence = DOTween.Sequence()
                        .Append(stamp.DOFade(FadeTargetAlpha, PunchDuration))
                        .Join(stamp.transform.DOScale(scale, PunchDuration))
                        .Append(pushTarget.DOPunchScale(
                                Vector3.one * PunchScaleAdd, PunchDuration)
                            .SetLink(pushTarget.gameObject))
                        .SetUpdate(true)
                        .SetLink(stamp.gameObject)
                        .OnComplete(() => { completed = true; });

                    // The sound plays as the sequence is built, at the start of the fade rather
                    // than at the punch.
                    UISoundPlayer.Instance?.PlayStampSE();

                    return sequence;
                });

                if (completed)
                {
                    onComplete?.Invoke();
                }

                return completed;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether before the start or during the tween, is reported as false
                // instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// 演出再生中にオブジェクトが破棄された際にSequenceをキャンセルする
        /// </summary>
        public static async UniTask Animate(
            Image stamp,
            Transform pushTarget,
            CancellationToken token,
            Action onComplete = null)
        {
            // A token that is already cancelled throws here, and nothing in this overload catches
            // OperationCanceledException.
            token.ThrowIfCancellationRequested();

            var scale = stamp.transform.localScale;
            var completed = false;
            stamp.transform.localScale *= StampScaleStart;
            stamp.gameObject.SetActive(true);

            await ZalraliaTweenRunner.RunAsync(stamp, token, () => stamp
                .DOFade(FadeTargetAlpha, PunchDuration)
                .SetUpdate(true)
                .SetLink(stamp.gameObject));

            // Here the sound plays after the fade finishes and before the shrink.
            UISoundPlayer.Instance?.PlayStampSE();

            await ZalraliaTweenRunner.RunAsync(stamp, token, () => stamp.transform
                .DOScale(scale, PunchDuration)
                .SetUpdate(true)
                .SetLink(stamp.gameObject));

            await ZalraliaTweenRunner.RunAsync(pushTarget, token, () => pushTarget
                .DOPunchScale(Vector3.one * PunchScaleAdd, PunchDuration)
                .SetUpdate(true)
                .SetLink(stamp.gameObject)
                .OnComplete(() => { completed = true; }));

            // completed is set only by the punch tween's OnComplete, so onComplete is skipped when
            // that tween did not finish.
            if (completed)
            {
                onComplete?.Invoke();
            }
        }

        /// <summary>
        /// スタンプ演出の合計秒数を返す（PunchDuration 2回分の合算）
        /// </summary>
        public static float GetAnimationLength()
        {
            // 0.2 s: in AnimateSequenceAsync the fade and shrink run together for one
            // PunchDuration, and the punch takes one more.
            return PunchDuration * 2f; 
        }
    }
}
