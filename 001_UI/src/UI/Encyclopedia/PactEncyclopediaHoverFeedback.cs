/*
 * Scales a RectTransform by a multiplier while it is hovered and restores the scale it had when
 * the object was constructed. For example, a resting scale of 1 with the default 1.025 becomes
 * 1.025 while hovered.
 */
using System;
using UnityEngine;

namespace UI.Encyclopedia
{
    public sealed class PactEncyclopediaHoverFeedback
    {
        private const float HoverScaleMultiplier = 1.025f;

        private readonly RectTransform _target;
        private readonly Vector3 _normalScale;
        private readonly float _hoverScaleMultiplier;
        private bool _isHovered;

        public PactEncyclopediaHoverFeedback(
            RectTransform target,
            float hoverScaleMultiplier = HoverScaleMultiplier)
        {
            if (!target)
                throw new ArgumentNullException(nameof(target));

            _target = target;
            _normalScale = target.localScale;
            _hoverScaleMultiplier = hoverScaleMultiplier;
        }

        /// <summary>
        /// Returns true only when the state changes, so callers can react once per transition, such
        /// as playing a sound.
        /// </summary>
        public bool SetHovered(bool isHovered)
        {
            if (_isHovered == isHovered)
                return false;

            _isHovered = isHovered;
            _target.localScale = isHovered
                ? _normalScale * _hoverScaleMultiplier
                : _normalScale;
            return true;
        }

        /// <summary>
        /// Reset always clears the flag and skips the scale write if the target was destroyed. It
        /// does not report whether anything changed.
        /// </summary>
        public void Reset()
        {
            _isHovered = false;
            if (_target)
                _target.localScale = _normalScale;
        }
    }
}
