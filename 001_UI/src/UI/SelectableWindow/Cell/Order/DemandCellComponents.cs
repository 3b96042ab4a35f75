/*
 * Displays one demand in an order cell. SetIDemand stores the demand and, only for a tribute
 * demand, fills the base cell's text with the required count and its image with the key's sprite.
 * Other demand kinds are stored without setting either. Each frame, Update rewrites a child label
 * with the demand's current count, colored by whether the demand is satisfied.
 */
using Items;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Items.Delivery;
using Items.IDemands;
using Items.ValueCountSettings;
using UI.SelectableWindow.Cell;
using Utility.ZALRALIAApp;
using Utility.StringFormatter;

namespace UI.SelectableWindow.Cell.Order
{
    public class DemandCellComponents : CellComponents
    {
        [SerializeField] private TextMeshProUGUI _countChildTMP;
        
        private IDemand _demand;
        
        public void SetIDemand(IDemand demand)
        {
            _demand = demand;
            ValueCount valueCount;
            
            switch (demand)
            {
                case TributeDemand tributeDemand:
                    valueCount = tributeDemand.DemandValueCount;
                    SetText(NumberFormatter.Format(valueCount.Count));
                    SetImageSprite(valueCount.Key.GetSprite());
                    break;
            }

        }

        private void Update()
        {
            UpdateChildText();
        }
        private void UpdateChildText()
        {
            if (_demand == null || !_countChildTMP)
                return;

            // Nothing is refreshed until a main depositor exists, so the label keeps its last text
            // and color until then.
            if (DeliveryDepositor.MainDepositor == null)
                return;

            int currentCount = _demand.GetCurrentCount();
            _countChildTMP.text = NumberFormatter.FormatTruncated(currentCount);
            
            bool isSatisfied = _demand.IsSatisfied();
            _countChildTMP.color = isSatisfied ? ZALRALIAColors.HEADER_COLOR : ZALRALIAColors.RED_COLOR;
        }
    }
}
