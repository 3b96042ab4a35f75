/*
 * Adds the item-add animation to an inventory cell, played on the base cell's image; nothing plays
 * when the animator or the image is missing.
 */
using Animator;
using Items;
using Sounds;
using UI.SelectableWindow;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    public class PlayerInventoryCellComponents : CellComponents
    {
        [SerializeField] private ItemAddAnimator _itemAddAnimator;

        public void PlayItemAddAnimation()
        {
            var image = GetImage();
            if (!_itemAddAnimator || !image)
                return;
            _itemAddAnimator.Play(image);
        }
    }
}
