/*
 * Keeps one UI marker per tracked map object. When the object's grid position is on screen, the
 * marker sits above that point with a downward arrow and no icon. Otherwise it is clamped into the
 * tracking area, shows the object's icon, and turns the arrow toward the target. The controller
 * calls Initialize once and then Refresh every frame. Enabling the marker starts a looping fade
 * and bob of the arrow under a cancellation token; disabling or destroying it cancels the loop and
 * restores the arrow colour.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Map.MapObjects.PureClass;
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace UI.PositionTrackerUIs
{
    /// <summary>
    /// 座標のある地図オブジェクトの方向や位置を表示するUIコンポーネント
    /// カメラ中央から対象実体への方向矢印と、カメラ内時は対象アイコンをアンカーへ重ねて表示する
    /// </summary>
    public class PositionTrackArrowUI
        : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// 対象アンカーと対象アイコンを重なって見せるためのUI上のY幅
        /// </summary>
        private const float ObjectScreenYOffset = 160f;

        /// <summary>
        /// 右向き矢印
        /// </summary>
        private const float RightArrowAngle = 0f;

        /// <summary>
        /// 下向き矢印
        /// </summary>
        private const float DownArrowAngle = -90f;


        // 方向矢印の画像
        [SerializeField]
        private Image _imageArrow;

        // 対象アイコンの画像
        [SerializeField]
        private Image _imageIconObject;

        // 対象アイコンの枠画像
        [SerializeField]
        private Image _imageIconFrame;

        // 矢印の不透明度を下げる時の基準値に対する割合
        [SerializeField]
        [Range(0f, 1f)]
        private float _arrowFadeMinAlphaRate = 0.25f;

        // 矢印の透明度を下げる、または上げる片道時間
        [SerializeField]
        private float _arrowFadeOneWayDuration = 0.5f;

        // カメラ内時に矢印がアンカーを指すよう矢印を上下移動させる量
        [SerializeField]
        private float _insideArrowMoveYOffset = 20f;


        // 管理コンポーネント
        PositionTrackingUIController _owner;

        // この矢印UI自身のRectTransform
        RectTransform _rectTransform;

        // 矢印画像のRectTransform、回転中心として使用する
        RectTransform _arrowRectTransform;


        // 対象の地図オブジェクト
        MapObject _mapObject;

        // カメラ中央から画面上へ配置する距離
        float _arrowDistance;

        // 現在の表示状態
        bool _isInsideCamera;


        // 矢印色を一時変更しても元の色へ戻せるよう保持する
        bool _hasCachedArrowColor;
        /// <summary>
        /// Taken once by CacheArrowBaseColor, then used both as the fade's upper alpha and as the
        /// colour StopArrowAnimation restores.
        /// </summary>
        Color _arrowBaseColor;


        // カメラ内時に矢印が対象アンカーへ向かう見た目のための上下補正量
        float _insideArrowAnimationYOffset;
        // 矢印の点滅と移動、対象オブジェクトの無効化時に停止するためのトークン
        CancellationTokenSource _arrowAnimationCts;


        public MapObject MapObject => _mapObject;


        /// <summary>
        /// 追跡対象と管理コンポーネントを設定する
        /// </summary>
        public void Initialize(MapObject mapObject, PositionTrackingUIController owner)
        {
            _mapObject = mapObject;
            _owner = owner;

            _rectTransform = transform as RectTransform;
            _arrowRectTransform = _imageArrow ? _imageArrow.rectTransform : null;

            // The arrow image's starting offset from the marker centre becomes the radius it keeps
            // in every direction; an arrow placed at (30, 40) gives 50.
            _arrowDistance =
                _arrowRectTransform
                    ? _arrowRectTransform.anchoredPosition.magnitude
                    : 0f;

            // 矢印の距離が未設定の場合は、矢印UIのサイズから代替値を作る
            if (_arrowDistance <= 0f)
            {
                // The fallback radius is a quarter of the marker's shorter side: a 200 by 120 rect
                // gives 30.
                _arrowDistance =
                    _rectTransform
                        ? Mathf.Min(_rectTransform.rect.width, _rectTransform.rect.height) * 0.25f
                        : 0f;
            }

            // Captured before any fade runs, so the stored colour is the unfaded one.
            CacheArrowBaseColor();


            if (_imageIconObject)
                _imageIconObject.sprite = mapObject.GetIcon();


            // Starts hidden; the first Refresh that finds an address grid shows it, which starts
            // the arrow animation through OnEnable.
            gameObject.SetActive(false);
        }


        /// <summary>
        /// 対象の地図オブジェクトがまだ生存しているか判定する
        /// </summary>
        public bool IsTargetAlive()
        {
            // A null map object, or a failed check on its pivot, counts as gone; the controller
            // then unregisters and destroys this marker.
            return _mapObject != null && _mapObject.pivot;
        }


        /// <summary>
        /// ホバー情報として取得可能な状態か判定する
        /// </summary>
        public bool CanProvideInfo()
        {
            // Hover info also needs an address grid, the same condition Refresh uses to keep the
            // marker visible.
            return IsTargetAlive() && _mapObject.GetAddressGrid() != null;
        }


        /// <summary>
        /// 現在カメラ視点から見た対象方向へ矢印を更新する
        /// </summary>
        public void Refresh(Camera worldCamera, RectTransform trackingArea, Camera uiCamera)
        {
            // When the target is gone the marker is left as it is, because the controller's loop
            // removes it.
            if (!worldCamera || !trackingArea || !_rectTransform || !IsTargetAlive())
                return;

            if (_mapObject.GetAddressGrid() == null)
            {
                gameObject.SetActive(false);
                return;
            }

            if (gameObject.activeSelf == false)
                gameObject.SetActive(true);


            Vector3 targetWorldPosition = _mapObject.GetAddressGrid().WorldPosition;


            // カメラ描画範囲内かどうかはViewport座標で判定する
            Vector3 viewportPosition = worldCamera.WorldToViewportPoint(targetWorldPosition);

            // 対象がカメラ前方にいるかを確認する
            // カメラ後方の実体はViewport座標上で範囲内に入ることがあるため、カメラ判定ではこの条件が必要
            // 矢印UIはカメラ判定後、UI Canvas上の位置計算だけに絞る
            bool isInsideCamera =
                viewportPosition.z > 0f &&
                viewportPosition.x >= 0f &&
                viewportPosition.x <= 1f &&
                viewportPosition.y >= 0f &&
                viewportPosition.y <= 1f;


            // ワールド座標をOverlay CanvasのRectTransform座標へ変換してUI配置に使用する
            // 画面外矢印は画面座標ではなく、カメラ中央から見た向きを正として計算する
            Vector3 screenPosition = worldCamera.WorldToScreenPoint(targetWorldPosition);
            // Converts the raw screen point into the tracking area's local space; uiCamera is null
            // for an overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                trackingArea,
                screenPosition,
                uiCamera,
                out Vector2 targetLocalPosition
            );


            // A target at viewport (0.5, 0.5, -3) is behind the camera and takes the outside
            // branch even though x and y are in range; one at (0.2, 0.9, 10) is inside.
            if (isInsideCamera)
            {
                // The marker is raised 160 units above the target point, so the downward arrow
                // ends over the anchor instead of covering it.
                SetInsideCamera(targetLocalPosition + Vector2.up * ObjectScreenYOffset);
                return;
            }


            SetOutsideCamera(
                worldCamera,
                trackingArea,
                uiCamera,
                targetWorldPosition,
                targetLocalPosition
            );
        }


        /// <summary>
        /// 対象がカメラ内にいる時の表示へ切り替える
        /// </summary>
        private void SetInsideCamera(Vector2 localPosition)
        {
            // This flag makes SetArrow add the bobbing offset, which applies only in this state.
            _isInsideCamera = true;

            _rectTransform.anchoredPosition = localPosition;
            SetObjectIconActive(false);
            // The arrow sits at the marker centre, rotated -90 degrees so that the right-pointing
            // image faces down.
            SetArrow(Vector2.zero, DownArrowAngle);
        }


        /// <summary>
        /// 対象がカメラ外にいる時の表示へ切り替える
        /// </summary>
        private void SetOutsideCamera(
            Camera worldCamera,
            RectTransform trackingArea,
            Camera uiCamera,
            Vector3 targetWorldPosition,
            Vector2 targetLocalPosition
        )
        {
            _isInsideCamera = false;

            Rect areaRect = trackingArea.rect;

            // The target point is clamped into the area rect: with xMin -960 and xMax 960, a
            // target at x 1500 puts the marker at x 960, while y stays unchanged unless it is also
            // out of range.
            Vector2 anchoredPosition = new Vector2(
                Mathf.Clamp(targetLocalPosition.x, areaRect.xMin, areaRect.xMax),
                Mathf.Clamp(targetLocalPosition.y, areaRect.yMin, areaRect.yMax)
            );


            _rectTransform.anchoredPosition = anchoredPosition;

            // 対象位置と配置位置を追跡面の座標で比べ、対象がどちら側にあるかを決める
            // Overlay CanvasのカメラはnullでよいためScreenPointToLocalPointInRectangleへ渡せる
            Vector3 anchorScreenPosition = worldCamera.WorldToScreenPoint(targetWorldPosition);
            // カメラ後方の対象は画面座標が中央を挟んで反転するため、中央を基準に戻す
            if (anchorScreenPosition.z < 0f)
            {
                Vector2 screenCenter = worldCamera.pixelRect.center;
                // Mirrors through the screen centre: with centre (960, 540), a point at (100, 200)
                // becomes (1820, 880), moving the flipped projection of a target behind the camera
                // back to its side.
                anchorScreenPosition.x = screenCenter.x * 2f - anchorScreenPosition.x;
                anchorScreenPosition.y = screenCenter.y * 2f - anchorScreenPosition.y;
            }
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                trackingArea,
                anchorScreenPosition,
                uiCamera,
                out Vector2 targetCameraLocalPosition
            );

            // Vector from the clamped marker to the target's local point; for a marker clamped at
            // an edge it points further past that edge.
            Vector2 targetDirection = targetCameraLocalPosition - anchoredPosition;


            // 中央と重なる場合は向きを決められないため、矢印を消す代わりに右向きを使う
            if (targetDirection.sqrMagnitude <= Mathf.Epsilon)
                targetDirection = Vector2.right;


            targetDirection.Normalize();

            SetObjectIconActive(true);
            // The arrow moves out to _arrowDistance along the direction and turns to its angle:
            // direction (0, 1) gives 90 degrees and offset (0, _arrowDistance), and (-1, 0) gives
            // 180 degrees.
            SetArrow(
                targetDirection * _arrowDistance,
                Mathf.Atan2(targetDirection.y, targetDirection.x) * Mathf.Rad2Deg + RightArrowAngle
            );
        }


        /// <summary>
        /// 矢印画像の位置と向きを更新する
        /// </summary>
        private void SetArrow(Vector2 anchoredPosition, float angle)
        {
            if (!_arrowRectTransform)
                return;

            // Outside the camera the looping tween still changes the offset, but it is ignored
            // here, so the arrow bobs only when the target is inside.
            Vector2 animationOffset =
                _isInsideCamera
                    ? Vector2.up * _insideArrowAnimationYOffset
                    : Vector2.zero;


            _arrowRectTransform.anchoredPosition = anchoredPosition + animationOffset;

            _arrowRectTransform.localEulerAngles = new Vector3(0f, 0f, angle);
        }


        /// <summary>
        /// 対象アイコンと、そのフレームを表示状態に合わせて切り替える
        /// </summary>
        private void SetObjectIconActive(bool active)
        {
            if (_imageIconObject)
                _imageIconObject.gameObject.SetActive(active);

            if (_imageIconFrame)
                _imageIconFrame.gameObject.SetActive(active);
        }


        /// <summary>
        /// 矢印UIにマウスが入った時に管理コンポーネント側のホバー状態を更新する
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // The owner keeps only the marker entered most recently.
            _owner?.SetHoveredTracker(this);
        }


        /// <summary>
        /// 矢印UIからマウスが離れた時に管理コンポーネント側のホバー状態を解除する
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            // The owner clears the hover only if it still refers to this marker, so leaving an
            // older marker does not undo a newer hover.
            _owner?.ClearHoveredTracker(this);
        }

        /// <summary>
        /// 表示開始時に矢印の点滅を開始する
        /// </summary>
        private void OnEnable()
        {
            StartArrowAnimation();
        }

        /// <summary>
        /// 非表示時に矢印の点滅を停止し、矢印色を元に戻す
        /// </summary>
        private void OnDisable()
        {
            StopArrowAnimation();
        }

        /// <summary>
        /// 破棄時に矢印の点滅を確実に停止する
        /// </summary>
        private void OnDestroy()
        {
            StopArrowAnimation();
        }

        /// <summary>
        /// 矢印画像の点滅アニメーションを開始する
        /// </summary>
        private void StartArrowAnimation()
        {
            if (!_imageArrow)
                return;

            // Takes effect only the first time, so a restart while an earlier fade left the arrow
            // dimmed does not store the dimmed colour.
            CacheArrowBaseColor();


            // 直前のトークンを保持し、新しいトークンへ差し替える
            var previousCts = _arrowAnimationCts;
            // The field switches to the new source before the old one is cancelled, so the old
            // run's finally block sees a different source and leaves the field alone.
            var nextCts = new CancellationTokenSource();
            _arrowAnimationCts = nextCts;

            // 連続で開始された場合でも、古いアニメーションを残さない
            previousCts?.Cancel();
            // UniTaskVoidとして独立実行する
            PlayArrowAnimationAsync(nextCts, previousCts).Forget();
        }

        /// <summary>
        /// 矢印画像の点滅アニメーションを停止する
        /// </summary>
        private void StopArrowAnimation()
        {
            // Only cancels the current run; that run's finally block disposes the source.
            var animationCts = _arrowAnimationCts;
            if (animationCts is not null && !animationCts.IsCancellationRequested)
            {
                animationCts.Cancel();
            }

            // Resets the bob offset and puts the unfaded colour back, so a stop during a cycle
            // leaves neither a shifted arrow nor a faded alpha.
            _insideArrowAnimationYOffset = 0f;

            if (_imageArrow && _hasCachedArrowColor)
                _imageArrow.color = _arrowBaseColor;
        }

        /// <summary>
        /// 矢印画像をフェイドさせながらアニメーションさせます。
        /// </summary>
        private async UniTaskVoid PlayArrowAnimationAsync(CancellationTokenSource animationCts, CancellationTokenSource previousCts)
        {
            try
            {
                // 直前の処理とのキャンセル例外競合を避けるため、古い処理が抜けるまで待つ
                if (previousCts is not null)
                {
                    // Waits until the end of this frame before touching the arrow, then quits if
                    // another start has already cancelled this run.
                    await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                    // 待機中に新しいアニメーションが開始された場合はここで終了させる
                    animationCts.Token.ThrowIfCancellationRequested();
                }


                _insideArrowAnimationYOffset = 0f;


                await ZalraliaTweenRunner.RunAsync(
                    this,
                    animationCts.Token,
                    () =>
                    {
                        // 矢印の色の不透明度の値
                        float arrowBaseAlpha = _arrowBaseColor.a;


                        // With base alpha 1 and rate 0.25, the arrow fades from 1 down to 0.25 and
                        // back.
                        float arrowMinAlpha = arrowBaseAlpha * _arrowFadeMinAlphaRate;


                        // Each half-cycle lasts at least 0.01 seconds; with the default 0.5, one
                        // loop takes 1 second, and the offset rises to _insideArrowMoveYOffset and
                        // falls back to 0 alongside the fade.
                        float oneWayDuration = Mathf.Max(0.01f, _arrowFadeOneWayDuration);


                        // Each Append runs after the step before it, and each Join runs together
                        // with it; SetLoops(-1) repeats both halves until cancellation, and
                        // SetLink ties the sequence to this GameObject.
                        return DOTween.Sequence()
                           .SetEase(Ease.InOutSine)
                           .SetLink(gameObject)
                           .Append(
                               _imageArrow
                                   .DOFade(arrowMinAlpha, oneWayDuration)
                           )
                           .Join(
                               DOTween.To(
                                   () => _insideArrowAnimationYOffset,
                                   value => _insideArrowAnimationYOffset = value,
                                   _insideArrowMoveYOffset,
                                   oneWayDuration
                               )
                           )
                           .Append(
                               _imageArrow
                                   .DOFade(arrowBaseAlpha, oneWayDuration)
                           )
                           .Join(
                               DOTween.To(
                                   () => _insideArrowAnimationYOffset,
                                   value => _insideArrowAnimationYOffset = value,
                                   0f,
                                   oneWayDuration
                               )
                           )
                           .SetLoops(-1, LoopType.Restart);
                    }
                );
            }
            catch (OperationCanceledException)
            {
                // 非表示化と破棄が重なる場合でもConsoleへ例外を出さない
                return;
            }
            catch (Exception exception)
            {
                // Other failures are logged with this component as context instead of escaping the
                // detached task.
                Debug.LogException(exception, this);
            }
            finally
            {
                // 現在のトークンがこの処理のものである場合だけ参照を解除する
                if (_arrowAnimationCts == animationCts)
                    _arrowAnimationCts = null;

                // Every run disposes only its own source, after clearing the field if the field
                // still holds it.
                animationCts.Dispose();
            }
        }

        /// <summary>
        /// 矢印画像の元の色を一度だけ保持する
        /// </summary>
        private void CacheArrowBaseColor()
        {
            // Skips if the colour is already cached or there is no arrow image; this class never
            // resets the cache.
            if (_hasCachedArrowColor || !_imageArrow)
                return;

            _arrowBaseColor = _imageArrow.color;
            _hasCachedArrowColor = true;
        }
    }
}
