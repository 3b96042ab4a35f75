/*
 * Scrolls the texture at a speed taken from SpriteOffset for the chosen conveyor type. A fixed
 * slide offset is added, and it also forms a separate registry key.
 */
using System;
using Fams;
using UnityEngine;

namespace Animator
{
    /// <summary>
    /// 特定のThingsやOverlapの流れる方向にテクスチャを流す<see cref="OffsetAnimatorBase"/>
    /// </summary>
    public class OffsetAnimatorConveyor : OffsetAnimatorBase
    {
        [SerializeField] private EditIfFamAdd.FamType _conveyorType;

        [Tooltip("Offsetをこの値だけズラす")]
        [SerializeField] private float _offsetSlideValue;

        /// <inheritdoc />
        protected override Func<float> GetSpeedMultiplierFunc()
        {
            // Returns 0 while no SpriteOffset instance exists, so the texture holds still.
            return () => SpriteOffset.Instance ? SpriteOffset.Instance.GetSpeedMultiplier(_conveyorType) : 0f;
        }

        /// <inheritdoc />
        protected override float GetSlideOffset()
        {
            return _offsetSlideValue;
        }

        /// <summary>
        /// OnDestroy()の前後関係の不安定さを飛ばして、<see cref="OffsetAnimatorParent"/>によるマテリアルのメンバ変更をリセットする処理、
        /// この処理がないとマテリアルに不必要な変更が残る
        /// </summary>
        private void OnApplicationQuit()
        {
            if (SharedMaterial)
            {
                SharedMaterial.mainTextureOffset = Vector2.zero;
            }
        }
    }
}
