/*
 * Scrolls the sprite material's texture at a per-object speed set in the inspector, by giving the
 * base class a multiplier read from a serialized field.
 */
using System;
using Map.Directions;
using UnityEngine;

namespace Animator
{
    /// <summary>
    /// テクスチャをスライドさせるスクリプト、<see cref="OffsetAnimatorRegistry"/>でマテリアル単位にまとめられ、<see cref="SpriteOffset"/>の基準時間からスライド量を割り出している、
    /// 同じマテリアルを使っているもの同士は動きが同期する
    /// </summary>
    public class OffsetAnimator : OffsetAnimatorBase
    {
        [Tooltip("pixel per unitが100のTextureに対し、1.0 が標準速度、4.0 なら4倍速")]
        [SerializeField] private float _speedMultiplier = 1.0f;

        /// <inheritdoc />
        protected override Func<float> GetSpeedMultiplierFunc()
        {
            return () => _speedMultiplier;
        }
    }
}
