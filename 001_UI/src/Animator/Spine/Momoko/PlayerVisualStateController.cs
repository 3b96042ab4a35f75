/*
 * Switches the player between three visual roots: the normal Spine, the sleeping Spine and the
 * hole sprite. Callers set the sleeping and hole flags, and ApplyVisualState derives which single
 * root is active, with the hole taking priority over sleep.
 */
using System;
using UnityEngine;

namespace Animator.Spine.Momoko
{
    /// <summary>
    /// プレイヤーのSpine/穴スプライトの表示状態を単一責任で管理する器。
    /// Prefab側で対象ルートを明示し、実行時に名前・階層での探索は行わない。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerVisualStateController : MonoBehaviour
    {
        [SerializeField] private GameObject _normalSpineRoot;
        [SerializeField] private GameObject _sleepSpineRoot;
        [SerializeField] private GameObject _holeRoot;

        private bool _isSleeping;
        private bool _isHoleVisible;

        private void Awake()
        {
            // All three roots must be assigned in the prefab, or Awake throws straight away. With
            // both flags false, the initial state shows only the normal root.
            if (!_normalSpineRoot || !_sleepSpineRoot || !_holeRoot)
            {
                throw new InvalidOperationException("PlayerVisualStateController dependencies are not assigned.");
            }

            ApplyVisualState();
        }

        public void SetSleeping(bool isSleeping)
        {
            _isSleeping = isSleeping;
            ApplyVisualState();
        }

        /// <summary>
        /// Returns true only on a change from hidden to visible, which tells the caller to restart
        /// the hole animation. Calling it with true while the hole is already visible returns
        /// false.
        /// </summary>
        public bool SetHoleVisible(bool isVisible)
        {
            bool shouldResetHoleAnimation = isVisible && !_isHoleVisible;
            _isHoleVisible = isVisible;
            ApplyVisualState();
            return shouldResetHoleAnimation;
        }

        private void ApplyVisualState()
        {
            // 穴中は眠りアニメも見えないよう、穴だけを排他表示にする。
            SetActiveIfChanged(_normalSpineRoot, !_isHoleVisible && !_isSleeping);
            SetActiveIfChanged(_sleepSpineRoot, !_isHoleVisible && _isSleeping);
            SetActiveIfChanged(_holeRoot, _isHoleVisible);
        }

        /// <summary>
        /// Calls SetActive only when activeSelf differs from the wanted value.
        /// </summary>
        private static void SetActiveIfChanged(GameObject target, bool isActive)
        {
            if (target.activeSelf != isActive)
            {
                target.SetActive(isActive);
            }
        }
    }
}
