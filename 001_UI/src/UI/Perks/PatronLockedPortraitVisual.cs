/*
 * Keeps the sprite and colour an Image had when constructed. SetHiddenSprite either shows the
 * given hidden sprite at full white or, when it is missing, restores those kept values. A missing
 * Image makes every call do nothing.
 */
using UI.Perks;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Perks
{
    public sealed class PatronLockedPortraitVisual
    {
        // 未解放表示では元の画像を消さず、別スプライトへ切り替えるだけにする
        private readonly Image _image;
        private readonly Sprite _missingSprite;
        private readonly Color _missingColor;

        public PatronLockedPortraitVisual(Image image)
        {
            _image = image;

            if (!image)
                return;

            _missingSprite = image.sprite;
            _missingColor = image.color;
        }

        public void SetHiddenSprite(Sprite hiddenSprite)
        {
            if (!_image)
                return;

            if (hiddenSprite)
            {
                _image.sprite = hiddenSprite;
                _image.color = Color.white;
                return;
            }

            _image.sprite = _missingSprite;
            _image.color = _missingColor;
        }
    }
}
