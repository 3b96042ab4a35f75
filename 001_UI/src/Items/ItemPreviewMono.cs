/*
 * Shows a sprite preview that rises into place when Animate runs and hides when EndAnimate runs or
 * the object is destroyed. Awake caches the renderer and a start point 0.4 units below the placed
 * position, and every Animate restarts from that point.
 */
using DG.Tweening;
using UnityEngine;

namespace Items
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class ItemPreviewMono : MonoBehaviour
    {
        private SpriteRenderer _renderer;
        private Vector3 _startPos;
        private const float MoveRange = 0.4f; // 上下の移動距離
        private const float MoveTime = 0.2f; // アニメーション時間(片道分)

        public Sprite GetPreviewSprite()
        {
            if (!_renderer) return null;
            return _renderer.sprite;
        }

        public void Enable(bool isEnabled)
        {
            _renderer.enabled = isEnabled;
        }

        private void Awake()
        {
            _renderer = GetComponent<SpriteRenderer>();
            // For example, an object placed at local y 1.0 gets a start of 0.6, and Animate moves
            // it from 0.6 back to 1.0 in 0.2 s.
            _startPos = gameObject.transform.localPosition - MoveRange * Vector3.up;
        }

        public void SetSprite(Sprite sprite)
        {
            if (_renderer)
                _renderer.sprite = sprite;
        }

        public void Animate()
        {
            // 死んだら何もしない
            if (!(bool)this) return;
            gameObject.SetActive(true);
            gameObject.transform.localPosition = _startPos;

            var endPos = _startPos + MoveRange * Vector3.up;

            // SetLink lets DOTween kill the tween along with this GameObject.
            gameObject.transform.DOLocalMove(endPos, MoveTime).SetLink(gameObject);
        }

        public void EndAnimate()
        {
            if (!(bool)this) return;
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            EndAnimate();
        }
    }
}
