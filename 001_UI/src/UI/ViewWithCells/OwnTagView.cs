/*
 * Shows one cell per recordable product tag, in RecordableTags.PRODUCT order, with the tag's
 * sprite, a hover info panel and a formatted count. The base constructor creates the cells, and
 * this constructor then sets their sprites and hover panels. UpdateCount rewrites a cell's text
 * only when its count has changed since the last call, tracked in _countCache.
 */
using System;
using Items.Delivery;
using Items.Tag;
using UI.Information;
using UI.Information.Hover;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine.UI;
using Utility.StringFormatter;

namespace UI.ViewWithCells
{
    public class OwnTagView : ViewWithCellsBase
    {
        /// <summary>
        /// Filled with int.MinValue, so the first UpdateCount writes every cell whose count differs
        /// from that value.
        /// </summary>
        private readonly int[] _countCache;
        public OwnTagView(
            UIInputOwner owner,
            LayoutGroup layoutGroup,
            CellComponents cellComponents,
            Information.Hover.InfoPrefabController infoPrefab)
            : base(owner, layoutGroup, RecordableTags.PRODUCT.Count, cellComponents)
        {
            UpdateSprite();
            InitializeHover(infoPrefab);
            _countCache = new int[RecordableTags.PRODUCT.Count];
            for (var i = 0; i < RecordableTags.PRODUCT.Count; i++)
                _countCache[i] = int.MinValue;
        }

        /// <summary>
        /// Throws if the prefab or any cell's image is missing. Each info instance is created
        /// inactive under its cell and linked to tag i.
        /// </summary>
        private void InitializeHover(InfoPrefabController infoPrefab)
        {
            if (!infoPrefab) throw new ArgumentNullException(nameof(infoPrefab));
            var cells = GetCellComponentsList();
            if (cells == null) return;
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                var image = cell.GetImage();
                if (!image) throw new InvalidOperationException("OwnTagView requires a serialized TagImage reference.");
                var instance = UIInputFactory.Create(GenerationOwner, infoPrefab, cell.transform, false);
                instance.SetActive(false);
                PointerHoverInfoActivator.Configure(image.gameObject, instance.gameObject,
                    InfoDisplayContext.Runtime, null, null, true,
                    RecordableTags.PRODUCT[i]);
            }
        }

        public void UpdateSprite()
        {
            var cells = GetCellComponentsList();
            if (cells == null) return;
            // Cell i is paired with tag i, which assumes one cell per product tag.
            for (var i = 0; i < RecordableTags.PRODUCT.Count; i++)
            {
                var cell = cells[i];
                var tagName = RecordableTags.PRODUCT[i];
                if (cell == null) continue;
                cell.SetImageSprite(TagParamGetter.GetSprite(tagName));
            }
        }

        public void UpdateCount(ResourceTagsRecorder recorder)
        {
            var cells = GetCellComponentsList();
            if (cells == null) return;
            for (var i = 0; i < RecordableTags.PRODUCT.Count; i++)
            {
                var tagName = RecordableTags.PRODUCT[i];
                var count = recorder.GetCount(tagName);
                // A count of 12 read again as 12 skips SetText.
                if (count == _countCache[i])
                    continue;

                _countCache[i] = count;
                cells[i].SetText(NumberFormatter.Format(count));
            }
        }
    }
}
