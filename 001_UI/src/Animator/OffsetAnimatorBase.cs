/*
 * Base for components that scroll a shared sprite material's texture. On enable, each one
 * registers its material, direction and slide offset with OffsetAnimatorRegistry, or waits in the
 * pending queue until the registry exists. On disable or destroy, it drops its pending entry and
 * unregisters. The registry's per-key parent does the actual scrolling; subclasses only supply the
 * speed function and the slide offset.
 */
using System;
using Map.Directions;
using UnityEngine;

namespace Animator
{
    /// <summary>
    /// テクスチャをスライドさせるスクリプトの<see cref="OffsetAnimator"/>、
    /// <see cref="OffsetAnimatorConveyor"/>の継承ベース
    /// </summary>
    public abstract class OffsetAnimatorBase : MonoBehaviour
    {
        [Tooltip("テクスチャを動かす方向、西なら-x方向に向かって流れていく")]
        [SerializeField] private Direction4 _goingDirection;

        private bool _isRegistered;
        private float _registeredSlideOffset;
        private OffsetAnimatorRegistry _registeredRegistry;

        protected SpriteRenderer SpriteRendererComponent { get; private set; }
        protected Material SharedMaterial { get; private set; }

        /// <summary>
        /// 速度の倍率を取得する関数を設定、毎フレームの更新の中で効率的に取得するための仕組み
        /// </summary>
        protected abstract Func<float> GetSpeedMultiplierFunc();

        /// <summary>
        /// スライド量を取得するメソッド、デフォルトの実装は0.0
        /// </summary>
        protected virtual float GetSlideOffset()
        {
            return 0.0f;
        }

        protected virtual void Awake()
        {
            SpriteRendererComponent = GetComponent<SpriteRenderer>();
            // The shared material is used, so every renderer with this material scrolls together.
            SharedMaterial = SpriteRendererComponent.sharedMaterial;
        }

        protected virtual void OnEnable()
        {
            if (_isRegistered || !SharedMaterial)
            {
                return;
            }

            OffsetAnimatorRegistry.RegisterOrQueue(this);
        }

        /// <summary>
        /// Registryに登録する処理、<see cref="OffsetAnimatorRegistry"/>がSceneにない場合は、<see cref="OffsetAnimatorRegistry.RegisterOrQueue"/>にてキューに積まれ、
        /// <see cref="OffsetAnimatorRegistry.Awake"/>にて登録される
        /// </summary>
        internal void RegisterTo(OffsetAnimatorRegistry registry)
        {
            // These guards let both the queued path and OnEnable call this without registering
            // twice. A component that was disabled while queued is skipped.
            if (_isRegistered || !isActiveAndEnabled || !SharedMaterial || !registry)
            {
                return;
            }

            // The slide offset is captured here so that Unregister later builds the same key.
            _registeredSlideOffset = GetSlideOffset();
            registry.Register(SharedMaterial, _goingDirection, _registeredSlideOffset, GetSpeedMultiplierFunc());
            _registeredRegistry = registry;
            _isRegistered = true;
        }

        protected virtual void OnDisable()
        {
            UnregisterIfNeeded();
        }

        protected virtual void OnDestroy()
        {
            UnregisterIfNeeded();
        }

        private void UnregisterIfNeeded()
        {
            // The pending entry is removed even when the component never registered, so a disabled
            // component is not registered later by the registry's flush.
            OffsetAnimatorRegistry.CancelPendingRegistration(this);
            if (!_isRegistered || !SharedMaterial)
            {
                return;
            }

            if (_registeredRegistry)
            {
                // Only the registry recorded at registration is told. If it is already gone, only
                // the local flags are reset.
                _registeredRegistry.Unregister(SharedMaterial, _goingDirection, _registeredSlideOffset);
            }

            _registeredRegistry = null;
            _isRegistered = false;
        }
    }
}
