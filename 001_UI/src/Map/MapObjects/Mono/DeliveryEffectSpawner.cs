/*
 * Shows a pooled sprite effect that rises and fades for each delivery, playing an add or remove
 * sound and, for additions, a smile on the linked animation controller. Spawn applies a cap per
 * interval of frames, takes an instance from the queue or creates one when the queue is empty, and
 * places it near the template. AnimateEffect hands the instance back to the queue when its
 * sequence finishes. The template is never shown itself; it supplies the prefab, the parent and
 * the base local position. Initialize supplies the grid-address and direction callbacks and
 * registers with the audio distance controller, and OnDestroy unregisters.
 */
using System;
using System.Collections.Generic;
using Animator.Spine;
using DG.Tweening;
using Sounds;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// 納品時に++/--エフェクトを表示するスポーナ。
    /// 「1フレームごと[n]で最大[m]個」の制限のみを適用します。
    /// オブジェクトプールを使用してエフェクトインスタンスを再利用します。
    /// </summary>
    public class DeliveryEffectSpawner : MonoBehaviour, IAudioDistanceTarget
    {
        /// <summary>
        /// Template copied for every pooled instance; its parent and local position are reused to
        /// place each spawned effect.
        /// </summary>
        [SerializeField]
        private DeliveredEffect _deliveredEffect;
        /// <summary>
        /// Half-width of the random x spread: each effect lands anywhere from the template's x
        /// minus 1 to plus 1.
        /// </summary>
        private const float XOffsetRange = 1.0f; // x方向のランダムオフセット範囲

        /// <summary>
        /// Toggled by SetAudioEnabled; it only gates the sound in Spawn, not the visual effect.
        /// </summary>
        private bool _isAudioEnabled = true;
        private AudioSource _audioSource;
        /// <summary>
        /// Callbacks are invoked each time GridAddress and AudioDirection are read; until
        /// Initialize runs those properties fall back to zero and 1.
        /// </summary>
        private Func<Vector2Int> _getGridAddress;
        private Func<int> _getDirection;

        public int AudioPriority { get; private set; }
        public int AudioDirection => _getDirection?.Invoke() ?? 1;
        public Vector2Int GridAddress => _getGridAddress?.Invoke() ?? Vector2Int.zero;

        [SerializeField]
        private AudioClip _addClip;

        [SerializeField]
        private AudioClip _removeClip;

        [SerializeField]
        private GehennaAnimationController _gehennaAnimationController;

        [Header("スポーン制限設定")]
        [SerializeField]
        [Tooltip("何フレームごとを 1 区間としてスポーン制限をかけるか（n）")]
        private int _spawnIntervalFrames = 1;

        [SerializeField]
        [Tooltip("1 区間内でスポーンできる最大数（m）")]
        private int _maxSpawnsPerInterval = 8;

        /// <summary>
        /// Index of the frame interval the counter belongs to; -1 makes the first Spawn start a
        /// fresh interval, because Time.frameCount is never negative.
        /// </summary>
        private int _currentIntervalIndex = -1;
        private int _spawnCountInCurrentInterval = 0;

        [Header("オブジェクトプール設定")]
        [SerializeField]
        [Tooltip("起動時にあらかじめ作成しておくプール数")]
        private int _initialPoolSize = 16;

        // プールに格納するインスタンスのキュー
        private readonly Queue<DeliveredEffect> _pool = new();

        /// <summary>
        /// The whole sequence lasts FadeDuration, and the upward move takes 0.8 × 2 = 1.6 seconds
        /// of it.
        /// </summary>
        private const float FadeDuration = 2.0f; // フェード効果の継続時間
        private const float JumpDurationRatio = 0.8f; // ジャンプ継続時間の比率
        private const float MoveRange = 1.0f; // 上に移動する範囲
        public void SetAudioEnabled(bool enabled)
        {
            _isAudioEnabled = enabled;
            // Turning audio off also cuts a clip that is already playing.
            if (!enabled)
            {
                _audioSource?.Stop();
            }
        }
        private void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
            // The pool is filled in Awake, so instances exist before any Spawn call.
            InitializePool();
        }

        private void OnDestroy()
        {
            AudioDistanceController.Instance?.Unregister(this);
        }

        public void Initialize(
            Func<Vector2Int> getGridAddress,
            Func<int> getDirection,
            int priority = 0)
        {
            _getGridAddress = getGridAddress;
            _getDirection = getDirection;
            AudioPriority = priority;

            AudioDistanceController.Instance?.Register(this);
        }

        /// <summary>
        /// オブジェクトプールを初期化し、あらかじめ指定数のインスタンスを生成してプールに格納します。
        /// </summary>
        private void InitializePool()
        {
            // Without a template nothing is created and the queue stays empty.
            if (!_deliveredEffect)
            {
                return;
            }

            // 親要素を取得（テンプレートと同じ親にプールを作成）
            Transform spawnParent = _deliveredEffect.transform.parent;

            // 初期化サイズ指定
            int poolCount = Mathf.Max(0, _initialPoolSize);
            // Negative sizes are clamped to 0 above, so the loop may run zero times.
            for (int i = 0; i < poolCount; i++)
            {
                // インスタンスの生成
                DeliveredEffect instance = Instantiate(_deliveredEffect, spawnParent);
                // 非表示で無効化
                instance.gameObject.SetActive(false);
                _pool.Enqueue(instance);
            }
        }


        /// <summary>
        /// エフェクトをスポーンします。
        /// 処理はオブジェクトプールから取り出したインスタンスに対して行います。
        /// </summary>
        public void Spawn(Sprite sprite, bool isAdd = true)
        {
            // Spawning needs an active, enabled AudioSource on this object even when audio has
            // been turned off.
            if (!_deliveredEffect || !gameObject || !_audioSource || !_audioSource.isActiveAndEnabled)
            {
                return;
            }

            // フレーム区間によるスポーン制限処理
            int intervalFrames = Mathf.Max(1, _spawnIntervalFrames);
            int currentFrame = Time.frameCount;
            // Integer division groups frames: with an interval of 3, frames 0–2 share index 0 and
            // frames 3–5 share index 1, so the counter resets when frame 3 arrives.
            int intervalIndex = currentFrame / intervalFrames;
            if (intervalIndex != _currentIntervalIndex)
            {
                _currentIntervalIndex = intervalIndex;
                _spawnCountInCurrentInterval = 0;
            }

            // With the default cap of 8, the ninth call in the same interval returns here; a cap
            // of 0 or less blocks every spawn.
            if (_spawnCountInCurrentInterval >= _maxSpawnsPerInterval)
            {
                // スポーン上限に達している場合は何もしない
                return;
            }
            // 放出数をカウント
            _spawnCountInCurrentInterval += 1;

            // プールからインスタンスを取得
            DeliveredEffect effectInstance = GetInstanceFromPool();
            if (!effectInstance)
            {
                return;
            }

            // ランダムx座標オフセットの適用
            Vector3 defaultLocalPos = _deliveredEffect.transform.localPosition;
            // The offset is relative to the template's x: template x 2 with a roll of -0.4 gives
            // 1.6, while y and z are kept.
            float randomXOffset = defaultLocalPos.x + UnityEngine.Random.Range(-XOffsetRange, XOffsetRange);
            effectInstance.transform.localPosition =
                new Vector3(randomXOffset, defaultLocalPos.y, defaultLocalPos.z);

            // スプライトの設定
            effectInstance.SetSprite(sprite);

            // Alpha is set back to 1 because a returned instance still has the alpha its last fade
            // left it at.
            if (effectInstance.TryGetComponent(out SpriteRenderer sr))
            {
                Color c = sr.color;
                sr.color = new Color(c.r, c.g, c.b, 1f);
            }
            // エフェクトをアクティブにしてアニメーション開始
            effectInstance.gameObject.SetActive(true);

            if (_isAudioEnabled)
            {
                // One AudioSource serves every spawn, so each Play restarts it with the latest
                // clip.
                _audioSource.clip = isAdd ? _addClip : _removeClip;
                _audioSource.Play();
            }
            // An instance goes back to the queue only through this sequence's completion callback.
            AnimateEffect(effectInstance);
            // The smile is triggered only for additions and only when a controller is assigned.
            if (isAdd&&_gehennaAnimationController)
            {
                _gehennaAnimationController.SetSmile();
                
            }
            
        }

        /// <summary>
        /// プールからエフェクトインスタンスを取得します。
        /// プールが空の場合、テンプレートを親の下にインスタンス化し、非表示のまま返却します。
        /// </summary>
        private DeliveredEffect GetInstanceFromPool()
        {
            // The queue is first in, first out, so the instance returned earliest is reused first.
            if (_pool.Count > 0)
            {
                return _pool.Dequeue();
            }

            // プールが空の場合は、テンプレートからインスタンス化
            if (!_deliveredEffect)
            {
                return null;
            }

            // Instances created here join the queue when their animation completes, so the pool
            // grows to the peak number of effects running at once.
            Transform spawnParent = _deliveredEffect.transform.parent;
            DeliveredEffect newInstance = Instantiate(_deliveredEffect, spawnParent);
            newInstance.gameObject.SetActive(false);
            return newInstance;
        }

        /// <summary>
        /// エフェクトインスタンスをプールに戻すメソッド。
        /// アニメーションや状態をリセットし、再度非表示にしてプールに格納します。
        /// </summary>
        private void ReturnToPool(DeliveredEffect effectInstance)
        {
            if (!effectInstance)
            {
                return;
            }

            // アニメーション停止
            DOTween.Kill(effectInstance.gameObject);
            // Deactivating hides the instance until Spawn reactivates it.
            effectInstance.gameObject.SetActive(false);
            _pool.Enqueue(effectInstance);
        }

        /// <summary>
        /// 指定された deliveredEffect インスタンスに対してアニメーション処理を行う。
        /// 上方向へのジャンプ動作と、フェードアウトの動きを連携して実行し、完了後にプールに返却する。
        /// </summary>
        private void AnimateEffect(DeliveredEffect effectInstance)
        {
            if (!effectInstance)
            {
                return;
            }

            GameObject t = effectInstance.gameObject;
            // 既存の Tween を停止してリセット
            DOTween.Kill(t);

            // アニメーションシーケンスを作成
            Sequence seq = DOTween.Sequence();

            // 上方向への移動（ジャンプ動作）
            Vector3 startPos = effectInstance.transform.localPosition;
            float targetY = startPos.y + MoveRange;
            Vector3 targetPos = new Vector3(startPos.x, targetY, startPos.z);
            // The move targets 1 unit above the randomised start (y 0.5 becomes 1.5), easing out
            // fast and slowing near the top.
            seq.Append(effectInstance.transform
                .DOLocalMove(targetPos, JumpDurationRatio * FadeDuration)
                .SetEase(Ease.OutCirc)
                .SetLink(t));

            // フェードアウト効果
            if (effectInstance.TryGetComponent<SpriteRenderer>(out var sr))
            {
                // Join runs the 2-second fade alongside the 1.6-second move, so the instance
                // returns after 2 seconds; SetLink ties the sequence to the instance's GameObject,
                // so DOTween kills it if that object is destroyed.
                seq.Join(sr.DOFade(0f, FadeDuration))
                    .OnComplete(() => this.ReturnToPool(effectInstance))
                    .SetLink(t);
            }
            else
            {
                // Without a SpriteRenderer there is no fade, so the instance returns as soon as
                // the 1.6-second move ends.
                seq.OnComplete(() => this.ReturnToPool(effectInstance))
                    .SetLink(t);
            }
        }
    }



}
