/*
 * One ingredient slot in a recipe thumbnail. SetSprite assigns the icon and activates the slot's
 * own GameObject only for a non-null sprite, so a cleared slot disappears instead of leaving a
 * blank box. Raycasting is switched off on the icon and all listed graphics in Awake and
 * OnValidate, so the slot never intercepts pointer input.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// レシピ図解の材料1つ分のセル。
    /// 空セルが残らないよう、Clearでは自身のGameObjectも隠す。
    /// </summary>
    public class CellRecipeThumbnailIngredientCell : MonoBehaviour
    {
        [SerializeField] Image _icon;
        [SerializeField] List<Graphic> _raycastTargets = new();

        void Awake()
        {
            DisableRaycastTargets();
        }

        void OnValidate()
        {
            DisableRaycastTargets();
        }

        public void SetSprite(Sprite sprite)
        {
            if (_icon)
            {
                _icon.sprite = sprite;
                // 正方形アイコンが配置枠をはみ出さないよう縦横比を維持する。
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;
                _icon.gameObject.SetActive(sprite != null);
            }

            // The slot's whole object is toggled, not only the icon, so an empty slot is inactive
            // and drops out of its parent layout.
            gameObject.SetActive(sprite != null);
        }

        public void Clear()
        {
            SetSprite(null);
        }

        void DisableRaycastTargets()
        {
            if (_icon)
            {
                _icon.raycastTarget = false;
            }

            foreach (var raycastTarget in _raycastTargets)
            {
                if (raycastTarget)
                {
                    raycastTarget.raycastTarget = false;
                }
            }
        }
    }
}
