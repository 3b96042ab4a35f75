/*
 * Keys and drivers for shared texture scrolling. OffsetAnimatorKey groups registrations by
 * material reference, direction and exact slide offset. OffsetAnimatorParent holds one key's
 * settings and a count of registered animators. While that count is non-zero, it writes the
 * material's mainTextureOffset each FixedUpdate from SpriteOffset's BaseTime, and it resets the
 * offset to zero when initialized and when destroyed.
 */
using System;
using Map.Directions;
using UnityEngine;

namespace Animator
{
    public readonly struct OffsetAnimatorKey : IEquatable<OffsetAnimatorKey>
    {
        public readonly Material Material;
        public readonly Direction4 Direction;
        public readonly float SlideOffset;

        public OffsetAnimatorKey(Material material, Direction4 direction, float slideOffset)
        {
            Material = material;
            Direction = direction;
            SlideOffset = slideOffset;
        }

        public bool Equals(OffsetAnimatorKey other)
        {
            // Materials are compared by reference and slide offsets by exact float equality, so
            // 0.25 and 0.2500001 produce separate parents.
            return ReferenceEquals(Material, other.Material) && Direction == other.Direction &&
                   SlideOffset == other.SlideOffset;
        }

        public override bool Equals(object obj)
        {
            return obj is OffsetAnimatorKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Material, Direction, SlideOffset);
        }
    }

    /// <summary>
    /// <see cref="OffsetAnimatorRegistry"/>にて登録されたマテリアル群を、
    /// 同じマテリアル・方向で共有しそれに紐づくオブジェクトの参照数を持ち、オフセットを更新する主体のクラス
    /// </summary>
    public class OffsetAnimatorParent : MonoBehaviour
    {
        private Material _material;
        private Direction4 _direction;
        private float _slideOffset;
        /// <summary>
        /// Comes from the first registration for this key; later registrants under the same key do
        /// not replace it.
        /// </summary>
        private Func<float> _getSpeedMultiplier;
        private int _childCount;

        /// <summary>
        /// 初期化メソッド、キー情報をインスペクターが見やすいように設定、初期化時のテクスチャは0.0に設定する
        /// </summary>
        public void Initialize(Material material, Direction4 direction, float slideOffset,
            Func<float> getSpeedMultiplier)
        {
            _material = material;
            _direction = direction;
            _slideOffset = slideOffset;
            _getSpeedMultiplier = getSpeedMultiplier;
            _material.mainTextureOffset = Vector2.zero;
        }

        /// <summary>
        /// 紐づいている参照数を取得する
        /// </summary>
        // ReSharper disable once MemberCanBePrivate.Global
        public int ChildCount => _childCount;

        /// <summary>
        /// 参照を1つ増やす
        /// </summary>
        public void AddChild()
        {
            _childCount++;
        }

        /// <summary>
        /// 参照を1つ減らす
        /// </summary>
        public void RemoveChild()
        {
            _childCount--;
        }

        private void FixedUpdate()
        {
            // With no registered animators, the material keeps its last offset.
            if (_childCount == 0)
            {
                return;
            }

            var so = SpriteOffset.Instance;
            if (!so)
            {
                return;
            }

            // The time-based part wraps into [0, 1) before the slide is added: BaseTime 3.3 at
            // speed 1 gives 0.3, and a slide of 0.25 makes 0.55.
            var offsetUnit = Mathf.Repeat(so.BaseTime * _getSpeedMultiplier(), 1.0f) + _slideOffset;
            // West and North use the value as is, while East and South negate it. Any other
            // direction gives zero.
            var newOffset = _direction switch
            {
                Direction4.West => new Vector2(offsetUnit, 0f),
                Direction4.East => new Vector2(-offsetUnit, 0f),
                Direction4.North => new Vector2(0f, offsetUnit),
                Direction4.South => new Vector2(0f, -offsetUnit),
                _ => Vector2.zero
            };
            _material.mainTextureOffset = newOffset;
        }

        private void OnDestroy()
        {
            if (_material)
            {
                _material.mainTextureOffset = Vector2.zero;
            }
        }
    }
}
