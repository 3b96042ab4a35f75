/*
 * Moves this object's x and y to a given local position and shows a SpriteMask there by setting
 * its sprite. Clearing the sprite hides it, and Awake starts it hidden.
 */
using UnityEngine;

namespace Map.Tilemaps
{
    /// <summary>
    /// Tile有効範囲を表示するMaskを管理するクラスです。
    /// </summary>
    public class TileMaskManager : MonoBehaviour
    {
        [SerializeField] private SpriteMask _spriteMask;
        [SerializeField] private Sprite _mask;

        private void Awake()
        {
            // 初期状態ではMaskを非表示にする
            HideMask();
        }

        /// <summary>
        /// 有効範囲を表示する
        /// </summary>
        public void ShowMask(Vector3 localPosition)
        {
            // Without a SpriteMask reference, both ShowMask and HideMask do nothing.
            if (!_spriteMask)
            {
                return;
            }
            
            var pos = transform.localPosition;
            // Moves this transform, not the mask's, and keeps the current z.
            transform.localPosition = new Vector3(localPosition.x, localPosition.y, pos.z);
            _spriteMask.sprite = _mask;
        }

        /// <summary>
        /// 有効範囲を非表示にする
        /// </summary>
        public void HideMask()
        {
            if (!_spriteMask)
            {
                return;
            }
            
            // The mask is hidden by clearing its sprite; the component stays enabled.
            _spriteMask.sprite = null;
        }
    }
}
