/*
 * Builds one balance cell per patron from a template, fills each cell with the saved currency
 * balance, and marks the cell of the selected patron. Initialize destroys earlier cells first, so
 * it can be called again; RefreshBalances and Select then work only on the stored cells.
 */
using UI.Interaction;
using System.Collections.Generic;
using UI.OfficeUI.Cell;
using UnityEngine;
using Utility.SaveData;

namespace UI.OfficeUI
{
    public sealed class CurrencyBalanceView : MonoBehaviour
    {
        [UIInputDisplayTemplate]
        [SerializeField] private CurrencyBalanceCell _currencyCellTemplate;
        [SerializeField] private Transform _cellRoot;

        private readonly List<CurrencyBalanceCell> _cells = new();

        public void Initialize()
        {
            ClearCells();

            // The template is active only while it is being cloned, so the clones come from an
            // active object; it is then hidden again.
            _currencyCellTemplate.gameObject.SetActive(true);
            foreach (var patron in BaseSystem.Patrons.ALL_PATRONS)
            {
                var cell = UIInputFactory.CreateDisplay(_currencyCellTemplate, _cellRoot, false);
                cell.Initialize(patron);
                _cells.Add(cell);
            }
            _currencyCellTemplate.gameObject.SetActive(false);

            RefreshBalances();
            // Undefined marks no cell as selected, unless a cell's own patron is Undefined.
            Select(BaseSystem.Patron.Undefined);
        }

        public void RefreshBalances()
        {
            foreach (var cell in _cells)
            {
                cell.SetBalance(ZalraliaSaveDataAccessor.GetCurrencyBalance(cell.Patron));
            }
        }

        public void Select(BaseSystem.Patron selectedPatron)
        {
            foreach (var cell in _cells)
            {
                cell.SetSelected(cell.Patron == selectedPatron);
            }
        }

        private void ClearCells()
        {
            foreach (var cell in _cells)
            {
                // Skips cells that Unity has already destroyed.
                if (cell != null)
                {
                    Destroy(cell.gameObject);
                }
            }
            _cells.Clear();
        }
    }
}
