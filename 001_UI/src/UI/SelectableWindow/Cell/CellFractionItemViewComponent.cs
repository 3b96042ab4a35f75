/*
 * Shows an item cell as a fraction of owned count over required count. SetValueCount fills the
 * icon, the required-count text, the owned-count numerator, the background and the hover info from
 * a ValueCount, or falls back to Clear when there is no key. The numerator turns red while the
 * owned count is below the required count. The background sprite depends on whether the item
 * database lists the key's item as a Resource. Hover info is wired onto the cell image through
 * PointerHoverInfoActivator and is switched off, with the image's raycast, whenever there is no
 * usable item ID.
 */
using Items.ValueCountSettings;
using UI.Information;
using UI.Information.Hover;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.Cell
{
    /// <summary>
    /// 分数（所持数 / 必要数）表示のアイテムセル。
    /// </summary>
    public sealed class CellFractionItemViewComponent : CellComponents
    {
        [SerializeField] TMPro.TextMeshProUGUI _numeratorTMP;
        [SerializeField] InfoPrefabController _infoPrefab;
        [SerializeField] Image _backgroundImage;
        [SerializeField] Sprite _resourceBackgroundSprite;
        [SerializeField] Sprite _nonResourceBackgroundSprite;

        /// <summary>
        /// clickForwardButton is only handed on to the hover activator configuration and may be
        /// null.
        /// </summary>
        public void SetValueCount(ValueCount valueCount, int currentCount, Button clickForwardButton = null)
        {
            if (valueCount?.Key == null)
            {
                Clear();
                return;
            }

            SetImageSprite(valueCount.GetSprite());
            // The main text carries the required count; the owned count goes to the separate
            // numerator text.
            SetText(Utility.StringFormatter.NumberFormatter.Format(valueCount.Count));
            SetNumerator(currentCount, valueCount.Count);
            SetBackground(valueCount.Key);
            SetInfo(valueCount.Key, clickForwardButton);
        }

        public void Clear()
        {
            SetImageSprite(null);
            SetText(string.Empty);

            if (_numeratorTMP)
            {
                _numeratorTMP.text = string.Empty;
                // Resetting to the header colour keeps a reused cell from staying red after a
                // previous shortfall.
                _numeratorTMP.color = Utility.ZALRALIAApp.ZALRALIAColors.HEADER_COLOR;
            }

            DisableInfoHover();
            if (_infoPrefab)
            {
                _infoPrefab.gameObject.SetActive(false);
            }
        }

        void SetNumerator(int currentCount, int requiredCount)
        {
            if (!_numeratorTMP) { return; }

            _numeratorTMP.text = Utility.StringFormatter.NumberFormatter.FormatTruncated(currentCount);
            // For example 3 owned of 5 required gives red, while 5 of 5 or 7 of 5 gives the header
            // colour.
            _numeratorTMP.color = currentCount >= requiredCount
                ? Utility.ZALRALIAApp.ZALRALIAColors.HEADER_COLOR
                : Utility.ZALRALIAApp.ZALRALIAColors.RED_COLOR;
        }

        void SetBackground(IItemKey itemKey)
        {
            if (!_backgroundImage) { return; }

            _backgroundImage.sprite = IsResourceItem(itemKey)
                ? _resourceBackgroundSprite
                : _nonResourceBackgroundSprite;
        }

        void SetInfo(IItemKey itemKey, Button clickForwardButton)
        {
            string itemId = itemKey?.GetID();
            // Empty, whitespace-only or "None" IDs get no hover, and any info object stays hidden.
            if (!_infoPrefab || string.IsNullOrWhiteSpace(itemId) || itemId == "None")
            {
                DisableInfoHover();
                if (_infoPrefab)
                {
                    _infoPrefab.gameObject.SetActive(false);
                }

                return;
            }

            _infoPrefab.SetInfo(itemId, InfoDisplayContext.Runtime);
            // The info object starts hidden; the hover activator is what shows it.
            _infoPrefab.gameObject.SetActive(false);

            Image hoverTargetImage = GetImage();
            if (!hoverTargetImage) { return; }

            PointerHoverInfoActivator.Configure(
                hoverTargetImage.gameObject,
                _infoPrefab.gameObject,
                InfoDisplayContext.Runtime,
                clickForwardButton,
                GetGameObject(),
                true,
                itemId);
        }

        void DisableInfoHover()
        {
            Image hoverTargetImage = GetImage();
            if (!hoverTargetImage) { return; }

            if (hoverTargetImage.TryGetComponent(out PointerHoverInfoActivator hover))
            {
                hover.enabled = false;
            }

            // With raycastTarget off, the image no longer catches pointer events, so a stale hover
            // cannot trigger.
            hoverTargetImage.raycastTarget = false;
        }

        static bool IsResourceItem(IItemKey itemKey)
        {
            // Keys that are not ItemID never count as resources and get the non-resource
            // background.
            if (itemKey is not ItemID itemId) { return false; }

            var item = Items.ItemDB.GetItemByID(itemId.GetID());
            return item && item.GetItemType() == Items.Item.Type.Resource;
        }
    }
}
