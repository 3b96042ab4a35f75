/*
 * Shows one card: a visible card shows its sprite, with the image enabled only when a sprite
 * exists, and a hidden card clears the sprite and fades to alpha 0.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.OfficeUI.Cards
{
    public sealed class ConnectionPatronCardView : MonoBehaviour
    {
        [SerializeField] private Image _image;
        [SerializeField] private CanvasGroup _canvasGroup;

        public void Set(Sprite sprite, bool visible)
        {
            if (_image != null)
            {
                _image.sprite = visible ? sprite : null;
                _image.enabled = visible && sprite != null;
            }

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = visible ? 1f : 0f;
                // In either state, the card never takes input or blocks raycasts.
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }
        }
    }
}
