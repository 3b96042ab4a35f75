/*
 * Extends the base cell with a price label and a price-tag image. Setters skip a missing
 * reference, and getters then return an empty string or null, so callers can read back what the
 * cell shows without checking the references themselves.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Items.Delivery;
using Items;
using Items.ValueCountSettings;
using UI;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;

namespace UI.SelectableWindow.Cell
{
    public class ShopCellComponents : CellComponents
    {
        [SerializeField] private TextMeshProUGUI _priceText;
        [SerializeField] private Image _priceTagImage;

        public void SetPriceText(string text)
        {
            if (_priceText)
                _priceText.text = text;
        }
        
        public void SetPriceTagSprite(Sprite sprite)
        {
            if (_priceTagImage)
                _priceTagImage.sprite = sprite;
        }

        public string GetPriceText()
        {
            return _priceText ? _priceText.text : string.Empty;
        }

        public Sprite GetPriceTagSprite()
        {
            return _priceTagImage ? _priceTagImage.sprite : null;
        }

        /// <summary>
        /// Null when no price label is assigned.
        /// </summary>
        public RectTransform PriceTextRectTransform => _priceText ? _priceText.rectTransform : null;
    }
}
