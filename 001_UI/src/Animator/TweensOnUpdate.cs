/*
 * Static helpers that fade a CanvasGroup in, hold it and fade it out in one DOTween sequence on
 * unscaled time, so the sequence plays even when timeScale is 0. SpawnAndDestroy destroys the
 * group's GameObject when the sequence completes. SpawnAndHide leaves the object in place at alpha
 * 0.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;


namespace Animator
{
    /// <summary>
    /// onUpdateでDOTweenを行う静的クラス
    /// </summary>
    public static class TweensOnUpdate
    {
        /// <summary>
        /// フェードイン・表示・フェードアウトを実行して画像の削除を行う
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="spawnDuration"></param>
        /// <param name="showDuration"></param>
        /// <param name="hideDuration"></param>
        public static void SpawnAndDestroy(CanvasGroup canvas,
            float spawnDuration,
            float showDuration,
            float hideDuration)

        {
            // The link kills the sequence if the GameObject is destroyed before it finishes.
            Sequence succeedSeq = DOTween.Sequence().SetLink(canvas.gameObject);
            // The fade-in starts from the group's current alpha, so a group already at 1 just
            // waits for spawnDuration. The total length is spawn + show + hide, e.g. 0.2 + 1 + 0.3
            // = 1.5 s.
            succeedSeq
                .Append(DOTweenModuleUI.DOFade(canvas, 1, spawnDuration))
                .SetUpdate(true)
                .AppendInterval(showDuration)
                .SetUpdate(true)
                .Append(DOTweenModuleUI.DOFade(canvas, 0, hideDuration))
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    succeedSeq.Kill();
                    // 画像の削除
                    Object.Destroy(canvas.gameObject);
                });

            succeedSeq.Play();
        }

        public static void SpawnAndHide(CanvasGroup canvas,
            float spawnDuration,
            float showDuration,
            float hideDuration)
        {
            // Same sequence as SpawnAndDestroy, but completion only kills the sequence and the
            // object stays fully transparent.
            Sequence succeedSeq = DOTween.Sequence().SetLink(canvas.gameObject);
            succeedSeq
                .Append(DOTweenModuleUI.DOFade(canvas, 1, spawnDuration))
                .SetUpdate(true)
                .AppendInterval(showDuration)
                .SetUpdate(true)
                .Append(DOTweenModuleUI.DOFade(canvas, 0, hideDuration))
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    succeedSeq.Kill();
                });

            succeedSeq.Play();
        }
    }
}
