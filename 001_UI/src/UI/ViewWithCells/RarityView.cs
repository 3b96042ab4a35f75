/*
 * RarityRateCellComponent shows a rarity's localized name, its color and a rate as a percentage.
 * RarityView makes its cells through the base class, and SetRarity fills them in Rarity enum
 * order.
 */
using BaseSystem;
using System.Text;
using TMPro;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Localization;
using Utility.ZALRALIAApp;

namespace UI.ViewWithCells
{
    
    public class RarityRateCellComponent : CellComponents
    {
        [SerializeField] private TextMeshProUGUI _rateText;
        /// <summary>
        /// The enum's integer value indexes RARITY_COLORS; a rate of 25 is shown as "25%".
        /// </summary>
        public void SetRarityWithRate(Rarity rarity, int rate)
        {
            var rarityName = LocalizedTextGetter.GetMessageData(rarity.ToString());
            SetText(rarityName);
            var color = ZALRALIAColors.RARITY_COLORS[(int)rarity];
            SetImageColor(color);
            _rateText.text = new StringBuilder()
                .Append(rate.ToString("0"))
                .Append("%")
                .ToString();
        }
    }

    public class RarityView:ViewWithCellsBase
    {
        /// <summary>
        /// Fixed at five slots; a slot stays null when its cell is not a RarityRateCellComponent.
        /// </summary>
        private readonly RarityRateCellComponent[] _rateCells = new RarityRateCellComponent[5];
        public RarityView(
            UIInputOwner owner, LayoutGroup layoutGroup, int cellCount, RarityRateCellComponent cell)
            : base(owner,layoutGroup, cellCount, cell)
        {
            var cells = GetCellComponentsList();
            for (var i = 0; i < cellCount; i++)
                if (cells[i] is RarityRateCellComponent rateCell) _rateCells[i] = rateCell;
        }

        /// <summary>
        /// Applies rarityRate[i] to (Rarity)i for i from 0 to 4, so the array needs at least five
        /// entries.
        /// </summary>
        public void SetRarity(int[] rarityRate)
        {
            for (var i = 0; i < _rateCells.Length; i++)
            {
                var rarity = (Rarity)i;
                var rate = rarityRate[i];
                _rateCells[i].SetRarityWithRate(rarity, rate);
            }
        }

        
    }
}
