/*
 * Displays one patron's currency. Initialize binds the patron, loads its sprite from the unlocks
 * currency record and clears the selection effect. After that, callers push the formatted balance
 * with SetBalance and toggle highlighting with SetSelected.
 */
using BaseSystem;
using TMPro;
using UI.OfficeUI;
using UnityEngine;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.OfficeUI.Cell
{
    public sealed class CurrencyBalanceCell : MonoBehaviour
    {
        [SerializeField] private Image _currencyImage;
        [SerializeField] private TextMeshProUGUI _balanceText;
        [SerializeField] private GameObject _selectedEffect;

        private Patron _patron;

        public Patron Patron => _patron;

        public void Initialize(Patron patron)
        {
            _patron = patron;
            SetCurrencyIcon(patron);
            // Every newly initialized cell starts unhighlighted.
            SetSelected(false);
        }

        public void SetBalance(int balance)
        {
            _balanceText.text = NumberFormatter.Format(balance);
        }

        public void SetSelected(bool isSelected)
        {
            _selectedEffect.SetActive(isSelected);
        }

        private void SetCurrencyIcon(Patron patron)
        {
            _currencyImage.sprite = Unlocks.CurrencyRecord.GetSprite(patron);
        }
    }
}
