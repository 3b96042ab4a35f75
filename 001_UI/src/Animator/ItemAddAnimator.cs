/*
 * Gives an Image a squash-and-stretch pop. Its scale jumps at once to 0.5 on X and 1.3 on Y, then
 * eases back to 1 on both axes over 0.2 seconds with OutQuad, ignoring Time.timeScale.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Animator
{
    public class ItemAddAnimator : MonoBehaviour
    {
        [Header("アニメーション対象の Image")]
        [SerializeField] private Image _itemImage;

        [Header("縦に伸ばす倍率 (Y スケール)")]
        private readonly float _stretchAmountY = 1.3f;

        [Header("横に縮める倍率 (X スケール)")]
        private readonly float _stretchAmountX = 2.0f;

        [Header("伸びる・戻る各フェーズの時間")]
        private readonly float _phaseDuration = 0.2f;

        [Header("イージングOut")]
        private readonly Ease _easeTypeOut = Ease.OutQuad;

        // 実行中シーケンスへの参照（重複再生防止）
        private Sequence _currentSequence;

        public void Play(Image targetImage)
        {
            var rt = targetImage.rectTransform;

            // 1 / 2.0 = 0.5, so the X value narrows the image rather than widening it.
            var scaleXValue = 1.0f / _stretchAmountX;

            // 重複再生防止: 実行中シーケンスを停止
            if (_currentSequence != null && _currentSequence.IsActive())
            {
                // Restarting kills the running sequence and resets the scale first, so a repeated
                // call starts again from a scale of 1.
                _currentSequence.Kill();
                rt.localScale = Vector3.one;
            }

            _currentSequence = 
                DOTween.Sequence()
                .SetLink(this.gameObject, LinkBehaviour.KillOnDisable)
                .SetUpdate(true)
                .Append(rt.DOScaleY(_stretchAmountY, 0))
                .Join(rt.DOScaleX(scaleXValue, 0))
                .Append(rt.DOScaleY(1, _phaseDuration).SetEase(_easeTypeOut))
                .Join(rt.DOScaleX(1, _phaseDuration).SetEase(_easeTypeOut))
                .OnKill(() =>
                {
                    // Runs when the sequence ends, whether it is killed, disabled through the
                    // link, or completes and is auto-killed by DOTween's default. It restores full
                    // scale and clears the reference.
                    rt.localScale = Vector3.one;
                    _currentSequence = null;
                })
                ;
        }

        private void OnDestroy()
        {
            if (_currentSequence != null)
            {
                _currentSequence.Kill();
            }
        }

        private void ResetScale()
        {
            _itemImage.rectTransform.localScale = Vector3.one;
        }
    }
}
