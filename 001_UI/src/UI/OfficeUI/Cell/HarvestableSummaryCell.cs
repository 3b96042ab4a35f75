/*
 * Fills an Office summary entry for one harvestable type. It sets the count text and the localized
 * name and description, takes the icon and parameters from HarvestableDB.Instance, and shows the
 * rare drop item with up to three of its tags. SetHarvestable records the rare item's ID so
 * RefreshRuntimeTagParams can redraw the item and tag slots later from current tag data. Finally,
 * among the children of their shared parent, only the base info and harvestable info stay visible.
 */
using System.Collections.Generic;
using Harvestable;
using Items;
using Items.Tag;
using Items.ValueCountSettings;
using UI.Information;
using UI.SelectableWindow.Cell;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Utility.Localization;

namespace UI.OfficeUI.Cell
{
    public class HarvestableSummaryCell : MonoBehaviour
    {
        [SerializeField] private Image _imageHarvestableIcon;
        [SerializeField] private TextMeshProUGUI _tmpCount;
        [SerializeField] private BaseInfo _hoverBaseInfo;
        [SerializeField] private HarvestableInfo _hoverHarvestableInfo;
        [SerializeField] private LocalizedString _localizedStringDesc;
        [SerializeField] private ItemViewCellComponents _itemView;
        [SerializeField] private List<ItemViewCellComponents> _tagCells;

        /// <summary>
        /// ID of the rare drop item from the last SetHarvestable call; when it is null or empty,
        /// RefreshRuntimeTagParams does nothing.
        /// </summary>
        private string _rareItemID;

        public int CurrentCount { get; private set; }

        public void SetHarvestable(HarvestableType harvestableType, int count)
        {
            _tmpCount.text = count.ToString();
            _hoverBaseInfo.SetName(LocalizedTextGetter.GetHarvestableData(harvestableType, true));
            _hoverBaseInfo.SetDesc(_localizedStringDesc.GetLocalizedString());
            var harvestableDB = HarvestableDB.Instance;
            // Checked before any database lookup, so a missing database fails with an explicit
            // message; the count and name texts set above are already applied by then.
            if (harvestableDB == null)
            {
                throw new System.NullReferenceException(
                    "HarvestableDB.Instance is null");
            }
            _imageHarvestableIcon.sprite = harvestableDB.GetIcon(harvestableType);
            var harvestableParameters =
                harvestableDB.Configs[harvestableType].HarvestableParameters;
            _hoverHarvestableInfo.SetHarvestable(
                harvestableParameters,
                InfoDisplayContext.Runtime);
            _rareItemID = harvestableParameters.RareDropTable.GetItemID;
            RefreshRuntimeTagParams();
            ShowHarvestableHoverSectionsOnly();
        }

        public void RefreshRuntimeTagParams()
        {
            // With no rare item, the item view and tag cells keep whatever state they had; they
            // are not hidden here.
            if (string.IsNullOrEmpty(_rareItemID))
            {
                return;
            }

            _itemView.SetItem(new ItemID(_rareItemID), 1);
            _itemView.gameObject.SetActive(true);

            var tags = ItemParamGetter.GetTags(_rareItemID);
            // _tagCells needs at least three entries, or the indexing below throws; tags beyond
            // the third are not shown.
            const int tagSlotCount = 3;
            for (int i = 0; i < tagSlotCount; i++)
            {
                var tagID = "None";
                var count = 0;
                // Slots past the item's tag count show the "None" tag with count 0. For example,
                // an item with one tag fills slot 0, and slots 1 and 2 show "None".
                if (tags.Count > i)
                {
                    (tagID, count) = tags[i];
                }

                _tagCells[i].SetItem(new TagID(tagID), 1);
                _tagCells[i].SetCount(count);
                _tagCells[i].gameObject.SetActive(true);
            }
        }

        // Officeの静的説明欄では、本体データ説明と報酬概要だけを表示する。
        private void ShowHarvestableHoverSectionsOnly()
        {
            if (!_hoverBaseInfo || !_hoverHarvestableInfo)
            {
                return;
            }

            var contentParent = _hoverBaseInfo.transform.parent;
            // Both info components must share one parent; otherwise sibling visibility is left
            // unchanged.
            if (!contentParent ||
                _hoverHarvestableInfo.transform.parent != contentParent)
            {
                return;
            }

            // Every other child of that parent is deactivated.
            foreach (Transform child in contentParent)
            {
                var visible = child == _hoverBaseInfo.transform ||
                              child == _hoverHarvestableInfo.transform;
                child.gameObject.SetActive(visible);
            }
        }
    }
}
