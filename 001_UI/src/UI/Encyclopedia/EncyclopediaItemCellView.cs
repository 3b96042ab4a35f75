/*
 * Shows one encyclopedia item and up to three price slots from an ItemEncyclopediaEntry. Bind runs
 * Initialize on its first call, which finds the child views under the price tree root. The first
 * ItemViewCellComponents becomes the item view, and the next three become price views, each given
 * a CanvasGroup so that placeholder slots can be dimmed. Bind then fills the item view, fills the
 * price views in slot order and hides any leftover views. Unbind only hides the root, so the
 * cached views are reused by the next Bind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Items;
using Items.ValueCountSettings;
using TMPro;
using UI.SelectableWindow.Cell;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;
using Utility.StringFormatter;

namespace UI.Encyclopedia
{
    public sealed class EncyclopediaItemCellView : MonoBehaviour
    {
        /// <summary>
        /// Alpha for price slots whose tag is "None", so a placeholder slot stays visible but
        /// dimmed.
        /// </summary>
        private const float EmptyPriceAlpha = 0.8f;

        [SerializeField] private RectTransform _priceTreeRoot;
        [SerializeField] private CanvasGroup _itemCanvasGroup;

        private ItemViewCellComponents _itemView;
        private ItemViewCellComponents[] _priceViews;
        private CanvasGroup[] _priceCanvasGroups;
        private TMP_Text _itemName;
        private bool _isInitialized;

        public RectTransform Root => _priceTreeRoot;

        public void Bind(ItemEncyclopediaEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            // Initialize only does work on its first call. It must run before _itemView and
            // _priceViews are touched, because they stay null until then.
            Initialize();
            _priceTreeRoot.gameObject.SetActive(true);
            _itemName.text = RichTextTagAdder.RemoveRichTextTag(
                ItemParamGetter.GetName(entry.ItemID));

            _itemView.gameObject.SetActive(true);
            // The item view shows only its icon: a count of 0 and empty text leave no quantity on
            // screen.
            _itemView.SetItem(new ItemID(entry.ItemID), 0, false);
            _itemView.SetText(string.Empty);

            int boundCount = 0;
            foreach (ItemEncyclopediaPriceSlot priceSlot in entry.PriceSlots)
            {
                // An entry with more than three price slots is cut off; the extra slots are
                // ignored.
                if (boundCount >= _priceViews.Length) break;
                ItemViewCellComponents priceView = _priceViews[boundCount++];
                // boundCount was already incremented on the line above, so boundCount - 1 is the
                // same slot index that was used for priceView.
                CanvasGroup priceCanvasGroup = _priceCanvasGroups[boundCount - 1];

                // A "None" tag marks a placeholder slot. It is still shown, but dimmed, with empty
                // text instead of a count and false as the third SetItem argument.
                bool isEmptySlot = priceSlot.TagID == "None";
                priceView.gameObject.SetActive(true);
                priceView.SetItem(new TagID(priceSlot.TagID), 0, !isEmptySlot);
                priceCanvasGroup.alpha = isEmptySlot ? EmptyPriceAlpha : 1f;
                if (isEmptySlot)
                {
                    priceView.SetText(string.Empty);
                }
                else
                {
                    priceView.SetCount(priceSlot.Count);
                }
            }

            // Resets every view past the last bound slot. For example, an entry with one slot
            // leaves views 1 and 2 at full alpha, cleared and hidden, so a later Bind starts from
            // a clean state.
            for (int unusedSlot = boundCount; unusedSlot < _priceViews.Length; unusedSlot++)
            {
                _priceCanvasGroups[unusedSlot].alpha = 1f;
                _priceViews[unusedSlot].ClearItem();
                _priceViews[unusedSlot].gameObject.SetActive(false);
            }
        }

        public void Unbind()
        {
            // Uses Unity's object null check, so nothing happens if the root was never assigned or
            // has been destroyed.
            if (_priceTreeRoot) _priceTreeRoot.gameObject.SetActive(false);
        }

        private void Initialize()
        {
            // Missing references throw instead of leaving a partly built view. _isInitialized is
            // only set at the very end, so a failed attempt is retried on the next Bind.
            if (_isInitialized) return;
            if (!_priceTreeRoot)
                throw new InvalidOperationException(
                    "EncyclopediaItemCellView price tree root is not assigned.");
            if (!_itemCanvasGroup)
                throw new InvalidOperationException(
                    "EncyclopediaItemCellView item canvas group is not assigned.");

            // The item's canvas group stops blocking raycasts, so pointer events pass through the
            // item display.
            _itemCanvasGroup.blocksRaycasts = false;

            // Takes the first TMP_Text among the children, inactive ones included, so hierarchy
            // order decides which text shows the name.
            _itemName = GetComponentInChildren<TMP_Text>(true);
            if (!_itemName)
                throw new InvalidOperationException(
                    "EncyclopediaItemCellView item name TMP is missing.");

            var itemViews = new List<ItemViewCellComponents>(4);
            // Only direct children of the price tree root are scanned, in sibling order. That
            // order decides which view is the item and which are prices.
            foreach (Transform child in _priceTreeRoot)
            {
                if (child.TryGetComponent(out ItemViewCellComponents itemView))
                {
                    itemViews.Add(itemView);
                }
            }

            // With more than four views found, those past the fourth are ignored.
            if (itemViews.Count < 4)
                throw new InvalidOperationException(
                    "ItemPriceTreeView requires one item view and 3 price views.");

            _itemView = itemViews[0];
            _priceViews = itemViews
                .GetRange(1, 3)
                .ToArray();
            _priceCanvasGroups = new CanvasGroup[_priceViews.Length];
            for (int index = 0; index < _priceViews.Length; index++)
            {
                ItemViewCellComponents priceView = _priceViews[index];
                priceView.ShareInfoPrefabFrom(_itemView);
                CanvasGroup priceCanvasGroup = priceView.GetComponent<CanvasGroup>();
                // Reuses an existing CanvasGroup or adds one, so every price view can have its
                // alpha set in Bind.
                if (!priceCanvasGroup)
                {
                    priceCanvasGroup = priceView.gameObject.AddComponent<CanvasGroup>();
                }

                priceCanvasGroup.alpha = 1f;
                _priceCanvasGroups[index] = priceCanvasGroup;
            }

            _isInitialized = true;
        }
    }
}
