/*
 * Changes the alpha of a sprite or Spine skeleton on the same GameObject each frame, based on how
 * close the player, or the cursor's ground hit point, is to it. Start caches whichever renderer
 * exists and binds a Spine alpha writer. Update finds the player and the cursor checker lazily,
 * measures the distance and passes it to CalculateFadeOutAlpha. When _isFadeTypeOut is false,
 * Update mirrors that result inside the range from _fadedAlpha to 1, so with the default 0.5 a
 * result of 1.0 becomes 0.5 and 0.5 becomes 1.0. SetAlpha then writes the value, preferring the
 * SpriteRenderer when both components exist.
 */
using Spine.Unity;
using UI.Cursor;
using UnityEngine;

namespace Animator
{
    /// <summary>
    /// 対象物に近づいたときに、対象物が透明になるスクリプト、もしくは
    /// 対象物に近づくと体にアルファがかかるスクリプト
    /// </summary>
    public class ApproachingFader : MonoBehaviour, Spine.ISpinePresentationOwner
    {
        /// <summary>
        /// フェードインが始まる基準の距離(この距離よりプレイヤーが近いとフェードアウトする)
        /// </summary>
        private const float FadeBeginDistance = 2.0f;

        /// <summary>
        /// フェードインが終了する距離(基準距離よりプレイヤーが近いとフェードアウトする)
        /// </summary>
        private const float FadeEndDistance = 0.5f;

        /// <summary>
        /// 完全不透明のアルファ値
        /// </summary>
        private const float OpaqueAlpha = 1.0f;

        /// <summary>
        /// 更新を行う距離(主人公との距離の閾値)
        /// </summary>
        private const float UpdateRange = 10f;

        /// <summary>
        /// プレイヤーの位置を取得するTransform
        /// </summary>
        private Transform _playerTransform;

        /// <summary>
        /// SpriteRendererコンポーネント
        /// </summary>
        private SpriteRenderer _spriteRenderer;

        /// <summary>
        /// SkeletonAnimationコンポーネント
        /// </summary>
        private SkeletonAnimation _skeletonAnimation;

        /// <summary>
        /// Spine RuntimeInstance へ書き込む alpha channel writer。
        /// </summary>
        private SpinePresentationWriter _alpha;

        /// <summary>
        /// フェードアウトしなくなるアルファ値
        /// </summary>
        [SerializeField] private float _fadedAlpha = 0.5f;

        /// <summary>
        /// カーソルの当たり判定
        /// </summary>
        private CursorHitChecker _cursorHitChecker;

        /// <summary>
        /// Trueの場合は近づくとオブジェクトが消える。Falseの場合は反対
        /// </summary>
        [Header("近づくと透明になるならTrue, 遠ざかると透明になるならFalse")]
        [SerializeField] private bool _isFadeTypeOut = true;

        private void Start()
        {
            // Either lookup may fail, and SetAlpha checks each one, so an object with neither
            // component simply gets no alpha.
            TryGetComponent(out _spriteRenderer);
            TryGetComponent(out _skeletonAnimation);

            BindSpinePresentation();
        }

        /// <summary>
        /// Can be called again after Start, and each call replaces _alpha with the writer returned
        /// by Bind. Without a SkeletonAnimation, _alpha stays unset, and SetAlpha only uses it in
        /// the skeleton branch.
        /// </summary>
        public void BindSpinePresentation()
        {
            if (_skeletonAnimation)
            {
                _alpha = _skeletonAnimation.Actor.Presentation.Bind(
                    SpinePresentationChannel.Alpha);
            }
        }

        /// <summary>
        /// 毎フレーム、プレイヤーとの距離を計算してアルファを変える
        /// </summary>
        private void Update()
        {
            // プレイヤーの位置を取得
            if (!_playerTransform)
            {
                // Retried every frame until found. The Unity null check also catches a destroyed
                // player, so a replacement instance is picked up.
                _playerTransform = Player.PlayerMover.Instance?.transform;
            }

            // プレイヤーが見つからない場合は処理を終了
            if (!_playerTransform)
            {
                return;
            }

            // プレイヤーとの距離を計算
            var distance = Vector3.Distance(transform.position, _playerTransform.position);

            // UpdateRange の距離より遠ければ、処理を抜ける
            if (distance > UpdateRange)
            {
                // Only the player distance is tested here, before the cursor is considered. Beyond
                // 10 units nothing is written, so the object keeps the last alpha it was given.
                return;
            }

            // カーソルの当たり判定を取得（初回のみ）
            if (_cursorHitChecker == null)
            {
                // This is a plain C# null check, so once a checker is obtained it is kept. The
                // lookup repeats each frame while it returns null.
                _cursorHitChecker = GameState.GameStateManager.Instance?.GetCursorHitChecker();
            }

            // プレイヤーとカーソルヒット位置を比較し、distanceが小さい方を基準にする
            if (_cursorHitChecker != null)
            {
                var cursorDistance = Vector3.Distance(_cursorHitChecker.HitGroundPosition, transform.position);
                // Whichever is nearer drives the fade: with the player 3 units away and the cursor
                // hitting the ground 1 unit away, the object fades as if at 1 unit.
                if (cursorDistance < distance)
                {
                    distance = cursorDistance;
                }
            }

            // アルファ値を0.5-1.0の範囲で計算
            var fadeOutAlpha = CalculateFadeOutAlpha(distance);

            // フェードタイプに応じてアルファ値を計算
            var alpha = _isFadeTypeOut
                ? fadeOutAlpha
                : OpaqueAlpha - ((fadeOutAlpha - _fadedAlpha) / (OpaqueAlpha - _fadedAlpha)) * (OpaqueAlpha - _fadedAlpha);

            // アルファ値を設定
            SetAlpha(alpha);
        }

        /// <summary>
        /// フェードアウト用のアルファ値を計算する
        /// 距離に応じて滑らかにアルファ値を変化させる
        /// </summary>
        /// <param name="distance">プレイヤーとの距離</param>
        /// <returns>フェードアウト用のアルファ値</returns>
        private float CalculateFadeOutAlpha(float distance)
        {
            // 距離が基準距離より大きい場合は不透明
            if (distance >= FadeBeginDistance)
            {
                // At 2 units or more the result is fully opaque.
                return OpaqueAlpha;
            }

            // 距離がフェードアウト終了距離より小さい場合は透明
            if (distance <= FadeEndDistance)
            {
                // At 0.5 units or closer the floor value _fadedAlpha is returned, so the fade goes
                // no lower than that.
                return _fadedAlpha;
            }

            // 距離に応じて線形補間してアルファ値を計算
            var t = (distance - FadeEndDistance) / (FadeBeginDistance - FadeEndDistance);
            // Linear between the two limits: at 1.25 units t = (1.25 - 0.5) / 1.5 = 0.5, giving
            // Lerp(0.5, 1.0, 0.5) = 0.75 with the default _fadedAlpha.
            return Mathf.Lerp(_fadedAlpha, OpaqueAlpha, t);
        }

        /// <summary>
        /// SpriteRendererまたはSkeletonAnimationのマテリアルにアルファ値を設定する
        /// </summary>
        /// <param name="alpha">アルファ値</param>
        private void SetAlpha(float alpha)
        {
            // When a SpriteRenderer is present it wins over the skeleton. Only the colour's alpha
            // is replaced and RGB is left as it was.
            if (_spriteRenderer)
            {
                var color = _spriteRenderer.color;
                color.a = alpha;
                _spriteRenderer.color = color;
            }
            else if (_skeletonAnimation)
            {
                // Spine RuntimeInstance writer に alpha を書く。
                _alpha.SetAlpha(alpha);
            }
        }
    }
}
