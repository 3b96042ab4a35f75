/*
 * Shows short-lived icon effects from a reusable queue of copies of one template; each copy drifts
 * up, fades, and then goes back to the queue. TrySpawn rejects calls that lack a template or
 * sprite and enforces a cap per interval of frames. It then places a pooled or newly created
 * instance near the template and starts its animation. AnimateEffect returns the instance through
 * ReturnToPool when the sequence completes, so idle instances are kept only in the queue. It plays
 * no sound and reports success as a bool.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Map.MapObjects.Mono
{
    /// <summary>
    /// Request解決用の軽量エフェクトを順番に表示する。
    /// </summary>
    public sealed class IconSpawner : MonoBehaviour
    {
        /// <summary>告知テンプレート。</summary>
        [SerializeField] private DeliveredEffect _deliveredEffect;
        /// <summary>エフェクトの左右散布幅。</summary>
        private const float XOffsetRange = 1.0f;
        /// <summary>エフェクトの消失時間。</summary>
        private const float FadeDuration = 2.0f;
        /// <summary>告知が上昇する時間比率。</summary>
        private const float JumpDurationRatio = 0.8f;
        /// <summary>告知の上昇幅。</summary>
        private const float MoveRange = 1.0f;
        /// <summary>スポーン区間のフレーム数。</summary>
        [SerializeField] private int _spawnIntervalFrames = 1;
        /// <summary>区間スポーン最大数。</summary>
        [SerializeField] private int _maxSpawnsPerInterval = 8;
        /// <summary>初期プールサイズ。</summary>
        [SerializeField] private int _initialPoolSize = 4;
        /// <summary>再利用する告知プール。</summary>
        private readonly Queue<DeliveredEffect> _pool = new();
        /// <summary>スポーン区間の一意番号。</summary>
        private int _currentIntervalIndex = -1;
        /// <summary>現在区間のスポーン数。</summary>
        private int _spawnCountInCurrentInterval;

        /// <summary>生成前に告知プールを許可分だけ作成する。</summary>
        private void Awake()
        {
            InitializePool();
        }

        /// <summary>生成制限を満たす場合のみ告知を表示する。</summary>
        public void Spawn(Sprite sprite)
        {
            // The result is discarded, so callers can't tell a capped or failed spawn from one
            // that was shown.
            TrySpawn(sprite);
        }

        /// <summary>告知を表示し、生成できたかどうかを返す。</summary>
        public bool TrySpawn(Sprite sprite)
        {
            // A null sprite is rejected here, before the cap counter is touched.
            if (!_deliveredEffect || !sprite)
            {
                return false;
            }

            int intervalFrames = Mathf.Max(1, _spawnIntervalFrames);
            int currentFrame = Time.frameCount;
            // Frames are grouped by integer division; with the default interval of 1 each frame is
            // its own interval, so the counter resets every frame.
            int intervalIndex = currentFrame / intervalFrames;
            if (intervalIndex != _currentIntervalIndex)
            {
                _currentIntervalIndex = intervalIndex;
                _spawnCountInCurrentInterval = 0;
            }

            // The cap is clamped to at least 1, so a configured 0 still lets one icon per interval
            // through; with 8, the ninth call in an interval returns false.
            if (_spawnCountInCurrentInterval >= Mathf.Max(1, _maxSpawnsPerInterval))
            {
                return false;
            }

            // The slot is counted before the instance is fetched, so a fetch that returns nothing
            // still uses up one of the interval's spawns.
            _spawnCountInCurrentInterval++;
            DeliveredEffect effectInstance = GetInstanceFromPool();
            if (!effectInstance)
            {
                return false;
            }

            Vector3 defaultLocalPosition = _deliveredEffect.transform.localPosition;
            // x is scattered up to 1 unit either side of the template's x, so template x 0 with a
            // roll of 0.7 gives 0.7; y and z follow the template.
            effectInstance.transform.localPosition =
                new Vector3(defaultLocalPosition.x + Random.Range(-XOffsetRange, XOffsetRange),
                    defaultLocalPosition.y, defaultLocalPosition.z);
            effectInstance.SetSprite(sprite);
            // Alpha goes back to 1 because the previous fade left a recycled instance transparent.
            if (effectInstance.TryGetComponent(out SpriteRenderer resultRenderer))
            {
                Color resultColor = resultRenderer.color;
                resultRenderer.color = new Color(resultColor.r, resultColor.g, resultColor.b, 1f);
            }

            // Activation comes before AnimateEffect so the tweens run on a visible object.
            effectInstance.gameObject.SetActive(true);
            AnimateEffect(effectInstance);
            return true;
        }

        /// <summary>頻発時の生成を防ぐため、非表示の告知を先行作成する。</summary>
        private void InitializePool()
        {
            if (!_deliveredEffect)
            {
                return;
            }

            int poolCount = Mathf.Max(0, _initialPoolSize);
            // Negative sizes give zero iterations because of the clamp.
            for (int index = 0; index < poolCount; index++)
            {
                DeliveredEffect instance = Instantiate(_deliveredEffect,
                    _deliveredEffect.transform.parent);
                instance.gameObject.SetActive(false);
                _pool.Enqueue(instance);
            }
        }

        /// <summary>プール在庫がなければテンプレートと同じ親から補充する。</summary>
        private DeliveredEffect GetInstanceFromPool()
        {
            // First in, first out: the instance returned earliest is reused first.
            if (_pool.Count > 0)
            {
                return _pool.Dequeue();
            }

            if (!_deliveredEffect)
            {
                return null;
            }

            // New instances start inactive and join the queue after their first animation, so the
            // pool grows to match peak demand.
            DeliveredEffect instance = Instantiate(_deliveredEffect,
                _deliveredEffect.transform.parent);
            instance.gameObject.SetActive(false);
            return instance;
        }

        /// <summary>上昇とフェードを再生し、終了後に告知をプールへ戻す。</summary>
        private void AnimateEffect(DeliveredEffect effectInstance)
        {
            // There is no null check here; TrySpawn only calls this with an instance it has
            // already checked.
            GameObject target = effectInstance.gameObject;
            DOTween.Kill(target);
            Vector3 startPosition = effectInstance.transform.localPosition;
            float targetY = startPosition.y + MoveRange;
            Vector3 targetPosition = new(startPosition.x, targetY, startPosition.z);
            // Rises 1 unit over 0.8 × 2 = 1.6 seconds with an ease that starts fast and slows near
            // the top.
            Sequence sequence = DOTween.Sequence()
                .Append(effectInstance.transform.DOLocalMove(targetPosition,
                        JumpDurationRatio * FadeDuration)
                    .SetEase(Ease.OutCirc)
                    .SetLink(target));
            if (effectInstance.TryGetComponent(out SpriteRenderer sr))
            {
                // The 2-second fade runs in parallel with the move, making the sequence 2 seconds
                // long; without a SpriteRenderer it ends after 1.6 seconds.
                sequence.Join(sr.DOFade(0f, FadeDuration));
            }

            // Completion returns the instance to the queue, and SetLink ties the sequence to the
            // instance's GameObject so DOTween kills it if that object is destroyed.
            sequence.OnComplete(() => ReturnToPool(effectInstance)).SetLink(target);
        }

        /// <summary>再利用前にTween状態とアクティブ状態を戻す。</summary>
        private void ReturnToPool(DeliveredEffect effectInstance)
        {
            if (!effectInstance)
            {
                return;
            }

            // Deactivating after the tweens are cleared keeps queued instances invisible until
            // TrySpawn reactivates them.
            DOTween.Kill(effectInstance.gameObject);
            effectInstance.gameObject.SetActive(false);
            _pool.Enqueue(effectInstance);
        }
    }
}
