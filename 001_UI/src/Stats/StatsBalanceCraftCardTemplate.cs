/*
 * Fills a card's recipe thumbnail, craft-count label and amount label from strings the caller has
 * already formatted. Each serialized reference is checked first, so a missing one is skipped
 * instead of throwing.
 */
using UI.SelectableWindow.Cell;
using Items.Craft;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Stats
{
    /// <summary>
    /// Pooled balance-craft card showing a recipe thumbnail, craft count and amount.
    /// </summary>
    public sealed class StatsBalanceCraftCardTemplate : MonoBehaviour
    {
        [SerializeField] private CellRecipeThumbnailWithFamIconComponents _recipeThumbnail;
        [SerializeField] private TMP_Text _craftCountText;
        [SerializeField] private TMP_Text _amountText;

        public RectTransform RectTransform => transform as RectTransform;

        public void SetValues(Sprite crafterSprite, Recipe recipe, string craftCountText, string amountText, Color amountColor)
        {
            if (_recipeThumbnail) _recipeThumbnail.SetRecipe(crafterSprite, recipe);
            if (_craftCountText) _craftCountText.text = craftCountText;
            // Each call turns on rich text and sets the style back to normal, so tags in
            // amountText render and earlier styling is replaced.
            if (!_amountText) return;
            _amountText.text = amountText;
            _amountText.richText = true;
            _amountText.fontStyle = FontStyles.Normal;
            _amountText.color = amountColor;
        }
    }
}
