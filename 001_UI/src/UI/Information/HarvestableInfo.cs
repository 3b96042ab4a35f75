/*
 * Shows a harvestable's toughness and its common and rare drops, each with a percent chance, an
 * item cell and a drop count. Tag views are closed first so tags from the previous harvestable do
 * not remain, then each drop's item is added again. OnDisable closes them as well. The display
 * context decides between base and effective toughness, and it is passed on to the tag creator and
 * to both cells.
 */
using Harvestable;
using Items.ValueCountSettings;
using UnityEngine;
using UI.SelectableWindow.Cell;
using Utility.StringFormatter;

namespace UI.Information
{
    public class HarvestableInfo : HoverInfoBase
    {
        [SerializeField] private ItemOwnTagViewCreator _itemOwnTagViewCreator;
        [SerializeField] private TMPro.TextMeshProUGUI _dropRateCommon;
        [SerializeField] private TMPro.TextMeshProUGUI _dropRateRare;
        [SerializeField] private TMPro.TextMeshProUGUI _toughness;
        [SerializeField] private ItemViewCellComponents _itemCommon;
        [SerializeField] private ItemViewCellComponents _itemRare;

        public void SetHarvestable(HarvestableManagerHelper.HarvestableParameters param, InfoDisplayContext displayContext)
        {
            _itemOwnTagViewCreator.CloseInfoViews();

            // Catalog shows the base value; every other context shows the effective toughness.
            var toughness = displayContext == InfoDisplayContext.Catalog ? param.Toughness : param.GetEffectiveToughness();
            _toughness.text = $"{toughness}";

            var rareDropChance = param.GetRareDropChance();
            var commonDropTable = param.CommonDropTable;
            var rareDropTable = param.RareDropTable;

            var itemCommon = commonDropTable.GetItemID;
            _itemOwnTagViewCreator.AddItemList(itemCommon, displayContext);

            // The common chance is the complement of the rare one: with a rare chance of 0.15,
            // "0%" formatting shows "85%" here and "15%" for rare.
            _dropRateCommon.text = $"{1f - rareDropChance:0%}";
            _itemCommon.SetInfoDisplayContext(displayContext);
            // The item is set with a count of 1, and the displayed count is then taken from the
            // drop table.
            _itemCommon.SetItem(new ItemID(itemCommon), 1);
            _itemCommon.SetCount(commonDropTable.GetDropCount());

            var itemRare = rareDropTable.GetItemID;
            _itemOwnTagViewCreator.AddItemList(itemRare, displayContext);

            _dropRateRare.text = $"{rareDropChance:0%}";
            _itemRare.SetInfoDisplayContext(displayContext);
            _itemRare.SetItem(new ItemID(itemRare), 1);
            _itemRare.SetCount(rareDropTable.GetDropCount());
        }

        private void OnDisable()
        {
            if (_itemOwnTagViewCreator) _itemOwnTagViewCreator.CloseInfoViews();
        }
    }
}
