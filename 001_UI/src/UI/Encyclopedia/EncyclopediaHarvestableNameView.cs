/*
 * Shows the localized name and icon of one harvestable type in a row, skipping whichever widget is
 * unassigned. Binding always activates the row, and SetVisible only toggles it.
 */
using Harvestable;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaHarvestableNameView : MonoBehaviour
    {
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private Image _icon;

        public void Bind(HarvestableType harvestableType)
        {
            if (_nameText)
            {
                _nameText.text = LocalizedTextGetter.GetHarvestableData(harvestableType, false);
            }

            // The icon keeps its previous sprite when the database singleton is not available.
            if (_icon && HarvestableDB.Instance != null)
            {
                _icon.sprite = HarvestableDB.Instance.GetIcon(harvestableType);
            }

            gameObject.SetActive(true);
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
