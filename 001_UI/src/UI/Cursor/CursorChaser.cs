/*
 * Moves a UI cursor graphic to the mouse position each frame, but only while the scene manager
 * reports keyboard-and-mouse operation. On an overlay canvas the screen position is written
 * straight to the transform. Otherwise it is converted into the canvas rectangle's local space
 * through the canvas's world camera and applied as an anchored position.
 */
using Scene;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UI.Cursor
{
    /// <summary>
    /// カーソル座標の位置を変更する
    /// </summary>
    public class CursorChaser : MonoBehaviour
    {
        // キャンバス。カーソルをカナ付きUIの手前に描画したいときはインスペクターに入れてください
        [SerializeField]
        Canvas _canvas;

        // キャンバスの座標系。カーソルをカナ付きUIの手前に描画したいときはインスペクターに入れてください
        [SerializeField]
        RectTransform _canvasTransform;

        // 自身の座標系
        [SerializeField]
        RectTransform _cursorTransform;

        private void Update()
        {
            // マウス操作のときだけ追従する
            if(ZalraliaSceneManager.GetNowOperateType() == ZalraliaSceneManager.OperateType.KeyboardAndMouse)
            {
                // カーソルの座標系
                Vector2 cursorPosition = Mouse.current.position.ReadValue();

                // 画面座標系で適用するならどんなカメラでも良し
                if (_canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    _cursorTransform.position = new Vector3(cursorPosition.x, cursorPosition.y, 0);
                }
                // ワールド座標系で適用するならメインカメラじゃなきゃダメ
                else
                {
                    Vector2 worldTransform;
                    // Maps the mouse's screen pixel position into _canvasTransform's local
                    // coordinates as seen by the canvas camera, so _canvas and _canvasTransform
                    // must both be assigned for this branch.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasTransform, cursorPosition, _canvas.worldCamera, out worldTransform);
                    _cursorTransform.anchoredPosition = worldTransform;
                }
            }
        }
    }
}
