/*
 * Lays out one equipment entry: a name column on the left, a thin border after it, and
 * ManualFlowLayoutGroup children stretched across the full width. The first line of each flow
 * layout is inset past the name, so the command text flows beside it and wraps below it. Before a
 * flow layout is measured or placed, PrepareManual pushes the row unit and the first-line inset
 * and height into it, so its own passes depend on these being set first. The total height is
 * rounded up to whole rows, and the name is centered in the first row.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI.ManualUI
{
    public sealed class ManualEquipmentLayoutGroup : LayoutGroup
    {
        [SerializeField, Min(0f)] float _nameWidth = 190f;
        [SerializeField, Min(0f)] float _nameGap = 12f;
        [SerializeField, Min(1f)] float _rowHeight = 32f;
        [SerializeField] RectTransform _name;
        [SerializeField] RectTransform _border;
        /// <summary>
        /// Only non-null entries that are active and enabled are prepared, measured or placed.
        /// </summary>
        [SerializeField] ManualFlowLayoutGroup[] _manuals;

        /// <summary>
        /// Clamped to at least 1 so HeightInRows never divides by zero, whatever the serialized
        /// value.
        /// </summary>
        public float RowHeight => Mathf.Max(1f, _rowHeight);

        /// <summary>
        /// Rounds up to whole rows with at least one row: with RowHeight 32, a height of 70 gives
        /// ceil(2.19) = 3 rows = 96, and a height of 0 gives 32.
        /// </summary>
        float HeightInRows(float height)
            => RowHeight * Mathf.Max(1, Mathf.CeilToInt(height / RowHeight));

        void PrepareManual(ManualFlowLayoutGroup manual, float width, float nameHeight)
        {
            manual.SetRowHeightUnit(RowHeight, padding.vertical);
            // The inset is the name width plus the gap, capped at the available width: 190 + 12 =
            // 202 unless the content is narrower.
            manual.SetFirstLine(Mathf.Min(width, _nameWidth + _nameGap), nameHeight);
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            // The minimum width is only the padding, while the preferred width adds the name
            // column.
            SetLayoutInputForAxis(padding.horizontal, padding.horizontal + _nameWidth, -1, 0);
        }

        public override void SetLayoutHorizontal()
        {
            var width = Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);
            var nameWidth = Mathf.Min(_nameWidth, width);
            SetChildAlongAxis(_name, 0, padding.left, nameWidth);
            // The border is 1 unit wide and sits in the middle of the gap: left padding + 190 + 6
            // with the defaults.
            SetChildAlongAxis(_border, 0, padding.left + Mathf.Min(width, nameWidth + _nameGap * 0.5f), 1f);

            foreach (var manual in _manuals)
            {
                if (manual && manual.isActiveAndEnabled)
                {
                    // Each manual gets the name's preferred height as its first-line height, so
                    // the first flow row is at least as tall as the name.
                    PrepareManual(manual, width, LayoutUtility.GetPreferredHeight(_name));
                    SetChildAlongAxis(manual.transform as RectTransform, 0, padding.left, width);
                }
            }
        }

        public override void CalculateLayoutInputVertical()
        {
            var nameHeight = LayoutUtility.GetPreferredHeight(_name);
            // Even with no manuals, the height is the name plus the vertical padding, rounded up
            // to rows.
            var totalHeight = HeightInRows(nameHeight + padding.vertical);
            foreach (var manual in _manuals)
            {
                if (manual && manual.isActiveAndEnabled)
                {
                    PrepareManual(manual, Mathf.Max(0f, rectTransform.rect.width - padding.horizontal), nameHeight);
                    // The manual's vertical input is calculated here directly, so its
                    // preferredHeight reflects the values just pushed before it is read.
                    manual.CalculateLayoutInputVertical();
                    totalHeight = Mathf.Max(totalHeight, manual.preferredHeight);
                }
            }
            // The result is rounded again because a manual's preferred height need not be a whole
            // number of rows.
            totalHeight = HeightInRows(totalHeight);
            SetLayoutInputForAxis(totalHeight, totalHeight, -1, 1);
        }

        public override void SetLayoutVertical()
        {
            var nameHeight = LayoutUtility.GetPreferredHeight(_name);
            var totalHeight = HeightInRows(nameHeight + padding.vertical);
            foreach (var manual in _manuals)
            {
                if (manual && manual.isActiveAndEnabled)
                {
                    // Each manual starts at the top of this group and uses its own preferred
                    // height.
                    SetChildAlongAxis(manual.transform as RectTransform, 1, 0f, manual.preferredHeight);
                    // Here the height is the tallest first row rather than the full height, which
                    // is what the name is centered in below.
                    totalHeight = Mathf.Max(totalHeight, manual.FirstRowHeight);
                }
            }

            // 名前を最初の行の中央に置く。
            SetChildAlongAxis(_name, 1, (totalHeight - nameHeight) * 0.5f, nameHeight);
            // The border starts below the top padding and spans the first-row height minus both
            // paddings, never negative.
            SetChildAlongAxis(_border, 1, padding.top, Mathf.Max(0f, totalHeight - padding.vertical));
        }
    }
}
