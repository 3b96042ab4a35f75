/*
 * Moves this cursor effect to a world position and shows or hides its rotate-arrow child; with no
 * arrow assigned, only the move works.
 */
using UnityEngine;

namespace Map.MapObjects.PureClass
{
    /// <summary>
    /// 占有セルを操作するときのカーソルエフェクト。対象セルへ移動し、回転できる対象なら回転矢印を出す。
    /// </summary>
    public class EffectManipulatorMono : MonoBehaviour
    {
        [SerializeField] private GameObject _rotateArrow;

        public void SetPosition(Vector3 worldPosition)
        {
            transform.position = worldPosition;
        }

        public void ShowRotateArrow(bool show)
        {
            // Unity's object truth test also treats a destroyed arrow as absent, so the call is
            // then skipped.
            if (_rotateArrow) _rotateArrow.SetActive(show);
        }
    }
}
